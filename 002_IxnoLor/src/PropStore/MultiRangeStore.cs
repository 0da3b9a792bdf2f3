/*
 * Captures chosen properties from several ranges on one sheet, creating one RangeStore per range.
 * It later replays them onto a target list of the same length, by position. TryToStore must
 * succeed before Apply, because Apply relies on the per-range stores it builds. StoredObject is
 * set only after every range has been stored. Enumerating the store flattens the stored property
 * entries of all ranges into one sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lormevia.Common;
using Lormevia.Common.Logging;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore
{
    internal class MultiRangeStore : IStore<IReadOnlyList<FastRange>, ISheetContext>, IReadOnlyCollection<RangeProp>
    {
        #region Constructor

        /// <summary>
        /// The same property kinds are handed to every RangeStore created in TryToStore. Because of
        /// params, the array may be empty.
        /// </summary>
        public MultiRangeStore(ISheetContext context, params RangeProp[] props)
        {
            _props = props;
            Context = context;
            _stores = new List<RangeStore>();
        }
       
        #endregion

        #region Fields

        private readonly List<RangeStore> _stores;
        private readonly RangeProp[] _props;

        #endregion

        #region Properties

        public IReadOnlyList<RangeProp> PropTypes => Array.AsReadOnly(_props);
        public ISheetContext Context { get; }

        #endregion

        #region IStore

        public IReadOnlyList<FastRange> StoredObject { get; private set; }

        /// <summary>
        /// Sums the stored entries of all ranges; two ranges holding 3 and 5 entries give 8. Apply
        /// uses this total as the progress maximum.
        /// </summary>
        public int Count => _stores.Sum(s => s.Count);

        public bool TryToStore(IReadOnlyList<FastRange> rangesOnOneSheet, CancellationToken ct = default)
        {
            // Clearing comes before the null or empty check, so stores from an earlier call never
            // survive a new call.
            _stores.Clear();
            if (rangesOnOneSheet == null || rangesOnOneSheet.Count == 0) return false;
            StoredObject = null;
            StateFlags flags = 0;
            // if any of the properties is formulas, turn off any automatic changes to them (autocorrect/"intellisense" when selecting string literals)
            if (_props.Any(p => p is RangeProp.Formulas)) flags |= StateFlags.NoTransitionNavigKeys;
            
            // The using block disposes the ExcelState even when a range fails or cancellation
            // throws.
            using (new ExcelState(flags))
            {
                foreach (var range in rangesOnOneSheet)
                {
                    ct.ThrowIfCancellationRequested();
                    // MultiMode tells the inner single-property stores to skip their own
                    // NoTransitionNavigKeys scope, since one scope already covers the whole loop.
                    var store = new RangeStore(Context, _props) { MultiMode = true };
                    // store a single range but only one object and get back list of properties of corresponding type
                    if (!store.TryToStore(range, ct))
                    {
                        // A single failing range fails the whole call, and StoredObject stays
                        // null.
                        return false;
                    }
                    _stores.Add(store);
                }
            }

            StoredObject = rangesOnOneSheet; // only set if everything went smoothly, leave null if otherwise
            return true;
        }

        public void Apply(IReadOnlyList<FastRange> ranges, CancellationToken ct = default,
            System.IProgress<LongActionInfo> progress = null, LongActionInfo info = null)
        {
            // Target i receives the properties captured from source range i, so the counts must
            // match. For example, 3 stored ranges and 2 targets throw.
            if (ranges.Count != _stores.Count)
            {
                throw new Common.UnexpectedException($"Lists must contain {_stores.Count} ranges.");
            }
            StateFlags flags = 0;
            // Manual calculation is requested only when formulas are among the properties and
            // there is something to write; otherwise no state flags are set.
            if (_props.Any(p => p is RangeProp.Formulas) && _stores.Count > 0 && ranges.Count > 0) flags |= StateFlags.ManualCalculation;
            
            using (new ExcelState(flags))
            {
                // A LongActionInfo created here is passed to every inner Apply, so the count
                // accumulates across ranges instead of restarting for each.
                if (progress != null && info == null)
                {
                    info = new LongActionInfo {Maximum = Count};
                }

                for (int i = 0; i < _stores.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    _stores[i].Apply(ranges[i], ct, progress, info);
                    if (progress != null)
                    {
                        // Reports once after each range, in addition to anything the inner stores
                        // report.
                        progress.Report(info);
                    }
                }
            }
        }

        public IEnumerator<RangeProp> GetEnumerator()
        {
            // The cast picks the IProperty<FastRange> enumeration of each RangeStore to flatten.
            // Cast<RangeProp> then throws if an entry is not a RangeProp.
            return _stores.SelectMany(s => (IEnumerable<IProperty<FastRange>>) s).Cast<RangeProp>()
                .GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
