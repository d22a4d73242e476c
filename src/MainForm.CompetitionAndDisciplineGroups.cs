/*
 * Builds the two top form sections, W-01 (competition header data) and W-02 (event type,
 * federation, discipline and scoring), as nested TableLayoutPanels, and stores the editing
 * controls in MainForm fields. Each control is wired to form-wide handlers such as HistoryChanged,
 * VenueOrWeaponChanged, RefreshDisciplineChoices and ApplySelectedProfile, and passed to
 * RegisterEdit. Federation, weapon and discipline handlers share the
 * profileSnapshotRefreshRequested flag. They set it only for user actions and never while
 * isLoadingControls is true. The discipline section also owns a floating detail overlay, which a
 * five-second timer closes unless the cursor is over it. KeepW0102WithoutInternalScrollbar runs on
 * every layout pass of the discipline table to keep its row and frame heights in step.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills a nine-row form table. Row 0 holds the saved-competition picker, rows 1 to 3 hold
        /// name, date and host, row 4 holds guest clubs, rows 5 to 7 hold venue mode, location and
        /// director, and row 8 holds a hint spanning both columns. The finished group box is
        /// returned for the caller to place.
        /// </summary>
        private GroupBox BuildCompetitionGroup()
        {
            GroupBox g = MakeGroup("W-01  Wettkampf öffnen und Grunddaten erfassen");
            TableLayoutPanel t = MakeFormTable(9);
            g.Controls.Add(t);


            // The combo takes all remaining width (Percent 100), while the manage button's column
            // auto-sizes to its own text.
            TableLayoutPanel pnlCompetitionPicker = new TableLayoutPanel();
            pnlCompetitionPicker.Dock = DockStyle.Fill;
            pnlCompetitionPicker.ColumnCount = 2;
            pnlCompetitionPicker.RowCount = 1;
            pnlCompetitionPicker.Margin = new Padding(0);
            pnlCompetitionPicker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pnlCompetitionPicker.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // cmbHistory is not in the RegisterEdit list below, so it is handled apart from the
            // editable fields; its selection is routed to HistoryChanged.
            cmbHistory = NewCombo();
            Button btnCompetitionManager = MakeButton("W-01.21 Verwalten ...", delegate(object sender, EventArgs e)
            {
                ShowCompetitionManagementDialog();
            }, false);
            pnlCompetitionPicker.Controls.Add(cmbHistory, 0, 0);
            pnlCompetitionPicker.Controls.Add(btnCompetitionManager, 1, 0);
            t.Controls.Add(NewRightLabel("W-01.20", "Gespeicherter Wettkampf"), 0, 0);
            // RowStyles[0] must already exist here, so this depends on MakeFormTable having
            // created the row styles; the picker row is then raised to 60 pixels.
            t.RowStyles[0].Height = 60;
            t.Controls.Add(pnlCompetitionPicker, 1, 0);
            SetFieldHelp(cmbHistory, "Gespeicherter Wettkampf");
            cmbHistory.SelectedIndexChanged += new EventHandler(HistoryChanged);

            // Both delete controls are created hidden and are not added to any container in this
            // method. The delete button's click is still routed to DeleteSelectedCompetition.
            chkDeleteCompetition = new CheckBox();
            chkDeleteCompetition.Visible = false;
            btnDeleteCompetition = MakeButton("Wettkampf löschen", delegate(object sender, EventArgs e)
            {
                DeleteSelectedCompetition();
            }, false);
            btnDeleteCompetition.Visible = false;

            txtCompetitionName = NewText();
            AddRow(t, 1, "W-01.30", "Bezeichnung", txtCompetitionName);
            dtCompetition = new DateTimePicker();
            dtCompetition.Dock = DockStyle.Fill;
            dtCompetition.Format = DateTimePickerFormat.Short;
            AddRow(t, 2, "W-01.40", "Datum", dtCompetition);
            cmbHostClub = NewComboEditable();
            AddRow(t, 3, "W-01.50", "Gastgeber", cmbHostClub);
            // Enabled state is computed once at build time from HostClubEditable and readOnlyMode;
            // both must be true/false respectively for the host to be editable.
            cmbHostClub.Enabled = HostClubEditable && !readOnlyMode;
            lblGuestClubs = NewRightLabel("W-01.60", "Gastvereine");
            // Three columns: the club field fills, the middle column is fixed at zero width and
            // stays empty, and the third auto-sizes to the "Vereine ..." button.
            pnlGuestClubs = new TableLayoutPanel();
            pnlGuestClubs.Dock = DockStyle.Fill;
            pnlGuestClubs.ColumnCount = 3;
            pnlGuestClubs.RowCount = 1;
            pnlGuestClubs.Margin = new Padding(0);
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlGuestClubs.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            cmbGuestClub = NewComboEditable();
            txtGuestClubSummary = NewText();
            txtGuestClubSummary.ReadOnly = true;
            txtGuestClubSummary.BackColor = Color.White;
            // The editable combo and the read-only summary share one panel cell;
            // UpdateGuestClubModeUi at the end of this method runs only after both exist.
            Panel single = new Panel();
            single.Dock = DockStyle.Fill;
            single.Margin = new Padding(0);
            single.Controls.Add(cmbGuestClub);
            single.Controls.Add(txtGuestClubSummary);
            btnEditGuestClubs = MakeButton("Vereine ...", delegate(object sender, EventArgs e)
            {
                EditGuestClubs();
            }, false);
            pnlGuestClubs.Controls.Add(single, 0, 0);
            pnlGuestClubs.Controls.Add(btnEditGuestClubs, 2, 0);
            t.Controls.Add(lblGuestClubs, 0, 4);
            t.Controls.Add(pnlGuestClubs, 1, 4);
            SetFieldHelp(pnlGuestClubs, "Gastvereine");

            // Item order gives index 0 for the home venue and index 1 for away; the change handler
            // is attached further down, after all rows exist.
            cmbVenueMode = NewCombo();
            cmbVenueMode.Items.AddRange(new object[] { "Vereinsheim", "Auswärts" });
            // Table row numbers do not follow the W-codes: W-01.10 is placed in row 5, below the
            // clubs.
            AddRow(t, 5, "W-01.10", "Austragungsart", cmbVenueMode);
            txtLocation = NewText();
            AddRow(t, 6, "W-01.70", "Schießstand / Ort", txtLocation);
            txtDirector = NewText();
            AddRow(t, 7, "W-01.80", "Wettkampfleitung", txtDirector);
            // Same rule as the host club: editable only when DirectorEditable is true and the form
            // is not read-only.
            txtDirector.Enabled = DirectorEditable && !readOnlyMode;

            Label hint = new Label();
            hint.Dock = DockStyle.Fill;
            hint.Text = "Ablauf: gespeicherten Wettkampf öffnen oder neuen Wettkampf anlegen, danach Bezeichnung, Datum, Vereine, Austragungsart, Ort und Wettkampfleitung prüfen.";
            hint.ForeColor = Color.FromArgb(51, 65, 85);
            hint.AutoEllipsis = true;
            t.Controls.Add(hint, 0, 8);
            t.SetColumnSpan(hint, 2);

            // Venue mode shares VenueOrWeaponChanged with the weapon type combo, so either change
            // runs the same update.
            cmbVenueMode.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                VenueOrWeaponChanged();
            };
            // The guest club button is registered together with the input fields. The read-only
            // summary box and the saved-competition combo are not registered.
            RegisterEdit(new Control[] { 
                txtCompetitionName, dtCompetition, cmbHostClub, cmbGuestClub, btnEditGuestClubs,
                cmbVenueMode, txtLocation, txtDirector
            });
            // Called last so every guest-club control, including the label and button, is already
            // constructed.
            UpdateGuestClubModeUi();
            return g;
        }

        /// <summary>
        /// The outer content table has three rows. The discipline table sits in an auto-sized row
        /// 0, row 1 is a flexible gap with nothing in it, and row 2 is a fixed 104-pixel strip for
        /// the info labels. The detail overlay is added to the group box itself rather than to this
        /// table, so it can float over it.
        /// </summary>
        private GroupBox BuildDisciplineGroup()
        {
            GroupBox g = MakeGroup("W-02  Veranstaltungsart, Verband, Disziplin und Wertung");
            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.ColumnCount = 1;
            content.RowCount = 3;
            content.Margin = new Padding(0);
            content.Padding = new Padding(0);
            content.BackColor = Color.White;
            content.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            g.Controls.Add(content);

            // Eight rows: 0 type, 1 championship, 2 federation, 3 weapon, 4 discipline, 5 profile,
            // 6 distance, 7 scoring. Dock Top plus GrowAndShrink makes the table exactly as tall
            // as the sum of its rows.
            TableLayoutPanel t = new TableLayoutPanel();
            t.Name = "W0102DisciplineTable";
            t.Dock = DockStyle.Top;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.ColumnCount = 2;
            t.RowCount = 8;
            t.Padding = new Padding(4);
            t.BackColor = Color.White;
            t.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // The table starts at the top and never owns a vertical scrollbar.
            t.AutoScroll = false;
            t.Margin = new Padding(0);
            // Stored in a field so KeepW0102WithoutInternalScrollbar can reach the table from its
            // Layout handler.
            disciplineEntryTable = t;
            t.Layout += delegate(object sender, LayoutEventArgs e)
            {
                KeepW0102WithoutInternalScrollbar();
            };
            // The 190-pixel label column is only a start value; the Resize handler below replaces
            // it.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 to 6 are 40 pixels each and row 7 is 72 pixels for the two-line scoring
            // block. Row 5 is later resized by KeepW0102WithoutInternalScrollbar.
            for (int i = 0; i < 7; i++)
            {
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            }
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            t.Resize += delegate(object sender, EventArgs e)
            {
                // The label column is 31% of the usable width, clamped to 150 to 285 pixels, with
                // usable width never below 440. Example: client width 812 gives 800 usable and 248
                // for labels. Width 300 gives 440 usable, and 136 is raised to 150. Width 1200
                // gives 368, cut to 285.
                int availableWidth = Math.Max(440, t.ClientSize.Width - 12);
                int labelWidth = Math.Max(150, Math.Min(285, (int)(availableWidth * 0.31)));
                t.ColumnStyles[0].Width = labelWidth;
                // Column width changes move the profile row, so the overlay is repositioned with
                // it.
                PositionProfileDetailOverlay();
            };
            content.Controls.Add(t, 0, 0);

            // Controls are created in a different order from their rows. Federation is built first
            // but placed in row 2, below the type and championship rows.
            cmbFederation = NewCombo();
            AddRow(t, 2, "W-02.10", "Verband", cmbFederation);
            cmbType = NewCombo();
            cmbType.Items.AddRange(new object[] { "Training", "Wettkampf", "Vergleichsschießen", "Meisterschaft" });
            AddRow(t, 0, "W-02.20", "Veranstaltungsart", cmbType);
            // Added directly rather than through AddRow so the label is kept in a field.
            // Visibility handling is tied to cmbType through UpdateChampionshipVisibility.
            lblChampionship = NewRightLabel("W-02.30", "Meisterschaft");
            cmbChampionship = NewCombo();
            cmbChampionship.Items.AddRange(new object[] { "Kreismeisterschaft", "Landesmeisterschaft", "Deutsche Meisterschaft", "Europameisterschaft", "Weltmeisterschaft" });
            t.Controls.Add(lblChampionship, 0, 1);
            t.Controls.Add(cmbChampionship, 1, 1);
            SetFieldHelp(cmbChampionship, "Meisterschaft");

            cmbWeaponType = NewCombo();
            AddRow(t, 3, "W-02.40", "Waffenart", cmbWeaponType);
            lblDiscipline = NewRightLabel("W-02.50", "Disziplin");
            // Editable, so free text can be typed. IsOwnDisciplineSelection and
            // UpdateOwnDisciplineLabel below act on that text.
            cmbDiscipline = NewComboEditable();
            t.Controls.Add(lblDiscipline, 0, 4);
            t.Controls.Add(cmbDiscipline, 1, 4);
            SetFieldHelp(cmbDiscipline, "Disziplin");

            cmbDistance = NewComboEditable();
            AddRow(t, 6, "W-02.60", "Entfernung", cmbDistance);

            // Three equal columns, each with a 38-pixel caption row above a 30-pixel input row.
            // The 68 pixels in total fit inside the 72-pixel row 7 of the discipline table.
            TableLayoutPanel scoringSplit = new TableLayoutPanel();
            scoringSplit.Name = "W02ReadableScoringFields";
            scoringSplit.Dock = DockStyle.Fill;
            scoringSplit.ColumnCount = 3;
            scoringSplit.RowCount = 2;
            scoringSplit.Margin = new Padding(0);
            scoringSplit.Padding = new Padding(0);
            scoringSplit.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // W-0182/W-0184: one aligned caption row + one input row.
            scoringSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            scoringSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            for (int i = 0; i < 3; i++)
            {
                scoringSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            }
            scoringSplit.Controls.Add(NewInlineHelpLabel("W-02.71", "Serien"), 0, 0);
            numSeriesCount = NewNumber(0, 60, 4);
            PrepareInlineNumber(numSeriesCount);
            scoringSplit.Controls.Add(numSeriesCount, 0, 1);
            scoringSplit.Controls.Add(NewInlineHelpLabel("W-02.72", "Schüsse je Serie"), 1, 0);
            numShotsPerSeries = NewNumber(0, 100, 5);
            PrepareInlineNumber(numShotsPerSeries);
            scoringSplit.Controls.Add(numShotsPerSeries, 1, 1);
            scoringSplit.Controls.Add(NewInlineHelpLabel("W-02.73", "Max. Ringwert je Schuss"), 2, 0);
            numMaxPerShot = NewNumber(0, 100, 10);
            // One decimal place, so the per-shot maximum can hold tenths rather than only whole
            // rings.
            numMaxPerShot.DecimalPlaces = 1;
            PrepareInlineNumber(numMaxPerShot);
            scoringSplit.Controls.Add(numMaxPerShot, 2, 1);
            t.Controls.Add(NewRightLabel("W-02.70", "Wertung"), 0, 7);
            t.Controls.Add(scoringSplit, 1, 7);
            SetFieldHelp(scoringSplit, "Wertung");


            // The summary fills the row, and the button column is fixed at 170 pixels, just above
            // the button's 160-pixel minimum width.
            TableLayoutPanel profileContentSplit = new TableLayoutPanel();
            profileContentSplit.Dock = DockStyle.Fill;
            profileContentSplit.ColumnCount = 2;
            profileContentSplit.RowCount = 1;
            profileContentSplit.Margin = new Padding(0);
            profileContentSplit.Padding = new Padding(0);
            profileContentSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            profileContentSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            profileContentSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Read-only, multiline and without scrollbars, so text longer than the box is clipped.
            // The full text is shown in the detail overlay.
            txtProfileSummary = new TextBox();
            txtProfileSummary.Dock = DockStyle.Fill;
            txtProfileSummary.ReadOnly = true;
            txtProfileSummary.Multiline = true;
            txtProfileSummary.ScrollBars = ScrollBars.None;
            txtProfileSummary.BackColor = Color.White;
            txtProfileSummary.ForeColor = Color.FromArgb(15, 23, 42);
            txtProfileSummary.BorderStyle = BorderStyle.FixedSingle;
            txtProfileSummary.Font = new Font("Segoe UI", 8.5F);
            txtProfileSummary.Margin = new Padding(0);
            txtProfileSummary.Tag = "LOCALIZE_CONTENT";
            btnProfileInfoToggle = MakeButton("W-02.81 Details anzeigen", delegate(object sender, EventArgs e)
            {
                ShowProfileInfo();
            }, false);
            // The button's tag differs from the summary's tag, and its text is set through
            // W500Localization.SetLocalizedText after the tag is assigned.
            btnProfileInfoToggle.Tag = "NO_LOCALIZE";
            W500Localization.SetLocalizedText(btnProfileInfoToggle, "W-02.81 Details anzeigen");
            btnProfileInfoToggle.AutoSize = false;
            btnProfileInfoToggle.AutoEllipsis = false;
            btnProfileInfoToggle.UseMnemonic = false;
            btnProfileInfoToggle.TextAlign = ContentAlignment.MiddleCenter;
            btnProfileInfoToggle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            btnProfileInfoToggle.MinimumSize = new Size(160, 0);
            btnProfileInfoToggle.Margin = new Padding(0);
            // The summary and the row label get identically constructed wrappers, so both sit at
            // the same offset in row 5. The button host uses other values and Dock Top, and its
            // height is set by KeepW0102WithoutInternalScrollbar.
            W2309FixedInsetPanel profileTextWrapper = new W2309FixedInsetPanel(0d, 5d, 0d, 0d, false);
            profileTextWrapper.Margin = new Padding(0);
            profileTextWrapper.AddContent(txtProfileSummary);
            profileContentSplit.Controls.Add(profileTextWrapper, 0, 0);
            profileButtonFrameHost = new W2309FixedInsetPanel(1.5d, 1.5d, 0d, 0d, false);
            profileButtonFrameHost.Dock = DockStyle.Top;
            profileButtonFrameHost.Margin = new Padding(0);
            profileButtonFrameHost.AddContent(btnProfileInfoToggle);
            profileContentSplit.Controls.Add(profileButtonFrameHost, 1, 0);
            W2309FixedInsetPanel profileLabelWrapper = new W2309FixedInsetPanel(0d, 5d, 0d, 0d, false);
            profileLabelWrapper.Margin = new Padding(0);
            profileLabelWrapper.AddContent(NewRightLabel("W-02.80", "Disziplinprofil"));
            t.Controls.Add(profileLabelWrapper, 0, 5);
            t.Controls.Add(profileContentSplit, 1, 5);
            SetFieldHelp(txtProfileSummary, "Disziplinprofil");

            // Rows of 32, 19 and 32 pixels plus a filling remainder. The info text goes in row 0
            // and the stand warning in row 2, with row 1 left as a gap; 83 pixels fit inside the
            // 104-pixel strip.
            TableLayoutPanel bottomInfo = new TableLayoutPanel();
            bottomInfo.Dock = DockStyle.Fill;
            bottomInfo.ColumnCount = 1;
            bottomInfo.RowCount = 4;
            bottomInfo.Margin = new Padding(0);
            bottomInfo.Padding = new Padding(4, 0, 4, 0);
            bottomInfo.BackColor = Color.White;
            bottomInfo.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label lblInfo = new Label();
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.Text = "Profilwerte werden automatisch übernommen und bleiben für abweichende Ausschreibungen editierbar.";
            lblInfo.ForeColor = Color.FromArgb(51, 65, 85);
            lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            lblInfo.AutoEllipsis = true;
            lblInfo.Padding = new Padding(4, 0, 4, 0);
            lblStandWarning = new Label();
            lblStandWarning.Dock = DockStyle.Fill;
            // The warning colour is read once from the current theme at build time, and its text
            // is left empty here.
            lblStandWarning.ForeColor = W400ThemeManager.Current.Text;
            lblStandWarning.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            lblStandWarning.TextAlign = ContentAlignment.MiddleLeft;
            lblStandWarning.AutoEllipsis = true;
            lblStandWarning.Padding = new Padding(4, 0, 4, 0);
            bottomInfo.Controls.Add(lblInfo, 0, 0);
            bottomInfo.Controls.Add(lblStandWarning, 0, 2);
            disciplineBottomInfoPanel = bottomInfo;
            content.Controls.Add(bottomInfo, 0, 2);

            // The overlay starts hidden and is added straight to the group box, outside every
            // table cell. PositionProfileDetailOverlay places it on table and group resizes.
            pnlProfileDetailOverlay = new Panel();
            pnlProfileDetailOverlay.Visible = false;
            pnlProfileDetailOverlay.BackColor = Color.FromArgb(248, 250, 252);
            pnlProfileDetailOverlay.ForeColor = Color.FromArgb(15, 23, 42);
            pnlProfileDetailOverlay.BorderStyle = BorderStyle.FixedSingle;
            pnlProfileDetailOverlay.Padding = new Padding(6);
            pnlProfileDetailOverlay.Margin = new Padding(0);
            pnlProfileDetailOverlay.TabStop = true;
            TableLayoutPanel profileDetailLayout = new TableLayoutPanel();
            profileDetailLayout.Dock = DockStyle.Fill;
            profileDetailLayout.ColumnCount = 1;
            profileDetailLayout.RowCount = 2;
            profileDetailLayout.Margin = new Padding(0);
            profileDetailLayout.Padding = new Padding(0);
            profileDetailLayout.BackColor = Color.FromArgb(248, 250, 252);
            profileDetailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            profileDetailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel profileDetailHeader = new TableLayoutPanel();
            profileDetailHeader.Dock = DockStyle.Fill;
            profileDetailHeader.ColumnCount = 2;
            profileDetailHeader.RowCount = 1;
            profileDetailHeader.Margin = new Padding(0);
            profileDetailHeader.Padding = new Padding(0);
            profileDetailHeader.BackColor = Color.FromArgb(226, 232, 240);
            profileDetailHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            profileDetailHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
            Label profileDetailTitle = new Label();
            profileDetailTitle.Dock = DockStyle.Fill;
            profileDetailTitle.Text = "W-02.80 - vollständige Disziplininformationen";
            profileDetailTitle.TextAlign = ContentAlignment.MiddleLeft;
            profileDetailTitle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            profileDetailTitle.ForeColor = Color.FromArgb(15, 23, 42);
            profileDetailTitle.Padding = new Padding(6, 0, 4, 0);
            profileDetailTitle.AutoEllipsis = true;
            profileDetailTitle.UseMnemonic = false;
            btnProfileDetailClose = new Button();
            btnProfileDetailClose.Dock = DockStyle.Fill;
            btnProfileDetailClose.Text = "X";
            btnProfileDetailClose.FlatStyle = FlatStyle.Flat;
            btnProfileDetailClose.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnProfileDetailClose.BackColor = Color.FromArgb(254, 226, 226);
            btnProfileDetailClose.ForeColor = Color.FromArgb(153, 27, 27);
            btnProfileDetailClose.Margin = new Padding(2);
            btnProfileDetailClose.Padding = new Padding(0);
            btnProfileDetailClose.TabStop = true;
            btnProfileDetailClose.UseMnemonic = false;
            btnProfileDetailClose.FlatAppearance.BorderSize = 1;
            btnProfileDetailClose.Click += delegate(object sender, EventArgs e)
            {
                CloseProfileInfo();
            };
            lblProfileDetailText = new Label();
            lblProfileDetailText.Dock = DockStyle.Fill;
            lblProfileDetailText.AutoSize = false;
            lblProfileDetailText.BackColor = Color.FromArgb(248, 250, 252);
            lblProfileDetailText.ForeColor = Color.FromArgb(15, 23, 42);
            lblProfileDetailText.Font = new Font("Segoe UI", 8.5F);
            lblProfileDetailText.TextAlign = ContentAlignment.TopLeft;
            lblProfileDetailText.Padding = new Padding(6);
            lblProfileDetailText.UseMnemonic = false;
            profileDetailHeader.Controls.Add(profileDetailTitle, 0, 0);
            profileDetailHeader.Controls.Add(btnProfileDetailClose, 1, 0);
            profileDetailLayout.Controls.Add(profileDetailHeader, 0, 0);
            profileDetailLayout.Controls.Add(lblProfileDetailText, 0, 1);
            pnlProfileDetailOverlay.Controls.Add(profileDetailLayout);
            g.Controls.Add(pnlProfileDetailOverlay);

            // This is a Windows Forms timer, so Tick runs on the UI thread. It acts as a one-shot:
            // the handler stops it first and closes the overlay only if the cursor is outside the
            // overlay's screen rectangle. If the cursor is inside, the timer stays stopped until a
            // MouseLeave restarts it.
            profileDetailCloseTimer = new Timer();
            profileDetailCloseTimer.Interval = 5000;
            profileDetailCloseTimer.Tick += delegate(object sender, EventArgs e)
            {
                profileDetailCloseTimer.Stop();
                // Mouse presence in the field keeps the window.
                if (pnlProfileDetailOverlay != null && pnlProfileDetailOverlay.Visible)
                {
                    Rectangle overlayScreenRect = pnlProfileDetailOverlay.RectangleToScreen(pnlProfileDetailOverlay.ClientRectangle);
                    Point mousePos = Cursor.Position;
                    if (!overlayScreenRect.Contains(mousePos))
                    {
                        CloseProfileInfo();
                    }
                }
            };
            // Any hover over the overlay or one of its children stops the countdown.
            EventHandler hoverInHandler = delegate(object sender, EventArgs e)
            {
                if (profileDetailCloseTimer != null)
                {
                    profileDetailCloseTimer.Stop();
                }
            };
            // Stop then Start resets the full five seconds. Moving from the panel into a child
            // fires Leave on the panel, which restarts the timer, and then Enter on the child,
            // which stops it again. The net effect is no close while inside.
            EventHandler hoverOutHandler = delegate(object sender, EventArgs e)
            {
                if (profileDetailCloseTimer != null)
                {
                    profileDetailCloseTimer.Stop();
                    profileDetailCloseTimer.Start();
                }
            };
            // The handlers go on every child because MouseEnter and MouseLeave fire per control,
            // not for the whole overlay.
            Control[] allProfileChildren = new Control[] { pnlProfileDetailOverlay, profileDetailLayout, profileDetailHeader, profileDetailTitle, btnProfileDetailClose, lblProfileDetailText };
            foreach (Control child in allProfileChildren)
            {
                child.MouseEnter += hoverInHandler;
                child.MouseLeave += hoverOutHandler;
            }

            // The overlay was added after the content table, and BringToFront puts it above that
            // table in z-order.
            pnlProfileDetailOverlay.BringToFront();
            g.Resize += delegate(object sender, EventArgs e)
            {
                PositionProfileDetailOverlay();
            };


            // Weapon types are refreshed before disciplines. SelectedIndexChanged also fires on
            // programmatic selection, so this runs while loading too.
            cmbFederation.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                RefreshWeaponTypeChoices();
                RefreshDisciplineChoices();
            };
            // SelectionChangeCommitted fires only for picks made by the user, and the
            // isLoadingControls check additionally blocks it during loads.
            cmbFederation.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                // Manual federation selection is the explicit request for a new snapshot.
                if (!isLoadingControls) profileSnapshotRefreshRequested = true;
            };
            cmbWeaponType.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                VenueOrWeaponChanged();
                RefreshDisciplineChoices();
            };
            cmbWeaponType.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                if (!isLoadingControls) profileSnapshotRefreshRequested = true;
            };
            // A user pick reaches ApplySelectedProfile through both this handler and the committed
            // handler. Only the committed one sets the refresh flag first.
            cmbDiscipline.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                ApplySelectedProfile();
            };
            cmbDiscipline.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                if (!isLoadingControls) profileSnapshotRefreshRequested = true;
                ApplySelectedProfile();
            };
            // Re-applies when the list closes, but only if a refresh was requested and the current
            // text is not an own discipline.
            cmbDiscipline.DropDownClosed += delegate(object sender, EventArgs e)
            {
                if (profileSnapshotRefreshRequested && !IsOwnDisciplineSelection(cmbDiscipline.Text))
                {
                    ApplySelectedProfile();
                }
            };
            // Only typing in the focused combo requests a refresh. Text set programmatically or
            // during loading updates just the label.
            cmbDiscipline.TextChanged += delegate(object sender, EventArgs e)
            {
                UpdateOwnDisciplineLabel();

                if (!isLoadingControls && cmbDiscipline.Focused)
                {
                    profileSnapshotRefreshRequested = true;
                }
            };
            cmbType.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                UpdateChampionshipVisibility();
            };
            // Each series count change goes through QueueSeriesValueRebuild rather than rebuilding
            // directly.
            numSeriesCount.ValueChanged += delegate(object sender, EventArgs e)
            {
                QueueSeriesValueRebuild();
            };
            RegisterEdit(new Control[] { 
                cmbFederation, cmbType, cmbChampionship, cmbWeaponType, cmbDiscipline,
                cmbDistance, numSeriesCount, numShotsPerSeries, numMaxPerShot
            });
            
            // The row index 7 passed here must match the row where scoringSplit was placed in the
            // discipline table.
            W5209ResponsiveLayout.BindReadableScoringFields(scoringSplit, t, 7, content, g);
            return g;
        }


        /// <summary>
        /// Keeps the discipline table free of an internal scrollbar and sizes the profile row
        /// and the profile button frame from the height of the row above.
        /// </summary>
        private void KeepW0102WithoutInternalScrollbar()
        {
            // Runs inside the table's Layout event. Each property is written only when it differs,
            // so the handler does not start a new layout pass on every call.
            if (disciplineEntryTable == null || disciplineEntryTable.IsDisposed) return;
            if (disciplineEntryTable.AutoScroll) disciplineEntryTable.AutoScroll = false;
            if (disciplineEntryTable.AutoScrollMinSize != Size.Empty) {
                disciplineEntryTable.AutoScrollMinSize = Size.Empty;
            }
            // At least six row styles are needed to read row 4 and write row 5.
            if (disciplineEntryTable.RowStyles.Count <= 5) return;

            // Row 5 (profile) is row 4's height (discipline, normally 40) plus whatever
            // W2309LogicalMillimetres returns for 5d. The button frame gets row 4's height rounded
            // and at least 1. Example: base 40 with a helper result of 19 gives a frame of 40 and
            // a row of 59.
            float baseHeight = disciplineEntryTable.RowStyles[4].Height;
            float adjustedHeight = baseHeight + W2309LogicalMillimetres(disciplineEntryTable, 5d);
            if (profileButtonFrameHost != null && !profileButtonFrameHost.IsDisposed) {
                int frameHeight = Math.Max(1, (int)Math.Round(baseHeight, MidpointRounding.AwayFromZero));
                if (profileButtonFrameHost.Height != frameHeight) profileButtonFrameHost.Height = frameHeight;
            }
            // The 0.5-pixel tolerance stops float rounding from rewriting the row style, and so
            // triggering layout, on every pass.
            if (Math.Abs(disciplineEntryTable.RowStyles[5].Height - adjustedHeight) > 0.5f) {
                disciplineEntryTable.RowStyles[5].Height = adjustedHeight;
            }
        }
    }
}
