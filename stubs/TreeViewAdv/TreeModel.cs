// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Collections;

namespace Aga.Controls.Tree
{
    /// <summary>
    /// Source of a tree view's rows. The view asks for children by path and listens to the events,
    /// each of which makes it re-read the children of the node at the event's path.
    /// </summary>
    public interface ITreeModel
    {
        IEnumerable GetChildren(TreePath treePath);
        bool IsLeaf(TreePath treePath);

        event EventHandler<TreeModelEventArgs> NodesChanged;
        event EventHandler<TreeModelEventArgs> NodesInserted;
        event EventHandler<TreeModelEventArgs> NodesRemoved;
        event EventHandler<TreePathEventArgs> StructureChanged;
    }

    public abstract class TreeModelBase : ITreeModel
    {
        public abstract IEnumerable GetChildren(TreePath treePath);
        public abstract bool IsLeaf(TreePath treePath);

        public event EventHandler<TreeModelEventArgs> NodesChanged;
        public event EventHandler<TreeModelEventArgs> NodesInserted;
        public event EventHandler<TreeModelEventArgs> NodesRemoved;
        public event EventHandler<TreePathEventArgs> StructureChanged;

        /// <summary>Tells the views that the whole tree may have changed.</summary>
        public void Refresh() => OnStructureChanged(new TreePathEventArgs(TreePath.Empty));

        protected virtual void OnNodesChanged(TreeModelEventArgs args) => NodesChanged?.Invoke(this, args);
        protected virtual void OnNodesInserted(TreeModelEventArgs args) => NodesInserted?.Invoke(this, args);
        protected virtual void OnNodesRemoved(TreeModelEventArgs args) => NodesRemoved?.Invoke(this, args);
        protected virtual void OnStructureChanged(TreePathEventArgs args) => StructureChanged?.Invoke(this, args);
    }
}
