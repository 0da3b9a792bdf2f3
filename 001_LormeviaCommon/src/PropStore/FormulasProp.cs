using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// holds formulas
    /// </summary>
    public sealed class FormulasProp : RangeProp, IExcelArrayHolder
    {
        /// <summary>
        /// 2D ExcelArray holding the formulas
        /// </summary>
        public ExcelArray Data { get; set; }


        /// <summary>
        /// character to put in front of the strings, if any (not null)
        /// </summary>
        public string PrefixChar { get; set; }
        

        /// <summary>
        /// true to apply no formula, false to apply valued in Data
        /// </summary>
        public bool IsEmpty { get; set; }


        /// <summary>
        /// max data size (i.e. range area) for array fitting into a single cell
        /// otherwise if the range is an array formula, only the original array is captured 
        /// otherwise TryToDerive returns false.
        /// (ditto for data copying operations, but it doesn't apply to cells filling)
        /// </summary>
        public int MaxDataSize { get; set; }


        /// <summary>
        /// true if the stored formula is an array, false otherwise
        /// </summary>
        public bool IsArray { get; set; }

        /// <summary>
        /// FormulaStyle passed at construction, used to capture and restore the formulas
        /// </summary>
        public FormulaStyle FormulaStyle { get; }

        
        /// <summary>
        /// returns true if the data is null or its size is not 1x1
        /// </summary>
        public override bool SizeDependent => Data?.Size is not { } size 
            || size != new Size(1, 1);

        /// <summary>
        /// Capture and apply rely on TransitionNavigKeys being off, which affects how
        /// PrefixCharacter is read below.
        /// </summary>
        public override StateFlags RequiredExcelState => StateFlags.NoTransitionNavigKeys;

        public FormulasProp(FormulaStyle style)
        {
            // 65536 cells is the default size limit above which ranges are not captured as data.
            MaxDataSize = 65536;
            this.FormulaStyle = style;
        }


        public override RangeProp New() => new FormulasProp(this.FormulaStyle);


        public override RangeProp Clone() => 
            new FormulasProp(this.FormulaStyle)
            {
                DerivedFrom = DerivedFrom,
                MaxDataSize = MaxDataSize,
                Data = Data?.Clone(),
                IsArray = IsArray,
                PrefixChar = PrefixChar,
                IsEmpty = IsEmpty
            };


        public FormulasProp ClonePart(Rectangle part)
        {
            if (DerivedFrom == null)
                throw new InvalidOperationException("DerivedFrom must be set.");

            if (part == DerivedFrom.Rectangle)
                return (FormulasProp) Clone();

            if (!DerivedFrom.Rectangle.Contains(part))
                throw new InvalidOperationException("The requested rectangle is not part of the $DerivedFrom range.");


            var fp = new FormulasProp(this.FormulaStyle)
            {
                DerivedFrom = new FastRange(part, DerivedFrom),
                MaxDataSize = MaxDataSize,
                IsArray = IsArray,
                PrefixChar = PrefixChar,
                IsEmpty = IsEmpty
            };

            if (Data != null)
            { 
                fp.Data = new ExcelArray(part.Size);
                // The offset is taken from the source's top-left corner, so with 1-based indices a
                // part at (3,2) inside a source at (1,1) reads Data[r + 1, c + 2].
                var offset = new Point(part.Left - DerivedFrom.Rectangle.Location.X, part.Top - DerivedFrom.Rectangle.Location.Y);

                for (int r = 1; r <= part.Height; r++) 
                for (int c = 1; c <= part.Width; c++) 
                    fp.Data[r, c] = Data[r + offset.Y, c + offset.X];
            }

            return fp;
        }

        public override bool Equals(RangeProp other) =>
            other is FormulasProp other2
            && IsEmpty == other2.IsEmpty 
            && IsArray == other2.IsArray 
            && PrefixChar == other2.PrefixChar 
            && ((Data == null) == (other2.Data == null))
            && (Data == null || (IsArray ? Equals(Data[1, 1], other2.Data[1, 1]) : Data.Equals(other2.Data)));


        /// <summary>
        /// IsEmpty is not hashed; it is compared in Equals, which only makes hashes collide more,
        /// never disagree.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -1465386396;
            if (Data != null)
                hashCode = hashCode * -1521134295 + (IsArray ? (Data[1, 1]?.GetHashCode() ?? 0) : Data.GetHashCode());

            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PrefixChar);
            hashCode = hashCode * -1521134295 + IsArray.GetHashCode();
            return hashCode;
        }


        public override bool TryToDerive(FastRange range)
        {
            return TryToDerive(range, null);
        }


        public override bool TryToDerive(FastRange range, IStore<FastRange, ISheetContext> store)
        {
            if (range == null)
                return false;

            // The store's context rectangle is used when one is available, so the worksheet's used
            // range is not queried on every derive.
            var used = store?.Context?.UsedRectangle ?? range.Worksheet.UsedRectangle();

            // A range is empty if it lies outside the used area, or if it is oversized and every
            // cell is blank; CountBlank is only called when the range is oversized, which keeps it
            // off the common path.
            IsEmpty = !used.IntersectsWith(range.Rectangle) 
                || (range.Area > MaxDataSize && range.ExcelRange  is { } rngToCount 
                    && App.ExcelApp.WorksheetFunction.CountBlank(rngToCount) == range.Area);


            if (!IsEmpty)
            {
                // not empty, process the range
                if (!used.Contains(range.Rectangle) || range.Area > MaxDataSize 
                    || range.ExcelRange is not { } rng || rng.HasArray is not bool hasArray)
                {
                    // not fully contained in "used" rectangle -> return false
                    // is too big -> return false
                    // if it's a range within an array: it'll be found when analyzing its parents
                    // return false
                    return false;
                }
                
                // it's OK to use the HasArray property of the range (differently from FormatProp, where
                // the user has more or less access to it, but not here

                if (hasArray)
                {
                    IsArray = true;

                    // cannot get the $CurrentArray of protected worksheets
                    if (rng.Worksheet.ProtectContents)
                        return false;

                    var arrayRange = new FastRange(rng.CurrentArray);
                    // A selection that reaches past the array it touches is rejected here.
                    if (!arrayRange.Contains(range))
                        return false;    // see comment on hasArray condition.

                    if (store?.StoredObject is { } storeRange)
                        range = storeRange.Intersect(arrayRange) ?? throw new UnexpectedException("Cannot trim the array range.");

                    // It's a part of the original array formula.
                    var first = (Microsoft.Office.Interop.Excel.Range) rng.Cells[1, 1];
                    // Only the top-left cell's formula is read, since every cell of an array
                    // formula returns the same text.
                    var formula = (string) first.GetFormula(this.FormulaStyle);
                    Data = new ExcelArray(range.Rectangle.Size);
                    // all cells take the value from the first element of the original array
                    Data.SetAll(formula);
                }
                else
                { 
                    // regular formula
                    // PrefixChar only necessary when capturing a single normal formula
                    // and TransitionNavigKeys = false
                    // it's possible to do it also when PasteRepeat on 1 cell (see FormulasOp)
                    // However note that when TransitionNavigKeys is false there is no way
                    // to distinguish a string cell that always contain "'" from a formula.
                    // Given there is no alternative, we assume we can distinguish them: if a formula
                    // that starts with "'", we add "'" to PrefixChar: in this way it is ignored
                    // when a formula is inserted.
                    if (!App.ExcelApp.TransitionNavigKeys)
                    {
                        // Without TransitionNavigKeys, a leading apostrophe is kept apart from the
                        // formula text so it can be prefixed again when the formula is applied.
                        if (rng.PrefixCharacter as string is { } ch)
                            PrefixChar = ch;
                        else
                            return false;
                    }
                    
                    Data = new ExcelArray(range.Rectangle.Size);
                    try 
                    {
                        Data.ReadFromSheet(rng, this.FormulaStyle.CellContentOptions);
                    } 
                    catch 
                    {
                        // not implemented/supported
                        return false;
                    }
                }
            }

            DerivedFrom = range;
            return true;
        }


        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange is not { } target)
                throw new UnexpectedException("Range not longer accessible");

            if (IsEmpty)
                target.ClearContents();
            else if (IsArray)
            {
                if (Data == null || Data.Size.Height == 0 || Data.Size.Width == 0 || Data[1, 1] is not string formula)
                    throw new UnexpectedException("Data does not contain a valid array formula");
                // The formula is set once across the whole target, so the target's size sets the
                // array extent and Data's size does not.
                ExcelRange.SetArrayFormula(target, formula, this.FormulaStyle);
            }
            else
            {
                // Data must either match the target size or be 1x1; a 1x1 value is repeated into
                // every cell below.
                if (Data == null || (range.Rectangle.Size != Data.Size && Data.Size != new Size(1, 1)))
                    throw new UnexpectedException("Range size doesn't match the data size.");

                var arrayToPaste = Data;
                if (!string.IsNullOrEmpty(PrefixChar))
                {
                    arrayToPaste = new ExcelArray(Data.Size);
                    for (int r = 1; r <= arrayToPaste.Height; r++) 
                    for (int c = 1; c <= arrayToPaste.Width; c++)
                        arrayToPaste[r, c] = PrefixChar + Data[r, c]?.ToString();
                }

                if (range.Rectangle.Size != arrayToPaste.Size)
                { 
                    // any of the two is 1x1, but not both because we checked this condition before
                    var newArray = new ExcelArray(range.Rectangle.Size);
                    for (int r = 1; r <= newArray.Height; r++) 
                    for (int c = 1; c <= newArray.Width; c++)
                        newArray[r, c] = arrayToPaste[1, 1]; // if there is a single element, there is an array of 1x1
                    
                    arrayToPaste = newArray;
                }

                arrayToPaste.WriteToSheet(target, this.FormulaStyle.CellContentOptions);
            }
        }
    }
}
