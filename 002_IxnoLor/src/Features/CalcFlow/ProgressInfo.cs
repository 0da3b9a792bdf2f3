using Lormevia.Common;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// Progress of the flow analysis: what is being done, on which sheet, and how far.
    /// </summary>
    internal class ProgressInfo : ILongActionInfo, IProgressFormFactory<ProgressInfo>
    {
        public string Message { get; set; } = "";
        public string Sheet { get; set; } = "";
        public long Maximum { get; set; }
        public long Value { get; set; }
        public bool Cancellable { get; set; } = true;

        public ILongActionInfo Copy() => (ProgressInfo)MemberwiseClone();

        public ProgressForm<ProgressInfo> CreateForm() => new ProgressForm();
    }
}
