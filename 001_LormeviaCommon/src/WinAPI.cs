using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// Window and keyboard helpers, written with Windows Forms means: window handles are the handles of
    /// this process's forms.
    /// </summary>
    public static class WinAPI
    {
        public static IntPtr GetForegroundWindow() => Form.ActiveForm?.Handle ?? IntPtr.Zero;

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            if (Control.FromHandle(hWnd)?.FindForm() is not Form form)
                return false;
            form.Activate();
            return true;
        }

        public static Rectangle GetWindowRectangle(IntPtr hWnd)
        {
            var control = Control.FromHandle(hWnd);
            if (control == null)
                return Rectangle.Empty;
            return control.Parent == null ? control.Bounds : control.RectangleToScreen(control.ClientRectangle);
        }

        public static void SetWindowPosTopMost(IntPtr hWnd)
        {
            if (Control.FromHandle(hWnd) is Form form)
                form.TopMost = true;
        }

        // The keys of a US keyboard that type the characters other than letters and digits,
        // unshifted and shifted.
        private static readonly (Keys Key, char Plain, char Shifted)[] _oemKeys =
        {
            (Keys.Space, ' ', ' '), (Keys.Oemtilde, '`', '~'), (Keys.OemMinus, '-', '_'), (Keys.Oemplus, '=', '+'),
            (Keys.OemOpenBrackets, '[', '{'), (Keys.OemCloseBrackets, ']', '}'), (Keys.OemPipe, '\\', '|'),
            (Keys.OemSemicolon, ';', ':'), (Keys.OemQuotes, '\'', '"'), (Keys.Oemcomma, ',', '<'),
            (Keys.OemPeriod, '.', '>'), (Keys.OemQuestion, '/', '?'),
        };
        private const string _shiftedDigits = ")!@#$%^&*(";

        /// <summary>
        /// The key that types the character, with Shift added when the character needs it.
        /// </summary>
        public static bool GetKeysFromChar(char c, out Keys key)
        {
            if (c >= 'a' && c <= 'z')
                key = Keys.A + (c - 'a');
            else if (c >= 'A' && c <= 'Z')
                key = (Keys.A + (c - 'A')) | Keys.Shift;
            else if (c >= '0' && c <= '9')
                key = Keys.D0 + (c - '0');
            else if (_shiftedDigits.IndexOf(c) >= 0)
                key = (Keys.D0 + _shiftedDigits.IndexOf(c)) | Keys.Shift;
            else
            {
                foreach (var oem in _oemKeys)
                {
                    if (oem.Plain == c || oem.Shifted == c)
                    {
                        key = oem.Plain == c ? oem.Key : oem.Key | Keys.Shift;
                        return true;
                    }
                }
                key = Keys.None;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The characters the key types, or an empty string for a key that types none.
        /// </summary>
        public static string GetCharsFromKeys(Keys key, bool shift)
        {
            key &= Keys.KeyCode;
            if (key >= Keys.A && key <= Keys.Z)
                return ((char)((shift ? 'A' : 'a') + (key - Keys.A))).ToString();
            if (key >= Keys.D0 && key <= Keys.D9)
                return (shift ? _shiftedDigits[key - Keys.D0] : (char)('0' + (key - Keys.D0))).ToString();
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
                return ((char)('0' + (key - Keys.NumPad0))).ToString();
            foreach (var oem in _oemKeys)
            {
                if (oem.Key == key)
                    return (shift ? oem.Shifted : oem.Plain).ToString();
            }
            return "";
        }
    }
}
