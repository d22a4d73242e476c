/*
 * Holds the stored settings and templates for invitations and mail output, a helper that gives
 * WinForms text boxes a placeholder, and the PDF output for invitation campaigns. Settings reuse
 * W1800Storage, so a missing file yields defaults and saves go through a temporary file. Each PDF
 * method builds a flat list of text lines from a campaign record. Details supplies the shared
 * block, Wrap breaks long text, and Write hands the lines to W1101ReportWriter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>Settings of area 8.0 (invitations) and 9.7 (mail and output).</summary>
    public class W2007CommunicationSettings
    {
        /// <summary>
        /// These defaults apply when the settings file is missing; RetentionDays is 0 unless a
        /// value is stored.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string DefaultOutputMode { get; set; } = "E-Mail-Programm";
        public string InternalRecipients { get; set; } = "";
        public int RetentionDays { get; set; }
        public List<W2007InvitationTemplateRecord> Templates { get; set; } = new List<W2007InvitationTemplateRecord>();
    }

    public class W2007InvitationTemplateRecord
    {
        /// <summary>
        /// Each new template gets a fresh GUID. When read from XML, the stored Id replaces it after
        /// construction, so ids stay the same across saves.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Subject { get; set; } = "";
        public string InvitationText { get; set; } = "";
        public string MailBody { get; set; } = "";
        public bool BuiltIn { get; set; }

        /// <summary>
        /// List and combo controls show the template by its Name.
        /// </summary>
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
                // A wParam of 1 keeps the cue text visible even while the box has focus.
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            };
            // The message needs a native handle, so without one it is deferred. The handler stays
            // attached, so a recreated handle gets the banner again.
            if (box.IsHandleCreated) apply(box, EventArgs.Empty); else box.HandleCreated += apply;
        }
    }

    /// <summary>PDF output of invitations, reminders and the internal dispatch report.</summary>
    internal static class W2007PdfWriter
    {
        internal static void WriteInvitation(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo)
        {
            // The recipient line and a blank line come first, then the shared details, then the
            // personalized invitation text.
            var lines = new List<string> { "An: " + recipient.ClubName, "" };
            lines.AddRange(Details(campaign));
            lines.Add("");
            lines.AddRange(Wrap(Personalize(campaign.InvitationText, campaign, recipient)));
            Write(path, "Einladung – " + campaign.CompetitionName, lines, hostLogo);
        }

        internal static void WriteReminder(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo)
        {
            var lines = new List<string> { "An: " + recipient.ClubName, "" };
            // Unlike the invitation, the reminder puts its text first and the details after it.
            lines.AddRange(Wrap("Zu unserer Einladung liegt uns noch keine Rückmeldung vor. Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + "."));
            lines.Add("");
            lines.AddRange(Details(campaign));
            Write(path, "Erinnerung – " + campaign.CompetitionName, lines, hostLogo);
        }

        internal static void WriteReport(string path, InvitationCampaignRecord campaign)
        {
            // The internal report has no logo and no personalization, and adds the output mode,
            // the package flag and the recipient count.
            var lines = new List<string>(Details(campaign)) { "Versandart: " + campaign.OutputMode, "W-zu-W-Pakete: " + (campaign.CreateWsxPackages ? "JA" : "NEIN"), "Vereine: " + campaign.Recipients.Count, "" };
            foreach (InvitationRecipientRecord r in campaign.Recipients)
            {
                lines.Add(r.ClubName + " | " + (string.IsNullOrWhiteSpace(r.Email) ? "keine E-Mail" : r.Email));
                // A second, indented line per club shows dispatch and response status, plus the
                // error when one is stored.
                lines.Add("    " + r.DispatchStatus + " | " + r.ResponseStatus + (string.IsNullOrWhiteSpace(r.Error) ? "" : " | " + r.Error));
            }
            Write(path, "Interne Versandübersicht – " + campaign.CompetitionName, lines, null);
        }

        private static IEnumerable<string> Details(InvitationCampaignRecord c)
        {
            // Venue and address are joined and trimmed, so an empty address leaves no trailing
            // space.
            var lines = new List<string> { "Wettkampf: " + c.CompetitionName, "Veranstalter: " + c.HostClub, "Termin: " + c.CompetitionDate.ToString("dd.MM.yyyy") + " " + c.StartTime, "Meldeschluss: " + c.Deadline.ToString("dd.MM.yyyy"), "Ort: " + (c.Venue + " " + c.VenueAddress).Trim() };
            // Line breaks in the discipline text become commas, so it wraps as one paragraph.
            lines.AddRange(Wrap("Disziplinen: " + (c.DisciplinesText ?? "").Replace("\r", "").Replace("\n", ", ")));
            // Fee, payment details and notes appear only when they are not blank.
            if (!string.IsNullOrWhiteSpace(c.EntryFee)) lines.Add("Startgeld: " + c.EntryFee);
            if (!string.IsNullOrWhiteSpace(c.PaymentDetails)) lines.AddRange(Wrap("Zahlungsangaben: " + c.PaymentDetails));
            lines.Add("Ansprechpartner: " + c.ContactName + (string.IsNullOrWhiteSpace(c.ReplyToEmail) ? "" : " <" + c.ReplyToEmail + ">"));
            if (!string.IsNullOrWhiteSpace(c.AdditionalNotes)) lines.AddRange(Wrap("Hinweise: " + c.AdditionalNotes));
            return lines;
        }

        private static string Personalize(string text, InvitationCampaignRecord c, InvitationRecipientRecord r)
        {
            // Placeholders are replaced literally and case-sensitively. Null fields give empty
            // text, and an unset Deadline (DateTime.MinValue) gives an empty date.
            return (text ?? "").Replace("{Verein}", r.ClubName ?? "").Replace("{E-Mail}", r.Email ?? "").Replace("{Wettkampf}", c.CompetitionName ?? "")
                .Replace("{Meldeschluss}", c.Deadline == DateTime.MinValue ? "" : c.Deadline.ToString("dd.MM.yyyy")).Replace("{Veranstalter}", c.HostClub ?? "").Replace("{Ort}", c.Venue ?? "");
        }

        /// <summary>Each paragraph is broken at spaces into lines of at most 90 characters.</summary>
        private static IEnumerable<string> Wrap(string text)
        {
            // Carriage returns are dropped, so CRLF and LF text split the same way. An empty
            // paragraph yields one empty line, which keeps blank lines.
            foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    // Example: an 85-character line plus a 6-character word gives 92 > 90, so the
                    // line is emitted and the word starts the next one. A single word longer than
                    // 90 characters is never split.
                    if (line.Length > 0 && line.Length + 1 + word.Length > 90) { yield return line; line = word; }
                    else line = line.Length == 0 ? word : line + " " + word;
                }
                yield return line;
            }
        }

        /// <summary>The demo edition marks the title, as the other PDF outputs do.</summary>
        private static void Write(string path, string title, List<string> lines, Image logo)
        {
            // The lines pass through Paginate before WritePdf renders them with the title and the
            // optional logo.
            W1101ReportWriter.WritePdf(path, (W6320DemoOutput.IsDemo ? "DEMO | " : "") + title, W1101ReportWriter.Paginate(lines), logo);
        }
    }
}
