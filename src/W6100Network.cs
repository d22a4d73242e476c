/*
 * Declares plain data types for the multi-user network: an enum of workstation roles, an exception
 * that carries only a message, a mutable per-session record and a message class made of public
 * get/set properties. None of these types has behaviour of its own. Other code fills them, reads
 * them and serializes them.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    internal enum W6100NetworkRole
    {
        Local,
        Server,
        Client,
        ClientConfigurationRequired,
        Unavailable
    }

    internal sealed class W6100W2StartupBlockedException : Exception
    {
        public W6100W2StartupBlockedException(string message) : base(message)
        {
        }
    }

    internal sealed class W6100SessionInfo
    {
        public string SessionId;
        public string InstallationId;
        public string LicenseId;
        public string ComputerName;
        public DateTime ConnectedUtc;
        public DateTime LastSeenUtc;
        public byte[] MessageKey;
        public long LastSequence;
        public DateTime RequestWindowUtc;
        public int RequestsInWindow;
        public DateTime LastSaveUtc;
        /// <summary>
        /// Starts as an empty list, so a new session's Notifications is never null.
        /// </summary>
        public List<string> Notifications = new List<string>();
    }

    /// <summary>
    /// One framed network message, serialized by wireSerializer (XmlSerializer).
    /// </summary>
    [Serializable]
    public sealed class W6100WireMessage
    {
        /// <summary>
        /// XmlSerializer writes each public get/set property as an element. Adding, renaming or
        /// removing a property changes the format that both ends must share.
        /// </summary>
        public string Kind { get; set; }
        public string Protocol { get; set; }
        public string ProductVersion { get; set; }
        public string InstallationId { get; set; }
        public string LicenseId { get; set; }
        public string ComputerName { get; set; }
        public string SessionId { get; set; }
        public string LockKey { get; set; }
        public string Payload { get; set; }
        public bool PayloadProtected { get; set; }
        public string Message { get; set; }
        public long Generation { get; set; }
        public bool Success { get; set; }
        public string Nonce { get; set; }
        public string CorrelationId { get; set; }
        public string ServerId { get; set; }
        public long TimestampUtcTicks { get; set; }
        public long Sequence { get; set; }
        public int RecordRevision { get; set; }
        public string Signature { get; set; }
    }
}
