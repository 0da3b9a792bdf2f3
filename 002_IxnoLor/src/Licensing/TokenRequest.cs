/*
 * Shapes of the licence server exchange: the fields sent with a key, and a response holding a
 * signed token, an error message and a flag for a rejected key.
 */
using System;

namespace IxnoLor.Licensing
{
    public class TokenRequest
    {
        public string LicenceKey { get; set; }

        public string MachineId { get; set; }

        public string UserWindowsName { get; set; }

        public string Version { get; set; }
    }

    public class TokenResponse
    {
        public SignedData Token { get; set; }

        public string ErrorMessage { get; set; }

        public bool InvalidKey { get; set; }
    }
}
