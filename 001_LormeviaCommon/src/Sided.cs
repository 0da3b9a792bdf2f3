using System;
using System.Collections.Generic;

namespace Lormevia.Common
{
    /// <summary>
    /// A pair of values, one for each side of a comparison. A struct, so that <c>default</c> is a pair of
    /// empty sides; each side can be set on its own.
    /// </summary>
    public struct Sided<T> : IEquatable<Sided<T>>
    {
        public Sided(T left, T right)
        {
            Left = left;
            Right = right;
        }

        /// <summary>The same value on both sides.</summary>
        public Sided(T both) : this(both, both) { }

        /// <summary>Each side's value from its side.</summary>
        public Sided(Func<Side, T> valueOf) : this(valueOf(Side.Left), valueOf(Side.Right)) { }

        public T Left { get; set; }
        public T Right { get; set; }

        public T this[Side side]
        {
            get => side == Side.Left ? Left : Right;
            set
            {
                if (side == Side.Left) Left = value;
                else Right = value;
            }
        }

        public Sided<R> Select<R>(Func<T, R> f) => new Sided<R>(f(Left), f(Right));

        public Sided<R> Select<R>(Func<T, Side, R> f) => new Sided<R>(f(Left, Side.Left), f(Right, Side.Right));

        /// <summary>The same values, as another type (a base type or an interface they implement).</summary>
        public Sided<R> Cast<R>() => new Sided<R>((R)(object)Left, (R)(object)Right);

        /// <summary>Both sides passed through f.</summary>
        public Sided<T> Transform(Func<T, T> f) => new Sided<T>(f(Left), f(Right));

        /// <summary>The sides exchanged.</summary>
        public Sided<T> Swap() => new Sided<T>(Right, Left);

        public bool Equals(Sided<T> other) =>
            EqualityComparer<T>.Default.Equals(Left, other.Left) && EqualityComparer<T>.Default.Equals(Right, other.Right);

        public override bool Equals(object obj) => obj is Sided<T> other && Equals(other);

        public override int GetHashCode() =>
            (Left == null ? 0 : EqualityComparer<T>.Default.GetHashCode(Left)) * 31 + (Right == null ? 0 : EqualityComparer<T>.Default.GetHashCode(Right));

        public static bool operator ==(Sided<T> a, Sided<T> b) => a.Equals(b);

        public static bool operator !=(Sided<T> a, Sided<T> b) => !a.Equals(b);
    }
}
