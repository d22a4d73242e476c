/*
 * Administrative actions of the main form: removing only the K2 demo records or the whole data
 * store, starting the uninstaller, turning local update file names into internal versions, the
 * status line and info dialogs, a sync timer that pulls newer shared data, close handling, and the
 * menu hubs with the dashboard's string-target dispatcher. Both destructive actions follow one
 * order: begin exclusive maintenance, load the authoritative data with its generation, write an
 * emergency snapshot under "Datenrettung", save against that generation, complete maintenance, and
 * only then swap the form's data, current competition and loaded generation. The sync timer and
 * the close handler both consult readOnlyMode, hasUnsavedChanges and the participant draft so
 * local edits are neither overwritten nor silently dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Removes only the records tagged as K2 demo data from the shared store and then restores
        /// the form's view. It stops early in read-only mode, when no demo data exists, when the
        /// user does not answer Yes, or when exclusive maintenance cannot be obtained.
        /// </summary>
        private void DeleteK2DemoData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (!W1713DemoData.Exists(data))
            {
                W500Localization.ShowMessage("Es sind keine K2-Demodaten vorhanden.", "K2-Demodaten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation defaults to the second button (No), so pressing Enter cancels the
            // deletion.
            if (W500Localization.ShowMessage("Ausschließlich Datensätze mit der festen Demo-Kennzeichnung werden gelöscht. Echte Vereine, Schützen, Wettkämpfe und Ergebnisse bleiben unverändert.\r\n\r\nK2-Demodaten jetzt löschen?", "Nur K2-Demodaten löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            string maintenanceMessage;
            // Exclusive maintenance must be held before the authoritative data is read; on refusal
            // the returned text explains why and nothing has been touched.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("K2-Demodaten löschen", out maintenanceMessage))
            {
                W500Localization.ShowMessage(maintenanceMessage, "Demodaten gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Set to true right after CompleteExclusiveMaintenance. An exception thrown after that
            // point is still shown in the error box, but the finally block no longer cancels the
            // already completed maintenance.
            bool maintenanceCommitted = false;
            try
            {
                // Records, before data is replaced, whether the open competition belongs to the K2
                // demo group. That competition will not survive the removal, so it cannot be
                // looked up again afterwards.
                bool currentWasK2Demo = current != null && current.IsDemo && string.Equals(current.DemoGroupId, "W-DEMO-K2-4X6-V1", StringComparison.OrdinalIgnoreCase);
                string currentId = current == null ? "" : current.Id;
                CompetitionRecord previousCurrent = current;
                bool previousUnsaved = hasUnsavedChanges;
                long authoritativeGeneration;
                // The generation returned here is passed back to SaveAuthoritativeData, tying the
                // save to the exact data state that was snapshotted and edited.
                AppData authoritative = W6100MultiUser.LoadAuthoritativeData(out authoritativeGeneration);
                // The emergency snapshot is taken from the unmodified authoritative data, before
                // any demo record is removed.
                W6100DataSafety.CreateVerifiedMergedSnapshot(authoritative, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN-LOESCHUNG");
                // Removal works on a transaction clone. The authoritative object stays unchanged
                // if Remove or the save throws.
                AppData proposed = W6100MultiUser.CloneForTransaction(authoritative);
                W1713DemoDataResult deleted = W1713DemoData.Remove(proposed);
                // The data actually committed is what the form adopts from here on, rather than
                // the proposed copy.
                AppData committed = W6100MultiUser.SaveAuthoritativeData(proposed, authoritativeGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(committed);
                maintenanceCommitted = true;
                data = committed;
                NormalizeLoadedData(data);
                // The form's loaded generation is advanced so the sync timer does not pull this
                // same state again as "newer" data.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                if (currentWasK2Demo)
                {
                    current = null;
                    selectedParticipantId = null;
                    hasUnsavedChanges = false;
                    // A demo competition that was open is dropped without asking; passing false to
                    // NewCompetition skips the discard prompt because the state has just been
                    // saved.
                    NewCompetition(false);
                }
                else
                {
                    // The open competition is looked up by Id in the committed data. If it has no
                    // Id or is not found, the previous object is kept, so unsaved work stays on
                    // screen.
                    current = string.IsNullOrWhiteSpace(currentId) ? previousCurrent : (data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId) ?? previousCurrent);
                    // The unsaved flag carries over only when current is still the very same
                    // object as before. When the lookup returned a different instance from the
                    // committed data, the flag is cleared.
                    hasUnsavedChanges = previousUnsaved && ReferenceEquals(current, previousCurrent);
                }
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();
                // The counts come from the W1713DemoDataResult returned by Remove, so they reflect
                // what was taken out of the proposed copy that was then saved.
                W500Localization.ShowMessage("Die K2-Demodaten wurden getrennt gelöscht.\r\n\r\nVereine: " + deleted.Clubs + "\r\nSchützen: " + deleted.Members + "\r\nK2-Wettkämpfe: " + deleted.Competitions + "\r\nStartmeldungen: " + deleted.Starts + "\r\n\r\nEchte Daten wurden nicht verändert.", "K2-Demodaten gelöscht", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die K2-Demodaten konnten nicht gelöscht werden.\r\n\r\n" + ex.Message, "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Releases the maintenance lock on every path where completion was not reached,
                // including exceptions during snapshot, removal or save.
                if (!maintenanceCommitted) W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Launches the uninstall script under the product root's INSTALLATION folder after a
        /// confirmation, then exits the application. A missing script only shows a warning with the
        /// expected path.
        /// </summary>
        private void StartUninstall()
        {
            try
            {
                string uninstaller = Path.Combine(W1703DataSeparation.ProductRoot, "INSTALLATION", "V2-Entfernen.cmd");
                if (!File.Exists(uninstaller))
                {
                    W500Localization.ShowMessage("Die Deinstallationsdatei wurde nicht gefunden.\n\n" + uninstaller, "W deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The question defaults to No (Button2), so Enter does not start the uninstaller.
                DialogResult answer = W500Localization.ShowMessage(
                    "Vor der Deinstallation empfiehlt sich eine aktuelle Datensicherung.\n\nDer Deinstaller entfernt ausschließlich diese Programminstallation. Der gemeinsam verwendete Datenordner und alle darin gespeicherten Daten bleiben vollständig erhalten.\n\nDeinstallation jetzt öffnen?",
                    "W deinstallieren",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Yes)
                {
                    // UseShellExecute is set so the .cmd file is opened through the shell instead
                    // of being run as a direct executable. The working directory is the
                    // application's base directory.
                    Process.Start(new ProcessStartInfo(uninstaller)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                    });
                    // The application exits right after the script starts, whether or not the
                    // script later succeeds; failures from Process.Start are caught below.
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die Deinstallation konnte nicht gestartet werden.\n\n" + ex.Message, "W deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces the entire data store with an empty AppData after a detailed confirmation. An
        /// emergency snapshot of the previous state is written first, and its message is shown to
        /// the user afterwards.
        /// </summary>
        private void ResetAllData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // The per-collection counts are taken from the form's in-memory data and only feed the
            // confirmation dialog. The snapshot and save below use the authoritative data loaded
            // later.
            string registeredInformation =
                "Wettkämpfe: " + data.Competitions.Count
                + ", Schützen: " + data.Members.Count
                + ", Starts: " + data.StartRegistrations.Count
                + ", Organisationen: " + data.Organizations.Count
                + ", Mitgliedschaften: " + data.Memberships.Count
                + ", freie Disziplinen: " + data.CustomDisciplines.Count;
            if (!W343DeletionSafety.Confirm(this, "Gesamten Datenbestand endgültig löschen", "Alle Daten dieser W-Installation", registeredInformation))
            {
                return;
            }
            string maintenanceMessage;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("Komplettreset", out maintenanceMessage))
            {
                W500Localization.ShowMessage(maintenanceMessage, "Zurücksetzen gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool maintenanceCommitted = false;
            try
            {
                long authoritativeGeneration;
                // The snapshot is built from freshly loaded authoritative data. The returned text
                // may be empty, and the final message then reports "nicht erforderlich".
                string snapshotMessage = W6100DataSafety.CreateVerifiedMergedSnapshot(W6100MultiUser.LoadAuthoritativeData(out authoritativeGeneration), Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-KOMPLETTRESET");
                AppData empty = new AppData();
                // The new empty store is saved with K2DemoDataProvisioned already set to true, and
                // normalization runs on it before it is committed.
                empty.Settings.K2DemoDataProvisioned = true;
                NormalizeLoadedData(empty);
                AppData committed = W6100MultiUser.SaveAuthoritativeData(empty, authoritativeGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(committed);
                maintenanceCommitted = true;
                data = committed;
                // Normalization runs again on the committed object that the form now holds,
                // because that object comes back from SaveAuthoritativeData rather than being the
                // local empty instance.
                NormalizeLoadedData(data);
                // The current competition and the selected participant are cleared before
                // NewCompetition, so nothing from the deleted store stays referenced.
                current = null;
                selectedParticipantId = null;
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                hasUnsavedChanges = false;
                RefreshHistory();
                NewCompetition(false);
                LoadCurrentToControls();
                W500Localization.ShowMessage("Der gesamte Datenbestand wurde zurückgesetzt.\n\nAutomatische Notfallsicherung des vorherigen Standes:\n" + (string.IsNullOrWhiteSpace(snapshotMessage) ? "nicht erforderlich" : snapshotMessage), "Datenbestand zurückgesetzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der Datenbestand konnte nicht zurückgesetzt werden.\n\n" + ex.Message, "Zurücksetzen fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!maintenanceCommitted) W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Opens the mobile import with all three arguments null, as a preparation step with no
        /// preselected file or data.
        /// </summary>
        private void ShowMobileImportPreparation()
        {
            ImportMobileSmx(null, null, null);
        }

        private static System.Version NormalizeLocalUpdateVersion(System.Version value)
        {
            if (value == null)
            {
                return null;
            }
            int build = value.Build < 0 ? 0 : value.Build;
            int revision = value.Revision < 0 ? 0 : value.Revision;
            return new System.Version(value.Major, value.Minor, build, revision);
        }

        private static System.Version MapVisibleUpdateToInternal(System.Version visibleVersion, System.Version currentInternalVersion)
        {
            if (visibleVersion == null || currentInternalVersion == null)
            {
                return null;
            }
            int build = visibleVersion.Build < 0 ? 0 : visibleVersion.Build;
            int revision = visibleVersion.Revision < 0 ? 0 : visibleVersion.Revision;
            return new System.Version(currentInternalVersion.Major, visibleVersion.Minor, build, revision);
        }

        /// <summary>
        /// Derives an internal version from an update file name by trying three patterns in order:
        /// release-id, then INTERN/BUILD/UPDATE plus a version, then W plus a version. The first
        /// pattern that yields a version decides, and false is returned when none does.
        /// </summary>
        private static bool TryParseLocalUpdateVersionName(string fileName, System.Version currentInternalVersion, out System.Version normalizedVersion)
        {
            normalizedVersion = null;
            if (string.IsNullOrWhiteSpace(fileName) || currentInternalVersion == null)
            {
                return false;
            }
            System.Version visibleMajorVersion;
            // The reference version is a fixed literal, and only its Major part is used below to
            // recognize versions in visible numbering.
            if (!System.Version.TryParse("2.0.1.2", out visibleMajorVersion))
            {
                return false;
            }
            // The release pattern must not be preceded by a letter or digit and must end at a
            // non-digit or at the end. Because the match ignores case, lowercase letters also
            // count as letters here.
            Match releaseIdMatch = System.Text.RegularExpressions.Regex.Match(
                fileName,
                @"(?:^|[^A-Z0-9])SOLVEVIK-W-\d+\.\d+\.\d+-R\d+-ID(\d+)(?:[^0-9]|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int releaseBuild;
            // A release id of zero, or one too large for int, falls through to the other patterns
            // instead of producing a version.
            if (releaseIdMatch.Success
                && int.TryParse(releaseIdMatch.Groups[1].Value, out releaseBuild)
                && releaseBuild > 0)
            {
                normalizedVersion = new System.Version(
                    currentInternalVersion.Major,
                    currentInternalVersion.Minor,
                    releaseBuild,
                    0);
                return true;
            }
            Match internalMatch = System.Text.RegularExpressions.Regex.Match(
                fileName,
                @"(?:INTERN|BUILD|UPDATE)[-_ ]?(\d+\.\d+\.\d+(?:\.\d+)?)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Version parsedVersion;
            if (internalMatch.Success && System.Version.TryParse(internalMatch.Groups[1].Value, out parsedVersion))
            {
                // A version whose Major equals the current internal Major is taken as internal
                // numbering as is. Example: "UPDATE_11.6.1" with internal 11.5.x.x yields
                // 11.6.1.0.
                if (parsedVersion.Major == currentInternalVersion.Major)
                {
                    normalizedVersion = NormalizeLocalUpdateVersion(parsedVersion);
                    return true;
                }
                // A version whose Major equals the reference Major is read as visible numbering
                // and mapped onto the internal Major. If neither Major matches, the visible-name
                // pattern is still tried.
                if (parsedVersion.Major == visibleMajorVersion.Major)
                {
                    normalizedVersion = MapVisibleUpdateToInternal(parsedVersion, currentInternalVersion);
                    return true;
                }
            }
            // The last pattern needs a W that is not preceded by a letter or digit, optionally
            // followed by one of -, _ or a space, and then at least three version parts.
            Match visibleMatch = System.Text.RegularExpressions.Regex.Match(
                fileName,
                @"(?:^|[^A-Z0-9])W[-_ ]?(\d+\.\d+\.\d+(?:\.\d+)?)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // parsedVersion may still hold a result from the internal pattern. It is overwritten
            // by TryParse here, or the condition fails before it is used.
            if (!visibleMatch.Success || !System.Version.TryParse(visibleMatch.Groups[1].Value, out parsedVersion)
                || parsedVersion.Major != visibleMajorVersion.Major)
            {
                return false;
            }
            normalizedVersion = MapVisibleUpdateToInternal(parsedVersion, currentInternalVersion);
            return normalizedVersion != null;
        }

        private void CheckForUpdates()
        {
            WV2UpdateNotice.Show(this);
        }

        private void ShowDevelopmentInfo()
        {
            W500Localization.ShowMessage(W500Localization.ProgramText("Schießsport-Manager Wettkampf\n\n")
                + VersionText
                + W500Localization.ProgramText("\nInterne Build-ID: ")
                + InternalUpdateVersion
                + "\n\n" + W500Localization.ProgramText(EditionText) + ".\n\n"
                + W500Localization.ProgramText("W-11 lädt Handbücher, Flyer und weitere PDFs extern aus dem Sprachordner der gewählten Programmsprache.")
                + "\n\n" + W500Localization.ProgramText("Rückmeldungen und Verbesserungsvorschläge:")
                + "\nMuster Entwicklung | muster-entwicklung.example\nkontakt@muster-entwicklung.example\n+490000000000\n\n"
                + W500Localization.ProgramText(CopyrightText),
                W500Localization.ProgramText("Info") + " - " + VersionText, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowExpiredNotice()
        {
            W500Localization.ShowMessage(
                (licenseState != null && licenseState.ClockRollbackDetected ? "Die Systemzeit wurde gegenüber dem letzten Start zurückgestellt.\n\n" : "")
                + "Die freigeschaltete Bearbeitungszeit ist abgelaufen.\n\nAlle vorhandenen Daten bleiben vollständig erhalten und können weiterhin angesehen, gedruckt, als CSV exportiert und gesichert werden.\n\nDurch ein Upgrade auf die Vollversion wird die Bearbeitung wieder freigeschaltet. Die vorhandene Datenbank wird dabei unverändert übernommen.\n\nKontakt: Muster Entwicklung\nkontakt@muster-entwicklung.example oder alternativ per WhatsApp",
                "Bearbeitungszeit abgelaufen – Daten bleiben erhalten", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateStatus(string text)
        {
            currentStatusText = string.IsNullOrWhiteSpace(text) ? CopyrightText : text;
            if (lblStatus == null) return;
            lblStatus.Text = dataWriteBlocked
                ? VersionText + " · " + W500Localization.ProgramText("SCHREIBSPERRE") + " – " + W500Localization.ProgramText(currentStatusText)
                : VersionText + " · " + W500Localization.ProgramText(currentStatusText);
            W500Localization.SetToolTip(fieldToolTip, lblStatus, W500Localization.ProgramText(currentStatusText) + " · " + W500Localization.T("Daten") + ": " + dataFile);
            // In the write-blocked state, a known load failure replaces the ordinary tooltip that
            // was set just above.
            if (dataWriteBlocked && !string.IsNullOrWhiteSpace(dataLoadFailure))
            {
                W500Localization.SetToolTip(fieldToolTip, lblStatus, "SCHREIBSPERRE: " + dataLoadFailure);
            }
        }

        /// <summary>
        /// Starts the 2.5-second WinForms timer once; later calls return because the timer field is
        /// already set. Each tick runs on the UI thread, so it can replace data and rebuild
        /// controls directly.
        /// </summary>
        private void StartW6100Synchronization()
        {
            if (w6100SyncTimer != null) return;
            // Sets the baseline generation so only data saved after this point counts as newer.
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            w6100SyncTimer = new Timer { Interval = 2500 };
            w6100SyncTimer.Tick += (sender, args) => {
                bool pausedBeforeEvaluation = w1101InputsPaused;
                bool clientHealthy = W6100MultiUser.ClientConnectionHealthy;
                // The license is evaluated again when the client connection has just become
                // healthy, or when at least one minute has passed since the last evaluation.
                if ((clientHealthy && !w1101LastClientHealthy) || DateTime.UtcNow - w1101LastLicenseEvaluation >= TimeSpan.FromMinutes(1))
                {
                    EvaluateLicense();
                    w1101LastLicenseEvaluation = DateTime.UtcNow;
                }
                w1101LastClientHealthy = clientHealthy;
                UpdateW1101InputPause();
                // The license UI is applied again only when the input-pause state changed during
                // this tick, which avoids rebuilding it every 2.5 seconds.
                if (pausedBeforeEvaluation != w1101InputsPaused)
                {
                    ApplyLicenseStateToUi();
                }
                ApplyNetworkRoleToUi();
                // Newer saved data (from the server, or on one workstation from the dashboard's
                // saves) is pulled only when nothing local could be overwritten: not read-only,
                // no unsaved changes and no open participant draft.
                if (!readOnlyMode && !hasUnsavedChanges && !W1805HasParticipantDraft())
                {
                    AppData authoritative;
                    // While writes are blocked, the full authoritative data is reloaded on every
                    // tick to recover from the earlier load failure. A failing load ends this tick
                    // silently, and the next tick tries again.
                    if (dataWriteBlocked)
                    {
                        try { authoritative = W6100MultiUser.LoadAuthoritativeData(); }
                        catch { return; }
                    }
                    else if (!W6100MultiUser.TryGetNewerData(w6100LoadedGeneration, out authoritative) || authoritative == null)
                    {
                        return;
                    }
                    // The Ids of the open competition and participant are captured before data is
                    // replaced, so both can be found again in the new objects.
                    string competitionId = current == null ? "" : current.Id;
                    string participantId = selectedParticipantId ?? "";
                    NormalizeLoadedData(authoritative);
                    data = authoritative;
                    // A successful load lifts the write block and clears the stored failure text.
                    dataWriteBlocked = false;
                    dataLoadFailure = "";
                    // When the open competition no longer exists in the new data, or was a new one
                    // never saved, a fresh one is started without the discard prompt.
                    current = string.IsNullOrWhiteSpace(competitionId) ? null : data.Competitions.FirstOrDefault(x => x != null && x.Id == competitionId);
                    if (current == null) NewCompetition(false);
                    // The loaded generation is set only after the new data is in place, so a
                    // failure before this point makes the next tick try again.
                    w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                    RefreshHistory(competitionId);
                    // Under the guard the rebuild's first-row selection neither loads nor locks that
                    // row; the row of the participant shown is selected again.
                    try
                    {
                        w1805SelectionGuard = true;
                        RefreshParticipantViews();
                        foreach (DataGridViewRow row in gridParticipants.Rows)
                            row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), participantId, StringComparison.Ordinal);
                    }
                    finally { w1805SelectionGuard = false; }
                    // The participant's fields are filled from the new data only when that
                    // participant still exists in the refreshed competition; otherwise the fields
                    // are left as they are.
                    if (current != null && !string.IsNullOrWhiteSpace(participantId))
                    {
                        ParticipantResult selectedParticipant = current.Participants.FirstOrDefault(x => x != null && x.Id == participantId);
                        if (selectedParticipant != null)
                        {
                            W1805LoadParticipantToFields(selectedParticipant);
                        }
                    }
                    UpdateStatus("Aktuellen Datenstand vom Server übernommen");
                    ApplyNetworkRoleToUi();
                }
            };
            w6100SyncTimer.Start();
        }

        /// <summary>
        /// Decides whether the form hides for reuse by the dashboard or really closes. For a real
        /// close it asks about the participant draft and unsaved changes, then stops the sync timer
        /// and releases the participant lock.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A back navigation from inside the form is turned into hiding. The flag is reset so a
            // later close is handled normally.
            if (dashboardBackNavigationRequested)
            {
                dashboardBackNavigationRequested = false;
                e.Cancel = true;
                DialogResult = DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // A reusable dashboard instance only hides on a user close; other close reasons, such
            // as application exit, go on to the checks below.
            if (dashboardReusableInstance && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                DialogResult = DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // In read-only mode neither the draft check nor the save prompt runs, because nothing
            // can be saved.
            if (!readOnlyMode && !W1805ConfirmParticipantDraft("Programm beenden"))
            {
                e.Cancel = true;
                return;
            }
            if (!readOnlyMode && hasUnsavedChanges)
            {
                DialogResult answer = W500Localization.ShowMessage(
                    "Ungespeicherte Änderungen vor dem Beenden als Entwurf sichern?",
                    "Programm beenden",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                // Cancel keeps the form open, No closes without saving, and Yes saves silently
                // first; a failing save also keeps the form open.
                if (answer == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (answer == DialogResult.Yes)
                {
                    try
                    {
                        PersistCurrentSilently();
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage("Speichern fehlgeschlagen:\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        e.Cancel = true;
                        return;
                    }
                }
            }
            if (!e.Cancel)
            {
                // The timer is stopped and disposed only when the close goes ahead, so a cancelled
                // close keeps synchronization running.
                if (w6100SyncTimer != null)
                {
                    w6100SyncTimer.Stop();
                    w6100SyncTimer.Dispose();
                    w6100SyncTimer = null;
                }
                // The lock on the selected participant is released so other workstations can edit
                // that participant after this form closes.
                if (current != null && !string.IsNullOrWhiteSpace(selectedParticipantId))
                {
                    W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
                }
            }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Builds the administration hub from caption/handler pairs passed to ShowW1805Hub. Each of
        /// the four entries opens a sub-hub built the same way below.
        /// </summary>
        private void ShowW2530AdministrationHub()
        {
            ShowW1805Hub("9.0 Verwaltung", new[]
            {
                Tuple.Create<string, EventHandler>("2.2.1 Darstellung, Sprache und Bedienung", delegate(object senderPage, EventArgs argsPage) { ShowW2530Appearance(); }),
                Tuple.Create<string, EventHandler>("2.2.2 Daten, Sicherung und Austausch", delegate(object senderPage, EventArgs argsPage) { ShowW2530Data(); }),
                Tuple.Create<string, EventHandler>("2.2.3 Vereine, Logos und Kommunikation", delegate(object senderPage, EventArgs argsPage) { ShowW2530Clubs(); }),
                Tuple.Create<string, EventHandler>("2.2.4 System, Lizenz und Wartung", delegate(object senderPage, EventArgs argsPage) { ShowW2530System(); })
            });
        }

        private void ShowW2530Appearance()
        {
            ShowW1805Hub("2.2.1 Darstellung, Sprache und Bedienung", new[]
            {
                Tuple.Create<string, EventHandler>("9.2 Darstellung und Einstellungen", delegate(object senderPage, EventArgs argsPage) { ShowStandSettings(); }),
                Tuple.Create<string, EventHandler>("Menü und Online-Updates", delegate(object senderPage, EventArgs argsPage) { W1101UiSettings.Show(this); }),
                Tuple.Create<string, EventHandler>("9.10 " + W2510Voice.MenuText, delegate(object senderPage, EventArgs argsPage) { ShowW2510Voice(); }),
                Tuple.Create<string, EventHandler>(W1131StartupOptions.Text(0), delegate(object senderPage, EventArgs argsPage) { W1131StartupOptions.ShowSelector(this); })
            });
        }

        private void ShowW2530Data()
        {
            ShowW1805Hub("2.2.2 Daten, Sicherung und Austausch", new[]
            {
                Tuple.Create<string, EventHandler>("6.3 Sicherung erstellen", delegate(object senderPage, EventArgs argsPage) { BackupData(); }),
                Tuple.Create<string, EventHandler>("6.4 Sicherung prüfen und einlesen", delegate(object senderPage, EventArgs argsPage) { RestoreData(); }),
                Tuple.Create<string, EventHandler>("9.9 " + W2500Text.T("Title"), delegate(object senderPage, EventArgs argsPage) { ShowW2500OneDrive(); }),
                Tuple.Create<string, EventHandler>("5.6 " + W2520LanText.T("Title"), delegate(object senderPage, EventArgs argsPage) { ShowW2520Lan(); })
            });
        }

        private void ShowW2530Clubs()
        {
            ShowW1805Hub("2.2.3 Vereine, Logos und Kommunikation", new[]
            {
                Tuple.Create<string, EventHandler>("9.1 Vereinsverzeichnis und Logos", delegate(object senderPage, EventArgs argsPage) { ShowClubDirectory(); }),
                Tuple.Create<string, EventHandler>("9.6 " + W1102LeftLogo.T("ManageLogos"), delegate(object senderPage, EventArgs argsPage) { ShowW1103LogoAdministration(); }),
                Tuple.Create<string, EventHandler>("9.7 E-Mail- und SMTP-Einstellungen", delegate(object senderPage, EventArgs argsPage) { ShowW2007CommunicationSettings(); }),
                Tuple.Create<string, EventHandler>("Wappen-Info", delegate(object senderPage, EventArgs argsPage) { W2530CrestInfo.Show(this); })
            });
        }

        private void ShowW2530System()
        {
            ShowW1805Hub("2.2.4 System, Lizenz und Wartung", new[]
            {
                Tuple.Create<string, EventHandler>(W1101LicenseWords.Title, delegate(object senderPage, EventArgs argsPage) { ShowW1101LicenseCenter(); }),
                Tuple.Create<string, EventHandler>("9.8 W-System, Wartung und Nachweise", delegate(object senderPage, EventArgs argsPage) { ShowW6400MaintenanceCenter(); }),
                Tuple.Create<string, EventHandler>("9.3 Erweiterungsmodule und Funktionsschalter", delegate(object senderPage, EventArgs argsPage) { ShowW1800FeatureSettings(); }),
                Tuple.Create<string, EventHandler>("9.4 Zweifachansicht - nur bei aktiviertem Funktionsschalter", delegate(object senderPage, EventArgs argsPage) { ShowDualStandView(); }),
                Tuple.Create<string, EventHandler>("11.8 Nach Updates suchen", delegate(object senderPage, EventArgs argsPage) { CheckForUpdates(); }),
                Tuple.Create<string, EventHandler>("9.5 Programm- und Datenverwaltung - kritischer Bereich", delegate(object senderPage, EventArgs argsPage) { ShowDataManagement(); })
            });
        }

        /// <summary>
        /// Opens a dashboard area chosen by a case-insensitive key string. An empty key or "main"
        /// does nothing, and an unknown key opens no area.
        /// </summary>
        public void OpenDashboardTarget(string target)
        {
            if (string.IsNullOrWhiteSpace(target) || target.Equals("main", StringComparison.OrdinalIgnoreCase)) return;
            // A client workstation may only open seven areas: analysis, entry, control, output,
            // ui-settings, license and help. Any other key, including every v2- key, shows a
            // notice and returns.
            if (W6100MultiUser.ClientModeSelected
                && !target.Equals("analysis", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("entry", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("control", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("output", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("ui-settings", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("license", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                W500Localization.ShowMessage("Dieser Ergebnis-Arbeitsplatz darf vorhandene Ergebnisse erfassen, kontrollieren und ausgeben. Der gewählte Bereich bleibt dem Server-Arbeitsplatz vorbehalten.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                if (target.Equals("v2-import", StringComparison.OrdinalIgnoreCase)) { ShowWV2ImportHub(); }
                else if (target.Equals("v2-shooters", StringComparison.OrdinalIgnoreCase)) { ShowWV2Analysis("shooters"); }
                else if (target.Equals("v2-disciplines", StringComparison.OrdinalIgnoreCase)) { ShowWV2Analysis("disciplines"); }
                else if (target.Equals("v2-weapons", StringComparison.OrdinalIgnoreCase)) { ShowWV2Analysis("weapons"); }
                else if (target.Equals("v2-trend", StringComparison.OrdinalIgnoreCase)) { ShowWV2Analysis("trend"); }
                else if (target.Equals("v2-teams", StringComparison.OrdinalIgnoreCase)) { ShowWV2Analysis("teams"); }
                else if (target.Equals("v2-more", StringComparison.OrdinalIgnoreCase)) { ShowWV2More(); }
                else if (target.Equals("v2-backup", StringComparison.OrdinalIgnoreCase)) { ShowWV2BackupHub(); }
                else if (target.Equals("members", StringComparison.OrdinalIgnoreCase)) { ShowMembersAndStarts(); }
                else if (target.Equals("nominations", StringComparison.OrdinalIgnoreCase)) { ShowW1805NominationsHub(); }
                else if (target.Equals("entry", StringComparison.OrdinalIgnoreCase)) { ShowW1805EntrySection(); }
                else if (target.Equals("control", StringComparison.OrdinalIgnoreCase)) { ShowW1805ControlSection(); }
                else if (target.Equals("analysis", StringComparison.OrdinalIgnoreCase)) { ShowW1805AnalysisHub(); }
                else if (target.Equals("output", StringComparison.OrdinalIgnoreCase)) { ShowW1805OutputHub(); }
                else if (target.Equals("finish", StringComparison.OrdinalIgnoreCase)) { ShowW1805CompletionHub(); }
                else if (target.Equals("mobile", StringComparison.OrdinalIgnoreCase)) { ShowW1805MobileHub(); }
                else if (target.Equals("external", StringComparison.OrdinalIgnoreCase)) { ShowW1101ExternalCompetitions(); }
                else if (target.Equals("development", StringComparison.OrdinalIgnoreCase)) { ShowW1101PersonalDevelopment(); }
                else if (target.Equals("ui-settings", StringComparison.OrdinalIgnoreCase)) { W1101UiSettings.Show(this); }
                else if (target.Equals("license", StringComparison.OrdinalIgnoreCase)) { ShowW1101LicenseCenter(); }
                else if (target.Equals("catalog", StringComparison.OrdinalIgnoreCase)) { ShowW1805CatalogCenter(); }
                else if (target.Equals("catalog-custom", StringComparison.OrdinalIgnoreCase)) { ShowCustomDisciplines(); }
                else if (target.Equals("catalog-exchange", StringComparison.OrdinalIgnoreCase)) { ShowW6400DisciplineExchange(); }
                else if (target.Equals("catalog-import", StringComparison.OrdinalIgnoreCase)) { ImportW1800CatalogContribution(); }
                else if (target.Equals("catalog-signed-import", StringComparison.OrdinalIgnoreCase)) { ImportW2103SharedCatalog(); }
                else if (target.Equals("catalog-signed-export", StringComparison.OrdinalIgnoreCase)) { ExportW2103SharedCatalog(); }
                else if (target.Equals("communications", StringComparison.OrdinalIgnoreCase)) { ShowW2007InvitationCenter(); }
                else if (target.Equals("certificates", StringComparison.OrdinalIgnoreCase)) { ShowCertificateCreator(); }
                else if (target.Equals("administration", StringComparison.OrdinalIgnoreCase)) { ShowW1805AdministrationHub(); }
                else if (target.Equals("onedrive", StringComparison.OrdinalIgnoreCase)) { ShowW2500OneDrive(); }
                else if (target.Equals("help", StringComparison.OrdinalIgnoreCase)) { ShowHelpCenter(); }
                // After dispatch, a workspace that a hub has queued is activated only while the
                // form is visible and not fully transparent; otherwise it stays pending.
                if (HasPendingW1805Workspace && Visible && Opacity > 0d)
                {
                    ActivatePendingW1805Workspace();
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der gewählte Bereich konnte nicht geöffnet werden.\n\n" + ex.Message, W400Edition.VersionText, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
