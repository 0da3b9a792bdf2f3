using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lormevia.Common
{
    /// <summary>
    /// Matching of two sequences by their longest common subsequence (Myers' difference algorithm).
    /// </summary>
    public static class StringMatch
    {
        /// <summary>
        /// The index pairs of the elements the two sequences have in common, from the last pair to the
        /// first (comparison's alignment check walks them back from the end of the list). distance is
        /// the number of elements only one side has; past maxDistance the search stops and no pair
        /// is returned. A cancelled token ends the search with OperationCanceledException.
        /// </summary>
        public static List<Sided<int>> GetLCSIndices(Sided<IMatchString> strings, out int distance, int maxDistance, CancellationToken cancel = default)
        {
            IMatchString a = strings.Left, b = strings.Right;
            int n = a.Length, m = b.Length, offset = n + m + 1;
            var v = new int[2 * offset + 1];
            var trace = new List<int[]>();
            var result = new List<Sided<int>>();

            for (int d = 0; d <= n + m; d++)
            {
                if (d > maxDistance)
                {
                    distance = d;
                    return result;
                }
                cancel.ThrowIfCancellationRequested();
                trace.Add((int[])v.Clone());
                for (int k = -d; k <= d; k += 2)
                {
                    int x = k == -d || k != d && v[offset + k - 1] < v[offset + k + 1]
                        ? v[offset + k + 1]
                        : v[offset + k - 1] + 1;
                    int y = x - k;
                    while (x < n && y < m && a.ElementsMatch(x, b, y))
                    {
                        x++;
                        y++;
                    }
                    v[offset + k] = x;
                    if (x >= n && y >= m)
                    {
                        distance = d;
                        Backtrack(trace, offset, n, m, result);
                        return result;
                    }
                }
            }
            distance = n + m;
            return result;
        }

        /// <summary>
        /// The runs of each sequence that the other does not have, from their longest common
        /// subsequence; past maxDistance each whole sequence is one run.
        /// </summary>
        public static Sided<List<StringPart>> GetUnmatchedParts(Sided<IMatchString> strings, out int distance, int maxDistance = 2000, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var common = GetLCSIndices(strings, out distance, maxDistance, ct);
            common.Reverse();
            return new Sided<List<StringPart>>(
                Unmatched(common.Select(c => c.Left), strings.Left.Length),
                Unmatched(common.Select(c => c.Right), strings.Right.Length));
        }

        private static List<StringPart> Unmatched(IEnumerable<int> matched, int length)
        {
            var parts = new List<StringPart>();
            int next = 0;
            foreach (int i in matched.Append(length))
            {
                if (i > next)
                    parts.Add(new StringPart(next, i - next));
                next = i + 1;
            }
            return parts;
        }

        private static void Backtrack(List<int[]> trace, int offset, int x, int y, List<Sided<int>> result)
        {
            for (int d = trace.Count - 1; d >= 0; d--)
            {
                var v = trace[d];
                int k = x - y;
                int prevK = k == -d || k != d && v[offset + k - 1] < v[offset + k + 1] ? k + 1 : k - 1;
                int prevX = v[offset + prevK];
                int prevY = prevX - prevK;
                while (x > prevX && y > prevY)
                {
                    x--;
                    y--;
                    result.Add(new Sided<int>(x, y));
                }
                x = prevX;
                y = prevY;
            }
        }
    }
}
