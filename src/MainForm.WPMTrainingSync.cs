/*
 * Runs the club-side training sync, made of a store that holds paired devices and a journal file,
 * plus a server that runs only while the store is enabled. At startup, StartWPMTrainingSync brings
 * the store up only if a journal already exists; the dialog creates it on demand. Both paths go
 * through EnsureWPMTrainingStore, which posts store changes back to the UI thread and disposes
 * server and store when the form closes. The shared fields wpTrainingStore, wpTrainingServer,
 * wpTrainingFailure and wpTrainingStatus carry the state between these methods. The last helpers
 * build hub menus and uniformly styled controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shuts the sync down before a restore and returns the journal bytes. With an open store
        /// they come from CloseAndExportJournal; otherwise they are read from the journal file, or
        /// are null when no file exists. Both fields are null afterwards, so a later start builds
        /// fresh instances.
        /// </summary>
        byte[] CloseWPMTrainingForRestore()
        {
            // The server is released first because it was built around the store instance that is
            // closed below.
            if (wpTrainingServer != null) wpTrainingServer.Dispose();
            wpTrainingServer = null;
            byte[] journal;
            if (wpTrainingStore != null)
            {
                journal = wpTrainingStore.CloseAndExportJournal();
                wpTrainingStore = null;
            }
            else
            {
                string file = System.IO.Path.Combine(dataDirectory, "M-Analyse", "Trainingssync", "Trainingsjournal.xml");
                journal = File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            return journal;
        }

        /// <summary>
        /// Creates the store at most once, since later calls return at once. Client installations
        /// get an exception, which ShowWPMTrainingSync shows as a message box and
        /// StartWPMTrainingSync keeps as the failure text. A blank default club name falls back to
        /// "Verein".
        /// </summary>
        void EnsureWPMTrainingStore()
        {
            if (wpTrainingStore != null)
                return;
            if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient)
                throw new InvalidOperationException("Der Trainings-Empfang wird am Vereins-WP eingerichtet.");
            string club = data.Settings == null ? "" : data.Settings.DefaultHostClub;
            wpTrainingStore = new WPMTrainingStore(dataDirectory, string.IsNullOrWhiteSpace(club) ? "Verein" : club, null, null);
            // Change notifications are posted to the UI thread with BeginInvoke, and only while
            // the form has a live handle. An InvalidOperationException from BeginInvoke during
            // teardown is swallowed. Analysis errors become the failure text instead of escaping
            // the callback.
            wpTrainingStore.Changed += new Action(delegate
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            if (!IsDisposed)
                            {
                                try { RefreshWPMTrainingAnalysis(); }
                                catch (Exception ex) { wpTrainingFailure = ex.Message; }
                                UpdateWPMTrainingStatus();
                            }
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });
            // Each newly created store adds one more handler; the null checks make any extra
            // handlers harmless no-ops.
            FormClosed += delegate
            {
                if (wpTrainingServer != null) wpTrainingServer.Dispose();
                wpTrainingServer = null;
                if (wpTrainingStore != null) wpTrainingStore.Dispose();
                wpTrainingStore = null;
            };
        }

        /// <summary>
        /// Copies the store's analysis into data and clears the failure text only when
        /// ApplyAnalysis succeeds. If it throws, the exception goes to the caller, and the status
        /// is not updated here.
        /// </summary>
        internal void RefreshWPMTrainingAnalysis()
        {
            if (wpTrainingStore == null) return;
            wpTrainingStore.ApplyAnalysis(data);
            wpTrainingFailure = "";
            UpdateWPMTrainingStatus();
        }

        /// <summary>
        /// Startup entry point that does nothing in read-only, write-blocked or client modes.
        /// Before the window handle exists, it reschedules itself once for HandleCreated; the flag
        /// keeps repeated early calls from subscribing again.
        /// </summary>
        internal void StartWPMTrainingSync()
        {
            if (IsDisposed || readOnlyMode || dataWriteBlocked || W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient) return;
            if (!IsHandleCreated)
            {
                if (!wpTrainingStartScheduled)
                {
                    wpTrainingStartScheduled = true;
                    HandleCreated += delegate { BeginInvoke(new Action(StartWPMTrainingSync)); };
                }
                return;
            }
            try
            {
                string file = System.IO.Path.Combine(dataDirectory, "M-Analyse", "Trainingssync", "Trainingsjournal.xml");
                // With neither a store nor a journal, sync was never set up, so nothing is created
                // here; setup happens in the dialog.
                if (wpTrainingStore == null && !File.Exists(file)) return;
                EnsureWPMTrainingStore();
                wpTrainingFailure = "";
                // A failed analysis does not stop the server from starting; only its message is
                // kept.
                try { RefreshWPMTrainingAnalysis(); }
                catch (Exception analysisError) { wpTrainingFailure = analysisError.Message; }
                // The server exists only while the store is enabled. If
                // W2520InstallationGuard.Check throws, no server is created and the message
                // becomes the failure text.
                if (wpTrainingStore.Enabled && wpTrainingServer == null)
                {
                    W2520InstallationGuard.Check();
                    wpTrainingServer = new WPMTrainingServer(wpTrainingStore, null, WPMTrainingServer.Port, false, -1);
                }
            }
            catch (Exception ex) { wpTrainingFailure = ex.Message; }
            // Runs after failures too, so the label shows the error.
            UpdateWPMTrainingStatus();
        }

        /// <summary>
        /// Writes to the label only while the dialog has one assigned. A non-empty failure text
        /// wins; otherwise it shows Active or Paused by whether a server exists, the count of
        /// non-revoked devices, and the current training count. For example, a running server,
        /// three devices with one revoked and 12 trainings give "Active · Devices: 2 · Training:
        /// 12" in translated words.
        /// </summary>
        void UpdateWPMTrainingStatus()
        {
            if (wpTrainingStatus != null && !wpTrainingStatus.IsDisposed)
                wpTrainingStatus.Text = (wpTrainingFailure.Length > 0 ? wpTrainingFailure
                    : WPMTrainingText.T(wpTrainingServer == null ? "Paused" : "Active") + " · " + WPMTrainingText.T("Devices") +
                    ": " + (wpTrainingStore != null ? wpTrainingStore.Devices().Count(x => !x.Revoked) : 0) + " · " + WPMTrainingText.T("Training") +
                    ": " + (wpTrainingStore != null ? wpTrainingStore.CurrentCount : 0));
        }
        internal void ShowWPMTrainingSync()
        {
            // Read-only mode shows the expiry notice instead of the dialog.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            try { EnsureWPMTrainingStore(); }
            catch (Exception ex) { W500Localization.ShowMessage(ex.Message, WPMTrainingText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            try { RefreshWPMTrainingAnalysis(); }
            catch (Exception ex) { wpTrainingFailure = ex.Message; }
            using (var form = new Form
            {
                Text = WPMTrainingText.T("Title"), Size = new Size(980, 790), MinimumSize = new Size(780, 680), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10)
            })
            {
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10, Padding = new Padding(18), Tag = "NO_NUMBER" };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // A height of 0 marks the device list row as the one that takes all remaining
                // space at 100 percent; every other row has a fixed pixel height.
                foreach (int height in new[] { 90, 40, 40, 40, 52, 95, 45, 0, 58, 48 }) panel.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100 : height));
                var hint = new Label { Text = WPMTrainingText.T("Hint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" };
                panel.Controls.Add(hint, 0, 0); panel.SetColumnSpan(hint, 2);
                var club = new TextBox { Dock = DockStyle.Fill, Text = wpTrainingStore.ClubName, MaxLength = 200 };
                var address = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                        if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && WPMTrainingServer.PrivateAddress(unicast.Address, false))
                        {
                            string value = "http://" + unicast.Address + ":" + WPMTrainingServer.Port;
                            if (!address.Items.Contains(value)) address.Items.Add(value);
                        }
                if (address.Items.Count > 0) address.SelectedIndex = 0;
                var members = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "FullName" };
                // Members flagged DeleteManaged are left out; the rest are sorted by last name,
                // then first name.
                foreach (var member in data.Members.Where(x => !x.DeleteManaged).OrderBy(x => x.LastName).ThenBy(x => x.FirstName)) members.Items.Add(member);
                if (members.Items.Count > 0) members.SelectedIndex = 0;
                panel.Controls.Add(new Label { Text = W500Localization.T("Verein"), Dock = DockStyle.Fill }, 0, 1); panel.Controls.Add(club, 1, 1);
                panel.Controls.Add(new Label { Text = W500Localization.T("Adresse"), Dock = DockStyle.Fill }, 0, 2); panel.Controls.Add(address, 1, 2);
                panel.Controls.Add(new Label { Text = W500Localization.T("Schütze"), Dock = DockStyle.Fill }, 0, 3); panel.Controls.Add(members, 1, 3);
                var invite = new Button { Text = WPMTrainingText.T("Invitation"), AutoSize = true, Enabled = address.Items.Count > 0 && members.Items.Count > 0 };
                var copy = new Button { Text = WPMTrainingText.T("Copy"), AutoSize = true, Enabled = false };
                var inviteButtons = new FlowLayoutPanel { Dock = DockStyle.Fill }; inviteButtons.Controls.AddRange(new Control[] { invite, copy });
                panel.Controls.Add(inviteButtons, 0, 4); panel.SetColumnSpan(inviteButtons, 2);
                var credentials = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Tag = "NO_LOCALIZE;NO_NUMBER" };
                panel.Controls.Add(credentials, 0, 5); panel.SetColumnSpan(credentials, 2);
                // Assigned to the shared field so UpdateWPMTrainingStatus writes into this dialog;
                // the finally block below detaches it again.
                wpTrainingStatus = new Label { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" };
                panel.Controls.Add(wpTrainingStatus, 0, 6); panel.SetColumnSpan(wpTrainingStatus, 2);
                var devices = new ListBox { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" };
                panel.Controls.Add(devices, 0, 7); panel.SetColumnSpan(devices, 2);
                var network = new Label { Text = WPMTrainingText.T("NetworkHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" };
                panel.Controls.Add(network, 0, 8); panel.SetColumnSpan(network, 2);
                var start = new Button { Text = WPMTrainingText.T("Start"), AutoSize = true };
                var pause = new Button { Text = WPMTrainingText.T("Stop"), AutoSize = true };
                var revoke = new Button { Text = WPMTrainingText.T("Revoke"), AutoSize = true };
                var close = new Button { Text = W500Localization.T("Schließen"), AutoSize = true };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill }; buttons.Controls.AddRange(new Control[] { start, pause, revoke, close });
                panel.Controls.Add(buttons, 0, 9); panel.SetColumnSpan(buttons, 2);
                // Parallel to the list box items by index, so revoke can turn SelectedIndex into a
                // device.
                var displayed = new List<WPMTrainingDevice>();
                var refresh = new Action(delegate
                {
                    devices.BeginUpdate(); devices.Items.Clear(); displayed.Clear();
                    foreach (var device in wpTrainingStore.Devices())
                    {
                        displayed.Add(device);
                        devices.Items.Add(device.DeviceId + " · " + device.DeviceLabel + " · " + device.MemberName + " · " + (device.Revoked ? WPMTrainingText.T("DeviceRevoked") : WPMTrainingText.T("DeviceActive")) + " · " + device.PairedUtc.ToLocalTime());
                    }
                    devices.EndUpdate();
                });
                // Shows the Working hint and hands the action to RunAsync together with a worker
                // that refreshes the analysis and produces backup bytes. The continuation posts
                // back to the dialog to restore the hint, rebuild the list, show the NoDevices
                // notice when the result is not Completed, and refresh analysis and views. The
                // catch handles exceptions raised while posting and shows their base message if
                // the dialog still exists.
                var runTraining = new Action<Action>(delegate(Action action)
                {
                    hint.Text = WPMTrainingText.T("Working");
                    Func<byte[]> worker = delegate
                    {
                        RefreshWPMTrainingAnalysis();
                        return WriteWPMTrainingBackupBytes();
                    };
                    var result = wpTrainingStore.RunAsync(action, null, worker);
                    result.ContinueWith(delegate
                    {
                        try { if (!form.IsDisposed) form.BeginInvoke(new Action(delegate { hint.Text = WPMTrainingText.T("Hint"); refresh(); var completed = result.Result; if (!completed.Completed) W500Localization.ShowMessage(WPMTrainingText.T("NoDevices"), WPMTrainingText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Information); RefreshWPMTrainingAnalysis(); RefreshViews(); })); }
                        catch (Exception ex) { try { if (!form.IsDisposed) form.BeginInvoke(new Action(delegate { hint.Text = WPMTrainingText.T("Hint"); W500Localization.ShowMessage(ex.GetBaseException().Message, WPMTrainingText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Error); })); } catch (InvalidOperationException) { } }
                    }, TaskScheduler.Current);
                });
                // UTC ticks after which the timer wipes the shown credentials; 0 means nothing is
                // pending.
                long invitationExpires = 0;
                start.Click += delegate { runTraining(delegate { wpTrainingStore.Start(); if (wpTrainingServer == null) wpTrainingServer = new WPMTrainingServer(wpTrainingStore, null, WPMTrainingServer.Port, false, -1); }); };
                // The server is disposed before the store is paused, so requests stop before the
                // store changes state.
                pause.Click += delegate { runTraining(delegate { if (wpTrainingServer != null) wpTrainingServer.Dispose(); wpTrainingServer = null; wpTrainingStore.Pause(); }); };
                invite.Click += delegate
                {
                    if (address.SelectedItem == null || members.SelectedItem == null) return;
                    runTraining(delegate
                    {
                        var member = (MemberRecord)members.SelectedItem;
                        // Rotates the member's archive entry only when WPMTrainingArchive.Find
                        // returns none for that member.
                        if (WPMTrainingArchive.Find(data, member) == null) WPMTrainingArchive.Rotate(data.WPMTrainingArchives, member);
                        wpTrainingStore.SetClubName(club.Text);
                        string credentialText = wpTrainingStore.CreateInvitation(address.SelectedItem.ToString(), member);
                        string managedPath = null;
                        try
                        {
                            wpTrainingStore.CommitCurrentManaged();
                            // The token is the trimmed last line of the credential text. Its first
                            // 16 characters and the remainder are saved separately; a 40-character
                            // token splits into 16 and 24. A token shorter than 16 characters
                            // makes Substring throw, which leads into the abandon path.
                            string token = credentialText.Substring(credentialText.LastIndexOf('\n') + 1).Trim();
                            managedPath = WPMTrainingArchive.Save(data.WPMTrainingArchives, member, token.Substring(0, 16), token.Substring(16));
                        }
                        catch (Exception)
                        {
                            // Any failure while committing or saving undoes the managed change and
                            // rethrows, so runTraining reports it.
                            wpTrainingStore.AbandonCurrentManaged();
                            throw;
                        }
                        credentialText += "\r\n" + WPMTrainingText.T("ArchiveSaved") + ": " + (managedPath == null ? WPMTrainingText.T("ArchiveFailed") : managedPath) + "\r\n" + WPMTrainingText.T("RotationAnytime");
                        // Credentials stay visible for 75 seconds. The timer checks every 2
                        // seconds, so they are cleared within about 77 seconds.
                        invitationExpires = DateTime.UtcNow.AddSeconds(75).Ticks;
                        form.BeginInvoke(new Action(delegate { credentials.Text = credentialText; copy.Enabled = true; }));
                    });
                };
                copy.Click += delegate { Clipboard.SetText(credentials.Text); hint.Text = WPMTrainingText.T("Copied"); };
                revoke.Click += delegate
                {
                    if (devices.SelectedItems.Count == 0) return;
                    // Relies on refresh rebuilding displayed and the list box together, so the
                    // indexes line up.
                    var device = displayed[devices.SelectedIndex];
                    // Nothing happens for a device that is already revoked or when the
                    // confirmation is declined.
                    if (device.Revoked || W500Localization.Confirm(WPMTrainingText.T("RevokeConfirm"), WPMTrainingText.T("Title"), MessageBoxIcon.Warning) != DialogResult.OK) return;
                    runTraining(delegate
                    {
                        wpTrainingStore.Revoke(device.DeviceId);
                        // Only a running server is recreated after the revoke; a paused sync stays
                        // without a server.
                        if (wpTrainingServer != null) { wpTrainingServer.Dispose(); wpTrainingServer = new WPMTrainingServer(wpTrainingStore, null, WPMTrainingServer.Port, false, -1); }
                    });
                };
                close.Click += delegate { form.Close(); };
                using (var systemTimer = new System.Windows.Forms.Timer { Interval = 2000 })
                {
                    // The list is rebuilt only when the device count changes; other changes appear
                    // after a runTraining refresh. Expired credentials are cleared and the copy
                    // button is disabled.
                    systemTimer.Tick += delegate { if (displayed.Count != wpTrainingStore.Devices().Count) refresh(); if (invitationExpires > 0 && DateTime.UtcNow.Ticks >= invitationExpires) { credentials.Clear(); copy.Enabled = false; invitationExpires = 0; } };
                    form.Controls.Add(panel); form.CancelButton = close; refresh(); systemTimer.Start();
                    try
                    {
                        // The dialog is owned by the active form when it is visible, otherwise by
                        // this main form.
                        var owner = Form.ActiveForm;
                        W400ThemeManager.ShowDialogPrepared(form, owner != null && owner.Visible ? owner : this);
                    }
                    finally
                    {
                        // Stops the timer, wipes the credentials and detaches the status label, so
                        // later status updates never touch the disposed dialog.
                        systemTimer.Stop();
                        credentials.Clear();
                        wpTrainingStatus = null;
                    }
                }
            }
        }
        /// <summary>
        /// Opens a hub with three M-data import entries; the exchange-file import is called with
        /// all arguments null.
        /// </summary>
        void ShowWV2ImportHub()
        {
            ShowW1805Hub(WV2Text.T("M-Daten und Austausch"), new[]
            {
                Tuple.Create(WV2Text.T("M-Austauschdatei einlesen"), new EventHandler(delegate { ImportMobileSmx(null, null, null); })),
                Tuple.Create(WV2Text.T("Importierte M-Daten ansehen"), new EventHandler(delegate { ShowImportedMobileData(); })),
                Tuple.Create(WV2Text.T("M-Daten prüfen und zurückgeben"), new EventHandler(delegate { ShowW1805MobileHub(); }))
            });
        }

        /// <summary>
        /// Opens a hub with three further analysis entries; the third title is passed without going
        /// through WV2Text.
        /// </summary>
        void ShowWV2More()
        {
            ShowW1805Hub(WV2Text.T("Weitere M-Auswertungen"), new[]
            {
                Tuple.Create(WV2Text.T("Leistungszentrum und Vergleichszeiträume"), new EventHandler(delegate { ShowW1800PerformanceCenter(); })),
                Tuple.Create(WV2Text.T("Persönliche Leistungsentwicklung"), new EventHandler(delegate { ShowW1101PersonalDevelopment(); })),
                Tuple.Create("Wettkämpfe außerhalb", new EventHandler(delegate { ShowW1101ExternalCompetitions(); }))
            });
        }

        /// <summary>
        /// The text is translated through WV2Text, and the tag keeps later number and localization
        /// passes from touching it.
        /// </summary>
        static Label WV2Label(string text)
        {
            return new Label { Text = WV2Text.T(text), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Tag = "NO_NUMBER;NO_LOCALIZE" };
        }

        /// <summary>
        /// A fixed-choice drop-down list with the same tag as the other WV2 controls.
        /// </summary>
        static ComboBox WV2Select()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(5),
                Tag = "NO_NUMBER;NO_LOCALIZE"
            };
        }

        /// <summary>
        /// A translated button that is at least 100 by 38 pixels and does not shorten its text with
        /// an ellipsis.
        /// </summary>
        static Button WV2Button(string text)
        {
            return new Button
            {
                Text = WV2Text.T(text),
                Dock = DockStyle.Fill,
                MinimumSize = new Size(100, 38),
                Margin = new Padding(5),
                Tag = "NO_NUMBER;NO_LOCALIZE",
                AutoEllipsis = false
            };
        }
    }
}
