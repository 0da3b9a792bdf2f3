/*
 * Undo entries hold their tree item only through a weak reference, so an entry never keeps a
 * closed workbook's items alive, and InvalidateModel drops the item outright. UndoCopyFormula
 * restores a stored range state and then, if the item still exists, rereads that range and has
 * each visible DiffItem under the item refresh its formula on the stored side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Range = Microsoft.Office.Interop.Excel.Range;
using Excel = Microsoft.Office.Interop.Excel;

using Lormevia.Common;
using PropStore = Lormevia.Common.PropStore;

namespace IxnoLor.Features.Comparison;

internal abstract class UndoSingleItem
{
	private WeakReference? _weakItem;
	/// <summary>
	/// Null once the item has been collected or InvalidateModel has run.
	/// </summary>
	protected TreeItem? Item => _weakItem?.Target as TreeItem;
	
	// Don't let your undo operations retain a dead workbook - you'll get loads of unexplained COM errors!
	public void InvalidateModel() => _weakItem = null;
	
	protected UndoSingleItem(TreeItem item) => _weakItem = new(item);

	public virtual  void PrepareToRun() {}
	
	public abstract void Run(HashSet<TreeItem> dirty, CancellationToken ct);
}

internal class UndoCopyFormula : UndoSingleItem
{
	private readonly Side                   _side;
	private readonly PropStore.RangeStore _store;
	
	public UndoCopyFormula(TreeItem item, Side side, PropStore.RangeStore store) : base(item) {
		_side	= side;
		_store	= store;
	}	

	public override void Run(HashSet<TreeItem> dirty, CancellationToken ct) 
	{
		var currRange = _store.StoredObject;
		// The range is restored even when the item is gone; only the tree refresh is skipped.
		_store.Apply(currRange, ct);
		var parent = Item;
		if (parent != null) {
			var br = new BlockReader(currRange, parent.Model.ReadOptions);
			var possibleHosts = parent.DeepList().Where(i => !i.IsHidden);
			foreach (var host in possibleHosts.OfType<DiffItem>()) host.UpdateFormula(_side, br, dirty, data => 1);
		}
	}
}
