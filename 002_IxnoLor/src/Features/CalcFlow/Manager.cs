using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lormevia.Common;
using IxnoLor.Licensing;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// Tracks the flow models behind open or closed result windows so their highlights can be
    /// removed, kept or recolored later.
    /// </summary>
    static class Manager
    {
        static readonly List<Model> _models = new List<Model>();

        // ==============================================================
        // Highlights
        // ==============================================================

        public static void HighlightStateChanged(bool added)
        {
            if (HaveHighlights != added)
            {
                // Going to false is only reported once no model still holds a highlight, so one
                // model clearing does not hide the buttons while others remain.
                var toggle = added || _models.Sum(m => m.HighlightCount()) > 0;
                if (toggle != HaveHighlights)
                {
                    // Both ribbon buttons are refreshed only when the highlight state actually
                    // flips.
                    App.Ribbon.InvalidateControl(RibbonId.RemoveFlowHighlightButton);
                    App.Ribbon.InvalidateControl(RibbonId.KeepFlowHighlightButton);
                    HaveHighlights = toggle;
                }
            }
        }

        public static bool HaveHighlights { get; private set; }

        // ==============================================================
        // flow graph model
        // ==============================================================

        public static void AnalyzeCalculationFlow()
        {
            Scope scope;

            using (var f = new ScopeForm())
            {
                f.ShowDialog(App.Window);

                if (f.DialogResult != DialogResult.OK)
                    return;

                scope = f.Scope;
            }

            DeleteInvalidModels();

            // A scope already analyzed reuses its model instead of asking for a licence again.
            var model = _models.FirstOrDefault(m => m.Scope.Equals(scope));
            if (model == null)
            {
                // Only a brand new scope asks for a licence; declining cancels the whole action.
                if (!Licensing.Manager.LicenceOrNag(NagOption.Regular, 3))
                    throw new OperationCanceledException();

                model = new Model(scope);
            }
            else if (model.Form == null)
            {
                // The old model's window was closed, so it is replaced by a new model built from
                // it rather than kept twice in the list.
                _models.Remove(model);
                model = new Model(model);
            }
            else
            {
                // The window is still open, so it is refreshed and brought to front instead of
                // opening a second one.
                model.Form.RefreshModel();
                model.Form.Activate();
                return;
            }

            // for whatever reason the range can become invalid
            if (model.IsValid())
            {
                var form = new ResultsForm(model);
                // The model joins the list only once its window loads, so a window that never
                // loads leaves nothing behind.
                form.Load += (sender, e) => { _models.Add(((ResultsForm) sender).Model); };
                form.Closed += (sender, e) => { FormClosed((ResultsForm) sender); };
                form.Show(App.Window);
            }
        }

        public static void ModelReplaced(Model oldModel, Model newModel)
        {
            _models.Remove(oldModel);
            _models.Add(newModel);
        }

        //'+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
        // model is disposed from form close event because users may re-run
        //  model within modeless form
        static void FormClosed(ResultsForm form)
        {
            ErrorHandler.EntryPoint(() =>
            {
                if (form.Model.Form != null)
                {
                    // The model is dropped only when its highlights were removed; otherwise it
                    // stays so they can be handled later.
                    if (form.Model.RemoveHighlights())
                        _models.Remove(form.Model);
                }
            });
        }

        public static void RemoveAllHighlights(bool forget)
        {
            var count = _models.Sum(m => m.HighlightCount());

            if (count == 0)
                return;

            string title = forget ? "Removing cell highlights..." : "Restoring original cell colors...";

            // Events are switched off only when restoring colors on more than ten cells.
            using (new ExcelState(!forget && count > 10 ? StateFlags.DisableEvents : StateFlags.None))
            {
                LongAction<LongActionInfo>.Run(
                    new LongActionInfo(title) {Maximum = count},
                    ps =>
                    {
                        // if user ran flow analysis more than once on the same or different intersecting
                        // range you can have cells fitting the same flow type in multiple models
                        // the logic for removing one highlight for each model ensures
                        //  that restoration of interior colors will succeed
                        // NOTE order here is important (issue arose with calling ps.AddProgress within foreach
                        for (var ix = _models.Count - 1; ix >= 0; ix--)
                        {
                            _models[ix].RemoveHighlights(ps, forget);
                            // Models whose window is closed have nothing left to show, so they are
                            // dropped once their highlights are gone.
                            if (_models[ix].Form == null)
                            {
                                _models.RemoveAt(ix);
                            }
                        }

                        return true;
                    });
            }
        }

        //'+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
        //'
        //'         This is housekeeping in case our user deleted a row
        //'         or column containing article.  In this case the
        //'         range referenced by our model will automatically
        //'         shrink to accomodate the deletion and the model's
        //'         range will no longer enclose the article.  So in this
        //'         case we must remove the model.
        //'
        static void DeleteInvalidModels()
        {
            // ToList copies the matches first because the loop removes from the list it reads.
            foreach (var model in _models.Where(m => m.Form == null && !m.IsValid()).ToList())
            {
                model.RemoveHighlights();
                _models.Remove(model);
            }
        }

        public static void UpdateColors(FlowColorChanges changes)
        {
            DeleteInvalidModels();

            if (_models.Count == 0)
                return;

            if (changes.InteriorColors.Count == 0 && changes.FontColors.Count == 0)
                return;

            LongAction<LongActionInfo>.Run(
                new LongActionInfo("Re-applying colors..."),
                3000,
                ps => 
                {
                    foreach (var model in _models)
                    {
                        model.RecolorCells(changes);
                        // Stops early once the change sets are empty.
                        if (changes.InteriorColors.Count == 0 && changes.FontColors.Count == 0)
                            break;
                    }

                    return true;
                });
        }
    }
}
