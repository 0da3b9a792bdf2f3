/*
 * Snapshot of nine font attributes (bold, color, italic, name, size, strikethrough, subscript,
 * superscript and underline), implementing IProperty<Font>. TryToDerive reads them from an Excel
 * Font in a fixed order and returns false at the first one it cannot read as a value of the
 * expected type. Apply writes them all back. Clone copies every attribute and DerivedFrom, while
 * hashing covers the nine attributes only.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public sealed partial class ExcelFont : IProperty<Font>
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

        /// <summary>
        /// Set only when TryToDerive reads every attribute successfully.
        /// </summary>
        public Font DerivedFrom { get; set; }

        public ExcelFont New() => new ExcelFont();
        /// <summary>
        /// The explicit interface members forward to the typed New and Clone, so callers going
        /// through IProperty&lt;Font&gt; still get an ExcelFont.
        /// </summary>
        IProperty<Font> IProperty<Font>.New() => New();
        public ExcelFont Clone()
        {
            return new ExcelFont()
            {
                DerivedFrom = DerivedFrom,
                Bold = Bold,
                Color = Color,
                Italic = Italic,
                Name = Name,
                Size = Size,
                Strikethrough = Strikethrough,
                Subscript = Subscript,
                Superscript = Superscript,
                Underline = Underline
            };
        }
        IProperty<Font> IProperty<Font>.Clone() => Clone();

        public override bool Equals(object obj) => obj is ExcelFont f && Equals(f);

        /// <summary>
        /// Attributes are assigned as they are read, so a false return can leave some already
        /// overwritten while DerivedFrom keeps its previous value.
        /// </summary>
        public bool TryToDerive(Font f)
        {
            // A null font fails here, which is why later reads can use f! without a check.
            if (f?.Bold is bool bold)
            {
                Bold = bold;
            }
            else
            {
                return false;
            }
            
            // Unlike ExcelBorder, a color that cannot be read fails the whole font.
            if (ExcelColor.TryToDerive(f, out ExcelColor c))
            {
                Color = c;
            }
            else
            {
                return false;
            }

            if (f!.Italic is bool italic)
            {
                Italic = italic;
            }
            else
            {
                return false;
            }

            // Name must come back as a string and Size as a double; anything else, such as null,
            // fails derivation.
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

            // Underline arrives as an int and is cast to the enum.
            if (f.Underline is int underline)
            {
                Underline = (XlUnderlineStyle)underline;
            }
            else
            {
                return false;
            }

            DerivedFrom = f;
            return true;
        }

        /// <summary>
        /// Writes every attribute, with the color going through ExcelColor.Apply, and makes no
        /// check that the instance was derived.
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

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = 1988968993;
                hashCode = hashCode * -1521134295 + Bold.GetHashCode();
                hashCode = hashCode * -1521134295 + Color.GetHashCode();
                hashCode = hashCode * -1521134295 + Italic.GetHashCode();
                // EqualityComparer is used for Name so that a null name hashes without throwing.
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
                hashCode = hashCode * -1521134295 + Size.GetHashCode();
                hashCode = hashCode * -1521134295 + Strikethrough.GetHashCode();
                hashCode = hashCode * -1521134295 + Subscript.GetHashCode();
                hashCode = hashCode * -1521134295 + Superscript.GetHashCode();
                hashCode = hashCode * -1521134295 + Underline.GetHashCode();
                return hashCode;
            }
        }
    }
}
