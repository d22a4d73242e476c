using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// J14, J15, J7: the main window takes what the dashboard's 4.1 and club directory saved, and the
// dashboard's "Veranstaltung" box opens a competition when none is current.
public class DashboardAndMainWindowSyncTests
{
    /// <summary>Changes the shared data and saves it as 4.1 and the club directory do on the dashboard, then runs the main window's sync once.</summary>
    private static AppData SaveOnDashboardAndSync(W400DashboardForm dashboard, MainForm host, Action<AppData> change)
    {
        AppData shared = (AppData)Call(dashboard, "LoadSharedData", false);
        change(shared);
        Call(dashboard, "SaveSharedData", shared);
        Call(Get(host, "w6100SyncTimer"), "OnTick", EventArgs.Empty);
        return shared;
    }

    private static void Stop(W400DashboardForm dashboard, MainForm host)
    {
        ((IDisposable)Get(dashboard, "networkUiTimer"))?.Dispose();
        host.ReleaseDashboardReusableInstance();
        W6100MultiUser.TakeNotifications();
    }

    // One workstation: the main window's next save keeps the name saved in 4.1.
    [Fact]
    public void MasterDataSavedOnTheDashboardSurvivesTheMainWindowsSave()
    {
        W1703InstalledRole.Initialize();
        using (var dashboard = new W400DashboardForm())
        {
            MainForm host = (MainForm)Get(dashboard, "reusableRouteHost");
            string name = "Benedikt" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string id = SaveOnDashboardAndSync(dashboard, host, d => d.Members[0].FirstName = name).Members[0].Id;
            Call(host, "SaveData");
            Stop(dashboard, host);
            Assert.Equal(name, W6100MultiUser.LoadAuthoritativeData().Members.First(m => m.Id == id).FirstName);
        }
    }

    // One workstation: after a club saved in the dashboard's club directory, the CSV import's
    // snapshot passes the main window's check.
    [Fact]
    public void ClubImportSnapshotIsTakenAfterAClubSavedOnTheDashboard()
    {
        W1703InstalledRole.Initialize();
        using (var dashboard = new W400DashboardForm())
        {
            MainForm host = (MainForm)Get(dashboard, "reusableRouteHost");
            // As the directory's "Verein neu" saves a club: "Bevorzugte Ausgabe" left empty.
            var club = new ClubDirectoryRecord { Name = "SV Neu " + Guid.NewGuid().ToString("N"), PreferredDispatch = "" };
            AppData shared = SaveOnDashboardAndSync(dashboard, host, d => { d.ClubDirectory.Add(club); d.Clubs.Add(club.Name); W31ClubDirectoryTools.SynchronizeOrganization(d, club); });
            try { W2510ClubCommit.LoadSnapshot(shared, W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), host.VerifyW2510ClubImportEditor); }
            finally { Stop(dashboard, host); }
        }
    }

    // W1: newer data drops the main window's unsaved draft (a fresh new competition takes its
    // place); a competition chosen in the dashboard's "Veranstaltung" box then opens.
    [Fact]
    public void EventChosenOnTheDashboardOpensAfterTheDraftWasDropped()
    {
        W1703InstalledRole.Initialize();
        using (var dashboard = new W400DashboardForm())
        {
            MainForm host = (MainForm)Get(dashboard, "reusableRouteHost");
            string message;
            Assert.True(W6100MultiUser.SetServerEnabled(true, out message), message);
            try
            {
                SaveOnDashboardAndSync(dashboard, host, d => { });
                Assert.False(host.WPCurrentIsSaved);
                ComboBox events = Descendants(dashboard).OfType<ComboBox>().First(c => c.Name == "WPEventSelection");
                events.SelectedIndex = events.Items.Count - 1;
                Assert.Equal(((CompetitionRecord)Get(events.SelectedItem, "Competition")).Id, host.WPCurrentCompetition?.Id);
            }
            finally { Stop(dashboard, host); W6100MultiUser.SetServerEnabled(false, out message); }
        }
    }

    // One workstation: a new competition open in the main window stays savable when the sync
    // takes over a dashboard save; it is saved with its typed name.
    [Fact]
    public void NewCompetitionTypedAfterTheSyncIsSaved()
    {
        W1703InstalledRole.Initialize();
        using (var dashboard = new W400DashboardForm())
        using (var dialogs = new ModalDialogs((f, text) => Press(f, "OK")))
        {
            MainForm host = (MainForm)Get(dashboard, "reusableRouteHost");
            string name = "J27 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                SaveOnDashboardAndSync(dashboard, host, d => { });
                ((TextBox)Get(host, "txtCompetitionName")).Text = name;
                ((ComboBox)Get(host, "cmbHostClub")).Text = "SV Musterstadt";
                ((TextBox)Get(host, "txtDirector")).Text = "Max Leiter";
                // As "Vereine ..." enters the two guest clubs the default settings ask for.
                host.WPCurrentCompetition.GuestClubs = new List<string> { "SG Nachbarort", "SK Bergdorf" };
                Call(host, "SaveCurrentCompetition");
            }
            finally { Stop(dashboard, host); }
            Assert.Contains(dialogs.Seen, s => s.StartsWith("Wettkampfdaten gespeichert"));
            Assert.Contains(W6100MultiUser.LoadAuthoritativeData().Competitions, c => c.Name == name);
        }
    }
}
