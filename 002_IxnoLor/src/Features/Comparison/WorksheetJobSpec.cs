/*
 * Describes a comparison job between one worksheet and one or more others chosen afterwards. The
 * public constructor stores the left sheet and its workbook. CompleteWithActiveObject then reads
 * the sheets selected in the active window and returns a copy holding them as right sheets.
 * IsValid checks that every held sheet can still be read.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Comparison
{
    class WorksheetJobSpec : JobSpec
    {
        public Worksheet LeftWorksheet { get; }

        public List<Worksheet> RightWorksheets { get; private set; }

        public WorksheetJobSpec(Worksheet leftWorksheet)
            : base(leftWorksheet.Name, (Workbook)leftWorksheet.Parent)
        {
            this.LeftWorksheet = leftWorksheet;
        }

        private WorksheetJobSpec(WorksheetJobSpec source)
            : base(source)
        {
            this.LeftWorksheet = source.LeftWorksheet;
        }

        public override bool IsValid()
        {
            // Reading Name is a probe: any exception, such as from a closed sheet, yields false.
            // Before completion RightWorksheets is null, so only the left sheet is checked.
            try
            {
                var name = this.LeftWorksheet.Name;
                if (this.RightWorksheets != null)
                {
                    foreach (var worksheet in this.RightWorksheets)
                    {
                        name = worksheet.Name;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override JobType JobType => JobType.Worksheet;

        public override JobSpec CompleteWithActiveObject()
        {
            var rightWorksheets = new List<Worksheet>();
            // Selected worksheets whose FastRange over an empty rectangle differs from this one
            // become right sheets.
            var leftFastRange = new FastRange(System.Drawing.Rectangle.Empty, this.LeftWorksheet);
            foreach (var obj in App.ExcelApp.ActiveWindow.SelectedSheets)
            {
                if (obj is Worksheet sheet && new FastRange(System.Drawing.Rectangle.Empty, sheet) != leftFastRange)
                {
                    rightWorksheets.Add(sheet);
                }
            }

            // This is reached when the selection holds only the left sheet or no worksheets.
            if (rightWorksheets.Count == 0)
            {
                throw new MessageException("Activate one or more worksheets to compare with the one selected previously.");
            }

            // RightWorkbook is taken from the first right sheet only, even when the selection
            // spans several workbooks.
            return new WorksheetJobSpec(this)
            {
                RightWorksheets = rightWorksheets,
                RightWorkbook = (Workbook)rightWorksheets.First().Parent,
            };
        }
    }
}
