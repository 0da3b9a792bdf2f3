/*
 * Holds the comparison settings stored under SettingsKey and serialized as JSON. Properties marked
 * JsonIgnore are derived from other values and are not written.
 */
using System.Drawing;
using System.Text.Json.Serialization;
using Lormevia.Common;

namespace IxnoLor.Features.Comparison
{
    class Options
    {
        public const string SettingsKey = "CompareOptions";

        public bool HighlightCells { get; set; }

        public Lormevia.Common.Sided<Color> Highlight { get; set; }

        public Color[] CustomColors { get; set; }

        public CompareMode Mode { get; set; }

        public bool CheckAlignment { get; set; }

        public bool CopyFormats { get; set; }

        public double ValueTolerance { get; set; }

        [JsonIgnore]
        public int MaxAlignmentDistance { get => FormulaString.MaxMatchDistance; }

        public Microsoft.Office.Interop.Excel.XlReferenceStyle ComparisonStyle { get; set; } = Microsoft.Office.Interop.Excel.XlReferenceStyle.xlR1C1;

        /// <summary>
        /// How formulas and addresses are shown. Its locale cannot be saved, so it is saved as its
        /// reference style and whether it is local.
        /// </summary>
        [JsonIgnore]
        public FormulaStyle FormulaStyle
        {
            // A new FormulaStyle is built on each read, so changing the returned object does not
            // alter these options; assign the property instead.
            get => new FormulaStyle(DisplayStyle, DisplayLocal);
            set
            {
                DisplayStyle = value.RefStyle;
                DisplayLocal = value.IsLocal;
            }
        }

        /// <summary>
        /// Together with DisplayLocal, this is the stored form of FormulaStyle; FormulaStyle's
        /// setter writes both.
        /// </summary>
        public Microsoft.Office.Interop.Excel.XlReferenceStyle DisplayStyle { get; set; }

        public bool DisplayLocal { get; set; }

        public bool IgnoreInputs { get; set; }
    }
}
