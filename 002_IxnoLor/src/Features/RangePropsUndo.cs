/*
 * Undo action that snapshots the given properties of a set of ranges when it is created and writes
 * them back when it runs. The constructor stores the current values and shows a progress dialog
 * for large ranges. If storing fails, it lets the user cancel the whole operation. Run restores
 * the selection, reapplies the stored values and then optionally copies a range.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using System.Linq;
using Lormevia.Common.PropStore;
using System.Windows.Forms;

namespace IxnoLor.Features
{
  internal class RangePropsUndo : UndoAction
  {
    private readonly RangeProp[] _props;

    public Range? SelectAfterUndo { get; set; }
    public Range? CopyAfterUndo { get; set; }

    public MultiRangeStore? PropStore { get; }

    public FastRangeStore? Ranges => PropStore?.StoredObject;

    public override bool IncludesFormulaChanges => _props.Any(p => p is FormulasProp);

    /// <summary>
    /// props objects are used and stored for later use! They should not be changed or reused after passing here.
    /// </summary>
    public RangePropsUndo(FastRangeStore ranges, params RangeProp[] props)
    {
      _props = props;
      PropStore = new MultiRangeStore(props);

      // Above 1000 cells in total, storing runs as a stoppable long action. If the user answers
      // Yes to the prompt below, the action is kept with CanRun false.
      if (ranges.Sum(r => r.Area) > 1000)
        CanRun = LongAction<LongActionInfo>.Run(new LongActionInfo("Checking cells..."), 3000, (ps) =>
        {
          return PropStore.TryToStore(ranges, ps.Stop);
        });
      else
        CanRun = PropStore.TryToStore(ranges);

      if (!CanRun)
      {
        if (MessageBox.Show("Unable to check the cells. Continue without undo?", "IxnoLor",
          MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
        {
          PropStore = null;
          throw new OperationCanceledException();
        }
      }
    }

    public override void Run()
    {
      if (SelectAfterUndo != null && !ExcelRange.SafeSelect(SelectAfterUndo))
        throw new MessageException("Range not accessible.");

      if (PropStore != null)
      {
        if (Ranges?.Count > 0)
        {
          // Fewer than 10 stored items are applied directly; more go through a cancellable long
          // action, and cancelling it aborts the undo.
          if (PropStore.Count < 10)
            PropStore.Apply(Ranges, default, StateFlags.DoNotAskOk);
          else if (!LongAction<LongActionInfo>.Run(new LongActionInfo("Restoring cells..."), 3000, (ps) =>
          {
            PropStore.Apply(Ranges, ps.Cancel, StateFlags.DoNotAskOk);
            return true;
          }))
            throw new OperationCanceledException();
        }
      }

      CopyAfterUndo?.Copy();
    }
  }
}
