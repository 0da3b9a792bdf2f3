using System;

namespace Lormevia.Common
{
    public static class UriUtils
    {
        /// <summary>
        /// The address as a user reads it: "https://www.example.com/" gives "www.example.com".
        /// </summary>
        public static string StripProtocol(Uri uri) => (uri.Host + uri.PathAndQuery).TrimEnd('/');
    }
}
