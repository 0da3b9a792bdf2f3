// Stands in for Microsoft Excel (written over ClosedXML): add-in workbooks (.xlam) and their macros.
// An add-in workbook opens hidden: Workbooks["name.xlam"] finds it, Count and enumeration leave it out.
// Application.Run calls a macro of an open workbook; VBA cannot run here, so the VBA projects Excel can run
// are the ones stood in for in C# (VbaProjects). Application.OnKey keeps Excel's table of keys and the
// macros they run, in Excel's key codes (^ Ctrl, % Alt, + Shift, an upper-case letter with Shift, {NAME},
// {n} for a key code, ~ Enter); RunKey is what Excel's window does with a key pressed in it.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace ExcelStandIn
{
    public sealed partial class Application
    {
        internal readonly List<Workbook> AddIns = new List<Workbook>();
        private readonly Dictionary<Keys, string> _onKeys = new Dictionary<Keys, string>();

        private static bool IsAddInFile(string path) => string.Equals(Path.GetExtension(path), ".xlam", StringComparison.OrdinalIgnoreCase);

        /// <summary>Opens an add-in workbook, hidden, with the macros of its VBA project; one already open is kept.</summary>
        private Workbook OpenAddIn(string path)
        {
            var open = AddIns.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            XLWorkbook content;
            using (var stream = File.OpenRead(path)) // ClosedXML opens .xlam from a stream only
                content = new XLWorkbook(stream);
            var book = new Workbook(this, content, Path.GetFileName(path), path) { Macros = VbaProjects.Macros(Path.GetFileName(path)) };
            AddIns.Add(book);
            return book;
        }

        // ---- Run ----

        private static readonly Regex MacroName = new Regex(@"^(?:(?:'(?<book>(?:[^']|'')+)'|(?<book>[^'!]+))!)?(?<macro>.+)$");
        private static readonly Regex MacroArgument = new Regex(@"""(?<text>(?:[^""]|"""")*)""|(?<value>[^\s,""]+)");

        /// <summary>Runs a macro, "Book.xlam!Macro" or "Macro" (the active workbook's, else any open one's), with the
        /// arguments given, and returns what it returns.</summary>
        public object Run(object Macro = null, object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null,
            object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null,
            object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null,
            object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null,
            object Arg29 = null, object Arg30 = null)
        {
            var args = new List<object> { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15,
                Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 };
            while (args.Count > 0 && Xl.IsMissing(args[args.Count - 1])) args.RemoveAt(args.Count - 1);
            var m = MacroName.Match(Convert.ToString(Macro, CultureInfo.InvariantCulture) ?? "");
            return Call(m.Groups["book"].Success ? m.Groups["book"].Value.Replace("''", "'") : null, m.Groups["macro"].Value, args.ToArray());
        }

        private object Call(string bookName, string macro, object[] args)
        {
            var books = bookName != null
                ? Books.Concat(AddIns).Where(b => string.Equals(b.Name, bookName, StringComparison.OrdinalIgnoreCase))
                : new[] { _active }.Concat(Books).Concat(AddIns).Where(b => b != null);
            var run = books.Select(b => b.Macros.TryGetValue(macro, out var f) ? f : null).FirstOrDefault(f => f != null)
                ?? throw Xl.Error($"Cannot run the macro '{(bookName == null ? "" : bookName + "!")}{macro}'. The macro may not be available in this workbook or all macros may be disabled.");
            return run(args);
        }

        /// <summary>Runs a procedure as OnKey names it: a macro, or in single quotes a macro with its arguments,
        /// Book.xlam!'Macro "text", 2'.</summary>
        private void RunProcedure(string procedure)
        {
            var m = MacroName.Match(procedure);
            string book = m.Groups["book"].Success ? m.Groups["book"].Value.Replace("''", "'") : null, call = m.Groups["macro"].Value;
            if (!(call.Length > 1 && call.StartsWith("'") && call.EndsWith("'")))
            {
                Call(book, call, new object[0]);
                return;
            }
            call = call.Substring(1, call.Length - 2).Replace("''", "'").Trim();
            int space = call.IndexOf(' ');
            string macro = space < 0 ? call : call.Substring(0, space), rest = space < 0 ? "" : call.Substring(space + 1).Trim();
            var args = new List<object>();
            foreach (Match a in MacroArgument.Matches(rest))
            {
                if (a.Groups["text"].Success) args.Add(a.Groups["text"].Value.Replace("\"\"", "\""));
                else if (double.TryParse(a.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) args.Add(d);
                else if (bool.TryParse(a.Groups["value"].Value, out bool b)) args.Add(b);
                else throw Xl.Error($"Cannot run the macro '{procedure}'.");
            }
            Call(book, macro, args.ToArray());
        }

        // ---- OnKey ----

        /// <summary>With a procedure, the key runs it ("" does nothing); without one, the key does what Excel does.</summary>
        public void OnKey(string Key, object Procedure = null)
        {
            if (!TryParseKey(Key, out var keys)) throw Xl.Error("Method 'OnKey' of object '_Application' failed");
            if (Xl.IsMissing(Procedure)) _onKeys.Remove(keys);
            else _onKeys[keys] = Convert.ToString(Procedure, CultureInfo.InvariantCulture);
        }

        /// <summary>The procedure OnKey set for a key code, or null when the key does what Excel does.</summary>
        public string KeyProcedure(string key) => TryParseKey(key, out var keys) && _onKeys.TryGetValue(keys, out var p) ? p : null;

        /// <summary>A key pressed in Excel's window: runs the procedure OnKey set for it. False when Excel handles the
        /// key itself.</summary>
        public bool RunKey(Keys keyData)
        {
            if (!_onKeys.TryGetValue(keyData, out var procedure)) return false;
            if (procedure != "") RunProcedure(procedure);
            return true;
        }

        /// <summary>The key and modifiers that a key code stands for.</summary>
        public static Keys KeyOf(string code) => TryParseKey(code, out var keys) ? keys : throw new ArgumentException($"Not a key code: {code}");

        private static readonly Dictionary<string, Keys> KeyNames = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            ["BACKSPACE"] = Keys.Back, ["BS"] = Keys.Back, ["BREAK"] = Keys.Pause, ["CAPSLOCK"] = Keys.Capital, ["CLEAR"] = Keys.Clear,
            ["DELETE"] = Keys.Delete, ["DEL"] = Keys.Delete, ["DOWN"] = Keys.Down, ["END"] = Keys.End, ["ENTER"] = Keys.Return,
            ["ESCAPE"] = Keys.Escape, ["ESC"] = Keys.Escape, ["HELP"] = Keys.Help, ["HOME"] = Keys.Home, ["INSERT"] = Keys.Insert,
            ["LEFT"] = Keys.Left, ["NUMLOCK"] = Keys.NumLock, ["PGDN"] = Keys.Next, ["PGUP"] = Keys.Prior, ["RETURN"] = Keys.Return,
            ["RIGHT"] = Keys.Right, ["SCROLLLOCK"] = Keys.Scroll, ["TAB"] = Keys.Tab, ["UP"] = Keys.Up,
        };

        // A US keyboard: the characters of each key, unshifted and shifted
        private const string Plain = "`1234567890-=[]\\;',./", Shifted = "~!@#$%^&*()_+{}|:\"<>?";
        private static readonly Keys[] CharKeys =
        {
            Keys.Oemtilde, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9, Keys.D0, Keys.OemMinus,
            Keys.Oemplus, Keys.OemOpenBrackets, Keys.OemCloseBrackets, Keys.OemPipe, Keys.OemSemicolon, Keys.OemQuotes, Keys.Oemcomma,
            Keys.OemPeriod, Keys.OemQuestion,
        };

        private static bool TryParseKey(string code, out Keys keys)
        {
            keys = Keys.None;
            if (string.IsNullOrEmpty(code)) return false;
            int i = 0;
            for (; i < code.Length - 1; i++)
            {
                if (code[i] == '^') keys |= Keys.Control;
                else if (code[i] == '%') keys |= Keys.Alt;
                else if (code[i] == '+') keys |= Keys.Shift;
                else break;
            }
            string key = code.Substring(i);
            if (key == "~") return Add(ref keys, Keys.Return);
            if (key.Length == 1) return TryCharKey(key[0], ref keys);
            if (key.Length < 3 || key[0] != '{' || key[key.Length - 1] != '}') return false;
            key = key.Substring(1, key.Length - 2);
            if (key.Length == 1) return TryCharKey(key[0], ref keys);
            if (KeyNames.TryGetValue(key, out var named)) return Add(ref keys, named);
            if (key.Length > 1 && (key[0] == 'F' || key[0] == 'f') && int.TryParse(key.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int f) && f >= 1 && f <= 15)
                return Add(ref keys, Keys.F1 + f - 1);
            if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int keyCode) && keyCode > 0 && keyCode < 255)
                return Add(ref keys, (Keys)keyCode);
            return false;
        }

        private static bool TryCharKey(char c, ref Keys keys)
        {
            if (c >= 'a' && c <= 'z') return Add(ref keys, Keys.A + (c - 'a'));
            if (c >= 'A' && c <= 'Z') return Add(ref keys, Keys.A + (c - 'A') | Keys.Shift);
            if (c == ' ') return Add(ref keys, Keys.Space);
            if (Plain.IndexOf(c) >= 0) return Add(ref keys, CharKeys[Plain.IndexOf(c)]);
            if (Shifted.IndexOf(c) >= 0) return Add(ref keys, CharKeys[Shifted.IndexOf(c)] | Keys.Shift);
            return false;
        }

        private static bool Add(ref Keys keys, Keys key)
        {
            keys |= key;
            return true;
        }
    }

    /// <summary>The VBA projects Excel can run here, by the file name of their workbook.</summary>
    internal static class VbaProjects
    {
        public static IReadOnlyDictionary<string, Func<object[], object>> Macros(string fileName) =>
            string.Equals(fileName, IxnoLorXlam.FileName, StringComparison.OrdinalIgnoreCase)
                ? new IxnoLorXlam().Macros
                : new Dictionary<string, Func<object[], object>>();

        /// <summary>VBA's "Wrong number of arguments" when a macro is called with other than its parameters.</summary>
        public static object[] Expect(object[] args, int count) =>
            args.Length == count ? args : throw new COMException("Wrong number of arguments or invalid property assignment", unchecked((int)0x800A01C2));
    }
}
