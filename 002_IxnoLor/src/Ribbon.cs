/*
 * Serves Office's ribbon extensibility. GetCustomUI returns the embedded ribbon XML, and Office
 * then calls the callbacks that XML names, passing each control. Each control callback turns the
 * control's id into a RibbonId through Command and answers from the Texts table, the licence
 * status, shortcut settings or feature state. Ribbon clicks and macro-driven shortcut commands
 * both run through ErrorHandler.EntryPoint into App.Run. OnLoad keeps the IRibbonUI, so
 * InvalidateControl can make Office query a control's callbacks again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using IxnoLor.Licensing;
using log4net;
using Lormevia.Common;
using Microsoft.Office.Core;

namespace IxnoLor
{
    /// <summary>
    /// Ribbon control ids; a command's id is its control's id.
    /// </summary>
    public enum RibbonId
    {
        /// <summary>
        /// Member names double as ribbon control ids and as image names in GetImage. Renaming a
        /// member needs the same change in the ribbon XML and in the image it loads.
        /// </summary>
        LormeviaTab,
        ExplorePrecedentsButton,
        ExploreDependentsButton,
        GoBackButton,
        MapButton,
        CalcFlowButton,
        RemoveFlowHighlightButton,
        KeepFlowHighlightButton,
        SelectForCompareButton,
        CompareButton,
        ComparisonMenu,
        RemoveAlignmentButton,
        ExplorerOptionsButton,
        UtilitiesMenu,
        SetupUtilities,
        /// <summary>
        /// UtilityCommand and RunUtilityCycle have no entry in Texts. GetLabel, GetName and
        /// GetSupertip throw KeyNotFoundException for them.
        /// </summary>
        UtilityCommand,
        RunUtilityCycle,
        LicenceButton,
        AboutButton,
        CloseAllButton,
        Shortcuts,
    }

    /// <summary>
    /// The add-in's ribbon: its XML and the callbacks the XML names.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : IRibbonExtensibility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Label is the control's caption, Name is the screentip's title, and Description is the
        /// supertip.
        /// </summary>
        private static readonly Dictionary<RibbonId, (string Label, string Name, string Description)> Texts = new()
        {
            [RibbonId.LormeviaTab] = ("IxnoLor", "IxnoLor tab", "Show the IxnoLor tab."),
            [RibbonId.ExplorePrecedentsButton] = ("Precedents", "Explore Precedents", "Explore the cells the selected formulas refer to."),
            [RibbonId.ExploreDependentsButton] = ("Dependents", "Explore Dependents", "Explore the formulas that refer to the selected cells."),
            [RibbonId.GoBackButton] = ("Go Back", "Go Back", "Go back to the cells or window you came from."),
            [RibbonId.MapButton] = ("Formula Map", "Formula Map", "Colour the cells of the selection or sheet by their content; press again to hide."),
            [RibbonId.CalcFlowButton] = ("Calculation Flow", "Calculation Flow", "Show how values flow through the formulas of a scope."),
            [RibbonId.RemoveFlowHighlightButton] = ("Restore Colors", "Restore Colors", "Remove the calculation flow colours and restore the cells' own."),
            [RibbonId.KeepFlowHighlightButton] = ("Keep Colors", "Keep Colors", "Keep the calculation flow colours as the cells' own."),
            [RibbonId.SelectForCompareButton] = ("Select for Compare", "Select for Compare", "Choose the workbooks, sheets or ranges to compare."),
            [RibbonId.CompareButton] = ("Compare", "Compare", "Compare the selected workbooks, sheets or ranges."),
            [RibbonId.ComparisonMenu] = ("Compare", "Compare", "Compare workbooks, sheets or ranges, and remove alignment rows."),
            [RibbonId.RemoveAlignmentButton] = ("Remove Alignment Rows", "Remove Alignment Rows", "Find the rows and columns inserted to align compared sheets, and delete them."),
            [RibbonId.ExplorerOptionsButton] = ("Options", "Explorer Options", "Set up how formulas are explored."),
            [RibbonId.UtilitiesMenu] = ("Utilities", "Utilities", "Run a utility on the selection."),
            [RibbonId.SetupUtilities] = ("Set Up Utilities...", "Set Up Utilities", "Choose the utilities of this menu and their shortcuts."),
            [RibbonId.LicenceButton] = ("License", "License", "Activate IxnoLor or see the licence details."),
            [RibbonId.AboutButton] = ("About", "About IxnoLor", "Version and contact information."),
            [RibbonId.CloseAllButton] = ("Close All", "Close All Windows", "Close all IxnoLor windows."),
            [RibbonId.Shortcuts] = ("Shortcuts", "Keyboard Shortcuts", "Choose the keys of the main commands."),
        };

        /// <summary>
        /// Set by OnLoad. It is null until Office loads the ribbon, so InvalidateControl does
        /// nothing before then.
        /// </summary>
        private IRibbonUI _ui;

        /// <summary>
        /// The label of a button; the licence button's follows the licence status.
        /// </summary>
        public static string GetLabel(RibbonId id) =>
            id == RibbonId.LicenceButton && Licence.Status == LicenceStatus.NotActivated ? "Activate" : Texts[id].Label;

        public static string GetName(RibbonId id) => Texts[id].Name;

        /// <summary>
        /// id.ToString() names the control, because control ids are the enum names. Office then
        /// calls this control's get callbacks again, for example so the licence button's label can
        /// switch to Activate or back.
        /// </summary>
        public void InvalidateControl(RibbonId id) => _ui?.InvalidateControl(id.ToString());

        /// <summary>
        /// ribbonID is ignored, because the one embedded resource serves every request.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            // A missing resource throws UnexpectedException instead of handing Office a null
            // stream.
            using var stream = typeof(Ribbon).Assembly.GetManifestResourceStream("IxnoLor.Ribbon.xml")
                ?? throw new UnexpectedException("Ribbon XML resource not found");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // ---- callbacks named in the ribbon XML

        public void OnLoad(IRibbonUI ui) => _ui = ui;

        public void OnAction(IRibbonControl control)
        {
            // The command is built from the clicked control's id, so each button's id selects what
            // App.Run does.
            ErrorHandler.EntryPoint(() => App.Run(new Command(control.Id)));
        }

        /// <summary>
        /// Goes through the static overload, so the licence button reads Activate while the licence
        /// is NotActivated.
        /// </summary>
        public string GetLabel(IRibbonControl control) => GetLabel(new Command(control.Id).Id);

        /// <summary>
        /// The button's name, with its keys when it is a main command whose shortcut is set.
        /// </summary>
        public string GetScreentip(IRibbonControl control)
        {
            var id = new Command(control.Id).Id;
            // Only commands in ShortcutManager.MainList get keys. Example: if MainShortcutText
            // returns K for Go Back, the tip reads "Go Back (K)". An empty text, or a command
            // outside the list, leaves just "Go Back".
            string keys = ShortcutManager.MainList.Any(s => s.Id == id) ? ShortcutManager.MainShortcutText(id) : "";
            return GetName(id) + (keys == "" ? "" : $" ({keys})");
        }

        public string GetSupertip(IRibbonControl control) => Texts[new Command(control.Id).Id].Description;

        /// <summary>
        /// Explore Dependents greys once a workbook that forces full calculation has refused tracing;
        /// Restore and Keep Colors are on only while there are calculation flow colours.
        /// </summary>
        public bool GetEnabled(IRibbonControl control) => new Command(control.Id).Id switch
        {
            RibbonId.ExploreDependentsButton => !Features.Formulas.Dependents.Model.TracingDependentsDisabled,
            RibbonId.RemoveFlowHighlightButton or RibbonId.KeepFlowHighlightButton => Features.CalcFlow.Manager.HaveHighlights,
            _ => true,
        };

        /// <summary>
        /// The image is looked up by the id's enum name.
        /// </summary>
        public Image GetImage(IRibbonControl control) => App.GetDpiScaledImage(new Command(control.Id).Id.ToString(), 32);

        /// <summary>
        /// The content of a dynamic menu: the utilities menu's
        /// </summary>
        public string GetContent(IRibbonControl control) => new Command(control.Id).Id switch
        {
            RibbonId.UtilitiesMenu => Features.Utilities.Manager.GetMenu(),
            _ => throw new UnexpectedException($"Control {control.Id} has no content")
        };

        // ---- called by the companion workbook's macro, which Excel runs for a key set with OnKey

        public void RunCommand(string command)
        {
            // Takes the command's name as a string, then follows the same EntryPoint and App.Run
            // path as a ribbon click.
            ErrorHandler.EntryPoint(() => App.Run(new Command(command)));
        }
    }
}
