/*
 * Base node of a two-sided comparison tree that keeps, for the left and right side, a range, its
 * sheet, formulas and values. Parents fold their children's formulas or values into one summary
 * through SetData, keeping a side's data only while every child agrees. SyncWithExcel walks the
 * tree children-first, re-reads each side's range rectangle, drops ranges or sheets that no longer
 * exist and then refreshes labels. Process runs one unit of work under a cancellation token linked
 * to a per-task skip token, and records the stop and error state that DisplayCount shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Lormevia.Common;
using Lormevia.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Compare {

	internal abstract class TreeItem: ISelectable, ITreeItem<TreeItem>, IRootedItem<TreeItem>, IHidable {

		private Sided<object> _value;
		private Sided<bool> _valueExists;
		private Sided<string> _formulaA1;
		private Sided<string> _formulaR1C1;
		private Sided<FastRange> _fastRange;
		private Sided<Excel.Range> _excelRange;
		private Sided<object> _excelSheet;
		/// <summary>
		/// The first SetFormula or SetValue call sets this, and later calls merge into the stored
		/// data instead of replacing it.
		/// </summary>
		private bool _isSet;

		public abstract void UpdateLabels();

		public Model Model { get; }

		protected readonly List<TreeItem> _children = new List<TreeItem>();
		protected TreeItem(Model model) {
			Model = model;
		}

		protected TreeItem(TreeItem parent) {
			Model = parent.Model;
			Parent = parent;
		}

		public TreeItem Parent { get; private set; }
		public IReadOnlyList<TreeItem> Children => _children;

		public int DiffCount { get; set; }

		public virtual string DisplayCount {
			get {
				if (!string.IsNullOrEmpty(ErrorMessage)) {
					return "Error: " + ErrorMessage;
				}
				// For example, a stopped item with 1234 differences shows "At least 1,234",
				// because N0 adds the culture's digit grouping.
				return (WasStopped ? "At least " : "") + DiffCountString(DiffCount);
			}
		}

		public string ErrorMessage { get; private set; }

		public bool IsHidden { get; protected set; }

		public bool WasStopped { get; protected set; }

		public virtual Sided<string> Formula {
			get {
				if (Model.Options.Mode == CompareMode.Values) {
					// In Values mode, a side whose value is marked missing yields null instead of
					// a formatted empty value.
					return _value.Select((v, s) => !_valueExists[s] ? null : ExcelValue.AsDisplayString(v, false));
				}
				return Model.Options.ReferenceStyle == Excel.XlReferenceStyle.xlA1
					? _formulaA1 : _formulaR1C1;
			}
		}

		public Sided<string> FormulaA1 => _formulaA1;
		public Sided<string> FormulaR1C1 => _formulaR1C1;
		public Sided<object> Value => _value;

		public virtual Sided<string> Title { get; protected set; }

		public string Label { get; set; }

		public Sided<FastRange> FastRange {
			get => _fastRange;
			protected set {
				_fastRange = value;
				// The setter also rebuilds the cached Excel range and sheet for each side, and a
				// null side gives null for both.
				_excelRange = new Sided<Excel.Range>(value.Left?.ExcelRange, value.Right?.ExcelRange);
				_excelSheet = new Sided<object>(value.Left?.Worksheet, value.Right?.Worksheet);
			}
		}
		public virtual Sided<Excel.Range> ExcelRange => _excelRange;
		public virtual Sided<object> ExcelSheet => _excelSheet;

		/// <summary>
		/// Uses the range on the active side and falls back to its sheet once the range has been
		/// dropped.
		/// </summary>
		public object ExcelLocation => ExcelRange[Model.ActiveSide] ?? ExcelSheet[Model.ActiveSide];

		public virtual void SyncWithExcel() {
			// Children sync first, so their state is current before this item decides whether to
			// relabel.
			foreach (var child in Children) {
				child.SyncWithExcel();
			}

			var change = new Sided<bool>(false, false);
			foreach (var side in Sides.Both) {
				if (_fastRange[side] != null) {
					var rect = IxnoLor.ExcelRange.GetRectangle(_fastRange[side].ExcelRange);
					change[side] = rect != _fastRange[side].Rectangle;
					// An empty rectangle means the range is gone, but the sheet is cleared only if
					// it is also invalid, so ExcelLocation can still fall back to it.
					if (rect.IsEmpty) {
						if (!IxnoLor.ExcelSheet.IsValid(_fastRange[side].Worksheet)) {
							_excelSheet[side] = null;
						}
						_fastRange[side] = null;
						_excelRange[side] = null;
					} else if (change[side]) {
						_fastRange[side] = new FastRange(rect, _fastRange[side]);
					}
				} else if (_excelSheet[side] != null && _excelSheet[side] is Excel.Worksheet sheet
						&& !IxnoLor.ExcelSheet.IsValid(sheet)) {
					change[side] = true;
					_excelSheet[side] = null;
				}
			}

			// A JobItem relabels on every sync, even when nothing changed.
			if (change.Left || change.Right || this is JobItem) {
				UpdateLabels();
			}
		}

		protected void SetData(TreeItem child) {
			if (Model.Options.Mode == CompareMode.Formulas) {
				SetFormula(child._formulaR1C1, child._formulaA1);
			} else if (Model.Options.Mode == CompareMode.Values) {
				SetValue(child._value, child._valueExists);
			}
		}

		protected void SetFormula(Sided<string> formulaR1C1, Sided<string> formulaA1) {
			if (!_isSet) {
				_formulaA1 = formulaA1;
				_formulaR1C1 = formulaR1C1;
				_isSet = true;
			} else {
				foreach (var side in Sides.Both) {
					// A later value that differs clears the side if either value is a formula or
					// null, and two differing constants become "<inputs>". For example, "5" then
					// "7" gives "<inputs>", while "=A1" then "7" gives null. A cleared side stays
					// null because null is skipped here.
					if (_formulaR1C1[side] != null && _formulaR1C1[side] != formulaR1C1[side]) {
						if (_formulaR1C1[side].StartsWith("=")
								|| formulaR1C1[side] == null || formulaR1C1[side].StartsWith("=")) {
							_formulaR1C1[side] = null;
							_formulaA1[side] = null;
						} else {
							_formulaR1C1[side] = "<inputs>";
							_formulaA1[side] = "<inputs>";
						}
					}
				}
			}
		}

		protected void SetValue(Sided<object> value, Sided<bool> valueExists) {
			if (!_isSet) {
				_value = value;
				_valueExists = valueExists;
				_isSet = true;
			} else {
				foreach (var side in Sides.Both) {
					// The tolerance is 0, so values must match exactly, and a side marked missing
					// stays missing.
					if (_valueExists[side] && !ExcelValue.Equals(_value[side], value[side], 0d)) {
						_value[side] = null;
						_valueExists[side] = false;
					}
				}
			}
		}

		public static string DiffCountString(int count, string name = "", string prep = "",
				int blockCount = 0, string blockName = "") {
			string s = string.Format("{0:N0}", count);
			if (!string.IsNullOrEmpty(name)) {
				s += " " + name + (count == 1 ? "" : "s");
			}
			// For example, DiffCountString(3, "cell", "in", 2, "block") gives "3 cells in 2
			// blocks", and the block part appears only when count exceeds one.
			if (count > 1 && blockCount > 0 && !string.IsNullOrEmpty(prep) && !string.IsNullOrEmpty(blockName)) {
				s += string.Format(" {0} {1:N0} {2}{3}", prep, blockCount, blockName, blockCount > 1 ? "s" : "");
			}
			return s;
		}

		// compare ranges based on right file
		protected static int Compare(TreeItem x, TreeItem y) {
			return IxnoLor.FastRange.ComparePositions(x.FastRange.Right, y.FastRange.Right);
		}

		protected void Process(CancellationToken stop, ProgressInfo info, Action<CancellationToken> action) {
			WasStopped = stop.IsCancellationRequested;
			if (WasStopped) {
				return;
			}

			// A fresh skip token means a skip cancels only this action, and restoring the old
			// token lets nested Process calls unwind in order.
			var oldSkipTask = info.SkipTask;
			info.SkipTask = new CancellationTokenSource();
			var source = CancellationTokenSource.CreateLinkedTokenSource(stop, info.SkipTask.Token);

			try {
				action(source.Token);

			} catch (Exception ex) when (ex is OperationCanceledException || ex is MessageException) {
				WasStopped = true;
				if (ex is MessageException) {
					ErrorMessage = ex.Message;
				}

			} finally {
				// This also catches a stop or skip that was requested after the action returned
				// without throwing.
				WasStopped |= source.IsCancellationRequested;
				source.Dispose();
				info.SkipTask.Dispose();
				info.SkipTask = oldSkipTask;
			}
		}
	}
}
