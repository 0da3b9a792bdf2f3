/*
 * Converts between Excel's error cell texts, the CVErr enum and a fixed integer code for each
 * error. Text converts both ways, while the integer mapping only goes from CVErr to int.
 */
using Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
   internal static class CVErrHelpers
   {
      /// <summary>
      /// Matching is exact and case-sensitive, so "#n/a" or a text with surrounding spaces gives
      /// CVErr.None rather than an error value.
      /// </summary>
      public static CVErr FromString(string error)
      {
         switch (error)
         {
            case "#DIV/0!": return CVErr.ErrDiv0;
            case "#N/A": return CVErr.ErrNA;
            case "#NAME?": return CVErr.ErrName;
            case "#NULL!": return CVErr.ErrNull;
            case "#NUM!": return CVErr.ErrNum;
            case "#REF!": return CVErr.ErrRef;
            case "#VALUE!": return CVErr.ErrValue;
            case "#SPILL!": return CVErr.ErrSpill;
            case "#FIELD!": return CVErr.ErrField;
            default: return CVErr.None;
         }
      }

      /// <summary>
      /// Inverse of FromString for the nine listed errors. CVErr.None and any other value give an
      /// empty string, which FromString maps back to None.
      /// </summary>
      public static string AsString(this CVErr err)
      {
         switch (err)
         {
            case CVErr.ErrDiv0: return "#DIV/0!";
            case CVErr.ErrNA: return "#N/A";
            case CVErr.ErrName: return "#NAME?";
            case CVErr.ErrNull: return "#NULL!";
            case CVErr.ErrNum: return "#NUM!";
            case CVErr.ErrRef: return "#REF!";
            case CVErr.ErrValue: return "#VALUE!";
            case CVErr.ErrSpill: return "#SPILL!";
            case CVErr.ErrField: return "#FIELD!";
            default: return "";
         }
      }

      /// <summary>
      /// Returns the integer paired with each of the same nine errors; anything else gives 0.
      /// </summary>
      public static int AsInt(this CVErr err)
      {
         switch (err)
         {
            case CVErr.ErrDiv0: return -2146826281;
            case CVErr.ErrNA: return -2146826246;
            case CVErr.ErrName: return -2146826259;
            case CVErr.ErrNull: return -2146826288;
            case CVErr.ErrNum: return -2146826252;
            case CVErr.ErrRef: return -2146826265;
            case CVErr.ErrValue: return -2146826273;
            case CVErr.ErrSpill: return -2146826243;
            case CVErr.ErrField: return -2146826239;
            default: return 0;
         }
      }

   }
}
