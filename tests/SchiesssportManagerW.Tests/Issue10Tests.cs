using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;

[Collection("WinForms")]
public class Issue10Tests
{
    private static string Data(string name) { return Path.Combine(Path.GetDirectoryName(typeof(Issue10Tests).Assembly.Location), "data", name); }

    private static object Call(MainForm form, string name, params object[] args)
    {
        MethodInfo method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(form, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    private static T Field<T>(MainForm form, string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form); }

    /// <summary>Answers the modal dialogs the program shows while an action runs, and lists what it saw.</summary>
    private sealed class Dialogs : IDisposable
    {
        internal readonly List<string> Seen = new List<string>();
        private readonly Timer timer = new Timer { Interval = 150 };
        private readonly HashSet<Form> done = new HashSet<Form>();

        internal Dialogs(Func<Form, string, bool> answer)
        {
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !done.Contains(f)).ToList())
                {
                    FieldInfo body = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    string text = form.Text + " | " + (body != null ? body.GetValue(form) : string.Join(" ", Controls(form).OfType<Label>().Select(l => l.Text)));
                    if (!answer(form, text)) continue;
                    done.Add(form); Seen.Add(text);
                }
            };
            timer.Start();
        }

        internal static IEnumerable<Control> Controls(Control root)
        {
            foreach (Control child in root.Controls) { yield return child; foreach (Control c in Controls(child)) yield return c; }
        }

        internal static bool Click(Form form, string text)
        {
            Button button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
            if (button == null) return false;
            button.PerformClick();
            return true;
        }

        public void Dispose() { timer.Stop(); timer.Dispose(); }
    }

    /// <summary>Confirms the preview, maps each discipline to the first catalogue entry, answers Yes and OK.</summary>
    private static bool Accept(Form form, string text)
    {
        if (text.StartsWith("SMX-Importvorschau")) return Dialogs.Click(form, "Vorschau bestätigen");
        if (text.StartsWith("Disziplin ausdrücklich zuordnen"))
        {
            Dialogs.Controls(form).OfType<ComboBox>().First().SelectedIndex = 0;
            return Dialogs.Click(form, "Zuordnung bestätigen");
        }
        return Answer(form, "Yes");
    }

    /// <summary>Clicks the message box button Yes, No or Cancel when it has one, else OK.</summary>
    private static bool Answer(Form form, string choice)
    {
        return Dialogs.Click(form, choice) || Dialogs.Click(form, "OK");
    }

    // J26: two M packages (three sessions of two shooters) are imported, shown in 5.2, and a
    // second import of the same package changes nothing.
    [Fact]
    public void SmxImportStoresShootersAndSessionsAndReimportChangesNothing()
    {
        using (MainForm form = new MainForm())
        using (Dialogs dialogs = new Dialogs(Accept))
        {
            Call(form, "ImportMobileSmx", Data("m-anna.smx"), null, null);
            Call(form, "ImportMobileSmx", Data("m-ben.smx"), null, null);
            Assert.False(dialogs.Seen.Any(x => x.Contains("fehlgeschlagen")), string.Join("\n", dialogs.Seen));
            AppData data = Field<AppData>(form, "data");
            List<MobileSessionRecord> sessions = data.MobileSessions.Where(x => x.ExchangeShooterId == "m-anna-berger" || x.ExchangeShooterId == "m-ben-krause").ToList();
            Assert.True(sessions.Count == 3, string.Join("\n", dialogs.Seen));
            MobileSessionRecord championship = sessions.Single(x => x.Type == "meisterschaft");
            Assert.Equal("Kreismeisterschaft Luftgewehr", championship.EventName);
            Assert.False(string.IsNullOrEmpty(championship.ExternalCompetitionId));
            Assert.Contains(data.Members, x => x.MExchangeShooterId == "m-anna-berger" && x.ExternalResultsInOverallStatistics == true);
            Assert.Contains(data.Memberships, x => x.Id == "ms-anna-svtell");
            Assert.Contains(data.Organizations, x => x.OrganizationCode == "SVTELL");
            Assert.True(File.Exists(Path.Combine(Field<string>(form, "dataDirectory"), "M-Originale", WV2BackupCore.Hash(File.ReadAllBytes(Data("m-anna.smx"))) + ".smx")));
            int logs = data.ImportLogs.Count;

            string before = string.Join("|", sessions.Select(x => x.Id + x.Revision + x.ContentChecksum));
            Call(form, "ImportMobileSmx", Data("m-anna.smx"), null, null);
            Assert.Equal(before, string.Join("|", data.MobileSessions.Where(x => sessions.Contains(x)).Select(x => x.Id + x.Revision + x.ContentChecksum)));
            Assert.Equal(3, data.MobileSessions.Count(x => x.ExchangeShooterId == "m-anna-berger" || x.ExchangeShooterId == "m-ben-krause"));
            Assert.Equal(0, data.ImportLogs.Last().NewRecords + data.ImportLogs.Last().UpdatedRecords);
            Assert.Equal(logs + 1, data.ImportLogs.Count);
        }
    }
}
