/*
 * Describes a whole-workbook comparison: the left workbook comes from the constructor, and
 * CompleteWithActiveObject returns a copied spec whose right side is the active workbook.
 */
using Microsoft.Office.Interop.Excel;
using File = System.IO.File;
using Path = System.IO.Path;
using Lormevia.Common;

namespace IxnoLor.Features.Comparison;

using Excel = Microsoft.Office.Interop.Excel;

internal class WorkbookJobSpec : JobSpec {

	public WorkbookJobSpec(Workbook leftWorkbook) : base(leftWorkbook.Name, leftWorkbook) { }
	
	private WorkbookJobSpec(WorkbookJobSpec source) : base(source) { }

	public override JobType JobType => JobType.Workbook;

	/// <summary>
	/// Reading Name probes whether each COM workbook still answers; any exception makes the spec
	/// invalid, while a null right workbook passes.
	/// </summary>
	public override bool IsValid() { try { _ = LeftWorkbook.Name; _ = RightWorkbook?.Name; return true; } catch { } return false; }
	
	public override JobSpec CompleteWithActiveObject() {
		var activeWorkbook = App.ExcelApp.ActiveWorkbook ?? throw new MessageException("Activate a workbook to compare with the one selected previously.");
		// Workbooks are told apart by name only.
		if (activeWorkbook.Name == LeftWorkbook.Name) throw new MessageException("Activate a different workbook to compare with this one.");
		
		return new WorkbookJobSpec(this) { RightWorkbook = activeWorkbook };
	}
}
