using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

using Lormevia.Common;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas.Explorer
{
	/// <summary>
	/// Represents an element (sub-expression) of a parsed formula as well as
	/// information about its use when the formula is evaluated. This is the
	/// main data structure within the data model. The element may reference
	/// part (or all) of a worksheet range either directly or indirectly 
	/// (.e.g. via a function). If this is the case, the reference is stored
	/// in <see cref="_range"/>.
	/// </summary>
	internal partial class Element : ITreeItem<Element>, IChildItem<Element>, IEquatable<Element>, IElement, ISelectable, IHidable, IIndexedItem
	{
		private string NextSeparatorString
		{
			get
			{
				// There is no separator for the last child, or when either position is unknown.
				if (_info.NextSeparator == null || _parent == null || !_position.HasValue || _index > _parent._children.Count - 2 || !_parent._children[_index + 1]._position.HasValue)
					return null;
				int separatorLength = _parent._children[_index + 1]._position.Value.Start - _position.Value.End;
				return separatorLength <= 0
					? string.Empty
					: _parent._formula.Substring(_position.Value.End, separatorLength).Trim();
			}
		}

		/// <summary>
		/// Does any post-processing of the data model when it has been fully constructed
		/// and any values calculated.
		/// </summary>
		private void PostProcess()
		{
			_context.CancelToken.ThrowIfCancellationRequested();

			// Simple unary minus, a single value element

			if (_parent != null && !_info.DependsOnVariables && _info.VariableDefinition == null &&
				(_parent._parent == null && _parent._children.Count == 1 && _info.IsValueExpression && _range == null ||
				 _parent._info.IsUnaryMinus && _function == null && ExpectedValueType != ExcelValueType.Date ||
				 _info.IsImplicitIntersectionOperator && !_proInfo.AppliedIntersection && !_children[0]._proInfo.IsArray) ||
				_parent != null && _parent._info.IsSpillRangeReference && _info.IsGridReference ||
				(_info.IsVariableDeclaration && _parent?._group != null || _info.IsTableReferencePart))
			{
				// Hide node from tree, but keep the node it its place in the tree
				IsHidden = true;
			}

			// Being on an inactive branch is inherited by every descendant, because PostProcess
			// runs on the parent before its children.
			if (_parent != null && _parent._proInfo.IsInactiveCalcBranch)
				_proInfo.IsInactiveCalcBranch = true;

			// Some expressions are value choice functions that have branches that are
			// mutually exclusive to each other. In these cases, the chosen 
			// branch is the one taken, so we highlight those.
			if (!_proInfo.IsInactiveCalcBranch && _chosenChild >= 0)
			{
				for (int i = 0; i < _children.Count; i++)
				{
					if (i == _chosenChild)
						_children[i].DisplayBold = true;
					else
					{
						// Condition arguments are always evaluated, so they are never marked as
						// inactive branches.
						if (!_children[i]._proInfo.IsChoiceFunctionCondition)
							_children[i]._proInfo.IsInactiveCalcBranch = true;
					}
				}
			}

			if (_value is double d)
			{
				// A positive number below the largest OLE Automation date is treated as a date
				// when a date is expected or the single referenced cell holds a date.
				if (d > 0 && d < DateTime.MaxValue.ToOADate() &&
					(ExpectedValueType == ExcelValueType.Date ||
					 _info.IsReference && _range != null && _range.CountLarge == 1 && ExcelRange.SafeValue(_range) is DateTime))
				{
					// A number. It's treated like a date. Convert it!
					_value = DateTime.FromOADate(d);

					foreach (var c in _childrenEvaluatedUsingThisFunction)
					{
						if (c._value is double _d && _d > 0 && _d < DateTime.MaxValue.ToOADate())
							c._value = DateTime.FromOADate(_d);
					}
				}
			}

			ProcessChildGroups();
			ResolveRangeFinal();
		}

		/// <summary>
		/// Examines each child of this element and decides which child (if any)
		/// is chosen for/used by this element as part of the evaluation.
		/// </summary>
		private void ResolveChosenChild()
		{
			if (_info.IsLambdaCall)
				_chosenChild = _children.Count - 1;
			else if (_function != null && _proInfo.IndexOutOfBoundsError != true)
			{
				switch (_function.Name)
				{
					case "IF":
						_children[0]._proInfo.IsChoiceFunctionCondition = true;
						// An array condition can select different branches per cell, so no single
						// branch is chosen. A false condition with no third argument yields index
						// 2, which is discarded by the range check below.
						if (!_children[0]._proInfo.IsArray && _children[0].ValueAsBoolean is bool condition)
							_chosenChild = condition ? 1 : 2;
						break;

					case "CHOOSE":
						_children[0]._proInfo.IsChoiceFunctionCondition = true;
						// CHOOSE is 1-based and child 0 is the index, so the index value maps
						// directly to a child position. For example, an index of 2 picks child 2,
						// the second choice. Values outside 1..Count-1 leave no child chosen. A
						// fractional index is truncated by the cast.
						if (_children[0].ValueAsDouble is double index && index > 0 && index < _children.Count)
							_chosenChild = (int)index;
						break;

					case "IFS":
						for (int i = 0; i + 1 < _children.Count; i += 2)
						{
							_children[i]._proInfo.IsChoiceFunctionCondition = true;
							if (_children[i].ValueAsBoolean is bool conditionMet && conditionMet)
							{
								_chosenChild = i + 1;
								break;
							}

						}
						break;

					case "SWITCH":
						_children[0]._proInfo.IsChoiceFunctionCondition = true;
						if (_children[0].HasValue && !_children[0]._value.IsError())
						{
							var match = new MatchCriterion(_children[0]._value, MatchStyle.MatchEmptyCells, ValueComparison.Exact);
							if (match.IsValid)
							{
								// Children after the expression come in value/result pairs. The
								// loop stops before an unpaired trailing child, which is treated
								// as the default.
								for (int i = 1; i + 1 < _children.Count; i += 2)
								{
									_children[i]._proInfo.IsChoiceFunctionCondition = true;
									// An error in a compared value leaves no branch chosen and
									// skips the shared choice handling below.
									if (_children[i]._value.IsError())
										return;
									else if (match.IsMatch(_children[i]._value))
									{
										_chosenChild = i + 1;
										break;
									}
								}
								// With an odd number of arguments after the expression, the last
								// child is the default result. It is taken when no pair matched.
								if (_chosenChild <= 0 && (_children.Count - 1) % 2 == 1)
									_chosenChild = _children.Count - 1;
							}
						}
						break;

					case "IFERROR":
						// Chooses the fallback (1) only when the first argument evaluated to an
						// error of any kind, otherwise the first argument itself (0). No choice is
						// made while that argument has no value or is a lambda.
						_children[0]._proInfo.IsChoiceFunctionCondition = true;
						if (_children[0].HasValue && _children[0]._info.Lambda == LambdaState.None)
							_chosenChild = _children[0]._value.IsError() ? 1 : 0;
						break;

					case "IFNA":
						// Unlike IFERROR, only #N/A selects the fallback. Any other error, or a
						// normal value, leaves the first argument chosen.
						_children[0]._proInfo.IsChoiceFunctionCondition = true;
						if (_children[0].HasValue && _children[0]._info.Lambda == LambdaState.None)
							_chosenChild = _children[0]._value.AsCVError() == CVErr.NA ? 1 : 0;
						break;

					case "FILTER":
						// An empty boolean filter means nothing passed the filter, so the if_empty
						// argument (child 2) is the result.
						if ((_children[1]._booleanFilter?.IsEmpty ?? false) && _children.Count > 2)
							_chosenChild = 2;
						break;

					case "XLOOKUP":
						if (_children.Count > 3)
						{
							// If the resulting range is the range of the not found argument,
							// that argument was chosen.
							if (_range != null)
							{
								// Both addresses are taken in A1 style with the sheet included, so
								// equal strings mean the exact same range on the same sheet.
								if (_children[3]._range != null && _children[3]._range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing] ==
									_range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing])
								{
									_chosenChild = 3;
								}
							}
							else if (_children[0].HasValue)
							{
								// Evaluate XMATCH with the same lookup arguments to find out
								// whether the lookup value is found.
								var sb = new StringBuilder("XMATCH(");
								sb.Append(_children[0].ReconstructFormulaFromValue());
								sb.Append(',');
								sb.Append(_children[1].ReconstructFormulaFromValue());
								// Only match_mode (child 4) and search_mode (child 5) are passed
								// on. The return array and not-found arguments play no part in
								// whether the value is found.
								for (int i = 4; i <= 5 && _children.Count > i; i++)
								{
									sb.Append(',');
									sb.Append(_children[i].ReconstructFormulaFromValue());
								}
								sb.Append(')');
								// XMATCH gives #N/A exactly when the lookup fails, and then
								// XLOOKUP returns its if_not_found argument.
								if (((object)App.ExcelApp.Evaluate(sb.ToString())).AsCVError() == CVErr.NA)
									_chosenChild = 3;
							}
						}
						break;
					case "LAMBDA" or "LET":
						_chosenChild = _children.Count - 1;
						break;
				}
			}

			// Discard a chosen child index that is out of range.
			if (_chosenChild >= _children.Count && _function != null)
				_chosenChild = -1;

			if (_chosenChild >= 0)
			{
				// The child that was chosen as part of resolving
				// the function that this element represents.
				var chosen = _children[_chosenChild];

				// The chosen child's range and value type stand in for the whole call, because the
				// function returns that argument.
				_range = chosen._range;

				ExpectedValueType = chosen.ExpectedValueType;

				if (chosen._functionArgument?.ArrayType == ArgumentArrayType.Inherited ||
					_function?.IsArrayChoiceFunction == true)
				{
					// These functions can return references to ranges, either directly
					// or indirectly via named variables, and the Evaluate() method returns
					// the value pointed to.
					// They need their range references and variable omitted flags propagated up
					// from their chosen child.
					_info.IsReference |= chosen._info.IsReference;
					_proInfo.AppliedIntersection = chosen._proInfo.AppliedIntersection;
					_info.IsOmittedVariable = chosen._info.IsOmittedVariable;
				}
			}

			if (_chosenChild >= 0 && _applicableChildRanges.Count > 0)
			{
				// Unchosen ranges from a function choice are not applicable to describe the outcome of this group of children.
				for (int i = 0; i < _children.Count; i++)
				{
					if (i != _chosenChild)
					{
						// Ranges from unchosen branches did not contribute to the result, so they
						// are removed along with the branches themselves.
						_applicableChildRanges.ExceptWith(_children[i]._applicableChildRanges);
						_applicableChildRanges.Remove(_children[i]);
					}
				}
			}
		}

		/// <summary>
		/// If this element is a function that has been evaluated, try to find the arguments (children)
		/// whose value correlates with the outcome of the whole function call, so that we can label the chosen
		/// arguments with their values.
		/// </summary>
		private void ResolveChosenChildAfterValue()
		{
			if (_function == null || !HasValue || this._value == null || _children.Count == 0)
				return;

			int startIndex = 0;
			string functionName = _function.Name;
			if (functionName == "SUBTOTAL" || functionName == "AGGREGATE")
			{
				// The leading arguments select the aggregation; they are skipped when matching.
				startIndex = functionName == "SUBTOTAL" ? 1 : 2;
				functionName = _children[0].ValueAsDouble switch
				{
					4d => "MAX",
					5d => "MIN",
					_ => ""
				};
			}

			switch (functionName)
			{
				case "ROUND" or "ROUNDDOWN" or "ROUNDUP":
					ExpectedValueType = _children[0].ExpectedValueType;
					return;

				case "MIN" or "MAX" or "MINA" or "MAXA":
					if (_children.Count > 1)
					{
						MatchCriterion criterion = new MatchCriterion(_value, MatchStyle.Regular, ValueComparison.Exact);
						// The first argument whose value equals the result is taken as the source
						// of the minimum or maximum. Ties resolve to the earliest argument.
						_chosenChild = _children.FindIndex(startIndex, c => criterion.IsMatch(c._value));
						if (_chosenChild >= 0)
						{
							var chosen = _children[_chosenChild];
							// If the argument is a cross-sheet reference, find the cell in that reference that matches.
							if (chosen._reference.Is3D)
							{
								// A 3D reference has one child per sheet, so the matching sheet is
								// also marked as chosen.
								chosen._chosenChild = chosen._children.FindIndex(c => criterion.IsMatch(c._value));
							}
							ExpectedValueType = chosen.ExpectedValueType;
						}
					}
					break;
			}

		}

		/// <summary>
		/// Determines whether the function call represented by this element returns an array,
		/// or null if this cannot be told.
		/// </summary>
		private bool? FunctionReturnsArray()
		{
			if (_function == null)
				return null;

			if (_function.IsSingleValueFunction)
				return false;

			if (_info.IsReference)
			{
				if (_range != null)
				{
					// A reference counts as an array when it spans more than one cell in a single
					// area or has several areas.
					return _range.Rows.Count > 1 || _range.Columns.Count > 1 || _range.Areas.Count > 1;
				}
				if (_function.Name == "INDEX")
				{
					// INDEX with row_num or column_num zero returns a whole column or row
					return _children.Count > 2 &&
						(Lormevia.Common.ExcelValue.AsDouble(_children[1]._value, App.Excel.UserLocale) == 0d ||
						 Lormevia.Common.ExcelValue.AsDouble(_children[2]._value, App.Excel.UserLocale) == 0d);
				}
			}

			if (_chosenChild >= 0)
			{
				return _children[_chosenChild]._proInfo.IsArray;
			}

			if (_function.IsArrayFunction)
				return true;

			if (_function.IsUnknown)
				return null;

			// Outside an array context, arguments are implicitly intersected to single values, so
			// the call returns a single value.
			if (!_proInfo.ArrayContext)
				return false;

			// If any argument expects a single value, the call returns an array only when an array
			// is passed to such an argument; otherwise it returns an array when any argument is an array.
			return _children.Any(c => c._functionArgument.ArrayType == ArgumentArrayType.SingleValue) ?
				_children.Any(c => c._proInfo.IsArray && c._functionArgument.ArrayType == ArgumentArrayType.SingleValue) :
				_children.Any(c => c._proInfo.IsArray);
		}

		/// <summary>
		/// Determines whether this element is evaluated in a single-cell context, i.e. no
		/// ancestor up to the formula root accepts an array in its place.
		/// </summary>
		private bool IsDirectChildOfSingleCellArray()
		{
			if (_proInfo.IsValidationFormulaRoot)
			{
				// A list validation formula may return an array.
				if (_context.Validation.Type == XlDVType.xlValidateList)
					return false;
				else
					return true;
			}

			if (_parent == null)
			{
				// Top level formula
				return _context.FormulaType != FormulaType.MenuItemVisibilityFormula && _context.RootRange.Area == 1;
			}

			if (_functionArgument?.ArrayType == ArgumentArrayType.Array ||
				_functionArgument?.ArrayType == ArgumentArrayType.CanBeArray ||
				_parent._info.IsLambdaCall || _parent._info.IsImplicitIntersectionOperator)
			{
				return false;
			}

			return _parent.IsDirectChildOfSingleCellArray();
		}

		private bool EvaluateLocaleDependentFunction()
		{
			if (_function == null || !App.Excel.LocalFormulasDifferent)
				return false;

			var locale = App.Excel.UserLocale;
			switch (_function.Name)
			{
				case "VALUETOTEXT" or "ARRAYTOTEXT" when EvaluateValueToText(this) is object txt:
					_value = txt;
					break;

				case "NUMBERVALUE":
					var exp = $"=NUMBERVALUE({string.Join(",", _children.Select(c => c.ReconstructFormulaFromValue()))})";
					_value = _context.EvaluateFormula(
						exp, true, false, false, out bool _);
					break;

				case "FIXED" or "DOLLAR":
					var num = _children[0]._value.AsDouble(locale);

					// When the decimals argument is omitted, both functions default to 2 decimals.
					// If the argument does not convert to a number, the call yields an error.
					double? decimals = _children.Count != 1 ? _children[1]._value.AsDouble(locale) : 2;
					var noCommas = _function.Name == "DOLLAR" || _children.Count < 3 ? false : _children[2]._value.AsBoolean(locale);

					if (num == null || decimals == null || noCommas == null || Math.Abs(decimals.Value) > 99)
					{
						var error = _children[0]._value.AsCVError();
						// The first argument that holds an error is propagated. Otherwise the
						// result is #VALUE!, for example when decimals exceeds 99 in absolute
						// value.
						if (error == default(CVErr) && _children.Count > 1)
							error = _children[1]._value.AsCVError();
						if (error == default(CVErr) && _children.Count > 2)
							error = _children[2]._value.AsCVError();
						if (error == default(CVErr))
							error = CVErr.Value;
						_value = (int)error;
					}
					else
					{
						int dec = (int)decimals.Value;
						if (dec < 0)
						{
							// Number starts being rounded from the left of the decimal point.
							double mask = Math.Pow(10, -dec);
							// For example, num 1234.5 with dec -2 gives mask 100 and rounds to
							// 1200, which is then shown with no decimals.
							num = Math.Round(num.Value / mask, MidpointRounding.AwayFromZero) * mask;
							dec = 0;
						}
						NumberFormatInfo nfi = locale.Culture.NumberFormat;
						string format;
						if (_function.Name == "DOLLAR")
						{
							nfi = (NumberFormatInfo)nfi.Clone();
							nfi.CurrencyDecimalDigits = dec;
							if (noCommas.Value)
								nfi.NumberGroupSizes = new int[] { 0 };
							format = "C";
						}
						else
						{
							nfi = (NumberFormatInfo)nfi.Clone();
							nfi.NumberDecimalDigits = dec;
							if (noCommas.Value)
								nfi.NumberGroupSizes = new int[] { 0 };
							format = "N";
						}
						_value = num.Value.ToString(format, nfi);
					}
					break;

				default:
					return false;
			}

			// The parent is marked as well, so ValueAsFormulaString does not swap a
			// locale-formatted string back in for a reference.
			_proInfo.DependsOnUserLocale = true;
			if (_parent != null)
				_parent._proInfo.DependsOnUserLocale = true;

			return true;
		}


		/// <summary>
		/// Reconstructs the formula of this element with sub-expressions replaced
		/// by their values where possible.
		/// </summary>
		private string ReconstructFormulaFromValue()
		{
			// A 3D reference keeps its text, because its value is a set of per-sheet values.
			if (_reference.Is3D)
			{
				return _formula;
			}
			if (_children.Count == 0)
			{
				return ValueAsFormulaString(this);
			}
			if (App.Excel.Is2016Plus && (_info.IsLambdaCall || _function?.Name is "LAMBDA" or "LET"))
			{
				// The value of a LET, LAMBDA or lambda call is the value of its last child, so
				// that child's value stands in for the whole call.
				return ValueAsFormulaString(_children.Last());
			}
			if (_info.IsDefinedName)
			{
				return ValueAsFormulaString(_children[0]);
			}
			else
			{
				return RewriteFormula(ValueAsFormulaString);
			}
		}

		private static string ValueAsFormulaString(Element e)
		{
			string result;
			if (e.HasValue && e._info.IsReference && e.ExpectedValueType != ExcelValueType.CellError &&
				e._range != null && e._value is string && !e._proInfo.DependsOnUserLocale)
			{
				result = e._range.GetReference(ref e._parsingStyle, e._parsingContext).Formula;
				var val = Lormevia.Common.ExcelValue.AsFormulaString(e._value, e.ExpectedValueType != ExcelValueType.Boolean, App.Excel.InvariantLocale);
				// The shorter of the reference text and the quoted literal is used. This keeps the
				// rebuilt formulas compact.
				if (val.Length <= result.Length)
					result = val;
			}
			else if (e.HasValue && e._value is string && (e._functionArgument?.IsFilteringCriteria ?? false) && App.Excel.LocalFormulasDifferent)
			{
				// A text filtering criterion is rewritten in the invariant locale, so the
				// criterion means the same thing when the formula is evaluated with invariant
				// settings.
				result = Lormevia.Common.ExcelValue.AsFormulaString(new MatchCriterion(e._value, MatchStyle.Regular, ValueComparison.Exact).Criterion(App.Excel.InvariantLocale), false, App.Excel.InvariantLocale);
			}
			else if (e.HasValue && e.ExpectedValueType != ExcelValueType.CellError && (e._value != null || e._functionArgument == null || e.ExpectedValueType != ExcelValueType.Any))
			{
				result = Lormevia.Common.ExcelValue.AsFormulaString(e._value, e.ExpectedValueType != ExcelValueType.Boolean, App.Excel.InvariantLocale);
			}
			else
			{
				if (e._info.IsReference && e._range != null)
				{
					var nAreas = e._range.Areas.Count;
					if (nAreas > 1)
					{
						var sb = new StringBuilder("(");
						for (int i = 1; i <= nAreas; i++)
						{
							if (i > 1)
								sb.Append(",");
							sb.Append(e._range.Areas[i].GetReference(ref e._parsingStyle, e._parsingContext).Formula);
						}
						sb.Append(")");
						result = sb.ToString();
					}
					else
						result = e._range.GetReference(ref e._parsingStyle, e._parsingContext).Formula;
				}
				else if (e._info.VariableDefinition != null)
					result = e._info.VariableDefinition.ReconstructFormulaFromValue();
				else if (e._children.Count == 0 || e._info.IsDefinedName ||
					e.ExpectedValueType == ExcelValueType.CellError ||
					e.ExpectedValueType == ExcelValueType.NA)
				{
					result = e._formula;
				}
				else
					result = e.ReconstructFormulaFromValue();
			}
			if (e._info.IsRolledUpMinusInAddSubtract &&
				!result.StartsWith("-"))
			{
				result = "+" + result;
			}
			return result;
		}

		/// <summary>
		/// Applies the necessary properties for the current formula style,
		/// so the node can be rendered in the view. Needs to be called before
		/// rendering.
		/// </summary>
		/// <param name="style">
		/// <see cref="FormulaStyle"/> to apply styles for.
		/// </param>
		public void PrepareToDisplay(FormulaStyle style)
		{
			if (_parent != null)
				throw new UnexpectedException("This method must be called on the root element");
			if (this.DisplayFormula == null)
				throw new UnexpectedException("DisplayFormula data is missing");

			// Resolve the display properties of every element.

			foreach (var e in this.DeepList(true))
			{
				e.ResolveDisplayProperties(style);
			}
		}
	}
}
