/*
 * Tree nodes for a calculation-flow view: a workbook node, a worksheet node and a block node. Each
 * ties a display label to an Excel object through ExcelLocation and decides identity through
 * SameAs. Workbook and worksheet items compare by the book name (and sheet name) read from their
 * context, while block items compare by range.
 */
using Lormevia.Common;
using System.Linq;
using System.Windows.Forms;

namespace IxnoLor.Features.CalcFlow
{
    class WorkbookItem : TreeItem
    {
        /// <summary>
        /// Hidden only when it has a parent with fewer than two children, i.e. it is the sole
        /// workbook under that parent; a parentless item is never hidden by this rule.
        /// </summary>
        public override bool IsHidden => Parent is object && Parent.Children.Count < 2;

        public WorkbookItem(Model model, ISheetContext context) : base(model)
        {
            Context = context;
            Display = (context as IBookContext).BookName;
        }

        public override object ExcelLocation => (Context as IBookContext).Book;

        public override bool SameAs(TreeItem other)
        {
            return other is WorkbookItem wi && 
                   (wi.Context as IBookContext).BookName == (Context as IBookContext).BookName;
        }
    }

    class WorksheetItem : TreeItem
    {
        public WorksheetItem(Model model, ISheetContext context) : base(model)
        {
            Context = context;
            Display = context.SheetName;
        }

        public override object ExcelLocation => Context.Sheet;

        public override bool SameAs(TreeItem other)
        {
            return other is WorksheetItem wi &&
                   (wi.Context as IBookContext).BookName == (Context as IBookContext).BookName &&
                   wi.Context.SheetName == Context.SheetName;
        }

        /// <summary>
        /// A match needs a parent. Either the other item is the same sheet under a matching parent,
        /// or it is a CellTypeItem that this item's parent matches and whose own parent matches
        /// this sheet.
        /// </summary>
        public override bool Equals(TreeItem other)
        {
            if (Parent is object)
                return SameAs(other) && Parent.SameAs(other?.Parent) ||
                    other is CellTypeItem && Parent.SameAs(other) && SameAs(other.Parent);
            return false;
        }
    }

    class BlockItem : TreeItem
    {
        public BlockItem(Area area, Block block) : base(area.Model)
        {
            Block = block;
            Area = area;
            // The initial checkbox state mirrors whether the area already highlights this block.
            _highlight = area.IsHighlighted(block) ? CheckState.Checked : CheckState.Unchecked;
            UpdateLabels();
        }

        public override void UpdateLabels()
        {
            Display = ExcelRange.RectangleAddress(Block.Range.Rectangle, Model.FormulaStyle);
        }

        public override object ExcelLocation => Block.Range?.ExcelRange;

        public override bool SameAs(TreeItem other)
        {
            return other is BlockItem bi &&
                   Block.Range == bi.Block.Range;
        }
    }
}
