/*
 * Keeps a bounded, most-recent-last list of places the user visited, each either a cell selection
 * or a weakly held modeless form, and walks back through it. AddLocation and AddForm append places
 * and drop the oldest once the list passes MaxLength. Form event handlers remove closed forms and
 * move reactivated ones to the end. GoBack scans backward for the first place that can still be
 * selected or activated, and stores where it stopped in _lastIndex so repeated calls keep stepping
 * further back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using IxnoLor.Features.Formulas.Explorer;

namespace IxnoLor.Features
{
  internal static class History
  {
    public const int MaxLength = 100;

    private static readonly List<Place> _places = new(51);
    /// <summary>
    /// Index of the place GoBack last stopped at; it ends as -1 when no usable place was found.
    /// </summary>
    private static int _lastIndex = -1;

    private class Place : ISelectableCells
    {
      public Place(ISelectableCells location)
      {
        Selection = location.Selection;
        ExtraSelectedSheets = location.ExtraSelectedSheets;
      }
      public Place(ModelessForm form)
      {
        FormReference = new(form);
      }

      public Range? Selection { get; }
      public IReadOnlyList<object> ExtraSelectedSheets { get; }

      public WeakReference<ModelessForm>? FormReference { get; }
    }

    private static void AddPlace(Place place)
    {
      _places.Add(place);
      if (_places.Count > MaxLength)
        _places.RemoveAt(0);
    }

    public static void AddLocation(ISelectableCells location)
    {
      // Compares only with the newest selection place, skipping form places, so selecting the same
      // range again is not recorded twice.
      var item = _places.FindLast(p => p.Selection != null);
      if (item == null || !ExcelRange.IsSame(item.Selection, location.Selection))
        AddPlace(new Place(location));
    }

    public static void AddForm(ModelessForm form)
    {
      if (_places.LastOrDefault()?.FormReference?.TryGetTarget(out var itemForm) == true && itemForm == form)
        return;

      AddPlace(new Place(form));

      form.FormClosed += (s, e) =>
      {
        // Also drops places whose form has already been garbage-collected.
        _places.RemoveAll(p => p.FormReference != null
          && (!p.FormReference.TryGetTarget(out var f) || f == s));
      };

      form.Activated += (s, e) =>
      {
        if (s != null)
        {
          int i = _places.FindLastIndex(p => p.FormReference?.TryGetTarget(out var f)==true && f == s);
          // Moving the entry to the end keeps the list ordered by last use; an entry that is
          // already last is left where it is.
          if (i >= 0 && i < _places.Count - 1)
          {
            var item = _places[i];
            _places.RemoveAt(i);
            _places.Add(item);
          }
        }
      };
    }

    public static void GoBack()
    {
      int i = _places.Count - 1;
      // Example: with five places and _lastIndex 3, the scan starts at 2 if the current selection
      // equals place 3, and at 4 otherwise.
      if (_lastIndex > 0 && _lastIndex < _places.Count)
      {
        // Prefer last index when last from same selection.
        var item = _places[_lastIndex].Selection;
        if (item != null)
        {
          var s = App.ExcelApp.Selection as Range;
          if (s != null && ExcelRange.IsSame(item, s))
            i = _lastIndex - 1;
        }
      }

      while (i >= 0)
      {
        var item = _places[i];

        if (item.Selection != null)
        {
          if (item.SafeSelect())
            break;
        }
        else if (item.FormReference != null)
        {
          if (item.FormReference.TryGetTarget(out var f) && !f.IsDisposed && f.Visible && f.Activate())
          {
            if (f is ExplorerForm ef)
              ef.RefreshModel(true);
            break;
          }

          // A form place that cannot be activated is removed; earlier indices are unaffected, so
          // the scan simply continues at i - 1.
          _places.RemoveAt(i);
        }

        i--;
      }

      _lastIndex = i;
    }
  }
}
