using System;
using Lormevia.Common;

namespace IxnoLor.Features
{
 /// <summary>
 /// What each kind of window keeps of its own: where it stands, its parameters and its formula style.
 /// </summary>
 internal partial class ModelessForm
 {
  /// <summary>
  /// The setting the window's location is saved under
  /// </summary>
  protected virtual string LocationSettingsKey => GetType().Name + "Location";

  /// <summary>
  /// The window's parameters: loaded from the settings when load is set, saved into them when save is set.
  /// </summary>
  protected virtual object? GetFormParams(bool load, bool save) => null;

  protected virtual void ApplyFormParams(object? formParams)
  {
  }

  public virtual FormulaStyle FormulaStyle { get; set; }
 }
}
