/*
 * Immutable row and column pair compared by value.
 */
namespace Lormevia.Common;

#pragma warning disable CS8981
public readonly record struct RowColumn(int Row, int Column)
{
  /// <summary>
  /// Zero in either coordinate makes it empty, e.g. (3, 0).
  /// </summary>
  public bool IsEmpty => Row == 0 || Column == 0;
}
#pragma warning restore CS8981
