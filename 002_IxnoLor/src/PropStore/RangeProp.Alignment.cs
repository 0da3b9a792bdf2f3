/*
 * Captures the alignment and merge settings of a range from Excel and writes them back.
 * TryToDerive reads each setting in turn and returns false as soon as one is not of the expected
 * type, as when cells differ. ApplyProp sets merge state first and then the rest.
 */
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Alignment : RangeProp {
			public Excel.XlHAlign HorizontalAlignment { get; set; }
			public Excel.XlVAlign VerticalAlignment { get; set; }

			public bool WrapText { get; set; }

			public int Orientation { get; set; }

			public bool AddIndent { get; set; }

			public int IndentLevel { get; set; }

			public bool ShrinkToFit { get; set; }

			public int ReadingOrder { get; set; }

			public bool MergeCells { get; set; }

			public override bool TryToDerive(FastRange range) {
				// Merge state is read first because a merged range is then replaced by the whole
				// merge area of its first cell, so the other settings come from the full merged
				// block.
				if (range?.ExcelRange?.MergeCells is bool m)
					MergeCells = m;
				else return false;

				if (MergeCells) {
					range = new FastRange(range.ExcelRange.Cells[1, 1].MergeArea);
				}

				var erange = range.ExcelRange;
				if (erange.HorizontalAlignment is int h)
					HorizontalAlignment = (Excel.XlHAlign)h;
				else return false;
                if (erange.VerticalAlignment is int v)
					VerticalAlignment = (Excel.XlVAlign)v;
				else return false;
                if (erange.WrapText is bool w)
					WrapText = w;
				else return false;
                if (erange.Orientation is int o)
					Orientation = o;
				else return false;
                if (erange.AddIndent is bool a)
					AddIndent = a;
				else return false;
                if (erange.IndentLevel is int i)
					IndentLevel = i;
				else return false;
                if (erange.ShrinkToFit is bool s)
					ShrinkToFit = (bool)erange.ShrinkToFit;
				else return false;
                ReadingOrder = erange.ReadingOrder;
				// When the range was merged, DerivedFrom holds the merge area rather than the
				// range passed in.
				DerivedFrom = range;
				return true;
			}

			protected override void ApplyProp(FastRange range) {
				var er = range.ExcelRange;
				er.MergeCells = MergeCells;
				er.HorizontalAlignment = HorizontalAlignment;
				er.VerticalAlignment = VerticalAlignment;
				er.WrapText = WrapText;
				er.Orientation = Orientation;
				er.AddIndent = AddIndent;
				er.IndentLevel = IndentLevel;
				er.ShrinkToFit = ShrinkToFit;
				er.ReadingOrder = ReadingOrder;
			}

			public override RangeProp New() {
				return new Alignment();
			}
		}
	}
}
