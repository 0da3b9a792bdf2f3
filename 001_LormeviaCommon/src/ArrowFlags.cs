using System;

namespace Lormevia.Common;

/// <summary>
/// Flags, so Right | Down gives 3 for both directions.
/// </summary>
[Flags]
public enum ArrowFlags
{
    None = 0,
    Right = 1,
    Down = 2,
    /// <summary>
    /// The corner's axes: X is the right side, Y the bottom.
    /// </summary>
    X = Right,
    Y = Down
}
