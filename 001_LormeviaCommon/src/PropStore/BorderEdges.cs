/*
 * Bit set of the eight border lines a stored border can cover, with presets. All means the four
 * outside edges and both inside lines, but no diagonals.
 */
using System;

namespace Lormevia.Common.PropStore;

[Flags]
public enum BorderEdges
{
    None = 0,
    EdgeLeft = 0b_0000_0001,
    EdgeTop = 0b_0000_0010,
    EdgeBottom = 0b_0000_0100,
    EdgeRight = 0b_0000_1000,
    DiagonalUp = 0b_0001_0000,
    DiagonalDown = 0b_0010_0000,
    InsideVertical = 0b_0100_0000,
    InsideHorizontal = 0b_1000_0000,
    Around = EdgeLeft | EdgeTop | EdgeBottom | EdgeRight,
    TopAndBottom = EdgeTop | EdgeBottom,
    All = EdgeLeft | EdgeTop | EdgeBottom | EdgeRight | InsideVertical | InsideHorizontal
}
