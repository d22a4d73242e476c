/*
 * Plain data holders with public fields and no behaviour: lock ownership with a UTC lease expiry,
 * a workstation tied to a licence id, and per-address connection and hello-attempt counters.
 */
using System;

namespace SchiesssportManagerW
{
    internal sealed class W6100LockInfo
    {
        public string LockKey;
        public string SessionId;
        public string ComputerName;
        public DateTime LeaseUntilUtc;
    }

    internal sealed class W6100KnownWorkstation
    {
        public string LicenseId;
        public string ComputerName;
    }

    internal sealed class W6100IpAdmissionInfo
    {
        public int ActiveConnections;
        public DateTime HelloWindowUtc;
        public int HelloAttempts;
        public DateTime LastSeenUtc;
    }
}
