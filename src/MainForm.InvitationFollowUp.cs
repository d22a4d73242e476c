/*
 * Handles follow-up on invitation campaigns: reminder and resend runs, response status updates
 * from submitted starter packages or registration imports, and moving campaigns out of the active
 * data into an archive. Reminder and resend first show a confirmation dialog with an output mode,
 * then write PDFs, open mail drafts or only record a status, and bump the campaign's ModifiedAt
 * and Revision. Archiving takes a verified snapshot and moves the owned output folder with an XML
 * copy of the record into Archivierte-Einladungen before removing the campaign and calling
 * SaveData. On failure the folder is moved back where possible and the data is restored from a
 * clone. If that restore throws, dataWriteBlocked is set.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes one reminder PDF per recipient after the user confirms a preview, then records
        /// per recipient whether a mail draft opened, only a PDF was made, or the run failed. The
        /// method does not call SaveData itself.
        /// </summary>
        private void SendW2007Reminders(InvitationCampaignRecord campaign, IList<InvitationRecipientRecord> recipients)
        {
            // A null campaign or an empty list returns before any dialog appears.
            if (campaign == null || recipients == null || recipients.Count == 0) return;
            // The order matters: index 1 is the PDF-only mode tested inside the loop.
            string[] modi = new string[] { W2007Text.T("Über mein normales E-Mail-Programm"), W2007Text.T("Nur PDF-Einladungen erstellen") };
            using (Form dialog = new Form())
            {
                dialog.Text = W2007Text.T("Erinnerung erstellen/senden"); dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(720, 330);
                // Only an OutputMode of exactly "PDF" preselects PDF-only; any other value,
                // including null, preselects the mail program.
                ComboBox modeBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList }; modeBox.Items.AddRange(modi); modeBox.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                TextBox preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Tag = "NO_LOCALIZE", Text = W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName + "\r\n" + W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy") + "\r\n" + W2007Text.T("Vereine") + ": " + recipients.Count + "\r\n\r\n" + string.Join("\r\n", recipients.Select(x => "- " + x.ClubName + " | " + (string.IsNullOrWhiteSpace(x.Email) ? W500Localization.ProgramText("keine E-Mail") : x.Email)).ToArray()) };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button run = MakeButton("Nach dieser Vorschau ausführen", null, true), cancel = MakeButton("Abbrechen", null, false); run.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                // The fill control is added before the docked bars, so the bottom buttons and the
                // top combo box claim their edges first and the preview fills what remains.
                buttons.Controls.Add(cancel); buttons.Controls.Add(run); dialog.Controls.Add(preview); dialog.Controls.Add(modeBox); dialog.Controls.Add(buttons); dialog.AcceptButton = run; dialog.CancelButton = cancel;
                // Cancelling or closing the dialog returns without writing files or touching any
                // status.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;
                // An empty OutputFolder falls back to the Einladungen folder under dataDirectory;
                // CreateDirectory does nothing if the folder already exists.
                string outputFolder = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder; Directory.CreateDirectory(outputFolder);
                // The host club is matched by name, ignoring case under the current culture; no
                // match leaves host null, which is passed on as is.
                ClubDirectoryRecord host = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                foreach (InvitationRecipientRecord r in recipients)
                {
                    // The name is built from the sanitized competition and club names, so a
                    // repeated reminder for the same club lands on the same file name.
                    string pdf = Path.Combine(outputFolder, "Erinnerung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(r.ClubName) + ".pdf");
                    // The PDF is written in every mode before the status is chosen, so a recipient
                    // without a usable address still gets a file. The logo is disposed after each
                    // write.
                    using (Image logo = W31ClubDirectoryTools.ImageFromRecord(host)) W2007PdfWriter.WriteReminder(pdf, campaign, r, logo);
                    // Three outcomes: PDF-only marks the reminder as created; a missing or invalid
                    // address fails with a reason; otherwise a draft with the PDF attached is
                    // opened, and a false result from OpenDraft also counts as failed.
                    if (modeBox.SelectedIndex == 1) { r.ReminderStatus = "Erinnerung erstellt"; r.Error = ""; }
                    else if (!W2007IsValidEmail(r.Email)) { r.ReminderStatus = "Erinnerung fehlgeschlagen"; r.Error = string.IsNullOrWhiteSpace(r.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig."; }
                    else { bool ok = W1800Mail.OpenDraft(r.Email, "Erinnerung – " + campaign.CompetitionName, "Zu unserer Einladung liegt uns noch keine Rückmeldung vor. Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + ".", new[] { pdf }); r.ReminderStatus = ok ? "Erinnerungsentwurf geöffnet" : "Erinnerung fehlgeschlagen"; r.Error = ok ? "" : "E-Mailprogramm konnte nicht geöffnet werden."; }
                    // Set for every recipient whatever the outcome.
                    r.UpdatedAt = DateTime.Now;
                }
                // Revision rises once per run, not once per recipient.
                campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
            }
        }

        /// <summary>Gibt für einen einzelnen Meldepflichtigen eine gesichtete Einladung bewusst erneut aus. Vorhandene PDF/WSX werden nicht still überschrieben.</summary>
        private void ResendW2007Invitation(InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            // Null input returns without a dialog.
            if (campaign == null || recipient == null) return;
            string[] modi = new string[] { W2007Text.T("Über mein normales E-Mail-Programm"), W2007Text.T("Nur PDF-Einladungen erstellen") };
            using (Form dialog = new Form())
            {
                dialog.Text = "Einladung erneut ausgeben"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(680, 260);
                ComboBox modeBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList }; modeBox.Items.AddRange(modi); modeBox.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                // The preview shows the current DispatchStatus so the user sees what is being
                // repeated.
                TextBox preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Tag = "NO_LOCALIZE", Text = W500Localization.ProgramText("Verein: ") + recipient.ClubName + W500Localization.ProgramText("\r\nE-Mail: ") + (string.IsNullOrWhiteSpace(recipient.Email) ? W500Localization.ProgramText("nicht hinterlegt") : recipient.Email) + W500Localization.ProgramText("\r\nBisheriger Status: ") + W500Localization.ProgramText(recipient.DispatchStatus) + W500Localization.ProgramText("\r\n\r\nDie Ausgabe wird erst nach Ihrer Bestätigung erneut ausgeführt.") };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button run = MakeButton("Erneut ausgeben", null, true), cancel = MakeButton("Abbrechen", null, false); run.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel); buttons.Controls.Add(run); dialog.Controls.Add(preview); dialog.Controls.Add(modeBox); dialog.Controls.Add(buttons); dialog.AcceptButton = run; dialog.CancelButton = cancel;
                // Cancelling leaves the recipient and the campaign unchanged.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;

                string outputFolder = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder; Directory.CreateDirectory(outputFolder);
                // An existing PDF at PdfPath is reused; a new one is written only when the path is
                // empty or the file is gone.
                if (string.IsNullOrWhiteSpace(recipient.PdfPath) || !File.Exists(recipient.PdfPath))
                {
                    // The regenerated PDF uses the Einladung prefix, and PdfPath is updated so
                    // later runs find it.
                    recipient.PdfPath = Path.Combine(outputFolder, "Einladung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + ".pdf");
                    ClubDirectoryRecord host = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                    using (Image logo = W31ClubDirectoryTools.ImageFromRecord(host)) W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, logo);
                }
                // The PDF is always attached; the WSX file only when its path is set and the file
                // exists.
                List<string> attachments = new List<string>(); attachments.Add(recipient.PdfPath); if (!string.IsNullOrWhiteSpace(recipient.WsxPath) && File.Exists(recipient.WsxPath)) attachments.Add(recipient.WsxPath);
                // Cleared first, so the PDF-only branch ends with no error left over from an
                // earlier run.
                recipient.Error = "";
                if (modeBox.SelectedIndex == 1) recipient.DispatchStatus = "Einladung erstellt";
                else if (!W2007IsValidEmail(recipient.Email)) { recipient.DispatchStatus = "Versand fehlgeschlagen"; recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig."; }
                else { bool ok = W1800Mail.OpenDraft(recipient.Email, PersonalizeW2007Text(campaign.Subject, campaign, recipient), PersonalizeW2007Text(campaign.MailBody, campaign, recipient), attachments.ToArray()); recipient.DispatchStatus = ok ? "E-Mail-Entwurf geöffnet" : "Versand fehlgeschlagen"; recipient.Error = ok ? "" : "Das Standard-E-Mailprogramm konnte nicht geöffnet werden."; }
                // Status is made to mirror the new DispatchStatus.
                recipient.Status = recipient.DispatchStatus; recipient.UpdatedAt = DateTime.Now; campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
            }
        }

        /// <summary>
        /// Returns true only after the campaign was removed and SaveData succeeded; cancelling or
        /// any failure returns false with the campaign still active.
        /// </summary>
        private bool ArchiveW2007Campaign(InvitationCampaignRecord campaign)
        {
            if (campaign == null) return false;
            // The second button, No, is the default, so pressing Enter cancels.
            if (W500Localization.ShowMessage("Den ausgewählten Einladungsdurchlauf aus der aktiven Ansicht archivieren?\r\n\r\nJa: Vorher eine geprüfte Gesamtsicherung erstellen und Datensatz samt Ausgabeordner in das W-Archiv verschieben.\r\nNein: Abbrechen.", "Einladungsdurchlauf archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            // The clone is taken before any change and serves as the rollback state.
            AppData backup = CloneW1800AppData(data);
            // Kept because ArchiveOwnedW2007OutputFolder overwrites campaign.OutputFolder.
            string originalOutputFolder = campaign.OutputFolder;
            // Stays empty if the snapshot fails; TryRestoreW2007OutputFolder treats an empty path
            // as nothing to move back.
            string archiveFolder = "";
            try
            {
                W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "W-Vor-Einladungsarchiv");
                archiveFolder = ArchiveOwnedW2007OutputFolder(campaign.OutputFolder, campaign);
                // Points at the moved Ausgabe subfolder if one exists, otherwise at the archive
                // folder itself.
                campaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                data.InvitationCampaigns.Remove(campaign);
                // If saving throws, the catch moves the folder back and restores the data from the
                // clone.
                SaveData();
                return true;
            }
            catch (Exception ex)
            {
                // The record is taken from the clone by Id because the live object already holds
                // the archive path.
                InvitationCampaignRecord activeCampaign = backup.InvitationCampaigns.FirstOrDefault(x => x != null && x.Id == campaign.Id);
                string folderNotice;
                // If the folder could not be moved back, the restored record is pointed at the
                // archive location so it still names where the files are.
                if (!TryRestoreW2007OutputFolder(archiveFolder, originalOutputFolder, out folderNotice) && activeCampaign != null && !string.IsNullOrWhiteSpace(archiveFolder)) activeCampaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                string rollbackReport;
                // If the data restore itself throws, writing is blocked and the message explains
                // why.
                try { rollbackReport = RecoverFailedDataMutation(backup, ex, "Einladungsarchiv"); }
                catch (Exception rollbackEx) { dataWriteBlocked = true; rollbackReport = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + rollbackEx.Message; }
                // folderNotice is either empty or starts with blank lines, so it can be appended
                // directly.
                W500Localization.ShowMessage("Der Durchlauf konnte nicht vollständig archiviert werden und bleibt aktiv.\r\n\r\n" + ex.Message + folderNotice + rollbackReport, "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Marks a starter list as received. The newest campaign with the package's CompetitionId
        /// (ordinal, case ignored) is chosen, so if two campaigns share the id, the one with the
        /// later CreatedAt is updated.
        /// </summary>
        private void UpdateW2007FromSubmission(W1800StarterPackage package)
        {
            if (package == null || data == null || data.InvitationCampaigns == null) return;
            InvitationCampaignRecord campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionId, package.CompetitionId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            // The club id is compared only when the package carries one; the club name is always
            // tried too, and the first recipient matching either way is taken.
            InvitationRecipientRecord rec = campaign.Recipients.FirstOrDefault(x => x != null && ((!string.IsNullOrWhiteSpace(package.GuestClubId) && string.Equals(x.ClubId, package.GuestClubId, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.ClubName, package.GuestClubName, StringComparison.CurrentCultureIgnoreCase)));
            if (rec == null) return;
            // The manual-change flag is reset, and any earlier error is cleared.
            rec.ResponseStatus = "Starterliste eingegangen"; rec.StatusChangedManually = false; rec.UpdatedAt = DateTime.Now; rec.Error = "";
            campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
        }

        /// <summary>Synchronisiert eingegangene Meldungen ebenfalls mit der Meldepflichtigen-Tabelle.</summary>
        private void UpdateW2007FromRegistrationImport(RegistrationImportFile import)
        {
            if (import == null || data == null || data.InvitationCampaigns == null) return;
            // The campaign is matched by competition name (case ignored) and the date part only,
            // so differing times of day still match; the newest such campaign wins.
            InvitationCampaignRecord campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionName, import.CompetitionName, StringComparison.CurrentCultureIgnoreCase) && x.CompetitionDate.Date == import.CompetitionDate.Date).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            // The recipient is matched by club name alone.
            InvitationRecipientRecord rec = campaign.Recipients.FirstOrDefault(x => x != null && string.Equals(x.ClubName, import.GuestClub, StringComparison.CurrentCultureIgnoreCase));
            if (rec == null) return;
            rec.ResponseStatus = "Starterliste eingegangen"; rec.StatusChangedManually = false; rec.UpdatedAt = DateTime.Now; rec.Error = "";
            campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
        }

        /// <summary>Archiviert bewusst nur alte Einladungsdurchläufe aus der aktiven W-Ansicht.</summary>
        private void CleanupW2007Retention()
        {
            // Settings are reloaded from dataDirectory on each call.
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            // Zero or a negative value means unlimited retention, and nothing is archived.
            if (settings.RetentionDays <= 0) { W500Localization.ShowMessage("Die Aufbewahrung ist derzeit unbegrenzt. Unter 9.7 kann eine Tageszahl eingestellt werden."); return; }
            // The cutoff keeps the current time of day: with 30 days, only campaigns created at
            // least 30 full days before now qualify.
            DateTime cutoff = DateTime.Now.AddDays(-settings.RetentionDays);
            // Copied into a list because the loop removes items from data.InvitationCampaigns.
            List<InvitationCampaignRecord> campaigns = data.InvitationCampaigns.Where(x => x != null && x.CreatedAt < cutoff).ToList();
            if (campaigns.Count == 0) { W500Localization.ShowMessage("Es gibt keine Einladungsdurchläufe, die älter als " + settings.RetentionDays + " Tage sind."); return; }
            if (W500Localization.ShowMessage(campaigns.Count + " Einladungsdurchläufe vor dem " + cutoff.ToString("dd.MM.yyyy") + " aus der aktiven Ansicht archivieren?\r\n\r\nVorher entsteht eine geprüfte Gesamtsicherung. Ausgabeordner und Datensätze werden in das W-Archiv verschoben und nicht gelöscht.", "Aufbewahrung archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Here the snapshot comes before the clone; if it throws, nothing has changed yet and
            // this method does not catch it.
            W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "W-Vor-Aufbewahrungsarchiv");
            AppData backup = CloneW1800AppData(data);
            // Only campaigns whose folder move succeeded get an entry here, and only those are
            // rolled back later.
            Dictionary<string, string> archivedFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> originalFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int archived = 0; List<string> folderNotices = new List<string>();
            try
            {
                foreach (InvitationCampaignRecord campaign in campaigns)
                {
                    // A failure for one campaign becomes a notice; that campaign stays active and
                    // the loop moves on.
                    try
                    {
                        // Recorded before the move so a later rollback knows where the folder
                        // belongs.
                        originalFolders[campaign.Id] = campaign.OutputFolder;
                        string archiveFolder = ArchiveOwnedW2007OutputFolder(campaign.OutputFolder, campaign);
                        archivedFolders[campaign.Id] = archiveFolder;
                        campaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                        data.InvitationCampaigns.Remove(campaign);
                        archived++;
                    }
                    catch (Exception itemEx) { folderNotices.Add((campaign.CompetitionName ?? campaign.Id) + ": " + itemEx.Message); }
                }
                // Saved once after the loop; if this throws, every campaign archived in the loop
                // is rolled back.
                SaveData();
            }
            catch (Exception ex)
            {
                // Each moved folder is put back where possible; those that cannot be moved keep
                // their archive path in the restored record.
                foreach (KeyValuePair<string, string> archivedItem in archivedFolders)
                {
                    InvitationCampaignRecord activeCampaign = backup.InvitationCampaigns.FirstOrDefault(x => x != null && x.Id == archivedItem.Key);
                    string originalFolder; originalFolders.TryGetValue(archivedItem.Key, out originalFolder);
                    string folderNotice; bool restored = TryRestoreW2007OutputFolder(archivedItem.Value, originalFolder, out folderNotice);
                    if (!string.IsNullOrWhiteSpace(folderNotice)) folderNotices.Add(folderNotice.Trim());
                    if (!restored && activeCampaign != null) activeCampaign.OutputFolder = Directory.Exists(Path.Combine(archivedItem.Value, "Ausgabe")) ? Path.Combine(archivedItem.Value, "Ausgabe") : archivedItem.Value;
                }
                string rollbackReport;
                try { rollbackReport = RecoverFailedDataMutation(backup, ex, "Aufbewahrungsarchiv"); }
                catch (Exception rollbackEx) { dataWriteBlocked = true; rollbackReport = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + rollbackEx.Message; }
                W500Localization.ShowMessage("Die Archivierung wurde abgebrochen. Alle Durchläufe bleiben im Datenbestand.\r\n\r\n" + ex.Message + rollbackReport + (folderNotices.Count == 0 ? "" : "\r\n\r\nHinweise:\r\n" + string.Join("\r\n", folderNotices.ToArray())), "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // With 5 old campaigns and one failure, this reports 4 archived and 1 still active,
            // followed by the notice.
            W500Localization.ShowMessage("Archivierte Durchläufe: " + archived + "\r\nWeiterhin aktiv: " + (campaigns.Count - archived) + (folderNotices.Count == 0 ? "" : "\r\n\r\nHinweise:\r\n" + string.Join("\r\n", folderNotices.ToArray())));
        }

        /// <summary>Verschiebt den der Einladungsvorbereitung gehörenden Ausgabeordner in die Archivablage.</summary>
        private string ArchiveOwnedW2007OutputFolder(string folder, InvitationCampaignRecord campaign)
        {
            // Only folders strictly inside dataDirectory\Einladungen may be moved.
            string ownedParent = Path.Combine(dataDirectory, "Einladungen");
            // The trailing separator stops a sibling folder such as Einladungen2 from passing the
            // prefix check.
            string ownedParentPrefix = Path.GetFullPath(ownedParent + Path.DirectorySeparatorChar);
            string archiveParent = Path.Combine(dataDirectory, "Archivierte-Einladungen"); Directory.CreateDirectory(archiveParent);
            // Without a campaign Id, a new GUID in compact form serves as the key.
            string campaignKey = campaign == null || string.IsNullOrWhiteSpace(campaign.Id) ? Guid.NewGuid().ToString("N") : campaign.Id;
            // The folder name is a timestamp down to ticks plus at most the first 8 characters of
            // the key, e.g. an Id "a1b2c3d4e5" adds "-a1b2c3d4".
            string archiveFolder = Path.Combine(archiveParent, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + campaignKey.Substring(0, Math.Min(8, campaignKey.Length)));
            // The archive folder is created even when there is nothing to move, so the XML record
            // has a place.
            Directory.CreateDirectory(archiveFolder);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                string sourceFolder = Path.GetFullPath(folder);
                string sourcePrefix = sourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Folders outside the owned parent, and the owned parent itself, are refused with
                // an exception.
                if (!sourcePrefix.StartsWith(ownedParentPrefix, StringComparison.OrdinalIgnoreCase) || string.Equals(sourcePrefix, ownedParentPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der Ausgabeordner liegt nicht sicher innerhalb des W-Einladungsordners und wird nicht verschoben: " + sourceFolder);
                // The target Ausgabe folder lies inside the freshly created archive folder, so it
                // does not exist yet, as Directory.Move requires.
                Directory.Move(sourceFolder, Path.Combine(archiveFolder, "Ausgabe"));
            }
            if (campaign != null)
            {
                // The record gets its archive path before serializing, so the XML holds the new
                // location.
                campaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                XmlSerializer serializer = new XmlSerializer(typeof(InvitationCampaignRecord));
                // CreateNew throws if the XML file already exists.
                using (FileStream stream = new FileStream(Path.Combine(archiveFolder, "EINLADUNGSDURCHLAUF.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) serializer.Serialize(stream, campaign);
            }
            return archiveFolder;
        }

        /// <summary>Führt einen verschobenen Ausgabeordner aus der Archivablage in seinen ursprünglichen W-Pfad zurück.</summary>
        private bool TryRestoreW2007OutputFolder(string archiveFolder, string originalFolder, out string notice)
        {
            // Starts empty so the paths that do nothing report no notice.
            notice = "";
            // True means nothing is left stranded; with no archive or no original path there is
            // nothing to move back.
            if (string.IsNullOrWhiteSpace(archiveFolder) || string.IsNullOrWhiteSpace(originalFolder)) return true;
            string archivedOutput = Path.Combine(archiveFolder, "Ausgabe");
            // No Ausgabe subfolder means no folder was moved during archiving.
            if (!Directory.Exists(archivedOutput)) return true;
            try
            {
                string ownedParent = Path.Combine(dataDirectory, "Einladungen");
                string ownedParentPrefix = Path.GetFullPath(ownedParent + Path.DirectorySeparatorChar);
                string originalFull = Path.GetFullPath(originalFolder);
                string originalPrefix = originalFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The same ownership rule as archiving: the target must lie strictly inside the
                // Einladungen folder.
                if (!originalPrefix.StartsWith(ownedParentPrefix, StringComparison.OrdinalIgnoreCase) || string.Equals(originalPrefix, ownedParentPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der ursprüngliche Ausgabeordner liegt nicht sicher innerhalb des W-Einladungsordners.");
                // An existing folder at the original path is never overwritten; this throws and
                // leaves the files in the archive.
                if (Directory.Exists(originalFull)) throw new IOException("Der ursprüngliche Ausgabeordner existiert bereits und wird nicht überschrieben: " + originalFull);
                // The parent may have been removed meanwhile, so it is recreated before the move.
                string parent = Path.GetDirectoryName(originalFull); if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                Directory.Move(archivedOutput, originalFull);
                notice = "\r\n\r\nDer verschobene Ausgabeordner wurde an seinen ursprünglichen Ort zurückgesetzt.";
                return true;
            }
            catch (Exception ex)
            {
                // False tells callers the files remain in the archive, so they point the restored
                // record there.
                notice = "\r\n\r\nDer Ausgabeordner bleibt sicher im Archiv erhalten; die automatische Ordnerrücksetzung war nicht möglich: " + ex.Message;
                return false;
            }
        }
    }
}
