/*
 * Records the display settings of one worksheet as seen through an Excel window and writes them
 * back to a window. The settings cover display flags, view mode, zoom, gridline color, split and
 * freeze layout, per-pane scroll positions and the selected range address. Both TryToDerive and
 * Apply work on whichever sheet is active in the window, so callers must activate the right sheet
 * first. Equality and hashing compare only the captured data and pane list, not the window or
 * worksheet references. Clone copies the ViewData record and each PaneData, so changing a clone's
 * data leaves the original intact.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common.PropStore
{
    public class SheetViewProp : IProperty<Window>, IEquatable<IProperty<Window>>
    {
        public Window DerivedFrom { get; private set; }
        public Worksheet DerivedFromWorksheet { get; private set; }

        public bool TryToDerive(Window window)
        {
            // Returns false for a null window or when the active sheet is not a Worksheet, such as
            // a chart sheet.
            if (window?.ActiveSheet is not Worksheet worksheet) return false;

            DerivedFromWorksheet = worksheet;

            this.Data.DisplayFormulas = window.DisplayFormulas;
            this.Data.DisplayGridlines = window.DisplayGridlines;
            this.Data.DisplayHeadings = window.DisplayHeadings;
            this.Data.DisplayHorizontalScrollBar = window.DisplayHorizontalScrollBar;
            this.Data.DisplayOutline = window.DisplayOutline;
            this.Data.DisplayRightToLeft = window.DisplayRightToLeft;
            this.Data.DisplayRuler = window.DisplayRuler;
            this.Data.DisplayVerticalScrollBar = window.DisplayVerticalScrollBar;
            this.Data.DisplayWhitespace = window.DisplayWhitespace;
            this.Data.DisplayZeros = window.DisplayZeros;

            this.Data.View = window.View;
            this.Data.Zoom = window.Zoom;

            // ExcelColor receives accessors for both the index and the RGB form. On failure the
            // method returns false with the display flags, view and zoom in Data already
            // overwritten.
            if(!ExcelColor.TryToDerive(window, w => w.GridlineColorIndex, w => w.GridlineColor, out ExcelColor gridlineColor))
                return false;

            this.Data.GridlineColor = gridlineColor;


            this.Data.FreezePanes = window.FreezePanes;
            this.Data.SplitRow = window.SplitRow;
            this.Data.SplitColumn = window.SplitColumn;

            // Cleared first so a repeated derivation replaces the pane list instead of appending
            // to it. Excel's Panes collection is 1-based, hence the loop from 1 to Count
            // inclusive.
            this.Panes.Clear();
            for (int i = 1; i <= window.Panes.Count; i++)
            {
                var pane = window.Panes[i];
                var paneData = new PaneData
                {
                    ScrollRow = pane.ScrollRow,
                    ScrollColumn = pane.ScrollColumn
                };
                this.Panes.Add(paneData);
            }
            // Keeps Excel's 1-based pane index, which Apply range-checks against the target
            // window's pane count.
            this.Data.ActivePaneIndex = window.ActivePane.Index;

            // The selection is stored as address text so Apply can re-resolve it with Range[...]
            // on whatever sheet is active then.
            this.Data.RangeSelectionAddress = ExcelRange.GetAddress(
               window.RangeSelection, FormulaStyle.InvariantA1, false);

            return true;
        }

        public void Apply(Window window)
        {
            window.DisplayFormulas = this.Data.DisplayFormulas;
            window.DisplayGridlines = this.Data.DisplayGridlines;
            window.DisplayHeadings = this.Data.DisplayHeadings;
            window.DisplayHorizontalScrollBar = this.Data.DisplayHorizontalScrollBar;
            window.DisplayOutline = this.Data.DisplayOutline;
            window.DisplayRightToLeft = this.Data.DisplayRightToLeft;
            window.DisplayRuler = this.Data.DisplayRuler;
            window.DisplayVerticalScrollBar = this.Data.DisplayVerticalScrollBar;
            window.DisplayWhitespace = this.Data.DisplayWhitespace;
            window.DisplayZeros = this.Data.DisplayZeros;
            window.View = this.Data.View;
            window.Zoom = this.Data.Zoom;

            // ExcelColor receives setters for both forms, casting its value to XlColorIndex or to
            // an int RGB; ExcelColor itself decides which setter runs.
            this.Data.GridlineColor.Apply(window,
                (w, c) => w.GridlineColorIndex = (XlColorIndex)c,
                (w, c) => w.GridlineColor = (int)c
            );

            // A split exists when either count is positive. For example, SplitRow 3 with
            // SplitColumn 0 takes this branch, while 0 and 0 removes any split.
            if (this.Data.SplitColumn > 0 || this.Data.SplitRow > 0)
            {
                window.SplitColumn = this.Data.SplitColumn;
                window.SplitRow = this.Data.SplitRow;
                // Recorded panes are matched by position, using Panes[i - 1] because the list is
                // 0-based. Extra window panes keep their scroll, and extra recorded panes are
                // ignored.
                for (var i = 1; i <= window.Panes.Count; i++)
                {
                    if (i <= this.Panes.Count)
                    {
                        var pane = window.Panes[i];
                        pane.ScrollRow = this.Panes[i - 1].ScrollRow;
                        pane.ScrollColumn = this.Panes[i - 1].ScrollColumn;
                    }
                }
                // Freezing is set after the split and scroll positions. When not frozen, the
                // recorded active pane is activated only if its index exists in the window.
                if (this.Data.FreezePanes)
                {
                    window.FreezePanes = true;
                }
                else
                {
                    if (this.Data.ActivePaneIndex > 0 && this.Data.ActivePaneIndex <= window.Panes.Count)
                    {
                        window.Panes[this.Data.ActivePaneIndex].Activate();
                    }
                }
            }
            else
            {
                window.Split = false;
            }

            // Restoring the selection is best effort: any exception is swallowed, so the view
            // settings already written stay in place.
            try
            {
                ((Worksheet)window.ActiveSheet).Range[this.Data.RangeSelectionAddress].Select();
            }
            catch
            {
            }
        }

        public bool Equals(IProperty<Window> other)
        {
            // Only another SheetViewProp can be equal. ViewData compares by record value,
            // including GridlineColor's own equality, and panes are compared in order.
            if (other is not SheetViewProp that) return false;

            return this.Data.Equals(that.Data) && Panes.SequenceEqual(that.Panes);
        }

        public SheetViewProp New()
        {
            return new SheetViewProp();
        }

        public SheetViewProp Clone()
        {
            return new SheetViewProp()
            {
                DerivedFrom = this.DerivedFrom,
                DerivedFromWorksheet = this.DerivedFromWorksheet,
                Data = this.Data with { },
                Panes = Panes.Select(p => p with { }).ToList()
            };
        }

        IProperty<Window> IProperty<Window>.New() => this.New();

        IProperty<Window> IProperty<Window>.Clone() => this.Clone();

        /// <summary>
        /// Combines the Data hash with each pane's hash in sequence, so instances that are equal
        /// under Equals produce the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = -1602208715;
            hash = hash * -1521134295 + EqualityComparer<SheetViewProp.ViewData>.Default.GetHashCode(Data);
            foreach(var p in Panes)
            {
                hash = hash * -1521134295 + p.GetHashCode();
            }
            return hash;
        }


        /// <summary>
        /// The setters are private but still reachable from Clone's object initializer, which is
        /// how a clone gets its own copies.
        /// </summary>
        public ViewData Data { get; private set; } = new ViewData();
        public List<PaneData> Panes { get; private set; } = new List<PaneData>();


        /// <summary>
        /// A record gives value equality for Equals and the shallow copy that Clone makes with
        /// `with { }`.
        /// </summary>
        public record ViewData
        {
            public bool DisplayFormulas { get; set; }
            public bool DisplayGridlines { get; set; }
            public bool DisplayHeadings { get; set; }
            public bool DisplayHorizontalScrollBar { get; set; }
            public bool DisplayOutline { get; set; }
            public bool DisplayRightToLeft { get; set; }
            public bool DisplayRuler { get; set; }
            public bool DisplayVerticalScrollBar { get; set; }
            public bool DisplayWhitespace { get; set; }
            public bool DisplayZeros { get; set; }
            public ExcelColor GridlineColor { get; set; }
            public XlWindowView View { get; set; }
            public double Zoom { get; set; }
            public bool FreezePanes { get; set; }
            public int SplitRow { get; set; }
            public int SplitColumn { get; set; }
            public int ActivePaneIndex { get; set; }
            public string RangeSelectionAddress { get; set; }
        }

        /// <summary>
        /// A record struct compares by value, which SequenceEqual and GetHashCode rely on when
        /// comparing pane lists.
        /// </summary>
        public record struct PaneData
        {
            public int ScrollRow { get; set; }
            public int ScrollColumn { get; set; }
        }
    }
}
