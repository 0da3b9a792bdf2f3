/*
 * Pairs a modifier combo box with a key combo box, both filled from ExcelKeys lists, and turns
 * their state into an ExcelKeys value and back. User edits in either box raise KeysChanged. Typed
 * keys are upper-cased on the way. Setting Keys fills both boxes inside WithoutEvents and then
 * raises KeysChanged once.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace IxnoLor
{
	// A pair of controls to select editor shortcut keys: CTRL/SHIFT/ALT boxbox (combobox) + key box (combobox with an editbox)
	class ExcelKeysInputPair : Common.IEventController
	{
		public ComboBox KeyBox { get; }
		public ComboBox ModifierBox { get; }

		public object Tag { get; set; }

		/// <summary>
		/// Display texts in the same order as ExcelKeys.AllModifiers, so a ModifierBox index is
		/// also an index into AllModifiers.
		/// </summary>
		private static readonly string[] AllCtrlKeys = ExcelKeys.AllModifiers.Select(k => ExcelKeys.ModifiersToText(k)).ToArray();

		public event EventHandler KeysChanged;
		public bool EventsEnabled { get; set; }

		public ExcelKeysInputPair(ComboBox modifierBox, ComboBox keyBox, object tag = null)
		{
			ModifierBox = modifierBox;
			KeyBox = keyBox;

			ModifierBox.DataSource = new BindingSource() { DataSource = AllCtrlKeys };
			// List-only style: a modifier can only be picked, never typed, so SelectedIndex always
			// maps back to AllModifiers.
			ModifierBox.DropDownStyle = ComboBoxStyle.DropDownList;
			ModifierBox.SelectedIndexChanged += ControlBox_SelectedIndexChanged;

			KeyBox.DataSource = new BindingSource() { DataSource = ExcelKeys.SpecialKeys };
			// Binding a data source shows the first special key, so the text is cleared to start
			// with no key.
			KeyBox.Text = "";
			KeyBox.TextChanged += KeyBox_TextChanged;
			// Limits what the user can type to a single character.
			KeyBox.MaxLength = 1;

			EventsEnabled = true;
			Tag = tag;
		}

		/// <summary>
		/// Reads true only when both boxes are enabled; setting it changes both boxes.
		/// </summary>
		public bool Enabled { get => KeyBox.Enabled && ModifierBox.Enabled; set { KeyBox.Enabled = value; ModifierBox.Enabled = value; } }
		public bool Visible { get => KeyBox.Visible && ModifierBox.Visible; set { KeyBox.Visible = value; ModifierBox.Visible = value; } }

		private void ControlBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (EventsEnabled) KeysChanged?.Invoke(this, EventArgs.Empty);
		}

		private void KeyBox_TextChanged(object sender, EventArgs e)
		{
			if (!EventsEnabled) return;

			// Only free-typed text is upper-cased (SelectedIndex < 0), so entries picked from the
			// special key list are left as they are. For example, typing "a" becomes "A".
			if (KeyBox.Text.Length > 0 && KeyBox.SelectedIndex < 0)
			{
				this.WithoutEvents(() =>
				{
					// convert letter to upper case
					KeyBox.Text = KeyBox.Text.ToUpper();
					// Replacing Text moves the caret, so it is put back at the end of the text.
					KeyBox.SelectionStart = KeyBox.Text.Length;
					KeyBox.SelectionLength = 0;
				});
			}

			KeysChanged?.Invoke(this, EventArgs.Empty);
		}

		public ExcelKeys Keys
		{
			// A missing modifier selection yields 0 modifiers, and the key is whatever text the
			// box shows.
			get => new ExcelKeys((ModifierBox.SelectedIndex >= 0 ? ExcelKeys.AllModifiers[ModifierBox.SelectedIndex] : 0), KeyBox.Text);
			set
			{
				this.WithoutEvents(() =>
				{
					ModifierBox.SelectedIndex = value.IsEmpty ? -1 : Array.IndexOf(ExcelKeys.AllModifiers, value.Modifiers);
					// A key not in SpecialKeys gives index -1, so no list entry is selected and
					// the next line puts the typed letter in as text.
					KeyBox.SelectedIndex = value.IsEmpty ? -1 : Array.IndexOf(ExcelKeys.SpecialKeys, value.Key); // fill the text if not special key
					KeyBox.Text = value.Key ?? "";
				});
				KeysChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
