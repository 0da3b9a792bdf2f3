/*
 * Describes a range comparison. Its left side is a block of cells fixed at construction, and its
 * right side is a set of equal-sized blocks found in the current selection.
 * CompleteWithActiveObject walks each area of the selection and skips empty rows and columns while
 * it tiles the area with blocks of the left size. It returns a copy that holds these blocks, the
 * selection's workbook and the bounding union of the scanned areas. The original spec is left
 * unchanged, so it can be completed more than once.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using IxnoLor.Features.Formulas;
using Excel = Microsoft.Office.Interop.Excel;
using System.Text.Json.Serialization;

namespace IxnoLor.Features.Comparison
{
  internal class RangeJobSpec : JobSpec
  {
    /// <summary>
    /// A left range with an area of 1 is a single cell.
    /// </summary>
    public override bool IsSingleCell => LeftRange.Area == 1L;
    public override JobType JobType => JobType.Range;

    public BookContext LeftBookContext { get; }
    public FastRange LeftRange { get; }
    public FastRangeStore RightRanges { get; private set; }
    public Sided<FastRange> UnionRange { get; private set; }

    /// <summary>
    /// The base receives the left range's reference text, in the application's current reference
    /// style, together with the left workbook.
    /// </summary>
    public RangeJobSpec(BookContext leftBookContext, FastRange leftRange)
      : base(ExcelRange.GetReference(leftRange.ExcelRangeOrThrow, new FormulaStyle(App.ExcelApp.ReferenceStyle, ExplorerOptions.ShowLocalFormulas), leftBookContext).Formula, leftBookContext.Workbook)
    {
      LeftBookContext = leftBookContext;
      LeftRange = leftRange;
    }

    /// <summary>
    /// Copies only the left side; the right side is set by CompleteWithActiveObject on the copy.
    /// </summary>
    private RangeJobSpec(RangeJobSpec source) : base(source)
    {
      LeftBookContext = source.LeftBookContext;
      LeftRange = source.LeftRange;
    }

    /// <summary>
    /// Before completion RightRanges is null, so only the left range is checked.
    /// </summary>
    public override bool IsValid() 
    {
      if (!LeftRange.IsValid())
        return false;

      if (RightRanges != null)
        return RightRanges.All(r => r.IsValid());

      return true;
    }

    public override JobSpec CompleteWithActiveObject()
    {
      if (!(App.ExcelApp.Selection is Excel.Range activeRange))
        throw new MessageException("Select a range to compare with the one selected previously.");
      // unionBound starts empty and grows to cover every scanned area; sheetBound is the smart
      // used range of the selection's sheet.
      var leftSize = LeftRange.Rectangle.Size;
      var unionBound = Rectangle.Empty;
      var sheetBound = ExcelSheet.SmartUsedRange(activeRange.Worksheet).Rectangle;
      
      var holderRanges = new List<FastRange>(new FastRangeStore(activeRange));
      var fastRanges = new FastRangeStore();
      
      foreach (var holderRange in holderRanges) {
        // Crop the range to the sheet bound to make the next block search more efficient.
        FastRange activeFastRange = new FastRange(Rectangle.Intersect(holderRange.Rectangle, sheetBound), holderRange);
        // If the area lies wholly outside the used range, the intersection is empty and the
        // holder's own used range is used instead.
        if (activeFastRange.Rectangle.Height == 0 || activeFastRange.Rectangle.Width == 0)
          activeFastRange = holderRange.GetUsedRange();
        if (activeFastRange.Area > 100_000_000)
          throw new MessageException("Selection too large.");
        // Specialcase exceptions where both the selection and the block set as reference are 1-dimensional vectors. This allows compare big rows or columns.
        var activeResult = activeFastRange.Rectangle;
        // A column compared with a row reference, a row compared with a column reference, or a
        // single cell is stretched from its top-left corner to at least the reference size. For
        // example, a 1×50 column against a 10×1 row becomes 10 wide and 50 tall.
        if (activeResult.Height > 1 && activeResult.Width == 1 && leftSize.Height == 1 && leftSize.Width > 1 ||
            activeResult.Height == 1 && activeResult.Width > 1 && leftSize.Height > 1 && leftSize.Width == 1 ||
            activeResult.Size == new Size(1, 1))
          activeResult = new Rectangle(activeResult.Location, new Size(Math.Max(activeResult.Width, leftSize.Width), Math.Max(activeResult.Height, leftSize.Height)));
        if (activeResult.Width < leftSize.Width || activeResult.Height < leftSize.Height)
          throw new MessageException("Selection must be larger than the block of cells set as reference.");
        var activeReader = new BlockReader(new FastRange(activeResult, activeFastRange), CellContentOptions.Values);
        unionBound = unionBound.IsEmpty ? activeResult : Rectangle.Union(unionBound, activeResult);

        // Caches per column whether every value is null, with null meaning not yet checked, so
        // each column is read once for all block rows.
        var columnVerdict = new bool?[activeResult.Width];
        // Collect all ranges with the same size as LeftRange starting from the selection UL corner. Handle alignment errors and empty cells accordingly to the error message tiers.
        var bufferLocation = activeResult.Location;
        while (true)
        {
          // Empty rows are skipped only when the area is taller than one block.
          if (activeResult.Height > leftSize.Height)
            while (bufferLocation.Y < activeResult.Bottom && activeReader.GetRow(bufferLocation.Y).All(c => c.Value == null))
              bufferLocation.Y++;
          // Landing exactly on Bottom ends the area. For example, height 4 with block height 2
          // from Y=1 gives Y=1, 3, then 5, which equals Bottom.
          if (bufferLocation.Y == activeResult.Bottom)
            break;
          else if (bufferLocation.Y > activeResult.Bottom)
            throw new MessageException("Selection height, not counting any empty rows, must be a multiple of the reference block height.");
          while (true)
          {
            // Empty columns are skipped only when the area is wider than one block.
            if (activeResult.Width > leftSize.Width)
              while (bufferLocation.X < activeResult.Right)
              {
                if (!columnVerdict[bufferLocation.X - activeResult.X].HasValue)
                  columnVerdict[bufferLocation.X - activeResult.X] = activeReader.GetColumn(bufferLocation.X).All(c => c.Value == null);
                if (columnVerdict[bufferLocation.X - activeResult.X] == false)
                  break;
                bufferLocation.X++;
              }
            if (bufferLocation.X == activeResult.Right)
              break;
            else if (bufferLocation.X > activeResult.Right)
              throw new MessageException("Selection width, not counting any empty columns, must be a multiple of the reference block width.");
        
            // Each block keeps the holder range as its source.
            var block = new Rectangle(bufferLocation, leftSize);
            fastRanges.Add(new FastRange(block, holderRange));
            if (fastRanges.Count > 1_000_000)
              throw new MessageException("Too many blocks of cells to compare.");
            bufferLocation.X += leftSize.Width;
          }
          // Moves to the next band of block rows, starting again at the area's left edge.
          bufferLocation.X = activeResult.X;
          bufferLocation.Y += leftSize.Height;
        }
      }
      if (fastRanges.Count == 0)
        throw new MessageException("No suitable blocks of cells have been identified.");
      // A single block equal to the left range would compare the range with itself.
      if (fastRanges.Count == 1 && fastRanges.First().Equals(LeftRange))
        throw new MessageException("Select a different block of cells to compare with this one.");
      
      // The copy keeps this spec's left side and gets the right side below.
      var jobSpec = new RangeJobSpec(this);
      jobSpec.RightWorkbook = (Excel.Workbook)activeRange.Worksheet.Parent;
      jobSpec.RightRanges = fastRanges;
      jobSpec.UnionRange = new Sided<FastRange>()
      {
        Left = LeftRange,
        Right = new FastRange(unionBound, fastRanges.First()),
      };
      return jobSpec;
    }
  }
}
