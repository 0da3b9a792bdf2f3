/*
 * Specializes SplittablePropStore for a single range property. It adds Excel state handling when
 * formulas are stored or applied, plus a flag that lets an outer store take over that handling.
 */
using System.Threading;
using Lormevia.Common.Logging;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore
{
    internal class RangeSinglePropStore : SplittablePropStore<FastRange, ISheetContext>
    {
        #region Constructors

        public RangeSinglePropStore(ISheetContext context, RangeProp prop) : base(context, prop)
        {
        }

        #endregion

        #region Interface ICompositeStore<out T, out Ctx>

        /// <summary>
        /// MultiRangeStore sets this to true, because it already opens the NoTransitionNavigKeys
        /// scope around all ranges.
        /// </summary>
        public bool MultiMode { get; set; }

        public override bool TryToStore(FastRange range, CancellationToken ct = default)
        {
            // Returns before the base method runs, so entries from an earlier successful store are
            // kept.
            if (range?.ExcelRange == null)
            {
                return false;
            }

            if (Prop is RangeProp.Formulas && !MultiMode)
            {
                using (new ExcelState(StateFlags.NoTransitionNavigKeys))
                {
                    return base.TryToStore(range, ct);
                }
            }
            else
            {
                return base.TryToStore(range, ct);
            }
        }

        public override void Apply(FastRange range, CancellationToken ct = default,
            System.IProgress<Common.LongActionInfo> progress = null, Common.LongActionInfo info = null)
        {
            // An invalid target throws before any cell is cleared or written.
            if (!range.IsValid()) throw new Common.MessageException("Cannot access required cells.");

            // With no stored entries, the target is neither switched to manual calculation nor
            // cleared.
            using (new ExcelState(Prop is RangeProp.Formulas && Count > 0 ? StateFlags.ManualCalculation : 0))
            {
                if (Prop is RangeProp.Formulas && Count > 0)
                {
                    // so that clear occurs before targeting property is applied first time
                    range.ExcelRange.ClearContents();
                }

                base.Apply(range, ct, progress, info);
            }
        }

        #endregion
    }
}
