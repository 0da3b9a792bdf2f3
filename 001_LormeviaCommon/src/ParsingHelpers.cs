/*
 * Scans Excel formula text and picks cells out of ranges. The bracket finders call each other
 * recursively, so a search skips whole nested groups and quoted text, and each finder returns the
 * index of the closing character. FindCharacter, ContentsOfBrackets and FilterChars build on those
 * finders, and the locale supplies the brace characters, the decimal separator and the float
 * pattern. A small table maps comparison symbols to ValueComparison values in both directions. The
 * offset-intersection methods choose one cell of a range by its offset from the range's top-left
 * corner.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    public static class ParsingHelpers
    {
        /// <summary>
        /// Each comparison appears once, so a lookup in either direction finds at most one row.
        /// </summary>
        private static readonly (string symbol, ValueComparison comparison)[] ComparisonMap =
        {
            ("=", ValueComparison.Equals),
            (">=", ValueComparison.MoreOrEquals),
            ("<=", ValueComparison.LessOrEquals),
            ("<", ValueComparison.Less),
            (">", ValueComparison.More),
            ("<>", ValueComparison.NotEquals),
        };

        public static ValueComparison? StringAsValueComparison(string s)
        {
            // FirstOrDefault on a tuple array gives a default tuple with a null symbol when
            // nothing matches, so a null symbol means "not found"; for example, "=>" returns null.
            var (symbol, comp) = ComparisonMap.FirstOrDefault(r => r.symbol == s);
            if (symbol != null) return comp;
            return null;
        }

        public static string ValueComparisonToString(ValueComparison v)
        {
            // A value missing from the map returns null.
            return ComparisonMap.FirstOrDefault(i => i.comparison == v).symbol;
        }

        /// <summary>
        /// Swaps the sides of a comparison (a &lt; b is the same as b &gt; a) rather than negating
        /// it, so Equals and NotEquals come back unchanged.
        /// </summary>
        public static ValueComparison InverseComparison(ValueComparison comp)
        {
            if (comp == ValueComparison.Less) return ValueComparison.More;
            if (comp == ValueComparison.LessOrEquals) return ValueComparison.MoreOrEquals;
            if (comp == ValueComparison.More) return ValueComparison.Less;
            if (comp == ValueComparison.MoreOrEquals) return ValueComparison.LessOrEquals;
            return comp;
        }

        /// <summary>
        /// The index must point at '(', '[' or the locale's left brace; anything else throws. An
        /// unclosed bracket also throws rather than returning -1.
        /// </summary>
        public static int FindClosingBracket(string formula, int openingBracket, ExcelLocale locale)
        {
            if (formula[openingBracket] == '(')
                return ParsingHelpers.FindClosingRegularBracket(formula, openingBracket, locale);
            if (formula[openingBracket] == '[')
                return ParsingHelpers.FindClosingSquareBracket(formula, openingBracket, locale);
            if (formula[openingBracket] == locale.LeftBrace)
                return ParsingHelpers.FindClosingBrace(formula, openingBracket, locale);
            throw new UnexpectedException("Invalid call to FindClosingBracket");
        }

        // Look for the matching regular (round) bracket in the formula.
        private static int FindClosingRegularBracket(string formula, int i, ExcelLocale locale)
        {
            // The pre-increment steps past the opener. Each nested call returns its closer's
            // index, and the next ++ resumes after it: for "(a(b)c)" from 0, index 2 recurses and
            // returns 4, then index 6 is returned.
            while (++i < formula.Length)
            {
                if (formula[i] == ')')
                    return i;
                else if (formula[i] == '(')
                    i = ParsingHelpers.FindClosingRegularBracket(formula, i, locale);
                else if (formula[i] == '[')
                    i = ParsingHelpers.FindClosingSquareBracket(formula, i, locale);
                else if (formula[i] == locale.LeftBrace)
                    i = ParsingHelpers.FindClosingBrace(formula, i, locale);
                else if (formula[i] == '\'' || formula[i] == '"')
                    i = FindClosingQuote(formula, i);
            }
            throw new UnexpectedException("Closing regular bracket not found");
        }

        // Look for the matching right curly brace in an array formula.
        // Specifically it looks for the next right brace that is not within a quoted string.
        private static int FindClosingBrace(string formula, int i, ExcelLocale locale)
        {
            while (++i < formula.Length)
            {
                // Braces are not nested here; only double-quoted strings are skipped.
                if (formula[i] == locale.RightBrace)
                    return i;
                else if (formula[i] == '"')
                    i = FindClosingQuote(formula, i);
            }
            throw new UnexpectedException("Closing curly bracket not found");
        }

        // Look for the matching square bracket in the formula.
        private static int FindClosingSquareBracket(string formula, int i, ExcelLocale locale)
        {
            while (++i < formula.Length)
            {
                if (formula[i] == ']')
                    return i;
                else if (formula[i] == '[')
                    i = ParsingHelpers.FindClosingSquareBracket(formula, i, locale);
                else if (formula[i] == '\'')
                    i++;
            }
            throw new UnexpectedException("Closing square bracket not found");
        }

        /// <summary>
        /// Returns the first index of c at top level, outside any bracket or quote, or -1. Reaching
        /// breakChar also gives -1, and a null breakChar never matches.
        /// </summary>
        public static int FindCharacter(string formula, char c, int startIndex, ExcelLocale locale, char? breakChar = null)
        {
            for (int i = startIndex; i < formula.Length; i++)
            {
                char x = formula[i];
                if (x == breakChar) break;
                // c is tested before bracket skipping, so searching for '(' finds the first
                // top-level opener itself.
                if (x == c)
                {
                    // EPPlus: Match floating point numbers as a whole.
                    if (c != locale.DecimalSeparator || i <= startIndex || i >= (formula.Length - 1) || !Char.IsDigit(formula[i - 1]) || !Char.IsDigit(formula[i + 1]) ||
                        !Regex.IsMatch(formula.Substring(startIndex, i - startIndex + 2), locale.FloatNumberRegexPattern))
                        return i;
                }

                // Unbalanced brackets or quotes after startIndex make these calls throw out of
                // FindCharacter.
                if (x == '(' || x == '[' || x == locale.LeftBrace)
                    i = ParsingHelpers.FindClosingBracket(formula, i, locale);
                else if (x == '\'' || x == '"')
                    i = FindClosingQuote(formula, i);
            }
            return -1;
        }

        /// <summary>
        /// The character at openingQuote sets the quote kind, and a doubled quote counts as a
        /// literal. For "'It''s'" from 0, index 3 is paired with 4 and skipped, and 6 is returned.
        /// </summary>
        public static int FindClosingQuote(string formula, int openingQuote)
        {
            for (int i = openingQuote + 1; i < formula.Length; i++)
            {
                if (formula[i] == formula[openingQuote])
                {
                    if (i < (formula.Length - 1) && formula[i + 1] == formula[openingQuote])
                        i++;
                    else
                        return i;
                }
            }
            throw new UnexpectedException("closing quote not found");
        }

        public static string ContentsOfBrackets(string formula, int openingBracket, ExcelLocale locale)
        {
            int closingBracket = ParsingHelpers.FindClosingBracket(formula, openingBracket, locale);
            // Returns only the inner text; "SUM(A1)" with the opener at 3 gives "A1".
            return formula.Substring(openingBracket + 1, closingBracket - openingBracket - 1);
        }

        public static string FilterChars(this string input, string chars, bool filterInvalid, bool escapeAmpersands, bool preserveQuotedParts, ExcelLocale locale)
        {
            var builder = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // Quoted and square-bracketed sections are copied verbatim, without filtering or
                // ampersand doubling.
                if (preserveQuotedParts && (input[i] == '\'' || input[i] == '"' || input[i] == '['))
                {
                    int closingQuote;
                    if (input[i] == '[')
                        closingQuote = ParsingHelpers.FindClosingSquareBracket(input, i, locale);
                    else
                        closingQuote = ParsingHelpers.FindClosingQuote(input, i);
                    builder.Append(input.Substring(i, closingQuote - i + 1));

                    i = closingQuote;
                    continue;
                }

                bool found = chars.Contains(input[i]);
                // When filterInvalid is true, characters listed in chars are dropped; when it is
                // false, only the listed characters are kept.
                if (filterInvalid != found)
                {
                    builder.Append(input[i]);
                    if (escapeAmpersands && input[i] == '&')
                        builder.Append(input[i]);
                }
            }
            return builder.ToString();
        }

        public static Excel.Range ApplyImplicitIntersection(Excel.Range range, Point rootCell)
        {
            // The root cell minus the range's location is the root's offset inside the range: a
            // range at (3,5) with root (4,9) gives offset (1,4).
            return ApplyOffsetIntersection(range, location => rootCell - (Size)location);
        }

        public static Excel.Range ApplyOffsetIntersection(Excel.Range range, Point rootCell, Point activeCell)
        {
            // The offset here ignores the range's position and is just activeCell minus rootCell.
            return ApplyOffsetIntersection(range, location => (activeCell - (Size)rootCell));
        }

        public static Excel.Range ApplyOffsetIntersection(Excel.Range range, Func<Point, Point> getOffset)
        {
            var rect = range.GetRectangle();
            var offsetFrom = getOffset(rect.Location);
            // X is treated as the column offset and Y as the row offset, matching the [row,
            // column] indexing below, which is 1-based, hence the +1.
            bool vertical = offsetFrom.Y >= 0 && offsetFrom.Y < rect.Height;
            bool horizontal = offsetFrom.X >= 0 && offsetFrom.X < rect.Width;


            //Cell Matches row
            if (rect.Width == 1 && vertical)
            {
                return range[offsetFrom.Y + 1, 1];
            }
            //Cell matches column
            if (rect.Height == 1 && horizontal)
            {
                return range[1, offsetFrom.X + 1];
            }
            //Inside range
            if (horizontal && vertical)
            {
                return range[offsetFrom.Y + 1, offsetFrom.X + 1];
            }

            // Null means the offset falls outside the range in a dimension that had to match.
            return null;
        }
    }
}
