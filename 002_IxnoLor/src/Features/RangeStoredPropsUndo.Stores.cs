using System.Collections.Generic;
using Lormevia.Common.PropStore;

namespace IxnoLor.Features
{
  internal partial class RangeStoredPropsUndo
  {
    /// <summary>
    /// The stored properties, each with the range it restores
    /// </summary>
    public IReadOnlyList<RangeSinglePropStore> Stores { get; init; } = new List<RangeSinglePropStore>();
  }
}
