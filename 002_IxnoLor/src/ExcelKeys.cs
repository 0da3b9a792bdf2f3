/*
 * Models an Excel-style shortcut code such as "^+{F5}" or "^c" as an immutable value. One
 * constructor parses a code into modifier flags and a key name, and the other builds the code from
 * flags and a key. From those parts it renders display text, checks WinForms key events against
 * the shortcut and produces a combined Keys value. Equality and hashing go by Code alone, and JSON
 * stores just the code string, which is parsed again on reading.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lormevia.Common;
using Newtonsoft.Json;

namespace IxnoLor
{
    [JsonConverter(typeof(Converter))]
    internal readonly struct ExcelKeys : IEquatable<ExcelKeys>
    {
        [Flags]
        public enum ModifierKeys
        {
            None = 0,
            Ctrl = (1 << 0),
            Alt = (1 << 1),
            Shift = (1 << 2),
        };

        /// <summary>
        /// Entries at index 0 through MaxWinSpecialKeyIndex pair by position with WinSpecialKeys,
        /// so both arrays must keep the same order; the trailing punctuation names are only
        /// accepted inside braces and have no Keys counterpart.
        /// </summary>
        public static readonly string[] SpecialKeys =
        {
            "BACKSPACE", "BREAK", "CAPSLOCK", "CLEAR",
            "DELETE", "DOWN", "END", "ESCAPE",
            "HELP", "HOME", "INSERT", "LEFT",
            "NUMLOCK", "PGDN", "PGUP", "RETURN",
            "RIGHT", "SCROLLLOCK", "SPACE", "TAB",
            "UP", "F1", "F2", "F3",
            "F4", "F5", "F6", "F7",
            "F8", "F9", "F10", "F11",
            "F12", "F13", "F14", "F15",
            "+", "-", "%", "{", "}", "[", "]", "~", "(", ")", "^"
        };

        private static readonly Keys[] WinSpecialKeys =
        {
            Keys.Back, Keys.Pause, Keys.Capital, Keys.Clear,
            Keys.Delete, Keys.Down, Keys.End, Keys.Escape,
            Keys.Help, Keys.Home, Keys.Insert, Keys.Left,
            Keys.NumLock, Keys.Next, Keys.Prior, Keys.Return,
            Keys.Right, Keys.Scroll, Keys.Space, Keys.Tab,
            Keys.Up, Keys.F1, Keys.F2, Keys.F3,
            Keys.F4, Keys.F5, Keys.F6, Keys.F7,
            Keys.F8, Keys.F9, Keys.F10, Keys.F11,
            Keys.F12, Keys.F13, Keys.F14, Keys.F15,
        };
        /// <summary>
        /// Lookups past this index fall through to the single-character handling in MatchesKeyEvent
        /// and GetWindowsKeys.
        /// </summary>
        private const int MaxWinSpecialKeyIndex = 34;

        /// <summary>
        /// Every non-empty combination of the three flags, seven in all.
        /// </summary>
        public static readonly ModifierKeys[] AllModifiers =
        {
            ModifierKeys.Ctrl,
            ModifierKeys.Alt, 
            ModifierKeys.Shift, 
            ModifierKeys.Ctrl | ModifierKeys.Shift,
            ModifierKeys.Ctrl | ModifierKeys.Alt,
            ModifierKeys.Alt | ModifierKeys.Shift,
            ModifierKeys.Ctrl | ModifierKeys.Alt | ModifierKeys.Shift,
        };

        /// <summary>
        /// Writes the prefix characters in the fixed order ^ % +, so Ctrl|Shift gives "^+" and None
        /// gives "".
        /// </summary>
        private static string ModifiersToShortcutPrefix(ModifierKeys modifiers)
        {
            StringBuilder s = new StringBuilder();
            if (modifiers.HasFlag(ModifierKeys.Ctrl))
                s.Append('^');
            if (modifiers.HasFlag(ModifierKeys.Alt))
                s.Append('%');
            if (modifiers.HasFlag(ModifierKeys.Shift))
                s.Append('+');
            return s.ToString();
        }

        /// <summary>
        /// Each name carries a trailing "+" so ToString can append the key text directly, e.g.
        /// "Ctrl+Shift+".
        /// </summary>
        public static string ModifiersToText(ModifierKeys modifiers)
        {
            StringBuilder s = new StringBuilder();
            if (modifiers.HasFlag(ModifierKeys.Ctrl))
                s.Append("Ctrl+");
            if (modifiers.HasFlag(ModifierKeys.Alt))
                s.Append("Alt+");
            if (modifiers.HasFlag(ModifierKeys.Shift))
                s.Append("Shift+");
            return s.ToString();
        }

        public ModifierKeys Modifiers { get; }
        public string Key { get; }
        /// <summary>
        /// Keeps the first character and lowercases the rest: "PGDN" becomes "Pgdn" and "F12" stays
        /// "F12".
        /// </summary>
        private string KeyText {
            get {
                if (!string.IsNullOrEmpty(this.Key))
                    return Key[0] + Key.Substring(1).ToLower();
                return "";
            }
        }
        public string Code { get; }
        public bool IsError { get; }
        /// <summary>
        /// Both default(ExcelKeys) and a value parsed from a null or empty code have a null Code
        /// without an error, so they count as empty.
        /// </summary>
        public bool IsEmpty {
            get { return !IsError && Code is null; }
        }

        public override string ToString()
        {
            if (this.IsError || this.IsEmpty) return "";
            return ModifiersToText(Modifiers) + KeyText;
        }


        /// <summary>
        /// Leading ^, % and + set modifiers until the first other character. For "^+{F5}" that
        /// gives Ctrl|Shift with Key "F5", and for "^C" the uppercase letter adds Shift.
        /// </summary>
        public ExcelKeys(string code)
        {
            IsError = false;
            Modifiers = ModifierKeys.None;
            Code = null;
            Key = null;
            if (string.IsNullOrEmpty(code))
                return;
            Code = code;
            int index = 0;
            for (; index < Code.Length; index++)
            {
                if (Code[index] == '^')
                    Modifiers |= ModifierKeys.Ctrl;
                else if (Code[index] == '%')
                    Modifiers |= ModifierKeys.Alt;
                else if (Code[index] == '+')
                    Modifiers |= ModifierKeys.Shift;
                else break;
            }
            Key = Code.Substring(index);
            // A code made only of prefix characters, such as "^", has no key and is an error.
            if (Key.Length == 0)
                IsError = true;
            else if (Key[0] == '~')
                Key = "RETURN";
            else if (Key[0] == ' ')
                Key = "SPACE";
            else if (Key.StartsWith("{") && Key.EndsWith("}"))
            {
                // Strips the braces; a single character inside them is kept unchecked, while
                // longer names must be listed in SpecialKeys.
                Key = Key.Substring(1, Key.Length - 2);
                if (Key == " ")
                    Key = "SPACE";
                if (Key.Length > 1)
                    IsError = !SpecialKeys.Contains(Key);
            }
            else
            {
                // Only the first character counts, so anything after it is dropped. A lowercase
                // letter or a digit clears Shift, which makes "+c" end with no modifiers and
                // become an error.
                Key = Key.Substring(0, 1);
                if (Char.IsUpper(Key[0])) // Shift if upper (e.g. C => Shift+C)
                    Modifiers |= ModifierKeys.Shift;
                else // Do not specify Shift
                {
                    Modifiers &= ~ModifierKeys.Shift;
                    Key = Key.ToUpper();
                }
            }
            // A shortcut needs at least one modifier.
            IsError |= (Modifiers == ModifierKeys.None);
        }

        /// <summary>
        /// A null or empty key gives an empty value. For Ctrl with "f5" Key is "F5" and Code
        /// "^{F5}"; SPACE is written back as "{ }".
        /// </summary>
        public ExcelKeys(ModifierKeys modifiers, string key)
        {
            this.Modifiers = modifiers;
            this.Code = null;
            if (string.IsNullOrEmpty(key))
            {
                this.Key = key;
                IsError = false;
            }
            else
            {
                if (key == " ")
                    Key = "SPACE";
                else
                    Key = key.ToUpper();
                if (SpecialKeys.Contains(Key))
                {
                    // Single-character specials such as "+" drop Shift here, which also affects
                    // the no-modifier check below.
                    if (Key.Length == 1) // Do not specify Shift if single char
                        Modifiers &= ~ModifierKeys.Shift;
                    this.Code = ModifiersToShortcutPrefix(Modifiers) + "{" + (Key == "SPACE" ? " " : Key) + "}";
                }
                else
                {
                    // A multi-character key that is not in SpecialKeys is an error and keeps a
                    // null Code.
                    if (key.Length > 1)
                    {
                        IsError = true;
                        return;
                    }
                    // The parse constructor reads an uppercase letter as Shift, so Ctrl|Shift with
                    // "c" is written "^C" instead of "^+c". Only the local copy loses Shift, and
                    // the Modifiers property keeps it.
                    if (modifiers.HasFlag(ModifierKeys.Shift)) // Special shifting method for shift!
                    {
                        modifiers &= ~ModifierKeys.Shift;
                        key = Key;
                    }
                    else
                        key = key.ToLower();
                    this.Code = ModifiersToShortcutPrefix(modifiers) + key;
                }
                IsError = Modifiers == ModifierKeys.None;
            }
        }

        /// <summary>
        /// Rejects presses of the modifier keys alone, presses with no modifier held and any Ctrl
        /// or Alt mismatch; Shift is compared later by each branch.
        /// </summary>
        public bool MatchesKeyEvent(KeyEventArgs e)
        {
            if (IsEmpty || IsError)
                return false;
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Alt)
                return false;
            if (!e.Shift && !e.Control && !e.Alt)
                return false;
            if (Modifiers.HasFlag(ModifierKeys.Ctrl) != e.Control)
                return false;
            if (Modifiers.HasFlag(ModifierKeys.Alt) != e.Alt)
                return false;
            if (Key.Length == 0)
                return false;
            // Special keys
            int specialIndex = (Key == "%") ? -1 : Array.IndexOf(SpecialKeys, Key);
            // Named keys compare the Keys value and the Shift state directly.
            if (specialIndex >= 0 && specialIndex <= MaxWinSpecialKeyIndex)
                return (e.KeyCode == WinSpecialKeys[specialIndex] && Modifiers.HasFlag(ModifierKeys.Shift) == e.Shift);
            // Common keys
            string unicode = WinAPI.GetCharsFromKeys(e.KeyCode, e.Shift);
            return unicode == (Modifiers.HasFlag(ModifierKeys.Shift) ? Key : Key.ToLower());
        }

        /// <summary>
        /// Returns Keys.None for empty or error values and whenever no base key is found.
        /// </summary>
        public Keys GetWindowsKeys()
        {
            if (IsEmpty || IsError)
                return Keys.None;
            Keys winKeys = Keys.None;
            int specialIndex = (Key == "%") ? -1 : Array.IndexOf(SpecialKeys, Key);
            if (specialIndex >= 0 && specialIndex <= MaxWinSpecialKeyIndex)
            {
                winKeys = WinSpecialKeys[specialIndex];
                if (Modifiers.HasFlag(ModifierKeys.Shift))
                    winKeys |= Keys.Shift;
            }
            else if (Key.Length == 1) // Also takes shift into account
            {
                char c = Key[0];
                // Without Shift the lowercase character is looked up, so the layout lookup finds
                // the unshifted key.
                if (!Modifiers.HasFlag(ModifierKeys.Shift))
                    c = char.ToLower(c); // Will get the key without pressing shift
                using (KeyboardPointer kp = new KeyboardPointer(CultureInfo.CurrentCulture))
                {
                    if (kp.GetKey(c, out Keys keys))
                        winKeys = keys;
                }
            }

            // Ctrl and Alt flags are added only once a base key exists, so a failed lookup returns
            // None rather than bare modifiers.
            if (winKeys != Keys.None)
            {
                if (Modifiers.HasFlag(ModifierKeys.Ctrl))
                    winKeys |= Keys.Control;
                if (Modifiers.HasFlag(ModifierKeys.Alt))
                    winKeys |= Keys.Alt;
            }
            return winKeys;
        }

        public override bool Equals(object obj)
        {
            if (obj is ExcelKeys other)
                return this == other;
            return false;
        }

        public bool Equals(ExcelKeys other) => this == other;

        /// <summary>
        /// An error value never equals anything, not even itself; two empty values are equal
        /// because both Codes are null.
        /// </summary>
        public static bool operator ==(ExcelKeys a, ExcelKeys b) =>
            !a.IsError && !b.IsError && a.Code == b.Code;

        public static bool operator !=(ExcelKeys a, ExcelKeys b) => !(a == b);

        public override int GetHashCode() => (Code ?? "").GetHashCode();


        /// <summary>
        /// The default struct value: null Code and no error, so IsEmpty is true.
        /// </summary>
        public static ExcelKeys Empty = new ExcelKeys();

        public class Converter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Empty values are written as "", which ReadJson parses back into an empty value.
                writer.WriteValue(((ExcelKeys)value).Code ?? "");
            }

            /// <summary>
            /// Expects a string or null token, and a null token also gives an empty value.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                new ExcelKeys((string)reader.Value);

            public override bool CanConvert(Type objectType) => objectType == typeof(ExcelKeys);
        }
    }
}
