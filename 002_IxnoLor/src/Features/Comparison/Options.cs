using System.Drawing;
using System.Text.Json.Serialization;

namespace IxnoLor.Features.Comparison
{
    class Options
    {
        /// <summary>
        /// Key under which these options are saved.
        /// </summary>
        public const string SettingsKey = "CompareOptions";

        public bool HighlightCells { get; set; }

        public Lormevia.Common.Sided<Color> Highlight { get; set; }

        public Color[] CustomColors { get; set; }

        public CompareMode Mode { get; set; }

        public bool CheckAlignment { get; set; }

        public bool CopyFormats { get; set; }

        public double ValueTolerance { get; set; }

        /// <summary>
        /// Derived from the formula matching limit, so it is left out of the saved JSON settings.
        /// </summary>
        [JsonIgnore]
        public int MaxAlignmentDistance { get => FormulaString.MaxMatchDistance; }

        public Microsoft.Office.Interop.Excel.XlReferenceStyle ComparisonStyle { get; set; }

        public bool IgnoreInputs { get; set; }
    }
}
