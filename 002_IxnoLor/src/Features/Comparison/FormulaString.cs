/*
 * Lets formulas be compared character by character while treating each run of letters, digits and
 * '$' as one token. The constructor splits the text into such runs and records, for every
 * character, which run it belongs to. ElementsMatch then accepts two equal characters only when,
 * if either lies in a run, both sit at the same offset within identical runs.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;

namespace IxnoLor.Features.Comparison
{
    class FormulaString : IMatchString
    {
        public const int MaxMatchDistance = 2000;

        private enum CharType
        {
            LetterOrDigit,
            Other
        }

        private static CharType GetCharType(string s, int i)
        {
            // '$' counts as a word character, so an absolute reference such as $A$1 stays one
            // token.
            if (char.IsLetterOrDigit(s[i]) || s[i] == '$')
                return CharType.LetterOrDigit;
            return CharType.Other;
        }

        // mapping from character index in formula to word offset/(index in _words)
        private readonly List<(int offset, string word)> _words;
        /// <summary>
        /// Holds, for each character of _formula, its position in _words, or -1 for a character
        /// outside any run.
        /// </summary>
        private readonly int[] _index;
        private readonly string _formula;

        public int Length { get => _formula.Length; }

        public FormulaString(string formula)
        {
            _formula = formula;
            _index = new int[formula.Length];
            _words = new List<(int, string)>();
            // For "A1+B2" this gives _words [(0,"A1"), (3,"B2")] and _index [0,0,-1,1,1]; each
            // other character is handled alone and never joins a run.
            for (int i = 0; i < formula.Length;)
            {
                var type = GetCharType(formula, i);
                if (type == CharType.Other)
                {
                    _index[i++] = -1;
                }
                else
                {
                    var startIndex = i;
                    do
                    {
                        _index[i++] = _words.Count;
                    } while (i < formula.Length && GetCharType(formula, i) == type);

                    _words.Add((startIndex, formula.Substring(startIndex, i - startIndex)));
                }
            }
        }

        (int, string) GetWord(int index)
        {
            if (_index[index] < 0)
                return (-1, null);
            var (startIndex, word) = _words[_index[index]];
            // Gives the offset inside the word, so the same letter at different positions in one
            // word is told apart.
            return (index - startIndex, word);
        }

        public bool ElementsMatch(int i, IMatchString other, int j)
        {
            FormulaString formulaString;
            if (other is FormulaString && _formula[i] == (formulaString = (FormulaString)other)._formula[j])
            {
                // With "A1" against "A10", the 'A's are equal but the tuples (0,"A1") and
                // (0,"A10") differ, so they do not match.
                if (GetCharType(_formula, i) != CharType.Other ||
                    GetCharType(formulaString._formula, j) != CharType.Other)
                    return GetWord(i).Equals(formulaString.GetWord(j));
                // Two equal characters that are both outside any run match at once.
                return true;
            }
            return false;
        }
    }
}
