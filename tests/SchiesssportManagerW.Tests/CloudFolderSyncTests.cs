/*
 * Checks W2500 sync through a shared folder using AppData XML. Capture turns XML into a snapshot
 * for a group and device, and Merge joins snapshots against a baseline, offering both-sided
 * changes to a callback. ApplyToXml writes a snapshot back into XML, and Decode refuses altered
 * text or another group. Two settings objects with one folder and group but different devices
 * stand for two installations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SchiesssportManagerW;
using Xunit;

// J25 cloud folder: two installations (two devices of one group) share one folder.
public class CloudFolderSyncTests
{
    private static string Xml(params string[] members)
    {
        var data = new AppData { Clubs = { "SV Nord", "SV Süd" } };
        // Each argument is id:first name. Timestamps and the two clubs are fixed, so calls differ
        // only in ids and first names.
        foreach (string m in members) { var parts = m.Split(':'); data.Members.Add(new MemberRecord { Id = parts[0], FirstName = parts[1], LastName = "Test", CreatedAt = DateTime.MinValue, ModifiedAt = DateTime.MinValue }); }
        using (var writer = new StringWriter()) { new XmlSerializer(typeof(AppData)).Serialize(writer, data); return writer.ToString(); }
    }

    private static AppData Read(string xml)
    {
        using (var reader = new StringReader(xml)) return (AppData)new XmlSerializer(typeof(AppData)).Deserialize(reader);
    }

    private static W2500Settings Installation(string folder, string device)
    {
        return new W2500Settings { Folder = folder, Device = device, Group = "G", SyncEnabled = true, BackupEnabled = true };
    }

    [Fact]
    public void SyncThroughFolderMergesBothInstallationsAndBackupRestores()
    {
        string folder = Path.Combine(Path.GetTempPath(), "w2500-" + Guid.NewGuid().ToString("N"));
        var a = Installation(folder, "A"); var b = Installation(folder, "B");
        // Only A creates the folder; B later reads it with its own settings.
        new W2500CloudFolder(a).Create();
        var fromA = W2500SyncCore.Capture(Xml("1:Anna"), null, a.Group, a.Device);
        // The W-sync- prefix is what List finds below.
        new W2500CloudFolder(a).WriteVerified("W-sync-20260101-000000-" + fromA.SnapshotId + ".json", fromA);

        string localB = Xml("2:Bernd");
        var cloud = new W2500CloudFolder(b);
        var merged = W2500SyncCore.Capture(localB, null, b.Group, b.Device);
        foreach (string name in cloud.List("W-sync-"))
            merged = W2500SyncCore.Merge(merged, W2500SyncCore.Decode(cloud.Read(name), b.Group), null, c => { throw new InvalidOperationException(); }, new List<W2500Conflict>());
        string mergedXml = W2500SyncCore.ApplyToXml(localB, merged);
        Assert.Equal(new[] { "Anna", "Bernd" }, Read(mergedXml).Members.Select(x => x.FirstName).OrderBy(x => x));
        Assert.Equal(2, Read(mergedXml).Clubs.Count);

        var backup = W2500SyncCore.Capture(mergedXml, merged, b.Group, b.Device);
        cloud.WriteVerified("W-backup-20260101-000001-" + backup.SnapshotId + ".json", backup);
        // Capturing a state with only Anna against the backup baseline removes Bernd when it is
        // applied.
        string later = W2500SyncCore.ApplyToXml(mergedXml, W2500SyncCore.Capture(Xml("1:Anna"), backup, b.Group, b.Device));
        Assert.Single(Read(later).Members);
        var restored = W2500SyncCore.Decode(cloud.Read(cloud.List("W-backup-").Single()), b.Group);
        // Applying the backup read back from the folder brings both members back.
        Assert.Equal(2, Read(W2500SyncCore.ApplyToXml(later, restored)).Members.Count);
        // This line is reached only when every assert passes; a failure leaves the temp folder
        // behind.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void MergeTakesTheOnlyChangedSideAndOffersBothSidedChanges()
    {
        var baseline = W2500SyncCore.Capture(Xml("1:Anna", "2:Bernd"), null, "G", "A");
        var local = W2500SyncCore.Capture(Xml("1:Anja", "2:Bernd"), baseline, "G", "A");
        var remote = W2500SyncCore.Capture(Xml("1:Anna", "2:Bert"), baseline, "G", "B");
        var offered = new List<W2500Conflict>();
        var merged = W2500SyncCore.Merge(local, remote, baseline, c => { offered.Add(c); return true; }, new List<W2500Conflict>());
        // Member 1 changed only locally and member 2 only remotely, so both changes are taken
        // without asking.
        Assert.Empty(offered);
        Assert.Equal(new[] { "Anja", "Bert" }, Read(W2500SyncCore.ApplyToXml(Xml(), merged)).Members.Select(x => x.FirstName));

        var remoteBoth = W2500SyncCore.Capture(Xml("1:Anke", "2:Bernd"), baseline, "G", "B");
        merged = W2500SyncCore.Merge(local, remoteBoth, baseline, c => { offered.Add(c); return true; }, new List<W2500Conflict>());
        // Both sides changed member 1's first name, so exactly that field is offered; returning
        // true gives the remote Anke.
        Assert.Equal("FirstName", offered.Single().Field);
        Assert.Equal("Anke", Read(W2500SyncCore.ApplyToXml(Xml(), merged)).Members.First().FirstName);
    }

    [Fact]
    public void BackupThatDoesNotVerifyOrBelongsToAnotherGroupIsRefused()
    {
        string text = W2500SyncCore.Encode(W2500SyncCore.Capture(Xml("1:Anna"), null, "G", "A"));
        // One changed name in the encoded text makes Decode refuse it, and so does group H.
        Assert.Throws<InvalidDataException>(() => W2500SyncCore.Decode(text.Replace("Anna", "Anne"), "G"));
        Assert.Throws<InvalidDataException>(() => W2500SyncCore.Decode(text, "H"));
    }
}
