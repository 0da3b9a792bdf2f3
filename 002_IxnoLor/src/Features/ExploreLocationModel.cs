/*
 * Builds a tree of cell ranges for display. The root holds the whole range. When that range has
 * several areas, each area becomes a child, and the child's cell count is added to the root's.
 * Each item computes its address label on first read and caches it. Changing the model's formula
 * style clears every cached label, so the labels are rebuilt in the new style.
 */
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
namespace IxnoLor.Features
{
 internal class ExploreLocationItem : ITreeItem<ExploreLocationItem>, IChildItem<ExploreLocationItem>,
  ISelectable
 {
  private string _label;

  IReadOnlyList<ExploreLocationItem> ITreeItem<ExploreLocationItem>.Children => Children;

  public List<ExploreLocationItem> Children { get; } = new List<ExploreLocationItem>();

  public long Count { get; set; }

  public string DisplayCount => Count.ToString("N0", App.Excel.UserLocale.Culture);

  public ExploreLocationItem Parent { get; init; }

  public required ExploreLocationModel Model { get; init; }

  public required Range Range { get; init; }

  public object ExcelLocation => Range;

  public string Label
  {
   get
   {
    // The label is built on first read and kept until Invalidate. If the range is no longer valid,
    // the placeholder text is cached instead.
    return _label ??= ExcelRange.IsValid(Range)
     ? ExcelRange.GetAddress(Range, Model.FormulaStyle, false)
     : "<cells not accessible>";
   }
  }

  public void Invalidate() => _label = null;
 }

 internal partial class ExploreLocationModel : TreeModel<ExploreLocationItem>
 {
  private readonly ExploreLocationItem _root;
  private FormulaStyle _formulaStyle;
  public override ExploreLocationItem Root => _root;

  public bool OnlyRangesAreSelectable => true;

  public ExploreLocationModel(Range range, FormulaStyle style)
  {
   _formulaStyle = style;
   var areas = range.Areas;
   _root = new ExploreLocationItem { Model = this, Range = range};
   // A single-area range gets no children. Its count is just the rectangle area, so a 3x4 block
   // counts 12.
   if (areas.Count == 1)
   {
    _root.Count = ExcelRange.GetRectangle(range).Area();
    return;
   }

   foreach (Range area in areas.Cast<Range>())
   {
    var item = new ExploreLocationItem { Model = this, Parent = _root, Range = area, Count = ExcelRange.GetRectangle(area).Area() };
    _root.Children.Add(item);
    // For a multi-area range the root total is the sum of the areas. For example, areas of 6 and
    // 10 cells give 16.
    _root.Count += item.Count;
   }
  }

  public FormulaStyle FormulaStyle
  {
   get => _formulaStyle;
   set
   {
    if (value == _formulaStyle) return;
    // Clears the cached label of each item DeepList returns, so the next Label read uses the new
    // style.
    foreach (var item in _root.DeepList())
    {
     item.Invalidate();
    }

    _formulaStyle = value;
   }
  }
 }
}
