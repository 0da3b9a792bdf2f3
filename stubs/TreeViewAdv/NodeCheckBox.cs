// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Aga.Controls.Tree.NodeControls
{
    /// <summary>
    /// A check box bound to the Tag's property named by DataPropertyName: a CheckState or a bool,
    /// written as its type is. When EditEnabled, a click on the box or Space on the current node
    /// writes the next state (Unchecked, Checked, then Indeterminate when ThreeState).
    /// </summary>
    public class NodeCheckBox : NodeControl
    {
        internal const int ImageSize = 13;

        public string DataPropertyName { get; set; }

        public bool ThreeState { get; set; }

        public bool EditEnabled { get; set; } = true;

        internal int Width => ImageSize + 3;

        internal CheckState GetCheckState(TreeNodeAdv node)
        {
            var value = PropertyReader.Read(node.Tag, DataPropertyName);
            return value is CheckState state ? state
                 : value is bool check && check ? CheckState.Checked : CheckState.Unchecked;
        }

        private CheckState GetNewState(CheckState state) =>
            state == CheckState.Indeterminate ? CheckState.Unchecked
          : state == CheckState.Unchecked ? CheckState.Checked
          : ThreeState ? CheckState.Indeterminate : CheckState.Unchecked;

        private void SetCheckState(TreeNodeAdv node, CheckState value)
        {
            var property = node.Tag?.GetType().GetProperty(DataPropertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return;
            property.SetValue(node.Tag, property.PropertyType == typeof(CheckState) ? (object)value : value != CheckState.Unchecked, null);
        }

        /// <summary>The box's square inside the control's cell of a row.</summary>
        internal Rectangle BoxBounds(Rectangle cell) =>
            new Rectangle(cell.X, cell.Y + (cell.Height - ImageSize) / 2, ImageSize, ImageSize);

        internal void Draw(Graphics g, TreeNodeAdv node, Rectangle cell, bool enabled)
        {
            var state = GetCheckState(node);
            var style = (state == CheckState.Unchecked ? ButtonState.Normal : ButtonState.Checked) | ButtonState.Flat;
            if (!enabled || !EditEnabled)
                style |= ButtonState.Inactive;
            if (state == CheckState.Indeterminate)
                ControlPaint.DrawMixedCheckBox(g, BoxBounds(cell), style);
            else
                ControlPaint.DrawCheckBox(g, BoxBounds(cell), style);
        }

        /// <summary>A left click on the box: writes the node's next state.</summary>
        internal bool Click(TreeNodeAdv node, Rectangle cell, Point p)
        {
            if (!EditEnabled || !BoxBounds(cell).Contains(p))
                return false;
            SetCheckState(node, GetNewState(GetCheckState(node)));
            Parent?.FullUpdate();
            return true;
        }

        /// <summary>Space: the current node's next state is written to every selected node.</summary>
        internal bool KeyDown(KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Space || e.Modifiers != Keys.None || !EditEnabled || Parent?.CurrentNode == null)
                return false;
            var value = GetNewState(GetCheckState(Parent.CurrentNode));
            Parent.BeginUpdate();
            try
            {
                foreach (var node in Parent.SelectedNodes)
                    SetCheckState(node, value);
            }
            finally
            {
                Parent.EndUpdate();
            }
            Parent.FullUpdate();
            return true;
        }
    }
}
