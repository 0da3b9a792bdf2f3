using System;
using System.Drawing;
using System.Xml;

namespace Lormevia.Common
{
    public static class DrawingUtils
    {
        /// <summary>
        /// Reads the four space-separated numbers WriteXml writes: x, y, width, height.
        /// </summary>
        public static Rectangle RectangleFromXml(XmlReader reader)
        {
            string[] array = (string[])reader.ReadContentAs(typeof(string[]), null);
            if (array.Length != 4)
                throw new FormatException("Invalid Rectangle XML");
            return new Rectangle(XmlConvert.ToInt32(array[0]), XmlConvert.ToInt32(array[1]), XmlConvert.ToInt32(array[2]), XmlConvert.ToInt32(array[3]));
        }

        /// <summary>
        /// The offset of a rectangle's corner from its top left: the right side for X, the bottom for Y.
        /// </summary>
        public static Size CornerOffset(Rectangle rectangle, ArrowFlags corner) =>
            new Size(corner.HasFlag(ArrowFlags.X) ? rectangle.Width - 1 : 0, corner.HasFlag(ArrowFlags.Y) ? rectangle.Height - 1 : 0);

        public static void WriteXml(Rectangle rectangle, XmlWriter writer)
        {
            writer.WriteValue(rectangle.X);
            writer.WriteWhitespace(" ");
            writer.WriteValue(rectangle.Y);
            writer.WriteWhitespace(" ");
            writer.WriteValue(rectangle.Width);
            writer.WriteWhitespace(" ");
            writer.WriteValue(rectangle.Height);
        }

        /// <summary>
        /// The number of cells (points) the rectangle covers.
        /// </summary>
        public static long Area(this Rectangle rectangle) => (long)rectangle.Width * rectangle.Height;
    }
}
