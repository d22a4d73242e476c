using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>One incoming SMX record against the stored session, with the user's decision.</summary>
    internal sealed class W1101ExchangePreview
    {
        internal SmxJsonNode Incoming;
        internal MobileSessionRecord Existing;
        internal string Status;
        internal string Reason;
        internal bool Conflict;
        internal bool CanApplyIncoming;
        internal bool Apply;
        internal string LocalDisciplineKey;
        internal string ExternalCompetitionId;
        internal string RuleChecksum;
    }

    /// <summary>SMX exchange with the M app: preview, capture, corrections and return packages.</summary>
    internal static class W1101Exchange
    {
        internal static bool IsWithdrawn(string recordStatus)
        {
            return new[] { "zurueckgezogen", "zurückgezogen", "withdrawn", "gelöscht", "geloescht", "deleted" }.Any(x => string.Equals(x, (recordStatus ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsExtended(SmxJsonNode root) { throw new NotImplementedException(); }

        internal static List<W1101ExchangePreview> Preview(SmxJsonNode root, IEnumerable<MobileSessionRecord> sessions) { throw new NotImplementedException(); }

        /// <summary>Only an explicit "M-Stand" takes the incoming record, and only where it may be applied.</summary>
        internal static bool ShouldApply(W1101ExchangePreview item, string decision) { return item.CanApplyIncoming && decision == "M-Stand"; }

        internal static MemberRecord ResolveMember(IEnumerable<MemberRecord> members, SmxJsonNode sender, IEnumerable<MobileSessionRecord> sessions) { throw new NotImplementedException(); }

        internal static void ValidateMembershipOwner(string ownerMemberId, string memberId)
        {
            if (!string.IsNullOrEmpty(ownerMemberId) && !string.Equals(ownerMemberId, memberId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Mitgliedschaft gehört zu einem anderen Schützen. Der Import wurde abgebrochen.");
        }

        internal static void Capture(MobileSessionRecord target, SmxJsonNode source, SmxJsonNode package) { throw new NotImplementedException(); }

        internal static void ApplySnapshot(MobileSessionRecord session, SmxJsonNode snapshot) { throw new NotImplementedException(); }

        internal static void ValidateSnapshot(SmxJsonNode snapshot) { throw new NotImplementedException(); }

        internal static void SetCorrectedTotal(SmxJsonNode snapshot, string total) { throw new NotImplementedException(); }

        internal static string SemanticRuleChecksum(SmxJsonNode snapshot) { throw new NotImplementedException(); }

        internal static SmxJsonNode CreateReturn(IEnumerable<MobileSessionRecord> sessions, string packageId, DateTime createdUtc) { throw new NotImplementedException(); }

        internal static MobileSessionRecord PrepareNativeReturn(CompetitionRecord competition, ParticipantResult participant, MemberRecord recipientMember, string recipient, MobileSessionRecord existing, DateTime createdUtc, int place, int participantCount) { throw new NotImplementedException(); }

        internal static void Set(SmxJsonNode node, string name, SmxJsonNode value) { node.Set(name, value); }

        internal static SmxJsonNode Number(int value) { return SmxJsonNode.Number(value); }

        internal static SmxJsonNode String(string value) { return SmxJsonNode.String(value); }

        /// <summary>Compact JSON with sorted members; "null" for a missing node.</summary>
        internal static string Canonical(SmxJsonNode node) { return node == null ? "null" : node.ToCanonicalJson(); }

        /// <summary>64 lowercase hex characters of the UTF-8 SHA-256.</summary>
        internal static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    internal sealed class W1101PerformanceSample
    {
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public string Discipline { get; set; }
        public string RuleVersion { get; set; }
        public string RuleKey { get; set; }
        public string Source { get; set; }
        public string ScoreUnit { get; set; }
        public bool DerivedMetricsAvailable { get; set; }
        public decimal Total { get; set; }
        public decimal Maximum { get; set; }
        public decimal? Percent { get; set; }
    }

    internal static class W1101Performance
    {
        internal static List<W1101PerformanceSample> Build(AppData data, string memberId, DateTime from, DateTime to, string type) { throw new NotImplementedException(); }

        /// <summary>Session type as compared in lists: trimmed, lower case ("training", "wettkampf", "meisterschaft").</summary>
        internal static string TypeKey(string type) { return (type ?? "").Trim().ToLowerInvariant(); }

        internal static bool TryDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out date);
        }
    }

    internal static class W4300CanonicalEvent
    {
        /// <summary>Trims and collapses white space and control characters to single spaces; null becomes "".</summary>
        internal static string CleanExternalText(string value) { return Regex.Replace(value ?? "", @"[\s\p{Cc}]+", " ").Trim(); }

        /// <summary>Comparable key of an external event: cleaned name, location and organizer, upper case.</summary>
        internal static string Input(string name, string location, string organizer)
        {
            return string.Join("|", new[] { name, location, organizer }.Select(x => CleanExternalText(x).ToUpperInvariant()).ToArray());
        }
    }

    internal static class W1101ReportWriter
    {
        private const int LinesPerPage = 50;

        internal static List<List<string>> Paginate(IEnumerable<string> lines)
        {
            List<List<string>> pages = new List<List<string>>();
            foreach (string line in lines ?? new string[0])
            {
                if (pages.Count == 0 || pages[pages.Count - 1].Count >= LinesPerPage) pages.Add(new List<string>());
                pages[pages.Count - 1].Add(line ?? "");
            }
            if (pages.Count == 0) pages.Add(new List<string>());
            return pages;
        }

        /// <summary>
        /// A4 pages in Helvetica (WinAnsi): the title in bold on top, the lines below, the page
        /// number at the foot. The file ends with "%%EOF\n".
        /// </summary>
        internal static void WritePdf(string path, string title, List<List<string>> pages)
        {
            Encoding ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
            Func<string, string> text = value => "(" + ansi.GetString(ansi.GetBytes(value ?? "")).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ") + ")";
            var objects = new List<byte[]>();
            Func<string, byte[]> bytes = value => ansi.GetBytes(value);
            objects.Add(bytes("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(null);
            objects.Add(bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objects.Add(bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            var kids = new List<string>();
            for (int p = 0; p < pages.Count; p++)
            {
                var content = new StringBuilder("BT /F2 13 Tf 50 800 Td " + text(title) + " Tj ET\n");
                for (int i = 0; i < pages[p].Count; i++) content.Append("BT /F1 10 Tf 50 " + (775 - i * 14).ToString(CultureInfo.InvariantCulture) + " Td " + text(pages[p][i]) + " Tj ET\n");
                content.Append("BT /F1 9 Tf 500 40 Td " + text((p + 1).ToString(CultureInfo.InvariantCulture) + " / " + pages.Count.ToString(CultureInfo.InvariantCulture)) + " Tj ET\n");
                byte[] stream = bytes(content.ToString());
                objects.Add(bytes("<< /Length " + stream.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n").Concat(stream).Concat(bytes("endstream")).ToArray());
                objects.Add(bytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + objects.Count.ToString(CultureInfo.InvariantCulture) + " 0 R >>"));
                kids.Add(objects.Count.ToString(CultureInfo.InvariantCulture) + " 0 R");
            }
            objects[1] = bytes("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " >>");
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var offsets = new List<long>();
                Action<byte[]> put = data => output.Write(data, 0, data.Length);
                put(bytes("%PDF-1.4\n"));
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    put(bytes((i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n")); put(objects[i]); put(bytes("\nendobj\n"));
                }
                long xref = output.Position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) table.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                table.Append("trailer\n<< /Size " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                put(bytes(table.ToString()));
            }
        }
    }

    /// <summary>Edits the event fields of one M session.</summary>
    internal sealed class MobileEventEditDialog : Form
    {
        private readonly TextBox name = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };
        private readonly TextBox location = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };
        private readonly TextBox organizer = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };

        internal string EventName { get { return name.Text.Trim(); } }
        internal string EventLocation { get { return location.Text.Trim(); } }
        internal string EventOrganizer { get { return organizer.Text.Trim(); } }

        internal MobileEventEditDialog(MobileSessionRecord session)
        {
            Text = W500Localization.ProgramText("Wettkampfveranstaltung");
            Size = new Size(620, 270); MinimumSize = new Size(480, 250); StartPosition = FormStartPosition.CenterParent;
            name.Text = session.EventName ?? ""; location.Text = session.EventLocation ?? ""; organizer.Text = session.EventOrganizer ?? "";
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(12) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            string[] labels = { "Veranstaltung", "Ort", "Veranstalter" };
            TextBox[] boxes = { name, location, organizer };
            for (int i = 0; i < boxes.Length; i++)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                panel.Controls.Add(new Label { Text = W500Localization.ProgramText(labels[i]), Dock = DockStyle.Fill }, 0, i);
                panel.Controls.Add(boxes[i], 1, i);
            }
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), DialogResult = DialogResult.Cancel, AutoSize = true };
            Button ok = new Button { Text = W500Localization.ProgramText("Speichern"), DialogResult = DialogResult.OK, AutoSize = true };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            Controls.Add(panel); Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
        }
    }

    /// <summary>Names the backup taken before a save; SafeName is FileName without characters a file name cannot hold.</summary>
    internal sealed class SaveDataDialog : IDisposable
    {
        public string Backup { get; set; }
        public string FileName { get; set; }
        public string SafeName { get { return string.Concat((FileName ?? "").Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0)); } }
        public void Dispose() { }
    }

    public partial class MainForm
    {
        private void W1101PrintGrid(DataGridView grid, string title) { throw new NotImplementedException(); }

        private void W1101ExportGridCsv(DataGridView grid) { throw new NotImplementedException(); }

        /// <summary>Saves the data after a named safety backup.</summary>
        private void SaveData(string backupName) { throw new NotImplementedException(); }
    }
}
