using System.Collections.Generic;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas
{
    /// <summary>
    /// A node of a formula window's tree: the range it stands for and the areas highlighted for it.
    /// </summary>
    internal interface IElement : ISelectable
    {
        List<ColoredRange> HighlightAreas { get; }
        Excel.Range Range { get; }
    }
}
