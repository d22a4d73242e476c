using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>Settings of area 8.0 (invitations) and 9.7 (mail and output).</summary>
    public class W2007CommunicationSettings
    {
        public bool Enabled { get; set; } = true;
        public string DefaultOutputMode { get; set; } = "E-Mail-Programm";
        public string InternalRecipients { get; set; } = "";
        public int RetentionDays { get; set; }
        public List<W2007InvitationTemplateRecord> Templates { get; set; } = new List<W2007InvitationTemplateRecord>();
    }

    public class W2007InvitationTemplateRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Subject { get; set; } = "";
        public string InvitationText { get; set; } = "";
        public string MailBody { get; set; } = "";
        public bool BuiltIn { get; set; }

        public override string ToString() { return Name; }
    }

    internal static class W2007CommunicationStorage
    {
        private const string FileName = "W2007-Kommunikation.xml";
        internal static W2007CommunicationSettings Load(string dataDirectory) { return W1800Storage.ReadXml<W2007CommunicationSettings>(Path.Combine(dataDirectory, FileName)); }
        internal static void Save(string dataDirectory, W2007CommunicationSettings settings) { W1800Storage.WriteXml(Path.Combine(dataDirectory, FileName), settings); }
    }

    internal static class W2007ControlExtensions
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

        /// <summary>Cue banner (EM_SETCUEBANNER), since .NET Framework TextBox has no PlaceholderText.</summary>
        internal static void PlaceholderTextCompat(this TextBox box, string text)
        {
            EventHandler apply = delegate
            {
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            };
            if (box.IsHandleCreated) apply(box, EventArgs.Empty); else box.HandleCreated += apply;
        }
    }

    /// <summary>PDF output of invitations, reminders and the internal dispatch report.</summary>
    internal static class W2007PdfWriter
    {
        internal static void WriteInvitation(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo)
        {
            var lines = new List<string> { "An: " + recipient.ClubName, "" };
            lines.AddRange(Details(campaign));
            lines.Add("");
            lines.AddRange(Wrap(Personalize(campaign.InvitationText, campaign, recipient)));
            Write(path, "Einladung – " + campaign.CompetitionName, lines, hostLogo);
        }

        internal static void WriteReminder(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo)
        {
            var lines = new List<string> { "An: " + recipient.ClubName, "" };
            lines.AddRange(Wrap("Zu unserer Einladung liegt uns noch keine Rückmeldung vor. Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + "."));
            lines.Add("");
            lines.AddRange(Details(campaign));
            Write(path, "Erinnerung – " + campaign.CompetitionName, lines, hostLogo);
        }

        internal static void WriteReport(string path, InvitationCampaignRecord campaign)
        {
            var lines = new List<string>(Details(campaign)) { "Versandart: " + campaign.OutputMode, "W-zu-W-Pakete: " + (campaign.CreateWsxPackages ? "JA" : "NEIN"), "Vereine: " + campaign.Recipients.Count, "" };
            foreach (InvitationRecipientRecord r in campaign.Recipients)
            {
                lines.Add(r.ClubName + " | " + (string.IsNullOrWhiteSpace(r.Email) ? "keine E-Mail" : r.Email));
                lines.Add("    " + r.DispatchStatus + " | " + r.ResponseStatus + (string.IsNullOrWhiteSpace(r.Error) ? "" : " | " + r.Error));
            }
            Write(path, "Interne Versandübersicht – " + campaign.CompetitionName, lines, null);
        }

        private static IEnumerable<string> Details(InvitationCampaignRecord c)
        {
            var lines = new List<string> { "Wettkampf: " + c.CompetitionName, "Veranstalter: " + c.HostClub, "Termin: " + c.CompetitionDate.ToString("dd.MM.yyyy") + " " + c.StartTime, "Meldeschluss: " + c.Deadline.ToString("dd.MM.yyyy"), "Ort: " + (c.Venue + " " + c.VenueAddress).Trim() };
            lines.AddRange(Wrap("Disziplinen: " + (c.DisciplinesText ?? "").Replace("\r", "").Replace("\n", ", ")));
            if (!string.IsNullOrWhiteSpace(c.EntryFee)) lines.Add("Startgeld: " + c.EntryFee);
            if (!string.IsNullOrWhiteSpace(c.PaymentDetails)) lines.AddRange(Wrap("Zahlungsangaben: " + c.PaymentDetails));
            lines.Add("Ansprechpartner: " + c.ContactName + (string.IsNullOrWhiteSpace(c.ReplyToEmail) ? "" : " <" + c.ReplyToEmail + ">"));
            if (!string.IsNullOrWhiteSpace(c.AdditionalNotes)) lines.AddRange(Wrap("Hinweise: " + c.AdditionalNotes));
            return lines;
        }

        private static string Personalize(string text, InvitationCampaignRecord c, InvitationRecipientRecord r)
        {
            return (text ?? "").Replace("{Verein}", r.ClubName ?? "").Replace("{E-Mail}", r.Email ?? "").Replace("{Wettkampf}", c.CompetitionName ?? "")
                .Replace("{Meldeschluss}", c.Deadline == DateTime.MinValue ? "" : c.Deadline.ToString("dd.MM.yyyy")).Replace("{Veranstalter}", c.HostClub ?? "").Replace("{Ort}", c.Venue ?? "");
        }

        /// <summary>Each paragraph is broken at spaces into lines of at most 90 characters.</summary>
        private static IEnumerable<string> Wrap(string text)
        {
            foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > 90) { yield return line; line = word; }
                    else line = line.Length == 0 ? word : line + " " + word;
                }
                yield return line;
            }
        }

        /// <summary>
        /// A4 pages, Helvetica (WinAnsi): title in bold, the lines, page numbers; the logo (JPEG) at the
        /// top right of the first page; in the demo edition a DEMO line above the text.
        /// </summary>
        private static void Write(string path, string title, List<string> lines, Image logo)
        {
            if (W6320DemoOutput.IsDemo) lines.Insert(0, "DEMO – 45-Tage-Laufzeitversion, nicht für den offiziellen Gebrauch");
            Encoding ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
            Func<string, byte[]> bytes = value => ansi.GetBytes(value);
            Func<string, string> text = value => "(" + ansi.GetString(ansi.GetBytes(value ?? "")).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            var objects = new List<byte[]> { bytes("<< /Type /Catalog /Pages 2 0 R >>"), null, bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"), bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>") };
            string image = "";
            float logoWidth = 0, logoHeight = 0;
            if (logo != null)
            {
                byte[] jpeg;
                using (var flat = new Bitmap(logo.Width, logo.Height))
                using (var stream = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(logo, 0, 0, logo.Width, logo.Height); }
                    flat.Save(stream, ImageFormat.Jpeg);
                    jpeg = stream.ToArray();
                }
                objects.Add(bytes("<< /Type /XObject /Subtype /Image /Width " + logo.Width + " /Height " + logo.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n").Concat(jpeg).Concat(bytes("\nendstream")).ToArray());
                image = " /XObject << /Im1 " + objects.Count + " 0 R >>";
                float scale = Math.Min(110f / logo.Width, 70f / logo.Height);
                logoWidth = logo.Width * scale; logoHeight = logo.Height * scale;
            }
            const int perPage = 48;
            int pageCount = Math.Max(1, (lines.Count + perPage - 1) / perPage);
            var kids = new List<string>();
            for (int p = 0; p < pageCount; p++)
            {
                var content = new StringBuilder();
                if (p == 0 && logoWidth > 0) content.Append(string.Format(CultureInfo.InvariantCulture, "q {0:0.##} 0 0 {1:0.##} {2:0.##} {3:0.##} cm /Im1 Do Q\n", logoWidth, logoHeight, 545 - logoWidth, 812 - logoHeight));
                content.Append("BT /F2 14 Tf 50 790 Td " + text(title) + " Tj ET\n");
                for (int i = 0; i < perPage && p * perPage + i < lines.Count; i++) content.Append("BT /F1 10 Tf 50 " + (755 - i * 14).ToString(CultureInfo.InvariantCulture) + " Td " + text(lines[p * perPage + i]) + " Tj ET\n");
                content.Append("BT /F1 8 Tf 50 30 Td " + text(DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "   " + (p + 1) + " / " + pageCount) + " Tj ET\n");
                byte[] stream = bytes(content.ToString());
                objects.Add(bytes("<< /Length " + stream.Length + " >>\nstream\n").Concat(stream).Concat(bytes("\nendstream")).ToArray());
                objects.Add(bytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >>" + image + " >> /Contents " + objects.Count + " 0 R >>"));
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = bytes("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pageCount + " >>");
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var offsets = new List<long>();
                Action<byte[]> put = data => output.Write(data, 0, data.Length);
                put(bytes("%PDF-1.4\n"));
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    put(bytes((i + 1) + " 0 obj\n")); put(objects[i]); put(bytes("\nendobj\n"));
                }
                long xref = output.Position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) table.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                put(bytes(table.ToString()));
            }
        }
    }
}
