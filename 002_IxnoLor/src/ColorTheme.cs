/*
 * Holds fixed colour values: palettes for a colour picker, and named highlight colours grouped
 * into nested static classes. FromHtml turns the hex-code tables into Color grids once, during
 * static initialization, and the results are wrapped in Palette objects. ColorPickerPalettes then
 * picks one palette set each time it is read. Static members are initialized in textual order, so
 * each table must stay declared above the palette that reads it.
 */
using Lormevia.Controls.ColorPicker;
using System.Drawing;

namespace IxnoLor
{
	static class ColorTheme
	{
		/// <summary>
		/// Converts a grid of HTML colour codes into a Color grid of the same shape, cell by cell;
		/// for example, the 10-by-1 standard table gives a 10-by-1 Color array. A code that
		/// ColorTranslator cannot parse makes it throw. Because it runs during static
		/// initialization, that error would surface as a TypeInitializationException on the first
		/// use of ColorTheme.
		/// </summary>
		private static Color[,] FromHtml(string[,] codes)
		{
			var colors = new Color[codes.GetLength(0), codes.GetLength(1)];
			for (int row = 0; row < codes.GetLength(0); ++row)
			{
				for (int col = 0; col < codes.GetLength(1); ++col)
				{
					colors[row, col] = ColorTranslator.FromHtml(codes[row, col]);
				}
			}
			return colors;
		}

		#region Color Pickers

		/// <summary>
		/// Ten rows of six codes each; FromHtml keeps this shape, so the picker receives a 10-by-6
		/// grid.
		/// </summary>
		private static readonly string[,] _excel2007ThemeColors = {
			{ "#FFFFFF", "#F2F2F2", "#D8D8D8", "#BFBFBF", "#A5A5A5", "#7F7F7F" },
			{ "#000000", "#7F7F7F", "#595959", "#3F3F3F", "#262626", "#0C0C0C" },
			{ "#EEECE1", "#DDD9C3", "#C4BD97", "#938953", "#494429", "#1D1B10" },
			{ "#1F497D", "#C6D9F0", "#8DB3E2", "#548DD4", "#17365D", "#0F243E" },
			{ "#4F81BD", "#DBE5F1", "#B8CCE4", "#95B3D7", "#366092", "#244061" },
			{ "#C0504D", "#F2DCDB", "#E5B9B7", "#D99694", "#953734", "#632423" },
			{ "#9BBB59", "#EBF1DD", "#D7E3BC", "#C3D69B", "#76923C", "#4F6128" },
			{ "#8064A2", "#E5E0EC", "#CCC1D9", "#B2A1C7", "#5F497A", "#3F3151" },
			{ "#4BACC6", "#DBEEF3", "#B7DDE8", "#92CDDC", "#31859B", "#205867" },
			{ "#F79646", "#FDEADA", "#FBD5B5", "#FAC08F", "#E36C09", "#974806" }
		};
		/// <summary>
		/// Same 10-by-6 layout as the table above; these palettes are used when
		/// App.Excel.Is2013Plus is true.
		/// </summary>
		private static readonly string[,] _excel2013ThemeColors = {
			{ "#FFFFFF", "#F2F2F2", "#D8D8D8", "#BFBFBF", "#A5A5A5", "#7F7F7F" },
			{ "#000000", "#7F7F7F", "#595959", "#3F3F3F", "#262626", "#0C0C0C" },
			{ "#E7E6E6", "#D0CECE", "#AEABAB", "#757070", "#3A3838", "#171616" },
			{ "#44546A", "#D6DCE4", "#ADB9CA", "#8496B0", "#323F4F", "#222A35" },
			{ "#4472C4", "#D9E2F3", "#B4C6E7", "#8EAADB", "#2F5496", "#1F3864" },
			{ "#ED7D31", "#FBE5D5", "#F7CBAC", "#F4B183", "#C55A11", "#833C0B" },
			{ "#A5A5A5", "#EDEDED", "#DBDBDB", "#C9C9C9", "#7B7B7B", "#525252" },
			{ "#FFC000", "#FFF2CC", "#FEE599", "#FFD965", "#BF9000", "#7F6000" },
			{ "#5B9BD5", "#DEEBF6", "#BDD7EE", "#9CC3E5", "#2E75B5", "#1E4E79" },
			{ "#70AD47", "#E2EFD9", "#C5E0B3", "#A8D08D", "#538135", "#375623" },
		};
		/// <summary>
		/// A single column of ten codes, so the standard palette comes out as a 10-by-1 grid.
		/// </summary>
		private static readonly string[,] _excelStandardColors = {
			{ "#C00000" }, // 192 0 0
			{ "#FF0000" }, // 255 0 0
			{ "#FFC000" }, // 255 192 0
			{ "#FFFF00" }, // 255 255 0
			{ "#92D050" }, // 146 208 80
			{ "#00B050" }, // 0 176 80
			{ "#00B0F0" }, // 0 176 240
			{ "#0070C0" }, // 0 112 192
			{ "#002060" }, // 0 32 96
			{ "#7030A0" }, // 112 48 160
		};
		/// <summary>
		/// Built from _excelStandardColors, which must stay declared above it because static
		/// initializers run in textual order. Both palette arrays below include this same palette
		/// rather than building their own.
		/// </summary>
		private static Palette ExcelStandardPalette { get; } = new Palette
		{
			Name = "Standard Colors",
			Colors = FromHtml(_excelStandardColors),
		};
		/// <summary>
		/// Must follow ExcelStandardPalette in the file; declared above it, that property would
		/// still hold its default value when this array is built.
		/// </summary>
		private static Palette[] Excel2007Palettes { get; } = 
		{
			new Palette { Name = "Theme Colors", Colors = FromHtml(_excel2007ThemeColors) },
			ExcelStandardPalette
		};
		private static Palette[] Excel2013Palettes { get; } = 
		{
			new Palette { Name = "Theme Colors", Colors = FromHtml(_excel2013ThemeColors) },
			ExcelStandardPalette
		};
		/// <summary>
		/// Evaluated on every read rather than cached, so the choice follows App.Excel.Is2013Plus
		/// at that moment. Either way the same static arrays are returned, so changing their
		/// elements affects every later caller.
		/// </summary>
		public static Palette[] ColorPickerPalettes => App.Excel.Is2013Plus ? Excel2013Palettes : Excel2007Palettes;
		#endregion

		public static class Explorer
		{
			/// <summary>
			/// The three-argument Color.FromArgb gives fully opaque colours.
			/// </summary>
			public static Color RootHighlight { get; } = Color.FromArgb(255, 153, 255);
			public static Color DependentsHighlight { get; } = Color.FromArgb(153, 255, 204);
			public static Color PrecedentsHighlight { get; } = Color.FromArgb(102, 204, 255);
		}
		public static Color HighlightedGreyText { get; } = Color.FromArgb(220, 220, 220);
		public static class FormulaMap
		{
			public static Color UniqueFormula { get; } = ColorTranslator.FromHtml("#FFC000");
			public static Color UniqueFormulaNoRefs { get; } = ColorTranslator.FromHtml("#00FFFF");
			public static Color UniqueFormulaSheetRefs { get; } = ColorTranslator.FromHtml("#F09100");
			public static Color UniqueFormulaExternalRefs { get; } = ColorTranslator.FromHtml("#00FF80");
			public static Color FormulaCopiedAcross { get; } = ColorTranslator.FromHtml("#B8CCE4");
			public static Color FormulaCopiedDown { get; } = ColorTranslator.FromHtml("#C3D69B");
			public static Color FormulaCopiedDownAndAcross { get; } = ColorTranslator.FromHtml("#C4BD97");
			public static Color DataValidation { get; } = ColorTranslator.FromHtml("#DBEEF3");
			public static Color Text { get; } = Color.Empty;
			public static Color Number { get; } = ColorTranslator.FromHtml("#FFFF71");
			public static Color EmptyCell { get; } = Color.Empty;
		}
		/// <summary>
		/// Default highlight colours of the calculation flow's cell types; Color.Empty leaves the
		/// cells' own colour.
		/// </summary>
		public static class CalcFlow
		{
			/// <summary>
			/// Codes here are parsed independently of the palette tables, so editing a table does
			/// not change these colours even where the codes match, as CalcsSerialized does with an
			/// entry of the 2013 theme table.
			/// </summary>
			public static Color Calculations { get; } = ColorTranslator.FromHtml("#FFC000");
			public static Color CalcsSerialized { get; } = ColorTranslator.FromHtml("#FFD965");
			public static Color CalcsPivotized { get; } = ColorTranslator.FromHtml("#F4B183");
			public static Color CalcsArrayized { get; } = ColorTranslator.FromHtml("#FBD5B5");
			public static Color Interstitials { get; } = ColorTranslator.FromHtml("#D8D8D8");
			public static Color Outputs { get; } = ColorTranslator.FromHtml("#92D050");
			public static Color Inputs { get; } = ColorTranslator.FromHtml("#FFFF71");
			public static Color OrphanFormulas { get; } = ColorTranslator.FromHtml("#E5B9B7");
			public static Color OrphanFormulasFont { get; } = ColorTranslator.FromHtml("#C00000");
			public static Color InsideInflows { get; } = ColorTranslator.FromHtml("#8DB3E2");
			public static Color InsideOutflows { get; } = ColorTranslator.FromHtml("#FFFF71");
			public static Color OutsidePrecedents { get; } = ColorTranslator.FromHtml("#C3D69B");
			public static Color OutsideDependents { get; } = ColorTranslator.FromHtml("#DBEEF3");
			public static Color Font { get; } = Color.Empty;
		}
	}
}
