/*
 * Exercises the invitation and starter-report exchange end to end by calling MainForm's actions by
 * name and answering each modal dialog with a callback that clicks the expected button or enters a
 * file path. A host form runs a campaign that writes PDFs, .wsx packages and a report. A second
 * form, pointed at its own empty folder, acts as the guest club: it reads an invitation and writes
 * a submission that the host then reads back. The two forms share nothing in memory. Everything
 * passes through files: packages, the exchange store in each data folder and the campaign's output
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

public class InvitationAndStarterExchangeTests
{
    /// <summary>
    /// Reads the form's members by their string names through ModalDialogs.Get, so renaming data or
    /// dataDirectory in MainForm breaks these tests only when they run, not when they compile.
    /// </summary>
    private static AppData Data(MainForm form) { return (AppData)Get(form, "data"); }
    private static string Folder(MainForm form) { return (string)Get(form, "dataDirectory"); }

    private static string TempFolder()
    {
        // The GUID in the folder name keeps repeated or parallel runs from sharing a folder.
        string folder = Path.Combine(Path.GetTempPath(), "invitations-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A MainForm whose data folder is a fresh one, as on another club's computer.</summary>
    private static MainForm OtherClub(string clubName)
    {
        var form = new MainForm();
        // Replacing the data folder after construction sends this form's saves and exchange store
        // to an empty folder, apart from the host form's folder.
        Set(form, "dataDirectory", TempFolder());
        Data(form).Settings.DefaultHostClub = clubName;
        // Another installation: the sync tick of this shared process would pull the host's saves in.
        ((Timer)Get(form, "w6100SyncTimer")).Stop();
        return form;
    }

    /// <summary>Message boxes get Yes or else OK; a file dialog gets the path typed in.</summary>
    private static bool Standard(Form form, string path)
    {
        // Order matters. Yes is tried before OK so confirmations are accepted, and the file branch
        // runs only when a path is given, so with null a dialog that has neither button gets
        // false.
        return Click(form, "Yes") || Click(form, "OK") || path != null && ChooseFile(form, path);
    }

    private static string Logo()
    {
        // Builds a 24×12 image filled with one colour and returns it as PNG bytes in Base64, the
        // form ClubDirectoryRecord.LogoDataBase64 holds.
        using (var bitmap = new Bitmap(24, 12))
        using (var stream = new MemoryStream())
        {
            // The Graphics is disposed before Save so the fill is finished before the image is
            // encoded.
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.DarkGreen);
            bitmap.Save(stream, ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
    }

    private static InvitationCampaignRecord Campaign(string host, params string[] clubs)
    {
        // The competition is 30 days ahead and the deadline was yesterday. A six-character GUID
        // fragment keeps campaign names from different tests apart, and {Verein} is expected to
        // become each recipient's club name in the PDF text.
        var campaign = new InvitationCampaignRecord { CompetitionId = Guid.NewGuid().ToString("N"), CompetitionName = "Pokal " + Guid.NewGuid().ToString("N").Substring(0, 6), CompetitionDate = DateTime.Today.AddDays(30), Deadline = DateTime.Today.AddDays(-1), HostClub = host, DisciplinesText = "1.10 Luftgewehr", Subject = "Einladung", InvitationText = "Liebe Schützen des {Verein}", OutputMode = "PDF", CreateWsxPackages = true };
        // Each recipient gets its own ClubId, so two clubs never share an identity.
        foreach (string club in clubs) campaign.Recipients.Add(new InvitationRecipientRecord { ClubId = Guid.NewGuid().ToString("N"), ClubName = club, Email = "info@example.org" });
        return campaign;
    }

    // J23: a campaign for two clubs writes two invitation PDFs with the host logo, two .wsx packages and the
    // report; a reminder PDF follows, and archiving moves the output folder into Archivierte-Einladungen.
    [Fact]
    public void CampaignWritesInvitationsReminderAndArchives()
    {
        using (MainForm form = new MainForm())
        using (ModalDialogs dialogs = new ModalDialogs((f, text) => Click(f, "Nach dieser Vorschau ausführen") || Standard(f, null)))
        {
            string host = "SV Gastgeber " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The host club is registered under the campaign's HostClub name with the logo, so the
            // invitation PDFs can carry it.
            Data(form).ClubDirectory.Add(new ClubDirectoryRecord { Id = Guid.NewGuid().ToString("N"), Name = host, Active = true, LogoDataBase64 = Logo() });
            InvitationCampaignRecord campaign = Campaign(host, "SV Nord", "SV Süd");
            Call(form, "ExecuteW2007Campaign", campaign);
            Assert.Contains(campaign, Data(form).InvitationCampaigns);
            foreach (InvitationRecipientRecord recipient in campaign.Recipients)
            {
                Assert.Equal("Einladung erstellt", recipient.DispatchStatus);
                // Decodes the PDF bytes as Windows-1252 so the header, the filter name and the "ü"
                // in the letter text can be matched as plain strings.
                string pdf = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(recipient.PdfPath));
                Assert.StartsWith("%PDF-1.", pdf);
                // /DCTDecode is the PDF filter for JPEG data, so the PNG logo is expected to be
                // embedded as a JPEG-compressed image.
                Assert.Contains("/DCTDecode", pdf);
                Assert.Contains("Liebe Schützen des " + recipient.ClubName, pdf);
                // The .wsx package must load and carry the campaign's competition id.
                Assert.Equal(campaign.CompetitionId, W1800Storage.LoadStarterPackage(recipient.WsxPath).CompetitionId);
            }
            Assert.True(File.Exists(campaign.InternalReportPath));

            // Only the first recipient is reminded, so exactly one Erinnerung PDF is expected.
            Call(form, "SendW2007Reminders", campaign, campaign.Recipients.Take(1).ToList());
            Assert.Equal("Erinnerung erstellt", campaign.Recipients[0].ReminderStatus);
            Assert.Single(Directory.GetFiles(campaign.OutputFolder, "Erinnerung-*.pdf"));

            // The folder path is kept beforehand because archiving changes campaign.OutputFolder.
            string output = campaign.OutputFolder;
            Assert.True((bool)Call(form, "ArchiveW2007Campaign", campaign), string.Join("\n", dialogs.Seen));
            Assert.False(Directory.Exists(output));
            Assert.StartsWith(Path.Combine(Folder(form), "Archivierte-Einladungen"), campaign.OutputFolder);
            // Six files: two invitation PDFs, two .wsx packages, the internal report and the one
            // reminder.
            Assert.Equal(6, Directory.GetFiles(campaign.OutputFolder).Length);
            Assert.DoesNotContain(campaign, Data(form).InvitationCampaigns);
        }
    }

    // J24: a guest club reads the .wsx invitation, reports two shooters back, and the host reads the
    // submission, which marks the club in the campaign.
    [Fact]
    public void GuestReportsTwoShootersAndHostReadsTheSubmission()
    {
        // The submission is written to its own temporary folder, apart from both clubs' data
        // folders.
        string submission = Path.Combine(TempFolder(), "W-Startermeldung.wsx");
        using (MainForm host = new MainForm())
        using (MainForm guest = OtherClub("SV Gast"))
        {
            InvitationCampaignRecord campaign = Campaign("SV Gastgeber", "SV Gast");
            using (new ModalDialogs((f, text) => Standard(f, null))) Call(host, "ExecuteW2007Campaign", campaign);
            var shooters = new[] { new MemberRecord { Id = Guid.NewGuid().ToString("N"), FirstName = "Anna", LastName = "Amsel", Club = "SV Gast" }, new MemberRecord { Id = Guid.NewGuid().ToString("N"), FirstName = "Ben", LastName = "Buchfink", Club = "SV Gast" } };
            // The two shooters are added to the guest's members so they appear as selectable rows
            // when the submission is created.
            Data(guest).Members.AddRange(shooters);

            // The guest reads the .wsx written for its recipient entry by the host's campaign.
            using (new ModalDialogs((f, text) => Standard(f, campaign.Recipients[0].WsxPath))) Call(guest, "ImportW1800InvitationPackages");
            using (new ModalDialogs((f, text) =>
            {
                // The first form with a grid is the shooter selection. Any other form, such as the
                // save dialog, gets the submission path.
                DataGridView grid = Descendants(f).OfType<DataGridView>().FirstOrDefault();
                if (grid == null) return Standard(f, submission);
                // Ticks exactly the rows whose Tag is one of the two MemberRecords, comparing by
                // reference.
                foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = shooters.Contains(row.Tag);
                return Click(f, "Startermeldung erstellen");
            })) Call(guest, "CreateW1800SubmissionPackage");
            W1800StarterPackage sent = W1800Storage.LoadStarterPackage(submission);
            // The names are sorted before comparing because the package's entry order is not
            // checked.
            Assert.Equal(new[] { "Amsel", "Buchfink" }, sent.Entries.Select(x => x.LastName).OrderBy(x => x).ToArray());
            Assert.Contains(W1800Storage.LoadExchangeStore(Folder(guest)).Audit, x => x.Action == "Startermeldung erstellt" && x.NewRecords == 2);

            using (new ModalDialogs((f, text) => Standard(f, submission))) Call(host, "ImportW1800SubmissionPackages");
            // The campaign object itself is checked, because running it added this same instance
            // to the host's data.
            Assert.Equal("Starterliste eingegangen", campaign.Recipients[0].ResponseStatus);
            Assert.Contains(W1800Storage.LoadExchangeStore(Folder(host)).Audit, x => x.Action == "Startermeldung eingelesen" && x.PackageId == sent.PackageId && x.NewRecords == 2);
        }
    }

    // Reading invitations: a changed package fails its SHA-256 and is refused; an older revision does not
    // replace the newer one that is stored.
    [Fact]
    public void InvitationImportRefusesChangedAndOlderPackages()
    {
        string folder = TempFolder();
        // Saved first with revision 2, and later saved again as revision 1 from the same object.
        var invitation = new W1800StarterPackage { PackageType = "Invitation", CompetitionId = Guid.NewGuid().ToString("N"), CompetitionName = "Kreispokal", GuestClubName = "SV Gast", Revision = 2, AllowedDisciplines = { "LG" }, AllowedClasses = { "Offen" }, AllowedStarts = { "Start 1" } };
        string second = Path.Combine(folder, "R2.wsx"), first = Path.Combine(folder, "R1.wsx"), changed = Path.Combine(folder, "changed.wsx");
        W1800Storage.SaveStarterPackage(second, invitation);
        invitation.Revision = 1;
        W1800Storage.SaveStarterPackage(first, invitation);
        // Changes one letter in a copy of the revision 2 file without updating its checksum, so
        // loading it throws with SHA-256 in the message.
        File.WriteAllText(changed, File.ReadAllText(second).Replace("Kreispokal", "Kreisp0kal"));
        Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(changed)).Message);

        using (MainForm guest = OtherClub("SV Gast"))
        {
            // Order is newest, older, then changed. The older revision must not replace the stored
            // revision 2, and the changed file must be refused.
            foreach (string path in new[] { second, first, changed })
                using (new ModalDialogs((f, text) => Standard(f, path))) Call(guest, "ImportW1800InvitationPackages");
            W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(Folder(guest));
            Assert.Equal(2, Assert.Single(store.Invitations).Revision);
            // Only revision 2 counts as read, so a single "Einladung eingelesen" audit entry is
            // expected.
            Assert.Single(store.Audit, x => x.Action == "Einladung eingelesen");
            Assert.Contains(store.Audit, x => x.Action == "Einladung abgelehnt" && x.Details.Contains("SHA-256"));
        }
    }

    // A submission without a chosen shooter and a campaign without a club are refused with the program's messages.
    [Fact]
    public void SubmissionWithoutShooterAndCampaignWithoutClubAreRefused()
    {
        using (MainForm guest = OtherClub("SV Gast"))
        {
            // The exchange store is seeded directly with an invitation, so the guest has something
            // to report on without running a host campaign.
            var store = new W1800ExchangeStoreData();
            store.Invitations.Add(new W1800StarterPackage { PackageId = "p1", PackageType = "Invitation", CompetitionId = "c1", CompetitionName = "Pokal", Revision = 1, AllowedDisciplines = { "LG" }, AllowedClasses = { "Offen" }, AllowedStarts = { "Start 1" } });
            W1800Storage.SaveExchangeStore(Folder(guest), store);
            Data(guest).Members.Add(new MemberRecord { Id = "m1", FirstName = "Anna", LastName = "Amsel" });
            using (ModalDialogs dialogs = new ModalDialogs((f, text) =>
            {
                // BeginInvoke runs the click and the close after the handler has returned. No row
                // is ticked, so the click must produce the no-shooter warning.
                if (Descendants(f).OfType<DataGridView>().Any()) { f.BeginInvoke(new Action(() => { Descendants(f).OfType<Button>().First(b => b.Text == "Startermeldung erstellen").PerformClick(); f.Close(); })); return true; }
                return Standard(f, null);
            }))
            {
                Call(guest, "CreateW1800SubmissionPackage");
                Assert.Contains(dialogs.Seen, x => x.Contains("Es wurde kein Schütze ausgewählt."));
            }
            // After the refused attempt, no submission is stored.
            Assert.Empty(W1800Storage.LoadExchangeStore(Folder(guest)).Submissions);

            using (ModalDialogs dialogs = new ModalDialogs((f, text) =>
            {
                // The form titled with 8.1 is the invitation wizard. It is submitted with no
                // competition or club chosen, which must produce the warning.
                if (f.Text.StartsWith("8.1")) { f.BeginInvoke(new Action(() => { Descendants(f).OfType<Button>().First(b => b.Text == "Einladungen jetzt erstellen").PerformClick(); f.Close(); })); return true; }
                return Standard(f, null);
            }))
            {
                // The count is taken beforehand to prove that the refused wizard adds no campaign.
                int campaigns = Data(guest).InvitationCampaigns.Count;
                Call(guest, "ShowW2007InvitationWizard");
                Assert.Contains(dialogs.Seen, x => x.Contains("Bitte einen Wettkampf und mindestens einen Verein auswählen."));
                Assert.Equal(campaigns, Data(guest).InvitationCampaigns.Count);
            }
        }
    }
}
