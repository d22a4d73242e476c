/*
 * Keeps an XML journal of training revisions that paired mobile devices upload, along with the
 * device pairings and time-limited pairing invitations used to authenticate them. A change copies
 * the in-memory state, edits the copy and passes it to Persist. Persist writes a temporary file,
 * re-reads and checks it, swaps it in, and only then replaces the state and the per-training
 * history index. Pairing runs CreateInvitation, then AuthenticationKey and Pair for the device.
 * Uploads run AuthenticationKey and then Commit, which checks every session with ValidatePayload
 * before appending it. AnalysisRecords and ApplyAnalysis turn the newest revision of each training
 * into MobileSessionRecord entries, while a lock file held open exclusively keeps other stores and
 * ReplaceJournal off the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Journal of training revisions received from paired mobile devices.
    /// </summary>
    internal sealed partial class WPMTrainingStore : IDisposable
    {
        /// <summary>
        /// Upper limit for the journal in both bytes on disk and characters parsed: 134217728 is
        /// 2^27, so 128 MiB. Read, ValidateJournalBytes, SafeReaderSettings and Persist all enforce
        /// it.
        /// </summary>
        private const long MaximumStoreBytes = 134217728L;

        private readonly string path;
        /// <summary>
        /// Handle on Empfang.lock, opened with FileShare.None for the store's whole lifetime. While
        /// it is open, a second store on the same folder fails in its constructor, and so does
        /// ReplaceJournal. Dispose and CloseAndExportJournal release it.
        /// </summary>
        private readonly FileStream owner;
        /// <summary>
        /// Encrypts key material before it is stored as Base64 in the journal, and unprotect
        /// reverses it. By default both use DPAPI for the current user; tests can inject their own
        /// pair.
        /// </summary>
        private readonly Func<byte[], byte[]> protect;
        private readonly Func<byte[], byte[]> unprotect;
        /// <summary>
        /// Guards state, historyIndex and disposed. Public members take it for reads and for the
        /// whole copy-edit-persist cycle, so two changes cannot both start from the same old state.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Shared serializer for Persist and ExportJournal, which use it only inside the
        /// constructor or under gate. The static helpers create their own serializer instead.
        /// </summary>
        private readonly XmlSerializer journalSerializer = new XmlSerializer(typeof(WPMTrainingState));
        /// <summary>
        /// Last state that was successfully written to disk. It is replaced as a whole by Persist
        /// and never edited in place. Its list elements are shared with copies, and those copies
        /// swap elements out instead of mutating them.
        /// </summary>
        private WPMTrainingState state;
        private bool disposed;
        /// <summary>
        /// Maps member id + "\n" + training id to that training's revisions in journal order,
        /// matching the persisted state. Commit uses it to find earlier revisions without scanning
        /// the whole journal.
        /// </summary>
        private Dictionary<string, List<WPMTrainingRevision>> historyIndex = new Dictionary<string, List<WPMTrainingRevision>>(StringComparer.Ordinal);

        /// <summary>
        /// Raised after a Commit has persisted at least one new revision, outside the lock.
        /// Exceptions thrown by handlers are swallowed.
        /// </summary>
        internal event Action Changed;

        /// <summary>
        /// Number of active devices whose stored key could not be decrypted during the startup
        /// check. Those devices were revoked and have to be paired again.
        /// </summary>
        internal int KeysNeedingPairing { get; private set; }

        internal string ServerId
        {
            get { lock (gate) { return state.ServerId; } }
        }

        internal string ClubId
        {
            get { lock (gate) { return state.ClubId; } }
        }

        internal string ClubName
        {
            get { lock (gate) { return state.ClubName; } }
        }

        internal bool Enabled
        {
            get { lock (gate) { return state.Enabled; } }
        }

        /// <summary>
        /// Counts distinct member/training pairs, not revisions: a training stored in revisions 1,
        /// 2 and 3 counts once.
        /// </summary>
        internal int CurrentCount
        {
            get { lock (gate) { return historyIndex.Count; } }
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, the unit used for invitation ExpiresAt values.
        /// </summary>
        internal static long Now
        {
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        }

        /// <summary>
        /// Opens or creates the journal under dataRoot/M-Analyse/Trainingssync and takes the folder
        /// lock before reading anything. The order is lock, load or create, validate, build the
        /// index, then check the keys. Any failure releases the lock and rethrows, so nothing is
        /// left holding the folder.
        /// </summary>
        internal WPMTrainingStore(string dataRoot, string clubName, Func<byte[], byte[]> protectForTest = null, Func<byte[], byte[]> unprotectForTest = null)
        {
            string folder = Path.Combine(dataRoot, "M-Analyse", "Trainingssync");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "Trainingsjournal.xml");
            // The ASCII text passed to DPAPI is the optional entropy, so the same bytes must be
            // given to Unprotect or decryption fails.
            protect = protectForTest ?? (bytes => ProtectedData.Protect(bytes, Encoding.ASCII.GetBytes("WP-TRAINING/1"), DataProtectionScope.CurrentUser));
            unprotect = unprotectForTest ?? (bytes => ProtectedData.Unprotect(bytes, Encoding.ASCII.GetBytes("WP-TRAINING/1"), DataProtectionScope.CurrentUser));
            owner = new FileStream(Path.Combine(folder, "Empfang.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // A journal that exists but cannot be parsed or validated is not replaced. The
                // exception leaves receiving blocked until the file is dealt with.
                if (File.Exists(path))
                {
                    state = Read(path);
                }
                else
                {
                    // First start: fresh random server and club ids, and a required club name.
                    // Persist runs while state is still null, so it checks no earlier revisions.
                    state = new WPMTrainingState
                    {
                        ServerId = Guid.NewGuid().ToString("N"),
                        ClubId = Guid.NewGuid().ToString("N"),
                        ClubName = Clean(clubName, "Vereinsname", 200, true)
                    };
                    Persist(state);
                }
                // A freshly created journal is validated too, so both the load and create paths
                // leave the store in the same checked condition.
                ValidateState(state);
                // Persist may already have set historyIndex while creating the file. Clearing it
                // and indexing state.Revisions in journal order gives the same result on both
                // paths.
                historyIndex.Clear();
                foreach (WPMTrainingRevision revision in state.Revisions)
                {
                    IndexRevision(revision);
                }
                // Runs last because it may call Persist, which needs state and historyIndex to be
                // in place.
                VerifyLocalKeyAccess();
            }
            catch
            {
                owner.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rejects any DTD, resolves no external resources and caps the document at
        /// MaximumStoreBytes characters. Read, ValidateJournalBytes and the check that Persist
        /// reads back all parse with these settings.
        /// </summary>
        private static XmlReaderSettings SafeReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumStoreBytes
            };
        }

        /// <summary>
        /// Treats null as "" and then rejects the value with a 422 TrainingSyncFailure if it is too
        /// long, contains control characters, or is required but blank. Only the label "Notiz" lets
        /// newline and tab through. For example, Clean(null, "Heimatverein", 240) returns "", while
        /// Clean(" ", "Vereinsname", 200, true) throws.
        /// </summary>
        private static string Clean(string value, string label, int maximum, bool required = false)
        {
            if (value == null)
            {
                value = "";
            }
            if (value.Length > maximum
                || value.Any(c => char.IsControl(c) && (label != "Notiz" || (c != '\n' && c != '\t')))
                || (required && string.IsNullOrWhiteSpace(value)))
            {
                throw new TrainingSyncFailure("invalid-field", label + " fehlt oder ist ungültig.", 422);
            }
            return value;
        }

        /// <summary>
        /// Whole-journal consistency check used after every load and import. It requires schema 1
        /// and valid server and club ids, non-null lists within the size caps, and unique device
        /// ids. Every device needs valid ids. Every revision must point to an existing device with
        /// the same member and must be unique per member, training and revision. Its stored hash
        /// must match its payload, and the payload must pass ValidatePayload for that device's
        /// shooter.
        /// </summary>
        private static void ValidateState(WPMTrainingState value)
        {
            if (value == null || value.Schema != 1
                || !TrainingSyncCrypto.Id(value.ServerId) || !TrainingSyncCrypto.Id(value.ClubId)
                || value.Devices == null || value.Invitations == null || value.Revisions == null
                || value.Devices.Count > 10000 || value.Revisions.Count > 100000
                || value.Devices.GroupBy(d => d.DeviceId, StringComparer.Ordinal).Any(g => g.Count() > 1))
            {
                throw new InvalidDataException("Das Trainingsjournal ist unvollständig. Empfang bleibt gesperrt.");
            }
            foreach (WPMTrainingDevice device in value.Devices)
            {
                if (!TrainingSyncCrypto.Id(device.DeviceId) || !TrainingSyncCrypto.Id(device.MemberId) || !TrainingSyncCrypto.Id(device.ShooterId))
                {
                    throw new InvalidDataException("Trainingsjournal enthält eine ungültige Gerätezuordnung.");
                }
            }
            // The key joins member, training and revision number. Storing revision 2 of the same
            // training twice for one member fails here.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (WPMTrainingRevision record in value.Revisions)
            {
                // Linear lookup per revision, so the check costs devices times revisions. Both are
                // capped above at 10000 and 100000.
                WPMTrainingDevice device = value.Devices.FirstOrDefault(x => x.DeviceId == record.DeviceId);
                if (!TrainingSyncCrypto.Id(record.TrainingId) || record.Revision < 1 || device == null || device.MemberId != record.MemberId
                    || !seen.Add(record.MemberId + "\n" + record.TrainingId + "\n" + record.Revision.ToString(CultureInfo.InvariantCulture))
                    || !TrainingSyncCrypto.Equal(TrainingSyncCrypto.Hash(record.Payload), record.Sha256))
                {
                    throw new InvalidDataException("Trainingsjournal-Prüfsumme stimmt nicht. Empfang bleibt gesperrt.");
                }
                // The device's ShooterId is the id the payload snapshot must agree with. This
                // repeats the check Commit made when the revision arrived.
                ValidatePayload(record.Payload, record.TrainingId, record.Revision, device.ShooterId);
            }
        }

        /// <summary>
        /// Parses a journal file without validating it. Callers run ValidateState on the result.
        /// The size check happens before any parsing starts.
        /// </summary>
        private static WPMTrainingState Read(string file)
        {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaximumStoreBytes)
                {
                    throw new InvalidDataException("Trainingsjournal zu groß.");
                }
                using (XmlReader reader = XmlReader.Create(stream, SafeReaderSettings()))
                {
                    return (WPMTrainingState)new XmlSerializer(typeof(WPMTrainingState)).Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Parses and validates journal bytes, for example an exported or backed-up journal,
        /// without touching the store. It throws InvalidDataException when bytes is null or too
        /// large, and also on any ValidateState failure.
        /// </summary>
        internal static WPMTrainingState ValidateJournalBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaximumStoreBytes)
            {
                throw new InvalidDataException("Trainingsjournal fehlt oder ist zu groß.");
            }
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(stream, SafeReaderSettings()))
            {
                WPMTrainingState journal = (WPMTrainingState)new XmlSerializer(typeof(WPMTrainingState)).Deserialize(reader);
                ValidateState(journal);
                return journal;
            }
        }

        /// <summary>
        /// Serializes the in-memory state, which matches the last successful Persist, rather than
        /// reading the file.
        /// </summary>
        internal byte[] ExportJournal()
        {
            lock (gate)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    journalSerializer.Serialize(stream, state);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the journal file's bytes and marks the store disposed in one locked step. It
        /// also releases the folder lock, which ReplaceJournal needs exclusively, and any later
        /// Persist throws ObjectDisposedException.
        /// </summary>
        internal byte[] CloseAndExportJournal()
        {
            lock (gate)
            {
                byte[] bytes = File.ReadAllBytes(path);
                disposed = true;
                owner.Dispose();
                return bytes;
            }
        }

        /// <summary>
        /// Replaces or removes the journal of a folder that no store currently holds. The incoming
        /// bytes are fully validated before the lock file is touched. Passing null deletes the
        /// journal, so the next store starts with new ids.
        /// </summary>
        internal static void ReplaceJournal(string dataRoot, byte[] bytes, bool pauseReceiving)
        {
            string folder = Path.Combine(dataRoot, "M-Analyse", "Trainingssync");
            Directory.CreateDirectory(folder);
            string journalPath = Path.Combine(folder, "Trainingsjournal.xml");
            WPMTrainingState journal = bytes == null ? null : ValidateJournalBytes(bytes);
            // Pausing turns receiving off and drops all open invitations, so an imported journal
            // accepts no uploads or pairings until it is re-enabled.
            if (journal != null && pauseReceiving)
            {
                journal.Enabled = false;
                journal.Invitations.Clear();
            }
            // Opening the lock file with FileShare.None fails while a store instance still holds
            // it, so a live store's journal is never swapped out from under it.
            using (new FileStream(Path.Combine(folder, "Empfang.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (journal == null)
                {
                    if (File.Exists(journalPath))
                    {
                        File.Delete(journalPath);
                    }
                    return;
                }
                // Same write pattern as Persist: write a uniquely named temporary file, flush it
                // to disk, re-read and validate it, then replace the journal, keeping the old one
                // as .bak.
                string tempPath = journalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        new XmlSerializer(typeof(WPMTrainingState)).Serialize(stream, journal);
                        stream.Flush(true);
                    }
                    ValidateState(Read(tempPath));
                    if (File.Exists(journalPath))
                    {
                        File.Replace(tempPath, journalPath, journalPath + ".bak", true);
                    }
                    else
                    {
                        File.Move(tempPath, journalPath);
                    }
                }
                finally
                {
                    // Left over only when something failed before the move or replace. The
                    // existing journal then stays untouched.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions that mean a stored key or secret cannot be read, such as bad Base64, failed
        /// DPAPI decryption or wrong length. Any other exception is treated as fatal by
        /// VerifyLocalKeyAccess.
        /// </summary>
        private static bool IsKeyFailure(Exception ex)
        {
            return ex is CryptographicException || ex is FormatException || ex is ArgumentException;
        }

        /// <summary>
        /// Startup check that each stored secret can still be decrypted, for example under the
        /// current Windows user. Active devices whose key fails are replaced with revoked copies
        /// with an empty key, and KeysNeedingPairing is counted up. An unexpired invitation that
        /// fails only marks the state changed. If anything failed, receiving is disabled, all
        /// invitations are cleared, and the result is persisted.
        /// </summary>
        private void VerifyLocalKeyAccess()
        {
            WPMTrainingState next = Copy();
            bool changed = false;
            foreach (WPMTrainingDevice device in state.Devices.Where(x => !x.Revoked))
            {
                try
                {
                    byte[] key = Secret(device.ProtectedKey);
                    // The key is only decrypted as a test, so it is wiped at once.
                    Array.Clear(key, 0, key.Length);
                }
                catch (Exception ex)
                {
                    if (!IsKeyFailure(ex))
                    {
                        throw;
                    }
                    changed = true;
                    KeysNeedingPairing++;
                    WPMTrainingDevice broken = device;
                    // A revoked copy replaces the device entry instead of mutating it, because the
                    // old object is still part of state until Persist succeeds.
                    next.Devices = next.Devices.Select(x => !ReferenceEquals(x, broken) ? x : new WPMTrainingDevice
                    {
                        DeviceId = x.DeviceId,
                        DeviceLabel = x.DeviceLabel,
                        MemberId = x.MemberId,
                        MemberName = x.MemberName,
                        ShooterId = x.ShooterId,
                        ProtectedKey = "",
                        Revoked = true,
                        PairedUtc = x.PairedUtc
                    }).ToList();
                }
            }
            foreach (WPMTrainingInvitation invitation in state.Invitations.Where(x => x.ExpiresAt > Now))
            {
                try
                {
                    byte[] secret = Secret(invitation.ProtectedSecret);
                    Array.Clear(secret, 0, secret.Length);
                }
                catch (Exception ex)
                {
                    if (!IsKeyFailure(ex))
                    {
                        throw;
                    }
                    changed = true;
                }
            }
            // Revoked devices and expired invitations were skipped, so a journal whose only
            // unreadable secrets belong to those is left unchanged.
            if (changed)
            {
                next.Enabled = false;
                next.Invitations.Clear();
                Persist(next);
            }
        }

        /// <summary>
        /// The single path to disk for an instance. It enforces append-only revisions, writes and
        /// verifies a temporary file, and then commits state and index together. If it throws,
        /// state, historyIndex and the journal file all stay as they were, so callers can treat an
        /// exception as "nothing was accepted".
        /// </summary>
        private void Persist(WPMTrainingState next)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("WPMTrainingStore");
            }
            // The current revisions are the confirmed ones: next must keep them as the same
            // objects, in the same order, at the front of its list. New revisions may only be
            // appended.
            int confirmed = state != null ? state.Revisions.Count : 0;
            if (next.Revisions.Count < confirmed)
            {
                throw new InvalidOperationException("Bestätigte Trainingsrevisionen dürfen nicht entfernt werden.");
            }
            for (int index = 0; index < confirmed; index++)
            {
                if (!ReferenceEquals(state.Revisions[index], next.Revisions[index]))
                {
                    throw new InvalidOperationException("Bestätigte Originalrevisionen müssen unverändert bleiben.");
                }
            }
            // The index is built copy-on-write. Lists for touched keys are copied before
            // appending, so the live historyIndex stays correct if the write below fails. When no
            // revision was added, the existing index is kept.
            Dictionary<string, List<WPMTrainingRevision>> nextIndex = historyIndex;
            if (next.Revisions.Count > confirmed)
            {
                nextIndex = new Dictionary<string, List<WPMTrainingRevision>>(historyIndex, StringComparer.Ordinal);
                for (int index = confirmed; index < next.Revisions.Count; index++)
                {
                    WPMTrainingRevision revision = next.Revisions[index];
                    string key = revision.MemberId + "\n" + revision.TrainingId;
                    List<WPMTrainingRevision> existing;
                    List<WPMTrainingRevision> list = nextIndex.TryGetValue(key, out existing)
                        ? new List<WPMTrainingRevision>(existing)
                        : new List<WPMTrainingRevision>();
                    list.Add(revision);
                    nextIndex[key] = list;
                }
            }
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] writtenHash;
                // The serialized bytes are hashed while being written. leaveOpen on the
                // CryptoStream keeps the file stream usable for the size check and the flush to
                // disk.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (SHA256 sha = SHA256.Create())
                {
                    using (CryptoStream crypto = new CryptoStream(stream, sha, CryptoStreamMode.Write, true))
                    {
                        journalSerializer.Serialize(crypto, next);
                        crypto.FlushFinalBlock();
                        writtenHash = (byte[])sha.Hash.Clone();
                    }
                    // A journal over the cap is rejected after writing, and the temporary file is
                    // removed in finally. Commit then reports failure instead of confirming
                    // receipt.
                    if (stream.Length > MaximumStoreBytes)
                    {
                        throw new IOException("Trainingsjournal ist voll. Keine Übertragung wurde bestätigt.");
                    }
                    stream.Flush(true);
                }
                // Reads the file back through the same XML settings, hashing what is read, and
                // compares that with the hash of what was written. A file that does not parse or
                // differs fails before it can replace the journal.
                using (FileStream stream = File.OpenRead(tempPath))
                using (SHA256 sha = SHA256.Create())
                using (CryptoStream crypto = new CryptoStream(stream, sha, CryptoStreamMode.Read))
                using (XmlReader reader = XmlReader.Create(crypto, SafeReaderSettings()))
                {
                    while (reader.Read())
                    {
                    }
                    if (!TrainingSyncCrypto.Equal(TrainingSyncCrypto.Hex(writtenHash), TrainingSyncCrypto.Hex(sha.Hash)))
                    {
                        throw new IOException("Das geschriebene Trainingsjournal wurde verändert. Keine Übertragung wurde bestätigt.");
                    }
                }
                // File.Replace keeps the previous journal as .bak. On the first write there is
                // nothing to replace, so the file is moved instead.
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, path + ".bak", true);
                }
                else
                {
                    File.Move(tempPath, path);
                }
                // Assigned only after the file is in place, so readers under gate never see a
                // state that is not on disk.
                state = next;
                historyIndex = nextIndex;
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Only used while rebuilding the index at construction. Later additions go through the
        /// copy-on-write code in Persist.
        /// </summary>
        private void IndexRevision(WPMTrainingRevision row)
        {
            string key = row.MemberId + "\n" + row.TrainingId;
            List<WPMTrainingRevision> list;
            if (!historyIndex.TryGetValue(key, out list))
            {
                list = new List<WPMTrainingRevision>();
                historyIndex.Add(key, list);
            }
            list.Add(row);
        }

        /// <summary>
        /// Shallow copy: new lists holding the same element objects. Persist relies on this,
        /// because confirmed revisions must stay reference-equal. Changes therefore swap list
        /// elements or reassign lists instead of editing shared objects.
        /// </summary>
        private WPMTrainingState Copy()
        {
            return new WPMTrainingState
            {
                ServerId = state.ServerId,
                ClubId = state.ClubId,
                ClubName = state.ClubName,
                Enabled = state.Enabled,
                Devices = new List<WPMTrainingDevice>(state.Devices),
                Invitations = new List<WPMTrainingInvitation>(state.Invitations),
                Revisions = new List<WPMTrainingRevision>(state.Revisions)
            };
        }

        /// <summary>
        /// Base64-decodes and unprotects a stored secret, requiring exactly 32 bytes. The caller
        /// owns the returned array and should clear it after use.
        /// </summary>
        private byte[] Secret(string value)
        {
            byte[] secret = unprotect(Convert.FromBase64String(value));
            if (secret.Length != 32)
            {
                throw new CryptographicException("Trainingsschlüssel beschädigt.");
            }
            return secret;
        }

        private string Protected(byte[] bytes)
        {
            return Convert.ToBase64String(protect(bytes));
        }

        /// <summary>
        /// Public identity of this receiver, without secrets, for devices to discover.
        /// </summary>
        internal Dictionary<string, object> Information()
        {
            lock (gate)
            {
                return TrainingSyncCrypto.Object(new object[]
                {
                    "family", "WP-TRAINING",
                    "protocol", 1,
                    "serverId", state.ServerId,
                    "clubId", state.ClubId,
                    "clubName", state.ClubName
                });
            }
        }

        /// <summary>
        /// Persists the flag even when it does not change.
        /// </summary>
        internal void SetEnabled(bool enabled)
        {
            lock (gate)
            {
                WPMTrainingState next = Copy();
                next.Enabled = enabled;
                Persist(next);
            }
        }

        internal void SetClubName(string name)
        {
            lock (gate)
            {
                WPMTrainingState next = Copy();
                next.ClubName = Clean(name, "Vereinsname", 200, true);
                Persist(next);
            }
        }

        /// <summary>
        /// Creates a single-use pairing invitation for an active member and returns it as JSON. It
        /// holds the address, ids, club name, a hex secret and the expiry. The secret is stored
        /// only in protected form, and the plain copy is wiped in finally, even when Persist fails.
        /// </summary>
        internal string CreateInvitation(string address, MemberRecord member)
        {
            if (member == null || !member.Active || !TrainingSyncCrypto.Id(member.Id))
            {
                throw new InvalidOperationException("Ein aktives Mitglied muss ausgewählt sein.");
            }
            lock (gate)
            {
                WPMTrainingState next = Copy();
                // Expired invitations are dropped when the next invitation is created, and the cap
                // of 100 counts only the unexpired ones.
                next.Invitations = next.Invitations.Where(x => x.ExpiresAt > Now).ToList();
                if (next.Invitations.Count >= 100)
                {
                    throw new IOException("Zu viele offene Kopplungseinladungen.");
                }
                byte[] secret = TrainingSyncCrypto.Random(32);
                try
                {
                    // ExpiresAt is 900000 ms after now, so 15 minutes: an invitation created at
                    // Now = 1000000 expires at 1900000. A null MExchangeShooterId leaves
                    // ExpectedShooterId empty, and Pair then accepts any valid shooter id.
                    WPMTrainingInvitation invitation = new WPMTrainingInvitation
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        MemberId = member.Id,
                        MemberName = member.FullName,
                        ExpectedShooterId = member.MExchangeShooterId,
                        ProtectedSecret = Protected(secret),
                        ExpiresAt = Now + 900000L
                    };
                    next.Invitations.Add(invitation);
                    Persist(next);
                    // Read after Persist, so state already holds the new invitation. The ids come
                    // from the just-written journal.
                    return TrainingSyncCrypto.Json().Serialize(TrainingSyncCrypto.Object(new object[]
                    {
                        "format", "WP-TRAINING-INVITATION",
                        "protocol", 1,
                        "address", address,
                        "serverId", state.ServerId,
                        "clubId", state.ClubId,
                        "clubName", state.ClubName,
                        "invitationId", invitation.Id,
                        "secret", TrainingSyncCrypto.Hex(secret),
                        "expiresAt", invitation.ExpiresAt
                    }));
                }
                finally
                {
                    Array.Clear(secret, 0, secret.Length);
                }
            }
        }

        /// <summary>
        /// Returns the key used to check a request frame: the invitation secret when pairing,
        /// otherwise the device key. Both require receiving to be enabled and the frame's serverId
        /// to match. The caller must clear the returned array.
        /// </summary>
        internal byte[] AuthenticationKey(Dictionary<string, object> frame, bool pairing)
        {
            TrainingSyncCrypto.ValidateFrame(frame);
            lock (gate)
            {
                if (!state.Enabled || state.ServerId != TrainingSyncCrypto.Text(frame, "serverId"))
                {
                    throw new TrainingSyncFailure("unauthorized", "Trainingsfreigabe fehlt.", 401);
                }
                if (pairing)
                {
                    string id = TrainingSyncCrypto.Text(frame, "requestId");
                    string deviceId = TrainingSyncCrypto.Text(frame, "deviceId");
                    // An invitation stays usable until it expires for the device it was bound to.
                    // This lets that device repeat a pairing whose reply was lost, while any other
                    // device is refused.
                    WPMTrainingInvitation invitation = state.Invitations.FirstOrDefault(x =>
                        x.Id == id && x.ExpiresAt > Now && (string.IsNullOrEmpty(x.PairedDeviceId) || x.PairedDeviceId == deviceId));
                    if (invitation == null)
                    {
                        throw new TrainingSyncFailure("unauthorized", "Kopplungseinladung ist ungültig oder abgelaufen.", 401);
                    }
                    return Secret(invitation.ProtectedSecret);
                }
                // Revoked devices are treated as unknown, so their requests fail with 401.
                WPMTrainingDevice device = state.Devices.FirstOrDefault(x => x.DeviceId == TrainingSyncCrypto.Text(frame, "deviceId") && !x.Revoked);
                if (device == null)
                {
                    throw new TrainingSyncFailure("unauthorized", "Gerät ist nicht freigegeben.", 401);
                }
                return Secret(device.ProtectedKey);
            }
        }

        /// <summary>
        /// Key lookup for device discovery. It refuses with CryptographicException when the store
        /// is disposed, receiving is off, the server id differs, or the device is unknown or
        /// revoked.
        /// </summary>
        internal byte[] DiscoveryKey(string serverId, string deviceId)
        {
            lock (gate)
            {
                if (disposed || !state.Enabled || serverId != state.ServerId)
                {
                    throw new CryptographicException("Trainingssuche nicht freigegeben.");
                }
                WPMTrainingDevice device = state.Devices.FirstOrDefault(x => x.DeviceId == deviceId && !x.Revoked);
                if (device == null)
                {
                    throw new CryptographicException("Gerät nicht freigegeben.");
                }
                return Secret(device.ProtectedKey);
            }
        }

        /// <summary>
        /// Completes pairing for the device in the frame using the invitation in requestId, and
        /// returns the device key in hex. A new or revoked device gets a fresh 32-byte key. The
        /// first successful call binds the invitation to the device and persists. A repeat call
        /// from the same device returns the same key without writing again.
        /// </summary>
        internal Dictionary<string, object> Pair(Dictionary<string, object> frame, Dictionary<string, object> body)
        {
            // shooterName and homeClub are checked for shape only and are not stored anywhere.
            TrainingSyncCrypto.Keys(body, new[] { "deviceLabel", "shooterId", "shooterName", "homeClub" });
            string deviceLabel = Clean(TrainingSyncCrypto.Text(body, "deviceLabel"), "Gerätename", 128, true);
            string shooterId = Clean(TrainingSyncCrypto.Text(body, "shooterId"), "M-Schützenkennung", 128, true);
            if (!TrainingSyncCrypto.Id(shooterId))
            {
                throw new TrainingSyncFailure("invalid-shooter", "M-Schützenkennung ist ungültig.", 422);
            }
            Clean(TrainingSyncCrypto.Text(body, "shooterName"), "Schützenname", 240, false);
            Clean(TrainingSyncCrypto.Text(body, "homeClub"), "Heimatverein", 240, false);
            lock (gate)
            {
                string id = TrainingSyncCrypto.Text(frame, "requestId");
                string deviceId = TrainingSyncCrypto.Text(frame, "deviceId");
                // Unlike AuthenticationKey, this lookup does not filter on the bound device. The
                // bound-device rule is applied just below so it can report 409 instead of 401.
                WPMTrainingInvitation invitation = state.Invitations.FirstOrDefault(x => x.Id == id && x.ExpiresAt > Now);
                if (!state.Enabled || invitation == null
                    || (!string.IsNullOrEmpty(invitation.PairedDeviceId) && invitation.PairedDeviceId != deviceId))
                {
                    throw new TrainingSyncFailure("invitation-used", "Kopplungseinladung ist bereits verwendet oder abgelaufen.", 409);
                }
                if (!string.IsNullOrEmpty(invitation.ExpectedShooterId) && invitation.ExpectedShooterId != shooterId)
                {
                    throw new TrainingSyncFailure("wrong-shooter", "Die Einladung gehört zu einer anderen M-Schützenkennung.", 403);
                }
                // Device ids are unique in the journal, so at most one entry can match.
                WPMTrainingDevice device = state.Devices.FirstOrDefault(x => x.DeviceId == deviceId);
                if (device != null)
                {
                    // An existing device stays tied to its member and shooter. A revoked device
                    // can be re-keyed only through an invitation that is not yet bound: once
                    // bound, the invitation's device has already paired.
                    if (device.MemberId != invitation.MemberId || device.ShooterId != shooterId
                        || (device.Revoked && !string.IsNullOrEmpty(invitation.PairedDeviceId)))
                    {
                        throw new TrainingSyncFailure("device-bound", "Gerät ist gesperrt oder bereits anders zugeordnet.", 409);
                    }
                }
                WPMTrainingState next = Copy();
                // A device that exists and is not revoked keeps its current key. Only new or
                // revoked devices get a fresh key, so re-pairing an active device does not break
                // its stored key.
                if (device == null || device.Revoked)
                {
                    if (device == null && state.Devices.Count >= 10000)
                    {
                        throw new TrainingSyncFailure("device-limit", "Zu viele gekoppelte Geräte.", 422);
                    }
                    byte[] newKey = TrainingSyncCrypto.Random(32);
                    try
                    {
                        device = new WPMTrainingDevice
                        {
                            DeviceId = deviceId,
                            DeviceLabel = deviceLabel,
                            MemberId = invitation.MemberId,
                            MemberName = invitation.MemberName,
                            ShooterId = shooterId,
                            ProtectedKey = Protected(newKey),
                            PairedUtc = DateTime.UtcNow
                        };
                    }
                    finally
                    {
                        Array.Clear(newKey, 0, newKey.Length);
                    }
                    // Removes any revoked entry with the same id before adding the new one, which
                    // keeps device ids unique.
                    next.Devices = next.Devices.Where(x => x.DeviceId != deviceId).ToList();
                    next.Devices.Add(device);
                }
                // When the invitation is already bound to this device, nothing is persisted. In
                // that case the device was already stored by the earlier call, so the key returned
                // below is the one on disk.
                if (string.IsNullOrEmpty(invitation.PairedDeviceId))
                {
                    next.Invitations = next.Invitations.Select(x => !ReferenceEquals(x, invitation) ? x : new WPMTrainingInvitation
                    {
                        Id = x.Id,
                        MemberId = x.MemberId,
                        MemberName = x.MemberName,
                        ExpectedShooterId = x.ExpectedShooterId,
                        ProtectedSecret = x.ProtectedSecret,
                        ExpiresAt = x.ExpiresAt,
                        PairedDeviceId = deviceId
                    }).ToList();
                    Persist(next);
                }
                // Decrypted from the stored protected form, so a fresh key returned here is known
                // to round-trip through protect and unprotect.
                byte[] key = Secret(device.ProtectedKey);
                try
                {
                    return TrainingSyncCrypto.Object(new object[]
                    {
                        "status", "paired",
                        "serverId", state.ServerId,
                        "deviceId", device.DeviceId,
                        "clubId", state.ClubId,
                        "clubName", state.ClubName,
                        "memberId", device.MemberId,
                        "deviceKey", TrainingSyncCrypto.Hex(key)
                    });
                }
                finally
                {
                    Array.Clear(key, 0, key.Length);
                }
            }
        }

        /// <summary>
        /// Picks the highest revision per member and training. For example, revisions 1, 3 and 2 of
        /// one training give revision 3.
        /// </summary>
        private static IEnumerable<WPMTrainingRevision> Current(IEnumerable<WPMTrainingRevision> revisions)
        {
            return revisions
                .GroupBy(x => x.MemberId + "\n" + x.TrainingId, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(x => x.Revision).First());
        }

        /// <summary>
        /// Accepts a batch of 1–32 training sessions from an authenticated, non-revoked device,
        /// validating every session before anything is written. Any invalid session, conflict or
        /// limit throws, so the whole batch is rejected and nothing is persisted. Otherwise each
        /// session gets a receipt: stored, duplicate or superseded. The journal is written once for
        /// the batch, and only if something new was stored.
        /// </summary>
        internal Dictionary<string, object> Commit(Dictionary<string, object> frame, Dictionary<string, object> body)
        {
            TrainingSyncCrypto.Keys(body, new[] { "clubId", "batchId", "sessions" });
            object raw;
            object[] sessions = body.TryGetValue("sessions", out raw) ? raw as object[] : null;
            string batchId = TrainingSyncCrypto.Text(body, "batchId");
            string deviceId = TrainingSyncCrypto.Text(frame, "deviceId");
            if (!TrainingSyncCrypto.Id(batchId) || sessions == null || sessions.Length < 1 || sessions.Length > 32)
            {
                throw new TrainingSyncFailure("invalid-batch", "Trainingspaket enthält keine 1 bis 32 Einheiten.", 422);
            }
            List<object> receipts = new List<object>();
            bool stored = false;
            lock (gate)
            {
                // The club check runs under the lock because the club id comes from state.
                if (TrainingSyncCrypto.Text(body, "clubId") != state.ClubId)
                {
                    throw new TrainingSyncFailure("wrong-club", "Trainingspaket gehört zu einem anderen Verein.", 403);
                }
                WPMTrainingDevice device = state.Devices.FirstOrDefault(x => x.DeviceId == deviceId && !x.Revoked);
                if (!state.Enabled || device == null)
                {
                    throw new TrainingSyncFailure("revoked", "Trainingsfreigabe wurde widerrufen.", 403);
                }
                WPMTrainingState next = Copy();
                // Collects training ids within the batch: the same training may appear only once
                // per batch. This also means historyIndex, which holds only persisted revisions,
                // is enough to classify each session.
                HashSet<string> trainingIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (object item in sessions)
                {
                    Dictionary<string, object> session = item as Dictionary<string, object>;
                    TrainingSyncCrypto.Keys(session, new[] { "trainingId", "revision", "sha256", "payload" });
                    string trainingId = TrainingSyncCrypto.Text(session, "trainingId");
                    string sha256 = TrainingSyncCrypto.Text(session, "sha256");
                    string payload = TrainingSyncCrypto.Text(session, "payload");
                    int revision = TrainingSyncCrypto.Integer(session, "revision");
                    // Checks id and revision shape, hash format, a payload of at most 131072 UTF-8
                    // bytes, no repeated training in the batch, and that the given sha256 matches
                    // TrainingSyncCrypto.Hash of the payload.
                    if (!TrainingSyncCrypto.Id(trainingId) || revision < 1 || !TrainingSyncCrypto.HashText(sha256) || payload == null
                        || TrainingSyncCrypto.Utf8.GetByteCount(payload) > 131072 || !trainingIds.Add(trainingId)
                        || !TrainingSyncCrypto.Equal(TrainingSyncCrypto.Hash(payload), sha256))
                    {
                        throw new TrainingSyncFailure("invalid-session", "Trainingskennung, Revision, Inhalt oder Prüfsumme ist ungültig.", 422);
                    }
                    ValidatePayload(payload, trainingId, revision, device.ShooterId);
                    List<WPMTrainingRevision> history;
                    // Histories are keyed by the device's member, so two members may use the same
                    // training id without colliding.
                    if (!historyIndex.TryGetValue(device.MemberId + "\n" + trainingId, out history))
                    {
                        history = new List<WPMTrainingRevision>();
                    }
                    WPMTrainingRevision sameRevision = history.FirstOrDefault(x => x.Revision == revision);
                    // Resending a revision number with different content is a conflict. The batch
                    // is refused with 409 instead of overwriting confirmed data.
                    if (sameRevision != null && !TrainingSyncCrypto.Equal(sameRevision.Sha256, sha256))
                    {
                        throw new TrainingSyncFailure("revision-conflict", "Gleiche Trainingsrevision enthält andere Daten. Klärung erforderlich.", 409);
                    }
                    // Example with stored revisions 1 and 3: incoming 2 is superseded, 3 with the
                    // same hash is a duplicate, and 4 is stored. A revision below the latest
                    // counts as superseded even when it was never stored, and higher revisions may
                    // skip numbers.
                    WPMTrainingRevision latest = history.OrderByDescending(x => x.Revision).FirstOrDefault();
                    string status;
                    if (latest != null && revision < latest.Revision)
                    {
                        status = "superseded";
                    }
                    else if (sameRevision != null)
                    {
                        status = "duplicate";
                    }
                    else
                    {
                        // Counts next.Revisions, so revisions added earlier in this batch count
                        // toward the 100000 cap.
                        if (next.Revisions.Count >= 100000)
                        {
                            throw new TrainingSyncFailure("journal-limit", "Trainingsjournal ist voll.", 422);
                        }
                        latest = new WPMTrainingRevision
                        {
                            DeviceId = deviceId,
                            MemberId = device.MemberId,
                            TrainingId = trainingId,
                            Revision = revision,
                            Sha256 = sha256,
                            Payload = payload,
                            ReceivedUtc = DateTime.UtcNow
                        };
                        next.Revisions.Add(latest);
                        status = "stored";
                        stored = true;
                    }
                    // storedRevision and storedSha256 describe the revision the journal now holds
                    // as latest: the new one when stored, otherwise the existing newest one.
                    receipts.Add(TrainingSyncCrypto.Object(new object[]
                    {
                        "trainingId", trainingId,
                        "revision", revision,
                        "sha256", sha256,
                        "status", status,
                        "storedRevision", latest.Revision,
                        "storedSha256", latest.Sha256
                    }));
                }
                // Persist throws if the write fails, and then no receipts are returned. The device
                // therefore gets receipts only for revisions that are on disk.
                if (stored)
                {
                    Persist(next);
                }
            }
            // Raised outside the lock, so handlers can call back into the store. A failing handler
            // cannot turn an already persisted commit into an error reply.
            if (stored)
            {
                Action handler = Changed;
                if (handler != null)
                {
                    try
                    {
                        handler();
                    }
                    catch
                    {
                    }
                }
            }
            // ClubId re-enters the lock through the property. The club id does not change after
            // construction.
            return TrainingSyncCrypto.Object(new object[]
            {
                "status", "committed",
                "clubId", ClubId,
                "batchId", batchId,
                "receipts", receipts.ToArray()
            });
        }

        /// <summary>
        /// Checks one training payload against the fields and rules it must meet: the allowed keys,
        /// Type "training", matching Id and Revision, an exact yyyy-MM-dd date, text lengths,
        /// numeric ranges, consistent availability flags, a snapshot that agrees with the payload
        /// and device, no demo markers, and bounded shot series. Each failure is a
        /// TrainingSyncFailure. It is used both on upload and when a journal is loaded.
        /// </summary>
        private static void ValidatePayload(string payload, string id, int revision, string shooterId)
        {
            Dictionary<string, object> training = TrainingSyncCrypto.Parse(payload);
            TrainingSyncCrypto.Keys(training, new[]
            {
                "Id", "Type", "Date", "TrainingLocation", "TrainingClub", "DisciplineId", "DisciplineCode", "DisciplineName",
                "Federation", "WeaponType", "Distance", "Position", "Caliber", "TimeRule", "RuleVersion", "DisciplineRevision",
                "ScoreUnit", "ScoreDirection", "ShotCount", "Total", "MaxScore", "Percent", "AveragePerShot", "BestSeries",
                "WorstSeries", "DerivedMetricsAvailable", "InputMode", "ShotValues", "Note", "CreatedAt", "ModifiedAt",
                "Revision", "RecordStatus", "WithdrawnAt", "SessionSnapshot", "Disqualified", "TotalAvailable",
                "ResultComparable", "PercentAvailable", "AverageAvailable"
            });
            if (TrainingSyncCrypto.Text(training, "Type") != "training" || TrainingSyncCrypto.Text(training, "Id") != id
                || TrainingSyncCrypto.Integer(training, "Revision") != revision)
            {
                throw new TrainingSyncFailure("training-only", "Nur eindeutig als Training gespeicherte Einheiten werden angenommen.", 422);
            }
            DateTime date;
            if (!DateTime.TryParseExact(TrainingSyncCrypto.Text(training, "Date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                throw new TrainingSyncFailure("invalid-date", "Trainingsdatum ist ungültig.", 422);
            }
            // TrainingClub and TrainingLocation are required. DisciplineName and ScoreUnit may be
            // empty, and all four are limited to 240 characters.
            foreach (string field in new[] { "TrainingLocation", "TrainingClub", "DisciplineName", "ScoreUnit" })
            {
                Clean(TrainingSyncCrypto.Text(training, field), field, 240, field == "TrainingClub" || field == "TrainingLocation");
            }
            foreach (string field in new[] { "DisciplineId", "DisciplineCode", "Federation", "WeaponType", "Distance", "Position", "Caliber", "TimeRule", "RuleVersion", "InputMode", "RecordStatus", "WithdrawnAt", "CreatedAt", "ModifiedAt" })
            {
                Clean(TrainingSyncCrypto.Text(training, field), field, 256, false);
            }
            // The label "Notiz" makes Clean allow newlines and tabs in the note.
            Clean(TrainingSyncCrypto.Text(training, "Note"), "Notiz", 16000, false);
            int shotCount = TrainingSyncCrypto.Integer(training, "ShotCount");
            if (shotCount < 0 || shotCount > 100000)
            {
                throw new TrainingSyncFailure("invalid-shots", "Schusszahl ist ungültig.", 422);
            }
            string direction = TrainingSyncCrypto.Text(training, "ScoreDirection");
            // An empty or missing direction is accepted, as is "unknown". Projection then treats
            // such a record as not comparable unless ResultComparable says otherwise.
            if (direction != "higher" && direction != "lower" && direction != "higher-is-better" && direction != "lower-is-better"
                && direction != "unknown" && !string.IsNullOrEmpty(direction))
            {
                throw new TrainingSyncFailure("invalid-direction", "Wertungsrichtung ist ungültig.", 422);
            }
            object value;
            if (training.TryGetValue("DerivedMetricsAvailable", out value) && !(value is bool))
            {
                throw new TrainingSyncFailure("invalid-metrics", "Wertungsstatus ist ungültig.", 422);
            }
            if (training.ContainsKey("DisciplineRevision") && TrainingSyncCrypto.Integer(training, "DisciplineRevision") < 1)
            {
                throw new TrainingSyncFailure("invalid-revision", "Disziplinrevision ist ungültig.", 422);
            }
            Dictionary<string, object> snapshot = training.TryGetValue("SessionSnapshot", out value) ? value as Dictionary<string, object> : null;
            if (snapshot == null || TrainingSyncCrypto.Text(snapshot, "type") != "training")
            {
                throw new TrainingSyncFailure("training-only", "Originaleinheit ist kein Training.", 422);
            }
            // Type checks for all flags come before any flag is cast to bool, so the casts below
            // cannot fail.
            foreach (string flag in new[] { "Disqualified", "TotalAvailable", "ResultComparable", "PercentAvailable", "AverageAvailable" })
            {
                if (training.TryGetValue(flag, out value) && !(value is bool))
                {
                    throw new TrainingSyncFailure("invalid-metrics", "Wertungsstatus ist ungültig.", 422);
                }
            }
            bool disqualified = training.TryGetValue("Disqualified", out value) && (bool)value;
            // Without an explicit TotalAvailable, availability follows whether Total is present
            // and non-null. Total must be present as a key in any case, and its presence must
            // agree with the flag: Total null with TotalAvailable true is rejected.
            bool totalAvailable = training.TryGetValue("TotalAvailable", out value)
                ? (bool)value
                : training.ContainsKey("Total") && training["Total"] != null;
            if (!training.ContainsKey("Total") || (training["Total"] == null && totalAvailable) || (training["Total"] != null && !totalAvailable))
            {
                throw new TrainingSyncFailure("invalid-number", "Trainingswert und Verfügbarkeitsstatus widersprechen sich.", 422);
            }
            // A true availability flag requires the metric's value. A false flag does not forbid
            // the value being present.
            foreach (string flag in new[] { "PercentAvailable", "AverageAvailable" })
            {
                string metric = flag == "PercentAvailable" ? "Percent" : "AveragePerShot";
                if (training.TryGetValue(flag, out value) && (bool)value)
                {
                    if (!training.ContainsKey(metric) || training[metric] == null)
                    {
                        throw new TrainingSyncFailure("invalid-metrics", "Kennzahl und Verfügbarkeitsstatus widersprechen sich.", 422);
                    }
                }
            }
            if (snapshot.TryGetValue("disqualified", out value))
            {
                if (!(value is bool) || (bool)value != disqualified)
                {
                    throw new TrainingSyncFailure("invalid-metrics", "Disqualifikationsstatus der Originaleinheit stimmt nicht überein.", 422);
                }
            }
            // Negative totals and similar values are allowed only when a stage scores as points
            // minus time. MaxScore must never be negative. Number also rejects non-numeric values
            // and values outside ±10^12 for all six metrics.
            bool signedScoring = HasSignedScoring(snapshot);
            foreach (string metric in new[] { "Total", "MaxScore", "Percent", "AveragePerShot", "BestSeries", "WorstSeries" })
            {
                if (Number(training, metric) < decimal.Zero)
                {
                    if (metric == "MaxScore" || !signedScoring)
                    {
                        throw new TrainingSyncFailure("invalid-number", "Negative Werte sind für dieses Wertungsprofil nicht freigegeben.", 422);
                    }
                }
            }
            // The snapshot id may be given as uuid or id. When present, it must equal the
            // payload's training id.
            string snapshotId = TrainingSyncCrypto.Text(snapshot, "uuid") ?? TrainingSyncCrypto.Text(snapshot, "id");
            if (snapshotId != null && snapshotId != id)
            {
                throw new TrainingSyncFailure("snapshot-id", "Originaleinheit besitzt eine andere Kennung.", 422);
            }
            if (snapshot.ContainsKey("revision") && TrainingSyncCrypto.Integer(snapshot, "revision") != revision)
            {
                throw new TrainingSyncFailure("snapshot-revision", "Originalrevision stimmt nicht mit dem Trainingspaket überein.", 422);
            }
            if (snapshot.ContainsKey("shooterId") && TrainingSyncCrypto.Text(snapshot, "shooterId") != shooterId)
            {
                throw new TrainingSyncFailure("snapshot-shooter", "Originaleinheit gehört zu einer anderen M-Schützenkennung.", 403);
            }
            // isDemo must be a bool and false if present. A demo batch id, the local-demo-only
            // scope or the M-DEMO source all reject the session.
            if ((snapshot.TryGetValue("isDemo", out value) && (!(value is bool) || (bool)value))
                || !string.IsNullOrEmpty(TrainingSyncCrypto.Text(snapshot, "demoBatchId"))
                || TrainingSyncCrypto.Text(snapshot, "exportScope") == "local-demo-only"
                || TrainingSyncCrypto.Text(snapshot, "sourceSystem") == "M-DEMO")
            {
                throw new TrainingSyncFailure("demo-only", "Demodaten werden nicht übertragen.", 422);
            }
            // ShotValues is optional. When present it must be an array of at most 1000 series,
            // each an array of at most 10000 entries.
            if (!training.TryGetValue("ShotValues", out value))
            {
                return;
            }
            object[] series = value as object[];
            if (series == null || series.Length > 1000)
            {
                throw new TrainingSyncFailure("invalid-shots", "Serien sind ungültig.", 422);
            }
            int totalShots = 0;
            foreach (object entry in series)
            {
                object[] shots = entry as object[];
                if (shots == null || shots.Length > 10000)
                {
                    throw new TrainingSyncFailure("invalid-shots", "Schusswerte sind ungültig.", 422);
                }
                foreach (object shot in shots)
                {
                    // Null entries are allowed and still count toward the 100000 total. Non-null
                    // entries must be numeric and not negative.
                    if (shot != null && Numeric(shot) < decimal.Zero)
                    {
                        throw new TrainingSyncFailure("invalid-shots", "Einzelne Schusswerte sind ungültig.", 422);
                    }
                    totalShots++;
                }
            }
            if (totalShots > 100000)
            {
                throw new TrainingSyncFailure("invalid-shots", "Zu viele Schusswerte.", 422);
            }
        }

        /// <summary>
        /// Accepts only int, long, decimal or double values within ±10^12, returned as decimal. For
        /// example, a double NaN or Infinity cannot be converted, so Convert.ToDecimal throws and
        /// this becomes invalid-number.
        /// </summary>
        private static decimal Numeric(object raw)
        {
            if (!(raw is int) && !(raw is long) && !(raw is decimal) && !(raw is double))
            {
                throw new TrainingSyncFailure("invalid-number", "Trainingswert muss numerisch sein.", 422);
            }
            decimal number;
            try
            {
                number = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new TrainingSyncFailure("invalid-number", "Trainingswert ist ungültig.", 422);
            }
            if (number < -1000000000000m || number > 1000000000000m)
            {
                throw new TrainingSyncFailure("invalid-number", "Trainingswert liegt außerhalb des zulässigen Bereichs.", 422);
            }
            return number;
        }

        /// <summary>
        /// A missing or null metric reads as 0, so it passes the negative-value check in
        /// ValidatePayload and projects as 0.
        /// </summary>
        private static decimal Number(Dictionary<string, object> value, string name)
        {
            object raw;
            if (!value.TryGetValue(name, out raw) || raw == null)
            {
                return decimal.Zero;
            }
            return Numeric(raw);
        }

        /// <summary>
        /// Gets snapshot.ruleSnapshot.stageDefinitions as an array. It returns null when any level
        /// is missing or has another type.
        /// </summary>
        private static object[] Stages(Dictionary<string, object> snapshot)
        {
            object raw;
            Dictionary<string, object> rules = snapshot != null && snapshot.TryGetValue("ruleSnapshot", out raw)
                ? raw as Dictionary<string, object>
                : null;
            if (rules == null || !rules.TryGetValue("stageDefinitions", out raw))
            {
                return null;
            }
            return raw as object[];
        }

        private static bool HasSignedScoring(Dictionary<string, object> snapshot)
        {
            object[] stages = Stages(snapshot);
            if (stages == null)
            {
                return false;
            }
            return stages.Any(x => TrainingSyncCrypto.Text(x as Dictionary<string, object>, "scoringMode") == "points-minus-time");
        }

        /// <summary>
        /// Copies for display. ShooterId and ProtectedKey are left unset, so key material does not
        /// leave the store this way.
        /// </summary>
        internal List<WPMTrainingDevice> Devices()
        {
            lock (gate)
            {
                return state.Devices.Select(x => new WPMTrainingDevice
                {
                    DeviceId = x.DeviceId,
                    DeviceLabel = x.DeviceLabel,
                    MemberId = x.MemberId,
                    MemberName = x.MemberName,
                    Revoked = x.Revoked,
                    PairedUtc = x.PairedUtc
                }).ToList();
            }
        }

        /// <summary>
        /// Marks the device revoked but keeps its protected key, and drops invitations bound to it
        /// so they cannot be reused for pairing. An unknown id changes no device but still rewrites
        /// the journal.
        /// </summary>
        internal void Revoke(string deviceId)
        {
            lock (gate)
            {
                WPMTrainingState next = Copy();
                next.Devices = next.Devices.Select(x => x.DeviceId != deviceId ? x : new WPMTrainingDevice
                {
                    DeviceId = x.DeviceId,
                    DeviceLabel = x.DeviceLabel,
                    MemberId = x.MemberId,
                    MemberName = x.MemberName,
                    ShooterId = x.ShooterId,
                    ProtectedKey = x.ProtectedKey,
                    Revoked = true,
                    PairedUtc = x.PairedUtc
                }).ToList();
                next.Invitations = next.Invitations.Where(x => x.PairedDeviceId != deviceId).ToList();
                Persist(next);
            }
        }

        /// <summary>
        /// One record per member and training, projected from the highest revision. First looks up
        /// the revision's device, which ValidateState requires to exist at load. Pair replaces
        /// device entries by the same id instead of removing them.
        /// </summary>
        internal List<MobileSessionRecord> AnalysisRecords()
        {
            lock (gate)
            {
                return Current(state.Revisions)
                    .Select(row => Project(row, state.Devices.First(x => x.DeviceId == row.DeviceId)))
                    .ToList();
            }
        }

        /// <summary>
        /// Maps a stored revision's payload to a MobileSessionRecord, naming the device's member
        /// and shooter as sender and origin. The payload was validated when it was stored, so the
        /// casts and Numeric calls rely on that.
        /// </summary>
        private static MobileSessionRecord Project(WPMTrainingRevision row, WPMTrainingDevice device)
        {
            Dictionary<string, object> value = TrainingSyncCrypto.Parse(row.Payload);
            Func<string, string> text = key => TrainingSyncCrypto.Text(value, key) ?? "";
            // Id hashes member and training id, so every revision of one training maps to the same
            // record Id. ApplyAnalysis replaces entries by that Id.
            MobileSessionRecord record = new MobileSessionRecord
            {
                Id = "wp-training-" + TrainingSyncCrypto.Hash(row.MemberId + "\n" + row.TrainingId),
                MemberId = row.MemberId,
                SenderName = device.MemberName,
                ExchangeShooterId = device.ShooterId,
                OriginShooterId = device.ShooterId,
                OriginSystem = "M",
                OriginRecordId = row.TrainingId,
                TrainingLocation = text("TrainingLocation"),
                TrainingClub = text("TrainingClub"),
                TrainingSyncDeviceId = row.DeviceId,
                TrainingSyncRevision = row.Revision,
                TrainingSyncHash = row.Sha256,
                Type = "training",
                Date = text("Date"),
                DisciplineId = text("DisciplineId"),
                DisciplineCode = text("DisciplineCode"),
                DisciplineName = text("DisciplineName"),
                Federation = text("Federation"),
                WeaponType = text("WeaponType"),
                Distance = text("Distance"),
                Position = text("Position"),
                Caliber = text("Caliber"),
                TimeRule = text("TimeRule"),
                RuleVersion = text("RuleVersion"),
                ScoreUnit = text("ScoreUnit"),
                ScoreDirection = text("ScoreDirection"),
                ShotCount = TrainingSyncCrypto.Integer(value, "ShotCount"),
                Total = Number(value, "Total"),
                MaxScore = Number(value, "MaxScore"),
                Percent = Number(value, "Percent"),
                AveragePerShot = Number(value, "AveragePerShot"),
                BestSeries = Number(value, "BestSeries"),
                WorstSeries = Number(value, "WorstSeries"),
                InputMode = text("InputMode"),
                Note = text("Note"),
                RecordStatus = text("RecordStatus"),
                WithdrawnAt = text("WithdrawnAt"),
                Revision = row.Revision,
                ContentChecksum = row.Sha256,
                ImportedContentChecksum = row.Sha256,
                ImportedRevision = row.Revision,
                ImportedAt = row.ReceivedUtc,
                SourceSystem = "M",
                SourceFile = "WP-TRAINING",
                ReleaseLevel = "full",
                EventLocation = text("TrainingLocation"),
                OrganizationNameSnapshot = text("TrainingClub")
            };
            object raw;
            // Missing flags fall back to the same rules as ValidatePayload: availability follows
            // whether the value is present and non-null, and disqualified defaults to false.
            record.TrainingDisqualified = value.TryGetValue("Disqualified", out raw) && raw is bool && (bool)raw;
            record.TrainingTotalAvailable = value.TryGetValue("TotalAvailable", out raw) && raw is bool
                ? (bool)raw
                : value.ContainsKey("Total") && value["Total"] != null;
            // Without an explicit flag, a result is comparable only if the total is available, the
            // session is not disqualified, and it has a known score unit and one of the four known
            // directions.
            record.TrainingResultComparable = value.TryGetValue("ResultComparable", out raw) && raw is bool
                ? (bool)raw
                : record.TrainingTotalAvailable && !record.TrainingDisqualified && !string.IsNullOrWhiteSpace(record.ScoreUnit)
                  && record.ScoreUnit != "unknown"
                  && new[] { "higher", "lower", "higher-is-better", "lower-is-better" }.Contains(record.ScoreDirection);
            record.TrainingPercentAvailable = value.TryGetValue("PercentAvailable", out raw) && raw is bool
                ? (bool)raw
                : value.ContainsKey("Percent") && value["Percent"] != null;
            record.TrainingAverageAvailable = value.TryGetValue("AverageAvailable", out raw) && raw is bool
                ? (bool)raw
                : value.ContainsKey("AveragePerShot") && value["AveragePerShot"] != null;
            record.DerivedMetricsAvailable = value.TryGetValue("DerivedMetricsAvailable", out raw) && raw is bool && (bool)raw;
            // Defaults to 1 when DisciplineRevision is absent or not an int.
            record.DisciplineRevision = !value.TryGetValue("DisciplineRevision", out raw) || !(raw is int) ? 1 : (int)raw;
            // Stores the snapshot as JSON, falling back to the whole payload. The same raw value
            // is then read as the snapshot dictionary for start and end times and stages.
            record.SessionSnapshotJson = value.TryGetValue("SessionSnapshot", out raw) ? TrainingSyncCrypto.Json().Serialize(raw) : row.Payload;
            Dictionary<string, object> snapshot = raw as Dictionary<string, object>;
            record.StartTime = TrainingSyncCrypto.Text(snapshot, "startTime") ?? "";
            record.EndTime = TrainingSyncCrypto.Text(snapshot, "endTime") ?? "";
            object[] stages = Stages(snapshot);
            // Sessions with the same stage definitions get the same profile hash, and sessions
            // without stage definitions share "default".
            record.TrainingScoringProfile = stages == null ? "default" : TrainingSyncCrypto.Hash(TrainingSyncCrypto.Json().Serialize(stages));
            DateTime parsed;
            // Unparseable or missing timestamps fall back to the time the revision was received.
            record.CreatedAt = DateTime.TryParse(text("CreatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : row.ReceivedUtc;
            record.ModifiedAt = DateTime.TryParse(text("ModifiedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : row.ReceivedUtc;
            object[] shotValues = value.TryGetValue("ShotValues", out raw) ? raw as object[] : null;
            if (shotValues != null)
            {
                foreach (object entry in shotValues)
                {
                    // Series are numbered from 1 in payload order. Null shots are skipped here,
                    // though validation counted them.
                    MobileShotSeries series = new MobileShotSeries { Number = record.ShotSeries.Count + 1 };
                    foreach (object shot in (object[])entry)
                    {
                        if (shot != null)
                        {
                            series.Values.Add(Numeric(shot));
                        }
                    }
                    record.ShotSeries.Add(series);
                }
            }
            return record;
        }

        /// <summary>
        /// Merges the current synced trainings into data.MobileSessions. A first pass throws before
        /// anything changes if any matching local record was edited locally, meaning its Revision
        /// or checksum differs from the synced values. A second pass removes other synced copies of
        /// the same member and training and then replaces or adds the record by Id.
        /// </summary>
        internal void ApplyAnalysis(AppData data)
        {
            List<MobileSessionRecord> records = AnalysisRecords();
            if (data.MobileSessions == null)
            {
                data.MobileSessions = new List<MobileSessionRecord>();
            }
            foreach (MobileSessionRecord incoming in records)
            {
                // A match is the same Id, or a synced record (one with a device id) for the same
                // member and origin record. Unsynced records with the same Id are checked too.
                bool locallyChanged = data.MobileSessions
                    .Where(x => x != null && (x.Id == incoming.Id
                        || (!string.IsNullOrEmpty(x.TrainingSyncDeviceId) && x.MemberId == incoming.MemberId && x.OriginRecordId == incoming.OriginRecordId)))
                    .ToList()
                    .Any(x => x.Revision != x.TrainingSyncRevision || !TrainingSyncCrypto.Equal(x.ContentChecksum, x.TrainingSyncHash));
                if (locallyChanged)
                {
                    throw new InvalidOperationException("Ein synchronisiertes Training wurde in WP lokal verändert. Die M-Originale sind sicher gespeichert; vor dem Analyseabgleich ist eine Klärung erforderlich: " + incoming.OriginRecordId);
                }
            }
            foreach (MobileSessionRecord incoming in records)
            {
                // Removes synced duplicates stored under a different Id, for example from a
                // different Id scheme. Records without a device id are kept unless their Id
                // matches.
                data.MobileSessions.RemoveAll(x => x != null && x.Id != incoming.Id && !string.IsNullOrEmpty(x.TrainingSyncDeviceId)
                    && x.MemberId == incoming.MemberId && x.OriginRecordId == incoming.OriginRecordId);
                int index = data.MobileSessions.FindIndex(x => x != null && x.Id == incoming.Id);
                if (index >= 0)
                {
                    data.MobileSessions[index] = incoming;
                }
                else
                {
                    data.MobileSessions.Add(incoming);
                }
            }
        }

        /// <summary>
        /// Safe to call more than once: the lock file is released only once, and later Persist
        /// calls throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (!disposed)
                {
                    disposed = true;
                    owner.Dispose();
                }
            }
        }
    }
}
