/*
 * Builds the member and start-registration dialogs of the main form, and the tools launched from
 * them. These are a BCC mail composer, a DSU Admiral cup evaluation over saved results, the
 * transfer of registered starts into the open competition, and small CSV reading helpers. All of
 * them read and change the shared `data` collections and the currently open competition `current`.
 * Write actions check `readOnlyMode` first. Dialogs that change data close themselves and reopen,
 * or refresh the participant views, so counts and grids are rebuilt from `data` rather than
 * patched in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        #region Mitglieder- und Startverwaltung

        /// <summary>
        /// Shows a modal window with two tabs: members sorted by club, last name and first name,
        /// and start registrations sorted newest first. A button bar below carries the member and
        /// start actions. Both grids keep the record Id in a hidden tenth column, because the sort
        /// order differs from the list order and rows must be mapped back to records by Id.
        /// </summary>
        void ShowMembersAndStarts()
        {
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Mitglieder und gemeldete Starts – ") + VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(form);
                form.Size = new Size(1180, 760);
                form.MinimumSize = new Size(900, 600);
                TableLayoutPanel root = new TableLayoutPanel { Name = "WMembersRoot", Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(10), AutoScroll = false };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // Fixed height for the three rows of action buttons laid out below.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 162));
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };

                // The tab titles show the record counts at the time the dialog opens; actions that
                // change the counts reopen the dialog to update them.
                TabPage membersPage = new TabPage("Schützen (" + data.Members.Count.ToString() + ")");
                DataGridView memberGrid = NewGrid();
                memberGrid.Name = "WMembersGrid";
                memberGrid.BorderStyle = System.Windows.Forms.BorderStyle.None;
                memberGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                // Multi-selection lets the mail button preselect several members at once.
                memberGrid.MultiSelect = true;
                string[] memberColumns = { "Name", "Verein", "Geburtsdatum", "Geschlecht", "Mitgliedsnr.", "Verbandsnr.", "E-Mail", "Telefon", "Aktiv", "Id" };
                foreach (string column in memberColumns) memberGrid.Columns.Add(column, column);
                memberGrid.Columns[9].Visible = false;
                foreach (MemberRecord member in data.Members.OrderBy(x => x.Club).ThenBy(x => x.LastName).ThenBy(x => x.FirstName))
                    memberGrid.Rows.Add(member.FullName, member.Club, member.BirthDate, member.Gender, member.MemberNumber, member.FederationNumber, member.Email, member.Phone, member.Active ? "Ja" : "Nein", member.Id);
                membersPage.Controls.Add(memberGrid);

                TabPage startsPage = new TabPage("Starts (" + data.StartRegistrations.Count.ToString() + ")");
                DataGridView startGrid = NewGrid();
                startGrid.BorderStyle = System.Windows.Forms.BorderStyle.None;
                startGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                string[] startColumns = { "Wettkampf", "Datum", "Schütze", "Verein", "Disziplin", "Ausführung", "Visierung", "Mannschaft", "Bemerkung", "Id" };
                foreach (string column in startColumns) startGrid.Columns.Add(column, column);
                startGrid.Columns[9].Visible = false;
                foreach (StartRegistration start in data.StartRegistrations.OrderByDescending(x => x.CompetitionDate).ThenBy(x => x.DisciplineCode))
                {
                    MemberRecord member = data.Members.FirstOrDefault(x => x.Id == start.MemberId);
                    // A date equal to DateTime.MinValue is treated as unset and shown empty; a
                    // start whose MemberId matches no member shows "Unbekannt".
                    startGrid.Rows.Add(start.CompetitionName, start.CompetitionDate == DateTime.MinValue ? "" : start.CompetitionDate.ToString("dd.MM.yyyy"),
                        member == null ? "Unbekannt" : member.FullName, start.GuestClub, start.DisciplineCode, start.Execution, start.Sight, start.Team, start.Note, start.Id);
                }
                startsPage.Controls.Add(startGrid);

                tabs.TabPages.Add(membersPage);
                tabs.TabPages.Add(startsPage);
                root.Controls.Add(tabs, 0, 0);
                TableLayoutPanel row = new TableLayoutPanel { Name = "WMembersActions", Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(0) };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int rowIndex = 0; rowIndex < 3; rowIndex++) row.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333332F));
                Button import = MakeButton("Mitglieder-CSV importieren", null, false);
                Button mailMembers = MakeButton("E-Mail an Mitglieder", null, false);
                Button admiral = MakeButton("DSU Admiral-Pokal auswerten", null, false);
                Button transfer = MakeButton("Passende Starts in aktuellen Wettkampf übernehmen", null, true);
                Button deleteStart = MakeButton("Ausgewählten Start löschen", null, false);
                Button closeButton = MakeButton("← Zurück", null, false);
                closeButton.Click += delegate { form.Close(); };
                // The dialog closes only when at least one start was actually added to the current
                // competition.
                transfer.Click += delegate { if (TransferMatchingStartsToCurrentCompetition() > 0) { form.Close(); RefreshParticipantViews(); } };
                import.Click += delegate { if (ImportMembersCsv()) { form.Close(); ShowMembersAndStarts(); } };
                admiral.Click += delegate { ShowAdmiralEvaluation(); };
                // Collects the hidden Ids of all selected member rows, skipping blank ones, and
                // hands them to the composer as its preselection.
                mailMembers.Click += delegate { List<string> selectedIds = new List<string>(); foreach (DataGridViewRow selected in memberGrid.SelectedRows) { string valueId = Convert.ToString(selected.Cells[9].Value); if (!String.IsNullOrWhiteSpace(valueId)) selectedIds.Add(valueId); } ShowMemberEmailComposer(form, selectedIds); };
                deleteStart.Click += delegate
                {
                    if (readOnlyMode) { ShowExpiredNotice(); return; }
                    // Deletion only applies while the Starts tab is active and a row is selected;
                    // with several rows selected only the first is used.
                    if (tabs.SelectedTab != startsPage || startGrid.SelectedRows.Count == 0) return;
                    string id = Convert.ToString(startGrid.SelectedRows[0].Cells[9].Value); StartRegistration target = data.StartRegistrations.FirstOrDefault(x => x.Id == id);
                    // The record is removed and saved only after the confirmation returns true,
                    // then the dialog reopens to rebuild the grid.
                    if (target != null && W343DeletionSafety.Confirm(form, "Gemeldeten Start endgültig löschen", "Wettkampf: " + target.CompetitionName + "\r\nDisziplin: " + target.DisciplineCode, "Abhängige Startdatensätze: 1")) { data.StartRegistrations.Remove(target); SaveData(); form.Close(); ShowMembersAndStarts(); }
                };
                Button[] memberActionButtons = { import, mailMembers, admiral, transfer, deleteStart, closeButton };
                // Places the six buttons in a two-column grid: index modulo 2 gives the column and
                // index divided by 2 the row. For example, transfer (index 3) lands at column 1,
                // row 1, and close (index 5) at column 1, row 2.
                for (int buttonIndex = 0; buttonIndex < memberActionButtons.Length; buttonIndex++) { Button actionButton = memberActionButtons[buttonIndex]; actionButton.AutoSize = false; actionButton.MinimumSize = Size.Empty; actionButton.Dock = DockStyle.Fill; actionButton.Margin = new Padding(4, 3, 4, 3); row.Controls.Add(actionButton, buttonIndex % 2, buttonIndex / 2); }
                root.Controls.Add(row, 0, 1);
                form.Controls.Add(root);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Opens a composer that lists active members with an e-mail address and hands the checked
        /// addresses, subject and body to the system mail program as a mailto link. Ids in
        /// preselectedIds are compared case-insensitively and start checked; a null list means
        /// nothing is preselected. The list item at position i always belongs to candidates[i], and
        /// the selection buttons and the send handler rely on that.
        /// </summary>
        void ShowMemberEmailComposer(IWin32Window owner, IEnumerable<string> preselectedIds)
        {
            List<MemberRecord> candidates = data.Members
                .Where(x => x != null && x.Active && !String.IsNullOrWhiteSpace(x.Email))
                .OrderBy(x => x.Club).ThenBy(x => x.LastName).ThenBy(x => x.FirstName)
                .ToList();
            // Without any member who could receive mail, no window is opened at all.
            if (candidates.Count == 0)
            {
                W500Localization.ShowMessage("Es sind keine aktiven Mitglieder mit E-Mail-Adresse vorhanden.",
                    "Keine Empfänger", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            HashSet<string> preselected = new HashSet<string>(preselectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Mitglieder per E-Mail informieren"); form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(900, 720); form.MinimumSize = new Size(760, 600);
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Empfänger werden aus Datenschutzgründen im BCC-Feld eingetragen. Der Versand erfolgt erst nach deiner Bestätigung im normalen E-Mail-Programm.", TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                CheckedListBox recipients = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 9.5F) };
                for (int i = 0; i < candidates.Count; i++) { MemberRecord m = candidates[i]; recipients.Items.Add(m.FullName + " · " + m.Club + " · " + m.Email, preselected.Contains(m.Id)); }
                root.Controls.Add(recipients, 0, 1);
                FlowLayoutPanel recipientButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 7, 0, 0) };
                Button all = MakeButton("Alle aktiven auswählen", null, false); Button none = MakeButton("Auswahl aufheben", null, false); Button sameClub = MakeButton("Nur Gastgeberverein", null, false);
                all.Click += delegate { for (int i = 0; i < recipients.Items.Count; i++) recipients.SetItemChecked(i, true); };
                none.Click += delegate { for (int i = 0; i < recipients.Items.Count; i++) recipients.SetItemChecked(i, false); };
                // Takes the host club of the open competition, or the default host club from
                // settings when none is open. It checks exactly the members of that club,
                // case-insensitively, and unchecks all others; a null club or host counts as empty
                // text.
                sameClub.Click += delegate { string host = current == null ? data.Settings.DefaultHostClub : current.HostClub; for (int i = 0; i < candidates.Count; i++) recipients.SetItemChecked(i, String.Equals(candidates[i].Club ?? "", host ?? "", StringComparison.OrdinalIgnoreCase)); };
                recipientButtons.Controls.Add(all); recipientButtons.Controls.Add(none); recipientButtons.Controls.Add(sameClub);
                root.Controls.Add(recipientButtons, 0, 2);
                W5209ResponsiveLayout.BindWrappedFlowHeight(recipientButtons, 92);
                TableLayoutPanel compose = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 6, 0, 0) };
                compose.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); compose.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                compose.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); compose.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); compose.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                ComboBox preset = NewCombo(); preset.Items.AddRange(new object[] { "Freier Betreff", "Turnierhinweis", "Arbeitseinsatz am Schießstand" }); preset.SelectedIndex = 0;
                TextBox subject = NewText(); TextBox bodyBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Font = new Font("Segoe UI", 10F) };
                // Index 0 ("Freier Betreff") leaves the subject as typed; the other presets
                // overwrite it.
                preset.SelectedIndexChanged += delegate { if (preset.SelectedIndex == 1) subject.Text = W500Localization.ProgramText("Anstehendes Turnier"); else if (preset.SelectedIndex == 2) subject.Text = W500Localization.ProgramText("Arbeitseinsatz am Schießstand"); };
                compose.Controls.Add(NewRightLabel("Vorlage"), 0, 0); compose.Controls.Add(preset, 1, 0); compose.Controls.Add(NewRightLabel("Betreff"), 0, 1); compose.Controls.Add(subject, 1, 1); compose.Controls.Add(NewRightLabel("Nachricht"), 0, 2); compose.Controls.Add(bodyBox, 1, 2);
                root.Controls.Add(compose, 0, 3);
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
                Button close = MakeButton("Schließen", null, false); Button open = MakeButton("Im E-Mail-Programm öffnen", null, true);
                close.Click += delegate { form.Close(); };
                open.Click += delegate
                {
                    // Trimming is safe here because candidates were filtered to non-blank
                    // addresses.
                    List<string> selectedEmails = new List<string>(); foreach (int index in recipients.CheckedIndices) selectedEmails.Add(candidates[index].Email.Trim());
                    // Removes empty entries and duplicate addresses regardless of case, so two
                    // members sharing one address get one BCC entry.
                    selectedEmails = selectedEmails.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (selectedEmails.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Empfänger auswählen.", "Keine Empfänger", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // Addresses are joined by commas and, like subject and body, percent-encoded
                    // so that spaces, line breaks and ampersands do not break the query string.
                    string uri = "mailto:?bcc=" + Uri.EscapeDataString(String.Join(",", selectedEmails)) +
                        "&subject=" + Uri.EscapeDataString(subject.Text.Trim()) +
                        "&body=" + Uri.EscapeDataString(bodyBox.Text);
                    // If starting the mail program fails, the addresses are copied to the
                    // clipboard joined by semicolons. A clipboard failure is swallowed so the
                    // warning with the original error is still shown.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
                    catch (Exception ex) { try { Clipboard.SetText(String.Join(";", selectedEmails)); } catch { } W500Localization.ShowMessage("Das Standard-E-Mail-Programm konnte nicht geöffnet werden. Die BCC-Adressen wurden nach Möglichkeit in die Zwischenablage kopiert.\n\n" + ex.Message, "E-Mail-Programm nicht verfügbar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                actions.Controls.Add(close); actions.Controls.Add(open); root.Controls.Add(actions, 0, 4);
                form.Controls.Add(root); W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        #endregion

        #region DSU Admiral- / Unteroffiziers-Pokal

        /// <summary>
        /// Groups saved results of the disciplines K18 to K23 and their LV variants by shooter and
        /// shows the highest cup level each shooter reached. A shooter is identified by name and
        /// club, uppercased and case-insensitive. LV results count toward their base discipline,
        /// and only the best total per discipline is kept.
        /// </summary>
        void ShowAdmiralEvaluation()
        {
            Dictionary<string, Dictionary<string, decimal>> results = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (CompetitionRecord record in data.Competitions)
            {
                string code = NormalizeDisciplineCode(record.DisciplineCode);
                if (code != "K18" && code != "K19" && code != "K20" && code != "K21" && code != "K22" && code != "K23" &&
                    code != "K18LV" && code != "K19LV" && code != "K20LV" && code != "K21LV" && code != "K22LV" && code != "K23LV") continue;
                foreach (ParticipantResult participant in record.Participants)
                {
                    string identity = (participant.FullName + "|" + participant.Club).Trim().ToUpperInvariant();
                    if (!results.ContainsKey(identity)) results[identity] = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    // Strips the LV suffix, so a result in K20LV competes with one in K20 for the
                    // same slot.
                    string baseCode = code.EndsWith("LV", StringComparison.OrdinalIgnoreCase) ? code.Substring(0, code.Length - 2) : code;
                    decimal old; if (!results[identity].TryGetValue(baseCode, out old) || participant.Total > old) results[identity][baseCode] = participant.Total;
                    // The display text is overwritten by the most recent participant seen with
                    // that identity, so its spelling follows the last matching record.
                    display[identity] = participant.FullName + " – " + participant.Club;
                }
            }
            StringBuilder text = new StringBuilder(); text.AppendLine(W500Localization.ProgramText("DSU Admiral-Pokal – Auswertung aus gespeicherten Ergebnissen")); text.AppendLine(W500Localization.ProgramText("Mindestleistung je benötigter Disziplin: 125 Punkte")); text.AppendLine();
            int count = 0;
            foreach (KeyValuePair<string, Dictionary<string, decimal>> item in results.OrderBy(x => display[x.Key]))
            {
                // K18 and K19 fill the same requirement, so the better of the two counts. A
                // missing discipline counts as 0 through GetScore and therefore never reaches 125.
                decimal k18 = Math.Max(GetScore(item.Value, "K18"), GetScore(item.Value, "K19")); decimal k20 = GetScore(item.Value, "K20"); decimal k21 = GetScore(item.Value, "K21"); decimal k22 = GetScore(item.Value, "K22"); decimal k23 = GetScore(item.Value, "K23");
                // Each level needs all requirements of the one below plus more. Example: K18 130,
                // K19 120, K20 126, K21 125 and no K22 gives k18 = 130, meets KAPITÄN, and misses
                // ADMIRAL because k22 is 0.
                string level = "noch keine Stufe"; if (k18 >= 125) level = "DSU-KADETT";
                if (k18 >= 125 && k20 >= 125 && k21 >= 125) level = "DSU-KAPITÄN";
                if (k18 >= 125 && k20 >= 125 && k21 >= 125 && k22 >= 125 && k23 >= 125) level = "DSU-ADMIRAL";
                text.AppendLine(display[item.Key]); text.AppendLine("  K18/K19: " + k18.ToString("0.##") + " | K20: " + k20.ToString("0.##") + " | K21: " + k21.ToString("0.##") + " | K22: " + k22.ToString("0.##") + " | K23: " + k23.ToString("0.##"));
                text.AppendLine("  " + W500Localization.ProgramText("Höchste erreichte Stufe: ") + W500Localization.ProgramText(level)); text.AppendLine(); count++;
            }
            if (count == 0) text.AppendLine(W500Localization.ProgramText("Noch keine passenden Ergebnisse aus K18 bis K23 gespeichert."));
            ShowTextPreview("DSU Admiral-Pokal", text.ToString());
        }

        /// <summary>
        /// Returns the stored score for the code, or 0 when the shooter has no result in that
        /// discipline.
        /// </summary>
        decimal GetScore(Dictionary<string, decimal> scores, string code) { decimal value; return scores.TryGetValue(code, out value) ? value : 0; }

        /// <summary>
        /// Adds a participant for each registered start that fits the open competition and returns
        /// how many were added. The form values are read into the competition first so that the
        /// discipline and scoring checks see unsaved edits. A complete scoring configuration is
        /// required because each new participant gets one zero series value per configured series.
        /// </summary>
        int TransferMatchingStartsToCurrentCompetition()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return 0; }
            if (current == null) { W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen oder öffnen."); return 0; }
            ReadControlsToCurrent();
            if (!HasCompleteScoringConfiguration(current))
            {
                W500Localization.ShowMessage("Bitte zuerst die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.", "Wertungsdaten fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }
            string currentCode = NormalizeDisciplineCode(current.DisciplineCode);
            if (String.IsNullOrWhiteSpace(currentCode)) { W500Localization.ShowMessage("Bitte zuerst eine Disziplin für den aktuellen Wettkampf auswählen."); return 0; }
            // A start fits when its normalized discipline equals the competition's, and it either
            // has no competition Id, carries this competition's Id, or matches its name
            // case-insensitively on the same calendar date.
            List<StartRegistration> candidates = data.StartRegistrations.Where(x => NormalizeDisciplineCode(x.DisciplineCode) == currentCode && (String.IsNullOrWhiteSpace(x.CompetitionId) || x.CompetitionId == current.Id || (String.Equals(x.CompetitionName, current.Name, StringComparison.OrdinalIgnoreCase) && x.CompetitionDate.Date == current.Date.Date))).ToList();
            int changed = 0;
            foreach (StartRegistration start in candidates)
            {
                MemberRecord member = data.Members.FirstOrDefault(x => x.Id == start.MemberId);
                // Skips starts whose member no longer exists, and members already present with the
                // same first name, last name and club ignoring case. Running the transfer twice
                // therefore adds nobody the second time.
                if (member == null || current.Participants.Any(x => String.Equals(x.FirstName, member.FirstName, StringComparison.OrdinalIgnoreCase) && String.Equals(x.LastName, member.LastName, StringComparison.OrdinalIgnoreCase) && String.Equals(x.Club, member.Club, StringComparison.OrdinalIgnoreCase))) continue;
                // Team and note are joined with " · " and blank parts dropped: team "A" with an
                // empty note gives "A". Each added participant raises the highest start number, so
                // the new ones get consecutive numbers.
                current.Participants.Add(new ParticipantResult { StartNumber = NextStartNumber(), FirstName = member.FirstName, LastName = member.LastName, Club = member.Club, BirthDate = member.BirthDate, Gender = member.Gender, ValueClass = DetermineValueClass(member, current.Date), Execution = start.Execution, Sight = start.Sight, Team = start.Team, SeriesValues = Enumerable.Repeat((decimal)0, current.SeriesCount).ToList(), Note = String.Join(" · ", new[] { start.Team, start.Note }.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray()) }); changed++;
            }
            // Saving and refreshing happen only when something was added; either way the user gets
            // a message with the outcome.
            if (changed > 0) { PersistCurrentSilently(); RefreshParticipantViews(); W500Localization.ShowMessage(changed.ToString() + " passende Starts wurden in den aktuellen Wettkampf übernommen."); }
            else W500Localization.ShowMessage("Es wurden keine neuen passenden Starts gefunden.");
            return changed;
        }

        /// <summary>
        /// Returns one more than the largest start number of the current competition that parses as
        /// an invariant integer; numbers that do not parse are ignored. For "3", "12" and "A7" the
        /// result is "13"; with no participants it is "1". It requires `current` to be set.
        /// </summary>
        string NextStartNumber()
        {
            int max = 0;
            foreach (ParticipantResult participant in current.Participants)
            {
                int value;
                if (int.TryParse(participant.StartNumber, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) max = Math.Max(max, value);
            }
            return (max + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion

        #region Einfache Textimporte des Originals
        bool ImportMembersCsv()
        {
            return ImportW2510Members();
        }

        /// <summary>
        /// Splits one line at the delimiter outside double quotes. Quote characters toggle quoting
        /// and are not kept, and a doubled quote inside quotes yields one literal quote. With ';'
        /// the line a;"b;c";"d""e" gives a, b;c and d"e. A null or empty line gives a single empty
        /// field, and a trailing delimiter adds an empty last field.
        /// </summary>
        List<string> ParseDelimitedLine(string line, char delimiter)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            string text = line ?? "";
            for (int index = 0; index < text.Length; index++)
            {
                char ch = text[index];
                if (ch == '"')
                {
                    if (inQuotes && index + 1 < text.Length && text[index + 1] == '"') { field.Append('"'); index++; }
                    else inQuotes = !inQuotes;
                }
                else if (ch == delimiter && !inQuotes) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(ch);
            }
            // The last field has no delimiter after it, so it is added here.
            fields.Add(field.ToString());
            return fields;
        }

        /// <summary>
        /// Reads all lines as UTF-8 without BOM, with the decoder set to throw on invalid bytes. On
        /// a decoding error the file is read again with the platform default encoding.
        /// </summary>
        static string[] ReadCsvLinesUtf8First(string path)
        {
            try { return File.ReadAllLines(path, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { return File.ReadAllLines(path, Encoding.Default); }
        }
        #endregion
    }
}
