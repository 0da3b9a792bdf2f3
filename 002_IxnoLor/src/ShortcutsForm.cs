using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxnoLor.Features.Utilities;
using Lormevia.Common;

namespace IxnoLor
{
    /// <summary>
    /// Sets up the keys of the main commands. A key taken by two commands, or by a command and a
    /// utility, is shown as a conflict and OK stays off until it is resolved. OK registers the keys
    /// with Excel through ShortcutManager.TrySetupGroup, which also saves them.
    /// </summary>
    internal class ShortcutsForm : Form
    {
        private readonly IReadOnlyList<Utility> _utilities;
        private readonly List<(MainShortcut Shortcut, ExcelKeysInputPair Pair, Label Status)> _rows = new();
        private readonly Button _buttonOK;

        public ShortcutsForm(IReadOnlyList<Utility> utilities, bool initialSelect)
        {
            _utilities = utilities;
            Text = "Keyboard Shortcuts";
            Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, Dock = DockStyle.Fill };
            var header = new Label { AutoSize = true, Text = "Keys of the main commands in Excel and in the IxnoLor windows:", Margin = new Padding(0, 0, 0, 8) };
            table.Controls.Add(header);
            table.SetColumnSpan(header, 4);
            var buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _buttonOK = new Button { Name = "buttonOK", Text = "OK", AutoSize = true };
            _buttonOK.Click += (s, e) => ErrorHandler.EntryPoint(Apply);
            var buttonRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
            buttonRow.Controls.AddRange(new Control[] { buttonCancel, _buttonOK });
            Controls.Add(table);
            AcceptButton = _buttonOK;
            CancelButton = buttonCancel;

            // The pairs fill their boxes once the boxes are on the form, which gives them their binding context.
            foreach (var shortcut in ShortcutManager.MainList)
            {
                string id = shortcut.Id.ToString();
                var modifierBox = new ComboBox { Name = "modifiers_" + id, Width = 110 };
                var keyBox = new ComboBox { Name = "key_" + id, Width = 110 };
                var status = new Label { Name = "status_" + id, AutoSize = true, ForeColor = Color.Firebrick, Anchor = AnchorStyles.Left };
                table.Controls.Add(new Label { AutoSize = true, Text = shortcut.Label, Anchor = AnchorStyles.Left });
                table.Controls.Add(modifierBox);
                table.Controls.Add(keyBox);
                table.Controls.Add(status);
                var pair = new ExcelKeysInputPair(modifierBox, keyBox, shortcut.Id) { Keys = shortcut.Keys };
                // The tab's keys are its key tip in the ribbon, which is shown but not set here.
                pair.Enabled = !shortcut.IsRibbonShortcut;
                pair.KeysChanged += (s, e) => ShowConflicts();
                _rows.Add((shortcut, pair, status));
            }
            table.Controls.Add(buttonRow);
            table.SetColumnSpan(buttonRow, 4);
            ShowConflicts();

            if (initialSelect)
                Shown += (s, e) => _rows.FirstOrDefault(r => r.Pair.Enabled).Pair?.KeyBox.Select();
        }

        /// <summary>
        /// Marks each row whose keys are not a valid combination, or are also another command's or a
        /// utility's; OK is on only when no row is marked.
        /// </summary>
        private void ShowConflicts()
        {
            bool ok = true;
            foreach (var row in _rows)
            {
                var keys = row.Pair.Keys;
                string error = "";
                if (keys.IsError)
                    error = "Not a valid key combination";
                else if (!keys.IsEmpty)
                {
                    var other = _rows.FirstOrDefault(r => r.Pair != row.Pair && r.Pair.Keys == keys);
                    var utility = _utilities.FirstOrDefault(u => u.Keys == keys);
                    if (other.Pair != null)
                        error = $"Also the key of {other.Shortcut.Label}";
                    else if (utility != null)
                        error = $"Also the key of the utility {utility.Label}";
                }
                row.Status.Text = error;
                ok &= error == "";
            }
            _buttonOK.Enabled = ok;
        }

        private void Apply()
        {
            ShowConflicts();
            if (!_buttonOK.Enabled)
                return;
            var newList = _rows.Select(r => new MainShortcut(r.Shortcut.Id, r.Pair.Keys)).ToList();
            if (!ShortcutManager.TrySetupGroup(ShortcutGroup.Main, newList, ShortcutManager.MainList.ToList(), "Shortcuts setup", out var error))
                throw new MessageException(error);
            DialogResult = DialogResult.OK;
        }
    }
}
