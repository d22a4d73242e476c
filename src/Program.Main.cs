using System;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class Program
    {
        /// <summary>
        /// The role file is read first, so a damaged W-ROLLE.ini stops the start before anything
        /// else runs. Every start failure is shown, then the program ends; a W2 blocked while a code
        /// is stored may enter the code again and start once more.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            for (bool again = true; again;)
            {
                again = false;
                try
                {
                    W1703InstalledRole.Initialize();
                    WPStartupCoordinator.Run();
                }
                catch (W6100W2StartupBlockedException ex)
                {
                    // As in the Betrieb dialog: Yes deletes the stored code, so the next try asks for
                    // it; No keeps it for a W1 that is only switched off. No is the default button.
                    if (!W6100MultiUser.HasClientPairingCode)
                        W500Localization.ShowMessage(ex.Message, "W2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else if (W500Localization.ShowMessage(W500Localization.ProgramText(ex.Message) + W500Localization.ProgramText("\r\n\r\nArbeitsplatz-Code neu eingeben und einmal erneut versuchen?"), "W2", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        W6100MultiUser.ClearClientPairingCode();
                        again = true;
                    }
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage("W konnte nicht gestartet werden.\r\n\r\n" + ex.Message, "Programmstart", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
