/*
 * Keeps one sheet's saved highlights: for each HighlightProperty, a map from a cell rectangle to
 * its original and highlight colors. SetData fills the maps and Records reads them back as flat
 * tuples. WriteXml emits one element per non-empty map, named by PropertyCode and holding "block"
 * children with r, o and h attributes. ReadXml reverses this through PropertyFromCode and SetData.
 * Equality and hashing treat the name case-insensitively and each map as an unordered set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel.DataAnnotations;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;
using Lormevia.Common;

namespace IxnoLor.CustomData
{
  using RectangleColorMap = Dictionary<Rectangle, (ExcelColor original, ExcelColor highlight)>;

  // Contains the data we save for each sheet
  class SheetData : IXmlSerializable, IEquatable<SheetData>
  {
    public string Name { get; }
    /// <summary>
    /// Sums the entries of every property map, so 3 interior rectangles and 2 font rectangles give
    /// 5.
    /// </summary>
    public int Count => _highlights.Sum(d => d.Count);

    public void SetData(HighlightProperty property, Rectangle rectangle, ExcelColor originalColor, ExcelColor highlightColor)
    {
      // The indexer assignment overwrites the colors of a rectangle already stored for that
      // property instead of adding a duplicate.
      _highlights[(int)property][rectangle] = (originalColor, highlightColor);
    }
    public IEnumerable<(HighlightProperty property, Rectangle rectangle, ExcelColor original, ExcelColor highlight)> Records()
    {
      // Lazy iterator that yields properties in index order and, within each map, in the
      // dictionary's enumeration order.
      for (int i = 0; i < _highlights.Length; ++i)
      {
        var dict = _highlights[i]; // HighlightProperty
        HighlightProperty property = (HighlightProperty)i;
        foreach (var cr in dict)
          yield return (property, cr.Key, cr.Value.original, cr.Value.highlight);
      }
    }


    #region private stuff...
    /// <summary>
    /// One map per HighlightProperty, indexed by the enum's integer value; the constructor fills
    /// every slot, so no slot is null.
    /// </summary>
    private RectangleColorMap[] _highlights;

    /// <summary>
    /// Unknown element names yield null, which makes ReadXml skip that element.
    /// </summary>
    private HighlightProperty? PropertyFromCode(string code)
    {
      switch (code)
      {
        case "highlights": return HighlightProperty.Interior;
        case "fontHighlights": return HighlightProperty.Font;
        default: return null;
      }
    }
    private string PropertyCode(HighlightProperty property)
    {
      switch (property)
      {
        case HighlightProperty.Interior: return "highlights";
        case HighlightProperty.Font: return "fontHighlights";
        // Inverse of PropertyFromCode; WriteXml throws here if a map for any other property is
        // non-empty.
        default: throw new UnexpectedException($"Unsupported property: {property}");
      }
    }

    public SheetData(string name)
    {
      Name = name;
      // Every slot gets an empty map up front, so SetData and Records can index without null
      // checks.
      _highlights = new RectangleColorMap[EnumUtils.ArrayLength<HighlightProperty>()];
      for (int i = 0; i < _highlights.Length; ++i) _highlights[i] = new RectangleColorMap();
    }

    public bool Equals(SheetData other)
    {
      // A null Name never matches, even the same object. Within one map keys are unique, so equal
      // counts plus no entry of this map missing from the other (pairs compared by key and colors)
      // means the maps hold the same entries.
      return other is SheetData sd && Name != null && Name.Equals(sd.Name, StringComparison.InvariantCultureIgnoreCase) &&
        Enumerable.Range(0, _highlights.Length).All(i =>
      _highlights[i].Count == sd._highlights[i].Count && !_highlights[i].Except(sd._highlights[i]).Any());
    }

    public override bool Equals(object obj) { return obj is SheetData sd && Equals(sd); }

    #region IXmlSerializable
    public XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      bool isEmptyElement = reader.IsEmptyElement;
      // IsEmptyElement must be read before ReadStartElement moves the reader; an empty element has
      // no end tag, so ReadEndElement runs only for non-empty ones.
      reader.ReadStartElement();
      if (!isEmptyElement)
      {
        while (reader.IsStartElement())
        {
          if (PropertyFromCode(reader.Name) is HighlightProperty prop)
            ReadHighlights(reader, prop);
          else
            reader.Skip();
        }
        reader.ReadEndElement();
      }
    }
    private void ReadHighlights(XmlReader reader, HighlightProperty property)
    {
      bool isEmptyElement = reader.IsEmptyElement;
      reader.ReadStartElement();
      if (!isEmptyElement)
      {
        while (reader.IsStartElement())
        {
          // A block missing any of r, o or h adds nothing; every child, block or not, is then
          // skipped so the loop reaches the next sibling.
          if (reader.Name == "block" && reader.MoveToAttribute("r"))
          {
            Rectangle rect = DrawingUtils.RectangleFromXml(reader);
            if (reader.MoveToAttribute("o"))
            {
              ExcelColor origColor = ExcelColor.FromXml(reader);
              if (reader.MoveToAttribute("h"))
              {
                ExcelColor hiliteColor = ExcelColor.FromXml(reader);
                SetData(property, rect, origColor, hiliteColor);
              }
            }
          }
          reader.Skip();
        }
        reader.ReadEndElement();
      }
    }

    public void WriteXml(XmlWriter writer)
    {
      // The serializer opens and closes the enclosing element; ReadXml does not read this
      // attribute, since Name comes from the constructor.
      writer.WriteAttributeString("name", Name); // sheet name only
      for (int prop = 0; prop < _highlights.Length; ++prop)
      {
        RectangleColorMap dict = _highlights[prop];
        // Empty maps write nothing, and on reading they stay as the constructor created them.
        if (dict.Count > 0) // If we've saved highlights of this property
        {
          writer.WriteStartElement(PropertyCode((HighlightProperty)prop));
          foreach (KeyValuePair<Rectangle, (ExcelColor original, ExcelColor highlight)> pair in dict)
          {
            writer.WriteStartElement("block"); // rectangle
            writer.WriteStartAttribute("r");
            DrawingUtils.WriteXml(pair.Key, writer);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("o");
            pair.Value.original.WriteXml(writer);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("h");
            pair.Value.highlight.WriteXml(writer);
            writer.WriteEndAttribute();
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
        }
      }
    }
    #endregion

    public override int GetHashCode()
    {
      unchecked
      {
        int hashCode = -1449085980;
        // Map entries are combined with XOR so that their order doesn't change the hash. This
        // matches Equals, which compares the maps as sets and the names ignoring case.
        hashCode = hashCode * -1521134295 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(Name);
        foreach (RectangleColorMap map in _highlights)
        {
          foreach (KeyValuePair<Rectangle, (ExcelColor original, ExcelColor highlight)> pair in map)
          {
            hashCode ^= pair.Key.GetHashCode() ^ pair.Value.GetHashCode();
          }
        }
        return hashCode;
      }
    }


    #endregion
  }
}
