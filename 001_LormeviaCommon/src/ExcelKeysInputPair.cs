using System;
using System.Linq;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// Holds pair of combo boxes: modifier and key, and provides functionality for convenient processing them
    /// </summary>
    public class ExcelKeysInputPair : IEventController
    {
        private static readonly string[] AllCtrlKeys =
            ExcelKeys.AllModifiers.Select(ExcelKeys.ModifiersToText).ToArray();

        public ExcelKeysInputPair(ComboBox modifierBox, ComboBox keyBox, object tag = null)
        {
            ModifierBox = modifierBox;
            KeyBox = keyBox;

            // The modifier box index is used directly as an index into AllModifiers, so its list
            // must stay in the same order.
            ModifierBox.DataSource = new BindingSource { DataSource = AllCtrlKeys };
            ModifierBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ModifierBox.SelectedIndexChanged += ModifierBox_SelectedIndexChanged;

            // Special keys are grouped first, then sorted by name, so related keys sit together in
            // the drop-down.
            _orderedSpecialKeys = ExcelKeys.SpecialKeys
                .OrderBy(k => k.Value.Group)
                .ThenBy(k => k.Key)
                .Select(k => k.Key)
                .ToArray();
            KeyBox.DataSource = new BindingSource { DataSource = _orderedSpecialKeys };
            KeyBox.Text = "";
            KeyBox.TextChanged += KeyBox_TextChanged;
            KeyBox.MaxLength = 1; // restricts ctrl+alt+d to 'D' to prevent possibility for getting confused with Alt+Gr

            EventsEnabled = true;
            Tag = tag;
        }

        /// <summary>
        /// Gets the control "Enabled" state
        /// </summary>
        public bool Enabled
        {
            get => KeyBox.Enabled && ModifierBox.Enabled;
            set
            {
                KeyBox.Enabled = value;
                ModifierBox.Enabled = value;
            }
        }
        /// <summary>
        /// Gets the control "Visible" state
        /// </summary>
        public bool Visible
        {
            get => KeyBox.Visible && ModifierBox.Visible;
            set
            {
                KeyBox.Visible = value;
                ModifierBox.Visible = value;
            }
        }

        private void ModifierBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (EventsEnabled) KeysChanged?.Invoke(this, EventArgs.Empty);
        }
        private void KeyBox_TextChanged(object sender, EventArgs e)
        {
            if (!EventsEnabled) return;

            // simulate keys pressing subtleties
            if (KeyBox.Text.Length > 0 && KeyBox.SelectedIndex < 0)
            {
                // Runs with events suppressed so the text and modifier writes below do not
                // re-enter this handler or raise KeysChanged mid-update.
                this.WithoutEvents(() =>
                {
                    var ch = KeyBox.Text;
                    if (WinAPI.GetKeysFromChar(ch[0], out System.Windows.Forms.Keys key))
                    {
                        // A character that needs Shift is stored as its unshifted key, with Shift
                        // moved into the modifier combination.
                        if (key.HasFlag(System.Windows.Forms.Keys.Shift))
                        {
                            // ctrl+shift required
                            var mod = ModifierBox.SelectedIndex >= 0
                                ? ExcelKeys.AllModifiers[ModifierBox.SelectedIndex] : ExcelKeys.ModifierKeys.None;
                            mod |= ExcelKeys.ModifierKeys.Shift;
                            // Assumes AllModifiers holds every combination with Shift added;
                            // otherwise IndexOf gives -1 and clears the modifier selection.
                            ModifierBox.SelectedIndex = Array.IndexOf(ExcelKeys.AllModifiers, mod);
                            key &= ~System.Windows.Forms.Keys.Shift;
                        }
                        ch = WinAPI.GetCharsFromKeys(key, false);
                    }

                    // Writing Text here would fire TextChanged again, which the suppressed-events
                    // scope ignores.
                    KeyBox.Text = ch.ToUpper();
                    // Puts the caret after the rewritten character so further typing is not
                    // inserted before it.
                    KeyBox.SelectionStart = KeyBox.Text.Length;
                    KeyBox.SelectionLength = 0;
                });
            }

            // Raised once after normalisation, so listeners see the final modifier and key
            // together.
            KeysChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets or sets the combination of modifier and key
        /// </summary>
        public ExcelKeys Keys
        {
            // No selected modifier reads as None, so an unset box still yields a valid
            // combination.
            get => new ExcelKeys(ModifierBox.SelectedIndex >= 0 ? ExcelKeys.AllModifiers[ModifierBox.SelectedIndex] : ExcelKeys.ModifierKeys.None, KeyBox.Text);
            set
            {
                this.WithoutEvents(() =>
                {
                    // modifier
                    ModifierBox.SelectedIndex = value.IsEmpty ? -1 : Array.IndexOf(ExcelKeys.AllModifiers, value.Modifiers);
                    // key
                    KeyBox.SelectedIndex = value.IsEmpty ? -1 : Array.IndexOf(_orderedSpecialKeys, value.Key);
                    // Text is set after SelectedIndex because a key not in the special-key list
                    // gets index -1, which would otherwise leave the box empty.
                    KeyBox.Text = value.Key ?? "";
                });

                // Raised even when the value did not change, since the setter does not compare
                // with the current selection.
                KeysChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Occurs when some change happened
        /// </summary>
        public event EventHandler KeysChanged;

        private readonly string[] _orderedSpecialKeys;

        /// <summary>
        /// Gets the combobox for key selection
        /// </summary>
        public ComboBox KeyBox { get; }

        /// <summary>
        /// Gets the combobox for modifiers selection
        /// </summary>
        public ComboBox ModifierBox { get; }

        /// <summary>
        /// Gets or sets custom object for convenient associating custom entities with this pair
        /// </summary>
        public object Tag { get; set; }

        /// <summary>Gets or sets a value indicating whether generate (raise) events</summary>
        public bool EventsEnabled { get; set; }
    }
}
