/*
 * Holds one start registration of a member for a competition discipline, together with record
 * metadata. The constructor gives each new instance a fresh identifier, sets all three timestamps
 * to the current local time, sets revision 1, and assigns fixed source and status values.
 */
using System;

namespace SchiesssportManagerW
{
    [Serializable]
    public class StartRegistration
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string GuestClub { get; set; }
        public string DisciplineCode { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        public string Note { get; set; }
        public DateTime ImportedAt { get; set; }

        public string FederationSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        public StartRegistration()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            Id = Guid.NewGuid().ToString("N");
            // DateTime.Now is read three times, so the three timestamps can differ by a few ticks.
            ImportedAt = DateTime.Now;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }
}
