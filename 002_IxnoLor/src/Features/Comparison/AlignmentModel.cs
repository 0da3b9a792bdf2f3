/*
 * Scans every open workbook that holds the alignment style for rows and columns carrying that
 * style, builds the AlignmentItem tree from them, and removes selected alignment ranges in bulk.
 * The constructor runs the search under a progress form, merges the single-line ranges it finds,
 * records each sheet's size and builds the tree; an empty result or a cancellation throws instead.
 * RemoveAlignment deletes items through AlignmentItem.Remove, collects failures without stopping,
 * refreshes the tree and reports the failures in one message.
 */
using Lormevia.Common;
using Lormevia.Common.PropStore;
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Comparison
{
  internal class AlignmentModel : TreeModel<AlignmentItem>
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly AlignmentItem _root;

    /// <summary>
    /// Sheet sizes by sheet id, which AlignmentItem uses to tell column bands from row bands.
    /// </summary>
    public Dictionary<nint, Size> SheetSizes { get; }
    /// <summary>
    /// Flags of the modes actually found; stays None when nothing is found.
    /// </summary>
    public Alignment Types { get; private set; }
    public override AlignmentItem Root => _root;
    /// <summary>
    /// The item behind the exception reported by the last RemoveAlignment call.
    /// </summary>
    public AlignmentItem FailedItem { get; private set; }
    public IWin32Window Owner { get; set; } = App.Window;
    public XlReferenceStyle ReferenceStyle { get; set; } = XlReferenceStyle.xlA1;
    public bool OnlyRangesAreSelectable { get; set; } = true;
    public FormulaStyle FormulaStyle { get; set; }

    public AlignmentModel()
    {
      log.Info("Looking for alignment rows");
      var found = new FastRangeStore();
      Types = Alignment.None;

      using (new ExcelState(StateFlags.WaitCursor))
      {
        var longAction = new LongAction<ProgressForm, ProgressInfo>(() => new ProgressForm
        {
          TaskHeader = "Current sheet:",
          FoundHeader = "Items found:",
          ShowSkipButton = false,
        }, 2000);
        longAction.Run((stop, cancel, progress) =>
        {
          var info = new ProgressInfo { Status = ProgressStatus.Preparing };
          progress.Report(info);

          var sheets = new FastRangeStore();
          int count = 0;
          // count tallies every open workbook, not only those with the style; with fewer than two,
          // task names leave out the workbook name.
          foreach (Workbook wkb in App.ExcelApp.Workbooks)
          {
            ++count;
            // Workbooks without the alignment style are skipped, since none of their cells can
            // carry it.
            if (wkb.GetStyle(Manager.AlignmentStyleName) != null)
            {
              foreach (Worksheet ws in wkb.Worksheets)
              {
                var range = ws.SmartUsedRange(cancel);
                // The progress maximum adds height plus width per sheet, matching the rows pass
                // and the columns pass, which later add used.Height and used.Width.
                info.Maximum += range.Rectangle.Height + range.Rectangle.Width;
                sheets.Add(range);
                cancel.ThrowIfCancellationRequested();
              }
            }
          }

          info.Status = ProgressStatus.SearchingAlignmentRows;
          progress.Report(info);

          Alignment[] alignmentModes = { Alignment.Rows, Alignment.Columns };
          foreach (var range in sheets)
          {
            info.TaskName = count < 2 ? range.Worksheet.Name : $"[{(range.Worksheet.Parent as Workbook).Name}]{range.Worksheet.Name}";
            progress.Report(info);
            var sc = new SheetContext(range);
            Size sheetSize = sc.SheetSize;
            Rectangle used = sc.UsedRectangle;
            foreach (var mode in alignmentModes)
            {
              var styleProp = new RangeSinglePropStore(sc, new StyleProp());
              // Only one line is examined per mode: the first used column for rows and the first
              // used row for columns, so a styled line is found by its cell there.
              Rectangle rect = new Rectangle(used.X, used.Y,
                mode == Alignment.Rows ? 1 : used.Width, mode == Alignment.Rows ? used.Height : 1);
              FastRange oneLineRange = new FastRange(rect, range);
              // The styles on that line are collected, and only those named as the alignment style
              // are used, with their DerivedFrom rectangle giving the styled cells.
              if (styleProp.TryToStore(oneLineRange, stop))
              {
                foreach (StyleProp style in styleProp)
                {
                  if (style.ExcelStyle.Name == Manager.AlignmentStyleName)
                  {
                    rect = style.DerivedFrom.Rectangle;
                    // A styled block as tall as the whole used range is skipped in the rows pass,
                    // and the columns pass does the same with widths; each styled line becomes its
                    // own full-width range, so a block at rows 4 to 6 adds three ranges.
                    if (mode == Alignment.Rows && rect.Height < used.Height)
                    {
                      for (int by = 0; by < rect.Height; by++)
                      {
                        found.Add(new FastRange(new Rectangle(1, rect.Y + by, sheetSize.Width, 1), style.DerivedFrom));
                        stop.ThrowIfCancellationRequested();
                      }
                      info.ItemsFound += rect.Height;
                      Types |= mode;
                    }
                    else if (mode == Alignment.Columns && rect.Width < used.Width)
                    {
                      for (int bx = 0; bx < rect.Width; bx++)
                      {
                        found.Add(new FastRange(new Rectangle(rect.X + bx, 1, 1, sheetSize.Height), style.DerivedFrom));
                        stop.ThrowIfCancellationRequested();
                      }
                      info.ItemsFound += rect.Width;
                      Types |= mode;
                    }
                    progress.Report(info);
                  }
                  stop.ThrowIfCancellationRequested();
                }
              }
              info.Value += mode == Alignment.Rows ? used.Height : used.Width;
              progress.Report(info);
            }
          }
          return true;
        });
        if (longAction.CancellationWasRequested)
          throw new OperationCanceledException();
        // An empty result raises an info-only message instead of building an empty tree.
        if (found.Count == 0)
          throw new MessageException("No alignment rows or columns have been found.") { Owner = Owner, InfoOnly = true };
        var mergeLongAction = new LongAction<LongActionForm, LongActionInfo>(() => new LongActionForm(false, true), 3000);
        if (!mergeLongAction.Run((stop, cancel, progress) =>
        {
          // The single-line ranges are merged under a second progress form; cancelling it aborts
          // the whole constructor.
          found.MergeRanges(cancel);
          return true;
        }))
          throw new OperationCanceledException();
      }

      // SheetSizes must be filled before BuildTree, since the AlignmentItem constructor reads it
      // to pick each range's type.
      this.SheetSizes = found.SheetIds.ToDictionary(id => id, id => found.GetWorksheetById(id).GetSize());
      _root = new AlignmentItem(this);
      _root.BuildTree(found);
    }

    public void RemoveAlignment(IEnumerable<AlignmentItem> items)
    {
      int failed = 0;
      Exception exception = null;
      this.FailedItem = null;
      // Selecting a workbook or sheet item selects every range beneath it, and the set drops
      // duplicates.
      HashSet<AlignmentItem> itemsSet = items.SelectMany(i => i.DeepList()).Where(i => i.Object is FastRange).ToHashSet();
      if (itemsSet.Count == 0)
        return;
      // A single item is removed directly and may prompt before a non-blank range is deleted;
      // several items run under a progress form and fail without asking.
      bool interactiveMode = itemsSet.Count == 1;
      bool DoRemove(CancellationToken stop, CancellationToken cancel, IProgress<LongActionInfo> progress)
      {
        var info = new LongActionInfo()
        {
          Maximum = itemsSet.Count,
          Message = "Removing alignment rows...",
        };
        progress?.Report(info);
        // Screen updating, events and automatic calculation are off during deletion, and the state
        // is disposed in finally.
        var state = new ExcelState(StateFlags.NoScreenUpdating | StateFlags.NoEvents | StateFlags.ManualCalculation);
        try
        {
          foreach (var item in Root.DeepList(false, false, true))
          {
            stop.ThrowIfCancellationRequested();

            // Hidden items, already removed or no longer valid, are skipped.
            if (itemsSet.Contains(item) && !item.IsHidden)
            {
              try
              {
                item.Remove(interactiveMode);
                ++info.Value;
                progress?.Report(info);
              }

              // NOTE: Catch COM exceptions here to continue trying alignment rows if the excel sheet is protected
              // Also catch cancellation so it can continue and remove the alignment rows that are not read only
              catch (Exception x) when (x is COMException || x is MessageException || x is OperationCanceledException)
              {
                failed += item.Count;
                // A cancellation is kept only when nothing else has been recorded, so any real
                // error replaces it, and the last such error wins.
                if (exception == null || !(x is OperationCanceledException))
                {
                  exception = x;
                  FailedItem = item;
                }
              }
            }
          }
        }
        finally
        {
          state.Dispose();
          // Refreshing recounts lines and hides the removed items, even when a stop request ended
          // the loop early.
          this.Root.RefreshTree(false);
        }
        return true;
      };

      if (interactiveMode)
      {
        DoRemove(CancellationToken.None, CancellationToken.None, null);
      }
      else
      {
        var longAction = new LongAction<LongActionForm, LongActionInfo>(
          () => new LongActionForm(false, true), 3000);
        longAction.Run(DoRemove);
      }
      // When the recorded exception is a cancellation, no message is raised; MessageException
      // failures are shown but not logged.
      if (failed > 0 && !(exception is OperationCanceledException))
      {
        if (!(exception is MessageException))
          log.Error("Alignment exception", exception);
        throw new MessageException($"Failed to remove {failed} item{(failed == 1 ? "" : "s")}.{(exception is COMException ? " This may be due to sheet protection." : "")}\n\n{exception.Message}")
        {
          Owner = Owner
        };
      }
    }
  }
}
