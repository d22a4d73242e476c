/*
 * Builds and runs the dashboard window's startup and its network and activation surfaces. The
 * constructor fixes a strict order: settings are loaded before localization because localization
 * receives languageIndex; the client-role check can abort construction by throwing; the layout is
 * built before the activation bar is inserted. A one-second timer then keeps the network header,
 * notifications and activation bar current. The activation bar reads license state through
 * RefreshW1130ActivationGuide and resizes itself around its wrapped caption. The browser-access
 * dialog shows the multi-user server's addresses, pairing code and certificate. It can also run an
 * elevated PowerShell script that opens firewall rules for the local subnet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal sealed partial class W400DashboardForm : Form
    {
        public W400DashboardForm()
        {
            // The layout is built first so that the later calls in this constructor have controls
            // to theme, size and reorder.
            InitializeDashboard();
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder), W1703DataSeparation.SharedFile(W400Edition.DataSubfolder));
            LoadSettings();
            // languageIndex was filled by LoadSettings just above, so the order of these two calls
            // matters.
            W500Localization.Initialize(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), languageIndex);
            // Copies back the index the localization actually settled on, so the form's field and
            // the localization layer agree.
            languageIndex = W500Localization.CurrentIndex;
            if (W1703EditionConfig.RequiresClientRole)
            {
                // Prompts for a pairing code only when the connection is not paused and no code is
                // stored yet. If the user declines, construction ends with an exception and no
                // form is created.
                if (!W6100MultiUser.ClientConnectionPaused && !W6100MultiUser.HasClientPairingCode && !PromptForClientPairingCode(this))
                    throw new W6100W2StartupBlockedException("W2 kann nicht allein starten.");
                string error;
                // Even with a pairing code, startup still fails unless this call succeeds; its
                // error text becomes the exception message.
                if (!W6100MultiUser.RequireClientConnectionAtStartup(out error))
                    throw new W6100W2StartupBlockedException(error);
            }
            // Only editions without the client role start a configured role here; client editions
            // depend on the connection checks above instead.
            if (!W1703EditionConfig.RequiresClientRole)
                W6100MultiUser.StartConfiguredRole();
            W400ThemeManager.SetTheme(themeIndex);
            W5210ControlNumbering.SetEnabled(true);
            W400ThemeManager.StartWatcher();
            RebuildLayoutAndApplyTheme();
            UpdateNetworkHeader();
            // The tick passes false to RefreshW1130ActivationGuide, so license data is re-read at
            // most once a minute, while the bar's state and header are rechecked every second.
            networkUiTimer = new Timer { Interval = 1000 };
            networkUiTimer.Tick += (a, b) =>
            {
                UpdateNetworkHeader();
                ShowNetworkNotifications();
                RefreshW1130ActivationGuide(false);
            };
            networkUiTimer.Start();
            // This has to run after RebuildLayoutAndApplyTheme, because it reorders the root
            // control, which must already be in Controls.
            InitializeW1130ActivationGuide();
            W5209ResponsiveLayout.Attach(this);
            Resize += (a, b) => ApplyStartPageSizing();
            // Security and edition dialogs run on Shown so the visible dashboard can act as their
            // owner. Sizing runs first so they open over the final layout.
            Shown += (a, b) =>
            {
                ApplyStartPageSizing();
                W5222StartupSecurity.Run(W400Edition.DataSubfolder, this);
                W6105EditionNotice.ShowIfRequired(W400Edition.DataSubfolder, this);
            };
        }

        /// <summary>
        /// Applies the current theme to every button and read-only text box inside tileGrid,
        /// tileGrid included. It then repaints the active workspace button, and in workspace 1 the
        /// viewed phase button, with a fixed highlight colour. Theme colours are applied first, so
        /// the highlight overrides them on the selected buttons.
        /// </summary>
        private void WV2ApplyWorkspaceColors()
        {
            Text = W400Edition.VersionText + " · Beta · " + WPText("Wettkampf- und Planungsmanager");
            titleLabel.Text = W400Edition.VersionText + " · Beta";
            subtitleLabel.Text = WPText("Wettkampf- und Planungsmanager");
            // Clamps themeIndex into the array. With five themes, an index of 7 selects theme 4
            // and an index of -1 selects theme 0.
            var theme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            foreach (Control control in Descendants(tileGrid))
            {
                var button = control as Button;
                if (button != null)
                {
                    button.BackColor = theme.SurfaceAlt;
                    button.ForeColor = theme.Text;
                    button.UseVisualStyleBackColor = false;
                    button.FlatAppearance.BorderColor = theme.Accent;
                    button.FlatAppearance.MouseOverBackColor = theme.Surface;
                    button.FlatAppearance.MouseDownBackColor = theme.SurfaceAlt;
                }
                var box = control as TextBox;
                if (box != null && box.ReadOnly)
                {
                    box.BackColor = theme.Background;
                    box.ForeColor = theme.Text;
                }
            }

            // Workspace 2 is green, workspace 3 is purple, and every other value, including 1, is
            // blue.
            Color selected = wv2Workspace == 2 ? Color.FromArgb(20, 94, 69) :
                wv2Workspace == 3 ? Color.FromArgb(76, 57, 104) :
                Color.FromArgb(26, 75, 107);
            // The Count check keeps wv2Workspace - 1 in range. For example, workspace 3 needs at
            // least three buttons and uses index 2.
            if (wpWorkspaceButtons.Count >= wv2Workspace)
                WPApplySelection(wpWorkspaceButtons[wv2Workspace - 1], selected);
            // Phase buttons are highlighted only in workspace 1, and only for a phase from 1 up to
            // the number of phase buttons.
            if (wv2Workspace == 1 && wpPhaseButtons.Count >= wpViewedPhase && wpViewedPhase > 0)
                WPApplySelection(wpPhaseButtons[wpViewedPhase - 1], selected);
            if (wpEventStatus != null) wpEventStatus.ForeColor = theme.Text;
            if (wpPhaseHeading != null) wpPhaseHeading.ForeColor = theme.Text;
        }

        /// <summary>
        /// The border matches the fill, so no separate outline shows. ControlPaint lightens the
        /// colour for hover and darkens it for press, which keeps feedback in the same hue as any
        /// accent passed in.
        /// </summary>
        private static void WPApplySelection(Button button, Color accent)
        {
            button.BackColor = accent;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = accent;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(accent);
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(accent);
        }

        /// <summary>
        /// Walks the control tree depth-first in pre-order: the root comes first, then each child's
        /// whole subtree in Controls order. The walk is lazy and recursive, so it reads each
        /// Controls collection as it reaches it.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control descendant in Descendants(child))
                    yield return descendant;
        }

        /// <summary>
        /// Creates the top activation bar: a bold caption that fills the remaining width and an
        /// auto-sized button on the right. It then wires the refresh and resize handlers and runs a
        /// first forced refresh.
        /// </summary>
        private void InitializeW1130ActivationGuide()
        {
            w1130GuideBar = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1, Height = 58, Padding = new Padding(18, 6, 18, 6), Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            w1130GuideBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            w1130GuideCaption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideButton = new Button { Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 38), Padding = new Padding(10, 3, 10, 3), Font = new Font("Segoe UI", 10F, FontStyle.Bold), Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideBar.Controls.Add(w1130GuideCaption, 0, 0);
            w1130GuideBar.Controls.Add(w1130GuideButton, 1, 0);
            Controls.Add(w1130GuideBar);
            // WinForms docks controls in reverse z-order. Putting root at index 0 and the bar at
            // index 1 lets the bar claim its top strip before root is laid out in the space left
            // over.
            Controls.SetChildIndex(root, 0);
            Controls.SetChildIndex(w1130GuideBar, 1);
            // The license center opens only when the guide dialog returns true. The reusable host
            // is shown if needed and hidden again in finally, so it ends hidden even if it was
            // visible before or the license center throws.
            w1130GuideButton.Click += (a, b) =>
            {
                if (W1130ActivationGuide.Show(this))
                {
                    MainForm host = GetReusableRouteHost();
                    ConfigureReusableRouteHost(host, false);
                    try
                    {
                        if (!host.Visible) host.Show(this);
                        host.ShowW1130LicenseCenter();
                    }
                    finally
                    {
                        if (!host.IsDisposed && host.Visible) host.Hide();
                    }
                }
                // A forced re-read runs whether or not the dialog was confirmed, so any activation
                // done there shows up right away.
                RefreshW1130ActivationGuide(true);
            };
            // Each reactivation forces a re-read, so a license changed in another window is picked
            // up when the user comes back.
            Activated += (a, b) => RefreshW1130ActivationGuide(true);
            Resize += (a, b) => ResizeW1130GuideBar();
            RefreshW1130ActivationGuide(true);
        }

        /// <summary>
        /// Fits the bar's height to its wrapped caption. The text width is the client width minus
        /// the bar padding, the button width and 24 px, with a floor of 180. For example, a 1000 px
        /// client with a 120 px button gives 1000 - 36 - 120 - 24 = 820. The height is the larger
        /// of button height + 6 and text height + 10, plus 12 px of vertical padding. A 38 px
        /// button and a 19 px line give 44 + 12 = 56.
        /// </summary>
        private void ResizeW1130GuideBar()
        {
            // A hidden bar takes no space, so it is not measured.
            if (w1130GuideBar == null || !w1130GuideBar.Visible) return;
            int textWidth = Math.Max(180, ClientSize.Width - w1130GuideBar.Padding.Horizontal - w1130GuideButton.PreferredSize.Width - 24);
            int textHeight = TextRenderer.MeasureText(w1130GuideCaption.Text, w1130GuideCaption.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            int height = Math.Max(w1130GuideButton.PreferredSize.Height + 6, textHeight + 10) + w1130GuideBar.Padding.Vertical;
            // Height is set only when it changes, which avoids a needless relayout on every
            // resize.
            if (w1130GuideBar.Height != height) w1130GuideBar.Height = height;
            ApplyStartPageSizing();
        }

        /// <summary>
        /// Rebuilds the bar from the current activation state. It re-reads the license sources when
        /// reread is true or a minute has passed since the last good read. It shows the bar for
        /// every state except Full and relays out the form only when the bar's visibility or text
        /// changed.
        /// </summary>
        private void RefreshW1130ActivationGuide(bool reread)
        {
            // The flag blocks nested refreshes, for example a timer tick or Activated event
            // arriving while a refresh is running. The finally below always clears it.
            if (w1130GuideBar == null || IsDisposed || w1130GuideRefreshing) return;
            w1130GuideRefreshing = true;
            try
            {
                bool failed = false;
                if (reread || DateTime.UtcNow - w1130GuideLastReadUtc >= TimeSpan.FromMinutes(1))
                {
                    // The timestamp advances only after both refreshes succeed, so a failed read
                    // is retried on the next timer tick instead of waiting a minute.
                    try { W6320ProLicense.Refresh(); W6320Activation.Refresh(); w1130GuideLastReadUtc = DateTime.UtcNow; }
                    catch { failed = true; }
                }
                // Owner-master editions always report MasterFull, even if the refresh failed.
                // Otherwise any exception above yields CannotCheck and skips ReadState.
                W1130GuideState state = W1703EditionConfig.OwnerMaster ? W1130GuideState.MasterFull : (failed ? W1130GuideState.CannotCheck : W1130ActivationGuide.ReadState());
                // The mode header is updated only when the state really changes, not on every
                // one-second tick.
                if (w1130GuideLastState != state)
                {
                    w1130GuideLastState = state;
                    UpdateModeHeader();
                }
                // Only Full hides the bar. MasterFull, Demo, CannotCheck and any other state keep
                // it visible.
                bool show = state != W1130GuideState.Full;
                bool needsLayout = w1130GuideBar.Visible != show;
                w1130GuideBar.Visible = show;
                if (show)
                {
                    string description = W1130ActivationGuide.Description(state);
                    // Demo gets the "Open" caption; every other visible state gets "Help".
                    string button = W1130GuideWords.T(state == W1130GuideState.Demo ? "Open" : "Help");
                    needsLayout |= w1130GuideCaption.Text != description || w1130GuideButton.Text != button;
                    w1130GuideCaption.Text = description;
                    w1130GuideButton.Text = button;
                    w1130GuideBar.BackColor = Color.FromArgb(25, 90, 125);
                    w1130GuideCaption.ForeColor = Color.White;
                    w1130GuideButton.BackColor = Color.FromArgb(246, 183, 45);
                    w1130GuideButton.ForeColor = Color.FromArgb(25, 35, 45);
                    w1130GuideButton.UseVisualStyleBackColor = false;
                    if (needsLayout) ResizeW1130GuideBar();
                }
                // A hide also needs layout, so this runs even when the bar was just made invisible
                // and the resize above was skipped.
                if (needsLayout)
                {
                    PerformLayout();
                    ApplyStartPageSizing();
                }
            }
            finally { w1130GuideRefreshing = false; }
        }

        /// <summary>
        /// Runs an elevated PowerShell script that creates, or updates by rule name, two inbound
        /// firewall rules for the program's executable. Both are limited to the Private profile and
        /// the local subnet: TCP 52100 and 52101, and UDP 52101. Existing rules are reconfigured,
        /// not duplicated. Every failure ends in the same warning message.
        /// </summary>
        private static void ConfigureW1130Network(IWin32Window owner)
        {
            try
            {
                string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLVEVIK-W-V2.exe");
                // A missing executable is thrown here and reported by the catch below as the
                // general network error.
                if (!File.Exists(executable)) throw new FileNotFoundException(executable);
                // The path sits inside a single-quoted PowerShell string, where a literal quote
                // has to be doubled.
                string escaped = executable.Replace("'", "''");
                string command = "$ErrorActionPreference='Stop'; try { $exe='" + escaped + "'; $tcp=Get-NetFirewallRule -Name 'DraleVex.W.V2.Local.TCP' -ErrorAction SilentlyContinue; if($tcp){$tcp | Set-NetFirewallRule -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe; $tcp | Get-NetFirewallPortFilter | Set-NetFirewallPortFilter -Protocol TCP -LocalPort 52100,52101} else{New-NetFirewallRule -Name 'DraleVex.W.V2.Local.TCP' -DisplayName 'SOLVEVIK-W V2 - lokales Netzwerk' -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe -Protocol TCP -LocalPort 52100,52101 | Out-Null}; $udp=Get-NetFirewallRule -Name 'DraleVex.W.V2.Local.UDP' -ErrorAction SilentlyContinue; if($udp){$udp | Set-NetFirewallRule -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe; $udp | Get-NetFirewallPortFilter | Set-NetFirewallPortFilter -Protocol UDP -LocalPort 52101} else{New-NetFirewallRule -Name 'DraleVex.W.V2.Local.UDP' -DisplayName 'SOLVEVIK-W V2 - lokale Serversuche' -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe -Protocol UDP -LocalPort 52101 | Out-Null}; exit 0 } catch { exit 1 }";
                // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
                // produces. This also avoids quoting the long script on the command line.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
                // The runas verb, which triggers the elevation prompt, works only with
                // UseShellExecute set to true. If the user declines the prompt, Process.Start
                // throws and the catch shows the error.
                var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process process = Process.Start(info))
                {
                    if (process == null) throw new InvalidOperationException(W1130BrowserWords.NetworkError);
                    // Blocks the calling thread until the script ends. The script returns 0 on
                    // success and 1 from its own catch, and that exit code selects the message and
                    // icon.
                    process.WaitForExit();
                    MessageBox.Show(owner, process.ExitCode == 0 ? W1130BrowserWords.NetworkDone : W1130BrowserWords.NetworkError, W1130BrowserWords.Network, MessageBoxButtons.OK, process.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(owner, W1130BrowserWords.NetworkError, W1130BrowserWords.Network, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds and shows a modal dialog for reaching the multi-user server from a browser:
        /// addresses to copy, save as a shortcut or open, the firewall setup, the pairing code, and
        /// the certificate fingerprint with export. The form is disposed in finally however the
        /// dialog ends.
        /// </summary>
        private static void ShowW1130BrowserAccess(IWin32Window owner)
        {
            // Runs before the dialog reads the addresses, the running flag, the status and the
            // certificate values below.
            W6100MultiUser.EnsureBrowserServer();
            var form = new Form { Text = W1130BrowserWords.Title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(830, 690), MinimumSize = new Size(720, 570), AutoScaleMode = AutoScaleMode.Dpi };
            try
            {
                var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
                Func<string, Label> label = value => new Label { Text = value, AutoSize = true, MaximumSize = new Size(750, 0), Margin = new Padding(0, 8, 0, 6) };
                body.Controls.Add(label(W1130BrowserWords.Intro));
                body.Controls.Add(label(W1130BrowserWords.Address));
                var addresses = new ComboBox { Width = 730, DropDownStyle = ComboBoxStyle.DropDownList };
                addresses.Items.AddRange(W6100MultiUser.BrowserAddresses);
                if (addresses.Items.Count > 0) addresses.SelectedIndex = 0;
                body.Controls.Add(addresses);
                var addressButtons = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(750, 0) };
                var copyAddress = new Button { Text = W1101LicenseWords.Copy, AutoSize = true };
                var shortcut = new Button { Text = W1130BrowserWords.Shortcut, AutoSize = true };
                var open = new Button { Text = W1130BrowserWords.Open, AutoSize = true };
                // The address buttons are enabled only when the server is running and at least one
                // address exists. Otherwise a notice with the server status is added further down.
                bool available = W6100MultiUser.BrowserRunning && addresses.Items.Count > 0;
                open.Enabled = shortcut.Enabled = copyAddress.Enabled = available;
                copyAddress.Click += (a, b) => { if (addresses.SelectedItem != null) Clipboard.SetText(addresses.SelectedItem.ToString()); };
                shortcut.Click += (a, b) =>
                {
                    using (var dialog = new SaveFileDialog { Filter = "Internet (*.url)|*.url", FileName = "W2-Wettkampf-Manager.url", OverwritePrompt = true })
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                            try { File.WriteAllText(dialog.FileName, "[InternetShortcut]\r\nURL=" + addresses.SelectedItem + "\r\n", Encoding.UTF8); }
                            catch (Exception ex) { MessageBox.Show(form, ex.Message, W1130BrowserWords.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                // Opening through the shell hands the address to the default browser. Any failure
                // is shown as a warning instead of escaping the handler.
                open.Click += (a, b) => { try { Process.Start(new ProcessStartInfo(addresses.SelectedItem.ToString()) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(form, ex.Message, W1130BrowserWords.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                addressButtons.Controls.Add(copyAddress); addressButtons.Controls.Add(shortcut); addressButtons.Controls.Add(open);
                body.Controls.Add(addressButtons);
                var network = new Button { Text = W1130BrowserWords.Network, AutoSize = true };
                network.Click += (a, b) => { ConfigureW1130Network(form); };
                body.Controls.Add(network);
                if (!available) body.Controls.Add(label(W1130BrowserWords.Missing + Environment.NewLine + W6100MultiUser.BrowserStatus));
                body.Controls.Add(label(W1130BrowserWords.Pairing));
                var code = new TextBox { ReadOnly = true, Text = W6100MultiUser.ServerPairingCodeDisplay, Width = 730, Font = new Font("Consolas", 13F) };
                body.Controls.Add(code);
                // Copying is allowed only when a pairing code is shown.
                var copyCode = new Button { Text = W1101LicenseWords.Copy, AutoSize = true, Enabled = code.Text.Length > 0 };
                copyCode.Click += (a, b) => { if (code.Text.Length > 0) Clipboard.SetText(code.Text); };
                body.Controls.Add(copyCode);
                body.Controls.Add(label(W1130BrowserWords.Certificate));
                body.Controls.Add(label(W1130BrowserWords.Trust));
                var fingerprint = new TextBox { ReadOnly = true, Multiline = true, Width = 730, Height = 56, Text = "SHA-256: " + W6100MultiUser.BrowserCertificateFingerprint, Font = new Font("Consolas", 10F) };
                body.Controls.Add(fingerprint);
                // Export is allowed only when a fingerprint exists. ExportBrowserCertificate
                // reports failure through its out error, which is shown as a warning.
                var export = new Button { Text = W1130BrowserWords.Export, AutoSize = true, Enabled = W6100MultiUser.BrowserCertificateFingerprint.Length > 0 };
                export.Click += (a, b) =>
                {
                    using (var dialog = new SaveFileDialog { Filter = "Certificate (*.cer)|*.cer", FileName = "W-Browser-Zertifikat.cer", OverwritePrompt = true })
                    {
                        string error;
                        if (dialog.ShowDialog(form) == DialogResult.OK && !W6100MultiUser.ExportBrowserCertificate(dialog.FileName, out error)) MessageBox.Show(form, error, W1130BrowserWords.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                body.Controls.Add(export);
                // DialogResult.Cancel, together with CancelButton below, lets this button and the
                // Escape key both close the dialog.
                var close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel, Margin = new Padding(0, 12, 0, 6) };
                body.Controls.Add(close);
                form.CancelButton = close;
                form.Controls.Add(body);
                // Keeps wide fields and label wrapping in step with the dialog width: the body's
                // client width minus 58, with a floor of 350. An 812 px body gives 754.
                form.Resize += (sender, value) =>
                {
                    int width = Math.Max(350, body.ClientSize.Width - 58);
                    addresses.Width = code.Width = fingerprint.Width = width;
                    foreach (Control control in body.Controls) if (control is Label) control.MaximumSize = new Size(width, 0);
                };
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
            finally { form.Dispose(); }
        }

        /// <summary>
        /// Nine analysis tiles. Each passes a number, a German title, a description and a key
        /// string to DashboardEntry. In the array, 5.7 comes before 5.6.
        /// </summary>
        private readonly W400DashboardForm.DashboardEntry[] wv2AnalysisEntries = new[]
        {
            new W400DashboardForm.DashboardEntry("5.0", "M-Daten und Austausch", "SMX-Dateien übernehmen, prüfen und zurückgeben", "v2-import"),
            new W400DashboardForm.DashboardEntry("5.1", "Schützen vergleichen", "Leistungen aus M nach Zeitraum und Vergleichsprofil", "v2-shooters"),
            new W400DashboardForm.DashboardEntry("5.2", "Disziplinen auswerten", "Disziplinen mit passenden Wertungsprofilen auswerten", "v2-disciplines"),
            new W400DashboardForm.DashboardEntry("5.3", "Waffengattungen vergleichen", "Leistungen nach Waffengattung und Disziplin", "v2-weapons"),
            new W400DashboardForm.DashboardEntry("5.4", "Leistungsentwicklung aus M", "Monatliche Entwicklung der importierten Leistungen", "v2-trend"),
            new W400DashboardForm.DashboardEntry("5.5", "Mannschaften bilden und übergeben", "Aufstellung prüfen und an den Wettkampfmanager übergeben", "v2-teams"),
            new W400DashboardForm.DashboardEntry("5.7", "Weitere M-Auswertungen", "Leistungszentrum, Vergleichszeiträume und externe Wettkämpfe", "v2-more"),
            new W400DashboardForm.DashboardEntry("5.6", "Mannschaften und Daten sichern", "Gemeinsame Daten einschließlich M-Analyse sichern", "v2-backup"),
            new W400DashboardForm.DashboardEntry("5.8", "M-Training über WLAN", "Training aus M empfangen und auswerten", "wp-training-sync")
        };

        /// <summary>
        /// The workspace is 1-based: WV2ApplyWorkspaceColors indexes wpWorkspaceButtons with
        /// wv2Workspace - 1, and it gives 2 and 3 their own highlight colours.
        /// </summary>
        private int wv2Workspace = 1;
        private readonly List<Button> wpWorkspaceButtons = new List<Button>();
        private readonly List<Button> wpPhaseButtons = new List<Button>();

        /// <summary>
        /// Copies every theme from W400ThemeManager into the dashboard's own ThemeDefinition type
        /// once, when the form is created. WV2ApplyWorkspaceColors reads this array with a clamped
        /// themeIndex.
        /// </summary>
        private readonly W400DashboardForm.ThemeDefinition[] themes = Enumerable.Range(0, W400ThemeManager.ThemeCount).Select(index => W400ThemeManager.DefinitionAt(index)).Select(t => new W400DashboardForm.ThemeDefinition { Name = t.Name, Background = t.Background, Surface = t.Surface, SurfaceAlt = t.SurfaceAlt, Accent = t.Accent, Text = t.Text, Muted = t.Muted }).ToArray();
        /// <summary>
        /// Eleven top-level areas, numbered 1.0 to 11.0, each with a title, a description and a key
        /// string.
        /// </summary>
        private readonly W400DashboardForm.DashboardEntry[] wEntries = new[]
        {
            new W400DashboardForm.DashboardEntry("1.0", "Wettkampf anlegen und bearbeiten", "W-01 und W-02: Grunddaten, Disziplin und Wertung", "main"),
            new W400DashboardForm.DashboardEntry("2.0", "Mitglieder, Starts und Meldungen", "Mitglieder, Mannschaften, W-zu-W-Nennungen und Excel-Meldungen", "nominations"),
            new W400DashboardForm.DashboardEntry("3.0", "Ergebnisse und Auswertungen", "W-03 bis W-05, Leistungszentrum und Mitgliedervergleich", "analysis"),
            new W400DashboardForm.DashboardEntry("4.0", "Katalogzentrum", "Verbände, Disziplinen, freie Einträge", "catalog"),
            new W400DashboardForm.DashboardEntry("5.0", "M-Daten, Import und Export", "SMX-Import, importierte M-Daten und CSV-Export", "mobile"),
            new W400DashboardForm.DashboardEntry("6.0", "Wettkampf abschließen und sichern", "Abschlussprüfung, Status, Sicherung und Wiederherstellung", "finish"),
            new W400DashboardForm.DashboardEntry("7.0", "Druck, PDF und CSV", "Ranglisten ausgeben und Daten exportieren", "output"),
            new W400DashboardForm.DashboardEntry("8.0", "Einladungen und Vereinskommunikation", "Vereine auswählen, Einladungen erstellen, optional versenden und Rückmeldungen führen", "communications"),
            new W400DashboardForm.DashboardEntry("9.0", "Verwaltung", "Vereine, Logos, Einstellungen, Module und Datenverwaltung", "administration"),
            new W400DashboardForm.DashboardEntry("10.0", "Urkunden erstellen", "Urkunden, Vorlagen, Texte, Logos und Seriendruck", "certificates"),
            new W400DashboardForm.DashboardEntry("11.0", "Hilfe und Dokumentation", "Flyer, Feldhilfe, Historie, Updates und Rechtliches", "help")
        };

        /// <summary>
        /// The tooltip appears after a 2 s hover, reappears after 0.3 s when moving between
        /// controls, and stays up for 14 s.
        /// </summary>
        private readonly ToolTip w2530NavigationTip = new ToolTip { InitialDelay = 2000, ReshowDelay = 300, AutoPopDelay = 14000 };
        private readonly List<Panel> tiles = new List<Panel>();
        private readonly List<Label> primaryLabels = new List<Label>();
        private readonly List<Label> secondaryLabels = new List<Label>();
        private readonly List<Panel> groupPanels = new List<Panel>();
        private readonly List<Label> groupTitleLabels = new List<Label>();
        private string lastNetworkStatusMessage = "";
        private long normalizedSharedGeneration = -1;
        private readonly string[] layoutNames = new[] { "Standard", "Kompakt", "Arbeitsablauf" };
    }
}
