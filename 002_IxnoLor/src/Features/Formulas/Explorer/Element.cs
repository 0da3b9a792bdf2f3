/*
 * Models an Excel formula as a tree of Element nodes and works out each node's range, value and
 * array behaviour. The constructor either classifies plain text as a constant or hands the text
 * after "=" to NewChild, and each child parses its own piece of the formula. Process must be
 * called on the root and runs three passes. PreProcess copies the shared processing context down
 * from each parent and sets function syntax and array context. ProcessCore pushes dependency flags
 * and child ranges up to the parent and resolves each node's range, chosen child and value.
 * Finally the root reads its own Excel range and value, then PostProcess runs on every node.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;
using Group = IxnoLor.Features.Formulas.Explorer.Element.ChildGroups.Group;
using ValType = Lormevia.Common.ExcelValueType;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// This class represents an Excel formula.
    /// </summary>
    internal partial class Element : ITreeItem<Element>, IChildItem<Element>, IEquatable<Element>, IElement, ISelectable, IHidable, IIndexedItem
    {
        #region Fields

        // from constructor
        private ParseInfo _info;
        /// <summary>
        /// A non-null function makes this node a call: IsFunction reports it, and PreProcess uses
        /// it to attach argument syntax to the children.
        /// </summary>
        private ExcelFunction _function;
        private ExcelReference _reference;
        /// <summary>
        /// The position in the parent's child list. NewChild sets it from the child count, and
        /// Clone takes it as a parameter.
        /// </summary>
        private int _index;
        private string _formula; // original formula
        /// <summary>
        /// The span of this node's text inside the enclosing formula. Children made by the 3D
        /// expansion get a null position, so RewriteFormula leaves them alone.
        /// </summary>
        private StringPart? _position;
        private StringPart _formulaTrim;  // of this._formula
        /// <summary>
        /// Changed only through the ExpectedValueType setter, which never lowers it.
        /// </summary>
        private ExcelValueType _expectedValueType;

        // from Process
        private ProcessInfo _proInfo;
        /// <summary>
        /// The root receives this in Process, and every other node copies its parent's in
        /// PreProcess, so all nodes share one context.
        /// </summary>
        private IProcessingContext _context;
        // the output

        //  proInfo.ValueContent

        private Excel.Range _range;
        /// <summary>
        /// Set for the root in Process only when its range is a single cell.
        /// </summary>
        private object _value;
        private ILocalString _valueDescription;

        //  proInfo.ReferenceContent

        private string _rangeError;

        //  proInfo.FunctionContent

        private BooleanFilter _booleanFilter;

        /// <summary>
        /// For the root, Process replaces this with the validation group. For a LET call on Excel
        /// 2016 or later, ProcessCore builds it from the variable definitions.
        /// </summary>
        private ChildGroups _childGroups;

        private FunctionSyntax _functionSyntax;  // if not null, we're a function and can have syntax
        private FunctionArgument _functionArgument;
        private Group _group;
        /// <summary>
        /// Starts at -1, which is not a valid child index.
        /// </summary>
        private int _chosenChild = -1;

        // --- processing context in PreProcess ---

        private HashSet<Element> _childrenEvaluatedUsingThisFunction;
        /// <summary>
        /// In ProcessCore, a node that has a range clears this set and adds itself to its parent's
        /// set. A node without a range passes its whole set up instead, so each ancestor collects
        /// the nearest ranged descendants.
        /// </summary>
        private HashSet<Element> _applicableChildRanges;

        // from setter or PostProcess
        private StringPart? _displayPosition;
 
        public string DisplayFormula { get; private set; }
        public string DisplayElement { get; private set; }
        public string DisplayLocation { get; private set; }
        private ExcelValueDisplayFormat _valueDisplayFormat;
        public string DisplayValue { get; private set; }
        public string DisplayValueToolTip { get; private set; }
        public string DisplayInfo { get; private set; }
        public bool DisplayBold { get; private set; }

        /// <summary>
        /// SetFunctionSyntax creates such empty children for arguments that are missing from the
        /// formula.
        /// </summary>
        public bool DisplayGrey => _formula == "" && _functionArgument != null; // this is an empty optional argument to a function
        public StringPart DisplayPositionInRoot { get; private set; }

        public List<ColoredRange> HighlightAreas { get; private set; }

        // tree
        private Element _parent;
        /// <summary>
        /// Kept in the same order as _index, because NewChild reads the count before it adds the
        /// child.
        /// </summary>
        private List<Element> _children = new List<Element>();

        #endregion Fields

        #region Properties

        public ISheetContext ParsingContext => _parsingContext;

        public int Index => _index;

        public string Formula => _formula;

        public bool IsRangeExpressionRange => _info.ExpressionKind == ExpressionKind.RangeRange;

        public bool IsFunction => _function != null;

        public bool IsDefinedName => _info.IsDefinedName;

        public bool IsTableReference => _info.IsTableReference;

        public bool IsExplicit => _info.IsExplicit;

        public bool IsReference => _info.IsReference;

        public bool IsGridReference => _info.IsGridReference;

        public bool IsIntersheetReference => _info.IsIntersheetReference;

        public ExcelReference Reference => _reference;

        public Element LinkedChild => _info.VariableDefinition;

        /// <summary>
        /// Walks up through non-explicit ancestors until it reaches an explicit node or the root.
        /// The public constructor marks the root explicit, so the root returns itself.
        /// </summary>
        public Element ExplicitElement
        {
            get
            {
                if (!_info.IsExplicit && _parent != null)
                    return _parent.ExplicitElement;
                return this;
            }
        }

        /// <summary>
        /// False for array results, evaluation errors and labels. The numeric and boolean views
        /// below then return null.
        /// </summary>
        private bool HasValue =>
            !_proInfo.IsArray
            && !_proInfo.IsEvaluationError
            && ExpectedValueType != ExcelValueType.Label;

        /// <summary>
        /// True if any context dependency was recorded. ProcessCore ORs the intersection, locale
        /// and defined-name flags up from the children, and MarkAsDependentOnVariable sets the
        /// variable flag on ancestors.
        /// </summary>
        private bool MustBeReconstructed =>
            _proInfo.DependsOnIntersection
            || _info.DependsOnInjectedExternalLocation
            || _info.DependsOnVariables
            || _proInfo.DependsOnUserLocale
            || _proInfo.DependsOnRelativeReferenceInsideDefinedName;

        public object ExcelLocation => _range;

        public object Value => _value;

        private double? ValueAsDouble
        {
            get
            {
                if (!HasValue)
                    return null;
                // Conversion uses the invariant locale because Process accepts only InvariantA1
                // formulas.
                return ExcelValue.AsDouble(_value, App.Excel.InvariantLocale);
            }
        }

        private bool? ValueAsBoolean
        {
            get
            {
                if (!HasValue)
                    return null;
                return ExcelValue.AsBoolean(_value, App.Excel.InvariantLocale);
            }
        }

        #endregion Properties

        #region Init / Clone / Logging

        /// <summary>
        /// Called at the start of PreProcess, so every Process run begins with empty sets.
        /// </summary>
        private void InitProcessingVars()
        {
            _childrenEvaluatedUsingThisFunction = new HashSet<Element>();
            _applicableChildRanges = new HashSet<Element>();
        }

        /// <summary>
        /// Builds a new array on each call, with one separator per operator kind in the given
        /// locale's spelling. It is used to split the root's top-level expression.
        /// </summary>
        private Separator[] RegularSeparators(ExcelLocale locale)
        {
            return new[]
            {
                new Separator(ExpressionKind.Comparison, locale, default),
                new Separator(ExpressionKind.TextConcatenation, locale, default),
                new Separator(ExpressionKind.Sum, locale, default),
                new Separator(ExpressionKind.Product, locale, default),
                new Separator(ExpressionKind.Power, locale, default),
                new Separator(ExpressionKind.RangeUnion, locale, default),
                new Separator(ExpressionKind.RangeIntersection, locale, default),
                new Separator(ExpressionKind.RangeRange, locale, default),
            };
        }

        /// <summary>
        /// Parses the whole formula at construction time. Any exception is logged with the formula
        /// text and then rethrown.
        /// </summary>
        public Element(string formula, FormulaStyle style, ISheetContext context, FormulaType? formulaType = null)
        {
            try
            {
                _parsingContext = context;
                _parsingStyle = style;
                _formula = formula;
                _info.IsExplicit = true;

                // When the caller gives no type, the text decides: data-table formulas are
                // detected, and everything else is a plain formula.
                formulaType ??= ExcelFunction.IsDataTableFormula(formula) ? FormulaType.MultipleOperationDataTableFormula : FormulaType.Formula;
                // Text without a leading "=" is treated as a constant. A number matching the
                // locale's float pattern is flagged as numeric. Otherwise a recognised error value
                // or boolean (for example "TRUE" becoming TrueValue) is stored as its locale part.
                if(formulaType == FormulaType.Constant || !_formula.StartsWith("="))
                {
                    _info.IsConstant = true;
                    if(Regex.IsMatch(_formula, _parsingStyle.Locale.FloatNumberRegexPattern))
                        _info.IsConstantNumber = true;
                    else
                    {
                        var error = CVErrHelpers.FromString(_formula, _parsingStyle.Locale);
                        if(error != CVErr.None)
                            _info.LocalePart = error.AsLocalePart();
                        else
                        {
                            if (ExcelValue.StringAsBoolean(_formula, _parsingStyle.Locale) is { } b)
                                _info.LocalePart = b ? LocalePart.TrueValue : LocalePart.FalseValue;
                        }
                    }
                }
                else
                {
                    // For "=SUM(A1)" the child gets "SUM(A1)" at position 1, so child positions
                    // are offsets into the full formula text.
                    var inside = formula.Substring(1, formula.Length - 1); // skip the "=" char
                    NewChild(inside, position: 1, RegularSeparators(style.Locale),
                        variables: null, formulaType.Value);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Failed to parse formula: {formula}", ex);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        private Element NewChild(string formula, int? position, Separator[] separators,
            Dictionary<string, Element> variables, FormulaType type,
            bool isRolledUpMinus = false)
        {
            // The child is parsed before it is added, so if Parse throws, _children stays
            // unchanged.
            var c = new Element(this) { _index = _children.Count() };
            c.Parse(formula, position, separators, variables, type, isRolledUpMinus);
            _children.Add(c);
            return c;
        }

        /// <summary>
        /// A variable counts as nondeterministic when it is a declared, non-omitted variable.
        /// </summary>
        private void MarkAsDependentOnVariable(Element definition)
        {
            bool nondeterministic =
                definition._info.IsVariableDeclaration &&
                !definition._info.IsOmittedVariable;

            // Visits each node in ThisAndUp up to the node that owns the definition. If the owner
            // never appears, the walk covers the whole sequence.
            foreach(var u in this.ThisAndUp())
            {
                // The owner itself is marked Naked only for a nondeterministic variable, and the
                // walk stops there.
                if(u == definition._parent)
                {
                    if(nondeterministic)
                        u._info.Lambda = LambdaState.Naked;

                    break;
                }

                if(nondeterministic)
                    // it is enough that there is one such variable to tell that there may be circular dependency
                    u._info.Lambda = LambdaState.NakedCalculation;
                else
                    // us or someone downstream of us or gone through a function
                    u._info.DependsOnVariables = true; 
            }
        }

        // expands a 3D reference (Sheet1:Sheet3!A1) into one child per worksheet
        private bool Parse3DReference()
        {
            // Only 3D references with an empty Path are expanded. If either end sheet cannot be
            // found, nothing is added and the method returns false.
            if (_reference.Is3D && _reference.Path == "")
            {
                var bookContext = (IBookContext)_parsingContext;
                var firstSheet = bookContext.GetWorksheet(_reference.Book, _reference.Sheet);
                if (firstSheet != null)
                {
                    var lastSheet = bookContext.GetWorksheet(_reference.Book, _reference.Sheet2);
                    if (lastSheet != null)
                    {
                        var book = (Excel.Workbook)firstSheet.Parent;
                        // Uses workbook sheet indices, so every sheet between the two ends in tab
                        // order is included. For example, Sheet1:Sheet3!A1 yields three
                        // single-sheet children.
                        for (int i = firstSheet.Index; i <= lastSheet.Index; i++)
                        {
                            Excel.Worksheet sheet = book.Worksheets[i];
                            var sheetReference = _reference.ChangeLocation(bookContext, null, sheet.Name, null, null);
                            NewChild(sheetReference.Formula, null, null, null, FormulaType.Formula);
                        }
                        // Set only after the children exist, so a failed lookup leaves this node's
                        // flags untouched.
                        _info.IsReference = true;
                        _info.IsGridReference = true;
                        return true;
                    }
                }
            }
            return false;
        }

        private Element Clone(Element parent, int index)
        {
            // Copies parse and processing results field by field. Reference-typed fields such as
            // the range and child groups are shared rather than duplicated. Children, display
            // fields and the processing sets are not copied.
            return new Element(parent)
            {
                _info = _info,
                _formula = _formula,
                _reference = _reference,
                _function = _function,
                _index = index,
                _position = _position,
                _formulaTrim = _formulaTrim,
                _proInfo = _proInfo,
                _range = _range,
                _rangeError = _rangeError,
                _booleanFilter = _booleanFilter,
                _childGroups = _childGroups,
                _functionSyntax = _functionSyntax,
                _functionArgument = _functionArgument,
                _value = _value,
                _valueDescription = _valueDescription,
                IsHidden = IsHidden,
            };
        }

        #endregion Init / Clone / Logging

        #region RewriteFormula

        public string RewriteFormula(Func<Element, string> rewriteChild)
        {
            // A leaf returns its own text unchanged.
            if(_children.Count == 0)
                return _formula;
            else
            {
                // Replaces each positioned child's span with rewriteChild's text. For "A1+B1" with
                // the rewrites "X" and "Y", the result is "X+Y". Table reference parts and
                // variable declarations keep their original text.
                return _formula.ReplaceStringParts(
                    (from c in _children where c._position.HasValue && c._position.Value.Length > 0
                            && !c._info.IsTableReferencePart && !c._info.IsVariableDeclaration
                     select (c._position.Value, rewriteChild(c))).ToList()
                    );
            }
        }

        #endregion RewriteFormula

        #region Process

        public void Process(IProcessingContext context)
        {
            // processing is one pass only, calling Process on the root only

            if(_parent != null)
                throw new UnexpectedException("This method must be called on a root element.");

            // Only invariant A1 formulas can be processed; a locally parsed tree throws here
            // before any state changes.
            if (_parsingStyle != FormulaStyle.InvariantA1)
                throw new UnexpectedException("Processing of formulas parsed in a local context is not supported.");

            _context = context;

            try
            {
                // Validation elements are added before the passes so they are processed along with
                // the rest of the tree.
                AddValidationElements();

                // Phase 1: PreProcess

                foreach (var e in this.DeepList(true))
                  e.PreProcess();

                // Phase 2: ProcessCore

                foreach (var e in this.DeepList(false, true))
                    e.ProcessCore();

                // Phase 3: Process and output everything

                _range = _children.Count == 0
                        || _children[0]._proInfo.IsArray
                        || _context.EntireArray 
                    ? _context.RootRange.ExcelRangeOrThrow 
                    : _context.ActiveCell.ExcelRangeOrThrow;

                // Any range larger than one cell makes the root an array; CountLarge avoids
                // overflow on very large ranges.
                _proInfo.IsArray = _range.CountLarge > 1L;

                // Once the root turns out to be an array, later passes see EntireArray set on the
                // shared context.
                _context.EntireArray |= _proInfo.IsArray;

                if(!_proInfo.IsArray)
                {
                    var isLabel = false;
                    // A cell that shows a data source label is typed Label, which turns HasValue
                    // off for the root.
                    _value = _range.GetValueOrDataSourceLabel(out isLabel);
                    if(isLabel)
                        ExpectedValueType = ExcelValueType.Label;
                }

                // Built before PostProcess so that pass can use the root's groups.
                _childGroups = ChildGroups.CreateValidationGroup(this);

                foreach (var e in this.DeepList(true))
                  e.PostProcess();
            }
            catch (Exception ex)
            {
                log.Error($"Failed to process formula: {_formula}", ex);
                throw;
            }
        }


        //  Step 1 - Pre-process: used to calculate things top to bottom, and read everything left to right within a node.

        private void SetFunctionSyntax(FunctionSyntax syntax)
        {
            // Stored before the loop below, which relies on the syntax for every child.
            _functionSyntax = syntax;

            // Pre-add any missing arguments
            // (e.g. required arguments like the first one of a function)
            while (syntax.NeedMoreArgs(_children.Count))
            {
                // Added arguments go just before the closing parenthesis. For "F()", which has
                // length 3, the position is 2. Their empty text makes them display grey.
                var pos = _formula.Length - 1; // just before the closing ")"
                var c = this.NewChild("", position: pos, separators: null,
                    variables: null, type: FormulaType.Constant);
                c._info.ArgumentState = ArgumentState.Added;
            }

            for (int i = 0; i < _children.Count; i++)
            {
                // The total child count is passed in, so the mapping of an argument can depend on
                // how many there are.
                var a = syntax.GetArgument(i, _children.Count);
                var c = _children[i];
                c._functionArgument = a;
                // Goes through the raising-only setter, so an argument's type can only raise the
                // child's expected type.
                c.ExpectedValueType = a.ValueType;
            }
        }


        private ExcelValueType ExpectedValueType
        {
            get { return _expectedValueType; }
            set
            {
                // Raising only, so the enum order matters. The new type is passed on to a defined
                // name's first child, and also to the linked variable definition once it reaches
                // Label or higher.
                if (value > _expectedValueType)
                {
                    _expectedValueType = value;
                    if(_info.IsDefinedName && _children.Count > 0)
                        _children[0].ExpectedValueType = value;
                    if(_info.VariableDefinition != null && value >= ValType.Label)
                        _info.VariableDefinition.ExpectedValueType = value;
                }
            }
        }

        private void PreProcess()
        {
            // Fresh sets are created before any child can add to them during ProcessCore.
            InitProcessingVars();
            if (_parent != null)
            {
                // The parent must already have been pre-processed, because its context, array
                // flags and defined-name state are read here.
                _context = _parent._context;
                // Cancellation is checked once for each node.
                _context.CancelToken.ThrowIfCancellationRequested();
                if (_parent._info.IsDefinedName || _parent._proInfo.IsInsideDefinedName)
                    _proInfo.IsInsideDefinedName = true;
            }
            if (_function != null)
                SetFunctionSyntax(_function.GetSyntax(this));

            // Array context propagates down when the whole calculation is an array, when an
            // array-taking argument needs it, or when it inherits from the parent. Reference
            // arguments of reference-returning functions and SEQUENCE-style inherited arguments
            // are excluded.
            _proInfo.ArrayContextPropagatingDown =
                   // Entire array calculation (CTRL+SHIFT+ENTER, or = in dynamic arrays)
                   _context.EntireArray
                || _context.FormulaType == FormulaType.DynamicArrayFormula
                || _context.FormulaType == FormulaType.MultipleOperationDataTableFormula

                   // A higher level function (e.g. SUM) needs it
                   // Note: in Dynamic Arrays, you can have array formulas in non legacy arrays, e.g. INDEX(A1:A5,) spills
                || ((_functionArgument?.ArrayType == ArgumentArrayType.Array
                     || _functionArgument?.ArrayType == ArgumentArrayType.CanBeArray
                            && (App.Excel.DynamicArrays 
                                || _context.FormulaType == FormulaType.Array))
                    // but not a reference argument of a function that itself returns a reference
                    && !(_functionArgument.ValueType == ExcelValueType.Reference
                         && _parent?._function?.ReturnType == ExcelValueType.Reference))
                || (_parent != null
                    && (
                           // definedNames are unparsed so we do different logic with those
                           (_parent._info.IsDefinedName && _parent._proInfo.ArrayContext)
                    || _parent._info.IsImplicitIntersectionOperator

                           // Dynamic array mode: '=MID("a"&{1})'
                    || _parent._proInfo.ArrayContextPropagatingDown
                        // ..but not with SEQUENCE, where arguments are scalars
                        && (_parent._functionSyntax?.HaveInheritedArgs != true || App.Excel.DynamicArrays)
                        && !(_functionArgument is {ValueType: ExcelValueType.Reference})
                       )
                    )
            ;

            // The local array context also covers array arguments, list validation roots, constant
            // arrays, array or unknown functions, and children of intersections, ranges or 3D
            // references.
            _proInfo.ArrayContext = _proInfo.ArrayContextPropagatingDown
                || _functionArgument?.ArrayType == ArgumentArrayType.Array
                || _functionArgument?.ArrayType == ArgumentArrayType.CanBeArray
                || _proInfo.IsValidationFormulaRoot && _context.Validation.Type == Excel.XlDVType.xlValidateList
                || _info.IsConstantArray
                || _function is {IsArrayFunction: true}
                || _function is {IsUnknown: true}
                || (_parent != null
                    && (_parent._info.ExpressionKind == ExpressionKind.RangeIntersection
                        || _parent._info.ExpressionKind == ExpressionKind.RangeRange
                        || _parent._reference.Is3D
                        || _functionArgument?.ArrayType == ArgumentArrayType.Inherited && _parent._proInfo.ArrayContext
                        || _functionArgument?.ArrayType == ArgumentArrayType.InheritedIfPropagatingDown
                           && _parent._proInfo.ArrayContextPropagatingDown))
                ;

            // an array function puts its ancestors up to the nearest single value function into array context
            if(_parent != null && _function != null) {
                // The walk stops at the first single-value function, so SUM over an array function
                // is the last node forced into array context.
                if (_function.IsArrayFunction || _function.IsUnknown)
                {
                    foreach (var b in _parent.ThisAndUp())
                    {
                        if (b._function?.IsSingleValueFunction == true)
                            break;
                        b._proInfo.ArrayContext = true;
                    }
                }
            }
            // Under dynamic arrays, every node is evaluated precisely as an array.
            _proInfo.ArrayContextForPreciseEvaluation = _proInfo.ArrayContext
                                                        || App.Excel.DynamicArrays;
        }


        //  Step 2 - Process core: used to calculate things bottom to top

        public Excel.Range Range => _range;

        private void ProcessCore()
        {
            _context.CancelToken.ThrowIfCancellationRequested();

            // A variable use inherits its definition's locale dependency before that dependency is
            // ORed into the parent.
            if (_info.VariableDefinition != null)
                _proInfo.DependsOnUserLocale |= _info.VariableDefinition._proInfo.DependsOnUserLocale;

            // These ORs move dependency flags one level up per node, and the bottom-up order
            // carries them to the root.
            _parent._proInfo.DependsOnIntersection |= _proInfo.DependsOnIntersection;
            _parent._proInfo.DependsOnUserLocale |= _proInfo.DependsOnUserLocale;
            _parent._proInfo.DependsOnRelativeReferenceInsideDefinedName |= _proInfo.DependsOnRelativeReferenceInsideDefinedName;

            // A naked lambda passed as a non-inherited function argument stops being naked. Array
            // choice functions are exempt only for their first argument.
            if (_info.Lambda == LambdaState.Naked
                    && _parent._function != null
                    && _functionArgument.ArrayType != ArgumentArrayType.Inherited
                    && _functionArgument.ArrayType != ArgumentArrayType.InheritedIfPropagatingDown
                    && (!_parent._function.IsArrayChoiceFunction || _index > 0))
            {
                // Clears Naked on the parent and on each ancestor above it until the first node
                // that is not Naked.
                foreach (var p in _parent.ThisAndUp())
                {
                    if (p._info.Lambda != LambdaState.Naked)
                        break;
                    p._info.Lambda = LambdaState.None;
                }
            }

            // Range and chosen child are resolved both before and after the value, so each can use
            // the result of the other.
            ResolveRange();
            ResolveChosenChild();
            ResolveValue();
            ResolveRangeAfterValue();
            ResolveChosenChildAfterValue();
            if (App.Excel.Is2016Plus)
            {
                if (_function?.Name == "LET")
                    _childGroups = ChildGroups.CreateForVariableDefinitions(this);
            }

            // A node with its own range replaces its descendants' ranges in what its parent sees.
            if (_range != null)
            {
                _applicableChildRanges.Clear(); // so that this node has priority
                _parent._applicableChildRanges.Add(this);
            }
            else
                // and copy up/summarize the array ranges from the children
                _parent._applicableChildRanges.UnionWith(_applicableChildRanges);
        }

        #endregion Process
    }
}
