/*
 * Combines several composite property stores so that they act as one: storing, applying, counting
 * and enumerating are each forwarded to the inner stores in array order. The stores are expected
 * to share one context, since only the first store's context is exposed.
 */
using Lormevia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IxnoLor.PropStore
{
    /// <summary>
    /// Aggregate of some prop collections.
    /// </summary>
    /// <typeparam name="T">Type of object owning the property storage.</typeparam>
    internal class MultiPropStore<T, Ctx> : ICompositeStore<T, Ctx>
    {
        public T StoredObject { get; private set; }
        public int Count => _stores.Sum(s => s.Count);
        /// <summary>
        /// Requires at least one store, because First throws on an empty array.
        /// </summary>
        public Ctx Context => _stores.First().Context;
        protected readonly ICompositeStore<T, Ctx>[] _stores;

        public MultiPropStore(params ICompositeStore<T, Ctx>[] stores)
        {
            _stores = stores;
        }

        /// <summary>
        /// All stops at the first store that fails, so later stores are not attempted, and earlier
        /// ones keep what they stored; StoredObject is set only when every store succeeds.
        /// </summary>
        public bool TryToStore(T obj, CancellationToken ct = default)
        {
            StoredObject = default;
            if (_stores.All(c => c.TryToStore(obj, ct)))
            {
                StoredObject = obj;
                return true;
            }
            return false;
        }

        public void Apply(T obj, CancellationToken ct = default,
            IProgress<LongActionInfo> progress = null, LongActionInfo info = null)
        {
            // Creates one shared progress record that is sized to the total property count, so
            // that all stores advance the same bar.
            if (progress != null && info == null)
            {
                info = new LongActionInfo
                {
                    Maximum = this.Count,
                };
            }
            foreach (var collection in _stores)
            {
                collection.Apply(obj, ct, progress, info);
                // Cancellation is also checked between stores, so a cancel stops before the next
                // store starts.
                ct.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Yields the properties of every store in turn, in store order.
        /// </summary>
        public IEnumerator<IProperty<T>> GetEnumerator() => _stores.SelectMany(s => s).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
