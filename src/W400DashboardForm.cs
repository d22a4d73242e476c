/*
 * Builds the workflow dashboard inside the form. At the top is a three-way workspace switcher,
 * then an event context strip, then a body that shows either a seven-phase competition workflow, a
 * training grid or an administration grid, and finally a row of shortcut buttons. Most handlers
 * change a field such as wv2Workspace, wpViewedPhase or languageIndex and then call
 * RebuildLayoutAndApplyTheme, so the layout is rebuilt from the current state rather than edited
 * in place. Competition data and navigation go through the one MainForm returned by
 * GetReusableRouteHost. WPOpenExisting and WPOpenWorkflowEditor hand control to that host, then
 * rebuild or restore focus afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal sealed partial class W400DashboardForm : Form
    {
        /// <summary>
        /// Replaced on every BindWPLanguageButton call, and the previous instance is disposed
        /// first.
        /// </summary>
        private WPLanguagePressController wpLanguageController;
        /// <summary>
        /// Holds the phase (1 to 7) whose details are shown. Handlers set it to 0 to mean "follow
        /// the active phase", and WPBuildCompetition turns any value outside 1 to 7 into the active
        /// phase.
        /// </summary>
        private int wpViewedPhase;
        /// <summary>
        /// Recreated on each build and set to null at the start of BuildWV2Layout, so they may be
        /// null whenever the competition workspace is not shown.
        /// </summary>
        private Label wpEventStatus, wpPhaseHeading;
        private TableLayoutPanel w1130GuideBar;
        private Label w1130GuideCaption;
        private Button w1130GuideButton;
        private DateTime w1130GuideLastReadUtc;
        private bool w1130GuideRefreshing;
        private W1130GuideState? w1130GuideLastState;
        private int W1130ActivationGuideHeight
        {
            // Returns 0 when the guide bar has not been created or is hidden, so layout code can
            // subtract this height unconditionally.
            get { return w1130GuideBar == null || !w1130GuideBar.Visible ? 0 : w1130GuideBar.Height; }
        }
        private const string CopyrightBaseText =
            "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.";
        private TableLayoutPanel root;
        private CenteredHeaderPanel header;
        private TableLayoutPanel tileGrid, footerGrid;
        private Label titleLabel, subtitleLabel, footerLabel, osLabel;
        private PictureBox brandingBox;
        private Panel tileViewport;
        private Font startPageTitleFont, startPageSubtitleFont;
        private RoundedBorderPanel copyrightPanel;
        private Button themeButton, languageButton, layoutButton, networkButton, exitButton;
        private bool explicitExitRequested;
        private PictureBox leftLogoBox, rightLogoBox;
        private TableLayoutPanel leftSelectorGrid, rightSelectorGrid;
        private RoundedTilePanel hoveredTile;
        private MainForm reusableRouteHost;
        private Timer networkUiTimer;
        private bool networkHeaderStateInitialized;
        private W6100NetworkRole lastNetworkRole;
        private int lastNetworkClientCount, lastNetworkLanguageIndex;
        private ReusableRouteHostPresentation reusableRouteHostPresentation;
        private int languageIndex, themeIndex, layoutIndex;
        private string settingsFile;
        private void BindWPLanguageButton()
        {
            // Disposing the old controller before binding a new one keeps the language button from
            // gaining a second set of handlers on each rebind.
            if (wpLanguageController != null) wpLanguageController.Dispose();
            // The first delegate steps to the next display language and the second resets to the
            // installation language; the controller decides which user action triggers which.
            wpLanguageController = new WPLanguagePressController(languageButton,
                delegate { WPSetDashboardLanguage(W500Localization.NextDisplayLanguage(languageIndex)); },
                delegate { WPSetDashboardLanguage(W500Localization.InstallationLanguageIndex); });
        }
        private void WPSetDashboardLanguage(int index)
        {
            // Both the field and the global language must already match before this skips work. If
            // they have drifted apart, the language is still applied, saved and the layout
            // rebuilt.
            if (languageIndex == index && W500Localization.CurrentIndex == index) return;
            languageIndex = index;
            W500Localization.SetLanguage(index);
            SaveSettings();
            RebuildLayoutAndApplyTheme();
        }
        private static string WPText(string text)
        {
            return WPWorkflowText.T(text);
        }
        internal void PrepareWPWorkspace()
        {
            // Starts the host's training sync, then forces a layout pass so the dashboard reflects
            // any change.
            GetReusableRouteHost().StartWPMTrainingSync(); PerformLayout();
        }
        private void BuildWV2Layout()
        {
            // The button lists and status labels belong to the previous build, so they are cleared
            // before new controls are created.
            wpWorkspaceButtons.Clear(); wpPhaseButtons.Clear();
            wpEventStatus = null; wpPhaseHeading = null;
            // Any workspace value outside 1 to 3 falls back to the competition workspace.
            if (wv2Workspace < 1 || wv2Workspace > 3) wv2Workspace = 1;
            tileGrid.ColumnCount = 1; tileGrid.RowCount = 3;
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // These row heights are only initial values; WPApplyWorkflowSizing later overwrites
            // rows 0 and 1 with heights derived from the available space.
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 510f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            TableLayoutPanel workflow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Padding = new Padding(2), Margin = new Padding(0), Tag = "NO_NUMBER;NO_LOCALIZE"
            };
            workflow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Rows hold, in order: the workspace buttons (54 px), the event context (104 px) and
            // the selected workspace body, which takes the rest.
            workflow.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            workflow.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
            workflow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            TableLayoutPanel work = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                Margin = new Padding(0), Tag = "NO_NUMBER;NO_LOCALIZE"
            };
            for (int column = 0; column < 3; column++)
                work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333f));
            string[] areas = { "Wettkampf", "Training & Mannschaftsplanung", "Verwaltung" };
            for (int i = 0; i < areas.Length; i++)
            {
                // Copied into a per-iteration local so each click handler keeps its own area
                // number instead of sharing the loop variable.
                int area = i + 1;
                Button b = WPButton(areas[i], delegate
                {
                    wv2Workspace = area;
                    RebuildLayoutAndApplyTheme();
                });
                b.Name = area == 1 ? "WV2OpenCompetition" :
                    area == 2 ? "WV2OpenAnalysis" : "WPAdministration";
                b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
                b.AccessibleDescription = WPText(areas[i]);
                work.Controls.Add(b, i, 0);
                wpWorkspaceButtons.Add(b);
            }
            workflow.Controls.Add(work, 0, 0);
            MainForm host = GetReusableRouteHost();
            CompetitionRecord current = host.WPCurrentCompetition;
            // The workflow state is computed once and passed to both the context strip and the
            // competition body, so both show the same active phase.
            WPWorkflowState state = WPWorkflowCore.State(current);
            workflow.Controls.Add(WPBuildContext(host, current, state), 0, 1);
            if (wv2Workspace == 1)
                workflow.Controls.Add(WPBuildCompetition(host, current, state), 0, 2);
            else if (wv2Workspace == 2)
                workflow.Controls.Add(WPBuildTraining(), 0, 2);
            else
                workflow.Controls.Add(WPBuildAdministration(), 0, 2);
            tileGrid.Controls.Add(workflow, 0, 0);
            TableLayoutPanel next = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
                Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(0)
            };
            for (int column = 0; column < 4; column++)
                next.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            // nextTargets and nextTitles are parallel arrays matched by index, so they must keep
            // the same length and order.
            string[] nextTargets = { "main", "nominations", "output", "finish" };
            string[] nextTitles = { "Grunddaten / Disziplin", "Meldungen verwalten", "Ranglisten / Ausgabe", "Abschluss / Sicherung" };
            for (int i = 0; i < nextTargets.Length; i++)
            {
                // Per-iteration copy for the click closure, for the same reason as the area copy
                // above.
                string target = nextTargets[i];
                next.Controls.Add(WPButton(nextTitles[i], delegate { WPOpenExisting(target); }), i, 0);
            }
            tileGrid.Controls.Add(next, 0, 1);
        }
        private Control WPBuildContext(MainForm host, CompetitionRecord competition, WPWorkflowState state)
        {
            TableLayoutPanel context = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3,
                Padding = new Padding(8, 3, 8, 3), Tag = "NO_NUMBER;NO_LOCALIZE", Name = "WPEventContext"
            };
            // Columns are a fixed 145 px caption column, a flexible middle column and a 198 px
            // button column.
            context.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145f));
            context.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            context.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198f));
            context.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            context.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            context.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            context.Controls.Add(WPLabel("Veranstaltung", true), 0, 0);
            ComboBox events = new ComboBox
            {
                Name = "WPEventSelection", Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(3, 3, 8, 3), Tag = "NO_NUMBER;NO_LOCALIZE",
                Font = new Font("Segoe UI", 10f)
            };
            foreach (CompetitionRecord item in host.WPCompetitions)
                events.Items.Add(new WPEventChoice { Competition = item });
            // Preselects the entry whose Id matches the current competition. If no competition is
            // current, or none matches, FirstOrDefault yields null and nothing is selected.
            events.SelectedItem = events.Items.Cast<WPEventChoice>().FirstOrDefault(
                delegate(WPEventChoice item) { return competition != null && item.Competition.Id == competition.Id; });
            // The drop-down list is at least 500 px wide, even when the combo box itself is
            // narrower.
            events.DropDownWidth = Math.Max(500, events.Width);
            events.SelectedIndexChanged += delegate
            {
                WPEventChoice choice = events.SelectedItem as WPEventChoice;
                CompetitionRecord selected = choice == null ? null : choice.Competition;
                // A selection is acted on when the chosen competition exists and no competition is
                // current or their Ids differ. Reselecting the current event does nothing.
                if (selected != null && (host.WPCurrentCompetition == null ||
                    selected.Id != host.WPCurrentCompetition.Id))
                {
                    // The viewed phase is reset only when the host accepts the selection. The
                    // rebuild runs either way, so the combo box shows whatever competition the
                    // host actually holds afterwards.
                    if (host.WPSelectCompetition(selected.Id)) wpViewedPhase = 0;
                    RebuildLayoutAndApplyTheme();
                }
            };
            context.Controls.Add(events, 1, 0);
            Button newEvent = WPButton("Neuer Wettkampf", delegate
            {
                host.WPNewCompetition();
                // A new competition opens on phase 1 directly, not on its computed active phase.
                wpViewedPhase = 1;
                RebuildLayoutAndApplyTheme();
            });
            newEvent.Name = "WPNewCompetition";
            context.Controls.Add(newEvent, 2, 0);
            context.Controls.Add(WPLabel("Arbeitsphase", true), 0, 1);
            // Phase is used 1-based and indexes PhaseTitles with activePhase - 1. For example,
            // phase 3 shows "3 / 7 · " followed by the third title.
            int activePhase = WPWorkflowCore.Phase(state);
            Label status = WPLabel(activePhase + " / " + 7 + " · " +
                WPText(WPWorkflowCore.PhaseTitles[activePhase - 1]), false, true);
            status.Name = "WPActivePhase";
            context.Controls.Add(status, 1, 1);
            context.SetColumnSpan(status, 2);
            // Joins location, federation, discipline, translated status and publication text with
            // " · ". An unsaved competition gets an extra translated "not yet saved" part at the
            // end.
            wpEventStatus = WPLabel((competition == null ? "" : competition.Location + " · " + competition.Federation + " · " +
                competition.DisciplineCode) + " · " +
                (competition == null ? "" : WPText(competition.Status ?? "")) + " · " +
                WPWorkflowCore.StatusText(WPWorkflowCore.Publication(competition)) +
                (host.WPCurrentIsSaved ? "" : " · " + WPText("Noch nicht gespeichert")), false, true);
            wpEventStatus.Name = "WPEventSummary";
            context.Controls.Add(wpEventStatus, 1, 2);
            context.SetColumnSpan(wpEventStatus, 2);
            return context;
        }
        private Control WPBuildCompetition(MainForm host, CompetitionRecord competition, WPWorkflowState state)
        {
            int active = WPWorkflowCore.Phase(state);
            // Turns the 0 "follow active" marker, or any out-of-range value, into the active phase
            // before it is used as an array index below.
            if (wpViewedPhase < 1 || wpViewedPhase > 7) wpViewedPhase = active;
            TableLayoutPanel split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = new Padding(0), Tag = "NO_NUMBER;NO_LOCALIZE"
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));
            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                Margin = new Padding(0), Tag = "NO_NUMBER;NO_LOCALIZE"
            };
            for (int i = 0; i < 7; i++)
            {
                // Seven rows of equal height, each about 14.29 percent.
                left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 7));
                // Per-iteration copy so each phase button selects its own phase.
                int phase = i + 1;
                // The active phase is marked with a trailing arrow. The text is translated here,
                // so the button is created with translated set to true.
                Button b = WPButton(phase + ". " + WPText(WPWorkflowCore.PhaseTitles[i]) +
                    (phase == active ? "  ◀" : ""), delegate
                    {
                        wpViewedPhase = phase;
                        RebuildLayoutAndApplyTheme();
                    }, true);
                b.Name = "WPPhase" + phase;
                b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                b.Margin = new Padding(4, 2, 4, 2);
                b.Padding = new Padding(6, 1, 6, 1);
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.AccessibleDescription = phase == active ? WPText("Arbeitsphase") : WPText(WPWorkflowCore.PhaseTitles[i]);
                wpPhaseButtons.Add(b);
                left.Controls.Add(b, 0, i);
            }
            split.Controls.Add(left, 0, 0);
            TableLayoutPanel detail = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(12, 5, 6, 5), Tag = "NO_NUMBER;NO_LOCALIZE"
            };
            detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            wpPhaseHeading = WPLabel(wpViewedPhase + ". " + WPText(WPWorkflowCore.PhaseTitles[wpViewedPhase - 1]), false, true);
            wpPhaseHeading.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            wpPhaseHeading.Name = "WPViewedPhase";
            detail.Controls.Add(wpPhaseHeading, 0, 0);
            // Issues are fetched for the viewed phase, not the active one, so looking back at an
            // earlier phase shows that phase's open points.
            List<string> issues = host.WPGetPhaseIssues(wpViewedPhase);
            // One summary per phase, indexed by wpViewedPhase - 1, so there must always be exactly
            // seven entries.
            string[] summaries =
            {
                "Zweck · Termin · Ort · Verband · Regelversion · Disziplin · Klassen · Kapazität · Rollen",
                "Ausschreibung · Startbedingungen · Meldeverfahren · Mannschaftsregel · Einspruchsverfahren",
                "Meldungen · Startberechtigung · Prüfnachweis",
                "Mannschaften · Stände · Durchgänge · Starts · Personal · Zeitkonflikte",
                "Ergebniserfassung · Kontrolle · Vorläufige Ranglisten",
                "Prüfung · Vorläufig · Einsprüche · Freigabe",
                "Urkunden · Ranglisten · Archiv · Sicherung"
            };
            // Shows either the "all met" note or a header with the issue count followed by one
            // issue per line, e.g. "(2)" and two lines. After a blank line comes the phase
            // summary, which is split on " · " so each term is translated separately and then
            // rejoined.
            TextBox detailText = new TextBox
            {
                Name = "WPPhaseSummary", Dock = DockStyle.Fill, ReadOnly = true,
                Multiline = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 10f), Tag = "NO_LOCALIZE;NO_NUMBER", TabStop = false,
                Text = (issues.Count == 0 ? WPText("Prüfpunkte erfüllt") : WPText("Offene Prüfpunkte") + " (" + issues.Count + ")" + Environment.NewLine +
                    String.Join(Environment.NewLine, issues.ToArray())) +
                    Environment.NewLine + Environment.NewLine +
                    String.Join(" · ", summaries[wpViewedPhase - 1].Split(new[] { " · " }, StringSplitOptions.None).Select(WPText).ToArray())
            };
            detail.Controls.Add(detailText, 0, 1);
            // labels and actions are parallel 7×2 tables indexed by viewed phase and button
            // position. For example, phase 5 gives the targets "entry" and "control".
            string[][] labels =
            {
                new[] { "Planung bearbeiten", "Grunddaten / Disziplin" },
                new[] { "Ausschreibung", "Einladungen / Versand" },
                new[] { "Startberechtigung prüfen", "Meldungen verwalten" },
                new[] { "Startplan / Personal", "Mannschaften bilden und übergeben" },
                new[] { "Ergebnisse erfassen", "Ergebnisse kontrollieren" },
                new[] { "Freigabe / Einsprüche", "Ranglisten / Ausgabe" },
                new[] { "Urkunden / Ehrung", "Abschluss / Sicherung" }
            };
            // "wp-edit" opens the workflow editor for the viewed phase; every other value is
            // passed to WPOpenExisting as a tile target.
            string[][] actions =
            {
                new[] { "wp-edit", "main" }, new[] { "wp-edit", "communications" }, new[] { "wp-edit", "nominations" },
                new[] { "wp-edit", "v2-teams" }, new[] { "entry", "control" }, new[] { "wp-edit", "output" },
                new[] { "certificates", "finish" }
            };
            TableLayoutPanel actionRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(0)
            };
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            for (int i = 0; i < 2; i++)
            {
                // Per-iteration copy of the target for the closure.
                string target = actions[wpViewedPhase - 1][i];
                Button b = WPButton(labels[wpViewedPhase - 1][i], delegate
                {
                    if (target == "wp-edit")
                    {
                        // Reads wpViewedPhase when clicked rather than capturing it. Every change
                        // to the field is followed by a rebuild, which recreates these buttons.
                        WPOpenWorkflowEditor(wpViewedPhase);
                        RebuildLayoutAndApplyTheme();
                    }
                    else WPOpenExisting(target);
                });
                b.Name = "WPAction" + wpViewedPhase + "_" + i;
                actionRow.Controls.Add(b, i, 0);
            }
            detail.Controls.Add(actionRow, 0, 2);
            TableLayoutPanel completion = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(0)
            };
            completion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            completion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            Button review = WPButton("Prüfen", delegate
            {
                WPOpenWorkflowEditor(wpViewedPhase);
                RebuildLayoutAndApplyTheme();
            });
            review.Name = "WPReviewPhase";
            completion.Controls.Add(review, 0, 0);
            Button advance = WPButton("Phase abschließen und weiter", delegate
            {
                // After a successful advance, the viewed phase is reset so the next build shows
                // the new active phase. A refused advance leaves the view as it was.
                if (host.WPAdvancePhase()) wpViewedPhase = 0;
                RebuildLayoutAndApplyTheme();
            });
            advance.Name = "WPAdvancePhase";
            // Enabled only when the active phase is not the last, the user is looking at the
            // active phase, and client mode is not selected. With active phase 7, or while viewing
            // phase 2 when phase 4 is active, the button is disabled.
            advance.Enabled = active < 7 && wpViewedPhase == active && !W6100MultiUser.ClientModeSelected;
            completion.Controls.Add(advance, 1, 0);
            detail.Controls.Add(completion, 0, 3);
            split.Controls.Add(detail, 1, 0);
            return split;
        }
        private Control WPBuildTraining()
        {
            // Uses three columns when layoutIndex is 1 and two otherwise.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = layoutIndex == 1 ? 3 : 2,
                Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(0)
            };
            int columns = grid.ColumnCount;
            for (int column = 0; column < columns; column++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            // Ceiling division gives enough rows for all entries, e.g. 7 entries in 3 columns give
            // (7 + 2) / 3 = 3 rows. With no entries there are 0 rows and no row styles.
            int rows = grid.RowCount = (wv2AnalysisEntries.Length + columns - 1) / columns;
            for (int row = 0; row < rows; row++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            for (int i = 0; i < wv2AnalysisEntries.Length; i++)
            {
                DashboardEntry entry = wv2AnalysisEntries[i];
                string target = entry.Target;
                Button b = WPButton(WPText(entry.Title) + Environment.NewLine + WPText(entry.Description),
                    delegate { WPOpenExisting(target); }, true);
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.Name = "WPTraining_" + target;
                b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                // Entries fill the grid row by row: index 4 with 3 columns lands in column 1, row
                // 1.
                grid.Controls.Add(b, i % columns, i / columns);
            }
            return grid;
        }
        private Control WPBuildAdministration()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2,
                Tag = "NO_NUMBER;NO_LOCALIZE", Margin = new Padding(0)
            };
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            // titles and targets are parallel and fill the 3×2 grid row by row, so there are six
            // entries.
            string[] titles = { "Katalogzentrum", "Verwaltung", "Hilfe und Dokumentation", "Vereine", "Mannschaften und Daten sichern", "Einstellungen" };
            string[] targets = { "catalog", "administration", "help", "clubs", "v2-backup", "settings" };
            for (int i = 0; i < targets.Length; i++)
            {
                string target = targets[i];
                grid.Controls.Add(WPButton(titles[i], delegate { WPOpenExisting(target); }), i % 3, i / 3);
            }
            return grid;
        }
        /// <summary>
        /// With translated false the text goes through WPText. UseMnemonic is off, so an ampersand
        /// such as the one in "Training &amp; Mannschaftsplanung" is drawn literally rather than as
        /// an access-key marker.
        /// </summary>
        private Button WPButton(string text, EventHandler action, bool translated)
        {
            Button b = new Button
            {
                Text = translated ? text : WPText(text), Dock = DockStyle.Fill,
                Margin = new Padding(4), Padding = new Padding(8, 3, 8, 3),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                UseMnemonic = false, AutoEllipsis = false, UseCompatibleTextRendering = false,
                Tag = "NO_NUMBER;NO_LOCALIZE", Cursor = Cursors.Hand
            };
            b.Click += action;
            return b;
        }
        private Button WPButton(string text, EventHandler action)
        {
            return WPButton(text, action, false);
        }
        /// <summary>
        /// Same translation rule as WPButton. Every label created here is also added to
        /// primaryLabels.
        /// </summary>
        private Label WPLabel(string text, bool bold, bool translated)
        {
            Label label = new Label
            {
                Text = translated ? text : WPText(text), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10f, bold ? FontStyle.Bold : FontStyle.Regular), Padding = new Padding(2),
                Margin = new Padding(2, 0, 2, 0), AutoEllipsis = false,
                Tag = "NO_NUMBER;NO_LOCALIZE", UseMnemonic = false
            };
            primaryLabels.Add(label);
            return label;
        }
        private Label WPLabel(string text, bool bold)
        {
            return WPLabel(text, bold, false);
        }
        private void WPOpenWorkflowEditor(int phase)
        {
            MainForm host = GetReusableRouteHost();
            // The host is configured before it is shown, so the editor opens with this dashboard's
            // settings.
            ConfigureReusableRouteHost(host, false);
            try
            {
                if (!host.Visible) host.Show(this);
                host.ShowWPWorkflowEditor(phase);
                // If the editor leaves a pending workspace, it is opened in the main workspace
                // before the host is hidden again.
                if (host.HasPendingW1805Workspace) ShowReusableMainWorkspace(host);
            }
            finally
            {
                // Runs even if the editor throws. It hides the host only if it still exists and is
                // visible, then returns focus to this form.
                if (!host.IsDisposed && host.Visible) host.Hide();
                W400ThemeManager.RestoreDialogOwnerFocus(this);
            }
        }
        private void WPOpenExisting(string target)
        {
            try
            {
                MainForm host = GetReusableRouteHost();
                // This target only shows the training sync view and returns. The finally block
                // still resets the phase and rebuilds.
                if (target == "wp-training-sync") { host.ShowWPMTrainingSync(); return; }
                // Targets starting with "v2-" refresh the training analysis before the tile is
                // activated, so the opened view reflects current data.
                if (target.StartsWith("v2-", StringComparison.Ordinal)) host.RefreshWPMTrainingAnalysis();
                ActivateTile(target);
            }
            finally
            {
                // After any navigation, including a failed one, the viewed phase follows the
                // active phase again. The rebuild is skipped if the form was disposed meanwhile.
                wpViewedPhase = 0;
                if (!IsDisposed) RebuildLayoutAndApplyTheme();
            }
        }
        private bool WV2Activate(string target)
        {
            // Returns false for null or non-"v2-" targets so the caller handles them. True means
            // the target was handled here.
            if (target == null || !target.StartsWith("v2-", StringComparison.Ordinal)) return false;
            if (W6100MultiUser.ClientModeSelected)
            {
                // In client mode a "v2-" target is still reported as handled, but only a message
                // is shown and nothing is opened.
                W500Localization.ShowMessage(WV2Text.T("Der M-Bereich wird am Server-Arbeitsplatz bearbeitet."));
                return true;
            }
            OpenWTarget(target);
            return true;
        }
        private void WPApplyWorkflowSizing(float availableCenter)
        {
            // Each workspace has its own minimum body height: 374 for competition, 470 for
            // training, 350 for administration.
            float minRow = wv2Workspace == 1 ? 374f : wv2Workspace == 2 ? 470f : 350f;
            // Example: availableCenter 500 in workspace 1 gives max(374, 482) = 482;
            // availableCenter 300 gives the minimum of 374.
            float rowHeight = Math.Max(minRow, availableCenter - 18f);
            tileGrid.AutoScroll = false;
            // The grid height is the body row plus 66 px for the shortcut row, plus vertical
            // padding, rounded up. With 482 and no padding this is 548. The viewport's scroll
            // minimum equals this height, so it scrolls when the window is shorter than that.
            tileGrid.Height = (int)Math.Ceiling(rowHeight + 66f + tileGrid.Padding.Vertical);
            tileViewport.AutoScrollMinSize = new Size(0, tileGrid.Height);
            // The row styles set in BuildWV2Layout are overwritten here, with the shortcut row set
            // to 62 px instead of 60.
            tileGrid.RowStyles[0].SizeType = SizeType.Absolute; tileGrid.RowStyles[0].Height = rowHeight;
            tileGrid.RowStyles[1].SizeType = SizeType.Absolute; tileGrid.RowStyles[1].Height = 62f;
            tileGrid.RowStyles[2].SizeType = SizeType.Percent; tileGrid.RowStyles[2].Height = 100f;
        }
    }
}
