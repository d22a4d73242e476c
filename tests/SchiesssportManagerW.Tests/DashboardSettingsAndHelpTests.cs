/*
 * Tests drive the dashboard, the main window and their dialogs through reflection helpers (Get,
 * Call) and a ModalDialogs watcher, then check what was saved to disk or to the shared data. Modal
 * is the pattern most tests share: it opens a window, hands each dialog that appears to the next
 * step in order, closes any dialog left over, and rethrows the first step that failed. StopTimer
 * exists because a dashboard that is never shown keeps its header timer running; Pump spins the
 * message loop until a condition holds. Tests that change settings, logos, preferences or the
 * settings file put the old state back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// Dashboard header, settings, maintenance, help and voice input.
public class DashboardSettingsAndHelpTests
{
    /// <summary>
    /// Opens a modal window through open and hands each dialog that appears to the next step,
    /// which closes it; left-over dialogs are closed. Returns the texts of the dialogs seen.
    /// </summary>
    private static List<string> Modal(Action open, params Action<Form>[] steps)
    {
        // Takes any pending multi-user notifications before the window opens, as StopTimer does
        // after each dashboard.
        W6100MultiUser.TakeNotifications();
        // Counts the steps handed out so far: with Modal(open, a), the first dialog gets a and
        // every later one gets the default f.Close().
        int step = 0;
        // Holds only the first exception a step throws; later failures are dropped by the ?? in
        // the handler.
        Exception failure = null;
        var dialogs = new ModalDialogs((top, text) =>
        {
            Action<Form> act = step < steps.Length ? steps[step++] : f => f.Close();
            // The step is posted onto the dialog's message loop instead of being run inside the
            // callback; on an exception the dialog is closed, so the modal window cannot stay open
            // and leave open() blocked.
            top.BeginInvoke((Action)(() => { try { act(top); } catch (Exception ex) { failure = failure ?? ex; top.Close(); } }));
            return true;
        })
        {
            // Each seen dialog is recorded as its title, its string members and every descendant
            // control's text, joined with '|', which is why tests can match a message with
            // Contains on the returned list.
            Takes = f => f.Visible, NewOnly = true, PastAnswered = true, StrayTicks = 200,
            Describe = f => f.Text + "|" + string.Join("|", Strings(f, AnyMember)) + "|" + string.Join("|", Descendants(f).Select(c => c.Text))
        };
        // The watcher is disposed as soon as open() returns, so dialogs shown later in the test
        // are not handled by these steps.
        using (dialogs) open();
        // Checked only after the watcher is gone; the step's exception becomes the inner
        // exception.
        if (failure != null) throw new InvalidOperationException("A dialog step failed.", failure);
        return dialogs.Seen;
    }

    /// <summary>A dashboard that was never shown is not closed, so its one-second header timer is stopped here.</summary>
    private static void StopTimer(W400DashboardForm dashboard) { ((IDisposable)Get(dashboard, "networkUiTimer"))?.Dispose(); W6100MultiUser.TakeNotifications(); }

    /// <summary>
    /// First throws when no control matches, so a missing button or label fails the test at this
    /// call.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control { return Descendants(root).OfType<T>().First(match); }

    private static void Pump(Func<bool> done)
    {
        // Waits at most ten seconds; on timeout it returns quietly and the caller's own assertion
        // reports the failure.
        DateTime end = DateTime.UtcNow.AddSeconds(10);
        // Each round processes queued window messages, then sleeps 20 ms so the loop does not spin
        // the CPU.
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    // J2, J3: language, theme and layout change on the header buttons and come back in a new dashboard.
    [Fact]
    public void HeaderChoicesAreSavedAndRestored()
    {
        W1703InstalledRole.Initialize();
        // Values from the first dashboard, compared with what a second dashboard reads back.
        int theme, layout, language;
        using (var dashboard = new W400DashboardForm())
        {
            dashboard.PrepareWPWorkspace();
            theme = (int)Get(dashboard, "themeIndex"); layout = (int)Get(dashboard, "layoutIndex");
            // Each header button gets exactly one simulated click, so every index moves one step
            // away from its starting value.
            foreach (string name in new[] { "themeButton", "layoutButton", "languageButton" }) Call(Get(dashboard, name), "OnClick", EventArgs.Empty);
            // Read after the clicks, and it must match the global localization index that the
            // language button switched.
            language = (int)Get(dashboard, "languageIndex");
            Assert.Equal(language, W500Localization.CurrentIndex);
            StopTimer(dashboard);
        }
        // A second dashboard only sees the choices if the first one wrote them to its settings.
        using (var dashboard = new W400DashboardForm())
        {
            dashboard.PrepareWPWorkspace();
            // Only inequality is checked, so any single step of the theme and layout indices
            // passes.
            Assert.NotEqual(theme, (int)Get(dashboard, "themeIndex"));
            Assert.NotEqual(layout, (int)Get(dashboard, "layoutIndex"));
            Assert.Equal(language, (int)Get(dashboard, "languageIndex"));
            // Sets the language back to index 0 so later tests run in German; the ini check below
            // expects "de" for that index.
            Call(dashboard, "WPSetDashboardLanguage", 0);
            StopTimer(dashboard);
        }
        string ini = Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "language-w500.ini");
        Assert.Equal("de", File.ReadAllText(ini).Trim());
    }

    // J4: a left and a right logo stored as the logo menus store them are shown in the dashboard header.
    [Fact]
    public void BothLogosShowInHeader()
    {
        // A unique temp name keeps parallel or repeated runs from sharing one source image.
        string sub = W400Edition.DataSubfolder, source = Path.Combine(Path.GetTempPath(), "w-logo-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new System.Drawing.Bitmap(64, 64))
        {
            // A filled ellipse gives the logo visible content for the processing step to keep.
            using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.FillEllipse(System.Drawing.Brushes.DarkGreen, 4, 4, 56, 56);
            bitmap.Save(source, System.Drawing.Imaging.ImageFormat.Png);
        }
        try
        {
            // Stored through the same routine and target paths the logo menus use, under the
            // edition's data subfolder.
            W1810LogoTransparency.SaveProcessedLogo(source, W1102LeftLogo.UserLogoPath(sub), sub, "Dashboard-linkes-Verbandslogo");
            W1810LogoTransparency.SaveProcessedLogo(source, W1703RightLogo.UserLogoPath(sub), sub, "Dashboard-rechtes-Logo");
            using (var dashboard = new W400DashboardForm())
            {
                // A new dashboard reads both stored logos at construction; an empty picture box
                // would mean the path was not found.
                Assert.NotNull(((PictureBox)Get(dashboard, "leftLogoBox")).Image);
                Assert.NotNull(((PictureBox)Get(dashboard, "rightLogoBox")).Image);
                StopTimer(dashboard);
            }
        }
        finally { W1102LeftLogo.Remove(sub); W1703RightLogo.Remove(sub); File.Delete(source); }
    }

    // J3 intro options: the intro colour chosen in its selector is kept when the dashboard rewrites its settings.
    [Fact]
    public void IntroColourIsSavedBesideDashboardSettings()
    {
        using (var dashboard = new W400DashboardForm())
        {
            // Picks the theme after the current one, wrapping at the end: with 6 themes, index 5
            // gives (5 + 1) % 6 = 0.
            int pick = ((int)Get(dashboard, "themeIndex") + 1) % W400ThemeManager.ThemeCount;
            // Opened without an owner; the one step selects the theme in the first list box and
            // confirms with OK.
            Modal(() => W1131StartupOptions.ShowColorSelector(null), form =>
            {
                Descendants(form).OfType<ListBox>().First().SelectedIndex = pick;
                Find<Button>(form, b => b.Text == "OK").PerformClick();
            });
            // The dashboard rewrites its own settings after the intro colour was chosen; the
            // assertion proves that rewrite keeps the intro entry.
            Call(dashboard, "SaveSettings");
            StopTimer(dashboard);
            Assert.Equal(W400ThemeManager.DefinitionAt(pick).Name, W1131StartupOptions.ReadTheme(W1131StartupOptions.DefaultSettingsPath).Name);
        }
    }

    // J2 rule: a short press steps on, a hold past 2 s returns to the installation language, a cancelled press does nothing;
    // a click that no press times (Enter on the focused button) after a mouse click also steps on.
    [Fact]
    public void LanguagePressShortLongAndCancelled()
    {
        using (var form = new Form())
        using (var button = new Button())
        {
            form.Controls.Add(button);
            string pressed = "";
            using (var press = new WPLanguagePressController(button, () => pressed += "S", () => pressed += "L"))
            {
                var down = new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0);
                // Down, Click, Up counts as one short press: "S".
                Call(press, "MouseDown", button, down); Call(press, "Click", button, EventArgs.Empty); Call(press, "MouseUp", button, down);
                // A Click with no press timing it, as Enter on the focused button gives, still
                // steps on: "SS".
                Call(press, "Click", button, EventArgs.Empty);
                // Down, Up, Click is an ordinary short press: "SSS".
                Call(press, "MouseDown", button, down); Call(press, "MouseUp", button, down); Call(press, "Click", button, EventArgs.Empty);
                // Holding 150 ms past the threshold turns the press into a long one, which calls
                // the second callback on release.
                Call(press, "MouseDown", button, down); System.Threading.Thread.Sleep(WPLanguagePressController.HoldMilliseconds + 150);
                // The Click that follows a long press adds nothing, so only "L" is added here.
                Call(press, "MouseUp", button, down); Call(press, "Click", button, EventArgs.Empty);
                // After Cancel the pending press is dropped and its Click adds nothing.
                Call(press, "MouseDown", button, down); press.Cancel(); Call(press, "Click", button, EventArgs.Empty);
            }
            Assert.Equal("SSSL", pressed);
        }
    }

    // J2 rule: a list the language switch translates shows its display member, not the item's own text.
    [Fact]
    public void TranslatedListShowsItsDisplayMember()
    {
        using (var form = new Form())
        {
            // The Key holds a pipe-separated text while Value is the short name; the list must
            // keep showing Value after translation.
            var list = new ComboBox { DisplayMember = "Value", ValueMember = "Key" };
            form.Controls.Add(list);
            list.DataSource = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("DSB|Luftgewehr|1.10", "Luftgewehr") };
            // Shown before Apply, so the combo box has bound its DataSource when the localization
            // pass walks the form.
            form.Show();
            W500Localization.Apply(form);
            // GetItemText returns the DisplayMember text, not the KeyValuePair's ToString.
            Assert.Equal("Luftgewehr", list.GetItemText(list.Items[0]));
        }
    }

    // J3 rule: a theme index out of range in the settings file is clamped to the last theme.
    [Fact]
    public void ThemeIndexOutOfRangeIsClamped()
    {
        using (var dashboard = new W400DashboardForm())
        {
            // The settings file's old content is kept, or null if it did not exist, so finally can
            // restore or delete it.
            string file = (string)Get(dashboard, "settingsFile"), kept = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // Theme=99 lies above the range and is clamped to ThemeCount - 1; Layout=-4 lies
                // below and ends at 0.
                File.WriteAllText(file, "Theme=99\r\nLayout=-4\r\nLanguageSchema=2\r\n");
                Call(dashboard, "LoadSettings");
                Assert.Equal(W400ThemeManager.ThemeCount - 1, (int)Get(dashboard, "themeIndex"));
                Assert.Equal(0, (int)Get(dashboard, "layoutIndex"));
            }
            finally { if (kept != null) File.WriteAllText(file, kept); else File.Delete(file); StopTimer(dashboard); }
        }
    }

    // J5: closing the window asks first (answered No, it stays open); the footer exit closes it.
    [Fact]
    public void ExitAsksOnCloseAndFooterExitCloses()
    {
        W1703InstalledRole.Initialize();
        // Not in a using block: the footer exit is expected to dispose the dashboard itself.
        var dashboard = new W400DashboardForm();
        dashboard.PrepareWPWorkspace();
        // No steps are given, so the close question is simply closed; the assertions treat that as
        // No and expect the dashboard to stay alive.
        var seen = Modal(() => { dashboard.Show(); Pump(() => dashboard.Visible); dashboard.Close(); });
        Assert.Contains(seen, s => s.Contains("Wirklich beenden?"));
        Assert.False(dashboard.IsDisposed);
        // The footer exit's confirmation is also closed by default, yet the dashboard still ends
        // disposed.
        Modal(() => Call(Get(dashboard, "exitButton"), "OnClick", EventArgs.Empty));
        Assert.True(dashboard.IsDisposed);
    }

    // J6, J7: after "← Zurück" from the main window the dashboard answers, and a second tile opens the main window again.
    [Fact]
    public void BackFromMainWindowLeavesDashboardEnabled()
    {
        W1703InstalledRole.Initialize();
        var dashboard = new W400DashboardForm();
        dashboard.PrepareWPWorkspace();
        int mainWindows = 0;
        // Tiles are found by control name and clicked as a user would.
        Action<string> click = name => Find<Button>(dashboard, b => b.Name == name).PerformClick();
        // Each trip answers the main window with "← Zurück" and a message box with OK.
        Func<ModalDialogs> back = () => new ModalDialogs((form, text) =>
        {
            // Message boxes are answered with OK; only MainForm instances are counted and left
            // with "← Zurück".
            if (!(form is MainForm)) return Press(form, "OK");
            mainWindows++;
            return Click(form, "← Zurück");
        });
        // The first watcher only covers showing the dashboard until it can take focus.
        using (back()) { dashboard.Show(); Pump(() => dashboard.Visible && dashboard.CanFocus); }
        using (back()) click("WPAction1_1");
        // After the trip back, the dashboard must accept input again.
        Assert.True(dashboard.Enabled);
        // Phase 5 is selected before its tile WPAction5_0 is clicked.
        click("WPPhase5");
        using (back()) click("WPAction5_0");
        // One main window per tile click, so both trips went through the main window.
        Assert.Equal(2, mainWindows);
        // Closes the dashboard through the footer exit so no window outlives the test.
        Modal(() => Call(Get(dashboard, "exitButton"), "OnClick", EventArgs.Empty));
    }

    // J18 9.2: an empty default host is refused and nothing is saved; a host is saved and used.
    [Fact]
    public void StandSettingsRefuseEmptyHostAndSaveHost()
    {
        using (var host = new MainForm(true))
        {
            AppData data = (AppData)Get(host, "data");
            // Kept to prove the refused save changed nothing.
            string before = data.Settings.DefaultHostClub;
            // The host field is found by position: column 1, row 3 of the table that holds the
            // label ending in "Standard-Gastgeber".
            Action<Form> setHost(string value) => form =>
            {
                Label label = Find<Label>(form, l => l.Text.EndsWith("Standard-Gastgeber", StringComparison.Ordinal));
                ((TableLayoutPanel)label.Parent).GetControlFromPosition(1, 3).Text = value;
                Find<Button>(form, b => b.Text.Contains("Speichern")).PerformClick();
            };
            // Three steps in order: enter an empty host and save, close the refusal message, then
            // close the settings window.
            var seen = Modal(() => Call(host, "ShowStandSettings"), setHost(""), message => message.Close(), form => form.Close());
            Assert.Contains(seen, s => s.Contains("Bitte einen Standard-Gastgeber eintragen."));
            Assert.Equal(before, data.Settings.DefaultHostClub);
            // Only one step; any confirmation after the save is closed by the default.
            Modal(() => Call(host, "ShowStandSettings"), setHost("SV Probe 1920"));
            Assert.Equal("SV Probe 1920", data.Settings.DefaultHostClub);
        }
    }

    // J18 9.7: the output mode and internal recipients are saved and read back.
    [Fact]
    public void MailAndOutputSettingsAreSaved()
    {
        using (var host = new MainForm(true))
        {
            string dir = (string)Get(host, "dataDirectory");
            var seen = Modal(() => Call(host, "ShowW2007CommunicationSettings"), form =>
            {
                // The first combo box and first text box on the form are the output mode and the
                // internal recipients.
                Descendants(form).OfType<ComboBox>().First().SelectedItem = "PDF";
                // Leading and trailing spaces are entered to show that the saved recipients are
                // trimmed.
                Descendants(form).OfType<TextBox>().First().Text = "  vorstand@verein.example ";
                Find<Button>(form, b => b.Text.Contains("Speichern")).PerformClick();
            }, message => message.Close());
            Assert.Contains(seen, s => s.Contains("Einstellungen wurden gespeichert."));
            // Read back from disk in the host's data directory, not from the open form.
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dir);
            Assert.Equal("PDF", settings.DefaultOutputMode);
            Assert.Equal("vorstand@verein.example", settings.InternalRecipients);
        }
    }

    // J18 2.2.1: a menu switched off and the automatic update check switched off are saved.
    [Fact]
    public void OptionalMenusAndUpdatesAreSaved()
    {
        // The user's preferences are saved first and written back in finally, since this test
        // turns a menu and the update check off.
        W1101UiPreferenceData before = W1101UiSettings.Load();
        try
        {
            Modal(() => W1101UiSettings.Show(null), form =>
            {
                // Unchecking entry 0 must add "mobile" to the hidden navigation, which ties that
                // entry to the mobile menu.
                Descendants(form).OfType<CheckedListBox>().First().SetItemChecked(0, false);
                Descendants(form).OfType<CheckBox>().First().Checked = false;
                Find<Button>(form, b => b.Text == W1101Text.T("Save")).PerformClick();
            });
            W1101UiPreferenceData saved = W1101UiSettings.Load();
            Assert.Contains("mobile", saved.HiddenNavigation);
            Assert.False(W1101UiSettings.OnlineUpdateExecutionAllowed);
        }
        finally { W1101UiSettings.Save(before); }
    }

    // J18 9.4: a series entered on one stand of the dual view is stored on the participant; an over-maximum value is refused.
    [Fact]
    public void DualStandViewStoresSeries()
    {
        using (var host = new MainForm(true))
        {
            AppData data = (AppData)Get(host, "data");
            // Needs a competition with at least one series, or First throws.
            CompetitionRecord competition = data.Competitions.First(c => c.SeriesCount > 0);
            var shooter = new ParticipantResult { FirstName = "Erika", LastName = "Probe", StartNumber = "7" };
            competition.Participants.Add(shooter);
            string status = "";
            // One below the highest series total: with 10 shots per series and 10 per shot, value
            // is 99.
            decimal value = competition.ShotsPerSeries * competition.MaxPerShot - 1;
            Modal(() => Call(host, "ShowDualStandView"), form =>
            {
                GroupBox stand = Descendants(form).OfType<GroupBox>().First();
                ComboBox[] combos = Descendants(stand).OfType<ComboBox>().ToArray();
                ComboBox participant = combos[0], competitionBox = combos[1];
                // The competition is matched by reference on each item's Value.
                competitionBox.SelectedIndex = competitionBox.Items.Cast<object>().ToList().FindIndex(x => Get(x, "Value") == competition);
                // The participant just added is the last entry in the participant box.
                participant.SelectedIndex = participant.Items.Count - 1;
                TextBox[] series = Descendants(stand).OfType<TextBox>().ToArray();
                Button store = Find<Button>(stand, b => b.Text == "Serien speichern");
                // value + 2 (101 in that example) is above the maximum, so the first store is
                // refused and its status label read.
                series[0].Text = (value + 2).ToString(System.Globalization.CultureInfo.InvariantCulture); store.PerformClick();
                status = Descendants(stand).OfType<Label>().Last().Text;
                // Every series box gets the valid value before the second store.
                foreach (TextBox box in series) box.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                store.PerformClick();
                form.Close();
            });
            // Removed and saved so the shared data keeps no trace; the shooter object still holds
            // the stored series for the assertion.
            competition.Participants.Remove(shooter);
            Call(host, "SaveData");
            Assert.Contains("ungültiger Wert", status);
            // Exactly SeriesCount values, each equal to value, must be stored.
            Assert.Equal(Enumerable.Repeat(value, competition.SeriesCount), shooter.SeriesValues);
        }
    }

    // J18, J22: the settings, logo, help and info windows open from the host and close again.
    [Theory]
    [InlineData("ShowW1800FeatureSettings")]
    [InlineData("ShowDualStandView")]
    [InlineData("ShowW2007CommunicationSettings")]
    [InlineData("ShowW1103LogoAdministration")]
    [InlineData("ShowFieldHelpOverview")]
    [InlineData("ShowProgramHistory")]
    [InlineData("CheckForUpdates")]
    [InlineData("ShowDevelopmentInfo")]
    [InlineData("ShowW1703LegalNotice")]
    [InlineData("ShowW1703LicenseDialog")]
    [InlineData("ShowW6400Glossary")]
    [InlineData("ShowW6400NetworkAssistant")]
    public void SettingsAndHelpWindowsOpen(string entry)
    {
        // Each entry must show at least one dialog, which Modal then closes.
        using (var host = new MainForm(true))
            Assert.NotEmpty(Modal(() => Call(host, entry)));
    }

    // J22 11.13: an unlock code is refused and the demo stays as it was.
    [Fact]
    public void UnlockCodeIsRefused()
    {
        using (var host = new MainForm(true))
        {
            var seen = Modal(() => Call(host, "ShowW1703LicenseDialog"), form =>
            {
                // The code is entered, the unlock button pressed and the window closed; the second
                // step closes the refusal message.
                Descendants(form).OfType<TextBox>().First().Text = "W-FULL-1234-5678";
                Find<Button>(form, b => b.Text.Contains("Freischaltcode")).PerformClick();
                form.Close();
            }, message => message.Close());
            Assert.Contains(seen, s => s.Contains("Der Freischaltcode ist ungültig."));
            // The refused code must leave the demo flag set.
            Assert.True(W6320DemoOutput.IsDemo);
        }
    }

    // J21 9.8: the maintenance summary, the diagnostic file with its SHA-256, 11.9 audit and the status proof.
    [Fact]
    public void MaintenanceWritesDiagnosticAuditAndStatusProof()
    {
        using (var host = new MainForm(true))
        {
            string dir = (string)Get(host, "dataDirectory");
            var seen = Modal(() => Call(host, "ShowW6400MaintenanceCenter"));
            Assert.Contains(seen, s => s.Contains(W6400Text.T("TermLastBackup")));
            // The report is built from the host's data directory, both data files and the loaded
            // data.
            string report = W6400ReportBuilder.BuildDiagnostic(dir, (string)Get(host, "dataFile"), (string)Get(host, "sharedDataFile"), (AppData)Get(host, "data"));
            string file = Path.Combine(dir, "W-DIAGNOSE-test.txt");
            // Returns the SHA-256 of the written file, compared below as uppercase hex without
            // dashes, the form BitConverter gives.
            string hash = W6400ReportBuilder.WriteVerifiedTextFile(file, report, true);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                Assert.Equal(hash, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", ""));
            Assert.Contains(W400Edition.VersionText, File.ReadAllText(file));

            // The audit writes a file named after the version text.
            Modal(() => Call(host, "ShowQualityAudit"));
            Assert.True(File.Exists(Path.Combine(dir, "QUALITAETSPRUEFUNG-" + W400Edition.VersionText + ".txt")));

            // OpenPrint writes an HTML print view into the Nachweise folder; the message after it
            // is closed by the second step.
            Modal(() => Call(host, "ShowW6400InstalledStatus"), form => { Find<Button>(form, b => b.Text == W6400Text.T("OpenPrint")).PerformClick(); form.Close(); }, message => message.Close());
            string html = File.ReadAllText(Path.Combine(dir, "Nachweise", "W-INSTALLATIONSSTATUS-DRUCKANSICHT.html"));
            Assert.Contains("<pre>", html);
            Assert.Contains(W1703EditionConfig.CustomerId, html);
        }
    }

    // J21 rule: a document update whose signature does not verify is refused and installs nothing.
    [Fact]
    public void UnsignedDocumentUpdateIsRefused()
    {
        string wdu = Path.Combine(Path.GetTempPath(), "w-test-" + Guid.NewGuid().ToString("N") + ".wdu");
        byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");
        using (var zip = ZipFile.Open(wdu, ZipArchiveMode.Create))
        {
            string sha;
            using (var hash = System.Security.Cryptography.SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(pdf)).Replace("-", "");
            // The manifest's hash and length match the PDF, so only the signature entry can make
            // the import fail.
            using (var w = new StreamWriter(zip.CreateEntry("manifest.txt").Open())) w.Write("REVISION=9\nMIN_VERSION=0.0.0.0\nDOC=DE|KURZ|k.pdf|" + sha + "|" + pdf.Length + "|1\n");
            using (var s = zip.CreateEntry("manifest.sig").Open()) s.Write(new byte[256], 0, 256);
            using (var s = zip.CreateEntry("k.pdf").Open()) s.Write(pdf, 0, pdf.Length);
        }
        W6328DocumentUpdateResult result = W6328DocumentUpdater.Import(wdu);
        // Recognized means the package was read as a document update; Success false means nothing
        // was installed.
        Assert.True(result.Recognized);
        Assert.False(result.Success);
        string path; int pages;
        // Passes if no German short guide is registered or if the registered one is not k.pdf from
        // this package.
        Assert.False(W6328DocumentUpdater.TryGetDocumentPath("DE", "KURZ", out path, out pages) && path.Contains("k.pdf"));
        File.Delete(wdu);
    }

    // J22 11.0: the help centre finds the shipped German short guide, and the flyer goes into an .eml draft
    // whose subject and file name are MIME encoded words.
    [Fact]
    public void HelpCentreOffersTheGuide()
    {
        string language = W500Localization.CurrentLanguage;
        using (var host = new MainForm(true))
        {
            // Switched to German so the German short guide is offered.
            W500Localization.SetLanguage(0);
            bool openEnabled = false;
            Modal(() => Call(host, "ShowHelpCenter"), form =>
            {
                // The open button for W-11-02-80 must be enabled; the W-11-04-82 button writes the
                // flyer draft.
                openEnabled = Descendants(form).OfType<Button>().Any(b => b.Text.Contains("W-11-02-80") && b.Enabled);
                Find<Button>(form, b => b.Text.Contains("W-11-04-82")).PerformClick();
                form.Close();
            });
            Assert.True(openEnabled);
            string drafts = Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "Versand-Entwuerfe");
            // The newest draft by write time is the one this run wrote.
            string draft = Directory.GetFiles(drafts, "W-Flyer-*.eml").OrderBy(File.GetLastWriteTimeUtc).Last();
            // Both the attachment name and the subject must be UTF-8 base64 encoded words.
            Assert.Contains("Content-Type: application/pdf; name=\"=?utf-8?B?", File.ReadAllText(draft));
            Assert.Contains("Subject: =?utf-8?B?", File.ReadAllText(draft));
            string path; int pages;
            Assert.True(WV2Documents.TryGet("DE", "KURZ", out path, out pages));
            Assert.StartsWith("%PDF", File.ReadAllText(path));
        }
    }

    // J31 9.10: dictation from the recogniser lands in the preview and goes into the field only on apply.
    [Fact]
    public void VoiceInputFillsFieldAfterPreview()
    {
        // Voice input is switched on before the dialog is built.
        W2510VoicePreferences.Save(true);
        string spoken = "Kreismeisterschaft Luftgewehr " + Guid.NewGuid().ToString("N").Substring(0, 6);
        using (var form = new Form())
        using (var field = new TextBox())
        {
            form.Controls.Add(field);
            form.Show();
            using (var dialog = new W2510VoiceDialog(new[] { W2510VoiceTarget.Text("W-01.30", "Bezeichnung", field, () => true) }))
            {
                dialog.Show(form);
                Button microphone = Find<Button>(dialog, b => b.Text == W2510VoiceText.T("Microphone"));
                TextBox preview = Descendants(dialog).OfType<TextBox>().Last();
                microphone.PerformClick();
                // The spoken text is appended as a line to W-Spracheingabe.txt in the personal
                // folder, and the test then expects exactly that text in the preview.
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "W-Spracheingabe.txt"), spoken + "\n", new UTF8Encoding(false));
                // Waits for the preview to show the text, up to ten seconds.
                Pump(() => preview.Text == spoken);
                Assert.Equal(spoken, preview.Text);
                // The field stays empty until Apply is pressed.
                Assert.Equal("", field.Text);
                microphone.PerformClick();
                Find<Button>(dialog, b => b.Text == W2510VoiceText.T("Apply")).PerformClick();
            }
            Assert.Equal(spoken, field.Text);
        }
    }

    // J31 rule: a spoken number outside the field's range is refused and the field stays as it was.
    [Fact]
    public void VoiceNumberOutOfRangeIsRefused()
    {
        // Range 0 to 50 with one decimal place, starting at 3.
        using (var number = new NumericUpDown { Minimum = 0, Maximum = 50, DecimalPlaces = 1, Value = 3 })
        using (var form = new Form())
        {
            form.Controls.Add(number);
            form.Show();
            var target = W2510VoiceTarget.Number("W-03.60", "Trefferlage", number, () => true);
            // 51 lies above the maximum and is refused.
            Assert.Equal("Invalid", target.TryApply(target.Snapshot, "51"));
            // "2,25" has two decimals where the field allows one, so it is refused too.
            Assert.Equal("Invalid", target.TryApply(target.Snapshot, "2,25"));
            Assert.Equal(3m, number.Value);
            // TryApply returns null on success; "12,5" uses a decimal comma and sets 12.5.
            Assert.Null(target.TryApply(target.Snapshot, "12,5"));
            Assert.Equal(12.5m, number.Value);
        }
    }
}
