/*
 * Turns one compact argument code from a function's syntax into an argument description. Trailing
 * marker characters set the array and value type. A {…} key links the argument to a value list,
 * and a trailing digit gives the index of a repeated argument. The value lists are read once from
 * an embedded resource when the type is first used. ValueList, and UnitList for CONVERT, turn the
 * argument's current value into a description and can replace a skipped argument's value with a
 * default or added value. FunctionSyntax creates these objects and renumbered copies of them, and
 * LocalName maps the invariant name to the user's locale by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    class FunctionArgument
    {
        #region Private Static Data

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType!);
        /// <summary>
        /// Value lists keyed by their full resource name including the braces, which is the text up
        /// to and including '}' in an argument code; filled only by the static constructor.
        /// </summary>
        private static readonly Dictionary<string, ValueList> Data = new();
        /// <summary>
        /// Shared descriptor for CONVERT's unit arguments, built from the two "{convert}" resource
        /// entries rather than stored in Data.
        /// </summary>
        private static UnitList Units;

        /// <summary>
        /// A list code reads value~description|value~description: pairs are split on PairSplitChar,
        /// then each pair on ValueSplitChar.
        /// </summary>
        const char PairSplitChar = '|';
        const char ValueSplitChar = '~';

        /// <summary>
        /// Common contract of ValueList and UnitList: Describe may rewrite the value by ref (to a
        /// default or added value) and returns its description or null.
        /// </summary>
        interface IValueDescriptor
        {
            public LocalString? Describe(ref object? value, ArgumentState state);
            public bool IsImportant { get; }
            public ExcelValueType ValueType { get; }
        }

        //
        // Hard-coded labels for Excel functions and their arguments.
        // Values come from FunctionArgument.resources binary file that is embedded in this DLL.
        //

        static FunctionArgument()
        {
            // If the stream is missing, the exception escapes the static constructor, so every
            // later use of FunctionArgument fails with a TypeInitializationException.
            ResourceReader r = new ResourceReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("FunctionArgument.resources") ?? throw new UnexpectedException("Resource FunctionArgument.resources not found."));
            IDictionaryEnumerator e = r.GetEnumerator();
            Units = new UnitList();
            while (e.MoveNext())
            {
                string key = (string)e.Key;
                string value = e.Value as string ?? "";
                // The two CONVERT entries feed the unit list; every other key becomes a value
                // list, and Dictionary.Add throws if a key repeats.
                if (key == "unit{convert}")
                    Units.InitUnits(value);
                else if (key == "prefix{convert}")
                    Units.InitPrefixes(value);
                else
                    Data.Add(key, new ValueList(key, value));
            }
        }

        #endregion Private Static Data

        #region Private Nested ValueList Class

        /// <summary>
        /// Maps the allowed literal values of one argument to descriptions and records at most one
        /// default value (suffix '!') and one added value (suffix '+').
        /// </summary>
        class ValueList : IValueDescriptor
        {
            public bool IsImportant { get; }
            public bool IsFunctionName { get; }
            /// <summary>
            /// Boolean or Number only when every non-empty, non-error value parsed as that type;
            /// mixed or text lists, and lists of only errors or blanks, report Unknown.
            /// </summary>
            public ExcelValueType ValueType => _type switch
            {
                TypeCode.Boolean => ExcelValueType.Boolean,
                TypeCode.Double => ExcelValueType.Number,
                _ => ExcelValueType.Unknown
            };

            public ValueList(string id, string code)
            {
                // Id suffix flags: '?}' marks an argument that is not important, and '$}' or '$?}'
                // keeps values case-sensitive; FunctionSyntax uses IsImportant to decide how many
                // arguments are still needed.
                IsImportant = !id.EndsWith("?}");
                _caseSensitive = id.EndsWith("$}") || id.EndsWith("$?}"); //do not uppercase values when processing
                IsFunctionName = id.StartsWith("function_num", StringComparison.Ordinal) || id == "aggregation{fcast}";

                string[] pairs = code.Split(PairSplitChar);
                foreach (string pair in pairs)
                {
                    string[] values = pair.Split(ValueSplitChar);
                    string value = values[0];

                    //"+" marks the value added by default, "!" marks the default value
                    bool add = value.EndsWith("+");
                    // '+' is stripped before the '!' check, so a value carries both markers only
                    // in the order "!+"; "5+!" would leave "5+" as plain text.
                    if (add) value = value.Substring(0, value.Length - 1);

                    object key;
                    bool def;
                    // An empty value becomes the default with key "", which KeyToValue turns into
                    // null, meaning the argument is left out.
                    if (value == "")
                    {
                        key = value;
                        def = true;
                    }
                    else
                    {
                        CVErr err = CVErrHelpers.FromString(value, App.Excel.InvariantLocale);
                        // A trailing '!' means default only when the whole value does not already
                        // parse as an error, so an error literal ending in '!' keeps it.
                        def = value.EndsWith("!") && err == CVErr.None;
                        if (def)
                        {
                            value = value.Substring(0, value.Length - 1);
                            err = CVErrHelpers.FromString(value, App.Excel.InvariantLocale);
                        }
                        // Values that parse as errors are keyed by their integer error code.
                        if (err == CVErr.None)
                        {
                            TypeCode type = TypeCode.Object;
                            // Values starting with '&' are placeholders resolved by KeyToValue and
                            // stay strings; others are typed as bool, then invariant double, else
                            // upper-cased text unless case-sensitive.
                            if (!value.StartsWith("&"))
                            {
                                if (bool.TryParse(value, out _))
                                    type = TypeCode.Boolean;
                                else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                    type = TypeCode.Double;
                                else if (!_caseSensitive)
                                    value = value.ToUpper(CultureInfo.InvariantCulture);
                            }
                            // The first typed value sets the list type, and any later mismatch
                            // degrades it to Object; values 1 and 2 keep Double, while TRUE and 1
                            // give Object.
                            _type = _type == TypeCode.Empty || _type == type ? type : TypeCode.Object;
                            // The key is stored in typed form, so the value 1 is the double 1.0
                            // and matches only a double in Describe.
                            key = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                        }
                        else
                            key = (int)err;
                    }

                    // A second default or added marker throws; a repeated key throws from
                    // Dictionary.Add below.
                    if (def)
                    {
                        if (_default != null)
                            throw new UnexpectedException("Second default value detected in value list code " + code);
                        _default = key;
                    }
                    if (add)
                    {
                        if (_added != null)
                            throw new UnexpectedException("Second 'addded' value detected in value list code " + code);
                        _added = key;
                    }
                    _descriptions.Add(key, values[1]);
                }
            }

            /// <summary>
            /// Turns a stored key back into an argument value: "" becomes null (no value), and the
            /// two '&amp;' placeholders become the user's decimal and thousands separators.
            /// </summary>
            private object? KeyToValue(object key)
            {
                if (key is string s)
                {
                    if (s == "") return null;
                    if (s == "&decsep") return App.Excel.UserLocale[LocalePart.DecimalSeparator];
                    if (s == "&groupsep") return App.Excel.UserLocale[LocalePart.ThousandsSeparator];
                }
                return key;
            }

            /// <summary>
            /// Picks the key to describe: the added value for an added argument, else the default
            /// for a non-provided argument or a null value in an Object list, else the given value;
            /// the first two branches also overwrite value.
            /// </summary>
            public LocalString? Describe(ref object? value, ArgumentState state)
            {
                object? key = null;

                if (_added != null && state == ArgumentState.Added)
                {
                    value = KeyToValue(_added);
                    key = _added;
                }
                else if (_default != null && (state != ArgumentState.Provided || (value == null && _type == TypeCode.Object)))
                {
                    value = KeyToValue(_default);
                    key = _default;
                }
                else
                {
                    // Conversion failures keep the original value, so text that is not a number
                    // finds no description and returns null.
                    if (_type == TypeCode.Double && !(value is double))
                        value = ExcelValue.AsDouble(value, App.Excel.UserLocale) ?? value;
                    else if (_type == TypeCode.Boolean && !(value is bool))
                        value = ExcelValue.AsBoolean(value, App.Excel.UserLocale) ?? value;

                    // Empty text never gets a description, even when the list has an empty default
                    // key.
                    if (value as string == "")
                        return null;

                    // Text lists were stored upper-cased unless case-sensitive, so the lookup
                    // upper-cases the same way; typed lists look up the converted value directly.
                    if (_type == TypeCode.Object && !_caseSensitive)
                    {
                        key = value is string s ? s.ToUpper(CultureInfo.InvariantCulture) : value;
                    }
                    else
                        key = value;
                }

                // A missing key, an unknown key and a blank description all yield null rather than
                // an empty label.
                if (key == null || !_descriptions.TryGetValue(key, out string? s2) || string.IsNullOrWhiteSpace(s2)) return null;

                // For function-number lists the description is a function name, and Translation
                // maps it to the user-locale name, keeping the given name when the function has no
                // user-locale entry.
                return new LocalString { Value = s2, Translation = IsFunctionName ? (string name) => ExcelFunction.GetFunction(name, false).UserLocale?.Name ?? name : null };
            }

            #region Private Members

            readonly Dictionary<object, string> _descriptions = new();
            readonly TypeCode _type;
            readonly bool _caseSensitive;
            readonly object? _default, _added;

            #endregion Private Members
        }

        #endregion Private Nested ValueList Class

        #region Private Nested UnitList Class

        /// <summary>
        /// Describes CONVERT unit text by looking the unit up directly or after stripping a metric
        /// prefix, then joins the prefix label and the unit description.
        /// </summary>
        class UnitList : IValueDescriptor
        {
            readonly Dictionary<string, string> _units = new();
            readonly Dictionary<string, string> _prefixes = new();

            public bool IsImportant => false;
            public ExcelValueType ValueType => ExcelValueType.Unknown;

            public void InitUnits(string code) => InitDictionary(_units, code);
            public void InitPrefixes(string code) => InitDictionary(_prefixes, code);

            /// <summary>
            /// Same value~description|… format as ValueList, but keys stay case-sensitive strings;
            /// a repeated key throws.
            /// </summary>
            void InitDictionary(Dictionary<string, string> dic, string code)
            {
                string[] pairs = code.Split(PairSplitChar);
                foreach (string pair in pairs)
                {
                    string[] values = pair.Split(ValueSplitChar);
                    if (dic.ContainsKey(values[0]))
                        throw new UnexpectedException("Duplicate unit or prefix " + values[0]);
                    dic.Add(values[0], values[1]);
                }
            }

            public LocalString? Describe(ref object? value, ArgumentState state)
            {
                // Only non-blank text is described; any other value returns null, and value itself
                // is never changed here.
                if (value is not string key || string.IsNullOrWhiteSpace(key)) return null;

                // Removing '^' lets a caret power match the key written without it, e.g. "x^2" and
                // "x2".
                key = key.Replace("^", ""); //2^3 == 23
                string prefix = "";
                // Prefixes are tried only when the whole text is not a unit; the loop stops at the
                // first prefix the text starts with, even if the remainder is not a unit.
                if (!_units.ContainsKey(key))
                {
                    foreach (KeyValuePair<string, string> kv in _prefixes)
                        if (key.StartsWith(kv.Key))
                        {
                            //2cm3 ("cm3")
                            prefix = kv.Value;
                            key = key.Substring(kv.Key.Length);
                            break;
                        }
                }
                if (!_units.TryGetValue(key, out string? s) || string.IsNullOrWhiteSpace(s)) return null;

                if (prefix != "")
                {
                    string pow = "";
                    // For squared or cubed units, the description's first word is the power and
                    // its last word the unit, so the lowercased prefix fits between them; a prefix
                    // label "Kilo" with "Square Meter" gives pow "Square ", s "Meter" and finally
                    // "Square kilometer".
                    if (key.EndsWith("2") || key.EndsWith("3"))
                    {
                        string[] split = s.Split(' ');
                        pow = split.First() + ' '; //Square, Cubic
                        s = split.Last(); //Kilometers etc
                        prefix = prefix.ToLowerInvariant();
                    }

                    // Single-word and "per" descriptions are joined to the prefix in lower case;
                    // other multi-word descriptions follow the prefix after a space in their own
                    // case.
                    s = pow + prefix + (s.IndexOf(' ') < 0 || s.Contains(" per ") ? s.ToLowerInvariant() : ' ' + s);
                }

                // Unit labels are returned as is; the identity Translation does no locale mapping.
                return new LocalString { Value = s, Translation = static n => n };
            }
        }

        #endregion Private Nested UnitList Class

        public string Name { get; }
        public string PureName { get; }
        /// <summary>
        /// The digit suffix of a repeated argument, such as 1 in "number1"; 0 when the function
        /// lacks unlimited arguments or the name has no trailing 1–9 digit.
        /// </summary>
        public int NameIndex { get; }
        public ArgumentArrayType ArrayType { get; }
        public ExcelValueType ValueType { get; }
        public FunctionSyntax Syntax { get; }
        public bool IsFilteringCriteria { get; }
        /// <summary>
        /// Only arguments linked to a ValueList whose id lacks the '?}' suffix count as important;
        /// UnitList and undescribed arguments never do.
        /// </summary>
        public bool IsImportant => _descriptor?.IsImportant ?? false;

        readonly IValueDescriptor? _descriptor;

        /// <summary>
        /// Parses the code in three passes: marker characters from the right end, an optional
        /// {list} key, then a trailing index digit.
        /// </summary>
        public FunctionArgument(FunctionSyntax syntax, string text)
        {
            Syntax = syntax;

            ArrayType = ArgumentArrayType.SingleValue;
            ValueType = ExcelValueType.Unknown;

            int endIndex = text.Length;
            // Scans backward until the first non-marker character; a marker further left
            // overwrites one to its right, except that '+' after a '?' already read gives
            // InheritedIfPropagatingDown. Example: "ref~" gives Reference and name "ref".
            for (; endIndex > 0; --endIndex)
            {
                char c = text[endIndex - 1];

                if (c == '+')
                {
                    // "+?" becomes InheritedIfPropagatingDown only because the '?' has already
                    // been read.
                    if (ArrayType == ArgumentArrayType.Inherited)
                        ArrayType = ArgumentArrayType.InheritedIfPropagatingDown;
                    else
                        ArrayType = ArgumentArrayType.Array;
                }
                else if (c == '?')
                    ArrayType = ArgumentArrayType.Inherited;
                else if (c == '*')
                    ArrayType = ArgumentArrayType.CanBeArray;
                else if (c == '~')
                    ValueType = ExcelValueType.Reference;
                else if (c == '$')
                    ValueType = ExcelValueType.String;
                else if (c == '@')
                    ValueType = ExcelValueType.Range;
                else if (c == ':')
                    ValueType = ExcelValueType.Array;
                else if (c == '#')
                    ValueType = ExcelValueType.Number;
                else if (c == '&')
                    ValueType = ExcelValueType.Boolean;
                else if (c == '^')
                    ValueType = ExcelValueType.LambdaFunction;
                else
                    break;
            }
            text = text.Substring(0, endIndex);

            // CONVERT's unit arguments use the shared unit list instead of a {…} key.
            if (syntax.Function.Name == "CONVERT" && text.EndsWith("unit"))
                _descriptor = Units;
            else
            {
                // A '{' at index 0 is not taken as a list key; the key includes the name before
                // the brace, so "mode{x}" looks up "mode{x}" in Data.
                int iValue = text.IndexOf('{');
                if (iValue > 0)
                {
                    int iValueEnd = text.IndexOf('}', iValue);
                    if (iValueEnd < 0)
                        throw new UnexpectedException("Missing '}' in function argument code");
                    string key = text.Substring(0, iValueEnd + 1);
                    if (!Data.TryGetValue(key, out ValueList? vl))
                        throw new UnexpectedException("Unknown value list " + key);
                    _descriptor = vl;
                    // The list's value type is used only when no marker set one and the argument
                    // does not inherit its array shape.
                    if (ValueType == ExcelValueType.Unknown && ArrayType != ArgumentArrayType.Inherited && ArrayType != ArgumentArrayType.InheritedIfPropagatingDown)
                        ValueType = _descriptor.ValueType;

                    // Drops the brace section and keeps any text after it, so the name becomes the
                    // part before '{' plus the rest.
                    text = text.Substring(0, iValue) + (iValueEnd >= 0 && iValueEnd < text.Length - 1 ? text.Substring(iValueEnd+1) : "");
                }
            }
            endIndex = text.Length;
            // Only functions with unlimited arguments get indexed names; trailing digits 1–9 are
            // stripped, and a 0 stops the scan.
            if (syntax.Function.HasUnlimitedArguments)
                for (; endIndex > 0 && "123456789".IndexOf(text[endIndex - 1]) >= 0; --endIndex) ;
            Name = text;
            PureName = text.Substring(0, endIndex);
            IsFilteringCriteria = ArrayType == ArgumentArrayType.SingleValue && PureName == "criteria";
            // NameIndex takes only the first stripped digit: "value12" gives PureName "value" and
            // NameIndex 1.
            if (text.Length > 0 && endIndex < text.Length)
                NameIndex = text[endIndex] - '0';
        }

        /// <summary>
        /// Copies an argument for a repeated position, rebuilding Name from PureName and the new
        /// index (0 adds no digit) and sharing the descriptor and types.
        /// </summary>
        public FunctionArgument(FunctionArgument source, int nameIndex)
        {
            Syntax = source.Syntax;
            NameIndex = nameIndex;
            PureName = source.PureName;
            Name = PureName + (NameIndex > 0 ? NameIndex.ToString(CultureInfo.InvariantCulture) : "");
            ArrayType = source.ArrayType;
            ValueType = source.ValueType;
            IsFilteringCriteria = source.IsFilteringCriteria;

            _descriptor = source._descriptor;
        }

        public string LocalName()
        {
            // Without locale metadata the invariant name is shown.
            if (Syntax.Function.UserLocale == null || Syntax.Function.InvariantLocale == null)
                return Name;

            // Indexed arguments are looked up as their first instance ("value3" as "value1"); the
            // user-locale name at the same position then has every '1' replaced by the index
            // written in the user culture.
            string eng = NameIndex > 0 ? PureName + "1" : Name;
            int ix = Array.IndexOf(Syntax.Function.InvariantLocale.Args, eng);
            // Metadata that lacks the argument is treated as an internal error.
            if (ix < 0)
                throw new UnexpectedException($"Argument {eng} not found in metadata for function {Syntax.Function.Name}");
            string s = Syntax.Function.UserLocale.Args[ix];

            if (NameIndex > 0)
                s = s.Replace("1", NameIndex.ToString(App.Excel.UserLocale.Culture));

            return s;
        }

        /// <summary>
        /// Callers must pass a known state; value may be replaced, and description stays null when
        /// nothing applies.
        /// </summary>
        public void SetDefaultValueAndDescription(ref object? value, out ILocalString? description, ArgumentState state)
        {
            if (state == ArgumentState.Unknown)
                throw new UnexpectedException("Invalid argument state");

            description = null;
            // With a descriptor, every state goes to Describe; without one, only skipped Number
            // and Boolean arguments get a value (0.0 or false), and other cases keep value
            // unchanged.
            if (_descriptor != null)
                description = _descriptor.Describe(ref value, state);
            else if (state == ArgumentState.Skipped)
            {
                if (ValueType == ExcelValueType.Number) //useful default for bunch of funcs, when they won't calculate array of 0 size
                    value = 0.0;
                else if (ValueType == ExcelValueType.Boolean)
                    value = false;
            }
        }
    }
}
