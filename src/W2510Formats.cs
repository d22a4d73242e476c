using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W formats for members and rankings: XLSX, CSV and the W-MEMBERS-1 JSON.
    /// </summary>
    internal static class W2510FormatsCore
    {
        internal static readonly string[] Fields = { "Id", "FirstName", "LastName", "BirthDate", "Club", "MemberNumber", "FederationNumber", "StateFederationNumber", "Gender", "Email", "Phone", "Active", "Note" };

        internal static Dictionary<string, string> MemberFields(MemberRecord m)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Id", m.Id ?? "" }, { "FirstName", m.FirstName ?? "" }, { "LastName", m.LastName ?? "" }, { "BirthDate", m.BirthDate ?? "" },
                { "Club", m.Club ?? "" }, { "MemberNumber", m.MemberNumber ?? "" }, { "FederationNumber", m.FederationNumber ?? "" },
                { "StateFederationNumber", m.StateFederationNumber ?? "" }, { "Gender", m.Gender ?? "" }, { "Email", m.Email ?? "" },
                { "Phone", m.Phone ?? "" }, { "Active", m.Active ? "1" : "0" }, { "Note", m.Note ?? "" }
            };
        }

        /// <summary>SHA-256 (hex) of the XML form of the whole data.</summary>
        internal static string Fingerprint(AppData data)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            using (var sha = SHA256.Create())
            {
                new XmlSerializer(typeof(AppData)).Serialize(writer, data);
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(writer.ToString()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes to a temporary file next to the target, checks it, and only then moves it into
        /// place; the temporary file is removed on failure.
        /// </summary>
        internal static void Atomic(string path, Action<string> write, Action<string> verify)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                write(temp);
                verify(temp);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Quotes a CSV cell and defuses values a spreadsheet would run as a formula.</summary>
        internal static string SafeCsv(string value)
        {
            string text = value ?? "";
            if (text.Length > 0 && "=+-@\t\r".IndexOf(text[0]) >= 0) text = "'" + text;
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        internal static List<string> SheetNames(string path) { throw new NotImplementedException(); }
        internal static W2510Table ReadXlsx(string path, string sheet) { throw new NotImplementedException(); }
        internal static void WriteXlsx(string path, List<W2510Sheet> sheets) { throw new NotImplementedException(); }
        internal static W2510Table ReadCsv(string path, char delimiter) { throw new NotImplementedException(); }
        internal static string MembersJson(IEnumerable<MemberRecord> members, string version, bool demo) { throw new NotImplementedException(); }
        internal static List<W2510ImportRow> ReadMembersJson(string path) { throw new NotImplementedException(); }
        internal static Dictionary<string, int> GuessMapping(W2510Table table) { throw new NotImplementedException(); }
        internal static List<W2510ImportRow> Map(W2510Table table, Dictionary<string, int> mapping) { throw new NotImplementedException(); }
        internal static W2510MemberPlan Plan(AppData data, List<W2510ImportRow> rows) { throw new NotImplementedException(); }
        internal static void Apply(AppData data, W2510MemberPlan plan) { throw new NotImplementedException(); }
    }

    /// <summary>Excel registration template (2.3) and its read-back (2.4).</summary>
    internal static class XlsxLite
    {
        internal static void WriteRegistrationTemplate(string path, string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version) { throw new NotImplementedException(); }
        internal static RegistrationImportFile ReadRegistrationTemplate(string path) { throw new NotImplementedException(); }
    }

    /// <summary>Offline club CSV import: the plan built against a full snapshot.</summary>
    internal sealed class W2510ClubImportPlan
    {
        internal string OriginalFingerprint = "";

        internal static string Fingerprint(AppData data) { return W2510FormatsCore.Fingerprint(data); }

        internal static AppData Clone(AppData data)
        {
            var serializer = new XmlSerializer(typeof(AppData));
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, data);
                using (var reader = new StringReader(writer.ToString())) return (AppData)serializer.Deserialize(reader);
            }
        }

        internal void VerifyFingerprint(AppData data)
        {
            if (!string.Equals(Fingerprint(data), OriginalFingerprint, StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Changed"));
        }

        private AppData snapshot;
        private string sourceFile = "";
        internal readonly List<W2510ClubImportRow> Rows = new List<W2510ClubImportRow>();

        // Template column → club field, in the template's order.
        internal static readonly string[][] Columns = {
            new[] { "Vereinsname", "Name" }, new[] { "Kurzname", "ShortName" }, new[] { "Strasse", "StreetAddress" }, new[] { "PLZ", "PostalCode" },
            new[] { "Ort", "City" }, new[] { "Bundesland", "State" }, new[] { "Verband", "Federation" }, new[] { "Landesverband", "StateFederation" },
            new[] { "Bezirk_Kreis_Landesgruppe", "District" }, new[] { "Website", "Website" }, new[] { "E-Mail", "Email" }, new[] { "Ansprechpartner", "ContactName" },
            new[] { "Funktion", "ContactRole" }, new[] { "Kontakt-E-Mail", "ContactEmail" }, new[] { "Telefon", "Phone" }, new[] { "Weitere_Kontakte", "AdditionalContactsText" },
            new[] { "Bevorzugte_Ausgabe", "PreferredDispatch" }, new[] { "Kontakt_geprueft_am", "LastContactCheck" }, new[] { "Vereinskennung", "OrganizationCode" },
            new[] { "Aliase", "AliasesText" }, new[] { "Datenquelle", "DataSource" } };

        /// <summary>
        /// Reads the club CSV (template layout) against a copy of the full snapshot: each row becomes a new club or
        /// the differences to the club with the same code or name; blank cells keep existing values.
        /// </summary>
        internal static W2510ClubImportPlan Read(AppData snapshot, string path)
        {
            var plan = new W2510ClubImportPlan { snapshot = Clone(snapshot), OriginalFingerprint = Fingerprint(snapshot), sourceFile = Path.GetFileName(path) };
            List<string> lines = File.ReadAllLines(path, Encoding.UTF8).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (lines.Count == 0) throw new InvalidDataException(W2510ClubText.T("Failed"));
            List<string> header = W31ClubDirectoryForm.ParseCsvLine(lines[0]);
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count; i++) if (!map.ContainsKey(header[i].Trim())) map[header[i].Trim()] = i;
            if (!map.ContainsKey("Vereinsname")) throw new InvalidDataException(W2510ClubText.T("Failed") + ": Vereinsname");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int line = 1; line < lines.Count; line++)
            {
                List<string> values = W31ClubDirectoryForm.ParseCsvLine(lines[line]);
                var row = new W2510ClubImportRow { Line = line + 1 };
                foreach (string[] column in Columns) row.Values[column[1]] = W31ClubDirectoryForm.CsvValue(values, map, column[0]).Trim();
                string name = row.Values["Name"], code = row.Values["OrganizationCode"];
                DateTime check;
                if (row.Values["LastContactCheck"].Length > 0)
                    row.Values["LastContactCheck"] = W31ClubDirectoryForm.TryParseImportedDate(row.Values["LastContactCheck"], out check) ? check.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
                ClubDirectoryRecord existing = plan.snapshot.ClubDirectory.FirstOrDefault(x => x != null && code.Length > 0 && string.Equals(x.OrganizationCode, code, StringComparison.OrdinalIgnoreCase))
                    ?? plan.snapshot.ClubDirectory.FirstOrDefault(x => x != null && name.Length > 0 && W31ClubDirectoryTools.SearchKey(x.Name) == W31ClubDirectoryTools.SearchKey(name));
                if (name.Length == 0 && existing == null || !seen.Add(existing != null ? existing.Id : W31ClubDirectoryTools.SearchKey(name))) { row.Skipped = true; plan.Rows.Add(row); continue; }
                if (existing != null) { row.ExistingId = existing.Id; row.Name = existing.Name; if (name.Length == 0) row.Values["Name"] = existing.Name; }
                else row.Name = name;
                foreach (string[] column in Columns)
                {
                    string after = row.Values[column[1]], before = existing == null ? "" : FieldText(existing, column[1]);
                    if (after.Length > 0 && !string.Equals(before, after, StringComparison.Ordinal)) row.Differences.Add(new W2510ClubDifference { Field = column[0], Before = before, After = after });
                }
                plan.Rows.Add(row);
            }
            return plan;
        }

        private static string FieldText(ClubDirectoryRecord club, string field)
        {
            if (field == "LastContactCheck") return club.LastContactCheck == DateTime.MinValue ? "" : club.LastContactCheck.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return Convert.ToString(typeof(ClubDirectoryRecord).GetProperty(field).GetValue(club, null), CultureInfo.InvariantCulture) ?? "";
        }

        private static string ClubSections(AppData data)
        {
            var text = new StringBuilder();
            foreach (object part in new object[] { data.Clubs, data.ClubDirectory, data.Organizations, data.ImportLogs })
                using (var writer = new StringWriter(CultureInfo.InvariantCulture)) { new XmlSerializer(part.GetType()).Serialize(writer, part); text.Append(writer.ToString()); }
            return text.ToString();
        }

        /// <summary>True while the club lists, directory, organisations and import log of data equal those of the snapshot.</summary>
        internal bool ClubSectionsMatch(AppData data) { return string.Equals(ClubSections(data), ClubSections(snapshot), StringComparison.Ordinal); }

        /// <summary>A fresh copy of the snapshot with the rows applied, the organisations synchronised and an import log entry.</summary>
        internal AppData BuildCandidate()
        {
            AppData candidate = Clone(snapshot);
            var log = new ImportLogRecord { SourceSystem = "W", SourceFile = sourceFile, ImportType = "Vereins-CSV" };
            foreach (W2510ClubImportRow row in Rows)
            {
                if (row.Skipped || row.Differences.Count == 0) { log.SkippedRecords++; continue; }
                ClubDirectoryRecord club = row.ExistingId == null ? new ClubDirectoryRecord { UserDefined = true } : candidate.ClubDirectory.First(x => x != null && x.Id == row.ExistingId);
                foreach (W2510ClubDifference difference in row.Differences)
                {
                    string field = Columns.First(x => x[0] == difference.Field)[1];
                    if (field == "LastContactCheck") club.LastContactCheck = DateTime.ParseExact(difference.After, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                    else typeof(ClubDirectoryRecord).GetProperty(field).SetValue(club, difference.After, null);
                }
                club.OrganizationCode = W3DataTools.AssignedOrganizationCode(club.Name, club.OrganizationCode);
                club.ModifiedAt = DateTime.Now; club.Revision = Math.Max(1, club.Revision) + 1; club.SourceSystem = "W"; club.DataStatus = "importiert";
                if (string.IsNullOrWhiteSpace(club.PreferredDispatch)) club.PreferredDispatch = "E-Mail-Programm";
                if (row.ExistingId == null) { candidate.ClubDirectory.Add(club); log.NewRecords++; } else log.UpdatedRecords++;
                if (!candidate.Clubs.Any(x => string.Equals(x, club.Name, StringComparison.OrdinalIgnoreCase))) candidate.Clubs.Add(club.Name);
                W31ClubDirectoryTools.SynchronizeOrganization(candidate, club);
            }
            log.Details = Summary();
            candidate.ImportLogs.Add(log);
            return candidate;
        }

        internal string Summary()
        {
            int added = Rows.Count(x => !x.Skipped && x.ExistingId == null && x.Differences.Count > 0), changed = Rows.Count(x => !x.Skipped && x.ExistingId != null && x.Differences.Count > 0);
            return string.Format(CultureInfo.CurrentCulture, W2510FormatsText.T("Summary"), added, changed, Rows.Count - added - changed);
        }
    }

    internal sealed class W2510ClubImportRow
    {
        internal int Line;
        internal string Name = "";
        internal string ExistingId;
        internal bool Skipped;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly List<W2510ClubDifference> Differences = new List<W2510ClubDifference>();
    }

    internal static class W2510ClubImportUi
    {
        /// <summary>Shows every row with its field changes; true only when the user takes them over.</summary>
        internal static bool Review(IWin32Window owner, W2510ClubImportPlan plan)
        {
            using (var form = new Form { Text = W2510ClubText.T("Preview"), StartPosition = FormStartPosition.CenterParent, Size = new System.Drawing.Size(1000, 640), MinimumSize = new System.Drawing.Size(760, 480) })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
                foreach (string key in new[] { "Row", "Name", "Status", "Field", "Before", "After" }) grid.Columns.Add(key, W2510FormatsText.T(key));
                foreach (W2510ClubImportRow row in plan.Rows)
                {
                    string status = row.Skipped || row.Differences.Count == 0 ? W2510FormatsText.T("Same") : row.ExistingId == null ? W2510FormatsText.T("New") : W2510FormatsText.T("Conflict");
                    if (row.Differences.Count == 0 || row.Skipped) grid.Rows.Add(row.Line, row.Name, status, "", "", "");
                    foreach (W2510ClubDifference difference in row.Skipped ? new List<W2510ClubDifference>() : row.Differences) grid.Rows.Add(row.Line, row.Name, status, difference.Field, difference.Before, difference.After);
                }
                var summary = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), Text = Summary(plan) + "\r\n" + W2510FormatsText.T("BlankRule") };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
                var cancel = new Button { Text = W2510FormatsText.T("Cancel"), DialogResult = DialogResult.Cancel, Width = 140, Height = 38 };
                var apply = new Button { Text = W2510FormatsText.T("Apply"), DialogResult = DialogResult.OK, Width = 140, Height = 38, Enabled = plan.Rows.Any(x => !x.Skipped && x.Differences.Count > 0) };
                buttons.Controls.Add(cancel); buttons.Controls.Add(apply);
                form.Controls.Add(grid); form.Controls.Add(summary); form.Controls.Add(buttons);
                form.AcceptButton = apply; form.CancelButton = cancel;
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK;
            }
        }

        internal static string Summary(W2510ClubImportPlan plan) { return plan.Summary(); }
    }

    /// <summary>Windows speech recogniser behind the voice input (host component).</summary>
    internal sealed class W2510VoiceWindows : IDisposable
    {
        private readonly System.Speech.Recognition.SpeechRecognitionEngine engine;

        private W2510VoiceWindows(System.Speech.Recognition.SpeechRecognitionEngine engine) { this.engine = engine; }

        /// <summary>Dictation from the default microphone; each phrase goes to recognized, the end (with its error) to completed.</summary>
        internal static W2510VoiceWindows Start(string language, Action<string> recognized, Action<Exception> completed)
        {
            var engine = new System.Speech.Recognition.SpeechRecognitionEngine(System.Globalization.CultureInfo.CreateSpecificCulture(language ?? "de"));
            try
            {
                engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                engine.SetInputToDefaultAudioDevice();
                engine.SpeechRecognized += (sender, args) => recognized(args.Result.Text);
                engine.RecognizeCompleted += (sender, args) => completed(args.Error);
                engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
            }
            catch { engine.Dispose(); throw; }
            return new W2510VoiceWindows(engine);
        }

        public void Dispose() { engine.RecognizeAsyncCancel(); engine.Dispose(); }
    }
}
