/*
 * Defines the abstract base for nodes of a results tree, each holding display text, an Excel range
 * with highlight areas, child nodes and a fixed parent.
 */
using System;
using System.Collections.Generic;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas.Dependents
{
    internal abstract class TreeItem : ITreeItem<TreeItem>, IChildItem<TreeItem>, IElement, ISelectable, IHidable,
        IEquatable<TreeItem>
    {
        protected TreeItem(TreeItem parent)
        {
            // Text starts as empty strings and the lists start empty, so a new node has no null
            // text or collections until a subclass sets them.
            Display = "";
            DisplayCount = "";
            HighlightAreas = new List<ColoredRange>();
            Children = new List<TreeItem>();
            Parent = parent;
        }

        public string Display { get; protected set; }
        public string DisplayCount { get; protected set; }
        public int Count { get; protected set; }
        public Excel.Range Range { get; protected set; }
        public FastRange FastRange { get; protected set; }
        public object ExcelLocation => Range;
        public List<ColoredRange> HighlightAreas { get; protected set; }
        public List<TreeItem> Children { get; protected set; }
        IReadOnlyList<TreeItem> ITreeItem<TreeItem>.Children => Children;
        public bool Expanded { get; protected set; }
        public bool IsSource { get; protected set; }
        public string ToolTip { get; protected set; }

        public virtual bool IsHidden => false;
        public TreeItem Parent { get; }

        public bool Equals(TreeItem other)
        {
            // Only the source flag and display text are compared, so nodes with the same text but
            // different ranges, children or parents count as equal.
            return other != null && IsSource == other.IsSource &&
                   Display == other.Display;
        }
    }
}
