/*
 * Defines the root of the stored data set and the core competition records. AppData gathers every
 * list plus settings and workflow state into one object that XmlSerializer saves as <AppData>.
 * CompetitionRecord holds one event with its ParticipantResult entries, whose totals are computed
 * from series values on read unless a recorded correction replaces them. RankedRow is a plain
 * output line for ranking lists. DisciplineStage and DisciplineProfile describe the catalogue in
 * memory only, while CustomDisciplineRecord is stored with the data. [XmlIgnore] properties are
 * derived on each read and never written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    // ============================================================
    // Datenbestand (wird mit XmlSerializer als <AppData> gespeichert)
    // ============================================================

    [Serializable]
    public class AppData
    {
        /// <summary>
        /// Every list starts empty, so a new data set can be filled at once; a file lacking one of
        /// these elements leaves the empty list from the initialiser in place.
        /// </summary>
        public List<CompetitionRecord> Competitions { get; set; } = new List<CompetitionRecord>();
        /// <summary>
        /// Clubs holds bare names, separate from the richer ClubDirectory entries below.
        /// </summary>
        public List<string> Clubs { get; set; } = new List<string>();
        public List<MemberRecord> Members { get; set; } = new List<MemberRecord>();
        public List<StartRegistration> StartRegistrations { get; set; } = new List<StartRegistration>();
        public List<CustomDisciplineRecord> CustomDisciplines { get; set; } = new List<CustomDisciplineRecord>();
        public List<OrganizationRecord> Organizations { get; set; } = new List<OrganizationRecord>();
        public List<MembershipRecord> Memberships { get; set; } = new List<MembershipRecord>();
        public List<ImportLogRecord> ImportLogs { get; set; } = new List<ImportLogRecord>();
        public List<MobileSessionRecord> MobileSessions { get; set; } = new List<MobileSessionRecord>();
        public List<ClubDirectoryRecord> ClubDirectory { get; set; } = new List<ClubDirectoryRecord>();
        public List<InvitationCampaignRecord> InvitationCampaigns { get; set; } = new List<InvitationCampaignRecord>();
        public List<DemoGroupRecord> DemoGroups { get; set; } = new List<DemoGroupRecord>();
        public List<CompetitionEventRecord> CompetitionEvents { get; set; } = new List<CompetitionEventRecord>();
        public List<WPMTrainingArchiveRecord> WPMTrainingArchives { get; set; } = new List<WPMTrainingArchiveRecord>();
        /// <summary>
        /// A new data set starts with StandSettings.CreateDefaults(); a loaded file replaces these
        /// with its stored settings when the element is present.
        /// </summary>
        public StandSettings Settings { get; set; } = StandSettings.CreateDefaults();
        /// <summary>
        /// Unlike the lists this starts null, so code reading it must handle a data set without
        /// workflow state.
        /// </summary>
        public WPWorkflowState WPWorkflow { get; set; }
        public string ClubName { get; set; }
    }

    /// <summary>
    /// One competition with its scoring setup and participants; SeriesCount, ShotsPerSeries and
    /// MaxPerShot are copied values, not a link to a DisciplineProfile.
    /// </summary>
    [Serializable]
    public class CompetitionRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue when unset; StartDate turns that case into null.
        /// </summary>
        public DateTime Date { get; set; }
        public string EventType { get; set; }
        public string ChampionshipLevel { get; set; }
        public string VenueMode { get; set; }
        public string Location { get; set; }
        public string HostClub { get; set; }
        public string HostOrganizationId { get; set; }
        public string GuestClub { get; set; }
        /// <summary>
        /// GuestClubs holds all guest clubs, while GuestClub keeps a single one; the type does not
        /// keep the two in step.
        /// </summary>
        public List<string> GuestClubs { get; set; } = new List<string>();
        public string Director { get; set; }
        public string Federation { get; set; }
        public string FederationOrganizationId { get; set; }
        public string WeaponType { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        /// <summary>
        /// A stored copy of the official maximum, so later catalogue changes do not alter this
        /// competition.
        /// </summary>
        public decimal OfficialMaximumResultSnapshot { get; set; }
        public string ProfileSummary { get; set; }
        public string RuleVersion { get; set; }
        public string Status { get; set; }
        public List<ParticipantResult> Participants { get; set; } = new List<ParticipantResult>();
        public WPWorkflowState Workflow { get; set; }
        public string MemberId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        /// <summary>
        /// True for a blank status or "aktiv" in any letter case, so records from files without
        /// RecordStatus count as active; any other text, such as "archiviert", makes it false.
        /// </summary>
        [XmlIgnore] public bool Active { get { return string.IsNullOrWhiteSpace(RecordStatus) || string.Equals(RecordStatus, "aktiv", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Maps the unset DateTime.MinValue to null so callers can tell "no date" from a real date.
        /// </summary>
        [XmlIgnore] public DateTime? StartDate { get { return Date == DateTime.MinValue ? (DateTime?)null : Date; } }

        public CompetitionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            // New competitions start in status "Entwurf"; RecordStatus separately starts as
            // "aktiv".
            Status = "Entwurf";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        public override string ToString()
        {
            // The discipline code is appended only when it has visible characters, so a
            // competition without one ends after its name.
            return Date.ToString("dd.MM.yyyy") + " – " + Name + (string.IsNullOrWhiteSpace(DisciplineCode) ? "" : " – " + DisciplineCode);
        }
    }

    /// <summary>
    /// One shooter's entry in a competition, with series values, an optional total correction and
    /// tie-break data.
    /// </summary>
    [Serializable]
    public class ParticipantResult
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string StartNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Trim removes the stray space when either name part is missing, so only "Meier" gives
        /// "Meier".
        /// </summary>
        [XmlIgnore] public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
        public string Club { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string ValueClass { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        public List<decimal> SeriesValues { get; set; } = new List<decimal>();
        /// <summary>Sum of the series values, before any correction.</summary>
        [XmlIgnore] public decimal CalculatedTotal { get { return SeriesValues == null ? 0m : SeriesValues.Sum(); } }
        /// <summary>The ranked total: the corrected total when a correction is active.</summary>
        [XmlIgnore] public decimal Total { get { return HasTotalCorrection ? CorrectedTotal : CalculatedTotal; } }
        /// <summary>
        /// Formats at most two decimals in the current culture and flags corrections; a corrected
        /// 287.5 under German culture shows "287,5 (korrigiert)", while 290.00 shows "290".
        /// </summary>
        [XmlIgnore] public string TotalDisplay { get { return Total.ToString("0.##", CultureInfo.CurrentCulture) + (HasTotalCorrection ? " (korrigiert)" : ""); } }
        /// <summary>
        /// While HasTotalCorrection is true, Total reports CorrectedTotal and SeriesValues no
        /// longer affect the ranked value; clearing the flag returns to the series sum.
        /// </summary>
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        /// <summary>
        /// Stored beside the correction; nothing in this type keeps it in step with the current
        /// CalculatedTotal.
        /// </summary>
        public decimal CalculatedTotalAtCorrection { get; set; }
        public string TotalCorrectionReason { get; set; }
        public DateTime TotalCorrectedAt { get; set; }
        public decimal TieDistanceMm { get; set; }
        /// <summary>
        /// Distinguishes an entered distance of 0 mm from no entry, since TieDistanceMm is 0 in
        /// both cases.
        /// </summary>
        public bool TieDistanceEntered { get; set; }
        public int ManualPriority { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Snapshot strings stored with the result itself; nothing in this type refreshes them when
        /// the member or organisation changes.
        /// </summary>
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

        public ParticipantResult()
        {
            Id = Guid.NewGuid().ToString("N");
            // Initialised to an empty string, so a result without a correction has a reason that
            // is never null.
            TotalCorrectionReason = "";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

    /// <summary>One line of a ranking list, built by W1130Ranking.Build.</summary>
    public class RankedRow
    {
        /// <summary>
        /// Place, Total and Decision are ready values; RankedRow computes nothing itself.
        /// </summary>
        public int Place { get; set; }
        public string StartNumber { get; set; }
        public string Name { get; set; }
        public string Club { get; set; }
        public string ValueClass { get; set; }
        public string Series { get; set; }
        public decimal Total { get; set; }
        public string Decision { get; set; }
        /// <summary>
        /// Links the row back to its ParticipantResult by Id.
        /// </summary>
        public string ParticipantId { get; set; }
    }

    // ============================================================
    // Disziplinkatalog (nur im Speicher)
    // ============================================================

    public enum DisciplineDetailLevel
    {
        /// <summary>
        /// Unstructured has no own case in DetailLevelText and is described by its default branch.
        /// </summary>
        Unstructured,
        NumericScoring,
        FullyModeled
    }

    public class DisciplineStage
    {
        public string Title { get; set; }
        public string Distance { get; set; }
        public int Series { get; set; }
        public int ShotsPerSeries { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// One catalogue discipline with its identity, scoring figures, optional stages and rule notes.
    /// </summary>
    public class DisciplineProfile
    {
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string Position { get; set; }
        public string Calibers { get; set; }
        public string TimeText { get; set; }
        public string Targets { get; set; }
        public string Description { get; set; }
        public string RuleStatus { get; set; }
        public string SourceUrl { get; set; }
        public string SourceStatus { get; set; }
        public string CatalogStand { get; set; }
        public string ScoringMode { get; set; }
        public int TotalShotsFired { get; set; }
        public int CountedShots { get; set; }
        public decimal MaximumResult { get; set; }
        /// <summary>
        /// Catalogue entries are selectable unless explicitly set false.
        /// </summary>
        public bool Selectable { get; set; } = true;
        // Built-in entries without an explicit level carry numeric scoring data.
        public DisciplineDetailLevel DetailLevel { get; set; } = DisciplineDetailLevel.NumericScoring;
        public List<DisciplineStage> Stages { get; set; } = new List<DisciplineStage>();

        /// <summary>True when series, shots per series and maximum per shot are all positive.</summary>
        public bool HasNumericScoring { get { return SeriesCount > 0 && ShotsPerSeries > 0 && MaxPerShot > 0m; } }

        public string SelectionText { get { return Code + " – " + Name; } }

        /// <summary>
        /// The default branch covers Unstructured and any undefined numeric enum value alike.
        /// </summary>
        public string DetailLevelText
        {
            get
            {
                switch (DetailLevel)
                {
                    case DisciplineDetailLevel.FullyModeled: return "vollständig modelliert (Wertung und Ablaufstufen)";
                    case DisciplineDetailLevel.NumericScoring: return "numerische Wertung (Serien × Schuss × Höchstwert)";
                    default: return "nur Identität – Wertung manuell nach Regelwerk und Ausschreibung";
                }
            }
        }

        /// <summary>
        /// Builds a multi-line description, skipping blank optional fields. For example 6 series,
        /// 10 shots and 10.9 per shot gives "Wertung: 6 Serie(n) × 10 Schuss, höchstens 10,9 je
        /// Schuss = 654" under German culture; without full numeric scoring a manual-entry note
        /// replaces that line.
        /// </summary>
        public string BuildInfoText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Federation + " " + Code + " – " + Name);
            if (!string.IsNullOrWhiteSpace(Distance)) sb.AppendLine("Entfernung: " + Distance);
            if (HasNumericScoring)
                sb.AppendLine("Wertung: " + SeriesCount + " Serie(n) × " + ShotsPerSeries + " Schuss, höchstens " + MaxPerShot.ToString("0.##", CultureInfo.CurrentCulture) + " je Schuss = " + (SeriesCount * ShotsPerSeries * MaxPerShot).ToString("0.##", CultureInfo.CurrentCulture));
            else
                sb.AppendLine("Wertung: gemäß aktuellem Regelwerk und Ausschreibung manuell eintragen");
            // The official maximum is shown in addition to the computed product, since the two can
            // differ.
            if (MaximumResult > 0m) sb.AppendLine("Offizieller Maximalwert: " + MaximumResult.ToString("0.##", CultureInfo.CurrentCulture));
            if (!string.IsNullOrWhiteSpace(TimeText)) sb.AppendLine("Zeit: " + TimeText);
            if (!string.IsNullOrWhiteSpace(Position)) sb.AppendLine("Anschlag: " + Position);
            if (!string.IsNullOrWhiteSpace(Calibers)) sb.AppendLine("Kaliber: " + Calibers);
            if (!string.IsNullOrWhiteSpace(Targets)) sb.AppendLine("Scheiben: " + Targets);
            // Each stage prints its fields as they are, so an empty Distance or Time leaves a bare
            // comma in that line.
            if (Stages != null)
                foreach (DisciplineStage stage in Stages)
                    sb.AppendLine("• " + stage.Title + ": " + stage.Distance + ", " + stage.Series + " Serie(n) × " + stage.ShotsPerSeries + " Schuss, " + stage.Time);
            if (!string.IsNullOrWhiteSpace(Description)) sb.AppendLine(Description);
            if (!string.IsNullOrWhiteSpace(RuleStatus)) sb.AppendLine("Regelwerksstand: " + RuleStatus);
            // Trim removes the newline left by the last AppendLine.
            return sb.ToString().Trim();
        }
    }

    /// <summary>
    /// A discipline defined by the user and stored in AppData.CustomDisciplines, with the same
    /// scoring figures a catalogue profile carries.
    /// </summary>
    [Serializable]
    public class CustomDisciplineRecord
    {
        public string DisciplineId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Caliber { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string Note { get; set; }
        public string RuleVersion { get; set; }
        /// <summary>
        /// Hidden entries stay stored; the flag only marks them.
        /// </summary>
        public bool Hidden { get; set; }
        public string OwnerCustomerId { get; set; }
        public string OriginDisciplineId { get; set; }

        [XmlIgnore] public string SelectionText { get { return Code + " – " + Name; } }

        public override string ToString() { return SelectionText; }
    }
}
