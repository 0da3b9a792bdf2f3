// Stand-in for Excel's program window: it creates the Excel stand-in's Application, loads the add-in class by
// its ProgId from IxnoLor.dll and connects it as Excel does (OnConnection, GetCustomUI, onLoad,
// OnStartupComplete; OnBeginShutdown and OnDisconnection on close), then opens the command line's workbooks.
// It shows the ribbon, a name box, a sheet selector, Save, and the active sheet as a grid. A key pressed in the
// window that Application.OnKey has given a macro runs that macro.

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using log4net;
using Microsoft.Office.Core;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal sealed class HostForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HostForm));

        private const string AddInFile = "IxnoLor.dll", AddInProgId = "IxnoLor.AddIn";
        private const int SpareRows = 5, SpareColumns = 3, MaxRows = 1000, MaxColumns = 100;

        private readonly Options _options;
        private readonly ExcelStandIn.Application _excel = new ExcelStandIn.Application();
        private readonly TabControl _ribbonTabs = new TabControl { Dock = DockStyle.Top, Height = 132 };
        private readonly TextBox _nameBox = new TextBox { Width = 160 };
        private readonly ComboBox _sheets = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button _save = new Button { Text = "Save", AutoSize = true };
        /// <summary>
        /// The grid is read-only, so cells can be selected and copied but not typed into, unlike
        /// Excel's sheet.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect, RowHeadersWidth = 60,
            BackgroundColor = SystemColors.Window,
        };
        private IDTExtensibility2 _addIn;
        private RibbonHost _ribbon;
        private Array _custom = new object[0];
        private bool _showing; // while the window shows the stand-in's state, its control events are not the user's
        private string _lastError;

        public HostForm(Options options)
        {
            _options = options;
            Text = "Excel";
            Size = new Size(1200, 760);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(20, 20);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false };
            bar.Controls.AddRange(new Control[] { _nameBox, _sheets, _save });
            Controls.Add(_grid);   // docked last: fills what is left
            Controls.Add(bar);
            Controls.Add(_ribbonTabs);

            _nameBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                try { SelectAddress(_nameBox.Text.Trim()); }
                catch (Exception ex) { Report("Name box", ex); }
                RefreshSheet();
            };
            _sheets.SelectedIndexChanged += (s, e) =>
            {
                if (_showing || !(_sheets.SelectedItem is SheetItem item)) return;
                try { item.Sheet.Activate(); }
                catch (Exception ex) { Report("Sheet", ex); }
                RefreshSheet();
            };
            _save.Click += (s, e) =>
            {
                try { ((ExcelStandIn.Workbook)_excel.ActiveWorkbook).Save(); }
                catch (Exception ex) { Report("Save", ex); }
                RefreshSheet();
            };
            // The user's selection, by mouse or keyboard, is the stand-in's (the grid's own changes are not)
            _grid.MouseUp += (s, e) => SelectFromGrid();
            _grid.KeyUp += (s, e) => SelectFromGrid();
            // Ctrl+C copies the selection, as in Excel
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyData != (Keys.Control | Keys.C)) return;
                e.Handled = true;
                try { ((X.Range)_excel.Selection).Copy(); }
                catch (Exception ex) { Report("Copy", ex); }
            };
            Activated += (s, e) => RefreshSheet(); // modeless add-in windows may have changed cells
            Shown += (s, e) =>
            {
                RefreshSheet(); // the grid shows a selection once it is on screen
                BeginInvoke(new Action(PressAll));
            };
            FormClosing += (s, e) => Disconnect(false);
            FormClosed += (s, e) => Disconnect(true);
        }

        /// <summary>Excel's start: the add-in is connected first, then the command line's workbooks are opened.</summary>
        public void Start()
        {
            _excel.Hwnd = Handle.ToInt32();
            try { Connect(); }
            catch (Exception e) { Report($"Loading {AddInProgId}", e); }
            foreach (string path in _options.Workbooks)
            {
                try { ((ExcelStandIn.Workbooks)_excel.Workbooks).Open(path); }
                catch (Exception e) { Report($"Opening {path}", e); }
            }
            if (!_excel.Workbooks.Cast<object>().Any()) _excel.Workbooks.Add(); // Excel starts with a blank Book1
            foreach (var step in _options.Steps.TakeWhile(s => s.Option == "--select"))
            {
                try { SelectAddress(step.Arg); }
                catch (Exception e) { Report($"Selecting {step.Arg}", e); }
            }
            RefreshSheet();
        }

        /// <summary>Creates the add-in as CreateObject would by its ProgId, and connects it.</summary>
        private void Connect()
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AddInFile));
            var type = assembly.GetExportedTypes().FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == AddInProgId)
                ?? throw new TypeLoadException($"No class with ProgId {AddInProgId} in {AddInFile}");
            object addIn = Activator.CreateInstance(type);
            _addIn = (IDTExtensibility2)addIn;
            log.Info($"Connecting {AddInProgId} ({type.FullName})");
            // Excel passes the add-in's COMAddIn object as AddInInst; here it is null, so an
            // add-in that reads that argument gets null.
            _addIn.OnConnection(_excel, ext_ConnectMode.ext_cm_Startup, null, ref _custom);
            if (addIn is IRibbonExtensibility ribbon)
            {
                _ribbon = new RibbonHost(addIn, this, RefreshSheet);
                _ribbon.Build(ribbon.GetCustomUI("Microsoft.Excel.Workbook"), _ribbonTabs);
            }
            _addIn.OnStartupComplete(ref _custom);
        }

        private void Disconnect(bool closed)
        {
            if (_addIn == null) return;
            log.Info(closed ? "Disconnecting the add-in" : "Shutting down");
            try
            {
                if (!closed) _addIn.OnBeginShutdown(ref _custom);
                else
                {
                    _addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
                    _addIn = null;
                }
            }
            catch (Exception e) { Report(closed ? "OnDisconnection" : "OnBeginShutdown", e); }
        }

        private void PressAll()
        {
            foreach (var (option, arg) in _options.Steps.SkipWhile(s => s.Option == "--select"))
            {
                if (option == "--select")
                {
                    try { SelectAddress(arg); }
                    catch (Exception e) { Report($"Selecting {arg}", e); }
                    RefreshSheet();
                    continue;
                }
                if (option == "--key")
                {
                    try
                    {
                        log.Info($"Key {arg} sent");
                        if (!SendKey(ExcelStandIn.Application.KeyOf(arg))) log.Info($"Key {arg}: no macro, Excel's own");
                    }
                    catch (Exception e) { Report($"Key {arg}", e); }
                    RefreshSheet();
                    continue;
                }
                try { _ribbon?.Press(arg); }
                catch (Exception e) { Report($"Pressing {arg}", e); }
                RefreshSheet();
            }
        }

        /// <summary>Excel's keys: a key that OnKey gave a macro runs it, before any control of the window sees it.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => SendKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

        private bool SendKey(Keys keyData)
        {
            bool handled;
            try { handled = _excel.RunKey(keyData); }
            catch (Exception e)
            {
                Report($"The macro of key {keyData}", e);
                handled = true;
            }
            if (handled) RefreshSheet();
            return handled;
        }

        /// <summary>Selects a reference (Sheet1!B2:C4, B2:C4, a name) as the name box does, activating its sheet.</summary>
        private void SelectAddress(string address)
        {
            // A name that isn't defined throws here, whereas Excel's name box defines a new name
            // for the selection when one is typed into it.
            var range = _excel.Evaluate(address) as X.Range ?? throw new ArgumentException($"Reference isn't valid: {address}");
            var sheet = range.Worksheet;
            if (!Equals(_excel.ActiveSheet, sheet)) sheet.Activate();
            range.Select();
        }

        private void SelectFromGrid()
        {
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (cells.Count == 0) return;
            int r1 = cells.Min(c => c.RowIndex) + 1, r2 = cells.Max(c => c.RowIndex) + 1;
            int c1 = cells.Min(c => c.ColumnIndex) + 1, c2 = cells.Max(c => c.ColumnIndex) + 1;
            string address = ColumnName(c1) + r1 + (r1 == r2 && c1 == c2 ? "" : ":" + ColumnName(c2) + r2);
            try
            {
                SelectAddress(address);
                _nameBox.Text = address;
            }
            catch (Exception e) { Report("Select", e); }
        }

        private sealed class SheetItem
        {
            public X.Worksheet Sheet;
            public string Text;
            public override string ToString() => Text;
        }

        /// <summary>Shows the stand-in's state: title, sheets, the active sheet's cells and its selection.</summary>
        private void RefreshSheet()
        {
            if (IsDisposed || _showing) return;
            _showing = true;
            try
            {
                var book = _excel.ActiveWorkbook;
                var active = _excel.ActiveSheet as X.Worksheet;
                Text = book == null ? "Excel" : book.Name + " - Excel";
                _save.Enabled = book != null;

                var books = _excel.Workbooks.Cast<X.Workbook>().ToList();
                _sheets.Items.Clear();
                foreach (var b in books)
                    foreach (var s in b.Worksheets.Cast<X.Worksheet>().Where(s => s.Visible == X.XlSheetVisibility.xlSheetVisible))
                        _sheets.Items.Add(new SheetItem { Sheet = s, Text = books.Count > 1 ? b.Name + " - " + s.Name : s.Name });
                _sheets.SelectedItem = _sheets.Items.Cast<SheetItem>().FirstOrDefault(i => Equals(i.Sheet, active));

                ShowCells(active);
                ShowSelection(_excel.Selection as X.Range);
                _lastError = null;
            }
            catch (Exception e)
            {
                // Shown once: closing the message activates the window, which refreshes again.
                if (e.Message != _lastError) { _lastError = e.Message; Report("Showing the sheet", e); }
                else log.Error("Showing the sheet", e);
            }
            finally { _showing = false; }
        }

        private void ShowCells(X.Worksheet sheet)
        {
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            if (sheet == null) return;
            var used = (ExcelStandIn.Range)sheet.UsedRange; // Rows and Columns: the stand-in's, not declared in the interop stand-in
            // At most 1000 rows and 100 columns are shown, so cells beyond them never appear,
            // unlike Excel's window, which scrolls over the whole sheet.
            int lastRow = Math.Min(used.Row + used.Rows.Count - 1, MaxRows), lastColumn = Math.Min(used.Column + used.Columns.Count - 1, MaxColumns);
            int rows = Math.Min(Math.Max(lastRow + SpareRows, 20), MaxRows), columns = Math.Min(Math.Max(lastColumn + SpareColumns, 8), MaxColumns);

            _grid.ColumnCount = columns;
            for (int c = 0; c < columns; c++)
            {
                _grid.Columns[c].HeaderText = ColumnName(c + 1);
                _grid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                // Every column gets this one width, whatever the sheet's own column widths are,
                // unlike Excel.
                _grid.Columns[c].Width = 84;
            }
            _grid.RowCount = rows;
            for (int r = 0; r < rows; r++)
                _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();

            var cells = sheet.Cells;
            for (int r = used.Row; r <= lastRow; r++)
                for (int c = used.Column; c <= lastColumn; c++)
                {
                    object item = cells[r, c]; // VARIANT: dynamic to C#
                    var cell = (X.Range)item;
                    var view = _grid[c - 1, r - 1];
                    object text = cell.Text;
                    view.Value = Convert.ToString(text);
                    // Only fill colour, font colour and horizontal alignment reach the grid; bold,
                    // italic, borders and merged cells don't show, as they do in Excel.
                    var interior = cell.Interior;
                    object colorIndex = interior.ColorIndex, pattern = interior.Pattern, color = interior.Color;
                    const int xlNone = -4142; // xlColorIndexNone, xlPatternNone
                    if (Convert.ToInt32(colorIndex) != xlNone || Convert.ToInt32(pattern) != xlNone)
                    {
                        int bgr = Convert.ToInt32(color);
                        view.Style.BackColor = Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
                    }
                    var font = cell.Font;
                    object fontColorIndex = font.ColorIndex, fontColor = font.Color;
                    const int xlAutomatic = -4105;
                    if (fontColorIndex is int index && index != xlAutomatic && fontColor is double)
                    {
                        int bgr = Convert.ToInt32(fontColor);
                        view.Style.ForeColor = Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
                    }
                    // Left, centred (also across the selection) and right aligned text, as the cell's format has it
                    object alignment = cell.HorizontalAlignment;
                    // Other alignments, such as justify, fill and distributed, keep the grid's
                    // default look rather than Excel's.
                    switch (Convert.ToInt32(alignment ?? 1))
                    {
                        case -4131: view.Style.Alignment = DataGridViewContentAlignment.MiddleLeft; break;
                        case -4108: case 7: view.Style.Alignment = DataGridViewContentAlignment.MiddleCenter; break;
                        case -4152: view.Style.Alignment = DataGridViewContentAlignment.MiddleRight; break;
                    }
                }
        }

        private void ShowSelection(X.Range selection)
        {
            if (selection == null) return;
            _nameBox.Text = selection.get_Address(false, false);
            var areas = selection.Areas.Cast<ExcelStandIn.Range>().ToList();
            if (areas[0].Row <= _grid.RowCount && areas[0].Column <= _grid.ColumnCount)
                _grid.CurrentCell = _grid[areas[0].Column - 1, areas[0].Row - 1];
            _grid.ClearSelection();
            foreach (var area in areas)
                for (int r = area.Row - 1; r < Math.Min(area.Row - 1 + area.Rows.Count, _grid.RowCount); r++)
                    for (int c = area.Column - 1; c < Math.Min(area.Column - 1 + area.Columns.Count, _grid.ColumnCount); c++)
                        _grid[c, r].Selected = true;
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        /// <summary>Shows and logs what a callback or command threw.</summary>
        public static void Report(string what, Exception e)
        {
            log.Error($"{what} failed", e);
            MessageBox.Show($"{what}:{Environment.NewLine}{e.GetType().Name}: {e.Message}", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
