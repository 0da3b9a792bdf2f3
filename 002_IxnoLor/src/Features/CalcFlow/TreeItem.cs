      using System;
      using System.Collections.Generic;
      using System.Globalization;
      using System.Linq;
      using System.Windows.Forms;
      using Lormevia.Common;
      using Microsoft.Office.Interop.Excel;

      namespace IxnoLor.Features.CalcFlow
      {
        /// <summary>
        /// Tree node for the calculation-flow view. Each node holds a tri-state highlight that
        /// mirrors its BlockItem leaves: Checked or Unchecked when all children agree,
        /// Indeterminate otherwise.
        /// </summary>
        internal abstract class TreeItem : ITreeItem<TreeItem>, IChildItem<TreeItem>, ISelectable, IHidable, IEquatable<TreeItem>
        {
          protected CheckState _highlightState;

          public virtual bool IsHidden => false;
          public virtual object ExcelLocation => null;

          public string Display { get; protected set; } = "";
          public RootItem Root { get; }
          public TreeItem Parent { get; }
          public Model Model => Root.Model;
          public ViewMode ViewMode => Root.ViewMode;
          public bool GroupBySheet => Root.GroupBySheet;
          public List<TreeItem> Children { get; } = new List<TreeItem>();
          public string DisplayCount => Children.Count == 0 ? "" : this.Count.ToString("N0", CultureInfo.InvariantCulture);
          public int Count { get; set; } = 0;
          IReadOnlyList<TreeItem> ITreeItem<TreeItem>.Children => this.Children;

          protected TreeItem(TreeItem parent)
          {
            this.Parent = parent;
            // The node is added to its parent while the derived constructor has not run yet, so
            // derived fields are still unset at this point.
            parent?.Children.Add(this);
            // The root has no parent, so it becomes its own Root; this cast only works because
            // RootItem passes null to this constructor.
            this.Root = parent?.Root ?? (RootItem)this;
          }
          public virtual void UpdateLabels()
          {
            // by default, nothing to update
          }

          // Clears DisplayedHighlightState on all descendants, including self
          public void ClearHighlightState()
          {
            foreach (TreeItem item in this.DeepList())
              item._highlightState = CheckState.Unchecked;
          }

          // Recalculates the highlight state on all descendants inclusive. When checkBlocks is set, BlockItems take
          // their state from the actual cell highlight; other items take it from their children. Use this after
          // loading a tree, when the current DisplayHighlight is unspecified
          public void SyncHighlightState(bool checkBlocks)
          {
            // DeepList is walked from the leaves up, so a parent is computed from children that
            // are already up to date.
            foreach (TreeItem item in this.DeepList(bottomUp: true))
            {
              // Blocks read the real cell highlight only when checkBlocks is set; otherwise they
              // keep their state, and a block that has no children stays unchanged.
              if (checkBlocks && (item is BlockItem bItem))
              {
                item._highlightState = bItem.Area.IsHighlighted(bItem.Block) ? CheckState.Checked : CheckState.Unchecked;
              }
              else if (item.Children.Count > 0)
              {
                // Start from the first child and fall back to Indeterminate as soon as any sibling
                // differs, e.g. Checked, Checked, Unchecked gives Indeterminate.
                item._highlightState = item.Children.First()._highlightState;
                if (item._highlightState != CheckState.Indeterminate &&
                  item.Children.Any(gc => gc._highlightState != item._highlightState))
                  item._highlightState = CheckState.Indeterminate;
              }
            }
          }
          // By default, highlight the block that this element represents. If no block, leave as-is. When DisplayHighlight is
          // set on a non-leaf element, it will update the highlight state on all descendants, including any leaf blocks.
          // Finally, it will recalculate state on the item and it's ancestors, but stop if it finds a tree value that doesn't change.
          public virtual CheckState DisplayHighlight
          {
            get
            {
              return _highlightState;
            }

            set
            {
              // Setting the same value is a no-op, which also leaves the ancestors untouched.
              if (_highlightState == value)
                return;
              // Indeterminate only changes this node's flag and never touches cells.
              if (value == CheckState.Indeterminate)
              {
                _highlightState = value; // Manual einstellung
              }
              else
              {
                LongActionInfo info = new LongActionInfo
                {
                  Message = value == CheckState.Checked ? "Highlighting cells..." : "Removing cell highlight...",
                  Maximum = this.DeepList().Count(c => (c._highlightState != value && c is BlockItem))
                };
                // Calculation is switched off only when more than ten blocks will change; smaller
                // changes keep the current Excel state.
                using (new ExcelState(info.Maximum > 10 ? StateFlags.XlCalculation : StateFlags.None))
                {
                  bool isSuccessful = LongAction<LongActionInfo>.Run(info, ps =>
                  {
                    bool successful = true;
                    foreach (TreeItem item in this.DeepList())
                    {
                      bool itemSuccessful = true;
                      if (item is BlockItem blockItem)
                      {
                        if (value == CheckState.Checked)
                        {
                          itemSuccessful = blockItem.Area.HighlightBlock(blockItem.Block, ps.Stop);
                          successful &= itemSuccessful;
                        }
                        else
                          blockItem.Area.RemoveBlockHighlight(blockItem.Block);
                        // The check is made before _highlightState is updated below, so it counts
                        // only blocks that really change.
                        if (item._highlightState != value)
                        {
                          // update report only when blocks changed
                          ++ps.Info.Value;
                          ps.Report();
                        }
                      }
                      // Cancelling throws after the current item has had its cells changed but
                      // before its state is recorded, so that item's state can lag behind its
                      // cells.
                      ps.Stop.ThrowIfCancellationRequested();
                      // Set highlight on item, if failed BlockItem could fail to update if range invalid
                      if (itemSuccessful)
                        item._highlightState = value;
                    }
                    return successful;
                  });
                  // After a partial failure the tree is rebuilt from the stored states without
                  // reading cells again, and the resulting state is pushed up to the ancestors.
                  if (!isSuccessful)
                  {
                    SyncHighlightState(false);
                    value = _highlightState;
                  }
                }
              }
              // Update parents to new value
              if (Parent != null)
              {
                // Once a parent differs from value, value stays Indeterminate for every ancestor
                // above it.
                foreach (TreeItem parentItem in Parent.ThisAndUp())
                {
                  // Set parent item to indeterminate on all but the first one after this, if parents children aren't all the same
                  if (value != CheckState.Indeterminate && parentItem.Children.Any(c => c._highlightState != value))
                      value = CheckState.Indeterminate;
                  parentItem._highlightState = value;
                }
              }
            }
          }

          public abstract bool SameAs(TreeItem other);
          public virtual bool Equals(TreeItem other) { return SameAs(other); }
        }

        internal class RootItem : TreeItem
        {
          public Model Model { get; }
          public ViewMode ViewMode { get; }
          public bool GroupBySheet { get; set; }
          public RootItem(Model model, ViewMode mode, bool groupBySheet) : base(null)
          {
            this.Model = model; this.ViewMode = mode;
            this.GroupBySheet = groupBySheet;
            UpdateLabels();
          }

          public override void UpdateLabels()
          {
            // if just one scope
            if (this.ViewMode == ViewMode.InputsOutputs ? this.Model.Scope.ScopeArea == JobType.Range : this.Model.Scope.FocusArea == JobType.Range)
            {
              FormulaStyle style = Model.FormulaStyle;
              Display = this.Model.Scope.Range?.GetReference(ref style, Model.Scope.BookContext).Formula ?? "";
            }
            // else if individual cells
            else
              Display = this.ViewMode == ViewMode.InputsOutputs ? this.Model.Scope.ScopeLabel : this.Model.Scope.FocusLabel;
          }

          // Return excel range
          public override object ExcelLocation => (this.ViewMode == ViewMode.InflowsOutflows ? this.Model.Scope.FocusArea : this.Model.Scope.ScopeArea ) == JobType.Range ? this.Model.Scope.Range : null;
          public override bool SameAs(TreeItem other) { return other is RootItem ri ? ri.Model.Scope.Equals(this.Model.Scope) : false; }

        }

        internal class CellTypeItem : TreeItem
        {
          public CellType CellType { get; }
          public string ToolTip => ScreenTipAttribute.Get(CellType);
          public CellTypeItem(TreeItem parent, CellType type) : base(parent)
          {
            this.CellType = type;
            Display = LabelAttribute.Get(type) ?? "";
          }
          public override bool SameAs(TreeItem other) { return other is CellTypeItem ot && ot.CellType == this.CellType; }
          /// <summary>
          /// A CellTypeItem also equals a WorksheetItem whose parent matches this item, and whose
          /// own identity matches this item's parent, which covers the swapped nesting when
          /// GroupBySheet changes.
          /// </summary>
          public override bool Equals(TreeItem other)
          {
            // If a worksheet had one cell type it's had it's grandparent RootItem and parent WorksheetItem in common with TreeItem
            // so it is detected as the same despite being two different objects. If this is the case we perform an additional check on the grandparent
            if (Parent == null)
              return false;
            if (!(SameAs(other) && Parent.SameAs(other?.Parent)))
              return other is WorksheetItem && Parent.SameAs(other) && SameAs(other?.Parent);
            return true;
          }
        }
      }
