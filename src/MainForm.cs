/*
 * Holds the main form's state and the members that let the workflow screens read, select, advance
 * and save competitions, plus small builders for workflow dialogs. The competition list lives in
 * data, and current is the competition being edited, which may not be in that list yet.
 * WPAdvancePhase gets the open issues from WPGetPhaseIssues, advances a copy of the workflow
 * state, and hands it to WPSaveWorkflow. WPSaveWorkflow writes the copy into current, persists
 * through SaveData, and restores the old values if saving fails. Dialogs are built by adding rows
 * with WPField to a WPFields table, and grids by adding WPColumn columns to a WPGrid; cell values
 * are read back with WPCell and WPBool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW {
    public partial class MainForm : Form {
        private const string CopyrightText = "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.";
        private const int DemoDays = 45;
        private readonly string dataDirectory;
        private readonly string dataFile;
        private readonly string licenseFile;
        /// <summary>
        /// Loaded application data; its Competitions list is the saved set that the workflow
        /// properties and the save path check against by Id, and it may contain null entries, which
        /// every lookup here skips.
        /// </summary>
        private AppData data;
        /// <summary>
        /// Competition being edited, or null; it can be a new record that is not yet in
        /// data.Competitions until WPSaveWorkflow adds it.
        /// </summary>
        private CompetitionRecord current;
        private string selectedParticipantId;
        private DemoLicenseState licenseState;
        private bool licenseReadOnlyMode, isLoadingControls, hasUnsavedChanges, dirtyTrackingEnabled, dataWriteBlocked, catalogLoadFailureShown, profileSnapshotRefreshRequested, suppressProfileApplication;
        private int printPageNumber;
        private WPMTrainingStore wpTrainingStore;
        private WPMTrainingServer wpTrainingServer;
        private Label wpTrainingStatus;
        private bool wpTrainingStartScheduled;
        private W2103SignedCatalog w2103ActiveCatalog;
        private ComboBox cmbHistory;
        private CheckBox chkDeleteCompetition;
        private Button btnDeleteCompetition;
        private ComboBox cmbVenueMode, cmbHostClub, cmbGuestClub, cmbFederation, cmbType, cmbChampionship, cmbWeaponType, cmbDiscipline, cmbDistance, cmbParticipantClub;
        private Label lblGuestClubs, lblChampionship, lblDiscipline;
        private TableLayoutPanel pnlGuestClubs;
        private TextBox txtGuestClubSummary, txtCompetitionName, txtLocation, txtDirector, txtProfileSummary, txtStartNumber, txtFirstName, txtLastName, txtCalculatedTotal, txtTotalCorrectionReason, txtParticipantNote;
        private Button btnEditGuestClubs, btnParticipantDetails, btnProfileInfoToggle, btnProfileDetailClose;
        private W2309FixedInsetPanel profileButtonFrameHost;
        private Control disciplineBottomInfoPanel;
        private System.Windows.Forms.Panel pnlProfileDetailOverlay;
        private System.Windows.Forms.Label lblProfileDetailText;
        private System.Windows.Forms.Timer profileDetailCloseTimer;
        private DateTimePicker dtCompetition;
        private NumericUpDown numSeriesCount, numShotsPerSeries, numMaxPerShot, numCorrectedTotal, numTieDistance, numManualPriority;
        private Label lblStandWarning;
        private Panel pnlSeriesValues;
        private CheckBox chkUseCorrectedTotal, chkDeleteParticipant, chkTieDistanceEntered;
        private DataGridView gridParticipants, gridRanking;
        private Label lblSummary, lblStatus, lblDemoBanner;
        private PrintDocument printDocument;
        private List<RankedRow> printRows;
        private int printRowIndex;
        private Button btnNew, btnSave, btnRestore, btnParameters, btnAddParticipant, btnUpdateParticipant, btnDeleteParticipant, btnClearParticipant;
        private Button btnExcelTemplate, btnExcelImport, btnCustomDisciplines, btnCertificateCreator;
        private bool w1101InputsPaused, w1101LastClientHealthy;
        private TableLayoutPanel mainLayout;
        private Panel mainViewport;
        private TableLayoutPanel disciplineEntryTable;
        private int lastSeriesPanelWidth;
        private bool initialDisplayPrepared;
        private bool preparingInitialDisplay;
        private bool applyingResponsiveLayout;
        private bool? lastResponsivePortraitOrNarrow;
        private System.Windows.Forms.Timer seriesRebuildTimer;
        private System.Windows.Forms.Timer w6100SyncTimer;
        private long w6100LoadedGeneration;
        private Control competitionGroupControl, disciplineGroupControl, entryGroupControl, participantGroupControl, rankingGroupControl;
        private readonly bool dashboardRouteHostMode;
        private bool dashboardReusableInstance;
        private bool dashboardBackNavigationRequested;
        private bool w1703FullVersion;
        private bool w1805SelectionGuard;
        private Control w1805PendingWorkspaceTarget;
        private string w1805PendingWorkspaceStatus;
        private W2520LanServer w2520Lan;
        private W2520LanServer.Packet w2520Pending;
        private bool w2520Imported;
        private string w2520LastId;
        private Label w2520Status;

        internal CompetitionRecord WPCurrentCompetition { get { return current; } }
        /// <summary>
        /// Saved means some non-null entry in data.Competitions has the same Id; a fresh
        /// competition from NewCompetition reads as unsaved until its first successful save.
        /// </summary>
        internal bool WPCurrentIsSaved { get { return current != null && data.Competitions.Any(x => x != null && x.Id == current.Id); } }
        internal List<CompetitionRecord> WPCompetitions {
            get {
                // Saved competitions come newest date first; an unsaved current one is put at
                // index 0 whatever its date, so a new competition dated last year still heads the
                // list.
                List<CompetitionRecord> result = data.Competitions.Where(x => x != null).OrderByDescending(x => x.Date).ToList();
                if (current != null && !result.Any(x => x.Id == current.Id)) result.Insert(0, current);
                return result;
            }
        }
        string W2103CatalogPath { get { return Path.Combine(dataDirectory, "catalog", "official-shared-master.sdx"); } }
        static string VersionText { get { return W400Edition.VersionText; } }
        static string InternalUpdateVersion { get { return "7.20.4.0"; } }
        static string DevelopmentShortText { get { return W400Edition.VersionText + " / " + W400Edition.InternalBuildId + ": Installation, Freischaltung und Updates. M-Austausch, externe Wettkämpfe und persönliche Leistungsentwicklung."; } }
        static bool HasTimeLimit { get { return W1703EditionConfig.TimeLimited; } }
        static bool CertificateCreatorEnabled { get { return W1703EditionConfig.CertificateCreatorEnabled; } }
        static bool CertificateLeftLogoEditable { get { return W1703EditionConfig.CertificateLeftLogoEditable; } }
        static bool CertificateRightLogoEditable { get { return W1703EditionConfig.CertificateRightLogoEditable; } }
        static string PersonalizedUser { get { return W1703EditionConfig.DashboardPersonalizedUser; } }
        static string EditionText { get { return W1703EditionConfig.EditionText; } }
        static string LeftLogoFile { get { return W1703EditionConfig.LeftLogoFile; } }
        static string RightLogoFile { get { return W1703EditionConfig.DefaultRightLogoFile; } }
        static string RightLogoTooltip { get { return W1703EditionConfig.RightLogoTooltip; } }
        static string LicenseClub { get { return W1703EditionConfig.FixedName; } }
        static string DataSubfolder { get { return W1703EditionConfig.DataSubfolder; } }
        static string LegacyDataSubfolder { get { return W1703EditionConfig.LegacyDataSubfolder; } }
        static bool HostClubEditable { get { return W1703EditionConfig.HostClubEditable; } }
        static string FixedHostClub { get { return W1703EditionConfig.FixedHostClub; } }
        static bool DirectorEditable { get { return W1703EditionConfig.DirectorEditable; } }
        static string FixedDirector { get { return W1703EditionConfig.FixedDirector; } }
        static string SoftwareClubId { get { return W1703EditionConfig.SoftwareOrganizationId; } }
        /// <summary>
        /// The getter is true if any of these holds: the license flag, a deactivated license move,
        /// or a required client role without client write permission. The setter changes only the
        /// license flag, so assigning false does not clear the other two conditions.
        /// </summary>
        bool readOnlyMode {
            get { return licenseReadOnlyMode || W1101LicenseMove.IsDeactivated || W1703EditionConfig.RequiresClientRole && !W6100MultiUser.ClientWritesAllowed; }
            set { licenseReadOnlyMode = value; }
        }
        internal bool IsDashboardRouteHostForThemeWatcher { get { return dashboardRouteHostMode; } }
        internal bool HasPendingW1805Workspace { get { return w1805PendingWorkspaceTarget != null; } }
        /// <summary>
        /// Returns true at once if the id is already current. Otherwise the user may cancel over an
        /// unfinished participant draft, and an id that is not in the saved data gives false. The
        /// history list is rebuilt around the present selection, and the matching item is selected.
        /// The result is read back from current, so it is true only if that selection actually
        /// switched current to the id.
        /// </summary>
        internal bool WPSelectCompetition(string id) {
            if (current != null && current.Id == id) return true;
            if (!W1805ConfirmParticipantDraft(WPWorkflowText.T("Veranstaltung"))) return false;
            if (data.Competitions.FirstOrDefault(x => x != null && x.Id == id) == null) return false;
            RefreshHistory(current == null ? "" : current.Id);
            cmbHistory.SelectedItem = cmbHistory.Items.OfType<CompetitionRecord>().FirstOrDefault(x => x.Id == id);
            return current != null && current.Id == id;
        }
        internal void WPNewCompetition() { NewCompetition(); }
        /// <summary>
        /// Phase 6 with a competition present also gets the closure issues, passed through
        /// program-text localization before being appended to the core workflow issues.
        /// </summary>
        internal List<string> WPGetPhaseIssues(int phase) {
            List<string> issues = WPWorkflowCore.Issues(data, current, WPWorkflowCore.State(current), phase);
            if (phase == 6 && current != null) issues.AddRange(W1805ClosureIssues().Select(W500Localization.ProgramText));
            return issues;
        }
        /// <summary>
        /// Persists a new workflow state for current. All guards run before ReadControlsToCurrent,
        /// so a refused save leaves current untouched by form input. Cancelling the draft prompt
        /// throws OperationCanceledException, which WPAdvancePhase turns into a plain false.
        /// </summary>
        void WPSaveWorkflow(WPWorkflowState state, string ruleVersion) {
            if (readOnlyMode || W6100MultiUser.ClientModeSelected) throw new InvalidOperationException(WPWorkflowText.T("Dieser Bereich ist schreibgeschützt."));
            if (dataWriteBlocked) throw new InvalidOperationException(dataLoadFailure);
            if (current == null) throw new InvalidOperationException(WPWorkflowText.T("Bitte einen Wettkampf anlegen oder auswählen."));
            if (!W1805ConfirmParticipantDraft(WPWorkflowText.T("Speichern"))) throw new OperationCanceledException();
            ReadControlsToCurrent();
            CompetitionRecord target = current;
            // Old values are kept so a failed save can restore current exactly, including its
            // absence from the competition list.
            WPWorkflowState oldState = target.Workflow;
            string oldRuleVersion = target.RuleVersion;
            int oldRevision = target.Revision;
            DateTime oldModified = target.ModifiedAt;
            bool existed = data.Competitions.Any(x => x != null && x.Id == target.Id);
            target.Workflow = WPWorkflowCore.Clone(state);
            // The state is stored as a clone, so later changes to the caller's object do not reach
            // the saved record. A null rule version is stored as an empty string.
            target.RuleVersion = ruleVersion ?? "";
            // The revision never drops below 2 after a save: 0 or 1 becomes 2, and 5 becomes 6.
            target.Revision = Math.Max(1, target.Revision) + 1;
            target.ModifiedAt = DateTime.Now;
            if (!existed) data.Competitions.Add(target);
            try {
                SaveData();
                // The unsaved flag is cleared only after SaveData returns without throwing.
                hasUnsavedChanges = false;
                RefreshHistory(target.Id);
            } catch (Exception ex) {
                // On a generation conflict the new values stay in memory and are not rolled back;
                // every other failure restores the snapshot. In both cases the exception is
                // rethrown to the caller.
                if (!IsW6100GenerationConflict(ex)) {
                    target.Workflow = oldState;
                    target.RuleVersion = oldRuleVersion;
                    target.Revision = oldRevision;
                    target.ModifiedAt = oldModified;
                    if (!existed) data.Competitions.Remove(target);
                }
                throw;
            }
        }
        /// <summary>
        /// Returns false without changes when no competition is open, when open issues exist (they
        /// are shown one per line), when the user cancels, or when any step throws; the error
        /// message is shown in that last case.
        /// </summary>
        internal bool WPAdvancePhase() {
            try {
                if (current == null) return false;
                // A copy of the current state is advanced, so the object returned by
                // State(current) is not the one passed to Advance; the copy reaches the record
                // only through WPSaveWorkflow.
                WPWorkflowState state = WPWorkflowCore.Clone(WPWorkflowCore.State(current));
                // The issues are computed for the phase of the copy before advancing, so they
                // describe the phase being left.
                List<string> issues = WPGetPhaseIssues(WPWorkflowCore.Phase(state));
                if (issues.Count > 0) {
                    W500Localization.ShowMessage(this, string.Join(Environment.NewLine, issues.ToArray()), WPWorkflowText.T("Offene Prüfpunkte"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                WPWorkflowCore.Advance(data, current, state, WPWorkflowText.T("Prüfpunkte erfüllt"));
                // The existing rule version is passed on unchanged; only the workflow state and
                // revision change here.
                WPSaveWorkflow(state, current.RuleVersion);
                return true;
            } catch (OperationCanceledException) {
                return false;
            } catch (Exception ex) {
                W500Localization.ShowMessage(this, ex.Message, W400Edition.VersionText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        static string WPT(string text) { return WPWorkflowText.T(text); }
        /// <summary>
        /// Every dialog helper sets the same Tag string on the controls it creates, and the text
        /// passes through WPT before display.
        /// </summary>
        static Label WPDialogLabel(string text) { return new Label { Text = WPT(text), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false, UseMnemonic = false, Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(3) }; }
        static Button WPDialogButton(string text) { return new Button { Text = WPT(text), AutoSize = true, MinimumSize = new Size(125, 40), Margin = new Padding(5), Padding = new Padding(10, 2, 10, 2), UseMnemonic = false, AutoEllipsis = false, Tag = "NO_NUMBER;NO_LOCALIZE" }; }
        /// <summary>
        /// Two columns: a fixed 240-pixel caption column and an input column taking the rest.
        /// RowCount starts at 0 and grows by one with each WPField call.
        /// </summary>
        static TableLayoutPanel WPFields() { return new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 0, Padding = new Padding(10), Tag = "NO_NUMBER;NO_LOCALIZE", ColumnStyles = { new ColumnStyle(SizeType.Absolute, 240f), new ColumnStyle(SizeType.Percent, 100f) } }; }
        /// <summary>
        /// Appends one caption and input row. The post-increment gives the new row's index, so the
        /// first call uses row 0 and leaves RowCount at 1. The input's Dock, Margin and Tag are
        /// overwritten, so values set on it beforehand are lost.
        /// </summary>
        static void WPField(TableLayoutPanel panel, string caption, Control input, int height) {
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var label = WPDialogLabel(caption);
            label.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            panel.Controls.Add(label, 0, row);
            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(5);
            input.Tag = "NO_NUMBER;NO_LOCALIZE";
            panel.Controls.Add(input, 1, row);
        }
        /// <summary>
        /// A null value becomes an empty box. Multiline boxes also get a vertical scrollbar and
        /// accept Enter as a new line instead of passing it to the dialog.
        /// </summary>
        static TextBox WPTextField(string value, bool multiple) { return new TextBox { Text = value ?? "", Multiline = multiple, ScrollBars = multiple ? ScrollBars.Vertical : ScrollBars.None, AcceptsReturn = multiple, Tag = "NO_NUMBER;NO_LOCALIZE" }; }
        static DataGridView WPGrid() {
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, Tag = "NO_NUMBER;NO_LOCALIZE", DefaultCellStyle = { WrapMode = DataGridViewTriState.True }, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells };
            // Cell formatting and parsing errors are rethrown instead of being swallowed by the
            // grid.
            grid.DataError += (s, e) => { e.ThrowException = true; };
            return grid;
        }
        /// <summary>
        /// Columns cannot be sorted, so rows keep the order they were added in, which WPCell and
        /// WPBool reads can rely on.
        /// </summary>
        static void WPColumn(DataGridView grid, string key, string caption, bool readOnly, int minWidth) { grid.Columns.Add(new DataGridViewTextBoxColumn { Name = key, HeaderText = WPT(caption), ReadOnly = readOnly, MinimumWidth = minWidth, SortMode = DataGridViewColumnSortMode.NotSortable }); }
        /// <summary>
        /// A null cell value converts to an empty string before trimming, so an empty cell reads as
        /// "" and "  12 " reads as "12".
        /// </summary>
        static string WPCell(DataGridViewRow row, string key) { return Convert.ToString(row.Cells[key].Value).Trim(); }
        /// <summary>
        /// True only for a boxed bool true; null, a missing value or the text "true" all read as
        /// false.
        /// </summary>
        static bool WPBool(DataGridViewRow row, string key) { return row.Cells[key].Value is bool && (bool)row.Cells[key].Value; }
    }
}
