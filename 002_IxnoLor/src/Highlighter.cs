/*
 * Tracks color highlights laid over Excel ranges and restores the colors beneath them as
 * highlights are removed or moved. A static dictionary, guarded by one lock, maps each worksheet
 * id and highlighted property to a Sheet. Each Sheet keys Blocks by rectangle, and each Block
 * keeps a stack of Layers whose bottom entry holds the cell's original color and whose top opaque
 * entry is what Excel shows. Public calls take the lock, fetch or create the Sheet, let it clean
 * itself if it was marked dirty, and forward to its Blocks. Several of them drop a Sheet once it
 * holds no blocks.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxnoLor;
static partial class Highlighter {
	/// <summary>
	/// Every read or write of this dictionary happens inside a lock on _lock, and callers of
	/// GetCleanSheet must already hold it.
	/// </summary>
	static readonly Dictionary<(nint sheetId, HighlightProperty property), Sheet> _sheets = new();
	static readonly object _lock = new();

	/// <summary>
	/// A call that touches several blocks ORs their results, so Applied and FailedToApply can both
	/// be set.
	/// </summary>
	[Flags]
	public enum Result {
		None = 0,
		FoundMatchingLayers = 1,
		FailedColorChecks = 2,
		FailedToApply = 4,
		Applied = 8
	}

	/// <summary>
	/// Only sets a flag; the next GetCleanSheet on each sheet re-checks its blocks against the live
	/// worksheet.
	/// </summary>
	public static void MarkAsDirty() {
		lock(_lock) {
			foreach(var sheet in _sheets.Values) {
				sheet.MarkAsDirty();
			}
		}
	}

	/// <summary>
	/// Returns null when no sheet exists and either create is false or the worksheet is no longer
	/// valid. A dirty sheet is cleaned first, unless it holds 20000 blocks or more, in which case
	/// it is returned still dirty. nonIntersectingOwner matters only when this call creates the
	/// sheet.
	/// </summary>
	static Sheet? GetCleanSheet(FastRange range, HighlightProperty property, object? nonIntersectingOwner, bool create) {
		var key = (range.SheetId, property);
		if(!_sheets.TryGetValue(key, out var sheet)) {
			if(!create || !ExcelSheet.IsValid(range.Worksheet)) {
				return null;
			}
			sheet = new(new SheetContext(range), property, nonIntersectingOwner);
			_sheets[key] = sheet;
		} else if(!sheet.IsClean) {
			if(sheet.BlockCount < 20000) {
				sheet.CleanUp();
			}
		}
		return sheet;
	}

	public static Result Highlight(object? owner, FastRange range, HighlightProperty property, in ExcelColor color, CancellationToken cancel, bool isTemporary = true, bool nonIntersectingOwner = false, bool filteredCellsOnly = false) {
		lock(_lock) {
			// The owner is recorded as the sheet's non-intersecting owner only when asked for, and
			// only if the sheet is created here.
			var sheet = GetCleanSheet(range, property, nonIntersectingOwner? owner: null, true);
			if(sheet == null) {
				return Result.FailedToApply;
			}
			var retVal = sheet.AddHighlight(owner, range, color, cancel, isTemporary, false, filteredCellsOnly);
			// A sheet left with no blocks is dropped so the dictionary keeps no empty entries.
			if(sheet.BlockCount == 0) {
				_sheets.Remove(sheet.Id);
			}

			return retVal;
		}
	}

	/// <summary>
	/// cachedSheet lets a caller restoring many ranges skip the lookup. It is reused only while it
	/// is clean and keyed to the same sheet and property, and it is set to whichever sheet was
	/// used. The sheet throws NotSupportedException unless nonIntersectingOwner is the owner it was
	/// created with.
	/// </summary>
	public static void ResurrectHighlight(object nonIntersectingOwner, FastRange range, HighlightProperty property, in ExcelColor originalColor, in ExcelColor highlightColor, ref object? cachedSheet) {
		lock(_lock) {
			var key = (range.SheetId, property);
			Sheet? sheet;
			if(cachedSheet is Sheet { IsClean: true } ss && ss.Id == key) {
				sheet = ss;
			} else {
				sheet = GetCleanSheet(range, property, nonIntersectingOwner, true);
			}

			if(sheet != null) {
				sheet.ResurrectHighlight(nonIntersectingOwner, range, property, originalColor, highlightColor);
				cachedSheet = sheet;
			}
		}
	}

	public static void PopulateWorkbookData(Workbook workbook, CustomData.WorkbookData data) {
		// The lock is taken separately for the lookup and for copying each sheet's data, not
		// across the whole loop.
		foreach(var ws in workbook.Worksheets.Cast<Worksheet>()) {
			foreach(var property in EnumUtils.GetValues<HighlightProperty>()) {
				Sheet? sheet = null;
				lock(_lock) {
					if(ExcelSheet.IsValid(ws)) {
						_sheets.TryGetValue((ExcelSheet.GetId(ws), property), out sheet);
					}
				}
				if(sheet != null) {
					// GetOrAddSheet may create an entry, and it is removed again if it is still
					// empty afterwards, so the workbook data holds no empty sheets.
					var sheetData = data.GetOrAddSheet(ws.Name);
					lock(_lock) {
						sheet.PopulateSheetData(sheetData);
					}
					if(sheetData.Count == 0) {
						data.Sheets.Remove(ws.Name);
					}
				}
			}
		}
	}

	public static Result MoveToTop(object owner, FastRange range, HighlightProperty property, CancellationToken cancel = default, bool force = true) {
		lock(_lock) {
			// With create false, a range that has no highlights on record reports None and no
			// sheet is made.
			var target = GetCleanSheet(range, property, null, false);
			if(target == null) {
				return Result.None;
			}
			return target.MoveToTop(owner, range, cancel, force);
		}
	}

	public static Result ChangeColor(object owner, FastRange range, HighlightProperty property, in ExcelColor newColor, CancellationToken cancel = default, bool force = true) {
		lock(_lock) {
			var target = GetCleanSheet(range, property, null, false);
			if(target == null) {
				return Result.None;
			}
			return target.ChangeColor(owner, range, newColor, cancel, force);
		}
	}

	/// <summary>
	/// The lookup happens under the lock; a sheet whose worksheet is gone is dropped and
	/// reports None.
	/// </summary>
	public static Result RemoveHighlight(object owner, FastRange range, HighlightProperty property, CancellationToken cancel = default, bool force = true, bool forget = false) {
		var key = (range.SheetId, property);
		lock(_lock) {
			if(_sheets.TryGetValue(key, out var sheet)) {
				if(!ExcelSheet.IsValid(sheet.SheetContext.Worksheet)) {
					_sheets.Remove(key);
					return Result.None;
				}
				var retVal = sheet.RemoveHighlight(owner, range, cancel, force, forget);
				if(sheet.BlockCount == 0) {
					_sheets.Remove(key);
				}
				return retVal;
			} else {
				return Result.None;
			}
		}
	}

	public static void CleanUp(object? invalidOwner) {
		// Runs later on the background queue and holds the lock for the whole pass, so highlight
		// calls wait until it finishes or is cancelled.
		App.BackgroundTaskQueue.QueueBackgroundWork(cancel => {
			lock(_lock) {
				// Empty sheets are removed after the loop because changing _sheets while
				// enumerating it would throw, and the finally clause still removes those found
				// before a cancellation.
				var emptySheetKeys = new List<(nint sheetId, HighlightProperty property)>();
				try {
					foreach(var sheet in _sheets.Values) {
						sheet.CleanUp(invalidOwner, cancel);

						if(sheet.BlockCount == 0) {
							emptySheetKeys.Add(sheet.Id);
						}
						cancel.ThrowIfCancellationRequested();
					}
				} finally {
					foreach(var key in emptySheetKeys) {
						_sheets.Remove(key);
					}
				}
			}
			return Task.CompletedTask;
		});
	}

	partial class Block {
		/// <summary>
		/// This is a bottom-to-top stack. Index 0 is the base layer with the original color, no
		/// owner and no origin, and the owner searches stop above it. The last opaque layer is the
		/// color Excel shows.
		/// </summary>
		readonly List<Layer> _layers;

		public HighlightProperty Property { get; }
		public bool OutsideOrigins { get; private set; }

		/// <summary>
		/// True when some layer's origin does not touch this block's rectangle.
		/// </summary>
		bool CheckIfOutsideAnyOrigin() => _layers.Any(l => l.Origin != null && !l.Origin.Rectangle.IntersectsWith(Place.Rectangle));

		/// <summary>
		/// The base color must be opaque because FirstNonTransparentBelow falls back to it.
		/// </summary>
		public Block(FastRange place, HighlightProperty property, in ExcelColor originalColor) {
			if(originalColor.IsTransparent) {
				throw new UnexpectedException("Original color cannot be transparent");
			}
			_layers = new(1) { new(null, originalColor, null, false) };
			Place = place;
			Property = property;
		}

		/// <summary>
		/// The layer list is copied, so the clone and its source can gain or lose layers
		/// independently. OutsideOrigins stays set if the source had it, and it is recomputed for
		/// the new place only when checkOrigins is true.
		/// </summary>
		Block(Block source, FastRange newPlace, bool checkOrigins) {
			_layers = new(source._layers);
			Place = newPlace;
			Property = source.Property;
			OutsideOrigins = source.OutsideOrigins || checkOrigins && this.CheckIfOutsideAnyOrigin();
		}


		public Block Clone(FastRange newPlace, bool checkOrigins = false) => new(this, newPlace, checkOrigins);

		/// <summary>
		/// Only the base layer remains, so the block no longer changes any color.
		/// </summary>
		public bool IsEmpty => _layers.Count is 1;

		bool AllAboveAreTransparent(int i) {
			for(var j=i+1; j<_layers.Count; j++) {
				if(!_layers[j].Color.IsTransparent) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Scans down from i - 1 to 1, skipping index ignore, and returns the first opaque color,
		/// or the base color if none is found. With layers [red base, blue, transparent], i = 3
		/// gives blue, and adding ignore = 1 gives red. The default ignore of 0 skips nothing
		/// because the scan stops above 0.
		/// </summary>
		ExcelColor FirstNonTransparentBelow(int i, int ignore = 0) {
			for(var j=i-1; j>0; j--) {
				if(j != ignore && !_layers[j].Color.IsTransparent) {
					return _layers[j].Color;
				}
			}
			return _layers[0].Color;
		}

		/// <summary>
		/// Starting past the last index makes this the color currently visible in Excel.
		/// </summary>
		public ExcelColor TopColor() => FirstNonTransparentBelow(_layers.Count);

		/// <summary>
		/// Returns the color of the highest layer that is neither temporary nor transparent; the
		/// base layer built by the constructor meets both tests.
		/// </summary>
		public ExcelColor BottomColor() => _layers[_layers.FindLastIndex(l => !l.IsTemporary && !l.Color.IsTransparent)].Color;

		/// <summary>
		/// Without apply, nothing is written and the layer is added. With apply, a transparent
		/// color or one equal to the visible color counts as Applied without touching Excel;
		/// otherwise Excel is written, and if that fails the layer is added only when force is set.
		/// </summary>
		public Result AddLayer(object owner, FastRange origin, in ExcelColor color, bool isTemporary, bool apply, bool force) {
			var retVal = !apply? Result.None: (color.IsTransparent || color.Equals( TopColor() ) || TryToApplyColor(Place.ExcelRange, color)? Result.Applied: Result.FailedToApply);
			if((retVal != Result.FailedToApply) || force) {
				_layers.Add(new(origin, color, owner, isTemporary));
				// The flag only turns on here; removals recompute it.
				OutsideOrigins |= !origin.Rectangle.IntersectsWith(Place.Rectangle);
			}
			return retVal;
		}

		/// <summary>
		/// Acts only on the topmost layer with this owner and origin. A transparent layer changes
		/// nothing visible. Otherwise the color with layer i skipped is written, unless it equals
		/// the current one; for example, removing a layer hidden under another opaque layer needs
		/// no Excel write. The layer is kept when the write fails and force is false.
		/// </summary>
		public Result RemoveLayer(object owner, FastRange origin, bool force) {
			var retVal = Result.None;
			for(var i=_layers.Count-1; i>0; i--) {
				var layer = _layers[i];
				if(layer.Owner == owner && origin.Equals(layer.Origin)) {
					retVal = Result.FoundMatchingLayers;
					if(layer.Color.IsTransparent) {
						retVal |= Result.Applied;
					} else {
						var prevColor = FirstNonTransparentBelow(_layers.Count);
						var newColor = FirstNonTransparentBelow(_layers.Count, i);

						retVal |= (newColor.Equals(prevColor) || TryToApplyColor(Place.ExcelRange, newColor)? Result.Applied: Result.FailedToApply);
					}
					if(retVal.HasFlag(Result.Applied) || force) {
						_layers.RemoveAt(i);
						// Only removing an outside origin can clear the flag, so the full scan
						// runs just then.
						if(OutsideOrigins && !layer.Origin.Rectangle.IntersectsWith(Place.Rectangle)) {
							OutsideOrigins = CheckIfOutsideAnyOrigin();
						}
					}
					break;
				}
			}
			return retVal;
		}


		/// <summary>
		/// Finds the topmost layer owned by invalidOwner or with no live owner and turns it into
		/// the new ownerless base. It keeps its own color, or the opaque color below it if
		/// transparent, and every layer under it is discarded. Layers above it stay, so the visible
		/// color is unchanged. For example, [red base, A blue, orphan green, C yellow] becomes
		/// [green base, C yellow].
		/// </summary>
		public void CleanUp(object? invalidOwner = null) {
			for(var i=_layers.Count-1; i>0; i--) {
				if(_layers[i].Owner == invalidOwner || _layers[i].Owner == null) {
					var color = _layers[i].Color;
					if(color.IsTransparent) {
						color = FirstNonTransparentBelow(i);
					}
					_layers[i] = new(null, color, null, false); // zero the last removed layer so that the block can be cleaned up
					_layers.RemoveRange(0, i);
					if(!OutsideOrigins) {
						break;
					}
					// The discarded layers may have held the only outside origins.
					OutsideOrigins = CheckIfOutsideAnyOrigin();
					break;
				}
			}
		}

		/// <summary>
		/// Makes no Excel write. A transparent layer is simply removed. An opaque one becomes the
		/// ownerless base and drops the layers under it, so its color is what later removals
		/// restore.
		/// </summary>
		public Result ForgetLayer(object owner, FastRange origin) {
			var retVal = Result.None;
			for(var i=_layers.Count-1; i>0; i--) {
				var layer = _layers[i];
				if(layer.Owner == owner && origin.Equals(layer.Origin)) {
					retVal = Result.FoundMatchingLayers;
					var col = _layers[i].Color;
					if(col.IsTransparent) {
						_layers.RemoveAt(i);
					} else {
						_layers[i] = new(null, col, null, false); // zero the last removed layer so that the block can be cleaned up
						_layers.RemoveRange(0, i);
					}
					if(OutsideOrigins) {
						OutsideOrigins = CheckIfOutsideAnyOrigin();
					}
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Applied when the layer's color is transparent, already visible, or written successfully.
		/// The layer moves to the end only if it was applied or forced and is not already last.
		/// </summary>
		public Result MoveLayerToTop(object owner, FastRange origin, bool force) {
			var retVal = Result.None;
			for(var i = _layers.Count - 1; i > 0; i--) {
				if(_layers[i].Owner == owner && origin.Equals(_layers[i].Origin)) {
					retVal = Result.FoundMatchingLayers;
					var layer = _layers[i];

					retVal |= layer.Color.IsTransparent
						|| layer.Color.Equals(TopColor())
						|| TryToApplyColor(Place.ExcelRange, layer.Color)? Result.Applied: Result.FailedToApply;

					if((retVal.HasFlag(Result.Applied) || force) && i < (_layers.Count - 1)) {
						_layers.RemoveAt(i);
						_layers.Add(layer);
					}
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Writes to the interior or the font according to Property; a null range, any other
		/// property or any exception from Excel yields false.
		/// </summary>
		public bool TryToApplyColor(Microsoft.Office.Interop.Excel.Range? range, ExcelColor color) {
			if(range != null) {
				try {
					if(Property == HighlightProperty.Interior) {
						color.Apply(range.Interior);
					} else if(Property == HighlightProperty.Font) {
						color.Apply(range.Font);
					} else {
						return false;
					}
					return true;
				} catch {
				}
			}
			return false;
		}

		partial class Layer {
			readonly ColoredRange _coloredRange;
			/// <summary>
			/// Held weakly so that a highlight does not keep its owner alive; after collection
			/// Owner reads null, which CleanUp treats as removable.
			/// </summary>
			WeakReference? _ownerWR;

			public object? Owner => _ownerWR?.Target;
			public bool IsTemporary { get; }

			public Layer(FastRange? origin, in ExcelColor color, object? owner, bool isTemporary) {
				_coloredRange = new(origin, color);
				IsTemporary = isTemporary;
				if(owner != null) {
					_ownerWR = new(owner);
				}
			}

			public void ClearOwner() => _ownerWR = null;

		}
	}

	partial class Sheet {
		/// <summary>
		/// Keyed by each block's rectangle, so a block whose place changes must be re-keyed, as
		/// CleanUp does by removing it and adding a clone.
		/// </summary>
		readonly Dictionary<Rectangle, Block> _blocks;
		/// <summary>
		/// Null means not yet computed, and MarkAsDirty clears it.
		/// </summary>
		bool? _hasFilteredCells;
		/// <summary>
		/// Refers to the only owner allowed to call ResurrectHighlight.
		/// </summary>
		WeakReference? _nonIntersectingOwner;

		public (nint sheetId, HighlightProperty property) Id => (_sheetContext.SheetId, Property);
		public HighlightProperty Property { get; }
		public ISheetContext SheetContext => _sheetContext;

		/// <summary>
		/// Replaces any block already stored under the same rectangle.
		/// </summary>
		void AddBlock(Block block) => _blocks[block.Place.Rectangle] = block;

		bool RemoveBlock(Block block) => _blocks.Remove(block.Place.Rectangle);

		public int BlockCount => _blocks.Count;

		public bool IsClean { get; private set; }

		public void MarkAsDirty() {
			IsClean = false;
			_hasFilteredCells = null;
		}

		bool HasFilteredCells() {
			var retVal = _hasFilteredCells ?? ExcelSheet.HasFilteredCells(_sheetContext.Worksheet);
			_hasFilteredCells = retVal;
			return retVal;
		}

		public Sheet(ISheetContext sheetContext, HighlightProperty property, object? nonIntersectingOwner) {
			Property = property;
			_sheetContext = sheetContext;
			_blocks = new();
			if(nonIntersectingOwner != null) {
				_nonIntersectingOwner = new(nonIntersectingOwner);
			}
			IsClean = true;
		}

		/// <summary>
		/// Skipped when the sheet is already clean, unless an owner's layers must be stripped. If
		/// the worksheet is gone, every block is dropped and IsClean is left as it was.
		/// </summary>
		public void CleanUp(object? invalidOwner = null, CancellationToken ct = default) {
			if(invalidOwner == null && IsClean) {
				return;
			}
			if(!ExcelSheet.IsValid(_sheetContext.Worksheet)) {
				_blocks.Clear();
				return;
			}
			_sheetContext.Reset();
			var toRemove = new List<Block>();
			List<Block>? toAdd = null;
			try {
				foreach(var block in _blocks.Values) {
					block.CleanUp(invalidOwner);
					if(block.IsEmpty) {
						toRemove.Add(block);
					} else if(!IsClean) {
						var currentRange = block.Place.ExcelRange;
						var actualRectangle = currentRange == null ? Rectangle.Empty : ExcelRange.GetRectangle(currentRange);
						if(actualRectangle != block.Place.Rectangle) {
							toRemove.Add(block);
							if(!actualRectangle.IsEmpty) {
								toAdd ??= new();
								var range = new FastRange(block.Place.ExcelRange);
								toAdd.Add(block.Clone(range, true));
							}
						}
					}
					ct.ThrowIfCancellationRequested();
				}
			} finally {
				// Dictionary changes wait until enumeration ends and are still applied if
				// cancellation interrupts the loop.
				foreach(var block in toRemove) {
					this.RemoveBlock(block);
				}
				if(toAdd != null) {
					foreach(var block in toAdd) {
						this.AddBlock(block);
					}
				}
			}
			// Not reached on cancellation, so an interrupted sheet stays dirty and is cleaned
			// again later.
			IsClean = true;
		}

		/// <summary>
		/// Rebuilds the record of a highlight without writing to Excel, as a block with the
		/// original color and one temporary layer, stored directly under the range's rectangle.
		/// </summary>
		public void ResurrectHighlight(object owner, FastRange range, HighlightProperty property, in ExcelColor originalColor, in ExcelColor highlightColor) {
			// Only the owner given when the sheet was created passes this check, and a collected
			// owner fails it.
			if(_nonIntersectingOwner?.Target != owner) {
				throw new NotSupportedException();
			}
			var block = new Block(range, property, originalColor);
			block.AddLayer(owner, range, highlightColor, true, false, true);
			this.AddBlock(block);
		}

		/// <summary>
		/// With forget, the layer leaves the record without any color being restored; otherwise the
		/// color under it is written back. Blocks left with only their base layer are removed.
		/// </summary>
		public Result RemoveHighlight(object owner, FastRange range, CancellationToken ct, bool force, bool forget) {
			var retVal = Result.None;
			foreach(var block in GetValidTargets(range, ct, ref retVal)) {
				retVal |= forget? block.ForgetLayer(owner, range): block.RemoveLayer(owner, range, force);
				if(block.IsEmpty) {
					RemoveBlock(block);
				}
				ct.ThrowIfCancellationRequested();
			}
			return retVal;
		}

		public Result MoveToTop(object owner, FastRange range, CancellationToken ct, bool force) {
			var retVal = Result.None;
			foreach(var block in GetValidTargets(range, ct, ref retVal)) {
				retVal |= block.MoveLayerToTop(owner, range, force);
			}
			return retVal;
		}

		public Result ChangeColor(object owner, FastRange range, in ExcelColor newColor, CancellationToken ct, bool force) {
			var retVal = Result.None;
			foreach(var block in GetValidTargets(range, ct, ref retVal)) {
				retVal |= block.ChangeLayerColor(owner, range, newColor, force);
			}
			return retVal;
		}

		/// <summary>
		/// Returns pieces of newRange and splits overlapping blocks along the way. Each pass walks
		/// the work list backwards, so replacing entry i and appending pieces at the end leaves the
		/// unvisited indexes in place. The appended pieces are checked on the next pass, and the
		/// loop ends when a pass changes nothing.
		/// </summary>
		IReadOnlyList<FastRange> SplitToEnsureNonIntersection(FastRange newRange, CancellationToken ct) {
			var list = new List<FastRange>(1) { newRange };
			bool noChanges;
			do {
				noChanges = true;
				for(var i = list.Count - 1; i >= 0; i--) {
					var range = list[i];
					// A piece whose rectangle is already a block key is kept as it is.
					if(!_blocks.ContainsKey(range.Rectangle)) {
						var existing = _blocks.Values.FirstOrDefault(eb => eb.Place.Rectangle.IntersectsWith(range.Rectangle));
						if(existing != null) {
							var parts = RectangleSplit.GetNonOverlappingParts(existing.Place.Rectangle, range.Rectangle).ToList();
							// An overlapped block is replaced by clones over its split parts, each
							// keeping its layers; a part equal to the piece reuses the piece's own
							// range object.
							if(parts.Count > 1) {
								RemoveBlock(existing);
								foreach(var part in parts) {
									var partRange = part == range.Rectangle ? range : new(part, range);
									partRange.LinkToExcel();
									AddBlock(existing.Clone(partRange));
								}
							}
							list.RemoveAt(i);
							list.AddRange(range.GetNonOverlappingParts(existing.Place.Rectangle));
							noChanges = false;
							ct.ThrowIfCancellationRequested();
						}
					}
				}
			} while(!noChanges);

			return list;
		}
	}
}
