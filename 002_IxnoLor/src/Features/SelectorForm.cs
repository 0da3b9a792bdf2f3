/*
 * Implements a tree-driven form that selects the Excel range, sheet, chart or workbook behind the
 * current tree node, unhiding sheets and cells first when needed. For each range it remembers
 * which area and which corner hold the active cell, so Ctrl+arrow keys can walk corners and areas.
 * That position is pushed up to a parent SelectorForm that already tracks the same range. Colored
 * highlights are applied by diffing the new set against the previous one. On close, highlights are
 * removed and unhidden sheets are rehidden, while unhidden cells go either to a visible parent
 * form or back to hidden.
 */
using Aga.Controls.Tree;
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Features.Formulas;
using IxnoLor.Features.Utilities;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Action = System.Action;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace IxnoLor.Features
{
  internal partial class SelectorForm : ModelessForm, IEventController
  {
    protected readonly SheetUnhider SheetUnhider = new SheetUnhider();
    protected readonly CellUnhider CellUnhider = new CellUnhider();
    /// <summary>
    /// Maps a range to the zero-based index of the area holding the active cell and the corner it
    /// sits in. Range.Areas is one-based, so every lookup adds 1.
    /// </summary>
    protected readonly Dictionary<Range, (int index, ArrowFlags corner)> PositionMemory = new Dictionary<Range, (int index, ArrowFlags corner)>();
    protected Range LastSelectedRange = null;
    /// <summary>
    /// Set only by UpdateActiveCellPosition and cleared by SelectOnSheet; while true, SelectRange
    /// selects just the remembered area instead of the whole range.
    /// </summary>
    private bool _navigatingByArea = false;
    /// <summary>
    /// Keyed by COM object id, matching the OleAPI.GetComObjectId lookup near the end of
    /// SelectOnSheet.
    /// </summary>
    protected Dictionary<IntPtr, object> MultipleSelectedSheets = null;

    /// <summary>
    /// Replaced as a whole by HighlightRanges, so it always holds the set last passed in.
    /// </summary>
    private HashSet<ColoredRange> _highlightedRanges = new HashSet<ColoredRange>();

    public bool EventsEnabled { get; set; }

    protected override string LocationSettingsKey
    {
      get { return "Location"; }
    }

    [Obsolete("Designer only", true)]
    protected SelectorForm()
    {
    }

    public SelectorForm(ModelessForm parent, IntPtr excelWindow)
      : base(parent, excelWindow)
    {
    }

    /// <summary>
    /// Drops the action entirely while EventsEnabled is false; otherwise it runs through
    /// ErrorHandler with the form's focus controller.
    /// </summary>
    protected void EventEntryPoint(Action action)
    {
      if (!EventsEnabled)
        return;

      ErrorHandler.EntryPointWithoutEvents(action, UserFocusController, this);
    }

    protected void Unhide(Range range)
    {
      SheetUnhider.TryToUnhideOne(range.Worksheet);

      // Cell unhiding is skipped when the option is off or the range has 100 or more areas; the
      // sheet itself is still unhidden.
      if (ExplorerOptions.UnhideCells == false || range.Areas.Count >= 100)
        return;

      CellUnhider.TryToUnhide(new FastRangeStore(range), CancellationToken.None);
    }

    protected void Unhide(FastRange range)
    {
      SheetUnhider.TryToUnhideOne(range.Worksheet);

      if (ExplorerOptions.UnhideCells == false)
        return;

      // Unlike the Range overload, no area-count limit applies here.
      CellUnhider.TryToUnhide(new FastRangeStore{range}, CancellationToken.None);
    }

    protected void ExpandOutline(FastRange rangeOnSheet)
    {
      CellUnhider.ExpandOutline(rangeOnSheet);
    }

    private bool SelectRange(Range range)
    {
      var areas = range.Areas;
      // A stale entry is discarded: a stored index of 2 with only 2 areas gives 3 > 2, so
      // selection falls back to the first area with no corner.
      if (!PositionMemory.TryGetValue(range, out var data) || (data.index + 1) > areas.Count)
        data = (0, ArrowFlags.None);

      // Three cases: in area mode only the remembered area is selected; index 0 selects the range
      // unchanged; otherwise the areas are reordered so the remembered one comes first and
      // receives the active cell.
      var selectResult = _navigatingByArea
        ? ExcelRange.SafeSelect(areas[data.index + 1])
        : data.index == 0
          ? ExcelRange.SafeSelect(range)
          : ExcelRange.SafeSelect(ExcelRange.ReorderAreas(range, areas[data.index + 1]));

      if (!selectResult)
        return false;

      // Moves the active cell to the remembered corner of the area without changing the selection.
      if (data.corner != ArrowFlags.None)
      {
        FastRange fr = new FastRange(areas[data.index + 1]);
        fr.SingleCell(new FastRangeCell(DrawingUtils.CornerOffset(fr.Rectangle, data.corner))).ExcelRangeOrThrow.Activate();
      }

      // Recorded only after a successful select, so MoveActiveCell and Reselect work from the
      // range actually on the sheet.
      LastSelectedRange = range;
      Utilities.Manager.ActiveCycles.Reset();

      App.ExcelApp.ScreenUpdating = true;

      return true;
    }

    /// <summary>
    /// Each arrow first moves to the opposite edge of the current area and only then steps to the
    /// neighbouring area. Example: Right on a 3-wide area whose corner lacks X gives (0, corner|X),
    /// the right edge of the same area; a second Right gives (1, corner without X), the left edge
    /// of the next area.
    /// </summary>
    private void MoveActiveCell(Direction direction)
    {
      if (LastSelectedRange == null)
        return;

      if (!ExcelRange.IsValid(LastSelectedRange))
        throw new MessageException("Cells no longer accessible.");

      var areas = LastSelectedRange.Areas;
      if (!PositionMemory.TryGetValue(LastSelectedRange, out var data) || (data.index + 1) > areas.Count)
        data = (0, ArrowFlags.None);
      (int index, ArrowFlags corner) = data;

      FastRange range = new FastRange(areas[index + 1]);
      var (dIndex, arrow) = direction switch
      {
        Direction.Left => range.Rectangle.Width > 1 && data.corner.HasFlag(ArrowFlags.X) ? (0, data.corner & ~ArrowFlags.X) : (-1, data.corner | ArrowFlags.X),
        Direction.Right => range.Rectangle.Width > 1 && !data.corner.HasFlag(ArrowFlags.X) ? (0, data.corner | ArrowFlags.X) : (1, data.corner & ~ArrowFlags.X),
        Direction.Up => range.Rectangle.Height > 1 && data.corner.HasFlag(ArrowFlags.Y) ? (0, data.corner & ~ArrowFlags.Y) : (-1, data.corner | ArrowFlags.Y),
        Direction.Down => range.Rectangle.Height > 1 && !data.corner.HasFlag(ArrowFlags.Y) ? (0, data.corner | ArrowFlags.Y) : (1, data.corner & ~ArrowFlags.Y),
        _ => throw new InvalidOperationException()
      };

      // Stepping wraps around: with 3 areas, index -1 becomes 2 and index 3 becomes 0.
      index += dIndex;
      if (index < 0)
        index = areas.Count - 1;
      if (index > areas.Count - 1)
        index = 0;

      if (index != data.index)
        range = new FastRange(areas[index + 1]);

      // A one-column or one-row area has no second edge, so that flag is cleared and the stored
      // corner matches where the cell really is.
      if (range.Rectangle.Width == 1)
        arrow = arrow & ~ArrowFlags.X;

      if (range.Rectangle.Height == 1)
        arrow = arrow & ~ArrowFlags.Y;

      if (!(App.ExcelApp.Selection is Range selected) || selected.Areas.Count > 1 || new FastRange(selected) != range)  //For some reason even though range and application selection may be the same
        if (!ExcelRange.SafeSelect(range.ExcelRange))                                                                   //excel will sometimes treat them as different and try to select
          throw new MessageException("Cannot navigate to the requested cell.") { Owner = this };                        //which causes perpetual/excess scrolling. Not doing a select when
                                                                                                                        //ranges same solves it.
      if (range.Area > 1)
        range.SingleCell(new FastRangeCell(DrawingUtils.CornerOffset(range.Rectangle, arrow))).ExcelRangeOrThrow.Activate();

      // Area mode is stored only when there is more than one area, so a later SelectRange selects
      // just this area.
      UpdateActiveCellPosition(LastSelectedRange, index, arrow, areas.Count > 1);
      // Gives focus back to the form after the sheet selection has moved.
      Activate();
    }

    /// <summary>
    /// Recurses up the parent chain, but only while each parent already has an entry for this same
    /// range.
    /// </summary>
    public virtual void UpdateActiveCellPosition(Range range, int index, ArrowFlags corner, bool navigatingByArea)
    {
      PositionMemory[range] = (index, corner);
      _navigatingByArea = navigatingByArea;

      if ((Parent is SelectorForm selectorForm) && selectorForm.PositionMemory.ContainsKey(range))
        selectorForm.UpdateActiveCellPosition(range, index, corner, navigatingByArea);
    }

    protected virtual void ExploreCurrentLocation()
    {
      if (LastSelectedRange == null)
        return;

      if (!ExcelRange.IsValid(LastSelectedRange))
        throw new MessageException("Cells no longer accessible.");

      bool reorder = PositionMemory.TryGetValue(LastSelectedRange, out var data);
      // Reordering is requested only in area mode with a stored entry; without an entry, data is
      // the default (0, None).
      ExploreLocationForm explModelessForm = new ExploreLocationForm(this, ExcelWindow, LastSelectedRange, _navigatingByArea && reorder, data.index, data.corner);
      explModelessForm.Show(App.Window);
    }

    public void Reselect()
    {
      // Runs with events suppressed, so the selection change does not trigger this form's own
      // handlers.
      this.WithoutEvents(() =>
      {
        if (ExcelRange.IsValid(LastSelectedRange))
          SelectRange(LastSelectedRange);
        else
          SelectOnSheet();
      });
    }

    protected virtual void SelectOnSheet()
    {
      if (App.ExcelApp == null)
        return;

      var treeView = GetTreeView;
      var node = treeView.CurrentNode;
      if (node == null)
        return;

      LastSelectedRange = null;
      _navigatingByArea = false;

      // If the focused node is not among the selected nodes, the last selected node that has a
      // location is used instead.
      if (treeView.SelectedNodes.Count > 0 && !treeView.SelectedNodes.Contains(node))
        node = treeView.SelectedNodes.Where(n => n.Tag is ISelectable sel && sel.ExcelLocation != null).LastOrDefault();

      var location = (node?.Tag as ISelectable)?.ExcelLocation;

      if (location == null || location is Range)
      {
        var range = location as Range;

        // With several nodes selected, the ranges of the other valid nodes on the same sheet
        // (compared by ExcelSheet.GetId) are joined to this one.
        if (range != null && treeView.SelectedNodes.Count > 1)
        {
          var sheetId = ExcelSheet.GetId(range.Worksheet);
          var rangeNodes = treeView.SelectedNodes.Where(n => n != node && 
                                                             n.Tag is ISelectable sel &&
                                                             sel.ExcelLocation is Range sr && 
                                                             ExcelRange.IsValid(sr) && 
                                                             sheetId.Equals(ExcelSheet.GetId(sr.Worksheet)))
                                                 .Select(n => (Range)((ISelectable)n.Tag).ExcelLocation).ToList();

          if (rangeNodes.Count > 0)
          {
            // The focused node's range goes first so it leads the union.
            rangeNodes.Insert(0, range);

            var union = ExcelRange.UnionRanges(rangeNodes, CancellationToken.None);

            // If the union's first area does not overlap the focused range, the areas are
            // reordered so the focused range gets the active cell.
            if (union.Areas.Count > 1 && App.ExcelApp.Intersect(union.Areas[1], range) == null)
              union = ExcelRange.ReorderAreas(union, range);

            range = union;
          }
        }

        // Covers a null location too: the current active cell is reselected.
        if (!ExcelRange.IsValid(range))
        {
          ExcelRange.SafeSelect(App.ExcelApp.ActiveCell);
        }
        else
        {
          // Unhiding comes before selecting so the target cells are visible when selected.
          Unhide(range);

          if (!SelectRange(range))
          {
            Activate();
            throw new MessageException("Cannot navigate to the requested cells.") { Owner = this };
          }
        }
      }
      else if (location is Worksheet || location is Chart)
      {
        Workbook workbook;

        try
        {
          // Worksheet and Chart share no interface exposing Parent, Name and Select, so they are
          // reached through dynamic.
          dynamic sheet = location;
          workbook = sheet.Parent;

          // A sheet in another workbook can only be selected after that workbook's first window is
          // activated.
          if (App.ExcelApp.ActiveWorkbook?.Name != workbook.Name)
            workbook.Windows[1].Activate();

          if (App.ExcelApp.ActiveSheet?.Name != sheet.Name)
          {
            if (!SheetUnhider.TryToUnhideOne(sheet))
              throw new MessageException("Cannot unhide the sheet.");

            // Select(true) replaces the current sheet selection with this sheet alone.
            sheet.Select(true);
          }

          if (location is Worksheet)
            ExcelRange.SafeSelect(App.ExcelApp.ActiveCell);
        }
        catch
        {
          Activate();
          throw new MessageException("Cannot activate the requested sheet.") { Owner = this };
        }

        // Other selected nodes with a location are grouped with the active sheet; ranges
        // contribute their worksheet.
        var rangeNodes = treeView.SelectedNodes.Where(n => n != node && 
                                                           n.Tag is ISelectable sel &&
                                                           sel.ExcelLocation != null)
                                               .Select(n => (n.Tag as ISelectable)!.ExcelLocation).ToList();
        if (rangeNodes.Count > 0)
        {
          var activeName = workbook.Name;

          using (new ExcelState(StateFlags.ScreenUpdating))
          {
            foreach (var rangeNode in rangeNodes)
            {
              try
              {
                dynamic rangeWorksheet = rangeNode is Range sr ? sr.Worksheet : rangeNode;
                // Only sheets of the same workbook can be grouped; Select(false) adds to the
                // selection, and a failure on one node is ignored.
                if (rangeWorksheet.Parent.Name == activeName)
                {
                  SheetUnhider.TryToUnhideOne(rangeWorksheet);
                  rangeWorksheet.Select(false);
                }
              }
              catch 
              { 
              }
            }
          }
        }
      }
      else if (location is Workbook workbook)
      {
        if (!ExcelBook.SafeActivate(workbook))
          throw new MessageException("Cannot activate the requested workbook.") { Owner = this };
      }

      // If the active sheet belongs to the remembered multi-sheet set, the whole set is
      // re-grouped, skipping sheets that are no longer valid.
      if (MultipleSelectedSheets?.ContainsKey(OleAPI.GetComObjectId(App.ExcelApp.ActiveSheet)) == true)
        foreach (dynamic mSheet in MultipleSelectedSheets.Values)
          if (ExcelSheet.IsValidSheet(mSheet))
            mSheet.Select(false); 

      Activate();
    }

    protected override void OnUserFocusIn()
    {
      // Highlights are raised only when other forms or maps are present that could cover them.
      if (ModelessForm.VisibleForms.Count > 1 || Features.Maps.Manager.MapCount > 0)
        MoveHighlightToTop();

      base.OnUserFocusIn();
    }

    protected override void OnUserFocusOut()
    {
      Highlighter.MarkAsDirty();

      base.OnUserFocusOut();
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      if (DesignMode)
        return;

      // Double-clicking a node reselects the last range, or the node's location when that range is
      // gone.
      GetTreeView.NodeMouseDoubleClick += delegate { ActivateHandler(); };
    }

    protected override void KeyDownHandler(object sender, KeyEventArgs e)
    {
      if (e.Handled)
        return;

      // Set up front and reset only in the default branch, so the base handler sees just the keys
      // this form does not handle.
      e.Handled = true;

      switch (e.KeyData)
      {
        case Keys.Left | Keys.Control:
        case Keys.Up | Keys.Control:
        case Keys.Down | Keys.Control:
        case Keys.Right | Keys.Control:
          {
            // KeyCode is matched because KeyData still carries the Control modifier.
            Direction dir = e.KeyCode switch
            {
              Keys.Up => Direction.Up,
              Keys.Down => Direction.Down,
              Keys.Left => Direction.Left,
              Keys.Right => Direction.Right,
              _ => throw new NotSupportedException(),
            };

            MoveActiveCell(dir);
            break;
          }
        case Keys.S | Keys.Alt:
          SelectOnSheet();
          break;
        case Keys.Z | Keys.Alt:
          ExpandCollapseAll();
          break;
        default:
          e.Handled = false;
          base.KeyDownHandler(sender, e);
          break;
      }
    }

    protected virtual void ExpandCollapseAll()
    {
      GetTreeView.CurrentNode.ExpandCollapseAll();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      if (App.ExcelApp != null)
        EntryPoint(() =>
        {
          // Removal on close is not cancellable, so no highlights are left behind.
          HighlightRanges(null, false);
          SheetUnhider.TryToRehideAll();

          // A visible parent receives this form's unhidden cells through BringOther; otherwise
          // they are rehidden, with the current selection passed along.
          if (Parent is SelectorForm selectorForm && selectorForm.Visible)
          {
            selectorForm.CellUnhider.BringOther(CellUnhider);
          }
          else
          {
            CellUnhider.TryToRehideAll(App.ExcelApp.Selection as Range);
          }
        });

      base.OnFormClosed(e);
    }

    protected void HighlightRanges(IEnumerable<ColoredRange> coloredRanges, bool cancellable = true)
    {
      // Null clears every highlight; ranges in both the old and new sets are raised rather than
      // drawn again.
      var toHighlight = coloredRanges == null
        ? new HashSet<ColoredRange>()
        : coloredRanges.ToHashSet<ColoredRange>();
      // Except is lazy but captures the old set now, so reassigning _highlightedRanges afterwards
      // does not affect it.
      var toRemove = _highlightedRanges.Except(toHighlight);

      LongAction<LongActionInfo>.Run(new LongActionInfo
                                     {
                                       Message = toHighlight.Count > 0 ? "Highlighting cells..." : "Removing cell highlight...",
                                       Maximum = toHighlight.Count + toRemove.Count(),
                                       Cancellable = cancellable
                                     },
                                     ps =>
                                     {
                                       foreach (var cr in toRemove)
                                       {
                                         if (cr.Range != null)
                                         {
                                           Highlighter.RemoveHighlight(this, cr.Range, HighlightProperty.Interior, default, true);
                                           ps.Cancel.ThrowIfCancellationRequested();
                                           ps.Info.Value++;
                                           ps.Report();
                                         }
                                       }

                                       foreach (var cr in toHighlight)
                                       {
                                         if (cr.Range != null)
                                         {
                                           // An already highlighted range keeps its existing color
                                           // and is only moved to the top.
                                           if (_highlightedRanges.Contains(cr))
                                             Highlighter.MoveToTop(this, cr.Range, HighlightProperty.Interior, default, true);
                                           else
                                             Highlighter.Highlight(this, cr.Range, HighlightProperty.Interior, cr.Color, ps.Stop, true);

                                           // Cancellation is checked after each range, so a cancel
                                           // stops between ranges.
                                           ps.Cancel.ThrowIfCancellationRequested();
                                           ps.Info.Value++;
                                           ps.Report();
                                         }
                                       }

                                       return true;
                                     });

      _highlightedRanges = toHighlight;
    }

    protected virtual void MoveHighlightToTop()
    {
      // If highlighting has been turned off in the options, existing highlights are removed
      // instead of raised.
      if (!ExplorerOptions.HighlightCells && _highlightedRanges.Count > 0)
      {
        HighlightRanges(null, true);
        return;
      }
      
      foreach (var cr in _highlightedRanges)
        if (cr.Range != null)
          Highlighter.MoveToTop(this, cr.Range, HighlightProperty.Interior, default, true);
    }

    /// <summary>
    /// Does the same work as Reselect, but without suppressing events.
    /// </summary>
    private void ActivateHandler()
    {
      if (ExcelRange.IsValid(LastSelectedRange))
        SelectRange(LastSelectedRange);
      else
        SelectOnSheet();
    }
  }
}
