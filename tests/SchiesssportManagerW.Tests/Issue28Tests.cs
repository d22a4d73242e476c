using System;
using System.Linq;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// J34: a W2 that selects in W-03 a participant the W1 holds is told so and keeps its window.
public class Issue28Tests
{
    [Fact]
    public void SelectingAParticipantTheW1HoldsGivesTheMessage()
    {
        W1703InstalledRole.Initialize();
        W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder), W1703DataSeparation.SharedFile(W400Edition.DataSubfolder));
        string message;
        AppData data = null;
        try { data = W6100MultiUser.LoadAuthoritativeData(); } catch (InvalidOperationException) { }
        if (data == null || !data.Competitions.Any(c => c.Participants.Count >= 3))
        {
            data = data ?? new AppData();
            W1713DemoData.CreateOrReplace(data);
            W6100MultiUser.SaveAuthoritativeData(data, W6100MultiUser.KnownGeneration);
        }
        Assert.True(W6100MultiUser.SetServerEnabled(true, out message), message);
        AppDomain domain = AppDomain.CreateDomain("W2", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            CompetitionRecord competition = W6100MultiUser.LoadAuthoritativeData().Competitions.First(c => c.Participants.Count >= 3);
            string held = competition.Participants[1].Id;
            Assert.True(W6100MultiUser.TryAcquireParticipantLock(competition.Id, held, out message), message);
            var workstation = (Issue12Tests.Workstation)domain.CreateInstanceAndUnwrap(typeof(Issue12Tests.Workstation).Assembly.FullName, typeof(Issue12Tests.Workstation).FullName);
            string code = W6100MultiUser.ServerPairingCodeDisplay;
            message = workstation.Pair(code, (string)Call(typeof(W6100MultiUser), "ComputeServerId", Call(typeof(W6100MultiUser), "DeriveProtocolKey", Call(typeof(W6100MultiUser), "NormalizePairingCode", code))));
            Assert.True(message == null, message);
            var screen = (W03)domain.CreateInstanceAndUnwrap(typeof(W03).Assembly.FullName, typeof(W03).FullName);
            Assert.Contains("Datensatz ist in Bearbeitung | Dieser Schütze wird gerade am Arbeitsplatz", screen.Select(competition.Id, held));
            workstation.Logout();
        }
        finally { AppDomain.Unload(domain); W6100MultiUser.SetServerEnabled(false, out message); }
    }

    // W-03 on the W2 (its main window, not shown), with the competition open; selecting the row
    // answers the message boxes and returns their title and text.
    public sealed class W03 : MarshalByRefObject
    {
        public string Select(string competitionId, string participantId)
        {
            using (var host = new MainForm(true))
            using (var dialogs = new ModalDialogs((f, text) => Press(f, "OK")))
            {
                host.CreateControl();
                Assert.True(host.WPSelectCompetition(competitionId));
                var grid = (DataGridView)Get(host, "gridParticipants");
                grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Id"].Value == participantId).Selected = true;
                return string.Join("\n", dialogs.Seen);
            }
        }
    }
}
