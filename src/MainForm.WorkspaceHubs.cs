/*
 * Collects the open points that block closing the current competition and, when none remain, marks
 * it checked and saves it. It also builds the hub dialogs whose buttons start the closing,
 * mobile-data, catalog and administration actions, and it shows and audits the discipline catalog.
 * Stored competitions can be deleted from a list dialog, and a reply package can be staged for the
 * LAN exchange. The methods share the form's fields: the current competition, the stored
 * competitions in data, the disciplines dictionary and the w2520 LAN state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW {
/// <summary>
/// Main window and application orchestration.
/// </summary>
public partial class MainForm : Form {
    /// <summary>
    /// Returns human-readable German issue texts, and an empty list means nothing is open. With no
    /// competition open it returns a single entry at once, so none of the later checks run against
    /// null.
    /// </summary>
    private List<string> W1805ClosureIssues() {
        var issues = new List<string>();
        if (current == null) {
            issues.Add("Kein Wettkampf geöffnet.");
            return issues;
        }
        if (string.IsNullOrWhiteSpace(current.Name)) issues.Add("W-01.30 Bezeichnung fehlt.");
        if (string.IsNullOrWhiteSpace(current.HostClub)) issues.Add("W-01.50 Gastgeber fehlt.");
        // The director also counts as missing when its canonical text, after trimming, equals the
        // placeholder "Bitte eingeben" in any letter case.
        if (string.IsNullOrWhiteSpace(current.Director) || string.Equals(W500Localization.Canonical(current.Director.Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase)) issues.Add("W-01.80 Wettkampfleitung fehlt.");
        if (string.IsNullOrWhiteSpace(current.Federation)) issues.Add("W-02.10 Verband fehlt.");
        if (string.IsNullOrWhiteSpace(current.DisciplineName) && string.IsNullOrWhiteSpace(current.DisciplineCode)) issues.Add("W-02.50 Disziplin fehlt.");
        bool scoringComplete = HasCompleteScoringConfiguration(current);
        // The result is kept because the per-participant range checks below run only when scoring
        // is complete; otherwise each participant would get bounds derived from zero or negative
        // settings.
        if (!scoringComplete) issues.Add("W-02.71 bis W-02.73: Wertung ist nicht vollständig mit Werten größer als 0 festgelegt.");
        if (current.Participants == null || current.Participants.Count == 0) issues.Add("W-04 enthält keine Teilnehmer und Ergebnisse.");
        else {
            // Start numbers are trimmed and compared culture-aware without case, so " 12" and "12"
            // collide, while blank numbers are ignored. Each reported key is the trimmed form of
            // the group's first entry.
            var duplicateNumbers = current.Participants.Where(x => x != null && !string.IsNullOrWhiteSpace(x.StartNumber)).GroupBy(x => x.StartNumber.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicateNumbers.Count > 0) issues.Add("Doppelte Startnummern: " + string.Join(", ", duplicateNumbers.ToArray()));
            foreach (var p in current.Participants.Where(x => x != null)) {
                string participantName = string.IsNullOrWhiteSpace(p.FullName) ? "Unbenannter Teilnehmer" : p.FullName;
                if (string.IsNullOrWhiteSpace(p.FullName)) issues.Add(participantName + ": Vor- oder Nachname fehlt.");
                if (scoringComplete) {
                    // A missing series list counts as the wrong number of values.
                    if (p.SeriesValues == null || p.SeriesValues.Count != current.SeriesCount) issues.Add(participantName + ": W-03.50 enthält nicht genau " + current.SeriesCount + " Serienwerte.");
                    // Example: 10 shots per series with a maximum of 10.9 per shot gives 109 per
                    // series, and with 6 series the natural maximum below is 654.
                    decimal seriesMaximum = current.ShotsPerSeries * current.MaxPerShot;
                    if (p.SeriesValues != null && p.SeriesValues.Any(v => v < 0 || v > seriesMaximum)) issues.Add(participantName + ": Serienwert außerhalb 0 bis " + seriesMaximum.ToString("0.##") + ".");
                    decimal naturalMaximum = current.SeriesCount * seriesMaximum;
                    // A positive snapshot of the official maximum takes precedence over the value
                    // computed from the scoring settings.
                    decimal officialMaximum = current.OfficialMaximumResultSnapshot > 0 ? current.OfficialMaximumResultSnapshot : naturalMaximum;
                    if (p.Total < 0 || p.Total > officialMaximum) issues.Add(participantName + ": Gesamtergebnis außerhalb 0 bis " + officialMaximum.ToString("0.##") + ".");
                }
                // The correction-reason check runs whether or not scoring is complete.
                if (p.HasTotalCorrection && string.IsNullOrWhiteSpace(p.TotalCorrectionReason)) issues.Add(participantName + ": W-03.55.3 Korrekturgrund fehlt.");
            }
            // Participants are grouped by effective ranking class (culture-aware,
            // case-insensitive), then by exactly equal Total. A tie group counts as unresolved
            // when any member has neither a tie distance nor a ManualPriority above 0. Example:
            // two shooters in one class with 95 each, where only one has a tie distance, give a
            // count of 1. Any count above zero produces one message.
            int unresolvedTies = current.Participants.Where(x => x != null).GroupBy(x => GetEffectiveRankingClass(x), StringComparer.CurrentCultureIgnoreCase).SelectMany(g => g.GroupBy(x => x.Total).Where(t => t.Count() > 1)).Count(t => t.Any(x => !x.TieDistanceEntered && !(x.ManualPriority > 0)));
            if (unresolvedTies > 0) issues.Add("Mindestens ein Gleichstand ist in W-03.60/W-03.62 noch nicht nachvollziehbar entschieden.");
        }
        return issues;
    }

    /// <summary>
    /// Control values are read first so the check sees edits not yet written to the record. The
    /// message is shown in every case, but the status change happens only when the list is empty.
    /// </summary>
    private void ShowW1805ClosureAudit() {
        ReadControlsToCurrent();
        var issues = W1805ClosureIssues();
        string message = issues.Count == 0 ? "Die Abschlussprüfung hat keine offenen Pflichtpunkte gefunden. Der Status wird auf 'Geprüft' gesetzt." : "Offene Punkte:\n\n- " + string.Join("\n- ", issues.ToArray());
        if (issues.Count == 0 && current != null) {
            current.Status = "Geprüft";
            current.ModifiedAt = DateTime.Now;
            // Revision 0 or 1 becomes 2, and revision 3 becomes 4.
            current.Revision = Math.Max(1, current.Revision) + 1;
            // The record is replaced by Id, or appended if it was never stored, before saving and
            // refreshing the views.
            int existing = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
            if (existing >= 0) data.Competitions[existing] = current; else data.Competitions.Add(current);
            SaveData(); RefreshHistory(current.Id); RefreshParticipantViews();
        }
        W500Localization.ShowMessage(message, "6.1 Wettkampf vor Abschluss prüfen", MessageBoxButtons.OK, issues.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void ShowW1805CompletionHub() {
        // Each tuple pairs a button label with the handler it runs.
        ShowW1805Hub("6.0 Wettkampf abschließen und sichern", new[] {
            Tuple.Create<string, EventHandler>("6.1 Wettkampf vor Abschluss prüfen", (a, b) => ShowW1805ClosureAudit()),
            Tuple.Create<string, EventHandler>("6.2 Wettkampf abschließen", (a, b) => CompleteCompetition()),
            Tuple.Create<string, EventHandler>("6.3 Sicherung erstellen", (a, b) => BackupData()),
            Tuple.Create<string, EventHandler>("6.4 Sicherung prüfen und einlesen", (a, b) => RestoreData())
        });
    }

    /// <summary>
    /// The two labels without a number prefix are compared literally in ShowW1805Hub to register
    /// navigation, so changing their text changes that registration.
    /// </summary>
    private void ShowW1805MobileHub() {
        ShowW1805Hub("5.0 M-Daten, Import und Export", new[] {
            Tuple.Create<string, EventHandler>("5.6 " + W2520LanText.T("Title"), (a, b) => ShowW2520Lan()),
            Tuple.Create<string, EventHandler>("5.1 M-Daten importieren (.smx)", (a, b) => ImportMobileSmx(null, null, null)),
            Tuple.Create<string, EventHandler>("5.2 Importierte M-Daten anzeigen", (a, b) => ShowImportedMobileData()),
            Tuple.Create<string, EventHandler>("5.3 Daten als CSV exportieren", (a, b) => ExportCsv()),
            Tuple.Create<string, EventHandler>("5.5 " + W2510FormatsText.T("Title"), (a, b) => ShowW2510Formats()),
            Tuple.Create<string, EventHandler>(W1101Text.T("PersonalExchange"), (a, b) => ShowW2103ReturnDialog(false)),
            Tuple.Create<string, EventHandler>("Wettkämpfe außerhalb", (a, b) => ShowW1101ExternalCompetitions()),
            Tuple.Create<string, EventHandler>("Leistungsentwicklung", (a, b) => ShowW1101PersonalDevelopment())
        });
    }

    /// <summary>
    /// The "4.3 " prefix of the free-disciplines entry is what ShowW1805Hub uses to register
    /// navigation for it.
    /// </summary>
    private void ShowW1805CatalogCenter() {
        ShowW1805Hub("4.0 Katalogzentrum", new[] {
            Tuple.Create<string, EventHandler>("4.1 Verbände, Organisationen und Mitgliedschaften", (a, b) => ShowW3MasterData()),
            Tuple.Create<string, EventHandler>("4.2 Verbands- und Disziplinkatalog anzeigen", (a, b) => ShowW1805CatalogBrowser()),
            Tuple.Create<string, EventHandler>("4.3 Freie Disziplinen", (a, b) => ShowCustomDisciplines()),
            Tuple.Create<string, EventHandler>("4.4 Katalogergänzung importieren und prüfen", (a, b) => ImportW1800CatalogContribution()),
            Tuple.Create<string, EventHandler>("4.5 Katalogdaten prüfen", (a, b) => ShowW1805CatalogAudit()),
            Tuple.Create<string, EventHandler>("4.6 Freie Disziplinen austauschen", (a, b) => ShowW6400DisciplineExchange()),
            Tuple.Create<string, EventHandler>("4.7 " + W2103CatalogText.T("Import"), (a, b) => ImportW2103SharedCatalog()),
            Tuple.Create<string, EventHandler>("4.8 " + W2103CatalogText.T("Export"), (a, b) => ExportW2103SharedCatalog())
        });
    }

    /// <summary>
    /// Shows the disciplines in a read-only grid, sorted by federation, weapon type and code. The
    /// rows are built first and added in one AddRange call.
    /// </summary>
    private void ShowW1805CatalogBrowser() {
        using (var form = new Form()) {
            form.Text = "4.2 Verbands- und Disziplinkatalog anzeigen";
            form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1160, 720); form.MinimumSize = new Size(900, 560);
            var grid = NewGrid(); grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.BorderStyle = BorderStyle.None; grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            grid.Columns.Add("Federation", "Verband"); grid.Columns.Add("Weapon", "Waffenart"); grid.Columns.Add("Code", "Code"); grid.Columns.Add("Name", "Disziplin"); grid.Columns.Add("Distance", "Entfernung"); grid.Columns.Add("Series", "Serien"); grid.Columns.Add("Shots", "Schüsse je Serie"); grid.Columns.Add("Max", "Max. Ringwert je Schuss");
            // MaxPerShot is formatted with "0.##", so 10.90 shows as 10.9 and 10.00 as 10.
            var rows = disciplines.Values.OrderBy(x => x.Federation).ThenBy(x => x.WeaponType).ThenBy(x => x.Code).Select(p => { var row = new DataGridViewRow(); row.CreateCells(grid, p.Federation, p.WeaponType, p.Code, p.Name, p.Distance, p.SeriesCount, p.ShotsPerSeries, p.MaxPerShot.ToString("0.##")); return row; }).ToArray();
            grid.Rows.AddRange(rows); form.Controls.Add(grid); W400ThemeManager.ShowDialogPrepared(form, this);
        }
    }

    /// <summary>
    /// Counts the catalog profiles that lack a code, name or federation, or that have any scoring
    /// value at or below zero.
    /// </summary>
    private void ShowW1805CatalogAudit() {
        int total = disciplines.Count;
        int missingCode = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Code));
        int missingName = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Name));
        int missingFederation = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Federation));
        int missingScore = disciplines.Values.Count(x => x.SeriesCount <= 0 || x.ShotsPerSeries <= 0 || x.MaxPerShot <= 0);
        // The warning icon depends only on the missing code, name and federation counts;
        // incomplete scoring is reported but leaves the icon at Information.
        W500Localization.ShowMessage("Katalogprofile: " + total + "\nFehlender Verband: " + missingFederation + "\nFehlender Code: " + missingCode + "\nFehlender Name: " + missingName + "\nUnvollständige Wertungsangaben: " + missingScore, "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, missingCode + missingName + missingFederation > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private void ShowW1805AdministrationHub() {
        ShowW2530AdministrationHub();
    }

    /// <summary>
    /// Builds a modal dialog with a title row of 86 px, two equal columns of action buttons, and a
    /// 62 px footer row for the back button. A null action list is treated as empty.
    /// </summary>
    private void ShowW1805Hub(string title, IEnumerable<Tuple<string, EventHandler>> actions) {
        using (var form = new Form()) {
            var items = actions == null ? new List<Tuple<string, EventHandler>>() : actions.ToList();
            form.Text = W2530Navigation.Path(title); form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1040, 700); form.MinimumSize = new Size(860, 600);
            // Rows are half the item count rounded up, with at least one: 8 items give 4 rows, 5
            // give 3, and 0 give 1.
            int rows = Math.Max(1, (items.Count + 1) / 2);
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows + 2, Padding = new Padding(18), AutoScroll = false };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            for (int i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            var lblW1805Hub = new Label { Text = W2530Navigation.Path(title), Dock = DockStyle.Fill, Height = 80, Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8), Tag = "NO_LOCALIZE;NO_NUMBER" };
            table.Controls.Add(lblW1805Hub, 0, 0); table.SetColumnSpan(lblW1805Hub, 2);
            int r = 1, c = 0;
            foreach (var item in items) {
                // The third argument is true only for the button in the first row and first
                // column.
                var button = W1805HubButton(item.Item1, (sender, e) => item.Item2(sender, e), r == 1 && c == 0); table.Controls.Add(button, c, r);
                // Navigation keys are registered by exact label or label prefix, so they follow
                // the texts passed in by the hubs.
                if (item.Item1 == "Wettkämpfe außerhalb") W1101UiSettings.RegisterNavigation(button, "external");
                if (item.Item1 == "Leistungsentwicklung") W1101UiSettings.RegisterNavigation(button, "development");
                if (item.Item1.StartsWith("9.1 ", StringComparison.Ordinal)) W1101UiSettings.RegisterNavigation(button, "club-directory");
                if (item.Item1.StartsWith("4.3 ", StringComparison.Ordinal)) W1101UiSettings.RegisterNavigation(button, "free-disciplines");
                // Buttons fill left then right, then move to the next row.
                c++; if (c > 1) { c = 0; r++; }
            }
            // The back button spans both columns of the last row and closes only this dialog.
            var back = W1805HubButton("← Zurück", (a, b) => form.Close(), false); table.Controls.Add(back, 0, rows + 1); table.SetColumnSpan(back, 2);
            form.Controls.Add(table); W400ThemeManager.ShowDialogPrepared(form, this);
        }
    }

    private void ShowCompetitionManagementDialog() {
        using (var form = new Form()) {
            form.Text = "W-01.21 Gespeicherte Wettkämpfe verwalten"; form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(820, 520);
            var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F) };
            // Stored competitions are listed newest first by Date.
            foreach (var record in data.Competitions.OrderByDescending(x => x.Date)) list.Items.Add(record);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft };
            var close = MakeButton("Schließen", (a,b)=>form.Close(), false);
            var delete = MakeButton("Ausgewählten Wettkampf endgültig löschen", null, false);
            delete.BackColor = Color.FromArgb(254, 226, 226); delete.ForeColor = Color.FromArgb(153, 27, 27);
            // Deletion needs a selected record and a confirmation that shows the number of
            // dependent participants. All stored entries with that Id are removed and saved. If
            // the deleted record was open, a new competition is started before the history is
            // refreshed, so the refresh uses the new current Id, or an empty one if there is none.
            delete.Click += (a,b)=>{ var selected=list.SelectedItem as CompetitionRecord; if(selected!=null && W343DeletionSafety.Confirm(form,"Wettkampf endgültig löschen",selected.ToString(),"Abhängige Teilnehmer und Ergebnisse: "+(selected.Participants!=null?selected.Participants.Count:0))){ bool wasCurrent=current!=null&&current.Id==selected.Id; data.Competitions.RemoveAll(x=>x!=null&&x.Id==selected.Id); SaveData(); if(wasCurrent)NewCompetition(false); RefreshHistory(current==null?"":current.Id); list.Items.Remove(selected);} }; bottom.Controls.Add(close); bottom.Controls.Add(delete);
            form.Controls.Add(list); form.Controls.Add(bottom); W400ThemeManager.ShowDialogPrepared(form, this);
        }
    }

    /// <summary>
    /// Prepares an outgoing package for the LAN exchange, and each failed precondition throws an
    /// IOException with localized text. If a received package is pending, it must already be
    /// imported, and its sender Id must equal the outgoing package's recipient Id.
    /// </summary>
    private void W2520StageReturn(SmxJsonNode package) {
        if (w2520Lan == null) throw new IOException(W2520LanText.T("StartFirst"));
        string targetId = SmxString(package.Get("Recipient"), "Id");
        if (w2520Pending != null) {
            if (!w2520Imported) throw new IOException(W2520LanText.T("ReviewFirst"));
            SmxJsonNode payload = SmxJsonParser.Parse(w2520Pending.Payload);
            if (SmxString(payload.Get("Sender"), "Id") != targetId) throw new IOException(W2520LanText.T("SameShooter"));
        }
        // Staging comes before the commit, so an exception while staging leaves the pending
        // package and its imported flag unchanged.
        w2520Lan.Stage(package.ToCompactJson(false));
        if (w2520Pending != null) {
            // Quittung darf erst nach erfolgreichem lokalem Wiedereinlesen die Trainingskopie löschen.
            w2520Lan.Commit(w2520Pending.Id); w2520LastId = w2520Pending.Id; w2520Pending = null; w2520Imported = false;
        }
        // The status label is optional and is updated only when it exists.
        if (w2520Status != null) w2520Status.Text = W2520LanText.T("Ready");
    }
}
}
