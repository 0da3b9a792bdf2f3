/*
 * Captures the view state of an Excel workbook window, one book-level view plus one sheet view per
 * visible worksheet, and later replays it onto a window. TryToStore activates each visible
 * worksheet in turn because SheetViewProp reads its settings from the window's active sheet. Apply
 * likewise reactivates each recorded worksheet before applying its view, and it needs a prior
 * successful TryToStore.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lormevia.Common.PropStore
{
    public class BookViewStore : IStore<Microsoft.Office.Interop.Excel.Window, object>
    {
        public Window StoredObject { get; private set; }
        public object Context => throw new NotImplementedException();

        private BookViewProp? _bookView = null;
        private List<SheetViewProp>? _sheetViews = null;

        public IStore<Window, object> Clone()
        {

            // The Excel window reference is shared with the clone, while the captured view data is
            // copied through each prop's Clone.
            var that = new BookViewStore() { StoredObject = this.StoredObject };

            that._bookView = _bookView?.Clone();
            that._sheetViews = _sheetViews?.Select(v => v.Clone()).ToList();
            return that;
        }

        public bool TryToStore(Window window, CancellationToken ct = default)
        {
            // The state object is disposed when the method exits, including on an early false
            // return or a cancellation exception.
            using var state = new ExcelState(StateFlags.NoScreenUpdating | StateFlags.RememberSelection);

            window.Activate();

            // A window whose Parent is not a Workbook yields false and leaves any previously
            // stored data untouched.
            if (window.Parent is not Workbook workbook) return false;

            var bookView = new BookViewProp();
            if (!bookView.TryToDerive(window)) return false;
            var sheetViews = new List<SheetViewProp>();

            foreach (var worksheet in workbook.Sheets.OfType<Worksheet>())
            {
                // Hidden and very hidden sheets are skipped, so their views are neither captured
                // nor restored, and cancellation is checked only between visible sheets.
                if (worksheet.Visible == XlSheetVisibility.xlSheetVisible)
                {
                    ct.ThrowIfCancellationRequested();
                    worksheet.Activate();

                    var sheetView = new SheetViewProp();
                    // One sheet failing derivation aborts the whole store. The fields below are
                    // assigned only after every sheet succeeded, so a failed attempt keeps the
                    // previous snapshot.
                    if (!sheetView.TryToDerive(window)) return false;
                    sheetViews.Add(sheetView);
                }
            }

            this._sheetViews = sheetViews;
            this._bookView = bookView;
            this.StoredObject = window;

            return true;
        }

        public void Apply(Window window, CancellationToken ct = default)
        {
            if (this._bookView == null || this._sheetViews == null)
                throw new UnexpectedException("No data has been stored");

            using var state = new ExcelState(StateFlags.NoScreenUpdating);

            window.Activate();
            foreach (var sheetView in this._sheetViews)
            {
                ct.ThrowIfCancellationRequested();
                // Sheet views without a recorded worksheet are skipped rather than applied to
                // whatever sheet is active.
                if (sheetView.DerivedFromWorksheet != null)
                {
                    sheetView.DerivedFromWorksheet.Activate();
                    sheetView.Apply(window);
                }
            }
            // The book view is applied after the sheet loop, with the last activated worksheet
            // still active.
            this._bookView.Apply(window);
        }
    }

}
