/*
 * Runs the shared-data side of a multi-workstation setup: saving through the server or locally,
 * participant record locks, member lists, shutdown, and the server's TCP and UDP loops. In client
 * role a workstation sends its changed result rows as a SAVE_RESULTS batch and lock requests as
 * LOCK/UNLOCK through ClientRequest. In server role it changes serverData under gate, writes it
 * with W6100DataSafety.SavePair, advances generation and broadcasts a notice. ServerLoop admits
 * each connection through address, per-address and slot checks and hands it to HandleClient, which
 * reads one message, lets ProcessRequest validate and dispatch it, and writes one signed reply.
 * DiscoveryLoop answers UDP probes, and both loops stop once their listener or epoch is no longer
 * active.
 */
using System;
using static SchiesssportManagerW.W6320ProLicense;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        #region Laufzeit

        /// <summary>
        /// Saves a full data set by active role and returns the data the caller should continue
        /// with. A client sends only changed result rows the server has locked for it. A server
        /// rejects the save unless expectedGeneration matches its current generation, an optimistic
        /// concurrency check. Standalone writes directly. A configured client or server role that
        /// is not actually active refuses instead of writing a local fallback.
        /// </summary>
        internal static AppData SaveAuthoritativeData(AppData incoming, long expectedGeneration)
        {
            if (incoming == null) throw new ArgumentNullException("incoming");
            var role = ActiveRole;
            if (role == W6100NetworkRole.Client)
            {
                // The batch holds only result rows this workstation changed and holds locks for;
                // an empty batch throws before any network call.
                var updates = BuildClientResultUpdateBatch(incoming);
                if (updates.Updates.Count == 0)
                {
                    throw new InvalidOperationException("Es liegt kein geänderter, am Server gesperrter Ergebnisdatensatz vor.");
                }
                var response = ClientRequest("SAVE_RESULTS", "", SerializeResultBatch(updates));
                var saved = DeserializeData(response.Payload);
                // Generation and lock revisions are updated together under gate from the server's
                // reply, so later saves refer to the new server state.
                lock (gate) { generation = response.Generation; UpdateClientLockRevisions(saved); return saved; }
            }
            // Reached only outside client role. A settings integrity failure, a configured client
            // role, or a configured server that did not become active all block saving, so a
            // failed network start never writes to a local database.
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && role != W6100NetworkRole.Server))
            {
                throw new InvalidOperationException(StatusMessage + ". Speichern in eine lokale Ausweich-Datenbank ist gesperrt.");
            }

            lock (gate)
            {
                if (role == W6100NetworkRole.Server)
                {
                    EnsureServerDataLoaded();
                    // Example: a workstation loaded generation 100 and another saved meanwhile, so
                    // generation is now 101; the save is refused and the user must take over the
                    // server state.
                    if (expectedGeneration != generation) throw new InvalidOperationException("Der Server-Datenstand wurde inzwischen an einem Arbeitsplatz geändert. Ihre lokale Änderung wurde nicht gespeichert. Bitte den aktuellen Serverstand übernehmen und die Eingabe wiederholen.");
                    // The server stores a clone, so later edits the caller makes to its own object
                    // do not reach serverData.
                    var incomingForServer = CloneData(incoming);
                    // serverData is replaced only after SavePair returns, so a failed write leaves
                    // the in-memory server state as it was.
                    W6100DataSafety.SavePair(incomingForServer, dataFile, sharedFile);
                    serverData = incomingForServer;
                }
                else
                {
                    W6100DataSafety.SavePair(incoming, dataFile, sharedFile);
                }
                // Generation grows by at least one and is lifted to the current UTC tick count
                // when that is larger. Example: a generation of 5 becomes roughly the current tick
                // value, while a generation already ahead of the clock simply becomes generation +
                // 1.
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (role == W6100NetworkRole.Server) Broadcast("Datenstand wurde am Server aktualisiert.", "");
                // The server returns a clone so the caller cannot change serverData through the
                // result; standalone returns the caller's own object.
                return role == W6100NetworkRole.Server ? CloneData(serverData) : incoming;
            }
        }

        /// <summary>
        /// Replaces only the master-data sections (clubs, members, custom disciplines,
        /// organizations, memberships, club directory, demo groups, settings) and keeps every other
        /// section as currently stored. It has no client path: a configured client role throws, as
        /// does a configured server that is not active, or a settings integrity failure.
        /// </summary>
        internal static void SaveSharedDataSections(AppData incoming)
        {
            if (incoming == null) throw new ArgumentNullException("incoming");
            // Cloned before taking gate, so the copied sections are detached from the caller's
            // object.
            var incomingScope = CloneData(incoming);
            lock (gate)
            {
                if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && activeRole != W6100NetworkRole.Server)) throw new InvalidOperationException(StatusMessage + ". Stammdaten werden nicht in eine lokale Ausweich-Datenbank geschrieben.");
                AppData current;
                if (IsServer)
                {
                    EnsureServerDataLoaded();
                    // Working on a clone means a failed SavePair leaves serverData unchanged.
                    current = CloneData(serverData);
                }
                else
                {
                    // Standalone reads the stored pair first so the sections not copied below keep
                    // their persisted values.
                    current = W6100DataSafety.LoadPair(dataFile, sharedFile);
                }
                current.Clubs = incomingScope.Clubs;
                current.Members = incomingScope.Members;
                current.CustomDisciplines = incomingScope.CustomDisciplines;
                current.Organizations = incomingScope.Organizations;
                current.Memberships = incomingScope.Memberships;
                current.ClubDirectory = incomingScope.ClubDirectory;
                current.DemoGroups = incomingScope.DemoGroups;
                current.Settings = incomingScope.Settings;
                W6100DataSafety.SavePair(current, dataFile, sharedFile);
                if (IsServer) serverData = current;
                // Same generation rule as in SaveAuthoritativeData, so readers comparing
                // generations, such as TryGetNewerData, see the change.
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (IsServer) Broadcast("Stammdaten wurden am Server aktualisiert.", "");
            }
        }

        /// <summary>
        /// Loads the authoritative data only when KnownGeneration is newer than the caller's value.
        /// Example: known 200 and caller 200 returns false without loading; known 201 triggers a
        /// load.
        /// </summary>
        internal static bool TryGetNewerData(long knownGeneration, out AppData result)
        {
            result = null;
            // Returns false when nothing is newer. Load errors also give false rather than an
            // exception.
            if (KnownGeneration <= knownGeneration) return false;
            try { result = LoadAuthoritativeData(); return result != null; }
            catch { return false; }
        }

        /// <summary>
        /// Locks one participant row for editing. A client asks the server and remembers the
        /// revision granted. The server checks the key and locks it under the fixed session id
        /// SERVER-LOKAL. Standalone always succeeds with an explanatory message.
        /// </summary>
        internal static bool TryAcquireParticipantLock(string competitionId, string participantId, out string message)
        {
            message = "";
            var key = ParticipantLockKey(competitionId, participantId);
            // A blank key from ParticipantLockKey fails before any network or lock work.
            if (string.IsNullOrWhiteSpace(key)) { message = "Ungültiger Teilnehmerdatensatz."; return false; }
            if (ClientModeSelected && !IsClient)
            {
                // An unavailable required W server must never fall back to an
                // unlocked local database: that would allow two users to edit the
                // same participant row on two standalone databases.
                message = StatusMessage + ". Der Datensatz bleibt unverändert; W verwendet keine lokale Ausweich-Datenbank.";
                return false;
            }
            if (IsClient)
            {
                W6100WireMessage response;
                // The server's refusal arrives as an InvalidOperationException with its text.
                try { response = ClientRequest("LOCK", key, ""); } catch (InvalidOperationException ex) { message = ex.Message; return false; }
                // The granted revision is kept per key in clientHeldLockRevisions and removed
                // again in ReleaseParticipantLock.
                if (response.Success) lock (gate) { clientHeldLockRevisions[key] = response.RecordRevision; }
                message = response.Message;
                return response.Success;
            }
            if (IsServer)
            {
                // Key validation and locking happen in one gate section, so no client request can
                // change the locks in between.
                lock (gate) { int currentRevision; if (!TryValidateParticipantLockKey(key, out currentRevision, out message)) return false; return AcquireLock(key, "SERVER-LOKAL", ComputerName + " (SERVER)", out message); }
            }
            message = "Einzelplatz – keine Datensatzsperre erforderlich.";
            return true;
        }

        /// <summary>
        /// Releases a lock taken by TryAcquireParticipantLock; every error is swallowed so a failed
        /// release never interrupts the caller. On the server only a lock held by SERVER-LOKAL is
        /// removed, never one held by a workstation.
        /// </summary>
        internal static void ReleaseParticipantLock(string competitionId, string participantId)
        {
            var key = ParticipantLockKey(competitionId, participantId);
            if (string.IsNullOrWhiteSpace(key)) return;
            try
            {
                // The local revision entry is removed only after UNLOCK returned; if the request
                // throws, the entry stays.
                if (IsClient) { ClientRequest("UNLOCK", key, ""); lock (gate) { clientHeldLockRevisions.Remove(key); } return; }
                if (!IsServer) return;
                lock (gate)
                {
                    W6100LockInfo current;
                    if (recordLocks.TryGetValue(key, out current) && current.SessionId == "SERVER-LOKAL") recordLocks.Remove(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists the server and logged-in workstations as text lines. A client asks the server, and
        /// if that fails returns a local summary with the server name (or last address), this
        /// computer and the status message.
        /// </summary>
        internal static string[] CurrentSystemMembers()
        {
            if (IsClient)
            {
                try { return (ClientRequest("GET_MEMBERS", "", "").Payload ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
                catch { return new[] { "SERVER: " + (string.IsNullOrWhiteSpace(serverComputerName) ? lastServerAddress : serverComputerName), "Dieser Arbeitsplatz: " + ComputerName, StatusMessage }; }
            }
            lock (gate)
            {
                // Expired sessions are purged first so the list shows only live workstations.
                RemoveExpiredSessionsAndLocks(false);
                var list = new List<string>();
                if (activeRole == W6100NetworkRole.Server)
                {
                    list.Add("SERVER: " + ComputerName);
                    list.AddRange(sessions.Values.OrderBy(x => x.ComputerName).Select(x => "Arbeitsplatz: " + x.ComputerName));
                }
                else list.Add(StatusMessage);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Copies and empties the pending notifications in one gate section, so each notice is
        /// handed out once.
        /// </summary>
        internal static string[] TakeNotifications()
        {
            lock (gate) { var values = localNotifications.ToArray(); localNotifications.Clear(); return values; }
        }

        /// <summary>
        /// Closing is refused only for an active server with logged-in workstations; expired
        /// sessions are purged before counting, so stale sessions do not block closing.
        /// </summary>
        internal static bool CanCloseApplication(out string message)
        {
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                {
                    message = "SERVER AKTIV, SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND" + System.Environment.NewLine + System.Environment.NewLine + "Es sind aktuell " + sessions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Arbeitsplätze angemeldet.";
                    return false;
                }
                message = "";
                return true;
            }
        }

        /// <summary>
        /// Broadcast gets an empty second argument here, where other calls pass the originating
        /// session's id.
        /// </summary>
        internal static void SendPleaseLogoutNotice()
        {
            lock (gate) { Broadcast("SERVER-HINWEIS: Bitte Arbeit speichern und am Server abmelden.", ""); }
        }

        /// <summary>
        /// A client disconnects; a server refuses while workstations are logged in, otherwise
        /// writes a verified final snapshot before stopping; standalone only cleans up. After a
        /// successful path the maintenance timer is disposed and the network state mutex released.
        /// </summary>
        internal static void ShutdownCleanly()
        {
            var stopLocalServer = false;
            if (IsClient) { DisconnectClient(true); stopLocalServer = true; }
            else if (IsServer)
            {
                lock (gate)
                {
                    // Sessions are checked again under gate because workstations may have logged
                    // in since CanCloseApplication was asked.
                    RemoveExpiredSessionsAndLocks(false);
                    if (sessions.Count > 0)
                    {
                        throw new InvalidOperationException("Der W-Server kann nicht beendet werden, weil inzwischen wieder Arbeitsplätze angemeldet sind.");
                    }
                    // shutdownInProgress is set before the snapshot and reset if anything throws,
                    // so a failed shutdown leaves the server running.
                    shutdownInProgress = true;
                    try
                    {
                        EnsureServerDataLoaded();
                        var finalSnapshot = CloneData(serverData);
                        // Final snapshots go into a subfolder next to the data file.
                        string exportFolder = Path.Combine(Path.GetDirectoryName(dataFile), "Server-Abschluss-Sicherungen");
                        // If this snapshot cannot be written and verified,
                        // the still-running local W server remains intact.
                        W6100DataSafety.CreateVerifiedMergedSnapshot(finalSnapshot, exportFolder, "W-Server-Abschluss");
                        // StopServer runs only after the snapshot was written and verified.
                        StopServer();
                        stopLocalServer = true;
                    }
                    catch { shutdownInProgress = false; throw; }
                }
            }
            else stopLocalServer = true;
            if (!stopLocalServer) return;
            lock (gate)
            {
                if (maintenanceTimer != null) { maintenanceTimer.Dispose(); maintenanceTimer = null; }
                ReleaseNetworkStateLifetimeMutex();
            }
        }

        #endregion
        #region Geschützte Netzwerkdienste



        /// <summary>
        /// Takes a machine-wide named mutex so only one process works on the protected network
        /// state of this installation. The name carries a SHA-256 hex of customer id and
        /// installation id, so other installations use a different mutex. It waits up to 30 seconds
        /// and keeps the mutex until ReleaseNetworkStateLifetimeMutex.
        /// </summary>
        private static void AcquireNetworkStateLifetimeMutex()
        {
            // Calling again while already owning the mutex does nothing.
            if (ownsNetworkStateLifetimeMutex && networkStateLifetimeMutex != null) return;
            if (string.IsNullOrWhiteSpace(installationId)) throw new InvalidOperationException("W-Netzwerkschutz: Installationskennung fehlt.");
            string identifier = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            // The Global\ prefix makes the mutex visible across all sessions on the machine.
            var candidate = new Mutex(false, @"Global\TelririxFenridor-W6100-NetworkState-" + identifier);
            bool locked = false;
            try
            {
                try { locked = candidate.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new InvalidOperationException("Ein anderer W-Prozess bearbeitet bereits den geschützten Netzwerkzustand.");
                networkStateLifetimeMutex = candidate;
                ownsNetworkStateLifetimeMutex = true;
            }
            catch
            {
                // On any failure the candidate is released if owned and then disposed, and the
                // static fields stay unset.
                if (locked) { try { candidate.ReleaseMutex(); } catch { } }
                candidate.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clears the static fields before releasing, so a later acquire starts fresh even if
        /// release or dispose throws. ReleaseMutex is tried only when owned, because releasing an
        /// unowned mutex throws.
        /// </summary>
        private static void ReleaseNetworkStateLifetimeMutex()
        {
            var handle = networkStateLifetimeMutex;
            var owns = ownsNetworkStateLifetimeMutex;
            networkStateLifetimeMutex = null;
            ownsNetworkStateLifetimeMutex = false;
            if (handle == null) return;
            if (owns) { try { handle.ReleaseMutex(); } catch { } }
            try { handle.Dispose(); } catch { }
        }

        /// <summary>
        /// Accepts TCP connections until the listener or epoch is no longer active. Each connection
        /// must come from a private or local address, be admitted by TryEnterConnection for its
        /// address, and get a free connectionSlots slot without waiting. Admitted connections run
        /// HandleClient on the thread pool, whose finally gives back the address entry and the
        /// slot.
        /// </summary>
        private static void ServerLoop(TcpListener listener, long epoch)
        {
            while (true)
            {
                TcpClient incomingClient = null;
                string acceptedRemote = "";
                // acceptedRemote and slotAccepted record what the catch blocks must give back;
                // both are cleared once the work item owns the connection.
                bool slotAccepted = false;
                try
                {
                    if (!IsServerEpochActive(listener, epoch)) return;
                    incomingClient = listener.AcceptTcpClient();
                    // Checked again after the blocking accept, because the server may have stopped
                    // or restarted while waiting.
                    if (!IsServerEpochActive(listener, epoch)) { incomingClient.Close(); return; }
                    var ep = incomingClient.Client.RemoteEndPoint as IPEndPoint;
                    if (ep == null || !IsPrivateOrLocalAddress(ep.Address)) { incomingClient.Close(); continue; }
                    acceptedRemote = ep.Address.ToString();
                    if (!TryEnterConnection(acceptedRemote)) { incomingClient.Close(); continue; }
                    incomingClient.ReceiveTimeout = InitialReceiveTimeoutMilliseconds;
                    incomingClient.SendTimeout = 15000;
                    incomingClient.ReceiveBufferSize = BrowserBodyLimit;
                    incomingClient.SendBufferSize = BrowserBodyLimit;
                    // Wait(0) does not block; with all slots taken the connection is closed and
                    // its address entry given back.
                    if (!connectionSlots.Wait(0))
                    {
                        ExitConnection(acceptedRemote);
                        acceptedRemote = "";
                        incomingClient.Close();
                        continue;
                    }
                    slotAccepted = true;
                    var captured = incomingClient;
                    var capturedAddress = acceptedRemote;
                    // If queuing fails the delegate never runs, so the loop itself gives back
                    // address entry and slot and closes the connection.
                    if (!ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { HandleClient(captured, capturedAddress, epoch); }
                        finally { ExitConnection(capturedAddress); connectionSlots.Release(); }
                    }))
                    {
                        ExitConnection(capturedAddress);
                        acceptedRemote = "";
                        connectionSlots.Release();
                        slotAccepted = false;
                        captured.Close();
                        continue;
                    }
                    // From here the work item owns the connection, so the catch blocks must not
                    // release or close it again.
                    acceptedRemote = "";
                    slotAccepted = false;
                }
                catch (SocketException)
                {
                    if (slotAccepted) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(acceptedRemote)) ExitConnection(acceptedRemote);
                    if (incomingClient != null) { try { incomingClient.Close(); } catch { } }
                    // A socket error ends the loop only when the epoch is no longer active;
                    // otherwise accepting continues.
                    if (!IsServerEpochActive(listener, epoch)) return;
                }
                catch (ObjectDisposedException)
                {
                    if (slotAccepted) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(acceptedRemote)) ExitConnection(acceptedRemote);
                    if (incomingClient != null) { try { incomingClient.Close(); } catch { } }
                    // A disposed listener always ends the loop.
                    return;
                }
                catch
                {
                    if (slotAccepted) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(acceptedRemote)) ExitConnection(acceptedRemote);
                    if (incomingClient != null) { try { incomingClient.Close(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Answers UDP probes from private or local addresses whose text equals DiscoveryRequest
        /// exactly. The reply joins protocol version, product version, computer name, TCP port and
        /// server id with '|' and appends a signature over that text made with the server protocol
        /// key. Other errors are ignored so one bad packet does not stop discovery.
        /// </summary>
        private static void DiscoveryLoop(UdpClient listener, long epoch)
        {
            while (true)
            {
                try
                {
                    if (!IsServerEpochActive(listener, epoch)) return;
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = listener.Receive(ref remote);
                    if (!IsServerEpochActive(listener, epoch)) return;
                    if (!IsPrivateOrLocalAddress(remote.Address)) continue;
                    if (!string.Equals(Encoding.UTF8.GetString(data), DiscoveryRequest, StringComparison.Ordinal)) continue;
                    byte[] discoveryKey; string discoveryServerId;
                    // Key and server id are read in one gate section so both come from the same
                    // key.
                    lock (gate) { discoveryKey = GetServerProtocolKey(); discoveryServerId = ComputeServerId(discoveryKey); }
                    // The discovery reply is signed; the protocol key itself
                    // is never broadcast.
                    string unsigned = ProtocolVersion + "|" + ProductVersion + "|" + ComputerName + "|" + TcpPort.ToString(CultureInfo.InvariantCulture) + "|" + discoveryServerId;
                    string reply = unsigned + "|" + SignText(unsigned, discoveryKey);
                    byte[] payload = Encoding.UTF8.GetBytes(reply);
                    listener.Send(payload, payload.Length, remote);
                }
                catch (SocketException)
                {
                    if (!IsServerEpochActive(listener, epoch)) return;
                }
                catch (ObjectDisposedException) { return; }
                catch { }
            }
        }



        /// <summary>
        /// Serves one request per connection: reads a message of at most
        /// MaximumRequestMessageBytes, writes one reply, then disposes the client. The epoch is
        /// checked again before writing, so a stopped or restarted server sends nothing. HELLO
        /// attempts are rate-limited per address. Any exception becomes a failure reply with the
        /// exception text.
        /// </summary>
        private static void HandleClient(TcpClient client, string remoteAddress, long epoch)
        {
            using (client)
            {
                W6100WireMessage request = null;
                byte[] preferredKey = null;
                try
                {
                    var stream = client.GetStream();
                    request = ReadWire(stream, MaximumRequestMessageBytes);
                    if (!IsServerEpochActive(epoch)) return;
                    bool isHello = request != null && string.Equals(request.Kind, "HELLO", StringComparison.Ordinal);
                    if (isHello && !AllowHelloAttempt(remoteAddress))
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        lock (gate) { preferredKey = GetServerProtocolKey(); }
                        var busy = NewResponse(false, "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.");
                        if (!IsServerEpochActive(epoch)) return;
                        PrepareResponse(request, busy);
                        WriteWire(stream, busy, preferredKey);
                        return;
                    }
                    // The license state is refreshed before each login is processed.
                    if (isHello) W6320ProLicense.Refresh();
                    var response = ProcessRequest(request, out preferredKey, epoch);
                    if (!IsServerEpochActive(epoch)) return;
                    PrepareResponse(request, response);
                    WriteWire(stream, response, preferredKey);
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        // preferredKey may already be a session key set by ProcessRequest; only
                        // when none was chosen is the server key used.
                        if (preferredKey == null) { lock (gate) { preferredKey = GetServerProtocolKey(); } }
                        var response = NewResponse(false, ex.Message);
                        PrepareResponse(request, response);
                        WriteWire(client.GetStream(), response, preferredKey);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Validates and dispatches one request and returns the reply, setting responseKey to the
        /// key the reply is signed with: the server protocol key for HELLO and early failures, the
        /// session's message key once a session is found. Checks run in a fixed order: epoch, field
        /// shape, protocol, maintenance, then signature, freshness, server id and nonce for HELLO,
        /// or session, signature, freshness, server id, sequence, rate, installation and license
        /// ids and license state for the rest.
        /// </summary>
        private static W6100WireMessage ProcessRequest(W6100WireMessage request, out byte[] responseKey, long epoch)
        {
            lock (gate)
            {
                responseKey = serverProtocolKey == null ? null : (byte[])serverProtocolKey.Clone();
                if (!IsServerEpochActiveLocked(epoch)) return NewResponse(false, "W-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                responseKey = GetServerProtocolKey();
            }
            // A null request still gets a reply signed with the server key chosen above.
            if (request == null) return NewResponse(false, "Leere Anfrage.");
            if ((request.Protocol ?? "").Length > 64 || (request.ProductVersion ?? "").Length > 32)
                return NewResponse(false, "Ungültiger Aufbau der W-Netzwerkanfrage.");
            if (!string.Equals(request.Protocol, ProtocolVersion, StringComparison.Ordinal))
                return NewResponse(false, "W-Netzwerkgeneration passt nicht. Server: " + ProtocolVersion + ", Arbeitsplatz: " + request.Protocol + ".");
            // Shape check before any signature work: bounded field lengths, a known kind, valid
            // identifiers, a non-negative sequence, and any payload must be marked protected.
            // LicenseId may be empty only on HELLO.
            if (!IsAllowedRequestKind(request.Kind) ||
                (request.ComputerName ?? "").Length > 64 || !IsValidIdentifier(request.InstallationId, 64) ||
                (request.Kind != "HELLO" || !string.IsNullOrEmpty(request.LicenseId)) && !IsValidIdentifier(request.LicenseId, 96) ||
                (request.SessionId ?? "").Length > 64 || (request.CorrelationId ?? "").Length > 64 ||
                (request.LockKey ?? "").Length > 160 || (request.Message ?? "").Length > 1000 ||
                (request.Signature ?? "").Length > 128 || !IsValidServerId(request.ServerId) || request.Sequence < 0 ||
                !string.IsNullOrEmpty(request.Payload) && !request.PayloadProtected)
                return NewResponse(false, "Ungültiger Aufbau der W-Netzwerkanfrage.");

            lock (gate)
            {
                if (!IsServerEpochActiveLocked(epoch)) return NewResponse(false, "W-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                // Expired sessions and locks are purged before every request.
                RemoveExpiredSessionsAndLocks(true);
                if (exclusiveMaintenanceActive)
                {
                    return NewResponse(false,
                        "SERVER-WARTUNG AKTIV: " + exclusiveMaintenanceOperation +
                        ". Bitte nach Abschluss neu anmelden.");
                }
                string serverId = ComputeServerId(GetServerProtocolKey());
                if (request.Kind == "HELLO")
                {
                    byte[] helloKey = responseKey = GetServerProtocolKey();
                    if (!Verify(request, helloKey)) return NewResponse(false, "W-Protokollprüfung fehlgeschlagen.");
                    if (!IsFreshMessage(request)) return NewResponse(false, "W-Anmeldung ist abgelaufen. Bitte erneut verbinden.");
                    if (!string.Equals(request.ServerId, serverId, StringComparison.Ordinal)) return NewResponse(false, "Serveridentität stimmt nicht.");
                    if (!IsValidNonce(request.Nonce))
                        return NewResponse(false, "Ungültige Anmeldekennung.");
                    RemoveExpiredHelloNonces();
                    // A nonce still in the retention window rejects the HELLO, so a recorded login
                    // cannot be replayed; the nonce is stored before the payload is unprotected.
                    if (recentHelloNonces.ContainsKey(request.Nonce))
                        return NewResponse(false, "Diese Anmeldung wurde bereits verwendet.");
                    recentHelloNonces[request.Nonce] = DateTime.UtcNow;
                    // The payload is unprotected only after signature, freshness, server id and
                    // nonce checks passed.
                    UnprotectPayload(request, helloKey);
                    if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                        return LicenseDeactivatedResponse();
                    return HandleHello(request);
                }

                W6100SessionInfo session;
                if (string.IsNullOrWhiteSpace(request.SessionId) || !sessions.TryGetValue(request.SessionId, out session))
                    return NewResponse(false, "Sitzung ist nicht mehr gültig. Bitte neu am Server anmelden.");
                // From here replies are signed with the session's own key, which must be 32 bytes
                // long.
                responseKey = session.MessageKey == null ? null : (byte[])session.MessageKey.Clone();
                if (responseKey == null || responseKey.Length != 32 ||
                    !Verify(request, responseKey)) return NewResponse(false, "Sitzungssignatur ist ungültig.");
                if (!IsFreshMessage(request) || !IsValidNonce(request.Nonce))
                    return NewResponse(false, "Nachricht ist abgelaufen oder ungültig.");
                if (!string.Equals(request.ServerId, serverId, StringComparison.Ordinal))
                    return NewResponse(false, "Serveridentität stimmt nicht.");
                // Sequence numbers must strictly increase per session. Example: after 7, a
                // repeated 7 or a 5 is refused while 8 or 12 passes. LastSequence is updated only
                // after every check passed.
                if (request.Sequence <= session.LastSequence)
                    return NewResponse(false, "Wiederholte oder verspätete Netzwerknachricht wurde abgelehnt.");
                if (!AllowSessionRequest(session, request.Kind))
                    return NewResponse(false, "Zu viele Netzwerkanfragen. Bitte kurz warten.");
                UnprotectPayload(request, responseKey);
                if (!string.Equals(session.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Arbeitsplatzkennung passt nicht zur Sitzung.");
                if (!string.Equals(session.LicenseId, request.LicenseId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "W-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.");
                // On revoked authorization the session's locks are released but the session itself
                // stays.
                if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                {
                    session.LastSeenUtc = DateTime.UtcNow;
                    ReleaseSessionLocks(session.SessionId);
                    return LicenseDeactivatedResponse();
                }
                if (LicensedMaximumClients < 1 || !IsActiveServerAuthorizationValidLocked(session.LicenseId))
                {
                    return LicenseDeactivatedResponse();
                }

                session.LastSequence = request.Sequence;
                session.LastSeenUtc = DateTime.UtcNow;
                if (request.Kind == "HEARTBEAT")
                {
                    // Each heartbeat extends the lease of every lock this session holds to 20
                    // seconds from now.
                    foreach (var holder in recordLocks.Values.Where(x => x.SessionId == session.SessionId))
                        holder.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    var info = NewResponse(true, "Verbunden");
                    info.Generation = generation;
                    // Pending notifications are sent once, joined by newlines, and then cleared.
                    if (session.Notifications.Count > 0) { info.Payload = string.Join("\n", session.Notifications.ToArray()); session.Notifications.Clear(); }
                    return info;
                }
                if (request.Kind == "LOGOUT")
                {
                    string name = session.ComputerName;
                    // Logout removes the session and its locks, and Broadcast receives the leaving
                    // session's id.
                    sessions.Remove(session.SessionId);
                    ReleaseSessionLocks(session.SessionId);
                    Broadcast(name + " hat sich abgemeldet.", session.SessionId);
                    UpdateServerStatus();
                    return NewResponse(true, "Abgemeldet");
                }
                if (request.Kind == "GET_DATA")
                {
                    EnsureServerDataLoaded();
                    var response = NewResponse(true, "Datenstand vom Server");
                    response.Payload = SerializeData(serverData);
                    response.Generation = generation;
                    return response;
                }
                if (request.Kind == "GET_MEMBERS")
                {
                    var response = NewResponse(true, "Aktuell im System angemeldet");
                    var list = new List<string> { "SERVER: " + ComputerName };
                    list.AddRange(sessions.Values.OrderBy(x => x.ComputerName).Select(x => "Arbeitsplatz: " + x.ComputerName));
                    response.Payload = string.Join("\n", list.ToArray());
                    return response;
                }
                if (request.Kind == "SAVE_RESULTS")
                {
                    // At most one changing save per session every 2 seconds; LastSaveUtc is set
                    // only when something changed, so saves without changes do not count.
                    if (DateTime.UtcNow - session.LastSaveUtc < TimeSpan.FromSeconds(2))
                        return NewResponse(false, "Ergebnisdaten werden zu schnell hintereinander gesendet. Bitte kurz warten.");
                    EnsureServerDataLoaded();
                    var updates = DeserializeResultBatch(request.Payload);
                    var merged = CloneData(serverData);
                    // Updates are applied to a clone; when none apply, the current server data is
                    // returned with success so the client can adopt it.
                    if (ApplyClientResultUpdates(merged, updates, session.SessionId) == 0)
                    {
                        var unchanged = NewResponse(true, "Keine Ergebnisänderungen; aktueller Serverstand übernommen.");
                        unchanged.Payload = SerializeData(serverData);
                        unchanged.Generation = generation;
                        return unchanged;
                    }
                    // Serialized before saving so the reply payload is exactly the data written.
                    string xml = SerializeData(merged);
                    W6100DataSafety.SavePair(merged, dataFile, sharedFile);
                    serverData = merged;
                    session.LastSaveUtc = DateTime.UtcNow;
                    generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                    Broadcast(session.ComputerName + " hat Ergebnisdaten gespeichert.", session.SessionId);
                    var saved = NewResponse(true, "Ergebnisdaten am Server gespeichert");
                    saved.Payload = xml; saved.Generation = generation;
                    return saved;
                }
                if (request.Kind == "LOCK")
                {
                    string resultLockMessage = "";
                    int offeredRevision; if (!TryValidateParticipantLockKey(request.LockKey, out offeredRevision, out resultLockMessage)) return NewResponse(false, resultLockMessage);
                    // Both lock limits apply only to keys not yet present in recordLocks; a key
                    // already there skips them.
                    if (recordLocks.Count >= MaximumTotalLocks && !recordLocks.ContainsKey(request.LockKey)) return NewResponse(false, "Zu viele gleichzeitige Datensatzsperren.");
                    if (recordLocks.Values.Count(x => x.SessionId == session.SessionId) >= MaximumLocksPerSession && !recordLocks.ContainsKey(request.LockKey)) return NewResponse(false, "Dieser Arbeitsplatz hält bereits die maximal zulässige Anzahl von Datensatzsperren.");
                    bool locked = AcquireLock(request.LockKey, session.SessionId, session.ComputerName, out resultLockMessage);
                    var lockResponse = NewResponse(locked, resultLockMessage);
                    // The revision from key validation is returned only when the lock was granted,
                    // otherwise 0.
                    lockResponse.RecordRevision = locked ? offeredRevision : 0;
                    return lockResponse;
                }
                if (request.Kind == "UNLOCK")
                {
                    if (!IsValidLockKeySyntax(request.LockKey)) return NewResponse(false, "Ungültiger Sperrschlüssel.");
                    W6100LockInfo holder;
                    // A session can remove only its own lock; a key held by another session or not
                    // locked at all still reports success.
                    if (recordLocks.TryGetValue(request.LockKey, out holder) && holder.SessionId == session.SessionId) recordLocks.Remove(request.LockKey);
                    return NewResponse(true, "Datensatz freigegeben.");
                }
            }
            return NewResponse(false, "Unbekannter W-Vorgang: " + request.Kind);
        }

        /// <summary>
        /// Whitelist checked before any signature work; ProcessRequest has a branch for each of
        /// these eight kinds.
        /// </summary>
        private static bool IsAllowedRequestKind(string kind)
        {
            switch (kind)
            {
                case "HELLO":
                case "HEARTBEAT":
                case "LOGOUT":
                case "GET_DATA":
                case "GET_MEMBERS":
                case "SAVE_RESULTS":
                case "LOCK":
                case "UNLOCK": return true;
                default: return false;
            }
        }

        /// <summary>
        /// True only when the licensed count is 1 to 10 and active clients are fewer. Example: 3
        /// licensed with 2 active admits, 3 active refuses, and 11 licensed never admits.
        /// </summary>
        private static bool CanAdmitAdditionalClient(int licensedAdditionalClients, int activeClientCount)
        {
            return licensedAdditionalClients >= 1 && licensedAdditionalClients <= 10 &&
                activeClientCount >= 0 && activeClientCount < licensedAdditionalClients;
        }

        #endregion
    }
}
