// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;

namespace Aga.Controls.Tree
{
    /// <summary>
    /// The model objects from the top level down to one node; the invisible root is the empty path.
    /// </summary>
    public class TreePath
    {
        public static readonly TreePath Empty = new TreePath(new object[0]);

        internal TreePath(object[] path)
        {
            FullPath = path ?? new object[0];
        }

        public object[] FullPath { get; }

        /// <summary>The deepest object of the path, or null for the empty path.</summary>
        public object LastNode => FullPath.Length > 0 ? FullPath[FullPath.Length - 1] : null;
    }

    public class TreePathEventArgs : EventArgs
    {
        public TreePathEventArgs(TreePath path)
        {
            Path = path ?? TreePath.Empty;
        }

        public TreePath Path { get; }
    }

    /// <summary>Names the parent path and the child objects that a model change concerns.</summary>
    public class TreeModelEventArgs : TreePathEventArgs
    {
        public TreeModelEventArgs(TreePath parent, object[] children)
            : base(parent)
        {
            Children = children ?? new object[0];
        }

        public object[] Children { get; }
    }
}
