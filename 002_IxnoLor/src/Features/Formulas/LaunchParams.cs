/*
 * Describes how a formula window is launched and compares launch descriptions by launch type,
 * source ranges and root sheet id; ExcelWindow and FormulaStyle take no part in equality.
 */
using System;
using System.Windows.Forms;
using Lormevia.Common;
using Microsoft.Office.Core;
using System.Security.Principal;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas
{
    internal abstract partial class LaunchParams : IEquatable<LaunchParams>
    {
        public LaunchType LaunchType { get; protected set; }
        public nint ExcelWindow { get; protected set; }
        public FastRangeStore Sources { get; protected set; }
        public ISheetContext RootWorksheet { get; protected set; }

        /// <summary>
        /// The style a window shows the formulas in; null for the window's own default.
        /// </summary>
        public FormulaStyle? FormulaStyle { get; set; }

        public bool Equals(LaunchParams other)
        {
            if (other == null)
            {
                return false;
            }

            // Expects Sources and RootWorksheet to be set on both objects.
            return LaunchType == other.LaunchType 
                && Sources.Equals(other.Sources)
                && RootWorksheet.SheetId == other.RootWorksheet.SheetId;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a LaunchParams becomes null through as and so compares
            // unequal.
            return Equals(obj as LaunchParams);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // RootWorksheet is left out of the hash, which stays consistent with Equals
                // because equal objects still share type and sources.
                int hash = 15121;
                hash = (hash * 2459) + LaunchType.GetHashCode();
                hash = (hash * 2459) + Sources.GetHashCode();
                return hash;
            }
        }
    }
}
