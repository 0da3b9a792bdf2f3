using System.Windows.Forms;

namespace IxnoLor.Licensing
{
    /// <summary>
    /// The plain layout the licensing dialogs share: a fixed dialog sized to its rows, with its
    /// buttons right-aligned below them.
    /// </summary>
    internal abstract class LicenceDialog : Form
    {
        protected LicenceDialog(string title)
        {
            Text = title;
            Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
        }

        /// <param name="buttons">From the right</param>
        protected void Arrange(Control[] rows, params Button[] buttons)
        {
            var buttonRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttonRow.Controls.AddRange(buttons);
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            layout.Controls.AddRange(rows);
            layout.Controls.Add(buttonRow);
            Controls.Add(layout);
        }
    }
}
