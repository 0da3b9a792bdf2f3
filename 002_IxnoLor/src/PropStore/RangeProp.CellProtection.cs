/*
 * Captures the hidden-formula and locked flags of a range and reapplies them; deriving fails when
 * either flag is not a plain bool, as with cells that differ.
 */
using System;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class CellProtection : RangeProp {
			public bool FormulaHidden { get; set; }
			/// <summary>
			/// Starts true, matching Excel's default for cells.
			/// </summary>
			public bool Locked { get; set; } = true;
			
			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange is Excel.Range r) {
					if (r.FormulaHidden is bool f)
						FormulaHidden = f;
                    else return false;
                    if (r.Locked is bool l)
						Locked = l;
					else return false;
                    DerivedFrom = range;
					return true;
				}
				return false;
			}

			protected override void ApplyProp(FastRange range) {
				range.ExcelRange.FormulaHidden = FormulaHidden;
				range.ExcelRange.Locked = Locked;
			}

			public override RangeProp New() {
				return new CellProtection();
			}
		}
	}
}
