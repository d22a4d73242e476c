using System;
using System.Net;

namespace SchiesssportManagerW
{
    /// <summary>
    /// LAN exchange with the M app while the 5.6 dialog is open: receives SMX packages, offers one
    /// staged return package and reports acknowledgements.
    /// </summary>
    internal sealed class W2520LanServer : IDisposable
    {
        internal sealed class Packet
        {
            internal string Id;
            internal string Payload;
        }

        internal string Address { get; private set; }
        internal string Code { get; private set; }

        internal W2520LanServer(IPAddress bindAddress, Action<Packet> received, bool testLoopback) { throw new NotImplementedException(); }

        /// <summary>Same rule as the training reception: private IPv4 only, loopback only when allowed.</summary>
        internal static bool PrivateAddress(IPAddress ip, bool loopback) { return WPMTrainingServer.PrivateAddress(ip, loopback); }

        internal void Stage(string payload) { throw new NotImplementedException(); }

        internal void Commit(string packetId) { throw new NotImplementedException(); }

        internal void Reject(string packetId) { throw new NotImplementedException(); }

        internal void Fail(string packetId) { throw new NotImplementedException(); }

        internal bool Acknowledged(string packetId) { throw new NotImplementedException(); }

        public void Dispose() { throw new NotImplementedException(); }
    }

    internal static class W2520InstallationGuard
    {
        /// <summary>Throws when this installation may not write data or start a receiver.</summary>
        internal static void Check()
        {
            if (W1101LicenseMove.IsDeactivated) throw new InvalidOperationException(W1101LicenseWords.Inactive);
        }
    }
}
