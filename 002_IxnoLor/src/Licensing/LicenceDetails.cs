/*
 * Holds the fields of a token's JSON payload. Licence compares MachineId, ProductName,
 * UserWindowsName and both dates to derive a status, and reads LicenceKey to revalidate.
 */
using System;
using System.Collections.Generic;

namespace IxnoLor.Licensing
{
    public class LicenceDetails
    {
        public string LicenceId { get; set; }

        public string LicenceKey { get; set; }

        public bool IsCorporate { get; set; }

        public string ProductName { get; set; }

        public string LicenseeName { get; set; }

        public DateTime LicenceExpiryDate { get; set; }

        public string UserWindowsName { get; set; }

        public string MachineId { get; set; }

        public List<string> Admins { get; set; }

        public DateTime TokenDate { get; set; }
    }
}
