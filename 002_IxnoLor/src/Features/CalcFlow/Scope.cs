using System;
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// What the user chose in the ScopeForm: the cells analyzed (scope) and the cells whose flows
    /// are shown (focus), with the workbook, sheets and block of cells they were chosen on. Two
    /// scopes are equal when they cover the same cells, so a new run on the same scope reuses its
    /// model.
    /// </summary>
    internal class Scope : IEquatable<Scope>
    {
        private readonly FastRange? _fastRange;

        public Scope(JobType scope, JobType focus, BookContext bookContext, List<Worksheet> worksheets, Range? range,
            string scopeLabel, string focusLabel)
        {
            ScopeArea = scope;
            FocusArea = focus;
            BookContext = bookContext;
            Worksheets = worksheets;
            Range = range;
            _fastRange = range != null && ExcelRange.IsValid(range) ? new FastRange(range) : null;
            ScopeLabel = scopeLabel;
            FocusLabel = focusLabel;
        }

        public JobType ScopeArea { get; }
        public JobType FocusArea { get; }
        public BookContext BookContext { get; }
        public List<Worksheet> Worksheets { get; }
        public Range? Range { get; }
        public string ScopeLabel { get; }
        public string FocusLabel { get; }

        private bool UsesRange => FocusArea == JobType.Range;
        private bool UsesWorksheets => FocusArea <= JobType.Worksheet;

        /// <summary>
        /// Whether the workbook, sheets and cells the scope names are still there.
        /// </summary>
        public bool IsValid()
        {
            if (!ExcelBook.IsValid(BookContext.Workbook))
                return false;
            if (UsesWorksheets && (Worksheets.Count == 0 || Worksheets.Any(w => !ExcelSheet.IsValid(w))))
                return false;
            return !UsesRange || (_fastRange != null && ExcelRange.IsValid(Range) && _fastRange.IsValid());
        }

        public bool Equals(Scope? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            if (ScopeArea != other.ScopeArea || FocusArea != other.FocusArea || BookContext.BookId != other.BookContext.BookId)
                return false;
            if (UsesWorksheets && !Worksheets.Select(ExcelSheet.GetId).OrderBy(id => id)
                    .SequenceEqual(other.Worksheets.Select(ExcelSheet.GetId).OrderBy(id => id)))
                return false;
            return !UsesRange || _fastRange == other._fastRange;
        }

        public override bool Equals(object? obj) => Equals(obj as Scope);

        public override int GetHashCode() =>
            unchecked(((int)ScopeArea * 397 ^ (int)FocusArea) * 397 ^ BookContext.BookId.GetHashCode());
    }
}
