using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace IxnoLor.Features.Comparison;

internal abstract partial class TreeItem : ISelectable, ITreeItem<TreeItem>, IChildItem<TreeItem>, IHidable, IEquatable<TreeItem> {
	protected bool DataHasBeenSet;
	protected readonly List<TreeItem> _children = new();

	/// <summary>The model to whose diff we belong</summary> 
	public Model Model { get; }

	protected TreeItem(Model model) {
		Model     = model;
		IndexPath = new IndexPath();
	}

	protected TreeItem(TreeItem parent, int index) {
		Model = parent.Model;
		Parent         = parent;
		IndexPath      = new IndexPath(parent.IndexPath, index);
	}

	public TreeItem Parent { get; private set; }

	public IndexPath IndexPath { get; protected set; }
	public IReadOnlyList<TreeItem> Children => _children;
	public string Label    { get; protected set; } = "";
	public int    DiffCount { get; set; }

	// Used instead of Count which I was previously using to let me return strings like "1+ richtext objects",
	// because there are richtext objects in the sheet, but the tool stopped traversing after finding the first one.
	public virtual string DisplayCount => $"{ 
		(string.IsNullOrEmpty(ErrorMessage) 
			? $"{(WasStopped ? "At least " : "")}{(DiffCountString(DiffCount))}"
			: $"Error: {ErrorMessage}")
	}";
	
	public string? ErrorMessage { get; private set; }

	public bool IsHidden   { get; protected set; }
	public bool WasStopped { get; protected set; }

	public Sided<ItemData> Data {
		get => _data;
		protected set {
			// The first assignment stores the value as is; later assignments merge into it, so
			// UpdateData can fold every child's data into one node.
			if (!DataHasBeenSet) {
				_data      = value;
				DataHasBeenSet = true;
			} else {
				// Each side is merged on its own; a side whose cells disagree loses its shared
				// value so the node no longer shows it.
				foreach (var s in Sides.Both) {
				// The data and value sides' formulae are different at some cells - do we need to change our node?
					if (Model.Options.Mode == CompareMode.Formulas) {
						// "if some cells had formulae but some don't, then lets mark it as 'different inputs' instead of treating it as a value"
						if ((_data[s].Exists || _data![s].Label != null) &&
						    _data[s].Cell.FormulaR1C1 != value[s].Cell.FormulaR1C1) {
							// A differing formula on the new side clears this side, while a
							// constant that differs from an old constant becomes the
							// different-inputs label.
							if (value[s].Cell.FormulaR1C1?.StartsWith("=") ?? false) {
								// The new formula is different; clear the data
								_data[s] = default;
							} else if (_data[s].Cell.FormulaR1C1?.StartsWith("=") == false) {
								// Old side has a constant, but new side doesn't.
								_data[s] = new(Model.DifferentInputsLabel);
					}	}	} else {
						// In values mode only a differing cell value matters; formulae are
						// ignored.
						if (_data[s].Exists && !_data[s].Cell.Value.Equals(value[s].Cell.Value)) {
							_data[s] = default;
						}
					}
				}
			}
		}
	}

	public void SetData(Side s, ItemData data) => _data[s] = data;

	public void UpdateData() {
		if (Children.Count > 0) {
			// Resetting the flag makes the first child's data the starting point instead of
			// merging into stale data from an earlier pass.
			DataHasBeenSet = false;
			foreach (var c in Children) Data = c.Data;
		}
	}
	public virtual Sided<string> Title { get; protected set; }

	public virtual Sided<string> DisplayData => new(DisplayDataFor); string DisplayDataFor(Side s) => _data[s].Exists
		? Model.Options.Mode == CompareMode.Values
			? _data[s].Cell.Value.AsDisplayString(Model.Options.FormulaStyle, App.Excel.UserLocale, ExcelValueDisplayFormat.QuoteStrings)
			: _data[s].Cell.Formula(Model.Options.FormulaStyle.RefStyle)
		: _data[s].Label!;
	
	public Sided<FastRange?> FastRange
	{
		get => _fastRange;
		protected set
		{
			_fastRange		 = value;
			// The Excel range and sheet caches are rebuilt whenever the fast range is replaced, so
			// they always follow it.
			_excelRange		 = new(value.Left?.ExcelRange,			value.Right?.ExcelRange);
			_excelSheet = new(value.Left?.Worksheet as object, value.Right?.Worksheet as object);
	}	}

	private Sided<Excel.Range?>  _excelRange;
	public virtual Sided<Excel.Range?>  ExcelRange     => _excelRange;
	
	private Sided<object?> _excelSheet;
	public  virtual Sided<object?>      ExcelSheetOrBook  => _excelSheet;
	
	public object? ExcelLocation => ExcelRange[Model.ActiveSide]  ?? ExcelSheetOrBook[Model.ActiveSide];
	
	public bool     FormulaEditable(Side s) => FastRange[s] is not null
											&& (this is not TaskItem)
											&& (_data[s].Cell.FormulaR1C1 is not null || this is DiffItem);

	public virtual void SyncWithExcel() {
		// Children are synced first, so a parent's labels are refreshed after its children have
		// caught up.
		foreach (var c in Children) c.SyncWithExcel();

		var sheetChanged = new Sided<bool>(false);
	
		foreach (var s in Sides.Both) {
			var  range = _fastRange[s];
			if (range != null) {
				// We had a range - it might have disappeared, or moved.
				var actualRange = range.ExcelRange is { } excelRange
					? Lormevia.Common.ExcelRange.GetRectangle(excelRange)
					: System.Drawing.Rectangle.Empty;

				// A changed rectangle means the range moved or was resized in Excel, for example
				// after rows were inserted above it.
				sheetChanged[s] = actualRange != _fastRange[s]!.Rectangle;
					
				// An empty rectangle means the range no longer exists; the sheet is dropped too
				// only if it was deleted.
				if (actualRange.IsEmpty) {
					if (!ExcelSheet.IsValid(range.Worksheet)) _excelSheet[s]  = null;
					_fastRange[s]  = null;
					_excelRange[s] = null;
				}
				else if (sheetChanged[s]) {
					_fastRange[s] = new FastRange(actualRange, range);
				}
			} else {
				// With no range, only a deleted sheet counts as a change.
				if (_excelSheet[s] is Excel.Worksheet sheet)
					if (!ExcelSheet.IsValid(sheet)) {
						sheetChanged[s] = true;
							_excelSheet[s] = null;
			}	}	}

		// Job items always refresh their labels, even when nothing moved.
		if (sheetChanged.Left || sheetChanged.Right || this is JobItem) UpdateLabels(); // E.g. if our range has moved, our label will need updating
	}

	public abstract void UpdateLabels();

	/// <summary>
	/// For example, 3 with "cell", "in", 2, "row" gives "3 cells in 2 rows"; the block part appears
	/// only when count is above 1.
	/// </summary>
	public static string DiffCountString(int count, string name = "", string prep = "", int blockCount = 0, string blockName = "") {

		string s = $"{count:N0}";
		
		if (!string.IsNullOrEmpty(name))
			s += $" {name}" + (count == 1 ? "" : "s");
		
		if (count > 1 && blockCount > 0 && !string.IsNullOrEmpty(prep) && !string.IsNullOrEmpty(blockName))
			s += $" {prep} {blockCount:N0} {blockName}{(blockCount > 1 ? "s" : "")}";
		
		return s;
	}
	
	/// <summary>
	/// Items are ordered by their position on the right side.
	/// </summary>
	protected static int Compare(TreeItem x, TreeItem y) => Lormevia.Common.FastRange.ComparePositions(x.FastRange.Right   , y.FastRange.Right    );
	
	protected void Process(ActionProgress<ProgressInfo> progress, Action<CancellationToken> skipOrStopAction) {
		
		WasStopped = progress.Stop.IsCancellationRequested;
			
		if (WasStopped) return; // Don't bother doing anything if the whole job is canceled.

		// A fresh skip source is installed for this item and the previous one restored afterwards,
		// so skipping one item never cancels its caller.
		var oldSkipTask = progress.Info.SkipTask;
		progress.Info.SkipTask = new();
		var  stopOrSkip = CancellationTokenSource	.CreateLinkedTokenSource(progress.Stop!, progress.Info.SkipTask.Token);
		{
			try {
				skipOrStopAction(stopOrSkip.Token);
				
			} catch (Exception e) when (e is OperationCanceledException or MessageException) {
				WasStopped = true;
				if (e is MessageException m) ErrorMessage = m.Message;
			} finally {
				WasStopped |= stopOrSkip.IsCancellationRequested;
				stopOrSkip.Dispose();
				progress.Info.SkipTask.Dispose();
				progress.Info.SkipTask = oldSkipTask;
			}
		}
	}

	/// <summary>
	/// Two items are equal when their labels match all the way up both parent chains.
	/// </summary>
	public bool Equals(TreeItem? other) =>
		other != null && other.Label == Label &&
		(Parent == null ? other.Parent == null : Parent.Equals(other.Parent));
}
