/*
 * Keeps the application's licence state as shared static fields. A signed activation token stored
 * in the registry is verified into LicenceDetails, and a status is derived by comparing machine,
 * product, user and dates. CheckActivation loads the stored token without contacting anyone.
 * CheckActivationOnServer and ValidateActivationKey ask the licence server for a fresh token by
 * key. SaveActivation writes whatever token comes back to the registry before recomputing the
 * status. Keys are looked up from the current details, then the stored activation data, then a
 * text file, then older registry values.
 */
using Lormevia.Common;
using log4net;
using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxnoLor.Licensing
{
    internal static class Licence
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string ProductName = "IxnoLor 3+";

        /// <summary>
        /// Stays NotActivated until CheckActivation or SaveActivation calls SetDetails. Status is
        /// NotActivated exactly when _details is null.
        /// </summary>
        static LicenceStatus _status = LicenceStatus.NotActivated;
        public static LicenceStatus Status => _status;

        static LicenceDetails _details;
        public static LicenceDetails Details => _details;

        /// <summary>
        /// Checks run in order: null details give NotActivated; a machine, product or user mismatch
        /// gives Invalid; a passed expiry, or one earlier than the token date, gives Expired; a
        /// token older than 28 days gives Unvalidated; otherwise Activated. Example: a 30-day-old
        /// token on the right machine and user, expiring next year, is Unvalidated.
        /// </summary>
        static void SetDetails(LicenceDetails newDetails)
        {
            LicenceStatus oldStatus = _status;

            _details = newDetails;
            _status = _details == null ? LicenceStatus.NotActivated :
                (_details.MachineId != GetMachineId(App.InstallationPath)) || _details.ProductName != ProductName
                || !Environment.UserName.Equals(_details.UserWindowsName, StringComparison.InvariantCultureIgnoreCase) ? LicenceStatus.Invalid
                : _details.LicenceExpiryDate < DateTime.UtcNow || _details.LicenceExpiryDate < _details.TokenDate ? LicenceStatus.Expired
                : _details.TokenDate < DateTime.UtcNow.AddDays(-28) ? LicenceStatus.Unvalidated
                : LicenceStatus.Activated;

            // The ribbon button is invalidated only when the status actually changes, so repeated
            // checks with the same outcome leave it alone.
            if (_status != oldStatus)
                App.Ribbon.InvalidateControl(RibbonId.LicenceButton);
        }

        /// <summary>
        /// TimeSpan.Days truncates, so 21 days and 23 hours left gives 21 and counts as expiring
        /// soon.
        /// </summary>
        public static bool ExpiresSoon
            => Status == LicenceStatus.Activated && (Details.LicenceExpiryDate - DateTime.UtcNow).Days <= 21;

        /// <summary>
        /// True during the first seven whole days after the token date; 6 days and 23 hours gives
        /// 6.
        /// </summary>
        public static bool RecentlyActivated
            => Status == LicenceStatus.Activated && (DateTime.UtcNow - Details.TokenDate).Days < 7;

        /// <summary>
        /// Uses the serial number of the volume holding the installation path. The root is the text
        /// before the first backslash plus a backslash, so "C:\\Apps\\X" gives "C:\\". The result
        /// must equal the token's MachineId, or SetDetails reports Invalid.
        /// </summary>
        public static string GetMachineId(string installationPath)
        {
            var root = installationPath.Split(new[] { '\\' })[0] + "\\";
            var volumename = new StringBuilder(261);
            var fsname = new StringBuilder(261);
            uint serialNumber, maximumComponentLength;

            if (!WinAPI.GetVolumeInformation(
                root,
                volumename, volumename.Capacity,
                out serialNumber, out maximumComponentLength, out WinAPI.FileSystemFeature flags,
                fsname, fsname.Capacity))
            {
                // A failed volume query turns the Win32 error into an exception. SetDetails and
                // GetValidLicenceResponse do not catch it here.
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // Example: a serial of 0x10 gives 0x30, which is formatted as "30" in uppercase hex.
            var serial = serialNumber * 3;

            return serial.ToString("X");
        }

        private static void SaveActivation(SignedData token)
        {
            // A null or incomplete token is replaced by empty strings, so both registry values are
            // cleared. A later CheckActivation then sees them blank and sets NotActivated.
            if (token is null || string.IsNullOrEmpty(token.Data) || string.IsNullOrEmpty(token.Signature))
            {
                log.Info("Removing licence details");
                token = new SignedData { Data = "", Signature = "" };
            }

            // The registry is written before the details are set, so the stored token and
            // in-memory state come from the same token.
            RegistryProvider.SetAppValue("Activation", token.Data);
            RegistryProvider.SetAppValue("Signature", token.Signature);
            SetDetails(Crypto.TokenToObject<LicenceDetails>(token));
        }

        public static void CheckActivation()
        {
            var data = RegistryProvider.GetAppValueLMCU("Activation") as string;
            var signature = RegistryProvider.GetAppValueLMCU("Signature") as string;

            // Blank values skip verification entirely; TokenToObject would return null for empty
            // strings anyway.
            if (string.IsNullOrWhiteSpace(data) || string.IsNullOrWhiteSpace(signature))
                SetDetails(null);
            else
            {
                var token = new SignedData
                {
                    Data = data,
                    Signature = signature
                };

                SetDetails(Crypto.TokenToObject<LicenceDetails>(token));
            }

            // Details is non-null whenever Status is not NotActivated, so reading LicenceId here
            // cannot hit null.
            log.Info(Status == LicenceStatus.NotActivated ? "Trial copy" : $"Licence ID {Details.LicenceId}: {Status}");
        }

        public static async Task CheckActivationOnServer(CancellationToken cancel)
        {
            var key = GetLocallyStoredKey();
            if (key is null)
            {
                return;
            }

            // Error dialogs are shown only if nothing was activated beforehand. An existing
            // licence is revalidated silently.
            bool showErrors = Status == LicenceStatus.NotActivated;

            try
            {
            TokenResponse res;
            do
            {
                res = await GetValidLicenceResponse(key, cancel);
                // Every response's token is saved, even a null one. A key the server rejects
                // without a token therefore clears the stored activation.
                SaveActivation(res.Token);
                // When a rejected key was checked silently, the local lookup is retried. With the
                // activation cleared, it falls through to the file and legacy registry sources.
                // The second pass runs with errors shown, so at most two requests are made.
                if (res.InvalidKey && !showErrors)
                {
                    key = GetLocallyStoredKey();
                    showErrors = key is not null;
                }
                else
                {
                    key = null;
                }
            } while (key is not null);

            // Raised only to reach the catch below, which logs it and shows it only when
            // showErrors is set.
            if (res.InvalidKey)
                throw new MessageException(res.ErrorMessage ?? "Key is invalid.");
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation and connection errors, ends here and is
                // never rethrown.
                log.ErrorFormat("Failed to validate licence: {0}", ex.Message);
                if (showErrors)
                    MessageBox.Show(App.Window, $"Failed to validate licence.\n\n{ex.Message}", "IxnoLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validates the provided key, storing new activation data if the key passed is for the current licence
        /// </summary>
        public static async Task ValidateActivationKey(string key, CancellationToken cancel)
        {
            var res = await GetValidLicenceResponse(key, cancel);

            // If the key belongs to the current licence, the response is saved at once, before any
            // check below. A rejection therefore clears the local activation before the exception
            // is thrown.
            var wasActivation = Details != null && key == Details.LicenceKey;
            if (wasActivation)
            {
                SaveActivation(res.Token);
            }

            if (res.InvalidKey)
                throw new MessageException(res.ErrorMessage ?? "Key is invalid.");

            if (res.Token is null)
                throw new MessageException("No licence details have been received.");

            // Verification failure of the received token counts as an invalid key. Machine and
            // user are not compared here; SetDetails does that when the token is saved.
            var t = Crypto.TokenToObject<LicenceDetails>(res.Token) ?? throw new MessageException("Activation key not valid");

            if (t.ProductName != ProductName)
            {
                log.Error("Received licence for a wrong product: " + t.ProductName + ". This product is IxnoLor 3+.");
                throw new MessageException("The activation key is not valid for this version of the program.");
            }

            // Same expiry rule as SetDetails. An expired licence shows its message and ends with
            // OperationCanceledException rather than a MessageException.
            if (t.LicenceExpiryDate < DateTime.UtcNow || t.LicenceExpiryDate < t.TokenDate)
            {
                log.Info($"Licence ID {t.LicenceId} expired on {t.LicenceExpiryDate:u}");
                ExpiryMessage.Show(t);
                throw new OperationCanceledException();
            }

            // A different key is stored only after it has passed the product and expiry checks, so
            // a rejected new key leaves the current activation untouched.
            if (!wasActivation)
            {
                SaveActivation(res.Token);
            }
        }

        /// <summary>
        /// Tries the sources in order and returns the first non-blank key, or null if none is
        /// found.
        /// </summary>
        private static string GetLocallyStoredKey()
        {
            string key = null;

            // 1. Current licence details
            if (Details != null)
            {
                key = Details.LicenceKey.WhiteSpaceAsNull();
            }

            // 2. Registry entry with invalid licence details
            if (key is null)
            {
                // The stored payload is decoded without checking its signature. It is used only to
                // recover the key, which the server then validates.
                if (RegistryProvider.GetAppValueLMCU("Activation") is string originalActivation &&
                    originalActivation.WhiteSpaceAsNull() is not null)
                {
                    try
                    {
                        key = JsonSerializer.Deserialize<LicenceDetails>(Encoding.UTF8.GetString(
                            Convert.FromBase64String(originalActivation)), App.DefaultJsonOptions)
                            ?.LicenceKey
                            .WhiteSpaceAsNull();

                        if (key is not null)
                        {
                            log.Info("Read key from invalid activation data");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn($"Could not get locally stored key from registry", ex);
                    }
                }
            }

            // 3. File
            if (key is null)
            {
                string path = null;
                string foundAt = null;

                // "licence.txt" is tried before "license.txt", and the first existing file wins
                // even if its content is blank.
                foreach (var f in new[] { "licence.txt", "license.txt" })
                {
                    path = System.IO.Path.Combine(App.InstallationPath, f);

                    if (System.IO.File.Exists(path))
                    {
                        key = System.IO.File.ReadAllText(path).WhiteSpaceAsNull();
                        // foundAt is cleared so the log line below reports the file path.
                        foundAt = null;
                        break;
                    }
                }

                // 4. Legacy registry entry
                if (key is null)
                    key = (RegistryProvider.GetAppValueLMCU("Licence", out foundAt) as string).WhiteSpaceAsNull();

                // The "License" spelling is tried only after "Licence" gives nothing.
                if (key is null)
                    key = (RegistryProvider.GetAppValueLMCU("License", out foundAt) as string).WhiteSpaceAsNull();

                if (key is not null)
                    log.InfoFormat("Read key from {0}", foundAt ?? path);
            }

            return key;
        }

        /// <summary>
        /// Sends the trimmed key with this machine's id, Windows user name and three-part version.
        /// A response flagged InvalidKey is returned to the caller. Any other server error message,
        /// and every other failure, reaches the caller as a MessageException.
        /// </summary>
        private static async Task<TokenResponse> GetValidLicenceResponse(string licenceKey, CancellationToken cancel)
        {
            log.Info("Validating activation key");

            var request = new TokenRequest
            {
                LicenceKey = licenceKey.Trim(),
                MachineId = GetMachineId(App.InstallationPath),
                UserWindowsName = Environment.UserName,
                Version = App.Version.ToString(3)
            };

            var uri = new UriBuilder(App.URI.LicenceToken);
            // The request travels in the query string of a GET, not in a body.
            uri.Query = request.ObjectPropertiesAsUrlQueryString();

            try
            {
                string jsonString;
                using (var client = new WebApiClient())
                {
                    var response = await client.GetAsync(uri.Uri, cancel);
                    // A non-success status throws HttpRequestException, which the general handler
                    // turns into "Could not connect to server".
                    response.EnsureSuccessStatusCode();

                    jsonString = await response.Content.ReadAsStringAsync();
                }

                // A body of JSON null deserializes to null and raises UnexpectedException. An
                // empty or malformed body makes the deserializer throw instead, which lands in the
                // general handler.
                var res = JsonSerializer.Deserialize<TokenResponse>(jsonString ?? "", App.DefaultJsonOptions) ??
                    throw new UnexpectedException("empty response received from server");

                if (!string.IsNullOrEmpty(res.ErrorMessage))
                {
                    if (res.InvalidKey)
                    {
                        log.InfoFormat("Server reported invalid key: {0}", res.ErrorMessage);
                    }
                    else
                    {
                        throw new MessageException(res.ErrorMessage);
                    }
                }

                return res;
            }
            catch (MessageException ex)
            {
                // This handler must stay ahead of the general one so server messages are rethrown
                // unchanged.
                log.ErrorFormat("Error message received from server: {0}", ex.Message);
                throw;
            }
            catch (UnexpectedException ex)
            {
                log.ErrorFormat("Unexpected exception: {0}", ex.Message);
                throw new MessageException($"Unexpected exception: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Cancellation also lands here and is reported as a connection failure.
                log.Error("Error trying to connect to server", ex);
                throw new MessageException($"Could not connect to server: {ex.Message}");
            }
        }
    }
}
