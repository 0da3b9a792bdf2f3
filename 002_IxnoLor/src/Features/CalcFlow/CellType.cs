using System;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// The kind a block of cells takes in the flow of calculation; each kind is a node of the
    /// results tree and has its own highlight colours. The values index the models' highlight
    /// owners, so None stays 0.
    /// </summary>
    internal enum CellType
    {
        None = 0,
        Empty = None,
        [Label("Calculations")]
        [ScreenTip("Formulas that use cells of the scope and are used by other formulas of the scope.")]
        Calculations,
        [Label("Serialized calculations")]
        [ScreenTip("Calculations copied across or down, each using the result of the one before.")]
        CalcsSerialized,
        [Label("Pivotized calculations")]
        [ScreenTip("Calculations that sum up or look up blocks of other cells.")]
        CalcsPivotized,
        [Label("Arrayized calculations")]
        [ScreenTip("Calculations that return or work on arrays.")]
        CalcsArrayized,
        [Label("Interstitials")]
        [ScreenTip("Cells between the inputs and the outputs that hold no formula.")]
        Interstitials,
        [Label("Outputs")]
        [ScreenTip("Formulas that use cells of the scope and are used by no formula of the scope.")]
        Outputs,
        [Label("Inputs")]
        [ScreenTip("Cells used by formulas of the scope that use no cell of the scope themselves.")]
        Inputs,
        [Label("Orphan formulas")]
        [ScreenTip("Formulas that neither use cells of the scope nor are used by formulas of the scope.")]
        OrphanFormulas,
        [Label("Inside inflows")]
        [ScreenTip("Formulas inside the focus area that use cells outside it.")]
        InsideInflows,
        [Label("Inside outflows")]
        [ScreenTip("Cells inside the focus area used by formulas outside it.")]
        InsideOutflows,
        [Label("Outside precedents")]
        [ScreenTip("Cells outside the focus area used by formulas inside it.")]
        OutsidePrecedents,
        [Label("Outside dependents")]
        [ScreenTip("Formulas outside the focus area that use cells inside it.")]
        OutsideDependents,
    }

    /// <summary>
    /// What the scan finds about one cell; a cell's flags decide its CellType in each view.
    /// </summary>
    [Flags]
    internal enum CellFlags
    {
        Empty = 0,
        Formula = 1,
        /// <summary>The formula uses cells of the scope.</summary>
        RefersToScope = 2,
        /// <summary>A formula of the scope uses the cell.</summary>
        ReferredToInScope = 4,
        /// <summary>The cell lies in the focus and a formula outside the focus uses it.</summary>
        ReferredToFromScope = 8,
        /// <summary>The cell lies outside the focus and a formula in the focus uses it.</summary>
        ReferredToExternally = 16,
        /// <summary>The formula lies in the focus and uses cells outside it.</summary>
        FormulaInFocus = 32,
        /// <summary>The formula lies outside the focus and uses cells in it.</summary>
        FormulaNotInFocus = 64,

        Calculations = Formula | RefersToScope | ReferredToInScope,
        Outputs = Formula | RefersToScope,

        Inflows = FormulaInFocus | FormulaNotInFocus,
        Outflows = ReferredToFromScope | ReferredToExternally,

        InsideInflows = FormulaInFocus,
        OutsideInflows = FormulaNotInFocus,
        InsideOutflows = ReferredToFromScope,
        OutsideOutflows = ReferredToExternally,
    }

    /// <summary>
    /// The two views of the results: the scope sorted into inputs, calculations and outputs, and
    /// the flows into and out of the focus area.
    /// </summary>
    internal enum ViewMode
    {
        InputsOutputs,
        InflowsOutflows,
    }

    /// <summary>
    /// Extent of a scope or focus, from narrowest to widest; the code compares the values.
    /// </summary>
    internal enum JobType
    {
        Range = 0,
        Worksheet,
        Workbook,
        AllWorkbooks,
    }
}
