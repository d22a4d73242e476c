/*
 * Arranges the main form's content and builds its header strip. ApplyResponsiveLayout places five
 * group controls in mainLayout. It uses a 2-column by 3-row grid when the client area is portrait
 * or narrower than 1500 px, and a 3-by-2 grid otherwise. It sizes the rows from the current height
 * and makes the scroll viewport's minimum size match. Controls are only re-placed when the shape
 * changes; otherwise just the row heights are recalculated. After a shape change the series value
 * inputs are rebuilt, immediately during initial display and otherwise through a 90 ms debounce
 * timer. BuildHeader assembles logos, title, version line, a back button and a fixed 4x3 grid of
 * buttons that run actions directly or open context menus.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW;

public partial class MainForm : Form
{
    /// <summary>
    /// When force is true, the grid is rebuilt even if the orientation class is unchanged, and the
    /// series inputs are refreshed afterwards.
    /// </summary>
    private void ApplyResponsiveLayout(bool force)
    {
        // The applyingResponsiveLayout flag is set below and cleared in the finally block. A
        // nested call made while controls and styles are being swapped returns at once instead of
        // rebuilding the grid it is in the middle of changing.
        if (!IsHandleCreated || IsDisposed || Disposing || mainLayout is null
            || competitionGroupControl is null || applyingResponsiveLayout)
            return;

        // Example: 1400x900 is narrow, 1080x1920 is portrait, and 1920x1080 is wide, so only the
        // last gets the three-column layout.
        bool portraitOrNarrow = ClientSize.Height > ClientSize.Width || ClientSize.Width < 1500;
        // Reserves 204 px of the client height and never goes below 690. A height of 1080 gives
        // 876, and a height of 800 gives 596, which is raised to 690.
        int viewportHeight = Math.Max(690, ClientSize.Height - 204);
        // The pattern fails when no earlier result is stored, so the first call always counts as a
        // shape change. A child count other than five also forces a full re-placement.
        bool shapeChanged = force || lastResponsivePortraitOrNarrow is not bool last
            || last != portraitOrNarrow || mainLayout.Controls.Count != 5;
        applyingResponsiveLayout = true;
        W400ThemeManager.SuspendDrawing(mainLayout);
        mainLayout.SuspendLayout();
        try
        {
            if (shapeChanged)
            {
                // Controls and column styles are only removed when they will be re-added below in
                // the new arrangement.
                mainLayout.Controls.Clear();
                mainLayout.ColumnStyles.Clear();
                mainLayout.RowStyles.Clear();
            }
            else
            {
                // Row heights depend on the current size, so they are rebuilt on every pass even
                // when the arrangement stays.
                mainLayout.RowStyles.Clear();
            }

            if (portraitOrNarrow)
            {
                // The top row is 31 percent of the viewport height, clamped to 438 to 558. With
                // 876, 271 is raised to 438, and the cap of 558 is only reached from a viewport
                // height of 1800.
                int topHeight = Math.Max(438, Math.Min(558, (int)(viewportHeight * 0.31)));
                // Die obere Zeile wächst mit der Mindesthöhe der Disziplingruppe,
                // sonst wird unterer Text abgeschnitten.
                topHeight = Math.Max(topHeight, disciplineGroupControl.MinimumSize.Height + disciplineGroupControl.Margin.Vertical);
                // The middle row is 46 percent, clamped to 580 to 700. With 876, 402 is raised to
                // 580.
                int middleHeight = Math.Max(580, Math.Min(700, (int)(viewportHeight * 0.46)));
                if (shapeChanged)
                {
                    mainLayout.ColumnCount = 2;
                    mainLayout.RowCount = 3;
                    mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                }
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, topHeight));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, middleHeight));
                // The bottom row takes what is left of the viewport's client height but never less
                // than 320. With a viewport of 1000, 438 + 580 leaves nothing, so 320 is used and
                // the content scrolls.
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,
                    Math.Max(320, mainViewport.ClientSize.Height - topHeight - middleHeight - mainLayout.Padding.Vertical)));

                if (shapeChanged)
                {
                    // The entry group spans both columns of the middle row. Participants and
                    // ranking share the bottom row, and their spans are reset to 1 because the
                    // wide layout gives participants two columns.
                    mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                    mainLayout.Controls.Add(disciplineGroupControl, 1, 0);
                    mainLayout.Controls.Add(entryGroupControl, 0, 1);
                    mainLayout.SetColumnSpan(entryGroupControl, 2);
                    mainLayout.Controls.Add(participantGroupControl, 0, 2);
                    mainLayout.SetColumnSpan(participantGroupControl, 1);
                    mainLayout.Controls.Add(rankingGroupControl, 1, 2);
                    mainLayout.SetColumnSpan(rankingGroupControl, 1);
                }
            }
            else
            {
                // The wide top row is 68 percent of the viewport, clamped to 590 to 704. With 876,
                // 595 stays as it is, unless the discipline group's minimum height is larger.
                int topHeight = Math.Max(590, Math.Min(704, (int)(viewportHeight * 0.68)));
                topHeight = Math.Max(topHeight, disciplineGroupControl.MinimumSize.Height + disciplineGroupControl.Margin.Vertical);
                if (shapeChanged)
                {
                    mainLayout.ColumnCount = 3;
                    mainLayout.RowCount = 2;
                    mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
                    mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
                    mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                }
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, topHeight));
                // The second row fills the remaining viewport height with a floor of 320.
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,
                    Math.Max(320, mainViewport.ClientSize.Height - topHeight - mainLayout.Padding.Vertical)));

                if (shapeChanged)
                {
                    // Top row holds competition, discipline and entry, one column each.
                    // Participants span the first two columns of the second row and ranking takes
                    // the third.
                    mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                    mainLayout.SetColumnSpan(competitionGroupControl, 1);
                    mainLayout.Controls.Add(disciplineGroupControl, 1, 0);
                    mainLayout.SetColumnSpan(disciplineGroupControl, 1);
                    mainLayout.Controls.Add(entryGroupControl, 2, 0);
                    mainLayout.SetColumnSpan(entryGroupControl, 1);
                    mainLayout.Controls.Add(participantGroupControl, 0, 1);
                    mainLayout.SetColumnSpan(participantGroupControl, 2);
                    mainLayout.Controls.Add(rankingGroupControl, 2, 1);
                    mainLayout.SetColumnSpan(rankingGroupControl, 1);
                }
            }

            // All rows are absolute, so their sum is the real pixel height. For example, 438 + 580
            // + 320 gives 1338 plus the vertical padding.
            mainLayout.Height = (int)Math.Ceiling(mainLayout.RowStyles.Cast<RowStyle>().Sum(row => row.Height))
                + mainLayout.Padding.Vertical;
            // Width 0 means only a vertical scroll extent is enforced, so the viewport scrolls
            // when the grid is taller than its client area.
            mainViewport.AutoScrollMinSize = new Size(0, mainLayout.Height);
            // This result is compared with the next call's orientation to decide whether the
            // controls must be re-placed.
            lastResponsivePortraitOrNarrow = portraitOrNarrow;
        }
        finally
        {
            // Layout is resumed without running it, then run once explicitly, so all style and
            // control changes are measured together.
            mainLayout.ResumeLayout(performLayout: false);
            mainLayout.PerformLayout();
            // The redraw flag passed here is true only after the initial display has been prepared
            // and while it is not being prepared.
            W400ThemeManager.ResumeDrawing(mainLayout, initialDisplayPrepared && !preparingInitialDisplay);
            // Clearing the guard in finally keeps an exception from blocking every later layout
            // pass.
            applyingResponsiveLayout = false;
        }

        if (shapeChanged || force)
        {
            // Before the initial display is ready the rebuild runs at once; afterwards it goes
            // through the debounced queue.
            if (preparingInitialDisplay || !initialDisplayPrepared)
            {
                RebuildSeriesValueInputs();
            }
            else
            {
                QueueSeriesValueRebuild();
            }
        }
    }

    /// <summary>
    /// Collapses a burst of rebuild requests into one RebuildSeriesValueInputs call, made 90 ms
    /// after the last request. It does nothing if the series panel or count control does not exist
    /// yet.
    /// </summary>
    private void QueueSeriesValueRebuild()
    {
        if (pnlSeriesValues is null || numSeriesCount is null)
            return;
        // Before the first display or without a window handle, the rebuild runs synchronously
        // instead of waiting for a timer tick.
        if (preparingInitialDisplay || !initialDisplayPrepared || !IsHandleCreated)
        {
            RebuildSeriesValueInputs();
            return;
        }

        // The timer is created once and reused for every later request.
        seriesRebuildTimer ??= new System.Windows.Forms.Timer { Interval = 90 };
        // Removing the handler before adding it keeps exactly one subscription, however often this
        // method is called.
        seriesRebuildTimer.Tick -= HandleSeriesRebuildTimerTick;
        seriesRebuildTimer.Tick += HandleSeriesRebuildTimerTick;
        // Stop followed by Start restarts the 90 ms interval, so each new request pushes the
        // rebuild back.
        seriesRebuildTimer.Stop();
        seriesRebuildTimer.Start();
    }

    private void HandleSeriesRebuildTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so one queued request produces exactly one rebuild, and
        // nothing is rebuilt on a form that is being disposed.
        seriesRebuildTimer?.Stop();
        if (!IsDisposed && !Disposing)
        {
            RebuildSeriesValueInputs();
        }
    }

    /// <summary>
    /// Returns the header control and, as a side effect, assigns the btnNew, btnSave and other
    /// header button fields. The header has three columns: a 118 px left logo, a filling centre,
    /// and a right logo column that is 118 px or 0 when no right logo image loads.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(12, 4, 12, 4),
            MinimumSize = new Size(0, 144),
            BackColor = Color.FromArgb(8, 10, 14)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The right logo is loaded before the third column style is added because its success
        // decides whether that column gets any width.
        Image? rightLogoImage = LoadHeaderImage(RightLogoFile, false);
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rightLogoImage is null ? 0 : 118));

        var leftLogo = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(2, 3, 12, 3),
            BackColor = Color.Transparent,
            Image = LoadHeaderImage(LeftLogoFile, true)
        };
        leftLogo.AccessibleName = "W-00.10 Vereinslogo links";
        // The tooltip combines the fixed host club name with SoftwareClubId on a second line.
        W500Localization.SetToolTip(fieldToolTip, leftLogo,
            "W-00.10 - Vereinslogo links\r\n" + W1703EditionConfig.FixedHostClub
            + " – Software-Vereins-ID " + SoftwareClubId);
        header.Controls.Add(leftLogo, 0, 0);
        // The right PictureBox is only created when an image loaded. Otherwise the zero-width
        // column stays empty.
        if (rightLogoImage is not null)
        {
            var rightLogo = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(6, 8, 2, 8),
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None,
                Image = rightLogoImage
            };
            rightLogo.AccessibleName = "W-00.50 Verbandslogo rechts";
            W500Localization.SetToolTip(fieldToolTip, rightLogo,
                "W-00.50 - Verbandslogo rechts\r\n" + RightLogoTooltip);
            header.Controls.Add(rightLogo, 2, 0);
        }

        var center = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        // The centre has a 34 px row for title and version line, and the rest holds the navigation
        // area.
        center.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var headerInfoLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent
        };
        // The title column auto-sizes to its text, and the version line takes the remaining width,
        // shortened with an ellipsis when too long.
        headerInfoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerInfoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var headerTitle = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 14.5F, FontStyle.Bold),
            ForeColor = Color.White,
            Text = "W-00  Schießsport-Manager - Wettkampf",
            AccessibleName = "W-00 Kopfbereich und Hauptmenü",
            AutoEllipsis = false,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 8, 0)
        };
        var footer = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(203, 213, 225),
            Font = new Font("Segoe UI", 6.75F, FontStyle.Regular),
            AutoEllipsis = true,
            UseMnemonic = false,
            Text = "- " + VersionText.Replace("–", "-") + " - " + EditionText
        };
        headerInfoLayout.Controls.Add(headerTitle, 0, 0);
        headerInfoLayout.Controls.Add(footer, 1, 0);
        center.Controls.Add(headerInfoLayout, 0, 0);

        // The navigation area has a 142 px left column for the back button and the two group
        // labels. The right column holds the button grid across all three rows.
        var nav = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent
        };
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++)
            nav.RowStyles.Add(new RowStyle(SizeType.Percent, 100 / 3F));

        // FixedSize means the grid never grows beyond its 12 cells. Adding more controls than that
        // throws, so the button list below must fill at most 4 x 3 cells including spans.
        var headerMenuLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 3,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            AutoScroll = false,
            Padding = new Padding(0),
            BackColor = Color.Transparent,
            Name = "WMainHeaderMenu",
            Tag = "NoHorizontalScroll",
            Margin = new Padding(4, 0, 0, 0)
        };
        for (int i = 0; i < 4; i++)
            headerMenuLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        for (int i = 0; i < 3; i++)
            headerMenuLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100 / 3F));

        // These fields are all passed to RegisterEdit at the end. Of them, only btnNew and btnSave
        // are placed in the grid here, and btnCertificateCreator stays null when
        // CertificateCreatorEnabled is false.
        btnNew = MakeHeaderButton("1.1.1 Neuer Wettkampf", delegate { NewCompetition(); }, false);
        btnSave = MakeHeaderButton("1.1.2 Wettkampfdaten speichern", delegate { SaveCurrentCompetition(); }, true);
        btnParameters = MakeHeaderButton("9.2 Darstellung und Einstellungen", delegate { ShowStandSettings(); }, false);
        btnRestore = MakeHeaderButton("6.4 Sicherung prüfen und einlesen", delegate { RestoreData(); }, false);
        btnExcelTemplate = MakeHeaderButton("2.3 Excel-Meldevorlage erstellen", delegate { CreateExcelRegistrationTemplate(); }, false);
        btnExcelImport = MakeHeaderButton("2.4 Excel-Meldung importieren", delegate { ImportExcelRegistration(); }, false);
        btnCustomDisciplines = MakeHeaderButton("4.3 Freie Disziplinen", delegate { ShowCustomDisciplines(); }, false);
        btnCertificateCreator = CertificateCreatorEnabled
            ? MakeHeaderButton("10.0 Urkunden erstellen", delegate { ShowCertificateCreator(); }, false)
            : null;

        var participantsMenu = new ContextMenuStrip();
        participantsMenu.Items.Add("2.1 Mitglieder und gemeldete Starts", null, delegate { ShowMembersAndStarts(); });
        participantsMenu.Items.Add("2.2 Digitaler W-zu-W-Starterlistenaustausch", null, delegate { ShowW1800StarterExchange(); });
        participantsMenu.Items.Add("2.3 Excel-Meldevorlage erstellen", null, delegate { CreateExcelRegistrationTemplate(); });
        participantsMenu.Items.Add("2.4 Excel-Meldung importieren", null, delegate { ImportExcelRegistration(); });

        var resultsMenu = new ContextMenuStrip();
        resultsMenu.Items.Add("3.1 Ergebniserfassung - W-03", null, delegate { ShowW1805EntrySection(); });
        resultsMenu.Items.Add("3.2 Teilnehmer und Ergebnisse kontrollieren - W-04", null, delegate { ShowW1805ControlSection(); });
        resultsMenu.Items.Add("3.3 Vorläufige Rangliste - W-05", null, delegate { ShowW1805RankingSection(); });

        var catalogMenu = new ContextMenuStrip();
        catalogMenu.Items.Add("4.1 Verbände, Organisationen und Mitgliedschaften", null, delegate { ShowW3MasterData(); });
        catalogMenu.Items.Add("4.2 Verbands- und Disziplinkatalog anzeigen", null, delegate { ShowW1805CatalogBrowser(); });
        // Besides being added, the free-disciplines item is registered under the key
        // "free-disciplines" by W1101UiSettings.
        W1101UiSettings.RegisterNavigation(catalogMenu.Items.Add("4.3 Freie Disziplinen", null, delegate { ShowCustomDisciplines(); }), "free-disciplines");
        catalogMenu.Items.Add("4.4 Katalogergänzung importieren und prüfen", null, delegate { ImportW1800CatalogContribution(); });
        catalogMenu.Items.Add("4.5 Katalogdaten prüfen", null, delegate { ShowW1805CatalogAudit(); });
        catalogMenu.Items.Add("4.6 Freie Disziplinen austauschen", null, delegate { ShowW6400DisciplineExchange(); });
        catalogMenu.Items.Add("4.7 " + W2103CatalogText.T("Import"), null, delegate { ImportW2103SharedCatalog(); });
        catalogMenu.Items.Add("4.8 " + W2103CatalogText.T("Export"), null, delegate { ExportW2103SharedCatalog(); });

        var dataMenu = new ContextMenuStrip();
        dataMenu.Items.Add("5.6 " + W2520LanText.T("Title"), null, delegate { ShowW2520Lan(); });
        dataMenu.Items.Add("5.1 M-Daten importieren (.smx)", null, delegate { ImportMobileSmx(null, null, null); });
        dataMenu.Items.Add("5.2 Importierte M-Daten anzeigen", null, delegate { ShowImportedMobileData(); });
        dataMenu.Items.Add("5.3 Daten als CSV exportieren", null, delegate { ExportCsv(); });
        dataMenu.Items.Add("5.5 " + W2510FormatsText.T("Title"), null, delegate { ShowW2510Formats(); });
        dataMenu.Items.Add(W1101Text.T("PersonalExchange"), null, delegate { ShowW2103ReturnDialog(false); });

        var closureMenu = new ContextMenuStrip();
        closureMenu.Items.Add("6.1 Wettkampf vor Abschluss prüfen", null, delegate { ShowW1805ClosureAudit(); });
        closureMenu.Items.Add("6.2 Wettkampf abschließen", null, delegate { CompleteCompetition(); });
        closureMenu.Items.Add(new ToolStripSeparator());
        closureMenu.Items.Add("6.3 Sicherung erstellen", null, delegate { BackupData(); });
        closureMenu.Items.Add("6.4 Sicherung prüfen und einlesen", null, delegate { RestoreData(); });

        var settingsMenu = new ContextMenuStrip();
        settingsMenu.Items.Add("2.2.1 Darstellung, Sprache und Bedienung", null, delegate { ShowW2530Appearance(); });
        settingsMenu.Items.Add("2.2.2 Daten, Sicherung und Austausch", null, delegate { ShowW2530Data(); });
        settingsMenu.Items.Add("2.2.3 Vereine, Logos und Kommunikation", null, delegate { ShowW2530Clubs(); });
        settingsMenu.Items.Add("2.2.4 System, Lizenz und Wartung", null, delegate { ShowW2530System(); });
        W400ThemeManager.ApplyMenu(participantsMenu);
        W400ThemeManager.ApplyMenu(resultsMenu);
        W400ThemeManager.ApplyMenu(catalogMenu);
        W400ThemeManager.ApplyMenu(dataMenu);
        W400ThemeManager.ApplyMenu(closureMenu);
        W400ThemeManager.ApplyMenu(settingsMenu);

        var printMenu = new ContextMenuStrip();
        printMenu.Items.Add("7.1 Rangliste drucken oder als PDF ausgeben", null, delegate { PrintRanking(); });
        printMenu.Items.Add("7.2 Daten als CSV exportieren", null, delegate { ExportCsv(); });
        printMenu.Items.Add("7.3 " + W2510FormatsText.T("Title"), null, delegate { ShowW2510Formats(); });
        W400ThemeManager.ApplyMenu(printMenu);
        if (btnCertificateCreator is not null)
        {
            // The menu entry forwards to the button's click, so it runs the same action as the
            // button. The Opening handler copies the button's Enabled state every time the menu
            // opens.
            ToolStripItem certificateItem = printMenu.Items.Add("10.0 Urkunden erstellen", null, delegate { btnCertificateCreator.PerformClick(); });
            W1101UiSettings.RegisterNavigation(certificateItem, "certificates");
            printMenu.Opening += delegate { certificateItem.Enabled = btnCertificateCreator.Enabled; };
        }

        var helpMenu = new ContextMenuStrip();
        helpMenu.Items.Add("Wappen-Info", null, (_, _) => W2530CrestInfo.Show(this));
        helpMenu.Items.Add("W-11-00-00 Hilfe und Dokumentation", null, delegate { ShowHelpCenter(); });
        helpMenu.Items.Add(new ToolStripSeparator());
        helpMenu.Items.Add("11.6 Feldkennungen und Feldhilfe", null, delegate { ShowFieldHelpOverview(); });
        helpMenu.Items.Add("11.7 " + W2510History.MenuText, null, delegate { ShowProgramHistory(); });
        helpMenu.Items.Add("11.8 Nach Updates suchen", null, delegate { CheckForUpdates(); });
        helpMenu.Items.Add("11.9 Qualitätsprüfung und Prüfbericht", null, delegate { ShowQualityAudit(); });
        helpMenu.Items.Add(new ToolStripSeparator());
        helpMenu.Items.Add("11.10 Info und Programmstand", null, delegate { ShowDevelopmentInfo(); });
        helpMenu.Items.Add("11.11 In eigener Sache", null, delegate { W5222StartupSecurity.ShowOwnMatter(this); });
        helpMenu.Items.Add("11.12 Rechtliches und Copyright", null, delegate { ShowW1703LegalNotice(); });
        helpMenu.Items.Add("11.13 Laufzeit und Freischaltung", null, delegate { ShowW1703LicenseDialog(); });
        W400ThemeManager.ApplyMenu(helpMenu);

        // AutoSize is turned off and the minimum size cleared so the back button is sized by its
        // nav cell instead of its text.
        var back = MakeHeaderButton("← Zurück", delegate { NavigateBackToDashboard(); }, false);
        back.Name = "WMainHeaderBack";
        back.AccessibleName = "Zurück zum vorherigen Menü";
        back.AutoSize = false;
        back.MinimumSize = Size.Empty;
        back.Dock = DockStyle.Fill;
        back.Margin = new Padding(0, 1, 4, 1);
        nav.Controls.Add(back, 0, 0);

        var participantsButton = MakeHeaderMenuButton("1.3 Mitglieder, Starts und Meldungen", participantsMenu);
        var resultsButton = MakeHeaderMenuButton("1.2 Ergebnisse und Auswertungen", resultsMenu);
        var dataButton = MakeHeaderMenuButton("1.4 M-Daten, Import und Export", dataMenu);
        var printButton = MakeHeaderMenuButton("1.5 Druck, PDF, CSV und Urkunden", printMenu);
        var finishButton = MakeHeaderMenuButton("1.7 Wettkampf abschließen und sichern", closureMenu);
        var invitationButton = MakeHeaderButton("1.8 Einladungen und Vereinskommunikation", delegate { ShowW2007InvitationCenter(); }, false);
        var catalogButton = MakeHeaderMenuButton("2.1 Katalogzentrum", catalogMenu);
        var settingsButton = MakeHeaderMenuButton("2.2 Einstellungen und Verwaltung", settingsMenu);
        var helpButton = MakeHeaderMenuButton("2.3 Hilfe und Dokumentation", helpMenu);
        dataButton.Dispose();
        W1101UiSettings.RegisterNavigation(invitationButton, "invitations");
        W1101UiSettings.RegisterNavigation(catalogButton, "catalog");
        // List order decides each button's position in the grid: column is index modulo 4 and row
        // is index divided by 4.
        var buttons = new System.Collections.Generic.List<Button>
        {
            btnNew,
            btnSave,
            resultsButton,
            participantsButton,
            printButton,
            finishButton,
            invitationButton,
            catalogButton,
            settingsButton,
            helpButton
        };

        var workGroupLabel = new Label
        {
            Text = W2530Navigation.T("1 Arbeiten"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            Tag = "NO_LOCALIZE;NO_NUMBER"
        };
        var dataGroupLabel = new Label
        {
            Text = W2530Navigation.T("2 Grunddaten, Einstellungen und Verwaltung"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 7F, FontStyle.Bold),
            Tag = "NO_LOCALIZE;NO_NUMBER"
        };
        nav.Controls.Add(workGroupLabel, 0, 1);
        nav.Controls.Add(dataGroupLabel, 0, 2);

        // Trace: indexes 0 to 3 fill row 0, indexes 4 to 7 fill row 1, and index 8 (settings) sits
        // at column 0 of row 2. Index 9 (help) starts at column 1 of row 2 and spans three
        // columns, using all 12 cells.
        for (int index = 0; index < buttons.Count; index++)
        {
            Button item = buttons[index];
            if (item is null)
                continue;
            // Auto-sizing is switched off and docking set to fill so every button takes its whole
            // cell regardless of label length.
            item.AutoSize = false; item.MinimumSize = Size.Empty; item.Dock = DockStyle.Fill;
            item.Margin = new Padding(3, 1, 3, 1);
            headerMenuLayout.Controls.Add(item, index % 4, index / 4);
            if (ReferenceEquals(item, helpButton))
                headerMenuLayout.SetColumnSpan(item, 3);
        }
        nav.Controls.Add(headerMenuLayout, 1, 0);
        nav.SetRowSpan(headerMenuLayout, 3);
        center.Controls.Add(nav, 0, 1);
        header.Controls.Add(center, 1, 0);

        // btnCertificateCreator is included even when it is null.
        RegisterEdit(btnNew, btnSave, btnParameters, btnRestore,
            btnExcelTemplate, btnExcelImport, btnCustomDisciplines, btnCertificateCreator);
        return header;
    }

    /// <summary>
    /// Leaves only when W1805ConfirmParticipantDraft returns true. The flag is set before Close so
    /// it is already in place while the form closes.
    /// </summary>
    private void NavigateBackToDashboard()
    {
        if (W1805ConfirmParticipantDraft("zum vorherigen Menü zurückkehren"))
        {
            dashboardBackNavigationRequested = true;
            Close();
        }
    }

    /// <summary>
    /// Resolves the logo path through the left or right slot resolver and loads the image for that
    /// slot. The loaded source is disposed when the method returns, so a copy is returned: a plain
    /// Bitmap for the left slot, or a prepared image bounded by 1600x1600 for the right. Any
    /// exception yields null, which leaves the left PictureBox empty or removes the right logo
    /// column's width.
    /// </summary>
    private Image? LoadHeaderImage(string fileName, bool leftLogo)
    {
        try
        {
            string logoPath = leftLogo
                ? W1102LeftLogo.Resolve(DataSubfolder, fileName)
                : W1703RightLogo.Resolve(DataSubfolder, fileName);
            using Image? source = W1703LogoImages.LoadForSlot(leftLogo, logoPath);
            if (source is null)
                return null;
            return leftLogo ? new Bitmap(source) : W1810LogoTransparency.PrepareLogo(source, 1600, 1600);
        }
        catch { return null; }
    }
}
