/*
 * Parses, builds, locates and prints spreadsheet range references in A1 and R1C1 notation. A
 * GridReference holds a first point and an optional second point, each a private RefPoint with a
 * position, a type saying whether it names a column, a row or both, and relation flags. Relative
 * axes are stored as offsets from an anchor cell given at construction, so Locate and ToName need
 * an anchor to turn them back into sheet coordinates. References come from text, from one point or
 * from a rectangle; ChangeRelation goes through Locate and then the rectangle constructor.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lormevia.Common
{
    /// <summary>
    /// Represents a rectangular grid range reference (not necessarily on a worksheet),
    /// given by one or two corner points, each with its column and/or row (each absolute or relative).
    /// </summary>
    public readonly struct GridReference : IEquatable<GridReference>
    {
        /// <summary>
        /// Sheet bounds in 1-based coordinates. Contains accepts columns 1 to 16384 and rows 1 to
        /// 1048576, because Rectangle's right and bottom edges are exclusive. It is the default
        /// sheet for the rectangle constructor and Locate, and it caps the numbers the parser
        /// accepts.
        /// </summary>
        public static Rectangle MaxSheet { get; }
            = new Rectangle(1, 1, 16384, 1048576);

        /// <summary>
        /// Its Type decides the type of the whole reference, and its Relation is what Relation
        /// reports.
        /// </summary>
        private readonly RefPoint _topLeft;
        /// <summary>
        /// Null for a single cell, or for a whole row or column given by one point; when set, it
        /// must share the first point's type or the reference is invalid.
        /// </summary>
        private readonly RefPoint? _bottomRight;

        public bool HasTwoPoints => _bottomRight.HasValue;
        public GridRelation Relation => _topLeft.Relation;
        /// <summary>
        /// A missing second point counts as absolute here, so AllAbsolute of a single point depends
        /// only on the first point; AllRelative treats a missing point as matching.
        /// </summary>
        public GridRelation SecondPointRelation => _bottomRight?.Relation ?? GridRelation.Absolute;
        public bool AllAbsolute => Relation == GridRelation.Absolute && SecondPointRelation == GridRelation.Absolute;
        public bool AllRelative => Relation == GridRelation.RelativeAll &&
            (!_bottomRight.HasValue || _bottomRight.Value.Relation == GridRelation.RelativeAll);
        /// <summary>
        /// Mixed types, such as a cell paired with a whole column, make the reference invalid, and
        /// Type then reports Invalid.
        /// </summary>
        public bool IsValid => _topLeft.Type != GridRefType.Invalid &&
            (!_bottomRight.HasValue || _bottomRight.Value.Type == _topLeft.Type);
        public GridRefType Type => IsValid ? _topLeft.Type : GridRefType.Invalid;

        // /!\ Caters (as libreoffice) for the ':' delimiter character on both formulas styles
        public GridReference(
            string name, in FormulaStyle style,
            Point relativeTo = default)
        {
            // The second point is filled only when the text holds a ':' and the first part parsed.
            this._bottomRight = null;
            if (string.IsNullOrEmpty(name))
            {
                this._topLeft = default;
                return;
            }

            // Only the first ':' splits the text; everything after it, further colons included,
            // goes to the second point's parser.
            int i = name.IndexOf(':');
            if (i < 0)
                i = name.Length;
            this._topLeft = new RefPoint(name.Substring(0, i), style, relativeTo);
            if (this._topLeft.Type != GridRefType.Invalid)
            {
                // In A1 style a lone row or column part such as "B" resets the first point to its
                // default value, as for empty text; a repeated part such as "B:B" collapses to one
                // point, which ToName writes back doubled.
                if (i < name.Length)
                {
                    ++i;
                    this._bottomRight = new RefPoint(name.Substring(i, name.Length - i), style, relativeTo);
                    if (this._topLeft.Type != GridRefType.Regular && style.IsA1 &&
                        this._bottomRight == this._topLeft)
                        this._bottomRight = null;
                }
                else if (this._topLeft.Type != GridRefType.Regular && style.IsA1)
                    this._topLeft = default;
            }
        }

        /// <summary>
        /// A point outside MaxSheet keeps its coordinates but is typed Invalid. Relative axes are
        /// stored as offsets, e.g. point (5,3) relative to (2,2) stores (3,1).
        /// </summary>
        public GridReference(Point point, GridRelation relation, Point relativeTo,
            GridRefType type = GridRefType.Regular)
        {
            if (!MaxSheet.Contains(point))
                type = GridRefType.Invalid;
            this._topLeft = new RefPoint(point, relation, relativeTo, type);
            this._bottomRight = null;
        }

        /// <summary>
        /// Classifies the rectangle against the sheet (MaxSheet when sheet is empty): no overlap is
        /// Invalid, full sheet width is a whole-row range, full height a whole-column range,
        /// anything else a cell range. The last cell is at Right - 1, Bottom - 1.
        /// </summary>
        public GridReference(
            Rectangle rectangle,
            GridRelation topLeftRelation, GridRelation bottomRightRelation,
            Point relativeTo,
            Rectangle sheet = default)
        {
            if (sheet.IsEmpty)
                sheet = MaxSheet;

            var refType =
                !rectangle.IntersectsWith(sheet) ? GridRefType.Invalid :
                rectangle.Width == sheet.Width ? GridRefType.EntireRow :
                rectangle.Height == sheet.Height ? GridRefType.EntireColumn :
                GridRefType.Regular;

            // Point.Empty stands for "no second point"; an invalid rectangle also gets none.
            Point bottomRight;
            // For rows the column does not matter, so X becomes 0 and the column relation bits are
            // dropped. Example: Y 4, full width, height 3 gives first point (0,4) and second
            // (0,6); height 1 gives no second point.
            if (refType == GridRefType.EntireRow)
            {
                rectangle.X = 0;
                topLeftRelation &= ~GridRelation.RelativeColumn;
                bottomRightRelation &= ~GridRelation.RelativeColumn;
                bottomRight = rectangle.Height > 1 ?
                    new Point(0, rectangle.Bottom - 1) : Point.Empty;
            }
            else if (refType == GridRefType.EntireColumn)
            {
                // Same for columns, using Y and the row relation bits; width 1 yields no second
                // point.
                rectangle.Y = 0;
                topLeftRelation &= ~GridRelation.RelativeRow;
                bottomRightRelation &= ~GridRelation.RelativeRow;
                bottomRight = rectangle.Width > 1 ?
                    new Point(rectangle.Right - 1, 0) : Point.Empty;
            }
            else
                bottomRight = refType == GridRefType.Regular ?
                    new Point(rectangle.Right - 1, rectangle.Bottom - 1) : Point.Empty;

            this._topLeft = new RefPoint(rectangle.Location, topLeftRelation, relativeTo, refType);

            this._bottomRight = bottomRight.IsEmpty ? null :
                (RefPoint?)new RefPoint(bottomRight, bottomRightRelation, relativeTo, refType);
            // A one-cell rectangle gives two equal points, and the duplicate is dropped so it
            // equals the single-point form.
            if (this._bottomRight == this._topLeft)
                this._bottomRight = null;
        }

        /// <summary>
        /// Adds relativeTo back to stored offsets and returns a rectangle with exclusive right and
        /// bottom edges; invalid references give Rectangle.Empty.
        /// </summary>
        public Rectangle Locate(Point relativeTo = default, Rectangle sheet = default)
        {
            if (IsValid)
            {
                var pt1 = this._topLeft.Locate(relativeTo);
                var pt2 = this._bottomRight.HasValue ?
                    this._bottomRight.Value.Locate(relativeTo) : pt1;

                // Ensure the order (max and min)
                if (pt2.X < pt1.X)
                    (pt1.X, pt2.X) = (pt2.X, pt1.X);
                if (pt2.Y < pt1.Y)
                    (pt2.Y, pt1.Y) = (pt1.Y, pt2.Y);

                // Cell ranges span both corners inclusively, e.g. corners (2,2) and (4,5) become
                // FromLTRB(2,2,5,6), width 3, height 4.
                if (_topLeft.Type == GridRefType.Regular)
                    return Rectangle.FromLTRB(pt1.X, pt1.Y, pt2.X + 1, pt2.Y + 1);
                if (sheet.IsEmpty)
                    sheet = MaxSheet;
                // Whole columns take the sheet's vertical extent, so columns 2 to 4 on MaxSheet
                // give Rectangle(2, 1, 3, 1048576); whole rows mirror this horizontally.
                if (_topLeft.Type == GridRefType.EntireColumn)
                    return new Rectangle(
                        pt1.X, sheet.Y,
                        pt2.X - pt1.X + 1, sheet.Height);
                if (_topLeft.Type == GridRefType.EntireRow)
                    return new Rectangle(
                        sheet.X, pt1.Y,
                        sheet.Width, pt2.Y - pt1.Y + 1);
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// The second relation defaults to the first, and invalid or unchanged references return as
        /// is. Otherwise the range is located around relativeTo and rebuilt on MaxSheet, so its
        /// type is recomputed from the located rectangle.
        /// </summary>
        public GridReference ChangeRelation(
            Point relativeTo,
            GridRelation newRelation,
            GridRelation? newSecondRelation = null)
        {
            newSecondRelation ??= newRelation;
            if (!IsValid ||
                _topLeft.Relation == newRelation &&
                (!_bottomRight.HasValue || _bottomRight.Value.Relation == newSecondRelation.Value))
                return this;

            return new GridReference(
                Locate(relativeTo),
                newRelation,
                newSecondRelation.Value,
                relativeTo);
        }

        /// <summary>
        /// Invalid references print as the locale's reference error text. In A1 style a single
        /// whole-row or whole-column point is written twice, e.g. "$C:$C", because the parser
        /// rejects a lone part; R1C1 keeps the single part.
        /// </summary>
        public string ToName(FormulaStyle style, Point relativeTo = default)
        {
            if (!IsValid)
                return CVErr.Ref.AsString(style.Locale);
            string name = _topLeft.ToName(style, relativeTo);

            if (_bottomRight.HasValue)
                name += ":" + _bottomRight.Value.ToName(style, relativeTo);
            else if (_topLeft.Type != GridRefType.Regular && style.IsA1)
                name = name + ":" + name;
            return name;
        }

        #region IEquatable implementation

        public override bool Equals(object obj) =>
            obj is GridReference reference && this.Equals(reference);
        /// <summary>
        /// Compares stored offsets, types and relations, not located cells, so the same cell stored
        /// around different anchors or with different relations is unequal.
        /// </summary>
        public bool Equals(GridReference other) =>
            _topLeft.Equals(other._topLeft) && EqualityComparer<RefPoint?>.Default.Equals(_bottomRight, other._bottomRight);
        public override int GetHashCode() =>
            (unchecked(-807028467 * -1521134295) + EqualityComparer<RefPoint>.Default.GetHashCode(this._topLeft))
            * -1521134295 + EqualityComparer<RefPoint?>.Default.GetHashCode(this._bottomRight);
        public static bool operator ==(GridReference reference1, GridReference reference2) =>
            reference1.Equals(reference2);
        public static bool operator !=(GridReference reference1, GridReference reference2) =>
            !(reference1 == reference2);

        #endregion

        /// <summary>
        /// One corner: Point is a sheet coordinate on absolute axes and an offset from an anchor on
        /// relative axes; Type records which axes it names.
        /// </summary>
        private readonly struct RefPoint : IEquatable<RefPoint>
        {
            public Point Point { get; }
            public readonly GridRefType Type;
            public readonly GridRelation Relation;

            /// <summary>
            /// Subtracts relativeTo on relative axes, the inverse of Locate.
            /// </summary>
            public RefPoint(Point point, GridRelation relation, Point relativeTo, GridRefType type)
            {
                if (relation.HasFlag(GridRelation.RelativeRow))
                    point.Y -= relativeTo.Y;
                if (relation.HasFlag(GridRelation.RelativeColumn))
                    point.X -= relativeTo.X;
                Point = point;
                Relation = relation;
                Type = type;
            }

            // Being a struct, 'default' (i.e. without parameters) must also be usable and properly initialize all fields.
            public RefPoint(string name, FormulaStyle style, Point relativeTo)
            {
                // Text that does not match leaves Type Invalid and Point at (0,0).
                Point point = Point.Empty;

                Type = GridRefType.Invalid;
                int i = 0;
                // Each row or column letter is followed by an absolute number, a bracketed signed
                // offset, or nothing, which means offset 0. R1C1 offsets are already relative, so
                // relativeTo is not subtracted here.
                if (style.IsR1C1)
                {
                    Relation = GridRelation.Absolute;
                    char rowLetter = style.Locale.RowLetter;
                    char columnLetter = style.Locale.ColumnLetter;    // Single char
                    char bracket = style.Locale.LeftBracket;
                    while (name != null && i < name.Length && (name[i] == rowLetter || name[i] == columnLetter))
                    {
                        int count = 0;
                        bool isRow = name[i] == rowLetter;
                        ++i;
                        // A row part runs up to the next column letter; a column part runs to the
                        // end of the text.
                        int next = isRow ? name.IndexOf(columnLetter, i) : -1;
                        if (next < 0)
                            next = name.Length;
                        // Example "R[-2]C3": the row part "[-2]" is relative, num is 2 and the
                        // digits after the bracket parse to -2; the column part "3" is absolute,
                        // giving row offset -2 relative and column 3 absolute.
                        bool relative = i == next || (i < name.Length && name[i] == bracket);
                        if (next > i)
                        {
                            int num = next - i - (relative ? 2 : 0);
                            // Absolute numbers must be 1 or more, and both kinds are capped at the
                            // sheet size on that axis; a failed part invalidates the point and
                            // stops parsing.
                            if (num > 0 && (!int.TryParse(name.Substring(i + (relative ? 1 : 0), num),
                                NumberStyles.AllowLeadingSign, style.Locale.Culture, out count) ||
                                count <= 0 && !relative ||
                                count > (isRow ? MaxSheet.Height : MaxSheet.Width)))
                            {
                                Type = GridRefType.Invalid;
                                point = Point.Empty;

                                break;
                            }
                        }
                        // Flags accumulate in Type, so "R3" sets only the row flag and "R3C2" sets
                        // both.
                        if (isRow)
                        {
                            point.Y = count;
                            Type |= GridRefType.EntireRow;
                            if (relative)
                                Relation |= GridRelation.RelativeRow;
                        }
                        else
                        {
                            point.X = count;
                            Type |= GridRefType.EntireColumn;
                            if (relative)
                                Relation |= GridRelation.RelativeColumn;
                        }
                        i = next;
                    }
                }
                else
                {
                    // A1 parts start relative on both axes; a '$' before a part makes that axis
                    // absolute.
                    Relation = GridRelation.RelativeAll;

                    // An empty string will produce an invalid type, albeit no error flag
                    bool absoluteMark = false;
                    // The first pass reads letters as the column, then col1 and col2 switch to '0'
                    // and '9' for the row digits.
                    char col1 = 'A';
                    char col2 = 'Z';
                    while (name != null && i < name.Length)
                    {
                        // Letters count in base 26 with A as 1, so AB is 1 * 26 + 2 = 28; digits
                        // count in base 10.
                        int cols = col2 - col1 + 1;
                        if (name[i] == '$')
                        {
                            absoluteMark = true;
                            ++i;
                            continue;
                        }
                        int col = 0;
                        // A value past the sheet's column or row count sets col to -1, which
                        // invalidates the point.
                        int max = col1 == 'A' ? MaxSheet.Width : MaxSheet.Height;
                        while (i < name.Length)
                        {
                            if (name[i] >= col1 && name[i] <= col2)
                            {
                                col *= cols;
                                col += name[i] - col1;
                                if (col1 == 'A')
                                    ++col;
                                if (col > max)
                                {
                                    col = -1;   // Absolutely invalid
                                    break;
                                }
                                ++i;
                            }
                            else
                                break;
                        }
                        // A missing part (col 0) sets nothing, so "B" gives a column-only point
                        // and "7" a row-only point.
                        if (col > 0)
                        {
                            if (col1 == 'A')
                            {
                                point.X = col;
                                Type |= GridRefType.EntireColumn;
                                if (absoluteMark)
                                    Relation &= ~GridRelation.RelativeColumn;
                            }
                            else
                            {
                                point.Y = col;
                                Type |= GridRefType.EntireRow;
                                if (absoluteMark)
                                    Relation &= ~GridRelation.RelativeRow;
                            }
                            absoluteMark = false;
                        }
                        // After the row digits the whole text must be consumed; leftover
                        // characters or an out-of-range value invalidate the point.
                        if (col1 == '0' || col < 0)
                        {
                            if (i >= name.Length && col >= 0)
                                break;
                            Type = GridRefType.Invalid;
                            point = Point.Empty;

                            break;
                        }
                        (col1, col2) = ('0', '9');
                    }

                    // Relative axes become offsets, e.g. "C5" with anchor (2,2) stores (1,3); an
                    // axis the text did not name loses its relative flag, so it is neither shifted
                    // when located nor different when compared.
                    if (Type != GridRefType.Invalid)
                    {
                        if (Relation.HasFlag(GridRelation.RelativeColumn))
                        {
                            if (Type.HasFlag(GridRefType.EntireColumn))
                                point.X -= relativeTo.X;
                            else
                                Relation &= ~GridRelation.RelativeColumn;
                        }
                        if (Relation.HasFlag(GridRelation.RelativeRow))
                        {
                            if (Type.HasFlag(GridRefType.EntireRow))
                                point.Y -= relativeTo.Y;
                            else
                                Relation &= ~GridRelation.RelativeRow;
                        }
                    }
                }

                Point = point;
            }

            /// <summary>
            /// Adds relativeTo back on relative axes, e.g. stored (1,3) around (2,2) gives (3,5).
            /// </summary>
            public Point Locate(Point relativeTo)
            {
                Point p = Point;
                if (Relation.HasFlag(GridRelation.RelativeRow))
                    p.Y += relativeTo.Y;
                if (Relation.HasFlag(GridRelation.RelativeColumn))
                    p.X += relativeTo.X;

                return p;
            }

            /// <summary>
            /// In R1C1 a relative axis is written with its offset in brackets, and a zero value as
            /// the bare letter.
            /// </summary>
            public string ToName(FormulaStyle style, Point relativeTo = default)
            {
                if (Type == GridRefType.Invalid)
                    return CVErr.Ref.AsString(style.Locale);
                StringBuilder name = new StringBuilder();
                if (style.IsR1C1)
                {
                    if (Type.HasFlag(GridRefType.EntireRow))
                    {
                        name.Append(style.Locale.RowLetter);
                        if (Point.Y != 0)
                        {
                            if (Relation.HasFlag(GridRelation.RelativeRow))
                                name.Append(style.Locale.LeftBracket);
                            name.Append(Point.Y.ToString(style.Locale.Culture));
                            if (Relation.HasFlag(GridRelation.RelativeRow))
                                name.Append(style.Locale.RightBracket);
                        }
                    }
                    if (Type.HasFlag(GridRefType.EntireColumn))
                    {
                        name.Append(style.Locale.ColumnLetter);
                        if (Point.X != 0)
                        {
                            if (Relation.HasFlag(GridRelation.RelativeColumn))
                                name.Append(style.Locale.LeftBracket);
                            name.Append(Point.X.ToString(style.Locale.Culture));
                            if (Relation.HasFlag(GridRelation.RelativeColumn))
                                name.Append(style.Locale.RightBracket);
                        }
                    }
                }
                else
                {
                    // A1 needs absolute numbers, so relative axes are located around relativeTo; a
                    // result below 1, e.g. offset -3 around column 2, prints the reference error
                    // text instead of a name.
                    int i;
                    if (Type.HasFlag(GridRefType.EntireColumn))
                    {
                        if (Relation.HasFlag(GridRelation.RelativeColumn))
                            i = relativeTo.X + Point.X;
                        else
                        {
                            name.Append('$');
                            i = Point.X;
                        }
                        if (i < 1)
                            return CVErr.Ref.AsString(style.Locale);
                        name.Append(ExcelRange.ColumnNumberToName(i));
                    }
                    if (Type.HasFlag(GridRefType.EntireRow))
                    {
                        if (Relation.HasFlag(GridRelation.RelativeRow))
                            i = relativeTo.Y + Point.Y;
                        else
                        {
                            name.Append('$');
                            i = Point.Y;
                        }
                        if (i < 1)
                            return CVErr.Ref.AsString(style.Locale);
                        name.Append(i.ToString(CultureInfo.InvariantCulture));
                    }
                }

                return name.ToString();
            }

            #region IEquatable implementation

            public bool Equals(RefPoint other)
            {
                return this.Type == other.Type &&
                    this.Relation == other.Relation &&
                    EqualityComparer<Point>.Default.Equals(this.Point, other.Point);
            }
            public override bool Equals(object obj) =>
                obj is RefPoint point && this.Equals(point);
            public override int GetHashCode() =>
                ((unchecked(-1011913456 * -1521134295) + this.Type.GetHashCode()) * -1521134295 + this.Relation.GetHashCode())
                * -1521134295 + EqualityComparer<Point>.Default.GetHashCode(this.Point);
            public static bool operator ==(RefPoint point1, RefPoint point2) =>
                point1.Equals(point2);
            public static bool operator !=(RefPoint point1, RefPoint point2) =>
                !(point1 == point2);

            #endregion
        }
    }
}
