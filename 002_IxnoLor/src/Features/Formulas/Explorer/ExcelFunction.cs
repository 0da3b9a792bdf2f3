/*
 * Builds a catalog of worksheet functions once, in the static constructor, from two embedded
 * resources. In the first resource, each entry's key is a function name followed by flag
 * characters, and its value is a '|'-separated list of syntaxes; the zipped metadata supplies the
 * en-US and user-language names. Each function is stored by invariant name in Data and, when it
 * has a local name, in UserLocaleData. GetFunction looks a name up in one of these tables and
 * returns a new placeholder marked IsUnknown on a miss. GetSyntax then picks a syntax by argument
 * count or, for INDEX and AGGREGATE, by the first argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lormevia.Common;
using System.Resources;

namespace IxnoLor.Features.Formulas.Explorer;

/// <summary>
///     Information about an Excel worksheet function: its name, return type, syntaxes and localized names.
/// </summary>
internal class ExcelFunction
{
    public string Name { get; }

    public bool IsSingleValueFunction { get; }

    public bool IsArrayFunction { get; }

    public bool IsArrayChoiceFunction { get; }

    public bool IsLambdaHelper { get; }

    public bool IsUnknown { get; }

    public bool HasUnlimitedArguments { get; }

    // Factory method

    public static ExcelFunction GetFunction(string name, bool isLocal)
    {
        // Local lookup falls back to the invariant table when no function has a name in the user's
        // language. Data compares names case-sensitively, while UserLocaleData ignores case under
        // the current culture.
        var dictionary = isLocal && (UserLocaleData.Count > 0) ? UserLocaleData : Data;

        if (dictionary.TryGetValue(name, out var value))
        {
            return value;
        }

        // This is either an unknown function or an ignored operator (e.g. two dots as the intersection operator)
        return new ExcelFunction(name);
    }

    // Get the name of the function in the appropriate locale

    public string LocalName(ExcelLocale locale) 
    {
        // The locale argument only decides invariant versus local. Any non-invariant locale gets
        // the name in the user's language, and a function without one keeps its invariant name.
        if (!locale.IsInvariant && (UserLocale != null))
        {
            return UserLocale.Name;
        }

        return Name;
    }

    // Get the return type of this function.

    public ExcelValueType ReturnType { get; }

    #region syntax

    public List<FunctionSyntax> Syntaxes => _syntaxes;

    public FunctionLocale? UserLocale { get; }

    public FunctionLocale? InvariantLocale { get; }

    public FunctionSyntax? GetSyntax(Element function)
    {
        // Unknown functions always take this path, since their constructor adds exactly one
        // syntax.
        if (_syntaxes.Count == 1)
        {
            return _syntaxes[0];
        }

        var nArgs = function.Children.Count;

        // INDEX picks syntax 0 when the first argument is not a reference and there are at most
        // three arguments, and syntax 1 otherwise.
        if (Name == "INDEX")
        {
            return _syntaxes[(!function.Children[0].IsReference && nArgs <= 3) ? 0 : 1];
        }

        if (Name == "STOCKHISTORY")
        {
            return _syntaxes[(nArgs <= 5) ? 0 : 1];
        }

        // The first syntax whose NumArgs covers the argument count wins, and a call longer than
        // all of them takes the last one. With NumArgs of 2 and 4, a call with 3 arguments gets
        // the second, and so does a call with 6.
        for (int i = 0; i < _syntaxes.Count; i++)
        {
            if (nArgs <= _syntaxes[i].NumArgs)
            {
                return _syntaxes[i];
            }

            if (i == (_syntaxes.Count - 1))
            {
                return _syntaxes[i];
            }
        }

        throw new UnexpectedException("Function syntax not found");
    }

    /// <summary>
    /// Works only in the invariant locale and returns null when the function or argument position
    /// offers no choice. It also returns null for AGGREGATE when its first argument does not
    /// convert to a number.
    /// </summary>
    public FunctionSyntax? GetSyntax(Element function, Element evaluatedArg, ExcelLocale locale)
    {
        if (!locale.IsInvariant)
        {
            throw new UnexpectedException("Local culture not supported here.");
        }

        // INDEX is an exception

        if ((Name == "INDEX") && (evaluatedArg.Index == 0))
        {
            return _syntaxes[(!evaluatedArg.IsReference && (function.Children.Count <= 3)) ? 0 : 1];
        }

        // AGGREGATE is an exception

        if (Name == "AGGREGATE" && (evaluatedArg.Index == 0))
        {
            // With 17 or 19 this picks syntax 2, with other values from 14 to 18 syntax 1, and
            // with anything else syntax 0. For example, 15 gives syntax 1 and 12 gives syntax 0.
            if (ExcelValue.AsDouble(evaluatedArg.Value, locale) is { } x)
            {
                return
                    x == 17 || x == 19
                        ? _syntaxes[2]
                        :
                        x is >= 14 and <= 18
                            ? _syntaxes[1]
                            :
                            _syntaxes[0];
            }
        }

        return null;
    }

    #endregion

    public static bool IsDataTableFormula(string formula)
    {
        if (!formula.StartsWith("=") || !formula.EndsWith(")"))
        {
            return false;
        }

        // TABLE is found by invariant name and then rendered in the user's language, so a formula
        // written with the localized name is recognized.
        var name = ExcelFunction.GetFunction("TABLE", false).LocalName(App.Excel.UserLocale);

        return formula.StartsWith("=" + name + "(");
    }

    #region impl

    private readonly List<FunctionSyntax> _syntaxes = new();

    private ExcelFunction(string name)
    {
        Name = name;
        UserLocale = null;
        InvariantLocale = null;
        ReturnType = ExcelValueType.Nothing;
        IsUnknown = true;
        _syntaxes.Add(new FunctionSyntax(this, null));
    }

    private ExcelFunction(string name, string syntax,
        Dictionary<string, Dictionary<string, string>> metadata)
    {
        _syntaxes = new List<FunctionSyntax>();
        ReturnType = ExcelValueType.Nothing;
        var len = name.Length;

        // Walks back over trailing flag characters until the first other character. Later
        // iterations move toward the front, so the type flag nearest the name wins. For example,
        // "SUM$" yields Name "SUM" with ReturnType Number, and "X#+" sets IsArrayFunction, then
        // ReturnType Array.
        for (; len > 0; len--)
        {
            char c = name[len - 1];

            if (c == '&')
            {
                ReturnType = ExcelValueType.Any;
            }
            else if (c == '$')
            {
                ReturnType = ExcelValueType.Number;
            }
            else if (c == '@')
            {
                ReturnType = ExcelValueType.String;
            }
            else if (c == '#')
            {
                ReturnType = ExcelValueType.Array;
            }
            else if (c == '~')
            {
                ReturnType = ExcelValueType.Bool;
            }
            else if (c == ':')
            {
                ReturnType = ExcelValueType.Reference;
            }
            else if (c == '+')
            {
                IsArrayFunction = true;
            }
            else if (c == '^')
            {
                IsSingleValueFunction = true;
            }
            else
            {
                break;
            }
        }

        name = name.Substring(0, len);
        IsArrayChoiceFunction = (name == "IFERROR") || (name == "IFNA");
        Name = name;
        HasUnlimitedArguments = syntax.IndexOf("...", StringComparison.Ordinal) >= 0;

        if (!string.IsNullOrEmpty(syntax))
        {
            string[] syntaxes = syntax.Split('|');

            foreach (var s in syntaxes)
            {
                _syntaxes.Add(new FunctionSyntax(this, s));
            }
        }
        else
        {
            _syntaxes.Add(new FunctionSyntax(this, null));
        }

        // Lambda detection reads only the first syntax, and the next check throws if a lambda
        // helper has more than one.
        IsLambdaHelper = _syntaxes[0].HaveLambda;

        if (IsLambdaHelper && (_syntaxes.Count > 1))
        {
            throw new UnexpectedException("Lambda helpers with multiple syntaxes are not supported");
        }

        // Functions without metadata keep null locales, so LocalName returns their invariant name.
        if (!metadata.TryGetValue(Name, out var data))
        {
            return;
        }

        // A listed function must have an en-US entry naming the same function. Otherwise loading
        // throws inside the static constructor and the type cannot be used.
        if (data.TryGetValue("en-US", out var syntaxEn))
        {
            InvariantLocale = new FunctionLocale(syntaxEn);

            if (InvariantLocale.Name != Name)
            {
                throw new UnexpectedException("Function name mismatch in invariant culture: " + Name + " is "
                    + InvariantLocale.Name + " in metadata syntax");
            }
        }
        else
        {
            throw new UnexpectedException("Missing en-US syntax for function " + Name + " in metadata.");
        }

        if (data.TryGetValue(App.Excel.UserLocale.Language.Name, out var syntaxLoc))
        {
            UserLocale = new FunctionLocale(syntaxLoc);
        }
    }

    private static readonly Dictionary<string, ExcelFunction> Data = new(50);

    private static readonly Dictionary<string, ExcelFunction> UserLocaleData =
        new(StringComparer.CurrentCultureIgnoreCase);

    #endregion

    #region data

    static ExcelFunction()
    {
        var metadata = App.GetZippedResource<Dictionary<string, Dictionary<string, string>>>("FunctionMetadata.gzip");
        var rr = new ResourceReader(System.Reflection.Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("ExcelFunction.resources") ??
                                    throw new UnexpectedException("ExcelFunction.resources resource not found"));

        IDictionaryEnumerator en = rr.GetEnumerator();
        while (en.MoveNext())
        {
            // A null or non-string resource value becomes an empty syntax, which yields a single
            // syntax built from null.
            var f = new ExcelFunction(en.Key!.ToString()!, (en.Value as string) ?? "", metadata);
            // Add throws on a duplicate invariant name. UserLocaleData likewise throws when two
            // functions share a local name under case-insensitive comparison.
            Data.Add(f.Name, f);

            if (f.UserLocale != null)
            {
                UserLocaleData.Add(f.UserLocale.Name, f);
            }
        }
    }

    #endregion
}
