namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// NumberFormatLocal prop
    /// </summary>
    public sealed class NumberFormatProp : RangeProp
    {
        /// <summary>
        /// the local number format of a cell
        /// </summary>
        public string LocalFormat { get; set; }

        /// <summary>
        /// create a new instance of empty NumberFormatProp, for store default instances.
        /// </summary>
        public NumberFormatProp() { }


        /// <summary>
        /// creates an instance of the NumberFormatProp using the given local format.
        /// </summary>
        public NumberFormatProp(string format)
        {
            // This format is stored as given and is not checked until it is applied.
            LocalFormat = format;
        }


        public override RangeProp New() => new NumberFormatProp();


        public override RangeProp Clone() => 
            new NumberFormatProp
            {
                DerivedFrom = DerivedFrom,
                LocalFormat = LocalFormat
            };


        public override bool Equals(RangeProp other) => 
            other is NumberFormatProp other2 && LocalFormat == other2.LocalFormat;


        public override int GetHashCode() => 1527999395 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(LocalFormat);
        

        public override bool TryToDerive(FastRange range)
        {
            // NumberFormatLocal is not a string when the cells have different formats, so a mixed
            // range cannot be derived.
            if (range?.ExcelRange?.NumberFormatLocal is not string format)
                return false;

            LocalFormat = format;
            DerivedFrom = range;
            return true;
        }


        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange is not { } rng)
                throw new UnexpectedException("Range no longer accessible");

            // The local, locale-specific format is written back, so applying it under another
            // locale can read differently.
            rng.NumberFormatLocal = LocalFormat;
        }
    }
}
