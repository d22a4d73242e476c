/*
 * Shows imported mobile session records in a modal dialog where a search box and a type filter
 * narrow a sortable grid, and the selected record's full details appear below it. Each filter
 * change rebuilds the grid from one ordered snapshot, restores the previous selection by Id, and
 * then refreshes the details text built by BuildSmxMobileDetails. The dialog is sized and first
 * filled only after it has been shown. Helpers read JSON node values with defaults, hash text with
 * SHA-256, open the club directory editor with load and commit callbacks, look up and fit club
 * logos, and map document language codes and folder names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO.Compression;



namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the whole dialog from local controls, wires two closures, refreshGrid and
        /// refreshDetails, to the filter and selection events, and shows it modally; the using
        /// block disposes the form and its controls when the dialog closes.
        /// </summary>
        private void ShowImportedMobileData()
        {
            // A null list and an empty list both end here with an information message and no
            // dialog.
            if (data.MobileSessions == null || data.MobileSessions.Count == 0)
            {
                W500Localization.ShowMessage("Es wurden noch keine M-Datensätze importiert.", "Importierte M-Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("5.2 Importierte M-Daten");
                form.StartPosition = FormStartPosition.CenterParent;
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // Fits the dialog to the working area minus 80 pixels and clamps it to 980–1280 by
                // 660–820; a 1920×1080 area gives 1280×820, and a 1024×768 area gives 980×688.
                form.Size = new Size(Math.Min(1280, Math.Max(980, wa.Width - 80)), Math.Min(820, Math.Max(660, wa.Height - 80)));
                form.MinimumSize = new Size(980, 660);
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.AutoScroll = false;
                form.MaximizeBox = true;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(14);
                root.ColumnCount = 1;
                root.RowCount = 5;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // The header, filter row and button bar have fixed heights of 68, 52 and 54
                // pixels, and the grid and details box share the remaining height 59:41.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 59F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 41F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

                Panel header = new Panel();
                header.Dock = DockStyle.Fill;
                Label label = new Label();
                label.Dock = DockStyle.Top;
                label.Height = 36;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
                label.Text = "W-05-02-00  Importierte M-Daten";
                Label hint = new Label();
                hint.Dock = DockStyle.Fill;
                hint.TextAlign = ContentAlignment.MiddleLeft;
                hint.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                // Docking is laid out from the last-added control backwards, so adding the title
                // last lets it claim its 36 pixels at the top before the Fill-docked hint takes
                // what remains.
                header.Controls.Add(hint);
                header.Controls.Add(label);

                FlowLayoutPanel filterRow = new FlowLayoutPanel();
                filterRow.Dock = DockStyle.Fill;
                filterRow.FlowDirection = FlowDirection.LeftToRight;
                filterRow.WrapContents = true;
                filterRow.AutoScroll = false;
                filterRow.Padding = new Padding(0, 5, 0, 3);
                Label searchLabel = new Label();
                searchLabel.Text = W500Localization.ProgramText("Suche");
                searchLabel.TextAlign = ContentAlignment.MiddleLeft;
                searchLabel.AutoSize = false;
                searchLabel.Width = 58;
                searchLabel.Height = 34;
                TextBox search = new TextBox();
                search.Width = 300;
                search.Height = 34;
                search.Name = "W0502Search";
                Label typeLabel = new Label();
                typeLabel.Text = W500Localization.ProgramText("Art");
                typeLabel.TextAlign = ContentAlignment.MiddleLeft;
                typeLabel.AutoSize = false;
                typeLabel.Width = 44;
                typeLabel.Height = 34;
                typeLabel.Margin = new Padding(18, 0, 0, 0);
                ComboBox typeFilter = new ComboBox();
                typeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                typeFilter.Width = 170;
                typeFilter.Height = 34;
                typeFilter.Name = "W0502TypeFilter";
                // refreshGrid matches these entries by index, not by text: 1 is training, 2 is
                // wettkampf and 3 is meisterschaft, so the order must not change.
                typeFilter.Items.Add(W500Localization.ProgramText("Alle"));
                typeFilter.Items.Add(W500Localization.ProgramText("Training"));
                typeFilter.Items.Add(W500Localization.ProgramText("Wettkampf"));
                typeFilter.Items.Add(W500Localization.ProgramText("Meisterschaft/Turnier"));
                // This is set before SelectedIndexChanged is wired, so it triggers no rebuild.
                typeFilter.SelectedIndex = 0;
                Button resetFilterButton = new Button();
                resetFilterButton.Text = W500Localization.ProgramText("Filter zurücksetzen");
                resetFilterButton.AutoSize = false;
                resetFilterButton.Width = 170;
                resetFilterButton.Height = 34;
                resetFilterButton.Margin = new Padding(18, 0, 0, 0);
                filterRow.Controls.Add(searchLabel);
                filterRow.Controls.Add(search);
                filterRow.Controls.Add(typeLabel);
                filterRow.Controls.Add(typeFilter);
                filterRow.Controls.Add(resetFilterButton);

                DataGridView grid = new DataGridView();
                grid.Name = "W0502ImportedMobileGrid";
                grid.Tag = "W5209-PreserveGridLayout";
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.AllowUserToResizeRows = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.MultiSelect = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                grid.RowHeadersVisible = false;
                grid.BorderStyle = BorderStyle.FixedSingle;
                grid.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = 38;
                grid.RowTemplate.Height = 30;
                // The value array in refreshGrid fills these columns by position, and
                // ConfigureSmxMobileGrid looks up "Discipline" by name, so the order and names
                // must stay in step.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Datum", Width = 104, MinimumWidth = 94, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shooter", HeaderText = "Schütze", Width = 180, MinimumWidth = 145, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Art", Width = 100, MinimumWidth = 86, SortMode = DataGridViewColumnSortMode.Automatic });
                // Discipline is the only Fill column, so it takes any spare width beyond the fixed
                // widths of the other columns.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Discipline", HeaderText = "Disziplin", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 260, FillWeight = 100F, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Organization", HeaderText = "Organisation", Width = 170, MinimumWidth = 140, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shots", HeaderText = "Schüsse", Width = 78, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Gesamt", Width = 86, MinimumWidth = 76, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Percent", HeaderText = "%", Width = 70, MinimumWidth = 62, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Revision", HeaderText = "Revision", Width = 72, MinimumWidth = 66, SortMode = DataGridViewColumnSortMode.Automatic });

                GroupBox detailsBox = new GroupBox();
                detailsBox.Dock = DockStyle.Fill;
                detailsBox.Text = W500Localization.ProgramText("Details zum ausgewählten M-Datensatz");
                detailsBox.Padding = new Padding(10, 26, 10, 10);
                TextBox details = new TextBox();
                details.Dock = DockStyle.Fill;
                details.Multiline = true;
                details.ReadOnly = true;
                details.ScrollBars = ScrollBars.Vertical;
                details.WordWrap = true;
                details.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                details.ShortcutsEnabled = true;
                detailsBox.Controls.Add(details);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(0, 7, 0, 0);
                Button close = new Button();
                close.Text = W500Localization.ProgramText("← Zurück");
                close.DialogResult = DialogResult.Cancel;
                close.Width = 160;
                close.Height = 36;
                buttons.Controls.Add(close);
                // With CancelButton set, pressing Esc closes the dialog with DialogResult.Cancel,
                // just as the button does.
                form.CancelButton = close;

                root.Controls.Add(header, 0, 0);
                root.Controls.Add(filterRow, 0, 1);
                root.Controls.Add(grid, 0, 2);
                root.Controls.Add(detailsBox, 0, 3);
                root.Controls.Add(buttons, 0, 4);

                // Snapshot taken once per dialog: null entries are dropped, the newest Date comes
                // first and SenderName breaks ties, so records added to data.MobileSessions later
                // do not show until the dialog is reopened.
                List<MobileSessionRecord> ordered = data.MobileSessions
                    .Where(delegate (MobileSessionRecord x) { return x != null; })
                    .OrderByDescending(delegate (MobileSessionRecord x) { return x.Date; })
                    .ThenBy(delegate (MobileSessionRecord x) { return x.SenderName; })
                    .ToList();

                // Shows the record held in the first selected row's Tag; with no selection it
                // clears the text, and a row without a record leaves the previous text in place.
                // It resets the caret to the start so that long details open at the top.
                Action refreshDetails = delegate ()
                {
                    if (grid.SelectedRows.Count == 0) { details.Text = ""; return; }
                    MobileSessionRecord item = grid.SelectedRows[0].Tag as MobileSessionRecord;
                    if (item != null)
                    {
                        details.Text = BuildSmxMobileDetails(item);
                        details.SelectionStart = 0;
                        details.SelectionLength = 0;
                        details.ScrollToCaret();
                    }
                };

                // Rebuilds every row from the snapshot under the current filters, keeps the
                // selection where possible, updates the count line and then refreshes the details.
                Action refreshGrid = delegate ()
                {
                    // The selected Id is captured first, because Rows.Clear drops the selection
                    // and the row objects.
                    string selectedId = "";
                    if (grid.SelectedRows.Count > 0)
                    {
                        MobileSessionRecord selectedItem = grid.SelectedRows[0].Tag as MobileSessionRecord;
                        if (selectedItem != null) selectedId = selectedItem.Id ?? "";
                    }
                    string q = (search.Text ?? "").Trim();
                    int typeMode = typeFilter.SelectedIndex;
                    grid.Rows.Clear();
                    foreach (MobileSessionRecord item in ordered)
                    {
                        // The type filter compares the raw Type key without regard to case, so a
                        // record with a null or unknown Type appears only under "Alle".
                        if (typeMode == 1 && !string.Equals(item.Type, "training", StringComparison.OrdinalIgnoreCase)) continue;
                        if (typeMode == 2 && !string.Equals(item.Type, "wettkampf", StringComparison.OrdinalIgnoreCase)) continue;
                        if (typeMode == 3 && !string.Equals(item.Type, "meisterschaft", StringComparison.OrdinalIgnoreCase)) continue;
                        string disciplineText = SmxMobileDisciplineText(item);
                        // The searchable text also includes UserCode, which has no column; joining
                        // the fields with newlines keeps a query from matching across two fields,
                        // since the single-line search box cannot hold a newline.
                        string haystack = item.Date + "\n" + item.SenderName + "\n" + item.Type + "\n" + disciplineText + "\n" + item.OrganizationNameSnapshot + "\n" + item.UserCode;
                        // A blank query matches everything; otherwise this is a substring search
                        // that ignores case under the current culture.
                        if (!string.IsNullOrWhiteSpace(q) && haystack.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                        // A non-empty TrainingSyncDeviceId marks a training-sync row, whose total
                        // and percent may be withheld; other rows always show their numbers.
                        bool isTrainingRow = !string.IsNullOrEmpty(item.TrainingSyncDeviceId);
                        // A disqualified training row shows "DQ", one without an available total
                        // shows "–", and otherwise the total uses up to two decimals, so 95.50
                        // becomes "95.5" and 100 becomes "100".
                        string total = isTrainingRow && item.TrainingDisqualified ? "DQ" : (isTrainingRow && !item.TrainingTotalAvailable ? "–" : item.Total.ToString("0.##"));
                        // For training rows the percent is hidden if derived metrics or the
                        // percent are unavailable, the row is disqualified, or the total is
                        // missing; any one of these is enough.
                        string pct = isTrainingRow && (!item.DerivedMetricsAvailable || !item.TrainingPercentAvailable || item.TrainingDisqualified || !item.TrainingTotalAvailable) ? "–" : item.Percent.ToString("0.##");
                        int rowIndex = grid.Rows.Add(new object[] { item.Date, item.SenderName, SmxMobileTypeText(item.Type), disciplineText, item.OrganizationNameSnapshot, item.ShotCount, total, pct, item.Revision });
                        // The record travels in the row Tag, which is how refreshDetails and the
                        // selection restore find it again.
                        grid.Rows[rowIndex].Tag = item;
                        // The previous selection comes back by Id without regard to case; a record
                        // with an empty Id can never be reselected this way.
                        if (!string.IsNullOrWhiteSpace(selectedId) && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                        {
                            grid.Rows[rowIndex].Selected = true;
                        }
                    }
                    // Shows the visible count against all non-null records, for example
                    // "Angezeigt: 3 / 10".
                    hint.Text = W500Localization.ProgramText("Angezeigt: ") + grid.Rows.Count.ToString() + " / " + ordered.Count.ToString() + "   ·   " + W500Localization.ProgramText("Doppelklick oder Auswahl zeigt alle Details und Schusswerte.");
                    // If the earlier record was filtered out or nothing was selected, the first
                    // row is selected and made current so that keyboard navigation starts there;
                    // with no rows nothing is selected.
                    if(grid.Rows.Count > 0 && grid.SelectedRows.Count == 0)
                    {
                        grid.ClearSelection();
                        grid.Rows[0].Selected = true;
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                    }
                    // Called directly because the final selection may equal the one set during the
                    // rebuild, so SelectionChanged alone would not be certain to leave the details
                    // current, and with zero rows this is what clears them.
                    refreshDetails();
                };

                grid.SelectionChanged += delegate (object s, EventArgs ev) { refreshDetails(); };
                search.TextChanged += delegate (object s, EventArgs ev) { refreshGrid(); };
                typeFilter.SelectedIndexChanged += delegate (object s, EventArgs ev) { refreshGrid(); };
                resetFilterButton.Click += delegate (object s, EventArgs ev)
                {
                    // Clearing the text fires TextChanged and rebuilds the grid; setting index 0
                    // rebuilds again only if the type filter actually changed.
                    search.Text = "";
                    typeFilter.SelectedIndex = 0;
                    search.Focus();
                };
                // Passed 52, the same height given to the filter row in the root layout.
                W5209ResponsiveLayout.BindWrappedFlowHeight(filterRow, 52);
                form.Controls.Add(root);
                // The first fill is deferred with BeginInvoke until after Shown, so the grid gets
                // its sizing and rows once the dialog is on screen and queued messages have run.
                form.Shown += delegate (object s, EventArgs ev)
                {
                    form.BeginInvoke(new MethodInvoker(delegate ()
                    {
                        // Applies the fixed row and header heights and the Discipline fill mode
                        // again before the first rows are added.
                        ConfigureSmxMobileGrid(grid);
                        refreshGrid();
                        search.Focus();
                    }));
                };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Reapplies the grid's fixed sizing rules; it does nothing for a null or disposed grid and
        /// skips the fill setting when no "Discipline" column exists.
        /// </summary>
        private void ConfigureSmxMobileGrid(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.RowTemplate.Height = 30;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 38;
            if (grid.Columns["Discipline"] != null)
            {
                grid.Columns["Discipline"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
        }

        /// <summary>
        /// Maps the three stored type keys, matched without regard to case, to localized labels;
        /// any other value is returned as it is and null becomes "".
        /// </summary>
        private string SmxMobileTypeText(string value)
        {
            if (string.Equals(value, "training", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Training");
            if (string.Equals(value, "wettkampf", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Wettkampf");
            if (string.Equals(value, "meisterschaft", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Meisterschaft/Turnier");
            return value ?? "";
        }

        /// <summary>
        /// Combines code and name, dropping whichever is blank; code "A1" with name "Air" gives "A1
        /// – Air", but name "A1 Air" is returned alone because it already starts with the code.
        /// </summary>
        private string SmxMobileDisciplineText(MobileSessionRecord item)
        {
            if (item == null) return "";
            string code = (item.DisciplineCode ?? "").Trim();
            string name = (item.DisciplineName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code)) return name;
            if (string.IsNullOrWhiteSpace(name)) return code;
            if (name.StartsWith(code, StringComparison.CurrentCultureIgnoreCase)) return name;
            return code + " – " + name;
        }

        /// <summary>
        /// Builds multi-line details text: identity and time, type and event, status and origin,
        /// discipline and organization, then scoring, release and profile values, shot series, note
        /// and import origin. Optional lines are left out when their value is blank.
        /// </summary>
        private string BuildSmxMobileDetails(MobileSessionRecord item)
        {
            if (item == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(W500Localization.ProgramText("Schütze: ") + item.SenderName + (string.IsNullOrWhiteSpace(item.UserCode) ? "" : " (" + item.UserCode + ")"));
            sb.AppendLine(W500Localization.ProgramText("Datum/Zeit: ") + item.Date + " " + item.StartTime + (string.IsNullOrWhiteSpace(item.EndTime) ? "" : " – " + item.EndTime));
            sb.AppendLine(W500Localization.ProgramText("Art: ") + SmxMobileTypeText(item.Type) + (string.IsNullOrWhiteSpace(item.ChampionshipLevel) ? "" : " · " + W500Localization.ProgramText(item.ChampionshipLevel)));
            // Unlike SmxMobileTypeText, this compares case-sensitively, so the event line appears
            // only when Type is exactly lowercase "meisterschaft".
            if (item.Type == "meisterschaft")
            {
                // Event name, location, organizer and placement are joined even when empty, and
                // placement is written against the participant count, for example "3/25".
                sb.AppendLine(W500Localization.ProgramText("M / externe Veranstaltung: ") + item.EventName + " · " + item.EventLocation + " · " + item.EventOrganizer + " · " + item.Placement + "/" + item.ParticipantCount);
            }
            sb.AppendLine(W500Localization.ProgramText("Status: ") + item.RecordStatus + " · SMX: " + item.SmxExportId + " · " + W500Localization.ProgramText("Ursprung: ") + item.OriginRecordId + " · " + W500Localization.ProgramText("Eingabeart: ") + item.InputMode);
            sb.AppendLine(W500Localization.ProgramText("Disziplin: ") + W500Localization.ProfileNameText(SmxMobileDisciplineText(item)));
            // Append rather than AppendLine keeps an optional member number on the same line; the
            // AppendLine after it ends that line.
            sb.Append(W500Localization.ProgramText("Organisation: ") + item.OrganizationNameSnapshot);
            if (!string.IsNullOrWhiteSpace(item.MemberNumberSnapshot)) sb.Append(" · " + W500Localization.ProgramText("Mitgliedsnummer: ") + item.MemberNumberSnapshot);
            sb.AppendLine();
            // Training-sync records get location, club and a scoring line whose parts can be
            // withheld, followed by at most one notice on why the result may not be comparable.
            if (!string.IsNullOrEmpty(item.TrainingSyncDeviceId))
            {
                sb.AppendLine(WPMTrainingText.T("Location") + ": " + item.TrainingLocation);
                sb.AppendLine(WPMTrainingText.T("Club") + ": " + item.TrainingClub);
                string scoreText = item.TrainingDisqualified ? "DQ" : (item.TrainingTotalAvailable ? item.Total.ToString("0.##") + " " + item.ScoreUnit : "–");
                // The maximum and percent are added only when derived metrics and a total exist
                // and the record is not disqualified, giving for example "95.5 unit / 100 · 95.5
                // %"; the percent part also needs TrainingPercentAvailable.
                string maxText = item.DerivedMetricsAvailable && item.TrainingTotalAvailable && !item.TrainingDisqualified ? " / " + item.MaxScore.ToString("0.##") + (item.TrainingPercentAvailable ? " · " + item.Percent.ToString("0.##") + " %" : "") : "";
                sb.AppendLine(W500Localization.ProgramText("Wertung: ") + scoreText + maxText + " · " + item.ShotCount.ToString() + " " + W500Localization.ProgramText("Schüsse"));
                // A disqualified record or one without a total gets the exclusion notice;
                // otherwise a non-comparable result, or a blank or "unknown" unit or direction,
                // gets the unknown-scoring notice.
                if (item.TrainingDisqualified || !item.TrainingTotalAvailable)
                {
                    sb.AppendLine(WPMTrainingText.T("Excluded"));
                }
                else if (!item.TrainingResultComparable || string.IsNullOrWhiteSpace(item.ScoreUnit) || item.ScoreUnit == "unknown" || string.IsNullOrWhiteSpace(item.ScoreDirection) || item.ScoreDirection == "unknown")
                {
                    sb.AppendLine(WPMTrainingText.T("UnknownScoring"));
                }
            }
            else
            {
                // Other records always print total, maximum, percent and shot count, with no
                // availability checks.
                sb.AppendLine(W500Localization.ProgramText("Wertung: ") + item.Total.ToString("0.##") + " / " + item.MaxScore.ToString("0.##") + " · " + item.Percent.ToString("0.##") + " % · " + item.ShotCount.ToString() + " " + W500Localization.ProgramText("Schüsse"));
            }
            sb.AppendLine(W500Localization.ProgramText("Freigabestufe: ") + W500Localization.ProgramText(item.ReleaseLevel) + " · " + W500Localization.ProgramText("Revision: ") + item.Revision.ToString() + " · UUID: " + item.Id);
            if (!string.IsNullOrWhiteSpace(item.Distance)) sb.AppendLine(W500Localization.ProgramText("Entfernung: ") + W500Localization.ProfileText(item.Distance));
            if (!string.IsNullOrWhiteSpace(item.Position)) sb.AppendLine(W500Localization.ProgramText("Anschlag: ") + W500Localization.ProfileValueText(item.Position));
            if (!string.IsNullOrWhiteSpace(item.Caliber)) sb.AppendLine(W500Localization.ProgramText("Kaliber: ") + W500Localization.ProfileValueText(item.Caliber));
            if (!string.IsNullOrWhiteSpace(item.TimeRule)) sb.AppendLine(W500Localization.ProgramText("Zeitregel: ") + W500Localization.ProfileValueText(item.TimeRule));
            if (item.ShotSeries != null && item.ShotSeries.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(W500Localization.ProgramText("Schusswerte:"));
                foreach (MobileShotSeries row in item.ShotSeries)
                {
                    // Each series prints its values and its stored total, for example values 9.5,
                    // 10 and 8 with total 27.5 give "Serie 1: 9.5 | 10 | 8 = 27.5"; the total is
                    // not recomputed from the values.
                    sb.AppendLine(W500Localization.ProgramText("Serie ") + row.Number.ToString() + ": " + string.Join(" | ", row.Values.Select(delegate (decimal x) { return x.ToString("0.##"); }).ToArray()) + " = " + row.Total.ToString("0.##"));
                }
            }
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                sb.AppendLine();
                sb.AppendLine(W500Localization.ProgramText("Bemerkung: ") + item.Note);
            }
            sb.AppendLine();
            // Import time uses a fixed day.month.year hours:minutes:seconds pattern.
            sb.AppendLine(W500Localization.ProgramText("Importiert: ") + item.ImportedAt.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine(W500Localization.ProgramText("Quelldatei: ") + item.SourceFile);
            return sb.ToString();
        }

        /// <summary>
        /// These JSON readers return a default when the node is null or Get returns null for the
        /// member: "" for strings, 0 for numbers and the given fallback for bools, which the node's
        /// own AsBool also receives.
        /// </summary>
        private string SmxString(SmxJsonNode node, string name) { SmxJsonNode x = node == null ? null : node.Get(name); return x == null ? "" : x.AsString(); }
        private int SmxInt(SmxJsonNode node, string name) { SmxJsonNode x = node == null ? null : node.Get(name); return x == null ? 0 : x.AsInt(); }
        private decimal SmxDecimal(SmxJsonNode node, string name) { SmxJsonNode x = node == null ? null : node.Get(name); return x == null ? 0M : x.AsDecimal(); }
        private bool SmxBool(SmxJsonNode node, string name, bool fallback) { SmxJsonNode x = node == null ? null : node.Get(name); return x == null ? fallback : x.AsBool(fallback); }
        /// <summary>
        /// A value with content is returned trimmed; otherwise the fallback is returned as given,
        /// with null turned into "".
        /// </summary>
        private string SmxPrefer(string value, string fallback) { return !string.IsNullOrWhiteSpace(value) ? value.Trim() : (fallback ?? ""); }
        /// <summary>
        /// Parses with invariant culture and RoundtripKind, so a trailing "Z" yields a UTC value;
        /// null, empty or unparsable text returns the fallback.
        /// </summary>
        private DateTime SmxDate(string value, DateTime fallback) { DateTime d; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d : fallback; }
        /// <summary>
        /// Returns the UTF-8 SHA-256 digest as 64 lowercase hex characters, treating null input the
        /// same as empty text.
        /// </summary>
        private string SmxSha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Opens the club directory editor over the data object current at entry, giving it a
        /// loader for a fresh staged snapshot and a committer that writes an import plan and
        /// returns a receipt text.
        /// </summary>
        private void ShowClubDirectory()
        {
            AppData editorData = data;
            // Declared before the committer so that the closure can capture it; it is assigned the
            // dialog before the dialog is shown, so commits made from the dialog can lock it.
            W31ClubDirectoryForm form = null;
            Func<AppData> loader = delegate () { return W2510ClubCommit.LoadSnapshot(editorData, dataDirectory, delegate (AppData stagedData) { VerifyW2510ClubImportEditor(stagedData); }); };
            Func<W2510ClubImportPlan, string> committer = delegate (W2510ClubImportPlan plan)
            {
                try
                {
                    // Commit and the prepared sections are applied to editorData first; the
                    // follow-up adoption gets EditorCopy when editorData is still the current data
                    // object and OtherEditorCopy if data was replaced meanwhile.
                    W2510ClubCommitResult result = W2510ClubCommit.Commit(plan, editorData, dataDirectory, delegate (AppData stagedData) { VerifyW2510ClubImportEditor(stagedData); });
                    W2510ClubCommit.AdoptPreparedClubSections(editorData, result.EditorCopy);
                    string tail = AdoptW2510ClubImport(result, ReferenceEquals(editorData, data) ? result.EditorCopy : result.OtherEditorCopy);
                    // A write block or any message from the adoption step stops further editing in
                    // the dialog, while the receipt is still returned.
                    if(result.WriteBlocked || tail.Length > 0)
                    {
                        form.BlockFurtherEditing();
                    }
                    // The receipt and any adoption message are separated by a blank line.
                    return result.Receipt + (tail.Length == 0 ? "" : "\r\n\r\n" + tail);
                }
                catch(W2510ClubCommitException ex)
                {
                    // A commit failure that blocks writes locks writing for the application and
                    // the dialog before the exception is rethrown, so the dialog still sees the
                    // failure.
                    if(ex.WriteBlocked)
                    {
                        BlockW2510ClubWrites(ex.Message);
                        form.BlockFurtherEditing();
                    }
                    throw;
                }
            };
            // The editor opens read-only when the application is in read-only mode or writes are
            // blocked, and its save callback always saves the captured editorData.
            using (W31ClubDirectoryForm dialog = new W31ClubDirectoryForm(editorData, delegate () { SaveDataEditorState(editorData); }, readOnlyMode || dataWriteBlocked, loader, committer))
            {
                form = dialog;
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// Uses the first active directory record whose name matches without regard to case, with
        /// null names treated as ""; missing data or no match passes null to ImageFromRecord.
        /// </summary>
        private Image GetClubDirectoryLogo(string clubName)
        {
            return W31ClubDirectoryTools.ImageFromRecord(data == null || data.ClubDirectory == null
                ? null
                : data.ClubDirectory.Where(delegate(ClubDirectoryRecord x) { return x != null && x.Active && string.Equals(x.Name ?? "", clubName ?? "", StringComparison.OrdinalIgnoreCase); }).FirstOrDefault());
        }

        /// <summary>
        /// Draws the image as large as fits inside the bounds while keeping its aspect ratio,
        /// centred, and skips null input or empty bounds.
        /// </summary>
        private void DrawClubDirectoryLogo(Graphics graphics, Image image, RectangleF bounds)
        {
            if (graphics == null || image == null || bounds.Width <= 0F || bounds.Height <= 0F)
            {
                return;
            }
            // The smaller ratio decides the scale; a 200×100 image in 50×50 bounds scales by 0.25
            // to 50×25 and is offset 12.5 pixels down.
            float scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
            float width = image.Width * scale;
            float height = image.Height * scale;
            RectangleF target = new RectangleF(bounds.Left + (bounds.Width - width) / 2F, bounds.Top + (bounds.Height - height) / 2F, width, height);
            graphics.DrawImage(image, target);
        }

        /// <summary>
        /// Null becomes "DE"; other input is trimmed and upper-cased and must equal an entry of
        /// DocumentLanguageCodes exactly, otherwise "DE" is returned, so " en " gives "EN" when
        /// that code is listed.
        /// </summary>
        private static string NormalizeDocumentLanguage(string code)
        {
            string normalized = (code ?? "DE").Trim().ToUpperInvariant();
            foreach (string candidate in DocumentLanguageCodes)
            {
                if (string.Equals(candidate, normalized, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return "DE";
        }

        /// <summary>
        /// Gives the language's own name for the normalized code; a listed code without a case
        /// here, like any unknown code, falls back to "Deutsch".
        /// </summary>
        private static string DocumentLanguageName(string code)
        {
            switch (NormalizeDocumentLanguage(code))
            {
                case "RU": return "Русский";
                case "EN": return "English";
                case "NL": return "Nederlands";
                case "FR": return "Français";
                case "ES": return "Español";
                case "PT": return "Português";
                case "EL": return "Ελληνικά";
                default: return "Deutsch";
            }
        }

        private static string ExternalDocumentVisibleFileName(string path, string languageCode)
        {
            // Returns only the file-name part of the path; a null path yields null from
            // GetFileName and so "W-Dokument.pdf".
            return Path.GetFileName(path) ?? "W-Dokument.pdf";
        }

        private static string ExternalDocumentLanguageFromPath(string path)
        {
            // Takes the language from the name of the file's parent folder, so a file inside a
            // folder named "EN" gives "EN"; a path without a parent folder or with a non-matching
            // folder name gives "DE".
            return NormalizeDocumentLanguage(Path.GetFileName(Path.GetDirectoryName(path)));
        }
    }

}
