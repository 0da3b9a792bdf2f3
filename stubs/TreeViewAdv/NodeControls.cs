// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Aga.Controls.Tree.NodeControls
{
    /// <summary>Draws one piece of every row, inside its ParentColumn when the tree uses columns.</summary>
    public abstract class NodeControl
    {
        private TreeColumn _parentColumn;
        private int _leftMargin;

        internal TreeViewAdv Parent;

        public TreeColumn ParentColumn
        {
            get => _parentColumn;
            set { _parentColumn = value; Parent?.FullUpdate(); }
        }

        /// <summary>Pixels left free before the control's content.</summary>
        public int LeftMargin
        {
            get => _leftMargin;
            set { _leftMargin = value; Parent?.FullUpdate(); }
        }

        /// <summary>Takes the place of the tree's DefaultToolTipProvider for this control.</summary>
        public IToolTipProvider ToolTipProvider { get; set; }
    }

    /// <summary>Shows the text of the Tag's property named by DataPropertyName.</summary>
    public abstract class BaseTextControl : NodeControl
    {
        private HorizontalAlignment _textAlign = HorizontalAlignment.Left;

        public string DataPropertyName { get; set; }

        public HorizontalAlignment TextAlign
        {
            get => _textAlign;
            set { _textAlign = value; Parent?.FullUpdate(); }
        }

        public StringTrimming Trimming { get; set; } = StringTrimming.None;

        /// <summary>Shows only the first line of a multi-line text, followed by "...".</summary>
        public bool TrimMultiLine { get; set; }

        /// <summary>Typing while the tree has focus selects the next row whose text starts with what was typed.</summary>
        public bool IncrementalSearchEnabled { get; set; }

        internal string GetLabel(TreeNodeAdv node)
        {
            var text = PropertyReader.Read(node.Tag, DataPropertyName)?.ToString() ?? "";
            if (TrimMultiLine)
            {
                int end = text.IndexOfAny(new[] { '\r', '\n' });
                if (end >= 0)
                    text = text.Substring(0, end) + "...";
            }
            return text;
        }

        internal TextFormatFlags FormatFlags
        {
            get
            {
                var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                flags |= TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right
                       : TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
                switch (Trimming)
                {
                    case StringTrimming.EllipsisCharacter: flags |= TextFormatFlags.EndEllipsis; break;
                    case StringTrimming.EllipsisWord: flags |= TextFormatFlags.WordEllipsis; break;
                    case StringTrimming.EllipsisPath: flags |= TextFormatFlags.PathEllipsis; break;
                }
                return flags;
            }
        }
    }

    /// <summary>A read-only text cell (the stand-in offers no in-place editing).</summary>
    public class NodeTextBox : BaseTextControl
    {
    }

    /// <summary>
    /// Raised through TreeViewAdv.DrawControl before a node control draws a row; handlers may
    /// change the font and colour.
    /// </summary>
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(TreeNodeAdv node, DrawContext context, Font font, Color textColor)
        {
            Node = node;
            Context = context;
            Font = font;
            TextColor = textColor;
        }

        public TreeNodeAdv Node { get; }
        public DrawContext Context { get; }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
    }
}
