/*
 * Drives the compare feature from the ribbon. SelectForCompare stores the user's chosen object in
 * Selection. Compare later validates that selection, completes it with the active object, builds a
 * Model and opens a modeless CompareForm on it. RemoveAlignmentRows opens a form for removing
 * alignment rows. Selection is shared static state, and the ribbon's Compare button is refreshed
 * whenever it changes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lormevia.Common;
using IxnoLor.Features.Align;
using IxnoLor.Licensing;
using log4net;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using Ex = Lormevia.Common.Ex;
using S = Lormevia.Common.S;
using Excel = Lormevia.Common.Excel;

namespace IxnoLor.Features.Compare
{
    static class Manager
    {
        public const string AlignmentStyleName = @"Lormevia Alignment";
        private static JobSpec _selection;
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public static JobSpec Selection
        {
            get { return _selection; }
            private set
            {
                // Asks the ribbon to refresh the Compare button only when the stored reference
                // actually changes.
                if (_selection != value) App.Ribbon.InvalidateControl(RibbonId.CompareButton);
                _selection = value;
            }
        }

        public static void SelectForCompare()
        {
            using (var selectForm = new SelectForm())
            {
                selectForm.ShowDialog(App.Window);
                // Cancelling the dialog keeps any earlier selection.
                if (selectForm.DialogResult == DialogResult.OK) Selection = selectForm.Result;
            }
        }

        public static void Compare()
        {
            // An unlicensed user is stopped with a cancellation rather than an error message.
            if (!LicenceManager.LicenceOrNag(Product.Explorer)) throw new OperationCanceledException();
            if (Selection == null) throw new MessageException("Select an object for comparison first.");
            if (!Selection.IsValid())
            {
                // Any spec that is neither a workbook nor a worksheet spec is described as a
                // range.
                var description = (Selection is WorkbookJobSpec) ? "workbook" : (Selection is WorksheetJobSpec) ? "worksheet" : "range";
                var message = $"The {description} selected for comparison is not valid.";
                // Clears the invalid selection before throwing, so the next Compare asks for a new
                // one and the button state is refreshed.
                Selection = null;
                throw new MessageException(message);
            }

            // The completed spec is used only for this run; Selection itself keeps the uncompleted
            // spec.
            var jobSpec = Selection.CompleteWithActiveObject();

            var options = Options.GetSaved();
            // The &= can only turn alignment checking off, for range jobs; it never turns it on.
            options.CheckAlignment &= !(jobSpec is RangeJobSpec);

            var model = new Model(jobSpec, options);
            var form = new CompareForm(model);
            form.Show(App.Window);
        }

        public static void RemoveAlignmentRows()
        {
            // Closes the first visible RemoveAlignmentForm, if any, before a new one is opened.
            var open = ModelessForm.VisibleForms.FirstOrDefault(f => f is RemoveAlignmentForm);
            if (open != null) open.Close();
            var model = new AlignmentModel
            {
                ReferenceStyle = App.ExcelApp.ReferenceStyle
            };
            var form = new RemoveAlignmentForm(model);
            form.Show(App.Window);
        }
    }
}
