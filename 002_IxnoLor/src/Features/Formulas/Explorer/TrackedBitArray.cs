/*
 * Wraps a BitArray with a tri-state summary of whether all bits are known false, known true or
 * possibly mixed. Bit writes and the in-place And, Or and Not update the summary along with the
 * bits.
 */
using System.Collections;

namespace IxnoLor.Features.Formulas.Explorer
{
    class TrackedBitArray
    {
        // Null - mixed values,
        // False - all false
        // True - all true
        public bool? State { get; private set; }

        readonly BitArray _bits;

        public int Length => _bits.Length;

        public bool this[int index] => _bits[index];

        public void SetBit(int index, bool value, bool setState)
        {
            _bits[index] = value;
            // setState lets the caller declare the new uniform state; otherwise a differing bit
            // makes State null, and it returns to uniform only through setState or the set
            // operations.
            if (setState)
                State = value;
            else if (State != null && State != value)
                State = null;
        }

        public TrackedBitArray(int length)
        {
            _bits = new BitArray(length);
            State = false;
        }

        public TrackedBitArray(TrackedBitArray other)
        {
            _bits = new BitArray(other._bits);
            State = other.State;
        }

        public void And(TrackedBitArray other)
        {
            _bits.And(other._bits);
            // False on either side forces false, all true on the other side keeps this State, and
            // anything else is mixed.
            State = other.State == true ? State : other.State == false || State == false ? false : (bool?)null;
        }

        public void Not()
        {
            _bits.Not();
            State = State.HasValue ? !State : null;
        }

        public void Or(TrackedBitArray other)
        {
            _bits.Or(other._bits);
            State = other.State == false ? State : other.State == true || State == true ? true : (bool?)null;
        }
    }
}
