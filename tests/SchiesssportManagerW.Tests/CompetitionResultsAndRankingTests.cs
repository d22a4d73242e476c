/*
 * Drives the program's MainForm, mostly without showing it. Its private fields and methods are
 * reached through the static helpers imported from ModalDialogs, while a ModalDriver answers every
 * modal window that opens. Most tests first make a saved competition with CreateSavedCompetition
 * and then enter participants through the form's own input fields. They check what was stored by
 * reading the data files back with W6100DataSafety.LoadPair. Printing is checked by running a
 * PrintDocument's handlers onto bitmaps and sampling pixels, and the ranking rules are also
 * checked directly on W1130Ranking.Build.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

public class CompetitionResultsAndRankingTests
{
    // J6: an empty name is refused with the program's message; a complete competition is saved
    // and read back from the data file.
    [Fact]
    public void CompetitionIsRefusedWithoutNameThenSavedAndReadBack()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            // The random suffix keeps competition names apart. The helper's first, nameless save
            // produces the refusal message checked next.
            string id = CreateSavedCompetition(host, driver, "J6 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            Assert.Contains("Bitte eine Wettkampfbezeichnung eingeben.", driver.Messages);
            Assert.Contains(driver.Messages, m => m.Contains("gespeichert und zurückgelesen"));

            // Federation -> weapon -> discipline, as a pick from the lists.
            Set(host, "profileSnapshotRefreshRequested", true);
            ((ComboBox)Get(host, "cmbFederation")).SelectedItem = "DSB";
            var weapon = (ComboBox)Get(host, "cmbWeaponType");
            weapon.SelectedItem = "Druckluft";
            var discipline = (ComboBox)Get(host, "cmbDiscipline");
            // The discipline is picked by its displayed text, which must match exactly one item,
            // en dash included.
            discipline.SelectedItem = discipline.Items.Cast<object>().Single(x => x.ToString() == "2.10 – Luftpistole 10 m");
            // Saved again so the three picks reach the data file.
            Call(host, "SaveCurrentCompetition");

            // Read back from the data files, so the asserts check what was written rather than the
            // form's memory.
            CompetitionRecord stored = ReadBack(host, id);
            Assert.Equal("Max Leiter", stored.Director);
            Assert.Equal(new[] { "SG Nachbarort", "SK Bergdorf" }, stored.GuestClubs.ToArray());
            // The test never set SeriesCount or ShotsPerSeries, so 4 and 10 come from the program
            // itself.
            Assert.Equal(new object[] { "DSB", "Druckluft", "2.10", 4, 10 }, new object[] { stored.Federation, stored.WeaponType, stored.DisciplineCode, stored.SeriesCount, stored.ShotsPerSeries });
            var profiles = (Dictionary<string, DisciplineProfile>)Get(host, "disciplines");
            Assert.StartsWith("2026-07-21", profiles["BSSB|Druckluft|B.01"].CatalogStand);
        }
    }

    // J7: phase 1 stays while its checks are open; with the planning filled in, "Phase abschließen
    // und weiter" stores phase 2 in the competition's workflow.
    [Fact]
    public void WorkflowAdvancesOnlyWhenPhaseChecksPass()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            string id = CreateSavedCompetition(host, driver, "J7 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            // Right after creation the phase 1 checks are still open, so advancing is refused with
            // a message naming the purpose.
            Assert.False(host.WPAdvancePhase());
            Assert.Contains(driver.Messages, m => m.Contains("Zweck"));
            CompetitionRecord current = (CompetitionRecord)Get(host, "current");
            // Location and rule version go onto the record directly, and the other planning fields
            // go through the workflow state below.
            current.Location = "Stand 1";
            current.RuleVersion = "2026";
            WPWorkflowState state = WPWorkflowCore.Clone(WPWorkflowCore.State(current));
            state.Purpose = "Vereinsmeisterschaft"; state.Classes = "Offen"; state.Capacity = 20; state.Roles = "Leitung";
            // WPSaveWorkflow receives the edited copy and the rule version; only after this does
            // WPGetPhaseIssues(1) come back empty.
            Call(host, "WPSaveWorkflow", state, "2026");
            Assert.Empty(host.WPGetPhaseIssues(1));
            Assert.True(host.WPAdvancePhase());
            CompetitionRecord stored = ReadBack(host, id);
            // Phase 2 is checked in the file read back, not only in memory.
            Assert.Equal(2, WPWorkflowCore.Phase(stored.Workflow));
            Assert.Equal("Vereinsmeisterschaft", stored.Workflow.Purpose);
        }
    }

    // J7: "Zugelassen" chosen in the editor's Startberechtigung cell is stored as the
    // key "Eligible", and phase 3 then closes.
    [Fact]
    public void EligibilityChosenInEditorGridIsStoredAsKeyAndPhase3Closes()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            string id = CreateSavedCompetition(host, driver, "J7 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            FillParticipant(host, "1", "Anna", "Adler", "48", "47", "49", "46");
            Call(host, "AddParticipant");
            WPWorkflowState state = WPWorkflowCore.Clone(WPWorkflowCore.State((CompetitionRecord)Get(host, "current")));
            // The workflow is moved to phase 3 before the editor is opened for that phase.
            state.ActivePhase = 3;
            Call(host, "WPSaveWorkflow", state, "2026");
            bool chosen = false;
            // Handles only the window holding WPEligibilityGrid, and only once: chosen turns true
            // when Speichern was clicked, so later windows fall through with false.
            driver.OnForm = form =>
            {
                DataGridView grid = Descendants(form).OfType<DataGridView>().FirstOrDefault(g => g.Name == "WPEligibilityGrid");
                if (grid == null || chosen) return false;
                grid.Rows[0].Cells["Note"].Value = "Startpass geprüft";
                grid.Rows[0].Cells["By"].Value = "Max Leiter";
                grid.CurrentCell = grid.Rows[0].Cells["Status"];
                // BeginEdit(true) makes the grid create its combo box editor, which EditingControl
                // then returns. The choice is made by the shown text.
                grid.BeginEdit(true);
                var status = (ComboBox)grid.EditingControl;
                status.SelectedIndex = status.FindStringExact("Zugelassen");
                chosen = Click(form, "Speichern");
                return true;
            };
            host.ShowWPWorkflowEditor(3);
            // The shown text Zugelassen is stored as the key Eligible.
            Assert.Equal("Eligible", ReadBack(host, id).Workflow.Eligibility.Single().Status);
            Assert.True(host.WPAdvancePhase());
            // With eligibility decided, phase 3 closes and phase 4 is stored.
            Assert.Equal(4, WPWorkflowCore.Phase(ReadBack(host, id).Workflow));
        }
    }

    // J8: three participants entered through W-03, one updated, one deleted and entered again;
    // the ranking shares place 1 on a tie; the 6.2 close stores "Abgeschlossen".
    [Fact]
    public void ResultsAreRankedCheckedAndClosed()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            string id = CreateSavedCompetition(host, driver, "J8 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            EnterThreeParticipants(host);
            var current = (CompetitionRecord)Get(host, "current");
            Assert.Equal(3, current.Participants.Count);

            // Anna has 48+47+49+46 = 190, Bernd 47+48+46+49 = 190 and Carla 4×45 = 180. The tie
            // shares place 1, so the next place is 3, not 2.
            Assert.Equal(new[] { 1, 1, 3 }, Ranking(host).Select(r => r.Place).ToArray());

            // The tie is decided by the smaller measured distance (W-03.60).
            UpdateWithTieDistance(host, current, "Adler", "1", "Anna", 10.5m, "48", "47", "49", "46");
            // The same series again, now with 10.5 mm for Anna and 12 mm for Bernd; the smaller
            // distance gives Anna place 1 and Bernd place 2.
            UpdateWithTieDistance(host, current, "Berger", "2", "Bernd", 12m, "47", "48", "46", "49");
            Assert.Equal(new[] { "Anna Adler", "Bernd Berger", "Carla Conrad" }, Ranking(host).Select(r => r.Name).ToArray());
            Assert.Equal(new[] { 1, 2, 3 }, Ranking(host).Select(r => r.Place).ToArray());

            Set(host, "selectedParticipantId", current.Participants.Single(p => p.LastName == "Conrad").Id);
            // Deleting asks twice; each confirmation window has one of the two buttons, and the
            // handler presses whichever it finds.
            driver.OnForm = form =>
            {
                Button delete = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text == "Löschung weiter prüfen" || b.Text == "Jetzt endgültig löschen");
                if (delete != null) delete.PerformClick();
                return delete != null;
            };
            Call(host, "DeleteParticipant");
            Assert.Equal(2, current.Participants.Count);
            // Start number 3 is free again once Carla is deleted, so she can be entered with it a
            // second time.
            FillParticipant(host, "3", "Carla", "Conrad", "45", "45", "45", "45");
            Call(host, "AddParticipant");
            Assert.Equal(3, current.Participants.Count);

            // Only issues starting with W- must be gone; others may remain, and closing still
            // succeeds.
            Assert.Empty(host.WPGetPhaseIssues(6).Where(x => x.StartsWith("W-")));
            driver.Answer = DialogResult.Yes;
            Call(host, "CompleteCompetition");
            // The message list serves as the failure text, showing what the program said instead.
            Assert.True(driver.Messages.Any(m => m.Contains("als abgeschlossen gespeichert")), string.Join("\n", driver.Messages));
            Assert.Equal("Abgeschlossen", ReadBack(host, id).Status);
        }
    }

    // J8: adding, updating and deleting a participant whose row is not the grid's
    // first asks no W-03 draft question; the updated participant stays loaded and selected.
    [Fact]
    public void SavingParticipantsAsksNoDraftQuestion()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            // Shown as the dashboard shows it, so a grid rebuild selects the first row.
            host.PrepareForFirstDisplay();
            host.Show();
            // Cancel answers any question, so a draft question would go unconfirmed; the asserts
            // also check that no W-03 message appeared at all.
            driver.Answer = DialogResult.Cancel;
            CreateSavedCompetition(host, driver, "D " + Guid.NewGuid().ToString("N").Substring(0, 6));
            EnterThreeParticipants(host);
            var grid = (DataGridView)Get(host, "gridParticipants");
            // Carla's row, the third, is selected and her fourth series goes from 45 to 44, making
            // her total 179.
            grid.Rows[2].Selected = true;
            ((List<TextBox>)Get(host, "seriesValueInputs"))[3].Text = "44";
            Call(host, "UpdateParticipant");
            Assert.DoesNotContain(driver.Messages, m => m.StartsWith("In W-03"));
            // After the update the selected id still names Carla, and the grid still selects index
            // 2 rather than the first row.
            Assert.Equal("Conrad", ((CompetitionRecord)Get(host, "current")).Participants.Single(p => p.Id == (string)Get(host, "selectedParticipantId")).LastName);
            Assert.Equal(2, grid.SelectedRows[0].Index);
            // Press covers both confirmation steps of the deletion by their button texts.
            driver.OnForm = f => Press(f, "Löschung weiter prüfen", "Jetzt endgültig löschen");
            Call(host, "DeleteParticipant");
            Assert.DoesNotContain(driver.Messages, m => m.StartsWith("In W-03"));
            Assert.DoesNotContain(((CompetitionRecord)Get(host, "current")).Participants, p => p.LastName == "Conrad");
            host.ReleaseDashboardReusableInstance(); // stops the sync timer that Show started
        }
    }

    // J9: 7.1 renders the ranking pages with the demo watermark; 7.2 writes the CSV with the demo
    // marker and the places.
    [Fact]
    public void RankingPrintsAndExportsCsv()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            CreateSavedCompetition(host, driver, "J9 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            EnterThreeParticipants(host);

            // Cancel answers message boxes; the driver cancels print dialogs anyway, so nothing
            // goes to a printer.
            driver.Answer = DialogResult.Cancel;
            Call(host, "PrintRanking");
            // Draws, in landscape with margin 100, the document that PrintRanking prepared.
            List<Bitmap> pages = RenderPages((PrintDocument)Get(host, "printDocument"), true, 100, "J9-Rangliste");
            // Three rows fit on one page.
            Assert.Single(pages);
            // Brightness under 0.3 finds the dark ink of the text.
            Assert.True(HasPixels(pages[0], c => c.GetBrightness() < 0.3f));
            Assert.True(HasPixels(pages[0], IsWatermark));

            string csv = Path.Combine(Path.GetTempPath(), "h4-" + Guid.NewGuid().ToString("N") + ".csv");
            // The save dialog receives this path once, and the driver then clears SaveAs.
            driver.SaveAs = csv;
            Call(host, "ExportCsv");
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(W6320DemoOutput.CsvMarker, lines[0]);
            // Columns are split by ';' with text quoted: place 1, start number "1", then the name.
            Assert.StartsWith("1;\"1\";\"Anna Adler\"", lines.First(l => l.Contains("Anna")));
            // Carla's line starts with her place, 3.
            Assert.StartsWith("3;", lines.First(l => l.Contains("Conrad")));
        }
    }

    // J10: 10.0 "Platz 1–3" selects the three placed shooters; the preview renders one page per
    // certificate with the demo watermark.
    [Fact]
    public void CertificatesForFirstThreePlacesRender()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            CreateSavedCompetition(host, driver, "J10 " + Guid.NewGuid().ToString("N").Substring(0, 6));
            EnterThreeParticipants(host);
            List<Bitmap> pages = null;
            bool clicked = false;
            // Runs for each window: first the creator, then the preview it opens.
            driver.OnForm = form =>
            {
                PrintPreviewControl control = Descendants(form).OfType<PrintPreviewControl>().FirstOrDefault();
                if (control != null) pages = RenderPages(control.Document, false, 35, "J10-Urkunde");
                // The preview is rendered in portrait with margin 35 and closed. Once pages is
                // set, the next call, for the creator window, closes that too, which ends
                // ShowCertificateCreator.
                if (control != null || pages != null) { form.Close(); return true; }
                Button top3 = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Platz 1–3"));
                Button preview = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Auswahl als Vorschau"));
                if (clicked || top3 == null || preview == null) return false;
                clicked = true;
                // Both clicks are posted with BeginInvoke so the handler returns before the
                // preview opens. The clicked flag keeps them from being posted twice.
                form.BeginInvoke((Action)(() => { top3.PerformClick(); preview.PerformClick(); }));
                return false;
            };
            Call(host, "ShowCertificateCreator");
            Assert.NotNull(pages);
            // One page per certificate, three for places 1 to 3.
            Assert.Equal(3, pages.Count);
            Assert.All(pages, page => Assert.True(HasPixels(page, IsWatermark)));
        }
    }

    // Ranking: standard competition places per value class; the measured distance decides before
    // the manual priority; a tie without either shares the place.
    [Fact]
    public void RankingTiesAndTieBreaks()
    {
        var competition = new CompetitionRecord { DisciplineCode = "2.10" };
        // Each shooter gets a single series equal to the total.
        Func<string, decimal, string, ParticipantResult> shooter = (name, total, valueClass) =>
            new ParticipantResult { Id = name, LastName = name, ValueClass = valueClass, SeriesValues = new List<decimal> { total } };
        competition.Participants = new List<ParticipantResult>
        {
            shooter("A", 98, "Herren"), shooter("B", 97, "Herren"), shooter("C", 97, "Herren"), shooter("D", 95, "Herren"),
            shooter("E", 90, "Damen"), shooter("F", 90, "Damen"), shooter("G", 90, "Damen"), shooter("H", 90, "Damen")
        };
        Func<string, RankedRow> row = id => W1130Ranking.Build(competition, new AppData()).Single(r => r.ParticipantId == id);
        // Herren totals of 98, 97, 97, 95 give places 1, 2, 2, 4: B and C share place 2, and the
        // next place is 4.
        Assert.Equal(new[] { 1, 2, 2, 4 }, new[] { "A", "B", "C", "D" }.Select(x => row(x).Place).ToArray());
        // With neither a measured distance nor a priority, the tie stays open and Decision says
        // so.
        Assert.Equal("Gleichstand – Trefferlage oder Priorität fehlt", row("B").Decision);

        ParticipantResult f = competition.Participants[5], g = competition.Participants[6], h = competition.Participants[7];
        f.TieDistanceEntered = true; f.TieDistanceMm = 14m;
        g.TieDistanceEntered = true; g.TieDistanceMm = 9.5m;
        h.ManualPriority = 1;
        // All Damen have 90. G (9.5 mm) and F (14 mm) come first by the smaller distance, then H
        // by priority 1, then E with neither.
        Assert.Equal(new[] { "G", "F", "H", "E" }, W1130Ranking.Build(competition, new AppData()).Where(r => r.ValueClass == "Damen").Select(r => r.ParticipantId).ToArray());
        // Each value class counts its own places from 1; here all four places differ.
        Assert.Equal(new[] { 1, 2, 3, 4 }, W1130Ranking.Build(competition, new AppData()).Where(r => r.ValueClass == "Damen").Select(r => r.Place).ToArray());
        // The distance is shown with two decimals in the current culture, so the expected text
        // swaps '.' for that culture's separator.
        Assert.Equal("Trefferlage 9.50 mm".Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), row("G").Decision);
    }

    // W-03 input checks: a series above shots x maximum, a doubled start number and a corrected
    // total without a reason are refused; nothing is added.
    [Fact]
    public void ParticipantEntryRefusesOutOfRangeSeriesDuplicatesAndUnexplainedCorrections()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            CreateSavedCompetition(host, driver, "R " + Guid.NewGuid().ToString("N").Substring(0, 6));
            var current = (CompetitionRecord)Get(host, "current");
            FillParticipant(host, "1", "Anna", "Adler", "51", "47", "49", "46");
            Call(host, "AddParticipant");
            // 51 is over the 50 named in the message; -1 in series 4 is refused next. Neither call
            // adds Anna.
            Assert.Contains("Serie 1 muss zwischen 0 und 50 Ringen liegen.", driver.Messages);
            FillParticipant(host, "1", "Anna", "Adler", "50", "47", "49", "-1");
            Call(host, "AddParticipant");
            Assert.Contains("Serie 4 muss zwischen 0 und 50 Ringen liegen.", driver.Messages);
            FillParticipant(host, "1", "Anna", "Adler", "50", "47", "49", "46");
            Call(host, "AddParticipant");
            // Anna now holds start number 1, so Bernd is refused with it.
            FillParticipant(host, "1", "Bernd", "Berger", "47", "48", "46", "49");
            Call(host, "AddParticipant");
            Assert.Contains("Die Startnummer 1 ist in diesem Wettkampf bereits vergeben.", driver.Messages);
            FillParticipant(host, "2", "Bernd", "Berger", "47", "48", "46", "49");
            ((CheckBox)Get(host, "chkUseCorrectedTotal")).Checked = true;
            ((NumericUpDown)Get(host, "numCorrectedTotal")).Value = 180;
            Call(host, "AddParticipant");
            // A corrected total of 180 without a reason is refused as well, leaving Anna alone.
            Assert.Contains("Bitte bei einer korrigierten Gesamtringzahl den Korrekturgrund angeben.", driver.Messages);
            Assert.Single(current.Participants);
        }
    }

    // Checks before saving: host club, both guest clubs and a real director name are required.
    [Fact]
    public void SavingRequiresHostGuestClubsAndDirector()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            // The director is never typed in here, so the third save fails on it.
            Call(host, "NewCompetition", false);
            Control("txtCompetitionName", host).Text = "S " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Control("cmbHostClub", host).Text = "";
            Call(host, "SaveCurrentCompetition");
            Control("cmbHostClub", host).Text = "SV Musterstadt";
            ((CompetitionRecord)Get(host, "current")).GuestClubs = new List<string> { "SG Nachbarort", "" };
            Call(host, "SaveCurrentCompetition");
            ((CompetitionRecord)Get(host, "current")).GuestClubs = new List<string> { "SG Nachbarort", "SK Bergdorf" };
            Call(host, "SaveCurrentCompetition");
            // Each save stops at its first unmet check and reports only that one, giving exactly
            // these three messages in order.
            Assert.Equal(new[] { "Bitte einen gastgebenden Verein eintragen.", "Bitte über 'Vereine ...' alle 2 zusätzlichen Gastvereine eintragen.", "Bitte den Namen der Wettkampfleitung eintragen." }, driver.Messages.ToArray());
            // None of the refused saves put the competition into the data.
            Assert.DoesNotContain(((AppData)Get(host, "data")).Competitions, c => c.Id == ((CompetitionRecord)Get(host, "current")).Id);
        }
    }

    // Checks before closing (6.1/6.2): doubled start numbers, a missing series and an undecided
    // tie keep the competition open.
    [Fact]
    public void ClosingIsRefusedWhileChecksAreOpen()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            CreateSavedCompetition(host, driver, "C " + Guid.NewGuid().ToString("N").Substring(0, 6));
            EnterThreeParticipants(host);
            var current = (CompetitionRecord)Get(host, "current");
            // Carla gets Anna's start number 1 and loses her fourth series, and the 190 tie of
            // Anna and Bernd is still undecided: three issues.
            current.Participants[2].StartNumber = "1";
            current.Participants[2].SeriesValues.RemoveAt(3);
            List<string> issues = (List<string>)Call(host, "W1805ClosureIssues");
            Assert.Contains("Doppelte Startnummern: 1", issues);
            Assert.Contains("Carla Conrad: W-03.50 enthält nicht genau 4 Serienwerte.", issues);
            Assert.Contains("Mindestens ein Gleichstand ist in W-03.60/W-03.62 noch nicht nachvollziehbar entschieden.", issues);
            driver.Answer = DialogResult.Yes;
            Call(host, "CompleteCompetition");
            // Even with Yes as the answer, closing is refused and the status stays.
            Assert.Contains(driver.Messages, m => m.StartsWith("Der Wettkampf kann noch nicht abgeschlossen werden."));
            Assert.NotEqual("Abgeschlossen", current.Status);
        }
    }

    // Certificate place texts: overlapping or touching ranges are refused, 1–3 and 4–10 are kept
    // and give each place its text.
    [Fact]
    public void CertificatePlaceRangesMustNotOverlap()
    {
        using (var host = NewHost())
        using (var driver = new ModalDriver())
        {
            var rules = new List<CertificateTextRule>();
            int attempt = 0;
            driver.OnForm = form =>
            {
                DataGridView grid = Descendants(form).OfType<DataGridView>().FirstOrDefault();
                Button save = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Bereiche übernehmen"));
                // attempt counts the passes. The first pair, 1–3 and 3–10, meets at place 3 and is
                // refused, and the window stays open. The second pass uses 4–10, and after that
                // the handler stops.
                if (grid == null || save == null || attempt > 1) return false;
                grid.Rows.Clear();
                grid.Rows.Add(1, 3, "Sieger");
                grid.Rows.Add(attempt == 0 ? 3 : 4, 10, "Teilnahme");
                attempt++;
                // The save click is posted so the handler returns before the program reacts.
                form.BeginInvoke((Action)(() => save.PerformClick()));
                return true;
            };
            Assert.True((bool)Call(host, "EditCertificateTextRules", host, rules));
            Assert.Equal(new[] { "Die Platzierungsbereiche dürfen sich nicht überschneiden." }, driver.Messages.ToArray());
            // Places 1 and 3 fall in 1–3 and place 4 in 4–10; 11 lies outside both and gets the
            // fallback text passed in.
            Assert.Equal(new[] { "Sieger", "Sieger", "Teilnahme", "frei" }, new[] { 1, 3, 4, 11 }.Select(place => (string)Call(host, "ResolveCertificateBodyText", place, "frei", rules)).ToArray());
        }
    }

    // Helpers: the program's own form and methods, driven as the buttons drive them.

    private static MainForm NewHost()
    {
        W1703InstalledRole.Initialize();
        var host = new MainForm(true);
        host.CreateControl();
        return host;
    }

    private static string CreateSavedCompetition(MainForm host, ModalDriver driver, string name)
    {
        Call(host, "NewCompetition", false);
        // The first save runs with an empty name and is refused; host club, director and location
        // are filled for both saves.
        Control("txtCompetitionName", host).Text = "";
        Control("cmbHostClub", host).Text = "SV Musterstadt";
        Control("txtDirector", host).Text = "Max Leiter";
        Control("txtLocation", host).Text = "Stand 1";
        Call(host, "SaveCurrentCompetition");
        Control("txtCompetitionName", host).Text = name;
        var current = (CompetitionRecord)Get(host, "current");
        // The guest clubs are set on the record between the refused save and the one that
        // succeeds.
        current.GuestClubs = new List<string> { "SG Nachbarort", "SK Bergdorf" };
        Call(host, "SaveCurrentCompetition");
        // The id read after the successful save is the key ReadBack looks for.
        return ((CompetitionRecord)Get(host, "current")).Id;
    }

    private static void EnterThreeParticipants(MainForm host)
    {
        FillParticipant(host, "1", "Anna", "Adler", "48", "47", "49", "46");
        Call(host, "AddParticipant");
        FillParticipant(host, "2", "Bernd", "Berger", "47", "48", "46", "49");
        Call(host, "AddParticipant");
        FillParticipant(host, "3", "Carla", "Conrad", "45", "45", "45", "45");
        Call(host, "AddParticipant");
    }

    private static void FillParticipant(MainForm host, string start, string first, string last, params string[] series)
    {
        Control("txtStartNumber", host).Text = start;
        Control("txtFirstName", host).Text = first;
        Control("txtLastName", host).Text = last;
        var inputs = (List<TextBox>)Get(host, "seriesValueInputs");
        // Series strings fill the inputs in order; inputs beyond the given strings keep their
        // previous text.
        for (int i = 0; i < series.Length; i++) inputs[i].Text = series[i];
    }

    private static void UpdateWithTieDistance(MainForm host, CompetitionRecord current, string last, string start, string first, decimal distance, params string[] series)
    {
        // Selects the participant by last name before the fields are refilled, so
        // UpdateParticipant changes that one.
        Set(host, "selectedParticipantId", current.Participants.Single(p => p.LastName == last).Id);
        FillParticipant(host, start, first, last, series);
        ((NumericUpDown)Get(host, "numTieDistance")).Value = distance;
        ((CheckBox)Get(host, "chkTieDistanceEntered")).Checked = true;
        Call(host, "UpdateParticipant");
    }

    private static List<RankedRow> Ranking(MainForm host) { return (List<RankedRow>)Call(host, "BuildRanking"); }

    private static CompetitionRecord ReadBack(MainForm host, string id)
    {
        // Both the data file and the shared data file go into LoadPair.
        AppData stored = W6100DataSafety.LoadPair((string)Get(host, "dataFile"), (string)Get(host, "sharedDataFile"));
        return stored.Competitions.Single(c => c != null && c.Id == id);
    }

    /// <summary>Runs the document's own BeginPrint and PrintPage handlers onto A4 bitmaps, as a preview does (Mono's preview needs an installed printer).</summary>
    private static List<Bitmap> RenderPages(PrintDocument document, bool landscape, int margin, string name)
    {
        var pages = new List<Bitmap>();
        Type type = typeof(PrintDocument);
        // OnBeginPrint and OnPrintPage are protected, so they are called through reflection; they
        // raise the document's BeginPrint and PrintPage events.
        type.GetMethod("OnBeginPrint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(document, new object[] { new PrintEventArgs() });
        // 827 × 1169 at 100 units per inch is A4 (8.27 × 11.69 in), and landscape swaps the sides.
        // The margin is taken from all four sides.
        var pageBounds = new Rectangle(0, 0, landscape ? 1169 : 827, landscape ? 827 : 1169);
        var marginBounds = new Rectangle(margin, margin, pageBounds.Width - 2 * margin, pageBounds.Height - 2 * margin);
        bool more = true;
        // At most 20 pages, so a handler that keeps setting HasMorePages cannot loop forever.
        while (more && pages.Count < 20)
        {
            var page = new Bitmap(pageBounds.Width, pageBounds.Height);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                var args = new PrintPageEventArgs(g, marginBounds, pageBounds, null);
                type.GetMethod("OnPrintPage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(document, new object[] { args });
                more = args.HasMorePages;
            }
            string dir = Environment.GetEnvironmentVariable("H4_PAGES");
            // With H4_PAGES set, every page is also saved as a numbered PNG in that folder.
            if (!string.IsNullOrEmpty(dir)) page.Save(Path.Combine(dir, name + "-" + (pages.Count + 1) + ".png"));
            pages.Add(page);
        }
        return pages;
    }

    private static bool HasPixels(Bitmap page, Func<Color, bool> match)
    {
        // Samples every third pixel in both directions, a ninth of the page, so marks thinner than
        // three pixels can be missed. Returns at the first match.
        for (int y = 0; y < page.Height; y += 3)
            for (int x = 0; x < page.Width; x += 3)
                if (match(page.GetPixel(x, y))) return true;
        return false;
    }

    /// <summary>The demo watermark is the only reddish ink on these pages.</summary>
    private static bool IsWatermark(Color c) { return c.R - c.G > 40 && c.R - c.B > 40; }

    private static Control Control(string field, MainForm host) { return (Control)Get(host, field); }

    /// <summary>
    /// Closes the modal windows the program opens while a test runs: message boxes (text kept,
    /// answered with Answer or OK), file dialogs (SaveAs typed in), print dialogs (cancelled),
    /// and hands other forms to OnForm.
    /// </summary>
    private sealed class ModalDriver : IDisposable
    {
        private readonly ModalDialogs dialogs;
        internal readonly List<string> Messages = new List<string>();
        internal DialogResult Answer = DialogResult.OK;
        internal string SaveAs;
        internal Func<Form, bool> OnForm;

        internal ModalDriver()
        {
            // Takes limits handling to visible forms that are not disposed.
            dialogs = new ModalDialogs(Handle) { Takes = f => f.Visible && !f.IsDisposed, EachWindow = true, Repeat = true };
        }

        private bool Handle(Form form, string text)
        {
            if (IsMessageBox(form))
            {
                // Keeps the message text, or the window title when none is found.
                Messages.Add(MessageText(form) ?? form.Text);
                // Clicks the button whose text, without the & mnemonic, equals the name of Answer
                // (for example Yes), else the first button.
                List<Button> buttons = Descendants(form).OfType<Button>().ToList();
                (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == Answer.ToString()) ?? buttons.First()).PerformClick();
            }
            else if (SaveAs != null && Descendants(form).OfType<Button>().Any(b => b.Text.Replace("&", "") == "Save"))
            {
                ChooseFile(form, SaveAs);
                // A path is typed into one save dialog only; later save dialogs fall through to
                // the other branches.
                SaveAs = null;
            }
            else if (Descendants(form).OfType<CheckBox>().Any(c => c.Text.Replace("&", "").Contains("Print to file")))
            {
                // A print dialog, recognised by its Print to file box, is cancelled, so the tests
                // draw pages themselves instead of printing.
                Click(form, "Cancel");
            }
            else if (form.Modal && OnForm != null)
            {
                OnForm(form);
            }
            // Handle always returns false, whatever OnForm returned; only modal forms reach
            // OnForm.
            return false;
        }

        public void Dispose() { dialogs.Dispose(); }
    }
}
