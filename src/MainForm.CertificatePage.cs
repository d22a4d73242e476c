/*
 * Builds the tab page for automatically generated certificates of placed shooters. It fills a
 * checkbox grid from BuildRanking, with places 1 to 3 pre-ticked, and adds shortcut controls that
 * rewrite those ticks by place range. Below the grid are the certificate details: type, location,
 * date, signer, two logo paths and the body text. The page works on its own copy of the placement
 * text rules, which it hands to the save, reset, preview and print actions. Preview and print both
 * go through collectItems, which turns every ticked row into a CertificatePrintItem carrying that
 * row's RankedRow from the grid row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates every control and wires all handlers in one pass; the lambdas capture the local
        /// controls, so all page state lives in this closure. The owner form is used as the parent
        /// for dialogs and previews, and the back button closes it.
        /// </summary>
        private TabPage BuildAutomaticCertificatePage(Form owner)
        {
            TabPage page = new TabPage("W-10-01-00 Platzierte automatisch");
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(12)
            };
            // Rows of the outer layout, top to bottom: a fixed 58 px info line, the grid taking
            // all remaining height, the auto-sized selection controls, a fixed 220 px details
            // block and a 70 px button bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            // Falls back to a localized placeholder when no competition is loaded or its name is
            // blank, so the label never shows an empty name.
            string competitionName = current == null || string.IsNullOrWhiteSpace(current.Name) ? W500Localization.ProgramText("Kein Wettkampf gewählt") : current.Name;
            Label infoLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Text = W500Localization.ProgramText("Wettkampf: ") + competitionName + W500Localization.ProgramText("\r\nDie Platzierungen, Namen, Vereine, Wertungsklassen und Ergebnisse werden direkt aus der Rangliste übernommen."),
                Tag = "NO_LOCALIZE"
            };
            layout.Controls.Add(infoLabel, 0, 0);

            // Users cannot add or delete rows because every row must carry a RankedRow in its Tag
            // for selection and printing to work.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(148, 163, 184),
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };
            grid.BorderStyle = BorderStyle.None;
            grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 41, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            // The Print checkbox column is added first, so it has column index 0, which the
            // CellValueChanged handler relies on.
            DataGridViewCheckBoxColumn printColumn = new DataGridViewCheckBoxColumn { Name = "Print", HeaderText = "Drucken", FillWeight = 42F, MinimumWidth = 62 };
            grid.Columns.Add(printColumn);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Place", HeaderText = "Platz", ReadOnly = true, FillWeight = 40F, MinimumWidth = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Schütze", ReadOnly = true, FillWeight = 115F, MinimumWidth = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Club", HeaderText = "Verein", ReadOnly = true, FillWeight = 100F, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ValueClass", HeaderText = "Wertungsklasse", ReadOnly = true, FillWeight = 95F, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Result", HeaderText = "Ergebnis", ReadOnly = true, FillWeight = 60F, MinimumWidth = 80 });

            // A ranking is built once per page construction, so the grid does not follow later
            // ranking changes until the page is rebuilt.
            List<RankedRow> ranking = BuildRanking();
            foreach (RankedRow row in ranking)
            {
                // Places 1 to 3 start ticked; the total is formatted with up to two decimals in
                // the current culture, so 98.5 shows as "98.5" or "98,5" and 100 shows as "100".
                int newRowIndex = grid.Rows.Add(new object[] { row.Place <= 3, row.Place, row.Name, row.Club, row.ValueClass, row.Total.ToString("0.##") });
                // The source RankedRow goes into the Tag so that selection predicates and print
                // collection read the typed data rather than the displayed cell text.
                grid.Rows[newRowIndex].Tag = row;
            }

            // SSW-KORR-494-F3: Der DataGridView-Rahmen darf das gemeinsame Paneel nicht weiten oder mittig einsetzen.
            W2309FixedInsetPanel gridHost = new W2309FixedInsetPanel(1, 3, 1, 1, true);
            gridHost.FixMargin(new Padding(3), 4);
            gridHost.AddContent(grid);
            layout.Controls.Add(gridHost, 0, 1);

            W10ButtonLiftTableLayoutPanel certificateControlsPanel = new W10ButtonLiftTableLayoutPanel(5)
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 4, 0, 0)
            };
            certificateControlsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            certificateControlsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            W10StationaryFlowLayoutPanel row1 = new W10StationaryFlowLayoutPanel(5)
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false,
                Padding = new Padding(0, 2, 0, 0)
            };

            Label lblPlaceFrom = new Label { AutoSize = true, Text = "Plätze je Wertungsklasse:", Margin = new Padding(0, 9, 8, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            Label lblPlaceFrom2 = new Label { AutoSize = true, Text = "von", Margin = new Padding(0, 9, 5, 0) };
            // Both spinners share the range 1 to 999 and default to 1..3, matching the initial
            // ticks; changing them alone does not reselect anything until Enter or a button is
            // used.
            NumericUpDown numPlaceFrom = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            Label lblPlaceTo = new Label { AutoSize = true, Text = "bis", Margin = new Padding(0, 9, 5, 0) };
            NumericUpDown numPlaceTo = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 3, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            Button btnPlaceRange = MakeButton("Bereich auswählen", null, true);
            Button btnPlaceAll = MakeButton("Alle Platzierungen", null, false);
            Button btnPlaceNone = MakeButton("Auswahl aufheben", null, false);
            SetCertificateNumber(lblPlaceFrom, "W-10-01-10"); SetCertificateNumber(lblPlaceFrom2, "W-10-01-11"); SetCertificateNumber(lblPlaceTo, "W-10-01-12");
            SetCertificateNumber(btnPlaceRange, "W-10-01-20"); SetCertificateNumber(btnPlaceAll, "W-10-01-21"); SetCertificateNumber(btnPlaceNone, "W-10-01-22");

            row1.Controls.Add(lblPlaceFrom); row1.Controls.Add(lblPlaceFrom2); row1.Controls.Add(numPlaceFrom);
            row1.Controls.Add(lblPlaceTo); row1.Controls.Add(numPlaceTo);
            row1.Controls.Add(btnPlaceRange); row1.Controls.Add(btnPlaceAll); row1.Controls.Add(btnPlaceNone);
            row1.KeepAtOriginalVerticalPosition(lblPlaceFrom, lblPlaceFrom2, numPlaceFrom, lblPlaceTo, numPlaceTo);

            // Settings are created with defaults when absent and normalized before the text rules
            // are read from them.
            if (data.Settings == null) { data.Settings = StandSettings.CreateDefaults(); }
            data.Settings.Normalize();
            // Each rule is cloned into a new object, so edits made through the rules dialog change
            // only this page's list until Save Texts passes it on.
            List<CertificateTextRule> placementTextRules = data.Settings.CertificateTextRules.Select(x => new CertificateTextRule { FromPlace = x.FromPlace, ToPlace = x.ToPlace, Text = x.Text }).ToList();

            W10StationaryFlowLayoutPanel row2 = new W10StationaryFlowLayoutPanel(5)
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false,
                Padding = new Padding(0, 1, 0, 0)
            };

            Button btnTop3 = MakeButton("Platz 1–3", null, false);
            Button btnWinnerOnly = MakeButton("Nur Sieger", null, false);
            Button btnCustomPlaces = MakeButton("Individuelle Platztexte 1–x", null, false);
            SetCertificateNumber(btnTop3, "W-10-01-30"); SetCertificateNumber(btnWinnerOnly, "W-10-01-31"); SetCertificateNumber(btnCustomPlaces, "W-10-01-32");
            Label lblCustomPlacementCount = new Label { AutoSize = true, Text = "Keine individuellen Platztexte", Margin = new Padding(10, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            Label lblSelectionHint = new Label { AutoSize = true, Text = "Der Bereich gilt in jeder Wertungsklasse separat.", Margin = new Padding(14, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            Label lblSelectionCount = new Label { AutoSize = true, Margin = new Padding(18, 9, 0, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };

            // SSW-KORR-495-F1: Die Platz-Shortcuts stehen jetzt links neben den Statusinformationen.
            row2.Controls.Add(btnTop3);
            row2.Controls.Add(btnWinnerOnly);
            row2.Controls.Add(btnCustomPlaces);
            row2.Controls.Add(lblCustomPlacementCount);
            row2.Controls.Add(lblSelectionHint);
            row2.Controls.Add(lblSelectionCount);
            row2.KeepAtOriginalVerticalPosition(lblCustomPlacementCount, lblSelectionHint, lblSelectionCount);

            certificateControlsPanel.Controls.Add(row1, 0, 0);
            certificateControlsPanel.Controls.Add(row2, 0, 1);
            layout.Controls.Add(certificateControlsPanel, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(row1, 52);
            W5209ResponsiveLayout.BindWrappedFlowHeight(row2, 52);

            // Recounts the ticked rows by scanning the whole grid; null cell values count as
            // unticked.
            Action updateSelectionCount = () =>
            {
                int count = 0;
                foreach (DataGridViewRow gridRow in grid.Rows)
                {
                    object value = gridRow.Cells["Print"].Value;
                    if (value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture)) { count++; }
                }
                lblSelectionCount.Text = count + W500Localization.ProgramText(" Urkunde(n) ausgewählt");
            };

            // Overwrites the Print tick of every row with the predicate result; rows without a
            // RankedRow tag become unticked.
            Action<Func<RankedRow, bool>> applySelection = predicate =>
            {
                // Ends any pending checkbox edit first, so an in-progress edit cannot override the
                // values written below.
                grid.EndEdit();
                foreach (DataGridViewRow gridRow in grid.Rows)
                {
                    RankedRow row = gridRow.Tag as RankedRow;
                    gridRow.Cells["Print"].Value = row != null && predicate(row);
                }
                updateSelectionCount();
            };

            // Reads both spinners and swaps them when they are reversed, also writing the swapped
            // values back; for example, from 5 to 2 becomes 2..5. The predicate looks only at
            // Place, so it ticks every row with a matching place regardless of its value class.
            Action applyRangeSelection = () =>
            {
                int fromPlace = (int)numPlaceFrom.Value;
                int toPlace = (int)numPlaceTo.Value;
                if (fromPlace > toPlace)
                {
                    int switchTemp = fromPlace;
                    fromPlace = toPlace;
                    toPlace = switchTemp;
                    numPlaceFrom.Value = fromPlace;
                    numPlaceTo.Value = toPlace;
                }
                applySelection(r => r.Place >= fromPlace && r.Place <= toPlace);
            };

            btnPlaceRange.Click += (s, e) => applyRangeSelection();
            // Enter in either spinner applies the range, and SuppressKeyPress stops the key from
            // being handled further.
            numPlaceFrom.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { applyRangeSelection(); e.SuppressKeyPress = true; } };
            numPlaceTo.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { applyRangeSelection(); e.SuppressKeyPress = true; } };
            // The top-three and winner shortcuts set the spinners first, so the visible range
            // always matches the applied selection.
            btnTop3.Click += (s, e) => { numPlaceFrom.Value = 1; numPlaceTo.Value = 3; applyRangeSelection(); };
            btnWinnerOnly.Click += (s, e) => { numPlaceFrom.Value = 1; numPlaceTo.Value = 1; applyRangeSelection(); };
            // The count label is refreshed only when the rules dialog reports success; the same
            // text is built again at startup below.
            btnCustomPlaces.Click += (s, e) => { if (EditCertificateTextRules(owner, placementTextRules)) { lblCustomPlacementCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt"); } };
            btnPlaceAll.Click += (s, e) => applySelection(r => true);
            btnPlaceNone.Click += (s, e) => applySelection(r => false);
            // Commits a checkbox click immediately, so CellValueChanged fires at once instead of
            // only after the cell loses focus, which keeps the count label current.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) { grid.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
            // Recounts only for changes in the Print column (index 0) and ignores the header row
            // index -1.
            grid.CellValueChanged += (sender, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 0) { updateSelectionCount(); } };
            updateSelectionCount();
            lblCustomPlacementCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt");

            TableLayoutPanel details = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(8),
                BackColor = Color.FromArgb(248, 250, 252)
            };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            details.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            details.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            details.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            ComboBox cboType = NewCombo();
            cboType.Items.AddRange(new object[] { "Siegerurkunde", "Urkunde", "Teilnahmebescheinigung" });
            // The selection is set before the SelectedIndexChanged handler is attached, so this
            // initial choice neither reloads the body nor changes the ticks; the body is loaded
            // directly with the Siegerurkunde text instead.
            cboType.SelectedIndex = 0;
            TextBox txtLoc = NewText(); txtLoc.Text = current == null ? "" : current.Location;
            // The date shows as a two-digit day and month with a four-digit year, separated by
            // dots, taken from the competition or from today when none is loaded.
            TextBox txtDate = NewText(); txtDate.Text = current == null ? DateTime.Today.ToString("dd.MM.yyyy") : current.Date.ToString("dd.MM.yyyy");
            // A director value that IsDirectorPlaceholder accepts is replaced by a localized input
            // prompt; with no competition the field is empty.
            TextBox txtSigner = NewText(); txtSigner.Text = current == null ? "" : (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director);
            TextBox txtLeftImage = NewText();
            TextBox txtRightImage = NewText();
            // Logo paths are loaded into the boxes before the persistence handlers are attached to
            // them.
            LoadCertificateLogoPaths(txtLeftImage, txtRightImage);
            AttachCertificateLogoPersistence(txtLeftImage, txtRightImage);
            // SSW-KORR-495-F1: Urkundentext wird bei Art-Wechsel synchron aus den gespeicherten Textregeln nachgeladen.
            TextBox txtBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = GetSavedCertificateBodyText("Siegerurkunde") };
            // Switching the type reloads the saved body text for the canonical type name. A
            // participation certificate ticks every row and a winner certificate ticks places 1 to
            // 3; the plain certificate type leaves the current ticks unchanged.
            cboType.SelectedIndexChanged += (s, e) =>
            {
                string certType = W500Localization.Canonical(cboType.Text);
                txtBody.Text = GetSavedCertificateBodyText(certType);
                if (string.Equals(certType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase))
                {
                    applySelection(r => true);
                }
                else if (string.Equals(certType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase))
                {
                    applySelection(r => r.Place <= 3);
                }
            };

            // Details grid rows 0 and 1 hold two label/field pairs each, row 2 holds the two logo
            // pickers, and row 3 holds the body text spanning the three right-hand columns.
            AddRowFourColumns(details, 0, "W-10-01-40 Dokumentart", cboType, "W-10-01-41 Ort", txtLoc);
            AddRowFourColumns(details, 1, "W-10-01-42 Datum", txtDate, "W-10-01-43 Unterzeichner", txtSigner);
            details.Controls.Add(NewRightLabel("W-10-01-44 Grafik links"), 0, 2);
            details.Controls.Add(BuildImagePicker(txtLeftImage, owner, CertificateLeftLogoEditable, "W-10-01-45", true), 1, 2);
            details.Controls.Add(NewRightLabel("W-10-01-46 Grafik rechts"), 2, 2);
            details.Controls.Add(BuildImagePicker(txtRightImage, owner, CertificateRightLogoEditable, "W-10-01-47", false), 3, 2);
            details.Controls.Add(NewRightLabel("W-10-01-48 Urkundentext"), 0, 3);
            W2309FixedInsetPanel bodyHost = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            bodyHost.Margin = new Padding(3);
            bodyHost.AddContent(txtBody);
            details.Controls.Add(bodyHost, 1, 3);
            details.SetColumnSpan(bodyHost, 3);

            layout.Controls.Add(details, 0, 3);

            // Collects one print item per ticked row that has a RankedRow tag, in grid order. The
            // club fields come from the competition's host club, while ParticipantClub is the
            // shooter's own club.
            Func<List<CertificatePrintItem>> collectItems = () =>
            {
                grid.EndEdit();
                List<CertificatePrintItem> items = new List<CertificatePrintItem>();
                // Places are printed for every type except the participation certificate, which
                // gets an empty Place.
                bool printPlacement = !string.Equals(W500Localization.Canonical(cboType.Text), "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase);
                // The discipline text is read once per collection and shared by all items.
                string certificateDiscipline = GetCurrentCertificateDisciplineText();
                foreach (DataGridViewRow gridRow in grid.Rows)
                {
                    object value = gridRow.Cells["Print"].Value;
                    if (value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture))
                    {
                        RankedRow row = gridRow.Tag as RankedRow;
                        if (row == null) { continue; }
                        items.Add(new CertificatePrintItem
                        {
                            Recipient = row.Name,
                            Club = current == null ? "" : current.HostClub,
                            ClubLocation = current == null ? "" : GetClubLocation(current.HostClub),
                            ParticipantClub = row.Club,
                            Competition = current == null ? "" : current.Name,
                            Discipline = certificateDiscipline,
                            ValueClass = row.ValueClass,
                            Result = row.Total.ToString("0.##") + " Ringe",
                            Place = printPlacement ? row.Place.ToString(CultureInfo.InvariantCulture) : "",
                            Location = txtLoc.Text.Trim(),
                            DateText = txtDate.Text.Trim(),
                            BodyText = ResolveCertificateBodyText(row.Place, txtBody.Text, placementTextRules)
                        });
                    }
                }
                return items;
            };

            // The bar flows right to left, so the first button added sits furthest right; the flow
            // break after the reset button moves the back button onto a new line.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 6, 0, 0) };
            Button backButton = MakeButton("← Zurück", null, false);
            Button printSelection = MakeButton("Auswahl drucken / PDF", null, true);
            Button previewSelection = MakeButton("Auswahl als Vorschau", null, false);
            Button saveTexts = MakeButton("Texte speichern", null, true);
            Button resetTexts = MakeButton("Standardtexte wiederherstellen", null, false);
            SetCertificateNumber(backButton, "W-10-01-90"); SetCertificateNumber(printSelection, "W-10-01-83"); SetCertificateNumber(previewSelection, "W-10-01-82");
            SetCertificateNumber(saveTexts, "W-10-01-81"); SetCertificateNumber(resetTexts, "W-10-01-80");

            backButton.Click += (s, e) => owner.Close();
            // SSW-KORR-493-Z5: Speichert den vom Wettkampfleiter ausgefüllten Urkundentext dauerhaft.
            saveTexts.Click += (s, e) =>
            {
                // In read-only mode nothing is saved and only a notice is shown.
                if (readOnlyMode)
                {
                    W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Saves the displayed type name, the current body text and the page's rule copy
                // together.
                SaveCertificateTextSettings(cboType.Text, txtBody.Text, placementTextRules);
                W500Localization.ShowMessage("Die individuellen Urkundentexte wurden dauerhaft gespeichert.", "Urkundentexte gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // SSW-KORR-493-Z5: Gibt auf Wunsch wieder die Voreinstellungen des gewählten Urkundentyps aus.
            resetTexts.Click += (s, e) =>
            {
                if (readOnlyMode)
                {
                    W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // After resetting the stored settings for the selected type, the page's rule copy
                // is cleared and the body is reloaded, so the screen matches the restored
                // defaults.
                ResetCertificateTextSettings(cboType.Text, true);
                placementTextRules.Clear();
                txtBody.Text = GetSavedCertificateBodyText(W500Localization.Canonical(cboType.Text));
                lblCustomPlacementCount.Text = W500Localization.ProgramText("Keine individuellen Platztexte");
                W500Localization.ShowMessage("Die Standardtexte wurden wiederhergestellt.", "Standardtexte", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            previewSelection.Click += (s, e) =>
            {
                // Preview and print share the same collection and empty-selection check, so
                // neither opens with zero certificates.
                List<CertificatePrintItem> items = collectItems();
                if (items.Count == 0)
                {
                    W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The signer is blanked when IsDirectorPlaceholder accepts the text; otherwise it
                // is trimmed.
                string signer = IsDirectorPlaceholder(txtSigner.Text) ? "" : txtSigner.Text.Trim();
                // The document is disposed once the preview dialog returns; the raw body text is
                // passed alongside the per-item resolved texts.
                using (PrintDocument doc = CreateCertificateDocument(items, cboType.Text, txtLeftImage.Text, txtRightImage.Text, signer, txtBody.Text))
                {
                    ShowPrintPreviewWithConfiguredPrinter(doc, owner, 1180, 860);
                }
            };
            printSelection.Click += (s, e) =>
            {
                List<CertificatePrintItem> items = collectItems();
                if (items.Count == 0)
                {
                    W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string signer = IsDirectorPlaceholder(txtSigner.Text) ? "" : txtSigner.Text.Trim();
                // As with preview, the document lives only for the duration of the print call.
                using (PrintDocument doc = CreateCertificateDocument(items, cboType.Text, txtLeftImage.Text, txtRightImage.Text, signer, txtBody.Text))
                {
                    // SSW-KORR-480-F1: Urkundenausgabe konsequent ueber Protokolldrucker.
                    PrintWithConfiguredPrinter(doc, owner);
                }
            };

            buttons.Controls.Add(printSelection);
            buttons.Controls.Add(previewSelection);
            buttons.Controls.Add(saveTexts);
            buttons.Controls.Add(resetTexts);
            buttons.SetFlowBreak(resetTexts, true);
            buttons.Controls.Add(backButton);
            layout.Controls.Add(buttons, 0, 4);
            // The button bar's height is bound the same way as the two selection rows, with 70 as
            // its base.
            W5209ResponsiveLayout.BindWrappedFlowHeight(buttons, 70);

            // With an empty ranking the grid stays empty, so any selection yields no items and
            // preview and print only show the no-selection message.
            if (ranking.Count == 0) { infoLabel.Text += W500Localization.ProgramText("\r\nFür den aktuellen Wettkampf sind noch keine Ranglistendaten vorhanden."); }
            page.Controls.Add(layout);
            return page;
        }
    }
}
