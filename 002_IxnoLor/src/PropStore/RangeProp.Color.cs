/*
 * Captures a range's interior colour as an ExcelColor and writes it back to the interior. Deriving
 * fails when there is no interior or ExcelColor.TryToDerive cannot read one colour.
 */
using System.Drawing;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Color : RangeProp {
			public ExcelColor ExcelColor { get; set; }
			
			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange?.Interior is Excel.Interior high) {
					if (ExcelColor.TryToDerive(high, out var color))
						ExcelColor = color;
                    else return false;
                    DerivedFrom = range;
					return true;
				}
				else return false;
			}

			protected override void ApplyProp(FastRange range) {
				var i = range.ExcelRange.Interior;
				ExcelColor.Apply(i);
			}
			
			public override RangeProp New() {
				return new Color();
			}
		}
	}
}
