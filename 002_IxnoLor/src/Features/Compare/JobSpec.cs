/*
 * Describes what a comparison job is: a named object with a Sided<Workbook>, a job type, and
 * checks for completeness and validity. FakeJobSpec is a fixed spec that always reports itself
 * complete and valid.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Compare
{
    abstract class JobSpec
    {
        public abstract bool IsComplete { get; }
        public string ObjectName { get; protected set; }
        public abstract JobType JobType { get; }
        public Sided<Workbook> Workbook { get; protected set; }
        public virtual bool IsSingleCell => false;

        public abstract JobSpec CompleteWithActiveObject();
        public abstract bool IsValid();

        protected JobSpec() {}
        /// <summary>
        /// Copies only ObjectName; Workbook is not copied.
        /// </summary>
        protected JobSpec(JobSpec source)
        {
            ObjectName = source.ObjectName;
        }
    }

    class FakeJobSpec : JobSpec
    {
        public FakeJobSpec()
        {
            // The workbook is never set here, so Workbook stays null.
            ObjectName = "TestName";
        }
        public override bool IsComplete => true;
        public override JobType JobType => JobType.Workbook;
        /// <summary>
        /// There is no active object to complete with, so this always throws.
        /// </summary>
        public override JobSpec CompleteWithActiveObject() { throw new System.NotSupportedException(); }
        public override bool IsValid() { return true; }
    }
}
