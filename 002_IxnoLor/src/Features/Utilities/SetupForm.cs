/*
 * Edits clones of the active utilities and hands them to the Manager only when OK passes
 * validation, so Cancel leaves the active list as it was. _list and the list box's Items hold the
 * same objects at the same indexes, and every insert, remove and move changes both. While form
 * code writes into controls, _showing is set, and the change handlers return at once instead of
 * writing back into a utility. Edits to the selected utility go through Edit, which applies the
 * change, validates again and redraws its list item. Parameter edits go through EditParam, which
 * also keeps an automatic suffix in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Lormevia.Common;
using Lormevia.Controls;
using Lormevia.Controls.ColorPicker;

namespace IxnoLor.Features.Utilities
{
    /// <summary>
    /// Edits the list of utilities: which ones the menu holds and in what order, their settings,
    /// suffixes, shortcuts and whether they are hidden from the menu. Works on copies; OK makes the
    /// list the active one.
    /// </summary>
    internal class SetupForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shortcuts of the main commands; Validate gives an error to any utility whose keys equal
        /// one of them.
        /// </summary>
        private readonly IReadOnlyCollection<MainShortcut> _mainShortcuts;
        /// <summary>
        /// Kept index-for-index with listUtilities.Items, because RefreshItem, RemoveSelected,
        /// DuplicateSelected, MoveSelected and Save take an index from one and use it on the other.
        /// </summary>
        private readonly List<Utility> _list;
        /// <summary>
        /// Custom colours picked in any colour picker; each new picker is set up with them, so a
        /// colour added for one parameter is offered for the others until the form closes.
        /// </summary>
        private Color[] _customColors = new Color[0];
        /// <summary>
        /// True while form code sets controls or list items; Edit and the selection handler check
        /// it so that a programmatic change is not taken as a user edit and does not rebuild the
        /// parameter panel.
        /// </summary>
        private bool _showing;

        private readonly ListBox listUtilities = new ListBox { Name = "listUtilities", IntegralHeight = false, FormattingEnabled = true };
        private readonly MenuButton buttonAdd = new MenuButton { Name = "buttonAdd", Text = "&Add" };
        private readonly ContextMenuStrip menuAdd = new ContextMenuStrip { Name = "menuAdd" };
        private readonly Button buttonRemove = new Button { Name = "buttonRemove", Text = "&Remove" };
        private readonly Button buttonDuplicate = new Button { Name = "buttonDuplicate", Text = "Du&plicate" };
        private readonly Button buttonUp = new Button { Name = "buttonUp", Text = "Move &Up" };
        private readonly Button buttonDown = new Button { Name = "buttonDown", Text = "Move &Down" };
        private readonly Label labelName = new Label { Name = "labelName", AutoSize = false, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        private readonly Label labelDescription = new Label { Name = "labelDescription", AutoSize = false };
        private readonly TextBox textSuffix = new TextBox { Name = "textSuffix" };
        private readonly ComboBox comboModifiers = new ComboBox { Name = "comboModifiers" };
        private readonly ComboBox comboKey = new ComboBox { Name = "comboKey" };
        private readonly CheckBox checkHidden = new CheckBox { Name = "checkHidden", Text = "&Hidden from the menu", AutoSize = true };
        private readonly Panel panelParams = new Panel { Name = "panelParams", AutoScroll = true };
        private readonly Label labelError = new Label { Name = "labelError", AutoSize = false, ForeColor = Color.Red };
        private readonly Button buttonOK = new Button { Name = "buttonOK", Text = "OK" };
        private readonly Button buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly ToolTip tips = new ToolTip();
        private readonly ExcelKeysInputPair _keys;

        public SetupForm(IReadOnlyCollection<MainShortcut> mainShortcuts, bool initialSelect)
        {
            _mainShortcuts = mainShortcuts;
            // Clones, so edits and removals here leave Manager.ActiveUtilities untouched until
            // Save passes _list to SetActiveUtilities.
            _list = Manager.ActiveUtilities.Select(u => u.Clone()).ToList();

            Text = "Set Up Utilities";
            Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 420);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            listUtilities.SetBounds(12, 12, 250, 330);
            int y = 348;
            foreach (var b in new[] { buttonAdd, buttonRemove, buttonDuplicate })
            {
                // Offsets 0, 85 and 170 with width 80 put Add, Remove and Duplicate at x 12, 97
                // and 182, five pixels apart, in the 250-pixel column under the list.
                b.SetBounds(12 + (b == buttonAdd ? 0 : b == buttonRemove ? 85 : 170), y, 80, 25);
            }
            buttonUp.SetBounds(12, y + 30, 122, 25);
            buttonDown.SetBounds(140, y + 30, 122, 25);

            var labelSuffix = new Label { Text = "&Suffix:", AutoSize = true };
            var labelKeys = new Label { Text = "Shor&tcut:", AutoSize = true };
            labelName.SetBounds(276, 12, 352, 20);
            labelDescription.SetBounds(276, 34, 352, 44);
            labelSuffix.Location = new Point(276, 88);
            textSuffix.SetBounds(360, 85, 268, 23);
            labelKeys.Location = new Point(276, 118);
            comboModifiers.SetBounds(360, 115, 150, 23);
            comboKey.SetBounds(516, 115, 112, 23);
            checkHidden.Location = new Point(360, 145);
            panelParams.SetBounds(276, 172, 352, 150);
            labelError.SetBounds(276, 326, 352, 46);
            buttonOK.SetBounds(472, 384, 75, 25);
            buttonCancel.SetBounds(553, 384, 75, 25);

            Controls.AddRange(new Control[] { listUtilities, buttonAdd, buttonRemove, buttonDuplicate, buttonUp, buttonDown,
                labelName, labelDescription, labelSuffix, textSuffix, labelKeys, comboModifiers, comboKey, checkHidden,
                panelParams, labelError, buttonOK, buttonCancel });

            // Joins the modifier and key combos into one shortcut value; its KeysChanged event is
            // what writes Keys into the utility.
            _keys = new ExcelKeysInputPair(comboModifiers, comboKey);
            buttonAdd.Menu = menuAdd;

            foreach (var id in Manager.GetAllUtilityIds())
            {
                // A throwaway Utility is built per id only to get the menu text; the id travels in
                // Tag and AddUtility reads it back from the clicked item.
                var item = new ToolStripMenuItem(new Utility(id).DisplayName) { Tag = id };
                item.Click += (s, e) => ErrorHandler.EntryPoint(() => AddUtility((string)((ToolStripItem)s).Tag));
                menuAdd.Items.Add(item);
            }

            // The list shows ItemText instead of the utility's own string, and RefreshItem
            // reassigns an item to make this run again after an edit.
            listUtilities.Format += (s, e) => e.Value = ItemText((Utility)e.ListItem);
            listUtilities.SelectedIndexChanged += (s, e) =>
            {
                if (!_showing)
                    ErrorHandler.EntryPoint(ShowSelected);
            };
            buttonRemove.Click += (s, e) => ErrorHandler.EntryPoint(RemoveSelected);
            buttonDuplicate.Click += (s, e) => ErrorHandler.EntryPoint(DuplicateSelected);
            buttonUp.Click += (s, e) => ErrorHandler.EntryPoint(() => MoveSelected(-1));
            buttonDown.Click += (s, e) => ErrorHandler.EntryPoint(() => MoveSelected(1));
            // These handlers skip ErrorHandler.EntryPoint here because Edit wraps the change in it
            // itself.
            textSuffix.TextChanged += (s, e) => Edit(u => u.Suffix = textSuffix.Text);
            _keys.KeysChanged += (s, e) => Edit(u => u.Keys = _keys.Keys);
            checkHidden.CheckedChanged += (s, e) => Edit(u => u.Hidden = checkHidden.Checked);
            buttonOK.Click += (s, e) => ErrorHandler.EntryPoint(Save);

            foreach (var u in _list)
            {
                // Each utility is validated before it is shown, so the error mark is in the list
                // from the start.
                Validate(u);
                listUtilities.Items.Add(u);
            }
            // Without initialSelect nothing is selected, and ShowSelected disables the editing
            // controls.
            if (initialSelect && _list.Count > 0)
                listUtilities.SelectedIndex = 0;
            ShowSelected();
        }

        private Utility Selected => listUtilities.SelectedItem as Utility;

        private static string ItemText(Utility u)
        {
            string text = u.IsSeparator ? "――――――――" : u.Label;
            if (!u.Keys.IsEmpty)
                text += "  (" + u.Keys + ")";
            if (u.Hidden)
                text += "  [hidden]";
            // For example, a hidden utility with a shortcut and an error shows as "(!) " + label +
            // "  (" + keys + ")  [hidden]"; a utility with no error has an empty string Error, not
            // null.
            return (u.Error != "" ? "(!) " : "") + text;
        }

        /// <summary>
        /// The utility's own checks, then that its shortcut is not one of the main commands'.
        /// </summary>
        private void Validate(Utility u)
        {
            u.Validate();
            // Only a utility that passes its own checks is compared with the main shortcuts, so
            // its own error is never overwritten; an empty shortcut on either side never clashes.
            if (u.Error == "" && !u.Keys.IsEmpty)
            {
                var main = _mainShortcuts.FirstOrDefault(m => !m.Keys.IsEmpty && m.Keys == u.Keys);
                if (main != null)
                    u.Error = $"The shortcut {u.Keys} is used by {main.Label}.";
            }
        }

        /// <summary>
        /// Shows the utility's new text in the list, and its error.
        /// </summary>
        private void RefreshItem(Utility u)
        {
            int i = _list.IndexOf(u);
            _showing = true;
            try
            {
                // Putting the same object back makes the list box format its text again; the
                // selection is restored, and _showing keeps the panel from being rebuilt under the
                // editor the user is typing in.
                listUtilities.Items[i] = u;
                listUtilities.SelectedIndex = i;
            }
            finally
            {
                _showing = false;
            }
            labelError.Text = u.Error;
        }

        /// <summary>
        /// Applies a change of the form's controls to the selected utility, and checks it again.
        /// </summary>
        private void Edit(Action<Utility> change)
        {
            // Does nothing while the form is setting controls or when nothing is selected.
            if (_showing || Selected is not Utility u)
                return;
            ErrorHandler.EntryPoint(() =>
            {
                change(u);
                Validate(u);
                _showing = true;
                try
                {
                    // EditParam may have changed the suffix, so the box is updated, but only when
                    // it differs, so the box is not rewritten while the user types in it.
                    if (textSuffix.Text != (u.Suffix ?? ""))
                        textSuffix.Text = u.Suffix ?? "";
                    // CanBeHidden is read again because the change just made may affect it.
                    checkHidden.Enabled = u.CanBeHidden;
                    checkHidden.Checked = u.Hidden;
                }
                finally
                {
                    _showing = false;
                }
                RefreshItem(u);
            });
        }

        /// <summary>
        /// The suffix a parameter marked AutoSuffix gives its utility, or null.
        /// </summary>
        private static string AutoSuffix(Utility u)
        {
            // The first parameter with a prefix decides; a utility without parameters, or with
            // none marked, gets null.
            var param = u.Params?.FirstOrDefault(p => p.UtilityLabelPrefix != null);
            string value = param switch
            {
                Utility.EnumParam e => e.GetEnumDisplayName(e.Value ?? ""),
                Utility.StringParam s => s.DisplayValue,
                _ => null
            };
            // For example, prefix "by " and display value "Name" give "- by Name"; other parameter
            // types give null.
            return value == null ? null : "- " + param.UtilityLabelPrefix + value;
        }

        /// <summary>
        /// Changes a parameter; a suffix that is empty or was given by the parameter follows it.
        /// </summary>
        private void EditParam(Action change)
        {
            Edit(u =>
            {
                // The suffix follows the parameter only if it is empty or still equals the
                // automatic one. If the suffix is "- Red" and the value changes to Blue, it
                // becomes "- Blue". A suffix the user typed stays as typed.
                string before = AutoSuffix(u);
                change();
                if (string.IsNullOrEmpty(u.Suffix) || u.Suffix == before)
                    u.Suffix = AutoSuffix(u);
            });
        }

        private void ShowSelected()
        {
            _showing = true;
            try
            {
                var u = Selected;
                // The panel's controls are copied to a list first because disposing a control
                // removes it from the collection being walked.
                foreach (Control c in panelParams.Controls.Cast<Control>().ToList())
                    c.Dispose();
                panelParams.Controls.Clear();

                // A separator has no suffix, but any selected utility, separator or not, can have
                // a shortcut, be removed or be duplicated.
                bool editable = u != null && !u.IsSeparator;
                textSuffix.Enabled = editable;
                _keys.Enabled = u != null;
                buttonRemove.Enabled = buttonDuplicate.Enabled = u != null;
                // Up is disabled on the first item and Down on the last.
                buttonUp.Enabled = u != null && listUtilities.SelectedIndex > 0;
                buttonDown.Enabled = u != null && listUtilities.SelectedIndex < listUtilities.Items.Count - 1;

                labelName.Text = u?.Name ?? "";
                labelDescription.Text = u?.Description ?? "";
                textSuffix.Text = u?.Suffix ?? "";
                _keys.Keys = u?.Keys ?? ExcelKeys.Empty;
                checkHidden.Enabled = u?.CanBeHidden ?? false;
                checkHidden.Checked = u?.Hidden ?? false;
                labelError.Text = u?.Error ?? "";

                if (u?.Params != null)
                {
                    foreach (var param in u.Params)
                        AddParamControl(param);
                }
            }
            finally
            {
                _showing = false;
            }
        }

        /// <summary>
        /// A row of the parameters panel: its label and the control for its type.
        /// </summary>
        private void AddParamControl(Utility.Param param)
        {
            Control label = new Label { Text = param.Label + ":", AutoSize = true };
            Control editor;
            switch (param)
            {
                case Utility.BoolParam b:
                    var check = new CheckBox { Text = param.Label, Checked = b.BoolValue, AutoSize = true };
                    check.CheckedChanged += (s, e) => EditParam(() => b.BoolValue = check.Checked);
                    // A checkbox carries its own text, so the label column stays empty but still
                    // takes a slot, which keeps two controls per row.
                    label = new Label { AutoSize = true };
                    editor = check;
                    break;
                case Utility.EnumParam en:
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
                    combo.Items.AddRange(en.EnumDisplayNames().Cast<object>().ToArray());
                    // The selection is set before the handler is attached, so the initial value
                    // does not go through EditParam.
                    combo.SelectedIndex = en.Index;
                    combo.SelectedIndexChanged += (s, e) => EditParam(() => en.Index = combo.SelectedIndex);
                    editor = combo;
                    break;
                case Utility.ColorParam cp:
                    var strip = new CustomToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.None, AutoSize = true };
                    var picker = new ColorPickerButton();
                    strip.Items.Add(picker);
                    picker.ColorPicker.Setup(cp.Color, ColorTheme.ColorPickerPalettes, _customColors, cp.Mode);
                    picker.ColorPicker.ColorSelected += (s, e) => EditParam(() =>
                    {
                        cp.Color = e.Color;
                        // The picker's custom colours are kept so that pickers created later offer
                        // them too.
                        _customColors = picker.ColorPicker.CustomColors;
                    });
                    editor = strip;
                    break;
                case Utility.StringParam sp:
                    var text = new TextBox { Text = sp.DisplayValue, Width = 220 };
                    text.TextChanged += (s, e) => EditParam(() => sp.DisplayValue = text.Text);
                    editor = text;
                    break;
                default:
                    throw new UnexpectedException("Unsupported parameter " + param.GetType().Name);
            }
            editor.Name = "param_" + param.Name;
            if (param.SuperTip != "")
            {
                tips.SetToolTip(label, param.SuperTip);
                tips.SetToolTip(editor, param.SuperTip);
            }
            // Each row adds exactly two controls, so half the count is the row index. The third
            // row starts at y 60, with its label at y 64 and its editor at x 84.
            int top = panelParams.Controls.Count / 2 * 30;
            label.Location = new Point(0, top + 4);
            editor.Location = new Point(84, top);
            panelParams.Controls.Add(label);
            panelParams.Controls.Add(editor);
        }

        private void Insert(int index, Utility u)
        {
            // Validated before insertion so its error mark shows at once; selecting it then shows
            // its settings.
            Validate(u);
            _list.Insert(index, u);
            listUtilities.Items.Insert(index, u);
            listUtilities.SelectedIndex = index;
        }

        private void AddUtility(string id)
        {
            var u = new Utility(id);
            // A new utility starts with the suffix its default parameter value gives, if any.
            u.Suffix = AutoSuffix(u);
            // Goes below the selection; with nothing selected the index is -1, so it goes to the
            // top.
            Insert(listUtilities.SelectedIndex + 1, u);
        }

        private void RemoveSelected()
        {
            int i = listUtilities.SelectedIndex;
            if (i < 0)
                return;
            _list.RemoveAt(i);
            listUtilities.Items.RemoveAt(i);
            // The same position stays selected, or the new last one; on an emptied list Min gives
            // -1, which clears the selection.
            listUtilities.SelectedIndex = Math.Min(i, listUtilities.Items.Count - 1);
            ShowSelected();
        }

        private void DuplicateSelected()
        {
            int i = listUtilities.SelectedIndex;
            // The clone is inserted right below the original and becomes the selection.
            if (i >= 0)
                Insert(i + 1, _list[i].Clone());
        }

        private void MoveSelected(int by)
        {
            int i = listUtilities.SelectedIndex, j = i + by;
            // Does nothing with no selection or when the move would pass either end.
            if (i < 0 || j < 0 || j >= _list.Count)
                return;
            var u = _list[i];
            _list.RemoveAt(i);
            _list.Insert(j, u);
            // Removing the selected item changes the selection midway; _showing stops ShowSelected
            // from running against the half-moved list, and setting the selection afterwards shows
            // the moved item.
            _showing = true;
            try
            {
                listUtilities.Items.RemoveAt(i);
                listUtilities.Items.Insert(j, u);
            }
            finally
            {
                _showing = false;
            }
            listUtilities.SelectedIndex = j;
        }

        /// <summary>
        /// Refuses a list with an invalid utility, showing it; else makes the list the active one.
        /// </summary>
        private void Save()
        {
            // Every utility is checked again, not just the edited ones, before the list can become
            // active.
            foreach (var u in _list)
                Validate(u);
            var invalid = _list.FirstOrDefault(u => u.Error != "");
            if (invalid != null)
            {
                // Selecting the first invalid utility shows its settings and error; the throw ends
                // Save before SetActiveUtilities and Close, so the form stays open.
                listUtilities.SelectedIndex = _list.IndexOf(invalid);
                throw new MessageException($"{invalid.Label}: {invalid.Error}");
            }
            Manager.SetActiveUtilities(_list);
            log.Info($"Utilities set up: {_list.Count}");
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip and the Add menu are not in Controls, so the base Dispose would not
            // dispose them.
            if (disposing)
            {
                tips.Dispose();
                menuAdd.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
