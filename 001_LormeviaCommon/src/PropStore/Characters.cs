/*
 * Breaks the text of an object such as a cell or chart into runs that each have one consistent
 * font, so that formatting can be captured and later written back. TryToDerive fills the run list
 * by repeated halving, and it must run before Apply, which replays each run's font onto the
 * matching characters of another object. Every character lookup goes through the GetCharacters
 * delegate, so the same logic serves any owner type. Clone, Equals and GetHashCode work over the
 * run list, which makes captured formatting comparable and copyable.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// Portion of text with optional font.
    /// </summary>
    /// <typeparam name="T">Type of object that has text, e.g., Cell, Chart.</typeparam>
    public sealed class Characters<T> : IProperty<T> where T : class
    {
        public T DerivedFrom { get; private set; }
        /// <summary>
        /// Runs as a 1-based start, a length and the font read for that span; the list is filled in
        /// splitting order, not sorted by start.
        /// </summary>
        private List<(int start, int length, ExcelFont font)> _parts;
        private readonly GetCharacters _getChars;

        public Characters(GetCharacters getChars)
        {
            _getChars = getChars ?? throw new ArgumentNullException(nameof(getChars));
        }

        /// <summary>
        /// Subdivides the object’s text into parts that share distinct fonts.
        /// </summary>
        public bool TryToDerive(T obj)
        {
            // A fresh list on each call, so a failed attempt leaves only the partial runs of this
            // attempt, and DerivedFrom keeps its earlier value.
            _parts = new List<(int, int, ExcelFont)>();
            // A null length asks for the whole text; it is used here only to learn the character
            // count.
            var chars = _getChars(obj, 1, null);
            var numChars = chars.Count;
            if (numChars > 0)
            {
                // Start with one run covering everything; for empty text the list stays empty and
                // the call still succeeds.
                _parts.Add((1, numChars, new ExcelFont()));
                // The index moves only when a run's font is uniform; a split run is retried at the
                // same index. For example, 10 mixed characters become (1,5) and (6,5); if (1,5) is
                // still mixed, it becomes (1,2), with (3,3) added at the end.
                for (var x = 0; x < _parts.Count;)
                {
                    (int start, int length, ExcelFont font) range = _parts[x];
                    chars = _getChars(obj, range.start, range.length);
                    if (range.font.TryToDerive(chars.Font))
                    {
                        x++;
                    }
                    else
                    {
                        //if this range has 1 char, it cannot be split
                        var length = range.length;
                        if (length == 1)
                        {
                            // A single character whose font cannot be read as plain values makes
                            // the whole derivation fail.
                            return false;
                        }
                        // The first half keeps the old font object and is re-read on the next
                        // pass; the second half gets a new font and is appended, so it is checked
                        // later in the loop.
                        var length1 = length / 2;
                        _parts[x] = (range.start, length1, range.font);
                        _parts.Add((range.start + length1, length - length1, new ExcelFont()));
                    }
                }
            }
            DerivedFrom = obj;
            return true;
        }

        /// <summary>
        /// Requires a successful TryToDerive, because the runs' positions are replayed onto obj
        /// unchanged.
        /// </summary>
        public void Apply(T obj)
        {
            foreach (var r in _parts)
            {
                r.font.Apply(_getChars(obj, r.start, r.length).Font);
            }
        }

        public IProperty<T> New() => new Characters<T>(_getChars);

        public Characters<T> Clone() => new Characters<T>(_getChars)
        {
            DerivedFrom = DerivedFrom,
            _parts = _parts?.Select(p => (p.start, p.length, p.font.Clone())).ToList()
        };
        IProperty<T> IProperty<T>.Clone() => Clone();

        /// <summary>
        /// Order-sensitive comparison of the run lists; two null lists count as equal.
        /// </summary>
        public bool Equals(IProperty<T> other) =>
            other is Characters<T> c
            && (_parts == null ? c._parts == null : c._parts != null && _parts.SequenceEqual(c._parts));

        public override bool Equals(object obj) => obj is Characters<T> c && Equals(c);

        /// <summary>
        /// Combines the run hashes in list order with seed 17 and multiplier 31, so it agrees with
        /// the ordered Equals.
        /// </summary>
        public override int GetHashCode() =>
            _parts?.Aggregate(17, (hash, p) => unchecked(hash * 31 + p.GetHashCode())) ?? 0;

        /// <summary>
        /// Returns the characters of obj starting at 1-based start; a null length means through the
        /// end of the text.
        /// </summary>
        public delegate Characters GetCharacters(T obj, int start, int? length);
    }
}
