/*
 * Models one row or column misalignment between the left and right sheets of a comparison task,
 * and can insert blank lines to close it. For each side, _beforeLine and _extraLines describe a
 * block of extra lines that ends just above _beforeLine. PlaceOnSheet turns them into ranges,
 * UpdateLabels reads moved ranges back into them, and UpdateLabelsPrivate builds the formulas, the
 * label and DiffCount. Align inserts the missing lines in Excel, then ApplyDelta shifts this diff
 * and every later diff of the same mode and marks them dirty, so Update must run afterwards to
 * rebuild their ranges.
 */
using System;
using System.Drawing;
using System.Linq;
using Lormevia.Common;
using IxnoLor.PropStore;
using log4net;

namespace IxnoLor.Features.Compare
{
  internal class AlignmentDiff : TreeItem
  {
    private readonly Alignment _mode;
    /// <summary>
    /// Per side, _beforeLine is the 1-based line just after the extra block, or the marker line
    /// when there are no extras, and 0 once the position is lost; _extraLines counts the extra
    /// lines, so the block spans _beforeLine - _extraLines through _beforeLine - 1.
    /// </summary>
    private Sided<int> _beforeLine, _extraLines;
    /// <summary>
    /// Set whenever the line numbers change; Update only rebuilds ranges and labels while it is
    /// true.
    /// </summary>
    private bool _dirty;
    private Sided<string> _formula;

    /// <summary>
    /// The side holding more extra lines, or null when both counts are equal.
    /// </summary>
    public Side? ExtraSide
    {
      get
      {
        if (_extraLines.Left < _extraLines.Right)
          return Side.Right;
        if (_extraLines.Left > _extraLines.Right)
          return Side.Left;
        return (Side?)null;
      }
    }

    public TaskItem Task { get; }
    public Sided<int> BeforeLine => _beforeLine;
    public Sided<int> ExtraLines => _extraLines;

    public AlignmentDiff(TreeItem parent, TaskItem task, Alignment mode,
      Sided<int> beforeLine, Sided<int> extraLines)
        : base(parent)
    {
      _mode = mode;
      Task = task;
      _beforeLine = beforeLine;
      _extraLines = extraLines;
      // Starting dirty makes the Update call below build the ranges and labels at once.
      _dirty = true;
      Update();
    }

    public override Sided<string> Title => Parent.Title;
    public override string DisplayCount => DiffCount.ToString("N0");
    public override Sided<string> Formula => _formula;

    public void Update()
    {
      if (_dirty)
      {
        // A side keeps its existing FastRange when its rectangle is unchanged, so only moved sides
        // get a new range tied to the task's range on that side.
        FastRange = PlaceOnSheet().Select((r, s) =>
            this.FastRange[s]?.Rectangle == r ? this.FastRange[s] : new FastRange(r, Task.FastRange[s]));
        UpdateLabelsPrivate();
        _dirty = false;
      }
    }

    public override void UpdateLabels()
    {
      Sided<FastRange> ranges = this.FastRange;
      // Reads back the current rectangles, which may have moved after edits in Excel, so the line
      // numbers follow the sheet; a null range counts as empty and loses that side's position.
      this.UpdatePosition(ranges.Select(f => f?.Rectangle ?? Rectangle.Empty));
      int oldDiffCount = this.DiffCount;
      UpdateLabelsPrivate();
      // Only the change in DiffCount is pushed to the parent and its ancestors, so their totals
      // move by the same amount.
      if (this.DiffCount != oldDiffCount)
        foreach (var item in this.Parent.ThisAndUp())
          item.DiffCount += this.DiffCount - oldDiffCount;
    }

    private void UpdatePosition(Sided<Rectangle> newPlace)
    {
      foreach (var side in Sides.Both)
      {
        // An empty rectangle sets the line to 0, which later yields a DiffCount of 0 and makes
        // Align and ApplyDelta return without acting.
        if (newPlace[side].IsEmpty)
          _beforeLine[side] = 0;
        else
        {
          if (_mode == Alignment.Rows)
          {
            if (_extraLines[side] > 0)
            {
              // Rectangle.Bottom is exclusive, so a block at rows 5 to 7 (Y 5, Height 3) gives 3
              // extra lines and a _beforeLine of 8.
              _extraLines[side] = newPlace[side].Height;
              _beforeLine[side] = newPlace[side].Bottom;
            }
            else
              _beforeLine[side] = newPlace[side].Top;
          }
          else if (_mode == Alignment.Columns)
          {
            if (_extraLines[side] > 0)
            {
              _extraLines[side] = newPlace[side].Width;
              _beforeLine[side] = newPlace[side].Right;
            }
            else
              _beforeLine[side] = newPlace[side].Left;
          }
        }
      }
    }

    private void UpdateLabelsPrivate()
    {
      // Example: 4 extra rows on the left and 1 on the right give a DiffCount of 3; a lost
      // position on either side gives 0.
      if (_beforeLine.Left == 0 || _beforeLine.Right == 0)
        DiffCount = 0;
      else
        DiffCount = Math.Abs(_extraLines.Left - _extraLines.Right);
      foreach (var side in Sides.Both)
      {
        if (_beforeLine[side] - _extraLines[side] <= 0)
          _formula[side] = "<deleted cells>";
        else if (_mode == Alignment.Rows)
        {
          if (_extraLines[side] > 0)
            _formula[side] = ExcelRange.EntireRowAddress(
              this.Model.Options.ReferenceStyle,
              _beforeLine[side] - _extraLines[side],
              _beforeLine[side] - 1);
          else if (_extraLines[Sides.Opposite(side)] > 0)
          {
            // This side has no extras but the other side has, so the text names where the missing
            // rows would go, e.g. "<missing 3 rows above R8>" in R1C1 style or "above 8" in A1
            // style.
            string row = (this.Model.Options.ReferenceStyle == global::Microsoft.Office.Interop.Excel.XlReferenceStyle.xlR1C1
              ? "R" : "") + _beforeLine[side];
            _formula[side] = $"<missing {DiffCount} row{(DiffCount == 1 ? "" : "s")} above {row}>";
          }
          else
            _formula[side] = "";
        }
        else if (_mode == Alignment.Columns)
        {
          if (_extraLines[side] > 0)
            _formula[side] = ExcelRange.EntireColumnAddress(
              this.Model.Options.ReferenceStyle,
              _beforeLine[side] - _extraLines[side],
              _beforeLine[side] - 1);
          else if (_extraLines[Sides.Opposite(side)] > 0)
          {
            string col = this.Model.Options.ReferenceStyle == global::Microsoft.Office.Interop.Excel.XlReferenceStyle.xlR1C1
              ? "C" + _beforeLine[side]
              : ExcelRange.ColumnNumberToName(_beforeLine[side]);
            _formula[side] = $"<missing {DiffCount} column{(DiffCount == 1 ? "" : "s")} before {col}>";
          }
          else
            _formula[side] = "";
        }
      }
      // A one-sided difference shows only the extra side's formula; otherwise both formulas are
      // joined with = or ≠ by their counts, and when either formula is empty the previous Label is
      // kept.
      if (ExtraSide != null && _extraLines[Sides.Opposite(ExtraSide.Value)] == 0)
        Label = _formula[ExtraSide.Value];
      else if (_formula.Left != "" && _formula.Right != "")
        Label = _formula.Left + " " + (_extraLines.Left == _extraLines.Right ? "=" : "≠") + " " + _formula.Right;
    }

    private Sided<Rectangle> PlaceOnSheet()
    {
      var result = new Sided<Rectangle>();
      foreach (var side in Sides.Both)
      {
        Rectangle rect;
        if (_mode == Alignment.Rows)
        {
          // Without extras a side is a single marker cell at _beforeLine in the task range's first
          // column; with extras it widens to full rows from column 1 across the sheet width,
          // covering the block above _beforeLine.
          rect = new Rectangle(Task.FastRange[side].Rectangle.X, _beforeLine[side], 1, 1);
          if (_extraLines[side] > 0)
            rect = new Rectangle(1, rect.Y - _extraLines[side], Task.ParsingContext[side].SheetSize.Width, _extraLines[side]);
        }
        else
        {
          rect = new Rectangle(_beforeLine[side], Task.FastRange[side].Rectangle.Y, 1, 1);
          if (_extraLines[side] > 0)
            rect = new Rectangle(rect.X - _extraLines[side], 1, _extraLines[side], Task.ParsingContext[side].SheetSize.Height);
        }
        result[side] = rect;
      }
      return result;
    }

    /// <summary>
    /// Inserts the missing lines on the side with fewer extras, just above _beforeLine, so both
    /// sides end with the same count. Example: the left has 3 extra rows and the right has 1 ending
    /// before row 10, so 2 rows go in at row 10 on the right, which then holds 3 extra rows ending
    /// before row 12. undo stays null when the counts match or the insert side's position is lost.
    /// </summary>
    public void Align(out Undo undo)
    {
      undo = null;
      int delta = Math.Abs(_extraLines.Left - _extraLines.Right);
      if (delta == 0)
        return;
      Side insertSide = (_extraLines.Left > _extraLines.Right) ? Side.Right : Side.Left;
      if (_beforeLine[insertSide] == 0)
        return;
      FastRange insertRange;
      if (_mode == Alignment.Rows)
      {
        insertRange = new FastRange(
          new Rectangle(1, _beforeLine[insertSide], Task.ParsingContext[insertSide].SheetSize.Width, delta),
          Task.FastRange[insertSide]);
        insertRange.ExcelRange.Insert(
          global::Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown,
          global::Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
        insertRange.UnlinkFromExcel();
      }
      else
      {
        insertRange = new FastRange(
          new Rectangle(_beforeLine[insertSide], 1, delta, Task.ParsingContext[insertSide].SheetSize.Height),
           Task.FastRange[insertSide]);
        insertRange.ExcelRange.Insert(
          global::Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight,
          global::Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
        insertRange.UnlinkFromExcel();
      }

      // ApplyDelta runs after the insert so this diff and the later diffs pick up the shifted line
      // numbers.
      ApplyDelta(insertSide, delta);
      undo = new Undo(this, insertSide, delta);

      // The inserted lines get the alignment style, which AlignmentModel searches for when it
      // looks for alignment rows and columns.
      insertRange.ExcelRange.Style =
        GetAlignmentStyle(insertRange.Worksheet.Parent as global::Microsoft.Office.Interop.Excel.Workbook);
      // Row heights or column widths are taken from this diff's range on the opposite side and,
      // when they can be stored, applied to the inserted lines.
      var parsingContext = Task.ParsingContext[Sides.Opposite(insertSide)];
      var store = new RangeSinglePropStore(parsingContext,
        _mode == Alignment.Rows ? (RangeProp)new RangeProp.RowHeight(false)
                                : (RangeProp)new RangeProp.ColumnWidth(false));
      if (store.TryToStore(this.FastRange[Sides.Opposite(insertSide)]))
        store.Apply(insertRange);
    }

    private void ApplyDelta(Side s, int d)
    {
      if (_beforeLine[s] == 0)
        return;
      // Every other diff of the same mode at or after this line on side s moves by d; the test
      // compares against this diff's old line, so its own update must come after the loop.
      foreach (AlignmentDiff item in Task.VerticalSearch(i =>
        i is AlignmentDiff diffItem && !object.ReferenceEquals(diffItem, this) && diffItem._mode == _mode &&
        diffItem._beforeLine[s] >= _beforeLine[s],
        i => i is GroupItem group && !group.Tag.Equals(_mode)).Cast<AlignmentDiff>())
      {
        item._beforeLine[s] += d;
        item._dirty = true;
      }
      // An insert on the left side marks the whole model invalidated when a non-workbook job
      // holds more than one child.
      if (s == Side.Left && this.Model.JobType != JobType.Workbook &&
        this.Model.Job.Children.Count > 1)
        this.Model.Invalidated = true;
      _extraLines[s] += d;
      _beforeLine[s] += d;
      _dirty = true;
      // Ancestors lose d from their counts, and gain it back when Undo passes a negative d; this
      // diff's own DiffCount is recomputed when Update runs.
      foreach (TreeItem item in Parent.ThisAndUp())
        item.DiffCount -= d;
    }

    static private global::Microsoft.Office.Interop.Excel.Style GetAlignmentStyle(
      global::Microsoft.Office.Interop.Excel.Workbook wkb)
    {
      var style = wkb.GetStyle(Manager.AlignmentStyleName);
      // The style is created once per workbook with every Include flag off, so applying it marks
      // cells without changing their formatting; failures while setting the flags are ignored.
      if (style == null)
      {
        style = wkb.Styles.Add(Manager.AlignmentStyleName);
        try
        {
          style.IncludeAlignment = false;
          style.IncludeBorder = false;
          style.IncludeFont = false;
          style.IncludeNumber = false;
          style.IncludeProtection = false;
          style.IncludePatterns = false;
        }
        catch { }
      }

      return style;
    }

    public class Undo : UndoAction
    {
      private readonly Side _side;
      private readonly int _delta;
      private global::Microsoft.Office.Interop.Excel.Range _insertedRange;

      public Undo(AlignmentDiff diff, Side side, int delta)
      {
        this.Tag = diff;
        _side = side;
        _delta = delta;
      }

      /// <summary>
      /// Captures the diff's current Excel range on the inserted side; Run only acts on the range
      /// captured here.
      /// </summary>
      public void GrabRange()
      {
        _insertedRange = (Tag as AlignmentDiff)?.ExcelRange[_side];
      }

      public override void Run()
      {
        // After the delete the delta is reversed and the range cleared, so running again does
        // nothing.
        if (_insertedRange.IsValid())
        {
          _insertedRange.Delete();
          (Tag as AlignmentDiff)?.ApplyDelta(_side, -_delta);
          _insertedRange = null;
        }
      }
    }
  }
}
