/*
 * Adapts a hierarchy of ITreeItem objects to the tree view's model interface by answering child
 * and leaf queries from the items themselves. When the item type is hidable, children come from
 * VerticalSearch, skipping the starting node and hidden items. Otherwise the top level yields the
 * root and deeper levels yield direct children. SimpleTreeModel supplies a fixed root.
 */
using System.Collections;
using System.Collections.Generic;
using Aga.Controls.Tree;
using Lormevia.Common;

namespace IxnoLor
{
    internal abstract class TreeModel<T> : TreeModelBase, ITreeModel<T> where T : class, ITreeItem<T>
    {
        public abstract T Root { get; }

        public override IEnumerable GetChildren(TreePath treePath)
        {
            // Null at the top level or when the last path node is not a T.
            var nodeBeingExpanded = treePath.LastNode as T;
            // Decided by the type argument, so every item of one model takes the same branch.
            if (typeof(IHidable).IsAssignableFrom(typeof(T)))
            {
                // Searches from the node being expanded, or from Root at the top level, excluding
                // that starting node and any item whose IsHidden is true.
                foreach (var child in (nodeBeingExpanded ?? Root).VerticalSearch(i => i != nodeBeingExpanded && !((IHidable)i).IsHidden))
                    yield return child;
            }
            else if (nodeBeingExpanded == null)
            {
                yield return Root;
            }
            else
            {
                foreach (var child in nodeBeingExpanded.Children)
                    yield return child;
            }
        }

        public override bool IsLeaf(TreePath treePath)
        {
            var item = treePath.LastNode as T;
            // A path whose last node is not a T, including an empty path, is reported as a leaf.
            return item == null || item.Children.Count == 0;
        }
    }

    internal class SimpleTreeModel<T> : TreeModel<T> where T : class, ITreeItem<T>
    {
        protected T _root;

        public SimpleTreeModel(T root)
        {
            _root = root;
        }

        public override T Root => _root;
    }
}
