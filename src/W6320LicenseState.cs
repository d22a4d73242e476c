/*
 * Holds the fields of one license, with a Standard factory for the state used when no valid
 * license is present.
 */
using System;
using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    internal sealed class W6320LicenseState
    {
        public bool IsValid;
        public string CustomerId = "";
        public string LicenseId = "";
        public DateTime IssuedUtc;
        public int AdditionalWorkstations;
        public string SourceText = "";

        /// <summary>
        /// Returns an invalid license with the compatibility customer id from W1703EditionConfig.
        /// It has no license id, zero additional workstations, no source text and DateTime.MinValue
        /// as its issue time.
        /// </summary>
        public static W6320LicenseState Standard()
        {
            return new W6320LicenseState
            {
                IsValid = false,
                CustomerId = W1703EditionConfig.CompatibilityCustomerId,
                LicenseId = "",
                IssuedUtc = DateTime.MinValue,
                AdditionalWorkstations = 0,
                SourceText = ""
            };
        }
    }
}
