/*
 * Tests for master data. Free disciplines are saved, exported to .wfd with a SHA-256 line and
 * imported with conflict counting through W6400FreeDisciplineService. Club CSV files go through
 * W2510ClubImportPlan and W2510ClubCommit into the stored data pair, and the shipped discipline
 * catalogue and the .sdx check are verified. The master-data dialogs are driven through WinForms.
 * The club commit tests use InitializeData, which points W6100MultiUser at the installed data
 * folder, so they share disk state across tests and runs. Dialog tests trigger a click inside
 * AnswerDialogs, which answers the forms that click opens from a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// All tests share one HOME and its data pair; run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MasterDataClubsAndDisciplinesTests
{
    /// <summary>
    /// Each call makes its own GUID-named folder, so files written by different tests never
    /// collide; the folders are not removed.
    /// </summary>
    private static string TempFile(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "masterdata-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Records differ only in code and name. The fixed four series of ten shots let later tests
    /// detect a changed SeriesCount.
    /// </summary>
    private static CustomDisciplineRecord Discipline(string code, string name)
    {
        return new CustomDisciplineRecord { Code = code, Name = name, WeaponType = "Kurzwaffe", SeriesCount = 4, ShotsPerSeries = 10, MaxPerShot = 10m };
    }

    // J16: a free discipline is saved, exported to .wfd and imported into another data folder's list.
    [Fact]
    public void FreeDisciplineSavesExportsAndImportsOnFreshList()
    {
        var records = new List<CustomDisciplineRecord>();
        bool foreign;
        // A null original means a new record: the service stamps the current customer as owner,
        // assigns a fresh DisciplineId and reports it as not foreign.
        CustomDisciplineRecord saved = W6400FreeDisciplineService.SaveEditedRecord(records, null, Discipline("F001", "Vereinspokal"), out foreign);
        Assert.False(foreign);
        Assert.Equal(W1703EditionConfig.CustomerId, saved.OwnerCustomerId);
        Assert.False(string.IsNullOrEmpty(saved.DisciplineId));

        string path = TempFile("export.wfd");
        // Export returns the hash it wrote, and the file must contain it after the SHA256= prefix.
        string sha = W6400FreeDisciplineService.Export(path, records);
        Assert.Contains("SHA256=" + sha, File.ReadAllText(path));

        var fresh = new List<CustomDisciplineRecord>();
        W6400DisciplineImportReport report = W6400FreeDisciplineService.Import(path, fresh, true);
        Assert.Equal(0, report.Conflicts);
        // The import into an empty list must keep the exported DisciplineId and code.
        Assert.Equal(saved.DisciplineId, Assert.Single(fresh).DisciplineId);
        Assert.Equal("F001", fresh[0].Code);
    }

    // Another customer's record changed here becomes this customer's variant; the original stays.
    [Fact]
    public void ChangedForeignDisciplineBecomesOwnVariant()
    {
        var original = Discipline("F010", "Fremd");
        // The record is owned by a customer id other than the current one, so it is not counted as
        // submitted by this customer.
        original.DisciplineId = "other-id"; original.OwnerCustomerId = "OTHER-CUSTOMER";
        var records = new List<CustomDisciplineRecord> { original };
        Assert.False(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer(original));

        var edited = Discipline("F011", "Fremd"); edited.SeriesCount = 6;
        bool foreign;
        // Changing a semantic field (six series instead of four) of a foreign record appends a
        // variant instead of editing the original. The original keeps four series, while the
        // variant links back through OriginDisciplineId and belongs to this customer.
        CustomDisciplineRecord variant = W6400FreeDisciplineService.SaveEditedRecord(records, original, edited, out foreign);
        Assert.True(foreign);
        Assert.Equal(2, records.Count);
        Assert.Equal(4, original.SeriesCount);
        Assert.Equal("other-id", variant.OriginDisciplineId);
        Assert.True(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer(variant));

        // A note lies outside the semantic hash: editing only the note is a normal save of the record.
        var noteOnly = Discipline("F010", "Fremd"); noteOnly.Note = "nur Bemerkung";
        W6400FreeDisciplineService.SaveEditedRecord(records, original, noteOnly, out foreign);
        Assert.False(foreign);
        // The note lands on the original object itself, so this save edited it in place.
        Assert.Equal("nur Bemerkung", original.Note);
    }

    // A duplicate code is refused on save, and on import it is a conflict that stays out.
    [Fact]
    public void DuplicateFreeDisciplineCodeIsRefused()
    {
        var records = new List<CustomDisciplineRecord>();
        bool foreign;
        W6400FreeDisciplineService.SaveEditedRecord(records, null, Discipline("F001", "Eins"), out foreign);
        // The code check ignores case: lowercase f001 collides with the saved F001, and the
        // refusal uses the W6400Text message.
        var ex = Assert.Throws<InvalidOperationException>(() => W6400FreeDisciplineService.SaveEditedRecord(records, null, Discipline("f001", "Zwei"), out foreign));
        Assert.Equal(W6400Text.T("CodeAlreadyExists"), ex.Message);

        string path = TempFile("other.wfd");
        W6400FreeDisciplineService.Export(path, new List<CustomDisciplineRecord> { Discipline("F001", "Anderer Kunde") });
        // Importing a file whose record reuses code F001 counts one conflict and leaves the
        // existing record as the only entry.
        W6400DisciplineImportReport report = W6400FreeDisciplineService.Import(path, records, false);
        Assert.Equal(1, report.Conflicts);
        Assert.Equal("Eins", Assert.Single(records).Name);
    }

    // A .wfd whose content no longer matches its SHA-256 is refused and nothing is taken over.
    [Fact]
    public void TamperedWfdIsRefused()
    {
        string path = TempFile("tampered.wfd");
        W6400FreeDisciplineService.Export(path, new List<CustomDisciplineRecord> { Discipline("F001", "Original") });
        // Editing the name after export, without a BOM, makes the content differ from the stored
        // hash. The import must throw and leave the list empty.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Original", "Geaendert"), new UTF8Encoding(false));
        var records = new List<CustomDisciplineRecord>();
        Assert.Throws<InvalidDataException>(() => W6400FreeDisciplineService.Import(path, records, false));
        Assert.Empty(records);
    }

    /// <summary>
    /// Writes a semicolon-separated file with 21 header columns, CRLF line ends and a UTF-8 BOM.
    /// Each row passed in must supply the same 21 cells, with the e-mail in the 11th and the
    /// contact check date in the 18th.
    /// </summary>
    private static string ClubCsv(params string[] rows)
    {
        string path = TempFile("vereine.csv");
        var text = new StringBuilder("Vereinsname;Kurzname;Strasse;PLZ;Ort;Bundesland;Verband;Landesverband;Bezirk_Kreis_Landesgruppe;Website;E-Mail;Ansprechpartner;Funktion;Kontakt-E-Mail;Telefon;Weitere_Kontakte;Bevorzugte_Ausgabe;Kontakt_geprueft_am;Vereinskennung;Aliase;Datenquelle\r\n");
        foreach (string row in rows) text.Append(row + "\r\n");
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Initialises the installed role and the multi-user layer on the edition's competition and
    /// shared files. When the competition file is missing, it saves the loaded data once, so the
    /// pair exists before any commit. Returns the data root that the commit uses for its backup.
    /// </summary>
    private static string InitializeData()
    {
        W1703InstalledRole.Initialize();
        W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder), W1703DataSeparation.SharedFile(W400Edition.DataSubfolder));
        // As after the program's first save: the data pair is on disk.
        if (!File.Exists(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder))) W6100MultiUser.SaveAuthoritativeData(W6100MultiUser.LoadAuthoritativeData());
        return W1703DataSeparation.DataRoot(W400Edition.DataSubfolder);
    }

    // J15: two clubs come in through the CSV import, with a verified backup, into the stored data.
    [Fact]
    public void ClubCsvImportCommitsTwoClubsWithBackup()
    {
        string root = InitializeData();
        AppData editor = W6100MultiUser.LoadAuthoritativeData();
        // The random suffix keeps club names unique, because the stored data persists between
        // tests and runs.
        string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        string path = ClubCsv("SV Nord " + suffix + ";SVN;Weg 1;12345;Nordstadt;Hessen;DSB;;;;nord@example.org;;;;;;;12.08.2026;;;Test",
                              "SG Süd " + suffix + ";SGS;;54321;Südstadt;Bayern;BSSB;;;;;;;;;;;;;;Test");
        // The plan is read from one loaded copy and then compared with the separately loaded
        // editor copy. Matching club sections mean nothing changed in between. The summary counts
        // two in its first slot and zero in the other two.
        W2510ClubImportPlan plan = W2510ClubImportPlan.Read(W6100MultiUser.LoadAuthoritativeData(), path);
        Assert.True(plan.ClubSectionsMatch(editor));
        Assert.Equal(string.Format(W2510FormatsText.T("Summary"), 2, 0, 0), W2510ClubImportUi.Summary(plan));

        W2510ClubCommitResult result = W2510ClubCommit.Commit(plan, editor, root, null);
        Assert.True(File.Exists(result.BackupPath));
        AppData stored = W6100MultiUser.LoadAuthoritativeData();
        ClubDirectoryRecord nord = stored.ClubDirectory.Single(x => x.Name == "SV Nord " + suffix);
        Assert.Equal("nord@example.org", nord.Email);
        // The contact check cell, given as day.month.year, becomes LastContactCheck.
        Assert.Equal(new DateTime(2026, 8, 12), nord.LastContactCheck);
        // The imported club also appears as an organisation carrying the federation from its row,
        // and in the Clubs list.
        Assert.Contains(stored.Organizations, x => x.Name == "SG Süd " + suffix && x.Federation == "BSSB");
        Assert.Contains("SG Süd " + suffix, stored.Clubs);
    }

    // A club CSV is refused when the club data changed after its preview was read.
    [Fact]
    public void ClubCsvIsRefusedWhenDataChangedSincePreview()
    {
        string root = InitializeData();
        AppData editor = W6100MultiUser.LoadAuthoritativeData();
        W2510ClubImportPlan plan = W2510ClubImportPlan.Read(W6100MultiUser.LoadAuthoritativeData(), ClubCsv("SV Spät;;;;;;DSB;;;;;;;;;;;;;;"));
        // A club added to the editor after the preview makes the sections differ, so Commit throws
        // the Changed message and the club from the CSV never reaches the stored data.
        editor.ClubDirectory.Add(new ClubDirectoryRecord { Name = "Inzwischen angelegt" });
        Assert.False(plan.ClubSectionsMatch(editor));
        var ex = Assert.Throws<InvalidDataException>(() => W2510ClubCommit.Commit(plan, editor, root, null));
        Assert.Equal(W2510ClubText.T("Changed"), ex.Message);
        Assert.DoesNotContain(W6100MultiUser.LoadAuthoritativeData().ClubDirectory, x => x.Name == "SV Spät");
    }

    // A row without a club name that matches no club is skipped, blank cells keep the stored values.
    [Fact]
    public void ClubCsvRowsWithoutNameAreSkippedAndBlankCellsKeepValues()
    {
        var data = new AppData();
        data.ClubDirectory.Add(new ClubDirectoryRecord { Name = "SV Alt", City = "Altstadt", Email = "alt@example.org" });
        // The first row has no name and only a city, so it is skipped. The second row's lowercase
        // name matches the stored club and sets only the e-mail, so the city stays. BuildCandidate
        // leaves the source data unchanged.
        W2510ClubImportPlan plan = W2510ClubImportPlan.Read(data, ClubCsv(";;;;Irgendwo;;;;;;;;;;;;;;;;", "sv alt;;;;;;;;;;neu@example.org;;;;;;;;;;"));
        AppData candidate = plan.BuildCandidate();
        ClubDirectoryRecord club = Assert.Single(candidate.ClubDirectory);
        Assert.Equal("Altstadt", club.City);
        Assert.Equal("neu@example.org", club.Email);
        Assert.Equal("alt@example.org", data.ClubDirectory[0].Email);
    }

    // J17: the shipped catalogue that 4.2 and 4.5 read is complete; an .sdx that does not verify is refused.
    [Fact]
    public void ShippedCatalogueIsCompleteAndUnverifiedSdxIsRefused()
    {
        // The catalogue ships under KATALOGE next to the test binaries. Every Discipline element
        // must carry non-blank Federation, Code and Name attributes.
        string catalogue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE", "Verbaende-Disziplinen-2026-07-21.xml");
        List<XElement> entries = XDocument.Load(catalogue).Root.Elements("Discipline").ToList();
        Assert.NotEmpty(entries);
        Assert.All(entries, x => Assert.False(string.IsNullOrWhiteSpace((string)x.Attribute("Federation")) || string.IsNullOrWhiteSpace((string)x.Attribute("Code")) || string.IsNullOrWhiteSpace((string)x.Attribute("Name"))));

        string sdx = TempFile("forged.sdx");
        // A hand-written file with the expected header lines, one discipline line and a signature
        // the program never produced. Read must refuse it with InvalidDataException.
        File.WriteAllText(sdx, "FORMAT=" + W2103CatalogExchange.Format + "\nSTAND=2026-07-21\nSIGNATUR_ALGORITHMUS=RSA-SHA256\nDISZIPLIN=DSB|Kurzwaffe|2.10|Luftpistole|10 m|4|10|10.9\nSIGNATUR=" + Convert.ToBase64String(new byte[384]) + "\n", new UTF8Encoding(false));
        Assert.Throws<InvalidDataException>(() => W2103CatalogExchange.Read(sdx));
    }

    // Runs act while a timer answers the dialogs it opens: message boxes are read and closed, other new forms go to
    // onForm; once a message was read, those forms are closed too.
    private static List<string> AnswerDialogs(Action act, Action<Form> onForm)
    {
        var messages = new List<string>();
        using (new ModalDialogs((form, text) =>
        {
            if (IsMessageBox(form))
            {
                // The message box text is collected by joining the box's non-public instance
                // string values with a pipe, so the Contains checks match the message.
                messages.Add(string.Join("|", Strings(form, BindingFlags.Instance | BindingFlags.NonPublic)));
                // Closing through BeginInvoke runs after the callback returns, on the form's own
                // thread; onForm is scheduled the same way.
                form.BeginInvoke(new Action(form.Close));
            }
            else form.BeginInvoke(new Action(() => onForm(form)));
            return true;
        }) { Interval = 50, Takes = f => true, NewOnly = true, EachWindow = true, CloseAfterMessage = true })
            act();
        return messages;
    }

    /// <summary>
    /// Takes the first button whose text matches exactly; First throws when the form has none.
    /// </summary>
    private static void Click(Control root, string text) { Descendants(root).OfType<Button>().First(b => b.Text == text).PerformClick(); }

    // J14: a local organisation without a federation is refused with the program's message; with one it is saved.
    // Deleting an organisation that has sub-organisations is refused.
    [Fact]
    public void MasterDataRefusesOrganisationWithoutFederationAndDeletingParent()
    {
        var data = new AppData();
        // The seeded data must contain an organisation with sub-organisations, because the delete
        // and parent checks below look one up.
        W3DataTools.EnsureW3Data(data);
        int saves = 0;
        using (var form = new W3MasterDataForm(data, () => saves++))
        {
            form.Show();
            string federation = "";
            // Types the name into the first editable text box, sets the organisation type in the
            // first combo, and sets the federation in the second combo only when one is given. It
            // then confirms with Übernehmen.
            Action<Form> fill = editor =>
            {
                ComboBox[] boxes = Descendants(editor).OfType<ComboBox>().ToArray();
                Descendants(editor).OfType<TextBox>().Where(x => !x.ReadOnly).First().Text = "SV Prüfstand";
                boxes[0].SelectedItem = "Verein / lokale Organisation";
                if (federation.Length > 0) boxes[1].SelectedItem = federation;
                Click(editor, "Übernehmen");
            };
            // With no federation, the save is refused with the program's message and no
            // organisation is added.
            List<string> messages = AnswerDialogs(() => Click(form, "3.1.01 Neu"), fill);
            Assert.Contains(messages, x => x.Contains("einen Verband aus dem vorhandenen Bestand zuordnen"));
            Assert.DoesNotContain(data.Organizations, x => x.Name == "SV Prüfstand");

            federation = "DSB";
            // With a federation set, no message appears and the organisation is stored with it.
            Assert.Empty(AnswerDialogs(() => Click(form, "3.1.01 Neu"), fill));
            Assert.Contains(data.Organizations, x => x.Name == "SV Prüfstand" && x.Federation == "DSB");

            OrganizationRecord parent = data.Organizations.First(x => data.Organizations.Any(c => c.ParentId == x.Id));
            DataGridView grid = Descendants(form).OfType<DataGridView>().First();
            // The row is found by the organisation name in column 1, which makes it the current
            // record for the delete button.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == parent.Name).Cells[1];
            messages = AnswerDialogs(() => Click(form, "3.1.03 Löschen"), f => { });
            Assert.Contains(messages, x => x.Contains("Untergliederungen"));
            Assert.Contains(parent, data.Organizations);

            // Its own sub-organisations are not offered as its parent.
            List<string> offered = null;
            AnswerDialogs(() => Click(form, "3.1.02 Bearbeiten"), editor =>
            {
                // The third combo in the editor lists the parent choices, and each item's public
                // Id field is read by reflection. The empty id stands for having no parent.
                offered = Descendants(editor).OfType<ComboBox>().ElementAt(2).Items.Cast<object>().Select(x => (string)x.GetType().GetField("Id").GetValue(x)).ToList();
                Click(editor, "Abbrechen");
            });
            Assert.Contains("", offered);
            Assert.DoesNotContain(offered, id => data.Organizations.Any(x => x.Id == id && x.ParentId == parent.Id));
        }
    }

    // A club without a name is refused with the program's message and nothing is added.
    [Fact]
    public void ClubWithoutNameIsRefused()
    {
        var data = new AppData();
        using (var form = new W31ClubDirectoryForm(data, () => { }, false))
        {
            form.Show();
            // Saving the new-club editor without typing a name must show the program's refusal and
            // leave the directory empty.
            List<string> messages = AnswerDialogs(() => Click(form, "Verein neu"), editor => Click(editor, "Speichern"));
            Assert.Contains(messages, x => x.Contains("Bitte einen Vereinsnamen eingeben."));
            Assert.Empty(data.ClubDirectory);
        }
    }
}
