/*
 * Captures the height, and optionally the outline level, of the rows under a range, and writes
 * them back to whole rows. IncludeOutline is set once in the constructor and passed on by New, so
 * copies read and write the same settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class RowHeight : RangeProp {
			public bool IncludeOutline { get; }

			public double Height { get; set; }

			public double OutlineLevel { get; set; }

			public RowHeight(bool includeOutline) {
				IncludeOutline = includeOutline;
			}

			public override RangeProp New() {
				return new RowHeight(IncludeOutline);
			}
			
			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange?.EntireRow is Excel.Range row) {
					if (row.RowHeight is double h)
						Height = h;
                    else return false;
                    if (IncludeOutline) {
						if (row.OutlineLevel is double l)
							OutlineLevel = l;
						else return false;
                    }
                    DerivedFrom = range;
					return true;
				}
				return false;
			}

			public override List<FastRange> Split(FastRange range, ISheetContext ctx) {
				var usedRange = ctx.UsedRectangle;
				// The test rectangle spans columns 1 through the range's last column, across the
				// used rows. Used rows 2–9 and a range over rows 5–12, columns 1–3 give (1,2,3,8);
				// the range crosses it, so the range is cut along it.
				var rectangle = new Rectangle(1, usedRange.Y, range.Rectangle.Right - 1, usedRange.Height);
				if (!rectangle.Contains(range.Rectangle) 
					&& rectangle.IntersectsWith(range.Rectangle))
					return range.GetNonOverlappingParts(rectangle);
				return range.SplitInTwo(SplitMode.Vertically);
			}

			protected override void ApplyProp(FastRange range) {
				// Only column 1 of the range's rows is addressed, because EntireRow widens it
				// anyway.
				var target = new FastRange(new Rectangle(1, range.Rectangle.Y, 1, range.Rectangle.Height),
					range);
				var er = target.ExcelRange?.EntireRow;
				if (er == null)
					throw new UnexpectedException($"Cannot apply row height: invalid target {target.Rectangle}");
				er.RowHeight = Height;
				if (IncludeOutline) {
					if (OutlineLevel == 0)
						throw new UnexpectedException("Outline level must be greater than zero.");
					er.OutlineLevel = OutlineLevel;
				}
			}
		}
	}
}
