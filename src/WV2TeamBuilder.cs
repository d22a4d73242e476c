/*
 * Defines a team proposal built from performance data and a store that holds a list of such
 * drafts. Each draft carries competition, discipline and weapon keys, member ids, a date window, a
 * status and the team's size and scoring rule, while the store is only a container.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>Performance-based team proposal. Only a compatible comparison profile is required.</summary>
    public sealed partial class WV2TeamDraft
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CompetitionId { get; set; }
        public string DisciplineCode { get; set; }
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string Distance { get; set; }
        public string Profile { get; set; }
        public List<string> MemberIds { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string Status { get; set; }
        public string Receipt { get; set; }
        /// <summary>
        /// Each new draft gets a 32-character hex Guid id, an empty member list, the status
        /// "Entwurf" and empty Name and Receipt, so ToString never joins a null name.
        /// </summary>
        public WV2TeamDraft() { Id = Guid.NewGuid().ToString("N"); MemberIds = new List<string>(); Status = "Entwurf"; Name = ""; Receipt = ""; }
        public override string ToString() { return Name + " · " + Status; }
        public int TeamSize { get; set; }
        public int CountedScores { get; set; }
        public string RuleDescription { get; set; }
    }
    /// <summary>
    /// Drafts starts as an empty list, so a new store can be enumerated at once.
    /// </summary>
    public sealed class WV2TeamStore { public List<WV2TeamDraft> Drafts { get; set; } public WV2TeamStore() { Drafts = new List<WV2TeamDraft>(); } }
}
