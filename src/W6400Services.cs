using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>Installed signed document updates (.wdu) for the help centre.</summary>
    internal static class W6328DocumentUpdater
    {
        internal static W6328DocumentUpdateResult Import(string path) { throw new NotImplementedException(); }
        internal static bool TryGetDocumentPath(string languageCode, string role, out string path, out int pages) { throw new NotImplementedException(); }
        internal static string OpenDocumentFolderPath(string languageCode) { throw new NotImplementedException(); }
    }

    /// <summary>Operations history: one tab-separated line per event in the data folder.</summary>
    internal static class W6400OperationStore
    {
        private static string LogFile(string dataDirectory) { return Path.Combine(dataDirectory, "Betriebsprotokoll", "W6400-Vorgaenge.txt"); }

        internal static bool EnsureInstalled(string dataDirectory, out string status)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogFile(dataDirectory))); status = ""; return true; }
            catch (Exception ex) { status = ex.Message; return false; }
        }

        internal static bool RecordEvent(string dataDirectory, string title, string detail, out string error)
        {
            try
            {
                string path = LogFile(dataDirectory);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + title + "\t" + detail + Environment.NewLine, new UTF8Encoding(false));
                error = "";
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        internal static bool RecordBackup(string dataDirectory, bool automatic, string backupPath, out string error)
        {
            return RecordEvent(dataDirectory, automatic ? "Automatische Sicherung" : "Sicherung", backupPath, out error);
        }
    }

    internal sealed class W6400StatusReport
    {
        internal string CompleteText = "";
    }

    internal sealed class W6400DisciplineImportReport
    {
        internal int Conflicts;
        internal List<string> Messages = new List<string>();

        internal string ToDisplayText() { return string.Join("\r\n", Messages); }
    }

    internal static class W6400ReportBuilder
    {
        internal static string BuildMaintenanceSummary(string dataDirectory, string dataFile, string sharedDataFile, AppData data) { throw new NotImplementedException(); }
        internal static string BuildDiagnostic(string dataDirectory, string dataFile, string sharedDataFile, AppData data) { throw new NotImplementedException(); }
        internal static W6400StatusReport BuildInstalledStatus(string dataDirectory, AppData data) { throw new NotImplementedException(); }
        internal static string ToPrintableHtml(W6400StatusReport report) { throw new NotImplementedException(); }

        /// <summary>Writes UTF-8 (with or without BOM), reads it back and returns its SHA-256 (hex).</summary>
        internal static string WriteVerifiedTextFile(string path, string text, bool byteOrderMark)
        {
            byte[] expected = new UTF8Encoding(byteOrderMark).GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            File.WriteAllBytes(path, expected);
            byte[] written = File.ReadAllBytes(path);
            if (!written.SequenceEqual(expected)) throw new IOException(path);
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(written)).Replace("-", "");
        }
    }

    /// <summary>Free disciplines (F### codes): identity metadata, edit, hide, .wfd exchange.</summary>
    internal static class W6400FreeDisciplineService
    {
        /// <summary>Gives a record without identity a new discipline id and the current customer as owner.</summary>
        internal static void EnsureMetadata(CustomDisciplineRecord record)
        {
            if (string.IsNullOrWhiteSpace(record.DisciplineId)) record.DisciplineId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(record.OwnerCustomerId)) record.OwnerCustomerId = W1703EditionConfig.CustomerId;
        }

        internal static bool RequiresMetadataMigration(IEnumerable<CustomDisciplineRecord> records)
        {
            return records != null && records.Any(x => x != null && (string.IsNullOrWhiteSpace(x.DisciplineId) || string.IsNullOrWhiteSpace(x.OwnerCustomerId)));
        }

        internal static bool IsOwnedByCurrentCustomer(CustomDisciplineRecord record) { return string.Equals(record.OwnerCustomerId, W1703EditionConfig.CustomerId, StringComparison.Ordinal); }
        internal static void Hide(CustomDisciplineRecord record) { record.Hidden = true; }
        internal static void Restore(CustomDisciplineRecord record) { record.Hidden = false; }

        internal static List<CustomDisciplineRecord> CloneRecords(List<CustomDisciplineRecord> records)
        {
            var serializer = new XmlSerializer(typeof(List<CustomDisciplineRecord>));
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, records);
                using (var reader = new StringReader(writer.ToString())) return (List<CustomDisciplineRecord>)serializer.Deserialize(reader);
            }
        }

        internal static bool IsSubmittedByCurrentCustomer(CustomDisciplineRecord record) { throw new NotImplementedException(); }
        internal static string SemanticHash(CustomDisciplineRecord record) { throw new NotImplementedException(); }
        internal static CustomDisciplineRecord SaveEditedRecord(List<CustomDisciplineRecord> records, CustomDisciplineRecord selected, CustomDisciplineRecord edited, out bool foreignSave) { throw new NotImplementedException(); }
        internal static string Export(string path, List<CustomDisciplineRecord> records) { throw new NotImplementedException(); }
        internal static W6400DisciplineImportReport Import(string path, List<CustomDisciplineRecord> records, bool onlyOwn) { throw new NotImplementedException(); }
    }
}
