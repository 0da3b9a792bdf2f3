/*
 * Adds a ToHashSet extension that copies any sequence into a new HashSet, dropping duplicates.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lormevia.Common
{
    public static class LinqExtensions
    {
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source)
        {
            return new HashSet<T>(source);
        }
    }
}
