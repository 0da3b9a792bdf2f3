/*
 * Captures a range's font either as one ExcelFont for the whole range or, for a single cell with
 * mixed formatting, as character runs. ApplyProp uses whichever was set and prefers the
 * whole-range font.
 */
using System;
using System.Drawing;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Font : RangeProp {
			public ExcelFont F { get; set; }
			public Characters<Excel.Range> Chars { get; set; }

			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange is Excel.Range r) {
					var f1 = new ExcelFont();
					if (f1.TryToDerive(r.Font)) {
						F = f1;
					}
					else if (range.Area > 1)
						return false;
					else {
						// The accessor maps a start and optional length to Range.Characters,
						// passing Type.Missing when no length is given.
						var f2 = new Characters<Excel.Range>((o, s, l) => o.Characters[s, l.HasValue ? (object)l.Value : Type.Missing]);
						if (!f2.TryToDerive(r))
							return false;
						Chars = f2;
					}
					DerivedFrom = range;
					return true;
				}
				return false;
			}

			protected override void ApplyProp(FastRange range) {
				if (F != null) {
					F.Apply(range.ExcelRange.Font);
					return;
				}
				if (range.Area == 1 && Chars != null) {
					Chars.Apply(range.ExcelRange);
					return;
				}
				throw new UnexpectedException("Font or characters must be set.");
			}

			public override RangeProp New() {
				return new Font();
			}
		}
	}
}
