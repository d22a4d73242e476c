/*
 * Defines a stored license binding and the result of a license import. Empty gives the starting
 * binding: Exists false, generation and workstation count zero, empty strings and
 * DateTime.MinValue as the latest issue time.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    internal sealed class W6320LicenseBindingState
    {
        public bool Exists;
        public long Generation;
        public string LicenseId = "";
        public int HighestAdditionalWorkstations;
        public DateTime LatestIssuedUtc;
        public string ActiveLicenseHash = "";

        public static W6320LicenseBindingState Empty()
        {
            return new W6320LicenseBindingState
            {
                Exists = false,
                Generation = 0,
                LicenseId = "",
                HighestAdditionalWorkstations = 0,
                LatestIssuedUtc = DateTime.MinValue,
                ActiveLicenseHash = ""
            };
        }
    }

    internal sealed class W6320LicenseImportResult
    {
        public bool Success;
        public bool AlreadyActive;
        public bool DowngradeRejected;
        public string Message = "";
        /// <summary>
        /// Starts as a new Standard state instead of null, so a result whose State is never
        /// assigned still reports an invalid license.
        /// </summary>
        public W6320LicenseState State = W6320LicenseState.Standard();
    }
}
