using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// <summary>Shows changed data in the competition list and the participant views.</summary>
        private void RefreshViews()
        {
            RefreshHistory();
            RefreshParticipantViews();
        }

        /// <summary>Writes the training journal as it stands to AutoSicherungen and returns its bytes; null without a store.</summary>
        private byte[] WriteWPMTrainingBackupBytes()
        {
            if (wpTrainingStore == null) return null;
            byte[] journal = wpTrainingStore.ExportJournal();
            string folder = Path.Combine(dataDirectory, "AutoSicherungen");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "Trainingsjournal-letzter-Stand.xml"), journal);
            return journal;
        }

        /// <summary>A failed training synchronisation is shown in the training status line.</summary>
        private void ApplyWPMSyncHealthAlert(Exception error)
        {
            wpTrainingFailure = error.Message;
            UpdateWPMTrainingStatus();
        }

        /// <summary>Runs the change and saves through the W6100 commit; false when it was not committed.</summary>
        private bool TryCommitW6100(AppData target, Action change, string operation)
        {
            if (readOnlyMode || !ReferenceEquals(target, data)) return false;
            change();
            try { SaveData(); }
            catch (Exception error) when (IsW6100GenerationConflict(error))
            {
                W500Localization.ShowMessage(operation + "\r\n" + error.Message);
                return false;
            }
            return true;
        }
    }
}
