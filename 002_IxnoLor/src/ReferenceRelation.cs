/*
 * Small enums for direction, where a reference points, and value comparison operators.
 */
namespace IxnoLor
{
    internal enum Direction { Up, Down, Right, Left }

    internal enum ReferenceLocation { Local, InterSheet, External }

    internal enum ValueComparison { Equals, More, MoreOrEquals, Less, LessOrEquals, NotEquals }
}
