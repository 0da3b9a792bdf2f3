/*
 * Gives a string in the Excel user locale on request, trying the Translation delegate first, then
 * Translator.
 */
using System;

namespace IxnoLor {
  class LocalString: ILocalString {
    public string Value { get; set; }
    public Func<string, string> Translation { get; set; }

    public string ToLocal(bool isLocal) {
      return (isLocal && !string.IsNullOrWhiteSpace(Value)) ? Translation?.Invoke(Value) ?? Translator.Translate(Value, App.Excel.UserLocale): Value;
    }
  }

}
