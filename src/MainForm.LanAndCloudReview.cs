/*
 * Part of MainForm: opens a modal dialog that runs a W2520LanServer on one of the machine's
 * private addresses and imports packets it receives, and provides W2500 helpers for XML
 * serialization, permission checks, confirmations, a before/after review dialog, readable record
 * summaries and reduction of snapshots to records no other version supersedes. The LAN dialog
 * keeps its state in the MainForm fields w2520Lan, w2520Pending, w2520Imported, w2520Status and
 * w2520LastId. The timer, server callback and buttons all share these fields, and closing the
 * dialog resets them. Packets reach the UI thread through BeginInvoke, are written to a temporary
 * .smx file and are passed to ImportMobileSmx, whose outcome is reported back to the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace SchiesssportManagerW
{
public partial class MainForm : Form
{
    /// <summary>
    /// Returns at once when read-only (after showing the expiry notice) or when multi-user client
    /// mode is selected, so no server is ever started on a client.
    /// </summary>
    private void ShowW2520Lan()
    {
        if (readOnlyMode) { ShowExpiredNotice(); return; }
        if (W6100MultiUser.ClientModeSelected) return;
        using (var owner = new Form { Text = W2520LanText.T("Title"), Size = new Size(850, 470), MinimumSize = new Size(680, 420), StartPosition = FormStartPosition.CenterParent })
        {
            // Six rows: hint, address picker, credentials, status (the only row that stretches),
            // buttons and lifetime note.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(18) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            var info = new Label { Text = W2520LanText.T("Hint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
            var address = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
            // Only interfaces that are Up are scanned, and each address that PrivateAddress
            // accepts is listed once as text; the Contains check skips the same address seen on
            // another interface.
            foreach (var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                    if (W2520LanServer.PrivateAddress(unicast.Address, false) && !address.Items.Contains(unicast.Address.ToString())) address.Items.Add(unicast.Address.ToString());
            if (address.Items.Count > 0) address.SelectedIndex = 0;
            var credentials = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 13), Tag = "NO_LOCALIZE" };
            w2520Status = new Label { Dock = DockStyle.Fill, Text = W2520LanText.T("Stopped"), Tag = "NO_LOCALIZE" };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            // With an empty address list Start stays disabled, because SelectedItem would be null
            // and IPAddress.Parse would throw.
            var start = new Button { Text = W2520LanText.T("Start"), AutoSize = true, Enabled = address.Items.Count > 0 };
            var review = new Button { Text = W2520LanText.T("Review"), AutoSize = true, Enabled = false };
            var prepare = new Button { Text = W2520LanText.T("Prepare"), AutoSize = true, Enabled = false };
            var close = new Button { Text = W2520LanText.T("Close"), AutoSize = true };
            buttons.Controls.AddRange(new Control[] { start, review, prepare, close });
            // Once a second after Start, the status changes to Acknowledged when the server
            // confirms w2520LastId, and Review is enabled only while a packet is pending and not
            // yet imported.
            var polling = new Timer { Interval = 1000 };
            polling.Tick += (a, b) => {
                if (w2520Lan != null && w2520LastId != null && w2520Lan.Acknowledged(w2520LastId)) w2520Status.Text = W2520LanText.T("Acknowledged");
                review.Enabled = w2520Pending != null && !w2520Imported;
            };
            start.Click += delegate(object a, EventArgs b)
            {
                try
                {
                    // Stops a second server from starting; the exception ends in the catch below
                    // and is shown as an error box.
                    if (w2520Lan != null) throw new IOException(W2520LanText.T("Already"));
                    var selected = System.Net.IPAddress.Parse((string)address.SelectedItem);
                    // The packet handler does not touch controls directly but queues the update
                    // with BeginInvoke; the inner IsDisposed check covers the window closing
                    // between queueing and running. A new packet replaces any pending one and
                    // clears the imported flag.
                    w2520Lan = new W2520LanServer(selected, delegate(W2520LanServer.Packet packet)
                    {
                        if (owner.IsDisposed) throw new IOException("Fenster geschlossen.");
                        owner.BeginInvoke(new Action(delegate { if (!owner.IsDisposed) { w2520Pending = packet; w2520Imported = false; w2520Status.Text = W2520LanText.T("Pending"); review.Enabled = true; } }));
                    }, false);
                    credentials.Text = w2520Lan.Address + Environment.NewLine + W2520LanText.T("Code") + ": " + w2520Lan.Code;
                    // After a successful start the address and Start button are locked and Prepare
                    // becomes available.
                    start.Enabled = address.Enabled = false; prepare.Enabled = true; w2520Status.Text = W2520LanText.T("Waiting"); polling.Start();
                }
                catch (Exception error) { W500Localization.ShowMessage(error.Message, W2520LanText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            review.Click += delegate(object a, EventArgs b)
            {
                // The packet is captured locally because a newer packet can replace w2520Pending
                // while the import dialog is open; ReferenceEquals later tells whether shared
                // state still belongs to this packet.
                var packet = w2520Pending;
                if (packet == null || w2520Imported) return;
                // The GUID in "N" format makes the name unique, and finally deletes the file
                // whether the import succeeds or throws.
                var temp = Path.Combine(Path.GetTempPath(), "W-M-WLAN-" + Guid.NewGuid().ToString("N") + ".smx");
                var saved = false;
                var failed = false;
                try
                {
                    // UTF-8 without byte order mark, and invalid characters throw instead of being
                    // replaced.
                    File.WriteAllText(temp, packet.Payload, new System.Text.UTF8Encoding(false, true));
                    // The outcome comes from callbacks: saved when the import stores the data,
                    // failed when it reports an error, and neither is treated as the user
                    // rejecting the packet.
                    ImportMobileSmx(temp, () => saved = true, error => failed = true);
                    var current = ReferenceEquals(w2520Pending, packet);
                    // The server always receives Fail or Reject for this packet id, while local
                    // status and w2520Pending change only when no newer packet has arrived.
                    if (saved) { if (current) { w2520Imported = true; review.Enabled = false; w2520Status.Text = W2520LanText.T("Imported"); } }
                    else { if (failed) w2520Lan.Fail(packet.Id); else w2520Lan.Reject(packet.Id); if (current) { w2520Pending = null; w2520Status.Text = W2520LanText.T(failed ? "Failed" : "Rejected"); } }
                }
                catch (Exception importError) { w2520Lan.Fail(packet.Id); if (ReferenceEquals(w2520Pending, packet)) { w2520Pending = null; w2520Status.Text = W2520LanText.T("Failed"); } W500Localization.ShowMessage(importError.Message); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            };
            // Prepare opens the return dialog with true; it is enabled only after the server
            // starts.
            prepare.Click += (a, b) => ShowW2103ReturnDialog(true);
            close.Click += (a, b) => owner.Close();
            // Stops and disposes the timer first so no tick runs against a disposed server, then
            // clears every shared field so the next opening starts clean.
            owner.FormClosed += (a, b) => { polling.Stop(); polling.Dispose(); if (w2520Lan != null) w2520Lan.Dispose(); w2520Lan = null; w2520Pending = null; w2520Status = null; w2520Imported = false; w2520LastId = null; };
            layout.Controls.Add(info, 0, 0);
            layout.Controls.Add(address, 0, 1);
            layout.Controls.Add(credentials, 0, 2);
            layout.Controls.Add(w2520Status, 0, 3);
            layout.Controls.Add(buttons, 0, 4);
            layout.Controls.Add(new Label { Text = W2520LanText.T("Lifetime"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }, 0, 5);
            owner.Controls.Add(layout);
            // Escape triggers the Close button and therefore the same cleanup.
            owner.CancelButton = close;
            W400ThemeManager.ShowDialogPrepared(owner, this);
        }
    }

    /// <summary>
    /// The StringWriter uses the invariant culture, and the XML declaration it produces names
    /// utf-16 as the encoding; W2500ReadData reads this form back.
    /// </summary>
    private static string W2500Xml(AppData value)
    {
        using (var output = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
        {
            new System.Xml.Serialization.XmlSerializer(typeof(AppData)).Serialize(output, value);
            return output.ToString();
        }
    }

    /// <summary>
    /// Reading is strict: any element the serializer cannot map raises UnknownElement, whose
    /// handler throws InvalidDataException with the element name and aborts deserialization. The
    /// text first goes through W2500SyncCore.SafeXml.
    /// </summary>
    private static AppData W2500ReadData(string xml)
    {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppData));
        serializer.UnknownElement += delegate(object sender, System.Xml.Serialization.XmlElementEventArgs e) { throw new InvalidDataException("Unknown W data field: " + e.Element.LocalName); };
        using (var reader = W2500SyncCore.SafeXml(xml).CreateReader())
            return (AppData)serializer.Deserialize(reader);
    }

    /// <summary>
    /// Checks run in order: client mode, then blocked data (the message is dataLoadFailure), then
    /// read-only, which only matters when write is true, so read access works in read-only mode.
    /// Returning normally means permitted.
    /// </summary>
    private void W2500Authority(bool write)
    {
        if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient) throw new InvalidOperationException(W2500Text.T("W1"));
        if (dataWriteBlocked) throw new InvalidOperationException(dataLoadFailure);
        if (write && readOnlyMode) throw new InvalidOperationException(W2500Text.T("ReadOnly"));
    }

    private static bool W2500Confirm(IWin32Window owner, string action)
    {
        // The second button (No) is the default, so pressing Enter declines; only Yes returns
        // true.
        return MessageBox.Show(owner, action + "\r\n\r\n" + W2500Text.T("Consent"), W2500Text.T("Title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private static Button W2500Button(string key, EventHandler click)
    {
        // A null click handler is allowed and leaves the button without a handler.
        var value = new Button { Text = W2500Text.T(key), AutoSize = true, MinimumSize = new Size(130, 36), Margin = new Padding(5), Tag = "NO_LOCALIZE" };
        if (click != null) value.Click += click;
        return value;
    }

    /// <summary>
    /// Shows before and after side by side in read-only text boxes and returns true only when the
    /// accept button was clicked; Close, Escape or closing the window return false. The
    /// right-to-left flow puts Close, added first, at the far right.
    /// </summary>
    private static bool W2500Review(IWin32Window owner, string title, string before, string after, string accept)
    {
        using (var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(1050, 700), MinimumSize = new Size(740, 450), Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" })
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(12) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.Controls.Add(new Label { Text = W500Localization.T("Vorher"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            table.Controls.Add(new Label { Text = W500Localization.T("Nachher"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
            table.Controls.Add(new TextBox { Text = before, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = true }, 0, 1);
            table.Controls.Add(new TextBox { Text = after, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = true }, 1, 1);
            var nav = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
            var cancel = W2500Button("Close", (a, b) => form.DialogResult = DialogResult.Cancel);
            var accepted = W2500Button(accept, (a, b) => form.DialogResult = DialogResult.OK);
            nav.Controls.Add(cancel);
            nav.Controls.Add(accepted);
            form.CancelButton = cancel;
            form.Controls.Add(table);
            form.Controls.Add(nav);
            W400ThemeManager.ApplyNow(form);
            return form.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Joins the values of the known fields in fixed order, each passed through SafeXml and reduced
    /// to its text value; for example Name "Alpha" and Code "7" give "Alpha 7". A "#text" field
    /// replaces the joined name entirely, and an empty or blank result falls back to the localized
    /// "Eintrag".
    /// </summary>
    private static string W2500Friendly(W2500Record record)
    {
        var name = "";
        foreach (var key in new[] { "Name", "Title", "FirstName", "LastName", "Club", "Code" })
        {
            string value;
            if (record.Fields.TryGetValue(key, out value)) name += W2500SyncCore.SafeXml(value).Value + " ";
        }

        string direct;
        if (record.Fields.TryGetValue("#text", out direct)) name = direct;
        return W2500FieldName(record.Collection) + ": " + (string.IsNullOrWhiteSpace(name) ? W500Localization.T("Eintrag") : name.Trim());
    }

    /// <summary>
    /// Known collection and field names map to German labels, compared case-sensitively. Unknown
    /// names get a space at each lowercase-to-uppercase boundary, so "ShotCount" becomes "Shot
    /// Count". The result is then passed through W500Localization.T.
    /// </summary>
    private static string W2500FieldName(string name)
    {
        string key;
        var map = new Dictionary<string, string>(StringComparer.Ordinal){
            {"Competitions","Wettkämpfe"},{"Clubs","Vereine"},{"Members","Mitglieder"},{"StartRegistrations","Startmeldungen"},
            {"CustomDisciplines","Eigene Disziplinen"},{"Organizations","Verbände"},{"Memberships","Mitgliedschaften"},{"ImportLogs","Importprotokolle"},
            {"MobileSessions","Mobile Erfassung"},{"ClubDirectory","Vereinsverzeichnis"},{"InvitationCampaigns","Einladungen"},{"Settings","Einstellungen"},
            {"FirstName","Vorname"},{"LastName","Nachname"},{"Name","Name"},{"Title","Titel"},{"Club","Verein"},{"Participants","Teilnehmer"},{"Date","Datum"},
            {"StartDate","Startdatum"},{"Email","E-Mail"},{"Phone","Telefon"},{"Street","Straße"},{"City","Ort"},{"ZipCode","Postleitzahl"},{"BirthDate","Geburtsdatum"},{"Id","Kennung"},{"#deleted","Gelöscht"}};
        if (!map.TryGetValue(name, out key)) key = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        return W500Localization.T(key);
    }

    private static string W2500Summary(W2500Snapshot snapshot)
    {
        var value = new System.Text.StringBuilder();
        // Deleted records are excluded before grouping. Groups are sorted by collection name and
        // each prints its full count, but only its first 100 records: 150 members give a count of
        // 150 and 100 listed lines.
        foreach (var group in snapshot.Records.Where(x => !x.Deleted).GroupBy(x => x.Collection).OrderBy(x => x.Key))
        {
            value.AppendLine(W2500FieldName(group.Key) + ": " + group.Count().ToString(System.Globalization.CultureInfo.CurrentCulture));
            foreach (var record in group.Take(100)) value.AppendLine("  " + W2500Friendly(record));
        }
        return value.ToString();
    }

    /// <summary>
    /// Collects every record of every snapshot together with its snapshot id and groups them by
    /// Key.
    /// </summary>
    private static List<W2500Snapshot> W2500Maximal(List<W2500Snapshot> snapshots)
    {
        var winner = snapshots.SelectMany(s => s.Records.Select(r => Tuple.Create(s.SnapshotId, r))).ToList().GroupBy(x => x.Item2.Key).ToDictionary(x => x.Key, x => x.ToList());
        var result = new List<W2500Snapshot>();
        foreach (var snapshot in snapshots)
        {
            var part = new W2500Snapshot { Group = snapshot.Group, Device = snapshot.Device, SnapshotId = snapshot.SnapshotId };
            foreach (var record in snapshot.Records)
                if (!winner[record.Key].Any(x => W2500SyncCore.Compare(x.Item2.Clock, record.Clock) == 1 || W2500SyncCore.Compare(x.Item2.Clock, record.Clock) == 0 && string.CompareOrdinal(x.Item1, snapshot.SnapshotId) < 0 && x.Item2.Deleted == record.Deleted && x.Item2.Fields.Count == record.Fields.Count && x.Item2.Fields.All(f => record.Fields.ContainsKey(f.Key) && record.Fields[f.Key] == f.Value)))
                    part.Records.Add(W2500SyncCore.Copy(record));
            if (part.Records.Count > 0) result.Add(part);
        }
        return result;
    }
}
}
