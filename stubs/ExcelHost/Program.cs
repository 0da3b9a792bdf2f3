// Stand-in for Excel's program (the host): reads the command line, starts log4net on the console and shows
// the main window, which loads the add-in as Excel would.
//
//   ExcelHost.exe [workbook.xlsx...] [--select <address>] [--press <controlId>]... [--key <code>]...
//
// --select, --press and --key are applied in the order given; a --select may name another open workbook
// ([b.xlsx]Sheet1!A1) and activates it; --press reaches a button inside a menu too; --key sends a key to
// Excel's window as Excel's key code (^q, ^+{F2}, ^{BACKSPACE}).

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using log4net.Config;

namespace ExcelHost
{
    internal sealed class Options
    {
        public readonly List<string> Workbooks = new List<string>();
        public string Select;
        public readonly List<string> Presses = new List<string>();
        /// <summary>The --select, --press and --key options in the order given.</summary>
        public readonly List<(string Option, string Arg)> Steps = new List<(string, string)>();
    }

    internal static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        [STAThread]
        private static int Main(string[] args)
        {
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if ((arg == "--select" || arg == "--press" || arg == "--key") && i + 1 < args.Length)
                {
                    if (arg == "--select") options.Select = args[++i];
                    else if (arg == "--key") ++i;
                    else options.Presses.Add(args[++i]);
                    options.Steps.Add((arg, args[i]));
                }
                else if (arg.StartsWith("--"))
                {
                    Console.Error.WriteLine("Usage: ExcelHost.exe [workbook.xlsx...] [--select <address>] [--press <controlId>]... [--key <code>]...");
                    return 2;
                }
                else options.Workbooks.Add(arg);
            }

            // The add-in's log, to the console
            BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => HostForm.Report("Excel", e.Exception);

            using (var form = new HostForm(options))
            {
                log.Info("Excel stand-in started");
                form.Start();
                Application.Run(form);
            }
            return 0;
        }
    }
}
