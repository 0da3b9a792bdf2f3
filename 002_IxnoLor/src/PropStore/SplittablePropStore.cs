/*
 * Captures one property of an object by recursive splitting. The store first tries to derive the
 * property from the whole object. If that fails, it asks the property to split the object and
 * retries each part, recording one property instance per part that succeeds. Apply walks these
 * instances and writes each onto the part of the target that matches it. TryToStore must run
 * first, because Apply reads StoredObject and the recorded entries.
 */
using System.Collections.Generic;
using System.Threading;
using Lormevia.Common;
using Lormevia.Common.Logging;

namespace IxnoLor.PropStore
{
    internal class SplittablePropStore<T, Ctx> : ICompositeStore<T, Ctx>, IReadOnlyCollection<IProperty<T>>
    {
        #region Constructors

        public SplittablePropStore(Ctx context, ISplittableProp<T, Ctx> prop)
        {
            Prop = prop;
            Context = context;
            _dic = new Dictionary<T, ISplittableProp<T, Ctx>>();
        }

        #endregion

        #region Fields

        /// <summary>
        /// Maps the part a property was derived from to the property holding its value. A second
        /// entry with an equal DerivedFrom overwrites the first.
        /// </summary>
        private readonly Dictionary<T, ISplittableProp<T, Ctx>> _dic;

        #endregion

        #region Private functions

        private bool Store(List<T> list, CancellationToken ct)
        {
            // Trace: the whole object A fails and splits into B and C. B derives successfully,
            // while C splits into D and E, which both derive. The result is three entries: B, D
            // and E.
            bool DeriveFrom(T obj)
            {
                ISplittableProp<T, Ctx> prop = Prop.New();
                if (prop.TryToDerive(obj, this))
                {
                    if (prop.DerivedFrom == null)
                    {
                        // DerivedFrom becomes the dictionary key, so a successful derive must set
                        // it.
                        throw new Common.UnexpectedException("StoredObject property must be set");
                    }

                    _dic[prop.DerivedFrom] = prop;
                    return true;
                }

                List<T> splitList = prop.Split(obj, Context);

                // A null split fails the whole store. An empty split list succeeds with no
                // entries, because the loop below has nothing to check.
                return splitList != null && Store(splitList, ct);
            }

            foreach (var obj in list)
            {
                ct.ThrowIfCancellationRequested();
                if (!DeriveFrom(obj))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Interface IPropStore<in T>

        public T StoredObject { get; private set; }
        public int Count => _dic.Count;
        protected ISplittableProp<T, Ctx> Prop { get; }
        public Ctx Context { get; }

        public virtual bool TryToStore(T obj, CancellationToken ct = default)
        {
            _dic.Clear();
            // Set before Store runs, so it is already visible through the store passed to each
            // TryToDerive.
            StoredObject = obj;
            if (!Store(new List<T> { obj }, ct))
            {
                // On failure, StoredObject is reset to its default, but entries derived before the
                // failure remain in _dic.
                StoredObject = default(T);
                return false;
            }

            return true;
        }

        public virtual void Apply(T obj, CancellationToken ct = default, System.IProgress<LongActionInfo> progress = null,
            LongActionInfo info = null)
        {
            if (progress != null && info == null)
            {
                // Only a locally created info is sized to this store's Count. A caller-supplied
                // info keeps its own maximum and running value.
                info = new LongActionInfo {Maximum = Count};
            }

            foreach (var prop in _dic.Values)
            {
                ct.ThrowIfCancellationRequested();
                // The property receives the whole stored object and the whole target, and finds
                // its own part of the target itself.
                prop.Apply(prop.LocateTargetPart(StoredObject, obj));
                if (info != null) info.Value++;

                // Reports whenever the running value hits a multiple of 10. With 25 entries
                // starting from 0, reports happen at 10 and 20 only.
                if (progress != null && info.Value % 10 == 0)
                {
                    progress.Report(info);
                }
            }
        }

        public IEnumerator<IProperty<T>> GetEnumerator()
        {
            // Entries come out in Dictionary order, which is not guaranteed to be the order in
            // which the parts were found.
            return _dic.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
