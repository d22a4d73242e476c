/*
 * Drives the main window's M exchange through reflection: importing SMX packages from the test
 * data folder, correcting an imported session, building a return package from a closed
 * competition, and the LAN server exchange. Modal dialogs raised while a private method runs are
 * answered by callbacks given to ModalDialogs. Dialogs records each dialog's title and text in
 * Seen, and tests read Seen both to assert and to decide when a repeated dialog may go on. Package
 * makes altered copies of a test package, resealed with a fresh checksum unless told not to, and
 * Import turns a reported import failure into its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

public class MDataImportAndLanExchangeTests : IDisposable
{
    // Saves as W1 queue "Datenstand wurde am Server aktualisiert." for the dashboard; nothing here
    // shows it, so it is not left for a dashboard timer in a later test.
    public void Dispose() { W6100MultiUser.TakeNotifications(); }

    /// <summary>
    /// Packages are found in a data folder next to the built test assembly, so the files must be
    /// copied to the output folder.
    /// </summary>
    private static string Data(string name) { return Path.Combine(Path.GetDirectoryName(typeof(MDataImportAndLanExchangeTests).Assembly.Location), "data", name); }

    /// <summary>Answers the modal dialogs the program shows while an action runs, and lists their title and message (or labels).</summary>
    private static ModalDialogs Dialogs(Func<Form, string, bool> answer)
    {
        // Message boxes are described by their message text; other forms by all their label texts
        // joined with spaces.
        return new ModalDialogs(answer) { Describe = form => form.Text + " | " + (MessageText(form) ?? string.Join(" ", Descendants(form).OfType<Label>().Select(l => l.Text))) };
    }

    /// <summary>Confirms the preview, maps each discipline to the first catalogue entry, answers Yes and OK.</summary>
    private static bool Accept(Form form, string text)
    {
        // Handled by title prefix: the preview is confirmed, discipline mapping picks index 0, and
        // everything else falls through to Answer.
        if (text.StartsWith("SMX-Importvorschau")) return Click(form, "Vorschau bestätigen");
        if (text.StartsWith("Disziplin ausdrücklich zuordnen"))
        {
            Descendants(form).OfType<ComboBox>().First().SelectedIndex = 0;
            return Click(form, "Zuordnung bestätigen");
        }
        return Answer(form, "Yes");
    }

    /// <summary>Clicks the message box button Yes, No or Cancel when it has one, else OK.</summary>
    private static bool Answer(Form form, string choice)
    {
        // Click returns false when the form has no button with that text, and only then is OK
        // tried.
        return Click(form, choice) || Click(form, "OK");
    }

    // J26: two M packages (three sessions of two shooters) are imported, shown in 5.2, and a
    // second import of the same package changes nothing.
    [Fact]
    public void SmxImportStoresShootersAndSessionsAndReimportChangesNothing()
    {
        using (MainForm form = new MainForm())
        using (ModalDialogs dialogs = Dialogs(Accept))
        {
            // No success or error callback is passed, so failures show only as dialogs, which the
            // next assertion searches for "fehlgeschlagen".
            Call(form, "ImportMobileSmx", Data("m-anna.smx"), null, null);
            Call(form, "ImportMobileSmx", Data("m-ben.smx"), null, null);
            Assert.False(dialogs.Seen.Any(x => x.Contains("fehlgeschlagen")), string.Join("\n", dialogs.Seen));
            AppData data = (AppData)Get(form, "data");
            // Limited to the two shooters in the packages, so other sessions already in the data
            // do not change the counts.
            List<MobileSessionRecord> sessions = data.MobileSessions.Where(x => x.ExchangeShooterId == "m-anna-berger" || x.ExchangeShooterId == "m-ben-krause").ToList();
            Assert.True(sessions.Count == 3, string.Join("\n", dialogs.Seen));
            MobileSessionRecord championship = sessions.Single(x => x.Type == "meisterschaft");
            Assert.Equal("Kreismeisterschaft Luftgewehr", championship.EventName);
            Assert.False(string.IsNullOrEmpty(championship.ExternalCompetitionId));
            Assert.Contains(data.Members, x => x.MExchangeShooterId == "m-anna-berger" && x.ExternalResultsInOverallStatistics == true);
            Assert.Contains(data.Memberships, x => x.Id == "ms-anna-svtell");
            Assert.Contains(data.Organizations, x => x.OrganizationCode == "SVTELL");
            // The original package is archived under M-Originale, with the hash of its file bytes
            // as the file name.
            Assert.True(File.Exists(Path.Combine((string)Get(form, "dataDirectory"), "M-Originale", WV2BackupCore.Hash(File.ReadAllBytes(Data("m-anna.smx"))) + ".smx")));
            int logs = data.ImportLogs.Count;

            // A fingerprint of Id, Revision and ContentChecksum for each session; any change to a
            // session changes the string.
            string before = string.Join("|", sessions.Select(x => x.Id + x.Revision + x.ContentChecksum));
            Call(form, "ImportMobileSmx", Data("m-anna.smx"), null, null);
            // After the re-import the fingerprint and the count are unchanged, and the last log
            // shows 0 new plus 0 updated records. One more log entry is still written.
            Assert.Equal(before, string.Join("|", data.MobileSessions.Where(x => sessions.Contains(x)).Select(x => x.Id + x.Revision + x.ContentChecksum)));
            Assert.Equal(3, data.MobileSessions.Count(x => x.ExchangeShooterId == "m-anna-berger" || x.ExchangeShooterId == "m-ben-krause"));
            Assert.Equal(0, data.ImportLogs.Last().NewRecords + data.ImportLogs.Last().UpdatedRecords);
            Assert.Equal(logs + 1, data.ImportLogs.Count);
        }
    }

    // A discipline is mapped on purpose: the mapping dialog opens with none chosen, and OK alone maps nothing.
    [Fact]
    public void DisciplineMappingOpensWithNoDisciplineChosen()
    {
        // -2 is neither a real index nor -1 for no selection, so the assertion also shows that the
        // callback ran.
        int preselected = -2;
        string mapped;
        using (MainForm form = new MainForm())
        {
            using (Dialogs((f, text) =>
            {
                preselected = Descendants(f).OfType<ComboBox>().First().SelectedIndex;
                // The click is queued with BeginInvoke so it runs inside the dialog's message
                // loop. If confirming with nothing chosen does not end the dialog with OK, it is
                // closed so the call can return.
                f.BeginInvoke(new Action(() => { Descendants(f).OfType<Button>().First(b => b.Text == "Zuordnung bestätigen").PerformClick(); if (f.DialogResult != DialogResult.OK) f.Close(); }));
                return true;
            }))
                mapped = (string)Call(form, "W1101ConfirmDisciplineMapping", SmxJsonParser.Parse("{\"disciplineCodeSnapshot\":\"1.10\",\"ruleSnapshot\":{}}"));
        }
        Assert.Equal(-1, preselected);
        // An empty string is the result when nothing was mapped.
        Assert.Equal("", mapped);
    }

    /// <summary>A copy of a test package with changes, sealed again with its SHA-256 unless told not to.</summary>
    private static string Package(string name, Action<SmxJsonNode> change, bool seal = true)
    {
        SmxJsonNode root = SmxJsonParser.Parse(File.ReadAllText(Data(name)));
        change(root);
        // The seal is a hash of ToCompactJson(true); the file itself is written with
        // ToCompactJson(false). With seal false the old Checksum stays and no longer matches the
        // changed content.
        if (seal) root.Set("Checksum", SmxJsonNode.String(W1101Exchange.Hash(root.ToCompactJson(true))));
        string path = Path.Combine(Path.GetTempPath(), "mdata-" + Guid.NewGuid().ToString("N") + ".smx");
        File.WriteAllText(path, root.ToCompactJson(false));
        return path;
    }

    private static string Import(MainForm form, string path)
    {
        string error = null;
        // The error callback stores the message; null means no failure was reported.
        Call(form, "ImportMobileSmx", path, null, new Action<Exception>(ex => error = ex.Message));
        return error;
    }

    // Refused before anything changes: a checksum that does not match, another format, another schema.
    [Fact]
    public void SmxImportRefusesBadChecksumForeignFormatAndSchema()
    {
        using (MainForm form = new MainForm())
        using (Dialogs(Accept))
        {
            AppData data = (AppData)Get(form, "data");
            int sessions = data.MobileSessions.Count;
            // Total is changed to 399 without resealing, so the checksum no longer matches.
            Assert.Contains("Die SHA-256-Prüfsumme stimmt nicht", Import(form, Package("m-ben.smx", r => r.Get("Records").ArrayItems[0].Set("Total", SmxJsonNode.Number(399)), false)));
            // This copy is resealed, so its checksum is valid and the refusal comes from the
            // format alone.
            Assert.Equal("Unbekanntes Austauschformat.", Import(form, Package("m-ben.smx", r => r.Set("Format", SmxJsonNode.String("OTHER-EXCHANGE")))));
            // SchemaVersion 10 is refused with a message that names schema 9.
            Assert.Contains("Schema 9", Import(form, Package("m-ben.smx", r => r.Set("SchemaVersion", SmxJsonNode.Number(10)))));
            // None of the three refused packages added a session.
            Assert.Equal(sessions, data.MobileSessions.Count);
        }
    }

    // A W correction makes a new revision; a later M revision of the same record is then a
    // conflict that must be decided, and left undecided it stops the import.
    [Fact]
    public void CorrectionMakesRevisionAndUndecidedConflictStopsImport()
    {
        using (MainForm form = new MainForm())
        {
            AppData data = (AppData)Get(form, "data");
            // An empty change just reseals a copy of the package.
            using (Dialogs(Accept)) Import(form, Package("m-anna.smx", r => { }));
            MobileSessionRecord championship = data.MobileSessions.Single(x => x.OriginRecordId == "rec-anna-km-1");
            int revision = championship.Revision;
            ModalDialogs correcting = null;
            // Assigned after the declaration so the callback can read this instance's Seen.
            correcting = Dialogs((f, text) =>
            {
                // Every dialog other than the correction form, including the refusal message, is
                // answered with OK.
                if (!text.StartsWith("M-Datensatz korrigieren")) return Answer(f, "OK");
                TextBox placement = Descendants(f).OfType<TextBox>().First(t => t.Text == "3" || t.Text == "20");
                CheckBox correctTotal = Descendants(f).OfType<CheckBox>().First(c => c.Text == W1101Text.T("CorrectTotal"));
                // A total corrected in a refused attempt (place 20 of 17) is not kept once the box is unticked.
                if (!"tried".Equals(f.Tag))
                {
                    f.Tag = "tried";
                    correctTotal.Checked = true;
                    Descendants(f).OfType<TextBox>().First(t => t.Text == "371").Text = "380";
                    placement.Text = "20";
                    Click(f, "Neue Revision speichern");
                    return false;
                }
                // Later passes wait until the participant-count refusal has been recorded, then
                // untick the total and enter place 2.
                if (!correcting.Seen.Any(x => x.Contains("Teilnehmerzahl liegen"))) return false;
                correctTotal.Checked = false;
                placement.Text = "2";
                return Click(f, "Neue Revision speichern");
            });
            using (correcting) Call(form, "W1101EditMobileSession", championship);
            Assert.Equal(revision + 1, championship.Revision);
            Assert.Equal("2", championship.Placement);
            // The total stays 371 because the box was unticked, even though 380 was typed in the
            // refused attempt.
            Assert.Equal(371m, championship.Total);
            Assert.Equal("SMX-Korrektur", data.ImportLogs.Last().ImportType);

            // The second record comes back from M as revision 2 with a new note, while W already
            // holds its own newer revision.
            string newer = Package("m-anna.smx", r =>
            {
                SmxJsonNode record = r.Get("Records").ArrayItems[1];
                record.Set("Revision", SmxJsonNode.Number(2));
                record.Get("SessionSnapshot").Set("note", SmxJsonNode.String("Nachmeldung"));
            });
            ModalDialogs dialogs = null;
            dialogs = Dialogs((f, text) =>
            {
                // The first preview is confirmed without deciding the conflict, which should bring
                // up the conflict message.
                if (text.StartsWith("SMX-Importvorschau") && !"tried".Equals(f.Tag)) { f.Tag = "tried"; Click(f, "Vorschau bestätigen"); return false; }
                if (text.StartsWith("SMX-Importvorschau") && !dialogs.Seen.Any(x => x.Contains("Konflikt"))) return false;
                // Once the conflict message is in Seen, the preview is cancelled.
                if (text.StartsWith("SMX-Importvorschau")) return Click(f, "Abbrechen");
                return Answer(f, "OK");
            });
            // A cancelled import is not reported as an error, so Import returns null.
            using (dialogs) Assert.Null(Import(form, newer));
            Assert.Contains(dialogs.Seen, x => x.Contains("Bitte jeden Konflikt ausdrücklich entscheiden"));
            // Revision and note are unchanged, so nothing from the cancelled package was applied.
            Assert.Equal(revision + 1, championship.Revision);
            Assert.Equal("", championship.Note);
        }
    }

    // J26: 5.0 "Persönliche Ergebnisse an M" lists a member's result in a closed W competition, and
    // it goes into his return package (M identity from an earlier import) with its place and total.
    [Fact]
    public void ClosedCompetitionResultGoesIntoReturnPackageWithPlaceAndTotal()
    {
        using (MainForm form = new MainForm())
        {
            AppData data = (AppData)Get(form, "data");
            using (Dialogs(Accept)) Import(form, Data("m-anna.smx"));
            MemberRecord anna = data.Members.Single(x => x.MExchangeShooterId == "m-anna-berger");
            CompetitionRecord competition = new CompetitionRecord { Name = "Vereinsmeisterschaft", Date = new DateTime(2025, 3, 8), DisciplineCode = "1.10", DisciplineName = "Luftgewehr", Status = "Abgeschlossen" };
            // Ben has 98 + 97 = 195 and Anna 96 + 95 = 191, so Anna is placed 2 with 191.
            competition.Participants.Add(new ParticipantResult { FirstName = "Ben", LastName = "Krause", SeriesValues = { 98m, 97m } });
            competition.Participants.Add(new ParticipantResult { MemberId = anna.Id, FirstName = anna.FirstName, LastName = anna.LastName, SeriesValues = { 96m, 95m } });
            data.Competitions.Add(competition);
            string file = Path.Combine(Path.GetTempPath(), "W-M-Rueckpaket-" + Guid.NewGuid().ToString("N") + ".smx");
            bool opened = false, exported = false;
            using (Dialogs((f, text) =>
            {
                // File dialogs get the temp path and message boxes get Yes.
                if (IsFileDialog(f)) return ChooseFile(f, file);
                if (IsMessageBox(f)) return Answer(f, "Yes");
                DataGridView grid = Descendants(f).OfType<DataGridView>().FirstOrDefault();
                // On the hub (no grid) the personal-exchange button is clicked once; "&& false"
                // returns false even after a successful click.
                if (grid == null && !opened) return (opened = Click(f, W1101Text.T("PersonalExchange"))) && false;
                if (grid != null && !exported)
                {
                    exported = true;
                    ComboBox shooter = Descendants(f).OfType<ComboBox>().First();
                    shooter.SelectedItem = shooter.Items.Cast<object>().First(x => x.ToString().StartsWith(anna.FullName));
                    // The wanted row is the one whose second cell holds "W", the source of the
                    // closed competition result.
                    DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => "W".Equals(r.Cells[1].Value));
                    if (row != null) { row.Selected = true; return Click(f, W1101Text.T("ReturnToM")) && false; }
                }
                // Any other form, or the hub once the export is done, is closed through the
                // message loop so ShowW1805MobileHub can return.
                f.BeginInvoke(new Action(f.Close));
                return true;
            }))
                Call(form, "ShowW1805MobileHub");
            // Single also checks that the package holds exactly one record.
            SmxJsonNode record = SmxJsonParser.Parse(File.ReadAllText(file)).Get("Records").ArrayItems.Single();
            Assert.Equal("2", record.Get("Placement").AsString());
            Assert.Equal(191m, record.Get("Total").AsDecimal());
        }
    }

    // J27: the stand-in M device sends a package over the LAN server with its code; it is
    // imported, a return is staged for the same shooter, fetched, checked and acknowledged.
    [Fact]
    public void LanPackageIsImportedAndStagedReturnIsFetchedAndAcknowledged()
    {
        using (MainForm form = new MainForm())
        using (Dialogs(Accept))
        {
            W2520LanServer.Packet packet = null;
            using (W2520LanServer server = new W2520LanServer(System.Net.IPAddress.Loopback, p => packet = p, true))
            {
                // The server is put into the form's private field so the form's LAN handling uses
                // it.
                Set(form, "w2520Lan", server);
                string id = MDevice.Send(server.Address, server.Code, File.ReadAllText(Data("m-ben.smx")));
                Assert.Equal(id, packet.Id);
                // Until the package is imported its status is pending.
                Assert.Equal("pending", MDevice.Status(server.Address, server.Code, id));
                string file = Path.Combine(Path.GetTempPath(), "W-M-WLAN-" + Guid.NewGuid().ToString("N") + ".smx");
                File.WriteAllText(file, packet.Payload);
                bool saved = false; string error = null;
                Call(form, "ImportMobileSmx", file, new Action(() => saved = true), new Action<Exception>(ex => error = ex.Message));
                Assert.True(saved, error);
                // The form is marked as holding this imported LAN packet; the export below then
                // moves it to committed.
                Set(form, "w2520Pending", packet);
                Set(form, "w2520Imported", true);

                AppData data = (AppData)Get(form, "data");
                // Ben's imported sessions are exported and staged as the return for the device to
                // fetch.
                Call(form, "W1101ExportMobileSelection", data.MobileSessions.Where(x => x.ExchangeShooterId == "m-ben-krause").ToList(), null, true);
                Assert.Equal("committed", MDevice.Status(server.Address, server.Code, id));
                SmxJsonNode returned = SmxJsonParser.Parse(MDevice.FetchReturn(server.Address, server.Code));
                Assert.Equal("m-ben-krause", returned.Get("Recipient").Get("Id").AsString());
                Assert.Equal("rec-ben-wk-1", returned.Get("Records").ArrayItems.Single().Get("Id").AsString());
                // The server counts the package as acknowledged only after the device acknowledges
                // it.
                Assert.False(server.Acknowledged(id));
                MDevice.Acknowledge(server.Address, server.Code, id);
                Assert.True(server.Acknowledged(id));
            }
        }
    }

    // The LAN server answers nothing without the right code, and a package not yet committed
    // cannot be acknowledged.
    [Fact]
    public void LanServerRefusesWrongCodeAndEarlyAcknowledgement()
    {
        using (W2520LanServer server = new W2520LanServer(System.Net.IPAddress.Loopback, p => { }, true))
        {
            // Whichever of the two codes differs from the server's is used, so the code is always
            // wrong and the answer is 403.
            Assert.Contains("403", Assert.Throws<IOException>(() => MDevice.Send(server.Address, "00000000" == server.Code ? "11111111" : "00000000", "{}")).Message);
            string id = MDevice.Send(server.Address, server.Code, "{}");
            // A sent but uncommitted package cannot be acknowledged (409), and with no return
            // staged the fetch gives 404.
            Assert.Contains("409", Assert.Throws<IOException>(() => MDevice.Acknowledge(server.Address, server.Code, id)).Message);
            Assert.Contains("404", Assert.Throws<IOException>(() => MDevice.FetchReturn(server.Address, server.Code)).Message);
        }
    }
}
