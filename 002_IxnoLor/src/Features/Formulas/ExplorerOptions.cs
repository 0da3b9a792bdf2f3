/*
 * Keeps the formula explorer's user options in one static record and also serves as the modal
 * dialog that edits them. The static constructor runs on first use. It works out a lock that
 * forces invariant formulas, then loads the record from App.Settings or, failing that, moves
 * values over from the older per-key store. It also recomputes the lock whenever the Excel user
 * locale is refreshed. ShowForm opens the dialog: the constructor copies the stored values into
 * the controls, and OK copies them back through ReadForm and saves. Custom palette colours are
 * written into the record as soon as a picker reports one. Once the dialog closes, open modeless
 * windows are switched to the new formula language if that setting changed.
 */
using Lormevia.Common;
using Lormevia.Controls;
using Lormevia.Controls.ColorPicker;
using log4net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoLor.Features.Formulas
{
	internal class ExplorerOptions : Form
	{
		/// <summary>
		/// The whole record is saved as one value under Key, so a new property only needs an
		/// initializer to get a default when older saved data lacks it.
		/// </summary>
		private record Options
		{
			public const string Key = "ExplorerOptions";

			public bool HighlightCells { get; set; } = true;
			public Color HighlightColorRoot { get; set; } = ColorTheme.Explorer.RootHighlight;
			public Color HighlightColorPrecedents { get; set; } = ColorTheme.Explorer.PrecedentsHighlight;
			public Color HighlightColorDependents { get; set; } = ColorTheme.Explorer.DependentsHighlight;
			public bool PreciseEvaluation { get; set; }
			public bool UnhideCells { get; set; } = true;
			public bool GoBackOnEscape { get; set; }
			public bool SmallFont { get; set; }
			public bool ShowLocalFormulas { get; set; } = true;
			/// <summary>
			/// One palette shared by all three colour pickers, seeded with the three theme
			/// highlight colours.
			/// </summary>
			public Color[] CustomColors { get; set; } = new[] { ColorTheme.Explorer.RootHighlight, ColorTheme.Explorer.PrecedentsHighlight, ColorTheme.Explorer.DependentsHighlight };
			public bool GroupDependentsBySheet { get; set; }
		}

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
		/// <summary>
		/// Set by the static constructor before any getter can run, and replaced wholesale by
		/// TryReadSettings.
		/// </summary>
		private static Options _options;
		/// <summary>
		/// When true, local-language formulas are unavailable: ShowLocalFormulas returns false and
		/// its checkbox is disabled, but the stored preference is left as it was.
		/// </summary>
		private static bool _invariantFormulasLocked;
		private static bool _showLocaleConstructionError = true; // Show at most once per session

		private System.ComponentModel.IContainer components;
		private Button btnCancel;
		private Button btnOK;
		private CheckBox checkPreciseEvaluation;
		private CheckBox checkHighlightCells;
		private Panel panelColors;
		private CustomToolStrip tsDependents;
		private ColorPickerButton cpDependents;
		private CustomToolStrip tsPrecedents;
		private ColorPickerButton cpPrecedents;
		private CustomToolStrip tsMain;
		private ColorPickerButton cpMain;
		private Label label7;
		private Label label6;
		private Label label5;
		private ToolTip tipQuickEvaluation;
		private ToolTip tipHighlight;
		private LineSeparator lineSeparator1;
		private LineSeparator lineSeparator2;
		private CheckBox checkUnhideCells;
		private ToolTip tipUnhideCells;
		private CheckBox checkLocalFormulas;
		private CheckBox checkGoBackOnEsc;
		private ToolTip tipGoBackOnEsc;
		private CheckBox checkSmallFont;
		private ToolTip tipSmallerFont;

		/// <summary>
		/// These getters read the shared record directly, so a value saved from the dialog is seen
		/// on the next read.
		/// </summary>
		public static bool PreciseEvaluation => _options.PreciseEvaluation;
		public static bool HighlightCells => _options.HighlightCells;
		public static bool UnhideCells => _options.UnhideCells;
		public static bool GoBackOnEscape => _options.GoBackOnEscape;
		public static bool SmallFont => _options.SmallFont;

		public static Color HighlightColorRoot => _options.HighlightColorRoot;
		public static Color HighlightColorDependents => _options.HighlightColorDependents;
		public static Color HighlightColorPrecedents => _options.HighlightColorPrecedents;

		/// <summary>
		/// Each call returns a new Font. With SmallFont on, the tree uses 9 pt and the formula box
		/// 9.5 pt; otherwise they use 10 and 10.5.
		/// </summary>
		public static Font GetTreeViewFont() => new (App.AptosFont, SmallFont ? 9.0F : 10.0F);
		public static Font GetFormulaBoxFont() => new (App.AptosFont, SmallFont ? 9.5F : 10.5F);

		public static bool ShowLocalFormulas
		{
			get
			{
				if (_invariantFormulasLocked)
					return false;
				// Locale construction is tried lazily, only when the preference is on and the
				// locale is not yet fully built. The second argument decides whether a failure
				// message is shown.
				if (_options.ShowLocalFormulas && !App.Excel.UserLocale.FullyConstructed)
					if (!App.Excel.UserLocale.FinishConstruction(VbaAddin.Open(fullLog: false), _showLocaleConstructionError))
					{
						// After the first failure, later attempts pass false, so no further
						// messages appear while this keeps returning false.
						_showLocaleConstructionError = false;
						return false; // Don't turn off the setting, so we can try again the next time it's needed
					}
				return _options.ShowLocalFormulas;
			}
		}

		public static bool GroupDependentsBySheet
		{
			get => _options.GroupDependentsBySheet;
			set
			{
				// Saves only on a real change, so assigning the same value again writes nothing.
				if (value != _options.GroupDependentsBySheet)
				{
					_options.GroupDependentsBySheet = value;
					SaveSettings();
				}
			}
		}

		/// <summary>
		/// Locked when Excel reports no difference between local and invariant formulas. Also
		/// locked when the locale's language is unsupported and its DOLLAR function has another
		/// name. For a supported language only the first test matters.
		/// </summary>
		private static void SetInvariantFormulaLock()
			=> _invariantFormulasLocked = !App.Excel.LocalFormulasDifferent
			                           || (!App.Excel.UserLocale.LanguageSupported
			                               && App.Excel.UserLocale.DollarFunctionName != "DOLLAR"
			                              );

		static ExplorerOptions()
		{
			// The lock is computed before loading so that the Log calls below report it correctly.
			SetInvariantFormulaLock();

			if (App.Settings.TryLoad<Options>(Options.Key, out _options))
			{
				Log("Read");
			}
			else
			{
				// No record found: start from defaults, overlay any legacy values, and save, so
				// the next session takes the first branch.
				_options = new();
				TryLoadFromLegacyLocation();
				SaveSettings();
			}

			// Stays subscribed for the session and logs only when the lock actually flips.
			App.Excel.UserLocaleRefreshed += () =>
			{
				var lock_state_before = _invariantFormulasLocked;
				SetInvariantFormulaLock();
				if (lock_state_before != _invariantFormulasLocked)
					Log("Refreshed");
			};
		}

		/// <summary>
		/// Legacy values were stored one per key, and each key found overwrites the default.
		/// SmallFont and GoBackOnEscape have no legacy key, so they keep their defaults. Any
		/// exception is logged and swallowed, keeping whatever was copied before it.
		/// </summary>
		private static void TryLoadFromLegacyLocation()
		{
			try
			{
				using var store = App.SettingsStore(ObjectStoreMode.Read);
				var read = false;

				if (store.TryLoad<bool>(nameof(Options.HighlightCells), out var _highlightCells))
				{
					_options.HighlightCells = _highlightCells;
					read = true;
				}
				if (store.TryLoad<Color>(nameof(Options.HighlightColorRoot), out var _highlightColorRoot))
				{
					_options.HighlightColorRoot = _highlightColorRoot;
					read = true;
				}
				if (store.TryLoad<Color>(nameof(Options.HighlightColorDependents), out var _highlightColorDependents))
				{
					_options.HighlightColorDependents = _highlightColorDependents;
					read = true;
				}
				if (store.TryLoad<Color>(nameof(Options.HighlightColorPrecedents), out var _highlightColorPrecedents))
				{
					_options.HighlightColorPrecedents = _highlightColorPrecedents;
					read = true;
				}
				if (store.TryLoad<bool>("PreciseEvaluation2", out var _precise))
				{
					_options.PreciseEvaluation = _precise;
					read = true;
				}
				if (store.TryLoad<bool>(nameof(Options.UnhideCells), out var _unhideCells))
				{
					_options.UnhideCells = _unhideCells;
					read = true;
				}
				if (store.TryLoad<bool>(nameof(Options.ShowLocalFormulas), out var _showLocalFormulas))
				{
					_options.ShowLocalFormulas = _showLocalFormulas;
					read = true;
				}
				if (store.TryLoad<string>(nameof(Options.CustomColors), out var _customColors))
				{
					// The legacy palette was stored as a single string and is decoded into a Color
					// array here.
					_options.CustomColors = ColorHelpers.DecodeColorArray(_customColors);
					read = true;
				}
				if (store.TryLoad<bool>(nameof(Options.GroupDependentsBySheet), out var _grouped))
				{
					_options.GroupDependentsBySheet = _grouped;
					read = true;
				}

				// Legacy keys are deleted only if at least one value was found.
				if (read)
				{
					Log("Read from legacy location");
					App.Settings.Delete(
						"PreciseEvaluation2",
						nameof(Options.HighlightCells),
						nameof(Options.UnhideCells),
						nameof(Options.ShowLocalFormulas),
						nameof(Options.HighlightColorRoot),
						nameof(Options.HighlightColorDependents),
						nameof(Options.HighlightColorPrecedents),
						nameof(Options.CustomColors),
						nameof(Options.GroupDependentsBySheet)
						);
					log.Info("Deleted from legacy location");
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to read from legacy location", ex);
			}
		}

		/// <summary>
		/// Uses the raw fields instead of the ShowLocalFormulas property, so logging never starts
		/// locale construction.
		/// </summary>
		private static void Log(string action) =>
			log.Info($"{action}: " +
			         $"Precise={PreciseEvaluation}, " +
			         $"Highlight={HighlightCells}, " +
			         $"SmallFont={SmallFont}, " +
			         $"UnhideCells={UnhideCells}, " +
			         $"ShowLocalFormulas={_options.ShowLocalFormulas && !_invariantFormulasLocked} " +
			         $"{(_invariantFormulasLocked ? "(locked)" : "")}"
			        );

		public static void ShowForm()
		{
			// Uses the raw preference, not the property, so the comparison after the dialog
			// reflects only what the user changed.
			var show_local = _options.ShowLocalFormulas;
			using (var form = new ExplorerOptions())
				_ = form.ShowDialog(App.Window!);

			if (show_local != _options.ShowLocalFormulas)
				foreach (var visibleForm in ModelessForm.VisibleForms)
					if (visibleForm.FormulaStyle.IsLocal != _options.ShowLocalFormulas)
						visibleForm.FormulaStyle = new FormulaStyle(visibleForm.FormulaStyle.IsR1C1, _options.ShowLocalFormulas);
		}

		private ExplorerOptions()
		{
			InitializeComponent();
			Icon = App.Icon;
			SuspendLayout();

			tipQuickEvaluation.SetToolTip(checkPreciseEvaluation, "This option will ensure the correct evaluation of all formula parts but may make IxnoLor slow when used in some complex workbooks."
			                                                      + "\r\nAlso, disable this option as well as 'Highlight cells on sheet' if you want Excel's Undo memory to be maintained after using IxnoLor.");

			tipHighlight.SetToolTip(checkHighlightCells, "Disable this option, as well as 'Precise formula evaluation', if you want the Undo memory of Excel to be maintained after using IxnoLor.");

			tipUnhideCells.SetToolTip(checkUnhideCells, "With this option checked, IxnoLor will unhide rows and columns automatically when it navigates to any hidden cells,"
			                                            + "\nand it will re-hide those cells the window is closed (unless they remain selected).");

			tipGoBackOnEsc.SetToolTip(checkGoBackOnEsc, "With this option checked, if you close the IxnoLor window with the Escape key,"
			                                            + "\nthe focus will return to the original cell that was explored. Closing with Enter will leave the focus where it is.");

			tipSmallerFont.SetToolTip(checkSmallFont, "Use a more compact font for formulas and data in the IxnoLor windows.");

			checkPreciseEvaluation.Checked = PreciseEvaluation;
			checkHighlightCells.Checked = HighlightCells;
			checkSmallFont.Checked = SmallFont;
			checkUnhideCells.Checked = UnhideCells;
			checkGoBackOnEsc.Checked = GoBackOnEscape;
			// Reads the property, which may attempt locale construction. It is false when locked
			// or when construction fails.
			checkLocalFormulas.Checked = ShowLocalFormulas;
			checkLocalFormulas.Enabled = !_invariantFormulasLocked;

			// All three pickers receive the same custom-colour array.
			cpMain.ColorPicker.Setup(HighlightColorRoot, ColorTheme.ColorPickerPalettes, _options.CustomColors, ColorPickerMode.Normal);
			cpMain.ColorPicker.ColorSelected += ColorSelected;
			cpPrecedents.ColorPicker.Setup(HighlightColorPrecedents, ColorTheme.ColorPickerPalettes, _options.CustomColors, ColorPickerMode.Normal);
			cpPrecedents.ColorPicker.ColorSelected += ColorSelected;
			cpDependents.ColorPicker.Setup(HighlightColorDependents, ColorTheme.ColorPickerPalettes, _options.CustomColors, ColorPickerMode.Normal);
			cpDependents.ColorPicker.ColorSelected += ColorSelected;

			// Set explicitly because assigning Checked above raises CheckedChanged only if the
			// value actually changes from the designer default.
			panelColors.Enabled = checkHighlightCells.Checked;

			ResumeLayout(false);
		}

		/// <summary>
		/// Writes the whole record under Key, then logs the effective values.
		/// </summary>
		private static void SaveSettings()
		{
			App.Settings.Save(_options, Options.Key);
			Log("Saved");
		}

		/// <summary>
		/// Imports options from an outside store. On failure, error is set and the current options
		/// stay as they were. On success the record is replaced and persisted.
		/// </summary>
		public static bool TryReadSettings(IObjectReadStore store, [NotNullWhen(false)] out Exception? error)
		{
			if (!store.TryLoad<Options>(Options.Key, out var options, out error))
				return false;
			_options = options;
			SaveSettings();
			return true;
		}

		/// <summary>
		/// Writes the current record to the given store without touching App.Settings.
		/// </summary>
		public static void WriteSettings(IObjectWriteStore store)
		{
			store.Save(_options, Options.Key);
		}

		/// <summary>
		/// Takes the palette from the picker that fired and pushes it to the other two, so a colour
		/// added in one appears in all. It is held in _options at once but is written only by the
		/// next SaveSettings.
		/// </summary>
		private void ColorSelected(object sender, ColorSelectedArg e)
		{
			_options.CustomColors = ((ColorPicker)sender).CustomColors;
			foreach (var cp in new[] { cpMain.ColorPicker, cpPrecedents.ColorPicker, cpDependents.ColorPicker })
				cp.CustomColors = _options.CustomColors;
		}

		private void ReadForm()
		{
			_options.PreciseEvaluation = checkPreciseEvaluation.Checked;
			_options.HighlightCells = checkHighlightCells.Checked;
			_options.SmallFont = checkSmallFont.Checked;
			_options.UnhideCells = checkUnhideCells.Checked;
			_options.GoBackOnEscape = checkGoBackOnEsc.Checked;

			_options.HighlightColorRoot = cpMain.ColorPicker.Color;
			_options.HighlightColorDependents = cpDependents.ColorPicker.Color;
			_options.HighlightColorPrecedents = cpPrecedents.ColorPicker.Color;

			// Skipped when locked: the disabled checkbox may show false, which would otherwise
			// overwrite the stored preference.
			if (!_invariantFormulasLocked)
				_options.ShowLocalFormulas = checkLocalFormulas.Checked;
		}

		private void BtnOK_Click(object sender, EventArgs e)
		{
			ErrorHandler.EntryPoint(() =>
			{
				// Short-circuits, so locale construction is tried only if the user wants local
				// formulas, the lock is off and the locale is incomplete. A failure shows its
				// message and keeps the dialog open with nothing saved.
				if (_invariantFormulasLocked
				    || !checkLocalFormulas.Checked
				    || App.Excel.UserLocale.FullyConstructed
				    || App.Excel.UserLocale.FinishConstruction(VbaAddin.Open(fullLog: false), showErrorMessage: true)
				   )
				{
					ReadForm();
					SaveSettings();
					// Setting DialogResult closes the modal dialog and returns control to
					// ShowForm.
					DialogResult = DialogResult.OK;
				}
			});
		}

		private void CheckHighlightCells_CheckedChanged(object sender, EventArgs e) => panelColors.Enabled = checkHighlightCells.Checked;

		protected override void Dispose(bool disposing)
		{
			// The components container owns the tooltips created in InitializeComponent.
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. Cancel is the form's CancelButton and OK its AcceptButton, so Esc
		/// closes without saving and Enter goes through BtnOK_Click.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(ExplorerOptions));
			btnCancel = new Button();
			btnOK = new Button();
			checkPreciseEvaluation = new CheckBox();
			panelColors = new Panel();
			tsDependents = new CustomToolStrip();
			cpDependents = new ColorPickerButton();
			tsPrecedents = new CustomToolStrip();
			cpPrecedents = new ColorPickerButton();
			tsMain = new CustomToolStrip();
			cpMain = new ColorPickerButton();
			label7 = new Label();
			label6 = new Label();
			label5 = new Label();
			checkHighlightCells = new CheckBox();
			tipQuickEvaluation = new ToolTip(components);
			tipHighlight = new ToolTip(components);
			lineSeparator2 = new LineSeparator();
			lineSeparator1 = new LineSeparator();
			checkUnhideCells = new CheckBox();
			tipUnhideCells = new ToolTip(components);
			checkLocalFormulas = new CheckBox();
			checkGoBackOnEsc = new CheckBox();
			tipGoBackOnEsc = new ToolTip(components);
			checkSmallFont = new CheckBox();
			tipSmallerFont = new ToolTip(components);
			panelColors.SuspendLayout();
			tsDependents.SuspendLayout();
			tsPrecedents.SuspendLayout();
			tsMain.SuspendLayout();
			SuspendLayout();
			// 
			// btnCancel
			// 
			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(156, 282);
			btnCancel.Margin = new Padding(5, 9, 3, 3);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(76, 24);
			btnCancel.TabIndex = 10;
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOK.Location = new Point(72, 282);
			btnOK.Margin = new Padding(5, 9, 3, 3);
			btnOK.Name = "btnOK";
			btnOK.Size = new Size(76, 24);
			btnOK.TabIndex = 9;
			btnOK.Text = "OK";
			btnOK.UseVisualStyleBackColor = true;
			btnOK.Click += BtnOK_Click;
			// 
			// checkPreciseEvaluation
			// 
			checkPreciseEvaluation.Location = new Point(17, 155);
			checkPreciseEvaluation.Margin = new Padding(14, 3, 3, 3);
			checkPreciseEvaluation.Name = "checkPreciseEvaluation";
			checkPreciseEvaluation.Size = new Size(215, 19);
			checkPreciseEvaluation.TabIndex = 4;
			checkPreciseEvaluation.Text = "P&recise formula evaluation";
			checkPreciseEvaluation.UseVisualStyleBackColor = true;
			// 
			// panelColors
			// 
			panelColors.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			panelColors.Controls.Add(tsDependents);
			panelColors.Controls.Add(tsPrecedents);
			panelColors.Controls.Add(tsMain);
			panelColors.Controls.Add(label7);
			panelColors.Controls.Add(label6);
			panelColors.Controls.Add(label5);
			panelColors.Location = new Point(8, 56);
			panelColors.Margin = new Padding(3, 3, 3, 0);
			panelColors.Name = "panelColors";
			panelColors.Padding = new Padding(3, 0, 0, 0);
			panelColors.Size = new Size(224, 74);
			panelColors.TabIndex = 2;
			// 
			// tsDependents
			// 
			tsDependents.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			tsDependents.BackColor = SystemColors.Control;
			tsDependents.Dock = DockStyle.None;
			tsDependents.GripMargin = new Padding(0);
			tsDependents.ImageScalingSize = new Size(32, 16);
			tsDependents.Items.AddRange(new ToolStripItem[] { cpDependents });
			tsDependents.LayoutStyle = ToolStripLayoutStyle.Flow;
			tsDependents.Location = new Point(167, 49);
			tsDependents.Name = "tsDependents";
			tsDependents.Size = new Size(48, 23);
			tsDependents.TabIndex = 5;
			tsDependents.TabStop = true;
			tsDependents.Text = "toolStrip3";
			// 
			// cpDependents
			// 
			cpDependents.BackgroundImageLayout = ImageLayout.None;
			cpDependents.DisplayStyle = ToolStripItemDisplayStyle.Image;
			cpDependents.Image = (Image)resources.GetObject("cpDependents.Image");
			cpDependents.ImageAlign = ContentAlignment.MiddleLeft;
			cpDependents.ImageTransparentColor = Color.Magenta;
			cpDependents.Name = "cpDependents";
			cpDependents.Padding = new Padding(0, 0, 2, 0);
			cpDependents.Size = new Size(47, 20);
			// 
			// tsPrecedents
			// 
			tsPrecedents.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			tsPrecedents.BackColor = SystemColors.Control;
			tsPrecedents.Dock = DockStyle.None;
			tsPrecedents.GripMargin = new Padding(0);
			tsPrecedents.ImageScalingSize = new Size(32, 16);
			tsPrecedents.Items.AddRange(new ToolStripItem[] { cpPrecedents });
			tsPrecedents.LayoutStyle = ToolStripLayoutStyle.Flow;
			tsPrecedents.Location = new Point(167, 25);
			tsPrecedents.Name = "tsPrecedents";
			tsPrecedents.Size = new Size(48, 23);
			tsPrecedents.TabIndex = 3;
			tsPrecedents.TabStop = true;
			tsPrecedents.Text = "toolStrip2";
			// 
			// cpPrecedents
			// 
			cpPrecedents.BackColor = SystemColors.Control;
			cpPrecedents.BackgroundImageLayout = ImageLayout.None;
			cpPrecedents.DisplayStyle = ToolStripItemDisplayStyle.Image;
			cpPrecedents.Image = (Image)resources.GetObject("cpPrecedents.Image");
			cpPrecedents.ImageAlign = ContentAlignment.MiddleLeft;
			cpPrecedents.ImageTransparentColor = Color.Magenta;
			cpPrecedents.Name = "cpPrecedents";
			cpPrecedents.Padding = new Padding(0, 0, 2, 0);
			cpPrecedents.Size = new Size(47, 20);
			// 
			// tsMain
			// 
			tsMain.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			tsMain.BackColor = SystemColors.Control;
			tsMain.Dock = DockStyle.None;
			tsMain.GripMargin = new Padding(0);
			tsMain.ImageScalingSize = new Size(32, 16);
			tsMain.Items.AddRange(new ToolStripItem[] { cpMain });
			tsMain.LayoutStyle = ToolStripLayoutStyle.Flow;
			tsMain.Location = new Point(167, 1);
			tsMain.Name = "tsMain";
			tsMain.Size = new Size(48, 23);
			tsMain.TabIndex = 1;
			tsMain.TabStop = true;
			tsMain.Text = "toolStrip1";
			// 
			// cpMain
			// 
			cpMain.BackColor = SystemColors.Control;
			cpMain.BackgroundImageLayout = ImageLayout.None;
			cpMain.DisplayStyle = ToolStripItemDisplayStyle.Image;
			cpMain.Image = (Image)resources.GetObject("cpMain.Image");
			cpMain.ImageAlign = ContentAlignment.MiddleLeft;
			cpMain.ImageTransparentColor = Color.Magenta;
			cpMain.Name = "cpMain";
			cpMain.Padding = new Padding(0, 0, 2, 0);
			cpMain.Size = new Size(47, 20);
			// 
			// label7
			// 
			label7.AutoSize = true;
			label7.Location = new Point(6, 50);
			label7.Margin = new Padding(3);
			label7.Name = "label7";
			label7.Size = new Size(94, 15);
			label7.TabIndex = 4;
			label7.Text = "&Dependent cells:";
			// 
			// label6
			// 
			label6.AutoSize = true;
			label6.Location = new Point(6, 26);
			label6.Margin = new Padding(3);
			label6.Name = "label6";
			label6.Size = new Size(89, 15);
			label6.TabIndex = 2;
			label6.Text = "&Precedent cells:";
			// 
			// label5
			// 
			label5.AutoSize = true;
			label5.Location = new Point(6, 2);
			label5.Margin = new Padding(3);
			label5.Name = "label5";
			label5.Size = new Size(116, 15);
			label5.TabIndex = 0;
			label5.Text = "&Cells being explored:";
			// 
			// checkHighlightCells
			// 
			checkHighlightCells.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			checkHighlightCells.Location = new Point(17, 32);
			checkHighlightCells.Margin = new Padding(14, 3, 3, 0);
			checkHighlightCells.Name = "checkHighlightCells";
			checkHighlightCells.Size = new Size(215, 19);
			checkHighlightCells.TabIndex = 1;
			checkHighlightCells.Text = "&Highlight cells on sheet";
			checkHighlightCells.UseVisualStyleBackColor = true;
			checkHighlightCells.CheckedChanged += CheckHighlightCells_CheckedChanged;
			// 
			// tipQuickEvaluation
			// 
			tipQuickEvaluation.AutoPopDelay = 9999;
			tipQuickEvaluation.InitialDelay = 500;
			tipQuickEvaluation.ReshowDelay = 100;
			// 
			// tipHighlight
			// 
			tipHighlight.AutoPopDelay = 9999;
			tipHighlight.InitialDelay = 500;
			tipHighlight.ReshowDelay = 100;
			// 
			// lineSeparator2
			// 
			lineSeparator2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lineSeparator2.Location = new Point(6, 8);
			lineSeparator2.Margin = new Padding(3, 4, 4, 2);
			lineSeparator2.Name = "lineSeparator2";
			lineSeparator2.Padding = new Padding(0, 1, 0, 0);
			lineSeparator2.Size = new Size(225, 19);
			lineSeparator2.TabIndex = 0;
			lineSeparator2.Text = "Highlighting";
			// 
			// lineSeparator1
			// 
			lineSeparator1.Location = new Point(6, 131);
			lineSeparator1.Margin = new Padding(3, 1, 4, 2);
			lineSeparator1.Name = "lineSeparator1";
			lineSeparator1.Padding = new Padding(0, 1, 0, 0);
			lineSeparator1.Size = new Size(225, 18);
			lineSeparator1.TabIndex = 3;
			lineSeparator1.Text = "Other options";
			// 
			// checkUnhideCells
			// 
			checkUnhideCells.Location = new Point(17, 179);
			checkUnhideCells.Margin = new Padding(14, 2, 3, 3);
			checkUnhideCells.Name = "checkUnhideCells";
			checkUnhideCells.Size = new Size(215, 19);
			checkUnhideCells.TabIndex = 5;
			checkUnhideCells.Text = "&Unhide cells automatically";
			checkUnhideCells.UseVisualStyleBackColor = true;
			// 
			// tipUnhideCells
			// 
			tipUnhideCells.AutoPopDelay = 9999;
			tipUnhideCells.InitialDelay = 500;
			tipUnhideCells.ReshowDelay = 100;
			// 
			// checkLocalFormulas
			// 
			checkLocalFormulas.Location = new Point(17, 227);
			checkLocalFormulas.Margin = new Padding(14, 2, 3, 3);
			checkLocalFormulas.Name = "checkLocalFormulas";
			checkLocalFormulas.Size = new Size(215, 19);
			checkLocalFormulas.TabIndex = 7;
			checkLocalFormulas.Text = "Show formulas in &local language";
			checkLocalFormulas.UseVisualStyleBackColor = true;
			// 
			// checkGoBackOnEsc
			// 
			checkGoBackOnEsc.Location = new Point(17, 203);
			checkGoBackOnEsc.Margin = new Padding(14, 2, 3, 3);
			checkGoBackOnEsc.Name = "checkGoBackOnEsc";
			checkGoBackOnEsc.Size = new Size(215, 19);
			checkGoBackOnEsc.TabIndex = 6;
			checkGoBackOnEsc.Text = "Pressing &Esc returns to original cell";
			checkGoBackOnEsc.UseVisualStyleBackColor = true;
			// 
			// tipGoBackOnEsc
			// 
			tipGoBackOnEsc.AutoPopDelay = 9999;
			tipGoBackOnEsc.InitialDelay = 500;
			tipGoBackOnEsc.ReshowDelay = 100;
			// 
			// checkSmallFont
			// 
			checkSmallFont.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			checkSmallFont.Location = new Point(17, 251);
			checkSmallFont.Margin = new Padding(14, 3, 3, 0);
			checkSmallFont.Name = "checkSmallFont";
			checkSmallFont.Size = new Size(215, 19);
			checkSmallFont.TabIndex = 8;
			checkSmallFont.Text = "Use classic (smaller) &font";
			checkSmallFont.UseVisualStyleBackColor = true;
			// 
			// tipSmallerFont
			// 
			tipSmallerFont.AutoPopDelay = 9999;
			tipSmallerFont.InitialDelay = 500;
			tipSmallerFont.ReshowDelay = 100;
			// 
			// ExplorerOptions
			// 
			AcceptButton = btnOK;
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			CancelButton = btnCancel;
			ClientSize = new Size(238, 313);
			Controls.Add(checkSmallFont);
			Controls.Add(panelColors);
			Controls.Add(lineSeparator2);
			Controls.Add(checkHighlightCells);
			Controls.Add(checkLocalFormulas);
			Controls.Add(checkGoBackOnEsc);
			Controls.Add(checkUnhideCells);
			Controls.Add(checkPreciseEvaluation);
			Controls.Add(btnCancel);
			Controls.Add(btnOK);
			Controls.Add(lineSeparator1);
			Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ExplorerOptions";
			Padding = new Padding(3, 4, 3, 4);
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Explorer Options";
			panelColors.ResumeLayout(false);
			panelColors.PerformLayout();
			tsDependents.ResumeLayout(false);
			tsDependents.PerformLayout();
			tsPrecedents.ResumeLayout(false);
			tsPrecedents.PerformLayout();
			tsMain.ResumeLayout(false);
			tsMain.PerformLayout();
			ResumeLayout(false);
		}
	}
}
