using Lormevia.Common;
using Lormevia.Common.PropStore;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IxnoLor;
static partial class Highlighter {
	partial class Block {
		public FastRange Place { get; }

		public bool HasTemporaryLayers => _layers.Any(l => l.IsTemporary);

		/// <summary>
		/// The topmost layer of owner and origin takes the new colour; Excel is repainted only when
		/// no opaque layer lies above it and the visible colour changes.
		/// </summary>
		public Result ChangeLayerColor(object owner, FastRange origin, in ExcelColor color, bool force) {
			var retVal = Result.None;
			for(var i=_layers.Count-1; i>0; i--) {
				var layer = _layers[i];
				if(layer.Owner == owner && origin.Equals(layer.Origin)) {
					retVal = Result.FoundMatchingLayers;
					if(AllAboveAreTransparent(i)) {
						var prevColor = TopColor();
						var newColor = color.IsTransparent? FirstNonTransparentBelow(i): color;
						retVal |= (newColor.Equals(prevColor) || TryToApplyColor(Place.ExcelRange, newColor)? Result.Applied: Result.FailedToApply);
					} else {
						retVal |= Result.Applied;
					}
					if(retVal.HasFlag(Result.Applied) || force) {
						_layers[i] = new(layer.Origin, color, owner, layer.IsTemporary);
					}
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// False when the cells no longer show the colour the layers say they show, for instance
		/// after the user recoloured them.
		/// </summary>
		public bool ShowsTopColor() {
			var range = Place.ExcelRange;
			if(range == null) {
				return false;
			}
			try {
				ExcelColor actual;
				var derived = Property == HighlightProperty.Interior? ExcelColor.TryToDerive(range.Interior, out actual): ExcelColor.TryToDerive(range.Font, out actual);
				return derived && actual.Equals(TopColor());
			} catch {
				return false;
			}
		}

		partial class Layer {
			public FastRange? Origin => _coloredRange.Range;
			public ExcelColor Color => _coloredRange.Color;
		}
	}

	partial class Sheet {
		readonly ISheetContext _sheetContext;

		/// <summary>
		/// The range is cut into pieces that either match a block or overlap none; a new piece is
		/// read from Excel into blocks of one original colour each. Every layer records the whole
		/// range as its origin, so the owner removes it with the same range.
		/// </summary>
		public Result AddHighlight(object? owner, FastRange range, in ExcelColor color, CancellationToken ct, bool isTemporary, bool force, bool filteredCellsOnly) {
			var retVal = Result.None;
			IEnumerable<FastRange> targets = new[] { range };
			if(filteredCellsOnly && HasFilteredCells()) {
				// Only the cells a filter leaves visible are coloured.
				Microsoft.Office.Interop.Excel.Range? visible = null;
				try {
					visible = range.ExcelRange?.SpecialCells(XlCellType.xlCellTypeVisible);
				} catch {
				}
				targets = visible == null? Array.Empty<FastRange>(): new FastRangeStore(visible);
			}
			foreach(var target in targets) {
				foreach(var piece in SplitToEnsureNonIntersection(target, ct)) {
					if(_blocks.TryGetValue(piece.Rectangle, out var block)) {
						retVal |= block.AddLayer(owner, range, color, isTemporary, true, force);
					} else {
						var store = new RangeSinglePropStore(_sheetContext, Property == HighlightProperty.Interior? new InteriorColorProp(): new FontProp());
						if(!store.TryToStore(piece, ct)) {
							retVal |= Result.FailedToApply;
							continue;
						}
						foreach(var prop in store) {
							var newBlock = new Block(prop.DerivedFrom, Property, ((IRangeColorProp)prop).ExcelColor);
							retVal |= newBlock.AddLayer(owner, range, color, isTemporary, true, force);
							if(!newBlock.IsEmpty) {
								AddBlock(newBlock);
							}
						}
					}
					ct.ThrowIfCancellationRequested();
				}
			}
			return retVal;
		}

		/// <summary>
		/// Each block holding a temporary colour is written with the colour under the temporary
		/// layers and the colour the cells show.
		/// </summary>
		public void PopulateSheetData(CustomData.SheetData data) {
			if(!IsClean) {
				CleanUp();
			}
			foreach(var block in _blocks.Values) {
				if(block.HasTemporaryLayers) {
					data.SetData(Property, block.Place.Rectangle, block.BottomColor(), block.TopColor());
				}
			}
		}

		/// <summary>
		/// The blocks meeting the range, and those with a layer whose origin lies elsewhere; blocks
		/// whose cells no longer show their top colour are left out and reported as failed checks.
		/// </summary>
		List<Block> GetValidTargets(FastRange range, CancellationToken ct, ref Result result) {
			var targets = new List<Block>();
			foreach(var block in _blocks.Values) {
				if(block.OutsideOrigins || block.Place.Rectangle.IntersectsWith(range.Rectangle)) {
					if(block.ShowsTopColor()) {
						targets.Add(block);
					} else {
						result |= Result.FailedColorChecks;
					}
				}
				ct.ThrowIfCancellationRequested();
			}
			return targets;
		}
	}
}
