/*
 * Copies the nine font attributes from an Excel Font into plain properties and writes them back to
 * another Font. Reading is all-or-nothing: TryToDerive stops at the first attribute that does not
 * come back as a single value of the expected type, which is how Characters detects a span with
 * mixed formatting.
 */
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore
{
    internal class ExcelFont : IProperty<Font>
    {
        public bool Bold { get; set; }
        public ExcelColor Color { get; set; }
        public bool Italic { get; set; }
        public string Name { get; set; }
        public double Size { get; set; }
        public bool Strikethrough { get; set; }
        public bool Subscript { get; set; }
        public bool Superscript { get; set; }
        public XlUnderlineStyle Underline { get; set; }
        public Font DerivedFrom { get; set; }

        /// <summary>
        /// On failure, the attributes read before the failing one stay assigned and DerivedFrom is
        /// not updated, so the instance is only meaningful after a true result.
        /// </summary>
        public bool TryToDerive(Font f)
        {
            if (f.Bold is bool bold)
            {
                Bold = bold;
            }
            else
            {
                return false;
            }

            // Colour is required here, unlike for borders, where an unreadable colour is skipped.
            if (ExcelColor.TryToDerive(f, out var color))
            {
                Color = color;
            }
            else
            {
                return false;
            }

            if (f.Italic is bool italic)
            {
                Italic = italic;
            }
            else
            {
                return false;
            }

            if (f.Name is string name)
            {
                Name = name;
            }
            else
            {
                return false;
            }

            if (f.Size is double size)
            {
                Size = size;
            }
            else
            {
                return false;
            }

            if (f.Strikethrough is bool strikethrough)
            {
                Strikethrough = strikethrough;
            }
            else
            {
                return false;
            }

            if (f.Subscript is bool subscript)
            {
                Subscript = subscript;
            }
            else
            {
                return false;
            }

            if (f.Superscript is bool superscript)
            {
                Superscript = superscript;
            }
            else
            {
                return false;
            }

            // Excel returns the underline style as an int, so it is matched as an int and cast
            // back to the enum.
            if (f.Underline is int underline)
            {
                Underline = (XlUnderlineStyle)underline;
            }
            else
            {
                return false;
            }

            // Set only after every attribute has been read successfully.
            DerivedFrom = f;
            return true;
        }

        /// <summary>
        /// Writes all nine attributes unconditionally, so it should only be used after a successful
        /// TryToDerive.
        /// </summary>
        public void Apply(Font f)
        {
            f.Bold = Bold;
            Color.Apply(f);
            f.Italic = Italic;
            f.Name = Name;
            f.Size = Size;
            f.Strikethrough = Strikethrough;
            f.Subscript = Subscript;
            f.Superscript = Superscript;
            f.Underline = Underline;
        }

        /// <summary>
        /// Returns an empty font, ready for TryToDerive.
        /// </summary>
        public IProperty<Font> New() => new ExcelFont();
    }
}
