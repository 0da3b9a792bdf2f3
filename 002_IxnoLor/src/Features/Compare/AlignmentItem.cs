/*
 * Builds a tree of the alignment ranges found by AlignmentModel, grouped under their worksheet and
 * workbook items. Each range item gets a type from its shape: ranges as tall as the sheet are
 * columns and the rest are rows. RefreshTree recounts lines, renumbers the visible items and hides
 * items whose ranges are gone or empty. Remove deletes one range in Excel after its checks and
 * moves the stored rectangles of later siblings so they still match the sheet.
 */
using Lormevia.Common;
using IxnoLor.PropStore;
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace IxnoLor.Features.Compare
{
  internal class AlignmentItem : RangeTreeItem, ITreeItem<AlignmentItem>, IRootedItem<AlignmentItem>
  {
    private readonly CastReadOnlyList<RangeTreeItem, AlignmentItem> _castChildren;

    public int Count { get; private set; }
    public int Index { get; set; }
    public Alignment Type { get; }
    public string DisplayCount => Count.ToString("N0");
    public new AlignmentModel Model => base.Model as AlignmentModel;
    public new AlignmentItem Parent => base.Parent as AlignmentItem;
    public new IReadOnlyList<AlignmentItem> Children => _castChildren;

    public AlignmentItem(AlignmentModel model) : base(model)
    {
      _castChildren = new CastReadOnlyList<RangeTreeItem, AlignmentItem>(_children);
    }
    private AlignmentItem(AlignmentModel model, RangeTreeItem parent, object obj) : base(model, parent, obj)
    {
      _castChildren = new CastReadOnlyList<RangeTreeItem, AlignmentItem>(_children);
      // A range as tall as the whole sheet can only be a column band, so it is typed Columns;
      // anything else is typed Rows.
      if (obj is FastRange result)
        Type = result.Rectangle.Height == this.Model.SheetSizes[result.SheetId].Height
          ? Alignment.Columns : Alignment.Rows;
    }

    public override void BuildTree(FastRangeStore store)
    {
      base.BuildTree(store);
      RefreshTree(false);
    }

    public void RefreshTree(bool refreshRanges)
    {
      // Counts are rebuilt from zero, so each call replaces the earlier totals rather than adding
      // to them.
      foreach (var it in this.DeepList())
        it.Count = 0;
      foreach (var wb in this.VerticalSearch(i => i.Object is Worksheet))
      {
        int i = 0;
        foreach (AlignmentItem item in wb.Children)
        {
          if (item.IsHidden)
            continue; // To not renumber already removed items
          var range = item.Object as FastRange;
          if (range.ExcelRange.IsValid())
          {
            // With refreshRanges set, the FastRange is rebuilt from the live Excel range, which
            // picks up positions moved by edits.
            if (refreshRanges)
            {
              range = new FastRange(range.ExcelRange);
              item.Object = range;
            }
            item.Count = item.Type == Alignment.Rows ? range.Rectangle.Height : range.Rectangle.Width;
            // Each item's line count is added to the worksheet item and all its ancestors, and
            // Index numbers only valid, visible items in order.
            foreach (var ancestor in wb.ThisAndUp())
              ancestor.Count += item.Count;
            item.Index = i;
            i++;
          }
          else
            item.IsHidden = true;
        }
      }
      foreach (var item in this.DeepList(true, false, false, i => i.Object is Worksheets))
      {
        // Items whose total stayed zero are hidden; the |= keeps items that were already hidden
        // hidden.
        item.IsHidden |= item.Count == 0;
      }
    }

    protected override RangeTreeItem NewChild(object obj)
    {
      var child = new AlignmentItem(this.Model, this, obj);
      // Index is the child's position in _children before it is added.
      child.Index = _children.Count;
      _children.Add(child);
      return child;
    }

    public void Remove(bool askConfirmation)
    {
      FastRange range = this.Object as FastRange;
      if (range == null)
        throw new UnexpectedException("Cannot delete a non-range item");
      if (!range.IsValid())
        throw new MessageException("The range is no longer valid.");
      // Only the top-left cell's style is checked to confirm the range still carries the alignment
      // style.
      var style = range.ExcelRange[1, 1].Style as Style;
      if (style == null || style.Name != Manager.AlignmentStyleName)
        throw new MessageException("This is no longer a valid alignment range.");
      if (!range.IsBlank())
      {
        string message = "The " + (this.Type == Alignment.Rows ? "row" : "column") + (this.Count == 1 ? " is" : "s are") + " not blank.";
        // When confirmation is not allowed, a non-blank range fails with a message; declining the
        // prompt throws OperationCanceledException.
        if (askConfirmation)
        {
          if (MessageBox.Show(
              this.Model.Owner,
              message + " Do you still want to delete " + (this.Count > 1 ? "them" : "it") + "?",
              "IxnoLor",
              MessageBoxButtons.YesNo,
              MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            throw new OperationCanceledException();
        }
        else
          throw new MessageException(message);
      }
      range.ExcelRange.Delete();
      this.IsHidden = true;
      // Deleting moves every later range of the same type back by this item's Count; e.g. deleting
      // 2 rows at row 5 moves a sibling at row 9 to row 7.
      foreach (AlignmentItem item in this.Parent.Children)
      {
        if (item.Object is FastRange otherRange && !item.IsHidden && item.Type == this.Type)
        {
          if ((this.Type == Alignment.Rows ? otherRange.Rectangle.Top : otherRange.Rectangle.Left) >
            (this.Type == Alignment.Rows ? range.Rectangle.Top : range.Rectangle.Left))
          {
            var shiftedRect = otherRange.Rectangle;
            if (item.Type == Alignment.Rows)
              shiftedRect.Offset(0, -this.Count);
            else
              shiftedRect.Offset(-this.Count, 0);
            item.Object = new FastRange(shiftedRect, otherRange);
          }
        }
      }
    }
  }
}
