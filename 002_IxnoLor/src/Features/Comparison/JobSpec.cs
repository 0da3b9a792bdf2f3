using System;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Comparison
{
  /// <summary>
  /// A left workbook is fixed when the reference is chosen; the right side is filled when it is
  /// completed against the active object.
  /// </summary>
  abstract class JobSpec
  {
#region Members: Public

    public abstract JobType JobType { get; }

    public abstract JobSpec CompleteWithActiveObject();

    public abstract bool IsValid();

#endregion

#region Members: Public Properties

    public string ObjectName { get; }

    public Excel.Workbook LeftWorkbook { get; }

    public Excel.Workbook RightWorkbook { get; protected set; }

    public Sided<Excel.Workbook> Workbook { get => new Sided<Excel.Workbook>(LeftWorkbook, RightWorkbook); }

#endregion

#region Construction

    protected JobSpec(string objectName, Excel.Workbook leftWorkbook)
    {
      ObjectName = objectName;
      LeftWorkbook = leftWorkbook;
    }

    /// <summary>
    /// Copies only the left side; a derived completing constructor must set RightWorkbook itself.
    /// </summary>
    protected JobSpec(JobSpec source)
    {
      ObjectName = source.ObjectName;
      LeftWorkbook = source.LeftWorkbook;
    }

#endregion

#region Members: Public Virtual Properties

    // Name is confusing. Range job spec overrides this to provide information about a single cell job spec. This
    // overrided affects compare module to provide a better workflow for comparing single cells (reported to user as
    // a range job spec).
    public virtual bool IsSingleCell { get => false; }

#endregion

#region Members: Public Properties

    /// <summary>
    /// A spec is complete only once the right workbook has been set.
    /// </summary>
    public bool IsComplete { get => RightWorkbook != null; }

#endregion
  }
}
