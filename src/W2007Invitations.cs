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
        internal static void WriteInvitation(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo) { throw new NotImplementedException(); }
        internal static void WriteReminder(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image hostLogo) { throw new NotImplementedException(); }
        internal static void WriteReport(string path, InvitationCampaignRecord campaign) { throw new NotImplementedException(); }
    }
}
