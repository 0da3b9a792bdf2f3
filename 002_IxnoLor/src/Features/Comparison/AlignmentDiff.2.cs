using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Comparison
{
	/// <summary>
	/// Represents the difference regarding missing rows or columns between sources
	/// </summary>
	internal partial class AlignmentDiff : TreeItem
	{
		public Side? ExtraSide
		{
			get
			{
				// Null when both sides have the same number of extra lines.
				if (_extraLines.Left <= _extraLines.Right)
				{
					return _extraLines.Left < _extraLines.Right ? (Side?)Side.Right : null;
				}

				return Side.Left;
			}
		}

		/// <summary>
		/// Returns the index where missing row or column is
		/// </summary>
		public Sided<int> BeforeLine
		{
			get { return _beforeLine; }
		}

		/// <summary>
		/// Gives the number of extra lines in the corresponding side. If the line is totally missing, it is considered as the only extra line: the
		/// whole row or column has to be created
		/// </summary>
		public Sided<int> ExtraLines
		{
			get { return _extraLines; }
		}

		public override Sided<string> Title
		{
			get { return Parent.Title; }
		}

		public override string DisplayCount
		{
			get { return DiffCount.ToString("N0"); }
		}

		/// <summary>
		/// Gets a location description for the diff on each side
		/// </summary>
		public override Sided<string> Formula
		{
			get { return _formula; }
		}

		/// <summary>
		/// Instantiates a new alignment diff
		/// </summary>
		public AlignmentDiff(TreeItem parent, TaskItem task, Alignment mode, Sided<int> beforeLine, Sided<int> extraLines) : base(parent)
		{
			_mode = mode;
			Task = task;
			_beforeLine = beforeLine;
			_extraLines = extraLines;
			_dirty = true;
			Update();
		}

		/// <summary>
		/// Recomputes the placement on sheet and the labels when dirty
		/// </summary>
		public void Update()
		{
			if (!_dirty)
			{
				return;
			}

			// Reuses the existing FastRange on a side only when its rectangle is unchanged, so a
			// side is rebuilt only when its placement moves.
			FastRange = PlaceOnSheet().Select((r, s) => FastRange[s] != null && FastRange[s].Rectangle == r ? FastRange[s] : new FastRange(r, Task.FastRange[s]));
			UpdateLabelsPrivate();
			_dirty = false;
		}

		/// <summary>
		/// Recomputes the position and labels, then propagates any count change to the ancestors
		/// </summary>
		public override void UpdateLabels()
		{
			UpdatePosition(FastRange.Select(f => f?.Rectangle ?? Rectangle.Empty));
			var oldCount = DiffCount;
			UpdateLabelsPrivate();
			if (DiffCount == oldCount)
			{
				return;
			}

			// Only the change is added, so ancestors keep totals from their other children.
			foreach (var anc in TreeHelpers.ThisAndUp(Parent))
			{
				anc.DiffCount += DiffCount - oldCount;
			}
		}

		private void UpdatePosition(Sided<Rectangle> newPlace)
		{
			foreach (var s in Sides.Both)
			{
				// An empty rectangle on a side resets beforeLine to 0, which UpdateLabelsPrivate
				// treats as not present and ApplyDelta skips.
				if (newPlace[s].IsEmpty)
				{
					_beforeLine[s] = 0;
					continue;
				}

				if (_mode == Alignment.Rows)
				{
					// A side with extra lines takes its size from the new rectangle and sits just
					// past its end; a side without them only records where it starts.
					if (_extraLines[s] > 0)
					{
						_extraLines[s] = newPlace[s].Height;
						_beforeLine[s] = newPlace[s].Bottom;
					}
					else
					{
						_beforeLine[s] = newPlace[s].Top;
					}
				}
				else if (_mode == Alignment.Columns)
				{
					if (_extraLines[s] > 0)
					{
						_extraLines[s] = newPlace[s].Width;
						_beforeLine[s] = newPlace[s].Right;
					}
					else
					{
						_beforeLine[s] = newPlace[s].Left;
					}
				}
			}
		}

		private void UpdateLabelsPrivate()
		{
			// Only counted as a diff when present on both sides
			DiffCount = _beforeLine.Left == 0 || _beforeLine.Right == 0 ? 0 : Math.Abs(_extraLines.Left - _extraLines.Right);
			foreach (var s in Sides.Both)
			{
				// When the extra lines reach back to or past line 1 there is no surviving block to
				// address, e.g. beforeLine 3 with 3 extra lines gives 0.
				if (_beforeLine[s] - _extraLines[s] <= 0)
				{
					_formula[s] = "<deleted cells>";
				}
				else
				{
					string beforeDescription;
					if (_mode == Alignment.Rows)
					{
						if (_extraLines[s] > 0)
						{
							// The block covers the lines just above beforeLine: beforeLine 10 with
							// 3 extra lines gives rows 7 to 9.
							_formula[s] = ExcelRange.EntireRowAddress(Model.Options.FormulaStyle, _beforeLine[s] - _extraLines[s], _beforeLine[s] - 1);
						}
						else if (_extraLines[Sides.Opposite(s)] > 0)
						{
							beforeDescription = (Model.Options.FormulaStyle.IsR1C1 ? Model.Options.FormulaStyle.Locale[LocalePart.Row] : "") + _beforeLine[s].ToString(Model.Options.FormulaStyle.Locale.Culture);
							_formula[s] = $"<missing {DiffCount} row{(DiffCount == 1 ? "" : "s")} above {beforeDescription}>";
						}
						else
						{
							_formula[s] = "";
						}
					}
					else if (_mode == Alignment.Columns)
					{
						if (_extraLines[s] > 0)
						{
							_formula[s] = ExcelRange.EntireColumnAddress(Model.Options.FormulaStyle, _beforeLine[s] - _extraLines[s], _beforeLine[s] - 1);
						}
						else if (_extraLines[Sides.Opposite(s)] > 0)
						{
							beforeDescription = Model.Options.FormulaStyle.IsR1C1 ? Model.Options.FormulaStyle.Locale[LocalePart.Column] + _beforeLine[s].ToString(Model.Options.FormulaStyle.Locale.Culture) : ExcelRange.ColumnNumberToName(_beforeLine[s]);
							_formula[s] = $"<missing {DiffCount} column{(DiffCount == 1 ? "" : "s")} before {beforeDescription}>";
						}
						else
						{
							_formula[s] = "";
						}
					}
				}
			}

			var side = ExtraSide;
			// A single arrow label is used only when the other side has no extra lines at all;
			// otherwise both formulas are shown side by side.
			if (side != null && _extraLines[Sides.Opposite((Side)side)] == 0)
			{
				// The arrow follows the displayed side, so it is flipped when the sides are
				// swapped in the model.
				var cachedSide = Model.SidesSwapped ? Sides.Opposite((Side)side) : (Side)side;
				Label = (cachedSide == Side.Right ? "←" : "") + " " + _formula[(Side)side] + " " + (cachedSide == Side.Left ? "→" : "");
				return;
			}

			if (_formula.Left != "" && _formula.Right != "")
			{
				Label = _formula.Left + " " + (_extraLines.Left == _extraLines.Right ? "=" : "≠") + " " + _formula.Right;
			}
		}

		/// <summary>
		/// Computes where to place this diff on sheet according to what's around
		/// </summary>
		/// <returns>Where to place this diff on sheet</returns>
		private Sided<Rectangle> PlaceOnSheet()
		{
			var result = new Sided<Rectangle>();
			foreach (var s in Sides.Both)
			{
				Rectangle rect;
				if (_mode == Alignment.Rows)
				{
					// Without extra lines the diff is a single cell at beforeLine, in the task
					// range's first column.
					rect = new Rectangle(Task.FastRange[s].Rectangle.X, _beforeLine[s], 1, 1);
					if (_extraLines[s] > 0)
					{
						// Extra rows span the whole sheet width, starting extraLines rows above
						// beforeLine.
						rect = new Rectangle(1, rect.Y - _extraLines[s], Task.ParsingContext[s].SheetSize.Width, _extraLines[s]);
					}
				}
				else
				{
					rect = new Rectangle(_beforeLine[s], Task.FastRange[s].Rectangle.Y, 1, 1);
					if (_extraLines[s] > 0)
					{
						rect = new Rectangle(rect.X - _extraLines[s], 1, _extraLines[s], Task.ParsingContext[s].SheetSize.Height);
					}
				}

				result[s] = rect;
			}

			return result;
		}

		/// <summary>
		/// On alignment, it moves diff that are after beforeLine (and in the same line/column) of the number. Quite a difficult function to read due
		/// to row column independent handling
		/// </summary>
		public void ApplyDelta(Side s, int d)
		{
			// A side with beforeLine 0 has no placement, so there is nothing to shift.
			if (_beforeLine[s] == 0)
			{
				return;
			}

			// Moving the others
			foreach (var toMove in TreeHelpers.VerticalSearch(Task, i =>
			{
				var particular = i as AlignmentDiff;
				// Only diffs of the same mode at or after this one's position on side s are
				// shifted.
				return particular != null && particular != this && particular._mode == _mode && particular._beforeLine[s] >= _beforeLine[s];
			}, null).Cast<AlignmentDiff>())
			{
				toMove._beforeLine[s] += d;
				toMove._dirty = true;
			}
			if (s == Side.Left && Model.JobType != Enums.Type.Excel && Model.Job.Children.Count > 1)
			{
				Model.Invalidated = true;
			}
			// Change count
			_extraLines[s] += d;
			_beforeLine[s] += d;
			_dirty = true;
			foreach (var anc in TreeHelpers.ThisAndUp(Parent))
			{
				// Ancestors' counts drop by d.
				anc.DiffCount -= d;
			}
		}

		/// <summary>
		/// Returns the ref to style Lormevia Alignment, creates it when missing
		/// </summary>
		private static Style GetAlignmentStyle(Workbook wkb)
		{
			var s = ExcelBook.GetStyle(wkb, "Lormevia Alignment");
			if (s == null)
			{
				s = wkb.Styles.Add("Lormevia Alignment");
				// Failures while clearing the Include flags are ignored; the style is still
				// returned.
				try
				{
					s.IncludeAlignment = false;
					s.IncludeBorder = false;
					s.IncludeFont = false;
					s.IncludeNumber = false;
					s.IncludeProtection = false;
					s.IncludePatterns = false;
				}
				catch
				{
				}
			}
			return s;
		}
	}
}
