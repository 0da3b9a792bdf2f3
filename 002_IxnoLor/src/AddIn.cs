using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using IxnoLor.Licensing;
using log4net;
using Lormevia.Common;
using Lormevia.Common.BackgroundService;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    /// <summary>
    /// The COM add-in Excel loads: it starts the add-in when Excel connects it and stops it on
    /// disconnection. Its ribbon callbacks are the Ribbon's.
    /// </summary>
    [ComVisible(true)]
    [ProgId("IxnoLor.AddIn")]
    [Guid("6D1F2C52-6B0E-4E53-9C1F-1B5C8E2A7F40")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class AddIn : Ribbon, IDTExtensibility2
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string[] SupportedLanguages = { "en-US" };

        private QueuedHostedService _backgroundService;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            var excel = (Excel.Application)application;
            App.ExcelApp = excel;
            App.Name = "IxnoLor";
            App.Version = typeof(AddIn).Assembly.GetName().Version;
            App.Window = new ExcelWindow(new IntPtr(excel.Hwnd));
            App.Excel = new ExcelContext(excel, SupportedLanguages);
            App.Ribbon = this;
            excel.WorkbookOpen += AppEvents.ExcelApp_WorkbookOpen;
            excel.WorkbookBeforeSave += AppEvents.ExcelApp_WorkbookBeforeSave;
            log.Info($"{App.NameAndVersion} connected to Excel {App.Excel.Version}");

            // Started from the thread pool, so the queue's work never waits for Excel's UI thread.
            _backgroundService = new QueuedHostedService(App.BackgroundTaskQueue);
            Task.Run(() => _backgroundService.StartAsync(CancellationToken.None)).Wait();

            Licence.CheckActivation();
            App.BackgroundTaskQueue.QueueBackgroundWork(Manager.BackgroundCheck);

            // Excel's keys run the companion workbook's macro, which calls this object back: the
            // workbook is opened and linked before the shortcuts are registered.
            ErrorHandler.EntryPoint(() =>
            {
                var addin = VbaAddin.Open(true);
                App.Excel.CheckDynamicArraySupport(addin);
                App.Excel.UserLocale.FinishConstruction(addin, false);
                if (!ShortcutManager.SetupAll("Startup", out var error))
                    throw new MessageException(error);
            });
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            _backgroundService?.StopAsync(CancellationToken.None).Wait(5000);
            _backgroundService?.Dispose();
            _backgroundService = null;
            App.Undo.Clear();
            if (App.ExcelApp != null)
            {
                App.ExcelApp.WorkbookOpen -= AppEvents.ExcelApp_WorkbookOpen;
                App.ExcelApp.WorkbookBeforeSave -= AppEvents.ExcelApp_WorkbookBeforeSave;
            }
            App.Ribbon = null;
            App.ExcelApp = null;
            log.Info("Disconnected from Excel");
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Excel's main window, by its handle, as the owner of the add-in's windows
        /// </summary>
        private sealed class ExcelWindow : IWin32Window
        {
            public ExcelWindow(IntPtr handle) => Handle = handle;

            public IntPtr Handle { get; }
        }
    }
}
