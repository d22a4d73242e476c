/*
 * Holds the record types stored in the application's data set: organisations, club directory
 * entries, import logs, mobile session results with their shot series, competition events,
 * invitation campaigns with their recipients, and archive entries. It also holds a few in-memory
 * helpers for certificate printing and registration import. The [Serializable] classes sit in
 * AppData lists and are written and read by XmlSerializer, so each keeps a public parameterless
 * constructor and public read/write properties. Properties marked [XmlIgnore] are computed on
 * every read and never written. Constructors stamp a fresh id, local timestamps, revision 1 and
 * status texts. XmlSerializer also runs them on load, so a stored element overwrites the default
 * while a missing one keeps it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MemberRecord
    {
        public string Category { get; set; }
        // Members flagged here are left out of the WLAN training invitation list.
        public bool DeleteManaged { get; set; }
    }

    /// <summary>
    /// Organisation entry kept in AppData.Organizations; ParentId and OrganizationCode are plain
    /// strings, so nothing in this type checks that a referenced entry exists.
    /// </summary>
    [Serializable]
    public class OrganizationRecord
    {
        /// <summary>
        /// Set by the constructor to a 32-character hexadecimal Guid without hyphens (format "N");
        /// on load the stored id replaces it.
        /// </summary>
        public string Id { get; set; }
        public string OrganizationCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string OrganizationType { get; set; }
        public string Federation { get; set; }
        public string ParentId { get; set; }
        public string Region { get; set; }
        /// <summary>
        /// Initialised to an empty list, so a newly constructed record never needs a null check
        /// before adding an alias.
        /// </summary>
        public List<string> Aliases { get; set; } = new List<string>();
        /// <summary>
        /// The constructor sets 100, so new entries share that value until one is assigned.
        /// </summary>
        public int SortOrder { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        /// <summary>
        /// Starts at 1 in the constructor; nothing in this type increments it on change.
        /// </summary>
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        /// <summary>
        /// DateTime.Now is read separately for CreatedAt and ModifiedAt, so the two can differ by a
        /// few ticks; both are local time, not UTC.
        /// </summary>
        public OrganizationRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            SortOrder = 100;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            // Records created here carry source "W", whereas MobileSessionRecord defaults to "M".
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

    /// <summary>
    /// Club directory entry with address, contact and logo data; InvitationRecipientRecord refers
    /// to such a club only through its ClubId and ClubName strings.
    /// </summary>
    [Serializable]
    public class ClubDirectoryRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Aliases are one free text here, unlike the list in OrganizationRecord, so any splitting
        /// is left to the code that reads it.
        /// </summary>
        public string AliasesText { get; set; }
        public string OrganizationCode { get; set; }
        public string Federation { get; set; }
        public string StateFederation { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string StreetAddress { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Website { get; set; }
        public string ContactName { get; set; }
        public string ContactRole { get; set; }
        public string ContactEmail { get; set; }
        public string AdditionalContactsText { get; set; }
        public string PreferredDispatch { get; set; }
        /// <summary>
        /// The constructor leaves this untouched, so it stays DateTime.MinValue until a check is
        /// recorded.
        /// </summary>
        public DateTime LastContactCheck { get; set; }
        public string LogoFileName { get; set; }
        public string LogoMimeType { get; set; }
        /// <summary>
        /// The logo image is kept as Base64 text so it fits inside the XML data file; LogoMimeType
        /// and LogoFileName describe the same image.
        /// </summary>
        public string LogoDataBase64 { get; set; }
        public string LogoSourceNote { get; set; }
        public bool LogoUsageConfirmed { get; set; }
        public string DataSource { get; set; }
        public string DataStatus { get; set; }
        public bool UserDefined { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        /// <summary>
        /// Sets the same defaults as OrganizationRecord except SortOrder, which this type does not
        /// have.
        /// </summary>
        public ClubDirectoryRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        /// <summary>
        /// DisplayName is used only when it has visible characters; for example DisplayName "  "
        /// with Name "SV Nord" shows "SV Nord".
        /// </summary>
        public override string ToString() { return string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName; }
    }

    /// <summary>
    /// One line of import statistics; it has no constructor, so strings start null and the three
    /// counters start at 0.
    /// </summary>
    [Serializable]
    public class ImportLogRecord
    {
        public string SourceSystem { get; set; }
        public string SourceFile { get; set; }
        public string ImportType { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// One series of a mobile session; Number is the series' position as received.
    /// </summary>
    [Serializable]
    public class MobileShotSeries
    {
        public int Number { get; set; }
        public List<decimal> Values { get; set; } = new List<decimal>();
        /// <summary>
        /// Summed from Values on every read and excluded from XML, so only the single shot values
        /// are stored; null Values gives 0, and 9.5, 10.1 and 10.0 give 29.6.
        /// </summary>
        [XmlIgnore] public decimal Total { get { return Values == null ? 0m : Values.Sum(); } }
    }

    /// <summary>A result or training session received from the M app (SMX import, LAN or WLAN sync).</summary>
    [Serializable]
    public class MobileSessionRecord
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string MembershipId { get; set; }
        public string SenderName { get; set; }
        public string UserCode { get; set; }
        public string ExchangeShooterId { get; set; }
        public string OriginShooterId { get; set; }
        public string OriginSystem { get; set; }
        public string OriginRecordId { get; set; }
        public string Type { get; set; }
        public string InputMode { get; set; }
        public string ScoreUnit { get; set; }
        public string ScoreDirection { get; set; }
        public bool DerivedMetricsAvailable { get; set; }
        public string ChampionshipLevel { get; set; }
        /// <summary>
        /// Date, StartTime and EndTime are kept as received text rather than DateTime, so loading
        /// and saving never parse them.
        /// </summary>
        public string Date { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string EventName { get; set; }
        public string EventLocation { get; set; }
        public string EventOrganizer { get; set; }
        public string ExternalCompetitionId { get; set; }
        public string Placement { get; set; }
        /// <summary>
        /// Placement and ParticipantCount are strings as well, so non-numeric values survive a
        /// round trip unchanged.
        /// </summary>
        public string ParticipantCount { get; set; }
        public string DisciplineId { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public int DisciplineRevision { get; set; }
        public string LocalDisciplineKey { get; set; }
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string RuleVersion { get; set; }
        public string ConfirmedRuleChecksum { get; set; }
        public string Distance { get; set; }
        public string Position { get; set; }
        public string Caliber { get; set; }
        public string TimeRule { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }
        /// <summary>
        /// ShotCount, Total, MaxScore and the other summary figures are stored as received; this
        /// type does not derive them from ShotSeries, so they can differ from the series sums.
        /// </summary>
        public int ShotCount { get; set; }
        public decimal Total { get; set; }
        public decimal MaxScore { get; set; }
        public decimal Percent { get; set; }
        public decimal AveragePerShot { get; set; }
        public decimal BestSeries { get; set; }
        public decimal WorstSeries { get; set; }
        public bool IsInvalid { get; set; }
        public bool VoidByReferee { get; set; }
        public string ProofOfOrigin { get; set; }
        /// <summary>
        /// The sending app's version is kept as three separate integers rather than one version
        /// string.
        /// </summary>
        public int MobileVersionMajor { get; set; }
        public int MobileVersionMinor { get; set; }
        public int MobileVersionRevision { get; set; }
        public List<MobileShotSeries> ShotSeries { get; set; } = new List<MobileShotSeries>();
        /// <summary>
        /// Kept as raw JSON text; nothing in this type parses it.
        /// </summary>
        public string SessionSnapshotJson { get; set; }
        public string SmxExportId { get; set; }
        public string ReleaseLevel { get; set; }
        public string Note { get; set; }
        public string TrainingLocation { get; set; }
        public string TrainingClub { get; set; }
        public string TrainingSyncDeviceId { get; set; }
        public int TrainingSyncRevision { get; set; }
        public string TrainingSyncHash { get; set; }
        public string TrainingScoringProfile { get; set; }
        public bool TrainingDisqualified { get; set; }
        public bool TrainingTotalAvailable { get; set; }
        public bool TrainingResultComparable { get; set; }
        public bool TrainingPercentAvailable { get; set; }
        public bool TrainingAverageAvailable { get; set; }
        /// <summary>
        /// ContentChecksum, ImportedContentChecksum and ImportedRevision sit beside Revision; this
        /// type only stores them and compares nothing.
        /// </summary>
        public string ContentChecksum { get; set; }
        public string ImportedContentChecksum { get; set; }
        public int ImportedRevision { get; set; }
        public string SourceFile { get; set; }
        public DateTime ImportedAt { get; set; }
        /// <summary>
        /// Unlike the DateTime stamps, this is a string; a null or empty value is how a record
        /// shows no withdrawal.
        /// </summary>
        public string WithdrawnAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        /// <summary>
        /// ImportedAt is set to construction time as well, and SourceSystem defaults to "M" instead
        /// of "W".
        /// </summary>
        public MobileSessionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            ImportedAt = DateTime.Now;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "M";
            RecordStatus = "aktiv";
        }
    }

    /// <summary>A named competition event (external events from M data).</summary>
    [Serializable]
    public class CompetitionEventRecord
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Organizer { get; set; }
        /// <summary>
        /// Rebuilt from Name, Location and Organizer through W4300CanonicalEvent.Input on every
        /// read and never stored, so it always follows the current three fields.
        /// </summary>
        [XmlIgnore] public string Input { get { return W4300CanonicalEvent.Input(Name, Location, Organizer); } }
    }

    [Serializable]
    public class InvitationCampaignRecord
    {
        public string Id { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public string EventType { get; set; }
        /// <summary>
        /// CompetitionDate and Deadline are DateTime values that stay DateTime.MinValue unless
        /// assigned, while StartTime stays text.
        /// </summary>
        public DateTime CompetitionDate { get; set; }
        public string StartTime { get; set; }
        public DateTime Deadline { get; set; }
        public string HostClub { get; set; }
        public string Venue { get; set; }
        public string VenueAddress { get; set; }
        public string DisciplinesText { get; set; }
        public string EntryFee { get; set; }
        public string PaymentDetails { get; set; }
        public string ContactName { get; set; }
        public string ReplyToEmail { get; set; }
        public string AdditionalNotes { get; set; }
        public string Subject { get; set; }
        public string InvitationText { get; set; }
        public string MailBody { get; set; }
        /// <summary>
        /// The constructor sets "E-Mail-Programm" as the output mode.
        /// </summary>
        public string OutputMode { get; set; }
        public string OutputFolder { get; set; }
        public string InternalReportPath { get; set; }
        public bool CreateWsxPackages { get; set; }
        /// <summary>
        /// Starts empty; ToString counts a null list as 0 recipients.
        /// </summary>
        public List<InvitationRecipientRecord> Recipients { get; set; } = new List<InvitationRecipientRecord>();
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public InvitationCampaignRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            OutputMode = "E-Mail-Programm";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
        }

        public override string ToString()
        {
            // Produces the date as dd.MM.yyyy, a dash, the name and the recipient count in
            // parentheses, such as "… – Kreispokal (12)".
            return CompetitionDate.ToString("dd.MM.yyyy") + " – " + CompetitionName + " (" + (Recipients == null ? 0 : Recipients.Count) + ")";
        }
    }

    /// <summary>
    /// Per-club state within an invitation campaign, tracked by separate status texts for dispatch,
    /// response and reminder.
    /// </summary>
    [Serializable]
    public class InvitationRecipientRecord
    {
        public string Id { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public string DispatchStatus { get; set; }
        public string ResponseStatus { get; set; }
        public string ReminderStatus { get; set; }
        public bool StatusChangedManually { get; set; }
        public string PdfPath { get; set; }
        public string WsxPath { get; set; }
        public string Error { get; set; }
        public DateTime UpdatedAt { get; set; }

        public InvitationRecipientRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            // Status and DispatchStatus both start as "Einladung erstellt"; they are separate
            // properties, so later changes to one do not affect the other.
            Status = "Einladung erstellt";
            DispatchStatus = Status;
            ResponseStatus = "Rückmeldung ausstehend";
            // Set to an empty string rather than null, so text comparisons on a new recipient need
            // no null check.
            ReminderStatus = "";
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>The K2 demo data group marker; members are not read by the code yet.</summary>
    [Serializable]
    public class DemoGroupRecord
    {
        public string Id { get; set; }
    }

    /// <summary>Stored WLAN training invitation archive entry; filled by WPMTrainingArchive.</summary>
    [Serializable]
    public class WPMTrainingArchiveRecord
    {
        public string MemberId { get; set; }
        public string KeyId { get; set; }
        public string File { get; set; }
        public DateTime RotatedUtc { get; set; }
    }

    /// <summary>
    /// Associates Text with places FromPlace to ToPlace; this type does not check that FromPlace is
    /// not greater than ToPlace.
    /// </summary>
    public class CertificateTextRule
    {
        public int FromPlace { get; set; }
        public int ToPlace { get; set; }
        public string Text { get; set; }
    }

    /// <summary>One certificate page; all values are ready-formatted texts.</summary>
    public class CertificatePrintItem
    {
        public string Recipient { get; set; }
        public string Club { get; set; }
        public string ClubLocation { get; set; }
        public string ParticipantClub { get; set; }
        public string Competition { get; set; }
        public string Discipline { get; set; }
        public string Result { get; set; }
        public string Place { get; set; }
        public string Location { get; set; }
        public string DateText { get; set; }
        public string ValueClass { get; set; }
        public string BodyText { get; set; }
    }

    /// <summary>Content of a filled-in registration template (Teilnehmermeldung, XlsxLite).</summary>
    public class RegistrationImportFile
    {
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string GuestClub { get; set; }
        /// <summary>
        /// Each row maps a column caption to its cell text; both row lists start empty, and neither
        /// this class nor RegistrationImportFile is held in AppData.
        /// </summary>
        public List<Dictionary<string, string>> MemberRows { get; set; } = new List<Dictionary<string, string>>();
        public List<Dictionary<string, string>> StartRows { get; set; } = new List<Dictionary<string, string>>();
    }
}
