using System;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// The running add-in as this library sees it: the add-in fills these when Excel connects and
    /// adds its own members in a class derived from this one.
    /// </summary>
    public class App
    {
        protected App()
        {
        }

        /// <summary>Excel application, null until the add-in is connected</summary>
        public static Microsoft.Office.Interop.Excel.Application? ExcelApp { get; set; }

        /// <summary>Excel version, features and locales; a context without Excel until connected</summary>
        public static ExcelContext Excel { get; set; } = new ExcelContext();

        /// <summary>Excel's main window, owner of the add-in's windows</summary>
        public static IWin32Window Window { get; set; }

        public static Version Version { get; set; }

        public static string Name { get; set; }
    }
}
