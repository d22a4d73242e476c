/*
 * Serializable record of one eligibility check: entry key, status, note and who checked it.
 */
using System;

namespace SchiesssportManagerW
{
    [Serializable]
    public sealed class WPEligibilityCheck
    {
        public string EntryKey { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
        public string CheckedBy { get; set; }
    }
}
