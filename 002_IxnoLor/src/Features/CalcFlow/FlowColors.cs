/*
 * Picks the colour the flow analysis paints a block with, from its cell type and the highlight
 * property being set; every value is read from ColorTheme.CalcFlow, so a theme change changes the
 * flow's colours.
 */
using System.Drawing;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// The colours the flow paints each cell type with, from ColorTheme.CalcFlow. Color.Empty
    /// means the property is left as it is.
    /// </summary>
    internal static class FlowColors
    {
        public static Color GetColor(CellType cellType, HighlightProperty property)
        {
            // The font colour is the same for every type but orphan formulas, so even None gets
            // the common font colour here rather than Color.Empty.
            if (property == HighlightProperty.Font)
            {
                return cellType == CellType.OrphanFormulas ? ColorTheme.CalcFlow.OrphanFormulasFont : ColorTheme.CalcFlow.Font;
            }

            // Any property other than Font reads the colour of the type; None, and Empty as its
            // alias, falls to the default arm.
            return cellType switch
            {
                CellType.Calculations => ColorTheme.CalcFlow.Calculations,
                CellType.CalcsSerialized => ColorTheme.CalcFlow.CalcsSerialized,
                CellType.CalcsPivotized => ColorTheme.CalcFlow.CalcsPivotized,
                CellType.CalcsArrayized => ColorTheme.CalcFlow.CalcsArrayized,
                CellType.Interstitials => ColorTheme.CalcFlow.Interstitials,
                CellType.Outputs => ColorTheme.CalcFlow.Outputs,
                CellType.Inputs => ColorTheme.CalcFlow.Inputs,
                CellType.OrphanFormulas => ColorTheme.CalcFlow.OrphanFormulas,
                CellType.InsideInflows => ColorTheme.CalcFlow.InsideInflows,
                CellType.InsideOutflows => ColorTheme.CalcFlow.InsideOutflows,
                CellType.OutsidePrecedents => ColorTheme.CalcFlow.OutsidePrecedents,
                CellType.OutsideDependents => ColorTheme.CalcFlow.OutsideDependents,
                _ => Color.Empty,
            };
        }
    }
}
