/*
 * Parses a function's comma-separated argument codes into FunctionArgument objects and picks the
 * argument that describes a given position, including positions beyond the listed ones. A "..."
 * entry after an indexed argument marks the run of arguments just before it that share that index
 * as a repeating period. An argument listed after "..." acts as a terminator. FunctionLocale
 * splits a localized "NAME(arg,arg)" text into the name and argument names, which
 * FunctionArgument.LocalName matches by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    internal class FunctionLocale
    {
        #region Constructors

        public FunctionLocale(string syntax)
        {
            int pos = syntax.IndexOf('(');
            if (pos <= 0 || !syntax.EndsWith(")"))
                throw new UnexpectedException("Invalid local function syntax: " + syntax);

            Name = syntax.Substring(0, pos);
            // An empty list "NAME()" yields one empty argument name.
            Args = syntax.Substring(pos + 1, syntax.Length - pos - 2).Split(',');
        }

        #endregion Constructors

        #region Properties

        public string Name { get; }
        public string[] Args { get; }

        #endregion Properties
    }

    class FunctionSyntax
    {
        #region Private Members

        readonly List<FunctionArgument> _args = new();
        readonly int _periodStart, _periodLength, _lastExplicit, _lastImportant;

        #endregion Private Members

        #region Constructors

        public FunctionSyntax(ExcelFunction function, string? syntax)
        {
            Function = function;
            _lastExplicit = _lastImportant = -1;
            if (syntax != null)
            {
                var arr = syntax.Split(',');
                int i;
                for (i = 0; i < arr.Length; ++i)
                {
                    if (arr[i] != "...")
                        _args.Add(new FunctionArgument(this, arr[i]));
                    else if (i > 0 && _args[i - 1].NameIndex > 0)
                    {
                        //hard implementation of repeating args, see AGGREGATE
                        _periodStart = i - 1;
                        _lastExplicit = i - 1;
                        _periodLength = 1;
                        // Walks back while the earlier argument has the same index:
                        // "x,value1,weight1,..." gives period start 1, length 2 and last explicit
                        // 2.
                        while (_periodStart > 0 && _args[_periodStart - 1].NameIndex == _args[_lastExplicit].NameIndex)
                        {
                            _periodStart--;
                            _periodLength++;
                        }
                    }
                }

                if (_lastExplicit < 0)
                    _lastExplicit = _args.Count - 1;

                _lastImportant = -1;
                for (i = 0; i < _args.Count; i++)
                {
                    var arg = _args[i];
                    if (arg.ArrayType == ArgumentArrayType.Inherited || arg.ArrayType == ArgumentArrayType.InheritedIfPropagatingDown)
                        HaveInheritedArgs = true;
                    else if (arg.ArrayType == ArgumentArrayType.SingleValue)
                        HaveSingleValueArgs = true;
                    if (arg.ValueType == ExcelValueType.LambdaFunction)
                        HaveLambda = true;
                    if (arg.IsImportant)
                        _lastImportant = i;
                }

                // Set only when every period argument shares the first one's PureName and is
                // CanBeArray or Array; a start above 0 is then kept only for SUBTOTAL and
                // AGGREGATE.
                for (i = 0; i < _periodLength; i++)
                {
                    var arg = _args[_periodStart + i];
                    if (arg.PureName != _args[_periodStart].PureName || arg.ArrayType != ArgumentArrayType.CanBeArray && arg.ArrayType != ArgumentArrayType.Array)
                        break;
                    if (i == _periodLength - 1)
                        MinIndexForParentEval = _periodStart;
                }
                if (MinIndexForParentEval > 0 && Function.Name != "SUBTOTAL" && Function.Name != "AGGREGATE")
                    MinIndexForParentEval = null;
            }
        }

        #endregion Constructors

        #region Public Members

        public IReadOnlyList<FunctionArgument> Args => _args;
        public int NumArgs => _args.Count;
        public bool HaveInheritedArgs { get; }
        public bool HaveSingleValueArgs { get; }
        public bool HaveLambda { get; }
        public ExcelFunction Function { get; }
        public int? MinIndexForParentEval { get; }
        /// <summary>
        /// True while an important argument is still missing, or when an important terminator lies
        /// past the period and the arguments from the period start fill whole periods; without a
        /// period _lastExplicit is the last index, so the modulo is not reached.
        /// </summary>
        public bool NeedMoreArgs(int totalArgs) => (_lastImportant > _lastExplicit && (totalArgs - _periodStart) % _periodLength == 0) || totalArgs <= _lastImportant;

        public FunctionArgument GetArgument(int index, int total)
        {
            if (index <= _lastExplicit) //most common case, argument explictly defined in syntax
                return _args[index];

            if (_periodLength > 0)
            {
                // With period start 1 and length 2, total 4 returns the terminator at index 3
                // because the last period is partial, while total 5 continues to the repeating
                // case.
                if (index == total - 1 && _lastExplicit < _args.Count - 1)
                {
                    //last "period" argument is not full, or we need a terminating arg
                    if (_periodLength == 1 || (total - _periodStart) % _periodLength > 0)
                        return _args.Last(); //termination arg
                }

                // With start 1, length 2 and last explicit 2, index 3 gives num 1 and remainder 0,
                // a copy of value1 renamed value2; index 4 gives weight2, and index 5 gives
                // value3.
                int num = 1 + Math.DivRem(index - _lastExplicit - 1, _periodLength, out int remainder);
                return new FunctionArgument(_args[_periodStart + remainder], _args[_periodStart].NameIndex + num); //not really elegant solution hehe
            }

            // Without a period, each extra position gets a generic name whose '*' marker makes it
            // CanBeArray.
            return new FunctionArgument(this, "arg" + (index + 1).ToString() + "*");
        }

        #endregion Public Members
    }
}
