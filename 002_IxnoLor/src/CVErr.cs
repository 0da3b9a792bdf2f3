/*
 * Names the kinds of Excel cell error, with None meaning the cell holds no error.
 */
using Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    internal enum CVErr
    {
        None = 0,
        ErrDiv0 = 1,
        ErrNA = 2,
        ErrName = 3,
        ErrNull = 4,
        ErrNum = 5,
        ErrRef = 6,
        ErrValue = 7,
        ErrSpill = 8,
        ErrField = 9,
    }
}
