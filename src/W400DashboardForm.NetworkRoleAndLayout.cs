/*
 * Builds the modal multi-user dialog, where this machine is switched to or from the server role or
 * a workstation is connected to or disconnected from a server, and rebuilds the start page's
 * grouped tile grid. In the dialog, each button handler calls TrySetServerChoice or
 * TrySetClientChoice. These first let every open workspace found by GetOpenNetworkWorkspaces
 * prepare, then switch the mode in W6100MultiUser, then reload each workspace. A shared refresh
 * delegate then rereads all state into the buttons and the list. On the layout side, RebuildLayout
 * disposes the old tiles and clears the shared tile lists before BuildWV2Layout fills them again,
 * and RebuildLayoutAndApplyTheme wraps that in suspended drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    // ------------------------------------------------------------
    // W-400-8 Neuer Start-Dashboard mit ruhiger Kachelstruktur
    // ------------------------------------------------------------
    internal sealed partial class W400DashboardForm : Form
    {
        /// <summary>
        /// Builds the dialog inside a using block, so the form is disposed once the modal call
        /// returns. Every action ends by calling one refresh delegate, which rereads
        /// W6100MultiUser, so the controls show the resulting state whether the action succeeded or
        /// not.
        /// </summary>
        internal static void ShowNetworkRoleDialog(IWin32Window owner)
        {
            // Runs before any control is created, so the license status read later by refresh
            // comes after this call.
            W6320ProLicense.Refresh();
            using (Form form = new Form())
            {
                form.Text = "W-00-00-84 Mehrplatzbetrieb";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(820, 570);
                form.MinimumSize = new Size(740, 520);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // Five rows: title, server choice, client choice, member list taking all remaining
                // height, and the bottom button bar.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
                Label title = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Text = "W verwaltet Server, Arbeitsplätze und Datensatzsperren selbst.\r\nDer Server ist der einzige Schreiber der Wettkampfdaten." };
                root.Controls.Add(title, 0, 0);

                Panel serverPanel = CreateNetworkChoicePanel("Dieser Rechner fungiert als Server", "server");
                // The controls are looked up by the prefix passed to CreateNetworkChoicePanel plus
                // "Caption", "Yes" or "No". Find(...)[0] throws IndexOutOfRangeException if no
                // control has that name, so these names must match the panel builder.
                Label serverCaption = (Label)serverPanel.Controls.Find("serverCaption", true)[0];
                Button serverYes = (Button)serverPanel.Controls.Find("serverYes", true)[0];
                Button serverNo = (Button)serverPanel.Controls.Find("serverNo", true)[0];
                root.Controls.Add(serverPanel, 0, 1);
                Panel clientPanel = CreateNetworkChoicePanel("Am Server anmelden", "client");
                Label clientCaption = (Label)clientPanel.Controls.Find("clientCaption", true)[0];
                Button clientYes = (Button)clientPanel.Controls.Find("clientYes", true)[0];
                Button clientNo = (Button)clientPanel.Controls.Find("clientNo", true)[0];
                root.Controls.Add(clientPanel, 0, 2);
                // Editions that require the client role keep the server row but hide its children
                // and show a notice label in their place. All other editions hide the client row
                // entirely.
                if (W1703EditionConfig.RequiresClientRole)
                {
                    foreach (Control child in serverPanel.Controls) child.Visible = false;
                    serverPanel.Controls.Add(new Label { Name = "serverManagedOnW1", Dock = DockStyle.Fill, Text = W6400Text.T("NetworkServerManagedOnW1"), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0), Font = new Font("Segoe UI", 11f, FontStyle.Bold), Tag = "NO_LOCALIZE;NO_NUMBER" });
                }
                else
                {
                    clientPanel.Visible = false;
                    // Hiding the panel alone would leave an empty 90-pixel row. Setting the
                    // absolute height to 0 gives that space to the percent-sized member list.
                    root.RowStyles[2].Height = 0;
                }
                ListBox memberList = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5f), IntegralHeight = false };
                root.Controls.Add(memberList, 0, 3);
                // With RightToLeft flow the first control added, close, sits at the right edge,
                // and logout and browser access follow to its left.
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(4) };
                // DialogResult.OK lets this button end the modal dialog without a click handler.
                // It is also set as AcceptButton below, so Enter does the same.
                Button close = new Button { Text = "Schließen", Width = 150, Height = 44, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), DialogResult = DialogResult.OK };
                Button logout = new Button { Text = "Vom Server abmelden", Width = 210, Height = 44, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                Button browserAccess = new Button { Text = W1130BrowserWords.Title, Width = 190, Height = 44, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                browserAccess.Click += delegate { ShowW1130BrowserAccess(form); };
                bottom.Controls.Add(close); bottom.Controls.Add(logout); bottom.Controls.Add(browserAccess); root.Controls.Add(bottom, 0, 4);

                // Server buttons are enabled only when the edition requires the server role, and
                // client buttons only when it requires the client role. The texts are rebuilt from
                // the current connection and server state on every call.
                Action refresh = delegate
                {
                    serverYes.Enabled = W1703EditionConfig.RequiresServerRole;
                    serverNo.Enabled = W1703EditionConfig.RequiresServerRole;
                    clientYes.Enabled = W1703EditionConfig.RequiresClientRole;
                    clientNo.Enabled = W1703EditionConfig.RequiresClientRole;
                    clientCaption.Text = W500Localization.ProgramText(W6100MultiUser.ClientConnectionHealthy ? "Am Server angemeldet" : "Am Server anmelden");
                    clientCaption.Cursor = clientYes.Enabled ? Cursors.Hand : Cursors.Default;
                    // The check mark marks the current state. When IsServer is true "JA  ✓" and
                    // "NEIN" are shown. When it is false, "JA" and "NEIN  ✓" are shown.
                    serverYes.Text = W500Localization.ProgramText(W6100MultiUser.IsServer ? "JA  ✓" : "JA");
                    serverNo.Text = W500Localization.ProgramText(W6100MultiUser.IsServer ? "NEIN" : "NEIN  ✓");
                    clientYes.Tag = "NO_LOCALIZE";
                    clientNo.Tag = "NO_LOCALIZE";
                    clientYes.Text = W6400Text.T("NetworkConnect") + (W6100MultiUser.ClientConnectionHealthy ? "  ✓" : "");
                    // The browser access button is visible only on a W1 installation and clickable
                    // only while this machine is the server.
                    clientNo.Text = W6400Text.T("NetworkDisconnect") + (W6100MultiUser.ClientConnectionPaused ? "  ✓" : ""); logout.Visible = false; browserAccess.Visible = W1703InstalledRole.IsW1; browserAccess.Enabled = W6100MultiUser.IsServer;
                    memberList.Items.Clear();
                    memberList.Items.Add(W500Localization.ProgramText("Aktuell im System angemeldet:"));
                    // Each member is indented by two spaces under the heading line.
                    foreach (string member in W6100MultiUser.CurrentSystemMembers()) memberList.Items.Add("  " + W500Localization.ProgramText(member));
                    memberList.Items.Add(""); memberList.Items.Add(W6320LicenseText.T("Lizenzstatus: ") + W6320ProLicense.StatusText);
                    memberList.Items.Add(W6320LicenseText.T("Serverfunktion: ") + W6320LicenseText.T(W6100MultiUser.ServerFunctionActivated ? "über W-LIZENZ-1 freigeschaltet" : "im Standardmodus gesperrt"));
                    // The workstation pairing code and its handling note appear only while this
                    // machine is the server.
                    if (W6100MultiUser.IsServer)
                    {
                        memberList.Items.Add(W6320LicenseText.T("Arbeitsplatz-Code: ") + W6100MultiUser.ServerPairingCodeDisplay);
                        memberList.Items.Add(W6320LicenseText.T("Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben."));
                    }
                    memberList.Items.Add(W500Localization.ProgramText("Status") + ": " + W500Localization.ProgramText(W6100MultiUser.StatusMessage));
                };
                // If the server function is not activated, a license import is offered first.
                // Declining or a failed import refreshes and returns without touching the role.
                // Any exception from the import or the role change becomes an error box, and
                // refresh runs afterwards in every case.
                serverYes.Click += delegate
                {
                    string message = "";
                    try
                    {
                        if (!W6100MultiUser.ServerFunctionActivated && !PromptForProLicenseImport(form))
                        {
                            refresh();
                            return;
                        }

                        bool ok = TrySetServerChoice(true, out message);
                        W500Localization.ShowMessage(form, message, "W-Server", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage(form, "Server konnte nicht aktiviert werden:\r\n\r\n" + ex.Message, "W-Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    refresh();
                };
                serverNo.Click += delegate
                {
                    string message = "";
                    bool ok = TrySetServerChoice(false, out message);
                    W500Localization.ShowMessage(form, message, "W-Server", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    refresh();
                };
                // With no stored pairing code, the user must enter one first, and cancelling
                // aborts. A failed connect offers exactly one retry, with No as the default. The
                // retry runs only if the user answers Yes and a new code is saved, and its message
                // then replaces the first one in the final box.
                clientYes.Click += delegate
                {
                    if (!W6100MultiUser.HasClientPairingCode)
                    {
                        if (!PromptForClientPairingCode(form))
                        {
                            refresh();
                            return;
                        }
                    }

                    string message = "";
                    bool ok = TrySetClientChoice(true, out message);
                    if (!ok && W500Localization.ShowMessage(form, W500Localization.ProgramText(message) + W500Localization.ProgramText("\r\n\r\nArbeitsplatz-Code neu eingeben und einmal erneut versuchen?"), "W-Arbeitsplatz", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes && PromptForClientPairingCode(form))
                            ok = TrySetClientChoice(true, out message);
                    W500Localization.ShowMessage(form, message, "W-Arbeitsplatz", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    refresh();
                };
                // One handler serves both clientNo and logout, so either control disconnects
                // through the same TrySetClientChoice(false) path.
                EventHandler clientOffHandler = delegate
                {
                    string message = "";
                    bool ok = TrySetClientChoice(false, out message);
                    W500Localization.ShowMessage(form, message, "W-Arbeitsplatz", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    refresh();
                };
                clientNo.Click += clientOffHandler;
                logout.Click += clientOffHandler;
                // Clicking a caption label acts like its Yes button, but only while that button is
                // enabled. PerformClick runs the Yes handlers above.
                serverCaption.Click += delegate { if (serverYes.Enabled) serverYes.PerformClick(); };
                clientCaption.Click += delegate { if (clientYes.Enabled) clientYes.PerformClick(); };
                // Refresh is called once before showing, so the initial button texts and member
                // list are filled.
                form.Controls.Add(root); form.AcceptButton = close; refresh();
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        /// <summary>
        /// When the edition does not require the server role, the call goes straight to
        /// SetServerEnabled. Otherwise a request for the state that already holds returns true with
        /// the current status message. That covers enabling while authorization is active, and
        /// disabling while both the configured and the active role are Local.
        /// </summary>
        private static bool TrySetServerChoice(bool enabled, out string message)
        {
            if (!W1703EditionConfig.RequiresServerRole)
                return W6100MultiUser.SetServerEnabled(enabled, out message);
            if ((enabled && W6100MultiUser.ServerAuthorizationActive) || (!enabled && W6100MultiUser.ConfiguredRole == W6100NetworkRole.Local && W6100MultiUser.ActiveRole == W6100NetworkRole.Local))
            {
                message = W6100MultiUser.StatusMessage;
                return true;
            }

            // Every open workspace must agree to shut down before the mode changes. The first
            // refusal returns false with that workspace's message, and the later workspaces are
            // not asked.
            List<MainForm> openWorkspaces = GetOpenNetworkWorkspaces();
            foreach (MainForm workspace in openWorkspaces)
            {
                if (!workspace.TryPrepareDashboardShutdown(out message))
                    return false;
            }

            if (!W6100MultiUser.SetServerEnabled(enabled, out message))
                return false;
            // A failed reload does not stop the others. Each failure message is appended after a
            // blank line, and the result becomes false even though the mode change itself already
            // happened.
            bool allReloaded = true;
            foreach (MainForm workspace in openWorkspaces)
            {
                string reloadMessage;
                if (!workspace.TryReloadAfterNetworkModeChange(out reloadMessage))
                {
                    allReloaded = false;
                    message += "\r\n\r\n" + reloadMessage;
                }
            }
            return allReloaded;
        }

        /// <summary>
        /// Collects the MainForm instances that are open directly, plus the reusableRouteHost held
        /// by any open dashboard. Disposed forms are skipped, and duplicates are removed, so a host
        /// that is both open and held by a dashboard appears once. A null reusableRouteHost is also
        /// skipped by the null check.
        /// </summary>
        private static List<MainForm> GetOpenNetworkWorkspaces()
        {
            List<MainForm> result = new List<MainForm>();
            foreach (Form openForm in Application.OpenForms)
            {
                MainForm workspace = openForm as MainForm;
                W400DashboardForm dashboard = openForm as W400DashboardForm;
                if (workspace == null && dashboard != null) workspace = dashboard.reusableRouteHost;
                if (workspace != null && !workspace.IsDisposed && !result.Contains(workspace))
                    result.Add(workspace);
            }
            return result;
        }

        /// <summary>
        /// When the edition does not require the client role, the call goes straight to
        /// SetClientEnabled. Enabling while the connection is already healthy returns success with
        /// the current status. Only a disconnect asks the workspaces to prepare, and the first
        /// refusal aborts before anything changes.
        /// </summary>
        private static bool TrySetClientChoice(bool enabled, out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
                return W6100MultiUser.SetClientEnabled(enabled, out message);
            if (enabled && W6100MultiUser.ClientConnectionHealthy)
            {
                message = W6100MultiUser.StatusMessage;
                return true;
            }

            List<MainForm> openWorkspaces = GetOpenNetworkWorkspaces();
            if (!enabled)
            {
                foreach (MainForm workspace in openWorkspaces)
                {
                    if (!workspace.TryPrepareClientDisconnect(out message))
                        return false;
                }
            }

            bool changed = W6100MultiUser.SetClientEnabled(enabled, out message);
            // Workspaces are skipped only when the switch failed but the connection is still
            // healthy. For example, a failed connect with an unhealthy connection still reloads
            // every workspace and returns false.
            foreach (MainForm workspace in openWorkspaces)
            {
                if (!changed && W6100MultiUser.ClientConnectionHealthy)
                    continue;
                string reloadMessage;
                if (!workspace.TryReloadAfterNetworkModeChange(out reloadMessage))
                {
                    changed = false;
                    message += "\r\n\r\n" + reloadMessage;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns true only if the user answers Yes, picks a .wliz file, the import succeeds, and
        /// activation then reports the full version. Every other path returns false: No, cancelling
        /// the file dialog, an exception (shown as a warning), a null result (no message), or an
        /// unsuccessful result (shown as an error).
        /// </summary>
        private static bool PromptForProLicenseImport(IWin32Window owner)
        {
            DialogResult answer = W500Localization.ShowMessage(owner,
                W6320LicenseText.T("Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche W-Freischaltdatei (.wliz).") +
                W6320LicenseText.T("\r\n\r\nFreischaltdatei jetzt auswählen?"), W500Localization.ProgramText("W-Lizenzstatus"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            if (answer != DialogResult.Yes)
                return false;

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W6320LicenseText.T("Persönliche W-Freischaltdatei auswählen");
                // WinForms filter syntax: description text, a pipe, then the wildcard pattern.
                dialog.Filter = W6320LicenseText.T("W-Freischaltdateien") + " (*.wliz)|*.wliz";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return false;

                W6320ActivationImportResult result;
                try
                {
                    result = W2000ActivationUi.ImportLicense(owner, dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, ex.Message, W2000ActivationUi.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (result == null)
                    return false;
                W500Localization.ShowMessage(owner, result.Message, W500Localization.ProgramText("W-Lizenzstatus"), MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                // A successful import alone is not enough. IsFullVersion must also be true, or the
                // caller leaves the server role unchanged.
                return result.Success && W6320Activation.IsFullVersion;
            }
        }

        /// <summary>
        /// Opens a modal pairing-code dialog. Save passes the text to SetClientPairingCode. A
        /// rejected code keeps the dialog open with the message shown and the text selected for
        /// retyping. The method returns true only when the dialog ended with OK and the captured
        /// stored flag was set by a successful save.
        /// </summary>
        private static bool PromptForClientPairingCode(IWin32Window owner)
        {
            bool stored = false;
            using (Form form = new Form())
            {
                form.Text = "W-Arbeitsplatz mit Server verbinden";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(580, 270);
                form.MinimumSize = new Size(540, 260);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                Label prompt = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Bitte den 16-stelligen Arbeitsplatz-Code eingeben, der am W-Server angezeigt wird.\r\nDer Code wird für diesen Windows-Benutzer verschlüsselt gespeichert.",
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                // Input is forced to upper case and masked. The prompt asks for 16 characters
                // while MaxLength allows 19, so three extra characters still fit, and
                // SetClientPairingCode alone decides which input is accepted.
                TextBox codeBox = new TextBox
                {
                    Dock = DockStyle.Fill,
                    CharacterCasing = CharacterCasing.Upper,
                    MaxLength = 19,
                    UseSystemPasswordChar = true,
                    Font = new Font("Consolas", 17f, FontStyle.Bold),
                    TextAlign = HorizontalAlignment.Center
                };
                Label status = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                };
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false
                };
                Button cancel = new Button { Text = "Abbrechen", Width = 140, Height = 42, DialogResult = DialogResult.Cancel, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                Button save = new Button { Text = "Code speichern", Width = 170, Height = 42, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                root.Controls.Add(prompt, 0, 0);
                root.Controls.Add(codeBox, 0, 1);
                root.Controls.Add(status, 0, 2);
                root.Controls.Add(buttons, 0, 3);
                form.Controls.Add(root);
                // Enter triggers save and Esc triggers cancel. Cancel closes the dialog through
                // its DialogResult.Cancel.
                form.AcceptButton = save;
                form.CancelButton = cancel;

                save.Click += delegate
                {
                    string message;
                    if (W6100MultiUser.SetClientPairingCode(codeBox.Text, out message))
                    {
                        stored = true;
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                    else
                    {
                        status.Text = W500Localization.ProgramText(message);
                        codeBox.SelectAll();
                        codeBox.Focus();
                    }
                };
                // The theme is applied to the finished control tree before ShowDialogPrepared
                // displays it.
                W400ThemeManager.ApplyNow(form);
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK && stored;
            }
        }

        /// <summary>
        /// The window caption is the translated program name, then the version text, then the
        /// edition text, joined by " - ".
        /// </summary>
        private void UpdateModeHeader()
        {
            UpdateStartPageHeaderTexts();
            Text = W500Localization.T("Wettkampfmanager für Sportschützen") + " - " + W400Edition.VersionText + " - " + W400Edition.EditionText;
        }

        /// <summary>
        /// Returns before touching even the footer when either header label is missing.
        /// </summary>
        private void UpdateStartPageHeaderTexts()
        {
            if (titleLabel == null || subtitleLabel == null)
                return;

            if (footerLabel != null)
                footerLabel.Text = W500Localization.ProgramText(CopyrightBaseText);

            // Picks the preposition for the current language. Languages not listed keep " für ".
            string language = W500Localization.CurrentLanguage;
            string header = W500Localization.T("Wettkampfmanager für Sportschützen");
            string prep = " für ";
            if (string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)) prep = " для ";
            else if (string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)) prep = " for ";
            else if (string.Equals(language, "nl", StringComparison.OrdinalIgnoreCase)) prep = " voor ";
            else if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) prep = " pour ";
            else if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) prep = " para ";
            else if (string.Equals(language, "pt", StringComparison.OrdinalIgnoreCase)) prep = " para ";
            else if (string.Equals(language, "el", StringComparison.OrdinalIgnoreCase)) prep = " για ";

            // The header is split at the preposition. For "X for Y", the index is greater than 0,
            // so the title becomes "X" and the subtitle "for Y". Substring(prepIndex + 1) drops
            // the leading space but keeps the preposition. If the preposition is absent or at
            // index 0, the whole header becomes the title and the subtitle is empty.
            int prepIndex = header.IndexOf(prep, StringComparison.Ordinal);
            string mainTitle = prepIndex > 0 ? header.Substring(0, prepIndex) : header;
            string subtitle = prepIndex > 0 ? header.Substring(prepIndex + 1) : string.Empty;
            // For German the title is replaced by the fixed text, while the subtitle still comes
            // from the split above.
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase))
                mainTitle = "Wettkampf-Manager";
            titleLabel.Text = mainTitle;
            subtitleLabel.Text = subtitle;
        }


        /// <summary>
        /// Re-enables control numbering, then replaces the whole tile grid. Localization, header
        /// selectors, the header texts and numbering are then applied to the newly built controls,
        /// and ResumeLayout(true) performs one layout pass at the end.
        /// </summary>
        private void RebuildLayout()
        {
            W5210ControlNumbering.SetEnabled(true);
            tileGrid.SuspendLayout();
            // The controls are copied to an array first, so disposing them does not enumerate the
            // live collection while it changes.
            Control[] oldControls = tileGrid.Controls.Cast<Control>().ToArray();
            tileGrid.Controls.Clear();
            foreach (Control ctrl in oldControls)
                ctrl.Dispose();

            tileGrid.ColumnStyles.Clear();
            tileGrid.RowStyles.Clear();
            // The shared lists are cleared so they hold only controls created by BuildWV2Layout,
            // and hoveredTile is reset so it never points at a disposed tile.
            tiles.Clear();
            primaryLabels.Clear();
            secondaryLabels.Clear();
            groupPanels.Clear();
            groupTitleLabels.Clear();
            hoveredTile = null;

            BuildWV2Layout();

            W500Localization.Apply(this);
            UpdateHeaderSelectors();
            UpdateModeHeader();
            W5210ControlNumbering.Apply(this);
            tileGrid.ResumeLayout(true);
        }

        private void RebuildLayoutAndApplyTheme()
        {
            // Drawing is suspended only if the grid exists, is not disposed and has a handle. The
            // same flag guards the resume in finally, so the pair stays balanced even if the
            // rebuild throws.
            bool suspendGrid = tileGrid != null && !tileGrid.IsDisposed && tileGrid.IsHandleCreated;
            if (suspendGrid)
                W400ThemeManager.SuspendDrawing(tileGrid);
            try
            {
                RebuildLayout();
                ApplyTheme();
                ApplyStartPageSizing();
            }
            finally
            {
                if (suspendGrid)
                    W400ThemeManager.ResumeDrawing(tileGrid, true);
            }
        }
        /// <summary>
        /// Returns every entry in wEntries as a new array, with no filtering.
        /// </summary>
        private DashboardEntry[] VisibleEntries()
        {
            return wEntries.ToArray();
        }
        /// <summary>
        /// Matches the number case-insensitively. First throws InvalidOperationException when no
        /// entry has that number.
        /// </summary>
        private DashboardEntry Entry(string number)
        {
            return wEntries.First(x => string.Equals(x.Number, number, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The three layout variants differ only in how many columns the work group uses: 3 for
        /// modern, 4 for compact, 2 for workflow.
        /// </summary>
        private void BuildModernLayout()
        {
            BuildW2530Layout(3);
        }
        private void BuildCompactLayout()
        {
            BuildW2530Layout(4);
        }
        private void BuildWorkflowLayout()
        {
            BuildW2530Layout(2);
        }
        /// <summary>
        /// The grid has one column and three rows: 330 px for the work group, 130 px for the
        /// administration group, and a percent row that takes the rest. Eight work tiles give 3
        /// rows with 3 columns, 2 rows with 4, and 4 rows with 2.
        /// </summary>
        private void BuildW2530Layout(int workColumns)
        {
            tileGrid.ColumnCount = 1;
            tileGrid.RowCount = 3;
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 330f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 130f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Layout index 2 swaps the order of entries "2.0" and "3.0". All other indexes use the
            // second order.
            string[] workNumbers = layoutIndex == 2
                ? new[] { "1.0", "2.0", "3.0", "5.0", "7.0", "10.0", "6.0", "8.0" }
                : new[] { "1.0", "3.0", "2.0", "5.0", "7.0", "10.0", "6.0", "8.0" };
            AddW2530Group("1 Arbeiten", workNumbers, workColumns, 0);
            AddW2530Group("2 Grunddaten, Einstellungen und Verwaltung", new[] { "4.0", "9.0", "11.0" }, 3, 1);
            ApplyStartPageSizing();
        }
        /// <summary>
        /// Columns must be at least 1, because the row count divides by it. Rows are rounded up, so
        /// 8 numbers in 3 columns give (8 + 2) / 3 = 3 tile rows. Row 0 is a 32 px header spanning
        /// all columns, and the tile rows share the remaining height equally.
        /// </summary>
        private void AddW2530Group(string caption, string[] numbers, int columns, int gridRow)
        {
            int rows = (numbers.Length + columns - 1) / columns;
            var groupPanel = new RoundedBorderTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                RowCount = rows + 1,
                Margin = new Padding(4, 3, 4, 3),
                Padding = new Padding(6),
                Radius = 12,
                BorderWidth = 3f,
                Tag = "NO_LOCALIZE;NO_NUMBER"
            };
            for (int c = 0; c < columns; c++)
                groupPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            groupPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            for (int r = 0; r < rows; r++)
                groupPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));

            Label header = new Label
            {
                Dock = DockStyle.Fill,
                Text = W2530Navigation.T(caption),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Padding = new Padding(8, 0, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Tag = "NO_LOCALIZE;NO_NUMBER"
            };
            groupPanel.Controls.Add(header, 0, 0);
            groupPanel.SetColumnSpan(header, columns);
            // Registers the group and its header in the lists that RebuildLayout clears, so the
            // theme code can find them after each rebuild.
            groupPanels.Add(groupPanel);
            groupTitleLabels.Add(header);

            // Tile i goes to column i % columns and row 1 + i / columns. For example, i = 7 with 3
            // columns lands in column 1, row 3. Entry throws if any number has no matching entry.
            for (int i = 0; i < numbers.Length; i++)
                AddTileTo(groupPanel, i % columns, 1 + i / columns, Entry(numbers[i]), true);

            tileGrid.Controls.Add(groupPanel, 0, gridRow);
        }
    }
}
