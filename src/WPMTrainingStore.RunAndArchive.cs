/*
 * Runs a training step and reports its outcome, checks the invitation journal on disk against the
 * in-memory state, and archives member invitation credentials. Start and Pause only switch
 * SetEnabled. The commit, abandon and sync methods each take the gate lock and work through the
 * state, path and Persist that the rest of the class shares. WPMTrainingArchive keeps one record
 * per member in a caller-owned list. Rotate resets that record, and Save fills in its KeyId and
 * File after writing a DPAPI-protected file for the member.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SchiesssportManagerW
{
    /// <summary>Outcome of WPMTrainingStore.RunAsync; Completed is false while no active device is paired.</summary>
    internal sealed class WPMTrainingRunResult
    {
        /// <summary>
        /// Set at the end of the run to whether any device returned by Devices() is not revoked.
        /// </summary>
        internal bool Completed;
        /// <summary>
        /// Holds what the backup callback returned, or null when no callback was passed.
        /// </summary>
        internal byte[] Backup;
    }

    internal sealed partial class WPMTrainingStore
    {
        internal void Start() { SetEnabled(true); }

        internal void Pause() { SetEnabled(false); }

        /// <summary>Runs the action, then the backup; a failure faults the returned task.</summary>
        internal Task<WPMTrainingRunResult> RunAsync(Action action, Action<string> progress, Func<byte[]> backup)
        {
            // The work runs synchronously on the caller's thread. The source only turns its result
            // or exception into an already finished task, so the method itself never throws and
            // callers see failures only when they await.
            TaskCompletionSource<WPMTrainingRunResult> result = new TaskCompletionSource<WPMTrainingRunResult>();
            try
            {
                action();
                // The progress callback gets CurrentCount as text after the action and before the
                // backup. An exception from it also faults the task.
                if (progress != null) progress(CurrentCount.ToString());
                byte[] bytes = backup == null ? null : backup();
                result.SetResult(new WPMTrainingRunResult { Backup = bytes, Completed = Devices().Any(x => !x.Revoked) });
            }
            catch (Exception ex) { result.SetException(ex); }
            return result.Task;
        }

        /// <summary>Confirms that the journal on disk holds the newest open invitation.</summary>
        internal void CommitCurrentManaged()
        {
            lock (gate)
            {
                // Picks the latest ExpiresAt among all invitations, paired or not, while
                // AbandonCurrentManaged only looks at unpaired ones.
                WPMTrainingInvitation current = state.Invitations.OrderByDescending(x => x.ExpiresAt).FirstOrDefault();
                // The file at path is read again, so the check reflects what was written rather
                // than memory. Having no invitation at all also throws.
                if (current == null || !ValidateJournalBytes(File.ReadAllBytes(path)).Invitations.Any(x => x.Id == current.Id))
                    throw new IOException("Die Kopplungseinladung wurde nicht gespeichert.");
            }
        }

        /// <summary>Withdraws the newest invitation that no device has used yet.</summary>
        internal void AbandonCurrentManaged()
        {
            lock (gate)
            {
                WPMTrainingInvitation current = state.Invitations.Where(x => string.IsNullOrEmpty(x.PairedDeviceId)).OrderByDescending(x => x.ExpiresAt).FirstOrDefault();
                // With no unpaired invitation there is nothing to withdraw, so the call does
                // nothing.
                if (current == null) return;
                // The removal is made on a copy that is handed to Persist, not on state directly.
                WPMTrainingState next = Copy();
                next.Invitations.Remove(current);
                Persist(next);
            }
        }

        /// <summary>Checks the journal on disk against the open store and hands its sessions on through Changed.</summary>
        internal void SyncActionSessions()
        {
            lock (gate)
            {
                // Only the number of revisions is compared, not their content.
                if (ValidateJournalBytes(File.ReadAllBytes(path)).Revisions.Count != state.Revisions.Count)
                    throw new InvalidDataException("Trainingsjournal auf dem Datenträger weicht vom Empfang ab.");
            }
            // The delegate is copied to a local and called after the lock is released, so handlers
            // run without holding gate.
            Action handler = Changed;
            if (handler != null) handler();
        }
    }

    /// <summary>Archive of the invitation credentials handed to each member, kept DPAPI-protected per Windows user.</summary>
    internal static class WPMTrainingArchive
    {
        internal static WPMTrainingArchiveRecord Find(AppData data, MemberRecord member)
        {
            // A null archive list counts as empty and a null member finds nothing. Ids match
            // case-insensitively without trimming.
            return (data.WPMTrainingArchives ?? new List<WPMTrainingArchiveRecord>()).FirstOrDefault(x => x != null && member != null && string.Equals(x.MemberId, member.Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Replaces the member's archive entry with a fresh one.</summary>
        internal static void Rotate(IEnumerable<WPMTrainingArchiveRecord> archives, MemberRecord member)
        {
            // The cast throws InvalidCastException unless the sequence really is a collection.
            ICollection<WPMTrainingArchiveRecord> list = (ICollection<WPMTrainingArchiveRecord>)archives;
            // ToList collects the matches first, so the collection is not changed while it is
            // being enumerated. Every entry for the member is removed.
            foreach (WPMTrainingArchiveRecord old in list.Where(x => x != null && string.Equals(x.MemberId, member.Id, StringComparison.OrdinalIgnoreCase)).ToList()) list.Remove(old);
            // The new record has no KeyId or File until Save fills them.
            list.Add(new WPMTrainingArchiveRecord { MemberId = member.Id, RotatedUtc = DateTime.UtcNow });
        }

        /// <summary>Writes the credential protected for this user; returns the file.</summary>
        internal static string Save(List<WPMTrainingArchiveRecord> archives, MemberRecord member, string keyId, string secret)
        {
            WPMTrainingArchiveRecord record = archives.FirstOrDefault(x => x != null && string.Equals(x.MemberId, member.Id, StringComparison.OrdinalIgnoreCase));
            // A member without a record gets one added before the write, so it stays in the list
            // even if the write fails.
            if (record == null) { record = new WPMTrainingArchiveRecord { MemberId = member.Id, RotatedUtc = DateTime.UtcNow }; archives.Add(record); }
            string folder = Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "Trainingseinladungen");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, member.Id + ".wpi");
            // keyId and secret are joined without a separator and encrypted for the current
            // Windows user with a fixed entropy string. Reading it back needs the same user and
            // entropy. An existing file for the member is overwritten.
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(keyId + secret), Encoding.ASCII.GetBytes("WP-TRAINING/ARCHIVE"), DataProtectionScope.CurrentUser));
            // KeyId and File change only after the write succeeded.
            record.KeyId = keyId;
            record.File = file;
            return file;
        }
    }
}
