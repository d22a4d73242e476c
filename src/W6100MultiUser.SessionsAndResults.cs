/*
 * Runs the multi-workstation side of the program: the server admits workstation sessions, hands
 * out short per-record edit locks, applies result edits that clients send back, and a periodic
 * maintenance tick expires sessions and locks and keeps the server authorization and client
 * connection current. The usual flow is as follows. A lock key is checked with
 * TryValidateParticipantLockKey and taken with AcquireLock. The client records the record's
 * revision in clientHeldLockRevisions. BuildClientResultUpdateBatch turns held locks into a batch,
 * which travels as base64 XML. ApplyClientResultUpdates checks lock ownership and revision before
 * writing, and UpdateClientLockRevisions resyncs the client afterwards. Only
 * BuildClientResultUpdateBatch and MaintenanceTick take gate themselves; the other methods read
 * and write the shared dictionaries without locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW {
    internal static partial class W6100MultiUser {
        /// <summary>
        /// Admits a workstation only if every check passes, in this order: valid server
        /// authorization, a well-formed installation id, a matching ledger binding, no active
        /// session for the same installation, the client limit, and free ledger capacity. Ledger
        /// writes are saved before any session exists. On a failed save the in-memory change is
        /// reverted, so the dictionary and the saved ledger agree. The client limit is checked
        /// before the ledger insert, so a refused client does not use up a ledger slot.
        /// </summary>
        private static W6100WireMessage HandleHello(W6100WireMessage request) {
            // Both license values are read once so that every check and the response below use the
            // same snapshot.
            int maximumClients = LicensedMaximumClients;
            string licenseId = activeServerLicenseId;
            if (maximumClients < 1 || !IsActiveServerAuthorizationValidLocked(licenseId))
                return NewResponse(false, "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.");
            if (!IsValidIdentifier(request.InstallationId, 64))
                return NewResponse(false, "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.");
            // The client's own license id is overwritten with the server's, so all later
            // comparisons and the stored binding use the server's license family.
            request.LicenseId = licenseId;
            string computer = CleanComputerName(request.ComputerName);

            bool createKnownWorkstation = false;
            W6100KnownWorkstation known;
            if (knownWorkstations.TryGetValue(request.InstallationId, out known)) {
                // A binding made under the demo authorization on the same computer is moved to the
                // full license. For example, known {Demo, "PC1"} with server license L and request
                // computer "pc1" becomes {L, "PC1"}, and the check below then passes.
                if (known != null &&
                    string.Equals(known.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal) &&
                    !string.Equals(request.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal) &&
                    string.Equals(known.ComputerName, computer, StringComparison.OrdinalIgnoreCase)) {
                    string previousLicenseId = known.LicenseId;
                    known.LicenseId = request.LicenseId;
                    try { SaveWorkstationLedger(); }
                    catch (Exception ex) {
                        known.LicenseId = previousLicenseId;
                        return NewResponse(false, "Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: " + ex.Message);
                    }
                }
                // Any remaining difference in license id or computer name (the name compared
                // case-insensitively) rejects the request, so an installation id copied to another
                // computer is refused.
                if (known == null || !string.Equals(known.LicenseId, request.LicenseId, StringComparison.Ordinal) || !string.Equals(known.ComputerName, computer, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Diese W-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.");
            } else {
                createKnownWorkstation = true;
            }

            W6100SessionInfo sameInstallation = sessions.Values.FirstOrDefault(delegate(W6100SessionInfo x) { return string.Equals(x.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase); });
            // A live session with the same installation id is always refused. A mismatched one
            // gets the stronger message; a matching one must first log off or time out in
            // RemoveExpiredSessionsAndLocks.
            if (sameInstallation != null &&
                (!string.Equals(sameInstallation.LicenseId, request.LicenseId, StringComparison.Ordinal) ||
                 !string.Equals(sameInstallation.ComputerName, computer, StringComparison.OrdinalIgnoreCase)))
                return NewResponse(false, "W-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.");
            if (sameInstallation != null)
                return NewResponse(false, "Diese W-Installationskennung ist bereits aktiv angemeldet. Bitte zuerst den vorhandenen Arbeitsplatz abmelden oder kurz auf dessen automatische Abmeldung warten.");
            if (!CanAdmitAdditionalClient(maximumClients, sessions.Count))
                return NewResponse(false, "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.");
            if (createKnownWorkstation) {
                // In this file ledger entries are only removed when a save fails, so once the cap
                // is reached every new installation is refused.
                if (knownWorkstations.Count >= MaximumKnownWorkstations)
                    return NewResponse(false, "Die sichere Liste bekannter W-Arbeitsplätze ist voll. Bitte den Hersteller-Support kontaktieren.");
                knownWorkstations.Add(request.InstallationId, new W6100KnownWorkstation {
                    LicenseId = request.LicenseId,
                    ComputerName = computer
                });
                try { SaveWorkstationLedger(); }
                catch (Exception ex) {
                    knownWorkstations.Remove(request.InstallationId);
                    return NewResponse(false, "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: " + ex.Message);
                }
            }

            DateTime now = DateTime.UtcNow;
            // Each session gets a fresh random 32-byte message key and starts its sequence and
            // request-rate counters at zero, with the rate window opening now.
            W6100SessionInfo session = new W6100SessionInfo {
                SessionId = Guid.NewGuid().ToString("N"),
                InstallationId = request.InstallationId,
                LicenseId = request.LicenseId,
                ComputerName = computer,
                ConnectedUtc = now,
                LastSeenUtc = now,
                MessageKey = RandomBytes(32),
                LastSequence = 0,
                RequestWindowUtc = now,
                RequestsInWindow = 0,
                LastSaveUtc = DateTime.MinValue
            };
            sessions.Add(session.SessionId, session);
            Broadcast(session.ComputerName + " hat sich angemeldet.", session.SessionId);
            UpdateServerStatus();
            W6100WireMessage response = NewResponse(true, "Am W-Server angemeldet");
            response.SessionId = session.SessionId;
            // The grant is built from the session's message key. Returning the generation as well
            // lets the client start from the server's current data generation.
            response.Payload = CreateW1NetworkGrant(session.MessageKey);
            response.LicenseId = licenseId;
            response.Generation = generation;
            return response;
        }

        /// <summary>
        /// Applies each update in place to the authoritative data and returns how many records
        /// actually changed. Malformed input throws InvalidDataException, while a missing record, a
        /// missing or expired lock, or a stale revision throws InvalidOperationException. Unchanged
        /// updates count zero but still renew their lock lease.
        /// </summary>
        private static int ApplyClientResultUpdates(AppData authoritative, W6100ResultUpdateBatch batch, string ownerSessionId) {
            if (authoritative == null || batch == null || batch.Updates == null)
                throw new InvalidDataException("Ungültiges Ergebnisdatenpaket.");
            // The client side builds at most four entries per batch, matching the limit named in
            // the message.
            if (batch.Updates.Count < 1 || batch.Updates.Count > MaximumResultUpdates)
                throw new InvalidDataException("Pro Speichervorgang sind ein bis vier Ergebnisdatensätze zulässig.");
            // Identifiers cannot contain '|' (see IsValidIdentifier), so the composite key is
            // unambiguous. Because the set ignores case, "A|p" and "a|P" count as the same item.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changedCount = 0;
            foreach (W6100ResultUpdate update in batch.Updates) {
                if (update == null || !IsValidIdentifier(update.CompetitionId, 64) || !IsValidIdentifier(update.ParticipantId, 64))
                    throw new InvalidDataException("Ein Ergebnisdatensatz besitzt keine gültige Kennung.");
                string itemKey = update.CompetitionId + "|" + update.ParticipantId;
                if (!seen.Add(itemKey)) throw new InvalidDataException("Ein Ergebnisdatensatz wurde doppelt gesendet.");
                CompetitionRecord competition = (authoritative.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(delegate(CompetitionRecord x) { return x != null && string.Equals(x.Id, update.CompetitionId, StringComparison.Ordinal); });
                ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(delegate(ParticipantResult x) { return x != null && string.Equals(x.Id, update.ParticipantId, StringComparison.Ordinal); });
                if (competition == null || participant == null) throw new InvalidOperationException("Der Ergebnisdatensatz existiert am Server nicht mehr. Bitte den aktuellen Serverstand übernehmen.");
                string recordKey = ParticipantLockKey(competition.Id, participant.Id);
                W6100LockInfo lockInfo;
                // The lock must exist, belong to this session and still be within its lease. A
                // lease ending 12:00:20 rejects an update handled at 12:00:21.
                if (!recordLocks.TryGetValue(recordKey, out lockInfo) || !string.Equals(lockInfo.SessionId, ownerSessionId, StringComparison.OrdinalIgnoreCase) || lockInfo.LeaseUntilUtc < DateTime.UtcNow)
                    throw new InvalidOperationException("Der Datensatz " + participant.FullName + " wurde ohne aktive Sperre gesendet. Bitte erneut öffnen.");
                // Optimistic concurrency: the revision the client saw when it locked or last
                // synced must equal the current one, so any save in between forces a reload.
                if (update.ExpectedRevision != participant.Revision) throw new InvalidOperationException("Der Datensatz " + participant.FullName + " wurde inzwischen geändert. Bitte neu laden und die Eingabe wiederholen.");
                ValidateResultUpdate(competition, update);
                if (!ResultUpdateChangesTarget(participant, update)) {
                    // Ein leerer Erfassungsrahmen ist lokal erlaubt. Er darf weder einen
                    // vorhandenen Serverstand mit Null überschreiben noch den gemeinsamen
                    // Datenzähler erhöhen oder Archiv-/Fristmechanismen auslösen.
                    lockInfo.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    continue;
                }
                // The series sum at correction time is stored next to the corrected total. For
                // series 95 and 97, the sum 192 is kept alongside a corrected 190, so
                // ResultUpdateChangesTarget can later see if the series changed under an unchanged
                // correction.
                decimal calculatedBeforeCorrection = update.SeriesValues.Sum();
                participant.SeriesValues = new List<decimal>(update.SeriesValues);
                participant.HasTotalCorrection = update.HasTotalCorrection;
                // When no correction is sent, all correction fields are reset to zero, empty or
                // MinValue, which is the state ResultUpdateChangesTarget relies on when it skips
                // comparing them.
                participant.CorrectedTotal = update.HasTotalCorrection ? update.CorrectedTotal : 0M;
                participant.CalculatedTotalAtCorrection = update.HasTotalCorrection ? calculatedBeforeCorrection : 0M;
                participant.TotalCorrectionReason = update.HasTotalCorrection ? (update.TotalCorrectionReason ?? "").Trim() : "";
                participant.TotalCorrectedAt = update.HasTotalCorrection ? DateTime.Now : DateTime.MinValue;
                participant.TieDistanceMm = update.TieDistanceMm;
                participant.TieDistanceEntered = update.TieDistanceEntered;
                participant.ManualPriority = update.ManualPriority;
                participant.Note = (update.Note ?? "").Trim();
                participant.ModifiedAt = DateTime.Now;
                // A revision of 0 or 1 becomes 2 and 5 becomes 6, so every changed record ends at
                // revision 2 or higher. The competition revision is raised the same way.
                participant.Revision = Math.Max(1, participant.Revision) + 1;
                competition.ModifiedAt = DateTime.Now;
                competition.Revision = Math.Max(1, competition.Revision) + 1;
                lockInfo.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                changedCount++;
            }
            return changedCount;
        }

        /// <summary>
        /// Returns true as soon as any field that ApplyClientResultUpdates would write differs.
        /// Null inputs count as a change. Reason and note are compared trimmed because they are
        /// stored trimmed. Correction details are compared only when a correction is on, since they
        /// are reset when it is off.
        /// </summary>
        private static bool ResultUpdateChangesTarget(ParticipantResult target, W6100ResultUpdate update) {
            if (target == null || update == null || update.SeriesValues == null) return true;
            // A null stored series list is compared as an empty list.
            if (!(target.SeriesValues ?? new List<decimal>()).SequenceEqual(update.SeriesValues)) return true;
            if (target.HasTotalCorrection != update.HasTotalCorrection) return true;
            if (update.HasTotalCorrection) {
                // Comparing against the new series sum makes a series change count even when the
                // corrected total and reason are identical.
                decimal calculatedBeforeCorrection = update.SeriesValues.Sum();
                if (target.CorrectedTotal != update.CorrectedTotal ||
                    target.CalculatedTotalAtCorrection != calculatedBeforeCorrection ||
                    !string.Equals((target.TotalCorrectionReason ?? "").Trim(), (update.TotalCorrectionReason ?? "").Trim(), StringComparison.Ordinal))
                    return true;
            }
            if (target.TieDistanceMm != update.TieDistanceMm || target.TieDistanceEntered != update.TieDistanceEntered ||
                target.ManualPriority != update.ManualPriority ||
                !string.Equals((target.Note ?? "").Trim(), (update.Note ?? "").Trim(), StringComparison.Ordinal))
                return true;
            return false;
        }

        /// <summary>
        /// Checks the competition's own bounds first, then the update. For example, 4 series, 10
        /// shots and a 10.9 maximum per shot give 109 per series and 436 overall. An official
        /// snapshot above zero replaces 436 for the total check. With a snapshot of 400, an
        /// uncorrected sum of 410 is rejected. With a correction, the sum may be 410 (only the
        /// per-series limit applies), but the corrected total must lie between 0 and 400.
        /// </summary>
        private static void ValidateResultUpdate(CompetitionRecord competition, W6100ResultUpdate update) {
            int series = competition.SeriesCount, shots = competition.ShotsPerSeries;
            decimal maximumShot = competition.MaxPerShot;
            if (series < 1 || series > 60 || shots < 1 || shots > 100 || maximumShot <= 0M || maximumShot > 100M)
                throw new InvalidDataException("Die Wettkampf-Wertungsgrenzen am Server sind ungültig.");
            if (update.SeriesValues == null || update.SeriesValues.Count != series)
                throw new InvalidDataException("Die Anzahl der Serien passt nicht zum Wettkampf.");
            decimal maximumSeries = shots * maximumShot;
            if (update.SeriesValues.Any(delegate(decimal x) { return x < 0M || x > maximumSeries; }))
                throw new InvalidDataException("Ein Serienwert liegt außerhalb der zulässigen Wettkampfgrenzen.");
            decimal maximumCalculatedResult = series * maximumSeries;
            decimal officialMaximum = competition.OfficialMaximumResultSnapshot > 0M
                ? competition.OfficialMaximumResultSnapshot
                : maximumCalculatedResult;
            decimal calculatedResult = update.SeriesValues.Sum();
            if (!update.HasTotalCorrection && calculatedResult > officialMaximum)
                throw new InvalidDataException("Das berechnete Gesamtergebnis liegt außerhalb der zulässigen Wettkampfgrenzen.");
            if (update.HasTotalCorrection) {
                if (update.CorrectedTotal < 0M || update.CorrectedTotal > officialMaximum)
                    throw new InvalidDataException("Das korrigierte Gesamtergebnis liegt außerhalb der zulässigen Wettkampfgrenzen.");
            }
            string reason = (update.TotalCorrectionReason ?? "").Trim();
            // A reason is limited to 500 characters even without a correction. With a correction,
            // it must be non-empty after trimming.
            if (reason.Length > 500 || (update.HasTotalCorrection && reason.Length == 0))
                throw new InvalidDataException("Für eine Gesamtkorrektur ist eine Begründung mit höchstens 500 Zeichen erforderlich.");
            if (update.TieDistanceMm < 0M || update.TieDistanceMm > 9999M)
                throw new InvalidDataException("Der Stech-/Abstandswert liegt außerhalb des zulässigen Bereichs.");
            if (update.ManualPriority < 0 || update.ManualPriority > 999)
                throw new InvalidDataException("Die manuelle Priorität liegt außerhalb des zulässigen Bereichs.");
            // The note length is measured before trimming, although the stored note is trimmed.
            if ((update.Note ?? "").Length > 2000)
                throw new InvalidDataException("Die Ergebnisnotiz darf höchstens 2000 Zeichen enthalten.");
        }

        /// <summary>
        /// Runs on the client. The lock map is copied under gate, and the local data is then read
        /// without it. Take(4) is applied before entries are skipped for bad keys or missing
        /// records, so more than four held locks means some are not sent, and which four depends on
        /// dictionary enumeration order. Invalid local data throws here, before anything is sent.
        /// </summary>
        private static W6100ResultUpdateBatch BuildClientResultUpdateBatch(AppData incoming) {
            W6100ResultUpdateBatch batch = new W6100ResultUpdateBatch();
            Dictionary<string, int> locks;
            lock (gate) locks = new Dictionary<string, int>(clientHeldLockRevisions, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> entry in locks.Take(4)) {
                string competitionId, participantId;
                if (!TryParseParticipantLockKey(entry.Key, out competitionId, out participantId)) continue;
                CompetitionRecord competition = (incoming.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(delegate(CompetitionRecord x) { return x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal); });
                ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(delegate(ParticipantResult x) { return x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal); });
                if (competition == null || participant == null) continue;
                W6100ResultUpdate update = new W6100ResultUpdate {
                    CompetitionId = competitionId,
                    ParticipantId = participantId,
                    ExpectedRevision = entry.Value,
                    SeriesValues = new List<decimal>(participant.SeriesValues ?? new List<decimal>()),
                    HasTotalCorrection = participant.HasTotalCorrection,
                    CorrectedTotal = participant.CorrectedTotal,
                    TotalCorrectionReason = participant.TotalCorrectionReason ?? "",
                    TieDistanceMm = participant.TieDistanceMm,
                    TieDistanceEntered = participant.TieDistanceEntered,
                    ManualPriority = participant.ManualPriority,
                    Note = participant.Note ?? ""
                };
                ValidateResultUpdate(competition, update);
                batch.Updates.Add(update);
            }
            return batch;
        }

        /// <summary>
        /// After receiving authoritative data, sets each held key to the server's current revision
        /// so the next batch passes the revision check. Keys that do not parse, or whose record no
        /// longer exists, are dropped. ToList lets the loop change the dictionary it iterates.
        /// </summary>
        private static void UpdateClientLockRevisions(AppData authoritative) {
            foreach (string key in clientHeldLockRevisions.Keys.ToList()) {
                string competitionId, participantId;
                if (!TryParseParticipantLockKey(key, out competitionId, out participantId)) {
                    clientHeldLockRevisions.Remove(key);
                    continue;
                }
                CompetitionRecord competition = (authoritative.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(delegate(CompetitionRecord x) { return x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal); });
                ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(delegate(ParticipantResult x) { return x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal); });
                if (participant == null) clientHeldLockRevisions.Remove(key);
                else clientHeldLockRevisions[key] = participant.Revision;
            }
        }

        /// <summary>
        /// The cap applies to the raw XML bytes before base64, so the transmitted string can be
        /// about a third longer than 262144 characters.
        /// </summary>
        private static string SerializeResultBatch(W6100ResultUpdateBatch value) {
            using (MemoryStream ms = new MemoryStream()) {
                resultSerializer.Serialize(ms, value);
                if (ms.Length > 262144L) throw new InvalidDataException("W-Ergebnisdatenpaket ist zu groß.");
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private static W6100ResultUpdateBatch DeserializeResultBatch(string value) {
            // A null or empty string decodes to zero bytes and is rejected below; a string that is
            // not valid base64 throws a FormatException from Convert.
            byte[] data = Convert.FromBase64String(value ?? "");
            if (data.Length == 0 || data.Length > 262144)
                throw new InvalidDataException("W-Ergebnisdatenpaket ist ungültig oder zu groß.");
            using (MemoryStream ms = new MemoryStream(data, writable: false))
                return (W6100ResultUpdateBatch)resultSerializer.Deserialize(ms);
        }

        /// <summary>
        /// Makes a deep copy by an XML round trip and enforces MaximumDataBytes on the way. The
        /// whole serialized form is built in memory before its size is checked.
        /// </summary>
        private static AppData CloneData(AppData value) {
            if (value == null) throw new InvalidDataException("Der W-Datenstand ist leer.");
            using (MemoryStream ms = new MemoryStream()) {
                dataSerializer.Serialize(ms, value);
                if (ms.Length > MaximumDataBytes) throw new InvalidDataException("W-Datenbestand ist größer als 8 MiB.");
                ms.Position = 0;
                return (AppData)dataSerializer.Deserialize(ms);
            }
        }

        /// <summary>
        /// Loads only once. Later calls keep the in-memory state, which ApplyClientResultUpdates
        /// mutates in place.
        /// </summary>
        private static void EnsureServerDataLoaded() {
            if (serverData == null) {
                serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                if (serverData == null) throw new InvalidDataException("Der autoritative Server-Datenstand ist leer.");
            }
        }

        /// <summary>
        /// Confirms the key's record exists in the server data and returns its current revision,
        /// which a client can store as the expected revision for its later save. The message is set
        /// on every path.
        /// </summary>
        private static bool TryValidateParticipantLockKey(string key, out int recordRevision, out string message) {
            string competitionId, participantId;
            recordRevision = 0;
            if (!TryParseParticipantLockKey(key, out competitionId, out participantId)) {
                message = "Ungültiger Sperrschlüssel.";
                return false;
            }
            EnsureServerDataLoaded();
            CompetitionRecord competition = (serverData.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(delegate(CompetitionRecord x) { return x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal); });
            ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(delegate(ParticipantResult x) { return x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal); });
            if (participant == null) {
                message = "Der zu sperrende Ergebnisdatensatz existiert am Server nicht mehr.";
                return false;
            }
            recordRevision = participant.Revision;
            message = "Datensatz kann reserviert werden.";
            return true;
        }

        private static bool IsValidLockKeySyntax(string key) {
            string competitionId, participantId;
            return TryParseParticipantLockKey(key, out competitionId, out participantId);
        }

        /// <summary>
        /// Accepts exactly "PARTICIPANT:&lt;competition&gt;:&lt;participant&gt;" with the prefix in
        /// exact case. Identifiers cannot contain ':', so a valid key always splits into three
        /// parts. "PARTICIPANT:c1:p7" yields c1 and p7, while "participant:c1:p7" fails.
        /// </summary>
        private static bool TryParseParticipantLockKey(string key, out string competitionId, out string participantId) {
            competitionId = "";
            participantId = "";
            string[] parts = (key ?? "").Split(':');
            if (parts.Length != 3 || !string.Equals(parts[0], "PARTICIPANT", StringComparison.Ordinal)) return false;
            if (!IsValidIdentifier(parts[1], 64) || !IsValidIdentifier(parts[2], 64)) return false;
            competitionId = parts[1];
            participantId = parts[2];
            return true;
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII. Spaces are
        /// never allowed.
        /// </summary>
        private static bool IsValidIdentifier(string value, int maximumLength) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength) return false;
            return value.All(delegate(char c) {
                return char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.';
            });
        }

        /// <summary>
        /// Expired sessions and leases are pruned first, so a lapsed foreign lock never blocks.
        /// Calling again from the owning session replaces the entry and renews its 20-second lease.
        /// The record itself is not checked here.
        /// </summary>
        private static bool AcquireLock(string key, string ownerSessionId, string ownerComputer, out string message) {
            RemoveExpiredSessionsAndLocks(false);
            W6100LockInfo existing;
            if (recordLocks.TryGetValue(key, out existing) && existing.SessionId != ownerSessionId) {
                message = "Dieser Schütze wird gerade am Arbeitsplatz '" + existing.ComputerName + "' bearbeitet. Nur dieser Datensatz ist gesperrt; alle anderen Schützen können geöffnet werden.";
                return false;
            }
            recordLocks[key] = new W6100LockInfo {
                LockKey = key,
                SessionId = ownerSessionId,
                ComputerName = ownerComputer,
                LeaseUntilUtc = ownerSessionId == "SERVER-LOKAL" ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(20)
            };
            message = "Datensatz für " + ownerComputer + " reserviert.";
            return true;
        }

        /// <summary>
        /// Timer-style callback; state is unused. The Interlocked flag makes an overlapping tick
        /// return at once. The server branch prunes, tries to regain authorization, clears locks
        /// while revoked, and trims excess sessions. The client branch sends a heartbeat or
        /// reconnects. An exception drops the client into reconnect mode or stops and locks the
        /// server.
        /// </summary>
        private static void MaintenanceTick(object state) {
            if (Interlocked.Exchange(ref maintenanceRunning, 1) != 0) return;
            try {
                bool refreshLicense;
                // The license is refreshed at most every 12 seconds, outside gate so the refresh
                // does not block other work.
                lock (gate) refreshLicense = (DateTime.UtcNow - lastLicenseRefreshUtc) >= TimeSpan.FromSeconds(12);
                if (refreshLicense) {
                    W6320ProLicense.Refresh();
                    lock (gate) lastLicenseRefreshUtc = DateTime.UtcNow;
                }

                if (IsServer) {
                    bool notifyRevokedClients = false;
                    lock (gate) {
                        RemoveExpiredSessionsAndLocks(true);
                        int maximum = LicensedMaximumClients;

                        if (!W1101LicenseMove.IsDeactivated) {
                            bool serverAuthorizationWasInvalid = serverAuthorizationRevoked ||
                                !IsActiveServerAuthorizationValidLocked(activeServerLicenseId);
                            if (serverAuthorizationWasInvalid) {
                                string licenseId;
                                DateTime demoExpiresUtc;
                                string ignoredStatus;
                                // A successful re-check of a previously invalid authorization
                                // installs the new license id and demo expiry and discards all
                                // record locks.
                                if (TryGetW1NetworkAuthorization(out licenseId, out demoExpiresUtc, out ignoredStatus)) {
                                    activeServerLicenseId = licenseId;
                                    activeDemoExpiresUtc = demoExpiresUtc;
                                    serverAuthorizationRevoked = false;
                                    recordLocks.Clear();
                                    UpdateServerStatus();
                                }
                            }
                        }

                        // The revoked state stays set until a later tick regains authorization.
                        // While it is set, each tick clears all locks and returns before session
                        // trimming. The finally block still resets the tick flag.
                        if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated) {
                            serverAuthorizationRevoked = true;
                            // Established W2 sessions may stay connected, but no new exclusive work may run.
                            recordLocks.Clear();
                            statusMessage = "W1-Lizenz deaktiviert – W2-Freigaben gesperrt.";
                            return;
                        }

                        if (!IsActiveServerAuthorizationValidLocked(activeServerLicenseId)) {
                            // The notification is sent after gate is released, below.
                            notifyRevokedClients = true;
                        } else {
                            if (sessions.Count > maximum) {
                                int excess = sessions.Count - maximum;
                                // Example: with a maximum of 3 and 5 sessions, the 2 with the
                                // oldest LastSeenUtc (ties broken by earliest ConnectedUtc) are
                                // removed along with their locks. ToList prevents changing the
                                // dictionary during enumeration.
                                foreach (W6100SessionInfo session in sessions.Values.OrderBy(delegate(W6100SessionInfo x) { return x.LastSeenUtc; }).ThenBy(delegate(W6100SessionInfo x) { return x.ConnectedUtc; }).Take(excess).ToList()) {
                                    sessions.Remove(session.SessionId);
                                    ReleaseSessionLocks(session.SessionId);
                                }
                                Broadcast(W6320LicenseText.T("Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet."), "");
                                UpdateServerStatus();
                            }
                        }
                    }
                    if (notifyRevokedClients) NotifyLicenseDeactivated();
                    return;
                }

                W6100NetworkRole role;
                lock (gate) role = configuredRole;
                if (role == W6100NetworkRole.Client && IsClient) {
                    W6100WireMessage response = ClientRequest("HEARTBEAT", "", "");
                    lock (gate) {
                        // The heartbeat reply supplies the current generation and
                        // newline-separated notices. Empty lines are dropped before they are
                        // queued locally.
                        generation = response.Generation;
                        if (!string.IsNullOrWhiteSpace(response.Payload))
                            localNotifications.AddRange(response.Payload.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                } else if (role == W6100NetworkRole.Client) {
                    // When not connected, the client first expires its local authorization if
                    // needed and then tries to reconnect.
                    ExpireClientAuthorizationIfNecessary();
                    string ignored;
                    ConnectAutomatically(out ignored);
                }
            } catch (Exception ex) {
                bool wasServer;
                lock (gate) {
                    // Any exception from either branch ends here. A client configuration clears
                    // session id, key, sequence and held locks so the next tick reconnects from
                    // scratch. The lost-connection notice is added only if the client was actually
                    // connected.
                    wasServer = configuredRole == W6100NetworkRole.Server || activeRole == W6100NetworkRole.Server;
                    if (configuredRole == W6100NetworkRole.Client) {
                        clientLease.MarkDisconnected();
                        if (activeRole == W6100NetworkRole.Client) localNotifications.Add(ComputerName + ", Verbindung verloren.");
                        activeRole = W6100NetworkRole.Unavailable;
                        sessionId = "";
                        clientSessionKey = null;
                        requestSequence = 0;
                        clientHeldLockRevisions.Clear();
                        statusMessage = "VERBINDUNG VERLOREN – automatische Neuanmeldung läuft: " + ex.Message;
                    }
                }
                ExpireClientAuthorizationIfNecessary();
                if (wasServer) {
                    // A server that fails its tick is stopped and left configured as server but
                    // unavailable.
                    StopServer();
                    lock (gate) {
                        configuredRole = W6100NetworkRole.Server;
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = W6320LicenseText.T("SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden.");
                    }
                }
            } finally {
                // Reset in finally so that an exception or early return never leaves later ticks
                // blocked.
                Interlocked.Exchange(ref maintenanceRunning, 0);
            }
        }

        /// <summary>
        /// A session unseen for more than 18 seconds is removed with its locks; for example,
        /// LastSeenUtc 12:00:00 is removed at 12:00:19. Leases that are past due are then dropped.
        /// The status is refreshed only when sessions were removed, not for lock expiry alone.
        /// </summary>
        private static void RemoveExpiredSessionsAndLocks(bool notify) {
            DateTime now = DateTime.UtcNow;
            List<W6100SessionInfo> removed = sessions.Values.Where(delegate(W6100SessionInfo x) { return now - x.LastSeenUtc > TimeSpan.FromSeconds(18); }).ToList();
            foreach (W6100SessionInfo session in removed) {
                sessions.Remove(session.SessionId);
                ReleaseSessionLocks(session.SessionId);
                if (notify) Broadcast(session.ComputerName + ", Verbindung verloren.", session.SessionId);
            }
            foreach (string key in recordLocks.Where(delegate(KeyValuePair<string, W6100LockInfo> x) { return x.Value.LeaseUntilUtc < now; }).Select(delegate(KeyValuePair<string, W6100LockInfo> x) { return x.Key; }).ToList())
                recordLocks.Remove(key);
            if (removed.Count > 0) UpdateServerStatus();
        }
    }
}
