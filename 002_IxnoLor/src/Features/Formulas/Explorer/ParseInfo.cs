using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// The kinds of binary expression, from the lowest precedence to the highest: a formula is
    /// split first at the lowest kind found outside quotes and brackets.
    /// </summary>
    internal enum ExpressionKind
    {
        None,
        Comparison,
        TextConcatenation,
        Sum,
        Product,
        Power,
        RangeUnion,
        RangeIntersection,
        RangeRange,
    }

    /// <summary>
    /// Whether an element depends on a LAMBDA parameter that is not bound yet (Naked), or is a
    /// calculation on such a parameter (NakedCalculation).
    /// </summary>
    internal enum LambdaState
    {
        None,
        Naked,
        NakedCalculation,
    }

    /// <summary>
    /// How a function argument came about: written with a value, left empty between separators,
    /// or added because the syntax needs it.
    /// </summary>
    internal enum ArgumentState
    {
        Unknown,
        Provided,
        Skipped,
        Added,
    }

    /// <summary>
    /// How MatchCriterion compares: as a lookup (Regular), counting empty cells as matches, as a
    /// COUNTIF style criterion, as the = operator of a formula, or with booleans as numbers and
    /// text as zero.
    /// </summary>
    internal enum MatchStyle
    {
        Regular,
        MatchEmptyCells,
        MatchCriteria,
        FormulaComparison,
        BooleansAsNumbersAndStringsAsZero,
    }

    /// <summary>
    /// The operators of one expression kind in a locale, longest first so that "&lt;=" is found
    /// before "&lt;".
    /// </summary>
    internal readonly struct Separator
    {
        public ExpressionKind Kind { get; }
        public string[] Operators { get; }

        public Separator(ExpressionKind kind, ExcelLocale locale, string[] operators = default)
        {
            Kind = kind;
            Operators = operators ?? kind switch
            {
                ExpressionKind.Comparison => new[] { "<>", "<=", ">=", "=", "<", ">" },
                ExpressionKind.TextConcatenation => new[] { "&" },
                ExpressionKind.Sum => new[] { "+", "-" },
                ExpressionKind.Product => new[] { "*", "/" },
                ExpressionKind.Power => new[] { "^" },
                ExpressionKind.RangeUnion => new[] { locale[LocalePart.ListSeparator] },
                ExpressionKind.RangeIntersection => new[] { " " },
                ExpressionKind.RangeRange => new[] { ":" },
                _ => new string[0],
            };
        }

        public override string ToString() => Kind.ToString();
    }

    /// <summary>
    /// What parsing tells about an element.
    /// </summary>
    internal struct ParseInfo
    {
        public bool IsExplicit;
        public bool IsConstant;
        public bool IsConstantNumber;
        public bool IsConstantArray;
        public LocalePart LocalePart;
        public ExpressionKind ExpressionKind;
        public bool IsDefinedName;
        public bool IsTableReference;
        public bool IsTableReferencePart;
        public bool IsReference;
        public bool IsGridReference;
        public bool IsIntersheetReference;
        public bool IsSpillRangeReference;
        public bool IsImplicitIntersectionOperator;
        public bool IsUnaryMinus;
        public bool IsRolledUpMinusInAddSubtract;
        public bool IsValueExpression;
        public bool IsLambdaCall;
        public bool IsVariableDeclaration;
        public bool IsOmittedVariable;
        public Element VariableDefinition;
        public bool DependsOnVariables;
        public bool DependsOnInjectedExternalLocation;
        public LambdaState Lambda;
        public ArgumentState ArgumentState;
        public Separator? NextSeparator;
    }

    /// <summary>
    /// What processing tells about an element.
    /// </summary>
    internal struct ProcessInfo
    {
        public bool IsArray;
        public bool IsEvaluationError;
        public bool ArrayContext;
        public bool ArrayContextPropagatingDown;
        public bool ArrayContextForPreciseEvaluation;
        public bool AppliedIntersection;
        public bool DependsOnIntersection;
        public bool DependsOnUserLocale;
        public bool DependsOnRelativeReferenceInsideDefinedName;
        public bool IsInsideDefinedName;
        public bool IsValidationFormulaRoot;
        public bool IsChoiceFunctionCondition;
        public bool IsInactiveCalcBranch;
        public bool? IndexOutOfBoundsError;
    }
}
