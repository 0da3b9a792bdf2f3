/*
 * Static helpers for scanning formula text and for resolving Excel ranges. The bracket and quote
 * finders call each other recursively, so a search for a delimiter steps over nested brackets and
 * quoted text; FindOneOfCharacters, FindComma and ContentsOfBrackets are built on top of them. An
 * unmatched opener met during any of these scans raises UnexpectedException. FilterChars uses the
 * same matching to copy quoted and bracketed runs unchanged, and ApplyImplicitIntersection reduces
 * a one-row or one-column range to the cell that lines up with a given cell.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxnoLor
{
    static class ParsingHelpers
    {
        /// <summary>
        /// Maps comparison operator text to the enum; the two-character forms are separate keys, so
        /// a caller looking up a token must take the longer match itself.
        /// </summary>
        public static readonly Dictionary<string, ValueComparison> ComparisonStrings = new Dictionary<string, ValueComparison>() { { "=", ValueComparison.Equals }, { ">=", ValueComparison.MoreOrEquals }, { "<=", ValueComparison.LessOrEquals }, { "<", ValueComparison.Less }, { ">", ValueComparison.More }, { "<>", ValueComparison.NotEquals } };

        /// <summary>
        /// Gives the comparison that still holds once the two operands swap sides, so "a &lt; b"
        /// becomes "b &gt; a"; Equals, NotEquals and any other value come back unchanged.
        /// </summary>
        public static ValueComparison InverseComparison(ValueComparison comp)
        {
            if (comp == ValueComparison.Less)
                return ValueComparison.More;
            else if (comp == ValueComparison.LessOrEquals)
                return ValueComparison.MoreOrEquals;
            else if (comp == ValueComparison.More)
                return ValueComparison.Less;
            else if (comp == ValueComparison.MoreOrEquals)
                return ValueComparison.LessOrEquals;
            else
                return comp;
        }

        /// <summary>
        /// The character at openingBracket must be '(', '[' or '{'; any other character throws
        /// rather than returning -1.
        /// </summary>
        public static int FindClosingBracket(string formula, int openingBracket)
        {
            if (formula[openingBracket] == '(')
                return FindClosingRegularBracket(formula, openingBracket);
            else if (formula[openingBracket] == '[')
                return FindClosingSquareBracket(formula, openingBracket);
            else if (formula[openingBracket] == '{')
                return FindClosingCurlyBracket(formula, openingBracket);

            throw new UnexpectedException("Invalid call to FindClosingBracket");
        }
        private static int FindClosingRegularBracket(string formula, int i)
        {
            // Nested brackets and quoted strings are jumped over by recursion, so in "(f(a),')')"
            // the search started at 0 ends at the last index and not inside the quote.
            while (++i < formula.Length)
                if (formula[i] == ')')
                    return i;
                else if (formula[i] == '(')
                    i = FindClosingRegularBracket(formula, i);
                else if (formula[i] == '[')
                    i = FindClosingSquareBracket(formula, i);
                else if (formula[i] == '{')
                    i = FindClosingCurlyBracket(formula, i);
                else if (formula[i] == '\'' || formula[i] == '"')
                    i = FindClosingQuote(formula, i);
            throw new UnexpectedException("Closing regular bracket not found");
        }
        private static int FindClosingCurlyBracket(string formula, int i)
        {
            // Curly brackets do not nest here, and only double-quoted strings are skipped.
            while (++i < formula.Length)
                if (formula[i] == '}')
                    return i;
                else if (formula[i] == '"')
                    i = FindClosingQuote(formula, i);
            throw new UnexpectedException("Closing curly bracket not found");
        }
        private static int FindClosingSquareBracket(string formula, int i)
        {
            // Square brackets nest, and a single quote escapes the character after it by skipping
            // it, so "[a']b]" closes at its final bracket.
            while (++i < formula.Length)
                if (formula[i] == ']')
                    return i;
                else if (formula[i] == '[')
                    i = FindClosingSquareBracket(formula, i);
                else if (formula[i] == '\'')
                    i++;
            throw new UnexpectedException("Closing square bracket not found");
        }

        public static int FindOneOfCharacters(string formula, string chars, int startIndex)
        {
            for (int i = startIndex; i < formula.Length; i++)
            {
                // Target characters are tested before skipping, so a bracket or quote listed in
                // chars is returned itself instead of being jumped over.
                if (chars.IndexOf(formula[i]) >= 0)
                    return i;
                //skip brackets, strings, etc.
                if (formula[i] == '(' || formula[i] == '{' || formula[i] == '[')
                    i = ParsingHelpers.FindClosingBracket(formula, i);
                if (formula[i] == '\'' || formula[i] == '"')
                    i = ParsingHelpers.FindClosingQuote(formula, i);
            }
            return -1;
        }

        public static int FindClosingQuote(string formula, int openingQuote)
        {
            // A quote is escaped by doubling it: in "a""b" (opening at 0) the pair at 2 and 3 is
            // skipped, and 5 is returned.
            for (int i = openingQuote + 1; i < formula.Length; i++)
                if (formula[i] == formula[openingQuote])
                {
                    if (i < formula.Length - 1 && formula[i + 1] == formula[openingQuote])
                        i++;
                    else
                        return i;
                }
            throw new UnexpectedException("closing quote not found");
        }

        public static int FindComma(string formula, int start)
        {
            for (int i = start; i < formula.Length; i++)
                switch (formula[i])
                {
                    case '\'':
                    case '"':
                        i = FindClosingQuote(formula, i);
                        break;
                    case '(':
                    case '[':
                    case '{':
                        i = FindClosingBracket(formula, i);
                        break;
                    // Both ',' and ';' count as argument separators.
                    case ',':
                    case ';':
                        return i;
                }
            // When no separator is found, the string length is returned, which lets callers treat
            // the rest of the text as the last argument.
            return formula.Length;
        }
        public static string ContentsOfBrackets(string formula, int openingBracket)
        {
            var closing = FindClosingBracket(formula, openingBracket);
            // For "(ab)" with opening 0, closing is 3, and the substring (1, 2) gives "ab".
            return formula.Substring(openingBracket + 1, closing - openingBracket - 1);
        }
        /// <summary>
        /// With filterInvalid true the characters in chars are removed, otherwise only they are kept;
        /// quoted parts and square-bracket parts can be copied unchanged, and '&amp;' can be
        /// doubled.
        /// </summary>
        public static string FilterChars(string input, string chars, bool filterInvalid, bool escapeAmpersands, bool preserveQuotedParts)
        {
            var output = new StringBuilder(input.Length);
            // This variable is recomputed for every character; it holds no state between
            // iterations.
            bool isValid = false;
            for (int i = 0; i < input.Length; i++)
            {
                if (preserveQuotedParts)
                {
                    // An opening '[' is matched as a square bracket and an opening quote is
                    // matched with the same character, and the whole run is appended as it is,
                    // without filtering or doubling '&'.
                    if (input[i] == '\'' || input[i] == '"' || input[i] == '[')
                    {
                        int quoteEnd = input[i] == '[' ? FindClosingSquareBracket(input, i) : FindClosingQuote(input, i);
                        output.Append(input.Substring(i, quoteEnd - i + 1));
                        i = quoteEnd;
                        continue;
                    }
                }
                isValid = chars.Contains(input[i]);
                if (filterInvalid ? !isValid : isValid)
                {
                    output.Append(input[i]);
                    // Each '&' that is kept is written twice.
                    if (escapeAmpersands && input[i] == '&')
                        output.Append(input[i]);
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Excel Range indexing is 1-based; with range starting at row 5 and holding 10 rows, a
        /// rootCell in row 8 yields Cells[4, 1]. Null is returned when the range is neither a
        /// single column nor a single row, or when rootCell lies outside its span.
        /// </summary>
        public static Range ApplyImplicitIntersection(Range range, Range rootCell)
        {
            if (range.Columns.Count == 1 && rootCell.Row >= range.Row && rootCell.Row <= range.Row + range.Rows.Count - 1)
                return range.Cells[rootCell.Row - range.Row + 1, 1];
            if (range.Rows.Count == 1 && rootCell.Column >= range.Column && rootCell.Column <= range.Column + range.Columns.Count - 1)
                return range.Cells[1, rootCell.Column - range.Column + 1];

            return null;
        }
    }
}
