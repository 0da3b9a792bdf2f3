/*
 * Stores the same set of range properties for every range in a FastRangeStore, one RangeStore per
 * range, and writes them back to the same ranges or to a set of matching shape. TryToStore sorts
 * the ranges and reads each one inside a single Excel state built from the props' requirements. It
 * must succeed before Apply can be called. Apply pairs stores and ranges by position in the sorted
 * order, so the i-th store goes to the i-th range. The sheet context cache and the prop prototypes
 * are shared with clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lormevia.Common.PropStore
{
    public class MultiRangeStore : IReadOnlyCollection<RangeProp>
    {
        /// <summary>
        /// _stores[i] belongs to _orderedList[i].
        /// </summary>
        private readonly List<RangeStore> _stores;
        private readonly RangeProp[] _props;
        private IReadOnlyList<FastRange> _orderedList;
        
        public IReadOnlyList<RangeStore> Stores => _stores;
        public IReadOnlyList<RangeProp> PropTypes => Array.AsReadOnly(_props);
        public SheetContextCache ContextCache { get; set; }

        public MultiRangeStore(params RangeProp[] props)
        {
            _props = props;
            _stores = new List<RangeStore>();
        }

        /// <summary>
        /// The props array and the context cache are shared, while each RangeStore is cloned so the
        /// copy's stored values are separate.
        /// </summary>
        private MultiRangeStore(MultiRangeStore source)
        {
            _props = source._props;
            _stores = source.Stores.Select(s => (RangeStore)s.Clone()).ToList();
            StoredObject = source.StoredObject;
            ContextCache = source.ContextCache;
            _orderedList = source._orderedList;
        }

        public MultiRangeStore Clone() => new MultiRangeStore(this);

        public FastRangeStore StoredObject { get; private set; }
        public int Count => _stores.Sum(s => s.Count);

        public bool TryToStore(FastRangeStore ranges, CancellationToken ct = default)
        {
            _stores.Clear();

            if (ranges.Count == 0)
            {
                return false;
            }

            ContextCache ??= new SheetContextCache();
            // Reset before reading and set only after every range is stored, so Apply refuses to
            // run after a store that failed partway through the loop.
            StoredObject = null;
            _orderedList = ranges.ToOrderedList();

            // The props' required Excel states are combined so one ExcelState covers the reading
            // of every range.
            StateFlags flags = StateFlags.None;
            foreach (RangeProp p in _props)
            {
                flags |= p.RequiredExcelState;
            }

            using (new ExcelState(flags))
            {
                foreach (FastRange r in _orderedList)
                {
                    ct.ThrowIfCancellationRequested();
                    
                    // An invalid range aborts the whole store; stores added for earlier ranges
                    // remain in _stores.
                    if (!r.IsValid())
                    {
                        return false;
                    }

                    // Each range gets its own RangeStore, with its sheet context taken from the
                    // shared cache.
                    var s = new RangeStore(ContextCache.GetContext(r), _props) { MultiMode = true };
                    if (!s.TryToStore(r, ct))
                    {
                        return false;
                    }
                    
                    _stores.Add(s);
                }
            }

            StoredObject = ranges;
            return true;
        }

        public void Apply(FastRangeStore ranges, CancellationToken ct = default, StateFlags stateFlags = StateFlags.None)
        {
            if (StoredObject == null || _orderedList == null)
            {
                throw new UnexpectedException("Nothing has been stored");
            }

            if (ranges.Count != Stores.Count)
            {
                throw new UnexpectedException($"Lists must contain {Stores.Count} ranges.");
            }

            IReadOnlyList<FastRange> orderedList;
            
            // Applying to the same collection reuses the sorted list. Any other collection is
            // sorted again and checked pair by pair, so if the ranges were stored as a 2x2 block
            // then a single cell, the new set must also sort into a 2x2 block followed by a single
            // cell.
            if (ranges.Equals(StoredObject))
            {
                orderedList = _orderedList;
            }
            else
            {
                orderedList = ranges.ToOrderedList();

                for (int i = 0; i < orderedList.Count; i++)
                {
                    if (orderedList[i].Rectangle.Size != _orderedList[i].Rectangle.Size)
                    {
                        throw new UnexpectedException("Cannot apply stored properties to a range of a different size.");
                    }
                }
            }

            // When a FormulasProp is present, calculation is switched to manual while writing.
            if (_props.Any(p => p is FormulasProp) && Stores.Count > 0 && ranges.Count > 0)
            {
                stateFlags |= StateFlags.ManualCalculation;
            }

            Exception remainingException = null;

            // A failing range does not stop the others: the first exception is rethrown after all
            // ranges are tried and the Excel state is restored. Cancellation is checked outside
            // the try, so it stops the loop at once.
            using (new ExcelState(stateFlags))
            {
                for (int i = 0; i < Stores.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        Stores[i].Apply(orderedList[i], ct);
                    }
                    catch (Exception ex)
                    {
                        remainingException ??= ex;
                    }
                }
            }

            if (remainingException != null)
            {
                throw remainingException;
            }
        }

        /// <summary>
        /// Flattens the props of every store, in store order.
        /// </summary>
        public System.Collections.Generic.IEnumerator<RangeProp> GetEnumerator()
            => Stores.SelectMany(s => s.AsEnumerable()).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
