/*
 * Keeps, for each sheet of an Excel workbook, a set of highlighted blocks, each mapping a
 * rectangle to its original and highlight colors, and stores them as a custom XML part inside the
 * workbook. WorkbookData holds the sheets in a case-insensitive dictionary. LoadFrom finds the
 * first custom XML part in the namespace, optionally suffixed with a custom name, and parses it
 * through ReadXml, which hands each sheet element to SheetData.ReadXml. SaveTo deletes all parts
 * in that namespace before writing a new one, and writes nothing when no sheet has highlights.
 * Equality and hash codes do not depend on dictionary order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;
using Microsoft.Office.Interop.Excel;
using Lormevia.Common;
using Office = Microsoft.Office.Core;
using Rectangle = System.Drawing.Rectangle;

#nullable enable

namespace Lormevia.Common.WorkbookData;

/// <summary>
/// Pairs the color a block had before highlighting with the color applied; record value equality
/// lets whole highlights be compared.
/// </summary>
public readonly record struct Highlight(ExcelColor OriginalColor, ExcelColor HighlightColor);

public class SheetData : IXmlSerializable, IEquatable<SheetData>
{
	public SheetData(string name)
	{
		Name = name;
		Highlights = new Dictionary<Rectangle, Highlight>();
	}

	public string Name { get; }
	public Dictionary<Rectangle, Highlight> Highlights { get; }
	public bool IsEmpty => Highlights.Count == 0;

	public bool Equals(SheetData? other)
	{
		// Except works on key/value pairs with value equality, so equal counts plus no leftover
		// pairs means both sheets hold the same rectangles with the same colors.
		return other != null && Name != null && Name.Equals(other.Name, StringComparison.InvariantCultureIgnoreCase)
			&& Highlights.Count == other.Highlights.Count && !Highlights.Except(other.Highlights).Any();
	}

	public override bool Equals(object? obj)
	{
		return obj is SheetData other && Equals(other);
	}

	#region XmlSerializable

	public XmlSchema? GetSchema()
	{
		return null;
	}

	/// <summary>
	/// Expects the reader on the sheet element, whose name attribute the caller has already read;
	/// unknown child elements are skipped rather than rejected.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		bool isEmpty = reader.IsEmptyElement;
		reader.ReadStartElement();

		if (isEmpty)
			return;

		while (reader.IsStartElement())
		{
			if (reader.Name == "highlights")
				ReadHighlights(reader);
			else // Unknown element
				reader.Skip();
		}

		reader.ReadEndElement();
	}

	void ReadHighlights(XmlReader reader)
	{
		bool isEmpty = reader.IsEmptyElement;
		reader.ReadStartElement();

		if (isEmpty)
			return;

		while (reader.IsStartElement())
		{
			// A block missing any of the r, o or h attributes is dropped without error.
			if (reader.Name == "block" && reader.MoveToAttribute("r"))
			{
				Rectangle rectangle = DrawingUtils.RectangleFromXml(reader);

				if (reader.MoveToAttribute("o"))
				{
					ExcelColor originalColor = ExcelColor.FromXml(reader);
					if (reader.MoveToAttribute("h"))
					{
						ExcelColor highlightColor = ExcelColor.FromXml(reader);
						// Indexer assignment means a repeated rectangle keeps only the last colors
						// read.
						Highlights[rectangle] = new Highlight(originalColor, highlightColor);
					}
				}
			}

			// Moves past the current block whether or not it was accepted, so the loop always
			// advances.
			reader.Skip();
		}

		reader.ReadEndElement();
	}

	public void WriteXml(XmlWriter writer)
	{
		// The caller opens and closes the sheet element; this adds only its name attribute and,
		// when there are highlights, the highlights element.
		writer.WriteAttributeString("name", Name);
		if (Highlights.Count > 0)
		{
			writer.WriteStartElement("highlights");
			foreach (var highlight in Highlights)
			{
				writer.WriteStartElement("block");
				writer.WriteStartAttribute("r");
				DrawingUtils.WriteXml(highlight.Key, writer);
				writer.WriteEndAttribute();
				writer.WriteStartAttribute("o");
				highlight.Value.OriginalColor.WriteXml(writer);
				writer.WriteEndAttribute();
				writer.WriteStartAttribute("h");
				highlight.Value.HighlightColor.WriteXml(writer);
				writer.WriteEndAttribute();

				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
	}
	#endregion

	/// <summary>
	/// https://stackoverflow.com/a/263416
	/// </summary>
	public override int GetHashCode()
	{
		unchecked // Overflow is fine, just wrap
		{
			int hash = -1449085980;
			// The name is hashed case-insensitively to agree with Equals, and highlights are
			// combined with XOR so their order does not change the result.
			hash = hash * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(Name);
			foreach (var highlight in Highlights)
			{
				hash ^= highlight.Key.GetHashCode() ^ highlight.Value.GetHashCode();
			}
			return hash;
		}
	}
}


public class WorkbookData : IEquatable<WorkbookData>
{
	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
	private const string Namespace = "https://www.lormevia.com/schemas/workbookData";

	/// <summary>
	/// Sheet lookups ignore case, so "Sheet1" and "SHEET1" share one entry.
	/// </summary>
	public Dictionary<string, SheetData> Sheets { get; } = new(StringComparer.InvariantCultureIgnoreCase);

	static string GetFullNamespace(string? customName)
	{
		// For example, customName "x" yields the base namespace plus "/x"; null or "" yields the
		// base namespace alone.
		if (!string.IsNullOrEmpty(customName))
			return Namespace + "/" + customName;
		return Namespace;
	}

	public bool IsEmpty()
	{
		// A workbook with no sheets at all also counts as empty.
		return Sheets.Values.All(s => s.IsEmpty);
	}

	public void Clear()
	{
		Sheets.Clear();
	}

	public int TotalHighlights()
	{
		return Sheets.Values.Sum(s => s.Highlights.Count);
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

	public static WorkbookData LoadFrom(Workbook workbook, string? customName=null)
	{
		var result = new WorkbookData();
		string xmlns = GetFullNamespace(customName);
		// Only the first matching part is read; any further ones are ignored.
		var doc = workbook.CustomXMLParts.SelectByNamespace(xmlns)
			.Cast<Office.CustomXMLPart>()
			.FirstOrDefault();

		if (doc != null)
		{
			using (var sr = new StringReader(doc.XML))
			using (var reader = XmlReader.Create(sr))
			{
				try
				{
					result.ReadXml(reader, xmlns);
				}
				catch (Exception ex)
				{
					// On a parse error the result keeps whatever sheets were read before the
					// failure.
					log.Error("Failed to load workbookData xml with namespace " + xmlns + " from workbook " + workbook.Name, ex);
				}
			}
		}

		return result;
	}

	public void SaveTo(Workbook workbook, string? customName=null)
	{
		string xmlns = GetFullNamespace(customName);
		// Old parts are removed before the emptiness check, so saving empty data clears what was
		// stored.
		foreach (Office.CustomXMLPart part in workbook.CustomXMLParts.SelectByNamespace(xmlns).Cast<Office.CustomXMLPart>())
		{
			part.Delete();
		}

		if (IsEmpty())
			return;

		var sb = new StringBuilder();
		using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
		{
			WriteXml(writer, xmlns);
			// Closing flushes the writer into the builder so the string passed to Add is complete.
			writer.Close();


			workbook.CustomXMLParts.Add(sb.ToString(), Type.Missing);
		}
	}

	public void ReadXml(XmlReader reader, string xmlns)
	{
		// Data stored under a different namespace or root name yields nothing.
		if (!reader.IsStartElement("workbookData", xmlns))
			return;

		bool isEmpty = reader.IsEmptyElement;
		reader.ReadStartElement();

		if (isEmpty)
			return;

		while (reader.IsStartElement())
		{
			// Sheet elements without a non-empty name are skipped; a repeated name replaces the
			// earlier sheet.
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

	public void WriteXml(XmlWriter writer, string xmlns)
	{
		writer.WriteStartElement("workbookData", xmlns);
		// The version attribute is written here but not checked by ReadXml.
		writer.WriteAttributeString("version", App.Version.ToText());
		foreach (var sheet in Sheets.Values)
		{
			if (!sheet.IsEmpty)
			{
				writer.WriteStartElement("sheet");
				sheet.WriteXml(writer);
				writer.WriteEndElement();
			}
		}
		writer.WriteEndElement();
	}

	public bool Equals(WorkbookData? other)
	{
		// Pairs compare keys with the default string equality and values through SheetData.Equals.
		return other != null && Sheets.Count == other.Sheets.Count
			&& !Sheets.Except(other.Sheets).Any();
	}

	public override bool Equals(object? obj)
	{
		return obj is WorkbookData other && Equals(other);
	}

	/// <summary>
	/// https://stackoverflow.com/a/263416
	/// </summary>
	public override int GetHashCode()
	{
		unchecked // Overflow is fine, just wrap
		{
			// XOR makes the hash independent of the order sheets are enumerated.
			int hash = -229420279;
			foreach (var sheet in Sheets)
			{
				hash ^= sheet.Key.GetHashCode() ^ sheet.Value.GetHashCode();
			}
			return hash;
		}
	}
}
