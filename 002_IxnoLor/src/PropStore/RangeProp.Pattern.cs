/*
 * Captures the interior fill pattern and its colour and writes them back. ExcelColor reads and
 * writes the colour through the two accessor pairs passed in, one for the colour index and one for
 * the colour value, so it handles the pattern colour as well as the plain interior colour.
 */
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Pattern : RangeProp {
			public ExcelColor PatternColor { get; set; }

			public Excel.XlPattern ExcelPattern { get; set; }

			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange?.Interior is Excel.Interior i) {
					if (i.Pattern is int p)
						ExcelPattern = (Excel.XlPattern)p;
                    else return false;

                    if (ExcelColor.TryToDerive(i, i_ => i_.PatternColorIndex, i_ => i_.PatternColor, out var c))
						PatternColor = c;
                    else return false;
                    DerivedFrom = range;
					return true;
				}
				return false;
			}

			protected override void ApplyProp(FastRange range) {
				var i = range.ExcelRange.Interior;
				i.Pattern = ExcelPattern;
				PatternColor.Apply<Excel.Interior>(i, (i_, c) => i.PatternColorIndex = c, (i_, c) => i.PatternColor = c);
			}

			public override RangeProp New() {
				return new Pattern();
			}
		}
	}
}
