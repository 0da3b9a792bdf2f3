/*
 * Builds a tree of alignment ranges grouped under workbook and worksheet nodes for the removal
 * form, and deletes single ranges from Excel. BuildTree groups the store's ranges by sheet and
 * workbook, sorts each node's children and hides single-child levels at the top, then calls
 * RefreshTree. RefreshTree recounts rows or columns for each range, adds those counts to every
 * ancestor, and hides invalid ranges and empty nodes. Remove deletes one range's cells after
 * checking them, then moves later sibling ranges back so they match the shifted sheet.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxnoLor.Features.Comparison
{
	/// <summary>
	/// Tree node for <see cref="RemoveAlignmentForm"/>
	/// </summary>
	internal class AlignmentItem : ITreeItem<AlignmentItem>, IChildItem<AlignmentItem>, ISelectable, IHidable
	{
		public int Count { get; private set; }
		public int Index { get; set; }		// Index within parent's children
		public Alignment Type { get; }
		public IReadOnlyList<AlignmentItem> Children => _children;
		public string DisplayCount => Count.ToString("N0");
		public object ExcelLocation => Object is FastRange fr ? fr.ExcelRange : null;
		public bool IsHidden { get; private set; }
		public AlignmentModel Model { get; }

		public AlignmentItem(AlignmentModel model)
		{
			Model = model;
			Object = "Workbooks";
		}

		private AlignmentItem(AlignmentModel model, AlignmentItem parent, object obj)
		{
			Model = model;
			Parent = parent;
			Object = obj;
			switch (obj) {
			// Worksheets and charts sort by their Excel Index; ranges and workbooks get no sort
			// order and fall through to the other cases in Compare.
			case Worksheet ws: _sortOrder = ws.Index; break;
			case Chart chart: _sortOrder = chart.Index; break;
			// A range as tall as its whole sheet spans entire columns, so it is a Columns item;
			// any shorter range counts as Rows.
			case FastRange fr: Type = fr.Rectangle.Height == Model.SheetSizes[fr.SheetId].Height ? Alignment.Columns : Alignment.Rows; break;
			}
		}

		public void BuildTree(FastRangeStore store)
		{
			// First build hierarchy of Workbooks & Worksheets
			var workbooks = new Dictionary<string, AlignmentItem>();
			var sheets = new Dictionary<IntPtr, AlignmentItem>();
			foreach (var sheetId in store.SheetIds) {
				AlignmentItem workbookItem = null;
				AlignmentItem sheetItem = null;
				foreach (var range in store.RangesOnSheet(sheetId)) {
					// The workbook is looked up once per sheet, on that sheet's first range, and
					// keyed by name so all sheets of one workbook share a node.
					if (workbookItem == null) {
						var workbook = (Workbook)range.Worksheet.Parent;
						var workbookName = workbook.Name;
						if (!workbooks.TryGetValue(workbookName, out workbookItem)) {
							workbookItem = NewChild(workbook);
							workbooks.Add(workbookName, workbookItem);
						}
					}
					if (sheetItem == null && !sheets.TryGetValue(sheetId, out sheetItem)) {
						sheetItem = workbookItem.NewChild(range.Worksheet);
						sheets.Add(sheetId, sheetItem);
					}

					sheetItem.NewChild(range);
				}
			}

			// Sort, and hide levels at the top that have a single child
			bool removeEmpty = true;
			// Hiding goes on only while every node visited so far has exactly one non-worksheet
			// child, e.g. a root holding one workbook is hidden, but a workbook holding one
			// worksheet is not.
			foreach (var item in TreeHelpers.DeepList(this)) {
				item._children.Sort(Compare);
				if (removeEmpty && item.Children.Count == 1 && !(item.Children[0].Object is Worksheet))
					item.IsHidden = true;
				else
					removeEmpty = false;
			}
			// False keeps the FastRanges just added and only computes counts.
			RefreshTree(false);
		}

		/// <summary>
		/// Remove old, add new, update count. This must be called before any change to any worksheet used by the ranges.
		/// </summary>
		/// <remarks>Also called on the existing tree when ranges are changed deliberately, e.g by dragging.</remarks>
		public void RefreshTree(bool refreshRanges)
		{
			// Set all nodes to zero
			foreach (var item in TreeHelpers.DeepList(this)) {
				// Counts restart at zero because they are summed below, and clearing labels forces
				// Label to rebuild them.
				item.Count = 0;
				item._label = null;
			}

			// Iterate each worksheet, and sum the dependents beneath it
			foreach (var worksheetItem in TreeHelpers.VerticalSearch(this, i => i.Object is Worksheet)) {
				// Index numbers only the visible, valid ranges, replacing the position NewChild
				// gave.
				int index = 0;
				foreach (var rangeItem in worksheetItem.Children) {
					if (rangeItem.IsHidden)
						continue;
					if (rangeItem.Object is FastRange fr && fr.ExcelRange != null && ExcelRange.IsValid(fr.ExcelRange)) {
						// Watch out for changes to Excel data since ranges were created. To be safe,
						// we always use a new (updated) FastRange in this case.
						if (refreshRanges) {
							fr = new FastRange(fr.ExcelRange);
							rangeItem.Object = fr;
						}
						// A Rows range of 3 rows adds 3 to its worksheet, its workbook and the
						// root.
						rangeItem.Count = rangeItem.Type == Alignment.Rows ? fr.Rectangle.Height : fr.Rectangle.Width;
						foreach (var total in TreeHelpers.ThisAndUp(worksheetItem).Cast<AlignmentItem>())
							total.Count += rangeItem.Count;
						rangeItem.Index = index++;
					} else
						rangeItem.IsHidden = true;
				}
			}

			// Hide empty worksheets and empty Workbooks
			foreach (var item in TreeHelpers.DeepList(this, true, false, false, i => i.Object is Worksheet)) {
				// The |= keeps nodes that are already hidden hidden, and hides any visited node
				// whose summed count is zero.
				item.IsHidden |= item.Count == 0;
			}
		}

		protected AlignmentItem NewChild(object obj)
		{
			var newChild = new AlignmentItem(Model, this, obj) { Index = _children.Count };
			_children.Add(newChild);
			return newChild;
		}

		public void Remove(bool askConfirmation)
		{
			// Deletion requires a range item that is still valid and whose first cell still has
			// the alignment style.
			if (!(Object is FastRange fr))
				throw new UnexpectedException("Cannot delete a non-range item");
			if (!fr.IsValid())
				throw new MessageException("The range is no longer valid.");
			var style = fr.ExcelRange[1, 1].Style as Style;
			if (style == null || style.Name != Manager.AlignmentStyleName)
				throw new MessageException("This is no longer a valid alignment range.");
			if (!fr.IsBlank()) {
				// Rows with Count 1 gives "The row is not blank."; Columns with Count 3 gives "The
				// columns are not blank."
				var message = (Type == Alignment.Rows ? "The row" : "The column") + (Count == 1 ? " is" : "s are") + " not blank.";
				if (askConfirmation) {
					if (MessageBox.Show(Model.Owner, message + " Do you still want to delete " + (Count > 1 ? "them" : "it") + "?", "IxnoLor", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
						throw new System.OperationCanceledException();
				} else
					throw new MessageException(message);
			}
			// Excel shifts the following cells after the delete, so stored sibling rectangles are
			// now stale.
			fr.ExcelRange.Delete(System.Type.Missing);

			// Mark invalid & update parent's dependents
			IsHidden = true;
			if (Parent != null) {
				foreach (var child in Parent.Children) {
					if (child.Object is FastRange rect && !child.IsHidden && child.Type == Type) {
						// Only visible siblings of the same type that start after the deleted
						// range move back by Count, e.g. deleting 2 rows at top 10 moves a sibling
						// at top 15 to 13.
						if ((Type == Alignment.Rows ? rect.Rectangle.Top : rect.Rectangle.Left) > (Type == Alignment.Rows ? fr.Rectangle.Top : fr.Rectangle.Left)) {
							var newRect = rect.Rectangle;
							if (child.Type == Alignment.Rows)
								newRect.Offset(0, -Count);
							else
								newRect.Offset(-Count, 0);
							child.Object = new FastRange(newRect, rect);
						}
					}
				}
			}
		}

		/// <summary>
		/// Children compare by sheet Index, then by range position, and otherwise by label, as for
		/// workbooks.
		/// </summary>
		private static int Compare(AlignmentItem x, AlignmentItem y)
		{
			if (x._sortOrder.HasValue && y._sortOrder.HasValue)
				return x._sortOrder.Value.CompareTo(y._sortOrder.Value);
			if (x.Object is FastRange xFr && y.Object is FastRange yFr)
				return FastRange.ComparePositions(xFr, yFr);
			return x.Label.CompareTo(y.Label);
		}

		private readonly List<AlignmentItem> _children = new List<AlignmentItem>();
		private string _label;
		private readonly int? _sortOrder;
		public object Object { get; private set; }
		public string Label {
			get {
				if (_label == null) {
					// The label is built once and cached until RefreshTree clears it; an
					// inaccessible range shows a placeholder text instead of an address.
					_label = Object switch {
						FastRange fr => ExcelRange.IsValid(fr.ExcelRange) ? ExcelRange.GetAddress(fr.ExcelRange, Model.FormulaStyle) : "<range not accessible>",
						Worksheet ws => ws.Name,
						Chart chart => chart.Name,
						Workbook wb => wb.Name,
						_ => Object.ToString() ?? ""
					};
				}
				return _label;
			}
		}
		public AlignmentItem Parent { get; }
	}
}
