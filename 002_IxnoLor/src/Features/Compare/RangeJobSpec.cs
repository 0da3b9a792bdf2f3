/*
 * Describes a range comparison job. The constructor fixes the left range and its workbook, and
 * CompleteWithActiveObject later reads the current Excel selection and tiles it into right-hand
 * blocks the same size as the left range. Tiling skips wholly empty rows and columns between
 * blocks and rejects selections whose remaining size is not a whole multiple of the left block.
 * The completed spec is a new copy carrying both workbooks, the block list and a bounding range
 * for each side, while the original spec stays incomplete.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace IxnoLor.Features.Compare
{
    class RangeJobSpec: JobSpec
    {
        public FastRange LeftRange { get; private set; }
        public FastRangeStore RightRanges { get; private set; }
        public Sided<FastRange> UnionRange { get; private set; }

        public override bool IsSingleCell => LeftRange.Area == 1;

        /// <summary>
        /// Only a spec returned by CompleteWithActiveObject has RightRanges, so the left-only spec
        /// built by the public constructor reports incomplete.
        /// </summary>
        public override bool IsComplete => RightRanges != null;

        public override JobType JobType => JobType.Range;

        public RangeJobSpec(FastRange leftRange)
        {
            // The display name is the inter-sheet reference text in the application's current
            // reference style; the right workbook stays unset until completion.
            var reference = leftRange.ExcelRange.GetReference(ReferenceLocation.InterSheet, App.ExcelApp.ReferenceStyle);
            ObjectName = reference.ToString();
            LeftRange = leftRange;
            Workbook = new Sided<Workbook> { Left = leftRange.Worksheet.Parent};
        }

        /// <summary>
        /// Copy constructor used by CompleteWithActiveObject, whose object initializer then sets
        /// the workbooks and ranges.
        /// </summary>
        RangeJobSpec(RangeJobSpec source) : base(source)
        {
        }

        public override bool IsValid()
        {
            if (!LeftRange.IsValid())
                return false;

            // Before completion there are no right ranges, so only the left range is checked.
            if(RightRanges != null)
                return RightRanges.All(r => r.IsValid());
            
            return true;
        }

        public override JobSpec CompleteWithActiveObject()
        {
            if (!(App.ExcelApp.Selection is Range selectedRange))
                throw new MessageException("Select a range to compare with the one selected previously.");

            var leftSize = LeftRange.Rectangle.Size;
            Rectangle rightReferencesBox = Rectangle.Empty;

            // Used-range rectangle of the selected sheet, computed with a token that can never be
            // cancelled; it bounds whole-row or whole-column selections.
            var activeSheet = ExcelSheet.SmartUsedRange(selectedRange.Worksheet,
                                 new CancellationToken()).Rectangle;

            FastRangeStore selectedRanges = new FastRangeStore(selectedRange);
            FastRangeStore rightRanges = new FastRangeStore();

            foreach (var range in selectedRanges)
            {
                //Whole row or column selection
                var boundedRange = new FastRange(Rectangle.Intersect(range.Rectangle,
                                    activeSheet), range);

                // An empty intersection means the area lies wholly outside the sheet's used range,
                // so the area's own used range is taken instead.
                if (boundedRange.Rectangle.Height == 0 ||
                    boundedRange.Rectangle.Width == 0)
                    boundedRange = range.GetUsedRange();

                if (boundedRange.Area > 100_000_000)
                    throw new MessageException("Selection too large.");

                var inflatedRectangle = boundedRange.Rectangle;

                // A single column against a one-row left block, a single row against a one-column
                // block, or a single cell is stretched from its top-left corner to at least the
                // left size; e.g. a left block 1 row by 5 columns and a 10-row column selection
                // become 5 wide by 10 tall.
                if ((inflatedRectangle.Height > 1 && inflatedRectangle.Width == 1 && leftSize.Height == 1 &&
                    leftSize.Width > 1) ||
                   (inflatedRectangle.Height == 1 && inflatedRectangle.Width > 1 && leftSize.Height > 1 &&
                    leftSize.Width == 1) ||
                   inflatedRectangle.Size == new Size(1, 1))
                    inflatedRectangle = new Rectangle(inflatedRectangle.Location,
                                            new Size(Math.Max(inflatedRectangle.Width, leftSize.Width),
                                                     Math.Max(inflatedRectangle.Height, leftSize.Height)));

                if (inflatedRectangle.Width < leftSize.Width ||
                    inflatedRectangle.Height < leftSize.Height)
                    throw new MessageException("Selection must be larger than the one selected for comparison.");

                var blockReader = new BlockReader(new FastRange(inflatedRectangle, boundedRange));

                rightReferencesBox = rightReferencesBox.IsEmpty ?
                            inflatedRectangle : Rectangle.Union(rightReferencesBox, inflatedRectangle);

                // Per-column emptiness cache for this area, null until first checked and reused
                // across every row band.
                bool?[] columnEmpty = new bool?[inflatedRectangle.Width];

                Point source = inflatedRectangle.Location;
                while (true)
                {
                    // Empty rows are skipped only when the area is taller than one block;
                    // otherwise the single band starts at the top.
                    if (inflatedRectangle.Height > leftSize.Height)
                    {
                        while (source.Y < inflatedRectangle.Bottom &&
                            blockReader.GetRow(source.Y).All(c => c.Value == null))
                            source.Y++;
                    }

                    // Landing exactly on Bottom ends this area; going past it means the last band
                    // would extend beyond the area.
                    if (source.Y == inflatedRectangle.Bottom)
                        break;
                    else if (source.Y > inflatedRectangle.Bottom)
                        throw new MessageException("Selection height, not counting any empty rows, must be a multiple " +
                                                   "of the original block height.");
                    while (true)
                    {
                        if (inflatedRectangle.Width > leftSize.Width)
                        {
                            while (source.X < inflatedRectangle.Right)
                            {
                                if (!columnEmpty[source.X - inflatedRectangle.X].HasValue)
                                    columnEmpty[source.X - inflatedRectangle.X] =
                                        blockReader.GetColumn(source.X).All(c => c.Value == null);

                                if (columnEmpty[source.X - inflatedRectangle.X] == false)
                                    break;

                                source.X++;
                            }
                        }

                        // Example: area width 7, block width 3, no empty columns: blocks start at
                        // offsets 0, 3 and 6, then X reaches offset 9, past Right, and the
                        // selection is rejected.
                        if (source.X == inflatedRectangle.Right)
                            break;
                        else if (source.X > inflatedRectangle.Right)
                            throw new MessageException("Selection width, not counting any empty columns, must be a " +
                                                              "multiple of the original block width.");

                        var block = new Rectangle(source, leftSize);

                        // Each block keeps the area's range as its source.
                        rightRanges.Add(new FastRange(block, range));

                        if (rightRanges.Count > 1000000)
                            throw new MessageException("Too many blocks of cells to compare.");

                        source.X += leftSize.Width;
                    }

                    // After a band, restart at the left edge and step down one block height.
                    source.X = inflatedRectangle.X;
                    source.Y += leftSize.Height;
                }
            }

            // Selecting exactly the left range again would compare it with itself.
            if (rightRanges.Count == 1 && rightRanges.First().Equals(LeftRange))
                throw new MessageException("Select a different range to compare with this one.");

            // The right-side union covers the bounding box of all inflated areas, built on the
            // first block's range.
            var newJobSpec = new RangeJobSpec(this)
            {
                Workbook = new Sided<Workbook>()
                {
                    Left = Workbook.Left,
                    Right = selectedRange.Worksheet.Parent
                },

                LeftRange = LeftRange,
                RightRanges = rightRanges,
                UnionRange = new Sided<FastRange>
                {
                    Left = LeftRange,
                    Right = new FastRange(rightReferencesBox, rightRanges.First())
                }
            };

            return newJobSpec;
        }
    }
}
