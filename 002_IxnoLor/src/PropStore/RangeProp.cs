/*
 * Shared base for the range properties. Each subclass reads one kind of setting from an Excel
 * range in TryToDerive, records that range in DerivedFrom, and writes the setting to a range
 * through ApplyProp. Apply wraps ApplyProp and then clears App.Undo. Split cuts a range into
 * smaller ranges along the sheet's used area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

using log4net;
using System.Reflection;

namespace IxnoLor.PropStore {
	#region base class
	internal abstract partial class RangeProp : ISplittableProp<FastRange, ISheetContext>, IProperty<FastRange> {
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected abstract void ApplyProp(FastRange range);

		public abstract bool TryToDerive(FastRange range);

		public abstract RangeProp New();

		public virtual List<FastRange> Split(FastRange range, ISheetContext ctx) {
			Rectangle usedRange = ctx.UsedRectangle;
			Rectangle rect = range.Rectangle;
			if (!usedRange.Contains(rect) && usedRange.IntersectsWith(rect))
				return range.GetNonOverlappingParts(usedRange);
			// Used area rows and columns 1–10 and a range over columns 1–5, rows 20–25: the range
			// lies wholly below the used area, so SplitMode.Horizontally is chosen.
			return range.SplitInTwo(
				rect.Width > 1 && (rect.Bottom - 1 < usedRange.Top || rect.Top > usedRange.Bottom - 1 || rect.Height == usedRange.Height) ? SplitMode.Horizontally :
				rect.Height > 1 && (rect.Right - 1 < usedRange.Left || rect.Left > usedRange.Right - 1 || rect.Width == usedRange.Width) ? SplitMode.Vertically :
				SplitMode.LongerSide);
		}

		#region IProperty light
		public virtual bool TryToDerive(FastRange range, IStore<FastRange, ISheetContext> store) {
			return TryToDerive(range);
		}

		public FastRange DerivedFrom { get; protected set; }


		public void Apply(FastRange range) {
			if (range == null)
				throw new ArgumentNullException("range");

			ApplyProp(range);

			App.Undo.Clear();
		}

		public void Apply(FastRangeStore store) {
			foreach (var range in store)
				Apply(range);
		} 
		#endregion

		/// <summary>
		/// Moves DerivedFrom by its offset from original onto target. Original at (2,3),
		/// DerivedFrom at (4,5) and target at (10,10) give a range at (12,12) with DerivedFrom's
		/// size.
		/// </summary>
		public FastRange LocateTargetPart(FastRange original, FastRange target) {
			if (original == target)
				return DerivedFrom;
			Size displacement = new Size(DerivedFrom.Rectangle.X - original.Rectangle.X, DerivedFrom.Rectangle.Y - original.Rectangle.Y);
			return new FastRange(new Rectangle(target.Rectangle.Location + displacement, DerivedFrom.Rectangle.Size), target);
		}
		
		ISplittableProp<FastRange, ISheetContext> ISplittableProp<FastRange, ISheetContext>.New() {
			return New();
		}

		IProperty<FastRange> IProperty<FastRange>.New() {
			return New();
		}

		/// <summary>
		/// Builds fresh instances on each call, so no state is shared between callers.
		/// </summary>
		public static RangeProp[] Format() {
			return new RangeProp[] {
				new NumberFormat(),
				new Alignment(),
				new Font(),
				new Borders(),
				new Color(),
				new Pattern(),
				new CellProtection()
			};
		}
	}
	#endregion
}
