/*
 * Runs a small HTTP/1.1 server on a background thread. It takes one request per TCP connection,
 * only from private IPv4 peers that send the eight-digit code. Each connection passes from Accept
 * to a thread-pool worker running Handle, which checks the peer address, reads the header, checks
 * X-W-Code and routes by method and path. A received package gets a fresh id, stored in states as
 * pending, and is handed to the received callback. The dialog then moves it with Commit, Reject or
 * Fail, and the M app's ack turns committed into acknowledged. The gate lock guards states and
 * staged, which the workers and the dialog share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SchiesssportManagerW
{
    /// <summary>
    /// LAN exchange with the M app while the 5.6 dialog is open: receives SMX packages, offers one
    /// staged return package and reports acknowledgements. HTTP/1.1 on TCP 52120, one request per
    /// connection, every request with the header X-W-Code:
    /// POST /w2520/v1/packages (SMX body) gives {"id"}; GET /w2520/v1/packages/{id} gives {"status"}
    /// (pending, committed, rejected, failed); GET /w2520/v1/return gives the staged package;
    /// POST /w2520/v1/packages/{id}/ack acknowledges the return of a committed package.
    /// </summary>
    internal sealed class W2520LanServer : IDisposable
    {
        internal const int Port = 52120;

        internal sealed class Packet
        {
            /// <summary>
            /// 32 lowercase hex digits from a Guid in "N" format; it is the key in states and the
            /// {id} in the status and ack paths.
            /// </summary>
            internal string Id;
            internal string Payload;
        }

        private readonly TcpListener listener;
        private readonly Action<Packet> received;
        private readonly bool allowLoopback;
        private readonly object gate = new object();
        /// <summary>
        /// Maps a package id to pending, committed, rejected, failed or acknowledged; ids are added
        /// only by an incoming POST and never removed while the server lives.
        /// </summary>
        private readonly Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Body served by GET /w2520/v1/return; null means nothing is staged and the route answers
        /// 404.
        /// </summary>
        private string staged;
        /// <summary>
        /// Volatile because the accept thread reads it while Dispose sets it from another thread.
        /// </summary>
        private volatile bool closed;

        internal string Address { get; private set; }
        internal string Code { get; private set; }

        /// <summary>testLoopback allows 127/8 and takes a free port instead of 52120.</summary>
        internal W2520LanServer(IPAddress bindAddress, Action<Packet> received, bool testLoopback)
        {
            // The guard runs first, so a deactivated installation throws before any socket is
            // opened.
            W2520InstallationGuard.Check();
            if (!PrivateAddress(bindAddress, testLoopback)) throw new IOException("Nur eine private IPv4-Adresse dieses PCs ist zulässig.");
            this.received = received; allowLoopback = testLoopback;
            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            // Four random bytes become a number below 100000000, written with exactly eight
            // digits: 123456789 gives 23456789, and 5 gives 00000005.
            Code = (BitConverter.ToUInt32(random, 0) % 100000000U).ToString("D8", CultureInfo.InvariantCulture);
            // Port 0 lets the system pick a free port for the loopback test.
            listener = new TcpListener(bindAddress, testLoopback ? 0 : Port);
            listener.Start(16);
            // Read back from the bound endpoint rather than from Port, so the address is right
            // when port 0 let the system choose.
            Address = "http://" + bindAddress + ":" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
            new Thread(Accept) { IsBackground = true, Name = "W2520 LAN-Austausch" }.Start();
        }

        /// <summary>Same rule as the training reception: private IPv4 only, loopback only when allowed.</summary>
        internal static bool PrivateAddress(IPAddress ip, bool loopback) { return WPMTrainingServer.PrivateAddress(ip, loopback); }

        /// <summary>
        /// Replaces any earlier staged package; null withdraws it, so the return route answers 404.
        /// </summary>
        internal void Stage(string payload) { lock (gate) staged = payload; }

        internal void Commit(string packetId) { SetState(packetId, "committed"); }

        internal void Reject(string packetId) { SetState(packetId, "rejected"); }

        internal void Fail(string packetId) { SetState(packetId, "failed"); }

        /// <summary>
        /// True only after the M app posted an ack for a committed package; false for null or
        /// unknown ids.
        /// </summary>
        internal bool Acknowledged(string packetId) { lock (gate) return packetId != null && states.ContainsKey(packetId) && states[packetId] == "acknowledged"; }

        public void Dispose()
        {
            if (closed) return;
            // Set before Stop so that the SocketException from the blocked AcceptTcpClient is read
            // as shutdown and ends the loop.
            closed = true;
            listener.Stop();
        }

        /// <summary>
        /// Null or unknown ids are ignored, so the dialog can only move packages this server
        /// received; any existing state, even acknowledged, is overwritten.
        /// </summary>
        private void SetState(string packetId, string state) { lock (gate) if (packetId != null && states.ContainsKey(packetId)) states[packetId] = state; }

        private void Accept()
        {
            while (!closed)
            {
                TcpClient client;
                // A SocketException while still open is skipped and accepting goes on; after
                // Dispose, or once the listener is disposed, the loop ends.
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { if (closed) break; continue; }
                catch (ObjectDisposedException) { break; }
                // Each connection runs on the thread pool so a slow peer does not stall accepting;
                // any exception just closes the connection without a reply, and using disposes the
                // client in every case.
                ThreadPool.QueueUserWorkItem(delegate { using (client) try { Handle(client); } catch (Exception) { } });
            }
        }

        private void Handle(TcpClient client)
        {
            client.ReceiveTimeout = 10000; client.SendTimeout = 30000;
            NetworkStream stream = client.GetStream();
            // Checked before any byte is read, so a non-private peer gets 403 without its request
            // being parsed.
            if (!PrivateAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address, allowLoopback)) { Reply(stream, 403, "{\"error\":\"private-network-required\"}"); return; }
            StringBuilder head = new StringBuilder();
            // Reads one byte at a time so nothing past the blank line is consumed and the body
            // read below starts at its first byte; a closed connection or a header over 8192
            // characters ends the request with no reply.
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 8192) return;
                head.Append((char)b);
            }
            // Empty lines are dropped, so lines[0] is the request line "METHOD PATH VERSION".
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] request = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header names compare without case; a repeated header keeps its last value, and a
            // line without a colon, or starting with one, is skipped.
            foreach (string line in lines.Skip(1)) { int colon = line.IndexOf(':'); if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
            string code;
            // The code is checked before routing, so every route, even an unknown one, needs it; a
            // request line that is not exactly three space-separated parts gets the same 403.
            if (request.Length != 3 || !headers.TryGetValue("X-W-Code", out code) || !SameCode(code)) { Reply(stream, 403, "{\"error\":\"wrong-code\"}"); return; }
            // Example: "/w2520/v1/packages/abc/ack" trims to "w2520/v1/packages/abc/ack" and
            // splits into five segments, with the id in path[3].
            string[] path = request[1].Trim('/').Split('/');
            if (request[0] == "POST" && request[1] == "/w2520/v1/packages")
            {
                string length; int size;
                // NumberStyles.None takes digits only, so "+10" or "1e3" is refused; the body must
                // be 1 to 26214400 bytes.
                if (!headers.TryGetValue("Content-Length", out length) || !int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 1 || size > 26214400) { Reply(stream, 400, "{\"error\":\"bad-request\"}"); return; }
                byte[] body = new byte[size];
                // Loops because one Read may return fewer bytes than asked; a connection that
                // closes early ends the request with no reply and no state entry.
                for (int offset = 0, read; offset < size; offset += read) if ((read = stream.Read(body, offset, size - offset)) == 0) return;
                // The decoder throws on invalid UTF-8, which closes the connection before any id
                // is stored.
                Packet packet = new Packet { Id = Guid.NewGuid().ToString("N"), Payload = new UTF8Encoding(false, true).GetString(body) };
                // Stored as pending before the callback, so the callback can already call Commit,
                // Reject or Fail on this id and SetState finds it.
                lock (gate) states[packet.Id] = "pending";
                // If the callback throws, the package is marked failed and the client gets 503
                // without learning the id.
                try { received(packet); }
                catch (Exception) { SetState(packet.Id, "failed"); Reply(stream, 503, "{\"error\":\"unavailable\"}"); return; }
                Reply(stream, 202, "{\"id\":\"" + packet.Id + "\"}");
            }
            else if (request[0] == "GET" && request[1] == "/w2520/v1/return")
            {
                // Copied under the lock and written outside it, so a slow client never holds gate.
                string payload; lock (gate) payload = staged;
                if (payload == null) Reply(stream, 404, "{\"error\":\"no-return\"}"); else Reply(stream, 200, payload);
            }
            else if (path.Length >= 4 && path[0] == "w2520" && path[1] == "v1" && path[2] == "packages")
            {
                // ack is true only for a POST to .../{id}/ack with exactly five segments.
                string state; bool ack = request[0] == "POST" && path.Length == 5 && path[4] == "ack";
                lock (gate)
                {
                    // Unknown ids, and any shape other than GET with four segments or the ack
                    // POST, clear state and give 404, so GET .../{id}/ack is 404. An ack turns
                    // committed or acknowledged into acknowledged, so a repeated ack still answers
                    // 200.
                    if (!states.TryGetValue(path[3], out state) || !(request[0] == "GET" && path.Length == 4 || ack)) state = null;
                    else if (ack && (state == "committed" || state == "acknowledged")) states[path[3]] = state = "acknowledged";
                }
                // An ack on a pending, rejected or failed package reaches 409 and leaves its state
                // unchanged.
                if (state == null) Reply(stream, 404, "{\"error\":\"not-found\"}");
                else if (ack && state != "acknowledged") Reply(stream, 409, "{\"error\":\"not-committed\"}");
                else Reply(stream, 200, "{\"status\":\"" + state + "\"}");
            }
            else Reply(stream, 404, "{\"error\":\"not-found\"}");
        }

        private bool SameCode(string code)
        {
            // Starts nonzero when the lengths differ, then ORs the XOR of every character pair
            // over the shorter length without stopping early; "12345678" against "1234567" fails
            // on length alone.
            int difference = code.Length ^ Code.Length;
            for (int i = 0; i < Math.Min(code.Length, Code.Length); i++) difference |= code[i] ^ Code[i];
            return difference == 0;
        }

        private static void Reply(NetworkStream stream, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Every reply uses the reason text "Result", gives the byte length of the UTF-8 body
            // and closes the connection.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " Result\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
        }
    }

    internal static class W2520InstallationGuard
    {
        /// <summary>Throws when this installation may not write data or start a receiver.</summary>
        internal static void Check()
        {
            // Throws InvalidOperationException with W1101LicenseWords.Inactive when
            // W1101LicenseMove.IsDeactivated is set, and returns quietly otherwise.
            if (W1101LicenseMove.IsDeactivated) throw new InvalidOperationException(W1101LicenseWords.Inactive);
        }
    }
}
