/*
 * Loads, creates and stores the pairing code that clients and the server use to derive a shared
 * 32-byte protocol key, and keeps a generation-numbered list of known workstations on disk. Both
 * kinds of data are encrypted with Windows DPAPI for the current user. Each kind uses its own
 * SHA-256-derived entropy, so a file can only be decrypted with the matching purpose string or
 * installation values. Every write goes to a temporary file first, is promoted over the target, is
 * read back for comparison, and is reversed on failure. The workstation list lives in a primary
 * file and a mirror file. These are tied to a marker and an independent high-water file, which
 * record generation, ciphertext hash and server pairing hash. Any mismatch between them locks the
 * server through shared static role and status fields.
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
        /// <summary>
        /// Reads the stored client code and turns it into clientProtocolKey. No exception escapes
        /// this method. A missing or unreadable code sets activeRole to Unavailable only when the
        /// configured role is Client. Under any other role it just leaves the key null.
        /// </summary>
        private static void LoadClientPairingCode()
        {
            // The key is cleared before anything else, so every early return and every failure
            // path leaves no key from a previous load.
            clientProtocolKey = null;
            try
            {
                if (!File.Exists(clientPairingFile))
                {
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = "ARBEITSPLATZ-CODE FEHLT – keine lokale Datenfreigabe";
                    }
                    return;
                }
                // The purpose "ARBEITSPLATZ" must match the one used when writing the file.
                // Otherwise DPAPI unprotection throws and the catch below reports the code as
                // damaged.
                string protectedCode = ReadProtectedPairingFile(clientPairingFile, "ARBEITSPLATZ");
                string normalized = NormalizePairingCode(protectedCode);
                // Normalization removes hyphens, so a stored formatted code such as "ABCD-EFGH-…"
                // passes as well. The check then requires the exact configured length and every
                // character to be in PairingAlphabet.
                if (normalized.Length != PairingCodeLength || normalized.Any(c => PairingAlphabet.IndexOf(c) < 0))
                    throw new InvalidDataException("Der gespeicherte Arbeitsplatz-Code ist ungültig.");
                // The client derives its key from the normalized code, so it matches the key the
                // server derives from the same code.
                clientProtocolKey = DeriveProtocolKey(normalized);
            }
            catch
            {
                // Also catches the InvalidDataException thrown above, as well as DPAPI and strict
                // UTF-8 decoding errors, and handles them all as a damaged code.
                clientProtocolKey = null;
                if (configuredRole == W6100NetworkRole.Client)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "ARBEITSPLATZ-CODE BESCHÄDIGT – keine lokale Datenfreigabe";
                }
            }
        }

        /// <summary>
        /// Returns a copy of the cached server key after EnsureServerPairingCode has run. Callers
        /// can change the returned array without touching serverProtocolKey.
        /// </summary>
        private static byte[] GetServerProtocolKey()
        {
            EnsureServerPairingCode();
            return (byte[])serverProtocolKey.Clone();
        }

        /// <summary>
        /// Canonical form used for validation, formatting and key derivation. A null code becomes
        /// an empty string.
        /// </summary>
        private static string NormalizePairingCode(string code)
        {
            // Example: " abcd-efgh " trims to "abcd-efgh", upper-cases to "ABCD-EFGH" and keeps
            // only letters and digits, giving "ABCDEFGH". char.IsLetterOrDigit also keeps
            // non-ASCII letters, and the alphabet check in callers has to reject those.
            return new string((code ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Display form of a code. Input that does not normalize to exactly PairingCodeLength
        /// characters is returned normalized but without hyphens.
        /// </summary>
        private static string FormatPairingCode(string code)
        {
            string normalized = NormalizePairingCode(code);
            if (normalized.Length != PairingCodeLength) return normalized;
            // Takes four groups of four characters from offsets 0, 4, 8 and 12 and joins them with
            // hyphens, for example "ABCDEFGHJKLMNPQR" becomes "ABCD-EFGH-JKLM-NPQR".
            return string.Join("-", Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 4, 4)).ToArray());
        }

        /// <summary>
        /// Builds a new code from one random byte per character, using RandomBytes.
        /// </summary>
        private static string GeneratePairingCode()
        {
            byte[] random = RandomBytes(PairingCodeLength);
            var chars = new char[PairingCodeLength];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = PairingAlphabet[random[i] & 31];
            return new string(chars);
        }

        /// <summary>
        /// PBKDF2 over the normalized code, with 100000 iterations and 32 output bytes. The salt is
        /// the SHA-256 hash of a fixed string, so the same code always gives the same key on every
        /// machine.
        /// </summary>
        private static byte[] DeriveProtocolKey(string code)
        {
            byte[] salt;
            using (SHA256 sha256 = SHA256.Create())
            {
                salt = sha256.ComputeHash(Encoding.UTF8.GetBytes(
                    "SchiesssportManagerW|Mehrplatz|Generation3|W-MEHRPLATZ-5|PAARUNG"));
            }
            // The code is normalized again here, so formatted input and unformatted input give the
            // identical key.
            using (var derive = new Rfc2898DeriveBytes(NormalizePairingCode(code), salt, 100000))
                return derive.GetBytes(32);
        }

        /// <summary>
        /// Replaces the pairing file at path with a DPAPI-encrypted copy of code. Either the new
        /// content is committed and read back unchanged, or the previous file state is restored and
        /// the error is rethrown.
        /// </summary>
        private static void WriteProtectedPairingFile(string path, string code, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("Dateipfad für die W-Paarung fehlt.");
            byte[] plain = Encoding.UTF8.GetBytes(code);
            // The entropy depends on purpose, so a file written for one purpose cannot be read
            // back under another.
            byte[] stored = ProtectedData.Protect(plain, PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            string unique = Guid.NewGuid().ToString("N");
            // A fresh GUID makes the temporary and rollback names unique to this call, so parallel
            // or leftover attempts do not collide.
            string temporary = path + "." + unique + ".tmp";
            string rollbackPath = path + "." + unique + ".rollback";
            bool primaryExisted = File.Exists(path);
            bool committed = false;
            try
            {
                // The target is never touched until the full encrypted content exists in the
                // temporary file.
                WriteBytesDurably(temporary, stored);
                // File.Replace swaps in the new file and keeps the old one under rollbackPath for
                // the restore below. A first-time write simply renames the temporary file.
                if (primaryExisted)
                    File.Replace(temporary, path, rollbackPath, true);
                else
                    File.Move(temporary, path);
                // From this point the target holds the new content, so the catch block must undo
                // the change rather than only clean up.
                committed = true;
                // Reads the file back through the same DPAPI path and compares it ordinally with
                // code. This catches a write that succeeded at file level but does not decrypt to
                // the intended value.
                string readBack = ReadProtectedPairingFile(path, purpose);
                if (!string.Equals(readBack, code, StringComparison.Ordinal))
                    throw new InvalidDataException("Die Rückleseprüfung des geschützten W-Paarungscodes ist fehlgeschlagen.");
                // The old version is dropped only after the new content has been verified.
                if (File.Exists(rollbackPath)) File.Delete(rollbackPath);
            }
            catch (Exception exception)
            {
                try
                {
                    // Restores the previous file from rollbackPath if one existed. If the file is
                    // new, it is deleted so that no unverified code remains. Before commit nothing
                    // needs to be undone.
                    if (committed && primaryExisted && File.Exists(rollbackPath))
                    {
                        if (File.Exists(path)) File.Replace(rollbackPath, path, null, true);
                        else File.Move(rollbackPath, path);
                    }
                    else if (committed && !primaryExisted && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception rollbackException)
                {
                    // A failed rollback is reported as a new exception that keeps the original
                    // failure as its inner exception.
                    throw new InvalidDataException(
                        "Der W-Paarungscode konnte weder gespeichert noch sicher zurückgesetzt werden: " +
                        rollbackException.Message, exception);
                }
                // If the rollback succeeded, the original exception propagates unchanged.
                throw;
            }
            finally
            {
                // Removes the temporary file left behind when the failure happened before Replace
                // or Move. Errors during this cleanup are ignored.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// Reads at most BrowserBodyLimit bytes and decrypts them with the purpose-specific
        /// entropy.
        /// </summary>
        private static string ReadProtectedPairingFile(string path, string purpose)
        {
            byte[] stored;
            if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out stored))
                throw new InvalidDataException("Der geschützte W-Paarungscode besitzt eine unzulässige Größe.");
            // DPAPI throws if the data was protected by another user or with different entropy.
            // Callers treat that as a damaged file.
            byte[] plain = ProtectedData.Unprotect(stored, PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            // The strict decoder (throwOnInvalidBytes true) throws on invalid UTF-8 instead of
            // silently inserting replacement characters.
            return new UTF8Encoding(false, true).GetString(plain);
        }

        /// <summary>
        /// Builds a 32-byte DPAPI entropy value from a fixed prefix plus purpose. Different
        /// purposes give different entropy.
        /// </summary>
        private static byte[] PairingEntropy(string purpose)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(
                    "SchiesssportManagerW|Mehrplatz|Generation3|W-MEHRPLATZ-5|DPAPI|" + purpose));
            }
        }

        /// <summary>
        /// Rebuilds knownWorkstations from disk. The first matching case decides the outcome: a
        /// marker without a high-water file (old anchor migration), marker or high-water present
        /// (current scheme), no files at all (new server), or ledger files without anchors (old
        /// ledger migration). Any inconsistency throws and the server stays locked. Migration and
        /// first-time setup end in SaveWorkstationLedger, which writes generation 1.
        /// </summary>
        private static void LoadWorkstationLedger()
        {
            // The in-memory state is reset first, so a throw below leaves an empty list with
            // generation 0.
            knownWorkstations.Clear();
            workstationLedgerGeneration = 0L;
            string backupPath = workstationLedgerFile + ".bak";
            string highWaterPath = WorkstationLedgerHighWaterPath();
            bool hasMarker = File.Exists(workstationLedgerMarkerFile);
            bool hasHighWater = File.Exists(highWaterPath);

            // Old anchor case: a marker exists but no high-water file has been written yet.
            if (hasMarker && !hasHighWater)
            {
                long legacyGeneration;
                string legacyHash;
                string legacyAnchorHash;
                Dictionary<string, W6100KnownWorkstation> legacyAnyBranch;
                long legacyAnyGeneration;
                bool committedAnchorValid = TryReadWorkstationLedgerMarker(
                    out legacyGeneration, out legacyHash, out legacyAnchorHash, out bool legacyMarker);
                // Migration requires all of the following: a valid marker in the legacy scheme,
                // settingsGeneration exactly 1, and a primary file in the legacy
                // "W-ARBEITSPLAETZE-1" format, which always parses with generation 0. The backup
                // file is not consulted on this path.
                if (!committedAnchorValid || !legacyMarker || settingsGeneration != 1L
                    || (!TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out byte[] legacyLedgerBytes)
                    || !TryReadWorkstationLedgerBytes(
                        legacyLedgerBytes, out legacyAnyBranch, out legacyAnyGeneration, out bool legacyAnyBranchIsLegacy)
                    || !legacyAnyBranchIsLegacy)
                    || legacyAnyGeneration != 0L)
                {
                    throw new InvalidDataException("Der alte Schutzvermerk der Arbeitsplatzliste ist nicht eindeutig migrierbar. Der Server bleibt gesperrt.");
                }
                // legacyLedgerMigrationInProgress lets SaveWorkstationLedger overwrite the
                // existing files even though workstationLedgerGeneration is still 0.
                CopyWorkstationLedger(legacyAnyBranch, knownWorkstations);
                legacyLedgerMigrationInProgress = true;
                SaveWorkstationLedger();
                return;
            }

            // Current scheme: once either anchor file exists, both must exist and agree.
            if (hasMarker || hasHighWater)
            {
                long markerGeneration;
                string markerHash;
                string markerAnchorHash;
                bool markerLegacy;
                // Both anchors must agree on generation (at least 1), ciphertext hash and
                // server-code hash, and the marker must not be legacy. The recorded server-code
                // hash must also equal the hash of the current server pairing code, so replacing
                // the pairing code invalidates the stored list.
                if (!hasMarker || !hasHighWater
                    || !TryReadWorkstationLedgerMarker(
                        out markerGeneration, out markerHash, out markerAnchorHash, out markerLegacy)
                    || markerLegacy || markerGeneration < 1L
                    || !TryReadWorkstationLedgerHighWater(
                        highWaterPath, out long highWaterGeneration, out string highWaterHash, out string highWaterAnchorHash)
                    || highWaterGeneration != markerGeneration
                    || !string.Equals(highWaterHash, markerHash, StringComparison.Ordinal)
                    || !string.Equals(highWaterAnchorHash, markerAnchorHash, StringComparison.Ordinal)
                    || !TryReadServerPairingHash(out string currentServerCodeHash)
                    || !string.Equals(currentServerCodeHash, markerAnchorHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Der unabhängige Schutzanker der Arbeitsplatzliste ist beschädigt oder zurückgesetzt. Der Server bleibt gesperrt.");
                }

                // The primary file is used when its raw bytes hash to the anchored value and it
                // parses as a non-legacy list of the anchored generation.
                if (WorkstationLedgerFileMatchesAnchor(workstationLedgerFile,
                    markerGeneration, markerHash, out Dictionary<string, W6100KnownWorkstation> primary))
                {
                    // A mirror that does not match is rebuilt from the primary. Only when that
                    // rebuild also fails does the load stop.
                    if (!WorkstationLedgerFileMatchesAnchor(backupPath, markerGeneration, markerHash, out Dictionary<string, W6100KnownWorkstation> mirror)
                        && !RestoreWorkstationLedgerMirrorFromPrimary(markerGeneration, markerHash))
                    {
                        throw new InvalidDataException("Der Spiegel der geschützten Arbeitsplatzliste konnte nicht sicher wiederhergestellt werden.");
                    }
                    // The primary is read a second time after the mirror work, so the loaded list
                    // is taken from bytes that still match the anchor.
                    if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, markerGeneration, markerHash, out primary))
                        throw new InvalidDataException("Die geschützte Arbeitsplatzliste änderte sich während der Rückleseprüfung.");
                    workstationLedgerGeneration = markerGeneration;
                    CopyWorkstationLedger(primary, knownWorkstations);
                    return;
                }
                // If the primary does not match, the backup must match the anchor and must be
                // copied back over the primary. Example: when a save stopped after promoting the
                // new primary but before the marker, the marker still names the old hash. The
                // backup still holds the old bytes and is therefore restored here.
                if (!WorkstationLedgerFileMatchesAnchor(backupPath, markerGeneration, markerHash, out Dictionary<string, W6100KnownWorkstation> backup)
                    || !RestoreWorkstationLedgerFromBackup(backupPath, markerGeneration, markerHash))
                {
                    throw new InvalidDataException("Die geschützte Liste der bekannten W-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
                }
                workstationLedgerGeneration = markerGeneration;
                CopyWorkstationLedger(backup, knownWorkstations);
                return;
            }

            // No ledger, mirror or anchor exists. This is only accepted for a server whose pairing
            // code was created during this start, or whose settingsGeneration is 1.
            if (!File.Exists(workstationLedgerFile) && !File.Exists(backupPath))
            {
                if (!serverPairingCreatedThisStart && settingsGeneration != 1L)
                    throw new InvalidDataException("Die Arbeitsplatzhistorie fehlt trotz bereits initialisiertem Server. Der Server bleibt gesperrt.");
                SaveWorkstationLedger();
                return;
            }

            // Old ledger without anchors: settingsGeneration must be 1, and both primary and
            // backup must be legacy-format files with generation 0 and identical entries. Any
            // difference blocks migration.
            if (settingsGeneration != 1L
                || (!TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out byte[] primaryLegacyBytes)
                || !TryReadFileBytesOnce(backupPath, 256 * 1024, out byte[] backupLegacyBytes)
                || !TryReadWorkstationLedgerBytes(primaryLegacyBytes, out Dictionary<string, W6100KnownWorkstation> legacyPrimary,
                    out long primaryLegacyGeneration, out bool primaryLegacy)
                || !TryReadWorkstationLedgerBytes(backupLegacyBytes, out Dictionary<string, W6100KnownWorkstation> legacyBackup,
                    out long backupLegacyGeneration, out bool backupLegacy)
                || !primaryLegacy || !backupLegacy || primaryLegacyGeneration != 0L || backupLegacyGeneration != 0L
                || !WorkstationLedgersEqual(legacyPrimary, legacyBackup)))
            {
                throw new InvalidDataException("Die geschützte Liste der bekannten W-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
            }
            // Same migration step as in the old anchor case, starting from the primary entries.
            CopyWorkstationLedger(legacyPrimary, knownWorkstations);
            legacyLedgerMigrationInProgress = true;
            SaveWorkstationLedger();
        }

        /// <summary>
        /// Reads and parses one ledger file without checking any anchor. Generation and legacy flag
        /// are discarded, and any failure gives false with an empty dictionary.
        /// </summary>
        private static bool TryReadWorkstationLedger(string path,
            out Dictionary<string, W6100KnownWorkstation> loaded)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(path, 256 * 1024, out stored))
                    return false;
                // Both discard declarations use "_". The method answers only whether the file is
                // well-formed.
                return TryReadWorkstationLedgerBytes(stored, out loaded, out long _, out bool _);
            }
            catch
            {
                loaded.Clear();
                return false;
            }
        }

        /// <summary>
        /// Decrypts and parses ledger bytes. Format 2 is "W-ARBEITSPLAETZE-2\n", then
        /// "Generation=N\n", then one "key|licence|computer\n" line per workstation. Format 1 has
        /// no generation line and sets legacy. Every failure, including exceptions, returns false
        /// with an empty dictionary, generation 0 and legacy false.
        /// </summary>
        private static bool TryReadWorkstationLedgerBytes(byte[] stored,
            out Dictionary<string, W6100KnownWorkstation> loaded,
            out long loadedGeneration, out bool legacy)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            loadedGeneration = 0L;
            legacy = false;
            try
            {
                // Size limits are applied before decryption: empty input and input over 256 KiB
                // are rejected.
                if (stored == null || stored.Length == 0 || stored.Length > 256 * 1024)
                    return false;
                byte[] plain = ProtectedData.Unprotect(stored, WorkstationLedgerEntropy(),
                    DataProtectionScope.CurrentUser);
                string content = new UTF8Encoding(false, true).GetString(plain);
                // Only "\n" line endings are accepted, and the content must end with one, so the
                // last element of the split is always empty.
                if (content.IndexOf('\r') >= 0 || !content.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                // Example: "W-ARBEITSPLAETZE-2\nGeneration=3\nK|L|PC\n" splits into four elements:
                // the header, the generation line, one entry and "".
                string[] lines = content.Split(new[] { '\n' });
                int entryOffset;
                if (lines.Length >= 3 && lines[0] == "W-ARBEITSPLAETZE-2"
                    && lines[1].StartsWith("Generation=", StringComparison.Ordinal))
                {
                    // NumberStyles.None rejects signs and spaces. The round-trip comparison
                    // rejects leading zeros: "03" parses as 3, but "3" differs from "03".
                    // Generation 0 and negative values are rejected as well.
                    if (!long.TryParse(lines[1].Substring("Generation=".Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out loadedGeneration)
                        || loadedGeneration < 1L
                        || !string.Equals(loadedGeneration.ToString(CultureInfo.InvariantCulture),
                            lines[1].Substring("Generation=".Length), StringComparison.Ordinal))
                        return false;
                    entryOffset = 2;
                }
                else
                {
                    // Any header other than the two known ones fails. The legacy format only needs
                    // a header plus the trailing empty element.
                    if (lines.Length < 2 || lines[0] != "W-ARBEITSPLAETZE-1")
                        return false;
                    legacy = true;
                    entryOffset = 1;
                }
                // The upper bound allows at most MaximumKnownWorkstations entry lines between the
                // header lines and the final empty element.
                if (lines.Length < entryOffset + 1 || lines.Length > MaximumKnownWorkstations + entryOffset + 1
                    || lines[lines.Length - 1].Length != 0)
                    return false;
                for (int i = entryOffset; i < lines.Length - 1; i++)
                {
                    string[] parts = lines[i].Split(new[] { '|' });
                    Guid workstationGuid;
                    // The GUID must be 32 hex digits ("N"), after the "browser-" prefix of a browser
                    // login, and the computer name must be 1 to 64 characters and unchanged by
                    // CleanComputerName. A duplicate key, compared case-insensitively, rejects the
                    // whole file.
                    if (parts.Length != 3 || !Guid.TryParseExact(parts[0].StartsWith("browser-", StringComparison.Ordinal) ? parts[0].Substring(8) : parts[0], "N", out workstationGuid) ||
                        !IsValidIdentifier(parts[1], 96) ||
                        parts[2].Length <= 0 || parts[2].Length > 64 ||
                        !string.Equals(parts[2], CleanComputerName(parts[2]), StringComparison.Ordinal) ||
                        loaded.ContainsKey(parts[0]))
                        return false;
                    // Each stored entry becomes a new object, so the returned dictionary shares
                    // nothing with the input.
                    var workstation = new W6100KnownWorkstation();
                    workstation.LicenseId = parts[1];
                    workstation.ComputerName = parts[2];
                    loaded.Add(parts[0], workstation);
                }
                return true;
            }
            catch
            {
                // Failure resets all outputs, so callers never see a partly filled list or a stale
                // generation.
                loaded.Clear();
                loadedGeneration = 0L;
                legacy = false;
                return false;
            }
        }

        /// <summary>
        /// Writes knownWorkstations as generation N+1 in four steps: primary, mirror, marker,
        /// high-water. Each file is promoted from a temporary copy and verified before the next. If
        /// any step fails, all promoted files are rolled back in reverse order and compared with
        /// their byte snapshots, and the server is locked in every failure case.
        /// </summary>
        private static void SaveWorkstationLedger()
        {
            // Refuses to write more entries than the reader accepts, so a saved list can always be
            // loaded again.
            if (knownWorkstations.Count > MaximumKnownWorkstations)
                throw new InvalidDataException("Zu viele bekannte W-Arbeitsplätze.");
            string backupPath = workstationLedgerFile + ".bak";
            string highWaterPath = WorkstationLedgerHighWaterPath();
            bool hasOwnLedgerState = File.Exists(workstationLedgerFile) || File.Exists(backupPath)
                || File.Exists(workstationLedgerMarkerFile) || File.Exists(highWaterPath);
            // With a committed generation, the on-disk state must still match it. A change made
            // outside this process locks the server instead of being overwritten.
            if (workstationLedgerGeneration > 0L)
            {
                if (!TryValidateCommittedWorkstationLedgerState(workstationLedgerGeneration))
                {
                    FailWorkstationLedgerIntegrity();
                    throw new InvalidDataException("Die geschützte Arbeitsplatzliste wurde außerhalb der laufenden Transaktion verändert.");
                }
            }
            else if (hasOwnLedgerState && !legacyLedgerMigrationInProgress)
            {
                // Generation 0 with existing ledger files is only allowed during a migration.
                // Otherwise an unverified history would be replaced without notice.
                FailWorkstationLedgerIntegrity();
                throw new InvalidDataException("Eine unvollständige Arbeitsplatzhistorie darf nicht unbemerkt überschrieben werden.");
            }
            // Writing from a copy means the snapshot being serialized and later compared is fixed
            // for the rest of the method.
            var desired = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            CopyWorkstationLedger(knownWorkstations, desired);
            // checked makes a generation overflow throw before any file is touched.
            long nextGeneration = checked(workstationLedgerGeneration + 1L);
            var content = new StringBuilder("W-ARBEITSPLAETZE-2\n");
            content.Append("Generation=").Append(nextGeneration.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Entries are sorted by key, case-insensitively, so the same set of workstations
            // always produces the same plaintext.
            foreach (var kv in desired.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (kv.Value == null)
                    throw new InvalidDataException("Ungültiger Eintrag in der Arbeitsplatzliste.");
                content.Append(kv.Key).Append('|')
                    .Append(kv.Value.LicenseId).Append('|')
                    .Append(kv.Value.ComputerName).Append('\n');
            }
            byte[] plain = new UTF8Encoding(false, true).GetBytes(content.ToString());
            byte[] stored = ProtectedData.Protect(plain, WorkstationLedgerEntropy(),
                DataProtectionScope.CurrentUser);
            // The anchors record the hash of the encrypted bytes, not the plaintext. Any change to
            // the file bytes, even one that still decrypts, fails the anchor check.
            string targetHash = Sha256Hex(stored);
            string serverCodeHash;
            // Without a readable server pairing hash the list cannot be bound to the current code,
            // so the server is locked before anything is written.
            if (!TryReadServerPairingHash(out serverCodeHash))
            {
                FailWorkstationLedgerIntegrity();
                throw new InvalidDataException("Der Server-Paarungscode kann nicht sicher an die Arbeitsplatzliste gebunden werden.");
            }
            byte[] markerBytes = CreateWorkstationLedgerMarkerBytes(nextGeneration, targetHash, serverCodeHash);
            byte[] highWaterBytes = CreateWorkstationLedgerHighWaterBytes(
                nextGeneration, targetHash, serverCodeHash);
            string unique = Guid.NewGuid().ToString("N");
            string temporary = workstationLedgerFile + "." + unique + ".tmp";
            string primaryRollback = workstationLedgerFile + "." + unique + ".rollback";
            string backupTemporary = backupPath + "." + unique + ".tmp";
            string backupRollback = backupPath + "." + unique + ".rollback";
            string markerTemporary = workstationLedgerMarkerFile + "." + unique + ".tmp";
            string markerRollback = workstationLedgerMarkerFile + "." + unique + ".rollback";
            // The high-water files use short names in their own directory instead of suffixes on
            // the anchor path.
            string highWaterTemporary = Path.Combine(Path.GetDirectoryName(highWaterPath), "hwt-" + unique + ".tmp");
            string highWaterRollback = Path.Combine(Path.GetDirectoryName(highWaterPath), "hwr-" + unique + ".rbk");
            // The existence flags and byte snapshots taken here define the state the rollback must
            // reproduce exactly.
            bool primaryExisted = File.Exists(workstationLedgerFile);
            bool backupExisted = File.Exists(backupPath);
            bool markerExisted = File.Exists(workstationLedgerMarkerFile);
            bool highWaterExisted = File.Exists(highWaterPath);
            bool primaryCommitted = false, backupCommitted = false;
            bool markerCommitted = false, highWaterCommitted = false;
            byte[] previousPrimary = null, previousBackup = null;
            byte[] previousMarker = null, previousHighWater = null;
            // Every existing file must be readable within its size limit now. Otherwise a later
            // rollback could not be verified against its previous content.
            if (primaryExisted && !TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out previousPrimary)
                || backupExisted && !TryReadFileBytesOnce(backupPath, 256 * 1024, out previousBackup)
                || markerExisted && !TryReadFileBytesOnce(workstationLedgerMarkerFile, BrowserBodyLimit, out previousMarker)
                || highWaterExisted && !TryReadFileBytesOnce(highWaterPath, BrowserBodyLimit, out previousHighWater))
            {
                FailWorkstationLedgerIntegrity();
                throw new InvalidDataException("Der vorherige Arbeitsplatzlisten-Zustand kann nicht sicher gelesen werden.");
            }
            try
            {
                // The high-water directory is created first, because its temporary file is written
                // there.
                Directory.CreateDirectory(Path.GetDirectoryName(highWaterPath));
                // All four new files are written before any target is replaced. A write failure
                // here leaves every target unchanged.
                WriteBytesDurably(temporary, stored);
                WriteBytesDurably(backupTemporary, stored);
                WriteBytesDurably(markerTemporary, markerBytes);
                WriteBytesDurably(highWaterTemporary, highWaterBytes);
                // Promotion order matters. The anchors keep naming the old hash until both list
                // files are promoted and verified, so a load after a stop at this point can still
                // fall back to the old mirror.
                PromotePreparedFile(temporary, workstationLedgerFile, primaryRollback, primaryExisted);
                primaryCommitted = true;
                Dictionary<string, W6100KnownWorkstation> verifyPrimary;
                // The read-back must match the new hash and generation, and the entries must equal
                // the snapshot that was serialized.
                if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, nextGeneration, targetHash, out verifyPrimary)
                    || !WorkstationLedgersEqual(desired, verifyPrimary))
                    throw new InvalidDataException("Die Rückleseprüfung der geschützten Arbeitsplatzliste ist fehlgeschlagen.");
                PromotePreparedFile(backupTemporary, backupPath, backupRollback, backupExisted);
                backupCommitted = true;
                Dictionary<string, W6100KnownWorkstation> verifyMirror;
                if (!WorkstationLedgerFileMatchesAnchor(backupPath, nextGeneration, targetHash, out verifyMirror)
                    || !WorkstationLedgersEqual(desired, verifyMirror))
                    throw new InvalidDataException("Die Rückleseprüfung des Spiegels der Arbeitsplatzliste ist fehlgeschlagen.");
                // The marker is promoted only after both copies of the list are verified. Its
                // read-back must be non-legacy and carry the new generation, hash and server-code
                // hash.
                PromotePreparedFile(markerTemporary, workstationLedgerMarkerFile, markerRollback, markerExisted);
                markerCommitted = true;
                long verifiedGeneration;
                string verifiedHash;
                string verifiedAnchorHash;
                bool verifiedScheme;
                if (!TryReadWorkstationLedgerMarker(out verifiedGeneration, out verifiedHash, out verifiedAnchorHash, out verifiedScheme)
                    || verifiedScheme || verifiedGeneration != nextGeneration
                    || !string.Equals(verifiedHash, targetHash, StringComparison.Ordinal)
                    || !string.Equals(verifiedAnchorHash, serverCodeHash, StringComparison.Ordinal))
                    throw new InvalidDataException("Die Rückleseprüfung des Arbeitsplatzlisten-Markers ist fehlgeschlagen.");
                // The high-water file is promoted last. Its check ends with a full committed-state
                // validation for the new generation.
                PromotePreparedFile(highWaterTemporary, highWaterPath, highWaterRollback, highWaterExisted);
                highWaterCommitted = true;
                if (!TryReadWorkstationLedgerHighWater(highWaterPath, out verifiedGeneration, out verifiedHash, out verifiedAnchorHash)
                    || verifiedGeneration != nextGeneration
                    || !string.Equals(verifiedHash, targetHash, StringComparison.Ordinal)
                    || !string.Equals(verifiedAnchorHash, serverCodeHash, StringComparison.Ordinal)
                    || !TryValidateCommittedWorkstationLedgerState(nextGeneration))
                    throw new InvalidDataException("Die Rückleseprüfung des unabhängigen Arbeitsplatzlisten-Ankers ist fehlgeschlagen.");
                // The in-memory generation and migration flag are updated only after all four
                // files are verified.
                workstationLedgerGeneration = nextGeneration;
                legacyLedgerMigrationInProgress = false;
                // Rollback copies are no longer needed. Errors while deleting them are ignored,
                // because the commit is already complete.
                try { if (File.Exists(primaryRollback)) File.Delete(primaryRollback); } catch { }
                try { if (File.Exists(backupRollback)) File.Delete(backupRollback); } catch { }
                try { if (File.Exists(markerRollback)) File.Delete(markerRollback); } catch { }
                try { if (File.Exists(highWaterRollback)) File.Delete(highWaterRollback); } catch { }
            }
            catch (Exception exception)
            {
                // Rollback runs in reverse promotion order. Each step is attempted even if an
                // earlier one fails, and the first failure is kept for the report.
                Exception rollbackFailure = null;
                try { RollbackPromotedFile(highWaterPath, highWaterRollback, highWaterExisted, highWaterCommitted); }
                catch (Exception failure) { rollbackFailure = failure; }
                try { RollbackPromotedFile(workstationLedgerMarkerFile, markerRollback, markerExisted, markerCommitted); }
                catch (Exception failure) { if (rollbackFailure == null) rollbackFailure = failure; }
                try { RollbackPromotedFile(backupPath, backupRollback, backupExisted, backupCommitted); }
                catch (Exception failure) { if (rollbackFailure == null) rollbackFailure = failure; }
                try { RollbackPromotedFile(workstationLedgerFile, primaryRollback, primaryExisted, primaryCommitted); }
                catch (Exception failure) { if (rollbackFailure == null) rollbackFailure = failure; }
                // Even when every rollback call succeeds, each file must match its snapshot
                // exactly, including whether it exists at all.
                if (rollbackFailure == null)
                {
                    if (!PreviousFileStateMatches(workstationLedgerFile, primaryExisted, previousPrimary)
                        || !PreviousFileStateMatches(backupPath, backupExisted, previousBackup)
                        || !PreviousFileStateMatches(workstationLedgerMarkerFile, markerExisted, previousMarker)
                        || !PreviousFileStateMatches(highWaterPath, highWaterExisted, previousHighWater))
                        rollbackFailure = new InvalidDataException("Die Rückleseprüfung des zurückgesetzten Arbeitsplatzlisten-Zustands ist fehlgeschlagen.");
                }
                // Both failure paths stop the server and lock it. An unrecoverable rollback is
                // additionally wrapped in a new exception that keeps the original as its inner
                // exception.
                if (rollbackFailure != null)
                {
                    StopServer();
                    configuredRole = W6100NetworkRole.Server;
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste ist in einem unbekannten Zustand.";
                    throw new InvalidDataException("Die geschützte Arbeitsplatzliste konnte weder gespeichert noch sicher zurückgesetzt werden: " + rollbackFailure.Message, exception);
                }
                // The rollback succeeded, so the original exception is rethrown after locking. The
                // next start reloads the restored files.
                StopServer();
                configuredRole = W6100NetworkRole.Server;
                activeRole = W6100NetworkRole.Unavailable;
                statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste konnte nicht sicher gespeichert werden.";
                throw;
            }
            finally
            {
                // Temporary files that were never promoted are removed on every path, with errors
                // ignored.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                try { if (File.Exists(backupTemporary)) File.Delete(backupTemporary); } catch { }
                try { if (File.Exists(markerTemporary)) File.Delete(markerTemporary); } catch { }
                try { if (File.Exists(highWaterTemporary)) File.Delete(highWaterTemporary); } catch { }
            }
        }

        /// <summary>
        /// Common lock for integrity failures. The configured role is forced to Server and the
        /// active role to Unavailable.
        /// </summary>
        private static void FailWorkstationLedgerIntegrity()
        {
            StopServer();
            configuredRole = W6100NetworkRole.Server;
            activeRole = W6100NetworkRole.Unavailable;
            statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste besitzt keinen sicheren Zustand.";
        }

        /// <summary>
        /// Deep-copies entries into target after clearing it, skipping null values. If the same
        /// dictionary is passed as both arguments, it ends up empty.
        /// </summary>
        private static void CopyWorkstationLedger(Dictionary<string, W6100KnownWorkstation> source,
            Dictionary<string, W6100KnownWorkstation> target)
        {
            target.Clear();
            foreach (var pair in source)
            {
                if (pair.Value == null) continue;
                var copy = new W6100KnownWorkstation();
                copy.LicenseId = pair.Value.LicenseId;
                copy.ComputerName = pair.Value.ComputerName;
                target.Add(pair.Key, copy);
            }
        }

        /// <summary>
        /// Equality by key set and values. Licence IDs compare ordinally, computer names ignore
        /// case, and key lookup uses the comparer of right. Null dictionaries or null values are
        /// never equal.
        /// </summary>
        private static bool WorkstationLedgersEqual(Dictionary<string, W6100KnownWorkstation> left,
            Dictionary<string, W6100KnownWorkstation> right)
        {
            if (left == null || right == null || left.Count != right.Count)
                return false;
            foreach (var pair in left)
            {
                W6100KnownWorkstation other;
                if (pair.Value == null || !right.TryGetValue(pair.Key, out other) || other == null
                    || !string.Equals(pair.Value.LicenseId, other.LicenseId, StringComparison.Ordinal)
                    || !string.Equals(pair.Value.ComputerName, other.ComputerName, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The ledger entropy includes CompatibilityCustomerId and installationId. If either
        /// changes, existing ledger files no longer decrypt and therefore read as invalid.
        /// </summary>
        private static byte[] WorkstationLedgerEntropy()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(
                    "SchiesssportManagerW|Mehrplatz|Generation3|ARBEITSPLAETZE-1|" +
                    W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            }
        }

        /// <summary>
        /// A file matches when its raw bytes hash to expectedHash and it parses as a non-legacy
        /// list whose generation equals expectedGeneration.
        /// </summary>
        private static bool WorkstationLedgerFileMatchesAnchor(string path, long expectedGeneration,
            string expectedHash, out Dictionary<string, W6100KnownWorkstation> loaded)
        {
            try
            {
                long loadedGeneration;
                bool legacy;
                // The hash is checked before decryption, so a file with the wrong bytes is
                // rejected without being parsed.
                byte[] stored; if (TryReadFileBytesOnce(
                    path, 256 * 1024, out stored)
                    && string.Equals(Sha256Hex(stored), expectedHash, StringComparison.Ordinal)
                    && TryReadWorkstationLedgerBytes(stored,
                        out loaded, out loadedGeneration, out legacy)
                    && !legacy && loadedGeneration == expectedGeneration) { return true; }
            }
            catch { }
            // Every failed match, including one caused by an exception, returns a fresh empty
            // dictionary.
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Copies the backup bytes over the primary, provided they still hash to expectedHash, and
        /// verifies the result. Failures return false after undoing a committed replacement.
        /// </summary>
        private static bool RestoreWorkstationLedgerFromBackup(string backup, long expectedGeneration, string expectedHash)
        {
            bool restoreExisted = File.Exists(workstationLedgerFile);
            string unique = Guid.NewGuid().ToString("N");
            string temporary = workstationLedgerFile + "." + unique + ".restore";
            string rollbackPath = workstationLedgerFile + "." + unique + ".rollback";
            bool committed = false;
            try
            {
                byte[] expected;
                // The backup is read again here, even though the caller already checked it, so the
                // bytes actually copied are the ones hashed.
                if (!TryReadFileBytesOnce(backup, 256 * 1024, out expected))
                    return false;
                if (!string.Equals(Sha256Hex(expected), expectedHash, StringComparison.Ordinal))
                    return false;
                // Uses the same pattern as the other writers: temporary file, then Replace with a
                // rollback copy, or Move if the primary is missing.
                WriteBytesDurably(temporary, expected);
                if (restoreExisted)
                    File.Replace(temporary, workstationLedgerFile, rollbackPath, true);
                else
                    File.Move(temporary, workstationLedgerFile);
                committed = true;
                Dictionary<string, W6100KnownWorkstation> verified;
                // The read-back must also match the expected generation, not only the hash.
                if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, expectedGeneration, expectedHash, out verified))
                    throw new InvalidDataException("Die Rückleseprüfung der wiederhergestellten Arbeitsplatzliste ist fehlgeschlagen.");
                try { if (File.Exists(rollbackPath)) File.Delete(rollbackPath); } catch { }
                return true;
            }
            catch
            {
                // Undo errors are ignored. The caller only sees false and then locks the server.
                try
                {
                    if (committed && restoreExisted && File.Exists(rollbackPath))
                    {
                        if (File.Exists(workstationLedgerFile)) File.Replace(rollbackPath, workstationLedgerFile, null, true);
                        else File.Move(rollbackPath, workstationLedgerFile);
                    }
                    else if (committed && !restoreExisted && File.Exists(workstationLedgerFile))
                    {
                        File.Delete(workstationLedgerFile);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        /// <summary>
        /// Counterpart of the backup restore: rebuilds the ".bak" mirror from primary bytes that
        /// hash to expectedHash, verifies it, and returns false after undoing the change on any
        /// failure.
        /// </summary>
        private static bool RestoreWorkstationLedgerMirrorFromPrimary(long expectedGeneration, string expectedHash)
        {
            string backup = workstationLedgerFile + ".bak";
            bool backupExisted = File.Exists(backup);
            string unique = Guid.NewGuid().ToString("N");
            string temporary = backup + "." + unique + ".tmp";
            string rollbackPath = backup + "." + unique + ".rollback";
            bool committed = false;
            try
            {
                byte[] expected;
                // The primary is read again and its hash checked, so the mirror receives exactly
                // the anchored bytes.
                if (!TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out expected)
                    || !string.Equals(Sha256Hex(expected), expectedHash, StringComparison.Ordinal))
                    return false;
                WriteBytesDurably(temporary, expected);
                if (backupExisted)
                    File.Replace(temporary, backup, rollbackPath, true);
                else
                    File.Move(temporary, backup);
                committed = true;
                Dictionary<string, W6100KnownWorkstation> verified;
                if (!WorkstationLedgerFileMatchesAnchor(backup, expectedGeneration, expectedHash, out verified))
                    throw new InvalidDataException("Die Rückleseprüfung des wiederhergestellten Arbeitsplatzspiegels ist fehlgeschlagen.");
                try { if (File.Exists(rollbackPath)) File.Delete(rollbackPath); } catch { }
                return true;
            }
            catch
            {
                try
                {
                    if (committed && backupExisted && File.Exists(rollbackPath))
                    {
                        if (File.Exists(backup)) File.Replace(rollbackPath, backup, null, true);
                        else File.Move(rollbackPath, backup);
                    }
                    else if (committed && !backupExisted && File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }
    }
}
