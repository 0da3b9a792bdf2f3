/*
 * Saves cell properties of a selection before an edit and puts them back on undo. The constructor
 * stores the chosen RangeProp values for the selected areas, widened to cover a pasted block, and
 * asks the user whether to go on without undo if storing fails. Run reselects the range, applies
 * the stored values with screen updating off, and then copies the copied range again.
 */
using Lormevia.Common;
using IxnoLor.PropStore;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace IxnoLor.Features.Utilities
{
    class SelectedRangeUndo:UndoAction
    {
        private readonly MultiRangeStore _propStore;

        public Range Selection { get; set; }
        public Range CopiedRange { get; set; }
        public List<FastRange> Ranges { get; }

        public SelectedRangeUndo(Range selectedRange, Range copiedRange, params RangeProp[] rangeProps)
        {
            Selection = selectedRange ?? throw new UnexpectedException("Undo range cannot be null");
            FastRangeStore frStore = new FastRangeStore(selectedRange);
            // A multi-cell copy pastes a block of its own size at each area's top-left corner, so
            // each area is grown to at least that width and height. Example: one cell at B2 with a
            // copy 3 wide and 2 high becomes B2:D3.
            if(copiedRange is not null && copiedRange.CountLarge > 1)
            {
                FastRange frCopiedRange = new FastRange(copiedRange);
                FastRangeStore enlargedFrStore = new FastRangeStore();
                foreach (FastRange fr in frStore)
                {
                    Size sz = new Size(Math.Max(frCopiedRange.Rectangle.Width, fr.Rectangle.Width), Math.Max(frCopiedRange.Rectangle.Height, fr.Rectangle.Height));
                    enlargedFrStore.Add(new FastRange(new Rectangle(fr.Rectangle.Location, sz), fr));
                }
                frStore = enlargedFrStore;
            }

            _propStore = new MultiRangeStore(new SheetContext(frStore.Worksheets.First()), rangeProps);
            Ranges = new FastRangeStore(frStore).ToOrderedList();
            // When the areas hold more than 1000 cells in total, storing runs under a progress
            // form that can stop it.
            if (Ranges.Sum(r => r.Area) > 1000)
            {
                LongAction<LongActionForm, ILongActionInfo> longaction = new LongAction<LongActionForm, ILongActionInfo>(
                    () => new LongActionForm("Checking cells...", null), 3000
                    );
                CanRun = longaction.Run((stop, cancel, progress) =>  _propStore.TryToStore(Ranges, stop));
            }
            else
            {
                CanRun = _propStore.TryToStore(Ranges);
            }
            // Declining throws OperationCanceledException, so construction fails and the caller
            // gets no undo action.
            if (!CanRun && MessageBox.Show("Unable to check the cells. Continue without undo?",
                "IxnoLor", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }
        }
        public override void Run()
        {
            if(Selection != null && !ExcelRange.SafeSelect(Selection))
            {
                throw new MessageException("Range not accessible.");
            }

            using (ExcelState state = new ExcelState(StateFlags.NoScreenUpdating))
            {
                // Fewer than 10 stored properties are applied directly; more run under a progress
                // form, and cancelling that form throws OperationCanceledException.
                if (_propStore.Count < 10)
                {
                    _propStore.Apply(Ranges, CancellationToken.None);
                }
                else
                {
                    LongAction<LongActionForm, ILongActionInfo> longaction = new LongAction<LongActionForm, ILongActionInfo>(
                        () => new LongActionForm("Restoring cells...", null), 3000
                        );

                    if (!longaction.Run((stop, cancel, progress) => {  _propStore.Apply(Ranges, stop, progress); return true; }))
                    {
                        throw new OperationCanceledException();
                    }
                }
                // Copying again puts the copied range back on the clipboard after the restore.
                CopiedRange?.Copy(System.Type.Missing);
            }
        }

    }
}
