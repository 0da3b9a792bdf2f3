/*
 * Captures the width, and optionally the outline level, of the columns under a range, and writes
 * them back to whole columns. IncludeOutline is fixed at construction and carried into New, so
 * clones read and write the same settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class ColumnWidth : RangeProp {
			public bool IncludeOutline { get; }

			public double Width { get; set; }

			public double OutlineLevel { get; set; }

			public ColumnWidth(bool includeOutline) {
				IncludeOutline = includeOutline;
			}

			public override RangeProp New() {
				return new ColumnWidth(IncludeOutline);
			}

			public override bool TryToDerive(FastRange range) {
				if (range?.ExcelRange?.EntireColumn is Excel.Range col) {
					if (col.ColumnWidth is double w)
						Width = w;
					else return false;
					if (IncludeOutline) {
						if (col.OutlineLevel is double l)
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
				// The test rectangle spans the used columns from row 1 down to the range's last
				// row. Used columns 3–6 and a range over columns 1–8, rows 5–6 give (3,1,4,6); the
				// range crosses it, so the range is cut along it.
				var rectangle = new Rectangle(usedRange.X, 1, usedRange.Width, range.Rectangle.Bottom - 1);
				if (!rectangle.Contains(range.Rectangle)
					&& rectangle.IntersectsWith(range.Rectangle))
					return range.GetNonOverlappingParts(rectangle);
				return range.SplitInTwo(SplitMode.Horizontally);
			}

			protected override void ApplyProp(FastRange range) {
				// Only row 1 of the range's columns is addressed, because EntireColumn widens it
				// anyway.
				var target = new FastRange(new Rectangle(range.Rectangle.X, 1, range.Rectangle.Width, 1),
					range);
				var ec = target.ExcelRange?.EntireColumn;
				if (ec == null)
					throw new UnexpectedException($"Cannot apply column width: invalid target {target.Rectangle}");
				ec.ColumnWidth = Width;
				if (IncludeOutline) {
					if (OutlineLevel == 0)
						throw new UnexpectedException("Outline level must be greater than zero.");
					ec.OutlineLevel = OutlineLevel;
				}
			}
		}
	}
}
