/*
 * Captures one number format string for a range and writes it back; deriving fails when
 * NumberFormat is not a string, as for cells with differing formats.
 */
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;
using log4net;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class NumberFormat : RangeProp {
			public string Format { get; set; }

			public NumberFormat() { }
			public NumberFormat(string format) {
				Format = format;
			}

			public override bool TryToDerive(FastRange range) {
				this.Format = range.ExcelRange?.NumberFormat as string;
				if (Format == null)
					return false;
				DerivedFrom = range;
				return true;
			}

			protected override void ApplyProp(FastRange range) {
				range.ExcelRange.NumberFormat = this.Format;
			}

			public override RangeProp New() {
				return new NumberFormat();
			}
		}
	}
}
