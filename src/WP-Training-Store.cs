/*
 * Plain data holders for the training sync state. The persisted state keeps a schema number,
 * server and club identity and an enabled flag. It also holds lists of paired devices, pending
 * invitations and received training revisions, each carrying member and device identifiers.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    public sealed partial class WPMTrainingDevice
    {
        public string DeviceId;
        public string DeviceLabel;
        public string MemberId;
        public string MemberName;
        public string ShooterId;
        public string ProtectedKey;
        public bool Revoked;
        public DateTime PairedUtc;
    }

    public sealed class WPMTrainingInvitation
    {
        public string Id;
        public string MemberId;
        public string MemberName;
        public string ExpectedShooterId;
        public string ProtectedSecret;
        public string PairedDeviceId;
        public long ExpiresAt;
    }

    public sealed class WPMTrainingRevision
    {
        public string DeviceId;
        public string MemberId;
        public string TrainingId;
        public string Sha256;
        public string Payload;
        public int Revision;
        public DateTime ReceivedUtc;
    }

    public sealed class WPMTrainingState
    {
        /// <summary>
        /// A newly created state starts at schema 1.
        /// </summary>
        public int Schema = 1;
        public string ServerId;
        public string ClubId;
        public string ClubName;
        public bool Enabled;
        /// <summary>
        /// All three lists start empty rather than null, so a fresh state can be appended to at
        /// once.
        /// </summary>
        public List<WPMTrainingDevice> Devices = new List<WPMTrainingDevice>();
        public List<WPMTrainingInvitation> Invitations = new List<WPMTrainingInvitation>();
        public List<WPMTrainingRevision> Revisions = new List<WPMTrainingRevision>();
    }
}
