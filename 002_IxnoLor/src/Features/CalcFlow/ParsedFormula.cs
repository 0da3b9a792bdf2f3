/*
 * ParsedFormula parses one formula at a known cell and keeps the plain references it contains,
 * each paired with its grid form resolved from that cell.
 */
using Lormevia.Common;
using IxnoLor.Features.Formulas.Explorer;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxnoLor.Features.CalcFlow
{
    internal class ParsedFormula
    {
        public string Formula { get; }
        public Point Location { get; }
        private readonly List<(ExcelReference, GridReference)> _references;
        public IReadOnlyList<(ExcelReference, GridReference)> References => _references;

        public ParsedFormula(Point location, string formula, in FormulaStyle style, ISheetContext context)
        {
            Location = location;
            Formula = formula;
            _references = new();

            // The parse tree is flattened into a list so every node can be checked in turn.
            var ast = TreeHelpers.DeepList(new Element(formula, style, context, null), false, false, false, null).ToList();

            foreach (var node in ast)
            {
                if (node.Reference.IsEmpty) continue;
                // Nodes with 3D references or with child nodes are skipped, leaving only plain
                // references.
                if (!(node.Reference.Is3D || node.Children.Count > 0))
                {
                    // The grid reference is resolved relative to the formula's own location, and
                    // any that fail IsValid are dropped.
                    GridReference gr = new (node.Reference.Name, in style, location);
                    if (gr.IsValid)
                    {
                        _references.Add((node.Reference, gr));
                    }
                }
            }
        }
    }

}
