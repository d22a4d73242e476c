/*
 * Installs signed document packages for the help centre, keeps a tab-separated operations log,
 * builds maintenance, diagnostic and installed-status texts, and exchanges free disciplines
 * through hashed .wfd files. A document update runs Import, then Verify, then Parse, then writes
 * to a staging folder that replaces the live folder. Later lookups go through Installed(), which
 * re-reads and re-verifies the installed manifest on every call. The log written by
 * W6400OperationStore is the same file that W6400ReportBuilder reads back for its
 * recent-operations lists, so both must agree on its path and line format. Free disciplines are
 * compared by a semantic hash over their defining fields; that hash decides both how edits to
 * other customers' records are saved and how .wfd imports merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>Installed signed document updates (.wdu) for the help centre.</summary>
    internal static class W6328DocumentUpdater
    {
        /// <summary>
        /// Both names are looked up inside the ZIP and are also the names under which the verified
        /// manifest and signature are stored in Root, where Installed() finds them again.
        /// </summary>
        private const string ManifestName = "manifest.txt", SignatureName = "manifest.sig";

        /// <summary>
        /// Recomputed on every access; the staging folder (Root + ".neu") and the backup folder
        /// (Root + "-" + timestamp) sit beside it, so Directory.Move stays on one volume.
        /// </summary>
        private static string Root { get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "DOKUMENTE"); } }

        /// <summary>
        /// A .wdu is a ZIP with manifest.txt (REVISION=, MIN_VERSION=, DOC=language|role|file|sha256|size|pages),
        /// manifest.sig (RSA/SHA-256 over the manifest with the Fenridor-Software key) and the documents.
        /// </summary>
        internal static W6328DocumentUpdateResult Import(string path)
        {
            // Recognized and Success start false; every early return keeps Success false except
            // the already-installed case.
            W6328DocumentUpdateResult result = new W6328DocumentUpdateResult();
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    W6328DocumentCatalog catalog = new W6328DocumentCatalog();
                    // Both entries are required. If either is missing, the package is reported as
                    // not a document update and Recognized stays false.
                    ZipArchiveEntry manifest = zip.GetEntry(ManifestName), signature = zip.GetEntry(SignatureName);
                    if (manifest == null || signature == null) { result.Message = W500Localization.ProgramText("Die Datei ist kein W-Dokumentupdate."); return result; }
                    result.Recognized = true;
                    // The raw bytes are kept because the signature covers these exact bytes, and
                    // they are later written unchanged into the installed folder.
                    catalog.ManifestBytes = ReadEntry(manifest);
                    catalog.SignatureBytes = ReadEntry(signature);
                    // The signature is checked before Parse, so nothing from an unverified
                    // manifest is parsed, compared or written.
                    if (!Verify(catalog.ManifestBytes, catalog.SignatureBytes)) { result.Message = W500Localization.ProgramText("Die Signatur des Dokumentupdates ist ungültig. Es wurde nichts geändert."); return result; }
                    // The folder only gives each descriptor a FullPath beside the .wdu;
                    // installation ignores it and writes into the staging folder.
                    Parse(catalog, Path.GetDirectoryName(path));
                    result.Revision = catalog.Revision;
                    if (catalog.MinimumInternalVersion > typeof(W6328DocumentUpdater).Assembly.GetName().Version) { result.Message = W500Localization.ProgramText("Dieses Dokumentupdate braucht eine neuere Programmversion."); return result; }
                    W6328DocumentCatalog installed = Installed();
                    // Only a strictly higher revision installs. With installed 12, a package of 12
                    // or 11 returns AlreadyInstalled with Success true, and nothing is touched.
                    if (installed != null && installed.Revision >= catalog.Revision) { result.AlreadyInstalled = true; result.Success = true; result.Message = W500Localization.ProgramText("Dieser Dokumentstand ist bereits installiert."); return result; }
                    string staging = Root + ".neu";
                    // A staging folder left over from an earlier interrupted import is discarded
                    // first.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    foreach (W6328DocumentDescriptor document in catalog.Documents)
                    {
                        // Each DOC line must have a ZIP entry under the same name. A missing entry
                        // throws InvalidDataException, which the catch below reports while the
                        // live folder stays unchanged.
                        byte[] bytes = ReadEntry(zip.GetEntry(document.RelativePath) ?? throw new InvalidDataException(document.RelativePath));
                        // Size and hash come from the signed manifest. The comparison ignores case
                        // because Sha256 returns uppercase hex, while the manifest may carry
                        // lowercase.
                        if (bytes.Length != document.Size || !string.Equals(Sha256(bytes), document.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(document.RelativePath);
                        // Documents are stored per language subfolder under their bare file name.
                        // This is the layout that Installed() rebuilds into FullPath.
                        string target = Path.Combine(staging, document.LanguageCode, Path.GetFileName(document.RelativePath));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, bytes);
                    }
                    // The manifest and signature go along so that Installed() can verify the
                    // folder again later without the .wdu.
                    File.WriteAllBytes(Path.Combine(staging, ManifestName), catalog.ManifestBytes);
                    File.WriteAllBytes(Path.Combine(staging, SignatureName), catalog.SignatureBytes);
                    // An existing folder is moved aside under a name with a second-precision local
                    // timestamp, and that path is reported through RepairBackupPath.
                    if (Directory.Exists(Root)) { result.RepairBackupPath = Root + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"); Directory.Move(Root, result.RepairBackupPath); }
                    // The live folder is replaced only after every document has been checked and
                    // written to staging.
                    Directory.Move(staging, Root);
                    result.Success = true;
                    result.Message = W500Localization.ProgramText("Das Dokumentupdate wurde geprüft und installiert.");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                // Only these exception types are turned into a message; any other exception
                // propagates to the caller.
                result.Success = false;
                result.Message = W500Localization.ProgramText("Das Dokumentupdate konnte nicht installiert werden.") + "\r\n\r\n" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns false, with path "" and pages 0, unless an installed, verified catalog lists the
        /// document and the file on disk still hashes to the manifest value. The file is re-read
        /// and re-hashed on every call.
        /// </summary>
        internal static bool TryGetDocumentPath(string languageCode, string role, out string path, out int pages)
        {
            path = ""; pages = 0;
            W6328DocumentCatalog catalog = Installed();
            W6328DocumentDescriptor document = catalog == null ? null : catalog.Find(languageCode, role);
            if (document == null || !File.Exists(document.FullPath) || !string.Equals(Sha256(File.ReadAllBytes(document.FullPath)), document.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
            path = document.FullPath; pages = document.Pages;
            return true;
        }

        /// <summary>
        /// A null language falls back to "DE". The returned folder is not checked for existence.
        /// </summary>
        internal static string OpenDocumentFolderPath(string languageCode) { return Path.Combine(Root, languageCode ?? "DE"); }

        /// <summary>The installed catalog, read again and verified; null when none is installed or it fails.</summary>
        private static W6328DocumentCatalog Installed()
        {
            // Any read, parse or signature failure makes the catalog count as not installed, so
            // callers see null rather than an exception.
            try
            {
                string manifest = Path.Combine(Root, ManifestName), signature = Path.Combine(Root, SignatureName);
                if (!File.Exists(manifest) || !File.Exists(signature)) return null;
                W6328DocumentCatalog catalog = new W6328DocumentCatalog { ManifestBytes = File.ReadAllBytes(manifest), SignatureBytes = File.ReadAllBytes(signature) };
                if (!Verify(catalog.ManifestBytes, catalog.SignatureBytes)) return null;
                Parse(catalog, Root);
                // Parse set FullPath to Root plus the file name. Here it is replaced with the
                // language subfolder path that Import actually writes to.
                foreach (W6328DocumentDescriptor document in catalog.Documents) document.FullPath = Path.Combine(Root, document.LanguageCode, Path.GetFileName(document.RelativePath));
                return catalog;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Lines are split on '\n' and trimmed, so CRLF manifests work; unknown lines are ignored,
        /// and a repeated REVISION or MIN_VERSION line overrides the earlier one.
        /// </summary>
        private static void Parse(W6328DocumentCatalog catalog, string folder)
        {
            // The hash is taken over the raw signed bytes before any line is interpreted.
            catalog.ManifestSha256 = Sha256(catalog.ManifestBytes);
            foreach (string raw in Encoding.UTF8.GetString(catalog.ManifestBytes).Split('\n'))
            {
                string line = raw.Trim();
                // The substring offsets equal the prefix lengths (9 for "REVISION=", 12 for
                // "MIN_VERSION="). A malformed number throws FormatException, which both callers
                // catch.
                if (line.StartsWith("REVISION=", StringComparison.Ordinal)) catalog.Revision = long.Parse(line.Substring(9), CultureInfo.InvariantCulture);
                else if (line.StartsWith("MIN_VERSION=", StringComparison.Ordinal)) catalog.MinimumInternalVersion = Version.Parse(line.Substring(12));
                else if (line.StartsWith("DOC=", StringComparison.Ordinal))
                {
                    // Example: "DOC=DE|role|a.pdf|HEX|1024|12" yields six fields: language, role,
                    // file, hash, size in bytes and page count.
                    string[] f = line.Substring(4).Split('|');
                    // Any field count other than six, or a file field that contains a directory
                    // part such as "sub/a.pdf", rejects the whole manifest.
                    if (f.Length != 6 || Path.GetFileName(f[2]) != f[2]) throw new InvalidDataException(line);
                    catalog.Documents.Add(new W6328DocumentDescriptor { LanguageCode = f[0], Role = f[1], RelativePath = f[2], FullPath = Path.Combine(folder, f[2]), Sha256 = f[3], Size = long.Parse(f[4], CultureInfo.InvariantCulture), Pages = int.Parse(f[5], CultureInfo.InvariantCulture) });
                }
            }
        }

        /// <summary>
        /// The public key is built from the same modulus and exponent that W6320ProLicense exposes
        /// and is not persisted in the key container. A malformed signature returns false instead
        /// of throwing.
        /// </summary>
        private static bool Verify(byte[] data, byte[] signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false })
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(W6320ProLicense.PublicModulus), Exponent = Convert.FromBase64String(W6320ProLicense.PublicExponent) });
                try { return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature); }
                catch (CryptographicException) { return false; }
            }
        }

        /// <summary>
        /// Loads the whole entry into memory, so the hash and size checks and the final write all
        /// use the same bytes.
        /// </summary>
        private static byte[] ReadEntry(ZipArchiveEntry entry)
        {
            using (Stream stream = entry.Open())
            using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        }

        /// <summary>
        /// Returns 64 uppercase hex characters with no separators, the form compared against
        /// manifest and .wfd hashes.
        /// </summary>
        private static string Sha256(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    }

    /// <summary>Operations history: one tab-separated line per event in the data folder.</summary>
    internal static class W6400OperationStore
    {
        /// <summary>
        /// RecentOperations in W6400ReportBuilder builds the same path literally, so the two must
        /// change together.
        /// </summary>
        private static string LogFile(string dataDirectory) { return Path.Combine(dataDirectory, "Betriebsprotokoll", "W6400-Vorgaenge.txt"); }

        internal static bool EnsureInstalled(string dataDirectory, out string status)
        {
            // All exceptions are caught; status carries the message and is empty on success.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogFile(dataDirectory))); status = ""; return true; }
            catch (Exception ex) { status = ex.Message; return false; }
        }

        internal static bool RecordEvent(string dataDirectory, string title, string detail, out string error)
        {
            try
            {
                string path = LogFile(dataDirectory);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each event becomes one line: "yyyy-MM-dd HH:mm:ss", tab, title, tab, detail,
                // written as UTF-8 without BOM and appended.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + title + "\t" + detail + Environment.NewLine, new UTF8Encoding(false));
                error = "";
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// The backup path is stored as the detail column, and the title tells automatic backups
        /// from manual ones.
        /// </summary>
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
        /// <summary>
        /// Counts incoming records left out because another discipline already uses their code.
        /// </summary>
        internal int Conflicts;
        internal List<string> Messages = new List<string>();

        /// <summary>
        /// After Import, the first message is the summary line and the conflict lines follow.
        /// </summary>
        internal string ToDisplayText() { return string.Join("\r\n", Messages); }
    }

    internal static class W6400ReportBuilder
    {
        /// <summary>
        /// Shows the eight newest log lines, newest first, with tabs replaced by spaces for
        /// display.
        /// </summary>
        internal static string BuildMaintenanceSummary(string dataDirectory, string dataFile, string sharedDataFile, AppData data)
        {
            StringBuilder text = new StringBuilder();
            Line(text, "LabelInternalVersion", W400Edition.VersionText + " · " + W1703EditionConfig.EditionText);
            Line(text, "LabelLicense", W6320ProLicense.StatusText);
            Line(text, "ConfiguredRole", W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            Line(text, "TermLastBackup", LastBackup(dataDirectory));
            FileLine(text, dataFile);
            FileLine(text, sharedDataFile);
            text.AppendLine(Counts(data));
            text.AppendLine();
            text.AppendLine(W6400Text.T("TermMaintenance") + ":");
            foreach (string line in RecentOperations(dataDirectory, 8)) text.AppendLine("  " + line.Replace('\t', ' '));
            return text.ToString();
        }

        /// <summary>
        /// Like the summary, but it adds machine, runtime and network status details and lists up
        /// to 40 log lines with their tabs kept.
        /// </summary>
        internal static string BuildDiagnostic(string dataDirectory, string dataFile, string sharedDataFile, AppData data)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(W6400Text.T("TermDiagnostic") + " – " + W400Edition.VersionText);
            Line(text, "LabelTime", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            Line(text, "LabelComputer", Environment.MachineName + " · " + Environment.OSVersion + " · CLR " + Environment.Version);
            Line(text, "LabelInternalVersion", W400Edition.VersionText + " · " + W1703EditionConfig.EditionText);
            Line(text, "LabelLicense", W6320ProLicense.StatusText);
            Line(text, "TermCustomerId", W1703EditionConfig.CustomerId);
            Line(text, "ConfiguredRole", W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            Line(text, "ActiveRole", W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole));
            Line(text, "StatusLabel", W6100MultiUser.StatusMessage);
            Line(text, "TermLastBackup", LastBackup(dataDirectory));
            FileLine(text, dataFile);
            FileLine(text, sharedDataFile);
            text.AppendLine(Counts(data));
            text.AppendLine();
            foreach (string line in RecentOperations(dataDirectory, 40)) text.AppendLine(line);
            return text.ToString();
        }

        /// <summary>
        /// Leaves out file sizes and the log but adds the licensee and workstation count; the text
        /// is wrapped so ToPrintableHtml can render it.
        /// </summary>
        internal static W6400StatusReport BuildInstalledStatus(string dataDirectory, AppData data)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(W6400Text.T("TermInstalledStatus") + " – " + W400Edition.VersionText);
            Line(text, "LabelTime", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            Line(text, "TermCustomerId", W1703EditionConfig.CustomerId + " · " + W1703EditionConfig.LegalLicenseeName);
            Line(text, "LabelInternalVersion", W400Edition.VersionText + " · " + W1703EditionConfig.EditionText);
            Line(text, "LabelLicense", W6320ProLicense.StatusText);
            Line(text, "AllowedWorkstations", W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture));
            Line(text, "LabelComputer", Environment.MachineName);
            Line(text, "ConfiguredRole", W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            Line(text, "TermLastBackup", LastBackup(dataDirectory));
            text.AppendLine(Counts(data));
            return new W6400StatusReport { CompleteText = text.ToString() };
        }

        internal static string ToPrintableHtml(W6400StatusReport report)
        {
            // A null report produces a valid but empty page.
            string text = report == null ? "" : report.CompleteText;
            // The text is HTML-encoded inside a pre element, so its line breaks and column
            // alignment survive printing.
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(W6400Text.T("TermInstalledStatus"))
                + "</title><style>@page{size:A4;margin:18mm}body{font-family:Consolas,monospace;font-size:10pt}pre{white-space:pre-wrap}</style></head><body><pre>"
                + System.Net.WebUtility.HtmlEncode(text) + "</pre></body></html>\n";
        }

        private static void Line(StringBuilder text, string key, string value) { text.AppendLine(W6400Text.T(key) + ": " + value); }

        /// <summary>
        /// A blank path adds no line. A path whose file is missing still gets a line, ending in the
        /// NotAvailable text.
        /// </summary>
        private static void FileLine(StringBuilder text, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            FileInfo file = new FileInfo(path);
            text.AppendLine(path + ": " + (file.Exists ? file.Length.ToString(CultureInfo.InvariantCulture) + " B · " + file.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : W6400Text.T("NotAvailable")));
        }

        private static string Counts(AppData data)
        {
            // With null data an empty string is returned, and the caller's AppendLine then leaves
            // a blank line.
            if (data == null) return "";
            return W500Localization.ProgramText("Wettkämpfe") + ": " + data.Competitions.Count + " · " + W500Localization.ProgramText("Mitglieder") + ": " + data.Members.Count
                + " · " + W500Localization.ProgramText("Vereine") + ": " + data.ClubDirectory.Count;
        }

        private static string LastBackup(string dataDirectory)
        {
            string folder = Path.Combine(dataDirectory, "Automatische-Sicherungen");
            // The newest file is chosen by UTC write time and shown in local time; ".sha256.txt"
            // side files are skipped so a checksum file never counts as a backup.
            FileInfo newest = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles().Where(x => !x.Name.EndsWith(".sha256.txt", StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault() : null;
            return newest == null ? W6400Text.T("NotAvailable") : newest.Name + " · " + newest.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> RecentOperations(string dataDirectory, int count)
        {
            string path = Path.Combine(dataDirectory, "Betriebsprotokoll", "W6400-Vorgaenge.txt");
            // The whole log is read and reversed, so the result is newest first, limited to count
            // lines, and empty when no log exists yet.
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Reverse().Take(count) : Enumerable.Empty<string>();
        }

        /// <summary>Writes UTF-8 (with or without BOM), reads it back and returns its SHA-256 (hex).</summary>
        internal static string WriteVerifiedTextFile(string path, string text, bool byteOrderMark)
        {
            // GetPreamble is empty when byteOrderMark is false and holds the three BOM bytes when
            // true. GetBytes itself never adds a BOM, so expected is exactly what should land on
            // disk.
            byte[] expected = new UTF8Encoding(byteOrderMark).GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            File.WriteAllBytes(path, expected);
            byte[] written = File.ReadAllBytes(path);
            // The bytes are read back and compared byte for byte; any difference throws
            // IOException carrying the path.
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
            // Only blank fields are filled, so an existing identity is never changed. Format "N"
            // yields 32 hex digits without dashes.
            if (string.IsNullOrWhiteSpace(record.DisciplineId)) record.DisciplineId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(record.OwnerCustomerId)) record.OwnerCustomerId = W1703EditionConfig.CustomerId;
        }

        internal static bool RequiresMetadataMigration(IEnumerable<CustomDisciplineRecord> records)
        {
            // A null list gives false, and null entries are ignored.
            return records != null && records.Any(x => x != null && (string.IsNullOrWhiteSpace(x.DisciplineId) || string.IsNullOrWhiteSpace(x.OwnerCustomerId)));
        }

        /// <summary>
        /// Ordinal exact comparison, so a record with a blank owner is not counted as owned here.
        /// </summary>
        internal static bool IsOwnedByCurrentCustomer(CustomDisciplineRecord record) { return string.Equals(record.OwnerCustomerId, W1703EditionConfig.CustomerId, StringComparison.Ordinal); }
        internal static void Hide(CustomDisciplineRecord record) { record.Hidden = true; }
        internal static void Restore(CustomDisciplineRecord record) { record.Hidden = false; }

        /// <summary>
        /// Deep copy by XML round-trip; only members the XmlSerializer handles are carried over.
        /// </summary>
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
            // Each field is trimmed and upper-cased, null becomes "", and the fields are joined by
            // '\n'. MaxPerShot uses "0.###", so 10.9 and 10.90 hash alike. Note, Hidden and the
            // identity fields are excluded.
            string text = string.Join("\n", new[] { record.Code, record.Name, record.WeaponType, record.Caliber, record.Distance, record.SeriesCount.ToString(CultureInfo.InvariantCulture), record.ShotsPerSeries.ToString(CultureInfo.InvariantCulture), record.MaxPerShot.ToString("0.###", CultureInfo.InvariantCulture), record.TimeText, record.Position, record.Target, record.RuleVersion }.Select(x => (x ?? "").Trim().ToUpperInvariant()));
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        /// <summary>
        /// A new record is added with its own identity. A changed record of another customer stays as it is and the
        /// edit is added as this customer's variant pointing at it; otherwise the selected record takes the edited values.
        /// </summary>
        internal static CustomDisciplineRecord SaveEditedRecord(List<CustomDisciplineRecord> records, CustomDisciplineRecord selected, CustomDisciplineRecord edited, out bool foreignSave)
        {
            // True only when the selected record belongs to another customer and its defining
            // fields differ. A note-only edit of a foreign record is therefore not a foreign save
            // and falls through to overwriting the selected record.
            foreignSave = selected != null && !IsOwnedByCurrentCustomer(selected) && !string.Equals(SemanticHash(selected), SemanticHash(edited), StringComparison.OrdinalIgnoreCase);
            // The code must be unique, ignoring case, among all records except the selected one.
            // The check runs before anything is changed, so a clash leaves the list untouched.
            if (records.Any(x => x != null && x != selected && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(W6400Text.T("CodeAlreadyExists"));
            if (selected == null || foreignSave)
            {
                edited.DisciplineId = Guid.NewGuid().ToString("N");
                edited.OwnerCustomerId = W1703EditionConfig.CustomerId;
                // The variant points back at the foreign record; a brand-new record has no origin.
                edited.OriginDisciplineId = foreignSave ? selected.DisciplineId : null;
                records.Add(edited);
                return edited;
            }
            // Older records without an id or owner gain them here before their content is
            // overwritten.
            EnsureMetadata(selected);
            CopyContent(edited, selected);
            return selected;
        }

        /// <summary>
        /// Copies the content fields including Note, but not DisciplineId, OwnerCustomerId,
        /// OriginDisciplineId or Hidden.
        /// </summary>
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
            // Works on a clone, so EnsureMetadata here does not alter the caller's list; ids
            // created for records that lack one exist only in the file.
            List<CustomDisciplineRecord> copy = CloneRecords(records);
            foreach (CustomDisciplineRecord record in copy) EnsureMetadata(record);
            string payload;
            // The XML is serialized without BOM and decoded back to a string, so PayloadHash and
            // ReadWfd see the same UTF-8 text.
            using (var stream = new MemoryStream()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { new XmlSerializer(typeof(List<CustomDisciplineRecord>)).Serialize(writer, copy); writer.Flush(); payload = Encoding.UTF8.GetString(stream.ToArray()); }
            string sha = PayloadHash(payload);
            // The file layout is the format line, "SHA256=" plus 64 hex characters, then the XML,
            // each part separated by '\n', written with no BOM.
            W6400ReportBuilder.WriteVerifiedTextFile(path, WfdFormat + "\n" + "SHA256=" + sha + "\n" + payload, false);
            // The file is parsed again, hash check included, and must yield as many records as
            // were exported.
            if (ReadWfd(path).Count != copy.Count) throw new IOException(path);
            return sha;
        }

        private static string PayloadHash(string payload) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", ""); }

        private static List<CustomDisciplineRecord> ReadWfd(string path)
        {
            string text = File.ReadAllText(path, new UTF8Encoding(false));
            // With the 21-character format line, first is 21. "SHA256=" plus 64 hex characters
            // puts second at 93.
            int first = text.IndexOf('\n'), second = first < 0 ? -1 : text.IndexOf('\n', first + 1);
            if (second < 0 || text.Substring(0, first).Trim() != WfdFormat || !text.Substring(first + 1, second - first - 1).StartsWith("SHA256=", StringComparison.Ordinal))
                throw new InvalidDataException(W6400Text.T("WfdInvalid"));
            string payload = text.Substring(second + 1);
            // The stored hash starts at first + 8, just after "SHA256=". With the numbers above
            // that is 29, over 93 - 21 - 8 = 64 characters.
            if (!string.Equals(text.Substring(first + 8, second - first - 8).Trim(), PayloadHash(payload), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(W6400Text.T("WfdHashMismatch"));
            // Null entries from the XML are dropped.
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
                // A record without an owner is assigned the current customer and so passes the
                // onlyOwn filter. One without an id gets a fresh id and is therefore always
                // treated as new.
                EnsureMetadata(incoming);
                if (onlyOwn && !IsSubmittedByCurrentCustomer(incoming)) { skipped++; continue; }
                // Matching is by DisciplineId only, ignoring case; the code is not used to find
                // the existing record.
                CustomDisciplineRecord existing = records.FirstOrDefault(x => x != null && string.Equals(x.DisciplineId, incoming.DisciplineId, StringComparison.OrdinalIgnoreCase));
                // The matched record is excluded, so a renamed code on the same discipline is
                // accepted. Records added earlier from the same file also take part in the check.
                if (records.Any(x => x != null && x != existing && string.Equals(x.Code, incoming.Code, StringComparison.OrdinalIgnoreCase)))
                {
                    report.Conflicts++;
                    report.Messages.Add(W6400Text.F("WfdConflict", incoming.Code, incoming.Name));
                    continue;
                }
                // New records are always shown. Existing records keep their Hidden state because
                // CopyContent does not copy it.
                if (existing == null) { incoming.Hidden = false; records.Add(incoming); added++; }
                else if (string.Equals(SemanticHash(existing), SemanticHash(incoming), StringComparison.OrdinalIgnoreCase) && existing.Note == incoming.Note) unchanged++;
                else { CopyContent(incoming, existing); updated++; }
            }
            // The summary goes first, with counts in the order added, updated, unchanged, skipped,
            // conflicts.
            report.Messages.Insert(0, W6400Text.F("WfdSummary", added, updated, unchanged, skipped, report.Conflicts));
            return report;
        }
    }
}
