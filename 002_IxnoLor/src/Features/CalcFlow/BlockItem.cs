using System;
using System.Drawing;
using System.Windows.Forms;
using Lormevia.Common;

using Lormevia.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.CalcFlow
{
	internal partial class BlockItem : TreeItem
	{
		public BlockItem(TreeItem parent, Area area, Block block)
			: base(parent)
		{
			Block = block;
			Area = area;
			_highlightState = area.IsHighlighted(block) ? CheckState.Checked : CheckState.Unchecked;

			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			// Under a sheet grouping or in the inputs/outputs view the bare rectangle address is enough;
			// otherwise the reference is qualified relative to the focus sheet, or to the book
			// when there is no focus sheet.
			Display = Root.ViewMode == ViewMode.InputsOutputs || GroupBySheet
				? Block.Range.Rectangle.RectangleAddress(Model.FormulaStyle)
				: (Model.FocusSheetContext != null ? Block.Range.GetReference(Root.Model.FormulaStyle, Model.FocusSheetContext)
                                  : Block.Range.GetReference(Root.Model.FormulaStyle, Model.Scope.BookContext)).Formula;
		}

		#region TreeItem Members

		public override object ExcelLocation => Block.Range?.ExcelRange;

		/// <summary>
		/// Nodes match by range alone, so the same block under a different area is treated as the
		/// same node.
		/// </summary>
		public override bool SameAs(TreeItem other) =>
			other is BlockItem blkItem ? Block.Range == blkItem.Block.Range : false;
		#endregion
	}
}
