using System.Collections.Generic;
using Lormevia.Common;

namespace IxnoLor.Features.CalcFlow
{
    // The members of the partial classes that their files use and do not hold.

    internal partial class Area
    {
        /// <summary>The cells the area analyzes: a used range or the focus block of one sheet.</summary>
        public FastRange Range { get; }
        public ISheetContext SheetContext { get; }

        /// <summary>The blocks of each view, built by BuildBlocks.</summary>
        private Dictionary<ViewMode, List<Block>>? _blocks;
    }

    partial class Model
    {
        public Scope Scope { get; }
        public FormulaStyle FormulaStyle { get; set; }

        ISheetContext? _focusSheetContext;

        /// <summary>
        /// Repaints the highlighted blocks of each changed cell type from its past to its future
        /// colour. The changes are only read: every model applies all of them.
        /// </summary>
        public void RecolorCells(FlowColorChanges changes)
        {
            foreach (var kv in changes.InteriorColors)
            {
                UpdateColor(kv.Key, HighlightProperty.Interior, new ExcelColor(kv.Value.Past), new ExcelColor(kv.Value.Future), default);
            }

            foreach (var kv in changes.FontColors)
            {
                UpdateColor(kv.Key, HighlightProperty.Font, new ExcelColor(kv.Value.Past), new ExcelColor(kv.Value.Future), default);
            }
        }
    }

    internal partial class BlockItem
    {
        public Block Block { get; }
        public Area Area { get; }
    }

    internal partial class ScopeForm
    {
        private readonly BookContext _activeBookContext;

        /// <summary>The scope chosen, set when OK is pressed.</summary>
        public Scope Scope { get; private set; }
    }
}
