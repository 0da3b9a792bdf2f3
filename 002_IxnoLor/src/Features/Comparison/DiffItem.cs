/*
 * Models one block of differing cells under a BlockItem parent. It holds each side's cell data,
 * read through a BlockReader, plus a label built from the two addresses and a difference count.
 * The constructor reads both sides and starts the count at 1. UpdateFormula re-reads one side in
 * formulas mode and recomputes the count with a function the caller supplies. It then adds the
 * change to the parent and each item above it, and puts them all in the dirty set.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using Size = System.Drawing.Size;

namespace IxnoLor.Features.Comparison {
  class DiffItem : TreeItem {
    //-------------------------------------------------------------------------------
    public override Sided<string> Title => Parent.Title;

    //-------------------------------------------------------------------------------
    /// <summary>The item's row in the report's data table (1-based), set while the report is written.</summary>
    public int ReportRow { get; set; }

    //-------------------------------------------------------------------------------
    public override string DisplayCount => (Parent.IsHidden && !Model.Spec.IsSingleCell) || DiffCount == 0 ? DiffCount.ToString() : "";

    //-------------------------------------------------------------------------------
    ItemData ReadData(FastRange range, BlockReader reader) {
      var data = new ItemData(reader.GetCell(range.Rectangle.Location));
      // for the first cell in a diff block, find a differing formula if any
      if((Model.Options.Mode == CompareMode.Formulas) && !data.Cell.FormulaR1C1.StartsWith("=") && (range.Area > 1))
        foreach(var cell in range.Cells(CellContentOptions.Nothing, false))
          if(cell.Offset != Size.Empty)
            if(reader.GetCell(range.Rectangle.Location + cell.Offset).FormulaR1C1 != data.Cell.FormulaR1C1) {
              data = new ItemData(Model.DifferentInputsLabel);
              break;
            }
      return data;
    }

    //-------------------------------------------------------------------------------
    // constructor
    public DiffItem(BlockItem parent, int index, Sided<FastRange> fastRange, Sided<BlockReader> reader) : base(parent, index) {
      FastRange = new Sided<FastRange>(fastRange.Left, fastRange.Right);
      // Each side's data comes from its own range and reader.
      Data = new Sided<ItemData>(s => ReadData(fastRange[s], reader[s]));
      DiffCount = 1;
      UpdateLabels();
    }

    //-------------------------------------------------------------------------------
    public override void UpdateLabels() {
      // l is the side shown on the left, which flips when the model's sides are swapped. A side
      // without a range shows the localized reference-error text instead of an address.
      var l = Model.SidesSwapped ? Side.Right : Side.Left;
      var r = l.Opposite();
      var s = FastRange[l]?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErrHelpers.AsString(CVErr.Ref, Model.Options.FormulaStyle.Locale);
      Label = s;
      s = FastRange[r]?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErrHelpers.AsString(CVErr.Ref, Model.Options.FormulaStyle.Locale);
      // When both addresses are the same, the label is that single address. Otherwise the two are
      // joined, for example "A1 ≠ C1", or with " = " once DiffCount is 0.
      if(s != Label)
        Label += ((DiffCount == 0) ? " = " : " ≠ ") + s;
    }

    //-------------------------------------------------------------------------------
    public void UpdateFormula(Side s, BlockReader reader, HashSet<TreeItem> dirty, Func<Sided<ItemData>, int> getDiffCount) {
      // Nothing happens when this side has no range or the mode is not formulas.
      if(FastRange[s] == null || Model.Options.Mode != CompareMode.Formulas) return;
      SetData(s, ReadData(FastRange[s], reader));

      // For example, if getDiffCount now returns 0 while DiffCount is 1, incDiff is -1. The item
      // drops to 0, its label is rebuilt, and every ancestor loses 1.
      int incDiff = getDiffCount(Data) - DiffCount;
      DiffCount += incDiff;
      if(incDiff != 0)
        UpdateLabels();

      // Ancestors are added to dirty even when incDiff is 0.
      foreach(var b in Parent.ThisAndUp()) {
        b.DiffCount += incDiff;
        dirty.Add(b);
      }
    }
  }
}
