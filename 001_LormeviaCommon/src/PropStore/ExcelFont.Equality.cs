/*
 * Compares two Excel fonts property by property: all nine properties shown must match, with Color
 * compared through its own Equals.
 */
namespace Lormevia.Common.PropStore
{
    public sealed partial class ExcelFont
    {
        /// <summary>
        /// Any IProperty that is not an ExcelFont, null included, is unequal.
        /// </summary>
        public bool Equals(IProperty<Microsoft.Office.Interop.Excel.Font> other) => other is ExcelFont f && Equals(f);

        public bool Equals(ExcelFont other) =>
            other is not null
            && Bold == other.Bold
            && Color.Equals(other.Color)
            && Italic == other.Italic
            && Name == other.Name
            && Size == other.Size
            && Strikethrough == other.Strikethrough
            && Subscript == other.Subscript
            && Superscript == other.Superscript
            && Underline == other.Underline;
    }
}
