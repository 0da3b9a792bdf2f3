/*
 * Contract for finding a workbook and its sheets and tables by name, plus the current workbook's
 * identifier and name and a Reset.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    public interface IBookContext
    {
        nint BookId { get; }
        string BookName { get; }
        Excel.Workbook Workbook { get; }

        Excel.Workbook GetWorkbook(string book);
        Excel.Worksheet GetWorksheet(string book, string sheet);
        Excel.ListObject GetExcelTable(string book, string table);

        void Reset();
    }
}
