/*
 * Undo action that reapplies each of its filled Stores to that store's own stored object, under
 * the configured Excel state and a progress dialog, and then reports any stores it could not
 * restore.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using Lormevia.Common.PropStore;
using System.Windows.Forms;

namespace IxnoLor.Features
{
  internal partial class RangeStoredPropsUndo : UndoAction
  {
    public string? ProgressMessage { get; init; }
    public string? ItemName { get; init; }
    public StateFlags StateFlags { get; init; }
    public string ItemNounName { get; init; } = "item";

    public override void Run()
    {
      int nApplied = 0;
      Exception? exception = null;

      using (new ExcelState(StateFlags))
      {
        LongAction<LongActionInfo>.Run(new LongActionInfo(ProgressMessage ?? "Restoring cells..."),
          3000, (ps) =>
          {
            foreach (var store in Stores)
            {
              try
              {
                store.Apply(store.StoredObject, default);
                nApplied++;
              }
              catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or MessageException)
              {
                exception ??= ex;
              }
            }
            return true;
          });
      }

      // Any store not counted as applied is reported as failed; for example, 5 stores with 2
      // throwing gives 2 ignored.
      int nIgnored = Stores.Count - nApplied;
      if (nIgnored > 0)
      {
        MessageBox.Show($"Failed to restore {ItemName ?? "data"} of " +
          $"{StringUtils.ToQuantityText(ItemNounName, nIgnored)}.\n\n{exception?.Message}",
          App.NameAndVersion, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }
  }
}
