using System;
using System.Linq;

namespace Lormevia.Common
{
    public static class StringUtils
    {
        public static string[] Split(string s, string[] separators) => s.Split(separators, StringSplitOptions.None);

        /// <summary>
        /// Null for a null, empty or blank string, otherwise the string.
        /// </summary>
        public static string? WhiteSpaceAsNull(this string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// Turns XML character references and entities back into the characters they stand for.
        /// </summary>
        public static string UnescapeXmlString(this string s) =>
            s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");

        /// <summary>
        /// The object's public properties as a URL query: "Name=value&amp;Other=value", values escaped,
        /// null values left out.
        /// </summary>
        public static string ObjectPropertiesAsUrlQueryString(this object obj) =>
            string.Join("&", obj.GetType().GetProperties()
                .Select(p => (p.Name, Value: p.GetValue(obj)))
                .Where(p => p.Value != null)
                .Select(p => p.Name + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture))));
    }
}
