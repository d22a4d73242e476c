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

        /// <summary>Own records, including variants of other customers' records saved here; a record without owner counts as own.</summary>
        internal static bool IsSubmittedByCurrentCustomer(CustomDisciplineRecord record) { return record != null && (string.IsNullOrWhiteSpace(record.OwnerCustomerId) || IsOwnedByCurrentCustomer(record)); }

        /// <summary>SHA-256 (hex) over the fields that define the discipline; the note is outside it.</summary>
        internal static string SemanticHash(CustomDisciplineRecord record)
        {
            string text = string.Join("\n", new[] { record.Code, record.Name, record.WeaponType, record.Caliber, record.Distance, record.SeriesCount.ToString(CultureInfo.InvariantCulture), record.ShotsPerSeries.ToString(CultureInfo.InvariantCulture), record.MaxPerShot.ToString("0.###", CultureInfo.InvariantCulture), record.TimeText, record.Position, record.Target, record.RuleVersion }.Select(x => (x ?? "").Trim().ToUpperInvariant()));
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        /// <summary>
        /// A new record is added with its own identity. A changed record of another customer stays as it is and the
        /// edit is added as this customer's variant pointing at it; otherwise the selected record takes the edited values.
        /// </summary>
        internal static CustomDisciplineRecord SaveEditedRecord(List<CustomDisciplineRecord> records, CustomDisciplineRecord selected, CustomDisciplineRecord edited, out bool foreignSave)
        {
            foreignSave = selected != null && !IsOwnedByCurrentCustomer(selected) && !string.Equals(SemanticHash(selected), SemanticHash(edited), StringComparison.OrdinalIgnoreCase);
            if (records.Any(x => x != null && x != selected && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(W6400Text.T("CodeAlreadyExists"));
            if (selected == null || foreignSave)
            {
                edited.DisciplineId = Guid.NewGuid().ToString("N");
                edited.OwnerCustomerId = W1703EditionConfig.CustomerId;
                edited.OriginDisciplineId = foreignSave ? selected.DisciplineId : null;
                records.Add(edited);
                return edited;
            }
            EnsureMetadata(selected);
            CopyContent(edited, selected);
            return selected;
        }

        private static void CopyContent(CustomDisciplineRecord from, CustomDisciplineRecord to)
        {
            to.Code = from.Code; to.Name = from.Name; to.WeaponType = from.WeaponType; to.Caliber = from.Caliber; to.Distance = from.Distance;
            to.SeriesCount = from.SeriesCount; to.ShotsPerSeries = from.ShotsPerSeries; to.MaxPerShot = from.MaxPerShot;
            to.TimeText = from.TimeText; to.Position = from.Position; to.Target = from.Target; to.Note = from.Note; to.RuleVersion = from.RuleVersion;
        }

        private const string WfdFormat = "W-FREIE-DISZIPLINEN-1";

        /// <summary>Writes the .wfd (format line, SHA-256 line, records as XML), checks it by reading it back and returns the SHA-256.</summary>
        internal static string Export(string path, List<CustomDisciplineRecord> records)
        {
            List<CustomDisciplineRecord> copy = CloneRecords(records);
            foreach (CustomDisciplineRecord record in copy) EnsureMetadata(record);
            string payload;
            using (var stream = new MemoryStream()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { new XmlSerializer(typeof(List<CustomDisciplineRecord>)).Serialize(writer, copy); writer.Flush(); payload = Encoding.UTF8.GetString(stream.ToArray()); }
            string sha = PayloadHash(payload);
            W6400ReportBuilder.WriteVerifiedTextFile(path, WfdFormat + "\n" + "SHA256=" + sha + "\n" + payload, false);
            if (ReadWfd(path).Count != copy.Count) throw new IOException(path);
            return sha;
        }

        private static string PayloadHash(string payload) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", ""); }

        private static List<CustomDisciplineRecord> ReadWfd(string path)
        {
            string text = File.ReadAllText(path, new UTF8Encoding(false));
            int first = text.IndexOf('\n'), second = first < 0 ? -1 : text.IndexOf('\n', first + 1);
            if (second < 0 || text.Substring(0, first).Trim() != WfdFormat || !text.Substring(first + 1, second - first - 1).StartsWith("SHA256=", StringComparison.Ordinal))
                throw new InvalidDataException(W6400Text.T("WfdInvalid"));
            string payload = text.Substring(second + 1);
            if (!string.Equals(text.Substring(first + 8, second - first - 8).Trim(), PayloadHash(payload), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(W6400Text.T("WfdHashMismatch"));
            using (var reader = new StringReader(payload)) return ((List<CustomDisciplineRecord>)new XmlSerializer(typeof(List<CustomDisciplineRecord>)).Deserialize(reader)).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Verifies the .wfd and merges it into records: a known discipline id takes the file's values, a new one is
        /// added, one whose code another discipline already uses is a conflict and stays out. With onlyOwn, records of
        /// other customers are skipped.
        /// </summary>
        internal static W6400DisciplineImportReport Import(string path, List<CustomDisciplineRecord> records, bool onlyOwn)
        {
            var report = new W6400DisciplineImportReport();
            int added = 0, updated = 0, unchanged = 0, skipped = 0;
            foreach (CustomDisciplineRecord incoming in ReadWfd(path))
            {
                EnsureMetadata(incoming);
                if (onlyOwn && !IsSubmittedByCurrentCustomer(incoming)) { skipped++; continue; }
                CustomDisciplineRecord existing = records.FirstOrDefault(x => x != null && string.Equals(x.DisciplineId, incoming.DisciplineId, StringComparison.OrdinalIgnoreCase));
                if (records.Any(x => x != null && x != existing && string.Equals(x.Code, incoming.Code, StringComparison.OrdinalIgnoreCase)))
                {
                    report.Conflicts++;
                    report.Messages.Add(W6400Text.F("WfdConflict", incoming.Code, incoming.Name));
                    continue;
                }
                if (existing == null) { incoming.Hidden = false; records.Add(incoming); added++; }
                else if (string.Equals(SemanticHash(existing), SemanticHash(incoming), StringComparison.OrdinalIgnoreCase) && existing.Note == incoming.Note) unchanged++;
                else { CopyContent(incoming, existing); updated++; }
            }
            report.Messages.Insert(0, W6400Text.F("WfdSummary", added, updated, unchanged, skipped, report.Conflicts));
            return report;
        }
    }
}
