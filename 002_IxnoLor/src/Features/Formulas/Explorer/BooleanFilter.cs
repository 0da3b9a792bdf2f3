using System;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// The include argument of FILTER evaluated to one bit a cell: IsEmpty when no cell passes,
    /// so that FILTER returns its if_empty argument.
    /// </summary>
    internal class BooleanFilter
    {
        private readonly TrackedBitArray _bits;

        public BooleanFilter(object value)
        {
            if (value is Array array)
            {
                _bits = new TrackedBitArray(array.Length);
                int i = 0;
                foreach (var v in array)
                    _bits.SetBit(i++, IsTrue(v), false);
            }
            else
            {
                _bits = new TrackedBitArray(1);
                _bits.SetBit(0, IsTrue(value), true);
            }
        }

        public bool IsEmpty => _bits.Length == 0 || _bits.State == false;

        // FILTER keeps a row for TRUE or a non-zero number
        private static bool IsTrue(object v) => v switch
        {
            bool b => b,
            double d => d != 0,
            int n => n != 0 && !v.IsError(),
            _ => false,
        };
    }
}
