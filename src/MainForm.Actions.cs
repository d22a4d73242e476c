/*
 * Runs several main-window actions. A settings dialog copies its edits into data.Settings only
 * when Speichern is pressed, then saves and refreshes the main mask. The license and network-role
 * state is pushed onto the main controls, and input pausing records each control's prior Enabled
 * value so it can be restored. Master-data, dual-stand, history and data-management dialogs are
 * opened from here. K2 demo data is built under an exclusive maintenance lock on the authoritative
 * data, after which the shared data, current and hasUnsavedChanges fields are replaced and the
 * current competition is found again by its Id.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Modal settings dialog with stand, option and certificate tabs. data.Settings stays
        /// untouched until Speichern passes validation, so Abbrechen or closing the window discards
        /// every edit.
        /// </summary>
        private void ShowStandSettings()
        {
            // In read-only mode the expiry notice is shown instead and no dialog is built.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // Disposing the form at the end of the using block also disposes every child control.
            // The click handlers capture those controls, so they only work while the dialog is
            // open.
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("W-09-02-00 Darstellung und Einstellungen");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(940, 690);
                form.MinimumSize = new Size(820, 600);
                form.MinimizeBox = false;
                form.MaximizeBox = true;

                // Two rows: the tab control takes all remaining height and the button strip gets a
                // fixed 52 px.
                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 1;
                root.RowCount = 2;
                root.Padding = new Padding(10);
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                TabControl tabs = new TabControl();
                tabs.Dock = DockStyle.Fill;

                TabPage standsTab = new TabPage("W-09-02-10 Schießstände / Entfernungen");
                TableLayoutPanel standGrid = new TableLayoutPanel();
                standGrid.Dock = DockStyle.Fill;
                standGrid.ColumnCount = 2;
                standGrid.RowCount = 3;
                standGrid.Padding = new Padding(10);
                standGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                standGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // The two distance rows share the height at 48 % each, and the third row is a
                // fixed 44 px for the 50 m checkbox that spans both columns.
                standGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
                standGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
                standGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

                // Each list offers only the fixed strings given here, checked where the stored
                // list contains the same string. A stored value not in the array, such as "30 m",
                // is never shown and is gone after Save, because CheckedValues returns only
                // checked entries.
                Tuple<GroupBox, CheckedListBox> homeHand = MakeDistanceList("W-09-02-11 Vereinsheim – Kurzwaffe", new string[] { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" }, data.Settings.HomeHandgunDistances);
                Tuple<GroupBox, CheckedListBox> homeLong = MakeDistanceList("W-09-02-12 Vereinsheim – Langwaffe", new string[] { "50 m", "100 m" }, data.Settings.HomeLonggunDistances);
                Tuple<GroupBox, CheckedListBox> awayHand = MakeDistanceList("W-09-02-13 Auswärts – Kurzwaffe", new string[] { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m", "100 m" }, data.Settings.AwayHandgunDistances);
                Tuple<GroupBox, CheckedListBox> awayLong = MakeDistanceList("W-09-02-14 Auswärts – Langwaffe", new string[] { "50 m", "100 m", "300 m", "500 m", "600 m", "1000 m", "1200 m" }, data.Settings.AwayLonggunDistances);
                standGrid.Controls.Add(homeHand.Item1, 0, 0);
                standGrid.Controls.Add(homeLong.Item1, 1, 0);
                standGrid.Controls.Add(awayHand.Item1, 0, 1);
                standGrid.Controls.Add(awayLong.Item1, 1, 1);

                CheckBox chk50 = new CheckBox();
                chk50.Text = "W-09-02-15 Vereinsheim – Kurzwaffe: 50 m auf dem Langwaffenstand zusätzlich anzeigen";
                chk50.AutoSize = true;
                chk50.Checked = data.Settings.ShowHomeHandgun50RifleRange;
                chk50.Margin = new Padding(10, 8, 20, 0);
                standGrid.Controls.Add(chk50, 0, 2);
                standGrid.SetColumnSpan(chk50, 2);

                standsTab.Controls.Add(standGrid);

                TabPage optionsTab = new TabPage("W-09-02-20 Zusatzfunktionen / Vereine");
                TableLayoutPanel optionsGrid = new TableLayoutPanel();
                optionsGrid.Dock = DockStyle.Fill;
                optionsGrid.ColumnCount = 2;
                optionsGrid.RowCount = 8;
                optionsGrid.Padding = new Padding(18);
                // Labels sit in a fixed 320 px column. Row 0 is 64 px for the wrapped info text
                // and rows 1 to 7 are 48 px each.
                optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
                optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int r = 0; r < 8; r++) optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 0 ? 64 : 48));

                Label optionsInfo = new Label();
                optionsInfo.Dock = DockStyle.Fill;
                optionsInfo.Text = "Optionale Funktionen werden hier zentral ein- oder ausgeschaltet. Deaktivierte Funktionen verschwinden aus der Hauptmaske.";
                optionsInfo.AutoSize = false;
                optionsInfo.ForeColor = Color.FromArgb(51, 65, 85);
                optionsGrid.Controls.Add(optionsInfo, 0, 0);
                optionsGrid.SetColumnSpan(optionsInfo, 2);

                CheckBox chkMulti = new CheckBox();
                chkMulti.Text = "Vergleichsschießen mit mehreren Gastvereinen";
                chkMulti.AutoSize = true;
                chkMulti.Checked = data.Settings.EnableMultipleClubs;
                chkMulti.Margin = new Padding(3, 10, 3, 3);
                optionsGrid.Controls.Add(chkMulti, 0, 1);
                optionsGrid.SetColumnSpan(chkMulti, 2);

                Label lblGuestCount = new Label();
                lblGuestCount.Text = "Anzahl zusätzlicher Gastvereine";
                lblGuestCount.Dock = DockStyle.Fill;
                lblGuestCount.TextAlign = ContentAlignment.MiddleRight;
                lblGuestCount.Padding = new Padding(0, 0, 10, 0);
                optionsGrid.Controls.Add(lblGuestCount, 0, 2);

                NumericUpDown numGuests = new NumericUpDown();
                numGuests.Minimum = 1;
                numGuests.Maximum = 8;
                // The stored count is clamped into 1..8 before assignment because NumericUpDown
                // throws when Value lies outside Minimum and Maximum. For example, 0 becomes 1 and
                // 12 becomes 8.
                numGuests.Value = Math.Max(1, Math.Min(8, data.Settings.AdditionalGuestClubCount));
                numGuests.Width = 100;
                numGuests.Anchor = AnchorStyles.Left;
                numGuests.TextAlign = HorizontalAlignment.Right;
                optionsGrid.Controls.Add(numGuests, 1, 2);

                Label lblDefaultHost = new Label();
                // When the host cannot be edited, the label, the text and the disabled box all
                // show FixedHostClub instead of the stored default.
                lblDefaultHost.Text = HostClubEditable ? "Standard-Gastgeber" : "Fest hinterlegter Gastgeber";
                lblDefaultHost.Dock = DockStyle.Fill;
                lblDefaultHost.TextAlign = ContentAlignment.MiddleRight;
                lblDefaultHost.Padding = new Padding(0, 0, 10, 0);
                optionsGrid.Controls.Add(lblDefaultHost, 0, 3);
                TextBox txtDefaultHost = NewText();
                txtDefaultHost.Text = HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub;
                txtDefaultHost.Enabled = HostClubEditable;
                optionsGrid.Controls.Add(txtDefaultHost, 1, 3);

                Label lblFixedGuestHint = new Label();
                lblFixedGuestHint.Dock = DockStyle.Fill;
                lblFixedGuestHint.Text = HostClubEditable
                    ? "Der Gastgeber wird bei neuen Wettkämpfen vorbelegt und bleibt in der Hauptmaske editierbar."
                    : "Diese Version ist fest auf " + FixedHostClub + " personalisiert. Der Gastgeber ist nicht änderbar.";
                lblFixedGuestHint.ForeColor = Color.FromArgb(51, 65, 85);
                optionsGrid.Controls.Add(lblFixedGuestHint, 0, 4);
                optionsGrid.SetColumnSpan(lblFixedGuestHint, 2);

                Label lblSingleGuestHint = new Label();
                lblSingleGuestHint.Dock = DockStyle.Fill;
                lblSingleGuestHint.Text = "Bei deaktivierter Mehrvereinsfunktion steht in der Hauptmaske nur ein einzelnes Feld 'Gastverein' zur Verfügung.";
                lblSingleGuestHint.ForeColor = Color.FromArgb(51, 65, 85);
                optionsGrid.Controls.Add(lblSingleGuestHint, 0, 5);
                optionsGrid.SetColumnSpan(lblSingleGuestHint, 2);


                CheckBox chkDualStand = new CheckBox();
                chkDualStand.Text = "Zweifachansicht für zwei parallele Erfassungsstände aktivieren";
                chkDualStand.AutoSize = true;
                chkDualStand.Checked = data.Settings.EnableDualStandView;
                chkDualStand.Margin = new Padding(3, 10, 3, 3);
                optionsGrid.Controls.Add(chkDualStand, 0, 6);
                optionsGrid.SetColumnSpan(chkDualStand, 2);

                CheckBox chkPrinterDialog = new CheckBox();
                chkPrinterDialog.Text = W500Localization.ProgramText("Vor jedem Druck die Windows-Druckerauswahl anzeigen (empfohlen; enthält auch PDF-Drucker)");
                chkPrinterDialog.AutoSize = true;
                // Checked unless PrintMode equals "Direct" ignoring case, so null, empty or any
                // other stored value shows as checked. Save then writes back either "Dialog" or
                // "Direct".
                chkPrinterDialog.Checked = !string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase);
                chkPrinterDialog.Margin = new Padding(3, 10, 3, 3);
                optionsGrid.Controls.Add(chkPrinterDialog, 0, 7);
                optionsGrid.SetColumnSpan(chkPrinterDialog, 2);

                // The spinner is enabled only while the multi-club option is checked. The explicit
                // assignment on the next line is needed because setting Checked earlier happened
                // before this handler was attached.
                chkMulti.CheckedChanged += delegate { numGuests.Enabled = chkMulti.Checked; };
                numGuests.Enabled = chkMulti.Checked;

                optionsTab.Controls.Add(optionsGrid);

                TabPage certificatesTab = new TabPage("W-09-02-30 Urkundendruck");
                TableLayoutPanel certificateGrid = new TableLayoutPanel();
                certificateGrid.Dock = DockStyle.Fill;
                certificateGrid.ColumnCount = 2;
                certificateGrid.RowCount = 4;
                certificateGrid.Padding = new Padding(22);
                certificateGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
                certificateGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                certificateGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                certificateGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                certificateGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                certificateGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                Label certificateInfo = new Label();
                certificateInfo.Dock = DockStyle.Fill;
                certificateInfo.Text = "Darstellung der Platzierung auf Urkunden und Siegerurkunden. Die Eingabe im Creator bleibt eine einfache Zahl, z. B. 1, 2 oder 3.";
                certificateInfo.ForeColor = Color.FromArgb(51, 65, 85);
                certificateInfo.AutoSize = false;
                certificateGrid.Controls.Add(certificateInfo, 0, 0);
                certificateGrid.SetColumnSpan(certificateInfo, 2);

                Label lblPlacementStyle = new Label();
                lblPlacementStyle.Text = "Platzierungsdarstellung";
                lblPlacementStyle.Dock = DockStyle.Fill;
                lblPlacementStyle.TextAlign = ContentAlignment.MiddleRight;
                lblPlacementStyle.Padding = new Padding(0, 0, 12, 0);
                certificateGrid.Controls.Add(lblPlacementStyle, 0, 1);

                ComboBox cmbPlacementStyle = NewCombo();
                cmbPlacementStyle.Items.AddRange(new object[] { "Platz: 1", "1. Platz", "Erster Platz" });
                cmbPlacementStyle.Text = data.Settings.CertificatePlacementStyle;
                // When the stored style matches none of the three entries, no item gets selected
                // and the first style is forced, so the saved text is never empty.
                if (cmbPlacementStyle.SelectedIndex < 0) cmbPlacementStyle.SelectedIndex = 0;
                certificateGrid.Controls.Add(cmbPlacementStyle, 1, 1);

                Label certificateExample = new Label();
                certificateExample.Dock = DockStyle.Fill;
                certificateExample.Text = "Beispiele: Platz: 1  ·  1. Platz  ·  Erster Platz. Bei ausgeschriebener Schreibweise werden die Plätze 1 bis 20 automatisch als Wörter ausgegeben; höhere Plätze erscheinen als Zahl.";
                certificateExample.ForeColor = Color.FromArgb(30, 64, 175);
                certificateExample.AutoSize = false;
                certificateGrid.Controls.Add(certificateExample, 0, 2);
                certificateGrid.SetColumnSpan(certificateExample, 2);

                certificatesTab.Controls.Add(certificateGrid);

                tabs.TabPages.Add(standsTab);
                tabs.TabPages.Add(optionsTab);
                // The certificate tab is always built but only shown when
                // CertificateCreatorEnabled is true. Its combo is still read on Save, so the
                // stored or defaulted style is written back even while the tab is hidden.
                if (CertificateCreatorEnabled) tabs.TabPages.Add(certificatesTab);

                root.Controls.Add(tabs, 0, 0);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                // Right-to-left flow places the first added button, Speichern, at the far right
                // with Abbrechen to its left.
                buttons.FlowDirection = FlowDirection.RightToLeft;
                Button ok = MakeButton("Speichern", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; form.Close(); };
                ok.Click += delegate
                {
                    // A blank trimmed host keeps the dialog open and writes nothing. With a fixed
                    // host the check applies to FixedHostClub itself.
                    string defaultHost = HostClubEditable ? txtDefaultHost.Text.Trim() : FixedHostClub;
                    if (string.IsNullOrWhiteSpace(defaultHost))
                    {
                        W500Localization.ShowMessage("Bitte einen Standard-Gastgeber eintragen.", "Gastgeber fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        txtDefaultHost.Focus();
                        return;
                    }
                    // All fields are written first, then the schema version is stamped and
                    // Normalize runs over the finished settings.
                    data.Settings.HomeHandgunDistances = CheckedValues(homeHand.Item2);
                    data.Settings.HomeLonggunDistances = CheckedValues(homeLong.Item2);
                    data.Settings.AwayHandgunDistances = CheckedValues(awayHand.Item2);
                    data.Settings.AwayLonggunDistances = CheckedValues(awayLong.Item2);
                    data.Settings.ShowHomeHandgun50RifleRange = chk50.Checked;
                    data.Settings.EnableMultipleClubs = chkMulti.Checked;
                    data.Settings.EnableDualStandView = chkDualStand.Checked;
                    data.Settings.PrintMode = chkPrinterDialog.Checked ? "Dialog" : "Direct";
                    data.Settings.AdditionalGuestClubCount = (int)numGuests.Value;
                    data.Settings.DefaultHostClub = defaultHost;
                    data.Settings.CertificatePlacementStyle = cmbPlacementStyle.Text;
                    data.Settings.SchemaVersion = 9;
                    data.Settings.Normalize();
                    // Reapplied after Normalize so the saved default host is FixedHostClub
                    // whatever Normalize leaves in that field.
                    if (!HostClubEditable) data.Settings.DefaultHostClub = FixedHostClub;

                    // The open competition's guest list is resized to the new count. For example,
                    // with count 3, ["A"] becomes ["A","",""] and a five-entry list keeps its
                    // first three entries. When the multi-club option is off, the list is left as
                    // it is.
                    if (current != null)
                    {
                        if (!HostClubEditable) current.HostClub = FixedHostClub;
                        if (data.Settings.EnableMultipleClubs)
                        {
                            if (current.GuestClubs == null) current.GuestClubs = new List<string>();
                            while (current.GuestClubs.Count < data.Settings.AdditionalGuestClubCount) current.GuestClubs.Add("");
                            if (current.GuestClubs.Count > data.Settings.AdditionalGuestClubCount) current.GuestClubs = current.GuestClubs.Take(data.Settings.AdditionalGuestClubCount).ToList();
                        }
                    }
                    // The data is saved before the refresh calls, so the main mask rebuilds
                    // distances, stand availability, guest-club mode and club combos from the
                    // saved settings. The dialog closes only after all of this succeeds.
                    SaveData();
                    RefreshDistanceChoices();
                    CheckStandAvailability();
                    UpdateGuestClubModeUi();
                    RefreshClubCombos();
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                root.Controls.Add(buttons, 0, 1);
                form.Controls.Add(root);
                // Control numbering is attached after the whole control tree exists and before the
                // form is shown.
                W5210ControlNumbering.Attach(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Builds a titled group holding a checkable list of the available distances, pre-checked
        /// from selected. The list is returned alongside so the caller can read the checked items
        /// later. selected is searched for every entry, so it has to be a non-null list.
        /// </summary>
        private Tuple<GroupBox, CheckedListBox> MakeDistanceList(string title, string[] available, List<string> selected)
        {
            GroupBox box = MakeGroup(title);
            CheckedListBox list = new CheckedListBox();
            // CheckOnClick toggles an entry with one click instead of select-then-click.
            list.Dock = DockStyle.Fill; list.CheckOnClick = true;
            foreach (string d in available) list.Items.Add(d, selected.Contains(d));
            box.Controls.Add(list);
            return Tuple.Create(box, list);
        }

        /// <summary>
        /// Returns the checked entries as strings in display order. If nothing is checked, the list
        /// is empty rather than null.
        /// </summary>
        private List<string> CheckedValues(CheckedListBox list)
        {
            return list.CheckedItems.Cast<object>().Select(x => Convert.ToString(x)).ToList();
        }


        /// <summary>
        /// Inputs are paused or restored first and the network role is applied next. A full version
        /// returns early, so the host and director locking and the two update calls at the end run
        /// only for the demo and read-only cases.
        /// </summary>
        private void ApplyLicenseStateToUi()
        {
            UpdateW1101InputPause();
            ApplyNetworkRoleToUi();
            // Counts as full when the program is not read-only and either has no time limit or the
            // activation reports a full version.
            if (!readOnlyMode && (!HasTimeLimit || W6320Activation.IsFullVersion))
            {
                lblDemoBanner.Visible = false;
                UpdateStatus("Vollversion - dauerhaft freigeschaltet");
                return;
            }
            else
            {
                lblDemoBanner.Visible = true;
                if (readOnlyMode)
                {
                    // Banner text by priority: a deactivated license shows the inactive text, an
                    // edition needing the client role shows the multi-user status message, and
                    // anything else shows the expired-trial text.
                    lblDemoBanner.Text = W1101LicenseMove.IsDeactivated
                        ? W1101LicenseWords.Inactive
                        : (W1703EditionConfig.RequiresClientRole ? W500Localization.ProgramText(W6100MultiUser.StatusMessage) : W500Localization.ProgramText("TESTZEIT ABGELAUFEN – Nur-Lesen. Vorhandene Daten bleiben erhalten. Upgrade auf die Vollversion möglich."));
                    lblDemoBanner.BackColor = Color.FromArgb(127, 29, 29);
                    lblDemoBanner.ForeColor = Color.White;
                    // Every edit control and the main action buttons are disabled. The history
                    // combo stays enabled so existing competitions can still be browsed.
                    foreach (Control c in editControls) c.Enabled = false;
                    btnNew.Enabled = false;
                    btnSave.Enabled = false;
                    btnRestore.Enabled = false;
                    btnParameters.Enabled = false;
                    cmbHistory.Enabled = true;
                    if (chkDeleteCompetition != null) chkDeleteCompetition.Enabled = false;
                    if (btnDeleteCompetition != null) btnDeleteCompetition.Visible = false;
                    UpdateStatus(lblDemoBanner.Text);
                }
                else
                {
                    // For example, with DemoDays 30 and 12 days remaining, the banner reads
                    // "30-Tage-Laufzeitversion für <club> · noch 12 Tag(e) · danach Nur-Lesen",
                    // with each fixed piece localized separately.
                    lblDemoBanner.Text = W500Localization.ProgramText(DemoDays + "-Tage-Laufzeitversion für ") + LicenseClub
                        + W500Localization.ProgramText(" · noch ") + licenseState.DaysRemaining.ToString() + W500Localization.ProgramText(" Tag(e) · danach Nur-Lesen");
                    UpdateStatus("Bearbeitungszeit aktiv · " + licenseState.DaysRemaining + " Tag(e) verbleibend");
                }
            }

            if (cmbHostClub != null)
            {
                // Enabled only when the host is editable and the program is not read-only. A fixed
                // host also overwrites any typed text.
                cmbHostClub.Enabled = HostClubEditable && !readOnlyMode;
                if (!HostClubEditable) cmbHostClub.Text = FixedHostClub;
            }
            if (txtDirector != null)
            {
                txtDirector.Enabled = DirectorEditable && !readOnlyMode;
                if (!DirectorEditable) txtDirector.Text = FixedDirector;
            }
            UpdateTotalCorrectionUi();
            UpdateChampionshipVisibility();
        }



        /// <summary>
        /// Each listed control and button becomes enabled only when the workstation is neither a
        /// client nor read-only. This also re-enables controls in the normal case. Each one is
        /// null-checked because any of them may not exist yet.
        /// </summary>
        private void ApplyNetworkRoleToUi()
        {
            bool client = W6100MultiUser.ClientModeSelected;
            foreach (Control control in new Control[] { cmbVenueMode, txtCompetitionName, dtCompetition, cmbHostClub, cmbGuestClub,
                txtGuestClubSummary, btnEditGuestClubs, txtLocation, txtDirector, cmbFederation, cmbType, cmbChampionship, cmbWeaponType, cmbDiscipline, cmbDistance,
                numSeriesCount, numShotsPerSeries, numMaxPerShot, txtProfileSummary, txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub })
            { if (control != null) control.Enabled = !client && !readOnlyMode; }
            if (btnNew != null) btnNew.Enabled = !client && !readOnlyMode;
            if (btnSave != null) btnSave.Enabled = !client && !readOnlyMode;
            if (btnRestore != null) btnRestore.Enabled = !client && !readOnlyMode;
            if (btnParameters != null) btnParameters.Enabled = !client && !readOnlyMode;
            if (btnAddParticipant != null) btnAddParticipant.Enabled = !client && !readOnlyMode;
            if (btnDeleteParticipant != null) btnDeleteParticipant.Enabled = !client && !readOnlyMode;
            if (btnParticipantDetails != null) btnParticipantDetails.Enabled = !client && !readOnlyMode;
            // The tooltip on the status label is only set in client mode and is not removed when
            // the mode changes.
            if (client && lblStatus != null) W500Localization.SetToolTip(fieldToolTip, lblStatus, "Ergebnis-Arbeitsplatz: Nur Serien, Korrektur, Stechwert, Priorität und Ergebnisnotiz sind änderbar.");
        }
        /// <summary>
        /// Acts only when the read-only state differs from the last recorded one, so repeated calls
        /// cannot overwrite the saved Enabled snapshot with already-disabled values.
        /// </summary>
        private void UpdateW1101InputPause()
        {
            bool paused = readOnlyMode;
            if (paused == w1101InputsPaused) return;
            if (paused)
            {
                w1101PausedControls.Clear();
                // Distinct matters here. A control found in both sequences would otherwise be
                // recorded a second time after being disabled, storing false, and would stay
                // disabled on restore.
                foreach (Control input in editControls.Concat(seriesValueInputs.Cast<Control>()).Distinct())
                {
                    if (input != null && !input.IsDisposed)
                    {
                        w1101PausedControls[input] = input.Enabled;
                        input.Enabled = false;
                    }
                }
            }
            else
            {
                // Each control gets back the Enabled value it had before pausing. Controls
                // disposed in the meantime are skipped.
                foreach (KeyValuePair<Control, bool> original in w1101PausedControls)
                    if (!original.Key.IsDisposed) original.Key.Enabled = original.Value;
                w1101PausedControls.Clear();
            }
            w1101InputsPaused = paused;
            // The series inputs are then forced to the opposite of paused, overriding whatever the
            // restore loop gave them.
            foreach (TextBox seriesValue in seriesValueInputs)
                seriesValue.Enabled = !paused;
            UpdateTotalCorrectionUi();
        }

        /// <summary>
        /// The editor is handed the data object as it is now. Its save callback checks that data
        /// has not been replaced since the dialog opened.
        /// </summary>
        private void ShowW3MasterData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            AppData editorData = data;
            using (var form = new W3MasterDataForm(editorData, () => SaveDataEditorState(editorData)))
                W400ThemeManager.ShowDialogPrepared(form, this);
        }

        private void SaveDataEditorState(AppData editorData)
        {
            // If data was swapped for newly loaded content, for example by the demo-data import,
            // saving from the old editor throws instead of overwriting newer state.
            if (!object.ReferenceEquals(data, editorData))
                throw new InvalidOperationException("Der autoritative Serverstand wurde inzwischen neu geladen. Diese Stammdatenmaske arbeitet noch mit dem alten Stand und darf nicht erneut speichern. Bitte die Maske schließen und neu öffnen.");
            SaveData();
        }

        /// <summary>
        /// If Settings is null, the dialog opens without the option check. The history and
        /// participant views are refreshed after it closes whatever the result, since its callback
        /// may have saved changes.
        /// </summary>
        private void ShowDualStandView()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (data.Settings != null && !data.Settings.EnableDualStandView)
            {
                W500Localization.ShowMessage("Die Zweifachansicht ist in den Parametern deaktiviert.", "Zweifachansicht", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var form = new W3DualStandForm(data, () => SaveData()))
                W400ThemeManager.ShowDialogPrepared(form, this);
            RefreshHistory();
            RefreshParticipantViews();
        }

        private void ShowProgramHistory()
        {
            W2510History.Show(this);
        }

        /// <summary>
        /// Each maintenance action is passed in as a callback and runs only if the dialog invokes
        /// it. There is no read-only guard here, so each action needs its own checks.
        /// </summary>
        private void ShowDataManagement()
        {
            using (var form = new W3DataManagementForm(
                () => BackupData(),
                () => RestoreData(),
                () => CreateK2DemoData(),
                () => DeleteK2DemoData(),
                () => ResetAllData(),
                () => StartUninstall(),
                dataDirectory))
                W400ThemeManager.ShowDialogPrepared(form, this);
        }

        private void CreateK2DemoData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // The default button is No, and any answer other than Yes aborts before the lock is
            // requested.
            if (W500Localization.ShowMessage(
                W1713DemoData.Exists(data)
                    ? "Die vorhandenen K2-Demodaten werden vollständig durch einen frischen Demobestand ersetzt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?"
                    : "Es werden vier eindeutig als DEMO gekennzeichnete Fantasievereine mit jeweils sechs Fantasieschützen in einem gemeinsamen K2-Vereinsvergleich angelegt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?",
                "K2-Demodaten",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            string maintenanceMessage;
            // If the exclusive maintenance lock cannot be obtained, its message is shown and
            // nothing is touched.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("K2-Demodaten anlegen", out maintenanceMessage))
            {
                W500Localization.ShowMessage(maintenanceMessage, "Demodaten gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stays false until CompleteExclusiveMaintenance has run, so the finally block cancels
            // the lock on any earlier failure. An exception thrown after completion does not
            // cancel it.
            bool maintenanceCompleted = false;
            try
            {
                long generation;
                // The generation read here is passed back to SaveAuthoritativeData with the draft,
                // tying the save to the state that was loaded.
                AppData authoritative = W6100MultiUser.LoadAuthoritativeData(out generation);
                // A merged snapshot goes into the Datenrettung subfolder of the data directory
                // before anything is changed.
                W6100DataSafety.CreateVerifiedMergedSnapshot(authoritative, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN");
                // Demo records are added to a clone, so the authoritative object stays as loaded
                // if creation or saving throws.
                AppData draft = W6100MultiUser.CloneForTransaction(authoritative);
                W1713DemoDataResult result = W1713DemoData.CreateOrReplace(draft);
                AppData saved = W6100MultiUser.SaveAuthoritativeData(draft, generation);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                maintenanceCompleted = true;

                string currentId = current == null ? "" : current.Id;
                CompetitionRecord previousCurrent = current;
                bool previousUnsaved = hasUnsavedChanges;
                data = saved;
                NormalizeLoadedData(data);
                // The open competition is looked up by Id in the new data. Without an Id, or when
                // no match exists, the old object stays current.
                current = string.IsNullOrWhiteSpace(currentId)
                    ? previousCurrent
                    : (data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId) ?? previousCurrent);
                // The unsaved flag survives only when the old object is still current. If a match
                // was found in the new data, the old unsaved edits are not part of it, so the flag
                // becomes false.
                hasUnsavedChanges = previousUnsaved && object.ReferenceEquals(current, previousCurrent);
                // Records the generation now known to the multi-user layer as the one the window
                // has loaded.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();

                W500Localization.ShowMessage(
                    "K2-Demodaten wurden angelegt.\r\n\r\n" +
                    "Vereine: " + result.Clubs + "\r\nSchützen: " + result.Members +
                    "\r\nK2-Wettkämpfe: " + result.Competitions + "\r\nStartmeldungen: " + result.Starts +
                    "\r\n\r\nAlle Demodatensätze tragen die feste Demo-Gruppen-ID W-DEMO-K2-4X6-V1 und können getrennt von echten Daten gelöscht werden.",
                    "K2-Demodaten angelegt",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Reports the exception message. The finally block then releases the lock if
                // completion was not reached.
                W500Localization.ShowMessage("Die K2-Demodaten konnten nicht angelegt werden.\r\n\r\n" + ex.Message, "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!maintenanceCompleted) W6100MultiUser.CancelExclusiveMaintenance();
            }
        }
    }
}
