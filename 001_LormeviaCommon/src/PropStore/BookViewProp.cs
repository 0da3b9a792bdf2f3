/*
 * Records an Excel window's workbook-tab visibility, active sheet and selected sheets so they can
 * be put back later. TryToDerive reads them from a Window, Apply writes them to a Window, and
 * Equals and GetHashCode compare two snapshots by COM object identity rather than by reference.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public class BookViewProp : IProperty<Window>, IEquatable<IProperty<Window>>
    {
        public Window DerivedFrom { get; private set; }

        public bool DisplayWorkbookTabs { get; set; }

        public dynamic ActiveSheet { get; set; }

        public dynamic[] SelectedSheets { get; set; } = [];

        public bool TryToDerive(Window window)
        {
            if (window == null)
                return false;

            DisplayWorkbookTabs = window.DisplayWorkbookTabs;
            ActiveSheet = window.ActiveSheet;
            // Copies the live COM collection into a fixed array, so the stored selection does not
            // follow later changes in the window.
            SelectedSheets = [.. window.SelectedSheets.Cast<object>()];

            return true;
        }

        public void Apply(Window window)
        {
            window.DisplayWorkbookTabs = this.DisplayWorkbookTabs;

            if (this.ActiveSheet != null)
            {
                // Select(true) replaces the current selection with the active sheet, so it must
                // come before the loop, which only extends that selection.
                this.ActiveSheet.Select(true);

                foreach (dynamic ws in SelectedSheets)
                {
                    // The active sheet is already selected, so it is skipped by name.
                    if (ws.Name != this.ActiveSheet.Name)
                        ws.Select(false);
                }
            }
        }

        public BookViewProp Clone()
        {
            return new BookViewProp
            {
                DerivedFrom = DerivedFrom,
                DisplayWorkbookTabs = this.DisplayWorkbookTabs,
                SelectedSheets = this.SelectedSheets,
                ActiveSheet = this.ActiveSheet,
            };
        }


        public bool Equals(IProperty<Window> other)
        {
            // Sheet lists match when they are the same array or hold the same set of COM object
            // ids, ignoring order and duplicates.
            return other is BookViewProp b
                && b.DisplayWorkbookTabs == this.DisplayWorkbookTabs
                && (bool)ExcelSheet.AreTheSame(ActiveSheet, b.ActiveSheet)
                && (SelectedSheets == b.SelectedSheets 
                    || SelectedSheets.Select(s => OleAPI.GetComObjectId(s)).ToHashSet().SetEquals(b.SelectedSheets.Select(s => OleAPI.GetComObjectId(s))));
        }

        public BookViewProp New()
        {
            return new BookViewProp();
        }

        IProperty<Window> IProperty<Window>.Clone()
        {
            return Clone();
        }

        IProperty<Window> IProperty<Window>.New()
        {
            return New();
        }

        [SuppressMessage("Style", "IDE1006")]
        public override int GetHashCode()
        {
            int hashCode = 1128579579;
            hashCode = hashCode * -1521134295 + this.DisplayWorkbookTabs.GetHashCode();

            // A null active sheet adds nothing to the hash.
            if (this.ActiveSheet != null)
                hashCode = hashCode * -1521134295 + OleAPI.GetComObjectId(ActiveSheet);

            // Only the number of selected sheets is hashed, so the hash does not depend on their
            // order.
            hashCode = hashCode * -1521134295 + this.SelectedSheets.Length.GetHashCode();

            return hashCode;
        }
    }
}
