/*
 * Holds the shared static state of the multi-user mode: browser access, sessions, record locks, IP
 * admissions, known workstations, file paths and the configured and active network role. It also
 * persists network settings as four agreeing files: the primary settings file, its ".bak" mirror,
 * a protection marker, and a high-water anchor stored under the product root. SaveSettings first
 * checks that the files on disk still match the in-memory generation. It then writes all four
 * files to temp files, promotes them one at a time with rollback copies, and reads each one back.
 * On any failure it undoes the promotions in reverse order and compares each file to a snapshot;
 * if that does not hold, it sets the integrity flag and makes the role Unavailable. The
 * result-update classes at the end are the payload types for resultSerializer.
 */
using System;
using static SchiesssportManagerW.W6320ProLicense;
using System.IO;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Mail;
using System.Text;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace SchiesssportManagerW
{
    static partial class W6100MultiUser
    {
        /// <summary>
        /// Status text for browser access, initialised to a fixed message until other code replaces
        /// it.
        /// </summary>
        static string browserStatus = "Browserzugang ist noch nicht gestartet.";
        static string browserCertificateFile = "";
        /// <summary>
        /// Host names are compared case-insensitively, so the same host written in different casing
        /// is one entry.
        /// </summary>
        static readonly HashSet<string> browserHosts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both the initial and the maximum count are 16, so at most 16 holders at once, and a
        /// Release beyond that count throws SemaphoreFullException.
        /// </summary>
        static readonly SemaphoreSlim browserConnections =
            new SemaphoreSlim(16, 16);
        /// <summary>
        /// Session keys are compared ordinally and case-sensitively, unlike the case-insensitive
        /// host set above.
        /// </summary>
        static readonly Dictionary<string, BrowserSession> browserSessions =
            new Dictionary<string, BrowserSession>(StringComparer.Ordinal);
        /// <summary>
        /// Pairs a browser session identifier with its CSRF token value.
        /// </summary>
        sealed class BrowserSession
        {
            internal string SessionId;
            internal string Csrf;
        }
        /// <summary>
        /// Parsed form of one browser request; header names are looked up without regard to case.
        /// </summary>
        sealed class BrowserRequest
        {
            internal string Method;
            internal string Target;
            internal string Body;
            internal string Remote;
            internal readonly Dictionary<string, string> Headers =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Replies default to status 200 with a UTF-8 JSON content type, so callers only set what
        /// differs.
        /// </summary>
        sealed class BrowserReply
        {
            internal int Status = 200;
            internal string ContentType = "application/json; charset=utf-8";
            internal byte[] Body;
            internal string Cookie;
        }

        static readonly W1101ClientLease clientLease = new W1101ClientLease();
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real expiry time.
        /// </summary>
        static DateTime activeDemoExpiresUtc = DateTime.MinValue;
        static string clientNetworkAuthorizationId = "";

        /// <summary>
        /// Three distinct monitor objects, so code locking one of them does not block code that
        /// holds another.
        /// </summary>
        static readonly object gate = new object();
        static readonly object clientRequestGate = new object();
        static readonly object admissionGate = new object();
        /// <summary>
        /// Each XmlSerializer is built once and reused, because constructing one for a type is
        /// costly and the instance can be shared.
        /// </summary>
        static readonly XmlSerializer wireSerializer =
            new XmlSerializer(typeof(W6100WireMessage));
        static readonly XmlSerializer dataSerializer = new XmlSerializer(typeof(AppData));
        static readonly XmlSerializer resultSerializer =
            new XmlSerializer(typeof(W6100ResultUpdateBatch));
        /// <summary>
        /// Connection concurrency is bounded by MaximumConcurrentConnections for both the initial
        /// and the maximum count.
        /// </summary>
        static readonly SemaphoreSlim connectionSlots = new SemaphoreSlim(MaximumConcurrentConnections, MaximumConcurrentConnections);
        /// <summary>
        /// Session, lock, admission, workstation and server-id maps all compare keys
        /// case-insensitively; only the nonce map below is ordinal.
        /// </summary>
        static readonly Dictionary<string, W6100SessionInfo> sessions =
            new Dictionary<string, W6100SessionInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, W6100LockInfo> recordLocks =
            new Dictionary<string, W6100LockInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each hello nonce, compared exactly, to a timestamp.
        /// </summary>
        static readonly Dictionary<string, DateTime> recentHelloNonces =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        static readonly Dictionary<string, W6100IpAdmissionInfo> ipAdmissions =
            new Dictionary<string, W6100IpAdmissionInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> clientHeldLockRevisions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> discoveredServerIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, W6100KnownWorkstation> knownWorkstations =
            new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> localNotifications = new List<string>();
        /// <summary>
        /// Paths start empty; SaveSettings returns without writing anything while settingsFile is
        /// empty or whitespace.
        /// </summary>
        static string dataFile = "";
        static string sharedFile = "";
        static string settingsFile = "";
        static string settingsProtectionMarkerFile = "";
        static string serverPairingFile = "";
        static string clientPairingFile = "";
        static string workstationLedgerFile = "";
        static string workstationLedgerMarkerFile = "";
        static string installationId = "";
        static string sessionId = "";
        static string lastServerAddress = "";
        static string lastServerId = "";
        static string serverComputerName = "";
        static string serverPairingCode = "";
        static string activeServerLicenseId = "";
        static string statusMessage = "Lokaler Einzelplatz";
        /// <summary>
        /// SaveSettings writes configuredRole into the file; its failure paths set only activeRole
        /// to Unavailable and leave configuredRole unchanged.
        /// </summary>
        static W6100NetworkRole configuredRole = W6100NetworkRole.Local;
        static W6100NetworkRole activeRole = W6100NetworkRole.Local;
        static DateTime lastLicenseRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Reads the DPAPI-protected marker for the current user with NetworkSettingsEntropy and
        /// returns its role, generation and settings hash. Two older formats are accepted with
        /// legacyMarker set and the other outputs left at their neutral values, so callers must
        /// check that flag. The current format is exactly five LF-terminated lines in a fixed
        /// order.
        /// </summary>
        static bool TryReadSettingsProtectionMarker(out W6100NetworkRole role,
                                                    out long markerGeneration,
                                                    out string settingsHash,
                                                    out bool legacyMarker)
        {
            // Outputs are preset so that every early false return leaves them neutral.
            role = W6100NetworkRole.Unavailable;
            markerGeneration = 0;
            settingsHash = "";
            legacyMarker = false;
            try
            {
                byte[] protectedBytes;
                // The read is capped at BrowserBodyLimit bytes.
                if (!TryReadFileBytesOnce(settingsProtectionMarkerFile,
                                          BrowserBodyLimit,
                                          out protectedBytes))
                    return false;
                // Unprotect throws when the blob was protected for another user or with other
                // entropy; the catch below turns that into false.
                byte[] bytes = ProtectedData.Unprotect(
                    protectedBytes, NetworkSettingsEntropy(),
                    DataProtectionScope.CurrentUser);
                // The second argument makes the decoder throw on invalid UTF-8 instead of
                // inserting replacement characters, so a damaged blob fails rather than parsing.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                // The exact legacy version-1 text carries no payload, so role, generation and hash
                // stay neutral.
                if (string.Equals(text,
                        "W-NETZWERK-EINSTELLUNGEN-PROTECTED-1",
                        StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                // A version-2 marker is recognised only by its first line; nothing after it is
                // parsed.
                if (text.StartsWith(
                        "W-NETZWERK-EINSTELLUNGEN-PROTECTED-2\n",
                        StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                // Only LF line endings with one trailing LF are allowed. Dropping that final LF
                // before the split yields exactly five parts, and a trailing blank line would make
                // six and fail.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith(
                        "\n", StringComparison.Ordinal))
                    return false;
                string[] lines = text.Substring(0, text.Length - 1)
                    .Split(new[] { '\n' });
                if (lines.Length != 5 ||
                    lines[0] != "W-NETZWERK-EINSTELLUNGEN-PROTECTED-3" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Mode=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("SettingsHash=", StringComparison.Ordinal))
                    return false;
                // The marker is bound to this installation; one taken from an installation with a
                // different id fails here.
                if (!string.Equals(lines[1].Substring("InstallationId=".Length),
                        installationId, StringComparison.Ordinal))
                    return false;
                // NumberStyles.None rejects signs and whitespace, and the round-trip comparison
                // rejects non-canonical digits. For example, "007" parses to 7, but "7" differs
                // from "007", so it is refused; zero is refused by the lower bound of 1.
                if (!long.TryParse(lines[2].Substring("Generation=".Length),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out markerGeneration) ||
                    markerGeneration < 1 ||
                    !string.Equals(lines[2].Substring("Generation=".Length),
                        markerGeneration.ToString(CultureInfo.InvariantCulture),
                        StringComparison.Ordinal))
                    return false;
                // Mode must be one of three exact, case-sensitive names; Unavailable or any other
                // text is rejected.
                switch (lines[3].Substring("Mode=".Length))
                {
                    case "Local": role = W6100NetworkRole.Local; break;
                    case "Server": role = W6100NetworkRole.Server; break;
                    case "Client": role = W6100NetworkRole.Client; break;
                    default: return false;
                }
                // The hash must be 64 hex characters, the length of a SHA-256 digest in hex, and
                // comparing it to its upper-case form rejects any lower-case a–f.
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                return settingsHash.Length == 64 &&
                    settingsHash.All(Uri.IsHexDigit) &&
                    string.Equals(settingsHash, settingsHash.ToUpperInvariant(),
                                  StringComparison.Ordinal);
            }
            catch
            {
                // Resets every output, so a role or generation already set before an exception
                // never leaves with a false result.
                role = W6100NetworkRole.Unavailable;
                markerGeneration = 0;
                settingsHash = "";
                legacyMarker = false;
                return false;
            }
        }

        /// <summary>
        /// Builds the anchor path as ProductRoot/Netzwerk-Sicherheitsanker/&lt;hash of customer
        /// id&gt;/&lt;hash of customer id and installation id&gt;.dat. The path is then passed
        /// through ValidateLocalCStoragePolicy with a label. Hashing keeps the raw ids out of the
        /// path.
        /// </summary>
        static string SettingsHighWaterPath()
        {
            string customerHash = Sha256Hex(Encoding.UTF8.GetBytes(
                W1703EditionConfig.CompatibilityCustomerId));
            // The customer id is joined with "|" before the installation id, so the same
            // installation id under another customer yields a different file name.
            string installationHash = Sha256Hex(Encoding.UTF8.GetBytes(
                W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            return W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(
                W1703DataSeparation.ProductRoot,
                "Netzwerk-Sicherheitsanker", customerHash,
                installationHash + ".dat"),
                "Schutzanker der Netzwerkeinstellungen");
        }

        /// <summary>
        /// The high-water entropy is the SHA-256 of a fixed label plus customer and installation
        /// id. Because it differs from NetworkSettingsEntropy, a marker blob cannot be unprotected
        /// as a high-water blob or the other way round.
        /// </summary>
        static byte[] NetworkSettingsHighWaterEntropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "SchiesssportManagerW|Mehrplatz|Generation3|" +
                    "NETZWERK-HIGHWATER-1|" +
                    W1703EditionConfig.CompatibilityCustomerId + "|" +
                    installationId));
        }

        /// <summary>
        /// Parses a high-water blob with the same strict rules as the current marker format, using
        /// its own header and entropy; there are no legacy forms. The path is passed in rather than
        /// computed here.
        /// </summary>
        static bool TryReadSettingsHighWater(string path,
                                             out W6100NetworkRole role,
                                             out long highWaterGeneration,
                                             out string settingsHash)
        {
            role = W6100NetworkRole.Unavailable;
            highWaterGeneration = 0;
            settingsHash = "";
            try
            {
                byte[] protectedBytes;
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out protectedBytes))
                    return false;
                byte[] bytes = ProtectedData.Unprotect(
                    protectedBytes, NetworkSettingsHighWaterEntropy(),
                    DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(bytes);
                // Same line-ending rule as the marker: LF only, with exactly one trailing LF.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith(
                    "\n", StringComparison.Ordinal)) return false;
                string[] lines = text.Substring(0, text.Length - 1)
                    .Split(new[] { '\n' });
                // Also binds the anchor to this installation id; any mismatch in structure or id
                // returns false.
                if (lines.Length != 5 ||
                    lines[0] != "W-NETZWERK-HIGHWATER-1" ||
                    !lines[1].StartsWith("InstallationId=",
                        StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Generation=",
                        StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Mode=",
                        StringComparison.Ordinal) ||
                    !lines[4].StartsWith("SettingsHash=",
                        StringComparison.Ordinal) ||
                    !string.Equals(lines[1].Substring(
                        "InstallationId=".Length), installationId,
                        StringComparison.Ordinal)) return false;
                // Same canonical-number rule as the marker: digits only, no leading zeros, at
                // least 1.
                if (!long.TryParse(lines[2].Substring("Generation=".Length),
                        NumberStyles.None, CultureInfo.InvariantCulture,
                        out highWaterGeneration) ||
                    highWaterGeneration < 1 ||
                    !string.Equals(lines[2].Substring("Generation=".Length),
                        highWaterGeneration.ToString(
                            CultureInfo.InvariantCulture),
                        StringComparison.Ordinal)) return false;
                switch (lines[3].Substring("Mode=".Length))
                {
                    case "Local": role = W6100NetworkRole.Local; break;
                    case "Server": role = W6100NetworkRole.Server; break;
                    case "Client": role = W6100NetworkRole.Client; break;
                    default: return false;
                }
                // Same 64-character upper-case hex rule as the marker hash.
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                return settingsHash.Length == 64 &&
                    settingsHash.All(Uri.IsHexDigit) &&
                    string.Equals(settingsHash, settingsHash.ToUpperInvariant(),
                                  StringComparison.Ordinal);
            }
            catch
            {
                // Resets all outputs, so a failure never leaks a partially parsed role or
                // generation.
                role = W6100NetworkRole.Unavailable;
                highWaterGeneration = 0;
                settingsHash = "";
                return false;
            }
        }

        /// <summary>
        /// Copies the backup into settingsFile only if the SHA-256 of its bytes equals
        /// expectedHash. It stages the content in a uniquely named ".restore" file and swaps it in,
        /// keeping the old primary as ".rollback". It then reads the result back against the anchor
        /// values. Failures inside the body return false, after undoing any swap that already
        /// happened.
        /// </summary>
        static bool RestoreSettingsFromBackup(string backup,
            W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash)
        {
            // Fresh GUIDs keep the temp and rollback names from colliding with leftovers of
            // earlier attempts.
            string restore = settingsFile + "." + Guid.NewGuid().ToString(
                "N") + ".restore";
            string rollback = settingsFile + "." + Guid.NewGuid().ToString(
                "N") + ".rollback";
            // File.Replace needs an existing target and File.Move fails if the target exists, so
            // this flag chooses the step and later the undo.
            bool hadPrimary = File.Exists(settingsFile);
            bool committed = false;
            try
            {
                byte[] restoredBytes;
                if (!TryReadFileBytesOnce(backup, BrowserBodyLimit,
                                          out restoredBytes))
                    return false;
                if (!string.Equals(Sha256Hex(restoredBytes), expectedHash,
                                   StringComparison.Ordinal))
                    return false;
                // The primary is only touched by the Replace or Move after the full content sits
                // in the temp file.
                WriteBytesDurably(restore, restoredBytes);
                if (hadPrimary)
                    File.Replace(restore, settingsFile, rollback, true);
                else
                    File.Move(restore, settingsFile);
                // From here on the primary has changed, so the catch must undo it.
                committed = true;
                W6100NetworkRole restoredRole;
                string restoredPayloadHash, restoredSettingsHash;
                // The read-back mismatch is thrown rather than returned, so the catch restores the
                // previous primary.
                if (!SettingsFileMatchesAnchor(settingsFile,
                        expectedRole, expectedGeneration, expectedHash,
                        out restoredRole, out restoredPayloadHash,
                        out restoredSettingsHash))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung der wiederhergestellten " +
                    "Netzwerkeinstellungen ist fehlgeschlagen.");
                // Failing to delete the rollback copy is ignored, because the restore itself has
                // succeeded.
                try { if (File.Exists(rollback)) File.Delete(rollback); }
                catch { }
                return true;
            }
            catch
            {
                try
                {
                    // If a primary existed, it is put back from the rollback copy. If none
                    // existed, the newly created file is removed. If nothing was committed, there
                    // is nothing to undo.
                    if (committed && hadPrimary && File.Exists(rollback))
                    {
                        if (File.Exists(settingsFile))
                            File.Replace(rollback, settingsFile, null, true);
                        else
                            File.Move(rollback, settingsFile);
                    }
                    else if (committed && !hadPrimary &&
                             File.Exists(settingsFile))
                        File.Delete(settingsFile);
                }
                catch { }
                return false;
            }
            finally
            {
                // The temp file remains only when the swap did not happen; it is removed on every
                // path.
                try { if (File.Exists(restore)) File.Delete(restore); }
                catch { }
            }
        }
        /// <summary>
        /// Same staged copy-then-verify pattern as RestoreSettingsFromBackup, but the source is
        /// settingsFile and the target is its ".bak" mirror. One operation id names both the temp
        /// and rollback files.
        /// </summary>
        static bool RestoreSettingsMirrorFromPrimary(
            W6100NetworkRole expectedRole, long expectedGeneration,
            string expectedHash)
        {
            string mirror = settingsFile + ".bak";
            string operationId = Guid.NewGuid().ToString("N");
            string temp = mirror + "." + operationId + ".tmp";
            string rollback = mirror + "." + operationId + ".rollback";
            bool hadMirror = File.Exists(mirror);
            bool committed = false;
            try
            {
                byte[] source;
                if (!TryReadFileBytesOnce(settingsFile, BrowserBodyLimit,
                                          out source)) return false;
                // The mirror is written only from a primary whose hash equals the expected anchor
                // hash.
                if (!string.Equals(Sha256Hex(source), expectedHash,
                                   StringComparison.Ordinal)) return false;
                WriteBytesDurably(temp, source);
                if (hadMirror)
                    File.Replace(temp, mirror, rollback, true);
                else
                    File.Move(temp, mirror);
                committed = true;
                W6100NetworkRole r;
                string payloadHash, settingsHash;
                // The mirror is read back against the same role, generation and hash; a mismatch
                // throws so the catch reverts it.
                if (!SettingsFileMatchesAnchor(mirror, expectedRole,
                    expectedGeneration, expectedHash, out r, out payloadHash,
                    out settingsHash))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung der gespiegelten Netzwerkeinstellungen ist fehlgeschlagen.");
                try { if (File.Exists(rollback)) File.Delete(rollback); }
                catch { }
                return true;
            }
            catch
            {
                try
                {
                    // Undo mirrors the primary case: restore the old mirror from rollback, or
                    // delete a mirror that did not exist before.
                    if (committed && hadMirror && File.Exists(rollback))
                    {
                        if (File.Exists(mirror))
                            File.Replace(rollback, mirror, null, true);
                        else
                            File.Move(rollback, mirror);
                    }
                    else if (committed && !hadMirror && File.Exists(mirror))
                        File.Delete(mirror);
                }
                catch { }
                return false;
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }
        /// <summary>
        /// Produces the exact five-line current format that TryReadSettingsProtectionMarker parses,
        /// protected for the current user. The hash is upper-cased here, so the reader's upper-case
        /// check passes even for lower-case input.
        /// </summary>
        static byte[] CreateSettingsProtectionMarkerBytes(
            W6100NetworkRole role, long markerGeneration, string settingsHash)
        {
            // Bad values throw before anything is formatted or protected.
            ValidateSettingsAnchorValues(role, markerGeneration, settingsHash);
            string text =
                "W-NETZWERK-EINSTELLUNGEN-PROTECTED-3\n" +
                "InstallationId=" + installationId + "\n" +
                "Generation=" + markerGeneration.ToString(
                    CultureInfo.InvariantCulture) + "\n" +
                "Mode=" + role.ToString() + "\n" +
                "SettingsHash=" + settingsHash.ToUpperInvariant() + "\n";
            // Strict UTF-8 encoding is used here as well, matching the strict decoder on the read
            // side.
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text),
                NetworkSettingsEntropy(), DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// High-water counterpart of the marker: same field layout, its own header line and its own
        /// entropy.
        /// </summary>
        static byte[] CreateSettingsHighWaterBytes(
            W6100NetworkRole role, long highWaterGeneration, string settingsHash)
        {
            ValidateSettingsAnchorValues(role, highWaterGeneration, settingsHash);
            string text = "W-NETZWERK-HIGHWATER-1\n" +
                "InstallationId=" + installationId + "\n" +
                "Generation=" + highWaterGeneration.ToString(
                    CultureInfo.InvariantCulture) + "\n" + "Mode=" +
                role.ToString() + "\nSettingsHash=" +
                settingsHash.ToUpperInvariant() + "\n";
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text),
                NetworkSettingsHighWaterEntropy(),
                DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// Throws unless the role is Local, Server or Client, the generation is at least 1, and the
        /// hash is 64 hex characters. Letter case is not checked because both creators upper-case
        /// the hash.
        /// </summary>
        static void ValidateSettingsAnchorValues(W6100NetworkRole role,
            long anchorGeneration, string settingsHash)
        {
            if ((role != W6100NetworkRole.Local &&
                 role != W6100NetworkRole.Server &&
                 role != W6100NetworkRole.Client) || anchorGeneration < 1 ||
                string.IsNullOrWhiteSpace(settingsHash) ||
                settingsHash.Length != 64 ||
                !settingsHash.All(Uri.IsHexDigit))
                throw new InvalidDataException(
                    "Ungültiger Schutzvermerk der Netzwerkeinstellungen.");
        }
        /// <summary>
        /// Replaces an existing target while keeping its old content at rollback, or moves the temp
        /// into place when there was no target.
        /// </summary>
        static void PromotePreparedFile(string temp, string target,
            string rollback, bool previousExists)
        {
            if (previousExists)
                File.Replace(temp, target, rollback, true);
            else
                File.Move(temp, target);
        }
        /// <summary>
        /// Does nothing for a file that was never promoted. If the file existed before, it is
        /// restored from rollback, and a missing rollback copy throws. If it did not exist, the
        /// promoted file is deleted.
        /// </summary>
        static void RollbackPromotedFile(string target, string rollback,
            bool previousExists, bool promoted)
        {
            if (!promoted) return;
            if (previousExists)
            {
                if (!File.Exists(rollback))
                    throw new InvalidDataException(
                        "Die Rollbackdatei fehlt: " +
                        Path.GetFileName(target));
                if (File.Exists(target))
                    File.Replace(rollback, target, null, true);
                else
                    File.Move(rollback, target);
            }
            else if (File.Exists(target))
                File.Delete(target);
        }
        /// <summary>
        /// Checks that a file is back in its pre-save state. A file that did not exist must still
        /// be absent. An existing file must hash the same as its snapshot, and a null snapshot
        /// counts as no match.
        /// </summary>
        static bool PreviousFileStateMatches(string path, bool previouslyExisted,
            byte[] previousBytes)
        {
            if (!previouslyExisted) return !File.Exists(path);
            // The read limit is never below the snapshot's length, so an identical file can be
            // read back in full.
            int limit = previousBytes == null ? BrowserBodyLimit :
                Math.Max(BrowserBodyLimit, previousBytes.Length);
            byte[] current;
            return previousBytes != null &&
                TryReadFileBytesOnce(path, limit, out current) &&
                string.Equals(Sha256Hex(current),
                              Sha256Hex(previousBytes),
                              StringComparison.Ordinal);
        }
        /// <summary>
        /// Confirms that all four settings files agree on one committed generation. The marker must
        /// be the current format at exactly expectedGeneration. The high-water anchor must match it
        /// in role, generation and hash. Both the primary and the mirror must match those anchor
        /// values.
        /// </summary>
        static bool TryValidateCommittedSettingsState(long expectedGeneration)
        {
            if (expectedGeneration < 1) return false;
            string highWaterPath = SettingsHighWaterPath();
            W6100NetworkRole markerRole;
            long markerGeneration;
            string markerHash;
            bool legacyMarker;
            if (!TryReadSettingsProtectionMarker(
                    out markerRole, out markerGeneration, out markerHash,
                    out legacyMarker) ||
                legacyMarker ||
                markerGeneration != expectedGeneration)
                return false;
            W6100NetworkRole highWaterRole;
            long highWaterGeneration;
            string highWaterHash;
            if (!TryReadSettingsHighWater(
                    highWaterPath, out highWaterRole, out highWaterGeneration,
                    out highWaterHash) ||
                highWaterRole != markerRole ||
                highWaterGeneration != markerGeneration ||
                !string.Equals(highWaterHash, markerHash,
                               StringComparison.Ordinal))
                return false;
            W6100NetworkRole primaryRole, mirrorRole;
            string primaryPayloadHash, primarySettingsHash;
            string mirrorPayloadHash, mirrorSettingsHash;
            // Both files are checked, and both must pass.
            bool primaryValid = SettingsFileMatchesAnchor(settingsFile,
                markerRole, markerGeneration, markerHash,
                out primaryRole, out primaryPayloadHash, out primarySettingsHash);
            bool mirrorValid = SettingsFileMatchesAnchor(settingsFile + ".bak",
                markerRole, markerGeneration, markerHash,
                out mirrorRole, out mirrorPayloadHash, out mirrorSettingsHash);
            return primaryValid && mirrorValid;
        }

        /// <summary>
        /// Writes the next settings generation to all four files, or leaves them as they were. A
        /// save is allowed only if the disk still holds the generation recorded in memory. The only
        /// exception is a first save, which needs either a legacy migration in progress or the
        /// license's initialization barrier. The in-memory generation advances only after every
        /// read-back has passed.
        /// </summary>
        static void SaveSettings()
        {
            if (string.IsNullOrWhiteSpace(settingsFile)) return;
            // Once the integrity flag is set, every later save refuses until that flag is cleared.
            if (settingsIntegrityFailure)
                throw new InvalidDataException(W6320LicenseText.T(
                    "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
            string mirror = settingsFile + ".bak";
            string sharedHighWaterPath = SettingsHighWaterPath();
            // The presence of any one of the four files counts as existing settings state.
            bool settingsObjectExists = File.Exists(settingsFile)
                || File.Exists(mirror) || File.Exists(settingsProtectionMarkerFile)
                || File.Exists(sharedHighWaterPath);
            // With a known generation, the disk must still hold exactly that generation. For
            // example, with settingsGeneration at 4, the marker and anchor must both say 4 and
            // both settings files must match, or the save is refused.
            if (settingsGeneration > 0)
            {
                if (!TryValidateCommittedSettingsState(settingsGeneration))
                {
                    settingsIntegrityFailure = true;
                    activeRole = W6100NetworkRole.Unavailable;
                    throw new InvalidDataException(W6320LicenseText.T(
                        "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
                }
            }
            else
            {
                // With no known generation, existing files are accepted only during a legacy
                // migration; otherwise they are treated as damage.
                if (settingsObjectExists &&
                    !legacySettingsMigrationInProgress)
                {
                    settingsIntegrityFailure = true;
                    activeRole = W6100NetworkRole.Unavailable;
                    throw new InvalidDataException(W6320LicenseText.T(
                        "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
                }
                // A first-ever save, outside migration, also requires the license's initialization
                // barrier.
                if (!legacySettingsMigrationInProgress &&
                    !W6320ProLicense.HasNetworkStateInitializationBarrier)
                {
                    settingsIntegrityFailure = true;
                    activeRole = W6100NetworkRole.Unavailable;
                    throw new InvalidDataException(
                        "Der irreversible Initialisierungsanker der Netzwerkeinstellungen fehlt.");
                }
            }
            // checked throws OverflowException at long.MaxValue instead of wrapping to a negative
            // number, and this happens before any file is touched.
            long nextGeneration = checked(settingsGeneration + 1);
            // The settings payload is six LF-terminated lines: a header, then installation id,
            // generation, mode, last server and last server id.
            string text =
                "W-NETZWERK-EINSTELLUNGEN-2\n" +
                "InstallationId=" + installationId + "\n" +
                "Generation=" + nextGeneration.ToString(CultureInfo.InvariantCulture) + "\n" +
                "Mode=" + configuredRole.ToString() + "\n" +
                "LastServer=" + lastServerAddress + "\n" +
                "LastServerId=" + lastServerId + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text),
                NetworkSettingsEntropy(), DataProtectionScope.CurrentUser);
            // The marker and anchor carry the hash of the protected bytes, so they name the exact
            // content written to both the primary and the mirror.
            string settingsHash = Sha256Hex(protectedBytes);
            byte[] markerBytes = CreateSettingsProtectionMarkerBytes(
                configuredRole, nextGeneration, settingsHash);
            byte[] highWaterBytes = CreateSettingsHighWaterBytes(
                configuredRole, nextGeneration, settingsHash);
            // One operation id ties together every temp and rollback name of this save.
            string operationId = Guid.NewGuid().ToString("N");
            string temp = settingsFile + "." + operationId + ".tmp";
            string rollback = settingsFile + "." + operationId + ".rollback";
            string mirrorTemp = mirror + "." + operationId + ".tmp";
            string mirrorRollback = mirror + "." + operationId + ".rollback";
            string markerTemp = settingsProtectionMarkerFile +
                "." + operationId + ".tmp";
            string markerRollback = settingsProtectionMarkerFile +
                "." + operationId + ".rollback";
            // The anchor's temp and rollback files sit in the anchor's own directory, so its
            // Replace stays on one volume.
            string highWaterTemp = Path.Combine(Path.GetDirectoryName(
                sharedHighWaterPath), "hwt-" + operationId + ".tmp");
            string highWaterRollback = Path.Combine(Path.GetDirectoryName(
                sharedHighWaterPath), "hwr-" + operationId + ".rbk");
            // These existence flags choose Replace or Move for each file, and the matching undo.
            bool primaryPrevious = File.Exists(settingsFile);
            bool mirrorPrevious = File.Exists(mirror);
            bool markerPrevious = File.Exists(
                settingsProtectionMarkerFile);
            bool highWaterPrevious = File.Exists(sharedHighWaterPath);
            bool primaryPromoted = false, mirrorPromoted = false;
            bool markerPromoted = false, highWaterPromoted = false;
            byte[] primaryPreviousBytes = null, mirrorPreviousBytes = null;
            byte[] markerPreviousBytes = null, highWaterPreviousBytes = null;
            // Takes snapshots of every existing file for the later state comparison. If any
            // existing file cannot be read, the save aborts before writing anything and sets the
            // integrity flag.
            if ((primaryPrevious && !TryReadFileBytesOnce(settingsFile,
                    BrowserBodyLimit, out primaryPreviousBytes)) ||
                (mirrorPrevious && !TryReadFileBytesOnce(mirror,
                    BrowserBodyLimit, out mirrorPreviousBytes)) ||
                (markerPrevious && !TryReadFileBytesOnce(
                    settingsProtectionMarkerFile, BrowserBodyLimit,
                    out markerPreviousBytes)) ||
                (highWaterPrevious && !TryReadFileBytesOnce(
                    sharedHighWaterPath, BrowserBodyLimit,
                    out highWaterPreviousBytes)))
            {
                settingsIntegrityFailure = true;
                activeRole = W6100NetworkRole.Unavailable;
                throw new InvalidDataException(W6320LicenseText.T(
                    "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
            }
            try
            {
                // Creates the anchor directory on a first save, before its temp file is written
                // there.
                Directory.CreateDirectory(Path.GetDirectoryName(sharedHighWaterPath));
                // All four temp files are written before any promotion, so a write failure leaves
                // the live files untouched; the finally removes the temps.
                WriteBytesDurably(temp, protectedBytes);
                WriteBytesDurably(mirrorTemp, protectedBytes);
                WriteBytesDurably(markerTemp, markerBytes);
                WriteBytesDurably(highWaterTemp, highWaterBytes);
                // Promotion order is primary, mirror, marker, high-water, and each step is read
                // back before the next begins.
                PromotePreparedFile(temp, settingsFile, rollback,
                                    primaryPrevious);
                primaryPromoted = true;
                W6100NetworkRole primaryRole;
                string primaryPayloadHash, primarySettingsHash;
                // A read-back mismatch throws, so the catch undoes what has been promoted so far.
                if (!SettingsFileMatchesAnchor(settingsFile, configuredRole,
                    nextGeneration, settingsHash, out primaryRole,
                    out primaryPayloadHash, out primarySettingsHash))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung der Netzwerkeinstellungen ist fehlgeschlagen.");
                PromotePreparedFile(mirrorTemp, mirror, mirrorRollback,
                                    mirrorPrevious);
                mirrorPromoted = true;
                if (!SettingsFileMatchesAnchor(mirror, configuredRole,
                    nextGeneration, settingsHash, out primaryRole,
                    out primaryPayloadHash, out primarySettingsHash))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung der gespiegelten Netzwerkeinstellungen ist fehlgeschlagen.");
                PromotePreparedFile(markerTemp, settingsProtectionMarkerFile,
                                    markerRollback, markerPrevious);
                markerPromoted = true;
                long committedMarkerGeneration;
                string committedSettingsHash;
                bool committedLegacyMarker;
                // The re-read marker must be the current format and carry the new role, generation
                // and hash.
                if (!TryReadSettingsProtectionMarker(
                    out primaryRole, out committedMarkerGeneration,
                    out committedSettingsHash, out committedLegacyMarker) ||
                    committedLegacyMarker || primaryRole != configuredRole ||
                    committedMarkerGeneration != nextGeneration ||
                    !string.Equals(committedSettingsHash, settingsHash,
                        StringComparison.Ordinal))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung des Schutzvermerks der Netzwerkeinstellungen ist fehlgeschlagen.");
                // The anchor is promoted last. A final full validation of nextGeneration then
                // confirms that all four files agree.
                PromotePreparedFile(highWaterTemp, sharedHighWaterPath,
                    highWaterRollback, highWaterPrevious);
                highWaterPromoted = true;
                W6100NetworkRole highWaterRole;
                long highWaterGeneration;
                string highWaterHash;
                if (!TryReadSettingsHighWater(sharedHighWaterPath,
                        out highWaterRole, out highWaterGeneration,
                        out highWaterHash) ||
                    highWaterRole != configuredRole ||
                    highWaterGeneration != nextGeneration ||
                    !string.Equals(highWaterHash, settingsHash,
                        StringComparison.Ordinal) ||
                    !TryValidateCommittedSettingsState(nextGeneration))
                    throw new InvalidDataException(
                    "Die Rückleseprüfung des unabhängigen Netzwerk-Sicherheitsankers ist fehlgeschlagen.");
                // Memory advances only after the whole commit has been verified, and a finished
                // save ends any legacy migration.
                settingsGeneration = nextGeneration;
                legacySettingsMigrationInProgress = false;
                // Leftover rollback copies are removed best-effort; the commit stands even if a
                // deletion fails.
                try { if (File.Exists(rollback)) File.Delete(rollback); }
                catch { }
                try { if (File.Exists(mirrorRollback)) File.Delete(mirrorRollback); }
                catch { }
                try { if (File.Exists(markerRollback)) File.Delete(markerRollback); }
                catch { }
                try { if (File.Exists(highWaterRollback))
                          File.Delete(highWaterRollback); }
                catch { }
            }
            catch (Exception firstError)
            {
                // Undo runs in reverse promotion order. Every step is attempted even if an earlier
                // one throws, and only the first rollback error is kept.
                Exception rollbackError = null;
                try { RollbackPromotedFile(sharedHighWaterPath,
                    highWaterRollback, highWaterPrevious,
                    highWaterPromoted); }
                catch (Exception error) { rollbackError = error; }
                try { RollbackPromotedFile(settingsProtectionMarkerFile,
                    markerRollback, markerPrevious, markerPromoted); }
                catch (Exception error) { if (rollbackError == null) rollbackError = error; }
                try { RollbackPromotedFile(mirror, mirrorRollback,
                    mirrorPrevious, mirrorPromoted); }
                catch (Exception error) { if (rollbackError == null) rollbackError = error; }
                try { RollbackPromotedFile(settingsFile, rollback,
                    primaryPrevious, primaryPromoted); }
                catch (Exception error) { if (rollbackError == null) rollbackError = error; }
                // Even when no undo step threw, each file must match its snapshot, or be absent if
                // it was absent before.
                if (rollbackError == null &&
                    (!PreviousFileStateMatches(settingsFile,
                         primaryPrevious, primaryPreviousBytes) ||
                     !PreviousFileStateMatches(mirror, mirrorPrevious,
                         mirrorPreviousBytes) ||
                     !PreviousFileStateMatches(settingsProtectionMarkerFile,
                         markerPrevious, markerPreviousBytes) ||
                     !PreviousFileStateMatches(sharedHighWaterPath,
                         highWaterPrevious, highWaterPreviousBytes)))
                    rollbackError = new InvalidDataException(
                        "Die Rückleseprüfung des zurückgesetzten Netzwerkzustands ist fehlgeschlagen.");
                // An undo that failed or did not restore the old state leaves the files in an
                // unknown mix. The integrity flag is set and the role becomes Unavailable, and the
                // original error is attached as the inner exception.
                if (rollbackError != null)
                {
                    settingsIntegrityFailure = true;
                    activeRole = W6100NetworkRole.Unavailable;
                    throw new InvalidDataException(
                        "Die Netzwerkeinstellungen konnten weder gespeichert noch sicher zurückgesetzt werden: " +
                        rollbackError.Message, firstError);
                }
                // After a clean undo, the original exception is rethrown with its stack trace
                // intact.
                throw;
            }
            finally
            {
                // Removes temp files left behind by promotions that never ran; deletion errors are
                // ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
                try { if (File.Exists(mirrorTemp)) File.Delete(mirrorTemp); }
                catch { }
                try { if (File.Exists(markerTemp)) File.Delete(markerTemp); }
                catch { }
                try { if (File.Exists(highWaterTemp)) File.Delete(highWaterTemp); }
                catch { }
            }
        }
        static string exclusiveMaintenanceOperation = "";
    }
    /// <summary>
    /// One result change for a participant in a competition, carried in W6100ResultUpdateBatch and
    /// serialized through resultSerializer.
    /// </summary>
    [Serializable]
    public sealed class W6100ResultUpdate
    {
        public string CompetitionId { get; set; }
        public string ParticipantId { get; set; }
        public int ExpectedRevision { get; set; }
        public List<decimal> SeriesValues { get; set; }
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        public string TotalCorrectionReason { get; set; }
        public decimal TieDistanceMm { get; set; }
        public bool TieDistanceEntered { get; set; }
        public int ManualPriority { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// The constructor gives non-null defaults. XmlSerializer creates the object through this
        /// constructor, so elements absent from the XML leave empty strings and an empty list
        /// rather than null.
        /// </summary>
        public W6100ResultUpdate()
        {
            CompetitionId = ""; ParticipantId = "";
            SeriesValues = new List<decimal>();
            TotalCorrectionReason = ""; Note = "";
        }
    }
    /// <summary>
    /// Root type of resultSerializer, wrapping any number of result updates.
    /// </summary>
    [Serializable]
    public sealed class W6100ResultUpdateBatch
    {
        public List<W6100ResultUpdate> Updates { get; set; }
        /// <summary>
        /// Updates is never null after construction, so an empty batch serializes and iterates
        /// without null checks.
        /// </summary>
        public W6100ResultUpdateBatch()
        {
            Updates = new List<W6100ResultUpdate>();
        }
    }
}
