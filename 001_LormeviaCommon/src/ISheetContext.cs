/*
 * Adds one worksheet to the workbook lookup: its identifier, name and size, its used and
 * whole-sheet rectangles, and a defined-name lookup for a reference.
 */
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    public interface ISheetContext : IBookContext
    {
        nint SheetId { get; }
        string SheetName { get; }
        Excel.Worksheet Worksheet { get; }
        Size SheetSize { get; }
        Rectangle UsedRectangle { get; }
        Rectangle EntireSheetRectangle { get; }
        string GetDefinedName(in ExcelReference r);

    }
}
