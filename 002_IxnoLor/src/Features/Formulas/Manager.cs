/*
 * Opens formula explorer windows. A request whose LaunchParams equal those of a visible
 * FormulaForm refreshes and activates that window instead. Otherwise, after the licence check, it
 * builds either a single-formula precedents explorer or a DependentsForm, shows it and records it
 * in History.
 */
namespace IxnoLor.Features.Formulas {
    using System.Linq;

    using IxnoLor.Features.Formulas.Dependents;
    using IxnoLor.Licensing;

    internal static class Manager {
        public static void ExploreCells(LaunchType launchType, ModelessForm parentWindow) {
            ExploreCells(new SelectionLaunch(launchType, null, null), parentWindow);
        }

        /// <summary>
        /// Returns null only when the licence check fails. Launches with no parent window that come
        /// from a selection are also added to the location history.
        /// </summary>
        public static FormulaForm? ExploreCells(LaunchParams launchParams, ModelessForm? parentWindow) {
            FormulaForm? existing = ModelessForm.VisibleForms
                .FirstOrDefault(f => f is FormulaForm && ((FormulaForm)f).LaunchParams.Equals(launchParams)) as FormulaForm;
            if (existing != null) {
                existing.RefreshModel();
                existing.Activate();
                return existing;
            }

            if (!Licensing.Manager.LicenceOrNag(NagOption.Regular)) return null;

            FormulaForm? child;
            // Only a precedents SelectionLaunch holding a single formula gets the Explorer form;
            // every other combination goes through Model.Build.
            if (launchParams is SelectionLaunch selectionLaunch && selectionLaunch.LaunchType == LaunchType.Precedents && selectionLaunch.IsSingleFormula) {
                var model = new Explorer.Model(selectionLaunch, ExplorerOptions.PreciseEvaluation);
                child = new Explorer.ExplorerForm(parentWindow, model);
            } else {
                var model = Model.Build(launchParams);
                child = new DependentsForm(parentWindow, model);
            }

            child.Show(App.Window);
            if (parentWindow == null && launchParams is SelectionLaunch selectionLaunchToHistory) {
                History.AddLocation(selectionLaunchToHistory);
            }
            History.AddForm(child);

            return child;
        }

    }
}
