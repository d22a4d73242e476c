using System;
using SchiesssportManagerW;
using Xunit;
using static ModalDialogs;

// J34: a W2 whose start is blocked while a code is stored offers to enter the code again.
public class WorkstationBlockedStartTests
{
    [Fact]
    public void BlockedStartAnsweredYesDeletesTheCodeAndAsksForIt()
    {
        AppDomain domain = AppDomain.CreateDomain("W2", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var workstation = (Workstation)domain.CreateInstanceAndUnwrap(typeof(Workstation).Assembly.FullName, typeof(Workstation).FullName);
            Assert.Contains("W-Arbeitsplatz mit Server verbinden", workstation.StartWithCodeNoW1AnswersTo());
            Assert.False(workstation.HasCode);
        }
        finally { AppDomain.Unload(domain); }
    }

    // The W2 in its own application domain with its own data folder (the other tests' W1 network
    // settings stay untouched); its start answers Yes to the offer, then cancels the code prompt.
    public sealed class Workstation : MarshalByRefObject
    {
        public string StartWithCodeNoW1AnswersTo()
        {
            typeof(W1703InstalledRole).GetField("installedRole", AnyMember).SetValue(null, W1703WorkstationRole.W2);
            typeof(W1703InstalledRole).GetField("roleLoaded", AnyMember).SetValue(null, true);
            string folder = System.IO.Path.Combine(W1703DataSeparation.ProductRoot, "W2-" + Guid.NewGuid().ToString("N"));
            W6100MultiUser.Initialize(System.IO.Path.Combine(folder, "W-Wettkaempfe.xml"), System.IO.Path.Combine(folder, "W-Stammdaten.xml"));
            string message;
            if (!W6100MultiUser.SetClientPairingCode("ABCDEFGHJKLMNPQR", out message)) return message;
            using (var dialogs = new ModalDialogs((f, text) => Press(f, text.Contains("erneut versuchen?") ? "Yes" : "Abbrechen", "OK")))
            {
                Call(typeof(Program), "Main");
                return string.Join("\n", dialogs.Seen);
            }
        }

        public bool HasCode { get { return W6100MultiUser.HasClientPairingCode; } }
    }
}
