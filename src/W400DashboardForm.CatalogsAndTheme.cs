/*
 * Builds the dashboard's catalog windows, the links to shared master data, the colour and language
 * dialog, theme painting and the guarded shutdown. The catalog center is a modal grid of buttons.
 * Some buttons open built-in dialogs that read the discipline XML file. Others hand a route key to
 * the reused main-form host or open master-data editors. Shared data is loaded, normalized and
 * saved through a generation counter, so normalization runs again only after the known data
 * generation changes. The theme code recolours every registered tile, label and group from the
 * selected theme and then forces a repaint. Closing passes confirmation, multi-user and
 * draft-saving checks in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    internal sealed partial class W400DashboardForm : Form
    {
        /// <summary>
        /// Builds a disposable modal window listing the catalog functions. The window and its
        /// buttons are discarded when the using block ends, so every visit builds them again.
        /// </summary>
        private void ShowStandaloneCatalogCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W2530Navigation.Path("4.0 Katalogzentrum") + " – " + W400Edition.VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(980, 640);
                form.MinimumSize = new Size(820, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                // Six rows: the title, three rows of paired function buttons, the import/export
                // row and the back button.
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 6,
                    Padding = new Padding(20),
                    AutoScroll = false
                };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
                // The four percent rows share the height left after the two fixed rows in the
                // ratio 50:50:40:40. That gives about 28% each to rows 1 and 2 and about 22% each
                // to rows 3 and 4.
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 40f)); // Row 4: signierter Export/Import.
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));

                Label title = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = W2530Navigation.Path("4.0 Katalogzentrum"),
                    // W2530 liefert bereits die sprachneutrale Sitemap-Nummer.
                    Tag = "NO_LOCALIZE;NO_NUMBER",
                    Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(8)
                };
                panel.Controls.Add(title, 0, 0);
                // The title spans both columns, so the buttons below line up in two equal halves.
                panel.SetColumnSpan(title, 2);

                Button federations = MakeCatalogButton("4.1 Verbände, Organisationen und Mitgliedschaften");
                Button browse = MakeCatalogButton("4.2 Verbands- und Disziplinkatalog anzeigen");
                Button custom = MakeCatalogButton("4.3 Freie Disziplinen");
                Button import = MakeCatalogButton("4.4 Katalogergänzung importieren und prüfen");
                Button audit = MakeCatalogButton("4.5 Katalogdaten prüfen");
                Button exchange = MakeCatalogButton("4.6 Freie Disziplinen austauschen");
                // Each button only wires a callback. The work runs in the target method when
                // clicked, while this dialog is still open behind it.
                federations.Click += (a, b) => OpenSharedMasterData();
                browse.Click += (a, b) => ShowStandaloneCatalogBrowser();
                custom.Click += (a, b) => OpenInvisibleMainRoute("catalog-custom");
                W1101UiSettings.RegisterNavigation(custom, "free-disciplines");
                import.Click += (a, b) => OpenInvisibleMainRoute("catalog-import");
                audit.Click += (a, b) => ShowStandaloneCatalogAudit();
                exchange.Click += (a, b) => OpenInvisibleMainRoute("catalog-exchange");
                panel.Controls.Add(federations, 0, 1);
                panel.Controls.Add(browse, 1, 1);
                panel.Controls.Add(custom, 0, 2);
                panel.Controls.Add(import, 1, 2);
                panel.Controls.Add(audit, 0, 3);
                panel.Controls.Add(exchange, 1, 3);
                // Both signed-transfer captions come from the catalog text table, with a fixed
                // number prefix in front.
                Button exportSigned = MakeCatalogButton("4.7 " + W2103CatalogText.T("Import"));
                Button importSigned = MakeCatalogButton("4.8 " + W2103CatalogText.T("Export"));
                exportSigned.Click += (a, b) => OpenInvisibleMainRoute("catalog-signed-import");
                importSigned.Click += (a, b) => OpenInvisibleMainRoute("catalog-signed-export");
                panel.Controls.Add(exportSigned, 0, 4);
                panel.Controls.Add(importSigned, 1, 4);

                Button back = MakeCatalogButton("← Zurück");
                // Closing the form ends ShowDialogPrepared. The using block then disposes the
                // window.
                back.Click += (a, b) => form.Close();
                panel.Controls.Add(back, 0, 5);
                panel.SetColumnSpan(back, 2);
                form.Controls.Add(panel);
                // Shows the window modally over the dashboard. This call blocks until the window
                // closes.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Shared factory for the catalog center buttons. They fill their grid cell, and
        /// AutoEllipsis shortens long numbered captions instead of wrapping them.
        /// </summary>
        private Button MakeCatalogButton(string text)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(10),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                AutoEllipsis = true
            };
        }

        private void OpenInvisibleMainRoute(string target)
        {
            // Zentralkatalog-Karten verwenden dieselbe dauerhaft vorhandene
            // Hauptformularinstanz. Kein Dispose, kein zweites MainForm.
            OpenReusableRoute(target);
        }

        /// <summary>
        /// Prefers the catalog file inside the KATALOGE subfolder of the program directory.
        /// Otherwise it returns the path directly in the program directory without checking that it
        /// exists, so callers must test it themselves.
        /// </summary>
        private string CatalogFilePath()
        {
            string nested = Path.Combine(Application.StartupPath, "KATALOGE", "Verbaende-Disziplinen-2026-07-21.xml");
            if (File.Exists(nested)) return nested;
            return Path.Combine(Application.StartupPath, "Verbaende-Disziplinen-2026-07-21.xml");
        }

        /// <summary>
        /// Read-only table view of every Discipline element directly under the catalog root. A
        /// missing file is reported and nothing opens.
        /// </summary>
        private void ShowStandaloneCatalogBrowser()
        {
            string path = CatalogFilePath();
            if (!File.Exists(path))
            {
                W500Localization.ShowMessage("Katalogdatei nicht gefunden:\r\n" + path, "4.2 Katalog", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            using (Form form = new Form())
            {
                form.Text = "4.2 Verbands- und Disziplinkatalog anzeigen";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1180, 720);
                DataGridView grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add("Federation", "Verband");
                grid.Columns.Add("Weapon", "Waffenart");
                grid.Columns.Add("Code", "Code");
                grid.Columns.Add("Name", "Disziplin");
                grid.Columns.Add("Distance", "Entfernung");
                // Casting a missing attribute to string gives null, so an entry without, for
                // example, a Distance attribute appears with an empty cell instead of failing. The
                // whole document is loaded before any rows are added.
                foreach (XElement element in XDocument.Load(path).Root.Elements("Discipline")) grid.Rows.Add((string)element.Attribute("Federation"), (string)element.Attribute("WeaponType"), (string)element.Attribute("Code"), (string)element.Attribute("Name"), (string)element.Attribute("Distance"));
                Panel actionArea = new Panel { Dock = DockStyle.Bottom, Height = 54 };
                Button back = new Button { Text = "← Zurück", Dock = DockStyle.Right, Width = 180 };
                back.Click += (a, b) => form.Close();
                actionArea.Controls.Add(back);
                // The grid is added before the bottom action panel. In WinForms docking, the later
                // control docks first, so the button strip keeps its 54 pixels and the grid fills
                // the rest.
                form.Controls.Add(grid);
                form.Controls.Add(actionArea);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Counts catalog entries with a missing required attribute and reports the totals in one
        /// message box.
        /// </summary>
        private void ShowStandaloneCatalogAudit()
        {
            string path = CatalogFilePath();
            if (!File.Exists(path))
            {
                W500Localization.ShowMessage("Katalogdatei nicht gefunden.", "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            List<XElement> disciplines = XDocument.Load(path).Root.Elements("Discipline").ToList();
            // An absent attribute and a blank or whitespace-only value both count as missing. An
            // entry lacking all three attributes adds one to each of the three counters.
            int missingFederation = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Federation")));
            int missingCode = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Code")));
            int missingName = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Name")));
            // The icon is Information only when all three counts are zero. For example, counts of
            // 0, 2 and 0 give a sum of 2 and a Warning icon.
            W500Localization.ShowMessage(W500Localization.ProgramText("Katalogeinträge: ") + disciplines.Count + "\r\n" + W500Localization.ProgramText("Fehlender Verband: ") + missingFederation + "\r\n" + W500Localization.ProgramText("Fehlender Code: ") + missingCode + "\r\n" + W500Localization.ProgramText("Fehlender Name: ") + missingName,
                "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, (missingFederation + missingCode + missingName == 0) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Loads the authoritative shared data and normalizes it at most once per known data
        /// generation. The out flag tells the caller whether normalization changed anything that
        /// still needs to be saved.
        /// </summary>
        private AppData LoadSharedData(out bool normalizationChanged)
        {
            AppData shared = W6100MultiUser.LoadAuthoritativeData();
            long generation = W6100MultiUser.KnownGeneration;
            // If this generation was already normalized and found unchanged, the data is returned
            // as loaded without running the Ensure helpers again.
            if (generation == normalizedSharedGeneration)
            {
                normalizationChanged = false;
                return shared;
            }

            // Normalization is detected by comparing fingerprints taken before and after the
            // Ensure helpers run, using an ordinal comparison.
            string before = W1703DataSeparation.SharedFingerprint(shared);
            W3DataTools.EnsureW3Data(shared);
            W31ClubDirectoryTools.EnsureDefaults(shared);
            normalizationChanged = !string.Equals(before, W1703DataSeparation.SharedFingerprint(shared), StringComparison.Ordinal);
            // The generation is remembered only when nothing changed. Changed data must first be
            // saved by the caller, and SaveSharedData then records the new generation.
            if (!normalizationChanged) normalizedSharedGeneration = generation;
            return shared;
        }

        /// <summary>
        /// Writes the shared sections and records the resulting generation. This lets the next
        /// LoadSharedData skip normalization unless another writer has moved the generation on.
        /// </summary>
        private void SaveSharedData(AppData shared)
        {
            // Result workstations in client mode must not write master data. The exception reaches
            // whoever triggered the save, including editor save callbacks.
            if (W6100MultiUser.ClientModeSelected)
                throw new InvalidOperationException("Stammdaten werden ausschließlich am Server-Arbeitsplatz gepflegt. Ergebnis-Arbeitsplätze dürfen vorhandene Ergebnisdatensätze bearbeiten.");

            // A null argument is saved as an empty AppData instead of being passed on.
            W6100MultiUser.SaveSharedDataSections(shared ?? new AppData());
            normalizedSharedGeneration = W6100MultiUser.KnownGeneration;
        }

        /// <summary>
        /// Opens the master-data editor on the server workstation only. Client workstations get an
        /// information message and no editor.
        /// </summary>
        private void OpenSharedMasterData()
        {
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage(this, "Verbände, Mitglieder und Stammdaten werden ausschließlich am Server-Arbeitsplatz gepflegt.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool normalizationChanged;
            AppData shared = LoadSharedData(out normalizationChanged);
            // Normalized data is saved before the editor opens, so the editor starts from a state
            // that is already stored.
            if (normalizationChanged) SaveSharedData(shared);
            // The editor saves the same shared instance it edits. Each save goes through
            // SaveSharedData and its client-mode check.
            using (W3MasterDataForm form = new W3MasterDataForm(shared, delegate { SaveSharedData(shared); }))
                W400ThemeManager.ShowDialogPrepared(form, this);
        }

        /// <summary>
        /// Opens the club directory with a club import path. The import commits straight to the
        /// data root and passes the result on to the reused main-form host.
        /// </summary>
        private void OpenSharedClubDirectory()
        {
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage(this, "Vereinsstammdaten und Logos werden ausschließlich am Server-Arbeitsplatz gepflegt.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool normalizationChanged;
            AppData shared = LoadSharedData(out normalizationChanged);
            if (normalizationChanged) SaveSharedData(shared);
            string dataRoot = W1703DataSeparation.DataRoot(W400Edition.DataSubfolder);
            // The callbacks below read this variable when they run, not when they are created. It
            // is assigned once the form exists and before the dialog is shown, which is the only
            // time the import callbacks can be invoked.
            W31ClubDirectoryForm directory = null;
            // Lets the main-form host check its own open club import editor against the
            // authoritative data. It is skipped when no live host exists.
            Action<AppData> verifyEditor = delegate (AppData authoritative)
            {
                if (reusableRouteHost != null && !reusableRouteHost.IsDisposed)
                    reusableRouteHost.VerifyW2510ClubImportEditor(authoritative);
            };
            Func<AppData> loadSnapshot = () => W2510ClubCommit.LoadSnapshot(shared, dataRoot, verifyEditor);
            // Runs a club import plan and returns the receipt text that the directory shows. The
            // host's adoption message is appended after a blank line when it is not empty.
            Func<W2510ClubImportPlan, string> commitImport = plan =>
            {
                try
                {
                    W2510ClubCommitResult result = W2510ClubCommit.Commit(plan, shared, dataRoot, verifyEditor);
                    // Copies the committed club sections into the in-memory shared instance.
                    // Recording the commit's generation then keeps the next LoadSharedData from
                    // normalizing again.
                    W2510ClubCommit.AdoptPreparedClubSections(shared, result.EditorCopy);
                    normalizedSharedGeneration = result.Generation;
                    string adoptionMessage = "";
                    if (reusableRouteHost != null && !reusableRouteHost.IsDisposed)
                        adoptionMessage = reusableRouteHost.AdoptW2510ClubImport(result, result.OtherEditorCopy);
                    // Further editing in the directory is blocked when the commit reports blocked
                    // writes or when the host had something to report about adopting the import.
                    if (result.WriteBlocked || adoptionMessage.Length > 0)
                        directory.BlockFurtherEditing();
                    return result.Receipt + (adoptionMessage.Length == 0 ? "" : "\r\n\r\n" + adoptionMessage);
                }
                catch (W2510ClubCommitException ex)
                {
                    // When the failure blocks writes, both this directory and the host are locked
                    // before the exception is rethrown to the directory.
                    if (ex.WriteBlocked)
                    {
                        directory.BlockFurtherEditing();
                        if (reusableRouteHost != null && !reusableRouteHost.IsDisposed)
                            reusableRouteHost.BlockW2510ClubWrites(ex.Message);
                    }
                    throw;
                }
            };
            // The false argument and the two import callbacks are passed through unchanged.
            // Ordinary directory saves still go through SaveSharedData.
            using (W31ClubDirectoryForm form = new W31ClubDirectoryForm(shared, delegate { SaveSharedData(shared); }, false, loadSnapshot, commitImport))
            {
                directory = form;
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        private void OpenCurrentManual()
        {
            OpenWTarget("help");
        }

        /// <summary>
        /// Modal dialog with three rows: theme buttons, language buttons, and the startup-option
        /// and close actions. Choosing a theme or a language applies it, saves it and closes the
        /// dialog at once.
        /// </summary>
        private void ShowDisplaySettings()
        {
            using (Form form = new Form())
            {
                // 3 Spalten, eine Titelzeile und darunter zwei
                // Icon-Gruppen FARBE + SPRACHE.
                form.Text = W400Edition.VersionText + " - " + W500Localization.T("Farbe und Sprache");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = true;
                form.MinimizeBox = false;
                form.ClientSize = new Size(1060, 520);
                form.MinimumSize = new Size(860, 460);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // Scrollable fallback if the calculated layout is taller than
                // the visible control area (small text/high DPI/high TEXT zoom).
                form.AutoScroll = true;
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 3,
                    RowCount = 4,
                    Padding = new Padding(16),
                    AutoScroll = true
                };
                // Three equal percent columns. Every content row below spans all three, so the
                // columns only set the shared width.
                for (int c = 0; c < 3; c++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                // Fixed rows of 76, 132, 132 and 62 pixels plus 32 pixels of padding total 434
                // pixels, which fits the 520-pixel client area at normal scaling.
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));

                Label title = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Darstellung der Kacheloberfläche",
                    Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    Padding = new Padding(8, 0, 8, 0)
                };
                panel.Controls.Add(title, 0, 0);
                panel.SetColumnSpan(title, 3);

                FlowLayoutPanel themePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
                // Theme captions come from the theme array order. The first theme is W-00.21, the
                // second W-00.22, and so on.
                string[] themeNames = themes.Select(t => t.Name).ToArray();
                for (int i = 0; i < themes.Length; i++)
                {
                    // Copies the loop index so each click handler keeps its own theme number
                    // instead of the final loop value.
                    int selected = i;
                    Button btn = new Button
                    {
                        // Abschließende Dezimalbezeichnung nach dem Thementyp
                        // (W-00.21 bis W-00.24). Keine separate Thementabelle.
                        Text = "W-00.2" + (i + 1).ToString() + " " + W500Localization.T(themeNames[i]),
                        Tag = "NO_LOCALIZE",
                        Width = 220,
                        Height = 72,
                        Margin = new Padding(6),
                        BackColor = themes[i].Surface,
                        ForeColor = themes[i].Text,
                        FlatStyle = FlatStyle.Flat,
                        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(10, 0, 4, 0),
                        AutoEllipsis = false
                    };
                    // Order matters: the index is stored and saved before ApplyTheme reads it.
                    // ApplyStartPageSizing then runs with the new colours and fonts in place.
                    btn.Click += delegate { themeIndex = selected; SaveSettings(); ApplyTheme(); ApplyStartPageSizing(); form.Close(); };
                    themePanel.Controls.Add(btn);
                }
                panel.Controls.Add(themePanel, 0, 1);
                panel.SetColumnSpan(themePanel, 3);

                FlowLayoutPanel langPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
                string[] langButtons = { "W-00.31 Deutsch", "W-00.32 Русский", "W-00.33 English", "W-00.34 Nederlands", "W-00.35 Français", "W-00.36 Español", "W-00.37 Português", "W-00.38 Ελληνικά" };
                for (int i = 0; i < langButtons.Length; i++)
                {
                    // DisplayLanguageOrder maps the button position to a language index. That
                    // index chooses both the caption and the language that gets set, so the button
                    // order can differ from the order of the caption array.
                    int selectedDisplayedLanguage = W500Localization.DisplayLanguageOrder[i];
                    Button btn = new Button
                    {
                        Text = langButtons[selectedDisplayedLanguage],
                        Tag = "NO_LOCALIZE",
                        Width = 220,
                        Height = 72,
                        Margin = new Padding(6),
                        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(10, 0, 4, 0),
                        AutoEllipsis = false
                    };
                    // Changing the language rebuilds the whole layout, not just the colours,
                    // because every visible text has to be produced again.
                    btn.Click += delegate { languageIndex = selectedDisplayedLanguage; W500Localization.SetLanguage(selectedDisplayedLanguage); SaveSettings(); RebuildLayoutAndApplyTheme(); form.Close(); };
                    langPanel.Controls.Add(btn);
                }
                panel.Controls.Add(langPanel, 0, 2);
                panel.SetColumnSpan(langPanel, 3);

                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(5) };
                Button close = new Button { Text = "W-00.90 " + W500Localization.T("Schließen"), Tag = "NO_LOCALIZE", Width = 220, Height = 42, Margin = new Padding(5), DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                // The startup button opens its own selector with this dialog as owner and leaves
                // the dialog open.
                Button startup = new Button { Text = W1131StartupOptions.Text(0), Width = 270, Height = 42, Margin = new Padding(5), Tag = "NO_LOCALIZE;NO_NUMBER", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                startup.Click += delegate { W1131StartupOptions.ShowSelector(form); };
                actions.Controls.Add(startup);
                actions.Controls.Add(close);
                panel.Controls.Add(actions, 0, 3);
                panel.SetColumnSpan(actions, 3);

                form.Controls.Add(panel);
                // Enter triggers the close button, whose DialogResult ends the dialog.
                form.AcceptButton = close;
                // The theme is applied and the responsive and numbering helpers are attached after
                // all controls are added, so they see the complete control tree before the dialog
                // is shown.
                W400ThemeManager.ApplyNow(form);
                W5209ResponsiveLayout.Attach(form);
                W5210ControlNumbering.Attach(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Pushes the current theme to the theme manager and recolours every dashboard element that
        /// is kept in the tile, label and group lists.
        /// </summary>
        private void ApplyTheme()
        {
            W400ThemeManager.SetTheme(themeIndex);
            W5210ControlNumbering.SetEnabled(true);
            // Clamps the index into the array. With four themes, an index of 7 uses the last theme
            // and -1 uses the first.
            ThemeDefinition theme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            Color tileSurface = DashboardTileSurface(theme);
            Color tilePrimary = DashboardTilePrimaryText(theme);
            Color tileSecondary = DashboardTileSecondaryText(theme);
            BackColor = theme.Background;
            root.BackColor = theme.Background;
            header.BackColor = theme.Background;
            tileGrid.BackColor = theme.Background;
            footerGrid.BackColor = theme.Background;
            titleLabel.ForeColor = theme.Text;
            subtitleLabel.ForeColor = theme.Accent;
            footerLabel.ForeColor = theme.Muted;
            footerLabel.BackColor = Color.Transparent;
            if (osLabel != null)
            {
                osLabel.Text = "";
                osLabel.ForeColor = theme.Accent;
                osLabel.BackColor = theme.Background;
            }
            if (copyrightPanel != null)
            {
                copyrightPanel.BackColor = theme.Background;
                copyrightPanel.BorderColor = Lighten(theme.Accent, 16);
            }
            UpdateHeaderSelectors();
            // Header buttons that have not been created are skipped.
            foreach (Button b in new[] { themeButton, languageButton, layoutButton, networkButton, exitButton })
            {
                if (b == null) continue;
                b.BackColor = theme.SurfaceAlt;
                b.ForeColor = theme.Text;
                b.FlatAppearance.BorderColor = theme.Accent;
                b.FlatAppearance.MouseOverBackColor = theme.Surface;
                b.FlatAppearance.MouseDownBackColor = theme.SurfaceAlt;
            }
            foreach (Panel tile in tiles)
            {
                tile.BackColor = tileSurface;
                tile.ForeColor = tilePrimary;
                tile.BorderStyle = BorderStyle.None;
                RoundedTilePanel rounded = tile as RoundedTilePanel;
                if (rounded != null)
                {
                    rounded.FillColor = tileSurface;
                    rounded.BorderColor = Lighten(theme.Accent, 16);
                }
                // Invalidate(true) also repaints the child controls of each tile, so labels and
                // icons are redrawn with the new colours.
                tile.Invalidate(true);
            }
            foreach (Label label in primaryLabels) label.ForeColor = tilePrimary;
            foreach (Label label in secondaryLabels) label.ForeColor = tileSecondary;
            foreach (Panel group in groupPanels)
            {
                group.BackColor = theme.Background;
                group.ForeColor = theme.Text;
                RoundedBorderTableLayoutPanel roundedGroup = group as RoundedBorderTableLayoutPanel;
                if (roundedGroup != null) roundedGroup.BorderColor = Lighten(theme.Accent, 16);
            }
            foreach (Label label in groupTitleLabels) label.ForeColor = theme.Text;
            // Header fonts are set again on every theme change, after the colour pass.
            titleLabel.Font = new Font("Segoe UI", 30f, FontStyle.Bold);
            subtitleLabel.Font = new Font("Segoe UI", 13.5f, FontStyle.Bold);
            footerLabel.Font = new Font("Segoe UI", 12.6f, FontStyle.Bold);
            // Wichtig: Nach Theme-/Schriftdesignwechsel alle Kacheln sofort neu zeichnen,
            // nicht erst beim späteren Resize/Maximize.
            W400ThemeManager.ApplyNow(this);
            // Monochrome Rahmenflächen 1px kräftiger, ohne Themenfarben zu verändern.
            W1814UniformFrames.Apply(this, Lighten(theme.Accent, 16));
            W5210ControlNumbering.Apply(this);
            // Invalidate followed by Update paints the tile grid synchronously instead of waiting
            // for the next paint message.
            tileGrid.Invalidate(true);
            WV2ApplyWorkspaceColors();
            tileGrid.Update();
        }
        /// <summary>
        /// True only for a non-null theme whose name equals the glare-free white name, ignoring
        /// case.
        /// </summary>
        private static bool IsGlareFreeWhiteTheme(ThemeDefinition theme)
        {
            return theme != null && string.Equals(theme.Name, "Blendfrei Weiß", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The tile surface and text colour helpers return the theme's Surface, Text and Muted
        /// colours unchanged.
        /// </summary>
        private static Color DashboardTileSurface(ThemeDefinition theme)
        {
            return theme.Surface;
        }

        private static Color DashboardTilePrimaryText(ThemeDefinition theme)
        {
            return theme.Text;
        }

        private static Color DashboardTileSecondaryText(ThemeDefinition theme)
        {
            return theme.Muted;
        }
        /// <summary>
        /// Linear interpolation per RGB channel, keeping the alpha of the start colour. The amount
        /// is clamped to 0..1. For example, black to white at 0.5 gives 127.5 for each channel,
        /// which rounds to 128.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int r = (int)Math.Round(from.R + (to.R - from.R) * amount);
            int g = (int)Math.Round(from.G + (to.G - from.G) * amount);
            int b = (int)Math.Round(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(from.A, r, g, b);
        }

        /// <summary>
        /// Adds the same amount to R, G and B and caps each at 255, keeping alpha. A channel at 250
        /// lightened by 16 becomes 255, not 266.
        /// </summary>
        private static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(color.A, Math.Min(255, color.R + amount), Math.Min(255, color.G + amount), Math.Min(255, color.B + amount));
        }

        /// <summary>
        /// Closes without the quit question. The flag is reset in finally, so a close cancelled by
        /// a later check does not suppress the question next time.
        /// </summary>
        internal void TryCloseForW2300Update()
        {
            explicitExitRequested = true;
            try { Close(); }
            finally { explicitExitRequested = false; }
        }

        /// <summary>
        /// Closing passes four checks in order: user confirmation, multi-user close permission,
        /// saving drafts in the main-form host, and a clean server shutdown. Any failure cancels
        /// the close and keeps the program running.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The question appears only for closes started by the user without the explicit-exit
            // flag. Any answer other than Yes cancels.
            if (!explicitExitRequested && e.CloseReason == CloseReason.UserClosing && W500Localization.ShowMessage(this, "Wirklich beenden?", "Programm beenden", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            string blockReason;
            // The multi-user layer can refuse to close and give a reason, which is shown instead
            // of closing.
            if (!W6100MultiUser.CanCloseApplication(out blockReason))
            {
                e.Cancel = true;
                ShowServerCloseProtection(blockReason);
                return;
            }
            string preparationError;
            // Open entries in the reused main-form host must be saved as a draft before shutdown.
            // If that fails, the host's error text is shown.
            if (reusableRouteHost != null && !reusableRouteHost.IsDisposed && !reusableRouteHost.TryPrepareDashboardShutdown(out preparationError))
            {
                e.Cancel = true;
                W500Localization.ShowMessage(this,
                    "Die offenen Eingaben konnten nicht automatisch als Entwurf gespeichert werden. W bleibt geöffnet.\r\n\r\n" + preparationError,
                    "Speichern vor dem Beenden fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The final server shutdown runs last, after all checks have passed. An exception
            // cancels the close and shows its message.
            try { W6100MultiUser.ShutdownCleanly(); }
            catch (Exception ex)
            {
                e.Cancel = true;
                W500Localization.ShowMessage(this,
                    "Die abschließende Server-Sicherung ist fehlgeschlagen. W bleibt geöffnet.\r\n\r\n" + ex.Message,
                    "Server darf noch nicht beendet werden", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The base handler is reached only when every check has passed.
            base.OnFormClosing(e);
        }
    }
}
