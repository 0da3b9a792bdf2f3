using System.Windows.Forms;

namespace Lormevia.Controls
{
    /// <summary>
    /// A text box whose Ctrl keys do what users expect: Ctrl+A selects all, Ctrl+Backspace deletes the
    /// word before the caret (the edit control would insert a box character).
    /// </summary>
    public class TextBoxCtrlFix : TextBox
    {
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
            CtrlFix.ProcessCmdKey(this, keyData) || base.ProcessCmdKey(ref msg, keyData);
    }

    internal static class CtrlFix
    {
        public static bool ProcessCmdKey(TextBoxBase box, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.A:
                    box.SelectAll();
                    return true;
                case Keys.Control | Keys.Back:
                    if (!box.ReadOnly)
                        DeleteWordBefore(box);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Deletes the selection, or else the spaces before the caret and the word before them.
        /// </summary>
        private static void DeleteWordBefore(TextBoxBase box)
        {
            if (box.SelectionLength == 0)
            {
                string text = box.Text;
                int end = box.SelectionStart, start = end;
                while (start > 0 && char.IsWhiteSpace(text[start - 1]))
                    start--;
                bool word = start > 0 && char.IsLetterOrDigit(text[start - 1]);
                while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && char.IsLetterOrDigit(text[start - 1]) == word)
                    start--;
                box.Select(start, end - start);
            }
            box.SelectedText = "";
        }
    }
}
