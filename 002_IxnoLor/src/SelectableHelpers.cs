/*
 * Selects a location's range, then adds its extra sheets to the selection, returning false on any
 * failure.
 */
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Lormevia.Common;

namespace IxnoLor {
  static class SelectableHelpers {

    public static bool SafeSelect(this ISelectableCells location) {
      if (location.Selection == null || !ExcelRange.SafeSelect(location.Selection)) {
        return false;
      }
      if (location.ExtraSelectedSheets != null) {
        try {
          // Select(false) adds each sheet to the current selection instead of replacing it, and
          // invalid sheets are skipped.
          foreach (dynamic sheet in location.ExtraSelectedSheets) {
            if (ExcelSheet.IsValidSheet(sheet)) {
              sheet.Select(false);
            }
          }
        }
        catch {
          return false;
        }
      }
      return true;
    }

  }

}
