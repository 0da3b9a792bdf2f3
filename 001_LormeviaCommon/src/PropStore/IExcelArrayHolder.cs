/*
 * Something that may carry an ExcelArray of data, or null when it has none.
 */
using System.Dynamic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore;

public interface IExcelArrayHolder
{
    ExcelArray? Data { get; }
}
