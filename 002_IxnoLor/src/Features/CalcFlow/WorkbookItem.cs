/*
 * A tree node standing for one workbook in the calculation-flow view, labelled with the book's
 * name and matched to other nodes by that name alone.
 */
using System;
using System.Linq;

using Lormevia.Common;
using Lormevia.Controls;

namespace IxnoLor.Features.CalcFlow
{
	internal class WorkbookItem : TreeItem
	{
		/// <summary>
		/// Hidden when the parent has fewer than two children, so a lone workbook node adds no
		/// level to the tree.
		/// </summary>
		public override bool IsHidden => Parent.Children.Count < 2;
		public override object ExcelLocation => Context.Workbook;
		public ISheetContext Context { get; }

		public WorkbookItem(TreeItem parent, ISheetContext context)
			: base(parent)
		{
			Context = context;
			Display = context.BookName;
		}

		public override bool SameAs(TreeItem other) =>
			other is WorkbookItem wbItem &&
			wbItem.Context.BookName == Context.BookName;
	}
}
