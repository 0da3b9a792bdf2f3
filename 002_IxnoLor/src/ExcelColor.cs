using System;
using System.Drawing;
using mex = Microsoft.Office.Interop.Excel;
using Common = Lormevia.Common;

namespace IxnoLor
{
    /// <summary>
    /// A wrapper to represent a color in backward-compatible way.
    /// </summary>
    /// <remarks>
    /// - ColorIndex-based color is always assigned by value (index), not by identity. It cannot be
    ///   checked if colors are identical.
    /// </remarks>
    internal readonly struct ExcelColor : IEquatable<ExcelColor>
    {
        /// <summary>
        /// Invalid is the default value, so default(ExcelColor) is invalid and cannot be applied.
        /// </summary>
        private enum Mode
        {
            Invalid,
            /// <summary>
            /// The object is colored by the palette color, referenced by the index.
            /// </summary>
            ColorIndex,
            /// <summary>
            /// The object is colored with an explicit color.
            /// </summary>
            Color,
            /// <summary>
            /// The object is not colored explicitly.
            /// </summary>
            Transparent
        }

        private readonly Mode _mode;
        private readonly int _colorIndex;
        /// <summary>
        /// Holds a BGR value as Excel's Color property returns it, e.g. pure red becomes 255 and
        /// pure blue 16711680.
        /// </summary>
        private readonly double _color;

        public bool IsValid => _mode != Mode.Invalid;
        public bool IsTransparent => _mode == Mode.Transparent;
        /// <summary>
        /// -4142 is the index of "no color"; -4105 is the index of the automatic color.
        /// </summary>
        public bool IsNoColor => _mode == Mode.ColorIndex && _colorIndex == -4142;
        public bool IsAutomatic => _mode == Mode.ColorIndex && _colorIndex == -4105;

        private ExcelColor(int colorIndex)
        {
            _mode = Mode.ColorIndex;
            _colorIndex = colorIndex;
            _color = 0;
        }

        private ExcelColor(double color)
        {
            _mode = Mode.Color;
            _colorIndex = 0;
            _color = color;
        }

        /// <summary>
        /// Creates an ExcelColor.
        /// </summary>
        /// <param name="c">
        /// If the color is empty, Transparent is the default result. This should normally result in
        /// same color as if no color were set at all, since many cells read their colors from less
        /// specific objects and have the chance to get a fallback value.
        /// </param>
        /// <param name="blackAsAutomatic">
        /// True if black should be treated as an automatic color.
        /// </param>
        /// <param name="emptyAsTransparent">
        /// If the color should be Transparent when an empty color is passed.
        /// </param>
        public ExcelColor(Color c, bool blackAsAutomatic = false, bool emptyAsTransparent = true)
        {
            // An empty color with emptyAsTransparent set yields Transparent, so applying it leaves
            // the object untouched.
            if (c.IsEmpty && emptyAsTransparent)
            {
                _mode = Mode.Transparent;
                _colorIndex = default;
                _color = default;
            }

            else if (c.IsEmpty || (blackAsAutomatic && Common.ColorHelpers.ToBgr(c) == 0))
            {
                _mode = Mode.ColorIndex;
                // Empty only reaches here when emptyAsTransparent is false, and then maps to "no
                // color"; otherwise the color is black treated as automatic.
                _colorIndex = c.IsEmpty ? -4142 : -4105;
                _color = default;
            }

            else
            {
                _mode = Mode.Color;
                _color = Common.ColorHelpers.ToBgr(c);
                _colorIndex = default;
            }
        }

        #region Derive
        /// <summary>
        /// Reads ColorIndex first because a "no color" or automatic index must not be mistaken for
        /// an explicit color. Any COM failure or unexpected value type returns false with an
        /// invalid color.
        /// </summary>
        public static bool TryToDerive<T>(T obj,
            Func<T, object> getColorIndex, Func<T, object> getColor, out ExcelColor color)
        {
            try
            {
                if (getColorIndex(obj) is int idx)
                {
                    if (idx == -4142 || idx == -4105)
                    {
                        color = new ExcelColor(idx);
                        return true;
                    }

                    // Color may arrive boxed as double or as int, so both are accepted; any other
                    // type falls through to false.
                    if (getColor(obj) is double d) { color = new ExcelColor(d); return true; }
                    if (getColor(obj) is int l) { color = new ExcelColor((double)l); return true; }
                }
            }
            catch
            {
                // Fallback below
            }

            color = default;
            return false;
        }

        public static bool TryToDerive(mex.Interior obj, out ExcelColor color)
            => TryToDerive(obj, o => o.ColorIndex, o => o.Color, out color);

        public static bool TryToDerive(mex.Font obj, out ExcelColor color)
            => TryToDerive(obj, o => o.ColorIndex, o => o.Color, out color);

        public static bool TryToDerive(mex.Border obj, out ExcelColor color)
            => TryToDerive(obj, o => o.ColorIndex, o => o.Color, out color);

        public static bool TryToDerive(mex.Borders obj, out ExcelColor color)
            => TryToDerive(obj, o => o.ColorIndex, o => o.Color, out color);
        #endregion

        public void Apply<T>(T obj, Action<T, int> setColorIndex, Action<T, double> setColor)
            where T: class
        {
            // Invalid colors throw rather than silently do nothing, so a failed derive is not
            // applied by accident.
            if (_mode == Mode.Invalid)
                throw new Lormevia.Common.UnexpectedException("Cannot apply invalid color");
            if (_mode == Mode.Transparent)
                return; // 'ColorIndex = xlColorIndexNone' will result in black color.
            if (_mode == Mode.ColorIndex)
                setColorIndex(obj, _colorIndex);
            else
                setColor(obj, _color);

            // Undo is cleared after every successful assignment.
            App.Undo.Clear();
        }

        /// <summary>
        /// Only the interior is colored; any failure, including an invalid color, returns false
        /// instead of throwing.
        /// </summary>
        public bool TryToApply(mex.Range rng)
        {
            try
            {
                Apply(rng.Interior);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Apply(mex.Interior obj)
            => Apply(obj, (o, c) => o.ColorIndex = c, (o, c) => o.Color = c);
        public void Apply(mex.Font obj)
            => Apply(obj, (o, c) => o.ColorIndex = c, (o, c) => o.Color = c);
        public void Apply(mex.Border obj)
            => Apply(obj, (o, c) => o.ColorIndex = c, (o, c) => o.Color = c);
        public void Apply(mex.Borders obj)
            => Apply(obj, (o, c) => o.ColorIndex = c, (o, c) => o.Color = c);

        /// <summary>
        /// Compares through Equals(ExcelColor), so mode and value both have to match.
        /// </summary>
        public override bool Equals(object obj) => obj is ExcelColor c && c.Equals(this);
        public bool Equals(ExcelColor other)
        {
            if (_mode != other._mode) return false;
            switch (_mode)
            {
                // All invalid values compare equal, and so do all transparent ones, because
                // neither carries a value.
                case Mode.Invalid: return true;
                case Mode.Transparent: return true;
                case Mode.ColorIndex: return _colorIndex == other._colorIndex;
                case Mode.Color: return _color == other._color;
                default: return false;
            }
        }
        public static bool operator ==(in ExcelColor a, in ExcelColor b) => a.Equals(b);
        public static bool operator !=(in ExcelColor a, in ExcelColor b) => !a.Equals(b);

        public override int GetHashCode()
        {
            int hash = 71881;
            unchecked
            {
                hash = hash * 300023 + _mode.GetHashCode();
                if (_mode != Mode.Invalid)
                    hash = hash * 300023 + (_mode == Mode.ColorIndex ? _colorIndex : _color).GetHashCode();
            }
            return hash;
        }
    }
}
