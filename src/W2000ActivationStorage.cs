/*
 * Holds a mutable activation record: request bytes and creation time, sent flag and time,
 * activation time, a profile and an activated license id.
 */
using System;
using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    public sealed class W2000ActivationStorage
    {
        public int Format = 1;
        public long Revision = 0L;
        public byte[] RequestBytes = null;
        /// <summary>
        /// Without an initializer this defaults to DateTime.MinValue, like SentUtc and
        /// ActivatedUtc.
        /// </summary>
        public DateTime CreatedUtc;
        public bool Sent = false;
        public DateTime SentUtc = DateTime.MinValue;
        public DateTime ActivatedUtc = DateTime.MinValue;
        public W2000ActivationProfile Profile = new W2000ActivationProfile();
        public string ActivatedLicenseId = "";
    }
}
