/*
 * Implements the request/response wire protocol of the multi-user mode, along with server
 * discovery, admission limits and pairing-code storage. A client call goes through ClientRequest,
 * then ClientRequestCore, then Send. Send opens a TCP connection and writes one length-prefixed
 * message whose payload is AES-encrypted and whose fields are HMAC-signed. It then reads exactly
 * one reply and checks its signature, freshness, nonce echo and server id before decrypting it.
 * UDP discovery broadcasts a request and accepts only six-field replies whose port and,
 * optionally, signature match. Session, role and key state is shared under gate, per-address
 * counters under admissionGate, and client requests are serialized by clientRequestGate.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Resources;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Win32;


namespace SchiesssportManagerW {
    internal static partial class W6100MultiUser {

        /// <summary>
        /// Matching keys are copied into a list first, because removing entries from recordLocks
        /// while enumerating it would throw. Every lock whose owning session equals ownerSessionId
        /// is dropped. No lock is taken here.
        /// </summary>
        private static void ReleaseSessionLocks(string ownerSessionId) {
            foreach (string key in recordLocks.Where(x => x.Value.SessionId == ownerSessionId).Select(x => x.Key).ToList()) recordLocks.Remove(key);
        }
        /// <summary>
        /// Every session except the excluded one (compared case-insensitively) receives the text,
        /// and so does the local list.
        /// </summary>
        private static void Broadcast(string text, string excludedSession) {
            foreach (W6100SessionInfo session in sessions.Values) {
                if (String.Equals(session.SessionId, excludedSession, StringComparison.OrdinalIgnoreCase)) continue;
                while (session.Notifications.Count >= W6100MultiUser.MaximumNotificationsPerSession) session.Notifications.RemoveAt(0);
                session.Notifications.Add(text);
            }
            while (localNotifications.Count >= 200) localNotifications.RemoveAt(0);
            localNotifications.Add(text);
        }
        private static void UpdateServerStatus() {
            // A revoked server authorization takes precedence over the normal session-count text.
            if (serverAuthorizationRevoked)
                statusMessage = "W1-Lizenz deaktiviert – W2-Freigaben gesperrt.";
            else statusMessage = "W1-SERVER AKTIV · " + sessions.Count.ToString() + " von " + LicensedMaximumClients.ToString() + " W2-Arbeitsplätzen angemeldet";
        }

        /// <summary>
        /// Refreshes the status text only while this instance is serving, so client or idle status
        /// texts are not overwritten.
        /// </summary>
        private static void UpdateServerStatusIfActive() { if (activeRole == W6100NetworkRole.Server) UpdateServerStatus(); }
        /// <summary>
        /// All client requests run one at a time under clientRequestGate, so sequence numbers and
        /// transport state stay in step. Only IO, socket and timeout failures mark the transport as
        /// lost before rethrowing; EndOfStreamException counts as IO. A failed server response
        /// (InvalidOperationException) or a bad signature (InvalidDataException) does not mark it
        /// lost.
        /// </summary>
        private static W6100WireMessage ClientRequest(string kind, string lockKey, string payload) {
            lock (clientRequestGate) {
                try { return ClientRequestCore(kind, lockKey, payload); }
                catch (IOException) { MarkClientTransportLost(); throw; }
                catch (SocketException) { MarkClientTransportLost(); throw; }
                catch (TimeoutException) { MarkClientTransportLost(); throw; }
            }
        }

        private static W6100WireMessage ClientRequestCore(string kind, string lockKey, string payload) {
            string serverAddress; string serverId; string id; byte[] key; long sequence;
            // Address, ids, key and the next sequence number are snapshotted under gate, so the
            // network call below runs without holding gate. The key is cloned so a concurrent
            // disconnect that nulls clientSessionKey cannot affect this request.
            lock (gate) {
                if (activeRole != W6100NetworkRole.Client || String.IsNullOrWhiteSpace(sessionId) || !clientLease.WritesAllowed) throw new InvalidOperationException(statusMessage);
                // The sequence is incremented before sending, so every attempt gets a new number
                // even if it fails.
                serverAddress = lastServerAddress; serverId = lastServerId; id = sessionId; key = clientSessionKey == null ? null : (byte[])clientSessionKey.Clone(); sequence = ++requestSequence;
            }
            // A session key must be exactly 32 bytes; the same length rule is enforced in Send,
            // Verify, DerivePurposeKey and SignText.
            if (key == null || key.Length != 32) throw new InvalidOperationException("Sitzungsschlüssel fehlt. Bitte erneut am Server anmelden.");
            // Null lock keys and payloads become empty strings, so the signed field values match
            // on both ends.
            W6100WireMessage request = NewMessage(kind); request.SessionId = id; request.ServerId = serverId; request.Sequence = sequence; request.LockKey = lockKey ?? ""; request.Payload = payload ?? "";
            W6100WireMessage response = Send(serverAddress, request, key, serverId);
            // A reply with Success false is turned into an exception carrying the server's
            // message. The lease is marked verified only after a successful reply.
            if (!response.Success) throw new InvalidOperationException(response.Message);
            lock (gate) clientLease.MarkVerifiedConnection();
            return response;
        }
        /// <summary>
        /// Opens a fresh TCP connection for each request and exchanges exactly one request and one
        /// response over it.
        /// </summary>
        private static W6100WireMessage Send(string address, W6100WireMessage request, byte[] key, string expectedServerId) {
            if (String.IsNullOrWhiteSpace(address)) throw new InvalidOperationException("Keine Serveradresse vorhanden.");
            if (key == null || key.Length != 32) throw new InvalidOperationException("W-Netzwerkschlüssel fehlt.");
            using (TcpClient client = new TcpClient()) {
                IAsyncResult asyncConnect = client.BeginConnect(address, TcpPort, null, null);
                // Waits at most 4 seconds for the connect; on expiry a TimeoutException is thrown,
                // and ClientRequest treats it as transport loss.
                if (!asyncConnect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(4))) throw new TimeoutException("W-Server antwortet nicht.");
                // Once connected, each read and write may take up to 15 seconds before the socket
                // times out.
                client.EndConnect(asyncConnect); client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
                client.ReceiveBufferSize = BrowserBodyLimit; client.SendBufferSize = BrowserBodyLimit;
                using (NetworkStream stream = client.GetStream()) {
                    WriteWire(stream, request, key);
                    W6100WireMessage response = ReadWire(stream, MaximumResponseMessageBytes);
                    // The signature is checked first, so no field of the reply is trusted before
                    // it is authenticated.
                    if (!Verify(response, key)) throw new System.IO.InvalidDataException("Antwortsignatur des W-Servers ist ungültig.");
                    if (!IsFreshMessage(response) || !IsValidNonce(response.Nonce)) throw new System.IO.InvalidDataException("Die Antwort des W-Servers ist abgelaufen oder ungültig.");
                    // The reply must echo the request's nonce as CorrelationId (set by
                    // PrepareResponse). A valid reply that belongs to a different request is
                    // rejected.
                    if (!String.Equals(response.CorrelationId, request.Nonce, StringComparison.Ordinal)) throw new System.IO.InvalidDataException("Die Antwort gehört nicht zu dieser Anfrage.");
                    // The server id must equal the one the caller expects, so a reply signed with
                    // the same key by a different server is refused.
                    if (!String.Equals(response.ServerId, expectedServerId, StringComparison.Ordinal)) throw new System.IO.InvalidDataException("Die Identität des W-Servers stimmt nicht.");
                    // The payload is decrypted only after every check above has passed.
                    UnprotectPayload(response, key);
                    // A deactivation notice is applied only from a fully verified reply.
                    if (String.Equals(response.Kind, "LICENSE_DEACTIVATED", StringComparison.Ordinal)) ApplyVerifiedServerDeactivation(response.Message);
                    return response;
                }
            }
        }

        /// <summary>
        /// Returns the addresses of servers that answered a broadcast within about one second and
        /// records each server id in discoveredServerIds, which is cleared first. When
        /// authentication is required and no 32-byte key is present, nothing is sent and the result
        /// is empty.
        /// </summary>
        private static List<string> DiscoverServers(bool requireAuthentication) {
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byte[] key;
            lock (gate) { key = clientProtocolKey == null ? null : (byte[])clientProtocolKey.Clone(); discoveredServerIds.Clear(); }
            if (requireAuthentication && (key == null || key.Length != 32)) return new List<string>();
            try {
                using (UdpClient listener = new UdpClient()) {
                    listener.EnableBroadcast = true;
                    // Each Receive blocks at most 900 ms. The resulting SocketException ends the
                    // loop, so the total listening time stays near the 1000 ms deadline.
                    listener.Client.ReceiveTimeout = 900;
                    byte[] request = System.Text.Encoding.UTF8.GetBytes(DiscoveryRequest);
                    foreach (IPAddress address in GetBroadcastAddresses()) {
                        // A failed send to one broadcast address is ignored, so the remaining
                        // addresses are still tried.
                        try { listener.Send(request, request.Length, new IPEndPoint(address, DiscoveryPort)); } catch { }
                    }
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(1000);
                    while (DateTime.UtcNow < deadline) {
                        try {
                            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                            // The reply is split on '|': [0] protocol version, [2] computer name,
                            // [3] TCP port, [4] server id, [5] HMAC over fields 0–4 joined with
                            // '|'. Field [1] is not checked here.
                            string[] parts = System.Text.Encoding.UTF8.GetString(listener.Receive(ref remote)).Split('|');
                            if (parts.Length != 6) continue;
                            string unsigned = String.Join("|", parts.Take(5).ToArray());
                            int tcpPort;
                            // Replies with another protocol version, another TCP port or a
                            // malformed server id are skipped.
                            if (parts[0] != ProtocolVersion || !Int32.TryParse(parts[3], out tcpPort) || tcpPort != TcpPort || !IsValidServerId(parts[4])) continue;
                            // The signature is recomputed over the first five fields, so a changed
                            // name, port or id fails the comparison.
                            if (requireAuthentication && !ConstantEquals(parts[5], SignText(unsigned, key))) continue;
                            string address = remote.Address.ToString();
                            // A later reply from the same address overwrites the earlier name and
                            // server id.
                            found[address] = CleanComputerName(parts[2]);
                            lock (gate) discoveredServerIds[address] = parts[4];
                        } catch (SocketException) { break; }
                    }
                }
            } catch { }
            return found.Keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Yields the limited broadcast address first, then one directed broadcast per IPv4 address
        /// on each interface that is up. The sequence is produced lazily while the caller iterates
        /// and may contain duplicates.
        /// </summary>
        private static IEnumerable<IPAddress> GetBroadcastAddresses() {
            yield return IPAddress.Broadcast;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in interfaces) {
                if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses) {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
                    byte[] ip = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    byte[] broadcast = new byte[4];
                    for (int i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | (mask[i] ^ 255));
                    yield return new IPAddress(broadcast);
                }
            }
        }
        /// <summary>
        /// Treats loopback, 10/8, 172.16/12, 192.168/16 and link-local 169.254/16 as local. Any
        /// other IPv6 address returns false.
        /// </summary>
        private static bool IsPrivateOrLocalAddress(IPAddress address) {
            if (address == null) return false;
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
        private static void DisconnectClient(bool notifyServer) {
            // Logout is best-effort: it is sent only when notifyServer is set and this instance is
            // a client, and any error is swallowed. It is sent before gate is taken, so gate is
            // not held during network I/O.
            try { if (notifyServer && IsClient) ClientRequest("LOGOUT", "", ""); } catch { }
            lock (gate) {
                sessionId = ""; clientSessionKey = null; requestSequence = 0; clientHeldLockRevisions.Clear();
                // The role falls back only if it is still Client. Client editions go to
                // ClientConfigurationRequired, all others to Unavailable.
                if (activeRole == W6100NetworkRole.Client) activeRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.ClientConfigurationRequired : W6100NetworkRole.Unavailable;
                // On client editions, the lease and the authorization inherited from the server
                // are also dropped.
                if (W1703EditionConfig.RequiresClientRole) {
                    clientLease.MarkDisconnected();
                    W6320Activation.ClearInheritedAuthorization();
                    clientNetworkAuthorizationId = "";
                }
            }
        }
        /// <summary>
        /// Listener loops pass the epoch they started with. StopServer increments serverEpoch, so
        /// loops from an earlier start see a mismatch and end.
        /// </summary>
        private static bool IsServerEpochActive(long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch); }
        /// <summary>
        /// The listener must also still be the current instance, so a loop holding an old listener
        /// stops even after a restart.
        /// </summary>
        private static bool IsServerEpochActive(TcpListener listener, long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch) && object.ReferenceEquals(tcpListener, listener); }
        private static bool IsServerEpochActive(UdpClient listener, long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch) && object.ReferenceEquals(discoveryListener, listener); }
        private static bool IsServerEpochActiveLocked(long epoch) { return epoch == serverEpoch && !stopping && !shutdownInProgress && activeRole == W6100NetworkRole.Server; }

        /// <summary>
        /// Runs entirely under gate. The epoch is bumped before the listeners are closed, so loops
        /// woken by the close already see themselves as inactive. Errors while stopping are
        /// ignored, so the state reset below always completes.
        /// </summary>
        private static void StopServer() {
            lock (gate) {
                stopping = true;
                serverEpoch++;
                StopBrowserServerLocked();
                try { if (tcpListener != null) tcpListener.Stop(); } catch { }
                try { if (discoveryListener != null) discoveryListener.Close(); } catch { }
                // Sessions, record locks, the hello nonce cache and server data are all cleared,
                // so nothing survives into a later start.
                tcpListener = null; discoveryListener = null; sessions.Clear(); recordLocks.Clear(); recentHelloNonces.Clear(); serverData = null; activeServerLicenseId = "";
                activeRole = W6100NetworkRole.Unavailable;
                exclusiveMaintenanceActive = false;
                exclusiveMaintenanceOperation = "";
                exclusiveMaintenanceStartGeneration = 0L;
            }
        }

        /// <summary>
        /// Counts concurrent connections per remote address. An entry is created the first time an
        /// address is seen, and a connection beyond MaximumConnectionsPerAddress returns false.
        /// Each true result must be matched by ExitConnection, or the address stays counted.
        /// </summary>
        private static bool TryEnterConnection(string address) {
            if (String.IsNullOrWhiteSpace(address)) return false;
            lock (admissionGate) {
                DateTime now = DateTime.UtcNow;
                CleanupIpAdmissions(now);
                W6100IpAdmissionInfo info;
                if (!ipAdmissions.TryGetValue(address, out info)) { info = new W6100IpAdmissionInfo { HelloWindowUtc = now }; ipAdmissions.Add(address, info); }
                if (info.ActiveConnections >= MaximumConnectionsPerAddress) return false;
                info.ActiveConnections++;
                info.LastSeenUtc = now;
                return true;
            }
        }
        private static void ExitConnection(string address) {
            if (String.IsNullOrWhiteSpace(address)) return;
            lock (admissionGate) {
                W6100IpAdmissionInfo info;
                // Never drops below zero. An address with no entry is ignored.
                if (ipAdmissions.TryGetValue(address, out info)) { if (info.ActiveConnections > 0) info.ActiveConnections--; info.LastSeenUtc = DateTime.UtcNow; }
            }
        }
        /// <summary>
        /// Limits hello attempts per address within a fixed one-minute window that starts at the
        /// first attempt. With a limit of M, attempt M+1 inside that minute returns false. Rejected
        /// attempts are still counted, and the counter resets only once the window is at least one
        /// minute old.
        /// </summary>
        private static bool AllowHelloAttempt(string address) {
            if (String.IsNullOrWhiteSpace(address)) return false;
            lock (admissionGate) {
                DateTime now = DateTime.UtcNow;
                CleanupIpAdmissions(now);
                W6100IpAdmissionInfo info;
                if (!ipAdmissions.TryGetValue(address, out info)) { info = new W6100IpAdmissionInfo { HelloWindowUtc = now }; ipAdmissions.Add(address, info); }
                if (info.HelloWindowUtc == DateTime.MinValue || now - info.HelloWindowUtc >= TimeSpan.FromMinutes(1)) { info.HelloWindowUtc = now; info.HelloAttempts = 0; }
                info.HelloAttempts++;
                info.LastSeenUtc = now;
                return info.HelloAttempts <= MaximumHelloAttemptsPerMinute;
            }
        }
        /// <summary>
        /// Removes entries that have no open connection and have not been seen for more than 3
        /// minutes. Entries with active connections are kept regardless of age.
        /// </summary>
        private static void CleanupIpAdmissions(DateTime now) {
            foreach (string key in ipAdmissions.Where(x => x.Value.ActiveConnections <= 0 && now - x.Value.LastSeenUtc > TimeSpan.FromMinutes(3)).Select(x => x.Key).ToList()) ipAdmissions.Remove(key);
        }
        /// <summary>
        /// Every message gets a fresh nonce and the current UTC timestamp, which the receiver
        /// checks for freshness and replay. Client editions send their network authorization id as
        /// LicenseId; other editions send their own license id.
        /// </summary>
        private static W6100WireMessage NewMessage(string kind) {
            return new W6100WireMessage { Kind = kind, Protocol = ProtocolVersion, ProductVersion = ProductVersion,
                InstallationId = installationId, LicenseId = W1703EditionConfig.RequiresClientRole ? clientNetworkAuthorizationId : W6320ProLicense.LicenseId, ComputerName = ComputerName, Nonce = NewNonce(), TimestampUtcTicks = DateTime.UtcNow.Ticks };
        }
        private static W6100WireMessage NewResponse(bool success, string text) {
            // Responses carry the current data generation.
            W6100WireMessage m = NewMessage("RESPONSE"); m.Success = success; m.Message = text ?? ""; m.Generation = generation; return m;
        }
        /// <summary>
        /// Overwrites the header fields of a response just before it is sent. CorrelationId is set
        /// to the request's nonce, which Send requires; a null request leaves it empty. A new nonce
        /// and timestamp are set, and ServerId is derived from the server protocol key under gate.
        /// </summary>
        private static void PrepareResponse(W6100WireMessage request, W6100WireMessage response) {
            if (response == null) throw new ArgumentNullException("response");
            response.Protocol = ProtocolVersion; response.ProductVersion = ProductVersion; response.ComputerName = ComputerName;
            response.CorrelationId = request == null ? "" : request.Nonce ?? "";
            response.Nonce = NewNonce(); response.TimestampUtcTicks = DateTime.UtcNow.Ticks;
            lock (gate) {
                response.ServerId = ComputeServerId(GetServerProtocolKey());
                // SessionId is copied from the request only when the handler left it empty.
                if (String.IsNullOrWhiteSpace(response.SessionId) && request != null) response.SessionId = request.SessionId ?? "";
            }
        }
        /// <summary>
        /// Builds the lock key from trimmed ids. For example, " 7 " and "12" give
        /// "PARTICIPANT:7:12"; if either id is blank, the result is an empty string.
        /// </summary>
        private static string ParticipantLockKey(string competitionId, string participantId) {
            if (String.IsNullOrWhiteSpace(competitionId) || String.IsNullOrWhiteSpace(participantId)) return "";
            return "PARTICIPANT:" + competitionId.Trim() + ":" + participantId.Trim();
        }
        private static string CleanComputerName(string value) {
            // Keeps letters, digits, '-' and '_', up to 64 characters, so "PC 01.local" becomes
            // "PC01local". If nothing remains, the fixed fallback name is used.
            string clean = new string((value ?? "").Where(c => Char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(64).ToArray());
            return String.IsNullOrWhiteSpace(clean) ? "Unbekannter-Arbeitsplatz" : clean;
        }
        private static string SerializeData(AppData value) {
            using (MemoryStream raw = new MemoryStream()) {
                dataSerializer.Serialize(raw, value);
                // The size limit applies to the serialized bytes before Base64, which makes the
                // text about a third longer.
                if (raw.Length > MaximumDataBytes) throw new InvalidDataException("W-Datenbestand ist größer als 8 MiB.");
                return Convert.ToBase64String(raw.ToArray());
            }
        }
        private static AppData DeserializeData(string value) {
            // Invalid Base64 throws a FormatException from the conversion. Empty or oversized data
            // is rejected before deserializing.
            byte[] raw = Convert.FromBase64String(value ?? "");
            if (raw.Length == 0 || raw.Length > MaximumDataBytes) throw new InvalidDataException("W-Datenbestand ist ungültig oder größer als 8 MiB.");
            using (MemoryStream ms = new MemoryStream(raw, false)) return (AppData)dataSerializer.Deserialize(ms);
        }
        /// <summary>
        /// The payload is encrypted before signing, so the signature covers the ciphertext hash and
        /// the PayloadProtected flag, and the receiver can verify before decrypting. The frame is a
        /// 4-byte big-endian length followed by the serialized body.
        /// </summary>
        private static void WriteWire(Stream stream, W6100WireMessage value, byte[] key) {
            ProtectPayload(value, key);
            Sign(value, key);
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) { wireSerializer.Serialize(ms, value); body = ms.ToArray(); }
            // Only RESPONSE messages may use the larger response limit; every other kind is held
            // to the request limit.
            int maximum = String.Equals(value.Kind, "RESPONSE", StringComparison.Ordinal) ? MaximumResponseMessageBytes : MaximumRequestMessageBytes;
            if (body.Length == 0 || body.Length > maximum) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length));
            stream.Write(length, 0, length.Length); stream.Write(body, 0, body.Length); stream.Flush();
        }
        private static W6100WireMessage ReadWire(Stream stream, int maximumBytes) {
            // The length prefix is validated against the caller's limit before the body buffer is
            // allocated, so the allocation never exceeds maximumBytes.
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(stream, 4), 0));
            if (length <= 0 || length > maximumBytes) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            using (MemoryStream ms = new MemoryStream(ReadExactly(stream, length), false)) return (W6100WireMessage)wireSerializer.Deserialize(ms);
        }
        private static byte[] ReadExactly(Stream stream, int count) {
            byte[] result = new byte[count]; int offset = 0;
            // Read may return fewer bytes than asked, so it is repeated. A result of 0 means the
            // peer closed the connection and raises EndOfStreamException.
            while (offset < count) { int r = stream.Read(result, offset, count - offset); if (r <= 0) throw new EndOfStreamException("W-Verbindung wurde unerwartet beendet."); offset += r; }
            return result;
        }
        private static void Sign(W6100WireMessage message, byte[] key) {
            if (message != null) message.Signature = SignText(SignatureBody(message), key);
        }
        private static bool Verify(W6100WireMessage message, byte[] key) {
            if (message == null || key == null || key.Length != 32) return false;
            // Recomputes the HMAC over the received fields and compares it with ConstantEquals.
            return ConstantEquals(message.Signature, SignText(SignatureBody(message), key));
        }
        /// <summary>
        /// Joins the header fields with '|' in a fixed order and includes a SHA-256 hash of the
        /// payload instead of the payload itself. Any field that is changed or added alters the
        /// signature, so both ends must build this string the same way.
        /// </summary>
        private static string SignatureBody(W6100WireMessage message) {
            string payloadHash;
            using (SHA256 hash = SHA256.Create()) payloadHash = Convert.ToBase64String(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message.Payload ?? "")));
            return message.Kind + "|" + message.Protocol + "|" + message.ProductVersion + "|" + message.InstallationId + "|" + message.LicenseId + "|" + message.ComputerName + "|" + message.SessionId + "|" + message.LockKey + "|" + payloadHash + "|" + message.PayloadProtected + "|" + message.Message + "|" + message.Generation + "|" + message.Success + "|" + message.Nonce + "|" + message.CorrelationId + "|" + message.ServerId + "|" + message.TimestampUtcTicks + "|" + message.Sequence + "|" + message.RecordRevision;
        }

        /// <summary>
        /// Does nothing if the payload is empty or already protected, so calling it twice does not
        /// double-encrypt. A random IV is prepended to the ciphertext; a 20-byte payload becomes 16
        /// IV bytes plus 32 ciphertext bytes, or 64 Base64 characters.
        /// </summary>
        private static void ProtectPayload(W6100WireMessage message, byte[] key) {
            if (message == null || message.PayloadProtected || String.IsNullOrEmpty(message.Payload)) return;
            using (Aes aes = Aes.Create()) {
                aes.Key = DerivePurposeKey(key, "DATEN"); aes.GenerateIV(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(message.Payload);
                byte[] encrypted; using (ICryptoTransform encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] packed = new byte[aes.IV.Length + encrypted.Length];
                Buffer.BlockCopy(aes.IV, 0, packed, 0, aes.IV.Length); Buffer.BlockCopy(encrypted, 0, packed, aes.IV.Length, encrypted.Length);
                message.Payload = Convert.ToBase64String(packed); message.PayloadProtected = true;
            }
        }
        private static void UnprotectPayload(W6100WireMessage message, byte[] key) {
            if (message == null || !message.PayloadProtected || String.IsNullOrEmpty(message.Payload)) return;
            byte[] packed = Convert.FromBase64String(message.Payload);
            // At least 17 bytes are required: a 16-byte IV and at least one ciphertext byte.
            if (packed.Length < 17 || packed.Length > MaximumResponseMessageBytes) throw new InvalidDataException("Ungültiges geschütztes W-Datenpaket.");
            using (Aes aes = Aes.Create()) {
                aes.Key = DerivePurposeKey(key, "DATEN"); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[16]; Buffer.BlockCopy(packed, 0, iv, 0, iv.Length); aes.IV = iv;
                byte[] encrypted = new byte[packed.Length - iv.Length]; Buffer.BlockCopy(packed, iv.Length, encrypted, 0, encrypted.Length);
                // A wrong key or altered ciphertext normally fails PKCS7 unpadding here with a
                // CryptographicException.
                byte[] plain; using (ICryptoTransform decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                message.Payload = System.Text.Encoding.UTF8.GetString(plain); message.PayloadProtected = false;
            }
        }
        /// <summary>
        /// Derives a separate 32-byte key for each purpose string by computing an HMAC of a fixed
        /// label with the shared key. The same key with a different purpose yields an unrelated
        /// result, and 32 bytes fits AES-256.
        /// </summary>
        private static byte[] DerivePurposeKey(byte[] key, string purpose) {
            if (key == null || key.Length != 32) throw new InvalidOperationException("W-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key)) return hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|W-MEHRPLATZ-5|" + purpose));
        }
        private static string SignText(string value, byte[] key) {
            if (key == null || key.Length != 32) throw new InvalidOperationException("W-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? "")));
        }
        /// <summary>
        /// Compares every byte up to the longer length; the shorter input wraps around by modulo.
        /// The length difference is XORed into diff, so "ab" and "abab" differ even though their
        /// bytes repeat, and two empty strings are equal. Run time depends on the lengths, not on
        /// where the first mismatch occurs.
        /// </summary>
        private static bool ConstantEquals(string a, string b) {
            byte[] x = System.Text.Encoding.UTF8.GetBytes(a ?? ""), y = System.Text.Encoding.UTF8.GetBytes(b ?? "");
            int diff = x.Length ^ y.Length;
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) { byte xb = x.Length == 0 ? (byte)0 : x[i % x.Length], yb = y.Length == 0 ? (byte)0 : y[i % y.Length]; diff |= xb ^ yb; }
            return diff == 0;
        }

        /// <summary>
        /// Accepted only on client editions. The normalized code must have PairingCodeLength
        /// characters, all taken from PairingAlphabet. On any failure the method returns false with
        /// a message.
        /// </summary>
        internal static bool SetClientPairingCode(string code, out string message) {
            if (!W1703EditionConfig.RequiresClientRole) { message = "Ein Arbeitsplatz-Code wird ausschließlich auf W2 eingelesen.";
                return false; }
            string normalized = NormalizePairingCode(code);
            if (normalized.Length != PairingCodeLength || normalized.Any(c => PairingAlphabet.IndexOf(c) < 0)) { message = "Der Arbeitsplatz-Code muss aus genau 16 zulässigen Buchstaben/Ziffern bestehen."; return false; }
            try {
                if (String.IsNullOrWhiteSpace(clientPairingFile)) throw new InvalidOperationException("W-Datenordner ist noch nicht initialisiert.");
                // The protected file is written first. Only if that succeeds are the key, session
                // and server binding reset and the settings saved.
                WriteProtectedPairingFile(clientPairingFile, normalized, "ARBEITSPLATZ");
                // The role stays Unavailable until a new connection succeeds. The old session key
                // and held lock revisions become invalid because they belong to the previous
                // pairing.
                lock (gate) { clientProtocolKey = DeriveProtocolKey(normalized); clientSessionKey = null; sessionId = ""; requestSequence = 0; clientHeldLockRevisions.Clear(); lastServerAddress = ""; lastServerId = ""; configuredRole = W6100NetworkRole.Client; activeRole = W6100NetworkRole.Unavailable; settingsIntegrityFailure = false; SaveSettings(); }
                message = "Arbeitsplatz-Code sicher gespeichert."; return true;
            } catch (Exception ex) { message = "Der Arbeitsplatz-Code konnte nicht sicher gespeichert werden: " + ex.Message; return false; }
        }
        internal static void ClearClientPairingCode() {
            // Logs out while the old key is still present, then wipes the key and session state. A
            // failure to delete the file is ignored.
            DisconnectClient(true);
            lock (gate) {
                clientProtocolKey = null; clientSessionKey = null; sessionId = ""; requestSequence = 0; clientHeldLockRevisions.Clear(); lastServerAddress = ""; lastServerId = "";
                try { if (!String.IsNullOrWhiteSpace(clientPairingFile) && File.Exists(clientPairingFile)) File.Delete(clientPairingFile); } catch { }
                configuredRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Client : W6100NetworkRole.Unavailable;
                activeRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.ClientConfigurationRequired : W6100NetworkRole.Unavailable;
                settingsIntegrityFailure = false; SaveSettings();
            }
        }

        /// <summary>
        /// Does nothing once a 32-byte key and a code are loaded. An existing file that cannot be
        /// read or fails validation throws instead of being replaced.
        /// </summary>
        private static void EnsureServerPairingCode() {
            if (serverProtocolKey != null && serverProtocolKey.Length == 32 && !String.IsNullOrWhiteSpace(serverPairingCode)) return;
            string code;
            if (File.Exists(serverPairingFile)) {
                try { code = NormalizePairingCode(ReadProtectedPairingFile(serverPairingFile, "SERVER")); }
                catch (Exception ex) { throw new InvalidDataException("Der geschützte Server-Paarungscode ist beschädigt oder gehört nicht zu diesem Windows-Benutzer. Er wird nicht unbemerkt ersetzt.", ex); }
                if (code.Length != PairingCodeLength || code.Any(c => PairingAlphabet.IndexOf(c) < 0)) {
                    throw new InvalidDataException("Der geschützte Server-Paarungscode ist ungültig. Er wird nicht unbemerkt ersetzt.");
                }
            } else {
                // A missing code file together with existing workstation history is treated as an
                // error, not as a first start, so paired clients are not silently cut off by a new
                // code.
                if (File.Exists(WorkstationLedgerHighWaterPath())) throw new InvalidDataException("Der geschützte Server-Paarungscode fehlt trotz vorhandener Arbeitsplatzhistorie. Er wird nicht unbemerkt ersetzt.");
                code = GeneratePairingCode();
                WriteProtectedPairingFile(serverPairingFile, code, "SERVER");
                // Records that a new code was created during this start.
                serverPairingCreatedThisStart = true;
            }
            serverPairingCode = code;
            // The protocol key is always derived from the code just loaded or created.
            serverProtocolKey = DeriveProtocolKey(code);
        }
    }
}
