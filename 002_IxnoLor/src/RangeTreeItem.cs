/*
 * Builds a display tree from a FastRangeStore. The root sits above workbook nodes, which hold
 * sheet nodes, which hold one leaf per FastRange. BuildTree walks the store sheet by sheet and
 * creates book and sheet nodes through NewChild. It then sorts every visited node's children with
 * Compare and hides leading nodes that have a single non-worksheet child. Labels come from the
 * stored name, or are computed from the range reference through the model's ReferenceStyle.
 */
using System;
using System.Collections.Generic;
using mex = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    /// <summary>
    /// Tree items that represent structure of the interested objects.
    /// </summary>
    internal class RangeTreeItem : ISelectable, ITreeItem<RangeTreeItem>, IRootedItem<RangeTreeItem>, IHidable
    {
        /// <summary>
        /// Set only for worksheet and chart nodes, from their Index, so sibling sheets sort in tab
        /// order.
        /// </summary>
        protected int? SortOrder;
        private string _label;

        public ISelectableTreeModel Model { get; }

        public RangeTreeItem Parent { get; }
        public IReadOnlyList<RangeTreeItem> Children => _children;
        protected readonly List<RangeTreeItem> _children = new List<RangeTreeItem>();

        /// <summary>
        /// The Excel object represented by this node or the name of a group.
        /// </summary>
        public object Object { get; protected set; }
        /// <summary>
        /// A value that can be selected by Excel's Range.Select method.
        /// </summary>
        public object ExcelLocation
        {
            get
            {
                // A range selects through its Excel range. Any other node gives its own object, or
                // null when the model allows only ranges to be selected.
                return Object is FastRange fr ? (object)fr.ExcelRange : (Model.OnlyRangesAreSelectable ? null : Object);
            }
        }

        // ITreeItem
        public string Label
        {
            get
            {
                if (Object is FastRange fr)
                {
                    // When ExcelRange.IsValid rejects the range, a placeholder is shown instead of
                    // a reference.
                    if (!ExcelRange.IsValid(fr.ExcelRange))
                        return "<Cannot access the range>";
                    else
                        return ExcelRange.GetReference(
                            fr.ExcelRange, ReferenceLocation.Local, Model.ReferenceStyle).Formula;
                }
                else
                {
                    return _label ?? "";
                }
            }
        }

        public bool IsHidden { get; set; }

        /// <summary>
        /// The root node.
        /// </summary>
        public RangeTreeItem(ISelectableTreeModel model)
        {
            // Only the root checks the model for null. Its label and Object are both the string
            // "Workbooks".
            Model = model ?? throw new ArgumentNullException(nameof(model));
            _label = "Workbooks";
            Object = _label;
        }

        /// <summary>
        /// A child node.
        /// </summary>
        protected RangeTreeItem(ISelectableTreeModel model, RangeTreeItem parent, object obj)
        {
            Model = model;
            Parent = parent;
            Object = obj;

            // A FastRange object leaves _label null, and Label computes its text on each read.
            if (obj is string srvName)
            {
                _label = srvName;
                return;
            }

            else if (obj is mex.Workbook wbk)
            {
                _label = wbk.Name;
                return;
            }

            else if (obj is mex.Worksheet || obj is mex.Chart)
            {
                _label = ((dynamic)obj).Name;
                SortOrder = ((dynamic)obj).Index;
                return;
            }
        }

        /// <summary>
        /// Creates new tree.
        /// </summary>
        /// <param name="store">Ranges to work with.</param>
        public virtual void BuildTree(FastRangeStore store)
        {
            var books = new Dictionary<string, RangeTreeItem>();
            var sheets = new Dictionary<int, RangeTreeItem>();

            // bookItem and sheetItem are resolved from the first range on each sheet and then
            // reused for that sheet's remaining ranges.
            foreach (var id in store.SheetIds)
            {
                RangeTreeItem bookItem = null;
                RangeTreeItem sheetItem = null;

                foreach (var x in store.RangesOnSheet(id))
                {
                    if (bookItem == null)
                    {
                        var book = x.Worksheet.Parent as mex.Workbook;
                        var bookName = book.Name;

                        // Workbooks are keyed by name, so sheets from the same book share one
                        // node.
                        if (!books.TryGetValue(bookName, out bookItem))
                        {
                            bookItem = NewChild(book);
                            books.Add(bookName, bookItem);
                        }
                    }

                    if (sheetItem == null)
                    {
                        // The dictionary reuses an existing node if the store lists the same sheet
                        // id again.
                        if (!sheets.TryGetValue(id, out sheetItem))
                        {
                            sheetItem = bookItem.NewChild(x.Worksheet);
                            sheets.Add(id, sheetItem);
                        }
                    }

                    sheetItem.NewChild(x);
                }
            }

            // Sort children
            var firstWorkbook = true;
            // The children of each visited node are sorted in place.
            foreach (var wbk in TreeHelpers.DeepList(this, true, false, false, null))
            {
                wbk._children.Sort(Compare);

                // Example: if the first visited node has one FastRange child, it is hidden. Once
                // any node fails this test, firstWorkbook stays false and no later node is hidden.
                if (firstWorkbook && wbk.Children.Count == 1 && !(wbk.Children[0].Object is mex.Worksheet))
                {
                    // A leading node with a single non-worksheet child is hidden
                    wbk.IsHidden = true;
                }
                else
                {
                    // Nodes after the first one that does not qualify are shown
                    firstWorkbook = false;
                }
            }
        }

        /// <summary>
        /// Creates a new node in the tree.
        /// </summary>
        /// <param name="obj">
        /// Associated object. FastRange, Workbook, Worksheet, Chart, string (for the service node).
        /// </param>
        protected virtual RangeTreeItem NewChild(object obj)
        {
            // BuildTree calls NewChild on this item and on nested items, so an override controls
            // the type of every node it creates.
            var child = new RangeTreeItem(Model, this, obj);
            _children.Add(child);
            return child;
        }

        private static int Compare(RangeTreeItem x, RangeTreeItem y)
        {
            // Precedence: sheet Index first, then range position, then label text. For example,
            // sheets with Index 2 and 1 sort as 1, 2.
            if (x.SortOrder.HasValue && y.SortOrder.HasValue)
                return x.SortOrder.Value.CompareTo(y.SortOrder.Value);

            if (x.Object is FastRange a && y.Object is FastRange b)
                return FastRange.ComparePositions(a, b);

            if (x._label != null && y._label != null)
                return x._label.CompareTo(y._label);

            // Mixed pairs, such as a labelled node and an unlabelled range, compare equal. Because
            // List.Sort is not stable, their relative order is not fixed.
            return 0;
        }
    }
}
