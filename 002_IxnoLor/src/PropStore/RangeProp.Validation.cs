/*
 * Captures the data-validation rule of a range, writes it back, and describes it for display.
 * TryToDerive succeeds only when the whole range has one readable rule or none. A multi-cell range
 * with validation on some cells fails to derive but caches those cells, and Split reuses them to
 * break the range into uniform areas and single cells. Formulas are stored in both A1 and R1C1
 * form, and ApplyProp rebuilds the rule from the R1C1 form after deleting any existing rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Lormevia.Common;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Validation : RangeProp {
			/// <summary>
			/// Cells with validation found by SpecialCells, cached with the range they were
			/// searched in, so Split can skip a second search of the same range.
			/// </summary>
			private Excel.Range _validationCells;
			private FastRange _validationCellsRange;

			public bool Value { get; private set; } = true;

			public bool HasValidation { get; set; }

			public Excel.XlDVType Type { get; set; }

			public Excel.XlDVAlertStyle AlertStyle { get; set; }

			public string ErrorMessage { get; set; }

			public string ErrorTitle { get; set; }

			public string Formula1A1 { get; set; }

			public string Formula2A1 { get; set; }

			public string Formula1R1C1 { get; set; }

			public string Formula2R1C1 { get; set; }

			public bool IgnoreBlank { get; set; }

			public int IMEMode { get; set; }

			public bool InCellDropdown { get; set; }

			public string InputMessage { get; set;  }

			public string InputTitle { get; set; }

			public Excel.XlFormatConditionOperator Operator { get; set; }

			public bool ShowError { get; set; }

			public bool ShowInput { get; set; }

			public override bool TryToDerive(FastRange range) {
				if (!(range?.ExcelRange?.Validation is Excel.Validation val)) 
					return false;
				bool? hasValidation = null;
				// When no single rule can be read, reading Type throws and hasValidation stays
				// unknown.
				try {
					Type = (Excel.XlDVType)val.Type;
					hasValidation = true;
				}
				catch { }
				// A single cell whose Type cannot be read is taken to have no rule.
				if (!hasValidation.HasValue && 
				    range.Area == 1)
					hasValidation = false;
				// For larger ranges, a search for validated cells decides. Only the error code
				// below means no rule; finding cells or any other failure leaves the state
				// unknown, so deriving fails.
				if (!hasValidation.HasValue) {
					try {
						_validationCells = range.ExcelRange.SpecialCells(Excel.XlCellType.xlCellTypeAllValidation);
						_validationCellsRange = range;
					}
					catch (COMException ex) {
						if (ex.HResult == -2146827284) //Cannot find any cells with validation
							hasValidation = false;
                    }
					catch { }
				}
				if (!hasValidation.HasValue)
					return false;
				HasValidation = hasValidation.Value;

				if (HasValidation) {
					AlertStyle = (Excel.XlDVAlertStyle)val.AlertStyle;
					ErrorMessage = val.ErrorMessage;
					ErrorTitle = val.ErrorTitle;
					var f1 = val.Formula1;
                    var f2 = val.Formula2;
					Excel.Range r1 = range.ExcelRange.Cells[1, 1];
					var style = App.ExcelApp.ReferenceStyle;
					// Formulas arrive in the application's current style and are converted to the
					// other style relative to the first cell. With A1 active, f1 becomes
					// Formula1A1 and its conversion becomes Formula1R1C1. Values not starting with
					// "=" are stored unchanged in both.
					var mode = style == Excel.XlReferenceStyle.xlA1 ? Excel.XlReferenceStyle.xlR1C1 : Excel.XlReferenceStyle.xlA1;
					var cf1 = f1.StartsWith("=") ? App.ExcelApp.ConvertFormula(f1, style, mode, System.Type.Missing, r1) : f1;
					var cf2 = f2.StartsWith("=") ? App.ExcelApp.ConvertFormula(f2, style, mode, System.Type.Missing, r1) : f2;
					Formula1A1 = style == Excel.XlReferenceStyle.xlA1 ? f1 : cf1;
					Formula1R1C1 = style == Excel.XlReferenceStyle.xlR1C1 ? f1 : cf1;
					Formula2A1 = style == Excel.XlReferenceStyle.xlA1 ? f2 : cf2;
					Formula2R1C1 = style == Excel.XlReferenceStyle.xlR1C1 ? f2 : cf2;
                    IgnoreBlank = val.IgnoreBlank;
					IMEMode = val.IMEMode;
					InCellDropdown = val.InCellDropdown;
					InputMessage = val.InputMessage;
					InputTitle = val.InputTitle;
					Operator = (Excel.XlFormatConditionOperator)val.Operator;
					ShowError = val.ShowError;
					ShowInput = val.ShowInput;
					Value = val.Value;
				}
				else Value = true;
				DerivedFrom = range;
				return true;
			}

			public override List<FastRange> Split(FastRange range, ISheetContext context) {
				// The cached search is reused only for the same range it was made in; a failed new
				// search returns null.
				if (_validationCells == null || !range.Equals(_validationCellsRange)) {
					try {
						_validationCells = range.ExcelRange.SpecialCells(Excel.XlCellType.xlCellTypeAllValidation);
					}
					catch {
						return null;
					}
					_validationCellsRange = range;
				}
				var cells = new List<FastRange>();
				var validated = new FastRangeStore(_validationCells);
				// Each area of validated cells stays whole if one rule can be read for it;
				// otherwise it is broken into single cells.
				foreach (var area in validated) {
					bool hasValidation = false;
					try {
						var v = area.ExcelRange.Validation.Type;
						hasValidation = true;
					}
					catch { }
					if (hasValidation) 
						cells.Add(area);
					else
						cells.AddRange(area.Cells().Select(c => area.SingleCell(c)));
				}
				// The cells without validation are split off too, so their state is stored as well.
				cells.AddRange(range.Cells().Select(c => range.SingleCell(c)).Where(c => !validated.IntersectsWith(c)));
				return cells;
			}

			protected override void ApplyProp(FastRange range) {
				var val = range.ExcelRange.Validation;
				// Any existing rule is removed first, so a value with HasValidation false leaves
				// the range without validation.
				val.Delete();
				if (HasValidation) {
					var f1 = Formula1R1C1;
					var f2 = Formula2R1C1;
					// The R1C1 form is used as the source; in A1 mode it is converted relative to
					// the target's first cell, so relative references follow the range being
					// written.
					if (App.ExcelApp.ReferenceStyle == Excel.XlReferenceStyle.xlA1) {
						var r1 = range.ExcelRange.Cells[1, 1];
						if (!String.IsNullOrEmpty(f1) && f1.StartsWith("="))
							f1 = App.ExcelApp.ConvertFormula(f1, Excel.XlReferenceStyle.xlR1C1, Excel.XlReferenceStyle.xlA1, System.Type.Missing, r1);
						if (!String.IsNullOrEmpty(f2) && f2.StartsWith("="))
							f2 = App.ExcelApp.ConvertFormula(f2, Excel.XlReferenceStyle.xlR1C1, Excel.XlReferenceStyle.xlA1, System.Type.Missing, r1);
                    }
					val.Add(Type, AlertStyle, Operator, f1, f2);
					val.ErrorMessage = ErrorMessage;
					val.ErrorTitle = ErrorTitle;
					val.IgnoreBlank = IgnoreBlank;
					val.IMEMode = IMEMode;
					val.InCellDropdown = InCellDropdown;
					val.InputMessage = InputMessage;
					val.InputTitle = InputTitle;
					val.ShowError = ShowError;
					val.ShowInput = ShowInput;
				}
			}

			public override RangeProp New() {
				return new Validation();
			}

			/// <summary>
			/// Display names used by GetDescription; a type or operator missing here gives "Not
			/// supported".
			/// </summary>
			private static readonly Dictionary<Excel.XlDVType, string> TypeNames = new Dictionary<Excel.XlDVType, string> {
				{ Excel.XlDVType.xlValidateWholeNumber, "Whole number" },
				{ Excel.XlDVType.xlValidateDecimal, "Decimal" },
				{ Excel.XlDVType.xlValidateTextLength, "Text length" },
				{ Excel.XlDVType.xlValidateDate, "Date" },
				{ Excel.XlDVType.xlValidateTime, "Time" },
				{ Excel.XlDVType.xlValidateList, "List" },
				{ Excel.XlDVType.xlValidateCustom, "Custom" },
			};

			private static readonly Dictionary<Excel.XlFormatConditionOperator, string> OperatorNames = new Dictionary<Excel.XlFormatConditionOperator, string> {
				{ Excel.XlFormatConditionOperator.xlBetween, "Between" },
				{ Excel.XlFormatConditionOperator.xlNotBetween, "Not between" },
				{ Excel.XlFormatConditionOperator.xlEqual, "Equals to" },
				{ Excel.XlFormatConditionOperator.xlNotEqual, "Does not equal to" },
				{ Excel.XlFormatConditionOperator.xlGreater, "Greater than" },
				{ Excel.XlFormatConditionOperator.xlLess, "Less than" },
				{ Excel.XlFormatConditionOperator.xlGreaterEqual, "Greater than or equal to" },
				{ Excel.XlFormatConditionOperator.xlLessEqual, "Less than or equal to" },
			};

			/// <summary>
			/// A whole-number rule with xlBetween gives "Whole number between". When both names are
			/// known, list and custom rules give only the type name.
			/// </summary>
			public string GetDescription() {
				if (!HasValidation)
					return "None";
				if (!TypeNames.ContainsKey(Type) || !OperatorNames.ContainsKey(Operator) )
					return "Not supported";
				if (Type == Excel.XlDVType.xlValidateCustom || Type == Excel.XlDVType.xlValidateList)
					return TypeNames[Type];
				return $"{TypeNames[Type]} {OperatorNames[Operator].ToLower()}";
            }

			/// <summary>
			/// Returns labels for the formula fields the rule uses. A date rule with xlLess gives
			/// ("End date", null); with xlEqual it gives ("Date", null).
			/// </summary>
			public (string f1, string f2) GetFormulaTitles() {
				if (!HasValidation)
					return (null, null);
				string f1 = null, f2 = null, v = null;
				switch (Type) {
					case Excel.XlDVType.xlValidateWholeNumber:
					case Excel.XlDVType.xlValidateDecimal:
						v = "Value";
						f1 = "Minimum";
						f2 = "Maximum";
						break;
					case Excel.XlDVType.xlValidateTextLength:
						v = "Length";
						f1 = "Minimum";
						f2 = "Maximum";
						break;
					case Excel.XlDVType.xlValidateDate:
						v = "Date";
						f1 = "Start date";
						f2 = "End date";
						break;
					case Excel.XlDVType.xlValidateTime:
						v = "Time";
						f1 = "Start time";
						f2 = "End time";
						break;
					case Excel.XlDVType.xlValidateList:
						return ("Source", null);
					case Excel.XlDVType.xlValidateCustom:
						return ("Formula", null);
				}
				// Between operators use both bounds, greater-than ones only the lower, less-than
				// ones only the upper, and all others the value label.
				switch (Operator) {
					case Excel.XlFormatConditionOperator.xlBetween:
					case Excel.XlFormatConditionOperator.xlNotBetween:
						return (f1, f2);
					case Excel.XlFormatConditionOperator.xlGreater:
					case Excel.XlFormatConditionOperator.xlGreaterEqual:
						return (f1, null);
					case Excel.XlFormatConditionOperator.xlLess:
					case Excel.XlFormatConditionOperator.xlLessEqual:
						return (f2, null);
					default:
						return (v, null);
                }
			}
		}
	}
}
