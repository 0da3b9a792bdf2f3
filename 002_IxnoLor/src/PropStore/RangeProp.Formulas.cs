/*
 * Captures a range's cell contents, either as a grid of formulas or as one array formula, and
 * writes them back in the reference style fixed at construction. A range wholly outside the used
 * area is marked empty and later cleared. A range that only partly overlaps the used area fails to
 * derive. When a store is given, its context supplies the used area, and an array range is
 * narrowed to where the stored object meets the array.
 */
using System;
using System.Drawing;
using System.Linq;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore {
	partial class RangeProp {
		public class Formulas : RangeProp {
			public ExcelArray Data { get; set; }

			public string ArrayFormula { get; set; }
			
			public string PrefixChar { get; set; }

			public bool IsEmpty { get; set; }

			public bool IsArray => ArrayFormula != null;

			public Excel.XlReferenceStyle ReferenceStyle { get; }

			public Formulas(Excel.XlReferenceStyle referenceStyle) {
				ReferenceStyle = referenceStyle;
			}

			public override RangeProp New() {
				return new Formulas(ReferenceStyle);
			}

			public override bool TryToDerive(FastRange range) {
				return TryToDerive(range, null);
			}

			public override bool TryToDerive(FastRange range, IStore<FastRange, ISheetContext> store) {
				if (range == null)
					return false;
				var context = store?.Context;
				var usedRectangle = context?.UsedRectangle ?? ExcelSheet.UsedRectangle(range.Worksheet);
				this.IsEmpty = !usedRectangle.IntersectsWith(range.Rectangle);
				if (!IsEmpty) {
					if (!usedRectangle.Contains(range.Rectangle))
						return false;

					if (!(range.ExcelRange is Excel.Range r))
						return false;

					if (r.HasArray is bool a) {
						if (a) {
							// An array on a protected sheet, or one that does not cover the whole
							// range, makes deriving fail. Otherwise the array formula is read from
							// the first cell alone.
							if (r.Worksheet.ProtectContents)
								return false;
							var currentArray = new FastRange(r.CurrentArray);
							if (!currentArray.Contains(range))
								return false;
							if (store != null) 
								range = store.StoredObject.Intersect(currentArray);
							ArrayFormula = ExcelRange.GetFormula(r.Cells[1, 1] as Excel.Range, ReferenceStyle);
							Data = null;
						}
						else {
							ArrayFormula = null;
							// The prefix character is read only when TransitionNavigKeys is off,
							// and ApplyProp later puts it in front of each value.
							if (!App.ExcelApp.TransitionNavigKeys) {
								if (r.PrefixCharacter is string prefix)
									this.PrefixChar = prefix;
								else return false;
							}
							var data = new ExcelArray(range.Rectangle.Height, range.Rectangle.Width);
							try {
								data.ReadFromSheet(r, ReferenceStyle == Excel.XlReferenceStyle.xlA1 ? CellContentOptions.A1 : CellContentOptions.R1C1);
							}
							catch {
								return false;
							}
							Data = data;
						}
                    }
					else return false;
				}
				DerivedFrom = range;
				return true;
			}

			protected override void ApplyProp(FastRange range) {
				if (this.IsEmpty) {
					range.ExcelRange.ClearContents();
					return;
				}
				if (IsArray) {
					ExcelRange.SetArrayFormula(range.ExcelRange, ArrayFormula, ReferenceStyle);
					return;
				}
				// Data was read with the derived range's height and width, so it can only be
				// written to a range of that same size.
				if (range.Rectangle.Size != Data.Size)
					throw new UnexpectedException("Range size doesn't match the data size.");
				if (!String.IsNullOrEmpty(PrefixChar)) {
					var data = new ExcelArray(Data.Size);
					for (int r = 1; r <= Data.Height; r++)
						for (int c = 1; c <= Data.Width; c++) 
							data[r, c] = $"{PrefixChar}{Data[r, c]}";
					data.WriteToSheet(range.ExcelRange, ReferenceStyle == Excel.XlReferenceStyle.xlA1 ? CellContentOptions.A1 : CellContentOptions.R1C1);
					return;
				}
				Data.WriteToSheet(range.ExcelRange, ReferenceStyle == Excel.XlReferenceStyle.xlA1 ? CellContentOptions.A1 : CellContentOptions.R1C1);
			}
		}
	}
}
