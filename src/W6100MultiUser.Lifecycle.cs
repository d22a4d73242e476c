/*
 * Runs the lifecycle of the multi-user network state. It sets up the data, settings, pairing and
 * ledger paths, starts or stops the server role, turns the client role on or off, handles
 * exclusive data maintenance, and reads the authoritative data set in the way the current role
 * requires. Shared fields are read and changed under the gate lock. Client enable and connect
 * calls also go one at a time through clientRequestGate, so only one HELLO handshake runs at once.
 * Initialize must succeed before StartConfiguredRole can start the persisted role. Maintenance
 * opens with TryBeginExclusiveMaintenance and closes with CompleteExclusiveMaintenance or
 * CancelExclusiveMaintenance; generation values show whether new data was saved in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Checks the payload of a successful HELLO response and returns the 32-byte session key it
        /// carries. The payload must have exactly five newline-separated fields: format tag, base64
        /// key, base64 UTF-8 license text, expiry ticks and peak workstation count. Every mismatch
        /// throws, so the catch in ConnectAutomaticallyCore turns it into a failed login. The
        /// response's LicenseId is stored as clientNetworkAuthorizationId only after every check
        /// has passed.
        /// </summary>
        private static byte[] AcceptW1NetworkGrant(W6100WireMessage response)
        {
            // A null payload becomes an empty string. It splits into one field and fails the
            // five-field check below.
            string[] fields = (response.Payload == null ? "" : response.Payload).Split('\n');
            if (fields.Length != 5 || fields[0] != NetworkGrantFormat) throw new InvalidDataException("Die verifizierte W1-Freigabe hat ein unbekanntes Format.");
            // Malformed base64 makes Convert.FromBase64String throw a FormatException, which
            // propagates the same way as the explicit InvalidDataException cases.
            byte[] key = Convert.FromBase64String(fields[1]);
            if (key.Length != 32) throw new InvalidDataException("Der W1-Sitzungsschlüssel ist ungültig.");
            int peak;
            long expires;
            // NumberStyles.None accepts only plain digits, so "3" parses but "+3", " 3" or "-1"
            // fail. Peak must be between 1 and 10, and expires must be a non-negative long.
            if (!int.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out peak) || peak < 1 || peak > 10 || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out expires)) throw new InvalidDataException("Die W1-Arbeitsplatzfreigabe ist ungültig.");
            // The strict UTF8Encoding (no BOM, throwOnInvalidBytes true) throws on invalid byte
            // sequences instead of silently putting in replacement characters.
            string wlz = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(fields[2]));
            // The demo authorization needs a time-limited build and empty license text. The expiry
            // must lie in the future but no more than 45 days ahead, and peak may be at most 2.
            // For example, an expiry 10 days ahead with peak 2 passes; 46 days ahead, or peak 3,
            // throws.
            if (string.Equals(response.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal))
            {
                if (!W1703EditionConfig.BaseTimeLimited || wlz.Length != 0 || expires <= DateTime.UtcNow.Ticks || expires > DateTime.UtcNow.AddDays(45.0).Ticks || peak > 2) throw new InvalidDataException("Die 45-Tage-Freigabe von W1 ist abgelaufen oder ungültig.");
                // Removes any previously inherited license, so a demo grant leaves no earlier
                // license applied.
                W6320Activation.ClearInheritedAuthorization();
            }
            else
            {
                string authReason;
                // A licensed grant must carry expires 0. Its license text is applied through
                // ApplyInheritedFromW1, bound to the installation ID sent in the response.
                if (expires != 0L || !W6320Activation.ApplyInheritedFromW1(wlz, response.InstallationId, out authReason))
                {
                    throw new InvalidDataException("Die WLIZ von W1 konnte nicht verifiziert werden.");
                }
                // The license that was just applied must agree with the grant: same license ID and
                // an additional-workstation count equal to peak. On a mismatch the inheritance is
                // cleared before throwing, so it does not stay in effect.
                if (!string.Equals(response.LicenseId, W6320Activation.EffectiveLicenseId, StringComparison.Ordinal) || W6320Activation.EffectiveAdditionalWorkstations != peak)
                {
                    W6320Activation.ClearInheritedAuthorization();
                    throw new InvalidDataException("Die Netzfreigabe stimmt nicht mit der signierten WLIZ überein.");
                }
            }
            // Only the authorization ID is stored here. The key is returned so the caller stores
            // it together with the session ID under its own lock.
            lock (gate)
            {
                clientNetworkAuthorizationId = response.LicenseId;
                return key;
            }
        }

        /// <summary>
        /// Reserves exclusive maintenance or returns false with a reason. The reasons are: this
        /// process is configured or active as client, another maintenance is running, or the active
        /// server still has sessions. Expired sessions are removed first, so stale entries do not
        /// block the start. The current generation is recorded so completion can prove that newer
        /// data was saved.
        /// </summary>
        internal static bool TryBeginExclusiveMaintenance(string operation, out string message)
        {
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                if (configuredRole == W6100NetworkRole.Client || activeRole == W6100NetworkRole.Client)
                {
                    message = "Diese Wartungsfunktion ist am Ergebnis-Arbeitsplatz gesperrt und darf nur am Server oder lokalen Einzelplatz ausgefuehrt werden.";
                    return false;
                }
                if (exclusiveMaintenanceActive)
                {
                    message = "Es laeuft bereits eine exklusive W-Datenwartung: " + exclusiveMaintenanceOperation;
                    return false;
                }
                if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                {
                    message = "Die Datenwartung wurde nicht begonnen. Es sind noch " + sessions.Count.ToString() + " Arbeitsplaetze am Server angemeldet. Bitte dort speichern und abmelden.";
                    return false;
                }
                exclusiveMaintenanceActive = true;
                // A null or whitespace operation name falls back to a generic label, so the
                // "already running" message always has text to show.
                exclusiveMaintenanceOperation = string.IsNullOrWhiteSpace(operation) ? "W-Datenwartung" : operation.Trim();
                exclusiveMaintenanceStartGeneration = generation;
                message = "";
                return true;
            }
        }

        /// <summary>
        /// Ends maintenance after the new data set has been committed. Generation must have moved
        /// past the value recorded at the start; if it started at 100 and is still 100, this throws
        /// and maintenance stays active. Sessions, record locks, hello nonces and held lock
        /// revisions are dropped, because they belong to the data before maintenance.
        /// </summary>
        internal static void CompleteExclusiveMaintenance(AppData authoritative)
        {
            if (authoritative == null) throw new ArgumentNullException("authoritative");
            lock (gate)
            {
                if (!exclusiveMaintenanceActive) throw new InvalidOperationException("Es ist keine exklusive W-Datenwartung aktiv.");
                // Throwing here leaves exclusiveMaintenanceActive set, so the caller must still
                // call CancelExclusiveMaintenance or complete it again after saving.
                if (generation <= exclusiveMaintenanceStartGeneration) throw new InvalidOperationException("Die Wartungsdaten wurden nicht als neue autoritative Datengeneration gespeichert.");
                sessions.Clear();
                recordLocks.Clear();
                recentHelloNonces.Clear();
                clientHeldLockRevisions.Clear();
                // This check comes after the collections are cleared. If it throws, the session
                // and lock tables are already empty while the maintenance flag stays set.
                if (activeRole == W6100NetworkRole.Server && serverData == null) throw new InvalidOperationException("Der neue autoritative Server-Datenstand fehlt nach dem Wartungs-Commit.");
                localNotifications.Add("Exklusive Datenwartung abgeschlossen: " + exclusiveMaintenanceOperation);
                exclusiveMaintenanceActive = false;
                exclusiveMaintenanceOperation = "";
                exclusiveMaintenanceStartGeneration = 0L;
                UpdateServerStatusIfActive();
            }
        }

        /// <summary>
        /// Resets the maintenance state without checking it first. Calling it when no maintenance
        /// is active just writes the idle values again.
        /// </summary>
        internal static void CancelExclusiveMaintenance()
        {
            lock (gate)
            {
                exclusiveMaintenanceActive = false;
                exclusiveMaintenanceOperation = "";
                exclusiveMaintenanceStartGeneration = 0L;
                UpdateServerStatusIfActive();
            }
        }

        /// <summary>
        /// Returns what CloneData produces for value, the same helper LoadAuthoritativeData uses to
        /// hand out serverData in the server role.
        /// </summary>
        internal static AppData CloneForTransaction(AppData value)
        {
            return CloneData(value);
        }

        /// <summary>
        /// Runs the one-time setup under gate. Every network file lies in the directory of the
        /// competition file. The steps run in order: license init (gives the installation ID),
        /// lifetime mutex, publishing the paths, loading settings, applying the role, loading
        /// pairing and connection choice, then the timer. If any step throws, everything returns to
        /// an uninitialized local state, the mutex is released and the exception is rethrown, so a
        /// later call can try again.
        /// </summary>
        internal static void Initialize(string competitionFile, string masterFile)
        {
            lock (gate)
            {
                // A non-empty dataFile means an earlier call succeeded, because the catch below
                // resets it to "" on failure. Repeat calls therefore do nothing.
                if (!string.IsNullOrWhiteSpace(dataFile)) return;
                string sharedDataDirectory = competitionFile == null ? "" : competitionFile;
                string sharedMasterDataFile = masterFile == null ? "" : masterFile;
                // A file name with no directory part gives no directory, and setup stops before
                // any file or mutex is touched.
                string dataDirectory = Path.GetDirectoryName(sharedDataDirectory);
                if (string.IsNullOrWhiteSpace(dataDirectory)) throw new InvalidOperationException("W-Mehrplatz: Datenordner fehlt.");
                try
                {
                    Directory.CreateDirectory(dataDirectory);
                    W6320ProLicense.Initialize(dataDirectory);
                    installationId = W6320ProLicense.InstallationId;
                    AcquireNetworkStateLifetimeMutex();
                    dataFile = sharedDataDirectory;
                    sharedFile = sharedMasterDataFile;
                    settingsFile = Path.Combine(dataDirectory, "netzwerk-w6100.ini");
                    settingsProtectionMarkerFile = Path.Combine(dataDirectory, "netzwerk-w6100.protected");
                    serverPairingFile = Path.Combine(dataDirectory, "server-paarung-w6120.dat");
                    clientPairingFile = Path.Combine(dataDirectory, "arbeitsplatz-paarung-w6120.dat");
                    workstationLedgerFile = Path.Combine(dataDirectory, "arbeitsplatz-kennungen-w6320.dat");
                    workstationLedgerMarkerFile = Path.Combine(dataDirectory, "arbeitsplatz-kennungen-w6320.protected");
                    // Settings are loaded before ApplyInstalledNetworkRole, so the role it applies
                    // comes from the stored configuration.
                    LoadSettings();
                    // Do not bind a TCP or UDP listener as soon as the data paths
                    // are known. The network services event owns this explicit
                    // start, which keeps ownership of the protected socket under
                    // the same contract as every other W networking entry point.
                    ApplyInstalledNetworkRole();
                    // The pairing code and connection choice are loaded after the role is applied.
                    // Client start-up later reads clientProtocolKey and ClientConnectionPaused.
                    LoadClientPairingCode();
                    LoadClientConnectionChoice();
                    // MaintenanceTick first runs after 3 seconds and then every 3 seconds. The
                    // timer is created last, so ticks only begin once every earlier step has
                    // succeeded.
                    maintenanceTimer = new Timer(MaintenanceTick, null, 3000, 3000);
                }
                catch
                {
                    // The mutex is released first so a later Initialize call can acquire it again.
                    ReleaseNetworkStateLifetimeMutex();
                    if (maintenanceTimer != null) { maintenanceTimer.Dispose(); maintenanceTimer = null; }
                    dataFile = "";
                    sharedFile = "";
                    settingsFile = "";
                    settingsProtectionMarkerFile = "";
                    serverPairingFile = "";
                    clientPairingFile = "";
                    workstationLedgerFile = "";
                    workstationLedgerMarkerFile = "";
                    installationId = "";
                    sessionId = "";
                    clientProtocolKey = null;
                    clientSessionKey = null;
                    knownWorkstations.Clear();
                    serverPairingCreatedThisStart = false;
                    legacyLedgerMigrationInProgress = false;
                    workstationLedgerGeneration = 0L;
                    configuredRole = W6100NetworkRole.Local;
                    activeRole = W6100NetworkRole.Local;
                    clientConnectionPaused = false;
                    clientConnectionChoiceReadFailure = false;
                    settingsIntegrityFailure = false;
                    legacySettingsMigrationInProgress = false;
                    settingsGeneration = 0L;
                    statusMessage = "W-Mehrplatz ist nicht initialisiert.";
                    // A bare throw rethrows the original exception with its stack trace after the
                    // rollback.
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts the role stored in the settings. The role is read under gate, but
        /// SetServerEnabled and SetClientEnabled are called outside it, because they take gate
        /// themselves and run network steps. Nothing happens when the settings integrity flag is
        /// set, when the role is Local, or when the client connection is paused. The out message is
        /// discarded; the result shows in statusMessage.
        /// </summary>
        internal static void StartConfiguredRole()
        {
            W6100NetworkRole role;
            lock (gate)
            {
                if (settingsIntegrityFailure) return;
                role = configuredRole;
            }
            string message;
            switch (role)
            {
                case W6100NetworkRole.Server:
                    SetServerEnabled(true, out message);
                    break;
                case W6100NetworkRole.Client:
                    if (!ClientConnectionPaused) SetClientEnabled(true, out message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Turns the server role on or off. Turning it off refuses while sessions remain, then
        /// saves Local and stops the server; on failure the previous state comes back, or the role
        /// becomes Unavailable if the integrity flag is set. Turning it on refreshes the license
        /// and gets the network authorization. A server that is already running only gets new
        /// authorization fields; otherwise any client session ends, data loads, listeners bind and
        /// worker threads start.
        /// </summary>
        internal static bool SetServerEnabled(bool enabled, out string message)
        {
            // W6145 pairing-policy boundaries must reject before any trust store,
            // protected setting, workstation process, listener or local action.
            if (!W1703EditionConfig.RequiresServerRole)
            {
                message = "W2 kann keine W1-Serverrolle übernehmen.";
                return false;
            }
            if (!enabled)
            {
                // W6100-R2315: ensure that the packed local values already used by
                // this background worker are decided before switching the process
                // to an ordinary local database.
                lock (gate)
                {
                    // Expired sessions are removed first, so the count below includes only live
                    // sessions.
                    RemoveExpiredSessionsAndLocks(false);
                    if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                    {
                        message = "SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND.\r\n\r\nEs sind aktuell " + sessions.Count.ToString() + " Arbeitsplätze angemeldet.";
                        return false;
                    }
                    // Four values are saved so the catch can restore them if saving settings or
                    // stopping the server fails.
                    W6100NetworkRole previousRole = configuredRole;
                    W6100NetworkRole previousActiveRole = activeRole;
                    bool previousIntegrityFailure = settingsIntegrityFailure;
                    string previousStatus = statusMessage;
                    // shutdownInProgress stays true only while the stop runs. Both the success
                    // path and the catch reset it.
                    shutdownInProgress = true;
                    try
                    {
                        configuredRole = W6100NetworkRole.Local;
                        settingsIntegrityFailure = false;
                        statusMessage = "Lokaler Einzelplatz";
                        // Settings are saved before StopServer. If the save throws, the server has
                        // not been stopped yet and the catch restores the previous state.
                        SaveSettings();
                        StopServer();
                        activeRole = W6100NetworkRole.Local;
                        shutdownInProgress = false;
                    }
                    catch (Exception ex)
                    {
                        // With the integrity flag set, the previous role is not restored as
                        // usable. The server is stopped, and the active role becomes Unavailable,
                        // so no local data access is offered.
                        if (settingsIntegrityFailure)
                        {
                            // W1-20260603-L051: return only after the packed
                            // role/license state has been made unavailable.
                            StopServer();
                            configuredRole = previousRole;
                            activeRole = W6100NetworkRole.Unavailable;
                            settingsIntegrityFailure = true;
                            statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe";
                        }
                        else
                        {
                            configuredRole = previousRole;
                            activeRole = previousActiveRole;
                            settingsIntegrityFailure = previousIntegrityFailure;
                            statusMessage = previousStatus;
                        }
                        shutdownInProgress = false;
                        message = "Der Serverbetrieb konnte nicht sicher beendet werden: " + ex.Message;
                        return false;
                    }
                }
                // Reached only when the locked block did not return early.
                message = "Serverbetrieb beendet.";
                return true;
            }
            // A failed license refresh marks the state Unavailable only when the configured role
            // is Server. A client or local configuration is not changed by a failed attempt to
            // turn the server on.
            try { W6320ProLicense.Refresh(); } catch (Exception ex) { message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message; lock (gate) if (configuredRole == W6100NetworkRole.Server) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } return false; }
            string licenseId;
            DateTime demoExpiresUtc;
            // The authorization lookup gives the license ID and the demo expiry that are stored
            // with the running server.
            if (!TryGetW1NetworkAuthorization(out licenseId, out demoExpiresUtc, out message))
            {
                lock (gate) if (configuredRole == W6100NetworkRole.Server) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; }
                return false;
            }
            lock (gate)
            {
                // An already running server is not restarted or rebound. Only its authorization
                // fields are replaced and the Server role is saved again.
                if (activeRole == W6100NetworkRole.Server)
                {
                    activeServerLicenseId = licenseId;
                    activeDemoExpiresUtc = demoExpiresUtc;
                    serverAuthorizationRevoked = false;
                    configuredRole = W6100NetworkRole.Server;
                    settingsIntegrityFailure = false;
                    try { SaveSettings(); }
                    catch (Exception saveEx) { if (settingsIntegrityFailure) { StopServer(); activeRole = W6100NetworkRole.Unavailable; statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"; } message = "Die Serverrolle konnte nicht sicher gespeichert werden: " + saveEx.Message; return false; }
                    message = statusMessage;
                    return true;
                }
            }
            // W1-20260507-L004: do not end an existing usable server merely to
            // discover that another process owns the configured port.
            DisconnectClient(true);
            try
            {
                lock (gate)
                {
                    stopping = false;
                    shutdownInProgress = false;
                    // Each start gets a new epoch value. The value is passed, with the listener
                    // instances created here, to the TCP, discovery and browser loops.
                    long startedEpoch = ++serverEpoch;
                    EnsureServerPairingCode();
                    LoadWorkstationLedger();
                    // Data is loaded before any socket is bound, so a missing or empty data pair
                    // aborts the start before a port is opened.
                    serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                    if (serverData == null) throw new InvalidDataException("Der autoritative Server-Datenstand ist leer.");
                    tcpListener = new TcpListener(IPAddress.Any, TcpPort);
                    // The backlog allows up to 16 connections to wait for acceptance.
                    tcpListener.Start(16);
                    discoveryListener = new UdpClient(DiscoveryPort);
                    discoveryListener.EnableBroadcast = true;
                    activeRole = W6100NetworkRole.Server;
                    configuredRole = W6100NetworkRole.Server;
                    activeServerLicenseId = licenseId;
                    activeDemoExpiresUtc = demoExpiresUtc;
                    serverAuthorizationRevoked = false;
                    settingsIntegrityFailure = false;
                    // Generation starts at the current UTC tick count, at least 1, so a new server
                    // start begins with a positive generation.
                    generation = Math.Max(1L, DateTime.UtcNow.Ticks);
                    statusMessage = "SERVER AKTIV · Es sind aktuell 0 Arbeitsplätze angemeldet";
                    SaveSettings();
                    // The lambdas capture these locals rather than the fields, so each thread
                    // keeps using the listener it was started with even if the fields are replaced
                    // later.
                    TcpListener startedTcpListener = tcpListener;
                    UdpClient startedDiscoveryListener = discoveryListener;
                    Thread serverThread = new Thread(() => ServerLoop(startedTcpListener, startedEpoch)) { IsBackground = true, Name = "W6100-TCP-Server" };
                    Thread discovery = new Thread(() => DiscoveryLoop(startedDiscoveryListener, startedEpoch)) { IsBackground = true, Name = "W6100-Discovery" };
                    serverThread.Start();
                    discovery.Start();
                    try
                    {
                        // A browser server failure is written only to browserStatus. The native
                        // server start still reports success.
                        StartBrowserServerLocked(startedEpoch);
                    }
                    catch (Exception browserEx)
                    {
                        // W1-20260507-L014: the native network authority may still
                        // be usable; a contested HTTP port must not make this report
                        // a complete server failure.
                        browserStatus = "Browserzugang nicht verfügbar: " + browserEx.Message;
                    }
                    message = statusMessage;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // StopServer runs before the state update. The configured role then stays Server
                // while the active role becomes Unavailable, so a later StartConfiguredRole tries
                // the server again.
                StopServer();
                lock (gate)
                {
                    configuredRole = W6100NetworkRole.Server;
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : "SERVER NICHT VERFÜGBAR: " + ex.Message;
                    // Saving keeps Server as the stored role. A save error is added to the status
                    // text instead of replacing the original failure message.
                    if (!settingsIntegrityFailure) { try { SaveSettings(); } catch (Exception saveEx) { statusMessage += " · Netzwerkrolle konnte nicht gespeichert werden: " + saveEx.Message; } }
                    message = statusMessage;
                }
                return false;
            }
        }

        /// <summary>
        /// clientRequestGate makes this call wait for any enable, disable or connect call already
        /// running.
        /// </summary>
        internal static bool SetClientEnabled(bool enabled, out string message)
        {
            lock (clientRequestGate)
            {
                return SetClientEnabledCore(enabled, out message);
            }
        }

        /// <summary>
        /// Turns the client role on or off. Turning it off saves the paused choice, disconnects,
        /// and saves the Client role with the active role Unavailable, so input stays locked
        /// without a server. Turning it on returns at once if the connection is already healthy.
        /// Otherwise it saves the choice, refreshes the license, stops a local server, requires the
        /// 32-byte protocol key, saves the role and connects.
        /// </summary>
        private static bool SetClientEnabledCore(bool enabled, out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Diesen Rechner zuerst über „Mit vorhandener W1 verbinden“ als W2 einrichten.";
                return false;
            }
            if (enabled && ClientConnectionHealthy)
            {
                message = StatusMessage;
                return true;
            }
            if (!enabled)
            {
                // The paused choice is saved before disconnecting. If that write fails, the
                // session is left untouched.
                if (!TrySaveClientConnectionChoice(false, out message)) return false;
                DisconnectClient(true);
                lock (gate)
                {
                    W6100NetworkRole previousRole = configuredRole;
                    bool previousIntegrityFailure = settingsIntegrityFailure;
                    string previousStatus = statusMessage;
                    try
                    {
                        configuredRole = W6100NetworkRole.Client;
                        // A disabled client stays configured as Client with the active role
                        // Unavailable. It never falls back to Local.
                        activeRole = W6100NetworkRole.Unavailable;
                        settingsIntegrityFailure = false;
                        statusMessage = "W2 abgemeldet – ohne W1 sind Eingaben gesperrt.";
                        SaveSettings();
                        message = "Vom Server abgemeldet.";
                    }
                    catch (Exception ex)
                    {
                        configuredRole = previousRole;
                        activeRole = W6100NetworkRole.Unavailable;
                        // The OR keeps the integrity flag set if it was set before or was set by
                        // the failed save.
                        settingsIntegrityFailure |= previousIntegrityFailure;
                        statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : previousStatus;
                        message = "Die Abmeldung wurde durchgeführt, aber die Netzwerkrolle konnte nicht sicher gespeichert werden: " + ex.Message;
                        return false;
                    }
                }
                return true;
            }
            // The enabled choice is saved before any license or network step, so a paused state
            // does not survive a deliberate connect.
            if (!TrySaveClientConnectionChoice(true, out message)) return false;
            try { W6320ProLicense.Refresh(); }
            catch (Exception ex) { message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message; lock (gate) if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } return false; }
            if (W6320ProLicense.HasIntegrityFailure) { message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt."; lock (gate) if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } return false; }
            // A running server must stop first. If it refuses, for example because workstations
            // are still signed in, enabling the client fails with the server's message.
            if (IsServer && !SetServerEnabled(false, out message)) return false;
            // W1-20260607-L042: require the protocol key before changing the
            // configured/persisted client role.
            lock (gate) if (clientProtocolKey == null || clientProtocolKey.Length != 32) { message = "Arbeitsplatz-Code fehlt. Bitte den 16-stelligen Code vom Server eingeben."; return false; }
            lock (gate)
            {
                W6100NetworkRole previousRole = configuredRole;
                W6100NetworkRole previousActiveRole = activeRole;
                bool previousIntegrityFailure = settingsIntegrityFailure;
                string previousStatus = statusMessage;
                try
                {
                    configuredRole = W6100NetworkRole.Client;
                    activeRole = W6100NetworkRole.Unavailable;
                    settingsIntegrityFailure = false;
                    statusMessage = "SERVER WIRD AUTOMATISCH GESUCHT";
                    SaveSettings();
                }
                catch (Exception ex)
                {
                    // W1-20260518-L036: a failed settings write restores the
                    // previous role state.
                    configuredRole = previousRole;
                    // The active role is restored as well, unlike the disable path, because
                    // nothing was disconnected before this save.
                    activeRole = previousActiveRole;
                    settingsIntegrityFailure |= previousIntegrityFailure;
                    statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : previousStatus;
                    message = "Die Clientrolle konnte nicht sicher gespeichert werden: " + ex.Message;
                    return false;
                }
            }
            // ConnectAutomatically locks clientRequestGate again. C# monitors are reentrant, so
            // the same thread re-enters without blocking.
            return ConnectAutomatically(out message);
        }

        internal static bool ConnectAutomatically(out string message)
        {
            lock (clientRequestGate)
            {
                return ConnectAutomaticallyCore(out message);
            }
        }

        /// <summary>
        /// Discovers the server and runs the HELLO handshake. It fails when the connection is
        /// paused, the license check fails, or anything other than exactly one distinct candidate
        /// server remains. The expected server ID comes from discovery, or else from lastServerId.
        /// On success the session ID, session key, sequence, server identity and generation are
        /// stored and settings are saved. On any failure they are cleared and the role is
        /// Unavailable.
        /// </summary>
        private static bool ConnectAutomaticallyCore(out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Eine Verbindung als W2 setzt die Arbeitsplatzrolle W2 voraus.";
                return false;
            }
            if (ClientConnectionPaused)
            {
                message = StatusMessage;
                return false;
            }
            try { W6320ProLicense.Refresh(); } catch (Exception ex) { message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message; lock (gate) if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } return false; }
            if (W6320ProLicense.HasIntegrityFailure) { message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt."; lock (gate) if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } return false; }
            // A session that is already up (e.g. the maintenance tick's connect waited behind the
            // start-up connect) is left as it is: the W1 refuses a second HELLO of this installation.
            if (IsClient) { message = StatusMessage; return true; }
            List<string> servers = DiscoverServers(true);
            lock (gate)
            {
                // The last known address is used only when discovery found nothing. A server that
                // answered discovery always takes precedence.
                if (servers.Count == 0 && !string.IsNullOrWhiteSpace(lastServerAddress)) servers.Add(lastServerAddress);
            }
            // W1-20260606-L002: duplicates are one response, not several servers.
            servers = servers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no candidates the active role becomes Unavailable, and no local data access is
            // offered.
            if (servers.Count == 0)
            {
                lock (gate)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "KEIN W-SERVER GEFUNDEN – keine lokale Datenfreigabe";
                    message = statusMessage;
                }
                return false;
            }
            // More than one distinct server is ambiguous. For example, two answering hosts cause a
            // refusal that lists both addresses, and the user must choose.
            if (servers.Count > 1)
            {
                lock (gate)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "MEHRERE W-SERVER GEFUNDEN – eindeutige Auswahl erforderlich";
                    message = statusMessage + ": " + string.Join(", ", servers.ToArray());
                }
                return false;
            }
            try
            {
                string server = servers[0];
                string expectedId;
                byte[] key;
                lock (gate)
                {
                    discoveredServerIds.TryGetValue(server, out expectedId);
                    if (string.IsNullOrWhiteSpace(expectedId)) expectedId = lastServerId;
                    // Send gets a cloned key, so it works with a fixed value even if
                    // clientProtocolKey changes under gate meanwhile.
                    key = clientProtocolKey == null ? null : (byte[])clientProtocolKey.Clone();
                }
                if (key == null || key.Length != 32) throw new InvalidOperationException("Arbeitsplatz-Code fehlt.");
                // Without a discovered or stored server ID the handshake does not start, because
                // Send needs the identity to expect.
                if (string.IsNullOrWhiteSpace(expectedId)) throw new InvalidOperationException("Serveridentität konnte nicht sicher ermittelt werden.");
                W6100WireMessage request = NewMessage("HELLO");
                request.ServerId = expectedId;
                // HELLO is sent with sequence 0, and requestSequence is reset to 0 once the
                // session is accepted.
                request.Sequence = 0;
                W6100WireMessage response = Send(server, request, key, expectedId);
                if (!response.Success) throw new InvalidOperationException(response.Message);
                // The grant is checked before any session field is written, so a rejected grant
                // leaves no half-set session.
                byte[] grantedKey = AcceptW1NetworkGrant(response);
                lock (gate)
                {
                    sessionId = response.SessionId;
                    clientSessionKey = grantedKey;
                    requestSequence = 0L;
                    clientHeldLockRevisions.Clear();
                    lastServerAddress = server;
                    lastServerId = response.ServerId;
                    serverComputerName = response.ComputerName;
                    // The local generation is taken over from the server, so later generation
                    // comparisons use the server's numbering.
                    generation = response.Generation;
                    activeRole = W6100NetworkRole.Client;
                    configuredRole = W6100NetworkRole.Client;
                    clientLease.MarkVerifiedConnection();
                    statusMessage = "AM SERVER ANGEMELDET · " + server;
                    localNotifications.Add("Am Server " + response.ComputerName + " angemeldet.");
                    SaveSettings();
                    message = statusMessage;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Disconnecting here is best effort. Its exceptions are swallowed, so the state
                // reset below always runs.
                try { if (IsClient) DisconnectClient(true); } catch { }
                lock (gate)
                {
                    clientLease.MarkDisconnected();
                    sessionId = "";
                    clientSessionKey = null;
                    clientHeldLockRevisions.Clear();
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : "SERVER-ANMELDUNG FEHLGESCHLAGEN – keine lokale Datenfreigabe: " + ex.Message;
                    message = statusMessage;
                }
                // Called after the state reset and outside gate.
                ExpireClientAuthorizationIfNecessary();
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the snapshot generation.
        /// </summary>
        internal static AppData LoadAuthoritativeData()
        {
            long ignoredGeneration;
            return LoadAuthoritativeData(out ignoredGeneration);
        }

        /// <summary>
        /// Works only while the server role is active. It replaces serverData with the pair on disk
        /// and raises generation to the larger of generation + 1 and the current UTC ticks. For
        /// example, generation 500 with an older tick count of 400 becomes 501. Connected
        /// workstations are then notified through Broadcast.
        /// </summary>
        internal static void ReloadServerDataFromDiskAfterMigration()
        {
            lock (gate)
            {
                if (activeRole == W6100NetworkRole.Server)
                {
                    serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                    if (serverData == null) throw new InvalidDataException("Der migrierte Server-Datenstand ist leer.");
                    generation = Math.Max(generation + 1L, DateTime.UtcNow.Ticks);
                    Broadcast("Ein migrierter Datenstand wurde am Server übernommen.", "");
                }
            }
        }

        /// <summary>
        /// Reads data according to the active role. A client fetches it with GET_DATA and adopts
        /// the response generation. There is no local fallback when the integrity flag is set, when
        /// a configured client is not connected, or when a configured server is not running. A
        /// running server returns CloneData of serverData; the local role reads the file pair from
        /// disk.
        /// </summary>
        internal static AppData LoadAuthoritativeData(out long snapshotGeneration)
        {
            // The active role is read once, so every branch below decides on the same value even
            // if another thread changes it.
            W6100NetworkRole activeSnapshot = ActiveRole;
            if (activeSnapshot == W6100NetworkRole.Client)
            {
                W6100WireMessage response = ClientRequest("GET_DATA", "", "");
                AppData remote = DeserializeData(response.Payload);
                lock (gate)
                {
                    generation = response.Generation;
                    snapshotGeneration = generation;
                    return remote;
                }
            }
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && activeSnapshot != W6100NetworkRole.Server))
            {
                throw new InvalidOperationException(StatusMessage + ". W verwendet bewusst keine lokale Ausweich-Datenbank.");
            }
            if (activeSnapshot == W6100NetworkRole.Server)
            {
                lock (gate)
                {
                    // EnsureServerDataLoaded runs under gate, and the copy and generation are
                    // taken together, so the generation matches the returned data.
                    EnsureServerDataLoaded();
                    snapshotGeneration = generation;
                    return CloneData(serverData);
                }
            }
            AppData local = W6100DataSafety.LoadPair(dataFile, sharedFile);
            lock (gate)
            {
                // Only an unset generation (below 1) is started from the current UTC ticks. An
                // existing positive value is kept, so repeated local reads report the same
                // generation.
                if (generation < 1L) generation = Math.Max(1L, DateTime.UtcNow.Ticks);
                snapshotGeneration = generation;
                return local;
            }
        }

        /// <summary>
        /// Delegates to the overload that takes an expected generation, passing KnownGeneration.
        /// </summary>
        internal static AppData SaveAuthoritativeData(AppData incoming)
        {
            return SaveAuthoritativeData(incoming, KnownGeneration);
        }
    }
}
