/*
 * Carries old and new color pairs per cell type for interiors and fonts; Manager.UpdateColors does
 * nothing when both dictionaries are empty.
 */
using System.Collections.Generic;
using System.Drawing;

namespace IxnoLor.Features.CalcFlow
{
    internal class FlowColorChanges
    {
        public bool CustomColors { get; set; }
        /// <summary>
        /// Keyed by CellType, so each cell type holds at most one past/future pair.
        /// </summary>
        public Dictionary<CellType, (Color Past, Color Future)> InteriorColors { get; } =
            new Dictionary<CellType, (Color, Color)>();
        public Dictionary<CellType, (Color Past, Color Future)> FontColors { get; } =
            new Dictionary<CellType, (Color, Color)>();
    }
}
