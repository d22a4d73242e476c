using System.IO;
using System.Linq;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

public class StartTests
{
    // J1: the start path builds the dashboard with its three work areas on a fresh data folder,
    // and the Shown step writes the start-up backup.
    [Fact]
    public void StartBuildsDashboardAndWritesStartBackup()
    {
        W1703InstalledRole.Initialize();
        using (var dashboard = new W400DashboardForm())
        {
            dashboard.PrepareWPWorkspace();
            var names = Descendants(dashboard).Select(c => c.Name).ToList();
            Assert.Contains("WV2OpenCompetition", names);
            Assert.Contains("WV2OpenAnalysis", names);
            Assert.Contains("WPAdministration", names);
            W5222StartupSecurity.Run(W400Edition.DataSubfolder, dashboard);
            // Never shown, so FormClosed (which stops the one-second network timer) never runs; a
            // live timer on the disposed dashboard would show W1 notifications in later tests.
            ((Timer)Get(dashboard, "networkUiTimer")).Dispose();
        }
        string backups = Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "Automatische-Sicherungen");
        Assert.NotEmpty(Directory.GetFiles(backups, "W-AUTO-START-*.xml"));
    }
}
