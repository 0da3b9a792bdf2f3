namespace IxnoLor.Licensing
{
    public enum LicenceStatus
    {
        NotActivated,
        Activated,
        Expired,
        Invalid,
        /// <summary>
        /// Activated, but not confirmed by the server for more than 28 days
        /// </summary>
        Unvalidated,
    }

    /// <summary>
    /// How a nag asks: Regular lets a trial user go on, RegularNoButtons makes them wait first,
    /// LicenceRequired lets only a licensed user through.
    /// </summary>
    public enum NagOption
    {
        Regular,
        RegularNoButtons,
        LicenceRequired,
    }

    /// <summary>
    /// A licence token: base64 JSON data and the maker's signature of that text.
    /// </summary>
    public class SignedData
    {
        public string Data { get; set; }

        public string Signature { get; set; }
    }
}
