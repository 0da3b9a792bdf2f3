using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace IxnoLor.CustomData
{
  // The temporary colours of a workbook, kept in one custom XML part of it, a SheetData per sheet
  class WorkbookData
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const string Namespace = "https://www.lormevia.com/schemas/workbookData";

    // Case-insensitive, as Excel's sheet names
    public Dictionary<string, SheetData> Sheets { get; } = new Dictionary<string, SheetData>(StringComparer.InvariantCultureIgnoreCase);

    public bool IsEmpty()
    {
      return Sheets.Values.All(s => s.Count == 0);
    }

    public void Clear()
    {
      Sheets.Clear();
    }

    public int TotalHighlights()
    {
      return Sheets.Values.Sum(s => s.Count);
    }

    public SheetData GetOrAddSheet(string name)
    {
      if (!Sheets.TryGetValue(name, out var sheet))
      {
        sheet = new SheetData(name);
        Sheets.Add(name, sheet);
      }
      return sheet;
    }

    public static WorkbookData LoadFrom(Workbook workbook)
    {
      var result = new WorkbookData();
      var doc = workbook.CustomXMLParts.SelectByNamespace(Namespace)
        .Cast<Office.CustomXMLPart>()
        .FirstOrDefault();

      // Only the first part of this namespace is read; on a parse failure the error is logged and
      // the sheets read so far are returned.
      if (doc != null)
      {
        using (var sr = new StringReader(doc.XML))
        using (var reader = XmlReader.Create(sr))
        {
          try
          {
            result.ReadXml(reader);
          }
          catch (Exception ex)
          {
            log.Error("Failed to load workbookData xml from workbook " + workbook.Name, ex);
          }
        }
      }
      return result;
    }

    public void SaveTo(Workbook workbook)
    {
      // The old parts go first, so that saving empty data clears the stored record.
      foreach (Office.CustomXMLPart part in workbook.CustomXMLParts.SelectByNamespace(Namespace).Cast<Office.CustomXMLPart>().ToList())
      {
        part.Delete();
      }

      if (IsEmpty())
        return;

      var sb = new StringBuilder();
      using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
      {
        WriteXml(writer);
      }
      workbook.CustomXMLParts.Add(sb.ToString(), Type.Missing);
    }

    private void ReadXml(XmlReader reader)
    {
      if (!reader.IsStartElement("workbookData", Namespace))
        return;

      bool isEmpty = reader.IsEmptyElement;
      reader.ReadStartElement();
      if (isEmpty)
        return;

      while (reader.IsStartElement())
      {
        // A sheet without a name is skipped; a repeated name replaces the earlier sheet.
        if (reader.Name != "sheet" || reader.GetAttribute("name") is not { } name || name == "")
        {
          reader.Skip();
          continue;
        }
        var sheet = new SheetData(name);
        Sheets[name] = sheet;
        sheet.ReadXml(reader);
      }
      reader.ReadEndElement();
    }

    private void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("workbookData", Namespace);
      writer.WriteAttributeString("version", App.Version.ToText());
      foreach (var sheet in Sheets.Values)
      {
        // Empty sheets are not written
        if (sheet.Count > 0)
        {
          writer.WriteStartElement("sheet");
          sheet.WriteXml(writer);
          writer.WriteEndElement();
        }
      }
      writer.WriteEndElement();
    }
  }
}
