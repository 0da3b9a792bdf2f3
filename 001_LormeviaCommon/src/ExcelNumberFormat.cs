using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Lormevia.Common;

namespace Lormevia.Common
{
    public static class ExcelNumberFormat
    {
        public static string ChangeDecimals(string format, ExcelLocale locale, bool increase)
        {
            // An empty or General format has no placeholders to edit. Increasing yields a
            // one-decimal number format and decreasing leaves General.
            if(string.IsNullOrEmpty(format) || format == "General")
            {
                if(increase == false)
                {
                    return "General";
                }
                else
                {
                    return "0.0";
                }
            }

            int partIndex = 0;
            int partNum = 0;
            StringBuilder sb = new StringBuilder();
            while(true) // iterate over each of the format parts
            {
                // FindCharacter skips quoted text, escapes and bracket blocks, so a ';' inside
                // them does not split a section.
                int nextPartIndex = FindCharacter(format, ';', partIndex);
                string s = format.Substring(partIndex, nextPartIndex - partIndex);
                // Only the positive, negative and zero sections hold numbers. A fourth section is
                // text and empty sections are kept empty.
                if(partNum < 3 && s.Length > 0) 
                {
                    s = ChangeDecimalsInPart(s, partNum, locale, increase);
                }
                if (partNum > 0)
                {// Prepend the ';' part separator
                    sb.Append(';');
                }
                sb.Append(s);
                // FindCharacter returns format.Length when no further ';' is found, so that ends
                // the loop after the last section.
                if(nextPartIndex >= format.Length) break;
                partIndex = nextPartIndex + 1;
                partNum++;// Advance to the next part
            }

            return sb.ToString();
        }

        private static bool IsDigitPlaceholder(char c) => c == '#' || c == '0' || c == '?';
        
        private enum PartContext
        {
            Unknown,
            Number,
            Date,
            Time,
            Text
        }
        private static bool SimilarContexts(PartContext c1, PartContext c2)
            => c1 == c2 || (c1 == PartContext.Date && c2 == PartContext.Time) || (c1 == PartContext.Time && c2 == PartContext.Date);

        private static readonly (LocalePart locale, PartContext context)[] FormatLocaleParts =
        {
            (LocalePart.ThousandsSeparator, PartContext.Number),
            (LocalePart.DecimalSeparator, PartContext.Number),
            (LocalePart.DateSeparator, PartContext.Date),
            (LocalePart.YearCode, PartContext.Date),
            (LocalePart.MonthCode, PartContext.Date),
            (LocalePart.DayCode, PartContext.Date),
            (LocalePart.TimeSeparator, PartContext.Time),
            (LocalePart.HourCode, PartContext.Time),
            (LocalePart.MinuteCode, PartContext.Time),
            (LocalePart.SecondCode, PartContext.Time),
        };
        private static (LocalePart locale, PartContext context) FindLocalePart(char c, ExcelLocale locale, PartContext expected)
        {
            if(IsDigitPlaceholder(c))
            {// digit placeholders for numbers
                return (LocalePart.None, PartContext.Number);
            }

            var result = (LocalePart.None, PartContext.Unknown);

            // Matching ignores case because format codes such as "yyyy" and "YYYY" are treated
            // alike.
            c = char.ToUpperInvariant(c);
            foreach(var fp in FormatLocaleParts)
            {
                var (part, context) = fp;
                if(
                    !string.IsNullOrEmpty(locale[part]) && char.ToUpperInvariant(locale[part][0]) == c &&
                    (SimilarContexts(context, expected) || result.Item1 == LocalePart.None && part != LocalePart.DateSeparator)
                  )
                {
                    result = (part, context);
                    // Stopping only on an exact context match lets a later table entry replace an
                    // earlier fallback match.
                    if(context == expected)
                    break;// matching separator found in the expected context
                }
            }
            return result;
        }

        public static string ChangeLocale(string s, ExcelLocale fromLocale, ExcelLocale toLocale, StringTranslator stringTranslator, bool preserveCurrency = true)
        {
            if(string.IsNullOrWhiteSpace(s)) return s;

            // Whole standard formats (the locale's General name and short date) are mapped
            // directly to the target locale's equivalent before any character-level work.
            foreach(var value in EnumUtils.GetValues<StandardFormat>())
            {
                if(GetStandardFormat(value, fromLocale).Equals(s, StringComparison.OrdinalIgnoreCase))
                {
                    return GetStandardFormat(value, toLocale);
                }
            }

            // compare locales
            if(FormatLocaleParts.All(fp => fromLocale[fp.locale] == toLocale[fp.locale]) && fromLocale.CurrencyCode == toLocale.CurrencyCode)
            {
                return s;
            }

            StringBuilder sb = new StringBuilder();
            PartContext context = PartContext.Unknown;

            int numberPartIndex = 0, partStart = 0;
            for(int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if(c == ';')
                {
                    numberPartIndex++;
                    partStart = i + 1;
                    // Sections after the third are text sections, where characters are copied as
                    // they are apart from quotes, brackets and currency.
                    context = numberPartIndex < 3 ? PartContext.Unknown : PartContext.Text;
                    sb.Append(c);
                    continue;
                }
                else if((c == '*' || c == '_') &&
                            i < s.Length - 1) // next character is the fill-in character
                {// copy characters unchanged
                    sb.Append(s.Substring(i, 2));
                    i++;
                    continue;
                }

                if(c == '"' || c == '[')
                {// parse quotes and bracket blocks
                    var index = c == '"' ? FindClosingQuote(s, i) : s.IndexOf(']', i);
                    // A missing closing quote makes FindClosingQuote return s.Length, and a
                    // missing ']' makes IndexOf return -1. Both fail this test, so only the
                    // opening character is copied.
                    if(index > i && index < s.Length)
                    {// A closing quote/bracket was found
                        var block = s.Substring(i, index - i + 1);
                        if(block.Length > 2)
                        {/* Quoted blocs with the minimum 2 quote characters translate unchanged
                          * because they represent literal characters.
                          * Blocks of 1 quote character are also copied unchanged.
                          */
                            var content = block.Substring(1, block.Length - 1 - 1).Trim();
                            // Only a bracket block at the start of a section is translated
                            // (colour, condition, elapsed time); "[$...]" locale/currency blocks
                            // are kept as they are.
                            if(c == '[' && i == partStart)
                            {// The first bracket block may contain anything.
                                // The first character may be locale or color code.
                                if(content[0] != '$')
                                {// Translate the color, colorindex, elapsed or condition
                                    block = '[' + stringTranslator(content, fromLocale, toLocale) + ']';
                                }
                            }
                            else if(c == '"' && preserveCurrency &&
                                        content.Equals(toLocale.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                            {// replace currency character with the locale equivalent
                                block = toLocale.CurrencyCode;
                            }
                        }

                        sb.Append(block);
                        i = index;
                    }
                    else
                    {// closing quote/bracket is missing in the format
                        sb.Append(c);
                    }

                    continue;
                }

                // Check for standard short date and times
                var rest = s.Substring(i);
                // AM/PM and A/P markers are copied as one token so their letters are not mistaken
                // for locale date/time codes.
                if(rest.StartsWith("AM/PM", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("AM/PM");
                    i += "AM/PM".Length - 1;
                    continue;
                }
                else if(rest.StartsWith("A/P", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("A/P");
                    i += "A/P".Length - 1;
                    continue;
                }
                else if(rest.StartsWith(fromLocale.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                {// source currency code found that need conversion
                    // If the source currency differs from the target and preserveCurrency is set,
                    // the source symbol is quoted so it stays literal; otherwise the target symbol
                    // is substituted.
                    sb.Append(preserveCurrency && !rest.Substring(0, fromLocale.CurrencyCode.Length).Equals(toLocale.CurrencyCode) ? "\"" + fromLocale.CurrencyCode + "\"" : toLocale.CurrencyCode);
                    i += fromLocale.CurrencyCode.Length - 1;
                    continue;
                }
                else if(context == PartContext.Text)
                {// standard text characters
                    sb.Append(c);
                    continue;
                }

                char? replace = null;
                bool skipMatching = false;

                // Detect if this thousand separator will be the large interval separator
                bool largeInterval = context == PartContext.Number && i > 0 && IsDigitPlaceholder(s[i-1]) &&
                                     (i < 2 || s[i-2] != '\\'); // Escaped digit placeholders should not start the large interval separator

                if(c == '\\' && i < s.Length-1)
                {// escaped character: copy directly
                    i++;
                    c = s[i];
                    // These escaped characters keep the backslash because they would have special
                    // meaning if written bare.
                    skipMatching = c == '\\' || c == ';' || c == '_' || c == '"' || c == '[' || c == ']' || IsDigitPlaceholder(c);
                }
                else
                {// Check if current character is a part of from locale and update the result context
                    var (matchingPart, matchingContext) = FindLocalePart(c, fromLocale, context);

                    if(matchingPart == LocalePart.ThousandsSeparator &&
                        (!largeInterval || s.Substring(i + 1).StartsWith(fromLocale.CurrencyCode, StringComparison.OrdinalIgnoreCase)))
                        // large interval separator + currency code needs special check since
                        // we have seen codes that use the sepator in the currency code context
                    {
                        matchingPart = LocalePart.None;
                    }
                    
                    // The first digit placeholder or number separator fixes the section as
                    // numeric, so later characters are matched against number codes.
                    if(context == PartContext.Unknown && matchingContext == PartContext.Number)
                    {
                        context = PartContext.Number;
                    }
                    else if(SimilarContexts(matchingContext, PartContext.Date) && matchingPart != LocalePart.DateSeparator && matchingPart != LocalePart.TimeSeparator)
                    {// date/time confusion needs prevention
                        context = matchingContext;
                    }

                    // check if character is digit placeholder
                    if(IsDigitPlaceholder(c))
                    {
                        replace = c;
                    }
                    else if(matchingPart != LocalePart.None && 
                                !string.IsNullOrEmpty(toLocale[matchingPart]) && 
                                SimilarContexts(matchingContext, context))
                    {// format has the from locale character: change it
                        replace = toLocale[matchingPart][0];
                    }
                }

                // A literal that happens to be a separator or code in the target locale is escaped
                // so it stays literal after conversion.
                if(!replace.HasValue && !skipMatching)
                {// Check to see if the original character was the locale separator. If that is the case is must be escaped
                    var (matchingPart, matchingContext) = FindLocalePart(c, toLocale, context);
                    if(matchingPart == LocalePart.ThousandsSeparator &&
                        (!largeInterval || s.Substring(i + 1).StartsWith(preserveCurrency ? $"\"{toLocale.CurrencyCode}\"" : fromLocale.CurrencyCode, StringComparison.OrdinalIgnoreCase)))
                    {
                        matchingPart = LocalePart.None;
                    }

                    if(matchingPart != LocalePart.None && (SimilarContexts(context, matchingContext) || matchingContext != PartContext.Number))
                    {
                        skipMatching = true;
                    }
                }

                // Add the character to the end, and escape it if needed
                if(!replace.HasValue)
                {
                    replace = c;
                }

                if(skipMatching)
                {
                    sb.Append('\\');
                }
                
                sb.Append(replace);
            }

            return sb.ToString();
        }

        private static string ChangeDecimalsInPart(string s, int partNum, ExcelLocale locale, bool increase)
        {
            // find the decimal part
            int startPos = s.Length;
            int decimalDelimPos = startPos;
            bool hasQuestionMark = false, integerRunEnded = false;

            // Find the location of the decimal separator
            for(int i = 0; i < s.Length; i++)
            {
                if(s[i] == '0' || s[i] == '#' || s[i] == '?' || s[i] == locale.ThousandsSeparator)
                {
                    if(!integerRunEnded)
                    {
                        if(s[i] != locale.ThousandsSeparator)
                        {
                            // startPos tracks the last placeholder before the run ends, which is
                            // the position where a decimal digit is added or removed.
                            startPos = i;
                        }
                    }
                    hasQuestionMark |= s[i] == '?';
                }
                else if(s[i] == locale.DecimalSeparator)
                {
                    decimalDelimPos = i;
                }
                else if(s[i] == 'E' || s[i] == 'e')
                {// scientific notation, not supported
                    break;
                }
                else
                {// skip unimportant characters
                    // Once a placeholder has been seen, any other character ends the integer run.
                    // Later placeholders then no longer move startPos, so literal digits after
                    // text stay untouched.
                    integerRunEnded |= startPos < s.Length;

                    SkipAnySpecialChars(s, ref i);
                }
            }

            if(startPos < s.Length)
            {// a '0'/'#'/'?' char was found; update the part
                // keepDecimals is true only when a digit placeholder directly follows the decimal
                // separator, so a separator inside literal text does not count as existing
                // decimals.
                bool keepDecimals = decimalDelimPos < s.Length-1 && (s[decimalDelimPos + 1] == '0' || s[decimalDelimPos + 1] == '#' || s[decimalDelimPos + 1] == '?');
                if(increase)
                {
                    // The third section (zero values) only gains new decimals if it has no '?'
                    // placeholder; existing decimals are always extended.
                    if(partNum < 2 || keepDecimals || !hasQuestionMark)
                    {/* Decimals are not started in the third format part
                      * when it contains a '?' placeholder.
                      */
                        char myDigit = keepDecimals ? s[startPos] : '0';
                        // With existing decimals the last placeholder is duplicated in place, for
                        // example "#,##0.00" gains one more digit after startPos. Without decimals
                        // the separator and a '0' are inserted after the last placeholder.
                        s = s.Substring(0, startPos + 1) + (keepDecimals ? "" : locale.DecimalSeparator.ToString()) + myDigit + s.Substring(startPos + 1);
                    }
                }
                else if(keepDecimals)
                {
                    // When the first decimal placeholder directly follows the separator and is the
                    // only one, the separator is dropped along with it, so "0.0" becomes "0"
                    // rather than "0.".
                    s = s.Substring(0, decimalDelimPos == startPos-1 ? decimalDelimPos : startPos) + s.Substring(startPos + 1);
                }
            }

            return s;
        }

        private static void SkipAnySpecialChars(string s, ref int i)
        {
            if(i < s.Length-1 && 
                (s[i] == '*' || s[i] == '_' || s[i] == '\\'))
            {// underscore, asterisk or backslash: skip the next character
                i++;
            }
            else if(s[i] == '"')
            {// skip quoted text
                i = Math.Min(FindClosingQuote(s, i), s.Length - 1);
            }

            // A separate if is used, not an else-if, so a '[' reached after the steps above is
            // also skipped. When ']' is missing, i stays on '['.
            if(s[i] == '[')
            {// skip bracketed block
                int end = s.IndexOf(']', i);
                if(end >= 0)
                {
                    i = end;
                }
            }
        }

        private static int FindCharacter(string s, char c, int startIndex)
        {
            int i = startIndex;
            for (; i < s.Length; i++)
            {
                if (s[i] == c) return i;
                SkipAnySpecialChars(s, ref i);// skip special characters
            }
            return i;
        }

        public static int FindClosingQuote(string s, int openingQuote)
        {
            int i = openingQuote + 1;
            for (; i < s.Length; i++)
            {
                if (s[i] == '"')
                {
                    return i;
                }
                else if (s[i] == '\\' && i < s.Length - 1 && s[i + 1] == '"')
                {
                    // An escaped quote inside quoted text does not close it.
                    i++;
                }
            }
            // Returns s.Length when there is no closing quote.
            return i;
        }

        private enum StandardFormat
        {
            General,
            Date
        }
        private static string GetStandardFormat(StandardFormat format, ExcelLocale loc)
        {
            switch(format)
            {
                case StandardFormat.General: return loc[LocalePart.GeneralFormatName];
                case StandardFormat.Date: return StandardDateFormat(loc);
                default: throw new InvalidOperationException();
            }
        }
        private static string StandardDateFormat(ExcelLocale loc)
        {
            string day = new string(loc.DayCode, loc.DayLeadingZero ? 2 : 1);
            string month = new string(loc.MonthCode, loc.MonthLeadingZero ? 2 : 1);
            string year = new string(loc.YearCode, loc.FourDigitYears ? 4 : 2);
            char s = loc.DateSeparator;
            switch(loc.DateOrder)
            {
                case DateOrderOption.DayMonthYear: return $"{day}{s}{month}{s}{year}";
                case DateOrderOption.MonthDayYear: return $"{month}{s}{day}{s}{year}";
                case DateOrderOption.YearMonthDay: return $"{year}{s}{month}{s}{day}";
            }
            throw new InvalidOperationException();
        }
    }
}
