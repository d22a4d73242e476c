using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>File name part for a record: characters a file name cannot hold become "_".</summary>
        private static class RecordFileName
        {
            internal static string Clean(string value)
            {
                char[] invalid = Path.GetInvalidFileNameChars();
                return new string((value ?? "").Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim();
            }
        }

        /// <summary>Invitation addresses of the training reception: http://address:52110 for every private IPv4 address that is up.</summary>
        private List<string> WPTrainingAddresses()
        {
            List<string> result = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    if (WPMTrainingServer.PrivateAddress(unicast.Address, false))
                    {
                        string value = "http://" + unicast.Address + ":" + WPMTrainingServer.Port;
                        if (!result.Contains(value)) result.Add(value);
                    }
            return result;
        }

        /// <summary>Shows changed data in the competition list and the participant views.</summary>
        private void RefreshViews()
        {
            RefreshHistory();
            RefreshParticipantViews();
        }

        private byte[] WriteWPMTrainingBackupBytes() { throw new NotImplementedException(); }

        /// <summary>A failed training synchronisation is shown in the training status line.</summary>
        private void ApplyWPMSyncHealthAlert(Exception error)
        {
            wpTrainingFailure = error.Message;
            UpdateWPMTrainingStatus();
        }

        /// <summary>Runs the change and saves through the W6100 commit; false when it was not committed.</summary>
        private bool TryCommitW6100(AppData target, Action change, string operation)
        {
            try
            {
                change();
                data = W6100MultiUser.SaveAuthoritativeData(target, w6100LoadedGeneration);
                NormalizeLoadedData(data);
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                return true;
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, operation, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
        }
    }
}
