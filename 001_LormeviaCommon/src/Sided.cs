namespace Lormevia.Common
{
    /// <summary>
    /// A pair of values, one for each side of a comparison.
    /// </summary>
    public readonly struct Sided<T>
    {
        public Sided(T left, T right)
        {
            Left = left;
            Right = right;
        }

        public T Left { get; }
        public T Right { get; }
    }
}
