/*
 * Tree node that groups the sheets of a workbook pair under a label and counts how many of those
 * sheets differ.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;

namespace IxnoLor.Features.Comparison
{
    class GroupItem : TreeItem
    {
        Sided<Workbook> _book;

        public override Sided<object> ExcelSheetOrBook => new Sided<object>(_book.Left, _book.Right);

        public bool IsHidden { set => base.IsHidden = value; }

        /// <summary>
        /// Shows nothing until a sheet is added, then the number of differing sheets.
        /// </summary>
        public override string DisplayCount => _children.Count == 0 ? "" : DiffCountString(DiffCount, "sheet", "", 0, "");

        public GroupItem(TreeItem parent, string label, Sided<Workbook> book) : base(parent, 0)
        {
            Title = parent.Title;
            Label = label;
            _book = book;
        }

        /// <summary>
        /// Each child gets its position as its index, and DiffCount rises by one per differing
        /// sheet, not per difference.
        /// </summary>
        public void AddChild(Sided<object> sheet)
        {
            var child = new SheetItem(this, _children.Count, sheet);
            if (child.DiffCount > 0)
                DiffCount++;
            _children.Add(child);
        }

        /// <summary>
        /// Rebuilds the path from the parent's current path, so the parent must already be placed.
        /// </summary>
        public void UpdateIndex(int newIndex)
            => IndexPath = new IndexPath(Parent.IndexPath, newIndex);

        public override void UpdateLabels()
        {
        }
    }
}
