/*
 * Represents a keyboard shortcut in the text form that Excel's OnKey takes, such as "^+{F2}", and
 * converts it to and from a modifier set plus a key label, display text and WinForms Keys values.
 * One constructor parses a code string and the other builds the code from modifiers and a label;
 * both fill the same read-only properties and set IsError for combinations that are rejected.
 * SpecialKeys and EscapedKeys decide which labels go inside braces, and the group order of
 * KeyGroup decides which ones are written as numeric key codes. Equality, hashing and JSON
 * serialization all work on the Code string alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using ExcelCode = System.String;
using KeyLabel = System.String;

namespace Lormevia.Common;

[JsonConverter(typeof(ExcelKeysConverter))]
public readonly partial struct ExcelKeys : IEquatable<ExcelKeys>
{
    // see also: https://learn.microsoft.com/en-us/office/vba/api/excel.xlkey
    public static readonly IReadOnlyDictionary<KeyLabel, SpecialKey> SpecialKeys = new Dictionary<KeyLabel, SpecialKey>
    {
        //continuous
        ["BACKSPACE"]    = new (WinKey: Keys.Back,     Group: KeyGroup.General),
        ["BREAK"]        = new (WinKey: Keys.Pause,    Group: KeyGroup.General),
        ["CAPSLOCK"]     = new (WinKey: Keys.Capital,  Group: KeyGroup.General),
        ["CLEAR"]        = new (WinKey: Keys.Clear,    Group: KeyGroup.General),
        ["DELETE"]       = new (WinKey: Keys.Delete,   Group: KeyGroup.General),
        ["DOWN"]         = new (WinKey: Keys.Down,     Group: KeyGroup.General),
        ["END"]          = new (WinKey: Keys.End,      Group: KeyGroup.General),
        ["ESCAPE"]       = new (WinKey: Keys.Escape,   Group: KeyGroup.General),
        ["HELP"]         = new (WinKey: Keys.Help,     Group: KeyGroup.General),
        ["HOME"]         = new (WinKey: Keys.Home,     Group: KeyGroup.General),
        ["INSERT"]       = new (WinKey: Keys.Insert,   Group: KeyGroup.General),
        ["LEFT"]         = new (WinKey: Keys.Left,     Group: KeyGroup.General),
        ["NUMLOCK"]      = new (WinKey: Keys.NumLock,  Group: KeyGroup.General),
        ["PGDN"]         = new (WinKey: Keys.Next,     Group: KeyGroup.General),
        ["PGUP"]         = new (WinKey: Keys.Prior,    Group: KeyGroup.General),
        ["RETURN"]       = new (WinKey: Keys.Return,   Group: KeyGroup.General),
        ["RIGHT"]        = new (WinKey: Keys.Right,    Group: KeyGroup.General),
        ["SCROLLLOCK"]   = new (WinKey: Keys.Scroll,   Group: KeyGroup.General),
        ["SPACE"]        = new (WinKey: Keys.Space,    Group: KeyGroup.General),
        ["TAB"]          = new (WinKey: Keys.Tab,      Group: KeyGroup.General),
        ["UP"]           = new (WinKey: Keys.Up,       Group: KeyGroup.General),

        //F1 - F15
        ["F1"]           = new (WinKey: Keys.F1,       Group: KeyGroup.FKeys1),
        ["F2"]           = new (WinKey: Keys.F2,       Group: KeyGroup.FKeys1),
        ["F3"]           = new (WinKey: Keys.F3,       Group: KeyGroup.FKeys1),
        ["F4"]           = new (WinKey: Keys.F4,       Group: KeyGroup.FKeys1),
        ["F5"]           = new (WinKey: Keys.F5,       Group: KeyGroup.FKeys1),
        ["F6"]           = new (WinKey: Keys.F6,       Group: KeyGroup.FKeys1),
        ["F7"]           = new (WinKey: Keys.F7,       Group: KeyGroup.FKeys1),
        ["F8"]           = new (WinKey: Keys.F8,       Group: KeyGroup.FKeys1),
        ["F9"]           = new (WinKey: Keys.F9,       Group: KeyGroup.FKeys1),
        ["F10"]          = new (WinKey: Keys.F10,      Group: KeyGroup.FKeys2),
        ["F11"]          = new (WinKey: Keys.F11,      Group: KeyGroup.FKeys2),
        ["F12"]          = new (WinKey: Keys.F12,      Group: KeyGroup.FKeys2),
        ["F13"]          = new (WinKey: Keys.F13,      Group: KeyGroup.FKeys2),
        ["F14"]          = new (WinKey: Keys.F14,      Group: KeyGroup.FKeys2),
        ["F15"]          = new (WinKey: Keys.F15,      Group: KeyGroup.FKeys2),

        //NUM {0..9} - MULTIPLY, ADD, SUBTRACT, DECIMAL, DIVIDE
        ["NUM0"]         = new (WinKey: Keys.NumPad0,   Group: KeyGroup.NumPadNumbers),
        ["NUM1"]         = new (WinKey: Keys.NumPad1,   Group: KeyGroup.NumPadNumbers),
        ["NUM2"]         = new (WinKey: Keys.NumPad2,   Group: KeyGroup.NumPadNumbers),
        ["NUM3"]         = new (WinKey: Keys.NumPad3,   Group: KeyGroup.NumPadNumbers),
        ["NUM4"]         = new (WinKey: Keys.NumPad4,   Group: KeyGroup.NumPadNumbers),
        ["NUM5"]         = new (WinKey: Keys.NumPad5,   Group: KeyGroup.NumPadNumbers),
        ["NUM6"]         = new (WinKey: Keys.NumPad6,   Group: KeyGroup.NumPadNumbers),
        ["NUM7"]         = new (WinKey: Keys.NumPad7,   Group: KeyGroup.NumPadNumbers),
        ["NUM8"]         = new (WinKey: Keys.NumPad8,   Group: KeyGroup.NumPadNumbers),
        ["NUM9"]         = new (WinKey: Keys.NumPad9,   Group: KeyGroup.NumPadNumbers),

        ["MULTIPLY"]     = new (WinKey: Keys.Multiply,   Group: KeyGroup.NumPadOther),
        ["ADD"]          = new (WinKey: Keys.Add,        Group: KeyGroup.NumPadOther),
        ["SUBTRACT"]     = new (WinKey: Keys.Subtract,   Group: KeyGroup.NumPadOther),
        ["DECIMAL"]      = new (WinKey: Keys.Decimal,    Group: KeyGroup.NumPadOther),
        ["DIVIDE"]       = new (WinKey: Keys.Divide,     Group: KeyGroup.NumPadOther),
    };

    static string SpecialKeyLabelToExcelCode(string key)
    {
        // Only the NumPadNumbers group and the groups after it in KeyGroup pass this test, so
        // those labels are written as their numeric WinForms key value. For example, NUM0 becomes
        // "{96}" while F2 stays "{F2}".
        bool specialKey = SpecialKeys.TryGetValue(key, out SpecialKey value) && value.Group >= KeyGroup.NumPadNumbers;

        // SPACE is written as a literal blank inside braces, "{ }"; escaped keys such as "^" come
        // out as "{^}".
        key =
            specialKey ? ((int)value.WinKey).ToString() :
            key == "SPACE" ? " " :
            key;

        return "{" + key + "}";
    }

    /// <summary>
    /// Reverses SpecialKeyLabelToExcelCode: " " gives SPACE, and a number such as "96" gives NUM0
    /// if it matches a key in the numeric-coded groups. Any other text, for example "F2", is
    /// returned unchanged for the caller to look up.
    /// </summary>
    static string ExcelCodeToSpecialKeyLabel(string code)
    {
        if(code == " ") return "SPACE";
        if(int.TryParse(code, out int winCode))
        {
            var pair = SpecialKeys.FirstOrDefault(r => r.Value.Group >= KeyGroup.NumPadNumbers && (int)r.Value.WinKey == winCode);
            if(pair.Key != null) return pair.Key;
        }

        return code;
    }

    /// <summary>
    /// Returns false for combinations that Excel would record as a different shortcut, so they are
    /// flagged as errors rather than stored ambiguously.
    /// </summary>
    static bool ValidateSpecialKey(ModifierKeys modifiers, SpecialKey key)
    {
        // excel/vba does not make a difference between [ctrl+F1] and [ctrl+shift+F1], stays [ctrl+F1] in both cases
        if(key.WinKey == Keys.F1 && modifiers.HasFlag(ModifierKeys.Ctrl) && modifiers.HasFlag(ModifierKeys.Shift)) return false;

        // same with num-pad [num{n}] vs [shift+num{n}]
        if(key.Group == KeyGroup.NumPadNumbers  && modifiers.HasFlag(ModifierKeys.Shift)) return false;

        return true;
    }

    /// <summary>
    /// Keeps Shift even when the Code string leaves it out, for example Ctrl+Shift+A is stored as
    /// "^A".
    /// </summary>
    public ModifierKeys Modifiers { get; }

    /// <summary>
    /// Upper-case label, either one character, a SpecialKeys name or an EscapedKeys symbol; null
    /// when the value is empty.
    /// </summary>
    public KeyLabel Key { get; }

    string KeyText
    {
        get
        {
            // The label is title-cased, so "DELETE" shows as "Delete". A one-character key like
            // "A" stays "A" because Key.Substring(1) is empty.
            return string.IsNullOrEmpty(Key) ? "" :
            $"{Key[0]}{Key.Substring(1).ToLower()}";
        }
    }

    /// <summary>
    /// Null marks an empty value and is also left null when the label-based constructor rejects a
    /// multi-character key.
    /// </summary>
    public ExcelCode Code { get; }

    public bool IsError { get; }

    /// <summary>
    /// Tells the compiler that Key and Code are non-null once IsEmpty is false.
    /// </summary>
    [MemberNotNullWhen(returnValue: false, nameof(Key), nameof(Code))]
    public bool IsEmpty => Code == null;

    public override string ToString()
    {
        // Error and empty values show no text, so a UI can display them as blank.
        return IsError||IsEmpty ? "" :
            $"{ModifiersToText(Modifiers)}{KeyText}";
    }

    /// <summary>
    /// Parses a code as Excel's OnKey takes it, the reverse of the other constructor: "^+{F2}",
    /// "^A" (Ctrl+Shift+A), "^a" (Ctrl+A), "^{96}" (Ctrl+NUM0).
    /// </summary>
    public ExcelKeys(ExcelCode code)
    {
        // All properties must be set before any early return because this is a readonly struct
        // constructor.
        IsError = false;
        Modifiers = ModifierKeys.None;
        Code = null;
        Key = null;
        if (string.IsNullOrEmpty(code))
            return;

        Code = code;
        // Leading ^, % and + are consumed in any order and repeats are harmless because they are
        // OR-ed into flags.
        int index = 0;
        for (; index < code.Length; index++)
        {
            if (code[index] == '^') Modifiers |= ModifierKeys.Ctrl;
            else if (code[index] == '%') Modifiers |= ModifierKeys.Alt;
            else if (code[index] == '+') Modifiers |= ModifierKeys.Shift;
            else break;
        }

        string key = code.Substring(index);
        // Needs at least one character between the braces, so "{}" falls into the error branch
        // below.
        if (key.Length > 2 && key[0] == '{' && key[key.Length - 1] == '}')
        {
            Key = ExcelCodeToSpecialKeyLabel(key.Substring(1, key.Length - 2));
            // The dictionary lookup is case-sensitive, so "{f2}" is not found and ends as an error
            // unless it is an escaped key.
            if (SpecialKeys.TryGetValue(Key, out SpecialKey specialKey))
                IsError |= !ValidateSpecialKey(Modifiers, specialKey);
            else
                IsError |= !EscapedKeys.Contains(Key);
        }
        else if (key.Length == 1)
        {
            // An upper-case letter carries Shift, a lower-case one is stored upper-cased.
            if (char.IsUpper(key[0]))
                Modifiers |= ModifierKeys.Shift;
            // For example "^a" gives Key "A" with Ctrl only, while "^A" gives Key "A" with Ctrl
            // and Shift.
            Key = key.ToUpper();
        }
        else
        {
            // Longer unbraced text, or nothing at all after the modifiers as in "^+", is kept for
            // display but marked as an error.
            Key = key;
            IsError = true;
        }

        IsError |= Modifiers == ModifierKeys.None;//any key must have at least one modifier
    }

    public ExcelKeys(ModifierKeys modifiers, KeyLabel key)
    {
        IsError = false;
        Modifiers = modifiers;
        Code = null;

        // A null or empty label leaves Code null, so the result counts as empty rather than as an
        // error.
        if (key == null || key == "")
        {
            Key = null;
            IsError = false;//empty/null is allowed
            return;
        }

        Key = key == " " ? "SPACE" : key.ToUpper();

        bool isSpecialKey = SpecialKeys.TryGetValue(Key, out SpecialKey specialKey);

        bool isSpecialCode = isSpecialKey || EscapedKeys.Contains(Key);

        if(isSpecialCode)
        {
            // Special and escaped keys keep Shift in the prefix, e.g. Ctrl+Shift+F2 gives
            // "^+{F2}".
            Code = ModifiersToShortcutPrefix(Modifiers) + SpecialKeyLabelToExcelCode(Key);

            if (isSpecialKey)
                IsError |= !ValidateSpecialKey(modifiers, specialKey);
        }
        else if(key.Length > 1)
        {
            // Code stays null here, so such a value reports both IsError and IsEmpty.
            IsError = true;//only one char is allowed

        }
        else//normal key
        {
            // A letter with Shift is written upper-case without "+", matching how the parser reads
            // it back: Ctrl+Shift+"a" gives "^A". A key without a case difference, such as "1",
            // keeps Shift: Ctrl+Shift+"1" gives "^+1".
            string lower = key.ToLower();

            //if shift is pressed, 'key' is already capitalised, so only remove shift
            if (Key != lower && modifiers.HasFlag(ModifierKeys.Shift))
            {
                modifiers &= ~ModifierKeys.Shift;
                key = Key;
            }
            else key = lower;

            Code = ModifiersToShortcutPrefix(modifiers) + key;
        }

        IsError |= Modifiers == ModifierKeys.None;//any key must have at least one modifier
    }

    public bool MatchesKeyEvent(KeyEventArgs e)
    {
        // The event must carry at least one modifier and must not be the Shift or Control key
        // itself.
        if(IsEmpty || IsError) return false;

        if( e.KeyCode == Keys.ShiftKey ||
            e.KeyCode == Keys.ControlKey ||
            e.KeyCode == Keys.Alt||
            !(e.Shift||e.Control||e.Alt)) return false;

        // Ctrl and Alt are checked here directly; Shift is checked only through the KeyData
        // comparison below.
        if( Modifiers.HasFlag(ModifierKeys.Ctrl) != e.Control||
            Modifiers.HasFlag(ModifierKeys.Alt) != e.Alt||
            string.IsNullOrEmpty(Key)
            ) return false;

        // KeyData holds the key code plus the modifier flags, so it has to equal the full value
        // built by GetWindowsKeys.
        return e.KeyData == GetWindowsKeys();
    }

    public Keys GetWindowsKeys()
    {
        if(IsEmpty || IsError) return Keys.None;

        Keys windowsKey = Keys.None;

        if(Key.Length == 1)
        {
            char c = Key[0];
            // The character is passed lower-case unless Shift is set, so an upper-case letter is
            // only looked up when Shift is part of the shortcut.
            if (!Modifiers.HasFlag(ModifierKeys.Shift))//let windows handle shift-modifications
                c = char.ToLower(c);

            if (WinAPI.GetKeysFromChar(c, out Keys keyFromChar))
                windowsKey = keyFromChar;
        }
        else
        {
            if(SpecialKeys.TryGetValue(Key, out SpecialKey specialKey))
                windowsKey = specialKey.WinKey;
        }

        // Modifier flags are added only when a base key was found; otherwise the result stays
        // Keys.None.
        if(windowsKey != Keys.None)
        {
            if (Modifiers.HasFlag(ModifierKeys.Shift)) windowsKey |= Keys.Shift;
            if (Modifiers.HasFlag(ModifierKeys.Ctrl)) windowsKey |= Keys.Control;
            if (Modifiers.HasFlag(ModifierKeys.Alt)) windowsKey |= Keys.Alt;
        }

        return windowsKey;
    }

    public class ExcelKeysConverter : JsonConverter<ExcelKeys>
    {
        /// <summary>
        /// A null or empty JSON string yields an empty value through the parsing constructor.
        /// </summary>
        public override ExcelKeys Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new (reader.GetString());

        /// <summary>
        /// Writes the Code text, or "" for an empty value, which reads back as empty.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ExcelKeys value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Code ?? "");
    }

    // List from https://learn.microsoft.com/en-us/dotnet/api/system.windows.forms.keyboard.sendkeys?view=windowsdesktop-8.0#sending-special-characters
    static readonly string[] EscapedKeys = {"^", "%", "+", "~", "(", ")", "{", "}", "[", "]" };


    /// <summary>
    /// Pairs a label with its WinForms key and the group that controls validation and encoding.
    /// </summary>
    public record struct SpecialKey(Keys WinKey, KeyGroup Group);

    /// <summary>
    /// Declaration order matters: SpecialKeyLabelToExcelCode and ExcelCodeToSpecialKeyLabel treat
    /// NumPadNumbers and every later member as numeric-coded.
    /// </summary>
    public enum KeyGroup
    {
        General,
        FKeys1,
        FKeys2,
        NumPadNumbers,
        NumPadOther,
        Other,
    }

    /// <summary>
    /// Flag values allow any combination; None marks a shortcut that both constructors reject.
    /// </summary>
    [Flags]
    public enum ModifierKeys
    {
        None  = 0x0,
        Ctrl  = 0x1,
        Alt   = 0x2,
        Shift = 0x4,
    }

    /// <summary>
    /// Lists all seven non-empty combinations of Ctrl, Alt and Shift, the only ones a valid
    /// shortcut can have.
    /// </summary>
    public static readonly ModifierKeys[] AllModifiers = new[]
    {
        ModifierKeys.Ctrl,
        ModifierKeys.Alt,
        ModifierKeys.Shift,

        ModifierKeys.Ctrl  | ModifierKeys.Shift,
        ModifierKeys.Ctrl  | ModifierKeys.Alt,
        ModifierKeys.Alt   | ModifierKeys.Shift,
        ModifierKeys.Ctrl  | ModifierKeys.Alt | ModifierKeys.Shift
    };
    /// <summary>
    /// The default struct has a null Code, so it reports IsEmpty and not IsError.
    /// </summary>
    public static ExcelKeys Empty = new();

    //ExcelKey = 1 char or special key or {special key}

    static string ModifiersToShortcutPrefix(ModifierKeys modifiers)
    {
        // Always writes in the order Ctrl, Alt, Shift, so Ctrl+Shift gives "^+".
        StringBuilder sb = new();

        if (modifiers.HasFlag(ModifierKeys.Ctrl))  sb.Append('^');
        if (modifiers.HasFlag(ModifierKeys.Alt))   sb.Append('%');
        if (modifiers.HasFlag(ModifierKeys.Shift)) sb.Append('+');

        return sb.ToString();
    }

    public static string ModifiersToText(ModifierKeys modifiers)
    {
        // Each name ends with "+", so ToString can append the key directly, giving text such as
        // "Ctrl+Shift+Delete".
        StringBuilder sb = new();

        if (modifiers.HasFlag(ModifierKeys.Ctrl))  sb.Append("Ctrl+");
        if (modifiers.HasFlag(ModifierKeys.Alt))   sb.Append("Alt+");
        if (modifiers.HasFlag(ModifierKeys.Shift)) sb.Append("Shift+");

        return sb.ToString();
    }

    public override bool Equals(object obj)
    {
        // Any non-ExcelKeys object, including null, is unequal.
        if(obj is ExcelKeys other) return this == other;
        else return false;
    }

    public bool Equals(ExcelKeys other) => this == other;

    /// <summary>
    /// Compares the Code text only, so two values with an error are never equal, not even a value
    /// with itself, while two empty values are equal. Codes with the same modifiers in a different
    /// order, such as "+^{F2}" and "^+{F2}", are unequal.
    /// </summary>
    public static bool operator ==(ExcelKeys a, ExcelKeys b)
        => !a.IsError && !b.IsError && a.Code == b.Code;

    public static bool operator !=(ExcelKeys a, ExcelKeys b) => !(a == b);

    /// <summary>
    /// Hashes the same Code text that equality compares, with null treated as "".
    /// </summary>
    public override int GetHashCode()
        => (Code ?? "").GetHashCode();
}
