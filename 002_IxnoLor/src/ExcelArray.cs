using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor
{ 
  /// <summary>
  /// An implementation of ICloneable to implement a cloneable
  /// rectangular array of objects.
  /// Supports cover methods to read from and write to Excel spreadsheets.
  /// </summary>
  internal class ExcelArray : ICloneable
  {
    private System.Array _data;

    #region Constructors

    /// Return a clone of this object
    /// <returns>
    /// A copy of the current object instance
    /// </returns>
    object ICloneable.Clone()
    {
      return Clone();
    }

    /// <summary>
    /// Create an array of a specified size.
    /// </summary>
    /// <param name="size">Dimensions required</param>
    public ExcelArray(Size size)
    {
      Size = size;
      // Lower bounds of 1 match the arrays Excel exchanges with ranges. Rows come first, so the
      // first dimension is Height.
      _data = Array.CreateInstance(typeof(object),
        new int[2] { Height, Width } , new int[2] {1, 1});
    }

    private ExcelArray() { }  // private no-args constructor used only for internal cloning

    public ExcelArray Clone()
    {
      // Array.Clone is shallow, so both copies share the same element objects.
      return new ExcelArray() { Size = Size, _data = _data.Clone() as System.Array };
    }

    /// <summary>
    /// Create an array of a specified size with the upper-left element at (1,1).
    /// </summary>
    /// <param name="height"></param>
    /// <param name="width"></param>
    public ExcelArray(int height, int width): this(new Size(width, height)) { }

    /// <summary>
    /// Get or set the value of a specified element of the array.
    /// </summary>
    /// <param name="row"></param>
    /// <param name="column"></param>
    /// <returns></returns>
    public object this[int row, int column]
    {
      get { return _data.GetValue(row, column); }
      set { _data.SetValue(value, row, column); }
    }
    #endregion Constructors

    #region Properties

    public Size Size { get; private set; }
    public int Height { get { return Size.Height; } }
    public int Width { get { return Size.Width; } }

    #endregion Properties

    #region Excel-dependent methods

    /// <summary>
    /// Read data from an Excel spreadsheet to this array
    /// using Value or Formula or FormulaR1C1.
    /// </summary>
    /// <param name="topLeftCell"></param>
    /// <param name="readOptions"></param>
    public void ReadFromSheet(Range topLeftCell, CellContentOptions readOptions)
    {
      // Only the first cell of the given range is used, and the block is resized to this array's
      // shape. For a 3 by 2 array, passing B2:D9 reads B2:C4.
      Range range = topLeftCell.Cells[1, 1].Resize[Height, Width];
      // A single-cell range returns a scalar rather than an array, so it is stored into element
      // (1,1) instead of replacing the array.
      if (Height == 1 && Width == 1)
      {
        if (readOptions == CellContentOptions.Values) this[1, 1] = range.Value;
        else if (readOptions == CellContentOptions.FormulasA1) this[1, 1] = ExcelRange.GetFormula(range, XlReferenceStyle.xlA1);
        else if (readOptions == CellContentOptions.FormulasR1C1) this[1, 1] = ExcelRange.GetFormula(range, XlReferenceStyle.xlR1C1);
      }
      else
      {
        // A multi-cell range returns its own 1-based two-dimensional array, which replaces the
        // current one.
        if (readOptions == CellContentOptions.Values) _data = range.Value;
        else if (readOptions == CellContentOptions.FormulasA1) _data = ExcelRange.GetFormula(range, XlReferenceStyle.xlA1);
        else if (readOptions == CellContentOptions.FormulasR1C1) _data = ExcelRange.GetFormula(range, XlReferenceStyle.xlR1C1);
      }
    }

    /// <summary>
    /// Write data from this array to an Excel spreadsheet body
    /// as Values or Formulas or FormulasR1C1.
    /// Returns the range written.
    /// </summary>
    /// <param name="topLeftCell"></param>
    /// <param name="writeOptions"></param>
    /// <returns></returns>
    public Range WriteToSheet(Range topLeftCell, CellContentOptions writeOptions)
    {
      // A COMException from any step, including the undo clear, is reported as the protection
      // message.
      try
      {
        Range range = topLeftCell.Cells[1, 1].Resize[Height, Width];
        if (writeOptions == CellContentOptions.Values) range.Value = _data;
        else if (writeOptions == CellContentOptions.FormulasA1)
        {
          // Formula2 is set late-bound through dynamic, and only when spilling is supported.
          if (App.IsSpillingSupported) ((dynamic)range).Formula2 = _data;
          else range.Formula = _data;
        }
        else if (writeOptions == CellContentOptions.FormulasR1C1)
        {
          if (App.IsSpillingSupported) ((dynamic)range).Formula2R1C1 = _data;
          else range.FormulaR1C1 = _data;
        }
        App.Undo.Clear();  // don't allow undo of writes
        return range;
      }
      catch (COMException) { throw new MessageException("Cannot write data. This may be due to sheet protection."); }
    }
    #endregion Excel-dependent methods
  }
}
