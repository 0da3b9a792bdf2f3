/*
 * Loads a Windows keyboard layout from a numeric or culture identifier and maps characters to
 * WinForms key codes through it. Dispose unloads the handle, or the finalizer does if Dispose is
 * never called.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Lormevia.Common
{
    public class KeyboardPointer : IDisposable
    {
        private readonly IntPtr pointer;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern short VkKeyScanEx(char ch, IntPtr dwhkl);

        [DllImport("user32.dll")]
        private static extern bool UnloadKeyboardLayout(IntPtr hkl);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint Flags);

        public KeyboardPointer(int klid)
        {
            // The identifier is passed as eight uppercase hex digits, e.g. 1033 becomes
            // "00000409".
            this.pointer = LoadKeyboardLayout(klid.ToString("X8"), 1);
        }

        public KeyboardPointer(CultureInfo culture)
            : this(culture.KeyboardLayoutId)
        {
        }

        public void Dispose()
        {
            UnloadKeyboardLayout(this.pointer);
            GC.SuppressFinalize(this);
        }

        ~KeyboardPointer()
        {
            UnloadKeyboardLayout(this.pointer);
        }

        public bool GetKey(char character, out Keys key)
        {
            short keyScan = VkKeyScanEx(character, this.pointer);
            // -1 means no key in this layout produces the character.
            if (keyScan == -1)
            {
                key = Keys.None;
                return false;
            }
            // The high byte holds shift state and moves to bits 16 and up, where Keys keeps its
            // modifiers; e.g. 0x0141 gives 0x10000 | 0x41, Shift+A.
            key = (Keys)((((keyScan & 0xff00) << 8) | (keyScan & 0xff)));
            return true;
        }
    }
}
