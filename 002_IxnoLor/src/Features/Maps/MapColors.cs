using System;
using System.Drawing;

namespace IxnoLor.Features.Maps
{
    /// <summary>
    /// What changed in the map settings, so the shown maps are recoloured or analysed again.
    /// </summary>
    [Flags]
    enum MapColorChanges
    {
        None = 0,
        Colors = 1,
        AnalyseUFs = 2,
        AnalyseDataValidation = 4
    }

    /// <summary>
    /// The map's colour of each kind of cell, and what the analysis tells apart. Color.Empty leaves
    /// a cell unpainted.
    /// </summary>
    static class MapColors
    {
        /// <summary>
        /// Unique formulas are told apart by their references (none, other sheets, other workbooks).
        /// </summary>
        public static bool AnalyseUFs { get; set; } = true;

        public static bool AnalyseDataValidation { get; set; } = true;

        public static Color GetColor(CellType cellType)
        {
            switch (cellType)
            {
                case CellType.Text: return ColorTheme.FormulaMap.Text;
                case CellType.Number: return ColorTheme.FormulaMap.Number;
                case CellType.DataValidation: return ColorTheme.FormulaMap.DataValidation;
                case CellType.FormulaCopiedAcross: return ColorTheme.FormulaMap.FormulaCopiedAcross;
                case CellType.FormulaCopiedDown: return ColorTheme.FormulaMap.FormulaCopiedDown;
                case CellType.FormulaCopiedDownAndAcross: return ColorTheme.FormulaMap.FormulaCopiedDownAndAcross;
                case CellType.UniqueFormula: return ColorTheme.FormulaMap.UniqueFormula;
                case CellType.UniqueFormulaNoRefs: return ColorTheme.FormulaMap.UniqueFormulaNoRefs;
                case CellType.UniqueFormulaSheetRefs: return ColorTheme.FormulaMap.UniqueFormulaSheetRefs;
                case CellType.UniqueFormulaExternalRefs: return ColorTheme.FormulaMap.UniqueFormulaExternalRefs;
                default: return ColorTheme.FormulaMap.EmptyCell;
            }
        }
    }
}
