// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Aga.Controls.Tree
{
    /// <summary>
    /// One row of a TreeViewAdv, holding a model object in Tag. Children are read from the model
    /// the first time they are asked for, whether or not the node is expanded.
    /// </summary>
    public sealed class TreeNodeAdv
    {
        internal List<TreeNodeAdv> ChildList;          // null until loaded
        private ReadOnlyCollection<TreeNodeAdv> _childrenView;
        internal bool Removed;                         // set when the node leaves its tree
        internal int Row = -1;                         // index among the shown rows, when shown
        internal bool Selected;

        internal TreeNodeAdv(TreeViewAdv tree, TreeNodeAdv parent, object tag)
        {
            Tree = tree;
            Parent = parent;
            Tag = tag;
            Level = parent == null ? 0 : parent.Level + 1;
        }

        public TreeViewAdv Tree { get; }

        /// <summary>The parent node; top-level nodes have the tree's invisible Root as parent.</summary>
        public TreeNodeAdv Parent { get; }

        public object Tag { get; internal set; }

        /// <summary>Position among the parent's children.</summary>
        public int Index { get; internal set; }

        internal int Level { get; }

        public ReadOnlyCollection<TreeNodeAdv> Children
        {
            get
            {
                Tree.EnsureChildren(this);
                return _childrenView;
            }
        }

        internal void SetChildren(List<TreeNodeAdv> list)
        {
            ChildList = list;
            _childrenView = list.AsReadOnly();
        }

        public bool IsExpanded { get; internal set; }

        public bool IsSelected
        {
            get => Selected;
            set => Tree.SetSelected(this, value);
        }

        public void Expand() => SetExpanded(true);

        public void Collapse() => SetExpanded(false);

        public void ExpandAll() => SetExpandedAll(true);

        public void CollapseAll() => SetExpandedAll(false);

        internal void SetExpanded(bool value)
        {
            if (IsExpanded == value)
                return;
            IsExpanded = value;
            Tree.OnExpandedChanged();
        }

        private void SetExpandedAll(bool value)
        {
            Tree.BeginUpdate();
            try
            {
                var stack = new Stack<TreeNodeAdv>();
                stack.Push(this);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    node.SetExpanded(value);
                    foreach (var child in node.Children)
                        stack.Push(child);
                }
            }
            finally
            {
                Tree.EndUpdate();
            }
        }

        public override string ToString() => Tag?.ToString() ?? "";
    }
}
