/*
 * Makes hidden Excel sheets visible and records each one's earlier visibility under its (workbook
 * name, sheet name) pair, so that the same object can restore them later. TryToUnhideAll passes
 * every sheet of a workbook through TryToUnhideOne. TryToRehideAll, which Dispose also calls,
 * finds each recorded sheet again through App.ExcelApp by those two names and sets its old
 * visibility back. The sheet that is active when rehiding starts is left visible but stays in the
 * record. Clear drops the record without restoring anything.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    public class SheetUnhider : System.IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        public int NumberOfUnhiddenSheets
        {
            get { return _unhidden.Count; }
        }

        /// <summary>
        /// A sheet that is already visible is not recorded and counts as success, so a second call
        /// on the same sheet keeps the first recorded visibility. The entry is written only after
        /// the assignment succeeds, so a sheet that could not be unhidden is never rehidden; false
        /// means the assignment threw.
        /// </summary>
        public bool TryToUnhideOne(dynamic sheet)
        {
            XlSheetVisibility oldvis = (XlSheetVisibility)sheet.Visible;
            if (oldvis != XlSheetVisibility.xlSheetVisible)
            {
                try
                {
                    sheet.Visible = XlSheetVisibility.xlSheetVisible;
                    _unhidden[(sheet.Parent.Name, sheet.Name)] =
                        oldvis;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A failure does not stop the loop; the result is false if any sheet failed. Cancellation
        /// is checked after each sheet and throws, and sheets unhidden before that stay recorded
        /// for a later rehide.
        /// </summary>
        public bool TryToUnhideAll(Workbook wkb, System.Threading.CancellationToken ct = default)
        {
            bool ok = true;
            foreach (dynamic sheet in wkb.Sheets)
            {
                if (!TryToUnhideOne(sheet))
                    ok = false;
                ct.ThrowIfCancellationRequested();
            }
            return ok;
        }

        public void Clear()
        {
            _unhidden.Clear();
        }

        public bool TryToRehideAll()
        {
            if (_unhidden.Count == 0)
                return true;
            (string wbname, string wsname) active = ("", ""); // no such entry
            XlSheetVisibility? activeVis = default;
            try
            {
                active = (App.ExcelApp.ActiveSheet.Parent.Name, App.ExcelApp.ActiveSheet.Name);
            }
            catch
            {
                // ignored
            }

            var processed = new HashSet<(string wbname, string wsname)>();
            try
            {
                foreach (var kv in _unhidden)
                {
                    // The active sheet's old visibility is held back and put back into the record
                    // after the loop, so a later call can still hide it.
                    if (kv.Key.Equals(active))
                    {
                        activeVis = kv.Value;
                        continue;
                    }

                    var sheet = App.ExcelApp.Workbooks[kv.Key.wbname].Sheets[kv.Key.wsname];
                    sheet.Visible = kv.Value;
                    processed.Add(kv.Key);
                }
            }
            catch (System.Exception ex)
            {
                log.Error("Exception while re-hiding sheets", ex);
                foreach (var item in processed)
                    _unhidden.Remove(item);
                return false;
            }

            // On success the record keeps at most the active sheet's entry.
            _unhidden.Clear();
            if (activeVis.HasValue)
                _unhidden.Add(active, activeVis.Value);
            return true;
        }

        public void Dispose()
        {
            // The bool result is discarded, so failures here are visible only in the log.
            TryToRehideAll();
        }

        /// <summary>
        /// The key comes from sheet.Parent.Name and sheet.Name. Those are the same names
        /// TryToRehideAll uses to look the sheet up again.
        /// </summary>
        private readonly Dictionary<(string wbname, string wsname), XlSheetVisibility>
            _unhidden = new Dictionary<(string wbname, string wsname), XlSheetVisibility>();
    }
}
