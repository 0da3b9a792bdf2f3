using Lormevia.Common;

namespace IxnoLor
{
    /// <summary>
    /// A text that is shown in English, or in the user's formula language when formulas are shown local.
    /// </summary>
    internal interface ILocalString
    {
        string ToLocal(bool isLocal);
    }

    /// <summary>
    /// Texts of the add-in in the user's language. The add-in supports English only (AddIn's
    /// SupportedLanguages), so it holds no translations and every text stays as it is.
    /// </summary>
    internal static class Translator
    {
        public static string Translate(string text, ExcelLocale locale) => text;
    }
}
