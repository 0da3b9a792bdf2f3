using System;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common
{
    public static class StringUtils
    {
        /// <summary>
        /// "1 item", "3 items".
        /// </summary>
        public static string ToQuantityText(string noun, long count) => $"{count:#,##0} {noun}{(count == 1 ? "" : "s")}";

        /// <summary>
        /// The string with each part replaced by its text; the parts must not overlap.
        /// </summary>
        public static string ReplaceStringParts(this string s, IList<(StringPart Part, string Text)> parts)
        {
            var result = new System.Text.StringBuilder();
            int next = 0;
            foreach (var (part, text) in parts.OrderBy(p => p.Part.Start))
            {
                result.Append(s, next, part.Start - next).Append(text);
                next = part.End;
            }
            return result.Append(s, next, s.Length - next).ToString();
        }

        public static string[] Split(string s, string[] separators) => s.Split(separators, StringSplitOptions.None);

        /// <summary>
        /// Null for a null, empty or blank string, otherwise the string.
        /// </summary>
        public static string? WhiteSpaceAsNull(this string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// Turns the five named XML entities back into the characters they stand for.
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
