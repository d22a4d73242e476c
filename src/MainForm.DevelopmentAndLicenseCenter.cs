/*
 * Builds three modal dialogs on the main form: a per-shooter performance development view, a
 * license center and a license move dialog. In the development view, every filter control calls
 * one shared refresh lambda. That lambda rebuilds a summary grid, with one row per rule key, and a
 * newest-first samples grid. Selecting a summary row highlights the samples that share its key,
 * and print and CSV act on whichever grid the report combo picks. The license center reloads the
 * license state before it builds its buttons. A shared refreshPresentation lambda then recomputes
 * the buttons' text, enabled and visible state after activation or a move, and the move dialog it
 * opens offers a data backup, an online request and, in some states, a legacy move.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Shows the development dialog modally; the using block disposes the form and its controls
        /// once the dialog returns.
        /// </summary>
        private void ShowW1101PersonalDevelopment()
        {
            using (var frm = new Form())
            {
            frm.Text = W1101Text.T("Route.development");
            frm.Size = new Size(1160, 760);
            frm.MinimumSize = new Size(850, 580);
            frm.StartPosition = FormStartPosition.CenterParent;
            frm.AutoScaleMode = AutoScaleMode.Dpi;
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(12),
                Tag = "NO_LOCALIZE"
            };
            // The four absolute rows hold the hint, the filters, the period controls and the
            // checkbox. The two percent rows split the remaining height 40/60 between the summary
            // and samples grids, and the final 104-pixel row holds the buttons, which gives the
            // seven rows declared above.
            foreach (var height in new[] { 72f, 44f, 70f, 44f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
            root.Controls.Add(new Label { Text = W1101Text.T("PerformanceHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }, 0, 0);
            var shooter = W1101ShooterCombo(false);
            var category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Tag = "NO_LOCALIZE" };
            // The item order must match the type-key array in refresh, because the selected index
            // is used directly as an index into that array.
            foreach (var key in new[] { "AllTypes", "Training", "Competition", "Championship" }) category.Items.Add(W1101Text.T(key));
            category.SelectedIndex = 0;
            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Tag = "NO_LOCALIZE" };
            filters.Controls.AddRange(new Control[] { W1101FilterLabel("Shooter"), shooter, W1101FilterLabel("Type"), category });
            root.Controls.Add(filters, 0, 1);
            var dates = W1101CreatePeriodControls();
            root.Controls.Add(dates.Panel, 0, 2);
            var include = new CheckBox { Text = W1101Text.T("ExternalInclude"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
            root.Controls.Add(include, 0, 3);
            var summary = W1101NewGrid(new[] { "Discipline", "RuleVersion", "Source", "Count", "AverageResult", "Unit", "Average", "Change" });
            summary.MultiSelect = false;
            root.Controls.Add(summary, 0, 4);
            var samples = W1101NewGrid(new[] { "Date", "Type", "Discipline", "RuleVersion", "Result", "Maximum", "%", "Source" });
            root.Controls.Add(samples, 0, 5);
            // With RightToLeft flow the first control added, close, sits at the far right, and the
            // report combo ends up leftmost.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Tag = "NO_LOCALIZE" };
            var close = W1101UiSettings.NewButton("Close");
            var print = W1101UiSettings.NewButton("PrintPdf");
            var csv = W1101UiSettings.NewButton("ExportCsv");
            var report = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 235, Tag = "NO_LOCALIZE", Margin = new Padding(4, 11, 4, 4) };
            report.Items.AddRange(new object[] { W1101Text.T("Summary"), W1101Text.T("IndividualResults") });
            report.SelectedIndex = 0;
            buttons.Controls.AddRange(new Control[] { close, print, csv, report });
            root.Controls.Add(buttons, 0, 6);
            // Set while refresh assigns include.Checked in code, so the CheckedChanged handler
            // ignores that change. Without it, every refresh would save the member's setting again
            // and then call refresh recursively.
            bool changing = false;
            Action refresh = () =>
            {
                var member = W1101CurrentMember(shooter);
                changing = true;
                // The checkbox can only be edited when a member is selected, the form is not
                // read-only and client mode is not selected.
                include.Enabled = member != null && !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                include.Checked = member != null && member.ExternalResultsInOverallStatistics == true;
                changing = false;
                // Both grids are cleared before the early return, so no member or a From date
                // after the To date leaves them empty rather than showing stale rows.
                summary.Rows.Clear();
                samples.Rows.Clear();
                if (member == null || dates.From.Value.Date > dates.To.Value.Date) return;
                // Math.Max maps a SelectedIndex of -1 to 0, so an unselected combo behaves like
                // the first entry, which passes an empty type string to Build.
                var type = new[] { "", "training", "wettkampf", "meisterschaft" }[Math.Max(0, category.SelectedIndex)];
                var all = W1101Performance.Build(data, member.Id, dates.From.Value, dates.To.Value, type);
                // Each rule key yields one summary row; discipline, rule version, source and unit
                // are taken from the group's first sample.
                foreach (var group in all.GroupBy(x => x.RuleKey))
                {
                    // Only samples with a percent value take part, sorted by date so that First
                    // and Last are the earliest and latest.
                    var percents = group.Where(x => x.Percent.HasValue).OrderBy(x => x.Date).ToList();
                    var first = group.First();
                    var average = percents.Count == 0 ? "—" : percents.Average(x => x.Percent.Value).ToString("0.##");
                    // Change is the latest minus the earliest percent and needs at least two
                    // values. For example, 82.5 then 87 gives "+4.5", 87 then 82.5 gives "-4.5",
                    // and equal values give "0" through the third format section.
                    var change = percents.Count < 2 ? "—" : (percents.Last().Percent.Value - percents.First().Percent.Value).ToString("+0.##;-0.##;0");
                    // The result average uses the raw Total, and only from samples that have
                    // derived metrics and a non-blank score unit; if there are none it shows a
                    // dash.
                    var derivedEntries = group.Where(x => x.DerivedMetricsAvailable && !string.IsNullOrWhiteSpace(x.ScoreUnit)).ToList();
                    var derivedAverage = derivedEntries.Count == 0 ? "—" : derivedEntries.Average(x => x.Total).ToString("0.##");
                    int idx = summary.Rows.Add(first.Discipline, string.IsNullOrWhiteSpace(first.RuleVersion) ? W1101Text.T("Unknown") : first.RuleVersion, first.Source, group.Count(), derivedAverage, W500Localization.ProgramText(first.ScoreUnit), average, change);
                    // The tag keeps the rule key so the SelectionChanged handler can find the
                    // matching sample rows.
                    summary.Rows[idx].Tag = group.Key;
                }
                foreach (var item in all.OrderByDescending(x => x.Date))
                {
                    int idx = samples.Rows.Add(item.Date.ToShortDateString(), W1101Text.SessionType(item.Type), item.Discipline, item.RuleVersion, item.Total.ToString("0.##"), item.Maximum > 0m ? item.Maximum.ToString("0.##") : "—", item.Percent.HasValue ? item.Percent.Value.ToString("0.##") : "—", item.Source);
                    // The tag keeps the whole sample, whose RuleKey is compared against the
                    // selected summary row's tag.
                    samples.Rows[idx].Tag = item;
                }
            };
            // Every filter change triggers a full rebuild of both grids from the data.
            shooter.SelectedIndexChanged += (a, b) => refresh();
            category.SelectedIndexChanged += (a, b) => refresh();
            dates.Period.SelectedIndexChanged += (a, b) => refresh();
            dates.From.ValueChanged += (a, b) => refresh();
            dates.To.ValueChanged += (a, b) => refresh();
            // Saves the member's choice and then refreshes. If saving fails, the error is shown
            // and the refresh still runs, so the checkbox falls back to the member's stored value.
            include.CheckedChanged += (a, b) =>
            {
                if (changing) return;
                var member = W1101CurrentMember(shooter);
                if (member == null) return;
                try { W1101SetExternalStatistics(member, include.Checked); }
                catch (Exception ex) { MessageBox.Show(frm, W1101Text.T("SaveFailed") + Environment.NewLine + ex.Message, frm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                refresh();
            };
            summary.SelectionChanged += (a, b) =>
            {
                var selectedKey = summary.SelectedRows.Count == 0 ? null : summary.SelectedRows[0].Tag as string;
                // Clearing first ensures only the samples of the currently selected group stay
                // highlighted.
                samples.ClearSelection();
                foreach (DataGridViewRow row in samples.Rows)
                {
                    var sample = row.Tag as W1101PerformanceSample;
                    if (sample != null && sample.RuleKey == selectedKey) row.Selected = true;
                }
            };
            print.Click += (a, b) =>
            {
                var member = W1101CurrentMember(shooter);
                // The title joins the form text, the member's full name (empty if none) and the
                // chosen period, separated by middle dots.
                var title = frm.Text + " · " + (member == null ? "" : member.FullName) + " · " + dates.From.Value.ToShortDateString() + " – " + dates.To.Value.ToShortDateString();
                // Report index 0 prints the summary grid; any other choice prints the individual
                // samples.
                W1101PrintGrid(report.SelectedIndex == 0 ? summary : samples, title);
            };
            csv.Click += (a, b) => W1101ExportGridCsv(report.SelectedIndex == 0 ? summary : samples);
            close.Click += (a, b) => frm.Close();
            frm.CancelButton = close;
            frm.Controls.Add(root);
            // Fills the grids once before the dialog is shown, because no filter event has fired
            // yet.
            refresh();
                W400ThemeManager.ShowDialogPrepared(frm, this);
            }
        }

        /// <summary>
        /// Shows the license center modally; its buttons reflect role, full-version, deactivation
        /// and pending-role-change state.
        /// </summary>
        private void ShowW1101LicenseCenter()
        {
            // Reloads license and activation state and re-evaluates the license so the controls
            // below read current values.
            W6320ProLicense.Refresh(); W6320Activation.Refresh(); EvaluateLicense();
            using (var frm = new Form { Text = W1101LicenseWords.Title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(820, 470), MinimumSize = new Size(720, 430), AutoScaleMode = AutoScaleMode.Dpi })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
                var status = new Label { AutoSize = true, MaximumSize = new Size(740, 0), Font = new Font("Segoe UI", 13, FontStyle.Bold), Text = W1130ActivationGuide.LicenseCenterStatusText() };
                panel.Controls.Add(status);
                // Declared before the button handlers so they can capture it; it is assigned
                // before the dialog opens, so every click finds it set.
                Action refreshPresentation = null;
                var customerActivation = new Button { Text = W2000ActivationUi.Title, AutoSize = true, Enabled = W1703InstalledRole.IsW1 && !W1101RoleSetup.RoleChangePending };
                // After the activation dialog closes, the license is re-evaluated and both the
                // main UI and this dialog are updated.
                customerActivation.Click += (a, b) => { W2000ActivationUi.Show(frm); EvaluateLicense(); ApplyLicenseStateToUi(); refreshPresentation(); };
                panel.Controls.Add(customerActivation);
                var idLabel = new Label { Text = W1101LicenseWords.Identity + " (" + W1703InstalledRole.FolderName + ")", AutoSize = true, Margin = new Padding(0, 20, 0, 6) };
                panel.Controls.Add(idLabel);
                var id = new TextBox { ReadOnly = true, Text = W6320ProLicense.InstallationId, Width = 650, Font = new Font("Consolas", 13) };
                panel.Controls.Add(id);
                var copy = new Button { Text = W1101LicenseWords.Copy, AutoSize = true };
                // An empty identifier is skipped because Clipboard.SetText throws on an empty
                // string.
                copy.Click += (a, b) => { if (!string.IsNullOrEmpty(id.Text)) Clipboard.SetText(id.Text); };
                panel.Controls.Add(copy);
                var update = new Label { Text = W1101LicenseWords.UpdateHint, AutoSize = true, MaximumSize = new Size(740, 0), Margin = new Padding(0, 14, 0, 14) };
                panel.Controls.Add(update);
                // The caption switches to managing the existing license file when the guide state
                // is Full; otherwise it offers an import.
                var activate = new Button { Text = W1130ActivationGuide.ReadState() == W1130GuideState.Full ? W2530Navigation.T("Vorhandene Lizenzdatei verwalten") : W1101LicenseWords.Import, AutoSize = true, Enabled = W1703InstalledRole.IsW1 && !W1101LicenseMove.IsDeactivated && !W1101RoleSetup.RoleChangePending };
                activate.Click += (a, b) =>
                {
                    using (var open = new OpenFileDialog { Filter = "W (*.wliz)|*.wliz", CheckFileExists = true, Multiselect = false })
                    {
                        if (open.ShowDialog(frm) != DialogResult.OK) return;
                        W6320ActivationImportResult r;
                        // An exception from the import is shown as a warning and ends the handler;
                        // a null result shows nothing.
                        try { r = W2000ActivationUi.ImportLicense(frm, open.FileName); }
                        catch (Exception ex) { MessageBox.Show(frm, ex.Message, W1101LicenseWords.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        if (r == null) return;
                        W500Localization.ShowMessage(frm, r.Message, W1101LicenseWords.Title, MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        // Only a successful import refreshes the license, the UI and the club
                        // combos and closes the center; a failed one leaves it open after the
                        // message.
                        if (r.Success) { EvaluateLicense(); ApplyLicenseStateToUi(); RefreshClubCombos(); frm.Close(); }
                    }
                };
                panel.Controls.Add(activate);
                // Moving is allowed for a full version, or while already deactivated so that a
                // started move can be continued.
                var move = new Button { Text = W1101LicenseWords.Move, AutoSize = true, Enabled = W1703InstalledRole.IsW1 && (W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated) };
                move.Click += (a, b) => { ShowW1101LicenseMove(frm); EvaluateLicense(); ApplyLicenseStateToUi(); refreshPresentation(); };
                panel.Controls.Add(move);
                var clientSetup = new Button { Text = W1101RoleSetupWords.Title, AutoSize = true, Visible = W1703InstalledRole.IsW1 && !W6320Activation.IsFullVersion && !W1101LicenseMove.IsDeactivated };
                // If the client setup left a role change pending, the center closes, since its
                // buttons would now be disabled.
                clientSetup.Click += (a, b) => { ShowW1101ClientSetup(); if (W1101RoleSetup.RoleChangePending) frm.Close(); };
                panel.Controls.Add(clientSetup);
                // Repeats the initial text, enabled and visible expressions used when the buttons
                // were created; both places must be changed together.
                refreshPresentation = () =>
                {
                    var full = W1130ActivationGuide.ReadState() == W1130GuideState.Full;
                    status.Text = W1130ActivationGuide.LicenseCenterStatusText();
                    customerActivation.Text = W2000ActivationUi.Title;
                    customerActivation.Enabled = W1703InstalledRole.IsW1 && !W1101RoleSetup.RoleChangePending;
                    activate.Text = full ? W2530Navigation.T("Vorhandene Lizenzdatei verwalten") : W1101LicenseWords.Import;
                    activate.Enabled = W1703InstalledRole.IsW1 && !W1101LicenseMove.IsDeactivated && !W1101RoleSetup.RoleChangePending;
                    move.Enabled = W1703InstalledRole.IsW1 && (W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated);
                    clientSetup.Visible = W1703InstalledRole.IsW1 && !W6320Activation.IsFullVersion && !W1101LicenseMove.IsDeactivated;
                };
                refreshPresentation();
                // The pending-role-change note is added only when the dialog is built;
                // refreshPresentation does not add or remove it.
                if (W1101RoleSetup.RoleChangePending)
                    panel.Controls.Add(new Label { Text = W1101RoleSetupWords.PendingMessage, AutoSize = true, MaximumSize = new Size(740, 0) });
                // DialogResult.Cancel closes the modal form on click without a handler, and as
                // CancelButton it also answers Escape.
                var close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel };
                panel.Controls.Add(close);
                frm.CancelButton = close; frm.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(frm, this);
            }
        }

        /// <summary>
        /// Shows the license move steps with backup, online request and, when needed, legacy move
        /// actions, owned by the given window.
        /// </summary>
        private void ShowW1101LicenseMove(IWin32Window owner)
        {
            using (var frm = new Form { Text = W1101LicenseWords.Move, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(790, 430), MinimumSize = new Size(440, 350), AutoScaleMode = AutoScaleMode.Dpi })
            {
                // The owner may not be a Control, so the form itself is used to pick the screen.
                var parentControl = owner as Control ?? frm;
                Rectangle work = Screen.FromControl(parentControl).WorkingArea;
                // Shrinks the form to fit the working area with 24 pixels to spare; on a
                // 728-pixel-high working area the height is capped at 704.
                frm.Size = new Size(Math.Min(frm.Width, work.Width - 24), Math.Min(frm.Height, work.Height - 24));
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(14), Tag = "NO_LOCALIZE;NO_NUMBER" };
                // The steps text takes all spare height, while the action row sizes to its buttons
                // and wraps them when the window is narrow.
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var steps = new TextBox { Text = W2000ActivationUi.V6Words("MoveSteps"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" };
                layout.Controls.Add(steps, 0, 0);
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
                var backup = new Button { Text = W1101LicenseWords.Backup, AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
                backup.Click += (a, b) => {
                    // The timestamp down to seconds gives each backup a distinct default name.
                    using (var save = new SaveFileDialog { Title = W1101LicenseWords.Backup, Filter = "W (*.xml)|*.xml", FileName = "W-Lizenzumzug-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml", OverwritePrompt = true })
                    {
                        if (save.ShowDialog(frm) != DialogResult.OK) return;
                        // SaveData runs first so the backup includes the current in-memory data.
                        // The check mark appears only after a successful save; a failure shows a
                        // warning and leaves the caption unchanged.
                        try { SaveData(); W6100DataSafety.SaveVerifiedFullBackup(data, save.FileName); backup.Text = "✓ " + W1101LicenseWords.Backup; }
                        catch (Exception ex) { MessageBox.Show(frm, ex.Message, W1101LicenseWords.Backup, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }
                };
                // The online request is disabled once this installation is deactivated.
                var online = new Button { Text = W2000ActivationUi.V6Words("RequestHere"), AutoSize = true, Enabled = !W1101LicenseMove.IsDeactivated, Tag = "NO_LOCALIZE;NO_NUMBER" };
                online.Click += (a, b) => W2000ActivationUi.Show(frm, true);
                actions.Controls.Add(backup); actions.Controls.Add(online);
                var identity = W6320Activation.VerifiedPersonalIdentity;
                // The legacy move appears when there is no verified personal identity, when that
                // identity is not V6, or when the installation is already deactivated.
                if (identity == null || !identity.IsV6 || W1101LicenseMove.IsDeactivated)
                {
                    var legacy = new Button { Text = W2000ActivationUi.V6Words("LegacyMove"), AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
                    legacy.Click += (a, b) => ShowW1101LegacyLicenseMove(frm);
                    actions.Controls.Add(legacy);
                }
                var close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel, Tag = "NO_LOCALIZE;NO_NUMBER" };
                actions.Controls.Add(close);
                frm.CancelButton = close;
                layout.Controls.Add(actions, 0, 1);
                frm.Controls.Add(layout);
                // The passed owner, not this form, owns the dialog, so it stays above the license
                // center.
                W400ThemeManager.ShowDialogPrepared(frm, owner);
            }
        }
    }
}
