/*
 * Defines two-step comparison jobs: a spec is created from a left workbook or worksheet, and then
 * CompleteWithActiveObject builds a new, complete spec from whatever Excel currently has active as
 * the right side. The private copy constructors pass the original through the base constructor,
 * and object initializers then replace the sided fields. IsComplete tells the caller whether the
 * right side is set yet, and IsValid checks that the referenced Excel objects can still be read.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxnoLor.Features.Compare
{
    class WorkbookJobSpec : JobSpec
    {
        /// <summary>
        /// Starts incomplete, with Right null until CompleteWithActiveObject supplies it.
        /// </summary>
        public WorkbookJobSpec(Workbook leftWorkbook)
        {
            this.ObjectName = leftWorkbook.Name;
            this.Workbook = new Sided<Workbook>(leftWorkbook, null);
        }

        WorkbookJobSpec(WorkbookJobSpec source) : base(source) { }

        public override bool IsComplete => this.Workbook.Right != null;
        public override JobType JobType => JobType.Workbook;

        public override bool IsValid()
        {
            // Reading Name is only a probe; any exception on either side makes the spec invalid,
            // and the read values are discarded.
            try
            {
                // ReSharper disable once UnusedVariable
                var workbookName = this.Workbook.Left.Name;
                if (this.Workbook.Right != null)
                {
                    // ReSharper disable once RedundantAssignment
                    workbookName = this.Workbook.Right.Name;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override JobSpec CompleteWithActiveObject()
        {
            var rightWorkbook = App.ExcelApp.ActiveWorkbook;
            if (rightWorkbook == null)
            {
                throw new MessageException("Activate a workbook to compare with the one selected previously.");
            }
            // Workbooks are matched by name, so a different workbook that has the same name is
            // also rejected.
            if (rightWorkbook.Name == this.Workbook.Left.Name)
            {
                throw new MessageException("Activate a different workbook to compare with this one.");
            }
            // Returns a new spec instead of changing this one, so the incomplete spec stays
            // unchanged.
            return new WorkbookJobSpec(this)
            {
                Workbook = new Sided<Workbook>(this.Workbook.Left, rightWorkbook),
            };
        }
    }

    class WorksheetJobSpec : JobSpec
    {
        public Worksheet LeftWorksheet { get; private set; }
        /// <summary>
        /// Null until completion; once set, it holds at least one sheet.
        /// </summary>
        public List<Worksheet> RightWorksheets { get; private set; }

        public override bool IsComplete => this.RightWorksheets != null;
        public override JobType JobType => JobType.Worksheet;

        public WorksheetJobSpec(Worksheet leftWorksheet)
        {
            ObjectName = leftWorksheet.Name;
            this.Workbook = new Sided<Workbook> { Left = leftWorksheet.Parent };
            this.LeftWorksheet = leftWorksheet;
        }

        WorksheetJobSpec(WorksheetJobSpec source) : base(source) { }

        public override bool IsValid()
        {
            try
            {
                // ReSharper disable once UnusedVariable
                var worksheetName = this.LeftWorksheet.Name;
                if (this.RightWorksheets != null)
                {
                    // Every right sheet is probed, so one unreadable sheet invalidates the whole
                    // job.
                    foreach (var worksheet in this.RightWorksheets)
                    {
                        // ReSharper disable once RedundantAssignment
                        worksheetName = worksheet.Name;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override JobSpec CompleteWithActiveObject()
        {
            var rightWorksheets = new List<Worksheet>();
            // Wraps each sheet in a FastRange over an empty rectangle, so that sheets are compared
            // as FastRange values rather than by COM reference.
            var leftFastRange = new FastRange(Rectangle.Empty, LeftWorksheet);
            foreach (var sheet in App.ExcelApp.ActiveWindow.SelectedSheets)
            {
                // Selected chart sheets are skipped, and so is the left sheet if it is part of the
                // selection.
                if (sheet is Worksheet worksheet && new FastRange(Rectangle.Empty, worksheet) != leftFastRange)
                {
                    rightWorksheets.Add(worksheet);
                }
            }
            if (rightWorksheets.Count == 0)
            {
                throw new MessageException("Activate one or more worksheets to compare with the one selected previously.");
            }
            return new WorksheetJobSpec(this)
            {
                Workbook = new Sided<Workbook> { Left = LeftWorksheet.Parent, Right = rightWorksheets.First().Parent },
                LeftWorksheet = LeftWorksheet,
                RightWorksheets = rightWorksheets,
            };
        }
    }
}
