/*
 * Recovers the Excel Range behind cells copied to the clipboard. The preferred path reads the OLE
 * "Link Source" format as a stream and loads a composite moniker from it. It splits that moniker
 * into a workbook moniker and an item moniker, finds the open workbook by file name, and turns the
 * item's sheet and R1C1 address into a Range. Without that format it parses Excel's DDE "Link"
 * text instead. Failures along either path surface as exceptions that the public GetRange logs and
 * turns into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common {
    public static class Clipboard {
        private const string CF_LINKSOURCE_ID = "Link Source";
        private const string CF_LINK_ID = "Link";

        public static Range GetRange() {
            try {
                // The link fallback returns null when the "Link" data is not a stream or is not
                // Excel's.
                if (!System.Windows.Forms.Clipboard.ContainsData(CF_LINKSOURCE_ID)) {
                    // Where OLE is missing (Mono) there is no link source; the DDE "Link" format Excel
                    // also puts there names the same cells.
                    return System.Windows.Forms.Clipboard.GetData(CF_LINK_ID) is System.IO.MemoryStream link ? RangeFromLink(link) : null;
                }

                // The Forms data object is cast to the COM IDataObject so the stream medium can be
                // requested directly; if the cast fails the method returns null.
                IDataObject dataObject = System.Windows.Forms.Clipboard.GetDataObject() as IDataObject;

                if (dataObject == null) {
                    return null;
                }
                return GetRange(dataObject);
            } catch (Exception ex) {
                log.Error("Cannot retrieve range copied to clipboard.", ex);
            }
            return null;
        }

        private static Range GetRange(IDataObject dataObject) {
            IStream stream = IStreamFromDataObject(CF_LINKSOURCE_ID, dataObject);
            IMoniker moniker = IMonikerFromIStream(stream);
            return RangeFromCompositeMoniker(moniker);
        }

        private static IStream IStreamFromDataObject(string formatID, IDataObject dataObject) {
            // Requests the whole content (lindex -1, no target device) of the registered clipboard
            // format, delivered as an IStream.
            FORMATETC formatetc = new FORMATETC {
                cfFormat = (short)System.Windows.Forms.DataFormats.GetFormat(formatID).Id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                ptd = new IntPtr(0),
                tymed = TYMED.TYMED_ISTREAM
            };
            dataObject.GetData(ref formatetc, out STGMEDIUM medium);
            return Marshal.GetObjectForIUnknown(medium.unionmember) as IStream ?? throw new UnexpectedException("Cannot get IStream from IDataObject.");
        }

        private static IMoniker IMonikerFromIStream(IStream iStream) {
            // Rewinds to the start (origin 0 is the beginning) so the moniker is loaded from its
            // first byte, wherever the stream position was left.
            iStream.Seek(0, 0, IntPtr.Zero);
            Guid guid = new Guid("00000000-0000-0000-C000-000000000046"); // IID_IUnknown
            if ((bool)OleAPI.OleLoadFromStream(iStream, ref guid, out object result) && result is IMoniker) {
                return (IMoniker)result;
            }
            throw new UnexpectedException("Cannot get IMoniker from IStream.");
        }

        private static Range RangeFromCompositeMoniker(IMoniker compositeMoniker) {
            List<IMoniker> list = SplitCompositeMoniker(compositeMoniker);
            // Expects exactly a workbook part followed by an item part holding the sheet and
            // address.
            if (list.Count != 2) {
                throw new ApplicationException("Invalid moniker");
            }

            OleAPI.HRESULT hr = OleAPI.CreateBindCtx(0u, out IBindCtx bindCtx);
            if (!(bool)hr || bindCtx == null) {
                throw new ApplicationException("Can't create bindctx");
            }
            list[0].GetDisplayName(bindCtx, null, out string displayName);
            bool isUri = Uri.IsWellFormedUriString(displayName, UriKind.Absolute);
            string bookName = isUri
                ? Uri.UnescapeDataString(new Uri(displayName).Segments.Last())
                : System.IO.Path.GetFileName(displayName);
            Workbook workbook = ExcelBook.Get(bookName);
            if (workbook == null) {
                log.Error($"Cannot access workbook '{bookName}' taken from {(isUri ? "URI " : "")}moniker {displayName} ");
                // When the name matches no open workbook, the file moniker is bound asking for the
                // Workbook interface, and a failed bind becomes an exception.
                Guid guid = Marshal.GenerateGuidForType(typeof(Workbook));
                list[0].BindToObject(bindCtx, null, ref guid, out object result);
                workbook = result as Workbook ?? throw new UnexpectedException("Cannot access workbook with copied cells");
            }
            return RangeFromItemMoniker(list[1], bindCtx, workbook);
        }

        private static List<IMoniker> SplitCompositeMoniker(IMoniker compositeMoniker) {
            // A non-composite moniker gives no enumerator, which is the error case below.
            compositeMoniker.Enum(fForward: true, out IEnumMoniker enumMoniker);
            if (enumMoniker != null) {
                List<IMoniker> list = new List<IMoniker>();
                IMoniker[] rgelt = new IMoniker[1];
                // Fetches one element per call until Next stops reporting success.
                while ((bool)(OleAPI.HRESULT)enumMoniker.Next(1, rgelt, IntPtr.Zero)) {
                    list.Add(rgelt[0]);
                }
                return list;
            }
            throw new ApplicationException("IMoniker is not composite");
        }

        private static Range RangeFromItemMoniker(IMoniker moniker, IBindCtx bindCtx, Workbook workbook) {
            if (moniker == null) {
                throw new ArgumentNullException(nameof(moniker));
            }
            moniker.GetDisplayName(bindCtx, null, out string displayName);
            // The display name looks like "!Sheet1!R1C1:R3C2": firstBang 0 and lastBang 7 give
            // sheet "Sheet1" and address "R1C1:R3C2". Taking the last bang lets a sheet name
            // contain "!".
            int firstBang = displayName.IndexOf('!');
            int lastBang = displayName.LastIndexOf('!');
            if (firstBang < 0 || lastBang <= firstBang) {
                throw new UnexpectedException("Invalid address moniker: " + displayName);
            }
            string sheetName = displayName.Substring(firstBang + 1, lastBang - firstBang - 1);
            Worksheet worksheet = ExcelBook.GetWorksheet(workbook, sheetName);
            if (worksheet == null) {
                throw new UnexpectedException("Invalid worksheet in moniker: " + sheetName);
            }
            string addressR1C1 = displayName.Substring(lastBang + 1, displayName.Length - lastBang - 1);
            // The address arrives in local R1C1 form and is converted to invariant A1, e.g.
            // "A1:B3", before get_Range.
            ExcelReference excelReference = new ExcelReference(addressR1C1, FormulaStyle.LocalR1C1);
            string name = excelReference.ChangeStyle(FormulaStyle.InvariantA1).Name;
            try {
                return worksheet.get_Range(name);
            } catch (Exception innerException) {
                throw new ApplicationException($"Failed to get range from moniker: display name: '{displayName}', sheet name: '{sheetName}', addressR1C1: '{addressR1C1}', addressA1: {name}", innerException);
            }
        }

        /// <summary>
        /// Excel's DDE link: "Excel", the topic "[Book.xlsx]Sheet" (the workbook's folder before it once
        /// saved) and the R1C1 address, each ended by a zero character. Another program's link gives null.
        /// </summary>
        private static Range RangeFromLink(System.IO.MemoryStream stream) {
            // The text is read in the system default code page; splitting on zeros yields "Excel",
            // the topic, the address and a trailing empty part.
            string[] parts = System.Text.Encoding.Default.GetString(stream.ToArray()).Split('\0');
            if (parts.Length < 3 || parts[0] != "Excel") {
                return null;
            }
            // For "C:\Dir\[Book.xlsx]Sheet1" the workbook name is "Book.xlsx" and the sheet is
            // everything after "]", here "Sheet1".
            int open = parts[1].IndexOf('['), close = parts[1].LastIndexOf(']');
            if (open < 0 || close < open) {
                throw new UnexpectedException("Invalid link topic: " + parts[1]);
            }
            Workbook workbook = ExcelBook.Get(parts[1].Substring(open + 1, close - open - 1))
                ?? throw new UnexpectedException("Cannot access workbook with copied cells");
            string sheetName = parts[1].Substring(close + 1);
            Worksheet worksheet = ExcelBook.GetWorksheet(workbook, sheetName)
                ?? throw new UnexpectedException("Invalid worksheet in link: " + sheetName);
            string name = new ExcelReference(parts[2], FormulaStyle.LocalR1C1).ChangeStyle(FormulaStyle.InvariantA1).Name;
            return worksheet.get_Range(name);
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
