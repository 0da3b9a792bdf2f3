/*
 * Combines several single-prop stores, one per prop given, over the same range. Each inner store
 * runs in MultiMode, so the outer store joins all the props' required states into one ExcelState
 * for the whole read. Storing succeeds only if every inner store succeeds, and Apply writes each
 * inner store onto the target in the order the props were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lormevia.Common.PropStore;

public class RangeStore : IStore<FastRange, ISheetContext>, IReadOnlyCollection<RangeProp>
{
    public RangeSinglePropStore[] SinglePropStores => _stores;
    public FastRange? StoredObject { get; private set; }
    public IReadOnlyList<RangeProp> PropTypes => Array.AsReadOnly(_props);

    /// <summary>
    /// Taken from the first inner store, so a store built with no props throws here.
    /// </summary>
    public ISheetContext Context => _stores.First().Context;

    public int Count => _stores.Sum(s => s.Count);

    public bool MultiMode { get; set; }

    public bool TryToStore(FastRange range, CancellationToken ct = default)
    {
        var needed = default(StateFlags);
        // In MultiMode the caller is left to set the state, so nothing is combined. Otherwise the
        // flags of all props are ORed and held once around all inner stores.
        if (!MultiMode)
            foreach (RangeProp prop in _props)
                needed |= prop.RequiredExcelState;

        if (needed == default(StateFlags))
            return TryToStorePrivate(range, ct);

        using var st = new ExcelState(needed);
        return TryToStorePrivate(range, ct);
    }

    private bool TryToStorePrivate(FastRange range, CancellationToken ct = default)
    {
        StoredObject = null;
        // All stops at the first inner store that fails, leaving the later ones unstored and
        // StoredObject null.
        if (!_stores.All(c => c.TryToStore(range, ct)))
            return false;
        StoredObject = range;
        return true;
    }

    public void Apply(FastRange range, CancellationToken ct = default)
    {
        foreach (var store in _stores)
        {
            store.Apply(range, ct);
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Returns the first inner store whose prop type is the given type or derives from it, or null
    /// when none matches.
    /// </summary>
    public RangeSinglePropStore? GetSinglePropStore(Type needed) => _stores.FirstOrDefault(s => needed.IsAssignableFrom(s.PropType));

    public RangeStore(ISheetContext context, params RangeProp[] props)
    {
        _stores = props.Select(p => new RangeSinglePropStore(context, p) { MultiMode = true }).ToArray();
        _props = props;
    }

    /// <summary>
    /// Used by Clone: each source store is cloned and put back into MultiMode, since the outer
    /// store sets the state for all of them.
    /// </summary>
    private RangeStore(RangeProp[] props, RangeSinglePropStore[] sources)
    {
        _stores = sources.Select(s =>
        {
            RangeSinglePropStore result = s.Clone();
            result.MultiMode = true;
            return result;
        }).ToArray();
        _props = props;
    }

    public IStore<FastRange, ISheetContext> Clone() => new RangeStore(_props, _stores)
    {
        StoredObject = StoredObject
    };

    public IEnumerator<RangeProp> GetEnumerator() => _stores.SelectMany(s => (IEnumerable<RangeProp>)s).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private readonly RangeSinglePropStore[] _stores;
    private readonly RangeProp[] _props;
}
