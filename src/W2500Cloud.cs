/*
 * Keeps the W data in step across installations through a shared folder. LoadSettings fixes a
 * device id and a group. Track turns the XML of the local data into a snapshot of records and
 * compares it with tracked.json, so that changed, new and removed records advance this device's
 * counter. Snapshots are stored as JSON envelopes with a format tag and a SHA-256 checksum, and
 * Decode refuses any snapshot whose group differs. Merge compares each record's clock with the
 * remote one and resolves independent changes field by field against a baseline; ApplyToXml writes
 * the result back into the XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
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
        /// <summary>
        /// Base64 of the DPAPI-protected UTF-8 password, as produced by ProtectPassword.
        /// </summary>
        public string ProtectedPassword { get; set; } = "";
        /// <summary>
        /// Set once by LoadSettings to a 32-digit hex GUID; its counter in each record clock is the
        /// one this installation advances.
        /// </summary>
        public string Device { get; set; } = "";
        /// <summary>
        /// Snapshots decoded with a different group are refused, so only installations sharing a
        /// group can exchange data.
        /// </summary>
        public string Group { get; set; } = "";
    }

    /// <summary>One record of a sync snapshot: its fields as XML fragments and its version clock.</summary>
    public class W2500Record
    {
        /// <summary>
        /// Collection/Element/Id for list items; otherwise the collection name alone.
        /// </summary>
        public string Key { get; set; } = "";
        public string Collection { get; set; } = "";
        /// <summary>
        /// A deleted record keeps its key and clock but no fields, so a removal can win over an
        /// older edit.
        /// </summary>
        public bool Deleted { get; set; }
        /// <summary>
        /// Maps a field name to the field's full XML text; repeated names carry #2, #3 and so on,
        /// and a plain value is stored under #text.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a device id to that device's change counter; a device missing from the clock counts
        /// as 0.
        /// </summary>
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
        /// <summary>
        /// Null when that side has no such field or has deleted the record.
        /// </summary>
        public string Local { get; set; }
        public string Remote { get; set; }
    }

    /// <summary>Local side of the cloud sync: settings, tracked state and baseline.</summary>
    internal static class W2500LocalState
    {
        /// <summary>
        /// Lies under the edition's data root, so each edition keeps its own settings and state.
        /// </summary>
        internal static string Folder { get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "W2500-Cloud"); } }

        /// <summary>A new installation gets its device id here; the group is the customer's, so
        /// the installations of one customer share a folder.</summary>
        internal static W2500Settings LoadSettings()
        {
            // Device and group are filled in only where they are empty, and only then are the
            // settings saved, so an existing device id never changes.
            var settings = W1800Storage.ReadXml<W2500Settings>(Path.Combine(Folder, "settings.xml"));
            if (settings.Device.Length > 0 && settings.Group.Length > 0) return settings;
            if (settings.Device.Length == 0) settings.Device = Guid.NewGuid().ToString("N");
            if (settings.Group.Length == 0) settings.Group = W1703EditionConfig.CustomerId;
            SaveSettings(settings);
            return settings;
        }
        internal static void SaveSettings(W2500Settings settings) { W1800Storage.WriteXml(Path.Combine(Folder, "settings.xml"), settings); }

        internal static string ProtectPassword(string password)
        {
            // With scope CurrentUser, only the same Windows user account can unprotect the value.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Captures the local data against the last tracked state, so each local change
        /// advances this device's clock, and stores the result as tracked.json.</summary>
        internal static W2500Snapshot Track(string xml, W2500Settings settings)
        {
            // A missing tracked.json makes every record new, so each record starts with this
            // device's counter at 1.
            var snapshot = W2500SyncCore.Capture(xml, Read("tracked.json", settings), settings.Group, settings.Device);
            Write("tracked.json", snapshot);
            return snapshot;
        }
        /// <summary>Null when the state file does not exist.</summary>
        internal static W2500Snapshot Read(string name, W2500Settings settings)
        {
            string path = Path.Combine(Folder, name);
            // Decode checks the format, the checksum and the group, and throws on any mismatch.
            return File.Exists(path) ? W2500SyncCore.Decode(File.ReadAllText(path, Encoding.UTF8), settings.Group) : null;
        }
        internal static void Write(string name, W2500Snapshot snapshot)
        {
            Directory.CreateDirectory(Folder);
            string text = W2500SyncCore.Encode(snapshot);
            // The check step is empty; the state file is written under a temporary name and then
            // moved into place.
            W2510FormatsCore.Atomic(Path.Combine(Folder, name), delegate(string temp) { File.WriteAllText(temp, text, new UTF8Encoding(false)); }, delegate(string temp) { });
        }
    }

    /// <summary>The shared cloud folder holding W-sync-*.json and W-backup-*.json.</summary>
    internal sealed class W2500CloudFolder
    {
        private readonly W2500Settings settings;

        internal W2500CloudFolder(W2500Settings settings) { this.settings = settings; }

        private string Root
        {
            get
            {
                // Every operation goes through Root, so a blank or missing folder fails with
                // DirectoryNotFoundException before any file is touched.
                if (string.IsNullOrWhiteSpace(settings.Folder) || !Directory.Exists(settings.Folder)) throw new DirectoryNotFoundException(W2500Text.T("Folder") + ": " + settings.Folder);
                return settings.Folder;
            }
        }
        /// <summary>
        /// A path that begins with two backslashes or two slashes counts as a network share.
        /// </summary>
        internal bool IsRemote { get { return settings.Folder.StartsWith(@"\\", StringComparison.Ordinal) || settings.Folder.StartsWith("//", StringComparison.Ordinal); } }
        internal List<string> List(string prefix)
        {
            var names = new List<string>();
            foreach (string path in Directory.GetFiles(Root, prefix + "*.json")) names.Add(Path.GetFileName(path));
            // Ordinal sorting gives an order that does not depend on the current culture.
            names.Sort(StringComparer.Ordinal);
            return names;
        }
        /// <summary>
        /// Only the file-name part of name is used, so the file always lies directly in Root.
        /// </summary>
        internal string Read(string name) { return File.ReadAllText(Path.Combine(Root, Path.GetFileName(name)), Encoding.UTF8); }
        /// <summary>Writes beside the target, reads the file back and decodes it before it takes
        /// the final name.</summary>
        internal void WriteVerified(string name, W2500Snapshot snapshot)
        {
            string text = W2500SyncCore.Encode(snapshot);
            // The check reads the temporary file back, requires exactly the same text and decodes
            // it, so the final name only ever holds a snapshot with a correct checksum and group.
            W2510FormatsCore.Atomic(Path.Combine(Root, Path.GetFileName(name)), delegate(string temp) { File.WriteAllText(temp, text, new UTF8Encoding(false)); }, delegate(string written)
            {
                string back = File.ReadAllText(written, Encoding.UTF8);
                if (back != text) throw new IOException(W2500Text.T("Failed") + " " + name);
                W2500SyncCore.Decode(back, snapshot.Group);
            });
        }
        internal void Create() { Directory.CreateDirectory(settings.Folder); }
        /// <summary>
        /// Throws through Root when the folder is missing; otherwise reports the path, whether it
        /// is local or remote, and the number of W-*.json files.
        /// </summary>
        internal string Test()
        {
            return Root + "\r\n" + W2500Text.T(IsRemote ? "ConnectedRemote" : "ConnectedLocal") + "\r\n" + List("W-").Count.ToString(CultureInfo.CurrentCulture) + " W-*.json";
        }
    }

    /// <summary>
    /// Snapshots of the W data: one record a list item (key Collection/Element/Id), a single
    /// object or a plain value; each record carries a version clock of device counters, so a
    /// merge can tell a one-sided change from a conflict.
    /// </summary>
    internal static class W2500SyncCore
    {
        private const string Format = "W2500-1";
        /// <summary>
        /// Wraps a snapshot together with its format tag and the hash of the snapshot's own JSON.
        /// </summary>
        private sealed class Envelope { public string Format { get; set; } public string Checksum { get; set; } public W2500Snapshot Snapshot { get; set; } }

        internal static string Hash(string text)
        {
            // Lower-case hex of SHA-256 over UTF-8; null hashes the same as the empty string.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Parses XML with DTDs refused, so no entity is expanded or fetched.</summary>
        internal static XElement SafeXml(string xml)
        {
            // A null XmlResolver also stops any external resource from being loaded.
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return XElement.Load(reader);
        }

        internal static W2500Record Copy(W2500Record record)
        {
            // Fields and Clock get new dictionaries, so later changes to the copy do not reach the
            // source.
            return new W2500Record { Key = record.Key, Collection = record.Collection, Deleted = record.Deleted, Fields = new Dictionary<string, string>(record.Fields, StringComparer.Ordinal), Clock = new Dictionary<string, long>(record.Clock, StringComparer.Ordinal) };
        }

        /// <summary>1 when left is newer, -1 when right is newer, 0 when equal, 2 when both
        /// moved on independently.</summary>
        internal static int Compare(Dictionary<string, long> left, Dictionary<string, long> right)
        {
            bool leftAhead = false, rightAhead = false;
            // Walks the union of devices. Example: left {A:2,B:1} against right {A:1,B:1} gives 1;
            // left {A:2} against right {B:1} gives 2, because each side holds a counter the other
            // lacks.
            foreach (string device in left.Keys.Union(right.Keys))
            {
                long l, r;
                left.TryGetValue(device, out l); right.TryGetValue(device, out r);
                if (l > r) leftAhead = true;
                if (r > l) rightAhead = true;
            }
            return leftAhead && rightAhead ? 2 : leftAhead ? 1 : rightAhead ? -1 : 0;
        }

        internal static string Encode(W2500Snapshot snapshot)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The checksum covers the serializer's own output for the snapshot, which Decode
            // recomputes after deserialising.
            return json.Serialize(new Envelope { Format = Format, Checksum = Hash(json.Serialize(snapshot)), Snapshot = snapshot });
        }

        /// <summary>Refuses another format, another group and a snapshot that does not match its
        /// checksum.</summary>
        internal static W2500Snapshot Decode(string text, string group)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Envelope envelope = json.Deserialize<Envelope>(text);
            if (envelope == null || envelope.Format != Format || envelope.Snapshot == null) throw new InvalidDataException(W2500Text.T("Failed") + " " + Format);
            // Re-serialises the decoded snapshot and compares hashes, so any change to the stored
            // snapshot data shows up as a mismatch.
            if (envelope.Checksum != Hash(json.Serialize(envelope.Snapshot))) throw new InvalidDataException(W2500Text.T("Failed") + " SHA-256");
            if (!string.Equals(envelope.Snapshot.Group, group, StringComparison.Ordinal)) throw new InvalidDataException(W2500Text.T("Failed") + " " + envelope.Snapshot.Group);
            return envelope.Snapshot;
        }

        private static List<W2500Record> Records(string xml)
        {
            var records = new List<W2500Record>();
            foreach (XElement part in SafeXml(xml).Elements())
            {
                string collection = part.Name.LocalName;
                // A part counts as a list only when every child has an Id element; a single child
                // without Id makes the whole part one object. Example key: part Members with child
                // Member whose Id is 7 gives Members/Member/7.
                bool list = part.HasElements && part.Elements().All(x => x.Element("Id") != null);
                // Text without children becomes one record under #text, a list gives one record
                // per item, and any other part with children becomes one record; an element
                // written as <X/> gives no record at all.
                if (!part.HasElements && !part.IsEmpty)
                    records.Add(new W2500Record { Key = collection, Collection = collection, Fields = { { "#text", part.Value } } });
                else if (list)
                    foreach (XElement item in part.Elements()) records.Add(Record(collection + "/" + item.Name.LocalName + "/" + (string)item.Element("Id"), collection, item));
                else if (part.HasElements)
                    records.Add(Record(collection, collection, part));
            }
            return records;
        }

        private static W2500Record Record(string key, string collection, XElement element)
        {
            var record = new W2500Record { Key = key, Collection = collection };
            foreach (XElement field in element.Elements())
            {
                // A list of plain values repeats one name: later ones are numbered.
                string name = field.Name.LocalName;
                // Example: three children named Tag become Tag, Tag#2 and Tag#3. The values keep
                // the full element XML so that ApplyToXml can rebuild the elements.
                for (int n = 2; record.Fields.ContainsKey(name); n++) name = field.Name.LocalName + "#" + n.ToString(CultureInfo.InvariantCulture);
                record.Fields[name] = field.ToString(SaveOptions.DisableFormatting);
            }
            return record;
        }

        private static bool SameContent(W2500Record left, W2500Record right)
        {
            // Field order does not matter; the same names with the same XML text and the same
            // deleted state count as equal.
            return left.Deleted == right.Deleted && left.Fields.Count == right.Fields.Count && left.Fields.All(f => right.Fields.ContainsKey(f.Key) && right.Fields[f.Key] == f.Value);
        }

        /// <summary>Records that equal the previous state keep its clock; changed, new and
        /// removed ones (kept as deleted) advance this device's counter.</summary>
        internal static W2500Snapshot Capture(string xml, W2500Snapshot previous, string group, string device)
        {
            var result = new W2500Snapshot { SnapshotId = Guid.NewGuid().ToString("N"), Group = group, Device = device };
            // Without a previous snapshot, every record counts as new.
            var old = previous == null ? new Dictionary<string, W2500Record>() : previous.Records.ToDictionary(x => x.Key, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (W2500Record record in Records(xml))
            {
                seen.Add(record.Key);
                W2500Record before;
                // The clock starts from the previous one, so an unchanged record keeps it exactly
                // and a changed one moves only this device's counter. Example: previous {dev:3}
                // with changed fields gives {dev:4}.
                if (old.TryGetValue(record.Key, out before)) record.Clock = new Dictionary<string, long>(before.Clock, StringComparer.Ordinal);
                if (before == null || !SameContent(before, record)) Advance(record, device);
                result.Records.Add(record);
            }
            // Records no longer in the XML stay in the snapshot as deleted entries, so other
            // devices learn of the removal.
            foreach (W2500Record gone in old.Values.Where(x => !seen.Contains(x.Key)))
            {
                var removed = Copy(gone);
                // A record that was already deleted is carried over unchanged, so its clock stops
                // advancing.
                if (!removed.Deleted) { removed.Deleted = true; removed.Fields.Clear(); Advance(removed, device); }
                result.Records.Add(removed);
            }
            return result;
        }

        private static void Advance(W2500Record record, string device)
        {
            long counter;
            // A missing counter reads as 0, so a device's first change sets it to 1.
            record.Clock.TryGetValue(device, out counter);
            record.Clock[device] = counter + 1;
        }

        /// <summary>Sets every collection of the XML to the snapshot's records that are not
        /// deleted; elements the snapshot does not name stay as they are.</summary>
        internal static string ApplyToXml(string xml, W2500Snapshot snapshot)
        {
            XElement root = SafeXml(xml);
            // All records of one collection are rebuilt together.
            foreach (var group in snapshot.Records.GroupBy(x => x.Collection))
            {
                XElement part = root.Element(group.Key);
                if (part == null) root.Add(part = new XElement(group.Key));
                W2500Record first = group.First();
                // List keys contain slashes and so differ from the collection name, while single
                // objects and plain values use the collection name itself as key. In the other
                // branches, a deleted record removes the element, #text replaces the value and
                // anything else replaces the whole element.
                if (first.Key != group.Key)
                {
                    // Remembers the current order of the items, so surviving items keep their
                    // place.
                    var order = part.Elements().Select(x => group.Key + "/" + x.Name.LocalName + "/" + (string)x.Element("Id")).ToList();
                    part.RemoveNodes();
                    // Deleted records are left out; items not present before follow the existing
                    // ones, sorted by key, and each element is named after the middle part of its
                    // key.
                    foreach (W2500Record record in group.Where(x => !x.Deleted).OrderBy(x => order.IndexOf(x.Key) < 0 ? int.MaxValue : order.IndexOf(x.Key)).ThenBy(x => x.Key, StringComparer.Ordinal))
                        part.Add(Element(record.Key.Split('/')[1], record));
                }
                else if (first.Deleted) part.Remove();
                else if (first.Fields.ContainsKey("#text")) part.Value = first.Fields["#text"];
                else part.ReplaceWith(Element(group.Key, first));
            }
            // Written without formatting, so no whitespace is added between the elements.
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Element(string name, W2500Record record)
        {
            var element = new XElement(name);
            // Each field value is a complete element, so the numbered field names never reach the
            // XML and repeated children come back under their own names.
            foreach (var field in record.Fields) element.Add(SafeXml(field.Value));
            return element;
        }

        /// <summary>
        /// Three-way merge: a side whose clock is ahead wins whole; when both moved on, each field
        /// that only one side changed against the baseline takes that side, and a field both
        /// changed is a conflict that choose decides (true takes the remote value).
        /// </summary>
        internal static W2500Snapshot Merge(W2500Snapshot local, W2500Snapshot remote, W2500Snapshot baseline, Func<W2500Conflict, bool> choose, List<W2500Conflict> conflicts)
        {
            // The result keeps the local snapshot id and device; merged clocks are the
            // element-wise maximum and are not advanced here.
            var result = new W2500Snapshot { SnapshotId = local.SnapshotId, Group = local.Group, Device = local.Device };
            var remoteIndex = remote.Records.ToDictionary(x => x.Key, StringComparer.Ordinal);
            var baseIndex = baseline == null ? new Dictionary<string, W2500Record>() : baseline.Records.ToDictionary(x => x.Key, StringComparer.Ordinal);
            foreach (W2500Record mine in local.Records)
            {
                W2500Record theirs, common;
                // Records that only the local side has are kept as they are.
                if (!remoteIndex.TryGetValue(mine.Key, out theirs)) { result.Records.Add(Copy(mine)); continue; }
                // Removing each matched key leaves remoteIndex holding only the remote-only
                // records for the final loop.
                remoteIndex.Remove(mine.Key);
                int order = Compare(mine.Clock, theirs.Clock);
                // Equal or one-sided clocks need no field merge: 1 and 0 keep the local record,
                // and -1 takes the remote one whole.
                if (order != 2) { result.Records.Add(Copy(order == -1 ? theirs : mine)); continue; }
                baseIndex.TryGetValue(mine.Key, out common);
                var merged = new W2500Record { Key = mine.Key, Collection = mine.Collection };
                // Example: {A:3,B:1} and {A:2,B:2} merge to {A:3,B:2}, which is ahead of or equal
                // to both sides.
                foreach (string device in mine.Clock.Keys.Union(theirs.Clock.Keys))
                    merged.Clock[device] = Math.Max(mine.Clock.ContainsKey(device) ? mine.Clock[device] : 0, theirs.Clock.ContainsKey(device) ? theirs.Clock[device] : 0);
                // Deletion is decided first, with the same three-way rule applied to
                // "True"/"False"; a conflict here is reported under the field #deleted.
                string deleted = Pick(mine.Key, "#deleted", mine.Deleted.ToString(), theirs.Deleted.ToString(), common == null ? null : common.Deleted.ToString(), choose, conflicts);
                merged.Deleted = deleted == bool.TrueString;
                // A record that ends up deleted keeps no fields.
                if (!merged.Deleted)
                    foreach (string field in mine.Fields.Keys.Union(theirs.Fields.Keys).ToList())
                    {
                        string value = Pick(mine.Key, field, Field(mine, field), Field(theirs, field), Field(common, field), choose, conflicts);
                        // A null result means the winning side has no such field, so it is left
                        // out.
                        if (value != null) merged.Fields[field] = value;
                    }
                result.Records.Add(merged);
            }
            // Records that only the remote side has are appended in remote order.
            foreach (W2500Record added in remote.Records.Where(x => remoteIndex.ContainsKey(x.Key))) result.Records.Add(Copy(added));
            return result;
        }

        private static string Field(W2500Record record, string field)
        {
            string value;
            // Returns null both for a missing field and for every field of a deleted or absent
            // record, so a deletion reads as removed fields.
            return record != null && !record.Deleted && record.Fields.TryGetValue(field, out value) ? value : null;
        }

        private static string Pick(string key, string field, string local, string remote, string common, Func<W2500Conflict, bool> choose, List<W2500Conflict> conflicts)
        {
            // Example with common "A": local "A" and remote "B" give "B"; local "C" and remote "A"
            // give "C"; local "C" and remote "B" are a conflict. Without a baseline common is
            // null, so any differing pair in which both sides have a value is a conflict.
            if (local == remote || remote == common) return local;
            if (local == common) return remote;
            var conflict = new W2500Conflict { RecordKey = key, Field = field, Local = local, Remote = remote };
            // Every conflict is recorded before choose decides it, so the list holds all conflicts
            // whatever the answer.
            conflicts.Add(conflict);
            return choose(conflict) ? remote : local;
        }
    }

    public partial class MainForm : Form
    {
        private static string W2500ErrorText(Exception error) { return error.Message; }

        private static void W2500Message(IWin32Window owner, string key) { MessageBox.Show(owner, W2500Text.T(key), W2500Text.T("Title")); }

        /// <summary>Appends one line to the local cloud audit log.</summary>
        private static void W2500Audit(string action, string detail)
        {
            Directory.CreateDirectory(W2500LocalState.Folder);
            // Writes one tab-separated line per action, stamped with local time; the file is
            // created on first use and only ever appended to.
            File.AppendAllText(Path.Combine(W2500LocalState.Folder, "audit.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + action + "\t" + detail + Environment.NewLine, new UTF8Encoding(false));
        }

        private W2500DialogControls w2500Dialog;
        /// <summary>
        /// These handlers forward to w2500Dialog, which must be assigned before they run.
        /// </summary>
        private void W2500OnlyChanged(object sender, EventArgs e) { w2500Dialog.SyncChanged(sender, e); }
        private void W2500OnlyBackupChanged(object sender, EventArgs e) { w2500Dialog.BackupChanged(sender, e); }
    }
}
