/*
 * Builds and runs a modal seven-tab dialog for the work plan of the current competition, one tab
 * per work phase. Every control is filled from a draft made by WPWorkflowCore.Clone and from the
 * entrant list of WPWorkflowCore.Entrants. One shared read delegate copies all controls back into
 * that draft before each check, tab change or save. Checks run WPWorkflowCore.Issues for the phase
 * of the selected tab, using the rule version typed in the dialog for the duration of the call.
 * Save also blocks a release that still has phase-6 issues, then hands the draft to WPSaveWorkflow
 * and warns about schedule conflicts. Read, check and save errors appear in the read-only status
 * box, and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// initialPhase is 1-based and only picks the tab that is selected first; it is clamped to
        /// tabs 1 to 7 further down.
        /// </summary>
        internal void ShowWPWorkflowEditor(int initialPhase)
        {
            // With no selected competition the editor is not shown at all.
            if (current == null)
            {
                return;
            }
            // The competition is captured in a local so every handler below keeps working on this
            // one record while the dialog is open.
            CompetitionRecord competition = current;
            // Edits go into a cloned draft; the read delegate writes into it and WPSaveWorkflow
            // receives it on save.
            WPWorkflowState draft = WPWorkflowCore.Clone(WPWorkflowCore.State(competition));
            // The publication status in the draft is replaced by the value
            // WPWorkflowCore.Publication derives for the competition, not the one in the cloned
            // state.
            draft.PublicationStatus = WPWorkflowCore.Publication(competition);
            // This entrant list fixes the rows of the eligibility and start-plan grids and the set
            // of keys the read delegate replaces in the draft.
            List<WPEntrant> entrants = WPWorkflowCore.Entrants(data, competition);
            // The dialog is disposed when the using block ends, after the modal display returns.
            using (Form form = new Form
            {
                Text = "SOLVEVIK-WP · " + WPT("Planung bearbeiten") + " · " + competition.Name,
                Size = new Size(1280, 820), MinimumSize = new Size(1060, 700),
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi, Font = new Font("Segoe UI", 10f),
                Name = "WPWorkflowEditor", Tag = "NO_LOCALIZE;NO_NUMBER"
            })
            {
                // Rows in order: 44 px header, the tab control filling the rest, a 90 px status
                // box and a 56 px button bar.
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                    Padding = new Padding(12), Tag = "NO_LOCALIZE;NO_NUMBER"
                };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
                // The header shows date, name and the draft's current phase as computed by
                // WPWorkflowCore.Phase.
                Label eventLabel = WPDialogLabel(competition.Date.ToString("dd.MM.yyyy") + " · " + competition.Name + " · " + WPT("Arbeitsphase") + ": " + WPWorkflowCore.Phase(draft).ToString());
                eventLabel.Text = competition.Date.ToString("dd.MM.yyyy") + " · " + competition.Name + " · " + WPT("Arbeitsphase") + ": " + WPWorkflowCore.Phase(draft).ToString();
                eventLabel.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                panel.Controls.Add(eventLabel, 0, 0);
                TabControl tabs = new TabControl
                {
                    Name = "WPWorkflowTabs", Dock = DockStyle.Fill, Multiline = true,
                    Tag = "NO_NUMBER;NO_LOCALIZE"
                };
                // Tab index i - 1 belongs to phase i; showChecks relies on this when it passes
                // SelectedIndex + 1 as the phase. PhaseTitles must hold at least seven titles.
                for (int i = 1; i <= 7; i++)
                {
                    tabs.TabPages.Add(new TabPage(i.ToString() + ". " + WPT(WPWorkflowCore.PhaseTitles[i - 1])) { AutoScroll = true, Tag = "NO_NUMBER;NO_LOCALIZE" });
                }
                panel.Controls.Add(tabs, 0, 1);
                // Receives the list of open check points or the message of an exception thrown
                // while reading or saving.
                TextBox status = new TextBox
                {
                    Name = "WPWorkflowIssues", Dock = DockStyle.Fill, ReadOnly = true,
                    Multiline = true, ScrollBars = ScrollBars.Vertical,
                    Font = new Font("Segoe UI", 9.5f), Tag = "NO_NUMBER;NO_LOCALIZE"
                };
                panel.Controls.Add(status, 0, 2);
                // Tab 1: basic data, purpose, rule version, classes, capacity and roles.
                TableLayoutPanel foundation = WPFields();
                TextBox purpose = WPTextField(draft.Purpose, true);
                TextBox classes = WPTextField(draft.Classes, true);
                TextBox roles = WPTextField(draft.Roles, true);
                // The rule version is edited on the competition rather than in the draft; it is
                // passed separately to WPSaveWorkflow and swapped in temporarily for checks and
                // the release fingerprint.
                TextBox rules = WPTextField(competition.RuleVersion, false);
                purpose.Name = "WPPurpose";
                classes.Name = "WPClasses";
                roles.Name = "WPRoles";
                rules.Name = "WPRuleVersion";
                // The stored capacity is clamped into the control's range, because NumericUpDown
                // rejects a Value outside Minimum and Maximum; a stored -5 shows as 0, and 2000000
                // shows as 1000000.
                NumericUpDown capacity = new NumericUpDown
                {
                    Minimum = 0, Maximum = 1000000, Value = Math.Max(0, Math.Min(1000000, draft.Capacity)),
                    Name = "WPCapacity"
                };
                Label eventSummary = WPDialogLabel(competition.Location + " · " + competition.Federation + " · " + competition.DisciplineCode + " " + competition.DisciplineName);
                eventSummary.Text = competition.Location + " · " + competition.Federation + " · " + competition.DisciplineCode + " " + competition.DisciplineName;
                WPField(foundation, "Grunddaten / Disziplin", eventSummary, 58);
                WPField(foundation, "Zweck", purpose, 70);
                WPField(foundation, "Regelversion", rules, 42);
                WPField(foundation, "Klassen", classes, 70);
                WPField(foundation, "Kapazität", capacity, 42);
                WPField(foundation, "Rollen / Zuständigkeiten", roles, 82);
                // A caption-less row that only holds a hint text under the fields.
                WPField(foundation, "", WPDialogLabel("Je Wettbewerb nach Verband, Regelversion und Ausschreibung festlegen."), 62);
                tabs.TabPages[0].Controls.Add(foundation);
                // Tab 2: announcement, entry conditions, team rule and protest procedure.
                TableLayoutPanel publication = WPFields();
                TextBox notice = WPTextField(draft.Announcement, true);
                TextBox noticeVersion = WPTextField(draft.AnnouncementVersion, false);
                TextBox conditions = WPTextField(draft.EntryConditions, true);
                TextBox deadline = WPTextField(draft.EntryDeadline, true);
                TextBox teamRule = WPTextField(draft.TeamRule, true);
                TextBox procedure = WPTextField(draft.ProtestProcedure, true);
                notice.Name = "WPAnnouncement";
                noticeVersion.Name = "WPAnnouncementVersion";
                conditions.Name = "WPEntryConditions";
                deadline.Name = "WPEntryDeadline";
                teamRule.Name = "WPTeamRule";
                procedure.Name = "WPProtestProcedure";
                // Checked when the draft has a publication timestamp; read keeps an existing
                // timestamp or stamps the current time.
                CheckBox published = new CheckBox { Text = WPT("Veröffentlichung dokumentiert"), Checked = draft.AnnouncementPublishedAt != null, AutoSize = false, Tag = "NO_NUMBER;NO_LOCALIZE" };
                WPField(publication, "Ausschreibungstext", notice, 150);
                WPField(publication, "Ausschreibungsversion", noticeVersion, 42);
                WPField(publication, "Startbedingungen", conditions, 78);
                WPField(publication, "Meldeverfahren / Frist", deadline, 68);
                WPField(publication, "Mannschaftsregel", teamRule, 68);
                // Both values are clamped to 0..1000 for the same reason as capacity; 0 means the
                // value is still to be set.
                NumericUpDown ruleTeamSize = new NumericUpDown { Name = "WPTeamSize", Minimum = 0, Maximum = 1000, Value = Math.Max(0, Math.Min(1000, draft.TeamSize)) };
                NumericUpDown ruleCounted = new NumericUpDown { Name = "WPCountedScores", Minimum = 0, Maximum = 1000, Value = Math.Max(0, Math.Min(1000, draft.CountedScores)) };
                WPField(publication, "Mannschaftsgröße (0 = festlegen)", ruleTeamSize, 42);
                WPField(publication, "Gewertete Leistungen (0 = festlegen)", ruleCounted, 42);
                WPField(publication, "Einspruchsverfahren", procedure, 68);
                WPField(publication, "", published, 42);
                tabs.TabPages[1].Controls.Add(publication);
                // Tab 3: one eligibility row per entrant, with the entrant key kept in the row
                // Tag.
                DataGridView eligibility = WPGrid();
                eligibility.Name = "WPEligibilityGrid";
                WPColumn(eligibility, "Name", "Schütze", true, 180);
                WPColumn(eligibility, "Club", "Verein", true, 130);
                WPColumn(eligibility, "Team", "Mannschaft", true, 120);
                // The combo cell stores the WPChoice Key ("Open", "Eligible" or "Excluded") and
                // displays its translated Label.
                DataGridViewComboBoxColumn eligibilityStatus = new DataGridViewComboBoxColumn
                {
                    Name = "Status", HeaderText = WPT("Startberechtigung"),
                    MinimumWidth = 135,
                    DataSource = new[] { new WPChoice { Key = "Open", Label = WPT("Offen") }, new WPChoice { Key = "Eligible", Label = WPT("Zugelassen") }, new WPChoice { Key = "Excluded", Label = WPT("Ausgeschlossen") } },
                    DisplayMember = "Label", ValueMember = "Key",
                    SortMode = DataGridViewColumnSortMode.NotSortable
                };
                eligibility.Columns.Add(eligibilityStatus);
                // Mono's combo cell shows its key, opens its editor on the first choice and stores the
                // chosen label; there the key is shown as its label, selected, and stored back.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    WPChoice[] choices = (WPChoice[])eligibilityStatus.DataSource;
                    // Formatting only touches the status column; a stored key such as "Eligible"
                    // is displayed as its label.
                    eligibility.CellFormatting += (s, e) => { WPChoice choice = choices.FirstOrDefault(x => e.ColumnIndex == eligibilityStatus.Index && x.Key == Convert.ToString(e.Value)); if (choice != null) { e.Value = choice.Label; e.FormattingApplied = true; } };
                    eligibility.EditingControlShowing += (s, e) => { if (eligibility.CurrentCell.ColumnIndex == eligibilityStatus.Index) ((ComboBox)e.Control).SelectedValue = Convert.ToString(eligibility.CurrentCell.Value); };
                    // If a status cell now holds a label, it is replaced by the matching key; on
                    // other columns the predicate never matches, so nothing changes.
                    eligibility.CellValueChanged += (s, e) => { WPChoice choice = choices.FirstOrDefault(x => e.ColumnIndex == eligibilityStatus.Index && x.Label == Convert.ToString(eligibility[e.ColumnIndex, e.RowIndex].Value)); if (choice != null) eligibility[e.ColumnIndex, e.RowIndex].Value = choice.Key; };
                }
                WPColumn(eligibility, "Note", "Prüfnachweis / Grund", false, 210);
                WPColumn(eligibility, "By", "Geprüft durch", false, 145);
                foreach (WPEntrant entrant in entrants)
                {
                    // Earlier checks are matched by entry key; an entrant without one starts as
                    // "Open" with empty note and checker.
                    WPEligibilityCheck existing = draft.Eligibility.FirstOrDefault(x => x.EntryKey == entrant.Key);
                    int row = eligibility.Rows.Add(entrant.Name, entrant.Club, entrant.Team, existing == null ? "Open" : existing.Status, existing == null ? "" : existing.Note, existing == null ? "" : existing.CheckedBy);
                    // read uses this key to rebuild the eligibility entry from the row.
                    eligibility.Rows[row].Tag = entrant.Key;
                }
                tabs.TabPages[2].Controls.Add(eligibility);
                // Tab 4: hint text on top and the start-plan grid below.
                TableLayoutPanel startsPanel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                    Tag = "NO_NUMBER;NO_LOCALIZE"
                };
                startsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
                startsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                startsPanel.Controls.Add(WPDialogLabel("Stand und Personal sind frei benennbar. Zeitkonflikte werden beim Prüfen und Speichern angezeigt."), 0, 0);
                DataGridView schedule = WPGrid();
                schedule.Name = "WPStartPlanGrid";
                WPColumn(schedule, "Name", "Schütze", true, 180);
                WPColumn(schedule, "Team", "Mannschaft", true, 120);
                WPColumn(schedule, "Lane", "Stand", false, 130);
                WPColumn(schedule, "Relay", "Durchgang", false, 120);
                WPColumn(schedule, "Start", "Beginn", false, 160);
                WPColumn(schedule, "Minutes", "Dauer (Minuten)", false, 130);
                WPColumn(schedule, "Staff", "Personal", false, 160);
                foreach (WPEntrant entrant in entrants)
                {
                    WPStartSlot slot = draft.Schedule.FirstOrDefault(x => x.EntryKey == entrant.Key);
                    // Start is written in the invariant form yyyy-MM-dd HH:mm, which read parses
                    // back; a duration of 0 shows as an empty cell, and 90 shows as "90".
                    int row = schedule.Rows.Add(entrant.Name, entrant.Team, slot == null ? "" : slot.Lane, slot == null ? "" : slot.Relay, slot == null || slot.Start == null ? "" : slot.Start.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), slot == null || slot.DurationMinutes == 0 ? "" : slot.DurationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture), slot == null ? "" : slot.Staff);
                    // read uses this key for the rebuilt start slot.
                    schedule.Rows[row].Tag = entrant.Key;
                }
                startsPanel.Controls.Add(schedule, 0, 1);
                tabs.TabPages[3].Controls.Add(startsPanel);
                TableLayoutPanel execution = WPFields();
                // Tab 5 compares the number of listed entrants with the number of result
                // participants, counting a null list as 0.
                Label resultSummary = WPDialogLabel("");
                resultSummary.Text = WPT("Start") + ": " + entrants.Count.ToString() + " · " + WPT("Ergebnisse") + ": " + (competition.Participants == null ? 0 : competition.Participants.Count).ToString();
                WPField(execution, "Durchführung", resultSummary, 60);
                Button resultEntry = WPDialogButton("Ergebnisse erfassen");
                Button resultControl = WPDialogButton("Ergebnisse kontrollieren");
                // Both buttons close the editor before opening the result section; draft edits not
                // yet saved are not kept.
                resultEntry.Click += delegate { form.Close(); ShowW1805EntrySection(); };
                resultControl.Click += delegate { form.Close(); ShowW1805ControlSection(); };
                WPField(execution, "W-03", resultEntry, 65);
                WPField(execution, "W-04", resultControl, 65);
                tabs.TabPages[4].Controls.Add(execution);
                // Tab 6: a fixed 216 px release panel above a protests grid that takes the
                // remaining height.
                TableLayoutPanel closureOuter = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Tag = "NO_NUMBER;NO_LOCALIZE"
                };
                closureOuter.RowStyles.Add(new RowStyle(SizeType.Absolute, 216f));
                closureOuter.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                TableLayoutPanel releasePanel = WPFields();
                ComboBox publicationStatus = new ComboBox { Name = "WPPublicationStatus", DropDownStyle = ComboBoxStyle.DropDownList };
                // Item order gives indexes 0, 1 and 2; the selection below maps stored status to
                // these indexes, and any other value falls back to "NotPublished".
                foreach (string key in new[] { "NotPublished", "Provisional", "Released" })
                {
                    publicationStatus.Items.Add(new WPChoice { Key = key, Label = WPWorkflowCore.StatusText(key) });
                }
                publicationStatus.SelectedIndex = draft.PublicationStatus == "Released" ? 2 : (draft.PublicationStatus == "Provisional" ? 1 : 0);
                TextBox reviewer = WPTextField(draft.ReviewBy, false);
                TextBox reviewNote = WPTextField(draft.ReviewNote, true);
                WPField(releasePanel, "Veröffentlichungsstatus", publicationStatus, 42);
                WPField(releasePanel, "Geprüft durch", reviewer, 42);
                WPField(releasePanel, "Prüfung / Entscheidung", reviewNote, 85);
                closureOuter.Controls.Add(releasePanel, 0, 0);
                // Users may add and delete protest rows; read skips the placeholder new row and
                // rows without text.
                DataGridView protests = WPGrid();
                protests.Name = "WPProtestsGrid";
                protests.AllowUserToAddRows = true;
                protests.AllowUserToDeleteRows = true;
                WPColumn(protests, "Reference", "Bezug", false, 140);
                WPColumn(protests, "Matter", "Einspruch", false, 240);
                WPColumn(protests, "Decision", "Entscheidung", false, 260);
                protests.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Resolved", HeaderText = WPT("Erledigt"), MinimumWidth = 110, SortMode = DataGridViewColumnSortMode.NotSortable });
                foreach (WPProtest protest in draft.Protests)
                {
                    protests.Rows.Add(protest.Reference, protest.Matter, protest.Decision, protest.Resolved);
                }
                closureOuter.Controls.Add(protests, 0, 1);
                tabs.TabPages[5].Controls.Add(closureOuter);
                // Tab 7: certificate and archive checks, closing note and the phase history.
                TableLayoutPanel archivePanel = WPFields();
                CheckBox certificates = new CheckBox { Text = WPT("Urkunden / Ehrung geprüft"), Checked = draft.CertificatesChecked, AutoSize = false };
                CheckBox archive = new CheckBox { Text = WPT("Ranglisten / Archiv geprüft"), Checked = draft.ArchiveChecked, AutoSize = false };
                TextBox closingNote = WPTextField(draft.ClosingNote, true);
                WPField(archivePanel, "Urkunden / Ehrung", certificates, 52);
                WPField(archivePanel, "Ranglisten / Ausgabe", archive, 52);
                WPField(archivePanel, "Abschlussnotiz", closingNote, 78);
                // Read-only log with one line per phase change: time stamp, from phase, to phase
                // and note.
                TextBox history = WPTextField(string.Join(Environment.NewLine, draft.History.Select(x => x.At.ToString("dd.MM.yyyy HH:mm:ss") + " · " + x.From.ToString() + " → " + x.To.ToString() + " · " + x.Note).ToArray()), true);
                history.ReadOnly = true;
                WPField(archivePanel, "Phasenprotokoll", history, 160);
                tabs.TabPages[6].Controls.Add(archivePanel);
                // Copies every control into the draft; called before each check, tab change and
                // save. EndEdit first commits any cell still being edited so that typed values are
                // included.
                Action read = delegate
                {
                    eligibility.EndEdit();
                    schedule.EndEdit();
                    protests.EndEdit();
                    draft.Purpose = purpose.Text.Trim();
                    draft.Classes = classes.Text.Trim();
                    draft.Capacity = (int)capacity.Value;
                    draft.Roles = roles.Text.Trim();
                    draft.Announcement = notice.Text.Trim();
                    draft.AnnouncementVersion = noticeVersion.Text.Trim();
                    draft.EntryConditions = conditions.Text.Trim();
                    draft.EntryDeadline = deadline.Text.Trim();
                    draft.TeamRule = teamRule.Text.Trim();
                    draft.TeamSize = (int)ruleTeamSize.Value;
                    draft.CountedScores = (int)ruleCounted.Value;
                    draft.ProtestProcedure = procedure.Text.Trim();
                    // Unchecking clears the timestamp; checking again later records a new time.
                    draft.AnnouncementPublishedAt = published.Checked ? (draft.AnnouncementPublishedAt ?? DateTime.Now) : (DateTime?)null;
                    // Only entries of the listed entrants are removed and rebuilt from the grids;
                    // entries with other keys stay in the draft. Keys compare ordinally.
                    HashSet<string> keys = new HashSet<string>(entrants.Select(x => x.Key), StringComparer.Ordinal);
                    draft.Eligibility.RemoveAll(x => keys.Contains(x.EntryKey));
                    draft.Schedule.RemoveAll(x => keys.Contains(x.EntryKey));
                    // Every entrant gets an eligibility entry again, including those still "Open".
                    foreach (DataGridViewRow row in eligibility.Rows)
                    {
                        draft.Eligibility.Add(new WPEligibilityCheck
                        {
                            EntryKey = Convert.ToString(row.Tag),
                            Status = WPCell(row, "Status"), Note = WPCell(row, "Note"),
                            CheckedBy = WPCell(row, "By")
                        });
                    }
                    foreach (DataGridViewRow row in schedule.Rows)
                    {
                        string startText = WPCell(row, "Start");
                        string minutesText = WPCell(row, "Minutes");
                        int duration = 0;
                        DateTime parsedStart;
                        // Accepts yyyy-MM-dd HH:mm or dd.MM.yyyy HH:mm; any other text aborts the
                        // whole read with a message naming the shooter, which the callers put into
                        // the status box.
                        if (startText.Length > 0 && !DateTime.TryParseExact(startText, new[] { "yyyy-MM-dd HH:mm", "dd.MM.yyyy HH:mm" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedStart))
                        {
                            throw new InvalidOperationException(WPT("Beginn") + ": yyyy-MM-dd HH:mm / dd.MM.yyyy HH:mm · " + WPCell(row, "Name"));
                        }
                        // NumberStyles.None admits digits only, so "-5", "+5" or " 5" fail to
                        // parse, and "0" fails the > 0 test; a blank cell leaves the duration at
                        // 0.
                        if (minutesText.Length > 0 && (!int.TryParse(minutesText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out duration) || duration <= 0))
                        {
                            throw new InvalidOperationException(WPT("Dauer (Minuten)") + ": > 0 · " + WPCell(row, "Name"));
                        }
                        DateTime? exactStart = null;
                        if (startText.Length > 0)
                        {
                            // Parsed again here, after the check above has already ensured the
                            // text matches one of the two formats.
                            exactStart = DateTime.ParseExact(startText, new[] { "yyyy-MM-dd HH:mm", "dd.MM.yyyy HH:mm" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                        }
                        // A row whose five plan cells are all empty creates no slot, so the
                        // entrant has no schedule entry.
                        if (startText.Length > 0 || minutesText.Length > 0 || WPCell(row, "Lane").Length > 0 || WPCell(row, "Relay").Length > 0 || WPCell(row, "Staff").Length > 0)
                        {
                            draft.Schedule.Add(new WPStartSlot
                            {
                                EntryKey = Convert.ToString(row.Tag),
                                Lane = WPCell(row, "Lane"), Relay = WPCell(row, "Relay"),
                                Start = exactStart,
                                DurationMinutes = duration, Staff = WPCell(row, "Staff")
                            });
                        }
                    }
                    // SelectedItem is set because the list was given a SelectedIndex and
                    // DropDownList allows no free text.
                    draft.PublicationStatus = ((WPChoice)publicationStatus.SelectedItem).Key;
                    draft.ReviewBy = reviewer.Text.Trim();
                    draft.ReviewNote = reviewNote.Text.Trim();
                    // The protest list is rebuilt from the grid; a row is kept if reference,
                    // matter or decision has text, and the resolved flag alone does not keep a
                    // row.
                    draft.Protests = protests.Rows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow && (WPCell(x, "Reference").Length > 0 || WPCell(x, "Matter").Length > 0 || WPCell(x, "Decision").Length > 0)).Select(x => new WPProtest { Reference = WPCell(x, "Reference"), Matter = WPCell(x, "Matter"), Decision = WPCell(x, "Decision"), Resolved = WPBool(x, "Resolved") }).ToList();
                    // The first release time is kept across saves; any other status clears it.
                    draft.ReleasedAt = draft.PublicationStatus == "Released" ? (draft.ReleasedAt ?? DateTime.Now) : (DateTime?)null;
                    // The fingerprint is computed with the edited rule version swapped into the
                    // competition; the finally block restores the stored version even if the
                    // computation throws.
                    string oldRuleVersion = competition.RuleVersion;
                    competition.RuleVersion = rules.Text.Trim();
                    try
                    {
                        // Only a released plan carries a fingerprint; every other status stores an
                        // empty one.
                        draft.ReleaseFingerprint = draft.PublicationStatus == "Released" ? WPWorkflowCore.ResultsFingerprintFor(competition, draft) : "";
                    }
                    finally
                    {
                        competition.RuleVersion = oldRuleVersion;
                    }
                    draft.CertificatesChecked = certificates.Checked;
                    draft.ArchiveChecked = archive.Checked;
                    draft.ClosingNote = closingNote.Text.Trim();
                };
                // Returns the open check points for a phase, using the edited rule version only
                // for the duration of the call.
                Func<int, List<string>> check = delegate(int phase)
                {
                    string oldRuleVersion = competition.RuleVersion;
                    competition.RuleVersion = rules.Text.Trim();
                    try
                    {
                        List<string> result = WPWorkflowCore.Issues(data, competition, draft, phase);
                        if (phase == 6)
                        {
                            // In phase 6 the closure issues of the result section are added,
                            // translated through W500Localization.ProgramText.
                            result.AddRange(W1805ClosureIssues().Select((Func<string, string>)W500Localization.ProgramText));
                        }
                        return result;
                    }
                    finally
                    {
                        competition.RuleVersion = oldRuleVersion;
                    }
                };
                // The phase checked is the selected tab index plus one.
                Action showChecks = delegate
                {
                    List<string> issues = check(tabs.SelectedIndex + 1);
                    status.Text = issues.Count == 0 ? WPT("Prüfpunkte erfüllt") : WPT("Offene Prüfpunkte") + ": " + issues.Count.ToString() + Environment.NewLine + string.Join(Environment.NewLine, issues.ToArray());
                };
                // With right-to-left flow, the first button added is rightmost: Cancel, then Save,
                // Check and the previous-phase button.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Tag = "NO_NUMBER;NO_LOCALIZE" };
                Button cancel = WPDialogButton("Abbrechen");
                Button save = WPDialogButton("Speichern");
                Button checks = WPDialogButton("Prüfen");
                Button previous = WPDialogButton("Zur vorherigen Arbeitsphase");
                cancel.Name = "WPWorkflowCancel";
                cancel.Click += delegate { form.Close(); };
                checks.Name = "WPWorkflowCheck";
                checks.Click += delegate
                {
                    try
                    {
                        read();
                        showChecks();
                    }
                    catch (Exception ex)
                    {
                        status.Text = ex.Message;
                    }
                };
                save.Name = "WPWorkflowSave";
                // Saving is disabled in read-only mode and in multi-user client mode; the
                // previous-phase button is tied to the same condition.
                save.Enabled = !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                previous.Enabled = save.Enabled && WPWorkflowCore.Phase(draft) > 1;
                // Steps the draft one phase back and logs the change in its history; nothing is
                // stored until Save. The header then shows only name and phase number.
                previous.Click += delegate
                {
                    int oldPhase = WPWorkflowCore.Phase(draft);
                    if (oldPhase > 1)
                    {
                        draft.History.Add(new WPPhaseChange { From = oldPhase, To = oldPhase - 1, At = DateTime.Now, Note = WPT("Zur vorherigen Arbeitsphase") });
                        draft.ActivePhase = oldPhase - 1;
                        eventLabel.Text = competition.Name + " · " + WPT("Arbeitsphase") + ": " + draft.ActivePhase.ToString();
                        previous.Enabled = draft.ActivePhase > 1;
                    }
                };
                // On save: read, block a release that has phase-6 issues, store, then warn about
                // conflicts. An OperationCanceledException leaves the dialog open without any
                // status text, and any other exception shows its message.
                save.Click += delegate
                {
                    try
                    {
                        read();
                        // Releasing requires all phase-6 check points to be met; the issues become
                        // the message shown in the status box.
                        if (draft.PublicationStatus == "Released")
                        {
                            List<string> issues = check(6);
                            if (issues.Count > 0)
                            {
                                throw new InvalidOperationException(string.Join(Environment.NewLine, issues.ToArray()));
                            }
                        }
                        WPSaveWorkflow(draft, rules.Text.Trim());
                        // Schedule conflicts are computed after storing and only produce a
                        // warning; the dialog still closes with OK.
                        List<string> conflicts = WPWorkflowCore.ScheduleConflicts(draft, entrants);
                        if (conflicts.Count > 0)
                        {
                            W500Localization.ShowMessage(form, string.Join(Environment.NewLine, conflicts.ToArray()), WPT("Zeitkonflikt"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                    catch (System.OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        status.Text = ex.Message;
                    }
                };
                actions.Controls.Add(cancel);
                actions.Controls.Add(save);
                actions.Controls.Add(checks);
                actions.Controls.Add(previous);
                panel.Controls.Add(actions, 0, 3);
                // Clamping maps initialPhase 0 to the first tab and 9 to the last. It is set
                // before the change handler is attached, so the initial selection does not trigger
                // read.
                tabs.SelectedIndex = Math.Max(0, Math.Min(6, initialPhase - 1));
                // Each tab switch reads the controls into the draft and checks the phase of the
                // newly selected tab.
                tabs.SelectedIndexChanged += delegate
                {
                    try
                    {
                        read();
                        showChecks();
                    }
                    catch (Exception ex)
                    {
                        status.Text = ex.Message;
                    }
                };
                form.Controls.Add(panel);
                // Escape triggers the cancel button, which closes without saving.
                form.CancelButton = cancel;
                // The first check runs on the draft as loaded, without reading the controls.
                showChecks();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
