/*
 * Verifies a signed token against an RSA public key built into the method. When the signature over
 * the token's data string checks out with SHA-256, it decodes that data from Base64 and
 * deserializes the JSON into the requested type. Missing data or signature, an undecodable
 * signature, or a failed check all return null instead.
 */
using Lormevia.Common;
using log4net;
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxnoLor.Licensing
{
    internal class Crypto
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static T TokenToObject<T>(SignedData token) where T : class
        {
            if (string.IsNullOrEmpty(token.Data) || string.IsNullOrEmpty(token.Signature))
                return null;

            // The public key is rebuilt from the XML on every call, so no key object is kept
            // between calls.
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(
                @"<RSAKeyValue><Modulus>vcEplXAiYEaOczWpyqq7ZQl8T2KLeYx4RUvl3piLXAM5otD1MOh/cuwBU5UfO7J4TOV9eYHqe21N6rn4O4k//BLXU/GSb86wEHZiiRuujW4I98ggLyrGIHw8G2OSRMU/jTOZcqj5U4zDrbFcihQZDnMFAOi2B6xUevsOXYSU/vqwbzTVTDZBHzRSbznlk7+y+692p/ZnZYwI3C40XPznwFqV9JIsAG7M3KIdxi6+MOURf8h7NenJ42/7pbnhABLfyKrLLNWGVSDAnob4RQCAOaMCf4y8vR1QJmzO/yn9+iK8X8Z9gc8/FeFrg2aiaHSKrwigJwdRrO/xxZoh7agNXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
                    .UnescapeXmlString());

            byte[] signature = null;
            byte[] data = null;

            try
            {
                signature = Convert.FromBase64String(token.Signature);
                // The signature covers the UTF-8 bytes of the Base64 text itself, not the decoded
                // payload, so Data is verified before it is decoded below.
                data = Encoding.UTF8.GetBytes(token.Data);
            }
            catch (Exception ex)
            {
                // Many possible exceptions; most common probably:
                // - System.FormatException: The Base-64 format is invalid.
                log.Error("Invalid token data", ex);
            }

            var hashOID = CryptoConfig.MapNameToOID(nameof(SHA256)) ?? throw new UnexpectedException("SHA256 algorithm not accessible");

            // If either conversion above failed, VerifyData is never reached, so a malformed
            // signature is only logged and the method returns null.
            if (signature != null && data != null && key.VerifyData(data, hashOID, signature))
            {
                // Only now is Data decoded from Base64. The same string already passed
                // verification as text, so a payload that is not valid Base64 or JSON still throws
                // here.
                return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(Convert.FromBase64String(token.Data)), App.DefaultJsonOptions);
            }

            return null;
        }
    }
}
