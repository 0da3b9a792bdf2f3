// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
    public enum TreeSelectionMode
    {
        Single,
        Multi,
    }

    /// <summary>How the row being drawn is highlighted.</summary>
    public enum DrawSelectionMode
    {
        None,
        /// <summary>Selected in a focused tree without FullRowSelect.</summary>
        Active,
        /// <summary>Selected in a tree without focus.</summary>
        Inactive,
        /// <summary>Selected in a focused tree with FullRowSelect.</summary>
        FullRowSelect,
    }

    public enum BackgroundPaintMode
    {
        /// <summary>BackColor.</summary>
        Normal,
        /// <summary>Top to bottom from BackColor to BackColor2.</summary>
        Gradient,
        /// <summary>Treated as Normal: a double-buffered control must paint its background.</summary>
        None,
    }

    /// <summary>Supplies the tooltip of a node under the mouse, for the node control hovered.</summary>
    public interface IToolTipProvider
    {
        string GetToolTip(TreeNodeAdv node, NodeControl nodeControl);
    }

    public struct DrawContext
    {
        public DrawSelectionMode DrawSelection { get; internal set; }
    }

    public class TreeColumnEventArgs : EventArgs
    {
        public TreeColumnEventArgs(TreeColumn column) => Column = column;

        public TreeColumn Column { get; }
    }

    public class TreeNodeAdvMouseEventArgs : MouseEventArgs
    {
        public TreeNodeAdvMouseEventArgs(MouseEventArgs args, TreeNodeAdv node)
            : base(args.Button, args.Clicks, args.X, args.Y, args.Delta)
        {
            Node = node;
        }

        public TreeNodeAdv Node { get; }
    }
}

namespace Aga.Controls
{
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>Reads a named public property of a node's Tag, as node controls are bound.</summary>
    internal static class PropertyReader
    {
        private static readonly Dictionary<(Type, string), PropertyInfo> Cache = new Dictionary<(Type, string), PropertyInfo>();

        public static object Read(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name))
                return null;
            var key = (target.GetType(), name);
            if (!Cache.TryGetValue(key, out var property))
                Cache[key] = property = key.Item1.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return property?.GetValue(target, null);
        }
    }
}
