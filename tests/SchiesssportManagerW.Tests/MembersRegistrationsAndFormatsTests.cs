/*
 * Drives the main form's member, registration-template and member/ranking export and import
 * features end to end. It calls the form's private methods by name and answers every modal window
 * they open through a scripted responder. Each test builds a fresh host with NewHost and reads the
 * shared AppData afterwards to check what changed. FillTemplate rewrites a written registration
 * workbook in place so it looks as a spreadsheet program would save it. Driver turns each new
 * window into one "title | message | controls" string for the test's responder. All files go to
 * one temp folder, with names made distinct by Unique.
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

// J11-J13: members, Excel registrations and the W file formats.
public class MembersRegistrationsAndFormatsTests
{
    /// <summary>
    /// Created once when the class is first used; every test writes its files here under unique
    /// names, so tests and repeated runs never share a file.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "members-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The installed role is initialized before MainForm is constructed. CreateControl then creates
    /// the form's handle and child controls without showing the form, so its methods can run and
    /// open dialogs.
    /// </summary>
    static MainForm NewHost()
    {
        W1703InstalledRole.Initialize();
        var form = new MainForm(true);
        form.CreateControl();
        return form;
    }

    /// <summary>
    /// Reads the form's private field "data" through reflection; all member and start checks go
    /// through this live object, not a reloaded copy.
    /// </summary>
    static AppData Data(MainForm form) { return (AppData)Get(form, "data"); }

    /// <summary>
    /// Appends the first 8 hex digits of a fresh GUID, e.g. "Muster" becomes "Muster3f2a9c10", so
    /// names never clash with earlier data.
    /// </summary>
    static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

    // J11: 2.3 writes the template for one club, two shooters are filled in, 2.4 reads it back
    // and creates both members with their starts; J12: 2.1 takes those starts into the competition.
    [Fact]
    public void TemplateFilledWithTwoShootersImportsMembersAndStarts()
    {
        string club = Unique("SV Gast "), last = Unique("Muster");
        string template = Path.Combine(Dir, Unique("Teilnehmermeldung_") + ".xlsx");
        using (var form = NewHost())
        {
            // The responder types the new club into the first combo box of the guest-club picker,
            // saves to the template path in the file dialog, and declines or acknowledges anything
            // else.
            using (Driver((f, text) =>
            {
                if (text.Contains("Gastverein auswählen")) { Descendants(f).OfType<ComboBox>().First().Text = club; Press(f, "Übernehmen"); }
                else if (IsFileDialog(f)) ChooseFile(f, template);
                else Press(f, "No", "OK");
            }))
                Call(form, "CreateExcelRegistrationTemplate");
            Assert.True(File.Exists(template));
            // Both starts use the current competition's discipline code, so the later transfer
            // finds them as matching starts.
            string code = ((CompetitionRecord)Get(form, "current")).DisciplineCode;
            // Anna's birth date is given as a plain number, so FillTemplate writes it as a numeric
            // cell, as a spreadsheet program stores dates. Bernd's empty birth date is left out
            // entirely.
            FillTemplate(template, new[] { new[] { "1", "Anna", last, "36526" }, new[] { "2", "Bernd", last, "" } }, new[] { new[] { "1", code }, new[] { "2", code } });

            // Every window text is collected so that a failing count assertion prints the whole
            // dialog trail.
            var seen = new List<string>();
            using (Driver((f, text) =>
            {
                seen.Add(text);
                if (IsFileDialog(f)) ChooseFile(f, template);
                else if (text.Contains("eingelesen werden?")) Press(f, "Yes");
                else if (!Press(f, "No", "OK", "← Zurück")) f.Close();
            }))
                Call(form, "ImportExcelRegistration");
            AppData data = Data(form);
            var members = data.Members.Where(x => x.LastName == last && x.Club == club).ToList();
            // On failure the message lists every dialog seen, separated by "---".
            Assert.True(members.Count == 2, string.Join("\n---\n", seen));
            // The numeric cell must come back converted to the date string the assertion gives,
            // not as the raw number.
            Assert.Equal("01.01.2000", members.Single(x => x.FirstName == "Anna").BirthDate);
            // A start counts only if it points to one of the two new members and carries both the
            // discipline code and the guest club.
            Assert.Equal(2, data.StartRegistrations.Count(x => members.Any(m => m.Id == x.MemberId) && x.DisciplineCode == code && x.GuestClub == club));

            // J12: 2.1 takes the matching starts into the current competition.
            var transferred = new List<string>();
            // Only OK is pressed; any window without one is closed, so no prompt can block the
            // call.
            using (Driver((f, text) => { transferred.Add(text); if (!Press(f, "OK")) f.Close(); }))
                Call(form, "TransferMatchingStartsToCurrentCompetition");
            var current = (CompetitionRecord)Get(form, "current");
            // The check goes through the reread current competition, because the transfer may have
            // replaced the object held earlier.
            Assert.True(current.Participants.Count(x => x.LastName == last && x.Club == club) == 2, string.Join("\n", transferred));
        }
    }

    // 2.4 refuses a form whose shooter has no first name and asks nothing further.
    [Fact]
    public void RegistrationWithoutFirstNameIsRefused()
    {
        string template = Path.Combine(Dir, Unique("Meldung_") + ".xlsx");
        // Writes the template directly through XlsxLite, skipping the export dialogs, because only
        // the import is under test here.
        XlsxLite.WriteRegistrationTemplate(template, "Pokal", new DateTime(2026, 5, 1), "SV Heim", "SV Gast", "V");
        // The first-name cell is empty, so FillTemplate omits it and the reader finds no Vorname
        // value; the Starts sheet gets only its header row.
        FillTemplate(template, new[] { new[] { "1", "", Unique("Ohne") } }, new string[0][]);
        using (var form = NewHost())
        {
            int before = Data(form).Members.Count;
            var seen = new List<string>();
            using (Driver((f, text) =>
            {
                // Text box contents are added to the window text, so the refusal message is found
                // whether it is shown as a label or in a text box.
                seen.Add(text + string.Concat(Descendants(f).OfType<TextBox>().Select(x => x.Text)));
                if (IsFileDialog(f)) ChooseFile(f, template);
                else if (!Press(f, "No", "OK")) f.Close();
            }))
                Call(form, "ImportExcelRegistration");
            Assert.Contains(seen, x => x.Contains("Schützenblatt: Melde-ID, Vorname oder Nachname fehlt."));
            // The confirmation prompt must never appear, showing that the check runs before the
            // user is asked to confirm.
            Assert.DoesNotContain(seen, x => x.Contains("eingelesen werden?"));
            Assert.Equal(before, Data(form).Members.Count);
        }
    }

    // A template written (over an older file) and read back gives its header fields and the rows filled in.
    [Fact]
    public void TemplateReadBackGivesTheSameRows()
    {
        string template = Path.Combine(Dir, Unique("Vorlage_") + ".xlsx");
        // A non-zip file already stands at the path. The writer must replace it completely, or
        // ZipFile.Open in FillTemplate would fail on it.
        File.WriteAllText(template, "an older file of that name is replaced");
        XlsxLite.WriteRegistrationTemplate(template, "Frühjahrspokal", new DateTime(2026, 4, 12), "SV Heim", "SSV Gast", "V1");
        // "12.03.1980" does not parse as an invariant double, so FillTemplate stores it as a
        // shared string; it must come back unchanged as text.
        FillTemplate(template, new[] { new[] { "7", "Jörg", "Weiß", "12.03.1980" } }, new[] { new[] { "7", "2.10" } });
        RegistrationImportFile read = XlsxLite.ReadRegistrationTemplate(template);
        Assert.Equal("Frühjahrspokal", read.CompetitionName);
        Assert.Equal(new DateTime(2026, 4, 12), read.CompetitionDate);
        Assert.Equal("SSV Gast", read.GuestClub);
        // Each read row is a dictionary keyed by column header, so the expected values are looked
        // up header by header in sheet order.
        Assert.Equal(new[] { "7", "Jörg", "Weiß", "12.03.1980" }, new[] { "Melde-ID", "Vorname", "Nachname", "Geburtsdatum" }.Select(x => read.MemberRows.Single()[x]));
        Assert.Equal(new[] { "7", "2.10" }, new[] { "Melde-ID", "Disziplin" }.Select(x => read.StartRows.Single()[x]));
    }

    // J12: an e-mail to two members builds the draft for the mail program; without one (as here)
    // the two BCC addresses go to the clipboard.
    [Fact]
    public void MemberEmailToTwoMembersHandsOverTheirAddresses()
    {
        using (var form = NewHost())
        {
            string last = Unique("Mail");
            // Distinct addresses per run keep the joined clipboard text unambiguous.
            var a = new MemberRecord { FirstName = "A", LastName = last, Email = Unique("a") + "@example.org" };
            var b = new MemberRecord { FirstName = "B", LastName = last, Email = Unique("b") + "@example.org" };
            Data(form).Members.Add(a); Data(form).Members.Add(b);
            var seen = new List<string>();
            using (Driver((f, text) =>
            {
                seen.Add(text);
                if (text.Contains("Mitglieder per E-Mail informieren"))
                {
                    // The click and the close are posted with BeginInvoke, so they run on the
                    // dialog's message loop after the responder has returned. The responder does
                    // not act on the button inside its own call.
                    Button open = Descendants(f).OfType<Button>().First(x => x.Text == "Im E-Mail-Programm öffnen");
                    f.BeginInvoke((MethodInvoker)delegate { open.PerformClick(); f.Close(); });
                }
                else if (!Press(f, "OK")) f.Close();
            }))
                Call(form, "ShowMemberEmailComposer", form, new[] { a.Id, b.Id });
            Assert.Contains(seen, x => x.Contains("Die BCC-Adressen wurden nach Möglichkeit in die Zwischenablage kopiert."));
            // The clipboard must hold the two addresses joined by ";" in the order the ids were
            // passed.
            Assert.Equal(a.Email + ";" + b.Email, Clipboard.GetText());
        }
    }

    // J13: members export to XLSX, PDF, CSV and JSON; the XLSX and CSV files import again without changes.
    [Fact]
    public void MembersExportToFourFormatsAndImportWithoutChanges()
    {
        using (var form = NewHost())
        {
            // The note holds a semicolon and a line break, which a semicolon-separated CSV must
            // quote and restore for the row to import as "Same".
            Data(form).Members.Add(new MemberRecord { FirstName = "Eva", LastName = Unique("Export"), Club = "SV Heim", Phone = "+49 1", Note = "zwei;\nZeilen" });
            var files = new Dictionary<string, string>();
            foreach (string format in new[] { "XLSX", "PDF", "CSV", "JSON" })
            {
                // One file per format with a lowercase extension, e.g. ".xlsx" or ".json".
                files[format] = Path.Combine(Dir, Unique("W-Mitglieder-") + "." + format.ToLowerInvariant());
                // The foreach variable is fresh in each iteration, so each driver's lambda chooses
                // the file of its own format.
                using (Driver((f, text) => { if (IsFileDialog(f)) ChooseFile(f, files[format]); else Press(f, "OK"); }))
                    Call(form, "ExportW2510Data", true, format, form);
                Assert.True(File.Exists(files[format]), format);
            }
            // An XLSX file is a zip archive; finding the first worksheet entry shows that a
            // workbook was written.
            using (var zip = ZipFile.OpenRead(files["XLSX"])) Assert.NotNull(zip.GetEntry("xl/worksheets/sheet1.xml"));
            // The PDF file must end with the "%%EOF" trailer followed by a line feed.
            Assert.EndsWith("%%EOF\n", Encoding.ASCII.GetString(File.ReadAllBytes(files["PDF"])));
            foreach (string format in new[] { "XLSX", "CSV" })
            {
                var statuses = new List<string>();
                using (Driver((f, text) =>
                {
                    // The file dialog is answered and the responder returns at once, so no button
                    // is pressed on it.
                    if (IsFileDialog(f)) { ChooseFile(f, files[format]); return; }
                    // The preview grid is found by its "status" column; every window showing one
                    // adds its statuses to the list.
                    var grid = Descendants(f).OfType<DataGridView>().FirstOrDefault(g => g.Columns.Contains("status"));
                    if (grid != null) statuses.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["status"].Value)));
                    // The first button found among Weiter, Abbrechen and OK is pressed, so the
                    // preview is passed and a later step is cancelled.
                    if (!Press(f, "Weiter", "Abbrechen", "OK")) f.Close();
                }))
                    Assert.False((bool)Call(form, "ImportW2510Members"));
                // Every member in the data, including those from earlier tests, must appear once
                // with the localized "Same" status, so the round trip changed nothing.
                Assert.True(statuses.Count == Data(form).Members.Count && statuses.All(x => x == W2510FormatsText.T("Same")), format + ": " + string.Join(",", statuses));
            }
        }
    }

    // J13: the ranking of the current competition exports to the four formats as well.
    [Fact]
    public void RankingExportsToFourFormats()
    {
        using (var form = NewHost())
        {
            var current = (CompetitionRecord)Get(form, "current");
            // One participant with two series values gives the ranking a row to export.
            current.Participants.Add(new ParticipantResult { StartNumber = "1", FirstName = "Eva", LastName = "Ring", Club = "SV Heim", SeriesValues = new List<decimal> { 95, 97 } });
            foreach (string format in new[] { "XLSX", "PDF", "CSV", "JSON" })
            {
                string file = Path.Combine(Dir, Unique("W-Rangliste-") + "." + format.ToLowerInvariant());
                var seen = new List<string>();
                using (Driver((f, text) => { seen.Add(text); if (IsFileDialog(f)) ChooseFile(f, file); else Press(f, "OK"); }))
                    Call(form, "ExportW2510Data", false, format, form);
                Assert.True(File.Exists(file), format + ": " + string.Join("\n", seen));
            }
        }
    }

    // A CSV import whose first or last name column is not mapped is refused.
    [Fact]
    public void CsvWithoutMappedNameIsRefused()
    {
        string csv = Path.Combine(Dir, Unique("m") + ".csv");
        // The header "Name" is expected not to be recognized as a last-name column, unlike
        // "Vorname".
        File.WriteAllText(csv, "Vorname;Name;Verein\nAnna;Muster;SV\n");
        W2510Table table = W2510FormatsCore.ReadCsv(csv, ';');
        // The mapping pairs field names with column indexes, so Vorname at column 0 maps FirstName
        // to 0 and LastName stays unmapped.
        var mapping = W2510FormatsCore.GuessMapping(table);
        Assert.Equal(0, mapping["FirstName"]);
        Assert.False(mapping.ContainsKey("LastName"));
        // Map must refuse with an InvalidDataException whose message is the localized
        // "NameColumns" text.
        var refused = Assert.Throws<InvalidDataException>(() => W2510FormatsCore.Map(table, mapping));
        Assert.Equal(W2510FormatsText.T("NameColumns"), refused.Message);
    }

    // An import whose data changed between plan and consent stops with "Changed" and applies nothing.
    [Fact]
    public void ImportOfChangedDataStops()
    {
        string last = Unique("Neu");
        string json = Path.Combine(Dir, Unique("m") + ".json");
        // The import file holds one member whose last name exists nowhere else, so any application
        // would be visible.
        File.WriteAllText(json, W2510FormatsCore.MembersJson(new[] { new MemberRecord { FirstName = "Nina", LastName = last } }, "V", false));
        using (var form = NewHost())
        {
            var seen = new List<string>();
            using (Driver((f, text) =>
            {
                seen.Add(text);
                if (IsFileDialog(f)) ChooseFile(f, json);
                else if (text.Contains(W2510FormatsText.T("Consent"))) { Data(form).Members.Add(new MemberRecord { FirstName = "X", LastName = Unique("Y") }); Press(f, "Yes"); }
                else if (!Press(f, "Übernehmen", "OK")) f.Close();
            }))
                Assert.False((bool)Call(form, "ImportW2510Members"));
            Assert.Contains(seen, x => x.Contains(W2510FormatsText.T("Changed")));
            // The new member must not appear, so nothing of the plan was applied after the
            // refusal.
            Assert.DoesNotContain(Data(form).Members, x => x.LastName == last);
        }
    }

    /// <summary>Fills the Schützen and Starts sheets as a spreadsheet program saves them: shared strings, a birth date as a number.</summary>
    static void FillTemplate(string path, string[][] shooters, string[][] starts)
    {
        // SpreadsheetML main namespace for the worksheets and the shared-string table written
        // below.
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // One shared-string table serves both sheets; a string's index is its position, so the
        // Starts sheet's indexes continue after those of the Schützen sheet.
        var strings = new List<string>();
        // Builds one sheet: headers in row 1 as shared strings, data from row 2, each cell
        // referenced by column letter and row number.
        Func<IEnumerable<string[]>, string[], string> rows = (lines, headers) =>
        {
            var text = new StringBuilder("<row r=\"1\">");
            // The column letter is 'A' plus the index, e.g. c = 1 gives "B1"; this works for up to
            // 26 columns.
            for (int c = 0; c < headers.Length; c++) { strings.Add(headers[c]); text.Append("<c r=\"" + (char)('A' + c) + "1\" t=\"s\"><v>" + (strings.Count - 1) + "</v></c>"); }
            text.Append("</row>");
            int r = 2;
            foreach (string[] line in lines)
            {
                text.Append("<row r=\"" + r + "\">");
                for (int c = 0; c < line.Length; c++)
                {
                    // Empty values get no cell at all, as a spreadsheet program leaves blank cells
                    // out.
                    if (line[c] == "") continue;
                    double number;
                    // Only column D (index 3) may become numeric. A value that parses as an
                    // invariant double, e.g. "36526", is written with style 2 and no shared
                    // string; "12.03.1980" fails to parse and stays text.
                    if (c == 3 && double.TryParse(line[c], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)) text.Append("<c r=\"D" + r + "\" s=\"2\"><v>" + line[c] + "</v></c>");
                    else { strings.Add(System.Security.SecurityElement.Escape(line[c])); text.Append("<c r=\"" + (char)('A' + c) + r + "\" t=\"s\"><v>" + (strings.Count - 1) + "</v></c>"); }
                }
                text.Append("</row>");
                r++;
            }
            return "<worksheet xmlns=\"" + ns + "\"><sheetData>" + text + "</sheetData></worksheet>";
        };
        // sheet2 and sheet3 are the entry names this method gives the Schützen and Starts sheets
        // of the written template.
        string members = rows(shooters, new[] { "Melde-ID", "Vorname", "Nachname", "Geburtsdatum" });
        string startSheet = rows(starts, new[] { "Melde-ID", "Disziplin" });
        // Update mode opens the existing template so its other parts stay and only the named
        // entries are replaced.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // Any existing entry is deleted first, because CreateEntry would otherwise add a
            // second entry with the same name. Text is written as UTF-8 without a byte-order mark.
            Action<string, string> put = (name, xml) => { zip.GetEntry(name)?.Delete(); using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml); };
            put("xl/worksheets/sheet2.xml", members);
            put("xl/worksheets/sheet3.xml", startSheet);
            put("xl/sharedStrings.xml", "<sst xmlns=\"" + ns + "\">" + string.Concat(strings.Select(s => "<si><t>" + s + "</t></si>")) + "</sst>");
            // Reads a whole entry as text; it is used only on entries the template already
            // contains.
            Func<string, string> read = name => { using (var r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd(); };
            // The shared-string part is registered in the content types and in the workbook
            // relationships, so a reader that follows the package structure can find it.
            string types = read("[Content_Types].xml"), rels = read("xl/_rels/workbook.xml.rels");
            put("[Content_Types].xml", types.Replace("</Types>", "<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\" /></Types>"));
            put("xl/_rels/workbook.xml.rels", rels.Replace("</Relationships>", "<Relationship Id=\"rIdS\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"sharedStrings.xml\" /></Relationships>"));
        }
    }

    /// <summary>Hands each new modal window, with its title, message and control texts, to respond.</summary>
    static ModalDialogs Driver(Action<Form, string> respond)
    {
        // The responder always reports the window as handled, so ModalDialogs relies on the test's
        // own button presses and closes.
        return new ModalDialogs((f, text) => { respond(f, text); return true; })
        {
            // EachWindow hands every new modal window to the responder. Describe builds the text
            // it receives, e.g. "Frage | message | Yes / No", so one Contains check matches the
            // title, the message or a control text.
            EachWindow = true,
            Describe = f => f.Text + " | " + (MessageText(f) ?? "") + " | " + string.Join(" / ", Descendants(f).Select(c => c.Text).Where(x => !string.IsNullOrEmpty(x)))
        };
    }
}
