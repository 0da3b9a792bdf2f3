using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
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

        public enum GWLParameter
        {
            /// <summary>
            /// The window's owner
            /// </summary>
            HwndParent = -8,
        }

        /// <summary>
        /// The owner's handle of a form (GWLParameter.HwndParent), zero for anything else.
        /// </summary>
        public static IntPtr GetWindowLong(IntPtr hWnd, GWLParameter parameter) =>
            parameter == GWLParameter.HwndParent && Control.FromHandle(hWnd) is Form { Owner: { } owner } ? owner.Handle : IntPtr.Zero;

        /// <summary>
        /// Sets a form's owner (GWLParameter.HwndParent) to the form of the handle.
        /// </summary>
        public static void SetWindowLong(IntPtr hWnd, GWLParameter parameter, IntPtr value)
        {
            if (parameter == GWLParameter.HwndParent && Control.FromHandle(hWnd) is Form form)
                form.Owner = Control.FromHandle(value) as Form;
        }

        private static Control? _lockedWindow;

        /// <summary>
        /// Stops a window's drawing until it is called again with a zero handle.
        /// </summary>
        public static bool LockWindowUpdate(IntPtr hWnd)
        {
            _lockedWindow?.ResumeLayout();
            _lockedWindow?.Invalidate(true);
            _lockedWindow = Control.FromHandle(hWnd);
            _lockedWindow?.SuspendLayout();
            return true;
        }

        /// <summary>
        /// Hands a message to the window procedure of a control.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam)
        {
            if (Control.FromHandle(hWnd) is not Control control)
                return IntPtr.Zero;
            var message = Message.Create(hWnd, (int)msg, (IntPtr)wParam, (IntPtr)lParam);
            var args = new object[] { message };
            typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(control, args);
            return ((Message)args[0]).Result;
        }

        [Flags]
        public enum FileSystemFeature : uint
        {
            CaseSensitiveSearch = 1,
            CasePreservedNames = 2,
            UnicodeOnDisk = 4,
        }

        /// <summary>
        /// Name, file system and a serial number of the volume that holds the path. The serial is
        /// not to be had from .NET, so it is a stable hash of the volume's name, format and size.
        /// </summary>
        public static bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out FileSystemFeature fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize)
        {
            volumeSerialNumber = maximumComponentLength = 0;
            fileSystemFlags = 0;
            string path = rootPathName.Replace('\\', Path.DirectorySeparatorChar);
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && path.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault();
            if (drive == null)
                return false;
            volumeNameBuffer.Append(drive.VolumeLabel);
            fileSystemNameBuffer.Append(drive.DriveFormat);
            maximumComponentLength = 255;
            fileSystemFlags = FileSystemFeature.CasePreservedNames | FileSystemFeature.UnicodeOnDisk;
            uint hash = 2166136261;
            foreach (char c in drive.Name + drive.DriveFormat + drive.TotalSize)
                hash = unchecked((hash ^ c) * 16777619);
            volumeSerialNumber = hash;
            return true;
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
