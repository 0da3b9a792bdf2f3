/*
 * Captures the Style object attached to a range and assigns it back. Deriving fails when the range
 * has no single Style, and applying throws when none was captured.
 */
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Style : RangeProp {
			public Excel.Style ExcelStyle { get; set; }

			public override bool TryToDerive(FastRange range) {
				if (!(range?.ExcelRange?.Style is Excel.Style style))
					return false;
				ExcelStyle = style;
				DerivedFrom = range;
				return true;
			}

			protected override void ApplyProp(FastRange range) {
				if (ExcelStyle == null)
					throw new UnexpectedException("No style to apply.");
				range.ExcelRange.Style = ExcelStyle;
			}

			public override RangeProp New() {
				return new Style();
			}
		}
	}
}
