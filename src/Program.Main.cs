using System;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class Program
    {
        /// <summary>
        /// The role file is read first, so a damaged W-ROLLE.ini stops the start before anything
        /// else runs. Every start failure is shown, then the program ends.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                W1703InstalledRole.Initialize();
                WPStartupCoordinator.Run();
            }
            catch (W6100W2StartupBlockedException ex)
            {
                W500Localization.ShowMessage(ex.Message, "W2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("W konnte nicht gestartet werden.\r\n\r\n" + ex.Message, "Programmstart", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
