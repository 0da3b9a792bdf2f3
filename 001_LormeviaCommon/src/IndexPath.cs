using System;
using System.Linq;

namespace Lormevia.Common
{
    /// <summary>
    /// Where a node stands in a tree: the index at each level from the root down. Paths order as
    /// the tree shows its nodes, a parent before its children.
    /// </summary>
    public sealed class IndexPath : IComparable<IndexPath>, IEquatable<IndexPath>
    {
        private readonly int[] _indices;

        /// <summary>
        /// The root's path
        /// </summary>
        public IndexPath() => _indices = new int[0];

        public IndexPath(IndexPath parent, int index) => _indices = parent._indices.Append(index).ToArray();

        public int Length => _indices.Length;

        /// <summary>
        /// The index at each level, from the root's child down
        /// </summary>
        public int[] Indices => _indices.ToArray();

        /// <summary>
        /// The path of an item in its tree: the indices of the item and its ancestors below the root.
        /// </summary>
        public static IndexPath Build<T>(T item) where T : class, IChildItem<T>, IIndexedItem
        {
            var indices = new System.Collections.Generic.List<int>();
            for (var i = item; i.Parent != null; i = i.Parent)
                indices.Insert(0, i.Index);
            return new IndexPath(indices.ToArray());
        }

        private IndexPath(int[] indices) => _indices = indices;

        public int CompareTo(IndexPath? other)
        {
            if (other == null)
                return 1;
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
            {
                if (_indices[i] != other._indices[i])
                    return _indices[i].CompareTo(other._indices[i]);
            }
            return Length.CompareTo(other.Length);
        }

        public bool Equals(IndexPath? other) => other != null && _indices.SequenceEqual(other._indices);

        public override bool Equals(object? obj) => Equals(obj as IndexPath);

        public override int GetHashCode() => _indices.Aggregate(17, (hash, i) => hash * 31 + i);

        public override string ToString() => string.Join(".", _indices);
    }
}
