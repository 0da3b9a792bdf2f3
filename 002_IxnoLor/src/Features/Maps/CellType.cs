namespace IxnoLor.Features.Maps
{
    /// <summary>
    /// What a cell of a formula map holds; each kind has its colour in ColorTheme.FormulaMap.
    /// </summary>
    enum CellType
    {
        Empty,
        Text,
        Number,
        DataValidation,
        FormulaCopiedAcross,
        FormulaCopiedDown,
        FormulaCopiedDownAndAcross,
        UniqueFormula,
        UniqueFormulaNoRefs,
        UniqueFormulaSheetRefs,
        UniqueFormulaExternalRefs
    }
}
