/*
 * Stores the eight border edges of a range in a fixed array whose slots line up with Indices and
 * ExcelIndices, and reads or writes them through a flag indexer. TryToDerive fills every slot with
 * one common border for multi-cell ranges, or reads edges one by one for a single cell. ApplyProp
 * writes one common border when all slots agree and ApplyIndividually is off; otherwise it writes
 * edge by edge.
 */
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Borders : RangeProp {
			private readonly ExcelBorder[] _borders = new ExcelBorder[8];

			/// <summary>
			/// Get returns the border shared by every flagged edge. It returns default when the
			/// flagged edges differ or no flag matches: left and top equal but bottom different
			/// gives default for EdgeLeft|EdgeTop|EdgeBottom.
			/// </summary>
			public ExcelBorder this[BorderEdges edges] {
				get {
					ExcelBorder? common = null;
					for (int i = 0; i < _borders.Length; i++) {
						if (!edges.HasFlag(Indices[i]))
							continue;
						if (common == null)
							common = _borders[i];
						else if (!common.Value.Equals(_borders[i]))
							return default(ExcelBorder);
					}
					return common ?? default(ExcelBorder);
				}
				set {
					for (int i = 0; i < _borders.Length; i++)
						if (edges.HasFlag(Indices[i]))
							_borders[i] = value;
				}
			}

			public bool ApplyIndividually { get; set; }

			private static readonly BorderEdges[] Indices = {
				BorderEdges.EdgeLeft, BorderEdges.EdgeTop, BorderEdges.EdgeBottom, BorderEdges.EdgeRight, BorderEdges.DiagonalUp, BorderEdges.DiagonalDown, BorderEdges.InsideVertical, BorderEdges.InsideHorizontal
			};

			private static readonly Excel.XlBordersIndex[] ExcelIndices = {
				Excel.XlBordersIndex.xlEdgeLeft,
				Excel.XlBordersIndex.xlEdgeTop,
				Excel.XlBordersIndex.xlEdgeBottom,
				Excel.XlBordersIndex.xlEdgeRight,
				Excel.XlBordersIndex.xlDiagonalUp,
				Excel.XlBordersIndex.xlDiagonalDown,
				Excel.XlBordersIndex.xlInsideVertical,
				Excel.XlBordersIndex.xlInsideHorizontal
			};

			public override bool TryToDerive(FastRange range) {
				var exrng = range?.ExcelRange;
				if (exrng?.Borders is Excel.Borders brds) {
					if (range.Area > 1) {
						if (!ExcelBorder.TryToDerive(brds, out var eb))
							return false;
						this[BorderEdges.All] = eb;
					}
					else for (int c = 0; c < 6; c++) {
							var brd = brds[ExcelIndices[c]];
							_borders[c].DeriveFrom(brd);
						}
				}
				else return false;
				DerivedFrom = range;
				return true;
			}

			protected override void ApplyProp(FastRange range) {
				var brds = range.ExcelRange.Borders;
				var eb = this[BorderEdges.All];
				if (eb.IsValid && !ApplyIndividually) {
					eb.Apply(brds);
					return;
				}
				for (int i = 0; i < _borders.Length; i++) {
					var wb = brds[ExcelIndices[i]];
					_borders[i].Apply(wb);
				}
			}

			public override RangeProp New() {
				return new Borders();
			}
		}
	}
}
