using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    /// <summary>
    /// Either holds a live application or stands in without one, acting like a 16.0 host with every
    /// feature flag set.
    /// </summary>
    public class ExcelContext
    {
        private static readonly ILog log = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Whether a valid Excel application reference was supplied</summary>
        public bool IsPresent => App != null;
        
        /// <summary>Excel App reference (if present)</summary>
        public Application App { get; }

        /// <summary>Excel version</summary>
        public Version Version { get; }
        
        /// <summary>Excel 2013 or later</summary>
        public bool Is2013Plus { get; }
        
        /// <summary>Excel 2016 or later</summary>
        public bool Is2016Plus { get; }

        /// <summary>Whether dynamic arrays (spill) are supported</summary>
        public bool DynamicArrays { get; private set; }

        /// <summary>localized-English mapping</summary>
        public ExcelLocale UserLocale { get; }

        /// <summary>xenglish-English mapping</summary>
        public ExcelLocale InvariantLocale { get; }

        /// <summary>User's formulas are indeed localized</summary>
        public bool LocalFormulasDifferent { get; private set; }
        
        /// <summary>Calc/calc-settings change - convert between formula languages</summary>
        public event Action UserLocaleRefreshed;
        public UndoStack Undo { get; } = new UndoStack(null, true);

        /// <summary>Context without an Excel application</summary>
        internal ExcelContext()
        {
            Is2013Plus = true;
            Is2016Plus = true;
            DynamicArrays = true;
            InvariantLocale = new ExcelLocale();
            // With no application the user and invariant locales are the same object, so formulas
            // are never treated as localized.
            UserLocale = InvariantLocale;
            Version = new Version(16, 0, 0);
        }

        public void RefreshUserLocale()
        {
            // Without an application there is no locale to read, so the refresh and its event are
            // skipped.
            if(App == null)
                return;
            UserLocale.Refresh(App);
            // The flag is recomputed before the event fires so that handlers see the current
            // value.
            LocalFormulasDifferent = UserLocale.DifferentFormulas(InvariantLocale);
            UserLocaleRefreshed?.Invoke();
        }

        public ExcelContext(Application excelApp, IEnumerable<string> supportedLanguages)
        {
            App = excelApp;
            InvariantLocale = new ExcelLocale();
            // Version and Build are joined with a dot, so "16.0" with build 6000 becomes
            // "16.0.6000". Parsing throws if the result is not a valid version string.
            Version = new Version(App.Version + "." + App.Build);
            Is2013Plus = Version >= new Version(15, 0);
            Is2016Plus = Version >= new Version(16, 0);
            // Build number 6000 is the proxy threshold: Version 16.0 with Build 6000 parses to
            // 16.0.6000 and counts, while 16.0.5999 does not. A later CheckDynamicArraySupport
            // call overwrites this guess.
            DynamicArrays = Version >= new Version(16, 0, 6000);
            UserLocale = new ExcelLocale(excelApp, supportedLanguages, InvariantLocale);
            LocalFormulasDifferent = UserLocale.DifferentFormulas(InvariantLocale);
        }

        /// <summary>
        /// It's very hard to detect if spill support is there. Coding for it regardless
        /// and using build version (16.0.6000+) as a proxy detector (planned to be disabled in Office setting by then, + preview builds can get 6000).
        /// </summary>
        public void CheckDynamicArraySupport(Workbook addin)
        {
            if(log.IsDebugEnabled)
                log.Debug("Checking if dynamic arrays are supported - accessing cell");
            try
            {
                dynamic cell = addin.Worksheets[1].Cells[1, 1];
                if(log.IsDebugEnabled)
                    log.Debug("Checking cell.HasSpill");
                // Reading HasSpill through the late-bound cell throws when the host's object model
                // lacks the property, so reaching the next line means spill is supported. The
                // value itself is discarded.
                _ = (bool)cell.HasSpill;
                if(log.IsDebugEnabled)
                    log.Debug("Dynamic arrays are supported");
                DynamicArrays = true;
            }
            catch(Exception e)
            {
                if(log.IsDebugEnabled)
                    log.Debug("Failed dynamic support check", e);
                DynamicArrays = false;
            }
            log.Info("Dynamic arrays are" + (DynamicArrays ? "" : " not") + " supported.");
        }
    }
}
