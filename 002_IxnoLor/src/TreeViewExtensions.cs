using Aga.Controls.Tree;
using Lormevia.Common;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Lormevia.Common.StringMatch;

namespace IxnoLor
{
    public static class TreeViewExtensions
    {
        /// <summary>
        /// Search for a deep matching node regardless of case.
        /// </summary>
        /// <param name="path">Deep path going from the root to the item</param>
        public static TreeNodeAdv FindDeepestMatchingNode(this TreeViewAdv treeView, TreePath path, IEqualityComparer<object> comparer)
        {
            var node = treeView.Root;
            if (node == null) throw new UnexpectedException("TreeView contains no nodes");
            // Walks down the tree as far as the path matches and stops at the first segment with
            // no matching child, so a partial match returns the deepest node that did match.
            for (int i = 0; i < path.FullPath.Length; i++)
            {
                var nextAsked = path.FullPath[i];
                var matchingNode = node.Children.FirstOrDefault(c => comparer.Equals(c.Tag, nextAsked));
                if (matchingNode == null)
                {
                    break;
                }
                node = matchingNode;
            }

            // If the root is selected and it has children, prefer to select the first one instead
            if (node == treeView.Root && node.Children.Count > 0)
                node = node.Children.First();

            return node;
        }

        /// <summary>
        /// Toggle Expand All / Collapse All key or button on a node.
        /// </summary>
        /// <param name="node">node to expand/collapse on</param>
        public static void ExpandCollapseAll(this TreeNodeAdv node)
        {
            if (node == null) return;    // e.g. no results, root is null

            // Expands everything if this node is collapsed or if any child that has children is
            // collapsed. Otherwise collapses everything, but keeps the first top-level node open.
            if (!node.IsExpanded || node.Children.Any(c => c.Children.Count > 0 && !c.IsExpanded))
                node.ExpandAll();
            else
            {
                node.CollapseAll();
                if (node == node.Tree.Root.Children.First())
                    node.Expand();
            }
        }

        /// <summary>
        /// Expand all parents up to the node.
        /// </summary>
        public static void ExpandToThis(this TreeNodeAdv node)
        {
            // Stops at the first ancestor that is already expanded.
            while (node != null && !node.IsExpanded)
            {
                node.Expand();
                node = node.Parent;
            }
        }

        /// <summary>
        /// Figures out whether this node is selected or one of its parents is selected
        /// </summary>
        /// <returns>The node itself or its nearest selected parent, null if none is selected</returns>
        public static TreeNodeAdv? SelectedSelfOrParent(this TreeNodeAdv node)
        {
            if (node.IsSelected) return node;
            var parent = node.Parent;
            if (parent == null) return null;
            return parent.SelectedSelfOrParent();
        }

        /// <summary>
        /// Swaps the model while keeping the UI state. The old and new node lists, in AllNodes
        /// order, are aligned by a longest common subsequence on tag equality. Matched nodes then
        /// take over expansion, selection and the current node. If nothing ends up selected, the
        /// first top-level node is selected. With ignoreSelection, matched nodes take over only
        /// their expansion.
        /// </summary>
        public static void ResetModel(this TreeViewAdv tree, ITreeModel newModel, IEqualityComparer<object> tagComparer, Action<object?, object?>? tagsMatched = null, bool ignoreSelection = false)
        {
            TreeNodeAdv? sel = null;
            AllNodesMatchString? matchOldNodes = null;
            if (tree.Model != null && tagComparer != null)
            {
                // These must be captured before the model is replaced, because the old nodes are
                // discarded afterwards.
                sel = tree.CurrentNode;
                matchOldNodes = new AllNodesMatchString(tree, tagComparer!);
            }

            tree.Model = newModel;

            // Assumes the new model yields at least one top-level node; First() throws otherwise.
            tree.Root.Children.First().Expand();     // Root is invisible, expand the first child

            if (matchOldNodes != null)
            {
                var matchNewNodes = new AllNodesMatchString(tree, tagComparer!);

                // The 1000 argument is passed through to GetLCSIndices unchanged.
                var lcs = GetLCSIndices(new Sided<IMatchString>(matchOldNodes, matchNewNodes), out var _, 1000);

                for (int i = 0; i < lcs.Count; i++)
                {
                    var oldNode = matchOldNodes[lcs[i].Left];
                    var newNode = matchNewNodes[lcs[i].Right];

                    if (oldNode.IsExpanded)
                    {
                        newNode.ExpandToThis();
                    }

                    if (oldNode.IsSelected && !ignoreSelection)
                    {
                        newNode.IsSelected = true;
                    }

                    if (oldNode == sel && !ignoreSelection)
                    {
                        tree.CurrentNode = newNode;
                    }

                    tagsMatched?.Invoke(oldNode.Tag, newNode.Tag);
                }
                
                if (tree.CurrentNode != null)
                {
                    tree.EnsureVisible(tree.CurrentNode);
                }
            }

            if (matchOldNodes == null || tree.SelectedNodes.Count == 0)
            {
                tree.SelectedNode = tree.Root.Children.First();
            }
        }

        /// <summary>
        /// Swaps the model as above, matching tags by the equality of the items they stand for;
        /// a tag that is no item matches nothing.
        /// </summary>
        public static void ResetModel<T>(this TreeViewAdv tree, ITreeModel newModel, Func<object?, T?> asItem, bool ignoreSelection = false)
            where T : class, IEquatable<T>
            => tree.ResetModel(newModel, new ItemComparer<T>(asItem), null, ignoreSelection);

        private class ItemComparer<T> : IEqualityComparer<object>
            where T : class, IEquatable<T>
        {
            private readonly Func<object?, T?> _asItem;

            public ItemComparer(Func<object?, T?> asItem) => _asItem = asItem;

            public new bool Equals(object? x, object? y) => _asItem(x) is T a && _asItem(y) is T b && a.Equals(b);

            // Tags are only ever compared in pairs, never hashed.
            public int GetHashCode(object obj) => 0;
        }

        private class AllNodesMatchString : IMatchString
        {
            private readonly List<TreeNodeAdv> _nodes;
            private readonly IEqualityComparer<object> _tagComparer;

            public AllNodesMatchString(TreeViewAdv tree, IEqualityComparer<object> tagComparer)
            {
                _nodes = tree.AllNodes.ToList();
                _tagComparer = tagComparer;
            }

            public int Length => _nodes.Count;

            public TreeNodeAdv this[int i] => _nodes[i];

            public bool ElementsMatch(int index, IMatchString other, int indexInOther)
            {
                // Nodes match only against another node list, and only when their tags are equal
                // under the supplied comparer.
                return other is AllNodesMatchString o && _tagComparer.Equals(this[index].Tag, o[indexInOther].Tag);
            }
        }
    }
}
