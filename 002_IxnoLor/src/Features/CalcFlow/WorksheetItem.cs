/*
 * A tree node standing for one worksheet, labelled with its sheet name, whose visibility depends
 * on the model's area count, the view mode and sheet grouping.
 */
using System;
using System.Linq;

using Lormevia.Common;
using Lormevia.Controls;

namespace IxnoLor.Features.CalcFlow
{
	internal class WorksheetItem : TreeItem
	{
		public override bool IsHidden
		{
			get
			{
				// A null Areas makes this comparison false, so it does not hide the node.
				if (Model.Areas?.Count < 2)
					return true;

				if (ViewMode != ViewMode.InflowsOutflows)
					return false;

				// In the inflows/outflows view with grouping, only the focus sheet's node is
				// hidden; without grouping, every sheet node is hidden.
				return GroupBySheet
					? Context.SheetId == Model.FocusSheetContext?.SheetId
					: true;
			}
		}

		public override object ExcelLocation => Context.Worksheet;
		public ISheetContext Context { get; }

		public WorksheetItem(TreeItem parent, ISheetContext context)
			: base(parent)
		{
			Context = context;
			Display = context.SheetName;
		}

		public override bool SameAs(TreeItem other) =>
			other is WorksheetItem wsItem &&
			wsItem.Context.BookName == Context.BookName &&
			wsItem.Context.SheetName == Context.SheetName;

		/// <summary>
		/// Also matches a CellTypeItem nested the other way round, with the type above the sheet; a
		/// node without a parent never matches.
		/// </summary>
		public override bool Equals(TreeItem other) =>
			(Parent != null) && ((other != null && (SameAs(other) && Parent.SameAs(other.Parent) || other is CellTypeItem && Parent.SameAs(other) && SameAs(other.Parent))) ? true : false);
	}
}
