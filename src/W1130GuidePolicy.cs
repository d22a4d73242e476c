/*
 * Reduces licence and connection flags to one guide state, testing them in a fixed priority. The
 * order is local deactivation, client-seen revocation, unfinished initialization, integrity or
 * read failure, full licence, then client connection. Example: an initialized, connected client
 * without failures gets ClientDemo; disconnected, it gets ClientWaiting.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static class W1130GuidePolicy
    {
        internal static W1130GuideState Resolve(bool initialized, bool client, bool deactivated, bool serverRevoked, bool integrityFailure, bool readFailure, bool full, bool connected)
        {
            if (deactivated) return W1130GuideState.Deactivated;
            if (client && serverRevoked) return W1130GuideState.ServerDeactivated;
            if (!initialized) return W1130GuideState.Checking;
            if (integrityFailure || readFailure) return W1130GuideState.LicenseProblem;
            if (full) return W1130GuideState.Full;
            if (client) return connected ? W1130GuideState.ClientDemo : W1130GuideState.ClientWaiting;
            return W1130GuideState.Demo;
        }
        /// <summary>
        /// Returns false for every client installation, whatever the state.
        /// </summary>
        internal static bool CanOpenLicense(W1130GuideState state, bool client) { return !client && state != W1130GuideState.ClientWaiting; }
    }
}
