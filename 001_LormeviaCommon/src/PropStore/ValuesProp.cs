/*
 * Stores the cell values of a range as one array and writes them back. A range of the same size
 * gets the values cell for cell, and when a single cell was read its value is repeated over the
 * whole target.
 */
using System;
using System.Drawing;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore;

public sealed class ValuesProp : RangeProp, IExcelArrayHolder
{
    public ExcelArray? Data { get; set; }

    /// <summary>
    /// TryToDerive refuses ranges with more cells than this, so the store splits them into smaller
    /// pieces.
    /// </summary>
    public int MaxDataSize { get; set; } = 65536;

    /// <summary>
    /// Only a 1x1 array can be applied to a target of any size; a null Data also counts as size
    /// dependent.
    /// </summary>
    public override bool SizeDependent => Data?.Size != new Size(1, 1);

    public override RangeProp New() => new ValuesProp();
    public override RangeProp Clone() => new ValuesProp { DerivedFrom = DerivedFrom, MaxDataSize = MaxDataSize, Data = Data?.Clone() };
    /// <summary>
    /// Two props are equal when both hold no data or their arrays compare equal; DerivedFrom is not
    /// compared.
    /// </summary>
    public override bool Equals(RangeProp? other) => other is ValuesProp vp && (Data is { } d ? d.Equals(vp.Data) : vp.Data is null);

    public override int GetHashCode()
    {
        int hash = -1465386397;
        if (Data is not null)
            hash = hash * -1521134295 + Data.GetHashCode();
        return hash;
    }

    public override bool TryToDerive(FastRange? range)
    {
        var r = range?.ExcelRange;
        if (r is null || range!.Area > MaxDataSize || !range.IsValid())
            return false;

        Data = new ExcelArray(range.Rectangle.Size);
        bool readCellByCell = false;
        try
        {
            Data.ReadFromSheet(r, CellContentOptions.ValuesWithTypedDates);
        }
        catch (Exception ex)
        {
            // Only a MessageException on a range of at most 100 cells gets the cell-by-cell retry;
            // any other failure fails the derive, so the store splits the range.
            if (ex is not MessageException || range.Area > 100)
                return false;
            readCellByCell = true;
        }

        // Excel cannot read a range of union cells. Let's try reading one cell at a time.
        // It is slow but rarely wanted. At least for moderate sized ranges
        if (readCellByCell)
            for (int i = 0; i < range.Area; i++)
            {
                var fc = range.IndexToCell(i);
                // A cell's offset counts from 0 while the array is indexed from 1.
                Data[fc.Offset.Height + 1, fc.Offset.Width + 1] =
                    range.SingleCell(fc).ExcelRange!.SafeValue();
            }

        DerivedFrom = range;
        return true;
    }

    protected override void ApplyProp(FastRange range)
    {
        var r = range.ExcelRange;
        if (r is null)
            throw new UnexpectedException("Range no longer accessible");
        // Example: a stored 1x1 value of 5 applied to a 3x2 target writes 5 into all six cells,
        // while a 2x2 array applied to a 3x2 target throws.
        if (Data is null || (range.Rectangle.Size != Data.Size && Data.Size != new Size(1, 1)))
            throw new UnexpectedException("Range size doesn't match the data size.");
        var values = Data;
        if (range.Rectangle.Size != Data.Size)
        {
            values = new ExcelArray(range.Rectangle.Size);
            for (int i = 1; i <= values.Height; i++)
                for (int j = 1; j <= values.Width; j++)
                    values[i, j] = Data[1, 1];
        }

        values.WriteToSheet(r, CellContentOptions.Values);
    }
}
