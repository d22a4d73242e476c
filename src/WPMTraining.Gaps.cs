using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public sealed partial class WPMTrainingDevice
    {
        public string DeviceModel;
        public string Agent;
        public string LastSeenLocal;

        /// <summary>The device label sent at pairing.</summary>
        public string DeviceName { get { return DeviceLabel; } }
        public DateTime CreatedUtc { get { return PairedUtc; } }
        /// <summary>"revoked" or "active".</summary>
        public string Status { get { return Revoked ? "revoked" : "active"; } }
    }

    /// <summary>Outcome of WPMTrainingStore.RunAsync.</summary>
    internal sealed class WPMTrainingRunResult
    {
        internal bool Completed;
        internal byte[] Backup;
    }

    internal sealed partial class WPMTrainingStore
    {
        internal void Start() { SetEnabled(true); }

        internal void Pause() { SetEnabled(false); }

        internal string CreateInvitation(MemberRecord member, string address) { return CreateInvitation(address, member); }

        internal Task<WPMTrainingRunResult> RunAsync(Action action, Action<string> progress, Func<byte[]> backup) { throw new NotImplementedException(); }

        internal void CommitCurrentManaged() { throw new NotImplementedException(); }

        internal void AbandonCurrentManaged() { throw new NotImplementedException(); }

        internal void SyncActionSessions() { throw new NotImplementedException(); }
    }

    /// <summary>Archive of the invitation credentials handed to each member.</summary>
    internal static class WPMTrainingArchive
    {
        internal static WPMTrainingArchiveRecord Find(AppData data, MemberRecord member)
        {
            return (data.WPMTrainingArchives ?? new List<WPMTrainingArchiveRecord>()).FirstOrDefault(x => x != null && member != null && string.Equals(x.MemberId, member.Id, StringComparison.OrdinalIgnoreCase));
        }

        internal static void Rotate(IEnumerable<WPMTrainingArchiveRecord> archives, MemberRecord member) { throw new NotImplementedException(); }

        internal static string Save(List<WPMTrainingArchiveRecord> archives, MemberRecord member, string keyId, string secret) { throw new NotImplementedException(); }
    }

    /// <summary>One-second UI timer shared by the training pages.</summary>
    internal static class WPMTrainingTimer
    {
        private static readonly Timer timer = new Timer { Interval = 1000, Enabled = true };

        internal static event EventHandler Tick { add { timer.Tick += value; } remove { timer.Tick -= value; } }
    }
}
