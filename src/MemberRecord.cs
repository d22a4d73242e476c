using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    // ============================================================
    // Datenmodell
    // ============================================================

    [Serializable]
    public partial class MemberRecord
    {
        public string MExchangeShooterId { get; set; }
        public string Id { get; set; }

        // Phase 26 (Entscheidung 5): ExternalId ist die stabile M-/X-Schützen-ID.
        public string ExternalId { get; set; }
// Phase 46: Stabiler Benutzertransfer-Code.
        public string UserCode { get; set; }
// Phase 45: FirstName/LastName/FullName sind die MASSGEBLICHE Namensquelle.
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Computed from FirstName and LastName and never serialized. Trim drops the stray space
        /// when one part is null, so a LastName of "Weber" alone gives "Weber" and two nulls give
        /// "".
        /// </summary>
        [XmlIgnore] public string FullName
        {
            get { return (FirstName + " " + LastName).Trim(); }
        }
        // Lists such as the 5.8 member choice show the name (W500Localization formats every list item by ToString).
        public override string ToString() { return FullName; }
        public string BirthDate { get; set; } // de-DE dd.MM.yyyy
        public string Gender { get; set; }
        public string Club { get; set; }
        public string MemberNumber { get; set; }

        // Phase 26 (Entscheidung 5): Trennung der Identifikationsnummern.
        public string FederationNumber { get; set; }
        public string StateFederationNumber { get; set; }

        public string Email { get; set; }
        public string Phone { get; set; }
        public bool Active { get; set; }
        public string Note { get; set; }

        // Phase 26: eigene Änderungszeit.
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }

        // Phase 26: Sync-Felder.
        public int Revision { get; set; }

        // Phase 26 (Code-Review): W-spezifischer Default der Quelle — "W".
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        // Phase 29: Tri-State-Schalter.
        // null = folgt dem Kanal-/Vereinsdefault; 0/false = explizit aus;
        // 1/true = explizit an. Pro Schütze überschreibbar.
        public System.Nullable<bool> ExternalResultsInOverallStatistics { get; set; }

        /// <summary>
        /// XmlSerializer runs this constructor before it fills the stored values, so any field
        /// missing from the XML keeps these defaults. A new record gets a 32-character hex Id with
        /// no hyphens, Revision 1 and source "W".
        /// </summary>
        public MemberRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            // Local time, not UTC.
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

    [Serializable]
    public class MembershipRecord
    {
        public string Id { get; set; }
        public string MemberId { get; set; }

        public string Federation { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string MemberNumber { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool IsPrimary { get; set; }
        public bool Active { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        // Phase 26 (Code-Review): einheitliche Sync-Felder auch für Vereinszuordnungen.
        public int Revision { get; set; }
        // Phase 26 (Code-Review): W-spezifischer Default der Quelle — "W".
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        /// <summary>
        /// Same defaults as MemberRecord. SortOrder 100 applies until a caller sets an explicit
        /// order.
        /// </summary>
        public MembershipRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            SortOrder = 100;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

}
