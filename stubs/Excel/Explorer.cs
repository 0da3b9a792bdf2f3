// Stands in for Microsoft Excel (written over ClosedXML): the members the formula explorer calls on the
// Application (the active cell) and on a worksheet (its position among the workbook's sheets).

using System.Linq;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed partial class Application
    {
        /// <summary>The top left cell of the active window's selection, where Excel puts the active cell when a range is selected.</summary>
        public X.Range ActiveCell
        {
            get
            {
                var selection = ActiveWindow?.RangeSelection as Range;
                return (X.Range)selection?[1, 1];
            }
        }
    }

    public sealed partial class Application
    {
        /// <summary>The status bar's text, or false while Excel shows its own.</summary>
        public object StatusBar { get; set; } = false;
    }

    public sealed partial class Worksheet
    {
        /// <summary>1 for the first sheet of the workbook, as the tabs are ordered.</summary>
        public int Index => Book.AllSheets().ToList().FindIndex(s => s.S == S) + 1;
    }
}
