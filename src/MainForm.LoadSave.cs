/*
 * Loads, repairs, saves and recovers the form's AppData, and keeps the club and history combo
 * boxes in step with it. NormalizeLoadedData fills null lists, missing ids, timestamps, revisions
 * and status defaults so later code can rely on them. It runs after loading, before and after each
 * save, and after a conflict reload. LoadData and SaveData go through W6100MultiUser and carry the
 * generation number in w6100LoadedGeneration; a failed load sets dataWriteBlocked, and SaveData
 * then throws instead of writing. When a save hits a "Datenstand wurde inzwischen" conflict, the
 * authoritative state replaces data, current and the grids. RefreshHistory, HistoryChanged and
 * UpdateCompetitionDeleteUi drive the saved-competition list and its two-step delete controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Repairs an AppData in place, returning at once on null. Each check only touches a value
        /// that is null, blank, DateTime.MinValue or below its floor, so a second run over the same
        /// data leaves these fields as they are. Null entries inside the competition, participant,
        /// campaign, recipient, registration, discipline and session lists are skipped, not
        /// removed.
        /// </summary>
        private void NormalizeLoadedData(AppData loaded)
        {
            if (loaded == null)
                return;

            if (loaded.Competitions == null)
                loaded.Competitions = new List<CompetitionRecord>();
            if (loaded.Clubs == null)
                loaded.Clubs = new List<string>();
            if (loaded.Members == null)
                loaded.Members = new List<MemberRecord>();
            if (loaded.StartRegistrations == null) loaded.StartRegistrations = new List<StartRegistration>();
            if (loaded.CustomDisciplines == null) loaded.CustomDisciplines = new List<CustomDisciplineRecord>();
            if (loaded.Organizations == null) loaded.Organizations = new List<OrganizationRecord>();
            if (loaded.Memberships == null) loaded.Memberships = new List<MembershipRecord>();
            if (loaded.ImportLogs == null) loaded.ImportLogs = new List<ImportLogRecord>();
            if (loaded.MobileSessions == null) loaded.MobileSessions = new List<MobileSessionRecord>();
            if (loaded.ClubDirectory == null) loaded.ClubDirectory = new List<ClubDirectoryRecord>();
            if (loaded.InvitationCampaigns == null) loaded.InvitationCampaigns = new List<InvitationCampaignRecord>();
            if (loaded.DemoGroups == null)
                loaded.DemoGroups = new List<DemoGroupRecord>();
            // Missing settings get the defaults, and Normalize then runs on fresh and loaded
            // settings alike.
            if (loaded.Settings == null)
                loaded.Settings = StandSettings.CreateDefaults();

            loaded.Settings.Normalize();
            W3DataTools.EnsureW3Data(loaded);
            // With a non-editable host club, the default host club is reset to the fixed value on
            // every normalization, so an edited file cannot keep another value.
            if (!HostClubEditable) loaded.Settings.DefaultHostClub = FixedHostClub;
            // A verified identity with IsV6 set keeps each competition's own host club; see the
            // check further down.
            var identity = W6320Activation.VerifiedPersonalIdentity;
            bool v6Coordinator = identity != null && identity.IsV6;

            foreach (var competition in loaded.Competitions)
            {
                if (competition == null)
                    continue;

                if (string.IsNullOrWhiteSpace(competition.Id))
                    competition.Id = Guid.NewGuid().ToString("N");
                if (competition.Participants == null)
                    competition.Participants = new List<ParticipantResult>();
                if (competition.GuestClubs == null)
                    competition.GuestClubs = new List<string>();
                // A value in the single GuestClub field moves into GuestClubs only when the list
                // is empty, so an existing list is never merged with it.
                if (competition.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(competition.GuestClub))
                    competition.GuestClubs.Add(competition.GuestClub);
                // Blanks are dropped, names trimmed and case-insensitive duplicates removed,
                // keeping the first spelling; for example [" Adler ", "adler", ""] becomes
                // ["Adler"].
                competition.GuestClubs = competition.GuestClubs
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // GuestClub then mirrors the first list entry, or the empty string when the list
                // is empty.
                competition.GuestClub = competition.GuestClubs.FirstOrDefault() ?? "";
                if (!HostClubEditable && !v6Coordinator)
                {
                    competition.HostClub = FixedHostClub;
                }
                if (!DirectorEditable)
                {
                    competition.Director = FixedDirector;
                }
                if (string.IsNullOrWhiteSpace(competition.Status))
                    competition.Status = "Entwurf";
                // CreatedAt falls back to the competition Date, and to the current time when Date
                // is also unset. ModifiedAt is filled afterwards from CreatedAt, so the order of
                // these two steps matters.
                if (competition.CreatedAt == DateTime.MinValue)
                    competition.CreatedAt = competition.Date == DateTime.MinValue ? DateTime.Now : competition.Date;
                if (competition.ModifiedAt == DateTime.MinValue)
                    competition.ModifiedAt = competition.CreatedAt;
                if (competition.Revision < 1)
                    competition.Revision = 1;
                if (string.IsNullOrWhiteSpace(competition.SourceSystem)) competition.SourceSystem = "W";
                if (string.IsNullOrWhiteSpace(competition.RecordStatus)) competition.RecordStatus = "aktiv";
                // The host organization id is found by host club name only while it is empty. An
                // unmatched name leaves it empty, and a later normalization tries again.
                if (string.IsNullOrWhiteSpace(competition.HostOrganizationId))
                {
                    var host = W3DataTools.FindByName(loaded, competition.HostClub);
                    if (host != null) competition.HostOrganizationId = host.Id;
                }

                foreach (var result in competition.Participants)
                {
                    if (result == null)
                        continue;

                    if (string.IsNullOrWhiteSpace(result.Id))
                        result.Id = Guid.NewGuid().ToString("N");
                    if (result.SeriesValues == null)
                        result.SeriesValues = new List<decimal>();
                    if (result.TotalCorrectionReason == null)
                        result.TotalCorrectionReason = "";
                    // Without a total correction, the correction amount, the baseline and the
                    // timestamp are reset, so no stale values remain behind a cleared flag.
                    if (!result.HasTotalCorrection)
                    {
                        result.CorrectedTotal = 0;
                        result.CalculatedTotalAtCorrection = 0;
                        result.TotalCorrectedAt = DateTime.MinValue;
                    }
                    // A positive tie distance implies it was entered. A distance of zero leaves
                    // the flag as it is.
                    if (!result.TieDistanceEntered && result.TieDistanceMm > 0)
                    {
                        result.TieDistanceEntered = true;
                    }
                    if (result.ManualPriority < 0)
                        result.ManualPriority = 0;
                    // Participant timestamps inherit the competition's CreatedAt, which the steps
                    // above have already filled in this same pass.
                    if (result.CreatedAt == DateTime.MinValue) result.CreatedAt = competition.CreatedAt;
                    if (result.ModifiedAt == DateTime.MinValue) result.ModifiedAt = result.CreatedAt;
                    if (result.Revision < 1) result.Revision = 1;
                    if (string.IsNullOrWhiteSpace(result.SourceSystem)) result.SourceSystem = "W";
                    if (string.IsNullOrWhiteSpace(result.RecordStatus)) result.RecordStatus = "aktiv";
                    // The organization name snapshot defaults to the club text. The id and
                    // federation snapshots are filled only when a name lookup finds an
                    // organization, and federation only when it is still empty.
                    if (string.IsNullOrWhiteSpace(result.OrganizationNameSnapshot)) result.OrganizationNameSnapshot = result.Club;
                    if (string.IsNullOrWhiteSpace(result.OrganizationIdSnapshot))
                    {
                        var org = W3DataTools.FindByName(loaded, result.Club);
                        if (org != null) { result.OrganizationIdSnapshot = org.Id; if (string.IsNullOrWhiteSpace(result.FederationSnapshot)) result.FederationSnapshot = org.Federation; }
                    }
                }
            }

            // Members, organizations and memberships get their metadata from W3DataTools, after
            // the W3 data has been ensured above.
            foreach (var member in loaded.Members) W3DataTools.EnsureMemberMetadata(member);
            foreach (var org in loaded.Organizations) W3DataTools.EnsureOrganizationMetadata(org);
            foreach (var mem in loaded.Memberships) W3DataTools.EnsureMembershipMetadata(mem);
            foreach (var campaign in loaded.InvitationCampaigns)
            {
                if (campaign == null) continue;
                if (string.IsNullOrWhiteSpace(campaign.Id)) campaign.Id = Guid.NewGuid().ToString("N");
                if (campaign.CreatedAt == DateTime.MinValue) campaign.CreatedAt = DateTime.Now;
                if (campaign.ModifiedAt == DateTime.MinValue) campaign.ModifiedAt = campaign.CreatedAt;
                if (campaign.Revision < 1) campaign.Revision = 1;
                if (string.IsNullOrWhiteSpace(campaign.OutputMode)) campaign.OutputMode = "E-Mail-Programm";
                if (campaign.Recipients == null) campaign.Recipients = new List<InvitationRecipientRecord>();
                // Recipient defaults depend on the campaign values filled just above, especially
                // ModifiedAt, which becomes each recipient's UpdatedAt.
                foreach (var recipient in campaign.Recipients)
                {
                    if (recipient == null) continue;
                    if (string.IsNullOrWhiteSpace(recipient.Id)) recipient.Id = Guid.NewGuid().ToString("N");
                    if (string.IsNullOrWhiteSpace(recipient.Status)) recipient.Status = "Einladung erstellt";
                    // DispatchStatus is derived from Status, which the previous step has just
                    // defaulted.
                    if (string.IsNullOrWhiteSpace(recipient.DispatchStatus)) recipient.DispatchStatus = recipient.Status;
                    // ResponseStatus copies Status only for the three reply values; any other
                    // status gives "Rückmeldung ausstehend". For example "zugesagt" stays
                    // "zugesagt", while "Einladung erstellt" becomes pending.
                    if (string.IsNullOrWhiteSpace(recipient.ResponseStatus))
                        recipient.ResponseStatus = recipient.Status == "zugesagt" || recipient.Status == "abgesagt" || recipient.Status == "Starterliste eingegangen" ? recipient.Status : "Rückmeldung ausstehend";
                    if (recipient.ReminderStatus == null) recipient.ReminderStatus = "";
                    if (recipient.UpdatedAt == DateTime.MinValue) recipient.UpdatedAt = campaign.ModifiedAt;
                }
            }
            foreach (var r in loaded.StartRegistrations)
            {
                if (r == null) continue;
                if (string.IsNullOrWhiteSpace(r.Id)) r.Id = Guid.NewGuid().ToString("N");
                // A registration's CreatedAt prefers its ImportedAt and uses the current time only
                // when that is unset.
                if (r.CreatedAt == DateTime.MinValue) r.CreatedAt = r.ImportedAt == DateTime.MinValue ? DateTime.Now : r.ImportedAt;
                if (r.ModifiedAt == DateTime.MinValue) r.ModifiedAt = r.CreatedAt;
                if (r.Revision < 1) r.Revision = 1;
                if (string.IsNullOrWhiteSpace(r.SourceSystem)) r.SourceSystem = "W";
                if (string.IsNullOrWhiteSpace(r.RecordStatus)) r.RecordStatus = "aktiv";
            }
            foreach (var d in loaded.CustomDisciplines)
            {
                if (d == null)
                    continue;
                W6400FreeDisciplineService.EnsureMetadata(d);
            }
            foreach (var session in loaded.MobileSessions)
            {
                if (session == null)
                    continue;
                if (string.IsNullOrWhiteSpace(session.Id)) session.Id = Guid.NewGuid().ToString("N");
                if (session.ShotSeries == null) session.ShotSeries = new List<MobileShotSeries>();
                // ImportedAt is filled first because CreatedAt and then ModifiedAt are chained
                // from it. Sessions default to source "M", while the other records here default to
                // "W".
                if (session.ImportedAt == DateTime.MinValue) session.ImportedAt = DateTime.Now;
                if (session.CreatedAt == DateTime.MinValue) session.CreatedAt = session.ImportedAt;
                if (session.ModifiedAt == DateTime.MinValue) session.ModifiedAt = session.CreatedAt;
                if (session.Revision < 1) session.Revision = 1;
                if (string.IsNullOrWhiteSpace(session.SourceSystem)) session.SourceSystem = "M";
                if (string.IsNullOrWhiteSpace(session.RecordStatus)) session.RecordStatus = "aktiv";
                if (string.IsNullOrWhiteSpace(session.ReleaseLevel)) session.ReleaseLevel = "summary";
            }
            // Club directory defaults run last, after organizations and memberships have been
            // normalized.
            W31ClubDirectoryTools.EnsureDefaults(loaded);
        }

        /// <summary>
        /// Copies an existing file into the Datenrettung folder as prefix-yyyy-MM-dd-HHmmss-fffffff
        /// plus the original extension, and returns the copy's path. It returns "" when the path is
        /// blank or the file does not exist. Because overwrite is false, File.Copy throws if a copy
        /// with the same name already exists.
        /// </summary>
        private string ArchiveFile(string path, string prefix)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            var folder = Path.Combine(dataDirectory, "Datenrettung"); Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, prefix + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fffffff") + Path.GetExtension(path));
            File.Copy(path, target, false); return target;
        }

        /// <summary>
        /// Loads the authoritative data and applies at most one migrating save: the demo migration,
        /// the first demo provisioning, or the discipline metadata migration alone. Clients never
        /// run a migration or provisioning save. Any exception leaves the form with empty,
        /// normalized data and writes blocked.
        /// </summary>
        private void LoadData()
        {
            try
            {
                data = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                // Checks on the raw loaded lists whether disciplines need metadata, before
                // normalization adds it and hides that need.
                bool metadataMigration = data != null && !W6100MultiUser.IsClient
                    && W6400FreeDisciplineService.RequiresMetadataMigration(data.CustomDisciplines);
                string backupBeforeMigration = "";
                // The backup is taken before NormalizeLoadedData, so it holds the state from
                // before the migration.
                if (metadataMigration)
                    backupBeforeMigration = W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "VOR-W6400-DISZIPLINKENNUNGEN");
                NormalizeLoadedData(data);
                // Demo records are replaced only after an emergency snapshot. They are normalized
                // again before saving because CreateOrReplace changes the record set.
                if (!W6100MultiUser.IsClient && W1713DemoData.NeedsSharedCompetitionMigration(data))
                {
                    W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMO-MIGRATION");
                    W1713DemoData.CreateOrReplace(data);
                    NormalizeLoadedData(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (!W6100MultiUser.IsClient && data.Settings != null && !data.Settings.K2DemoDataProvisioned)
                {
                    W1713DemoData.CreateOrReplace(data);
                    NormalizeLoadedData(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (metadataMigration)
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                // After any save, the generation is taken from KnownGeneration so the next
                // SaveData compares against what was just written.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                if (metadataMigration)
                {
                    string backupOperationError;
                    // The pre-migration backup is recorded only after the migration save has
                    // succeeded.
                    W6400OperationStore.RecordBackup(dataDirectory, true, backupBeforeMigration, out backupOperationError);
                }
                dataWriteBlocked = false;
                dataLoadFailure = "";
            }
            catch (Exception ex)
            {
                // The empty AppData is normalized so the UI can bind to non-null lists, while
                // dataWriteBlocked stops SaveData from persisting it.
                dataWriteBlocked = true;
                dataLoadFailure = ex.Message;
                data = new AppData();
                NormalizeLoadedData(data);
                W500Localization.ShowMessage(
                    "Der W-Datenbestand konnte nicht sicher geladen werden.\r\n\r\n"
                    + "W bleibt vollständig schreibgesperrt; es werden keine Leer- oder Demodaten gespeichert.\r\n\r\n"
                    + ex.Message,
                    "DATENSCHUTZSPERRE – W schreibt nicht",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes a verified snapshot to AutoSicherungen at most once per 30 minutes, judged by the
        /// creation time of the newest W-Auto-*.xml file. For example, a 20-minute-old file skips
        /// the snapshot, while a 31-minute-old one produces a new one.
        /// </summary>
        private void CreateAutomaticSnapshot()
        {
            try
            {
                // The folder goes through the storage policy check first, and the path it returns
                // is the one used.
                string folder = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(dataDirectory, "AutoSicherungen"), "automatische W-Sicherung");
                Directory.CreateDirectory(folder);
                var latest = new DirectoryInfo(folder).GetFiles("W-Auto-*.xml").OrderByDescending(x => x.CreationTimeUtc).FirstOrDefault();
                if (latest != null && DateTime.UtcNow - latest.CreationTimeUtc < TimeSpan.FromMinutes(30)) return;
                string createdBackup = W6100DataSafety.CreateVerifiedMergedSnapshot(data, folder, "W-Auto");
                string operationBackupError;
                W6400OperationStore.RecordBackup(dataDirectory, true, createdBackup, out operationBackupError);
            }
            catch
            {
                // Das Hauptspeichern darf an einem Sicherungsduplikat nicht scheitern.
            }
        }

        /// <summary>
        /// Normalizes data and saves it through W6100MultiUser, then restores the current
        /// competition, updates the generation, takes an automatic snapshot and tracks local state.
        /// It returns silently in read-only mode and throws while writes are blocked.
        /// </summary>
        private void SaveData()
        {
            if (readOnlyMode) return;
            W2520InstallationGuard.Check();
            if (dataWriteBlocked)
                throw new InvalidOperationException("Das Schreiben ist wegen eines Datenrettungsfehlers gesperrt. Bitte zuerst eine gültige Sicherung einlesen.");

            Directory.CreateDirectory(dataDirectory);
            NormalizeLoadedData(data);
            // The current competition's id is kept because the data object may be replaced by the
            // save or by a conflict reload.
            var currentBeforeSave = current;
            string currentId = currentBeforeSave == null ? "" : currentBeforeSave.Id;
            try
            {
                bool wasClient = W6100MultiUser.IsClient;
                AppData savedData = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                // Only in client mode does the returned state replace data; otherwise the
                // in-memory object is kept as it is.
                if (wasClient) data = savedData;
            }
            catch (InvalidOperationException ex)
            {
                // Der verworfene lokale Snapshot wird nicht persistiert; stattdessen
                // wird der aktuell autoritative Serverstand geladen und sichtbar
                // gemacht.
                if (W6100MultiUser.IsServer && ex.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                    }
                    catch (Exception reloadError)
                    {
                        dataWriteBlocked = true;
                        dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + reloadError.Message;
                        throw new W6100GenerationConflictException(
                            ex.Message + "\r\n\r\nW wurde schreibgesperrt, weil der aktuelle Serverstand nicht sicher neu geladen werden konnte.",
                            reloadError);
                    }
                    // Even after a successful reload the save still throws, so callers know their
                    // changes were not written.
                    throw new W6100GenerationConflictException(
                        ex.Message + "\r\n\r\nDer aktuelle autoritative Serverstand wurde geladen. Der verworfene lokale Stand wurde nicht gespeichert.",
                        ex);
                }
                throw;
            }
            // The stored state is normalized again, and current is pointed at the record with the
            // same Id in data, falling back to the previous object when none matches.
            NormalizeLoadedData(data); if (!string.IsNullOrWhiteSpace(currentId))
            {
                var persisted = data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId);
                current = persisted ?? currentBeforeSave;
            }
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            // The automatic snapshot runs only after a successful non-client save, and its own
            // failures are swallowed.
            if (!W6100MultiUser.IsClient) CreateAutomaticSnapshot();
            RefreshClubCombos();
            string localStateError = "";
            // Local state tracking runs only outside client mode. Its failure does not fail the
            // save; the error text is appended to the status line instead.
            if (!W6100MultiUser.IsClient && !W6100MultiUser.ClientModeSelected)
            {
                try { W2500LocalState.Track(W2500Xml(data), W2500LocalState.LoadSettings()); }
                catch (Exception idEx) { localStateError = " | " + W2500Text.T("Title") + ": " + idEx.Message; }
            }
            UpdateStatus((W6100MultiUser.IsClient ? "Am Server gespeichert: " : "Gespeichert: ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + localStateError);
        }

        /// <summary>
        /// Walks the InnerException chain and reports a conflict for either the typed exception or
        /// an InvalidOperationException carrying the conflict message. For example, the wrapper
        /// SaveData throws matches on the first level.
        /// </summary>
        private static bool IsW6100GenerationConflict(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is W6100GenerationConflictException) return true;
                if (current is InvalidOperationException
                    && current.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces data with a freshly loaded authoritative state. On a load failure or a null
        /// result it blocks writes, records the reason and rethrows. On success it reselects the
        /// preferred competition, falling back to the one with the latest Date, and clears the
        /// participant selection and the unsaved flag.
        /// </summary>
        private void ReloadAuthoritativeStateAfterGenerationConflict(string preferredCompetitionId)
        {
            AppData conflicting;
            try
            {
                conflicting = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                if (conflicting == null) throw new InvalidDataException("Der autoritative Serverstand ist leer.");
            }
            catch (Exception reloadError)
            {
                dataWriteBlocked = true;
                dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + reloadError.Message;
                throw;
            }

            NormalizeLoadedData(conflicting);
            data = conflicting;
            dataWriteBlocked = false;
            dataLoadFailure = "";
            var preferred = string.IsNullOrWhiteSpace(preferredCompetitionId)
                ? null
                : data.Competitions.FirstOrDefault(x => x != null && x.Id == preferredCompetitionId);
            current = preferred
                ?? data.Competitions.OrderByDescending(x => x.Date).FirstOrDefault();
            selectedParticipantId = null;
            hasUnsavedChanges = false;
            // The null checks let this run before the controls exist; without a current
            // competition, the grids and summary are cleared instead of loaded.
            if (cmbHistory != null) RefreshHistory(current == null ? "" : current.Id);
            if (current != null && txtCompetitionName != null) LoadCurrentToControls();
            else
            {
                if (gridParticipants != null) gridParticipants.Rows.Clear();
                if (gridRanking != null) gridRanking.Rows.Clear();
                if (lblSummary != null) lblSummary.Text = "";
            }
            UpdateStatus("Aktuellen autoritativen Serverstand nach Generationskonflikt übernommen");
        }

        /// <summary>
        /// Called with the snapshot taken before a failed change, and returns the text to append to
        /// the error message. A conflict reloads the server state instead of writing the snapshot;
        /// otherwise the snapshot is restored and saved.
        /// </summary>
        private string RecoverFailedDataMutation(AppData snapshot, Exception failure, string operation)
        {
            string preferredCompetitionId = current == null ? "" : current.Id;
            if (IsW6100GenerationConflict(failure))
            {
                ReloadAuthoritativeStateAfterGenerationConflict(preferredCompetitionId);
                return "\r\n\r\nDer aktuelle autoritative Serverstand wurde neu geladen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
            }
            // Without a snapshot there is nothing to restore, and an empty suffix is returned.
            if (snapshot == null) return "";
            data = snapshot;
            try
            {
                SaveData();
                return "\r\n\r\nAlle bereits begonnenen Änderungen wurden vollständig zurückgesetzt.";
            }
            catch (Exception cleanupError)
            {
                // SaveData has already reloaded on the server path, but a client conflict only
                // arrives here as the rethrown exception, so this reload covers both cases.
                if (IsW6100GenerationConflict(cleanupError))
                {
                    ReloadAuthoritativeStateAfterGenerationConflict(preferredCompetitionId);
                    return "\r\n\r\nWährend der Rücksetzung wurde ein neuerer Serverstand erkannt und übernommen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
                }
                // Any other failure during the rollback leaves data in an unknown saved state, so
                // writes are blocked and the failure is thrown with the cleanup error inside.
                dataWriteBlocked = true;
                dataLoadFailure = operation + "-Rücksetzung konnte nicht sicher gespeichert werden: " + cleanupError.Message;
                throw new InvalidOperationException(dataLoadFailure, cleanupError);
            }
        }

        /// <summary>
        /// Rebuilds the three club combo boxes from the club list, the active organizations and the
        /// current competition's host and guest clubs, keeping the text each box showed.
        /// isLoadingControls is set for the duration and restored in finally, so this nests with
        /// callers that have already set it.
        /// </summary>
        private void RefreshClubCombos()
        {
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                string oldHost = cmbHostClub == null ? "" : cmbHostClub.Text;
                string oldGuest = cmbGuestClub == null ? "" : cmbGuestClub.Text;
                string oldParticipant = cmbParticipantClub == null ? "" : cmbParticipantClub.Text;

                var values = new List<string>(data.Clubs ?? new List<string>());
                // Organizations whose type contains Bund, Landes, Region, Bezirk or Kreis,
                // ignoring case, are left out; for example "Kreisverband" is excluded, while
                // "Schützenverein" is kept.
                if (data.Organizations != null) values.AddRange(data.Organizations.Where(x => x != null && x.Active && (x.OrganizationType ?? "").IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0 && (x.OrganizationType ?? "").IndexOf("Landes", StringComparison.OrdinalIgnoreCase) < 0 && (x.OrganizationType ?? "").IndexOf("Region", StringComparison.OrdinalIgnoreCase) < 0 && (x.OrganizationType ?? "").IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) < 0 && (x.OrganizationType ?? "").IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) < 0).Select(x => x.Name));
                if (current != null)
                {
                    if (!string.IsNullOrWhiteSpace(current.HostClub)) values.Add(current.HostClub);
                    foreach (string guest in GetCurrentGuestClubs())
                        if (!string.IsNullOrWhiteSpace(guest)) values.Add(guest);
                }
                values = values
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                foreach (ComboBox combo in new[] { cmbHostClub, cmbGuestClub, cmbParticipantClub })
                {
                    if (combo == null)
                        continue;

                    combo.Items.Clear();
                    foreach (string value in values)
                        combo.Items.Add(value);
                }

                // The texts are restored after Items.Clear, and a non-editable host box always
                // shows the fixed host club.
                if (cmbHostClub != null) cmbHostClub.Text = HostClubEditable ? oldHost : FixedHostClub;
                if (cmbGuestClub != null) cmbGuestClub.Text = oldGuest;
                if (cmbParticipantClub != null) cmbParticipantClub.Text = oldParticipant;
                UpdateGuestClubSummary();
            }
            finally
            {
                isLoadingControls = oldLoading;
            }
        }

        private void RefreshHistory()
        {
            RefreshHistory(current == null ? "" : current.Id);
        }

        /// <summary>
        /// Fills the history box with a placeholder at index 0 followed by all competitions, newest
        /// Date first, and selects the one whose id matches exactly, or the placeholder. The
        /// handler is detached so that rebuilding and setting SelectedIndex do not load a
        /// competition, and it is attached in finally in any case.
        /// </summary>
        private void RefreshHistory(string selectedCompetitionId)
        {
            if (cmbHistory == null)
                return;

            cmbHistory.SelectedIndexChanged -= HistoryChanged;
            cmbHistory.BeginUpdate();
            try
            {
                cmbHistory.Items.Clear();
                cmbHistory.Items.Add("– gespeicherten Wettkampf wählen –");
                foreach (CompetitionRecord c in data.Competitions.OrderByDescending(x => x.Date))
                    cmbHistory.Items.Add(c);

                int selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedCompetitionId))
                {
                    for (int i = 1; i < cmbHistory.Items.Count; i++)
                    {
                        CompetitionRecord candidate = cmbHistory.Items[i] as CompetitionRecord;
                        if (candidate != null && string.Equals(candidate.Id, selectedCompetitionId, StringComparison.Ordinal))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }
                cmbHistory.SelectedIndex = selectedIndex;
                CompetitionRecord selectedRecord = cmbHistory.SelectedItem as CompetitionRecord;
                selectedCompetitionIdForDelete = selectedRecord == null ? "" : selectedRecord.Id;
            }
            finally
            {
                cmbHistory.EndUpdate();
                cmbHistory.SelectedIndexChanged += HistoryChanged;
            }

            // The delete confirmation is reset on every rebuild, so deletion always needs a fresh
            // tick.
            if (chkDeleteCompetition != null)
                chkDeleteCompetition.Checked = false;
            UpdateCompetitionDeleteUi();

            RefreshClubCombos();
        }

        /// <summary>
        /// Loads the selected history entry after confirming that unsaved changes may be discarded.
        /// The record is looked up again by id in data, because the combo item may be an object
        /// from before a reload; if it is gone, the list is rebuilt.
        /// </summary>
        private void HistoryChanged(object sender, EventArgs e)
        {
            CompetitionRecord selected = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            selectedCompetitionIdForDelete = selected == null ? "" : selected.Id;
            UpdateCompetitionDeleteUi();
            if (selected == null)
                return;

            CompetitionRecord fresh = data.Competitions.FirstOrDefault(x => x != null && x.Id == selected.Id);
            if (fresh == null)
            {
                selectedCompetitionIdForDelete = "";
                RefreshHistory(current == null ? "" : current.Id);
                return;
            }

            if (dirtyTrackingEnabled && hasUnsavedChanges)
            {
                // The default button is No, and declining rebuilds the list so the selection
                // returns to the current competition.
                DialogResult answer = W500Localization.ShowMessage(
                    "Ungespeicherte Änderungen verwerfen und den ausgewählten Wettkampf laden?",
                    "Ungespeicherte Änderungen",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    RefreshHistory(current == null ? "" : current.Id);
                    return;
                }
            }

            current = fresh;
            LoadCurrentToControls();
            selectedCompetitionIdForDelete = current.Id;
            UpdateCompetitionDeleteUi();
        }

        /// <summary>
        /// Implements a two-step delete: the checkbox is enabled only when the selected id still
        /// exists in data and read-only mode is off. The button appears only while that box is
        /// ticked, and a checkbox without a valid selection is unticked.
        /// </summary>
        private void UpdateCompetitionDeleteUi()
        {
            if (cmbHistory == null || chkDeleteCompetition == null || btnDeleteCompetition == null)
                return;

            if (cmbHistory.SelectedItem is CompetitionRecord selected)
            {
                selectedCompetitionIdForDelete = selected.Id;
            }

            bool hasSelectedSavedCompetition = !string.IsNullOrWhiteSpace(selectedCompetitionIdForDelete)
                && data.Competitions.Any(x => x != null && x.Id == selectedCompetitionIdForDelete);
            if (!hasSelectedSavedCompetition && chkDeleteCompetition.Checked)
                chkDeleteCompetition.Checked = false;

            chkDeleteCompetition.Enabled = hasSelectedSavedCompetition && !readOnlyMode;
            btnDeleteCompetition.Visible = hasSelectedSavedCompetition && chkDeleteCompetition.Checked;
            btnDeleteCompetition.Enabled = btnDeleteCompetition.Visible && !readOnlyMode;
        }
    }
}
