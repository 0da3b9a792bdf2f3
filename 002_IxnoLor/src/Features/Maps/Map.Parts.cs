using System.Collections.Generic;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Maps
{
    internal partial class Map
    {
        /// <summary>
        /// The map's rectangles of one kind of cell each, in the order they were painted.
        /// </summary>
        private List<(FastRange cell, CellType cellType)> _blocks;

        private Dictionary<CellType, ExcelColor> _colors;

        /// <summary>
        /// The bounds of the painted blocks while the map is shown; null once hidden.
        /// </summary>
        public FastRange? Area { get; private set; }

        private partial class StoredFormat
        {
            private readonly ExcelColor _color;

            /// <summary>
            /// Gives the conditional format its fill back.
            /// </summary>
            public void Dispose()
            {
                if (Stored)
                {
                    _color.Apply((Excel.Interior)_formatCondition.Interior);
                }
            }
        }
    }
}
