using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>W-to-W starter exchange (.wsx): switches, exchange store and package files.</summary>
    internal static class W1800Storage
    {
        private const string SettingsFile = "W1800-Funktionsschalter.xml";
        private const string StoreFile = "W1800-Starteraustausch.xml";

        internal static W1800FeatureSettings LoadSettings(string dataDirectory) { return ReadXml<W1800FeatureSettings>(Path.Combine(dataDirectory, SettingsFile)); }
        internal static void SaveSettings(string dataDirectory, W1800FeatureSettings settings) { WriteXml(Path.Combine(dataDirectory, SettingsFile), settings); }
        internal static W1800ExchangeStoreData LoadExchangeStore(string dataDirectory) { return ReadXml<W1800ExchangeStoreData>(Path.Combine(dataDirectory, StoreFile)); }
        internal static void SaveExchangeStore(string dataDirectory, W1800ExchangeStoreData store) { WriteXml(Path.Combine(dataDirectory, StoreFile), store); }
        internal static W1800StarterPackage LoadStarterPackage(string path) { throw new NotImplementedException(); }
        internal static void SaveStarterPackage(string path, W1800StarterPackage package) { throw new NotImplementedException(); }

        /// <summary>The same parts always give the same id: SHA-256 (hex) of the joined parts.</summary>
        internal static string StableId(string[] parts)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\u001F", parts.Select(x => x ?? ""))))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A missing file gives a new object with its defaults.</summary>
        internal static T ReadXml<T>(string path) where T : new()
        {
            if (!File.Exists(path)) return new T();
            using (var stream = File.OpenRead(path)) return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>Written to a temporary file first and then moved over the old file.</summary>
        internal static void WriteXml<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (var stream = File.Create(temp)) new XmlSerializer(typeof(T)).Serialize(stream, value);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }

    internal static class W1800Mail
    {
        /// <summary>
        /// Writes an unsent .eml draft (with the attachments) to the temp folder and opens it with
        /// the mail program. Returns false when that fails.
        /// </summary>
        internal static bool OpenDraft(string to, string subject, string body, params string[] attachments)
        {
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "W-Mail");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "W-Entwurf-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".eml");
                string boundary = "W-" + Guid.NewGuid().ToString("N");
                var mail = new StringBuilder();
                mail.Append("X-Unsent: 1\r\nTo: " + (to ?? "") + "\r\nSubject: " + Header(subject) + "\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
                mail.Append("--" + boundary + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? ""), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                foreach (string file in (attachments ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    string name = Header(Path.GetFileName(file));
                    mail.Append("--" + boundary + "\r\nContent-Type: application/octet-stream; name=\"" + name + "\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n" + Convert.ToBase64String(File.ReadAllBytes(file), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                }
                mail.Append("--" + boundary + "--\r\n");
                File.WriteAllText(path, mail.ToString(), new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Header(string text) { return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")) + "?="; }
    }

    public class W1800FeatureSettings
    {
        public bool StarterExchangeEnabled { get; set; } = true;
        public bool StarterExchangeImportEnabled { get; set; } = true;
        public bool StarterExchangeExportEnabled { get; set; } = true;
        public string LocalClubId { get; set; } = "";
        public string ReplyToEmail { get; set; } = "";
    }

    public class W1800StarterEntry
    {
        public string RecordId { get; set; } = "";
        public string MemberId { get; set; } = "";
        public string ExternalMemberId { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string ClubId { get; set; } = "";
        public string ClubName { get; set; } = "";
        public string Discipline { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string StartLabel { get; set; } = "";
        public string Team { get; set; } = "";
        public string Status { get; set; } = "";
        public int Revision { get; set; }
    }

    /// <summary>An invitation ("Invitation") or a starter submission ("Submission").</summary>
    public class W1800StarterPackage
    {
        public string PackageId { get; set; } = "";
        public string PackageType { get; set; } = "";
        public string ParentPackageId { get; set; } = "";
        public string CompetitionId { get; set; } = "";
        public string CompetitionName { get; set; } = "";
        public DateTime CompetitionDate { get; set; }
        public DateTime Deadline { get; set; }
        public string HostClubId { get; set; } = "";
        public string HostClubName { get; set; } = "";
        public string GuestClubId { get; set; } = "";
        public string GuestClubName { get; set; } = "";
        public string ReplyToEmail { get; set; } = "";
        public int Revision { get; set; }
        public List<string> AllowedDisciplines { get; set; } = new List<string>();
        public List<string> AllowedClasses { get; set; } = new List<string>();
        public List<string> AllowedStarts { get; set; } = new List<string>();
        public List<W1800StarterEntry> Entries { get; set; } = new List<W1800StarterEntry>();
    }

    public class W1800ExchangeAuditRecord
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Action { get; set; } = "";
        public string PackageId { get; set; } = "";
        public string ParentPackageId { get; set; } = "";
        public string CompetitionId { get; set; } = "";
        public string ClubName { get; set; } = "";
        public int Revision { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int RemovedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string SourceFile { get; set; } = "";
        public string Details { get; set; } = "";
    }

    public class W1800ExchangeStoreData
    {
        public List<W1800StarterPackage> Invitations { get; set; } = new List<W1800StarterPackage>();
        public List<W1800StarterPackage> Submissions { get; set; } = new List<W1800StarterPackage>();
        public List<W1800ExchangeAuditRecord> Audit { get; set; } = new List<W1800ExchangeAuditRecord>();
    }

    public partial class MainForm : Form
    {
        private void CreateW1800SubmissionPackage() { throw new NotImplementedException(); }
        private void ImportW1800SubmissionPackages() { throw new NotImplementedException(); }
        /// <summary>
        /// 4.4: an XML catalogue supplement (DisciplineCatalog) is checked by the catalogue loader itself: it is
        /// placed beside the shipped catalogues and the whole batch is reloaded; a rejected batch removes it again.
        /// </summary>
        private void ImportW1800CatalogContribution()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            string title = W1800Text.T("Katalogergänzung prüfen");
            using (var dialog = new OpenFileDialog { Filter = W500Localization.ProgramText("Katalogdatei (*.xml)|*.xml"), Title = title })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
                string target = Path.Combine(folder, "Ergaenzung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + SanitizeW1800FileName(Path.GetFileName(dialog.FileName)));
                try
                {
                    int entries = System.Xml.Linq.XDocument.Load(dialog.FileName).Descendants("Discipline").Count();
                    if (W500Localization.ShowMessage(W1800Text.T("Katalogeinträge: ") + entries + "\r\n\r\n" + W1800Text.T("Die Katalogergänzung prüfen und übernehmen? Vorher wird eine Schutzsicherung angelegt."), title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    string backup = CreateW1703ImportSafetyBackup();
                    Directory.CreateDirectory(folder);
                    File.Copy(dialog.FileName, target, false);
                    catalogLoadFailure = "";
                    LoadExternalDisciplineCatalogs();
                    string failure = catalogLoadFailure;
                    catalogLoadFailure = "";
                    if (failure.Length > 0) { File.Delete(target); throw new InvalidDataException(failure); }
                    bool previous = suppressProfileApplication;
                    try { suppressProfileApplication = true; RefreshCatalogFilters(); } finally { suppressProfileApplication = previous; }
                    W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                    store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Katalogergänzung", SourceFile = Path.GetFileName(dialog.FileName), NewRecords = entries, Details = target });
                    W1800Storage.SaveExchangeStore(dataDirectory, store);
                    W500Localization.ShowMessage(W1800Text.T("Die Katalogergänzung wurde geprüft und übernommen.") + "\r\n" + target + "\r\n\r\n" + W2103CatalogText.T("Saved") + backup, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(W1800Text.T("Die Katalogergänzung wurde abgewiesen.") + "\r\n\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>Characters not allowed in file names become "_"; an empty result becomes "W".</summary>
        private string SanitizeW1800FileName(string value)
        {
            string text = string.Join("_", (value ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
            return text.Length == 0 ? "W" : text;
        }
    }
}
