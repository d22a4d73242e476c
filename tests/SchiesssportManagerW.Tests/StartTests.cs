using System.IO;
using System.Linq;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;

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
            // Never shown, so never closed: its one-second network timer (stopped on FormClosed)
            // would go on showing notifications over later tests' dialogs.
            ((Timer)typeof(W400DashboardForm).GetField("networkUiTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dashboard)).Stop();
        }
        string backups = Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "Automatische-Sicherungen");
        Assert.NotEmpty(Directory.GetFiles(backups, "W-AUTO-START-*.xml"));
    }

    private static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control grandchild in Descendants(child)) yield return grandchild;
        }
    }
}
