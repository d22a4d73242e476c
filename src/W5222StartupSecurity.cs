/*
 * Makes an automatic verified backup of the local W data at program start when the data files
 * changed since the last backup or that backup is at least 14 days old. Client mode, or the
 * absence of both data files, skips this. Changes are found through a SHA-256 over the file names
 * and content hashes, stored in a marker file in the data root along with the UTC time and the
 * backup folder. Any failure is shown as a warning to the owner window instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W5222StartupSecurity
    {
        /// <summary>
        /// Age after which a backup is made even if the data is unchanged.
        /// </summary>
        private static readonly TimeSpan MaximumInterval = TimeSpan.FromDays(14);
        public static void Run(string dataSubfolder, IWin32Window owner)
        {
            try
            {
                if (W6100MultiUser.ClientModeSelected) return;
                string root = W1703DataSeparation.DataRoot(dataSubfolder);
                string file = W1703DataSeparation.WCompetitionFile(dataSubfolder);
                string shared = W1703DataSeparation.SharedFile(dataSubfolder);
                if (!File.Exists(file) && !File.Exists(shared)) return;
                // Marker lines hold the UTC time of the last backup in round-trip format, the
                // combined hash and the backup folder.
                string marker = Path.Combine(root, "auto-backup-w1703.txt");
                DateTime last = DateTime.MinValue;
                string previous = "";
                if (File.Exists(marker))
                {
                    string[] values = File.ReadAllLines(marker);
                    // A first line that cannot be parsed leaves last at DateTime.MinValue, which
                    // makes the backup due.
                    if (values.Length > 0) DateTime.TryParse(values[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out last);
                    if (values.Length > 1) previous = values[1].Trim();
                }
                string hash = CombinedHash(new[] { file, shared });
                // Without a marker, previous is empty and never equals a hash, so the first run
                // always backs up.
                bool due = last == DateTime.MinValue || DateTime.UtcNow - last >= MaximumInterval;
                if (!string.Equals(hash, previous, StringComparison.OrdinalIgnoreCase) || due)
                {
                    // The backup path passes the local-storage policy check before the folder is
                    // created. The marker is written only after the snapshot succeeds, so a failed
                    // run is tried again at the next start.
                    string backup = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(root, "Automatische-Sicherungen"), "automatische Startsicherung");
                    Directory.CreateDirectory(backup);
                    W6100DataSafety.CreateVerifiedMergedSnapshot(W6100MultiUser.LoadAuthoritativeData(), backup, "W-AUTO-START");
                    File.WriteAllLines(marker, new[] { DateTime.UtcNow.ToString("o"), hash, backup }, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, "Die fest aktivierte lokale Datensicherung konnte nicht erstellt werden.\r\n\r\n" + ex.Message + "\r\n\r\nBitte den lokalen W-Datenordner und das Laufwerk prüfen. Die vorhandenen Sicherungen wurden nicht überschrieben.", "W - Datensicherungswarnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hashes "name:contenthash|" for each existing file in order, so a file appearing,
        /// disappearing or changing alters the result. The output is uppercase hex without dashes.
        /// </summary>
        private static string CombinedHash(IEnumerable<string> files)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string item in files) if (File.Exists(item)) sb.Append(Path.GetFileName(item)).Append(':').Append(Hash(item)).Append('|');
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
        }

        /// <summary>
        /// Streams the whole file through SHA-256; a locked or unreadable file throws and ends in
        /// the warning in Run.
        /// </summary>
        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Shows an information notice describing the program family and the automatic start
        /// backup.
        /// </summary>
        public static void ShowOwnMatter(IWin32Window owner)
        {
            W500Localization.ShowMessage(owner, "SCHIESSSPORT-MANAGER - IN EIGENER SACHE\r\n\r\nW: Vereins-, Trainings- und Wettkampfsoftware.\r\nM: persönliche mobile Schützen-App.\r\nW-L: kompakte Lightversion für kleine Freundschaftsschießen.\r\n\r\nSicherheitsvorteil: automatische geprüfte Sicherung beim Programmstart - bei Datenänderungen und spätestens nach 14 Tagen. Manuelle Sicherungen bleiben zusätzlich möglich.", "In eigener Sache", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
