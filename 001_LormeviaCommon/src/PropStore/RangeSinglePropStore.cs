/*
 * Captures one kind of range property from a source range and writes it back onto other ranges.
 * TryToStore asks a fresh copy of the template prop to derive itself from the whole range. When it
 * cannot, the prop splits the range and each piece is tried again recursively, so the dictionary
 * ends up mapping each source part to the prop read from it. Apply writes those parts onto a
 * target, tiling the target with blocks the size of the source, while GetValue and SetValue map an
 * offset inside the stored range to the part that holds it. Apply, GetValue and SetValue throw
 * while StoredObject is null, so TryToStore must succeed first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace Lormevia.Common.PropStore;

public class RangeSinglePropStore : IStore<FastRange, ISheetContext>, IReadOnlyCollection<RangeProp>
{
    public FastRange? StoredObject { get; protected set; }
    public ISheetContext Context { get; }
    public Type PropType => _prop.GetType();

    /// <summary>
    /// When set, TryToStore skips the validity check and the ExcelState for the prop's required
    /// state and leaves both to the caller, as RangeStore does for the stores it owns.
    /// </summary>
    public bool MultiMode { get; set; }

    public int Count => _dic.Count;

    public bool TryToStore(FastRange range, CancellationToken ct = default)
    {
        if (MultiMode) return TryToStorePrivate(range, ct);

        if (!range.IsValid()) return false;

        // The state the prop asks for is held only while the range is read and is released when
        // the method returns.
        using var st = new ExcelState(_prop.RequiredExcelState);
        return TryToStorePrivate(range, ct);
    }

    private bool TryToStorePrivate(FastRange obj, CancellationToken ct = default)
    {
        // Earlier parts and the cached lookup are dropped so a new store never mixes with the old
        // one; StoredObject is set before Store runs and cleared again if any piece cannot be
        // read.
        _dic.Clear();
        _lastPart = null;
        _lastProp = null;
        StoredObject = obj;
        if (!Store(new List<FastRange>(1) { obj }, ct))
        {
            StoredObject = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recursive: a piece that derives is kept, and a piece that does not is split and its pieces
    /// are stored in turn; a null split or any failing piece makes the whole call fail.
    /// Cancellation is checked before each piece.
    /// </summary>
    private bool Store(List<FastRange> list, CancellationToken ct)
    {
        foreach (var fr in list)
        {
            ct.ThrowIfCancellationRequested();
            var newp = _prop.New();
            if (newp.TryToDerive(fr, this))
            {
                if (newp.DerivedFrom is null)
                    throw new UnexpectedException("DerivedFrom property must be set");
                // Parts are keyed by the range they were derived from; a later part with an equal
                // key replaces the earlier one.
                _dic[newp.DerivedFrom] = newp;
                continue;
            }

            var split = newp.Split(fr, Context);
            if (split is null || !Store(split, ct))
                return false;
        }

        return true;
    }

    public void Apply(FastRange range, CancellationToken ct = default)
    {
        if (range?.ExcelRange is null || !range.IsValid())
            throw new MessageException("Cannot access required cells.");

        if (_prop is FormulasProp && _dic.Count > 0)
        {
            // We need to reset the range so that the values are independent of the source one
            range.ExcelRangeOrThrow.ClearContents();
            using var st2 = new ExcelState(StateFlags.ManualCalculation);
            ApplyPrivate(range, ct);
        }
        else
        {
            ApplyPrivate(range, ct);
        }
    }

    private void ApplyPrivate(FastRange range, CancellationToken ct)
    {
        if (StoredObject is null)
            throw new InvalidOperationException("No object stored");

        // A single part whose prop is not size dependent, such as a ValuesProp holding one cell,
        // is applied to the whole target in one call instead of block by block.
        if (_dic.Count == 1)
        {
            var first = _dic.First().Value;
            if (!first.SizeDependent)
            {
                _dic.First().Value.Apply(range);
                return;
            }
        }

        // Example: a 2x3 stored range applied to a 4x6 target gives four 2x3 blocks, and every
        // stored part is located and written inside each of them.
        var blocks = range.DivideIntoBlocks(StoredObject.Rectangle.Size);
        foreach (var block in blocks) // a tile of the target, the size of the source
        {
            foreach (var p in _dic.Values) // p includes the stored data
            {
                ct.ThrowIfCancellationRequested();
                var fr = p.LocateTargetPart(StoredObject, block); // p is matched to the block
                // A part that LocateTargetPart cannot place in this block comes back null and is
                // skipped.
                if (fr is not null)
                    p.Apply(fr);
            }
        }
    }

    public object? GetValue(Size offset, out IExcelArrayHolder prop)
    {
        if (StoredObject == null)
            throw new InvalidOperationException("Property has not been derived yet");

        // The offset comes in relative to the stored range and leaves relative to the part that
        // contains it, with _lastProp pointing at that part's data.
        TranslateCoordinates(StoredObject, ref offset);

        prop = _lastProp;
        // Data is indexed from 1 as [row, column], so an offset of Width 0, Height 0 reads the
        // part's first cell.
        return prop.Data?[offset.Height + 1, offset.Width + 1];
    }

    public void SetValue(Size offset, object? value)
    {
        if (StoredObject == null)
            throw new InvalidOperationException("Property has not been derived yet");
        TranslateCoordinates(StoredObject, ref offset);

        if (_lastProp.Data == null)
            throw new InvalidOperationException("Underlying property contains no data");
        _lastProp.Data[offset.Height + 1, offset.Width + 1] = value;
    }

    /// <summary>
    /// Turns an offset relative to storedRange into an offset inside the stored part that holds
    /// that cell. Example: a stored range at (2,3) and offset Width 1, Height 4 give target (3,7);
    /// in a part at (2,5) the result is Width 1, Height 2. The last part found is cached so that
    /// consecutive lookups in the same part skip the search; a cell in no part, or a part whose
    /// prop is not an IExcelArrayHolder, throws.
    /// </summary>
    [MemberNotNull(nameof(_lastProp), nameof(_lastPart))]
    private void TranslateCoordinates(FastRange storedRange, ref Size offset)
    {
        var target = storedRange.Rectangle.Location + offset;
        if (_lastPart == null || !_lastPart.Rectangle.Contains(target) || _lastProp == null)
        {
            _lastPart = null;
            foreach (var part in _dic.Keys)
            {
                if (part.Rectangle.Contains(target))
                {
                    _lastPart = part;
                    _lastProp = _dic[part] as IExcelArrayHolder ??
                                throw new InvalidOperationException("Stored property does not " +
                                                                    "implement IExcelArrayHolder");
                    break;
                }
            }

            if (_lastPart == null || _lastProp == null)
                throw new UnexpectedException("Required data part not found in property store.");
        }

        offset = new Size(target.X - _lastPart.Rectangle.X, target.Y - _lastPart.Rectangle.Y);
    }

    /// <summary>
    /// The copy shares the context, the template prop and StoredObject, while each stored prop is
    /// cloned through its own Clone; the lookup cache starts empty.
    /// </summary>
    public RangeSinglePropStore Clone() => new(Context, _prop)
    {
        _dic = _dic.ToDictionary(e => e.Key, e => e.Value.Clone()),
        StoredObject = StoredObject
    };

    IStore<FastRange, ISheetContext> IStore<FastRange, ISheetContext>.Clone() => Clone();

    public IEnumerator<RangeProp> GetEnumerator() => _dic.Values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public RangeSinglePropStore(ISheetContext context, RangeProp prop)
    {
        Context = context;
        _prop = prop;
        _dic = new Dictionary<FastRange, RangeProp>();
    }

    private readonly RangeProp _prop;
    private Dictionary<FastRange, RangeProp> _dic;
    private FastRange? _lastPart;
    private IExcelArrayHolder? _lastProp;
}
