/*
 * Translates between CVErr error values and their localized text through one static table of
 * CVErr/LocalePart pairs. Text lookups go from CVErr to LocalePart to the ExcelLocale's string.
 * Parsing scans the table for the first pair whose localized text equals the input.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common;

public static class CVErrHelpers
{
    /// <summary>
    /// Omits the None pairing so callers get only parts that name real errors.
    /// </summary>
    internal static IEnumerable<LocalePart> AllLocaleParts() => Map.Where(m => m.LocalePart != LocalePart.None).Select(m => m.LocalePart);

    public static CVErr FromString(string error, ExcelLocale locale) =>
        FromString(error, locale, out _);
    
    public static CVErr FromString(string error, ExcelLocale locale, out LocalePart localePart) {
        // The comparison is exact and case-sensitive; when nothing matches, FirstOrDefault yields
        // the default tuple, so both the out part and the result are the enums' zero values.
        var match = Map.FirstOrDefault(m => locale[m.LocalePart] == error);
        localePart = match.LocalePart;
        return match.CvErr;
    }
    
    public static string AsString(this CVErr err, ExcelLocale locale) => locale[err.AsLocalePart()];

    public static LocalePart AsLocalePart(this CVErr err) =>
        Map.FirstOrDefault(m => m.CvErr == err).LocalePart;

    private static readonly (CVErr CvErr, LocalePart LocalePart)[] Map = {
        (CVErr.None, LocalePart.None),
        (CVErr.Null, LocalePart.ErrNull),
        (CVErr.Div0, LocalePart.ErrDiv0),
        (CVErr.Value, LocalePart.ErrValue),
        (CVErr.Ref, LocalePart.ErrRef),
        (CVErr.Name, LocalePart.ErrName),
        (CVErr.Num, LocalePart.ErrNum),
        (CVErr.NA, LocalePart.ErrNA),
        (CVErr.GettingData, LocalePart.ErrGettingData),
        (CVErr.Spill, LocalePart.ErrSpill),
        (CVErr.Connect, LocalePart.ErrConnect),
        (CVErr.Blocked, LocalePart.ErrBlocked),
        (CVErr.Unknown, LocalePart.ErrUnknown),
        (CVErr.Field, LocalePart.ErrField),
        (CVErr.Calc, LocalePart.ErrCalc),
    };
}
