/*
 * Handles the starter exchange between W installations. W1800Storage keeps the feature switches
 * and the exchange store (invitations, submissions, audit) as XML files in the data directory, and
 * reads and writes .wsx packages made of a format line, a SHA-256 line and the package XML.
 * W1800Mail builds a MIME .eml draft with attachments and opens it. The plain data classes carry
 * defaults for XmlSerializer. The MainForm methods create a submission from a stored invitation in
 * a grid dialog, import submissions with revision checks and audit records, and take in a
 * catalogue supplement that is removed again when loading it reports a failure; each loads the
 * store file fresh and saves it back.
 */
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
        /// <summary>
        /// Both names are relative to the data directory passed to each call.
        /// </summary>
        private const string SettingsFile = "W1800-Funktionsschalter.xml";
        private const string StoreFile = "W1800-Starteraustausch.xml";

        /// <summary>
        /// A missing settings file gives the defaults: all three switches on, empty club id and
        /// reply address.
        /// </summary>
        internal static W1800FeatureSettings LoadSettings(string dataDirectory) { return ReadXml<W1800FeatureSettings>(Path.Combine(dataDirectory, SettingsFile)); }
        internal static void SaveSettings(string dataDirectory, W1800FeatureSettings settings) { WriteXml(Path.Combine(dataDirectory, SettingsFile), settings); }
        /// <summary>
        /// A missing store file gives three empty lists.
        /// </summary>
        internal static W1800ExchangeStoreData LoadExchangeStore(string dataDirectory) { return ReadXml<W1800ExchangeStoreData>(Path.Combine(dataDirectory, StoreFile)); }
        internal static void SaveExchangeStore(string dataDirectory, W1800ExchangeStoreData store) { WriteXml(Path.Combine(dataDirectory, StoreFile), store); }
        /// <summary>
        /// Must be the first line of every .wsx; LoadStarterPackage compares it after Trim.
        /// </summary>
        private const string PackageFormat = "W-STARTERAUSTAUSCH-1";

        /// <summary>.wsx: the format line, "SHA256=" of the XML below, then the package as XML (UTF-8).</summary>
        internal static W1800StarterPackage LoadStarterPackage(string path)
        {
            string text = File.ReadAllText(path, new UTF8Encoding(false));
            // Positions of the first two '\n'; second is -1 when either is missing. For
            // "W-STARTERAUSTAUSCH-1\nSHA256=...\n<?xml..." first is 20.
            int first = text.IndexOf('\n'), second = first < 0 ? -1 : text.IndexOf('\n', first + 1);
            // Trim lets a "\r\n" line end pass; the file is refused without the format line or the
            // "SHA256=" prefix on line two.
            if (second < 0 || text.Substring(0, first).Trim() != PackageFormat || !text.Substring(first + 1, second - first - 1).StartsWith("SHA256=", StringComparison.Ordinal))
                throw new InvalidDataException("Die Datei ist kein W-Starteraustauschpaket.");
            // The payload is everything after the second newline, hashed exactly as read, so any
            // changed character gives a mismatch.
            string payload = text.Substring(second + 1);
            // Substring(7) drops "SHA256="; case is ignored, so upper- and lower-case hex both
            // match.
            if (!string.Equals(text.Substring(first + 1, second - first - 1).Substring(7).Trim(), PayloadHash(payload), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die SHA-256-Prüfsumme des Pakets stimmt nicht; die Datei wurde verändert oder ist beschädigt.");
            W1800StarterPackage package;
            // Only the verified payload text is deserialized.
            using (var reader = new StringReader(payload)) package = (W1800StarterPackage)new XmlSerializer(typeof(W1800StarterPackage)).Deserialize(reader);
            // Needs a non-blank id, Revision of at least 1 and one of the two type strings; a
            // package with Revision 0 is refused.
            if (package == null || string.IsNullOrWhiteSpace(package.PackageId) || package.Revision < 1 || (package.PackageType != "Invitation" && package.PackageType != "Submission"))
                throw new InvalidDataException("Das Paket ist unvollständig (Kennung, Art oder Revision fehlt).");
            return package;
        }

        /// <summary>
        /// A package without an id gets a stable one, so every revision keeps it: an invitation per
        /// competition and guest club, a submission per invitation. The file is read back and checked
        /// before it replaces the target.
        /// </summary>
        internal static void SaveStarterPackage(string path, W1800StarterPackage package)
        {
            // The parts are "package", type, competition, host and parent; the last part is empty
            // when a parent is set, otherwise the guest club id, or its name when the id is blank,
            // trimmed and lower-cased. Guest names "SV Nord" and " sv nord " therefore give the
            // same id.
            if (string.IsNullOrWhiteSpace(package.PackageId))
                package.PackageId = StableId(new[] { "package", package.PackageType, package.CompetitionId, package.HostClubId, package.ParentPackageId, !string.IsNullOrEmpty(package.ParentPackageId) ? "" : string.IsNullOrWhiteSpace(package.GuestClubId) ? (package.GuestClubName ?? "").Trim().ToLowerInvariant() : package.GuestClubId.Trim().ToLowerInvariant() });
            string payload;
            // Utf8StringWriter makes the XML declaration say utf-8 rather than StringWriter's
            // utf-16, matching the UTF-8 file.
            using (var writer = new Utf8StringWriter()) { new XmlSerializer(typeof(W1800StarterPackage)).Serialize(writer, package); payload = writer.ToString(); }
            // GetFullPath gives a real folder even for a bare name such as "x.wsx", whose
            // GetDirectoryName alone would be empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            // The hash is taken from the same payload string written after the second "\n"; the
            // header lines end in "\n" only.
            File.WriteAllText(temp, PackageFormat + "\nSHA256=" + PayloadHash(payload) + "\n" + payload, new UTF8Encoding(false));
            try
            {
                // Read back through LoadStarterPackage, so format, hash and required fields are
                // checked on what was written.
                W1800StarterPackage check = LoadStarterPackage(temp);
                // Also compares id, revision and entry count with the object in memory.
                if (check.PackageId != package.PackageId || check.Revision != package.Revision || check.Entries.Count != package.Entries.Count) throw new InvalidDataException("Das geschriebene Paket weicht ab.");
                // The old file is deleted first because File.Move does not overwrite.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes of the payload, as 64 upper-case hex characters.
        /// </summary>
        private static string PayloadHash(string payload) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", ""); }

        private sealed class Utf8StringWriter : StringWriter { public override Encoding Encoding { get { return Encoding.UTF8; } } }

        /// <summary>The same parts always give the same id: SHA-256 (hex) of the joined parts.</summary>
        internal static string StableId(string[] parts)
        {
            // Parts are joined with U+001F and nulls read as "", so {"a","bc"} and {"ab","c"} give
            // different ids; the hex is lower case, unlike PayloadHash.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\u001F", parts.Select(x => x ?? ""))))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A missing file gives a new object with its defaults.</summary>
        internal static T ReadXml<T>(string path) where T : new()
        {
            // No file is created here; only a save writes one.
            if (!File.Exists(path)) return new T();
            using (var stream = File.OpenRead(path)) return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>Written to a temporary file first and then moved over the old file.</summary>
        internal static void WriteXml<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Fixed temporary name; File.Create overwrites any earlier leftover of the same name.
            string temp = path + ".tmp";
            using (var stream = File.Create(temp)) new XmlSerializer(typeof(T)).Serialize(stream, value);
            // File.Replace needs an existing destination, hence Move for the first write.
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
            // Any exception, such as an unreadable attachment or no program for .eml, ends in
            // false with nothing shown.
            try
            {
                // Drafts collect in the per-user temp folder; nothing here deletes them.
                string folder = Path.Combine(Path.GetTempPath(), "W-Mail");
                Directory.CreateDirectory(folder);
                // A millisecond timestamp in invariant culture keeps consecutive drafts apart.
                string path = Path.Combine(folder, "W-Entwurf-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".eml");
                // A random boundary per draft; the base64 parts cannot contain it.
                string boundary = "W-" + Guid.NewGuid().ToString("N");
                var mail = new StringBuilder();
                // The X-Unsent header asks the mail program to open the message as an unsent
                // draft; the recipient is written as given, the subject encoded.
                mail.Append("X-Unsent: 1\r\nTo: " + (to ?? "") + "\r\nSubject: " + Header(subject) + "\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
                // The body is UTF-8 in base64 with line breaks inserted every 76 characters.
                mail.Append("--" + boundary + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? ""), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                // A null array or blank names are skipped; a missing file throws and makes the
                // method return false.
                foreach (string file in (attachments ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    // The file name is encoded like the subject, so non-ASCII names are kept.
                    string name = Header(Path.GetFileName(file));
                    mail.Append("--" + boundary + "\r\nContent-Type: application/octet-stream; name=\"" + name + "\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n" + Convert.ToBase64String(File.ReadAllBytes(file), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                }
                // The boundary with a trailing "--" closes the multipart body.
                mail.Append("--" + boundary + "--\r\n");
                File.WriteAllText(path, mail.ToString(), new UTF8Encoding(false));
                // UseShellExecute opens the .eml with the program registered for that file type.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A MIME encoded word: "Ä" is UTF-8 C3 84, base64 "w4Q=", giving "=?utf-8?B?w4Q=?=".
        /// </summary>
        internal static string Header(string text) { return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")) + "?="; }
    }

    /// <summary>
    /// The initializer values apply when the file is missing and to elements absent from the XML.
    /// </summary>
    public class W1800FeatureSettings
    {
        public bool StarterExchangeEnabled { get; set; } = true;
        public bool StarterExchangeImportEnabled { get; set; } = true;
        public bool StarterExchangeExportEnabled { get; set; } = true;
        public string LocalClubId { get; set; } = "";
        public string ReplyToEmail { get; set; } = "";
    }

    /// <summary>
    /// Status values used by the code are "neu", "geändert" and "abgemeldet".
    /// </summary>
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
        /// <summary>
        /// Stays empty until SaveStarterPackage assigns a StableId.
        /// </summary>
        public string PackageId { get; set; } = "";
        /// <summary>
        /// Must be "Invitation" or "Submission", or LoadStarterPackage refuses the file.
        /// </summary>
        public string PackageType { get; set; } = "";
        /// <summary>
        /// For a submission, the PackageId of its invitation; the import looks it up among stored
        /// invitations.
        /// </summary>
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
        /// <summary>
        /// These three lists become the choices of the Disziplin, Klasse and Start columns.
        /// </summary>
        public List<string> AllowedDisciplines { get; set; } = new List<string>();
        public List<string> AllowedClasses { get; set; } = new List<string>();
        public List<string> AllowedStarts { get; set; } = new List<string>();
        public List<W1800StarterEntry> Entries { get; set; } = new List<W1800StarterEntry>();
    }

    /// <summary>
    /// One line per import, rejection or catalogue supplement, kept in the store's Audit list.
    /// </summary>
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
        /// <summary>
        /// "Schützen melden": pick a read invitation and the shooters with discipline, class and start;
        /// InvitationSubmissionScope.CreateSubmission writes the package. The latest earlier submission fills the rows in.
        /// </summary>
        private void CreateW1800SubmissionPackage()
        {
            // In read-only mode a notice is shown and nothing else happens.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // Newest competition first; the combo items below are added in this order, so
            // SelectedIndex indexes this list directly.
            List<W1800StarterPackage> invitations = W1800Storage.LoadExchangeStore(dataDirectory).Invitations.Where(x => x != null).OrderByDescending(x => x.CompetitionDate).ToList();
            if (invitations.Count == 0)
            {
                W500Localization.ShowMessage("Es wurde noch kein Einladungspaket eingelesen.");
                return;
            }
            using (Form dialog = new Form())
            {
                dialog.Text = W1800Text.T("Schützen melden");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new System.Drawing.Size(1100, 680);
                // The scope carries the chosen invitation to the fill step and to the button
                // handlers.
                var scope = new InvitationScope { form = dialog, owner = this };
                ComboBox invitationBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                // Each item reads date – name – host (R revision, Meldefrist deadline).
                foreach (string item in invitations.Select(x => x.CompetitionDate.ToString("dd.MM.yyyy") + " – " + x.CompetitionName + " – " + x.HostClubName + " (R" + x.Revision + ", " + W1800Text.T("Meldefrist") + " " + x.Deadline.ToString("dd.MM.yyyy") + ")")) invitationBox.Items.Add(item);
                // Users can neither add nor delete rows, so the grid always holds exactly the
                // listed members.
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = W1800Text.T("Melden"), FillWeight = 40 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = W1800Text.T("Schütze"), ReadOnly = true });
                grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Status", HeaderText = W1800Text.T("Status"), DataSource = new[] { "neu", "geändert", "abgemeldet" }, FillWeight = 60 });
                grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Discipline", HeaderText = W1800Text.T("Disziplin") });
                grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Class", HeaderText = W1800Text.T("Klasse") });
                grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Start", HeaderText = W1800Text.T("Start") });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Team", HeaderText = W1800Text.T("Mannschaft") });
                // Rebuilds the three choice columns and all rows for the selected invitation.
                Action fill = delegate
                {
                    scope.invitation = invitations[invitationBox.SelectedIndex];
                    ((DataGridViewComboBoxColumn)grid.Columns["Discipline"]).DataSource = scope.invitation.AllowedDisciplines.ToList();
                    ((DataGridViewComboBoxColumn)grid.Columns["Class"]).DataSource = scope.invitation.AllowedClasses.ToList();
                    ((DataGridViewComboBoxColumn)grid.Columns["Start"]).DataSource = scope.invitation.AllowedStarts.ToList();
                    // The store is reloaded on each selection; among submissions passing
                    // scope.IsFollowUpPackage, the highest Revision supplies earlier values.
                    W1800StarterPackage previous = W1800Storage.LoadExchangeStore(dataDirectory).Submissions.Where(scope.IsFollowUpPackage).OrderByDescending(x => x.Revision).FirstOrDefault();
                    grid.Rows.Clear();
                    // Null members are skipped; rows are sorted by last name, then first name.
                    foreach (MemberRecord member in data.Members.Where(x => x != null).OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
                    {
                        // Matched by member Id; the first matching entry is used.
                        W1800StarterEntry last = previous == null ? null : previous.Entries.FirstOrDefault(x => x.MemberId == member.Id);
                        // Keeps an earlier value only if the invitation still allows it, else
                        // selects the single option or leaves the cell empty. Allowed {"LG"} with
                        // earlier "LP" gives "LG"; allowed {"LG","LP"} with no earlier value gives
                        // null.
                        Func<List<string>, string, string> pick = (allowed, value) => allowed.Contains(value) ? value : allowed.Count == 1 ? allowed[0] : null;
                        // Ticked only for members in the earlier submission; others start with
                        // status "neu" and an empty team.
                        int index = grid.Rows.Add(last != null, member.LastName + ", " + member.FirstName, last == null ? "neu" : last.Status,
                            pick(scope.invitation.AllowedDisciplines, last == null ? null : last.Discipline), pick(scope.invitation.AllowedClasses, last == null ? null : last.ClassName),
                            pick(scope.invitation.AllowedStarts, last == null ? null : last.StartLabel), last == null ? "" : last.Team);
                        // The Tag keeps the MemberRecord for the submission handler.
                        grid.Rows[index].Tag = member;
                    }
                };
                // Setting SelectedIndex to 0 further down fires this, so the grid is filled before
                // the dialog is shown.
                invitationBox.SelectedIndexChanged += delegate { fill(); };
                var handler = new InvitationSubmissionScope { grid = grid, invitationScope = scope };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                // With RightToLeft flow the first button added, Abbrechen, sits rightmost.
                buttons.Controls.Add(MakeButton(W1800Text.T("Abbrechen"), scope.CloseForm, false));
                buttons.Controls.Add(MakeButton(W1800Text.T("Startermeldung erstellen"), handler.CreateSubmission, true));
                // Controls added later are docked first, so Top and Bottom are placed before the
                // grid, which fills the remaining space.
                dialog.Controls.Add(grid);
                dialog.Controls.Add(invitationBox);
                dialog.Controls.Add(buttons);
                invitationBox.SelectedIndex = 0;
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// Reads starter submissions (.wsx) sent back for this club's invitations. Only a newer revision
        /// replaces a stored one; the counts compare it with the stored revision. Each accepted one
        /// marks its club in the 8.0 campaign.
        /// </summary>
        private void ImportW1800SubmissionPackages()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "W-Starteraustausch (*.wsx)|*.wsx", Multiselect = true, Title = W1800Text.T("Starterliste einlesen") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The store is loaded once, changed for every file and saved once, including audit
                // lines for refused files.
                W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                int accepted = 0, skipped = 0;
                foreach (string path in dialog.FileNames)
                {
                    try
                    {
                        // Format, hash or field errors throw into the catch below, which counts
                        // and audits the file.
                        W1800StarterPackage package = W1800Storage.LoadStarterPackage(path);
                        if (package.PackageType != "Submission") throw new InvalidDataException("Die Datei ist keine Startermeldung.");
                        // The parent must be an invitation stored here.
                        if (!store.Invitations.Any(x => x != null && x.PackageId == package.ParentPackageId)) throw new InvalidDataException("Zu dieser Startermeldung gibt es hier keine Einladung.");
                        W1800StarterPackage existing = store.Submissions.FirstOrDefault(x => x != null && x.PackageId == package.PackageId);
                        // An equal or older revision is counted as skipped without an audit line.
                        if (existing != null && existing.Revision >= package.Revision) { skipped++; continue; }
                        List<W1800StarterEntry> before = existing == null ? new List<W1800StarterEntry>() : existing.Entries;
                        // Counts every "abgemeldet" entry, whether it was stored before or not.
                        int removed = package.Entries.Count(x => x.Status == "abgemeldet");
                        // New entries are those not withdrawn whose RecordId is absent from the
                        // stored revision; the rest count as updated. Five entries with one
                        // withdrawn and two new give 2 updated.
                        int added = package.Entries.Count(x => x.Status != "abgemeldet" && !before.Any(y => y.RecordId == x.RecordId));
                        // The stored revision is replaced, not kept beside the new one.
                        if (existing != null) store.Submissions.Remove(existing);
                        store.Submissions.Add(package);
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung eingelesen", PackageId = package.PackageId, ParentPackageId = package.ParentPackageId, CompetitionId = package.CompetitionId, ClubName = package.GuestClubName, Revision = package.Revision, NewRecords = added, UpdatedRecords = package.Entries.Count - added - removed, RemovedRecords = removed, SourceFile = path, Details = "SHA-256 geprüft" });
                        UpdateW2007FromSubmission(package);
                        accepted++;
                    }
                    catch (Exception ex)
                    {
                        // A refused file adds one skipped record with the exception text.
                        skipped++;
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung abgelehnt", SourceFile = path, SkippedRecords = 1, Details = ex.Message });
                    }
                }
                // Saved even when nothing was accepted, so refusals stay in the audit.
                W1800Storage.SaveExchangeStore(dataDirectory, store);
                // Program data is saved only when at least one package was accepted.
                if (accepted > 0) SaveData();
                W500Localization.ShowMessage("Startermeldungen eingelesen: " + accepted + "\nÜbersprungen/abgelehnt: " + skipped, W1800Text.T("Starterliste einlesen"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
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
                // KATALOGE lies beside the executable, not in the user's data folder.
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
                // A second-resolution timestamp plus the sanitized original name.
                string target = Path.Combine(folder, "Ergaenzung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + SanitizeW1800FileName(Path.GetFileName(dialog.FileName)));
                try
                {
                    // The Discipline count only feeds the question; malformed XML throws here,
                    // before anything is copied.
                    int entries = System.Xml.Linq.XDocument.Load(dialog.FileName).Descendants("Discipline").Count();
                    // No is the default button; any answer but Yes returns without changes.
                    if (W500Localization.ShowMessage(W1800Text.T("Katalogeinträge: ") + entries + "\r\n\r\n" + W1800Text.T("Die Katalogergänzung prüfen und übernehmen? Vorher wird eine Schutzsicherung angelegt."), title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The backup is made before the copy, and its path is shown in the success
                    // message.
                    string backup = CreateW1703ImportSafetyBackup();
                    Directory.CreateDirectory(folder);
                    // Overwrite is false, so an existing file of the same name throws.
                    File.Copy(dialog.FileName, target, false);
                    // Cleared first so the value read afterwards belongs to this reload only, then
                    // cleared again.
                    catalogLoadFailure = "";
                    LoadExternalDisciplineCatalogs();
                    string failure = catalogLoadFailure;
                    catalogLoadFailure = "";
                    // A reported failure deletes the copied file before rejecting, so KATALOGE
                    // holds what it held before.
                    if (failure.Length > 0) { File.Delete(target); throw new InvalidDataException(failure); }
                    // The flag is set while the filters refresh and restored even if
                    // RefreshCatalogFilters throws.
                    bool previous = suppressProfileApplication;
                    try { suppressProfileApplication = true; RefreshCatalogFilters(); } finally { suppressProfileApplication = previous; }
                    W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                    // The audit keeps the source name, the entry count and the target path.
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
            // Split at each invalid character and joined with "_": "a:b?.xml" becomes "a_b_.xml".
            string text = string.Join("_", (value ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
            // An empty or blank result becomes "W".
            return text.Length == 0 ? "W" : text;
        }
    }
}
