/*
 * Base window for formula exploration views. It ties a tree view and a "More" context menu to
 * three kinds of action: opening child explorer windows through Manager.ExploreCells, highlighting
 * the selected cells on the sheet, and refreshing or going back to Excel. Derived forms supply the
 * menu items and context menu by overriding the virtual properties, and OnLoad then subscribes to
 * them, so they must return real items before the form loads. Selection changes flow into
 * SelectOnSheet, which highlights ranges and also enables or disables the explore commands.
 * Keyboard shortcuts reach the same OpenChildForm and ExpandCollapseAll paths as the menu.
 */
using Aga.Controls.Tree;

using Lormevia.Common;
using IxnoLor.Features.Formulas.Dependents;
using IxnoLor.Licensing;

using Microsoft.Office.Interop.Excel;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace IxnoLor.Features.Formulas { 
    internal class FormulaForm : SelectorForm, IEventController {
        /// <summary>
        /// Manager.ExploreCells compares this with Equals to reuse an already visible window
        /// instead of creating a new one.
        /// </summary>
        public LaunchParams LaunchParams { get; }

        /// <summary>
        /// OnLoad subscribes to each of these menu properties, so a derived form that loads must
        /// override every one of them.
        /// </summary>
        protected virtual ToolStripMenuItem ExplorePrecedentsMenuItem => null!;

        protected virtual ToolStripMenuItem ExploreDependentsMenuItem => null!;

        protected virtual ToolStripMenuItem GoBackMenuItem => null!;

        protected virtual ToolStripMenuItem RefreshMenuItem => null!;

        protected virtual ToolStripMenuItem ExpandAllMenuItem => null!;

        protected virtual ToolStripMenuItem ReselectMenuItem => null!;

        protected virtual ContextMenuStrip MenuMore => null!;

        [Obsolete("Designer only", error: true)]
        private FormulaForm() { }

        public FormulaForm(ModelessForm parent, LaunchParams launchParams) : base(parent, launchParams.ExcelWindow) {
            LaunchParams = launchParams;
        }

        /// <summary>
        /// Does nothing here. Refresh_Click, the Alt+R shortcut and Manager.ExploreCells (when
        /// reusing a window) call it, so derived forms put their rebuild logic in an override.
        /// </summary>
        public virtual void RefreshModel(bool reselect = true) { }

        /// <summary>
        /// With several nodes selected, the ranges of those nodes are gathered into one MultiLaunch
        /// on the launch's root worksheet. Otherwise the single-argument ExploreCells is used,
        /// provided the selected node has a location.
        /// </summary>
        protected virtual void OpenChildForm(LaunchType launchType) {
            var treeView = GetTreeView;
            if (treeView.CurrentNode == null) return;

            if (treeView.SelectedNodes.Count > 1) {
                var selectedRanges = new FastRangeStore();
                foreach (var node in treeView.SelectedNodes) {
                    if (node.Tag is ISelectable elem && elem.ExcelLocation is Range range) {
                        selectedRanges.Add(range);
                    }
                }

                // Nodes whose location is not a Range are skipped. If none had one, the
                // single-node path below still runs.
                if (selectedRanges.Count > 0) {
                    Manager.ExploreCells(new MultiLaunch(launchType, selectedRanges, LaunchParams.RootWorksheet, ExcelWindow), this);
                    return;
                }
            }

            if (treeView.SelectedNode.Tag is ISelectable elem2 && elem2.ExcelLocation != null) {
                Manager.ExploreCells(launchType, this);
            }
        }

        /// <summary>
        /// Highlights are the union of every selected node's HighlightAreas plus the root's,
        /// deduplicated by the HashSet. With HighlightCells off, null is passed to HighlightRanges.
        /// </summary>
        protected override void SelectOnSheet() {
            HashSet<ColoredRange>? ranges = null;
            var treeView = GetTreeView;
            ITreeModel<IElement> model = (ITreeModel<IElement>)treeView.Model;
            if (ExplorerOptions.HighlightCells) {
                ranges = treeView.SelectedNodes
                    .Where(node => ((IElement)node.Tag).HighlightAreas != null)
                    .SelectMany(node => ((IElement)node.Tag).HighlightAreas!)
                    .ToHashSet();

                var rootHighlights = model.Root.HighlightAreas;
                if (rootHighlights != null) {
                    foreach (var rootHighlight in rootHighlights) {
                        ranges!.Add(rootHighlight);
                    }
                }
            }
            HighlightRanges(ranges, cancellable: true);
            base.SelectOnSheet();

            var hasActiveNode = treeView.CurrentNode != null && treeView.SelectedNodes.Any(n => n.Tag is IElement elem && elem.Range != null);
            // A command is disabled when the current node is the root and the window was opened
            // with that same launch type. For example, a Precedents window with the root focused
            // keeps Dependents enabled but not Precedents.
            ExplorePrecedentsMenuItem.Enabled = hasActiveNode && (treeView.CurrentNode!.Tag != model.Root || LaunchParams.LaunchType != LaunchType.Precedents);
            ExploreDependentsMenuItem.Enabled = hasActiveNode && (treeView.CurrentNode!.Tag != model.Root || LaunchParams.LaunchType != LaunchType.Dependents);
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Designer instances skip handler wiring and Excel access.
            if (DesignMode) return;

            EntryPoint(() => {
                ExplorePrecedentsMenuItem.Click += Explore_Click;
                ExploreDependentsMenuItem.Click += Explore_Click;
                GoBackMenuItem.Click += GoBack_Click;
                MenuMore.Opening += MenuOpening;
                RefreshMenuItem.Click += Refresh_Click;
                ExpandAllMenuItem.Click += ExpandCollapseAll_Click;
                ReselectMenuItem.Click += Reselect_Click;

                ActiveControl = GetTreeView;
                SelectOnSheet();

                // When more than one sheet is selected in Excel, each sheet is stored keyed by its
                // COM object identity.
                var selectedSheets = App.ExcelApp?.ActiveWindow?.SelectedSheets;
                if (selectedSheets != null && selectedSheets.Count > 1) {
                    MultipleSelectedSheets = new Dictionary<IntPtr, object>();
                    foreach (dynamic sheet in selectedSheets) {
                        MultipleSelectedSheets.Add(OleAPI.GetComObjectId(sheet), sheet);
                    }
                }
                // This is set last, after handlers are attached and the initial selection pass has
                // run.
                EventsEnabled = true;
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Escape closes with DialogResult.Cancel (see KeyDownHandler). With GoBackOnEscape
            // set, a window with no parent reselects its original launch selection, while a child
            // reselects in its parent if that parent is still open and visible.
            if (DialogResult == DialogResult.Cancel && ExplorerOptions.GoBackOnEscape) {
                EntryPoint(
                    () => {
                        if (this.Parent == null && LaunchParams is SelectionLaunch selectionLaunch) {
                            SelectableHelpers.SafeSelect(selectionLaunch);
                        }
                        else if (this.Parent is SelectorForm selectorForm && !selectorForm.IsDisposed && selectorForm.Visible) {
                            selectorForm.Reselect();
                        }
                    }
                );
            }

            base.OnFormClosed(e);
        }

        protected override void OnResize(EventArgs e) {
            if (Visible && !DesignMode) {
                // Changes the first column's width by the change in form width: widening the form
                // from 600 to 700 adds 100 to the column.
                GetTreeView.Columns[0].Width += (Width - OldSize.Width);
            }
            base.OnResize(e);
        }

        protected override void OnUserFocusIn() {
            this.WithoutEvents(() => {
                // Without a fixed formula style in the launch, the form follows Excel's current
                // reference style while keeping its existing local flag.
                if (!LaunchParams.FormulaStyle.HasValue) {
                    FormulaStyle = new(App.ExcelApp!.ReferenceStyle, FormulaStyle.IsLocal);
                }
                // Coming back from another window re-applies this form's selection to the sheet.
                if (LastActivated != this && LastActivated != null) {
                    Reselect();
                }
            });
            base.OnUserFocusIn();
        }

        protected override void KeyDownHandler(object? sender, KeyEventArgs e) {
            if (e.Handled) return;
            if (e.KeyData == (Keys.R | Keys.Alt)) {
                e.Handled = true;
                if (RefreshMenuItem.Enabled) RefreshModel();
                return;
            }

            LaunchType? matchedType = ShortcutManager.MatchesMainCommand(e, RibbonId.ExplorePrecedentsButton) ? LaunchType.Precedents
                : ShortcutManager.MatchesMainCommand(e, RibbonId.ExploreDependentsButton) ? LaunchType.Dependents
                : null;
            if (matchedType is LaunchType type) {
                e.Handled = true;
                var treeView = GetTreeView;
                ITreeModel<IElement> model = (ITreeModel<IElement>)treeView.Model;
                // Pressing the shortcut for the window's own launch type while only the root is
                // selected toggles expand/collapse instead of opening a child.
                if (treeView.SelectedNodes.Count == 1 && treeView.SelectedNode.Tag == model.Root && LaunchParams.LaunchType == type) {
                    ExpandCollapseAll();
                    return;
                }

                var menu = type == LaunchType.Precedents ? ExplorePrecedentsMenuItem : ExploreDependentsMenuItem;
                // Uses the enabled state that SelectOnSheet last computed, so the shortcut obeys
                // the same rules as the menu.
                if (menu.Enabled) {
                    OpenChildForm(type);
                }
                return;
            }

            if (e.KeyData == Keys.Escape) {
                e.Handled = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            base.KeyDownHandler(sender, e);
        }

        /// <summary>
        /// Shortcut keys are read again each time the menu opens, so the menu shows the current
        /// shortcut settings.
        /// </summary>
        private void MenuOpening(object? sender, CancelEventArgs e) => EventEntryPoint(() => {
            ExplorePrecedentsMenuItem.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.ExplorePrecedentsButton).Keys.GetWindowsKeys();
            ExploreDependentsMenuItem.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.ExploreDependentsButton).Keys.GetWindowsKeys();
            GoBackMenuItem.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.GoBackButton).Keys.GetWindowsKeys();
        });

        /// <summary>
        /// Both explore items share this handler; the sender decides the launch type.
        /// </summary>
        private void Explore_Click(object? sender, EventArgs e) => EventEntryPoint(() =>
            OpenChildForm(sender == ExplorePrecedentsMenuItem ? LaunchType.Precedents : LaunchType.Dependents));

        private void GoBack_Click(object? sender, EventArgs e) => EventEntryPoint(GoBackToExcel);

        private void ExpandCollapseAll_Click(object? sender, EventArgs e) => EventEntryPoint(ExpandCollapseAll);

        private void Refresh_Click(object? sender, EventArgs e) => EventEntryPoint(() => RefreshModel());

        private void Reselect_Click(object? sender, EventArgs e) => EventEntryPoint(SelectOnSheet);
    }
}
