/*
 * Runs the local-network side of training synchronisation. A UDP responder answers authenticated
 * discovery probes with the TCP port, and a hand-parsed HTTP/1.1 server accepts one request per
 * connection from private IPv4 addresses. WPMTrainingServer owns both: it accepts on its own
 * thread and hands each connection to the thread pool, where Handle checks headers and body and
 * passes pair and session posts to WPMTrainingEndpoint. The endpoint gets a key from the store,
 * opens the frame, runs Pair or Commit and seals the result with the same key, so store failures
 * become status codes rather than dropped connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Authenticates and dispatches one parsed POST frame without touching the socket.
    /// </summary>
    internal sealed class WPMTrainingEndpoint
    {
        private readonly WPMTrainingStore store;
        internal WPMTrainingEndpoint(WPMTrainingStore trainingStore) { store = trainingStore; }

        /// <summary>
        /// Failures before the frame is opened get plain 404 or 401 bodies, because no verified key
        /// exists to seal them. These are an unknown route, no key or a failed Open. Once the frame
        /// is opened, every outcome, errors included, is sealed with the request's key, requestId
        /// and deviceId.
        /// </summary>
        internal WPMTrainingReply Process(string route, Dictionary<string, object> frame)
        {
            bool pair = route == "/wp-training/v1/pair";
            byte[] key = null;
            Dictionary<string, object> payload;
            try
            {
                if (!pair && route != "/wp-training/v1/sessions")
                {
                    WPMTrainingReply notFound = new WPMTrainingReply();
                    notFound.Status = 404;
                    notFound.Body = TrainingSyncCrypto.Object("error", "Trainingsvorgang fehlt.", "code", "not-found");
                    return notFound;
                }
                // The pair flag makes the store pick the pairing key instead of a device key. Any
                // exception here or in Open is reported as 401 without detail.
                key = store.AuthenticationKey(frame, pair);
                payload = TrainingSyncCrypto.Open(key, "request", "POST", route, store.ServerId, frame);
            }
            catch
            {
                // Key bytes are wiped on every exit path: here when opening failed, and in the
                // finally below after sealing.
                if (key != null) Array.Clear(key, 0, key.Length);
                WPMTrainingReply unauthorized = new WPMTrainingReply();
                unauthorized.Status = 401;
                unauthorized.Body = TrainingSyncCrypto.Object("error", "Trainingsauthentifizierung fehlgeschlagen.", "code", "unauthorized");
                return unauthorized;
            }
            try
            {
                int status = 200;
                Dictionary<string, object> body;
                try
                {
                    // Store errors are mapped by kind: TrainingSyncFailure carries its own status
                    // and code, invalid data gives 422, and anything else gives 503 with a retry
                    // message.
                    body = pair ? store.Pair(frame, payload) : store.Commit(frame, payload);
                }
                catch (TrainingSyncFailure failure)
                {
                    status = failure.HttpStatus;
                    body = TrainingSyncCrypto.Object("error", failure.Message, "code", failure.Code);
                }
                catch (System.IO.InvalidDataException)
                {
                    status = 422;
                    body = TrainingSyncCrypto.Object("error", "Trainingsdaten sind ungültig.", "code", "invalid-payload");
                }
                catch
                {
                    status = 503;
                    body = TrainingSyncCrypto.Object("error", "Trainingsdaten konnten nicht sicher gespeichert werden. Erneut versuchen.", "code", "storage-unavailable");
                }
                string requestId = TrainingSyncCrypto.Text(frame, "requestId");
                string deviceId = TrainingSyncCrypto.Text(frame, "deviceId");
                Dictionary<string, object> sealedBody = TrainingSyncCrypto.Seal(key, "response", "POST", route, store.ServerId, deviceId, requestId, body);
                return new WPMTrainingReply { Status = status, Body = sealedBody };
            }
            finally { Array.Clear(key, 0, key.Length); }
        }
    }

    internal sealed class WPMTrainingReply
    {
        internal int Status;
        internal Dictionary<string, object> Body;
    }

    /// <summary>
    /// Answers UDP discovery datagrams on a background thread, telling a device that signs its
    /// probe correctly which TCP port to use.
    /// </summary>
    internal sealed class WPMTrainingDiscovery : IDisposable
    {
        private readonly WPMTrainingStore store;
        private readonly UdpClient socket;
        private readonly int trainingPort;
        private readonly bool allowLoopback;
        private volatile bool closed;

        internal int BoundPort { get { return ((IPEndPoint)socket.Client.LocalEndPoint).Port; } }

        internal WPMTrainingDiscovery(WPMTrainingStore trainingStore, IPAddress bind, int port, int tcpPort, bool loopback)
        {
            store = trainingStore; trainingPort = tcpPort; allowLoopback = loopback;
            socket = new UdpClient(new IPEndPoint(bind, port));
            socket.Client.ReceiveBufferSize = 8192;
            socket.Client.SendTimeout = 1000;
            new Thread(Receive) { IsBackground = true, Name = "WP Trainingssuche" }.Start();
        }

        /// <summary>
        /// Loops until Dispose. A socket error while open is skipped, and a disposed socket ends
        /// the loop. Malformed, foreign or badly signed datagrams are dropped without any reply.
        /// </summary>
        private void Receive()
        {
            while (!closed)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try { datagram = socket.Receive(ref remote); }
                catch (SocketException) { if (closed) break; continue; }
                catch (ObjectDisposedException) { break; }
                byte[] key = null;
                try
                {
                    // Empty datagrams, those over 2048 bytes and those from outside private IPv4
                    // ranges are ignored before any parsing.
                    if (datagram.Length < 1 || datagram.Length > 2048 || !WPMTrainingServer.PrivateAddress(remote.Address, allowLoopback)) continue;
                    Dictionary<string, object> root = TrainingSyncCrypto.Parse(TrainingSyncCrypto.Utf8.GetString(datagram));
                    TrainingSyncCrypto.Keys(root, new string[] { "family", "protocol", "serverId", "deviceId", "challenge", "mac" });
                    string server = TrainingSyncCrypto.Text(root, "serverId");
                    string device = TrainingSyncCrypto.Text(root, "deviceId");
                    string challenge = TrainingSyncCrypto.Text(root, "challenge");
                    if (TrainingSyncCrypto.Text(root, "family") != "WP-TRAINING-DISCOVERY" ||
                        TrainingSyncCrypto.Integer(root, "protocol") != 1 ||
                        !TrainingSyncCrypto.HashText(TrainingSyncCrypto.Text(root, "mac"))) continue;
                    // The request MAC is checked with port 0, while the response MAC is computed
                    // over the real TCP port, so the advertised port is covered by it.
                    key = store.DiscoveryKey(server, device);
                    if (!TrainingSyncCrypto.Equal(TrainingSyncCrypto.DiscoveryMac(key, "request", server, device, challenge, 0), TrainingSyncCrypto.Text(root, "mac"))) continue;
                    var response = TrainingSyncCrypto.Object("family", "WP-TRAINING-DISCOVERY", "protocol", 1, "serverId", server, "deviceId", device, "challenge", challenge, "port", trainingPort, "mac", TrainingSyncCrypto.DiscoveryMac(key, "response", server, device, challenge, trainingPort));
                    byte[] output = TrainingSyncCrypto.Utf8.GetBytes(TrainingSyncCrypto.Json().Serialize(response));
                    socket.Send(output, output.Length, remote);
                }
                catch (Exception) { }
                finally { if (key != null) Array.Clear(key, 0, key.Length); }
            }
        }

        /// <summary>
        /// Setting closed before closing the socket makes the blocked Receive exit instead of
        /// retrying. Repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            socket.Close();
        }
    }

    /// <summary>
    /// Owns the TCP listener and the discovery responder; construction starts both and Dispose
    /// stops both.
    /// </summary>
    internal sealed class WPMTrainingServer : IDisposable
    {
        internal const int Port = 52110;
        internal const int DiscoveryPort = 52111;
        private readonly WPMTrainingStore store;
        private readonly WPMTrainingEndpoint endpoint;
        private readonly TcpListener listener;
        private readonly WPMTrainingDiscovery discovery;
        private readonly bool allowLoopback;
        private readonly object clientsGate = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// At most 32 requests are handled at once. Further connections are closed immediately
        /// rather than queued.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(32, 32);
        private volatile bool closed;

        internal int BoundPort { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        internal int BoundDiscoveryPort { get { return discovery.BoundPort; } }

        /// <summary>
        /// Throws unless the store is enabled. The discovery port is discoveryPort when given,
        /// otherwise 52111, or 0 (any free port) in loopback test mode. The responder is given the
        /// actually bound TCP port, so port 0 for TCP also works. If the UDP socket cannot be
        /// opened, the listener is stopped before rethrowing.
        /// </summary>
        internal WPMTrainingServer(
            WPMTrainingStore trainingStore,
            IPAddress bindAddress = null,
            int port = Port,
            bool testLoopback = false,
            int discoveryPort = -1)
        {
            if (trainingStore == null || !trainingStore.Enabled)
                throw new InvalidOperationException("Trainings-Empfang wurde nicht freigegeben.");
            store = trainingStore;
            endpoint = new WPMTrainingEndpoint(store);
            allowLoopback = testLoopback;
            listener = new TcpListener(bindAddress ?? IPAddress.Any, port);
            listener.Start(64);
            try
            {
                discovery = new WPMTrainingDiscovery(
                    store,
                    bindAddress ?? IPAddress.Any,
                    discoveryPort >= 0 ? discoveryPort : (!testLoopback ? DiscoveryPort : 0),
                    BoundPort,
                    testLoopback);
            }
            catch { listener.Stop(); throw; }
            Thread thread = new Thread(Accept) { IsBackground = true, Name = "WP Trainings-Empfang" };
            thread.Start();
        }

        internal static bool PrivateAddress(IPAddress ip, bool loopback = false)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] a = ip.GetAddressBytes();
            return a[0] == 10 ||
                (a[0] == 172 && a[1] >= 16 && a[1] <= 31) ||
                (a[0] == 192 && a[1] == 168) ||
                (loopback && a[0] == 127);
        }

        private void Accept()
        {
            while (!closed)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { if (closed) break; continue; }
                catch (ObjectDisposedException) { break; }
                // Wait(0) never blocks, so the accept loop keeps draining the backlog even when
                // every slot is busy.
                if (!slots.Wait(0)) { client.Close(); continue; }
                // The closed check and the Add share the lock with Dispose's sweep, so a client
                // accepted during shutdown is closed either here or by Dispose.
                lock (clientsGate)
                {
                    if (closed) { client.Close(); slots.Release(); break; }
                    clients.Add(client);
                }
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    // Every handler exception is swallowed. The finally always removes the client,
                    // closes it and returns its slot.
                    try { Handle(client); }
                    catch (System.IO.IOException) { }
                    catch (System.IO.InvalidDataException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    catch { }
                    finally
                    {
                        lock (clientsGate) { clients.Remove(client); }
                        client.Close(); slots.Release();
                    }
                });
            }
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response with a fixed reason phrase. Content-Length counts
        /// UTF-8 bytes, and Connection: close matches serving one request per connection.
        /// </summary>
        private static void Reply(NetworkStream stream, int status, Dictionary<string, object> value)
        {
            byte[] json = TrainingSyncCrypto.Utf8.GetBytes(TrainingSyncCrypto.Json().Serialize(value));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " Result\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + json.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(json, 0, json.Length);
        }

        /// <summary>
        /// Reads exactly one request. Bad headers, bad request lines, short bodies and I/O errors
        /// end in a best-effort 400. Other exception types propagate to Accept, which closes the
        /// connection without a reply.
        /// </summary>
        private void Handle(TcpClient client)
        {
            client.ReceiveTimeout = 10000;
            client.SendTimeout = 30000;
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    if (!PrivateAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address, allowLoopback))
                    { Reply(stream, 403, TrainingSyncCrypto.Object("error", "Privates Vereinsnetz erforderlich.", "code", "private-network-required")); return; }
                    // Headers are read one byte at a time so nothing past the blank line is
                    // consumed. matched counts how much of CRLFCRLF has been seen, and a CR that
                    // breaks the run restarts the count at 1. So \r\n\r\r\n\r\n still ends after
                    // its final \n.
                    byte[] delimiter = new byte[] { 13, 10, 13, 10 };
                    int matched = 0;
                    using (System.IO.MemoryStream headers = new System.IO.MemoryStream())
                    {
                        while (matched < delimiter.Length)
                        {
                            int value = stream.ReadByte();
                            // End of stream before the blank line, or more than 8192 header bytes,
                            // is invalid.
                            if (value < 0 || headers.Length >= 8192) throw new System.IO.InvalidDataException("HTTP-Header ungültig.");
                            headers.WriteByte((byte)value);
                            matched = value == delimiter[matched] ? matched + 1 : value == 13 ? 1 : 0;
                        }
                        string[] lines = Encoding.ASCII.GetString(headers.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        string[] request = lines[0].Split(new char[] { ' ' });
                        // Only request lines with exactly three parts, version HTTP/1.1 and no
                        // query string are accepted.
                        if (request.Length != 3 || request[2] != "HTTP/1.1" || request[1].Contains("?")) throw new System.IO.InvalidDataException("HTTP-Anfrage ungültig.");
                        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A line with no name before its colon, a repeated name (compared
                        // case-insensitively) or a 33rd header rejects the request.
                        foreach (string line in System.Linq.Enumerable.Where(System.Linq.Enumerable.Skip(lines, 1), delegate(string item) { return item.Length > 0; }))
                        { int colon = line.IndexOf(':'); if (colon < 1 || values.Count >= 32 || values.ContainsKey(line.Substring(0, colon))) throw new System.IO.InvalidDataException("HTTP-Header ungültig."); values.Add(line.Substring(0, colon), line.Substring(colon + 1).Trim()); }
                        // Requests carrying Origin, Transfer-Encoding or Expect are refused, and
                        // Host is required. Without Transfer-Encoding, the body length comes only
                        // from Content-Length.
                        if (values.ContainsKey("Origin") || values.ContainsKey("Transfer-Encoding") || values.ContainsKey("Expect") || !values.ContainsKey("Host"))
                            throw new System.IO.InvalidDataException("Native Trainingsanfrage erforderlich.");
                        string route = request[1];
                        string length;
                        int size;
                        string type;
                        // The info route is answered without a body or any authentication.
                        if (request[0] == "GET" && route == "/wp-training/v1/info")
                        { Reply(stream, 200, store.Information()); return; }
                        if (request[0] != "POST" || (route != "/wp-training/v1/pair" && route != "/wp-training/v1/sessions"))
                        { Reply(stream, 404, TrainingSyncCrypto.Object("error", "Trainingsvorgang fehlt.", "code", "not-found")); return; }
                        // Content-Length must be plain digits, with no sign or spaces, from 1 to
                        // MaximumBodyBytes, and at most 16384 for pairing. The media type before
                        // any ';' must be application/json.
                        if (!values.TryGetValue("Content-Length", out length) || !int.TryParse(length, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out size) ||
                            size < 1 || size > TrainingSyncCrypto.MaximumBodyBytes || (route.EndsWith("/pair", StringComparison.Ordinal) && size > 16384) || !values.TryGetValue("Content-Type", out type) || type.Split(';')[0].Trim() != "application/json")
                            throw new System.IO.InvalidDataException("Trainingspaket ist zu groß oder ungültig.");
                        // The body is read until exactly size bytes have arrived, and an early end
                        // of stream is invalid. It is then parsed and handed to the endpoint,
                        // whose status and body are sent back.
                        byte[] payload = new byte[size];
                        { int offset = 0; while (offset < size) { int read = stream.Read(payload, offset, size - offset); if (read == 0) throw new System.IO.InvalidDataException("Trainingspaket unvollständig."); offset += read; } var reply = endpoint.Process(route, TrainingSyncCrypto.Parse(TrainingSyncCrypto.Utf8.GetString(payload))); Reply(stream, reply.Status, reply.Body); }
                    }
                }
                catch (System.IO.IOException)
                { try { Reply(stream, 400, TrainingSyncCrypto.Object("error", "Trainingsanfrage ungültig.", "code", "bad-request")); } catch { } }
                catch (System.IO.InvalidDataException)
                { try { Reply(stream, 400, TrainingSyncCrypto.Object("error", "Trainingsanfrage ungültig.", "code", "bad-request")); } catch { } }
                catch (ArgumentException)
                { try { Reply(stream, 400, TrainingSyncCrypto.Object("error", "Trainingsanfrage ungültig.", "code", "bad-request")); } catch { } }
                catch (InvalidOperationException)
                { try { Reply(stream, 400, TrainingSyncCrypto.Object("error", "Trainingsanfrage ungültig.", "code", "bad-request")); } catch { } }
            }
        }

        /// <summary>
        /// closed is set first so the accept loop exits when Stop breaks the blocking accept. Open
        /// clients are then closed under the lock, which fails their handlers' pending I/O.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            listener.Stop();
            discovery.Dispose();
            lock (clientsGate) foreach (TcpClient client in clients) client.Close();
        }
    }
}
