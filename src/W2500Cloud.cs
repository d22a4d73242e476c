using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    /// <summary>Cloud folder settings (9.9); the password is kept only DPAPI-protected.</summary>
    public class W2500Settings
    {
        public bool SyncEnabled { get; set; }
        public bool BackupEnabled { get; set; }
        public string Username { get; set; } = "";
        public string Folder { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public string Device { get; set; } = "";
        public string Group { get; set; } = "";
    }

    /// <summary>One record of a sync snapshot: its fields as XML fragments and its version clock.</summary>
    public class W2500Record
    {
        public string Key { get; set; } = "";
        public string Collection { get; set; } = "";
        public bool Deleted { get; set; }
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, long> Clock { get; set; } = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    public class W2500Snapshot
    {
        public string SnapshotId { get; set; } = "";
        public string Group { get; set; } = "";
        public string Device { get; set; } = "";
        public List<W2500Record> Records { get; set; } = new List<W2500Record>();
    }

    public class W2500Conflict
    {
        public string RecordKey { get; set; } = "";
        public string Field { get; set; } = "";
        public string Local { get; set; }
        public string Remote { get; set; }
    }

    /// <summary>Local side of the cloud sync: settings, tracked state and baseline.</summary>
    internal static class W2500LocalState
    {
        internal static string Folder { get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "W2500-Cloud"); } }

        internal static W2500Settings LoadSettings() { return W1800Storage.ReadXml<W2500Settings>(Path.Combine(Folder, "settings.xml")); }
        internal static void SaveSettings(W2500Settings settings) { W1800Storage.WriteXml(Path.Combine(Folder, "settings.xml"), settings); }

        internal static string ProtectPassword(string password)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        internal static W2500Snapshot Track(string xml, W2500Settings settings) { throw new NotImplementedException(); }
        /// <summary>Null when the state file does not exist.</summary>
        internal static W2500Snapshot Read(string name, W2500Settings settings) { throw new NotImplementedException(); }
        internal static void Write(string name, W2500Snapshot snapshot) { throw new NotImplementedException(); }
    }

    /// <summary>The shared cloud folder holding W-sync-*.json and W-backup-*.json.</summary>
    internal sealed class W2500CloudFolder
    {
        private readonly W2500Settings settings;

        internal W2500CloudFolder(W2500Settings settings) { this.settings = settings; }

        internal bool IsRemote { get { throw new NotImplementedException(); } }
        internal List<string> List(string prefix) { throw new NotImplementedException(); }
        internal string Read(string name) { throw new NotImplementedException(); }
        internal void WriteVerified(string name, W2500Snapshot snapshot) { throw new NotImplementedException(); }
        internal void Create() { throw new NotImplementedException(); }
        internal string Test() { throw new NotImplementedException(); }
    }

    internal static class W2500SyncCore
    {
        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Parses XML with DTDs refused, so no entity is expanded or fetched.</summary>
        internal static XElement SafeXml(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return XElement.Load(reader);
        }

        internal static W2500Record Copy(W2500Record record)
        {
            return new W2500Record { Key = record.Key, Collection = record.Collection, Deleted = record.Deleted, Fields = new Dictionary<string, string>(record.Fields, StringComparer.Ordinal), Clock = new Dictionary<string, long>(record.Clock, StringComparer.Ordinal) };
        }

        internal static int Compare(Dictionary<string, long> left, Dictionary<string, long> right) { throw new NotImplementedException(); }
        internal static W2500Snapshot Decode(string text, string group) { throw new NotImplementedException(); }
        internal static W2500Snapshot Capture(string xml, W2500Snapshot previous, string group, string device) { throw new NotImplementedException(); }
        internal static string ApplyToXml(string xml, W2500Snapshot snapshot) { throw new NotImplementedException(); }
        internal static W2500Snapshot Merge(W2500Snapshot local, W2500Snapshot remote, W2500Snapshot baseline, Func<W2500Conflict, bool> choose, List<W2500Conflict> conflicts) { throw new NotImplementedException(); }
    }

    public partial class MainForm : Form
    {
        private static string W2500ErrorText(Exception error) { return error.Message; }

        private static void W2500Message(IWin32Window owner, string key) { MessageBox.Show(owner, W2500Text.T(key), W2500Text.T("Title")); }

        /// <summary>Appends one line to the local cloud audit log.</summary>
        private static void W2500Audit(string action, string detail)
        {
            Directory.CreateDirectory(W2500LocalState.Folder);
            File.AppendAllText(Path.Combine(W2500LocalState.Folder, "audit.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + action + "\t" + detail + Environment.NewLine, new UTF8Encoding(false));
        }

        private void W2500OnlyChanged(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void W2500OnlyBackupChanged(object sender, EventArgs e) { throw new NotImplementedException(); }
    }
}
