/*
 * Builds a network diagnostics text, asks for elevated firewall rules, and hosts two modal
 * dialogs: one exports and imports custom discipline records as exchange files, the other shows an
 * installation status report that can be saved or opened as HTML. Both dialogs work the same way:
 * a file is written first, its path is kept in a local that the click handlers capture, and only
 * then are the email and whatsapp share buttons enabled. The share helpers check again that the
 * file still exists. Each successful write records a history event, and a failed record only adds
 * a warning and never undoes the operation. Import changes a cloned list, assigns it to data and
 * saves it, and rolls back through RecoverW6400DisciplineMutation if saving throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Builds a plain-text report with one "label: value" line per item, followed by a port
        /// section and a closing notice. The timestamp uses a fixed dd.MM.yyyy format whatever the
        /// culture is, while the counts are formatted with CurrentCulture.
        /// </summary>
        private string BuildW6400NetworkCheck()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(W6400Text.T("LabelTime") + ": " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            builder.AppendLine(W6400Text.T("LabelComputer") + ": " + Environment.MachineName);
            builder.AppendLine(W6400Text.T("WindowsNetworkAvailable") + ": " + (NetworkInterface.GetIsNetworkAvailable() ? W6400Text.T("Yes") : W6400Text.T("No")));
            builder.AppendLine(W6400Text.T("LabelLicense") + ": " + W6320ProLicense.StatusText);
            builder.AppendLine(W6400Text.T("AllowedWorkstations") + ": " + W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture));
            builder.AppendLine(W6400Text.T("ConfiguredRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            builder.AppendLine(W6400Text.T("ActiveRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole));
            builder.AppendLine(W6400Text.T("StatusLabel") + ": " + W6100MultiUser.StatusMessage);
            builder.AppendLine(W6400Text.T("ConnectedWorkstations") + ": " + W6100MultiUser.ConnectedClientCount.ToString(CultureInfo.CurrentCulture));
            // The pairing code is only added while this instance is acting as server. Clients
            // never see it here.
            if (W6100MultiUser.IsServer)
            {
                builder.AppendLine(W6400Text.T("PairingCode") + ": " + W6100MultiUser.ServerPairingCodeDisplay + " " + W6400Text.T("PairingCodeNotice"));
            }

            builder.AppendLine();
            // Both listener tables are read inside one try, so any exception from
            // IPGlobalProperties becomes a single PortCheckFailed line and the rest of the report
            // is still returned.
            try
            {
                IPEndPoint[] tcp = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                IPEndPoint[] udp = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
                // Only the port number is compared. A listener bound to any local address counts
                // as a match.
                bool tcpUsed = tcp.Any(x => x.Port == W6100MultiUser.TcpPort);
                bool udpUsed = udp.Any(x => x.Port == W6100MultiUser.DiscoveryPort);
                // A taken port is read as this program's own listener only when IsServer is true.
                // For example, a client that finds TCP TcpPort taken reports AlreadyInUse, while a
                // server reports ServerListening for the same state.
                builder.AppendLine("TCP " + W6100MultiUser.TcpPort + ": " + (!tcpUsed ? W6400Text.T("LocallyFree") : (W6100MultiUser.IsServer ? W6400Text.T("ServerListening") : W6400Text.T("AlreadyInUse"))));
                builder.AppendLine("UDP " + W6100MultiUser.DiscoveryPort + ": " + (!udpUsed ? W6400Text.T("LocallyFree") : (W6100MultiUser.IsServer ? W6400Text.T("SearchListening") : W6400Text.T("AlreadyInUse"))));
            }
            catch (Exception ex)
            {
                builder.AppendLine(W6400Text.T("PortCheckFailed") + ": " + ex.Message);
            }

            builder.AppendLine();
            builder.AppendLine(W6400Text.T("NetworkOfflineNotice"));
            return builder.ToString();
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, then runs two elevated netsh calls
        /// one after the other. If the first call throws, the second never runs, no history event
        /// is recorded, and the catch shows FirewallFailed.
        /// </summary>
        private void ConfigureW6400Firewall(IWin32Window owner)
        {
            if (W500Localization.ShowMessage(owner, W6400Text.T("FirewallPrompt"), W6400Text.T("FirewallTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Both rules allow inbound traffic on the private profile only. The port numbers
                // are written into the argument strings and are not read from W6100MultiUser.
                RunElevatedNetsh("advfirewall firewall add rule name=\"W Schießsport-Manager TCP 52100\" dir=in action=allow protocol=TCP localport=52100 profile=private");
                RunElevatedNetsh("advfirewall firewall add rule name=\"W Schießsport-Manager UDP 52101\" dir=in action=allow protocol=UDP localport=52101 profile=private");
                string historyError;
                // This runs only after both netsh calls have succeeded. A failed history record
                // turns the success message's icon into a warning, but the rules still count as
                // created.
                bool historyRecorded = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventNetwork"), W6400Text.T("EventFirewallRequested"), out historyError);
                W500Localization.ShowMessage(owner, W6400Text.T("FirewallDone") + W6400HistoryWarning(historyRecorded, historyError), W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, historyRecorded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, W6400Text.T("FirewallFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// UseShellExecute must be true for the runas verb to take effect, and runas is what asks
        /// Windows for elevation. WaitForExit blocks the calling thread until netsh ends. A
        /// non-zero exit code becomes an InvalidOperationException that carries the code, which the
        /// caller catches.
        /// </summary>
        private static void RunElevatedNetsh(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh.exe", arguments);
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(startInfo))
            {
                // With shell execute, Process.Start can return null when no new process object is
                // produced. That case is treated as a failure to start.
                if (process == null) { throw new InvalidOperationException(W6400Text.T("NetshStartFailed")); }
                process.WaitForExit();
                if (process.ExitCode != 0) { throw new InvalidOperationException(W6400Text.F("NetshExitCode", process.ExitCode)); }
            }
        }

        private void ShowW6400DisciplineExchange()
        {
            // In read-only mode the whole dialog is replaced by the expired notice, so neither
            // export nor import can run.
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }

            using (Form form = new Form())
            {
                form.Text = W6400Text.T("DisciplineForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(940, 670);
                form.MinimumSize = new Size(800, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 1;
                root.RowCount = 4;
                root.Padding = new Padding(18);
                // The header row is 58 high, the filter row 52, the list takes all the rest, and
                // the action bar is 82, the same base height that BindWrappedFlowHeight gets
                // later.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));

                Label header = new Label();
                header.Dock = DockStyle.Fill;
                header.Text = W6400Text.T("DisciplineHeader");
                header.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
                header.ForeColor = Color.FromArgb(11, 78, 162);
                header.TextAlign = ContentAlignment.MiddleLeft;
                header.Tag = "NO_LOCALIZE";

                FlowLayoutPanel controls = new FlowLayoutPanel();
                controls.Dock = DockStyle.Fill;
                controls.WrapContents = false;

                ComboBox view = new ComboBox();
                view.Width = 260;
                view.Height = 34;
                view.DropDownStyle = ComboBoxStyle.DropDownList;
                // Index 0 means only the current customer's submissions and index 1 means all
                // custom disciplines. Both refresh and import test SelectedIndex == 0, so this
                // item order must stay as it is.
                view.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                view.SelectedIndex = 0;
                view.Tag = "NO_LOCALIZE";

                CheckBox showHidden = new CheckBox();
                showHidden.Width = 245;
                showHidden.Height = 34;
                showHidden.Text = W6400Text.T("ShowHidden");
                showHidden.Padding = new Padding(8, 4, 0, 0);
                showHidden.Tag = "NO_LOCALIZE";

                Label hint = new Label();
                hint.AutoSize = true;
                hint.Padding = new Padding(8, 7, 0, 0);
                hint.Text = W6400Text.T("CheckHint");
                hint.Tag = "NO_LOCALIZE";

                controls.Controls.Add(view);
                controls.Controls.Add(showHidden);
                controls.Controls.Add(hint);

                CheckedListBox list = new CheckedListBox();
                list.Dock = DockStyle.Fill;
                list.CheckOnClick = true;
                list.Font = new Font("Segoe UI", 10F);
                list.IntegralHeight = false;
                list.Tag = "NO_LOCALIZE";

                FlowLayoutPanel actions = new FlowLayoutPanel();
                actions.Dock = DockStyle.Fill;
                // Because the flow runs right to left, close (added first) sits at the far right
                // and import (added last) at the left.
                actions.FlowDirection = FlowDirection.RightToLeft;
                actions.WrapContents = true;
                actions.AutoScroll = false;
                actions.Padding = new Padding(0, 12, 0, 0);

                Button close = new Button();
                close.Text = W6400Text.T("Back");
                close.Width = 120;
                close.Height = 46;
                close.DialogResult = DialogResult.OK;
                close.Tag = "NO_LOCALIZE";

                Button email = new Button();
                email.Text = W6400Text.T("OpenEmail");
                email.Width = 130;
                email.Height = 46;
                // Email and whatsapp stay disabled until an export in this dialog succeeds,
                // because they share the exported file.
                email.Enabled = false;
                email.Tag = "NO_LOCALIZE";

                Button whatsapp = new Button();
                whatsapp.Text = W6400Text.T("PrepareWhatsApp");
                whatsapp.Width = 170;
                whatsapp.Height = 46;
                whatsapp.Enabled = false;
                whatsapp.Tag = "NO_LOCALIZE";

                Button export = new Button();
                export.Text = W6400Text.T("ExportSelection");
                export.Width = 175;
                export.Height = 46;
                export.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                export.Tag = "NO_LOCALIZE";

                Button import = new Button();
                import.Text = W6400Text.T("ImportFile");
                import.Width = 155;
                import.Height = 46;
                import.Tag = "NO_LOCALIZE";

                SetW6400Help(view, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineList");
                SetW6400Help(export, "TipDisciplineExport");
                SetW6400Help(import, "TipDisciplineImport");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");

                actions.Controls.Add(close);
                actions.Controls.Add(email);
                actions.Controls.Add(whatsapp);
                actions.Controls.Add(export);
                actions.Controls.Add(import);

                root.Controls.Add(header, 0, 0);
                root.Controls.Add(controls, 0, 1);
                root.Controls.Add(list, 0, 2);
                root.Controls.Add(actions, 0, 3);
                form.Controls.Add(root);
                // Lets the action bar grow past its base height of 82 when its buttons wrap onto
                // more lines.
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 82);

                // Captured by the export handler and by both share handlers. It stays empty until
                // an export succeeds, and the share helpers treat empty as "export first".
                string lastExport = "";
                // Rebuilds the list from data.CustomDisciplines, skipping null entries, then
                // applies the scope filter and the hidden filter and sorts case-insensitively by
                // Code, then Name. Items are added unchecked, so any check marks are lost whenever
                // the scope or the hidden checkbox changes.
                Action refresh = delegate()
                {
                    list.Items.Clear();
                    IEnumerable<CustomDisciplineRecord> records = data.CustomDisciplines.Where(x => x != null);
                    if (view.SelectedIndex == 0)
                    {
                        records = records.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    }
                    if (!showHidden.Checked)
                    {
                        records = records.Where(x => !x.Hidden);
                    }
                    foreach (CustomDisciplineRecord record in records.OrderBy(x => x.Code, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        list.Items.Add(record, false);
                    }
                    // The list shows each record's SelectionText property, while the items
                    // themselves stay CustomDisciplineRecord objects for export.
                    list.DisplayMember = "SelectionText";
                };

                export.Click += delegate(object sender, EventArgs args)
                {
                    // Hidden records are dropped even when they are checked while "show hidden" is
                    // on. Checking only hidden records therefore produces the SelectAtLeastOne
                    // message.
                    List<CustomDisciplineRecord> selected = list.CheckedItems.OfType<CustomDisciplineRecord>().Where(x => !x.Hidden).ToList();
                    if (selected.Count == 0)
                    {
                        W500Localization.ShowMessage(form, W6400Text.T("SelectAtLeastOne"));
                        return;
                    }
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Title = W6400Text.T("SaveExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        // The suggested name combines the customer id and a timestamp to the
                        // minute, so two exports within the same minute suggest the same name and
                        // the overwrite prompt decides.
                        dialog.FileName = "W-FREIE-DISZIPLINEN-" + W1703EditionConfig.CustomerId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".wfd";
                        dialog.RestoreDirectory = true;
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(form) != DialogResult.OK) { return; }
                        try
                        {
                            // Export returns the SHA-256 hash that is shown to the user.
                            // lastExport and the share buttons are set only if Export returns
                            // without throwing.
                            string sha = W6400FreeDisciplineService.Export(dialog.FileName, selected);
                            lastExport = dialog.FileName;
                            whatsapp.Enabled = true;
                            email.Enabled = true;
                            string historyError;
                            // The history text includes the number of records exported.
                            bool historyRecorded = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventDisciplinesExported", selected.Count), out historyError);
                            W500Localization.ShowMessage(form, W6400Text.T("DefWfd") + "\r\n\r\n" + lastExport + "\r\n\r\nSHA-256: " + sha + "\r\n\r\n" + W6400Text.T("ManualTransferNotice") + W6400HistoryWarning(historyRecorded, historyError), W6400Text.T("ExportTitle"), MessageBoxButtons.OK, historyRecorded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        }
                        catch (Exception ex)
                        {
                            W500Localization.ShowMessage(form, W6400Text.T("ExportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ExportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                };

                import.Click += delegate(object sender, EventArgs args)
                {
                    using (OpenFileDialog dialog = new OpenFileDialog())
                    {
                        dialog.Title = W6400Text.T("SelectExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        dialog.CheckFileExists = true;
                        dialog.Multiselect = false;
                        if (dialog.ShowDialog(form) != DialogResult.OK) { return; }
                        // The scope shown in the confirmation comes from the same SelectedIndex
                        // test that is passed to Import below, so what the user confirms matches
                        // what is imported.
                        string scope = view.SelectedIndex == 0 ? W6400Text.T("OnlyMine") : W6400Text.T("AllCustom");
                        if (W500Localization.ShowMessage(form, W6400Text.T("ImportPrompt") + "\r\n\r\n" + W6400Text.T("ImportScope") + ": " + scope, W6400Text.T("ImportTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
                        try
                        {
                            string picked = dialog.FileName;
                            // A verified snapshot is taken before anything changes, under the
                            // "Import-Sicherungen" subfolder. If creating it throws, the outer
                            // catch reports ImportFailed and data is never touched.
                            string safetySnapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(data, System.IO.Path.Combine(dataDirectory, "Import-Sicherungen"), "VOR-FREIE-DISZIPLINEN-IMPORT");
                            string backupHistoryError;
                            bool backupRecorded = W6400OperationStore.RecordBackup(dataDirectory, true, safetySnapshot, out backupHistoryError);
                            // A full clone of data, kept so RecoverW6400DisciplineMutation can
                            // restore the state from before the import if saving fails.
                            AppData reportSnapshot = CloneW1800AppData(data);
                            // Import works on a cloned list, so an exception inside Import leaves
                            // data.CustomDisciplines unchanged.
                            List<CustomDisciplineRecord> workingRecords = W6400FreeDisciplineService.CloneRecords(data.CustomDisciplines);
                            W6400DisciplineImportReport report = W6400FreeDisciplineService.Import(picked, workingRecords, view.SelectedIndex == 0);
                            try
                            {
                                // The assignment and the save sit in their own try. On a save
                                // failure the snapshot is restored, and any rollback problem is
                                // appended to the save error before it is rethrown to the outer
                                // catch.
                                data.CustomDisciplines = workingRecords;
                                SaveData();
                            }
                            catch (Exception saveEx)
                            {
                                string rollbackProblem = RecoverW6400DisciplineMutation(reportSnapshot, saveEx, "WFD-Import");
                                throw new InvalidOperationException(saveEx.Message + rollbackProblem, saveEx);
                            }
                            // Discipline choices and the list are refreshed only after a
                            // successful save, so the UI never shows records that were not stored.
                            RefreshDisciplineChoices(true, false);
                            refresh();
                            string historyError;
                            bool historyRecorded = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventExchangeImported", Path.GetFileName(picked)), out historyError);
                            // History failures are added as lines of the import report instead of
                            // separate dialogs. The icon becomes a warning if there were conflicts
                            // or either record failed.
                            if (!backupRecorded) { report.Messages.Add(W6400Text.F("HistoryRecordFailed", backupHistoryError)); }
                            if (!historyRecorded) { report.Messages.Add(W6400Text.F("HistoryRecordFailed", historyError)); }
                            W500Localization.ShowMessage(form, report.ToDisplayText(), W6400Text.T("ImportTitle"), MessageBoxButtons.OK, report.Conflicts > 0 || !backupRecorded || !historyRecorded ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            W500Localization.ShowMessage(form, W6400Text.T("ImportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ImportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                };

                // Passes the current lastExport value at click time. When it is empty or the file
                // has been deleted, the helper only shows ExportFirst.
                whatsapp.Click += delegate(object sender, EventArgs args) { PrepareW6400ManualShare(form, lastExport, "WhatsApp"); };
                email.Click += delegate(object sender, EventArgs args)
                {
                    // Subject and body are escaped with EscapeDataString so they are valid in the
                    // mailto URI. Only the file name goes into the body, and the helper puts the
                    // full path on the clipboard.
                    OpenW6400ShareTarget(form, "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("EmailSubject")) + "&body=" + Uri.EscapeDataString(W6400Text.F("EmailBody", Path.GetFileName(lastExport))), lastExport, "E-Mail");
                };
                view.SelectedIndexChanged += delegate(object sender, EventArgs args) { refresh(); };
                showHidden.CheckedChanged += delegate(object sender, EventArgs args) { refresh(); };
                // Fills the list once before the dialog opens, since the change handlers fire only
                // on later user changes.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Checks that the file still exists, opens target through the shell (a mailto target goes
        /// to the default mail handler) and then copies the full path to the clipboard. If
        /// Process.Start throws, the clipboard is not changed and ShareFailed is shown.
        /// </summary>
        private static void OpenW6400ShareTarget(IWin32Window owner, string target, string filePath, string name)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                W500Localization.ShowMessage(owner, W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                Clipboard.SetText(filePath);
                W500Localization.ShowMessage(owner, name + " " + W6400Text.T("ShareOpened") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, name + " " + W6400Text.T("ShareFailed") + "\r\n\r\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the path to the clipboard first and then opens Explorer with the file selected.
        /// Because of this order, the path is already on the clipboard even if Explorer fails to
        /// start.
        /// </summary>
        private static void PrepareW6400ManualShare(IWin32Window owner, string filePath, string name)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                W500Localization.ShowMessage(owner, W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                Clipboard.SetText(filePath);
                // The path is quoted so that folders with spaces still reach the /select switch as
                // a single argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
                W500Localization.ShowMessage(owner, W6400Text.T("ManualWhatsApp") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, W6400Text.T("ExplorerFailed") + "\r\n\r\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns an empty string when recovery succeeds. Otherwise it returns a suffix starting
        /// with a blank line that the caller appends to the save error. For example, the save error
        /// "disk full" plus a failed recovery gives "disk full", a blank line, then
        /// DisciplineRollbackFailed with the recovery message.
        /// </summary>
        private string RecoverW6400DisciplineMutation(AppData snapshot, Exception failure, string operation)
        {
            try
            {
                RecoverFailedDataMutation(snapshot, failure, operation);
                return "";
            }
            catch (Exception recoverEx)
            {
                return "\r\n\r\n" + W6400Text.F("DisciplineRollbackFailed", recoverEx.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when the event was recorded, so callers can always append the
        /// result. A null error is treated as empty text.
        /// </summary>
        private static string W6400HistoryWarning(bool tracked, string error)
        {
            return tracked ? "" : "\r\n\r\n" + W6400Text.F("HistoryRecordFailed", error ?? "");
        }

        private void ShowW6400InstalledStatus()
        {
            // The report is built once before the form opens. Preview, save and print all use this
            // same object, so its content reflects the moment the dialog was opened.
            W6400StatusReport report = W6400ReportBuilder.BuildInstalledStatus(dataDirectory, data);
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("StatusForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(960, 740);
                form.MinimumSize = new Size(820, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TextBox preview = new TextBox();
                preview.Dock = DockStyle.Fill;
                preview.Multiline = true;
                preview.ReadOnly = true;
                preview.ScrollBars = ScrollBars.Both;
                preview.WordWrap = false;
                preview.Font = new Font("Consolas", 10F);
                preview.Text = report.CompleteText;
                preview.Tag = "NO_LOCALIZE";

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 72;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.WrapContents = false;
                buttons.AutoScroll = true;
                buttons.Padding = new Padding(8);

                Button close = new Button();
                close.Text = W6400Text.T("Back");
                close.Width = 120;
                close.Height = 44;
                close.DialogResult = DialogResult.OK;
                close.Tag = "NO_LOCALIZE";

                Button print = new Button();
                print.Text = W6400Text.T("OpenPrint");
                print.Width = 170;
                print.Height = 44;
                print.Tag = "NO_LOCALIZE";

                Button save = new Button();
                save.Text = W6400Text.T("SaveA4Html");
                save.Width = 160;
                save.Height = 44;
                save.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                save.Tag = "NO_LOCALIZE";

                Button email = new Button();
                email.Text = W6400Text.T("OpenEmail");
                email.Width = 130;
                email.Height = 44;
                email.Enabled = false;
                email.Tag = "NO_LOCALIZE";

                Button whatsapp = new Button();
                whatsapp.Text = W6400Text.T("PrepareWhatsApp");
                whatsapp.Width = 170;
                whatsapp.Height = 44;
                whatsapp.Enabled = false;
                whatsapp.Tag = "NO_LOCALIZE";

                SetW6400Help(preview, "TipStatusPreview");
                SetW6400Help(save, "TipStatusSave");
                SetW6400Help(print, "TipStatusPrint");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");

                buttons.Controls.Add(close);
                buttons.Controls.Add(email);
                buttons.Controls.Add(whatsapp);
                buttons.Controls.Add(print);
                buttons.Controls.Add(save);
                form.Controls.Add(preview);
                form.Controls.Add(buttons);

                string lastStatusPath = "";
                // Accepts only a non-empty path that exists. The save function returns an empty
                // string on cancel or failure, so lastStatusPath keeps any earlier file and the
                // share buttons stay as they were.
                Action<string> remember = delegate(string path)
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        lastStatusPath = path;
                        whatsapp.Enabled = true;
                        email.Enabled = true;
                    }
                };
                save.Click += delegate(object sender, EventArgs args) { remember(SaveW6400StatusHtml(form, report, false)); };
                // Print and save share one write routine. The flag decides between the fixed print
                // file, which is then opened, and a user-chosen file.
                print.Click += delegate(object sender, EventArgs args) { remember(SaveW6400StatusHtml(form, report, true)); };
                whatsapp.Click += delegate(object sender, EventArgs args) { PrepareW6400ManualShare(form, lastStatusPath, "WhatsApp"); };
                email.Click += delegate(object sender, EventArgs args)
                {
                    OpenW6400ShareTarget(form, "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("StatusEmailSubject")) + "&body=" + Uri.EscapeDataString(W6400Text.F("StatusEmailBody", Path.GetFileName(lastStatusPath))), lastStatusPath, "E-Mail");
                };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Returns the written path, or an empty string on cancel or write failure. In print mode
        /// the path is fixed under dataDirectory and is overwritten on each call without a prompt.
        /// Otherwise a save dialog picks the path.
        /// </summary>
        private string SaveW6400StatusHtml(IWin32Window owner, W6400StatusReport report, bool openAfterSave)
        {
            string path;
            if (openAfterSave)
            {
                string folder = System.IO.Path.Combine(dataDirectory, "Nachweise");
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every print.
                System.IO.Directory.CreateDirectory(folder);
                path = System.IO.Path.Combine(folder, "W-INSTALLATIONSSTATUS-DRUCKANSICHT.html");
            }
            else
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = W6400Text.T("SaveStatusDialog");
                    dialog.Filter = W6400Text.T("HtmlFilter");
                    dialog.FileName = "W-KUNDEN-UND-INSTALLATIONSSTATUS-" + DateTime.Now.ToString("yyyy-MM-dd") + ".html";
                    dialog.RestoreDirectory = true;
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(owner) != DialogResult.OK) { return ""; }
                    path = dialog.FileName;
                }
            }

            try
            {
                // The write returns the file's SHA-256, which is shown in the save message and in
                // the open-failure message. If the write throws, no history event is recorded.
                string sha = W6400ReportBuilder.WriteVerifiedTextFile(path, W6400ReportBuilder.ToPrintableHtml(report), false);
                string historyError;
                bool historyRecorded = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventStatusRecord"), openAfterSave ? W6400Text.T("EventPrintViewCreated") : W6400Text.T("EventStatusSaved"), out historyError);
                if (openAfterSave)
                {
                    try
                    {
                        // The HTML is opened with the default handler for its file type. The
                        // separate history warning is shown only when opening succeeds, because
                        // the failure message below already contains it.
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                        if (!historyRecorded) { W500Localization.ShowMessage(owner, W6400HistoryWarning(false, historyError).Trim(), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }
                    catch (Exception ex)
                    {
                        // A failure to open is only a warning: the file has been written, and its
                        // path is still returned so it can be shared.
                        W500Localization.ShowMessage(owner, W6400Text.F("StatusOpenFailed", path, ex.Message) + "\r\n\r\nSHA-256: " + sha + W6400HistoryWarning(historyRecorded, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    W500Localization.ShowMessage(owner, W6400Text.T("StatusSaved") + "\r\n\r\n" + path + "\r\n\r\nSHA-256: " + sha + W6400HistoryWarning(historyRecorded, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, historyRecorded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                // Returned in both modes, including when opening the print view failed, so the
                // caller enables sharing for a file that exists.
                return path;
            }
            catch (Exception ex)
            {
                // Any failure while writing or recording ends here and returns an empty string, so
                // the caller keeps its previous path.
                W500Localization.ShowMessage(owner, W6400Text.T("StatusFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }
    }
}
