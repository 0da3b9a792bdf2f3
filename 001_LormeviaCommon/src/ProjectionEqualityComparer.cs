using System;
using System.Collections.Generic;

namespace Lormevia.Common
{
    /// <summary>
    /// Equality of values by a key taken from each: two values are equal when their keys are.
    /// </summary>
    public static class ProjectionEqualityComparer<T>
    {
        public static IEqualityComparer<T> Create<TKey>(Func<T, TKey> key) => new Comparer<TKey>(key);

        private sealed class Comparer<TKey> : IEqualityComparer<T>
        {
            private readonly Func<T, TKey> _key;

            public Comparer(Func<T, TKey> key) => _key = key;

            public bool Equals(T x, T y) => EqualityComparer<TKey>.Default.Equals(_key(x), _key(y));

            public int GetHashCode(T obj) => _key(obj) is TKey k ? EqualityComparer<TKey>.Default.GetHashCode(k) : 0;
        }
    }
}
