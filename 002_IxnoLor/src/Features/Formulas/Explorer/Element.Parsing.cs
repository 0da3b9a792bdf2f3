using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Lormevia.Common;
using log4net;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// Parsing of a formula into elements, the ranges and values of the elements, and their display.
    /// </summary>
    internal partial class Element
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ISheetContext _parsingContext;
        private FormulaStyle _parsingStyle;

        public IReadOnlyList<Element> Children => _children;

        public Element Parent => _parent;

        public bool IsHidden { get; private set; }

        /// <summary>
        /// A child takes the parsing context and style of its parent; a root (null parent) must set
        /// them itself.
        /// </summary>
        private Element(Element parent)
        {
            _parent = parent;
            if (parent != null)
            {
                _parsingContext = parent._parsingContext;
                _parsingStyle = parent._parsingStyle;
            }
        }

        #region Equality

        /// <summary>
        /// Elements are equal when they stand at the same place of equal formulas, so that the
        /// elements of a rebuilt model find the nodes of the old one.
        /// </summary>
        public bool Equals(Element other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // The parent is compared by this same method, so equality reaches up to the root.
            return _index == other._index && _formula == other._formula && Equals(_parent, other._parent);
        }

        public override bool Equals(object obj) => Equals(obj as Element);

        /// <summary>
        /// The parent is left out of the hash; equal elements still hash alike, as their formula
        /// and index are equal.
        /// </summary>
        public override int GetHashCode() => unchecked((_formula?.GetHashCode() ?? 0) * 31 + _index);

        #endregion Equality

        #region Parse

        // characters after which + and - are signs, not operators
        private const string OperatorChars = "+-*/^&=<>(:,;{";

        /// <summary>
        /// A name, optional spaces, then "(". The match length minus one is the bracket's index;
        /// group 1 is the name.
        /// </summary>
        private static readonly Regex FunctionStart = new Regex(@"^([A-Za-z_\\][\w\.]*)\s*\(", RegexOptions.Compiled);
        private static readonly Regex NameRegex = new Regex(@"^[A-Za-z_\\][\w\.\?\\]*$", RegexOptions.Compiled);
        /// <summary>
        /// Text ending in a number and E, where the number is not the tail of a word or reference:
        /// "2*1E" matches, so the + of "2*1E+3" is part of the number.
        /// </summary>
        private static readonly Regex ExponentEnd = new Regex(@"(^|[^\w\.\$])[0-9]+(\.[0-9]*)?[eE]$", RegexOptions.Compiled);

        /// <summary>
        /// Parses <paramref name="formula"/>, the text of this element, whose place in the parent's
        /// formula is <paramref name="position"/> (null when the text is not written in the
        /// parent's formula: 3D sheets, added arguments, defined names, validation).
        /// </summary>
        private void Parse(string formula, int? position, Separator[] separators,
            Dictionary<string, Element> variables, FormulaType type, bool isRolledUpMinus)
        {
            // A null formula parses as an empty constant.
            _formula = formula ?? "";
            _info.IsExplicit = position.HasValue;
            if (position.HasValue)
                _position = new StringPart(position.Value, _formula.Length);
            _info.IsRolledUpMinusInAddSubtract = isRolledUpMinus;

            // Children's positions count from the start of _formula, so the trimmed span is kept
            // and not cut away.
            int start = 0, end = _formula.Length;
            while (start < end && char.IsWhiteSpace(_formula[start])) start++;
            while (end > start && char.IsWhiteSpace(_formula[end - 1])) end--;
            _formulaTrim = new StringPart(start, end - start);
            string text = _formula.Substring(start, end - start);
            var locale = _parsingStyle.Locale;

            // Empty text is an empty constant.
            if (type == FormulaType.Constant || text.Length == 0)
            {
                ParseConstant(text);
                return;
            }

            // Null separators means every operator kind may split the text.
            separators ??= RegularSeparators(locale);

            // A whole reference stays one element: A1:B2, Sheet1:Sheet3!A1, A:A
            if (TryParseReference(text))
                return;

            // the minus of a sum negates its whole operand, even one with a higher operator: 1-4^2
            if (isRolledUpMinus && text[0] == '-' && !Regex.IsMatch(text, locale.FloatNumberRegexPattern))
            {
                _info.IsUnaryMinus = true;
                _info.IsValueExpression = true;
                // The child starts after the minus; its offset is start + 1.
                NewChild(text.Substring(1), start + 1, separators, variables, type);
                return;
            }

            // The first separator that splits the text at its top level decides the expression
            // kind. Each operand is parsed only with the kinds above it.
            foreach (var separator in separators)
            {
                // a sign binds tighter than the operators above, looser than the range operators
                if (separator.Kind >= ExpressionKind.RangeUnion && (text[0] == '-' || text[0] == '+'))
                    break;
                var parts = Split(text, separator, locale);
                if (parts.Count > 1)
                {
                    _info.ExpressionKind = separator.Kind;
                    // Range operators give references, not values.
                    _info.IsValueExpression = separator.Kind < ExpressionKind.RangeUnion;
                    var higher = separators.Where(s => s.Kind > separator.Kind).ToArray();
                    for (int i = 0; i < parts.Count; i++)
                    {
                        var (s, e, minus) = parts[i];
                        // Offsets of children are relative to this element's _formula, so start is
                        // added to the part's start.
                        var c = NewChild(text.Substring(s, e - s), start + s, higher, variables, type, minus);
                        if (i < parts.Count - 1)
                            c._info.NextSeparator = separator;
                    }
                    return;
                }
            }

            // No operator at the top level: the text is a single operand.
            ParseOperand(text, start, variables, type);
        }

        /// <summary>
        /// The operands of an expression of the separator's kind at the top level of the text, as
        /// (start, end, isRolledUpMinus); a minus of a sum stays with the operand after it.
        /// </summary>
        private static List<(int start, int end, bool minus)> Split(string text, Separator separator, ExcelLocale locale)
        {
            var parts = new List<(int, int, bool)>();
            int partStart = 0;
            bool partMinus = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Operators inside brackets or braces belong to an inner expression.
                if (c == '(' || c == '[' || c == locale.LeftBrace)
                {
                    // The loop's increment moves past the closing bracket.
                    i = ParsingHelpers.FindClosingBracket(text, i, locale);
                    continue;
                }
                // Strings and quoted sheet names are skipped whole.
                if (c == '"' || c == '\'')
                {
                    i = ParsingHelpers.FindClosingQuote(text, i);
                    continue;
                }
                // After a letter or digit, # is a spill mark (A1#), not the start of an error.
                if (c == '#' && (i == 0 || !char.IsLetterOrDigit(text[i - 1])) && ErrorAt(text, i, locale).Length > 0)
                {
                    // an error literal holds characters such as / and !
                    i += ErrorAt(text, i, locale).Length - 1;
                    continue;
                }

                // The operator is matched ordinally at i.
                string op = separator.Operators.FirstOrDefault(o => string.CompareOrdinal(text, i, o, 0, o.Length) == 0);
                if (op == null || !IsOperatorAt(text, i, op, separator.Kind))
                    continue;

                // A run of spaces is one intersection operator. "A1:B2  C1" splits into "A1:B2"
                // and "C1".
                if (separator.Kind == ExpressionKind.RangeIntersection)
                {
                    int j = i;
                    while (j < text.Length && text[j] == ' ') j++;
                    parts.Add((partStart, i, partMinus));
                    partStart = j;
                    partMinus = false;
                    i = j - 1;
                }
                else if (separator.Kind == ExpressionKind.Sum && op == "-")
                {
                    // The minus stays at the start of the next part, flagged. "1-4^2" splits into
                    // "1" and "-4^2", so Parse negates the whole of 4^2.
                    parts.Add((partStart, i, partMinus));
                    partStart = i;
                    partMinus = true;
                }
                else
                {
                    // The operator is left out of both parts; it remains in the gap text used for
                    // display.
                    parts.Add((partStart, i, partMinus));
                    partStart = i + op.Length;
                    partMinus = false;
                    i += op.Length - 1;
                }
            }
            // The last part is always added; a single part means no split.
            parts.Add((partStart, text.Length, partMinus));
            return parts;
        }

        private static readonly LocalePart[] ErrorParts = ((CVErr[])Enum.GetValues(typeof(CVErr)))
            .Where(e => e != CVErr.None).Select(e => e.AsLocalePart()).ToArray();

        /// <summary>
        /// Gives the locale's error text at i, ignoring case, or "" when there is none. Errors the
        /// locale does not name are skipped.
        /// </summary>
        private static string ErrorAt(string text, int i, ExcelLocale locale)
        {
            foreach (var part in ErrorParts)
            {
                var s = locale[part];
                if (s != null && string.Compare(text, i, s, 0, s.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return s;
            }
            return "";
        }

        private static bool IsOperatorAt(string text, int i, string op, ExpressionKind kind)
        {
            // p and n are the nearest non-space characters before and after the operator.
            int p = i - 1;
            while (p >= 0 && text[p] == ' ') p--;
            int n = i + op.Length;
            while (n < text.Length && text[n] == ' ') n++;
            switch (kind)
            {
                case ExpressionKind.Sum:
                    // a sign, not an operator, at the start or after another operator, and no
                    // operator in the exponent of a number (1E+3)
                    if (p < 0 || OperatorChars.IndexOf(text[p]) >= 0)
                        return false;
                    // For "1E+3", the text up to p is "1E", which matches, so the + is no
                    // operator.
                    return !ExponentEnd.IsMatch(text.Substring(0, p + 1));
                case ExpressionKind.RangeIntersection:
                    // a space between two operands
                    if (p < 0 || n >= text.Length)
                        return false;
                    // Before: the end of a reference, name, error, percentage or bracket. After:
                    // the start of a reference or bracket.
                    return (char.IsLetterOrDigit(text[p]) || ")$_'].!#%\"".IndexOf(text[p]) >= 0)
                        && (char.IsLetterOrDigit(text[n]) || "($_'[\\".IndexOf(text[n]) >= 0);
                default:
                    // Other binary operators need text on both sides, so a leading one is not
                    // split on.
                    return p >= 0 && n < text.Length;
            }
        }

        /// <summary>
        /// Order: array, number, then error or boolean. A quoted string gets no flag beyond
        /// IsConstant.
        /// </summary>
        private void ParseConstant(string text)
        {
            _info.IsConstant = true;
            var locale = _parsingStyle.Locale;
            if (text.Length == 0)
                return;
            if (text[0] == locale.LeftBrace)
                _info.IsConstantArray = true;
            else if (Regex.IsMatch(text, locale.FloatNumberRegexPattern))
                _info.IsConstantNumber = true;
            else if (text[0] != '"')
            {
                var error = CVErrHelpers.FromString(text, locale);
                if (error != CVErr.None)
                    _info.LocalePart = error.AsLocalePart();
                else if (ExcelValue.StringAsBoolean(text, locale) is { } b)
                    _info.LocalePart = b ? LocalePart.TrueValue : LocalePart.FalseValue;
            }
        }

        private bool TryParseReference(string text)
        {
            ExcelReference r;
            try
            {
                r = new ExcelReference(text, _parsingStyle, _parsingContext);
            }
            catch (UnexpectedException)
            {
                // Text the reference parser rejects is parsed further as an expression.
                return false;
            }
            if (string.IsNullOrEmpty(r.Name))
                return false;
            // what stands before ! is a location only as Excel writes one: quoted, or rebuilt the same (D5+Sheet2!B1 is a sum)
            if (!r.LocationPrefix.StartsWith("'") && r.ChangeLocation(_parsingContext) != r)
                return false;
            // #REF! counts as a reference only with a location in front of it: Sheet1!#REF!.
            bool isError = r.Name.StartsWith("#") && CVErrHelpers.FromString(r.Name, _parsingStyle.Locale) == CVErr.Ref;
            if (isError && !r.IncludesLocation)
                return false;
            // Anything else must be a valid grid reference; a name such as Tax is not.
            if (!isError && !new GridReference(r.Name, _parsingStyle).IsValid)
                return false;

            _reference = r;
            _info.IsReference = true;
            _info.IsGridReference = true;
            _info.IsIntersheetReference = r.IsInterSheet(_parsingContext);
            if (r.Is3D)
                Parse3DReference();
            return true;
        }

        private void ParseOperand(string text, int start, Dictionary<string, Element> variables, FormulaType type)
        {
            var locale = _parsingStyle.Locale;
            char first = text[0];

            // constants
            if (first == '"' && ParsingHelpers.FindClosingQuote(text, 0) == text.Length - 1
                || first == locale.LeftBrace && ParsingHelpers.FindClosingBracket(text, 0, locale) == text.Length - 1
                || Regex.IsMatch(text, locale.FloatNumberRegexPattern)
                || first == '#' && CVErrHelpers.FromString(text, locale) != CVErr.None
                || ExcelValue.StringAsBoolean(text, locale) != null)
            {
                ParseConstant(text);
                return;
            }

            // Operands of a sign, spill or percentage are split only by range operators, so
            // "-A1:B2" negates the whole range.
            var rangeSeparators = RegularSeparators(locale).Where(s => s.Kind >= ExpressionKind.RangeUnion).ToArray();

            // unary operators
            if (first == '-' || first == '+' || first == '@')
            {
                // @ asks for implicit intersection and leaves the operand a reference.
                _info.IsUnaryMinus = first == '-';
                _info.IsImplicitIntersectionOperator = first == '@';
                _info.IsValueExpression = first != '@';
                NewChild(text.Substring(1), start + 1, rangeSeparators, variables, type);
                return;
            }

            // a spilled range: A1#
            if (text.EndsWith("#") && text.Length > 1)
            {
                // "A1#" gets the child "A1"; a lone "#" is not a spill.
                _info.IsSpillRangeReference = true;
                _info.IsReference = true;
                NewChild(text.Substring(0, text.Length - 1), start, rangeSeparators, variables, type);
                return;
            }

            // a percentage: A1%
            if (text.EndsWith("%") && text.Length > 1)
            {
                _info.IsValueExpression = true;
                NewChild(text.Substring(0, text.Length - 1), start, rangeSeparators, variables, type);
                return;
            }

            // (expression)
            if (first == '(')
            {
                // Only a bracket closing at the very end wraps the whole text. "(1)(2)" falls
                // through and is parsed as a call.
                int close = ParsingHelpers.FindClosingBracket(text, 0, locale);
                if (close == text.Length - 1)
                {
                    _info.IsValueExpression = true;
                    NewChild(text.Substring(1, text.Length - 2), start + 1, RegularSeparators(locale), variables, type);
                    return;
                }
            }

            // function call, or a call of a lambda: LAMBDA(x,x+1)(2), f(2)
            var m = FunctionStart.Match(text);
            // open is the bracket after the function's name. A text starting with "(" counts as a
            // bracketed callee.
            int open = m.Success ? m.Length - 1 : (first == '(' ? 0 : -1);
            if (open >= 0 && text.EndsWith(")"))
            {
                int close = ParsingHelpers.FindClosingBracket(text, open, locale);
                // A name that is a LET or LAMBDA variable is called as a lambda, not as a
                // function.
                if (close == text.Length - 1 && m.Success && !(variables != null && variables.ContainsKey(m.Groups[1].Value)))
                {
                    ParseFunction(text, start, m.Groups[1].Value, open, variables, type);
                    return;
                }
                // the callee is everything before the last bracketed argument list
                int lastOpen = LastTopLevelOpen(text, locale);
                // "LAMBDA(x,x+1)(2)" has its last top-level "(" at 13, so the callee is
                // "LAMBDA(x,x+1)" and 2 is the argument.
                if (lastOpen > 0)
                {
                    _info.IsLambdaCall = true;
                    NewChild(text.Substring(0, lastOpen), start, RegularSeparators(locale), variables, type);
                    ParseArguments(text, start, lastOpen, variables, type, null);
                    return;
                }
            }

            // a variable of LET or LAMBDA
            if (variables != null && variables.TryGetValue(text, out var definition))
            {
                // The value and range are copied from the definition in ResolveValue.
                _info.VariableDefinition = definition;
                MarkAsDependentOnVariable(definition);
                return;
            }

            // a table reference: Table1[Column], [@Column]
            int bracket = text.IndexOf('[');
            // The bracket must close at the very end: Table1[Col] is one, Table1[Col]+1 is not.
            if (bracket >= 0 && text.EndsWith("]") && ParsingHelpers.FindClosingBracket(text, bracket, locale) == text.Length - 1)
            {
                _info.IsTableReference = true;
                _info.IsReference = true;
                return;
            }

            // a defined name, whose definition becomes the one child
            if (_parsingContext == null)
                return;
            try
            {
                var r = new ExcelReference(text, _parsingStyle, _parsingContext);
                if (!string.IsNullOrEmpty(r.Name) && NameRegex.IsMatch(r.Name))
                {
                    _reference = r;
                    string definitionText = _parsingContext.GetDefinedName(r);
                    if (definitionText != null)
                    {
                        _info.IsDefinedName = true;
                        // A definition starting with = is a formula, otherwise a constant. Its
                        // element has no position, as it is not written in this formula.
                        var body = definitionText.StartsWith("=") ? definitionText.Substring(1) : definitionText;
                        var c = NewChild(body, null, RegularSeparators(locale), null,
                            definitionText.StartsWith("=") ? FormulaType.Formula : FormulaType.Constant);
                        // A name counts as a reference when its definition is one.
                        _info.IsReference = c._info.IsReference;
                        _info.IsIntersheetReference = r.IsInterSheet(_parsingContext);
                    }
                }
            }
            catch (UnexpectedException)
            {
                // not a name: the text is evaluated as it is
            }
        }

        /// <summary>
        /// A bracketed expression: (A1,A2)
        /// </summary>
        private bool IsBracketed => _info.IsValueExpression && _children.Count == 1 && _formulaTrim.Length > 0 && _formula[_formulaTrim.Start] == '(';

        /// <summary>
        /// Gives -1 when there is no "(" at the top level.
        /// </summary>
        private static int LastTopLevelOpen(string text, ExcelLocale locale)
        {
            int last = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '(')
                {
                    last = i;
                    i = ParsingHelpers.FindClosingBracket(text, i, locale);
                }
                else if (c == '[' || c == locale.LeftBrace)
                    i = ParsingHelpers.FindClosingBracket(text, i, locale);
                else if (c == '"' || c == '\'')
                    i = ParsingHelpers.FindClosingQuote(text, i);
            }
            return last;
        }

        private void ParseFunction(string text, int start, string name, int open,
            Dictionary<string, Element> variables, FormulaType type)
        {
            // functions newer than the file format carry a prefix in invariant formulas
            string pureName = name;
            // "_xlfn._xlws." is tested first, so "_xlfn._xlws.SORT" loses the whole prefix.
            foreach (var prefix in new[] { "_xlfn._xlws.", "_xlfn.", "_xlws." })
                if (pureName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    pureName = pureName.Substring(prefix.Length);
            // Invariant names are looked up in upper case; local names as written.
            if (!_parsingStyle.IsLocal)
                pureName = pureName.ToUpperInvariant();

            _function = ExcelFunction.GetFunction(pureName, _parsingStyle.IsLocal);
            ParseArguments(text, start, open, variables, type, _function.Name);
        }

        /// <summary>
        /// Parses the arguments between the bracket at <paramref name="open"/> and the end of the
        /// text into children; LET and LAMBDA declare their variables for the arguments after.
        /// </summary>
        private void ParseArguments(string text, int start, int open, Dictionary<string, Element> variables, FormulaType type, string functionName)
        {
            var locale = _parsingStyle.Locale;
            // close is the final character, the bracket matching open.
            int close = text.Length - 1;
            var args = new List<(int s, int e)>();
            int argStart = open + 1;
            // "()" and "( )" have no arguments, not one skipped argument. "IF(A1,,2)" has three,
            // the middle one empty.
            if (text.Substring(argStart, close - argStart).Trim().Length > 0)
            {
                int i = argStart;
                while (true)
                {
                    int sep = ParsingHelpers.FindCharacter(text.Substring(0, close), locale.ListSeparator, i, locale);
                    if (sep < 0)
                    {
                        args.Add((i, close));
                        break;
                    }
                    args.Add((i, sep));
                    i = sep + 1;
                }
            }

            bool isLet = functionName == "LET";
            bool isLambda = functionName == "LAMBDA";
            // A new scope, so declarations do not reach past this call. Variable names ignore
            // case.
            var scope = (isLet || isLambda) ? new Dictionary<string, Element>(variables ?? new Dictionary<string, Element>(), StringComparer.OrdinalIgnoreCase) : variables;
            var separator = new Separator(ExpressionKind.None, locale, new[] { locale[LocalePart.ListSeparator] });
            Element declaration = null;
            for (int a = 0; a < args.Count; a++)
            {
                var (s, e) = args[a];
                string argText = text.Substring(s, e - s);
                bool isLast = a == args.Count - 1;
                // In LAMBDA, every argument but the last declares a parameter. In LET, the even
                // ones but the last are names. LET(x,1,y,x+1,x*y) declares x and y; x*y is the
                // body.
                bool declares = !isLast && (isLambda || isLet && a % 2 == 0);
                Element c;
                if (declares)
                {
                    // Parsed as a constant, so the name is not split or looked up, then unflagged
                    // so it is not evaluated.
                    c = NewChild(argText, start + s, null, null, FormulaType.Constant);
                    c._info.IsConstant = false;
                    c._info.IsVariableDeclaration = true;
                    if (isLambda)
                        scope[argText.Trim().TrimStart('[').TrimEnd(']')] = c;
                    declaration = c;
                }
                else
                {
                    c = NewChild(argText, start + s, RegularSeparators(locale), scope, type);
                    // The name is bound to its value only after the value is parsed, so x+1 in
                    // LET(x,1,x,x+1,x) sees the first x.
                    if (isLet && !isLast && declaration != null)
                        scope[declaration._formula.Trim()] = c;
                }
                // A blank argument is Skipped; ResolveValue later gives it the function's default.
                c._info.ArgumentState = argText.Trim().Length == 0 ? ArgumentState.Skipped : ArgumentState.Provided;
                if (!isLast)
                    c._info.NextSeparator = separator;
            }
        }

        #endregion Parse

        #region Process

        /// <summary>
        /// The validation formulas of the root cell become children of the root, not written in
        /// its formula.
        /// </summary>
        private void AddValidationElements()
        {
            var validation = _context.Validation;
            if (validation == null)
                return;
            var cell = _context.ActiveCell.Rectangle.Location;
            foreach (var formula in new[] { validation.Formula1, validation.Formula2 })
            {
                if (string.IsNullOrEmpty(formula))
                    continue;
                // validation keeps its formulas in the user's style, relative to the cell
                string f = formula.StartsWith("=") && validation.FormulaStyle != _parsingStyle
                    ? Model.TranslateFormula(formula, validation.FormulaStyle, FormulaType.Formula, _parsingContext, cell, _parsingStyle, cell)
                    : formula;
                // A null position means "not written in the root's formula"; BuildDisplay shows
                // such elements on their own.
                var c = f.StartsWith("=")
                    ? NewChild(f.Substring(1), null, RegularSeparators(_parsingStyle.Locale), null, FormulaType.Formula)
                    : NewChild(f, null, null, null, FormulaType.Constant);
                c._proInfo.IsValidationFormulaRoot = true;
            }
        }

        private string QualifiedReference()
        {
            // evaluated on the active sheet: a reference without a sheet is qualified with the
            // formula's sheet
            if (_reference.Sheet == "" && _reference.Book == "" && _parsingContext != null)
                return _reference.ChangeLocation(_parsingContext, null, _parsingContext.SheetName).Formula;
            return _reference.Formula;
        }

        private void ResolveRange()
        {
            try
            {
                object result = null;
                // Takes the range of the one child, so the child must be resolved first.
                if ((_info.IsDefinedName || IsBracketed) && _children.Count > 0)
                {
                    _range = _children[0]._range;
                    _info.IsReference |= _range != null;
                    return;
                }
                // 3D references are not evaluated here.
                if (_info.IsGridReference && !_reference.IsEmpty && !_reference.Is3D)
                    result = App.ExcelApp.Evaluate(QualifiedReference());
                else if (_info.IsTableReference)
                    result = App.ExcelApp.Evaluate(_formulaTrim.Length > 0 ? _formula.Substring(_formulaTrim.Start, _formulaTrim.Length) : _formula);
                else if (_info.ExpressionKind >= ExpressionKind.RangeUnion)
                    // the operands of a range operator stand as references
                    result = App.ExcelApp.Evaluate("=" + RewriteFormula(c => c._range != null
                        ? c._range.GetReference(_parsingStyle, _parsingContext).Formula
                        : c.ReconstructFormulaFromValue()));
                else if (_info.IsSpillRangeReference || _function != null && _function.ReturnType == ExcelValueType.Reference)
                {
                    // Lambdas are not evaluated.
                    if (_info.Lambda == LambdaState.None)
                        result = App.ExcelApp.Evaluate("=" + ReconstructFormulaFromValue());
                }
                // Only a Range result sets _range. An error on a reference becomes the text shown
                // as its location.
                if (result is Excel.Range range)
                {
                    _range = range;
                    _info.IsReference = true;
                }
                else if (result != null && result.IsError() && (_info.IsReference || _info.IsGridReference))
                    _rangeError = ExcelValue.AsDisplayString(result, FormulaStyle.InvariantA1, App.Excel.UserLocale, ExcelValueDisplayFormat.None);
            }
            catch (Exception ex)
            {
                log.Debug($"Cannot resolve the range of {_formula}", ex);
                // The message is shown in place of the location.
                _rangeError = ex.Message;
            }
        }

        private void ResolveValue()
        {
            // Declarations and lambdas carry no value.
            if (_info.IsVariableDeclaration || _info.Lambda != LambdaState.None)
                return;

            bool done = false;
            // The value stays null here; the default is filled in at the end.
            if (_info.ArgumentState == ArgumentState.Skipped || _info.ArgumentState == ArgumentState.Added)
            {
                _value = null;
                done = true;
            }
            else if (_info.VariableDefinition != null)
            {
                // The definition must be resolved before its uses.
                var d = _info.VariableDefinition;
                _value = d._value;
                _range = d._range;
                _proInfo.IsArray = d._proInfo.IsArray;
                _proInfo.IsEvaluationError = d._proInfo.IsEvaluationError;
                done = true;
            }
            else if (_info.IsReference && _range != null && !_info.IsDefinedName && _function == null
                     && (_children.Count == 0 || _info.ExpressionKind >= ExpressionKind.RangeUnion || IsBracketed))
            {
                // Several cells give the Value2 array; one cell gives its value. CountLarge also
                // counts ranges beyond int.
                _value = _range.CountLarge > 1L ? _range.Value2 : _range.SafeValue();
                done = true;
            }
            else if (EvaluateLocaleDependentFunction())
                done = true;

            if (!done)
            {
                string formula;
                if (_children.Count == 0)
                {
                    formula = _formulaTrim.Length > 0 ? _formula.Substring(_formulaTrim.Start, _formulaTrim.Length) : _formula;
                    if (_info.IsGridReference && !_reference.IsEmpty)
                        formula = QualifiedReference();
                }
                else
                    formula = ReconstructFormulaFromValue();

                // An empty constant is null without asking Excel.
                if (formula.Length == 0 && _info.IsConstant)
                    _value = null;
                else
                {
                    _value = _context.EvaluateFormula(formula, _info.IsConstant, _info.IsConstantNumber,
                        _proInfo.ArrayContextForPreciseEvaluation, out bool precise);
                    // Imprecision is signalled only for elements that must be rebuilt from their
                    // values.
                    if (!precise && MustBeReconstructed)
                        _context.SignalMaybeImprecise();
                }
            }

            if (_value is Excel.Range r)
                _value = r.SafeValue();
            // an array constant is an array, whatever its size; so are several areas
            _proInfo.IsArray |= _info.IsConstantArray || _info.IsReference && _range != null && _range.Areas.Count > 1;
            if (_value is Array array)
            {
                // A one-element array becomes its element: {5} gives 5.
                if (array.Length == 1)
                {
                    // foreach reads the element whatever the array's rank and lower bounds.
                    foreach (var v in array)
                        _value = v;
                }
                else
                    _proInfo.IsArray = true;
            }
            // an error value is a value; #REF!, #VALUE! and #NAME? are what a failed evaluation gives
            _proInfo.IsEvaluationError = !_proInfo.IsArray && ExcelValue.IsEvaluationError(_value);
            // Set only when nothing else set it: #N/A gives NA, other errors CellError.
            if (!_proInfo.IsArray && _value.IsError() && ExpectedValueType == ExcelValueType.Unknown)
                ExpectedValueType = _value.AsCVError() == CVErr.NA ? ExcelValueType.NA : ExcelValueType.CellError;

            // The second argument of FILTER, the include, gets a boolean filter.
            if (_parent?._function?.Name == "FILTER" && _index == 1)
                _booleanFilter = new BooleanFilter(_value);

            // Runs last, so skipped and added arguments end with the function's default.
            if (_functionArgument != null && _info.ArgumentState != ArgumentState.Unknown)
                _functionArgument.SetDefaultValueAndDescription(ref _value, out _valueDescription, _info.ArgumentState);
        }

        /// <summary>
        /// A reference of several cells whose value came out single was intersected implicitly
        /// with the formula's cell: its range narrows to that cell.
        /// </summary>
        private void ResolveRangeAfterValue()
        {
            // Only for several-cell references whose value came out single and that were not yet
            // narrowed.
            if (_range == null || _proInfo.IsArray || !_info.IsReference || _range.CountLarge <= 1L || _proInfo.AppliedIntersection)
                return;
            // With dynamic arrays, or outside a single-cell array, no implicit intersection takes
            // place.
            if (App.Excel.DynamicArrays || !IsDirectChildOfSingleCellArray())
                return;
            // Null when the formula's cell is not in line with the range.
            var cell = ParsingHelpers.ApplyImplicitIntersection(_range, _context.ActiveCell.Rectangle.Location);
            if (cell != null)
            {
                _range = cell;
                _proInfo.AppliedIntersection = true;
                _proInfo.DependsOnIntersection = true;
            }
        }

        /// <summary>
        /// Puts each group of children (the pairs of a LET, the validation formulas) under one
        /// new element that stands for the group.
        /// </summary>
        private void ProcessChildGroups()
        {
            if (_childGroups == null)
                return;
            foreach (var group in _childGroups.Groups)
            {
                // Members already moved under another element are skipped.
                var members = group.Members.Where(m => m._parent == this).ToList();
                if (members.Count == 0)
                    continue;
                // The head takes the place of the first member.
                int at = _children.IndexOf(members[0]);
                // The head copies the value member, or else the last member.
                var source = group.ValueMember ?? members.Last();
                var head = source.Clone(this, at);
                head._group = group;
                head._context = _context;
                head.InitProcessingVars();
                head.DisplayBold = source.DisplayBold;
                head._proInfo.IsInactiveCalcBranch = source._proInfo.IsInactiveCalcBranch;
                foreach (var m in members)
                {
                    _children.Remove(m);
                    m._parent = head;
                    m._index = head._children.Count;
                    head._children.Add(m);
                }
                _children.Insert(at, head);
                group.Head = head;
            }
            // Removing and inserting shifted the children. A LET of x,1,y,2,body becomes x,y,body,
            // numbered 0 to 2.
            for (int i = 0; i < _children.Count; i++)
                _children[i]._index = i;
        }

        /// <summary>
        /// The areas highlighted for the element: its own range, or else the ranges of the
        /// children that gave its result.
        /// </summary>
        private void ResolveRangeFinal()
        {
            HighlightAreas = new List<ColoredRange>();
            // The root has its own colour; every other element gets the precedents' colour.
            var color = new ExcelColor(_parent == null ? ExplorerOptions.HighlightColorRoot : ExplorerOptions.HighlightColorPrecedents, false, true);
            // Its own range, or else the ranges of the children that gave its result.
            IEnumerable<Excel.Range> ranges = _range != null
                ? new[] { _range }
                : (_applicableChildRanges ?? new HashSet<Element>()).Select(e => e._range).Where(r => r != null);
            foreach (var r in ranges)
            {
                try
                {
                    // Each area is highlighted on its own.
                    foreach (Excel.Range area in r.Areas)
                        HighlightAreas.Add(new ColoredRange(new FastRange(area), color));
                }
                catch (Exception ex)
                {
                    // A failing range is skipped; the others are still highlighted.
                    log.Debug("Cannot highlight a range", ex);
                }
            }
        }

        /// <summary>
        /// VALUETOTEXT and ARRAYTOTEXT as Excel computes them in the user's locale: strings plain
        /// (concise) or quoted (strict); null when the value is not known.
        /// </summary>
        private static object EvaluateValueToText(Element e)
        {
            // With no argument, the result is unknown.
            if (e._children.Count == 0)
                return null;
            var locale = App.Excel.UserLocale;
            // A second argument of 1 asks for the strict format.
            bool strict = e._children.Count > 1 && e._children[1]._value.AsDouble(locale) == 1d;
            var style = new FormulaStyle(false, true);
            var format = strict ? ExcelValueDisplayFormat.QuoteStrings : ExcelValueDisplayFormat.None;
            var value = e._children[0]._value;
            if (value is object[,] array)
            {
                // Arrays are computed here only for ARRAYTOTEXT.
                if (e._function.Name != "ARRAYTOTEXT")
                    return null;
                var sb = new StringBuilder();
                int rows = array.GetLength(0), cols = array.GetLength(1);
                // Arrays from Excel may start at 1, so the lower bounds are added to every index.
                int r0 = array.GetLowerBound(0), c0 = array.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // A separator goes before every value but the first. Strict: column and
                        // row separators, as {1,2;3,4}. Concise: list separator and space, as "1,
                        // 2, 3, 4".
                        if (sb.Length > 0 || r > 0 || c > 0)
                            sb.Append(strict ? (c == 0 ? locale.RowSeparator.ToString() : locale.ColumnSeparator.ToString()) : locale.ListSeparator + " ");
                        sb.Append(ExcelValue.AsDisplayString(array[r0 + r, c0 + c], style, locale, format));
                    }
                }
                return strict ? locale.LeftBrace + sb.ToString() + locale.RightBrace : sb.ToString();
            }
            // An array kept in another form is not computed.
            if (e._children[0]._proInfo.IsArray)
                return null;
            return ExcelValue.AsDisplayString(value, style, locale, format);
        }

        #endregion Process

        #region Display

        /// <summary>
        /// The children written in this element's formula, in their order there; a group stands
        /// for its members.
        /// </summary>
        private IEnumerable<Element> WrittenChildren =>
            _children.SelectMany(c => c._group != null ? c._children.AsEnumerable() : new[] { c })
                .Where(c => c._position.HasValue)
                .OrderBy(c => c._position.Value.Start).ThenBy(c => c._index);

        /// <summary>
        /// Rewrites the formula in <paramref name="style"/>, moved from <paramref name="fromLoc"/>
        /// to <paramref name="toLoc"/> (default: not moved), and sets every element's display
        /// formula and its place in the root's display formula.
        /// </summary>
        public void BuildDisplayFormula(FormulaStyle style, Point toLoc, Point fromLoc)
        {
            // default(Point) means "not moved": both locations are the same.
            if (fromLoc == default)
                fromLoc = toLoc;
            BuildDisplay(style, toLoc, fromLoc, 0);
        }

        private string BuildDisplay(FormulaStyle style, Point toLoc, Point fromLoc, int offset)
        {
            var written = WrittenChildren.ToList();
            string text;
            if (written.Count == 0)
                text = LeafDisplay(style, toLoc, fromLoc);
            else
            {
                var sb = new StringBuilder();
                int cur = 0;
                bool first = true;
                foreach (var c in written)
                {
                    // Taking the max with cur keeps overlapping children from repeating text.
                    int cs = Math.Max(c._position.Value.Start, cur);
                    // Only the first gap may hold the function's name.
                    sb.Append(GapDisplay(_formula.Substring(cur, cs - cur), style, first));
                    first = false;
                    // offset + sb.Length is where the child starts in the root's display formula.
                    sb.Append(c.BuildDisplay(style, toLoc, fromLoc, offset + sb.Length));
                    cur = Math.Max(cur, c._position.Value.End);
                }
                // The text after the last child, such as a closing bracket.
                sb.Append(GapDisplay(_formula.Substring(cur), style, false));
                text = sb.ToString();
            }

            DisplayFormula = text;
            // Only written elements and the root get a place in the root's display.
            DisplayPositionInRoot = _info.IsExplicit || _parent == null ? new StringPart(offset, text.Length) : default;

            // elements not written in the formula (defined names, 3D sheets, validation) show their own text
            foreach (var c in _children.SelectMany(c => c._group != null ? c._children.AsEnumerable() : new[] { c }).Where(c => !c._position.HasValue))
                c.BuildDisplay(style, toLoc, fromLoc, 0);
            // a group element spans its members
            foreach (var head in _children.Where(c => c._group != null && c._children.Count > 0))
            {
                // A group shows the display of its last member, the value.
                head.DisplayFormula = head._children.Last().DisplayFormula;
                var members = head._children.Where(m => m._position.HasValue).ToList();
                if (members.Count == 0)
                    continue;
                // The group spans from its first to its last written member.
                int s = members.Min(m => m.DisplayPositionInRoot.Start);
                int e = members.Max(m => m.DisplayPositionInRoot.End);
                head.DisplayPositionInRoot = new StringPart(s, e - s);
            }
            return text;
        }

        /// <summary>
        /// Text between the children: operators and argument separators, and a function's name.
        /// </summary>
        private string GapDisplay(string gap, FormulaStyle style, bool isFirst)
        {
            if (gap.Length == 0)
                return gap;
            var from = _parsingStyle.Locale;
            var to = style.Locale;
            // The name is translated only between local and invariant styles.
            if (isFirst && _function != null && !_function.IsUnknown)
            {
                var m = FunctionStart.Match(gap.TrimStart());
                if (m.Success)
                {
                    // at skips the leading spaces of the gap.
                    int at = gap.IndexOf(m.Groups[1].Value, StringComparison.Ordinal);
                    string name = style.IsLocal == _parsingStyle.IsLocal ? m.Groups[1].Value
                        : style.IsLocal ? _function.LocalName(to) : _function.Name;
                    gap = gap.Substring(0, at) + name + gap.Substring(at + m.Groups[1].Length);
                }
            }
            // The same locale, or the same list separator, leaves the gap unchanged.
            if (ReferenceEquals(from, to) || from.ListSeparator == to.ListSeparator)
                return gap;
            return gap.Replace(from.ListSeparator, to.ListSeparator);
        }

        private string LeafDisplay(FormulaStyle style, Point toLoc, Point fromLoc)
        {
            // Leading and trailing spaces are kept as written.
            string lead = _formula.Substring(0, _formulaTrim.Start);
            string text = _formula.Substring(_formulaTrim.Start, _formulaTrim.Length);
            string tail = _formula.Substring(_formulaTrim.End);
            var from = _parsingStyle.Locale;
            var to = style.Locale;

            if (_info.IsGridReference && !_reference.IsEmpty)
            {
                var r = _reference;
                string name = r.Name;
                // An error is written in the target locale.
                if (name.StartsWith("#") && CVErrHelpers.FromString(name, from, out LocalePart err) != CVErr.None)
                    name = to[err];
                else
                {
                    // Read relative to fromLoc and written relative to toLoc, so relative
                    // references move with the formula.
                    var gr = new GridReference(name, _parsingStyle, fromLoc);
                    if (gr.IsValid)
                        name = gr.ToName(style, toLoc);
                }
                text = r.LocationPrefix + name;
            }
            else if (_info.IsConstant && !ReferenceEquals(from, to))
            {
                // Booleans and errors are swapped whole; numbers and arrays character by
                // character.
                if (_info.LocalePart != LocalePart.None)
                    text = to[_info.LocalePart];
                else if (_info.IsConstantNumber || _info.IsConstantArray)
                    text = TranslateOutsideQuotes(text, from, to);
            }
            return lead + text + tail;
        }

        private static string TranslateOutsideQuotes(string text, ExcelLocale from, ExcelLocale to)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Strings are copied unchanged.
                if (c == '"')
                {
                    int close = ParsingHelpers.FindClosingQuote(text, i);
                    sb.Append(text, i, close - i + 1);
                    i = close;
                }
                else if (c == from.DecimalSeparator) sb.Append(to.DecimalSeparator);
                else if (c == from.ColumnSeparator) sb.Append(to.ColumnSeparator);
                else if (c == from.RowSeparator) sb.Append(to.RowSeparator);
                else if (c == from.LeftBrace) sb.Append(to.LeftBrace);
                else if (c == from.RightBrace) sb.Append(to.RightBrace);
                else if (ErrorAt(text, i, from) is { Length: > 0 } e && CVErrHelpers.FromString(e, from, out LocalePart part) != CVErr.None)
                {
                    sb.Append(to[part]);
                    i += e.Length - 1;
                }
                else
                {
                    // A run of letters is translated only when it is TRUE or FALSE in the source
                    // locale.
                    var word = Regex.Match(text.Substring(i), @"^[A-Za-z]+").Value;
                    if (word.Length > 0 && ExcelValue.StringAsBoolean(word, from) is { } b)
                    {
                        sb.Append(to.BoolValue(b));
                        i += word.Length - 1;
                    }
                    else
                        sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private void ResolveDisplayProperties(FormulaStyle style)
        {
            // A group shows its name. A validation formula is shown with its "=". The root keeps
            // its spaces.
            if (_group != null)
                DisplayElement = _group.Name;
            else if (_proInfo.IsValidationFormulaRoot)
                DisplayElement = "=" + DisplayFormula?.Trim();
            else
                DisplayElement = _parent == null ? DisplayFormula : DisplayFormula?.Trim();

            var info = new List<string>();
            if (_functionArgument != null)
                info.Add(_functionArgument.LocalName());
            if (_valueDescription != null && _valueDescription.ToLocal(style.IsLocal) is { Length: > 0 } description)
                info.Add(description);
            if (_proInfo.IsValidationFormulaRoot && _group == null)
                info.Add("data validation");
            DisplayInfo = string.Join(": ", info);

            var user = App.Excel.UserLocale;
            _valueDisplayFormat = ExcelValueDisplayFormat.QuoteStrings;
            // Declarations and lambdas show no value.
            if (_info.IsVariableDeclaration || _info.Lambda != LambdaState.None)
                DisplayValue = DisplayValueToolTip = "";
            else if (_value is object[,] array)
            {
                // The cell shows at most 10 values; the tool tip shows up to 200.
                DisplayValue = ArrayDisplay(array, style, 10);
                DisplayValueToolTip = ArrayDisplay(array, style, 200);
            }
            else
            {
                DisplayValue = ExcelValue.AsDisplayString(_value, style, user, _valueDisplayFormat);
                DisplayValueToolTip = ExcelValue.AsDisplayString(_value, style, user, ExcelValueDisplayFormat.QuoteStrings);
            }

            if (_range != null)
            {
                try
                {
                    // An address that cannot be read shows as empty.
                    DisplayLocation = _range.GetReference(style, _parsingContext).Formula;
                }
                catch (Exception ex)
                {
                    log.Debug("Cannot read the address of a range", ex);
                    DisplayLocation = "";
                }
            }
            else
                DisplayLocation = _rangeError ?? "";
        }

        private static string ArrayDisplay(object[,] array, FormulaStyle style, int max)
        {
            var locale = style.Locale;
            var sb = new StringBuilder();
            sb.Append(locale.LeftBrace);
            int rows = array.GetLength(0), cols = array.GetLength(1);
            int r0 = array.GetLowerBound(0), c0 = array.GetLowerBound(1);
            int n = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (r > 0 || c > 0)
                        sb.Append(c == 0 ? locale.RowSeparator : locale.ColumnSeparator);
                    // The separator is written before the "...". With max 10, a 3x4 array shows 10
                    // values, then ",...}".
                    if (++n > max)
                    {
                        sb.Append("...");
                        return sb.Append(locale.RightBrace).ToString();
                    }
                    sb.Append(ExcelValue.AsDisplayString(array[r0 + r, c0 + c], style, App.Excel.UserLocale, ExcelValueDisplayFormat.QuoteStrings));
                }
            }
            return sb.Append(locale.RightBrace).ToString();
        }

        #endregion Display

        #region ChildGroups

        /// <summary>
        /// Children shown together under one element: the name and value of each LET variable,
        /// the validation formulas of the root cell.
        /// </summary>
        internal class ChildGroups
        {
            internal class Group
            {
                public string Name { get; }
                public List<Element> Members { get; }
                /// <summary>The member whose value and range the group shows</summary>
                public Element ValueMember { get; }
                public Element Head { get; set; }

                public Group(string name, List<Element> members, Element valueMember)
                {
                    Name = name;
                    Members = members;
                    ValueMember = valueMember;
                }
            }

            public List<Group> Groups { get; } = new List<Group>();

            public static ChildGroups CreateValidationGroup(Element root)
            {
                var members = root._children.Where(c => c._proInfo.IsValidationFormulaRoot).ToList();
                if (members.Count == 0)
                    return null;
                var groups = new ChildGroups();
                // The group shows the first validation formula's value.
                groups.Groups.Add(new Group("Data validation", members, members[0]));
                return groups;
            }

            public static ChildGroups CreateForVariableDefinitions(Element let)
            {
                var groups = new ChildGroups();
                // Pairs stop before the last child, the LET's body: 5 children give (0,1) and
                // (2,3).
                for (int i = 0; i + 2 < let._children.Count; i += 2)
                {
                    var declaration = let._children[i];
                    var value = let._children[i + 1];
                    // Pairs not starting with a declaration are skipped.
                    if (!declaration._info.IsVariableDeclaration)
                        continue;
                    groups.Groups.Add(new Group(declaration._formula.Trim(), new List<Element> { declaration, value }, value));
                }
                return groups.Groups.Count > 0 ? groups : null;
            }
        }

        #endregion ChildGroups
    }
}
