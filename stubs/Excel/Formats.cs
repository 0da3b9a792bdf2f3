// Stands in for Microsoft Excel (written over ClosedXML): Font, Interior, Borders/Border, Characters, Style
// and Validation of a range. Reads give one value for the range, or null where its cells differ, as Excel
// does; colours are Excel's BGR integers (R | G << 8 | B << 16) and its 56-colour palette indexes.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed partial class Style : X.Style
    {
        internal Style(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class Font : X.Font
    {
        private readonly Range _range;
        private readonly Characters _chars;
        internal Font(Range range, Characters chars) { _range = range; _chars = chars; }

        private IXLWorkbook Wb => _range.Sheet.Book.W;
        /// <summary>The fonts of the range's cells; a cell with rich text has the fonts of its runs.</summary>
        private IEnumerable<IXLFontBase> Fonts() => _chars != null ? _chars.Runs(false)
            : _range.FormatCells().SelectMany(c => c.HasRichText ? c.GetRichText().Where(r => r.Text != "").Cast<IXLFontBase>() : new[] { c.Style.Font });

        private object Get<T>(Func<IXLFontBase, T> get) => Xl.Common(Fonts().Select(get));

        private void Set(Action<IXLFontBase> set)
        {
            if (_chars != null) { foreach (var run in _chars.Runs(true)) set(run); return; }
            _range.SetStyle(s => set(s.Font));
            foreach (var cell in _range.ContentCells().Where(c => c.HasRichText))
                foreach (var run in cell.GetRichText()) set(run);
        }

        private static readonly int[] Underlines = { -4119, 5, -4142, 2, 4 }; // by XLFontUnderlineValues

        public object Bold { get => Get(f => f.Bold); set => Set(f => f.Bold = Convert.ToBoolean(value)); }
        public object Italic { get => Get(f => f.Italic); set => Set(f => f.Italic = Convert.ToBoolean(value)); }
        public object Strikethrough { get => Get(f => f.Strikethrough); set => Set(f => f.Strikethrough = Convert.ToBoolean(value)); }
        public object Name { get => Get(f => f.FontName); set => Set(f => f.FontName = Convert.ToString(value)); }
        public object Size { get => Get(f => f.FontSize); set => Set(f => f.FontSize = Convert.ToDouble(value)); }
        public object Underline
        {
            get => Get(f => Underlines[(int)f.Underline]);
            set
            {
                int i = Array.IndexOf(Underlines, Convert.ToInt32(value));
                if (i < 0) throw Xl.Error();
                Set(f => f.Underline = (XLFontUnderlineValues)i);
            }
        }
        public object Subscript
        {
            get => Get(f => f.VerticalAlignment == XLFontVerticalTextAlignmentValues.Subscript);
            set => Set(f => f.VerticalAlignment = Convert.ToBoolean(value) ? XLFontVerticalTextAlignmentValues.Subscript : XLFontVerticalTextAlignmentValues.Baseline);
        }
        public object Superscript
        {
            get => Get(f => f.VerticalAlignment == XLFontVerticalTextAlignmentValues.Superscript);
            set => Set(f => f.VerticalAlignment = Convert.ToBoolean(value) ? XLFontVerticalTextAlignmentValues.Superscript : XLFontVerticalTextAlignmentValues.Baseline);
        }
        public object Color
        {
            get => Get(f => (double)Xl.Bgr(f.FontColor, Wb, 0));
            set { var c = Xl.FromBgr(value); Set(f => f.FontColor = c); }
        }
        public object ColorIndex
        {
            get => Get(f => f.FontColor.ColorType == XLColorType.Indexed && f.FontColor.Indexed >= 64 ? -4105 : Xl.ColorIndex(Xl.Bgr(f.FontColor, Wb, 0)));
            set { int i = Convert.ToInt32(value); var c = i < 0 ? XLColor.FromIndex(64) : Xl.FromIndex(i); Set(f => f.FontColor = c); }
        }
    }

    public sealed class Characters : X.Characters
    {
        private readonly Range _range;
        private readonly int _start;
        private readonly int? _length;
        internal Characters(Range range, int start, int? length) { _range = range; _start = start; _length = length; }

        private IXLCell Cell => _range.Sheet.S.Cell(_range.Row, _range.Column);
        private int TextLength => Cell.GetFormattedString().Length;
        public int Count => Math.Max(0, Math.Min(_length ?? int.MaxValue, TextLength - _start + 1));
        public X.Font Font => new Font(_range, this);

        /// <summary>The rich-text runs under these characters; a cell without rich text has its own font.</summary>
        internal IEnumerable<IXLFontBase> Runs(bool forWriting)
        {
            var cell = Cell;
            bool text = cell.Value.IsText && !cell.HasFormula;
            if (!cell.HasRichText && !(forWriting && text) || Count == 0)
                return new IXLFontBase[] { cell.Style.Font };
            if (forWriting)
                return cell.GetRichText().Substring(_start - 1, Count).Where(r => r.Text != "").Cast<IXLFontBase>().ToList();
            // Reading picks the runs that overlap the characters, without splitting any.
            var runs = new List<IXLFontBase>();
            int at = 0, from = _start - 1, to = from + Count;
            foreach (var run in cell.GetRichText())
            {
                if (run.Text.Length > 0 && at < to && at + run.Text.Length > from) runs.Add(run);
                at += run.Text.Length;
            }
            return runs;
        }
    }

    public sealed class Interior : X.Interior
    {
        private readonly Range _range;
        internal Interior(Range range) { _range = range; }

        private IXLWorkbook Wb => _range.Sheet.Book.W;
        private object Get<T>(Func<IXLFill, T> get) => Xl.Common(_range.FormatCells().Select(c => get(c.Style.Fill)));
        private static bool None(IXLFill f) => f.PatternType == XLFillPatternValues.None;

        // Excel's xlPattern values by XLFillPatternValues.
        private static readonly int[] Patterns = { -4121, -4126, 9, -4128, 10, -4162, -4166, 18, 17, 13, -4124, 15, 11, 16, 14, 12, -4125, -4142, 1 };

        public object Color
        {
            get => Get(f => (double)(None(f) ? 0xFFFFFF : Xl.Bgr(f.BackgroundColor, Wb, 0xFFFFFF)));
            set
            {
                var c = Xl.FromBgr(value);
                _range.SetStyle(s => { if (None(s.Fill)) s.Fill.PatternType = XLFillPatternValues.Solid; s.Fill.BackgroundColor = c; });
            }
        }

        public object ColorIndex
        {
            get => Get(f => None(f) ? -4142 : Xl.ColorIndex(Xl.Bgr(f.BackgroundColor, Wb, 0xFFFFFF)));
            set
            {
                int i = Convert.ToInt32(value);
                _range.SetStyle(s =>
                {
                    if (i < 0) { s.Fill.PatternType = XLFillPatternValues.None; return; }
                    if (None(s.Fill)) s.Fill.PatternType = XLFillPatternValues.Solid;
                    s.Fill.BackgroundColor = Xl.FromIndex(i);
                });
            }
        }

        public object Pattern
        {
            get => Get(f => Patterns[(int)f.PatternType]);
            set
            {
                int p = Convert.ToInt32(value);
                var type = p == -4105 ? XLFillPatternValues.Solid : (XLFillPatternValues)Array.IndexOf(Patterns, p);
                if ((int)type < 0) throw Xl.Error();
                _range.SetStyle(s => s.Fill.PatternType = type);
            }
        }

        public object PatternColor
        {
            get => Get(f => (double)Xl.Bgr(f.PatternColor, Wb, 0));
            set { var c = Xl.FromBgr(value); _range.SetStyle(s => s.Fill.PatternColor = c); }
        }

        public object PatternColorIndex
        {
            get => Get(f => !f.PatternColor.HasValue || f.PatternColor.ColorType == XLColorType.Indexed && f.PatternColor.Indexed >= 64
                ? -4105 : Xl.ColorIndex(Xl.Bgr(f.PatternColor, Wb, 0)));
            set { int i = Convert.ToInt32(value); var c = i < 0 ? XLColor.FromIndex(64) : Xl.FromIndex(i); _range.SetStyle(s => s.Fill.PatternColor = c); }
        }
    }

    public sealed class Borders : X.Borders
    {
        private readonly Range _range;
        internal Borders(Range range) { _range = range; }

        public X.Border this[X.XlBordersIndex Index] => new Border(_range, (int)Index);

        /// <summary>What a Borders read or write covers: the four edges and, for a block, the inside lines.</summary>
        private IEnumerable<Border> Lines()
        {
            foreach (int i in new[] { 7, 8, 9, 10 }) yield return new Border(_range, i);
            if (_range.AreaList.Any(a => a.Cols > 1)) yield return new Border(_range, 11);
            if (_range.AreaList.Any(a => a.Rows > 1)) yield return new Border(_range, 12);
        }

        private object Get(Func<Border, object> get) => Xl.Common(Lines().Select(get));
        private void Set(Action<Border> set) { foreach (var b in Lines()) set(b); }

        public object LineStyle { get => Get(b => b.LineStyle); set => Set(b => b.LineStyle = value); }
        public object Weight { get => Get(b => b.Weight); set => Set(b => b.Weight = value); }
        public object Color { get => Get(b => b.Color); set => Set(b => b.Color = value); }
        public object ColorIndex { get => Get(b => b.ColorIndex); set => Set(b => b.ColorIndex = value); }

        public IEnumerator GetEnumerator() => new[] { 5, 6, 7, 8, 9, 10, 11, 12 }.Select(i => new Border(_range, i)).GetEnumerator();
    }

    public sealed class Border : X.Border
    {
        private readonly Range _range;
        private readonly int _index; // XlBordersIndex
        internal Border(Range range, int index) { _range = range; _index = index; }

        private IXLWorksheet S => _range.Sheet.S;
        private enum Side { Left, Top, Bottom, Right, DiagonalDown, DiagonalUp }

        /// <summary>The strips of cells this border runs along, and which side of them it is.</summary>
        private IEnumerable<(Area Strip, Side Side)> Strips()
        {
            var (lastRow, lastCol) = _range.Sheet.Extent();
            foreach (var full in _range.AreaList)
            {
                // The strip is cut at one row and column past what Extent gives, and only the
                // bottom and right edges keep the area's own last row and column. A border set or
                // read on a whole row or column therefore covers fewer cells than in Excel, which
                // formats every cell of the area.
                var a = new Area(full.R1, full.C1, Math.Max(full.R1, Math.Min(full.R2, lastRow + 1)), Math.Max(full.C1, Math.Min(full.C2, lastCol + 1)));
                switch (_index)
                {
                    case 7: yield return (new Area(a.R1, a.C1, a.R2, a.C1), Side.Left); break;
                    case 8: yield return (new Area(a.R1, a.C1, a.R1, a.C2), Side.Top); break;
                    case 9: yield return (new Area(full.R2, a.C1, full.R2, a.C2), Side.Bottom); break;
                    case 10: yield return (new Area(a.R1, full.C2, a.R2, full.C2), Side.Right); break;
                    case 11: for (int c = a.C1 + 1; c <= a.C2; c++) yield return (new Area(a.R1, c, a.R2, c), Side.Left); break;
                    case 12: for (int r = a.R1 + 1; r <= a.R2; r++) yield return (new Area(r, a.C1, r, a.C2), Side.Top); break;
                    case 5: yield return (a, Side.DiagonalDown); break;
                    case 6: yield return (a, Side.DiagonalUp); break;
                    default: throw Xl.Error();
                }
            }
        }

        /// <summary>The line on one side of a cell; an edge is shared with the neighbouring cell, as in Excel.</summary>
        private (XLBorderStyleValues Style, XLColor Color) Line(int r, int c, Side side)
        {
            var b = S.Cell(r, c).Style.Border;
            switch (side)
            {
                case Side.DiagonalDown: return b.DiagonalDown ? (b.DiagonalBorder, b.DiagonalBorderColor) : (XLBorderStyleValues.None, b.DiagonalBorderColor);
                case Side.DiagonalUp: return b.DiagonalUp ? (b.DiagonalBorder, b.DiagonalBorderColor) : (XLBorderStyleValues.None, b.DiagonalBorderColor);
            }
            var own = side == Side.Left ? (b.LeftBorder, b.LeftBorderColor) : side == Side.Top ? (b.TopBorder, b.TopBorderColor)
                : side == Side.Bottom ? (b.BottomBorder, b.BottomBorderColor) : (b.RightBorder, b.RightBorderColor);
            if (own.Item1 != XLBorderStyleValues.None) return own;
            if (side == Side.Left && c > 1) { var n = S.Cell(r, c - 1).Style.Border; return (n.RightBorder, n.RightBorderColor); }
            if (side == Side.Right && c < Xl.MaxCol) { var n = S.Cell(r, c + 1).Style.Border; return (n.LeftBorder, n.LeftBorderColor); }
            if (side == Side.Top && r > 1) { var n = S.Cell(r - 1, c).Style.Border; return (n.BottomBorder, n.BottomBorderColor); }
            if (side == Side.Bottom && r < Xl.MaxRow) { var n = S.Cell(r + 1, c).Style.Border; return (n.TopBorder, n.TopBorderColor); }
            return own;
        }

        private IEnumerable<(XLBorderStyleValues Style, XLColor Color)> Lines() =>
            Strips().SelectMany(s => Enumerable.Range(s.Strip.R1, s.Strip.Rows).SelectMany(r =>
                Enumerable.Range(s.Strip.C1, s.Strip.Cols).Select(c => Line(r, c, s.Side))));

        private object Get<T>(Func<(XLBorderStyleValues Style, XLColor Color), T> get, T none)
        {
            var lines = Lines().ToList();
            return lines.Count == 0 ? none : Xl.Common(lines.Select(get));
        }

        private void Set(XLBorderStyleValues? style, XLColor color)
        {
            foreach (var (strip, side) in Strips())
            {
                StyleOf(strip, b =>
                {
                    switch (side)
                    {
                        case Side.Left: if (style.HasValue) b.LeftBorder = style.Value; if (color != null) b.LeftBorderColor = color; break;
                        case Side.Top: if (style.HasValue) b.TopBorder = style.Value; if (color != null) b.TopBorderColor = color; break;
                        case Side.Bottom: if (style.HasValue) b.BottomBorder = style.Value; if (color != null) b.BottomBorderColor = color; break;
                        case Side.Right: if (style.HasValue) b.RightBorder = style.Value; if (color != null) b.RightBorderColor = color; break;
                        default:
                            if (style.HasValue)
                            {
                                if (side == Side.DiagonalDown) b.DiagonalDown = style != XLBorderStyleValues.None; else b.DiagonalUp = style != XLBorderStyleValues.None;
                                if (style != XLBorderStyleValues.None) b.DiagonalBorder = style.Value;
                            }
                            if (color != null) b.DiagonalBorderColor = color;
                            break;
                    }
                });
                // The neighbour's half of a removed edge goes too.
                if (style == XLBorderStyleValues.None)
                {
                    if (side == Side.Left && strip.C1 > 1) StyleOf(new Area(strip.R1, strip.C1 - 1, strip.R2, strip.C1 - 1), b => b.RightBorder = XLBorderStyleValues.None);
                    if (side == Side.Top && strip.R1 > 1) StyleOf(new Area(strip.R1 - 1, strip.C1, strip.R1 - 1, strip.C2), b => b.BottomBorder = XLBorderStyleValues.None);
                    if (side == Side.Right && strip.C2 < Xl.MaxCol) StyleOf(new Area(strip.R1, strip.C2 + 1, strip.R2, strip.C2 + 1), b => b.LeftBorder = XLBorderStyleValues.None);
                    if (side == Side.Bottom && strip.R2 < Xl.MaxRow) StyleOf(new Area(strip.R2 + 1, strip.C1, strip.R2 + 1, strip.C2), b => b.TopBorder = XLBorderStyleValues.None);
                }
            }
        }

        private void StyleOf(Area a, Action<IXLBorder> set) => new Range(_range.Sheet, a).SetStyle(s => set(s.Border));

        // Excel's line style and weight of each XLBorderStyleValues.
        private static readonly int[] LineStyles = { 4, 5, -4115, -4118, -4119, 1, 1, 4, 5, -4115, -4142, 13, 1, 1 };
        private static readonly int[] Weights = { 2, 2, 2, 2, 4, 1, -4138, -4138, -4138, -4138, 2, -4138, 4, 2 };

        private static XLBorderStyleValues StyleFor(int lineStyle, int weight)
        {
            bool heavy = weight == -4138 || weight == 4;
            switch (lineStyle)
            {
                case -4142: return XLBorderStyleValues.None;
                case -4115: return heavy ? XLBorderStyleValues.MediumDashed : XLBorderStyleValues.Dashed;
                case -4118: return XLBorderStyleValues.Dotted;
                case -4119: return XLBorderStyleValues.Double;
                case 4: return heavy ? XLBorderStyleValues.MediumDashDot : XLBorderStyleValues.DashDot;
                case 5: return heavy ? XLBorderStyleValues.MediumDashDotDot : XLBorderStyleValues.DashDotDot;
                case 13: return XLBorderStyleValues.SlantDashDot;
                default:
                    return weight == 1 ? XLBorderStyleValues.Hair : weight == -4138 ? XLBorderStyleValues.Medium
                        : weight == 4 ? XLBorderStyleValues.Thick : XLBorderStyleValues.Thin;
            }
        }

        public object LineStyle
        {
            get => Get(l => LineStyles[(int)l.Style], -4142);
            set => Set(StyleFor(Convert.ToInt32(value), Weight is int w ? w : 2), null);
        }

        public object Weight
        {
            get => Get(l => Weights[(int)l.Style], 2);
            set
            {
                int line = LineStyle is int l && l != -4142 ? l : 1;
                Set(StyleFor(line, Convert.ToInt32(value)), null);
            }
        }

        public object Color
        {
            get => Get(l => (double)Xl.Bgr(l.Color, _range.Sheet.Book.W, 0), 0.0);
            set => Set(null, Xl.FromBgr(value));
        }

        public object ColorIndex
        {
            get => Get(l => l.Color == null || !l.Color.HasValue || l.Color.ColorType == XLColorType.Indexed && l.Color.Indexed >= 64
                ? -4105 : Xl.ColorIndex(Xl.Bgr(l.Color, _range.Sheet.Book.W, 0)), -4142);
            set { int i = Convert.ToInt32(value); Set(null, i < 0 ? XLColor.FromIndex(64) : Xl.FromIndex(i)); }
        }
    }

    public sealed class Validation : X.Validation
    {
        private readonly Range _range;
        internal Validation(Range range) { _range = range; }

        private IXLWorksheet S => _range.Sheet.S;

        // Excel's XlDVType and XlFormatConditionOperator values by ClosedXML's XLAllowedValues and XLOperator.
        private static readonly int[] Types = { 0, 1, 2, 4, 5, 6, 3, 7 };
        private static readonly int[] Operators = { 3, 4, 5, 6, 7, 8, 1, 2 };

        /// <summary>The one rule that covers every cell of the range; Excel fails when there is none.</summary>
        private IXLDataValidation Rule
        {
            get
            {
                long total = _range.AreaList.Sum(a => a.Cells);
                foreach (var dv in S.DataValidations)
                {
                    long covered = 0;
                    foreach (var r in dv.Ranges)
                        foreach (var a in _range.AreaList)
                            if (Area.Of(r.RangeAddress).Intersect(a) is Area i) covered += i.Cells;
                    if (covered == total) return dv;
                }
                throw Xl.Error();
            }
        }

        /// <summary>A formula as Excel's Formula1/Formula2 give it: constants bare, anything else with "=".</summary>
        private static string Out(string f)
        {
            if (string.IsNullOrEmpty(f)) return "";
            if (f.Length > 1 && f[0] == '"' && f[f.Length - 1] == '"') return f.Substring(1, f.Length - 2).Replace("\"\"", "\"");
            return double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? f : "=" + f;
        }

        private static string In(object f, bool list)
        {
            if (Xl.IsMissing(f)) return "";
            string s = Convert.ToString(f, CultureInfo.InvariantCulture);
            if (s.StartsWith("=")) return s.Substring(1);
            return list ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        private static bool UsesValue(IXLDataValidation dv) => dv.AllowedValues == XLAllowedValues.List || dv.AllowedValues == XLAllowedValues.Custom;

        public int Type => Types[(int)Rule.AllowedValues];
        public int AlertStyle => (int)Rule.ErrorStyle + 1;
        public int Operator => Operators[(int)Rule.Operator];
        public string Formula1 { get { var dv = Rule; return Out(UsesValue(dv) ? dv.Value : dv.MinValue); } }
        public string Formula2 { get { var dv = Rule; return UsesValue(dv) ? "" : Out(dv.MaxValue); } }
        public string ErrorMessage { get => Rule.ErrorMessage; set => Rule.ErrorMessage = value; }
        public string ErrorTitle { get => Rule.ErrorTitle; set => Rule.ErrorTitle = value; }
        public string InputMessage { get => Rule.InputMessage; set => Rule.InputMessage = value; }
        public string InputTitle { get => Rule.InputTitle; set => Rule.InputTitle = value; }
        public bool IgnoreBlank { get => Rule.IgnoreBlanks; set => Rule.IgnoreBlanks = value; }
        public bool InCellDropdown { get => Rule.InCellDropdown; set => Rule.InCellDropdown = value; }
        public bool ShowError { get => Rule.ShowErrorMessage; set => Rule.ShowErrorMessage = value; }
        public bool ShowInput { get => Rule.ShowInputMessage; set => Rule.ShowInputMessage = value; }
        /// <summary>The file format ClosedXML writes keeps no IME mode: xlIMEModeNoControl.</summary>
        public int IMEMode { get { _ = Rule; return 0; } set { _ = Rule; } }

        public void Add(X.XlDVType Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            if (_range.AreaList.Any(a => S.DataValidations.Any(dv => dv.Ranges.Any(r => Area.Of(r.RangeAddress).Intersect(a) != null))))
                throw Xl.Error();
            var first = _range.AreaList[0];
            var rule = S.Range(first.R1, first.C1, first.R2, first.C2).CreateDataValidation();
            foreach (var a in _range.AreaList.Skip(1)) rule.AddRange(S.Range(a.R1, a.C1, a.R2, a.C2));
            rule.AllowedValues = (XLAllowedValues)Array.IndexOf(Types, (int)Type);
            rule.ErrorStyle = (XLErrorStyle)((Xl.IsMissing(AlertStyle) ? 1 : Convert.ToInt32(AlertStyle)) - 1);
            rule.Operator = (XLOperator)Array.IndexOf(Operators, Xl.IsMissing(Operator) ? 1 : Convert.ToInt32(Operator));
            if (UsesValue(rule)) rule.Value = In(Formula1, rule.AllowedValues == XLAllowedValues.List);
            else { rule.MinValue = In(Formula1, false); rule.MaxValue = In(Formula2, false); }
        }

        public void Delete()
        {
            foreach (var a in _range.AreaList) S.Range(a.R1, a.C1, a.R2, a.C2).Clear(XLClearOptions.DataValidation);
        }

        /// <summary>Whether the top-left cell's value meets the rule.</summary>
        public bool Value
        {
            get
            {
                var dv = Rule;
                var cell = S.Cell(_range.Row, _range.Column);
                var v = cell.Value;
                if (v.IsBlank) return dv.IgnoreBlanks;
                string at = cell.Address.ToString();
                Func<string, XLCellValue> eval = f => S.Evaluate(f, at);
                switch (dv.AllowedValues)
                {
                    case XLAllowedValues.AnyValue: return true;
                    case XLAllowedValues.Custom: return eval(dv.Value) is var b && b.IsBoolean && b.GetBoolean();
                    case XLAllowedValues.List:
                        string text = v.ToString(CultureInfo.InvariantCulture);
                        string items = Out(dv.Value);
                        return items.StartsWith("=")
                            ? _range.Sheet.Book.App.Resolve(items.Substring(1), _range.Sheet.Book, _range.Sheet) is Range list
                              && list.ContentCells().Any(c => c.Value.ToString(CultureInfo.InvariantCulture) == text)
                            : items.Split(',').Any(i => i.Trim() == text);
                }
                double x;
                if (dv.AllowedValues == XLAllowedValues.TextLength) x = v.ToString(CultureInfo.InvariantCulture).Length;
                else if (v.IsUnifiedNumber) x = v.GetUnifiedNumber();
                else return false;
                if (dv.AllowedValues == XLAllowedValues.WholeNumber && x != Math.Floor(x)) return false;
                double lo = eval(dv.MinValue).GetUnifiedNumber(), hi = dv.Operator == XLOperator.Between || dv.Operator == XLOperator.NotBetween ? eval(dv.MaxValue).GetUnifiedNumber() : 0;
                switch (dv.Operator)
                {
                    case XLOperator.Between: return x >= lo && x <= hi;
                    case XLOperator.NotBetween: return x < lo || x > hi;
                    case XLOperator.EqualTo: return x == lo;
                    case XLOperator.NotEqualTo: return x != lo;
                    case XLOperator.GreaterThan: return x > lo;
                    case XLOperator.LessThan: return x < lo;
                    case XLOperator.EqualOrGreaterThan: return x >= lo;
                    default: return x <= lo;
                }
            }
        }
    }
}
