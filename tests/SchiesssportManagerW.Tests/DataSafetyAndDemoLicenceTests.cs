/*
 * Exercises the data-safety layer and the demo licence through the program's entry points, both
 * public and private. It covers saving from the main window into generation folders, building and
 * reading W/M backup archives, recovering a damaged pair from its generations, legacy restore, K2
 * demo data and the demo-period evaluation. Tests that change the shared licence state wrap their
 * work in WithDemoState, which snapshots the durable clock file and the licence file and puts both
 * back afterwards. Tests that open MainForm stop its sync timer and drain queued notifications in
 * a finally block. Private members are reached through the Get and Call helpers imported from
 * ModalDialogs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// J19 backup and restore, J20 data management, J32 demo licence.
public class DataSafetyAndDemoLicenceTests
{
    /// <summary>
    /// Recomputed on each access from the edition's data subfolder; the generation and licence
    /// tests work under this root, not in a temp folder.
    /// </summary>
    private static string DataRoot { get { return W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder); } }
    /// <summary>
    /// Second copy of the demo state under the product root; WriteDemoState writes the same bytes
    /// here and to the licence file.
    /// </summary>
    private static string DurableClock { get { return Path.Combine(W1703DataSeparation.ProductRoot, "LIZENZ", "demozeit.dat"); } }

    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp path; nothing in these
    /// tests deletes it again.
    /// </summary>
    private static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "datasafety-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // The main window's sync timer outlives the disposed form, and its first start queues a
    // notification for the dashboard; both are cleared so nothing reaches later tests' dialogs.
    private static void StopSync(MainForm form)
    {
        ((System.Windows.Forms.Timer)Get(form, "w6100SyncTimer")).Dispose();
        W6100MultiUser.TakeNotifications();
    }

    // Writes the stored demo state as W1703LicenseManager reads it, into both copies.
    private static void WriteDemoState(string licenseFile, DateTime firstUtc, DateTime lastUtc)
    {
        // Fields are joined by '|': first-use ticks, last-seen ticks, three zero fields, then the
        // edition's licence identity.
        string text = firstUtc.Ticks + "|" + lastUtc.Ticks + "|0|0|0|" + W1703EditionConfig.LicenseIdentity;
        // DPAPI with CurrentUser scope: only the same Windows user can unprotect these bytes, and
        // only with the same entropy bytes.
        byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes("SchiesssportManagerW-W1703-LicenseState-v2"), DataProtectionScope.CurrentUser);
        // The LIZENZ folder may not exist yet; CreateDirectory does nothing when it already does.
        Directory.CreateDirectory(Path.GetDirectoryName(DurableClock));
        File.WriteAllBytes(DurableClock, bytes);
        File.WriteAllBytes(licenseFile, bytes);
    }

    /// <summary>
    /// Runs body, then restores each file byte for byte, or deletes it if it did not exist before.
    /// The restore also runs when an assertion inside body throws.
    /// </summary>
    private static void WithDemoState(string licenseFile, Action body)
    {
        // Snapshots are taken before body runs, so the files written inside body are never kept.
        byte[] durable = File.Exists(DurableClock) ? File.ReadAllBytes(DurableClock) : null;
        byte[] license = File.Exists(licenseFile) ? File.ReadAllBytes(licenseFile) : null;
        try { body(); }
        finally
        {
            if (durable != null) File.WriteAllBytes(DurableClock, durable); else File.Delete(DurableClock);
            if (license != null) File.WriteAllBytes(licenseFile, license); else File.Delete(licenseFile);
        }
    }

    // J19: a save from the main window passes the installation guard and writes a new verified
    // data generation.
    [Fact]
    public void SaveWritesANewDataGeneration()
    {
        W1703InstalledRole.Initialize();
        string generations = Path.Combine(DataRoot, "Generationen");
        using (var form = new MainForm(true))
        {
            try
            {
                // Counts zero when the folder does not exist yet; the later count has no such
                // check, so it needs SaveData to have created the folder.
                int before = Directory.Exists(generations) ? Directory.GetDirectories(generations).Length : 0;
                Call(form, "SaveData");
                Assert.True(Directory.GetDirectories(generations).Length > before);
            }
            finally { StopSync(form); }
        }
    }

    // J19 6.3 / 6.4: the W/M backup reads back to the saved data; a changed archive is refused;
    // a backup whose read-back fails leaves the earlier file as it was.
    [Fact]
    public void BackupRestoresAndRefusesWhatDoesNotVerify()
    {
        var data = new AppData();
        data.Members.Add(new MemberRecord { FirstName = "Erika", LastName = "Sicherung" });
        string folder = TempFolder(), target = Path.Combine(folder, "W-M-Sicherung.zip");
        // The archive is built from the in-memory data together with the files under DataRoot.
        WV2BackupCore.Create(data, DataRoot, target);

        string xml = Path.Combine(folder, "W-Daten.xml");
        // Read returns the entry bytes by name; the XML is written to disk because
        // TryLoadVerifiedFullBackup takes a path.
        File.WriteAllBytes(xml, WV2BackupCore.Read(target)["W-Daten.xml"]);
        AppData restored; string error;
        // The out error text is passed as the assertion message, so a failure shows why the load
        // was refused.
        Assert.True(W6100DataSafety.TryLoadVerifiedFullBackup(xml, out restored, out error), error);
        Assert.Contains(restored.Members, m => m.LastName == "Sicherung");

        string changed = Path.Combine(folder, "changed.zip");
        File.Copy(target, changed);
        // The entry is replaced by the same XML plus a trailing XML comment, so it stays
        // well-formed; the refusal therefore comes from the archive's check, not from XML parsing.
        using (var zip = ZipFile.Open(changed, ZipArchiveMode.Update))
        {
            zip.GetEntry("W-Daten.xml").Delete();
            using (var writer = new StreamWriter(zip.CreateEntry("W-Daten.xml").Open())) writer.Write(File.ReadAllText(xml) + "<!-- geaendert -->");
        }
        Assert.Throws<InvalidDataException>(() => WV2BackupCore.Read(changed));

        // A separate root holds a malformed M-Analyse/Mannschaften.xml, which makes Create fail
        // while building the archive.
        string root = Path.Combine(W1703DataSeparation.ProductRoot, "datasafety-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "M-Analyse"));
        File.WriteAllText(Path.Combine(root, "M-Analyse", "Mannschaften.xml"), "<kaputt");
        // The earlier backup's bytes are kept to prove afterwards that the failed Create left the
        // target unchanged.
        byte[] old = File.ReadAllBytes(target);
        try { Assert.ThrowsAny<Exception>(() => WV2BackupCore.Create(data, root, target)); }
        finally { Directory.Delete(root, true); }
        Assert.Equal(old, File.ReadAllBytes(target));
    }

    // J19: a damaged main file is recovered from the newest verified generation of the pair.
    [Fact]
    public void DamagedPairLoadsFromTheNewestGeneration()
    {
        string folder = TempFolder();
        string competitionFile = Path.Combine(folder, "W-Wettkaempfe.xml"), sharedFile = Path.Combine(folder, "W-Stammdaten.xml");
        var data = new AppData();
        data.Members.Add(new MemberRecord { LastName = "Erste" });
        // Two saves give two generations; only the second has the competition.
        W6100DataSafety.SavePair(data, competitionFile, sharedFile);
        data.Competitions.Add(new CompetitionRecord { Name = "Zweite Generation" });
        W6100DataSafety.SavePair(data, competitionFile, sharedFile);
        // Only the competitions file is damaged; the shared file stays valid.
        File.WriteAllText(competitionFile, "<kaputt");

        // The result holds both the second generation's competition and the member, so the newest
        // generation was used.
        AppData loaded = W6100DataSafety.LoadPair(competitionFile, sharedFile);
        Assert.Contains(loaded.Competitions, c => c.Name == "Zweite Generation");
        Assert.Contains(loaded.Members, m => m.LastName == "Erste");
    }

    // J19 legacy restore: a checked full backup is read, plain W-XML too, a changed one is refused.
    [Fact]
    public void LegacyRestoreReadsCheckedFullBackupAndPlainXml()
    {
        string folder = TempFolder(), full = Path.Combine(folder, "W-Backup.xml");
        var data = new AppData();
        data.Members.Add(new MemberRecord { LastName = "Altbestand" });
        W6100DataSafety.SaveVerifiedFullBackup(data, full);
        // The two nulls are the out slots; after Call the loaded AppData is read back from
        // args[1].
        object[] args = { full, null, null };
        Assert.True((bool)Call(typeof(MainForm), "TryLoadAppData", args));
        Assert.Contains(((AppData)args[1]).Members, m => m.LastName == "Altbestand");

        string plain = Path.Combine(folder, "wettkaempfe.xml");
        // Plain XML without the verification wrapper is accepted as well.
        W1703DataSeparation.SaveAtomic(data, plain);
        args = new object[] { plain, null, null };
        Assert.True((bool)Call(typeof(MainForm), "TryLoadAppData", args));

        // Putting "0" before the stored SHA-256 value makes it disagree with the payload, so the
        // same file is now refused.
        File.WriteAllText(full, File.ReadAllText(full).Replace("<PayloadSha256>", "<PayloadSha256>0"));
        args = new object[] { full, null, null };
        Assert.False((bool)Call(typeof(MainForm), "TryLoadAppData", args));
    }

    // J20 9.5: K2 demo data is created (4 clubs x 6 shooters in one competition), renewed
    // without doubling, and removed without touching real data.
    [Fact]
    public void K2DemoDataIsCreatedRenewedAndRemovedApartFromRealData()
    {
        var data = new AppData();
        data.Clubs.Add("SV Echt");
        data.Members.Add(new MemberRecord { LastName = "Echt", Club = "SV Echt" });
        // Expected counts: 4 clubs, 4 × 6 = 24 members, 1 competition and 24 starts.
        W1713DemoDataResult created = W1713DemoData.CreateOrReplace(data);
        Assert.Equal(new[] { 4, 24, 1, 24 }, new[] { created.Clubs, created.Members, created.Competitions, created.Starts });
        // A second run replaces the demo records instead of adding more: 1 real member + 24 demo
        // members = 25.
        W1713DemoData.CreateOrReplace(data);
        Assert.Equal(25, data.Members.Count);
        Assert.False(W1713DemoData.NeedsSharedCompetitionMigration(data));
        // Every demo start carries GroupId, which is the mark Remove uses to find the demo
        // records.
        Assert.All(data.Competitions.Single().Participants, p => Assert.Equal(W1713DemoData.GroupId, p.DemoGroupId));

        // Remove reports 24 members removed; the real member, its club and an empty competition
        // list remain.
        Assert.Equal(24, W1713DemoData.Remove(data).Members);
        Assert.False(W1713DemoData.Exists(data));
        Assert.Equal("Echt", data.Members.Single().LastName);
        Assert.Equal(new[] { "SV Echt" }, data.Clubs);
        Assert.Empty(data.Competitions);
    }

    // J32: a fresh demo has 45 days; after 45 days, or with the clock set back by more than
    // 12 hours, it is expired; 11 hours back is tolerated.
    [Fact]
    public void DemoRunsFortyFiveDaysAndRefusesClockRollback()
    {
        // The licence file sits in a temp folder, but DurableClock is the shared product path,
        // which is why WithDemoState is needed.
        string licenseFile = Path.Combine(TempFolder(), "lizenz-w1703.dat");
        WithDemoState(licenseFile, delegate
        {
            // With no durable clock and no licence file in the new folder, evaluation sees a first
            // run and grants the full 45 days.
            if (File.Exists(DurableClock)) File.Delete(DurableClock);
            W1703LicenseStatus fresh = W1703LicenseManager.Evaluate(licenseFile);
            Assert.False(fresh.IsExpired);
            Assert.Equal(45, fresh.DaysRemaining);

            DateTime now = DateTime.UtcNow;
            // First use 46 days ago is past the 45-day limit; last seen one hour ago lies in the
            // past, so this is plain expiry and not a rollback.
            WriteDemoState(licenseFile, now.AddDays(-46), now.AddHours(-1));
            W1703LicenseStatus expired = W1703LicenseManager.Evaluate(licenseFile);
            Assert.True(expired.IsExpired);
            Assert.False(expired.ClockRollbackDetected);

            // Last seen 11 hours ahead looks like the clock was set back 11 hours, which is inside
            // the 12-hour tolerance; 13 hours is outside it and also expires the demo.
            WriteDemoState(licenseFile, now.AddDays(-1), now.AddHours(11));
            Assert.False(W1703LicenseManager.Evaluate(licenseFile).IsExpired);
            WriteDemoState(licenseFile, now.AddDays(-1), now.AddHours(13));
            W1703LicenseStatus rolledBack = W1703LicenseManager.Evaluate(licenseFile);
            Assert.True(rolledBack.ClockRollbackDetected && rolledBack.IsExpired);
        });
    }

    // J32: with the demo past 45 days the main window opens read-only: its save writes no
    // generation, and the club import commit is refused as read-only.
    [Fact]
    public void ExpiredDemoRefusesSaves()
    {
        W1703InstalledRole.Initialize();
        // Here the licence file is the one under DataRoot, not a temp copy; WithDemoState restores
        // it afterwards.
        string licenseFile = Path.Combine(DataRoot, "lizenz-w1703.dat"), generations = Path.Combine(DataRoot, "Generationen");
        WithDemoState(licenseFile, delegate
        {
            // First use 50 days ago, so the demo is past its 45 days.
            WriteDemoState(licenseFile, DateTime.UtcNow.AddDays(-50), DateTime.UtcNow.AddHours(-1));
            using (var form = new MainForm(true))
            {
                try
                {
                    int before = Directory.Exists(generations) ? Directory.GetDirectories(generations).Length : 0;
                    Call(form, "SaveData");
                    // The same existence-guarded count is used, so "no folder" and "no new
                    // generation" both pass.
                    Assert.Equal(before, Directory.Exists(generations) ? Directory.GetDirectories(generations).Length : 0);
                }
                finally { StopSync(form); }
            }
            // The expected message is looked up through T, so the check does not depend on the UI
            // language.
            var refused = Assert.Throws<InvalidOperationException>(() => W2510ClubCommit.LoadSnapshot(new AppData(), DataRoot, null));
            Assert.Equal(W2510ClubText.T("ReadOnly"), refused.Message);
        });
    }

    // J32: a hand-made licence file is refused with the code's own message, and the program
    // stays the demo; an activation request file names this installation.
    [Fact]
    public void HandMadeLicenceIsRefusedAndRequestIsWritten()
    {
        string folder = TempFolder(), wliz = Path.Combine(folder, "hand.wliz");
        // Built as key=value lines separated by '\n', using the edition's own customer id.
        File.WriteAllText(wliz, "FORMAT=W-LIZENZ-1\nPRODUKT=W\nKUNDEN_ID=" + W1703EditionConfig.CustomerId + "\nLIZENZ_ID=HANDGEMACHT-0000000001\nAUSGESTELLT_UTC=2026-01-01T00:00:00Z\nZUSAETZLICHE_ARBEITSPLAETZE=4\nSIGNATUR_ALGORITHMUS=RSA-SHA256\nSIGNATUR=" + Convert.ToBase64String(new byte[384]) + "\n");
        W6320ActivationImportResult result = W6320Activation.ImportFile(wliz);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
        W6320LicenseState state; string reason;
        // Calling the parser directly exposes the exact refusal reason.
        Assert.False(W6320ProLicense.TryParseAndVerify(File.ReadAllText(wliz), out state, out reason));
        Assert.Equal("Die Lizenzkennung der W-Freischaltdatei ist ungültig.", reason);
        // After the refused import the program still reports itself as the demo.
        Assert.False(W6320Activation.IsFullVersion);
        Assert.True(W6320DemoOutput.IsDemo);

        var store = new W2000ActivationRequestStore(folder);
        // PrepareRequest returns the pending request; its RequestId names the exported file and
        // selects it for export.
        W2000PendingActivationRequest pending = store.PrepareRequest(new W2000ActivationProfile { OrganizationName = "SV Anfrage" }, "c91a68c4e0a54fb299d887b819cdc701", "2.0.1.2", "A00004", 0, "", true, null, false);
        string request = Path.Combine(folder, "W-" + pending.RequestId + ".lzmreq");
        store.ExportPending(request, pending.RequestId, "c91a68c4e0a54fb299d887b819cdc701", null);
        string text = File.ReadAllText(request);
        // The exported file must begin with its format header line and carry the club name from
        // the profile.
        Assert.StartsWith("FORMAT=W-FREISCHALTANFRAGE-1\n", text);
        Assert.Contains("VEREIN=SV Anfrage\n", text);
    }
}
