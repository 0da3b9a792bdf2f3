using Aga.Controls.Tree;

namespace IxnoLor.Features
{
  internal partial class SelectorForm
  {
    /// <summary>
    /// The window's tree, whose nodes select their cells
    /// </summary>
    protected virtual TreeViewAdv GetTreeView => null;
  }
}
