/*
 * Gathers invitation data from the editor controls into a campaign record, validates it, and
 * returns null without persisting anything when a check fails. ExecuteW2007Campaign then takes a
 * campaign through the output steps. For each selected club it writes a PDF invitation and,
 * optionally, an exchange package. In mail mode it also opens a mail draft. It then writes an
 * internal report, appends the campaign to data.InvitationCampaigns and calls SaveData.
 * ShowW2007CampaignOverview later reopens the stored campaigns to track dispatch and response
 * status, send reminders, resend and archive. Every change is persisted through SaveData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    public partial class MainForm : Form {
        /// <summary>
        /// Turns the normal invitation editor and club selection into one 8.0 campaign.
        /// Saving happens only inside ExecuteW2007Campaign so cancelled validation never changes data.
        /// </summary>
        private InvitationCampaignRecord BuildW2007Campaign(ComboBox competitionBox, DateTimePicker date, TextBox start, DateTimePicker deadline, TextBox venue, TextBox address, TextBox disciplines, TextBox fee, TextBox payment, TextBox contact, TextBox reply, TextBox notes, TextBox subject, TextBox invitationText, TextBox mailBody, ComboBox mode, CheckBox wsx, DataGridView clubGrid) {
            // The cast uses as, so a selected item that is not a competition record becomes null
            // and is caught by the check below.
            CompetitionRecord competition = competitionBox.SelectedItem as CompetitionRecord;
            // A row counts only if its "Selected" cell is true and its Tag holds a club record. An
            // unset cell value of null is read as unchecked through ?? false. Rows without a club
            // tag are dropped silently.
            var selectedClubs = clubGrid.Rows.Cast<DataGridViewRow>()
                .Where(x => Convert.ToBoolean(x.Cells["Selected"].Value ?? false))
                .Select(x => x.Tag as ClubDirectoryRecord)
                .Where(x => x != null)
                .ToList();
            if (competition == null || selectedClubs.Count == 0) {
                W500Localization.ShowMessage("Bitte einen Wettkampf und mindestens einen Verein auswählen.");
                return null;
            }
            // An unchecked picker still returns a date from Value, so without this check a default
            // date would be taken as the deadline.
            if (!deadline.Checked) {
                W500Localization.ShowMessage("Bitte den Meldeschluss bewusst festlegen und das Kontrollkästchen im Datumsfeld aktivieren. W erfindet keine fehlende Antwortfrist.");
                return null;
            }
            // Only the date parts are compared, so a deadline on the competition day itself is
            // accepted. A deadline one day after the competition is rejected.
            if (deadline.Value.Date > date.Value.Date) {
                W500Localization.ShowMessage("Der Meldeschluss darf nicht nach dem Wettkampftermin liegen.");
                return null;
            }
            if (String.IsNullOrWhiteSpace(subject.Text) || String.IsNullOrWhiteSpace(invitationText.Text)) {
                W500Localization.ShowMessage("Betreff und Einladungstext dürfen nicht leer sein.");
                return null;
            }
            // Index 1 maps to "PDF"; any other index, including -1 when nothing is selected, means
            // mail-client mode. ExecuteW2007Campaign and DispatchW2007InternalReport compare
            // against the literal "PDF", so these strings must match.
            string outputMode = mode.SelectedIndex == 1 ? "PDF" : "E-Mail-Programm";
            // All text fields are trimmed, but only subject and invitation text were checked, so
            // the other fields may be empty strings.
            var campaign = new InvitationCampaignRecord {
                CompetitionId = competition.Id,
                CompetitionName = competition.Name,
                EventType = competition.EventType,
                CompetitionDate = date.Value.Date,
                StartTime = start.Text.Trim(),
                Deadline = deadline.Value.Date,
                HostClub = competition.HostClub,
                Venue = venue.Text.Trim(),
                VenueAddress = address.Text.Trim(),
                DisciplinesText = disciplines.Text.Trim(),
                EntryFee = fee.Text.Trim(),
                PaymentDetails = payment.Text.Trim(),
                ContactName = contact.Text.Trim(),
                ReplyToEmail = reply.Text.Trim(),
                AdditionalNotes = notes.Text.Trim(),
                Subject = subject.Text.Trim(),
                InvitationText = invitationText.Text.Trim(),
                MailBody = mailBody.Text.Trim(),
                OutputMode = outputMode,
                CreateWsxPackages = wsx.Checked
            };
            // Clubs are added even without a usable address. Bad addresses do not block the build:
            // the preview reports them and execution records them as failed dispatches.
            foreach (var club in selectedClubs) {
                campaign.Recipients.Add(new InvitationRecipientRecord {
                    ClubId = club.Id,
                    ClubName = club.Name,
                    Email = W2007ClubEmail(club)
                });
            }
            return campaign;
        }
        /// <summary>
        /// Builds a plain-text summary for confirmation. It only reads the campaign.
        /// </summary>
        private string W2007CampaignPreview(InvitationCampaignRecord campaign) {
            var sb = new StringBuilder();
            sb.AppendLine(W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName);
            sb.AppendLine(W2007Text.T("Termin") + ": " + campaign.CompetitionDate.ToString("dd.MM.yyyy") + " " + campaign.StartTime);
            sb.AppendLine(W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy"));
            sb.AppendLine(W2007Text.T("Ort") + ": " + campaign.Venue + " " + campaign.VenueAddress);
            sb.AppendLine(W2007Text.T("Disziplinen") + ": " + campaign.DisciplinesText);
            sb.AppendLine(W2007Text.T("Versandart") + ": " + W500Localization.ProgramText(campaign.OutputMode));
            sb.AppendLine(W500Localization.ProgramText("W-zu-W-Pakete: ") + W500Localization.ProgramText(campaign.CreateWsxPackages ? "JA" : "NEIN"));
            sb.AppendLine();
            sb.AppendLine(W500Localization.ProgramText("Ausgewählte Vereine: ") + campaign.Recipients.Count);
            // Blank addresses count here too, because W2007IsValidEmail returns false for them.
            // The per-club lines below tell missing and malformed addresses apart.
            sb.AppendLine(W500Localization.ProgramText("Fehlende/ungültige E-Mail-Adressen: ") + campaign.Recipients.Count(x => !W2007IsValidEmail(x.Email)));
            foreach (var r in campaign.Recipients) {
                sb.AppendLine("- " + r.ClubName + " | " + (String.IsNullOrWhiteSpace(r.Email) ? W2007Text.T("Keine E-Mail-Adresse") : (W2007IsValidEmail(r.Email) ? r.Email : W500Localization.ProgramText("UNGÜLTIG: ") + r.Email)));
            }
            return sb.ToString();
        }
        private void ExecuteW2007Campaign(InvitationCampaignRecord campaign) {
            // The same slug names the folder, every PDF and the report, so all files of one run
            // share it.
            string competitionSlug = SanitizeW1800FileName(campaign.CompetitionName);
            // The timestamp to the second plus the first six characters of the campaign id keep
            // two runs for the same competition in separate folders.
            string campaignFolder = Path.Combine(
                dataDirectory,
                "Einladungen",
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + competitionSlug + "-" + campaign.Id.Substring(0, 6)
            );
            Directory.CreateDirectory(campaignFolder);
            campaign.OutputFolder = campaignFolder;
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            // The host logo is found by a case-insensitive name match in the club directory. It is
            // loaded once, shared by all recipients and disposed after the loop.
            using (Image hostLogo = W31ClubDirectoryTools.ImageFromRecord(data.ClubDirectory.FirstOrDefault(x => x != null && String.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase)))) {
                foreach (InvitationRecipientRecord recipient in campaign.Recipients) {
                    // Each recipient has its own try block, so an exception for one club is stored
                    // as its error and the loop continues with the next club.
                    try {
                        string recipientSlug = competitionSlug + "-" + SanitizeW1800FileName(recipient.ClubName);
                        // PdfPath is set before writing, so a failed write still leaves the
                        // intended path on the record.
                        recipient.PdfPath = Path.Combine(campaignFolder, "Einladung-" + recipientSlug + ".pdf");
                        W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, hostLogo);
                        // The PDF is always the first attachment; the package path is appended
                        // only when packages are enabled.
                        List<string> attachments = new List<string> { recipient.PdfPath };
                        if (campaign.CreateWsxPackages) {
                            // Packages are created in PDF mode as well, not only for mail
                            // dispatch.
                            recipient.WsxPath = CreateW2007WsxInvitation(campaign, recipient, campaignFolder);
                            attachments.Add(recipient.WsxPath);
                        }
                        // In PDF mode no address is checked, and the status only records that the
                        // file was created.
                        if (campaign.OutputMode == "PDF") {
                            recipient.DispatchStatus = "Einladung erstellt";
                            recipient.Status = recipient.DispatchStatus;
                        } else if (!W2007IsValidEmail(recipient.Email)) {
                            recipient.DispatchStatus = "Versand fehlgeschlagen";
                            recipient.Status = recipient.DispatchStatus;
                            recipient.Error = String.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig.";
                        } else {
                            // 8.0 uses the mail client as a human-controlled dispatch step.
                            bool opened = W1800Mail.OpenDraft(recipient.Email, PersonalizeW2007Text(campaign.Subject, campaign, recipient), PersonalizeW2007Text(campaign.MailBody, campaign, recipient), attachments.ToArray());
                            // The status records only whether the draft opened, not whether the
                            // mail was actually sent.
                            recipient.DispatchStatus = opened ? "E-Mail-Entwurf geöffnet" : "Versand fehlgeschlagen";
                            recipient.Status = recipient.DispatchStatus;
                            if (!opened) recipient.Error = "Das Standard-E-Mailprogramm konnte nicht geöffnet werden.";
                        }
                    } catch (Exception ex) {
                        recipient.DispatchStatus = "Versand fehlgeschlagen";
                        recipient.Status = recipient.DispatchStatus;
                        recipient.Error = ex.Message;
                    }
                    // Runs after the try/catch, so failed recipients get a timestamp too.
                    recipient.UpdatedAt = DateTime.Now;
                }
            }
            // The report is written after the loop, so it reflects the final status of every
            // recipient.
            campaign.InternalReportPath = Path.Combine(campaignFolder, "Interne-Versanduebersicht-" + competitionSlug + ".pdf");
            W2007PdfWriter.WriteReport(campaign.InternalReportPath, campaign);
            DispatchW2007InternalReport(campaign, settings);
            // The campaign is stored only after the report steps. If those steps throw, the
            // campaign is not persisted, although the files already written stay in the folder.
            data.InvitationCampaigns.Add(campaign);
            SaveData();
            // Failures are counted by the exact status string set above, so missing addresses are
            // included.
            int failures = campaign.Recipients.Count(x => x.DispatchStatus == "Versand fehlgeschlagen");
            // Opening the folder is best effort; any error is swallowed so the summary message
            // still appears.
            try { Process.Start("explorer.exe", campaignFolder); } catch { }
            W500Localization.ShowMessage(
                "Einladungsdurchlauf abgeschlossen.\r\n\r\nVereine: " + campaign.Recipients.Count + "\r\nFehler/fehlende E-Mail: " + failures + "\r\n\r\nAblage: " + campaignFolder,
                "8.0 Einladungen",
                MessageBoxButtons.OK,
                failures == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning
            );
        }
        /// <summary>
        /// Loads and saves the exchange store on every call. Within one run, a later recipient
        /// therefore sees the packages added for earlier ones.
        /// </summary>
        private string CreateW2007WsxInvitation(InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, string folder) {
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dataDirectory);
            W1800ExchangeStoreData exchange = W1800Storage.LoadExchangeStore(dataDirectory);
            // The revision is the highest stored revision for the same competition and guest club
            // id (case-insensitive) plus one. With stored revisions 1 and 2 the result is 3; with
            // none, DefaultIfEmpty(0) gives 1.
            int revision = exchange.Invitations
                .Where(x => x != null && x.CompetitionId == campaign.CompetitionId && String.Equals(x.GuestClubId, recipient.ClubId, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Revision)
                .DefaultIfEmpty(0)
                .Max() + 1;
            // Produces one discipline per line. CR is removed first, so CRLF and LF text both
            // work, and blank lines are dropped. For example, "LG\r\n\r\n KK " becomes ["LG",
            // "KK"].
            List<string> disciplineNames = campaign.DisciplinesText
                .Replace("\r", "")
                .Split('\n')
                .Select(x => x.Trim())
                .Where(x => !String.IsNullOrWhiteSpace(x))
                .ToList();
            // The host club id comes from the local settings, while the host club name comes from
            // the campaign. Classes and starts are fixed single-entry lists.
            W1800StarterPackage package = new W1800StarterPackage {
                PackageType = "Invitation",
                CompetitionId = campaign.CompetitionId,
                CompetitionName = campaign.CompetitionName,
                CompetitionDate = campaign.CompetitionDate,
                Deadline = campaign.Deadline,
                HostClubId = settings.LocalClubId,
                HostClubName = campaign.HostClub,
                GuestClubId = recipient.ClubId,
                GuestClubName = recipient.ClubName,
                ReplyToEmail = campaign.ReplyToEmail,
                Revision = revision,
                AllowedDisciplines = disciplineNames,
                AllowedClasses = new List<string>{"Offen"},
                AllowedStarts = new List<string>{"Start nach Einteilung"}
            };
            // The revision is part of the file name, for example "-R3", so a repeated package for
            // the same club does not overwrite the earlier file.
            string path = Path.Combine(folder, "W-Einladung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + "-R" + revision + ".wsx");
            W1800Storage.SaveStarterPackage(path, package);
            // The package goes into the invitation list and the audit trail before saving, so the
            // next revision lookup counts it.
            exchange.Invitations.Add(package);
            exchange.Audit.Add(new W1800ExchangeAuditRecord {
                Action = "Einladung aus 8.0 erstellt",
                PackageId = package.PackageId,
                CompetitionId = package.CompetitionId,
                ClubName = recipient.ClubName,
                Revision = revision,
                SourceFile = path,
                Details = "Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy")
            });
            W1800Storage.SaveExchangeStore(dataDirectory, exchange);
            return path;
        }
        /// <summary>
        /// Replaces placeholders literally and case-sensitively; unknown placeholders are left as
        /// they are. A null body gives an empty string, and a null campaign or recipient gives
        /// empty replacements. A deadline of DateTime.MinValue counts as unset. For example, "Hallo
        /// {Verein}" with club name "SV A" becomes "Hallo SV A".
        /// </summary>
        private string PersonalizeW2007Text(string body, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient) {
            return (body ?? "")
                .Replace("{Verein}", recipient == null ? "" : recipient.ClubName)
                .Replace("{E-Mail}", recipient == null ? "" : recipient.Email)
                .Replace("{Wettkampf}", campaign == null ? "" : campaign.CompetitionName ?? "")
                .Replace("{Meldeschluss}", campaign == null || campaign.Deadline == DateTime.MinValue ? "" : campaign.Deadline.ToString("dd.MM.yyyy"))
                .Replace("{Veranstalter}", campaign == null ? "" : campaign.HostClub ?? "")
                .Replace("{Ort}", campaign == null ? "" : campaign.Venue ?? "");
        }
        /// <summary>
        /// Opens one draft per configured internal address, each with the same report attached.
        /// Nothing happens in PDF mode or when no addresses are configured.
        /// </summary>
        private void DispatchW2007InternalReport(InvitationCampaignRecord campaign, W2007CommunicationSettings settings) {
            List<string> recipients = SplitW2007Addresses(settings.InternalRecipients);
            if (campaign.OutputMode == "PDF" || recipients.Count == 0) return;
            foreach (string address in recipients) {
                W1800Mail.OpenDraft(address, "Interne Versandübersicht – " + campaign.CompetitionName, "Anbei die interne Übersicht der eingeladenen Vereine und Versandresultate.", new[] { campaign.InternalReportPath });
            }
        }
        private List<string> SplitW2007Addresses(string text) {
            return (text ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => !String.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Prefers a registered club contact mail invitation address and falls back to the older Email field.
        /// </summary>
        private string W2007ClubEmail(ClubDirectoryRecord club) {
            // A null club yields an empty string, which validation later treats as a missing
            // address.
            if (club == null) return "";
            return !String.IsNullOrWhiteSpace(club.ContactEmail) ? club.ContactEmail.Trim() : (club.Email ?? "").Trim();
        }
        /// <summary>
        /// Validates the practical local-part and DNS-label rules without a fixed list of top-level domains.
        /// </summary>
        private bool W2007IsValidEmail(string value) {
            if (String.IsNullOrWhiteSpace(value)) return false;
            string candidate = value.Trim();
            // Semicolons and commas are rejected because SplitW2007Addresses treats them as list
            // separators. Whitespace and control characters fail anywhere in the trimmed value.
            if (candidate.Length > 254 || candidate.Any(char.IsWhiteSpace) || candidate.Any(char.IsControl) || candidate.Contains(";") || candidate.Contains(",")) return false;
            int at = candidate.IndexOf('@');
            // Requires exactly one @ that is neither the first nor the last character.
            if (at <= 0 || at != candidate.LastIndexOf('@') || at >= candidate.Length - 1) return false;
            string local = candidate.Substring(0, at);
            string domain = candidate.Substring(at + 1);
            if (local.Length > 64 || domain.Length > 253 || local.StartsWith(".", StringComparison.Ordinal) || local.EndsWith(".", StringComparison.Ordinal) || local.Contains("..")) return false;
            const string allowedLocalCharacters = ".!#$%&'*+-/=?^_`{|}~";
            // Char.IsLetterOrDigit also accepts non-ASCII letters, so a local part such as
            // "müller" passes.
            if (local.Any(character => !Char.IsLetterOrDigit(character) && allowedLocalCharacters.IndexOf(character) < 0)) return false;
            string[] labels = domain.Split('.');
            return labels.Length >= 2 && !labels.Any(label =>
                label.Length == 0 || label.Length > 63 || label.StartsWith("-", StringComparison.Ordinal) || label.EndsWith("-", StringComparison.Ordinal) ||
                label.Any(character => !Char.IsLetterOrDigit(character) && character != '-'));
        }
        /// <summary>
        /// reminderMode switches the title, adds the due-date filter controls, enables multi-select
        /// and hides the response and resend buttons.
        /// </summary>
        private void ShowW2007CampaignOverview(bool reminderMode) {
            // Sorted newest first, so the initial SelectedIndex of 0 shows the latest campaign.
            List<InvitationCampaignRecord> campaigns = data.InvitationCampaigns.Where(x => x != null).OrderByDescending(x => x.CreatedAt).ToList();
            if (campaigns.Count == 0) {
                W500Localization.ShowMessage("Es wurden noch keine Einladungen mit 8.0 erstellt.");
                return;
            }
            using (Form frm = new Form()) {
                frm.Text = reminderMode ? "8.6 " + W2007Text.T("Erinnerungen und Fristen") : "8.5 " + W2007Text.T("Versandstatus und Rückmeldungen");
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.Size = new Size(1180, 760);
                frm.MinimumSize = new Size(920, 600);
                ComboBox selection = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var c in campaigns) selection.Items.Add(new W2007CampaignChoice(c));
                selection.SelectedIndex = 0;
                DateTimePicker dueAsOf = new DateTimePicker { Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
                // In status mode the checkbox starts unchecked and is never added to the form, so
                // all recipients are shown.
                CheckBox onlyOutstanding = new CheckBox { AutoSize = true, Checked = reminderMode, Text = "Nur ausstehende Rückmeldungen", Margin = new Padding(14, 7, 4, 0) };
                FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = true, Padding = new Padding(6) };
                top.Controls.Add(selection);
                if (reminderMode) {
                    top.Controls.Add(new Label { AutoSize = true, Text = "Fällig bis", Margin = new Padding(14, 7, 4, 0) });
                    top.Controls.Add(dueAsOf);
                    top.Controls.Add(onlyOutstanding);
                }
                // Multi-select is on only in reminder mode. Reminders can then go to several clubs
                // at once, while the status buttons act only on the first selected row.
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = reminderMode };
                grid.Columns.Add("Club", W2007Text.T("Verein"));
                grid.Columns.Add("Email", "E-Mail");
                grid.Columns.Add("Dispatch", "Versandstatus");
                grid.Columns.Add("Response", "Rückmeldung");
                grid.Columns.Add("Reminder", "Erinnerung");
                grid.Columns.Add("Updated", "Stand");
                grid.Columns.Add("Error", W2007Text.T("Fehler"));
                // Rebuilds the grid from the records. Each row's Tag holds the recipient object
                // itself, so the buttons edit the stored data directly.
                Action refresh = () => {
                    grid.Rows.Clear();
                    W2007CampaignChoice choice = selection.SelectedItem as W2007CampaignChoice;
                    if (choice == null || choice.Campaign == null) return;
                    IEnumerable<InvitationRecipientRecord> rows = choice.Campaign.Recipients.OrderBy(x => x.ClubName);
                    // Only campaigns whose deadline has passed by the chosen date become reminder candidates.
                    if (reminderMode && choice.Campaign.Deadline.Date > dueAsOf.Value.Date) rows = new InvitationRecipientRecord[0];
                    // A recipient counts as outstanding when the response is blank or "Rückmeldung
                    // ausstehend".
                    if (onlyOutstanding.Checked) rows = rows.Where(x => String.IsNullOrWhiteSpace(x.ResponseStatus) || x.ResponseStatus == "Rückmeldung ausstehend");
                    foreach (var r in rows) {
                        int idx = grid.Rows.Add(r.ClubName, r.Email, r.DispatchStatus, r.ResponseStatus, r.ReminderStatus, r.UpdatedAt.ToString("dd.MM.yyyy HH:mm"), r.Error);
                        grid.Rows[idx].Tag = r;
                    }
                };
                selection.SelectedIndexChanged += (s, e) => refresh();
                dueAsOf.ValueChanged += (s, e) => refresh();
                onlyOutstanding.CheckedChanged += (s, e) => refresh();
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
                // Marks the response as set manually and raises the campaign's Revision and
                // ModifiedAt. It saves at once and reloads the grid.
                Action<string> setStatus = newStatus => {
                    if (grid.SelectedRows.Count == 0) return;
                    InvitationRecipientRecord recipient = grid.SelectedRows[0].Tag as InvitationRecipientRecord;
                    W2007CampaignChoice choice = selection.SelectedItem as W2007CampaignChoice;
                    if (recipient == null || choice == null) return;
                    recipient.ResponseStatus = newStatus;
                    recipient.StatusChangedManually = true;
                    recipient.UpdatedAt = DateTime.Now;
                    choice.Campaign.ModifiedAt = DateTime.Now;
                    choice.Campaign.Revision++;
                    SaveData();
                    refresh();
                };
                if (!reminderMode) {
                    actions.Controls.Add(MakeButton(W2007Text.T("Zugesagt"), (s, e) => setStatus("zugesagt"), true));
                    actions.Controls.Add(MakeButton(W2007Text.T("Abgesagt"), (s, e) => setStatus("abgesagt"), false));
                    actions.Controls.Add(MakeButton(W2007Text.T("Starterliste eingegangen"), (s, e) => setStatus("Starterliste eingegangen"), false));
                    // No status check happens here before ResendW2007Invitation is called, so any
                    // selected row can be resent.
                    actions.Controls.Add(MakeButton("Fehlgeschlagene Einladung erneut ausgeben", (s, e) => {
                        if (grid.SelectedRows.Count == 0) return;
                        W2007CampaignChoice choice = selection.SelectedItem as W2007CampaignChoice;
                        InvitationRecipientRecord recipient = grid.SelectedRows[0].Tag as InvitationRecipientRecord;
                        if (choice != null && recipient != null) {
                            ResendW2007Invitation(choice.Campaign, recipient);
                            SaveData();
                            refresh();
                        }
                    }, false));
                }
                // The button is created in both modes. Its handler is attached afterwards and
                // passes every selected row to SendW2007Reminders.
                Button reminderButton = MakeButton(W2007Text.T("Erinnerung erstellen/senden"), null, reminderMode);
                reminderButton.Click += (s, e) => {
                    if (grid.SelectedRows.Count == 0) return;
                    W2007CampaignChoice choice = selection.SelectedItem as W2007CampaignChoice;
                    if (choice == null) return;
                    List<InvitationRecipientRecord> recipients = grid.SelectedRows.Cast<DataGridViewRow>().Select(x => x.Tag as InvitationRecipientRecord).Where(x => x != null).ToList();
                    SendW2007Reminders(choice.Campaign, recipients);
                    SaveData();
                    refresh();
                };
                actions.Controls.Add(reminderButton);
                actions.Controls.Add(MakeButton("Ausgabeordner öffnen", (s, e) => {
                    W2007CampaignChoice choice = selection.SelectedItem as W2007CampaignChoice;
                    if (choice != null && !String.IsNullOrWhiteSpace(choice.Campaign.OutputFolder)) {
                        try { Process.Start("explorer.exe", choice.Campaign.OutputFolder); } catch { }
                    }
                }, false));
                // Only when ArchiveW2007Campaign returns true is the campaign removed from the
                // list and the selector. The dialog closes once none remain; otherwise the first
                // remaining campaign is selected.
                actions.Controls.Add(MakeButton("Einladungsdurchlauf archivieren", (s, e) => {
                    // Archive the selected campaign, not only the club row highlighted inside it.
                    W2007CampaignChoice selectedCampaign = selection.SelectedItem as W2007CampaignChoice;
                    if (selectedCampaign != null && ArchiveW2007Campaign(selectedCampaign.Campaign)) {
                        campaigns.Remove(selectedCampaign.Campaign);
                        selection.Items.Remove(selectedCampaign);
                        if (selection.Items.Count == 0) frm.Close(); else selection.SelectedIndex = 0;
                    }
                }, false));
                actions.Controls.Add(MakeButton("← " + W2007Text.T("Zurück"), (s, e) => frm.Close(), false));
                // The Fill grid is added first, and WinForms docks controls in reverse order of
                // addition. The grid therefore takes the space left over by the top and bottom
                // panels.
                frm.Controls.Add(grid); frm.Controls.Add(top); frm.Controls.Add(actions);
                W5209ResponsiveLayout.BindWrappedFlowHeight(top, 48);
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 68);
                // The first grid load happens here, because SelectedIndex was set before the
                // change handler was attached.
                frm.Shown += (s, e) => refresh();
                W400ThemeManager.ShowDialogPrepared(frm, this);
            }
        }
	}
}
