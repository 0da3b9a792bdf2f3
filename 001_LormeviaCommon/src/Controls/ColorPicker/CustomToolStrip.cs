using System.Windows.Forms;

namespace Lormevia.Controls.ColorPicker
{
    /// <summary>
    /// A tool strip that sits in a dialog like a button row: no grip, no border, the dialog's back
    /// colour.
    /// </summary>
    public class CustomToolStrip : ToolStrip
    {
        public CustomToolStrip()
        {
            GripStyle = ToolStripGripStyle.Hidden;
            Renderer = new BorderlessRenderer();
        }

        private class BorderlessRenderer : ToolStripSystemRenderer
        {
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
            }
        }
    }
}
