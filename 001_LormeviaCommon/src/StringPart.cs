namespace Lormevia.Common
{
    /// <summary>
    /// A run of characters in a string: where it starts and how long it is.
    /// </summary>
    public readonly struct StringPart
    {
        public StringPart(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        public int End => Start + Length;
    }
}
