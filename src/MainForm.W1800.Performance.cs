/*
 * Builds and shows a dialog that compares each shooter's average mobile session totals in a chosen
 * period against a comparison period, optionally limited to one discipline. A top bar holds the
 * period, date, discipline and team-size controls, a grid in the middle lists one row per shooter
 * and session profile, and a text box at the bottom shows either a summary or the selected row's
 * details. A shared calculate delegate resolves the four period dates, filters and groups the
 * records, and returns rows sorted by current average. populate fills the grid from that list and
 * runs when the dialog is shown, when the period changes and on the update button. The team button
 * reuses calculate, keeps each shooter's best-ranked row and previews the top entries as a text
 * proposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        // W 1.8.00: Leistungsentwicklung.
        // Analysiert mobile Ergebnismeldungen über einen wählbaren Zeitraum und
        // vergleicht ihn mit einem Ausgangszeitraum.
        private void ShowW1800PerformanceCenter()
        {
            // The using block disposes the dialog and every control added to it when the method
            // leaves the block, so the closures below only live as long as the dialog.
            using (Form dialog = new Form())
            {
                dialog.Text = W1800Text.T("Leistungszentrum") + " - BRISATIA-2.0.1-R2";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(dialog);
                dialog.Size = new Size(1280, 820);
                dialog.MinimumSize = new Size(980, 650);

                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(10)
                };
                root.Name = "WPerformanceRoot";
                root.Tag = "W5209-NoAutoScroll";
                root.AutoScroll = false;
                root.AutoScrollMinSize = Size.Empty;
                // W 2.4.15: Zeitraum, Disziplin, Mannschaftsgröße und Aktion
                // bleiben eine gemeinsame obere Arbeitsleiste.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                // The first row is fixed at 92 pixels, the same height that is passed to
                // BindWrappedFlowHeight further down. The grid takes all remaining height, and the
                // details box keeps a fixed 190 pixels.
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));

                FlowLayoutPanel controls = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = false,
                    WrapContents = true
                };

                ComboBox period = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 210,
                    DropDownWidth = 300,
                    Tag = "NO_LOCALIZE"
                };
                period.Items.Add(W1101Text.T("PreviousMonth"));
                // The item order is 0 for the previous month, 1 to 3 for the month spans, and 4
                // for the free period. SelectedIndex is passed straight to
                // WDevelopmentPeriods.Resolve and compared with CustomIndex, so this order must
                // match what those members expect.
                for (int mMonths = 1; mMonths <= 3; mMonths++) period.Items.Add(W1101Text.F("Months", WDevelopmentPeriods.MonthsForSelection(mMonths)));
                period.Items.Add(W1101Text.T("FreePeriod"));
                period.SelectedIndex = 0;

                // Resolve returns four dates: the selected period in [0] and [1], and the
                // comparison period in [2] and [3]. The pickers start disabled because index 0 is
                // not the free period.
                DateTime[] initialPeriod = WDevelopmentPeriods.Resolve(0, DateTime.Today, DateTime.Today, DateTime.Today);
                DateTimePicker from = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Short,
                    Width = 120,
                    Value = initialPeriod[0],
                    Enabled = false
                };
                DateTimePicker to = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Short,
                    Width = 120,
                    Value = initialPeriod[1],
                    Enabled = false
                };
                WAttachDevelopmentPeriodHelp(dialog, period, from, to);

                ComboBox discipline = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 240
                };
                discipline.Items.Add(W1800Text.T("Alle Disziplinen"));
                // The list is built from every non-null session, including inactive ones. The
                // label is code and name joined by " - ", with spaces and hyphens trimmed from
                // both ends, so an empty code with name "LG" gives "LG". Labels that differ only
                // in case appear once. The expression must stay identical to disc in calculate, or
                // the filter there will match nothing.
                foreach (string item in data.MobileSessions.Where(x => x != null).Select(x => (x.DisciplineCode + " - " + x.DisciplineName).Trim(' ', '-')).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) discipline.Items.Add(item);
                discipline.SelectedIndex = 0;

                NumericUpDown teamSize = new NumericUpDown
                {
                    Minimum = 2,
                    Maximum = 10,
                    Value = 3,
                    Width = 65
                };

                Button update = MakeButton(W1800Text.T("Aktualisieren"), null, true);
                Button team = MakeButton(W1800Text.T("MANNSCHAFTSVORSCHLAG"), null, false);
                Button close = MakeButton("← " + W1800Text.T("Zurück"), null, false);

                // Setting close.Location inside the handler can raise Layout again. This flag
                // makes that nested call return at once.
                bool applyingCloseOffset = false;
                controls.Layout += delegate(object controlSender, LayoutEventArgs controlArgs)
                {
                    if (applyingCloseOffset || close.IsDisposed || team.IsDisposed) return;
                    // The offset is applied only while both buttons still sit in this flow panel.
                    if (close.Parent != controls || team.Parent != controls) return;
                    // Places the back button one logical millimetre above the team button's top
                    // after the flow panel has positioned it. For example, if team.Top is 40 and
                    // the conversion returns 4, close moves to 36.
                    int requiredTop = team.Top - W2309LogicalMillimetres(
                        close,
                        1d);
                    if (close.Top == requiredTop) return;
                    applyingCloseOffset = true;
                    try { close.Location = new Point(close.Left, requiredTop); }
                    finally { applyingCloseOffset = false; }
                };

                controls.Controls.Add(new Label { Text = W1800Text.T("Zeitraum") + ":", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
                controls.Controls.Add(period);
                controls.Controls.Add(new Label { Text = W1800Text.T("Von") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(from);
                controls.Controls.Add(new Label { Text = W1800Text.T("Bis") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(to);
                controls.Controls.Add(new Label { Text = W1800Text.T("Disziplin") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(discipline);
                // The break after the discipline box makes team size and the buttons start on a
                // new line of the bar.
                controls.SetFlowBreak(discipline, true);
                controls.Controls.Add(new Label { Text = W1800Text.T("Mannschaftsgröße") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(teamSize);
                controls.Controls.Add(update);
                controls.Controls.Add(team);
                controls.Controls.Add(close);

                DataGridView grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
                };
                grid.BorderStyle = BorderStyle.None;
                grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                // The column order must match the argument order of grid.Rows.Add in populate.
                grid.Columns.Add("Shooter", W1800Text.T("Schütze"));
                grid.Columns.Add("Discipline", W1800Text.T("Disziplin"));
                grid.Columns.Add("Sessions", W1800Text.T("Sitzungen"));
                grid.Columns.Add("Previous", W1800Text.T("AUSGANGSZEITRAUM"));
                grid.Columns.Add("Current", W1800Text.T("AKTUELLER ZEITRAUM"));
                grid.Columns.Add("Delta", W1800Text.T("Veränderung"));
                grid.Columns.Add("Percent", "%");
                grid.Columns.Add("Trend", W1800Text.T("Trend"));
                grid.Columns.Add("Best", W1800Text.T("Bestwert"));

                TextBox details = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.None,
                    WordWrap = true,
                    Font = new Font("Consolas", 10F),
                    BackColor = Color.White
                };

                // Writes the resolved dates back into the pickers so the presets show their dates.
                // For the free period, Resolve receives the picker values. Each call resolves
                // against DateTime.Today at the moment of the call.
                Func<DateTime[]> resolvePeriod = delegate
                {
                    DateTime[] period2 = WDevelopmentPeriods.Resolve(period.SelectedIndex, DateTime.Today, from.Value, to.Value);
                    from.Value = period2[0];
                    to.Value = period2[1];
                    return period2;
                };

                Func<List<W1800PerformanceRow>> calculate = delegate
                {
                    DateTime[] dates = resolvePeriod();
                    string selectedDiscipline = discipline.SelectedIndex <= 0 ? "" : discipline.SelectedItem.ToString();
                    // Skips null records and records whose RecordStatus is "inaktiv" in any letter
                    // case.
                    List<MobileSessionRecord> source = data.MobileSessions.Where(x => x != null && !String.Equals(x.RecordStatus, "inaktiv", StringComparison.OrdinalIgnoreCase)).ToList();
                    Func<MobileSessionRecord, DateTime?> sessionDate = x =>
                    {
                        DateTime value;
                        // Tries the current culture first, then the invariant culture, and keeps
                        // only the calendar day. A date that neither parse accepts gives null, so
                        // that record falls out of both periods.
                        if (DateTime.TryParse(x.Date, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out value) || DateTime.TryParse(x.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value)) return value.Date;
                        return null;
                    };
                    Func<MobileSessionRecord, string> disc = x => (x.DisciplineCode + " - " + x.DisciplineName).Trim(' ', '-');
                    Func<MobileSessionRecord, string> profile = x =>
                    {
                        // The profile combines the discipline, shot count and maximum score, for
                        // example "LG | 40 Schuss | max. 400". A MaxScore of zero or less shows
                        // "?". Sessions of one discipline with different shot counts or maxima
                        // therefore form separate groups and their averages are never mixed.
                        string maximum = x.MaxScore > 0 ? x.MaxScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "?";
                        return disc(x) + " | " + x.ShotCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Schuss | max. " + maximum;
                    };
                    if (!String.IsNullOrWhiteSpace(selectedDiscipline)) source = source.Where(x => String.Equals(disc(x), selectedDiscipline, StringComparison.CurrentCultureIgnoreCase)).ToList();

                    // The identity part is MemberId if it is not blank, otherwise UserCode,
                    // otherwise SenderName, otherwise "". Because ?? only skips null, an empty
                    // UserCode is used as it is. The key is compared case-insensitively.
                    var grouped = source.GroupBy(x => (String.IsNullOrWhiteSpace(x.MemberId) ? (x.UserCode ?? x.SenderName ?? "") : x.MemberId) + "|" + profile(x), StringComparer.OrdinalIgnoreCase);
                    List<W1800PerformanceRow> result = new List<W1800PerformanceRow>();
                    foreach (var group in grouped)
                    {
                        // A group is listed only if it has at least one session in the selected
                        // period. Sessions that fall only in the comparison period never create a
                        // row on their own.
                        List<MobileSessionRecord> selected = group.Where(x => sessionDate(x) != null && sessionDate(x).Value >= dates[0] && sessionDate(x).Value <= dates[1]).ToList();
                        if (selected.Count == 0) continue;
                        List<MobileSessionRecord> previous = group.Where(x => sessionDate(x) != null && sessionDate(x).Value >= dates[2] && sessionDate(x).Value <= dates[3]).ToList();
                        decimal currentAverage = selected.Average(x => x.Total);
                        // With no comparison sessions, the previous average, delta and percent all
                        // stay 0. Example: previous totals 360 and 370 average 365, and a current
                        // average of 380 gives a delta of +15 and a percent of 15 / 365 * 100,
                        // about 4.11.
                        decimal previousAverage = previous.Count == 0 ? 0 : previous.Average(x => x.Total);
                        decimal delta = previous.Count == 0 ? 0 : currentAverage - previousAverage;
                        // The zero check on previousAverage keeps the division from failing when
                        // the comparison totals average to zero.
                        decimal percent = previousAverage == 0 ? 0 : delta / previousAverage * 100M;
                        // A change smaller than 0.005 counts as unchanged, so a delta that shows
                        // as 0 in two-decimal display never reads as rising or falling.
                        string trend = previous.Count == 0 || Math.Abs(delta) < 0.005M ? W1800Text.T("gleichbleibend") : (delta > 0 ? W1800Text.T("steigend") : W1800Text.T("fallend"));
                        MobileSessionRecord first = selected[0];
                        // The name comes from the first selected record: SenderName, then the full
                        // name of the member matching MemberId, then UserCode, and finally a fixed
                        // German placeholder.
                        string name = first.SenderName;
                        if (String.IsNullOrWhiteSpace(name) && !String.IsNullOrWhiteSpace(first.MemberId))
                        {
                            MemberRecord member = data.Members.FirstOrDefault(x => x != null && String.Equals(x.Id, first.MemberId, StringComparison.OrdinalIgnoreCase));
                            if (member != null) name = member.FullName;
                        }
                        if (String.IsNullOrWhiteSpace(name)) name = String.IsNullOrWhiteSpace(first.UserCode) ? "Unbekannter Schütze" : first.UserCode;
                        // Key is stored so the team proposal can split off the shooter identity
                        // before the '|' separator.
                        result.Add(new W1800PerformanceRow { Key = group.Key, MemberId = first.MemberId, Shooter = name, Discipline = profile(first), SessionCount = selected.Count, CurrentAverage = currentAverage, PreviousAverage = previousAverage, Delta = delta, DeltaPercent = percent, Best = selected.Max(x => x.Total), Trend = trend });
                    }
                    // Highest current average comes first, and ties are ordered by shooter name.
                    return result.OrderByDescending(x => x.CurrentAverage).ThenBy(x => x.Shooter).ToList();
                };

                Action populate = delegate
                {
                    grid.Rows.Clear();
                    List<W1800PerformanceRow> rows = calculate();
                    foreach (W1800PerformanceRow row in rows)
                    {
                        // The format "+0.##;-0.##;0" adds a plus sign to gains and shows zero as a
                        // bare 0, for example 15 becomes "+15" and -2.5 becomes "-2.5" with the
                        // current culture's decimal separator.
                        int rowIndex = grid.Rows.Add(row.Shooter, row.Discipline, row.SessionCount, row.PreviousAverage.ToString("0.##"), row.CurrentAverage.ToString("0.##"), row.Delta.ToString("+0.##;-0.##;0"), row.DeltaPercent.ToString("+0.##;-0.##;0"), row.Trend, row.Best.ToString("0.##"));
                        // The row object is kept in Tag so the selection handler reads exact
                        // values instead of parsing formatted cell text.
                        grid.Rows[rowIndex].Tag = row;
                    }
                    // Resolves the period again after calculate so the summary shows the same
                    // dates the pickers now hold.
                    DateTime[] period2 = resolvePeriod();
                    details.Text = W500Localization.ProgramText("Entwicklung: Veränderung des Durchschnittsergebnisses im gewählten Vergleichszeitraum.\r\n\r\n") +
                        W500Localization.ProgramText("Gewählter Zeitraum: ") + period2[0].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + period2[1].ToString("dd.MM.yyyy") +
                        W500Localization.ProgramText("\r\nVergleichszeitraum: ") + period2[2].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + period2[3].ToString("dd.MM.yyyy") +
                        W500Localization.ProgramText("\r\nDisziplin: ") + (String.IsNullOrWhiteSpace(discipline.SelectedItem == null ? "" : discipline.SelectedItem.ToString()) ? W1800Text.T("Alle Disziplinen") : discipline.SelectedItem.ToString()) +
                        W500Localization.ProgramText("\r\nAusgewertete Schützen/Disziplin-Kombinationen: ") + rows.Count;
                };

                grid.SelectionChanged += delegate
                {
                    // Ignores selection changes that have no tagged row, such as those after the
                    // grid is cleared.
                    if (grid.SelectedRows.Count == 0 || !(grid.SelectedRows[0].Tag is W1800PerformanceRow)) return;
                    W1800PerformanceRow row = (W1800PerformanceRow)grid.SelectedRows[0].Tag;
                    DateTime[] period2 = resolvePeriod();
                    details.Text = W500Localization.ProgramText("Schütze: ") + row.Shooter +
                        W500Localization.ProgramText("\r\nDisziplin: ") + row.Discipline +
                        W500Localization.ProgramText("\r\nGewählter Zeitraum: ") + period2[0].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + period2[1].ToString("dd.MM.yyyy") +
                        W500Localization.ProgramText("\r\nVergleichszeitraum: ") + period2[2].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + period2[3].ToString("dd.MM.yyyy") +
                        W500Localization.ProgramText("\r\nAusgangsdurchschnitt: ") + row.PreviousAverage.ToString("0.##") +
                        W500Localization.ProgramText("\r\nAktueller Durchschnitt: ") + row.CurrentAverage.ToString("0.##") +
                        W500Localization.ProgramText("\r\nAbsolute Veränderung: ") + row.Delta.ToString("+0.##;-0.##;0") +
                        W500Localization.ProgramText("\r\nProzentuale Veränderung: ") + row.DeltaPercent.ToString("+0.##;-0.##;0") +
                        W500Localization.ProgramText(" %\r\nTrend: ") + W1800Text.T(row.Trend) +
                        W500Localization.ProgramText("\r\nBestwert: ") + row.Best.ToString("0.##") +
                        W500Localization.ProgramText("\r\nDatensätze: ") + row.SessionCount;
                };

                period.SelectedIndexChanged += delegate
                {
                    // Only the free period enables the pickers. Any change repopulates at once,
                    // and switching to the free period starts from the dates the previous preset
                    // wrote into the pickers.
                    bool custom = period.SelectedIndex == WDevelopmentPeriods.CustomIndex;
                    from.Enabled = custom;
                    to.Enabled = custom;
                    populate();
                };
                update.Click += delegate { populate(); };
                close.Click += delegate { dialog.Close(); };
                team.Click += delegate
                {
                    // Index 0 is "all disciplines", and a proposal needs exactly one specific
                    // discipline.
                    if (discipline.SelectedIndex <= 0) { W500Localization.ShowMessage("Für einen Mannschaftsvorschlag muss genau eine Disziplin gewählt werden. Unterschiedliche Disziplinen werden nicht vermischt."); return; }
                    // A shooter can appear under several profiles, so rows are grouped by the
                    // identity part of Key. GroupBy keeps the source order, and calculate's list
                    // is already sorted by current average, so First is each shooter's
                    // best-averaging profile and the groups stay ranked.
                    List<W1800PerformanceRow> ranking = calculate().GroupBy(x => x.Key.Split('|')[0], StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                    // The size is capped by the number of ranked shooters, so a team size of 3
                    // with only 2 shooters gives a two-person proposal. The count is below 1 only
                    // when the ranking is empty.
                    int count = Math.Min((int)teamSize.Value, ranking.Count);
                    if (count < 1) { W500Localization.ShowMessage("Für den gewählten Zeitraum liegen keine geeigneten Leistungsdaten vor."); return; }
                    List<W1800PerformanceRow> proposal = ranking.Take(count).ToList();
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    text.AppendLine(W500Localization.ProgramText("MANNSCHAFTSVORSCHLAG - W ") + "2.0.1");
                    text.AppendLine();
                    for (int index = 0; index < proposal.Count; index++) text.AppendLine((index + 1).ToString() + ". " + proposal[index].Shooter + " | " + proposal[index].Discipline + " | Ø " + proposal[index].CurrentAverage.ToString("0.##"));
                    text.AppendLine();
                    // The expected team average is the plain mean of the chosen members' current
                    // averages.
                    text.AppendLine(W500Localization.ProgramText("Erwarteter Mannschaftsdurchschnitt: ") + proposal.Average(x => x.CurrentAverage).ToString("0.##"));
                    text.AppendLine(W500Localization.ProgramText("Auswahlgrundlage: gewählte Disziplin, gewählter Zeitraum und Durchschnitt der importierten M-Daten."));
                    text.AppendLine(W500Localization.ProgramText("Die endgültige Entscheidung bleibt beim Verein."));
                    ShowTextPreview(W1800Text.T("MANNSCHAFTSVORSCHLAG"), text.ToString());
                };

                W2309FixedInsetPanel gridFrame = new W2309FixedInsetPanel(1, 4, 1, 1, true);
                gridFrame.AddContent(grid);

                root.Controls.Add(controls, 0, 0);
                root.Controls.Add(gridFrame, 0, 1);
                root.Controls.Add(details, 0, 2);
                dialog.Controls.Add(root);
                // Uses the same 92 pixels as the first row style of root.
                W5209ResponsiveLayout.BindWrappedFlowHeight(controls, 92);
                // The first calculation runs once the dialog is shown, not while it is being
                // built.
                dialog.Shown += delegate { populate(); };
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

    }
}
