// Stands in for Microsoft Excel (written over ClosedXML): the members the formula explorer calls on the
// Application: the status bar, and Evaluate of expressions that give a reference.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed partial class Application
    {
        /// <summary>The status bar's text, or false while Excel shows its own.</summary>
        public object StatusBar { get; set; } = false;

        private static readonly Regex ReferenceCall = new Regex(@"^(?:_xlfn\.)?(INDEX|OFFSET|INDIRECT)\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The range an expression gives that ClosedXML only computes as values: INDEX, OFFSET and
        /// INDIRECT, and references joined by the range operator (:) or intersected (a space).
        /// </summary>
        internal Range ResolveReferenceExpression(string text, Workbook book, Worksheet sheet)
        {
            text = text.Trim();
            if (sheet == null || text.Length == 0)
                return null;
            foreach (char op in new[] { ' ', ':' })
            {
                var parts = SplitTopLevel(text, op);
                if (parts.Count < 2)
                    continue;
                var ranges = parts.Select(p => AsRange(p, book, sheet)).ToList();
                if (ranges.Any(r => r == null) || ranges.Any(r => r.Sheet != ranges[0].Sheet))
                    return null;
                if (op == ' ')
                    return (Range)Intersect(ranges[0], ranges[1], ranges.Count > 2 ? ranges[2] : null);
                var all = ranges.SelectMany(r => r.AreaList).ToList();
                return new Range(ranges[0].Sheet, new Area(all.Min(a => a.R1), all.Min(a => a.C1), all.Max(a => a.R2), all.Max(a => a.C2)));
            }

            var m = ReferenceCall.Match(text);
            if (!m.Success)
                return null;
            var args = SplitTopLevel(m.Groups[2].Value, ',');
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "INDIRECT":
                    // The second argument of INDIRECT is never read here, so text is always taken
                    // as A1 style, while Excel reads it as R1C1 style when that argument is FALSE.
                    return Evaluate("=" + args[0]) is string address ? Resolve(address.Trim(), book, sheet) : null;
                case "OFFSET":
                {
                    var r = AsRange(args[0], book, sheet);
                    if (r == null || args.Count < 3)
                        return null;
                    // A reference of several areas is offset by its first area alone here, while
                    // Excel's OFFSET gives #VALUE! for it.
                    var a = r.AreaList[0];
                    int rows = Number(args[1]), cols = Number(args[2]);
                    int height = args.Count > 3 && args[3].Trim() != "" ? Number(args[3]) : a.Rows;
                    int width = args.Count > 4 && args[4].Trim() != "" ? Number(args[4]) : a.Cols;
                    int r1 = a.R1 + rows, c1 = a.C1 + cols;
                    if (r1 < 1 || c1 < 1 || height < 1 || width < 1 || r1 + height - 1 > Xl.MaxRow || c1 + width - 1 > Xl.MaxCol)
                        return null;
                    return new Range(r.Sheet, new Area(r1, c1, r1 + height - 1, c1 + width - 1));
                }
                default: // INDEX
                {
                    var r = AsRange(args[0], book, sheet);
                    if (r == null || args.Count < 2)
                        return null;
                    int area = args.Count > 3 && args[3].Trim() != "" ? Number(args[3]) : 1;
                    if (area < 1 || area > r.AreaList.Length)
                        return null;
                    var a = r.AreaList[area - 1];
                    int row = args[1].Trim() == "" ? 0 : Number(args[1]);
                    int col = args.Count > 2 && args[2].Trim() != "" ? Number(args[2]) : 0;
                    // one index into a single row or column counts along it
                    if (args.Count == 2 && a.Rows == 1)
                        (row, col) = (0, row);
                    if (row < 0 || col < 0 || row > a.Rows || col > a.Cols || a.Rows > 1 && a.Cols > 1 && args.Count == 2)
                        return null;
                    return new Range(r.Sheet, new Area(row == 0 ? a.R1 : a.R1 + row - 1, col == 0 ? a.C1 : a.C1 + col - 1,
                        row == 0 ? a.R2 : a.R1 + row - 1, col == 0 ? a.C2 : a.C1 + col - 1));
                }
            }
        }

        private Range AsRange(string text, Workbook book, Worksheet sheet)
        {
            text = text.Trim();
            while (text.StartsWith("(") && text.EndsWith(")") && SplitTopLevel(text.Substring(1, text.Length - 2), ',').Count == 1)
                text = text.Substring(1, text.Length - 2).Trim();
            return Resolve(text, book, sheet) ?? ResolveReferenceExpression(text, book, sheet);
        }

        /// <summary>
        /// Convert.ToInt32 rounds a double to the nearest integer, ties to even, while Excel
        /// truncates these arguments: OFFSET(A1,1.7,0) gives A3 here but A2 in Excel.
        /// </summary>
        private int Number(string text) => Convert.ToInt32(Evaluate("=" + text), CultureInfo.InvariantCulture);

        /// <summary>The parts of the text between the separators outside brackets and quotes.</summary>
        private static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\'')
                {
                    int j = text.IndexOf(c, i + 1);
                    while (j >= 0 && j + 1 < text.Length && text[j + 1] == c)
                        j = text.IndexOf(c, j + 2);
                    if (j < 0) break;
                    i = j;
                }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == separator && depth == 0)
                {
                    // spaces next to an operator or a bracket are not the intersection
                    if (separator == ' ' && (i == 0 || i == text.Length - 1 || "(,:+-*/^&=<>".IndexOf(text[i - 1]) >= 0 || ")+-*/^&=<>,:".IndexOf(text[i + 1]) >= 0 || text[i + 1] == ' '))
                        continue;
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
