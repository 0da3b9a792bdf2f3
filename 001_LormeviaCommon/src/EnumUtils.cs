using System;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common
{
    public static class EnumUtils
    {
        public static IEnumerable<T> GetValues<T>() where T : struct, Enum => Enum.GetValues(typeof(T)).Cast<T>();

        /// <summary>
        /// Length of an array indexed by the enum's values: the largest value plus one.
        /// </summary>
        public static int ArrayLength<T>() where T : struct, Enum => GetValues<T>().Max(v => Convert.ToInt32(v)) + 1;
    }
}
