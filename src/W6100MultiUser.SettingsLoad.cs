/*
 * Holds the helpers and the load path for the multi-user network settings and the workstation list
 * anchors. Settings live in a DPAPI-protected file with a .bak mirror, checked against a
 * protection marker and a high-water anchor file. LoadSettings creates generation 1 on a first
 * start or migrates an authorised legacy INI once; otherwise marker and anchor must agree, and one
 * damaged copy is repaired from the other. The workstation list uses the same scheme: anchor texts
 * carry a generation, the list hash and the server pairing hash. Its committed state is valid only
 * when marker, anchor, pairing file and both list copies agree.
 */
using System;
using static SchiesssportManagerW.W6320ProLicense;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        #region Hilfsfunktionen

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            // A new generator per call, filling count bytes with cryptographic randomness.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static bool IsHex(string value, int length)
        {
            // Uri.IsHexDigit accepts upper and lower case; null or a wrong length gives false.
            return value != null && value.Length == length && value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// 16 random bytes as 32 hex digits.
        /// </summary>
        private static string NewNonce()
        {
            // BitConverter.ToString writes uppercase pairs joined by dashes, like "0A-FF";
            // removing the dashes leaves 32 uppercase hex digits that IsValidNonce accepts.
            return BitConverter.ToString(RandomBytes(16)).Replace("-", "");
        }

        private static bool IsValidNonce(string nonce)
        {
            return IsHex(nonce, 32);
        }

        /// <summary>
        /// The server id is derived from the protocol key, so it never reveals the key itself.
        /// </summary>
        private static string ComputeServerId(byte[] key)
        {
            // Hashes a key derived for the purpose "SERVER-ID" rather than the protocol key
            // itself.
            return Sha256Hex(DerivePurposeKey(key, "SERVER-ID"));
        }

        private static bool IsValidServerId(string serverId)
        {
            // Exactly 64 hex digits, either case.
            return IsHex(serverId, 64);
        }

        /// <summary>
        /// A message is fresh within five minutes either side of the local clock. Hello nonces are
        /// kept twice as long, so a fresh hello can never be replayed.
        /// </summary>
        private static bool IsFreshMessage(W6100WireMessage message)
        {
            // Null counts as stale.
            if (message == null) return false;
            long now = DateTime.UtcNow.Ticks, window = TimeSpan.FromMinutes(5).Ticks;
            // Both bounds are strict: a timestamp exactly five minutes before or after now is
            // refused, while one a tick inside passes.
            return message.TimestampUtcTicks > now - window && message.TimestampUtcTicks < now + window;
        }

        private static void RemoveExpiredHelloNonces()
        {
            // Ten minutes, twice the five-minute freshness window, so a hello still fresh enough
            // for IsFreshMessage is still in the nonce list when it comes again.
            DateTime limit = DateTime.UtcNow.AddMinutes(-10);
            // ToList collects the keys first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (string key in recentHelloNonces.Where(x => x.Value < limit).Select(x => x.Key).ToList())
                recentHelloNonces.Remove(key);
        }

        /// <summary>
        /// Fixed one-minute window per session, as for hello attempts.
        /// </summary>
        private static bool AllowSessionRequest(W6100SessionInfo session, string kind)
        {
            DateTime now = DateTime.UtcNow;
            // A window older than a minute starts over, and so does one dated in the future, as
            // after the clock was set back.
            if (now - session.RequestWindowUtc >= TimeSpan.FromMinutes(1) || session.RequestWindowUtc > now)
            {
                session.RequestWindowUtc = now;
                session.RequestsInWindow = 0;
            }
            // Counted before the check, so the request that takes the count past
            // MaximumRequestsPerMinute and every later one in that window return false.
            session.RequestsInWindow++;
            return session.RequestsInWindow <= MaximumRequestsPerMinute;
        }

        /// <summary>
        /// Reads the file through one handle. An empty, oversized, growing or unreadable file gives
        /// false.
        /// </summary>
        private static bool TryReadFileBytesOnce(string path, int maximumBytes, out byte[] bytes)
        {
            bytes = null;
            try
            {
                // FileShare.Read lets others read but not write while this handle is open.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The length is taken once; zero or more than maximumBytes fails before any
                    // buffer is allocated.
                    long length = stream.Length;
                    if (length <= 0 || length > maximumBytes) return false;
                    byte[] buffer = new byte[length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        int read = stream.Read(buffer, offset, buffer.Length - offset);
                        // A read of zero before the buffer is full means the file shrank.
                        if (read <= 0) return false;
                        offset += read;
                    }
                    // Any byte after the expected length means the file grew while being read.
                    if (stream.ReadByte() >= 0) return false;
                    bytes = buffer;
                    return true;
                }
            }
            catch
            {
                // Any exception, such as a missing file or no access, gives false with bytes null.
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Parses "Key=Value" lines with LF endings and a final LF. Returns the values in order, or
        /// null when the header or any key differs.
        /// </summary>
        private static string[] ParseAnchorText(string text, string header, params string[] keys)
        {
            // Any CR, or a text without a final LF, is refused, so only LF-ended text parses.
            if (text == null || text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal)) return null;
            // Dropping the last LF before splitting keeps a blank last entry away;
            // "H\nA=1\nB=x=y\n" splits into H, A=1 and B=x=y.
            string[] lines = text.Substring(0, text.Length - 1).Split('\n');
            // Exactly one line per key plus the header; an extra blank line at the end gives one
            // line too many and returns null.
            if (lines.Length != keys.Length + 1 || lines[0] != header) return null;
            string[] values = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                if (!lines[i + 1].StartsWith(keys[i] + "=", StringComparison.Ordinal)) return null;
                // Everything after the first "key=" is the value, so the example above gives 1 and
                // x=y, and an empty value is allowed.
                values[i] = lines[i + 1].Substring(keys[i].Length + 1);
            }
            return values;
        }

        /// <summary>
        /// Only the canonical spelling of a generation of at least 1 is accepted.
        /// </summary>
        private static bool TryParseGeneration(string text, out long value)
        {
            // NumberStyles.None takes digits only, and the round trip refuses other spellings:
            // "007" parses to 7 but prints as "7" and fails. "0" fails the bound, and a number
            // past long's range fails to parse.
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 1L
                && string.Equals(value.ToString(CultureInfo.InvariantCulture), text, StringComparison.Ordinal);
        }

        #endregion

        #region Netzwerkeinstellungen

        private static byte[] NetworkSettingsEntropy()
        {
            // The entropy ties the protected settings to this customer id and installation id.
            // ProtectedData.Unprotect with CurrentUser scope also needs the same Windows user, and
            // other entropy makes it throw.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "SchiesssportManagerW|Mehrplatz|Generation3|NETZWERK-EINSTELLUNGEN|" +
                    W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
        }

        private static bool TryParseSettingsRole(string mode, out W6100NetworkRole role)
        {
            // Case-sensitive; any other text, such as "server", gives Unavailable and false.
            switch (mode)
            {
                case "Local": role = W6100NetworkRole.Local; return true;
                case "Server": role = W6100NetworkRole.Server; return true;
                case "Client": role = W6100NetworkRole.Client; return true;
                default: role = W6100NetworkRole.Unavailable; return false;
            }
        }

        /// <summary>
        /// Reads a version-2 settings file written by SaveSettings. values holds InstallationId,
        /// Generation, Mode, LastServer and LastServerId.
        /// </summary>
        private static bool TryReadSettingsFile(string path, out string[] values, out string payloadHash, out string settingsHash)
        {
            values = null;
            payloadHash = "";
            settingsHash = "";
            byte[] stored;
            if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out stored)) return false;
            // This hash covers the stored, protected bytes, so comparing it with an anchor pins
            // the exact file; payloadHash covers the decrypted text.
            settingsHash = Sha256Hex(stored);
            // Throws when the entropy, user or bytes do not match; the callers catch it.
            byte[] plain = ProtectedData.Unprotect(stored, NetworkSettingsEntropy(), DataProtectionScope.CurrentUser);
            payloadHash = Sha256Hex(plain);
            // The strict decoder throws on invalid UTF-8; the text must be this header followed by
            // the five keys in this order.
            values = ParseAnchorText(new UTF8Encoding(false, true).GetString(plain), "W-NETZWERK-EINSTELLUNGEN-2",
                "InstallationId", "Generation", "Mode", "LastServer", "LastServerId");
            // A file written for another installation id reads but returns false.
            return values != null && string.Equals(values[0], installationId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The file must hash to expectedHash and name this installation, expectedGeneration and
        /// expectedRole.
        /// </summary>
        private static bool SettingsFileMatchesAnchor(string path, W6100NetworkRole expectedRole, long expectedGeneration,
            string expectedHash, out W6100NetworkRole role, out string payloadHash, out string settingsHash)
        {
            role = W6100NetworkRole.Unavailable;
            payloadHash = "";
            settingsHash = "";
            try
            {
                string[] values;
                long fileGeneration;
                // Checked in order: readable, stored bytes hash to expectedHash, generation
                // canonical and equal, role known; the first failure returns false.
                if (!TryReadSettingsFile(path, out values, out payloadHash, out settingsHash)
                    || !string.Equals(settingsHash, expectedHash, StringComparison.Ordinal)
                    || !TryParseGeneration(values[1], out fileGeneration) || fileGeneration != expectedGeneration
                    || !TryParseSettingsRole(values[2], out role))
                    return false;
                return role == expectedRole;
            }
            catch
            {
                // Any exception from reading, Unprotect or decoding resets the outputs and gives
                // false.
                role = W6100NetworkRole.Unavailable;
                payloadHash = "";
                settingsHash = "";
                return false;
            }
        }

        /// <summary>
        /// Loads the role and last server. A fresh installation writes generation 1; an authorized
        /// legacy INI is migrated once; otherwise marker, anchor, primary and mirror must agree.
        /// Damage never throws: it sets settingsIntegrityFailure and makes the role unavailable.
        /// </summary>
        private static void LoadSettings()
        {
            // Reset first, so a repeated call keeps neither the last generation nor the failure
            // flag; settingsGeneration is set again only at the end of a full validation.
            settingsGeneration = 0L;
            settingsIntegrityFailure = false;
            legacySettingsMigrationInProgress = false;
            try
            {
                string mirror = settingsFile + ".bak";
                string highWaterPath = SettingsHighWaterPath();
                bool hasPrimary = File.Exists(settingsFile), hasMirror = File.Exists(mirror);
                bool hasMarker = File.Exists(settingsProtectionMarkerFile), hasHighWater = File.Exists(highWaterPath);
                // Taken only when none of primary, mirror, marker and high-water exists; any
                // single remaining file sends the load to the anchored check below instead.
                if (!hasPrimary && !hasMirror && !hasMarker && !hasHighWater)
                {
                    // A completed initialization whose files are gone is a deleted history, not
                    // a first start.
                    if (W6320ProLicense.HasCompletedNetworkStateInitialization)
                        throw new InvalidDataException("Die Netzwerkeinstellungen fehlen trotz abgeschlossener Initialisierung.");
                    // The Local role is set before SaveSettings writes generation 1, and
                    // CompleteInitialNetworkStateInitialization is reached only if SaveSettings
                    // returned without throwing.
                    W6320ProLicense.PrepareInitialNetworkStateInitialization();
                    configuredRole = W6100NetworkRole.Local;
                    SaveSettings();
                    W6320ProLicense.CompleteInitialNetworkStateInitialization();
                    return;
                }
                // Migration needs a primary with no mirror or high-water anchor, plus the
                // licence's migration authorisation.
                if (hasPrimary && !hasMirror && !hasHighWater && W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization)
                {
                    W6100NetworkRole ignoredRole;
                    long ignoredGeneration;
                    string ignoredHash;
                    bool legacyMarker;
                    // An existing marker must be the legacy kind; a new-format or unreadable
                    // marker throws.
                    if (hasMarker && (!TryReadSettingsProtectionMarker(out ignoredRole, out ignoredGeneration, out ignoredHash, out legacyMarker) || !legacyMarker))
                        throw new InvalidDataException("Der alte Schutzvermerk der Netzwerkeinstellungen ist nicht eindeutig migrierbar.");
                    // The licence layer has already checked this INI strictly and pinned its hash.
                    byte[] legacyBytes;
                    if (!TryReadFileBytesOnce(settingsFile, BrowserBodyLimit, out legacyBytes))
                        throw new InvalidDataException("Die alten Netzwerkeinstellungen sind nicht lesbar.");
                    // CRLF becomes LF and trailing LFs are trimmed, so a CRLF file ending in a
                    // blank line still gives four lines; the first line is not inspected here.
                    string[] lines = new UTF8Encoding(false, true).GetString(legacyBytes).Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                    W6100NetworkRole legacyRole;
                    // The second, third and fourth lines must start with Mode=, LastServer= and
                    // LastServerId= in that order, and Mode must name a known role.
                    if (lines.Length != 4 || !lines[1].StartsWith("Mode=", StringComparison.Ordinal) || !lines[2].StartsWith("LastServer=", StringComparison.Ordinal) || !lines[3].StartsWith("LastServerId=", StringComparison.Ordinal)
                        || !TryParseSettingsRole(lines[1].Substring("Mode=".Length), out legacyRole))
                        throw new InvalidDataException("Die alten Netzwerkeinstellungen sind ungültig.");
                    configuredRole = legacyRole;
                    lastServerAddress = lines[2].Substring("LastServer=".Length);
                    lastServerId = lines[3].Substring("LastServerId=".Length);
                    // Set before SaveSettings runs; CompleteLegacyNetworkSettingsMigration is
                    // reached only if SaveSettings returned without throwing.
                    legacySettingsMigrationInProgress = true;
                    SaveSettings();
                    W6320ProLicense.CompleteLegacyNetworkSettingsMigration();
                    return;
                }
                W6100NetworkRole markerRole, highWaterRole, fileRole;
                long markerGeneration, highWaterGeneration;
                string markerHash, highWaterHash, payloadHash, fileHash;
                bool markerLegacy;
                // A legacy marker is refused here. The high-water anchor outside the data folder
                // must repeat the marker's role, generation and hash exactly; otherwise the
                // settings count as reset or damaged.
                if (!TryReadSettingsProtectionMarker(out markerRole, out markerGeneration, out markerHash, out markerLegacy) || markerLegacy
                    || !TryReadSettingsHighWater(highWaterPath, out highWaterRole, out highWaterGeneration, out highWaterHash)
                    || highWaterRole != markerRole || highWaterGeneration != markerGeneration
                    || !string.Equals(highWaterHash, markerHash, StringComparison.Ordinal))
                    throw new InvalidDataException("Der Schutzanker der Netzwerkeinstellungen ist beschädigt oder zurückgesetzt.");
                // A valid primary with a bad mirror rewrites the mirror from the primary, and a
                // bad primary is restored from the mirror; loading throws only when the chosen
                // repair fails too.
                if (SettingsFileMatchesAnchor(settingsFile, markerRole, markerGeneration, markerHash, out fileRole, out payloadHash, out fileHash))
                {
                    if (!SettingsFileMatchesAnchor(mirror, markerRole, markerGeneration, markerHash, out fileRole, out payloadHash, out fileHash)
                        && !RestoreSettingsMirrorFromPrimary(markerRole, markerGeneration, markerHash))
                        throw new InvalidDataException("Der Spiegel der Netzwerkeinstellungen konnte nicht sicher wiederhergestellt werden.");
                }
                else if (!RestoreSettingsFromBackup(mirror, markerRole, markerGeneration, markerHash))
                    throw new InvalidDataException("Die Netzwerkeinstellungen fehlen oder sind beschädigt.");
                string[] values;
                // The primary is read again after any repair and its stored hash compared with the
                // marker, so a file that changed after validation is caught.
                if (!TryReadSettingsFile(settingsFile, out values, out payloadHash, out fileHash)
                    || !string.Equals(fileHash, markerHash, StringComparison.Ordinal))
                    throw new InvalidDataException("Die Netzwerkeinstellungen änderten sich während der Rückleseprüfung.");
                // The role comes from the marker; the last server values come from the file just
                // read.
                configuredRole = markerRole;
                lastServerAddress = values[3];
                lastServerId = values[4];
                settingsGeneration = markerGeneration;
            }
            catch
            {
                // Every failure, including those thrown above, ends here, so loading never throws:
                // the active role becomes Unavailable and the status message reports damaged
                // settings.
                settingsIntegrityFailure = true;
                legacySettingsMigrationInProgress = false;
                activeRole = W6100NetworkRole.Unavailable;
                statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe";
            }
        }

        #endregion

        #region Arbeitsplatzliste (Schutzanker)

        /// <summary>
        /// Outside the data folder, next to the settings anchor, so deleting the data folder leaves
        /// it in place.
        /// </summary>
        private static string WorkstationLedgerHighWaterPath()
        {
            // Only hashes of the customer id, and of customer id joined with installation id,
            // appear in the path.
            string customerHash = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId));
            string installationHash = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            return W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(
                W1703DataSeparation.ProductRoot, "Netzwerk-Sicherheitsanker", customerHash,
                installationHash + "-arbeitsplaetze.dat"), "Schutzanker der Arbeitsplatzliste");
        }

        /// <summary>
        /// Hash of the protected server pairing file. That file is written once, so a replaced
        /// server code gives a different hash.
        /// </summary>
        private static bool TryReadServerPairingHash(out string hash)
        {
            hash = "";
            byte[] stored;
            // A blank path or an unreadable file gives false with an empty hash.
            if (string.IsNullOrWhiteSpace(serverPairingFile) || !TryReadFileBytesOnce(serverPairingFile, BrowserBodyLimit, out stored))
                return false;
            // Hashes the stored bytes exactly as they are on disk.
            hash = Sha256Hex(stored);
            return true;
        }

        private static string WorkstationAnchorText(string header, long anchorGeneration, string ledgerHash, string serverCodeHash)
        {
            // The generation must be at least 1 and both hashes 64 hex digits, or it throws.
            if (anchorGeneration < 1L || !IsHex(ledgerHash, 64) || !IsHex(serverCodeHash, 64))
                throw new InvalidDataException("Ungültiger Schutzvermerk der Arbeitsplatzliste.");
            // Header H with generation 3 gives
            // "H\nInstallationId=…\nGeneration=3\nLedgerHash=…\nServerCodeHash=…\n"; hashes are
            // uppercased because the parser accepts only uppercase.
            return header + "\nInstallationId=" + installationId +
                "\nGeneration=" + anchorGeneration.ToString(CultureInfo.InvariantCulture) +
                "\nLedgerHash=" + ledgerHash.ToUpperInvariant() +
                "\nServerCodeHash=" + serverCodeHash.ToUpperInvariant() + "\n";
        }

        /// <summary>
        /// Reads an anchor written by WorkstationAnchorText. Hashes must be 64 uppercase hex digits.
        /// </summary>
        private static bool TryParseWorkstationAnchor(string text, string header, out long anchorGeneration, out string ledgerHash, out string serverCodeHash)
        {
            anchorGeneration = 0L;
            ledgerHash = "";
            serverCodeHash = "";
            string[] values = ParseAnchorText(text, header, "InstallationId", "Generation", "LedgerHash", "ServerCodeHash");
            long parsed;
            // The installation id must match exactly, the generation must be canonical and at
            // least 1, and each hash 64 hex digits with no lowercase letter.
            if (values == null || !string.Equals(values[0], installationId, StringComparison.Ordinal) || !TryParseGeneration(values[1], out parsed)
                || !IsHex(values[2], 64) || values[2] != values[2].ToUpperInvariant()
                || !IsHex(values[3], 64) || values[3] != values[3].ToUpperInvariant())
                return false;
            anchorGeneration = parsed;
            ledgerHash = values[2];
            serverCodeHash = values[3];
            return true;
        }

        private static byte[] CreateWorkstationLedgerMarkerBytes(long markerGeneration, string ledgerHash, string serverCodeHash)
        {
            string text = WorkstationAnchorText("W-ARBEITSPLAETZE-PROTECTED-2", markerGeneration, ledgerHash, serverCodeHash);
            // Protected with WorkstationLedgerEntropy for the current Windows user, so only that
            // entropy and user can read it back.
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Uses the high-water entropy, so marker and anchor cannot stand in for each other.
        /// </summary>
        private static byte[] CreateWorkstationLedgerHighWaterBytes(long highWaterGeneration, string ledgerHash, string serverCodeHash)
        {
            string text = WorkstationAnchorText("W-ARBEITSPLAETZE-HIGHWATER-1", highWaterGeneration, ledgerHash, serverCodeHash);
            // The high-water header also differs from the marker's, so a marker text would not
            // parse here even if it decrypted.
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), NetworkSettingsHighWaterEntropy(), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// The old marker "W-ARBEITSPLAETZE-PROTECTED-1" returns true with only legacyMarker set.
        /// </summary>
        private static bool TryReadWorkstationLedgerMarker(out long markerGeneration, out string ledgerHash, out string serverCodeHash, out bool legacyMarker)
        {
            markerGeneration = 0L;
            ledgerHash = "";
            serverCodeHash = "";
            legacyMarker = false;
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(workstationLedgerMarkerFile, BrowserBodyLimit, out stored)) return false;
                string text = new UTF8Encoding(false, true).GetString(
                    ProtectedData.Unprotect(stored, WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser));
                // The legacy marker is exact plain text with no fields, so the generation stays 0
                // and the hashes empty; callers must check legacyMarker.
                if (string.Equals(text, "W-ARBEITSPLAETZE-PROTECTED-1", StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                return TryParseWorkstationAnchor(text, "W-ARBEITSPLAETZE-PROTECTED-2", out markerGeneration, out ledgerHash, out serverCodeHash);
            }
            catch
            {
                // Unprotect and the strict decoder throw on foreign or damaged bytes; all outputs
                // are reset and false is returned.
                markerGeneration = 0L;
                ledgerHash = "";
                serverCodeHash = "";
                legacyMarker = false;
                return false;
            }
        }

        private static bool TryReadWorkstationLedgerHighWater(string path, out long highWaterGeneration, out string ledgerHash, out string serverCodeHash)
        {
            highWaterGeneration = 0L;
            ledgerHash = "";
            serverCodeHash = "";
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out stored)) return false;
                string text = new UTF8Encoding(false, true).GetString(
                    ProtectedData.Unprotect(stored, NetworkSettingsHighWaterEntropy(), DataProtectionScope.CurrentUser));
                return TryParseWorkstationAnchor(text, "W-ARBEITSPLAETZE-HIGHWATER-1", out highWaterGeneration, out ledgerHash, out serverCodeHash);
            }
            catch
            {
                highWaterGeneration = 0L;
                ledgerHash = "";
                serverCodeHash = "";
                return false;
            }
        }

        /// <summary>
        /// Marker and anchor must agree with each other and with the current server code, and both
        /// ledger copies must match them.
        /// </summary>
        private static bool TryValidateCommittedWorkstationLedgerState(long expectedGeneration)
        {
            // A generation of 0 or below is never a committed state.
            if (expectedGeneration < 1L) return false;
            long markerGeneration, highWaterGeneration;
            string markerHash, markerAnchorHash, highWaterHash, highWaterAnchorHash, serverCodeHash;
            bool legacyMarker;
            // Stops at the first mismatch. It needs a readable non-legacy marker at
            // expectedGeneration and a readable anchor with equal generation, ledger hash and
            // server code hash. The pairing file's current hash must equal the recorded one, so a
            // replaced pairing file fails.
            if (!TryReadWorkstationLedgerMarker(out markerGeneration, out markerHash, out markerAnchorHash, out legacyMarker)
                || legacyMarker || markerGeneration != expectedGeneration
                || !TryReadWorkstationLedgerHighWater(WorkstationLedgerHighWaterPath(), out highWaterGeneration, out highWaterHash, out highWaterAnchorHash)
                || highWaterGeneration != markerGeneration
                || !string.Equals(highWaterHash, markerHash, StringComparison.Ordinal)
                || !string.Equals(highWaterAnchorHash, markerAnchorHash, StringComparison.Ordinal)
                || !TryReadServerPairingHash(out serverCodeHash)
                || !string.Equals(serverCodeHash, markerAnchorHash, StringComparison.Ordinal))
                return false;
            Dictionary<string, W6100KnownWorkstation> primary, mirror;
            // Both copies are checked against the marker's generation and ledger hash before the
            // results are combined; the loaded dictionaries are discarded.
            bool primaryValid = WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, markerGeneration, markerHash, out primary);
            bool mirrorValid = WorkstationLedgerFileMatchesAnchor(workstationLedgerFile + ".bak", markerGeneration, markerHash, out mirror);
            // True only when both copies match, so one damaged copy makes the whole state invalid.
            return primaryValid && mirrorValid;
        }

        #endregion
    }
}
