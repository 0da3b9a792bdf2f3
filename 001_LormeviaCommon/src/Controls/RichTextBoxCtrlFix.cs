using System.Windows.Forms;

namespace Lormevia.Controls
{
    /// <summary>
    /// A rich text box for plain text that its owner colours: Ctrl+A and Ctrl+Backspace as in
    /// TextBoxCtrlFix, paste inserts plain text, and the rich edit control's formatting keys (alignment,
    /// line spacing, font size, sub/superscript) do nothing.
    /// </summary>
    public class RichTextBoxCtrlFix : RichTextBox
    {
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
            {
                if (!ReadOnly && Clipboard.ContainsText())
                    SelectedText = Clipboard.GetText();
                return true;
            }
            return CtrlFix.ProcessCmdKey(this, keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && e.Control && !e.Alt && IsFormattingKey(e.KeyCode, e.Shift))
                e.Handled = e.SuppressKeyPress = true;
        }

        private static bool IsFormattingKey(Keys key, bool shift) => shift
            ? key is Keys.A or Keys.L or Keys.Oemcomma or Keys.OemPeriod or Keys.Oemplus or Keys.Add
            : key is Keys.L or Keys.E or Keys.R or Keys.J or Keys.D1 or Keys.D2 or Keys.D5 or Keys.Oemplus;
    }
}
