using Lormevia.Common;
using Lormevia.Common.PropStore;

namespace IxnoLor.Features.Formulas.Explorer {
  internal partial class Model {
    private FormulaStyle _displayStyle;

    /// <summary>The cells the formula stands in: the whole array of an array formula, else the cell</summary>
    public FastRange RootRange { get; }

    public FastRange ActiveCell { get; }

    /// <summary>The style the formula is parsed and processed in</summary>
    public FormulaStyle FormulaStyle { get; private set; }

    /// <summary>The data validation of the root cell, null when it has none</summary>
    public ValidationProp Validation { get; private set; }

    /// <summary>
    /// The element at the path of indices from the root's children down; null when the model has
    /// no such element.
    /// </summary>
    public Element FindItem(IndexPath path) {
      Element e = Root;
      foreach (int i in path.Indices) {
        if (i < 0 || i >= e.Children.Count)
          return null;
        e = e.Children[i];
      }
      return e;
    }
  }
}
