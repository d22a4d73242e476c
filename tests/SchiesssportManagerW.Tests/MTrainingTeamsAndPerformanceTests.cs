/*
 * Tests three areas. The first is how mobile training sessions are received: a store and a
 * loopback server, with a phone that pairs and then sends sessions. The second is how teams are
 * drafted from performance rows and handed over as start registrations. The third is the WinForms
 * dialogs and the period arithmetic behind personal development. Data comes either from the JSON
 * file copied next to the test assembly or from TeamData. Each dialog test creates MainForm(true)
 * and installs a ModalDialogs answerer before opening the dialog. Afterwards it disposes the
 * form's private w6100SyncTimer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using SchiesssportManagerW;
using SchiesssportManagerW.Stubs;
using Xunit;

public class MTrainingTeamsAndPerformanceTests
{
    /// <summary>
    /// Reads data/m-trainings.json beside the test assembly on every call. Each caller therefore
    /// gets fresh dictionaries, and the edits made in the refusal test stay local to it.
    /// </summary>
    private static List<Dictionary<string, object>> Trainings()
    {
        string file = Path.Combine(Path.GetDirectoryName(typeof(MTrainingTeamsAndPerformanceTests).Assembly.Location), "data", "m-trainings.json");
        // The casts throw if the JSON top level is not an array or if an element is not an object.
        return ((object[])TrainingSyncCrypto.Json().DeserializeObject(File.ReadAllText(file))).Cast<Dictionary<string, object>>().ToList();
    }

    private static string TempRoot()
    {
        // Each call makes its own directory under the temp path, so stores and team files from
        // different tests never share files.
        string root = Path.Combine(Path.GetTempPath(), "mtraining-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    // J28: receiving released, an invitation for a member, the phone pairs and sends three
    // sessions that land in the journal and are merged into the M data.
    [Fact]
    public void PhonePairsAndItsSessionsReachTheMData()
    {
        MemberRecord member = new MemberRecord { FirstName = "Anna", LastName = "Ziel", Active = true };
        AppData data = new AppData();
        data.Members.Add(member);
        // Both byte-array delegates return an unchanged copy of their input.
        using (WPMTrainingStore store = new WPMTrainingStore(TempRoot(), "SV Test", b => (byte[])b.Clone(), b => (byte[])b.Clone()))
        {
            store.Start();
            // Port 0 lets the operating system choose a free port, which is then read back through
            // BoundPort to build the invitation URL.
            using (WPMTrainingServer server = new WPMTrainingServer(store, IPAddress.Loopback, 0, true, 0))
            {
                MPhone phone = new MPhone();
                Assert.Equal("paired", phone.Pair(store.CreateInvitation("http://127.0.0.1:" + server.BoundPort, member), "Test", "shooter-1", "Anna Ziel")["status"]);
                Dictionary<string, object> reply = phone.Send(Trainings());
                Assert.Equal("committed", reply["status"]);
            }
            // Merging into the M data happens after the server is disposed but while the store is
            // still open.
            store.ApplyAnalysis(data);
        }
        // Counts only sessions linked both to this member and to a pairing device.
        Assert.Equal(3, data.MobileSessions.Count(x => x.MemberId == member.Id && x.TrainingSyncDeviceId != null));
        Assert.Equal(3, data.MobileSessions.Count(WV2AnalysisCore.Active));
    }

    // J28 through the 5.8 dialog: the member list shows the names, and the club name typed into
    // "Verein" is stored before the invitation, which carries it.
    [Fact]
    public void ReceptionDialogListsNamesAndInvitesWithTheTypedClub()
    {
        // Runs before the form is constructed.
        W1703InstalledRole.Initialize();
        using (var form = new MainForm(true))
        {
            MemberRecord member = new MemberRecord { FirstName = "Anna", LastName = "Dialog", Active = true };
            ((AppData)ModalDialogs.Get(form, "data")).Members.Add(member);
            // A null in shown marks the first time the dialog is handed to the answerer.
            string shown = null, invitation = "";
            // The answerer gets the topmost modal window at each tick. PastAnswered skips windows
            // it has already marked done. Returning false keeps the dialog open for the next tick.
            using (new ModalDialogs((f, text) =>
            {
                // Message boxes raised on the way, for example after inviting, are confirmed with
                // OK.
                if (ModalDialogs.IsMessageBox(f)) return ModalDialogs.Press(f, "OK");
                List<ComboBox> combos = ModalDialogs.Descendants(f).OfType<ComboBox>().ToList();
                List<TextBox> texts = ModalDialogs.Descendants(f).OfType<TextBox>().ToList();
                if (shown == null)
                {
                    // Records the display text the member list uses for the member, then selects
                    // that member.
                    shown = combos[1].GetItemText(member);
                    combos[1].SelectedItem = member;
                    texts[0].Text = "SG Teststand Nord";
                    // The server address is added to the first combo box and selected, so the
                    // invitation has an address to use.
                    combos[0].Items.Add("http://127.0.0.1:52110"); combos[0].SelectedIndex = 0;
                    Button invite = ModalDialogs.Descendants(f).OfType<Button>().First();
                    // The invite button is forced to enabled so the click happens whatever state
                    // the dialog left it in.
                    invite.Enabled = true; invite.PerformClick();
                    return false;
                }
                // On later ticks the second text box is polled. The dialog is closed and marked
                // done only once an invitation has appeared.
                invitation = texts[1].Text;
                if (invitation.Length > 0) f.Close();
                return invitation.Length > 0;
            }) { PastAnswered = true })
                form.ShowWPMTrainingSync();
            ((Timer)ModalDialogs.Get(form, "w6100SyncTimer")).Dispose();
            W6100MultiUser.TakeNotifications();
            Assert.Equal("Anna Dialog", shown);
            // The invitation is JSON text, so the typed club name must appear under clubName.
            Assert.Contains("\"clubName\":\"SG Teststand Nord\"", invitation);
        }
    }

    // Commit rules: a session committed twice is stored once; a conflicting revision, a demo
    // session and a revoked device are refused.
    [Fact]
    public void ReceptionRefusesDuplicatesConflictsDemoDataAndRevokedDevices()
    {
        MemberRecord member = new MemberRecord { FirstName = "Ben", LastName = "Ziel", Active = true };
        using (WPMTrainingStore store = new WPMTrainingStore(TempRoot(), "SV Test", b => (byte[])b.Clone(), b => (byte[])b.Clone()))
        {
            store.Start();
            using (WPMTrainingServer server = new WPMTrainingServer(store, IPAddress.Loopback, 0, true, 0))
            {
                MPhone phone = new MPhone();
                phone.Pair(store.CreateInvitation("http://127.0.0.1:" + server.BoundPort, member), "Test", "shooter-2", "");
                List<Dictionary<string, object>> trainings = Trainings();
                // The same first session is sent twice. The second receipt must be "duplicate",
                // and the store still holds one session.
                phone.Send(trainings.Take(1));
                Dictionary<string, object> again = phone.Send(trainings.Take(1));
                Assert.Equal("duplicate", ((Dictionary<string, object>)((object[])again["receipts"])[0])["status"]);
                Assert.Equal(1, store.CurrentCount);

                // Changing the total of that already committed session makes a third send a
                // revision conflict rather than a duplicate.
                trainings[0]["Total"] = 399;
                Assert.Equal("revision-conflict", phone.Send(trainings.Take(1))["code"]);

                // Replaces the second session's snapshot with a demo-flagged one, which is refused
                // with a German error text.
                trainings[1]["SessionSnapshot"] = TrainingSyncCrypto.Object("type", "training", "isDemo", true);
                Assert.Equal("Demodaten werden nicht übertragen.", phone.Send(trainings.Skip(1).Take(1))["error"]);

                // After revocation, the remaining sessions are refused as unauthorized. Only the
                // first session stays stored, because the demo session was refused too.
                store.Revoke(phone.DeviceId);
                Assert.Equal("unauthorized", phone.Send(trainings.Skip(2))["code"]);
                Assert.Equal(1, store.CurrentCount);
            }
        }
    }

    /// <summary>
    /// Builds three members with two 40-shot, 400-maximum training sessions each, in the target's
    /// discipline, weapon and distance. Totals run upward across members: Erste 370 and 371, Zweite
    /// 372 and 373, Dritte 374 and 375.
    /// </summary>
    private static AppData TeamData(out CompetitionRecord target)
    {
        AppData data = new AppData();
        target = new CompetitionRecord { Id = Guid.NewGuid().ToString("N"), Name = "Pokal", DisciplineCode = "1.10", WeaponType = "Luftgewehr", Distance = "10 m" };
        data.Competitions.Add(target);
        // The post-increment in the loop gives each session the next total, starting at 370.
        decimal total = 370;
        foreach (string name in new[] { "Erste", "Zweite", "Dritte" })
        {
            MemberRecord member = new MemberRecord { FirstName = "Anna", LastName = name, Active = true };
            data.Members.Add(member);
            foreach (string date in new[] { "2026-10-01", "2026-10-15" })
                data.MobileSessions.Add(new MobileSessionRecord { Id = Guid.NewGuid().ToString("N"), MemberId = member.Id, Type = "training", Date = date, DisciplineCode = "1.10", WeaponType = "Luftgewehr", Distance = "10 m", ScoreUnit = "Ringe", ScoreDirection = "higher", ShotCount = 40, MaxScore = 400, Total = total++ });
        }
        return data;
    }

    // J29: the best two of one profile are drafted, saved to Mannschaften.xml and handed over:
    // their start registrations appear in the target competition under the team's name.
    [Fact]
    public void BestTeamOfTwoIsDraftedSavedAndHandedOver()
    {
        CompetitionRecord target;
        AppData data = TeamData(out target);
        // September to December 2026 covers all six sessions.
        List<WV2PerformanceRow> rows = WV2AnalysisCore.BuildRows(new WV2AnalysisSelection { From = new DateTime(2026, 9, 1), To = new DateTime(2026, 12, 31) }, data);
        List<string> best = WV2AnalysisCore.SelectBestTeamRows(rows, 2);
        // The best two in order are Dritte, then Zweite, matching their higher totals.
        Assert.Equal(new[] { data.Members[2].Id, data.Members[1].Id }, best);
        WV2TeamStore store = new WV2TeamStore();
        WV2TeamDraft draft = WV2AnalysisCore.SaveDraft(store, null, "Mannschaft 1", 2, rows.Where(x => best.Contains(x.MemberId)).ToList(), target);
        string root = TempRoot();
        // The team store is written under a fresh root and read back, and exactly one draft must
        // come back.
        WV2AnalysisCore.SaveTeams(root, store);
        Assert.Single(WV2AnalysisCore.LoadTeams(root).Drafts);
        // Counted scores and rule are set before handing over. Without counted scores, Handoff
        // throws (see the refusal test).
        draft.CountedScores = 2; draft.RuleDescription = "Summe";
        // Handoff returns the number of registrations it created: one per team member.
        Assert.Equal(2, WV2AnalysisCore.Handoff(data, draft));
        // Both sides are sorted, because only the set of registered members matters, not their
        // order.
        Assert.Equal(best.OrderBy(x => x), data.StartRegistrations.Where(x => x.CompetitionId == target.Id && x.Team == "Mannschaft 1").Select(x => x.MemberId).OrderBy(x => x));
    }

    // 5.5 "Beste passende auswählen" ticks exactly the best members: a row ticked before is cleared,
    // and members with fewer sessions than the team size still count.
    [Fact]
    public void BestSelectionInTheTeamPageTicksExactlyTheBestMembers()
    {
        CompetitionRecord target;
        AppData data = TeamData(out target);
        List<string> ofTwo = null, ofThree = null;
        using (var form = new MainForm(true))
        {
            // Injects the prepared data into the form's private field, replacing whatever the form
            // loaded.
            ModalDialogs.Set(form, "data", data);
            using (new ModalDialogs((f, text) =>
            {
                if (ModalDialogs.IsMessageBox(f)) return ModalDialogs.Press(f, "OK");
                DataGridView grid = ModalDialogs.Descendants(f).OfType<DataGridView>().First();
                // The team size spinner is the first NumericUpDown not named WPTeamCountedScores.
                NumericUpDown size = ModalDialogs.Descendants(f).OfType<NumericUpDown>().First(n => n.Name != "WPTeamCountedScores");
                Button best = ModalDialogs.Descendants(f).OfType<Button>().First(b => b.Text == "Beste passende auswählen");
                // Collects the sorted member ids of rows whose Selected cell holds true, with the
                // member id taken from the row's Tag.
                Func<List<string>> ticked = () => grid.Rows.Cast<DataGridViewRow>().Where(r => true.Equals(r.Cells["Selected"].Value)).Select(r => ((WV2PerformanceRow)r.Tag).MemberId).OrderBy(x => x).ToList();
                // Erste, the weakest member, is ticked first so the test can check that the best
                // selection clears it.
                grid.Rows.Cast<DataGridViewRow>().First(r => ((WV2PerformanceRow)r.Tag).MemberId == data.Members[0].Id).Cells["Selected"].Value = true;
                // The clicks are queued with BeginInvoke so they run after the answerer returns
                // true and the dialog is marked done.
                f.BeginInvoke(new Action(() =>
                {
                    size.Value = 2; best.PerformClick(); ofTwo = ticked();
                    size.Value = 3; best.PerformClick(); ofThree = ticked();
                    f.Close();
                }));
                return true;
            }))
                ModalDialogs.Call(form, "ShowWV2Analysis", "teams");
            ((Timer)ModalDialogs.Get(form, "w6100SyncTimer")).Dispose();
        }
        // With size 2, only Zweite and Dritte remain ticked. With size 3, every member is ticked.
        Assert.Equal(new[] { data.Members[1].Id, data.Members[2].Id }.OrderBy(x => x), ofTwo);
        Assert.Equal(data.Members.Select(x => x.Id).OrderBy(x => x), ofThree);
    }

    // A team without its size and counted scores set is refused and nothing is registered.
    [Fact]
    public void TeamWithoutSizeAndCountedScoresIsRefused()
    {
        CompetitionRecord target;
        AppData data = TeamData(out target);
        List<WV2PerformanceRow> rows = WV2AnalysisCore.BuildRows(new WV2AnalysisSelection { From = new DateTime(2026, 9, 1), To = new DateTime(2026, 12, 31) }, data);
        // The draft has size 2 but no counted scores set, so Handoff must throw before anything is
        // registered.
        WV2TeamDraft draft = WV2AnalysisCore.SaveDraft(new WV2TeamStore(), null, "Mannschaft 2", 2, rows.Take(2).ToList(), target);
        draft.RuleDescription = "Summe";
        Assert.Throws<InvalidOperationException>(() => WV2AnalysisCore.Handoff(data, draft));
        Assert.Empty(data.StartRegistrations);
    }

    // J30: the personal development takes the member's sessions of the chosen type and period.
    [Fact]
    public void PersonalDevelopmentTakesTheMembersSessionsOfTypeAndPeriod()
    {
        CompetitionRecord target;
        AppData data = TeamData(out target);
        // Erste's second session (15 October, total 371) becomes a competition.
        data.MobileSessions[1].Type = "wettkampf";
        // Only the 1 October training is inside 1 to 14 October: 370 / 400 = 92.5 percent.
        List<W1101PerformanceSample> samples = W1101Performance.Build(data, data.Members[0].Id, new DateTime(2026, 10, 1), new DateTime(2026, 10, 14), "training");
        Assert.Single(samples);
        Assert.Equal(92.5m, samples[0].Percent);
        // An empty type takes both sessions in the wider period, whatever their type.
        Assert.Equal(2, W1101Performance.Build(data, data.Members[0].Id, new DateTime(2026, 9, 1), new DateTime(2026, 10, 31), "").Count);
    }

    // 5.7 team proposal: a shooter with sessions of two shot counts in the discipline takes one place.
    [Fact]
    public void TeamProposalGivesEachShooterOnePlace()
    {
        CompetitionRecord target;
        AppData data = TeamData(out target);
        // Dritte gets two 60-shot sessions as well (560 / 600). The proposal must still list
        // Dritte only once.
        foreach (string date in new[] { "2026-10-02", "2026-10-16" })
            data.MobileSessions.Add(new MobileSessionRecord { Id = Guid.NewGuid().ToString("N"), MemberId = data.Members[2].Id, Type = "training", Date = date, DisciplineCode = "1.10", WeaponType = "Luftgewehr", Distance = "10 m", ScoreUnit = "Ringe", ScoreDirection = "higher", ShotCount = 60, MaxScore = 600, Total = 560 });
        string proposal = null;
        using (var form = new MainForm(true))
        {
            ModalDialogs.Set(form, "data", data);
            using (new ModalDialogs((f, text) =>
            {
                // The performance center is recognised by its two combo boxes, and only while no
                // proposal has been read yet.
                if (proposal == null && ModalDialogs.Descendants(f).OfType<ComboBox>().Count() == 2)
                {
                    List<ComboBox> combos = ModalDialogs.Descendants(f).OfType<ComboBox>().ToList();
                    List<DateTimePicker> dates = ModalDialogs.Descendants(f).OfType<DateTimePicker>().ToList();
                    // The period combo is set to the free range, which the two date pickers then
                    // define as October 2026.
                    combos[0].SelectedIndex = WDevelopmentPeriods.CustomIndex; combos[1].SelectedIndex = 1;
                    dates[0].Value = new DateTime(2026, 10, 1); dates[1].Value = new DateTime(2026, 10, 31);
                    ModalDialogs.Descendants(f).OfType<NumericUpDown>().First().Value = 2;
                    Button team = ModalDialogs.Descendants(f).OfType<Button>().First(b => b.Text == "MANNSCHAFTSVORSCHLAG");
                    // The proposal click and the close are queued to run after this answer
                    // returns.
                    f.BeginInvoke(new Action(() => { team.PerformClick(); f.Close(); }));
                    return true;
                }
                // Any later window handed over is taken as the proposal. Its first text box holds
                // the text that is checked.
                proposal = ModalDialogs.Descendants(f).OfType<TextBox>().First().Text;
                f.Close();
                return true;
            }))
                ModalDialogs.Call(form, "ShowW1800PerformanceCenter");
            ((Timer)ModalDialogs.Get(form, "w6100SyncTimer")).Dispose();
        }
        Assert.Contains("1. Anna Dritte", proposal);
        Assert.Contains("2. Anna Zweite", proposal);
    }

    // Comparison periods: presets are whole months before today's month; a reversed free range is
    // swapped and compared with the same number of days before it.
    [Fact]
    public void DevelopmentPeriodsResolvePresetsAndAReversedFreeRange()
    {
        // Today is 15 May 2026, so the month before is April.
        DateTime today = new DateTime(2026, 5, 15);
        // Preset 0 compares April with March.
        Assert.Equal(new[] { new DateTime(2026, 4, 1), new DateTime(2026, 4, 30), new DateTime(2026, 3, 1), new DateTime(2026, 3, 31) }, WDevelopmentPeriods.Resolve(0, today, today, today));
        // Preset 1 compares the three months February to April with November to January, across
        // the year boundary.
        Assert.Equal(new[] { new DateTime(2026, 2, 1), new DateTime(2026, 4, 30), new DateTime(2025, 11, 1), new DateTime(2026, 1, 31) }, WDevelopmentPeriods.Resolve(1, today, today, today));
        // The free range is given reversed and with a time of day. It comes back as 11 to 20 March
        // (ten days) at midnight, compared with the ten days 1 to 10 March before it.
        Assert.Equal(new[] { new DateTime(2026, 3, 11), new DateTime(2026, 3, 20), new DateTime(2026, 3, 1), new DateTime(2026, 3, 10) }, WDevelopmentPeriods.Resolve(WDevelopmentPeriods.CustomIndex, today, new DateTime(2026, 3, 20, 18, 0, 0), new DateTime(2026, 3, 11)));
    }
}
