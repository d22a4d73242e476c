/*
 * Runs the cloud-folder features of the main form: merging the local data with shared sync
 * snapshots, writing and restoring backup snapshots, and the settings dialog that starts them.
 * Merge and restore share one pattern: they load the authoritative data with its generation,
 * serialize it to XML, build a preview, and ask for confirmation. They then re-check that neither
 * the cloud files nor the local data changed meanwhile, write a safety snapshot, and save with the
 * generation read at the start. Cloud reads and writes run on worker tasks, while dialogs and data
 * updates stay on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Data;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SchiesssportManagerW;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Merges every remote sync snapshot into the tracked local snapshot and saves the result.
        /// Any change to the cloud files or local data between preview and apply aborts with the
        /// "Changed" text before anything is written.
        /// </summary>
        private async System.Threading.Tasks.Task W2500Merge(Form owner, W2500Settings settings)
        {
            W2500Authority(false);
            if (!settings.SyncEnabled) throw new InvalidOperationException(W2500Text.T("Off"));
            // Unsaved edits in the form would be lost, because the merge starts from the stored
            // authoritative data, not from the in-memory copy.
            if (hasUnsavedChanges) throw new InvalidOperationException(W2500Text.T("Changed"));
            long generation;
            var loaded = W6100MultiUser.LoadAuthoritativeData(out generation);
            NormalizeLoadedData(loaded);
            // This XML is both the base the merge is applied to and the reference hash checked
            // again right before saving.
            string before = W2500Xml(loaded);
            var local = W2500LocalState.Track(before, settings);
            var baseline = W2500LocalState.Read("baseline.json", settings);
            var cloud = new W2500CloudFolder(settings);
            List<string> names = null;
            var hashes = new Dictionary<string, string>();
            // The lambda also fills names and hashes, which the later verification step compares
            // against a fresh listing.
            var remotes = await System.Threading.Tasks.Task.Run(delegate()
            {
                names = cloud.List("W-sync-");
                var snapshots = new List<W2500Snapshot>();
                long bytes = 0;
                foreach (string cloudName in names)
                {
                    string cloudText = cloud.Read(cloudName);
                    // Sizes are counted as UTF-8 bytes and summed over all files, so the
                    // 256,000,000-byte limit applies to the whole download, not to each file.
                    bytes += Encoding.UTF8.GetByteCount(cloudText);
                    if (bytes > 256000000L) throw new InvalidDataException("Sync-Leselimit");
                    // Each file's hash is kept under its name so the apply step can tell whether
                    // any file was rewritten after the preview.
                    hashes[cloudName] = W2500SyncCore.Hash(cloudText);
                    snapshots.Add(W2500SyncCore.Decode(cloudText, settings.Group));
                }
                return W2500Maximal(snapshots);
            });
            // Remotes are folded in one after another, so each merge sees the result of the
            // previous ones.
            var merged = local;
            foreach (var remote in remotes)
            {
                var conflicts = new List<W2500Conflict>();
                // The callback runs once per conflict and returns true to take the cloud value,
                // false to keep the local one.
                merged = W2500SyncCore.Merge(merged, remote, baseline, delegate(W2500Conflict c)
                {
                    using (Form chooser = new Form { Text = W2500Text.T("Conflict"), Size = new Size(980, 620), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" })
                    {
                        // The record is looked up in the merged state first and in the remote only
                        // if missing locally, so a record new on both sides still gets a title.
                        var visible = merged.Records.FirstOrDefault(x => x.Key == c.RecordKey) ?? remote.Records.First(x => x.Key == c.RecordKey);
                        var title = new Label { Text = W2500Friendly(visible) + "\r\n" + W2500FieldName(c.Field), Dock = DockStyle.Top, Height = 70, Padding = new Padding(12), Tag = "NO_LOCALIZE" };
                        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
                        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                        panel.Controls.Add(new TextBox { Text = W2500DisplayValue(c.Local), ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical }, 0, 0);
                        panel.Controls.Add(new TextBox { Text = W2500DisplayValue(c.Remote), ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical }, 1, 0);
                        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
                        // chosen is only set by the Local and Cloud buttons, so the OK result
                        // alone cannot count as a decision.
                        bool chosen = false; bool useRemote = false;
                        buttons.Controls.Add(W2500Button("Local", delegate { chosen = true; chooser.DialogResult = DialogResult.OK; }));
                        buttons.Controls.Add(W2500Button("Cloud", delegate { chosen = true; useRemote = true; chooser.DialogResult = DialogResult.OK; }));
                        buttons.Controls.Add(W2500Button("Close", delegate { chooser.DialogResult = DialogResult.Cancel; }));
                        // The Fill panel is added before the docked title and buttons so docking
                        // gives it only the space they leave.
                        chooser.Controls.Add(panel); chooser.Controls.Add(title); chooser.Controls.Add(buttons);
                        W400ThemeManager.ApplyNow(chooser);
                        // Closing or cancelling throws OperationCanceledException, which ends the
                        // whole merge before any data or cloud file is written.
                        if (chooser.ShowDialog(owner) != DialogResult.OK || !chosen) throw new OperationCanceledException();
                        return useRemote;
                    }
                }, conflicts);
            }
            // The merged snapshot is applied to the XML captured before the merge, and the merged
            // data is built from that result, not from the current form state.
            string mergedXml = W2500SyncCore.ApplyToXml(before, merged);
            var mergedData = W2500ReadData(mergedXml);
            NormalizeLoadedData(mergedData);
            // The preview shows each changed record twice, once as it is locally and once as it
            // would be after merging.
            if (!W2500Review(owner, W2500Text.T("Preview"), W2500Changes(local, merged, false), W2500Changes(local, merged, true), "Apply")) return;
            W2500Authority(true);
            if (!W2500Confirm(owner, W2500Text.T("Merge"))) return;
            await System.Threading.Tasks.Task.Run(delegate()
            {
                // SequenceEqual depends on order, so a reordered listing also counts as a change,
                // as do added or removed files.
                if (!cloud.List("W-sync-").SequenceEqual(names)) throw new InvalidOperationException(W2500Text.T("Changed"));
                foreach (string cloudName in names) if (W2500SyncCore.Hash(cloud.Read(cloudName)) != hashes[cloudName]) throw new InvalidOperationException(W2500Text.T("Changed"));
            });
            W2500Authority(true);
            long currentGeneration;
            var currentData = W6100MultiUser.LoadAuthoritativeData(out currentGeneration);
            NormalizeLoadedData(currentData);
            // A changed generation or a different hash of the freshly loaded data means someone
            // saved in between, and the merge must not overwrite that.
            if (currentGeneration != generation || W2500SyncCore.Hash(W2500Xml(currentData)) != W2500SyncCore.Hash(before)) throw new InvalidOperationException(W2500Text.T("Changed"));
            // The safety snapshot is written before saving, and its path is shown both on success
            // and in the error text if the cloud step fails.
            string safety = W6100DataSafety.CreateVerifiedMergedSnapshot(currentData, Path.Combine(dataDirectory, "Datenrettung"), "VOR-ONEDRIVE-ABGLEICH");
            // The open competition is remembered by Id, because the reload replaces every object
            // in data.
            string selectedCompetition = current == null ? "" : current.Id;
            // The generation passed is the one read at the start, which ties the save to the state
            // the preview was built from.
            data = W6100MultiUser.SaveAuthoritativeData(mergedData, generation);
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            NormalizeLoadedData(data);
            current = data.Competitions.FirstOrDefault(x => x != null && x.Id == selectedCompetition);
            if (current == null) NewCompetition(false);
            RefreshHistory();
            RefreshParticipantViews();
            var applied = W2500SyncCore.Capture(W2500Xml(data), merged, settings.Group, settings.Device);
            // The UTC timestamp in the fixed yyyyMMdd-HHmmss form makes names with this prefix
            // sort chronologically under ordinal comparison.
            string filename = "W-sync-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + applied.SnapshotId + ".json";
            try
            {
                // The order is local tracked state, then the verified cloud write, then the
                // baseline. If the cloud write fails, the baseline still holds the previous sync
                // point while the local data is already saved.
                W2500LocalState.Write("tracked.json", applied);
                await System.Threading.Tasks.Task.Run(delegate() { cloud.WriteVerified(filename, applied); });
                W2500LocalState.Write("baseline.json", applied);
            }
            catch (Exception ex)
            {
                // At this point the local save has already happened, so the message carries the
                // safety snapshot path and the original error.
                throw new InvalidOperationException(W2500Text.T("LocalAppliedCloudPending") + "\r\n" + safety + "\r\n" + ex.Message, ex);
            }
            MessageBox.Show(owner, W2500Text.T("Verified") + "\r\n\r\n" + safety, W2500Text.T("Title"));
        }

        /// <summary>
        /// Turns a stored field value into readable text: "∅" for null, the text of an XML value
        /// without child elements, or one "Field: value" line per leaf element. The raw string is
        /// returned if XML handling throws.
        /// </summary>
        private static string W2500DisplayValue(string value)
        {
            if (value == null) return "∅";
            try
            {
                var xml = W2500SyncCore.SafeXml(value);
                if (!xml.HasElements) return xml.Value;
                // Only leaf descendants are listed, so nested values come out flat. An element
                // with children "a" and "b" gives two lines, one per leaf.
                return string.Join("\r\n", xml.Descendants().Where(x => !x.HasElements).Select(x => W2500FieldName(x.Name.LocalName) + ": " + x.Value));
            }
            catch { return value; }
        }

        /// <summary>
        /// Builds a text listing of each record that differs between two snapshots, showing the
        /// before side or, with showAfter, the after side. It falls back to a summary of that side
        /// when nothing differs.
        /// </summary>
        private static string W2500Changes(W2500Snapshot before, W2500Snapshot after, bool showAfter)
        {
            var b = new StringBuilder();
            // ToDictionary throws on a duplicate key, so each snapshot must have unique record
            // keys.
            var oldIndex = before.Records.ToDictionary(x => x.Key); var newIndex = after.Records.ToDictionary(x => x.Key);
            foreach (string key in oldIndex.Keys.Union(newIndex.Keys).OrderBy(x => x, StringComparer.Ordinal))
            {
                W2500Record oldRecord; W2500Record newRecord;
                // As written, newRecord receives the record from before and oldRecord the record
                // from after, and the lines below use them in that sense.
                oldIndex.TryGetValue(key, out newRecord); newIndex.TryGetValue(key, out oldRecord);
                // A record is skipped only when it exists on both sides with the same Deleted
                // flag, the same field count and equal values for every field key.
                if (newRecord != null && oldRecord != null && newRecord.Deleted == oldRecord.Deleted && newRecord.Fields.Count == oldRecord.Fields.Count && newRecord.Fields.All(f => oldRecord.Fields.ContainsKey(f.Key) && f.Value == oldRecord.Fields[f.Key])) continue;
                var view = showAfter ? oldRecord : newRecord;
                // The heading uses the after record when present, so a record deleted by the
                // change still gets a name from the before side.
                b.AppendLine(W2500Friendly(oldRecord ?? newRecord));
                // A record missing on the displayed side or marked deleted is shown as "∅".
                if (view == null || view.Deleted) b.AppendLine("  ∅");
                else foreach (var field in view.Fields) b.AppendLine("  " + W2500FieldName(field.Key) + ": " + W2500DisplayValue(field.Value));
                b.AppendLine();
            }
            return b.Length == 0 ? W2500Summary(showAfter ? after : before) : b.ToString();
        }

        /// <summary>
        /// Writes the current authoritative data as a new backup snapshot in the cloud folder after
        /// review and confirmation. It returns false when the user cancels either step and true
        /// after the verified write.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> W2500Backup(Form owner, W2500Settings settings)
        {
            W2500Authority(false);
            if (!settings.BackupEnabled) throw new InvalidOperationException(W2500Text.T("Off"));
            long backupGeneration;
            var backupData = W6100MultiUser.LoadAuthoritativeData(out backupGeneration);
            NormalizeLoadedData(backupData);
            var snapshot = W2500LocalState.Track(W2500Xml(backupData), settings);
            // There is no before/after comparison for a backup, so both preview panes show the
            // same summary.
            if (!W2500Review(owner, W2500Text.T("MakeBackup"), W2500Summary(snapshot), W2500Summary(snapshot), "MakeBackup")) return false;
            if (!W2500Confirm(owner, W2500Text.T("MakeBackup"))) return false;
            string filename = "W-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + snapshot.SnapshotId + ".json";
            await System.Threading.Tasks.Task.Run(delegate() { new W2500CloudFolder(settings).WriteVerified(filename, snapshot); });
            return true;
        }

        /// <summary>
        /// Replaces the local data with a chosen backup snapshot, using the same preview, re-check,
        /// safety snapshot and generation-checked save as the merge.
        /// </summary>
        private async System.Threading.Tasks.Task W2500Restore(Form owner, W2500Settings settings)
        {
            W2500Authority(false);
            if (!settings.BackupEnabled) throw new InvalidOperationException(W2500Text.T("Off"));
            if (hasUnsavedChanges) throw new InvalidOperationException(W2500Text.T("Changed"));
            var cloud = new W2500CloudFolder(settings);
            var names = await System.Threading.Tasks.Task.Run(delegate() { return cloud.List("W-backup-"); });
            // With no backups the user gets a message and nothing else happens.
            if (names.Count == 0) { MessageBox.Show(owner, W2500Text.T("Empty"), W2500Text.T("Title")); return; }
            string selected;
            using (Form choose = new Form { Text = W2500Text.T("Restore"), StartPosition = FormStartPosition.CenterParent, Size = new Size(880, 500), Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                // Descending ordinal order puts the newest timestamped name first.
                foreach (string name in names.OrderByDescending(x => x, StringComparer.Ordinal)) list.Items.Add(name);
                var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
                // Preview only closes the dialog with OK when an item is selected, so SelectedItem
                // is non-null after an OK result.
                panel.Controls.Add(W2500Button("Preview", delegate { if (list.SelectedItem != null) choose.DialogResult = DialogResult.OK; }));
                panel.Controls.Add(W2500Button("Close", delegate { choose.DialogResult = DialogResult.Cancel; }));
                choose.Controls.Add(list); choose.Controls.Add(panel); W400ThemeManager.ApplyNow(choose);
                if (choose.ShowDialog(owner) != DialogResult.OK) return;
                selected = list.SelectedItem.ToString();
            }
            string payload = await System.Threading.Tasks.Task.Run(delegate() { return cloud.Read(selected); });
            var backup = W2500SyncCore.Decode(payload, settings.Group);
            long restoreGeneration, currentGeneration;
            var currentData = W6100MultiUser.LoadAuthoritativeData(out restoreGeneration);
            NormalizeLoadedData(currentData);
            string before = W2500Xml(currentData);
            var local = W2500LocalState.Track(before, settings);
            // The backup is applied onto the current XML, so the preview compares current data
            // with the backup as it would be restored.
            string xml = W2500SyncCore.ApplyToXml(before, backup);
            var restoredData = W2500ReadData(xml);
            NormalizeLoadedData(restoredData);
            if (!W2500Review(owner, W2500Text.T("Restore"), W2500Changes(local, backup, false), W2500Changes(local, backup, true), "Restore")) return;
            W2500Authority(true);
            if (W2500Confirm(owner, W2500Text.T("Restore")))
            {
                // The chosen file is read again and compared by hash, so a file replaced in the
                // cloud after the preview stops the restore.
                string currentPayload = await System.Threading.Tasks.Task.Run(delegate() { return cloud.Read(selected); });
                if (W2500SyncCore.Hash(currentPayload) != W2500SyncCore.Hash(payload)) throw new InvalidOperationException(W2500Text.T("Changed"));
                W2500Authority(true);
                var currentAtApply = W6100MultiUser.LoadAuthoritativeData(out currentGeneration);
                NormalizeLoadedData(currentAtApply);
                if (currentGeneration != restoreGeneration || W2500SyncCore.Hash(W2500Xml(currentAtApply)) != W2500SyncCore.Hash(before)) throw new InvalidOperationException(W2500Text.T("Changed"));
                string safety = W6100DataSafety.CreateVerifiedMergedSnapshot(currentAtApply, Path.Combine(dataDirectory, "Datenrettung"), "VOR-ONEDRIVE-WIEDERHERSTELLUNG");
                string selectedCompetition = current == null ? "" : current.Id;
                // Saved with the generation read before the preview. A save by someone else in
                // between has already been rejected by the check above.
                data = W6100MultiUser.SaveAuthoritativeData(restoredData, restoreGeneration);
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                NormalizeLoadedData(data);
                current = data.Competitions.FirstOrDefault(x => x != null && x.Id == selectedCompetition);
                if (current == null) NewCompetition(false);
                RefreshHistory();
                RefreshParticipantViews();
                // The restored state becomes the tracked local state for later merges. The
                // baseline file is not touched here.
                W2500LocalState.Track(W2500Xml(data), settings);
                MessageBox.Show(owner, W2500Text.T("Verified") + "\r\n\r\n" + safety, W2500Text.T("Title"));
            }
        }

        /// <summary>
        /// Opens the cloud-folder dialog with its settings fields and action buttons. Client
        /// installations get only a message, because the check returns before any settings are
        /// loaded.
        /// </summary>
        private void ShowW2500OneDrive()
        {
            if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient) { MessageBox.Show(this, W2500Text.T("W1"), W2500Text.T("Title")); return; }
            var settings = W2500LocalState.LoadSettings();
            using (Form f = new Form { Text = W2500Text.T("Title"), StartPosition = FormStartPosition.CenterParent, Size = new Size(970, 660), MinimumSize = new Size(750, 500), Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" })
            {
                // There are seven rows: two option checkboxes, three labelled text fields, the
                // button row and the status line.
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 7, AutoScroll = true };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
                var sync = new CheckBox { Text = W2500Text.T("Sync"), Checked = settings.SyncEnabled, AutoSize = true, Tag = "NO_LOCALIZE" };
                var backup = new CheckBox { Text = W2500Text.T("Backup"), Checked = settings.BackupEnabled, AutoSize = true, Tag = "NO_LOCALIZE" };
                var username = new TextBox { Text = settings.Username, Dock = DockStyle.Fill };
                // The password box is not filled from the saved settings, unlike the user name and
                // folder.
                var password = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
                var folder = new TextBox { Text = settings.Folder, Dock = DockStyle.Fill };
                var status = new Label { AutoSize = true, MaximumSize = new Size(850, 0), Tag = "NO_LOCALIZE" };
                panel.Controls.Add(sync, 0, 0); panel.SetColumnSpan(sync, 2);
                panel.Controls.Add(backup, 0, 1); panel.SetColumnSpan(backup, 2);
                Control[] items = { username, password, folder }; string[] labels = { "User", "Password", "Folder" };
                for (int i = 0; i < items.Length; i++) { panel.Controls.Add(new Label { Text = W2500Text.T(labels[i]), AutoSize = true, MaximumSize = new Size(280, 0), Tag = "NO_LOCALIZE" }, 0, i + 2); panel.Controls.Add(items[i], 1, i + 2); }
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
                panel.Controls.Add(buttons, 0, 5); panel.SetColumnSpan(buttons, 2); panel.Controls.Add(status, 0, 6); panel.SetColumnSpan(status, 2);
                var context = new W2500DialogContext { owner = this, settings = settings, f = f };
                // The dialog controls are also stored in the w2500Dialog field, and their handlers
                // reach the owner, settings and dialog through the shared context object.
                var controls = w2500Dialog = new W2500DialogControls { folder = folder, sync = sync, backup = backup, username = username, password = password, status = status, context = context };
                controls.persist = controls.PersistSettings; controls.saveFlags = controls.SaveFlags; controls.run = controls.Run;
                Action persist = () => { settings.Username = username.Text; settings.Folder = folder.Text; W2500LocalState.SaveSettings(settings); };
                Action saveFlags = () => { settings.SyncEnabled = sync.Checked; settings.BackupEnabled = backup.Checked; W2500LocalState.SaveSettings(settings); };
                // Buttons stay disabled while an action runs. A cancellation is silent, and any
                // other error goes to the status label and the audit log under its exception type
                // name.
                bool resetFlags = false; Action<Func<System.Threading.Tasks.Task>> run = async delegate(Func<System.Threading.Tasks.Task> work) { try { buttons.Enabled = false; await work(); } catch (OperationCanceledException) { } catch (Exception ex) { status.Text = W2500Text.T("Failed") + " " + W2500ErrorText(ex); W2500Audit("Fehler", ex.GetType().Name); } finally { if (resetFlags) { sync.CheckedChanged -= sync.Checked ? (EventHandler)W2500OnlyChanged : (EventHandler)W2500OnlyBackupChanged; sync.Checked = settings.SyncEnabled; backup.Checked = settings.BackupEnabled; sync.CheckedChanged += sync.Checked ? (EventHandler)W2500OnlyChanged : (EventHandler)W2500OnlyBackupChanged; resetFlags = false; } buttons.Enabled = true; } };
                buttons.Controls.Add(W2500Button("Browse", controls.BrowseFolder));
                buttons.Controls.Add(W2500Button("Save", controls.SaveClicked));
                buttons.Controls.Add(W2500Button("Test", controls.TestClicked));
                buttons.Controls.Add(W2500Button("Create", controls.CreateClicked));
                buttons.Controls.Add(W2500Button("Merge", controls.MergeClicked));
                buttons.Controls.Add(W2500Button("MakeBackup", controls.BackupClicked));
                buttons.Controls.Add(W2500Button("Restore", controls.RestoreClicked));
                buttons.Controls.Add(W2500Button("Help", context.ShowHelp));
                buttons.Controls.Add(W2500Button("Close", context.CloseDialog));
                // The checkboxes only get their change handlers after their initial Checked values
                // are set above, so loading the dialog does not fire them.
                sync.CheckedChanged += controls.SyncChanged; backup.CheckedChanged += controls.BackupChanged;
                f.Controls.Add(panel); W400ThemeManager.ApplyNow(f); W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        /// <summary>
        /// Accepted date and date-time formats. In the last one, the F specifiers make fractional
        /// seconds optional and K accepts a time-zone suffix.
        /// </summary>
        private static readonly string[] StableImportedDateFormats =
        {
            "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
            "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };
        /// <summary>
        /// Eight two-letter uppercase language codes.
        /// </summary>
        private static readonly string[] DocumentLanguageCodes = { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };
        /// <summary>
        /// ToString returns Label, so list and combo controls display the label while the key stays
        /// available.
        /// </summary>
        private sealed class WPChoice { public string Key { get; set; } public string Label { get; set; } public override string ToString() { return Label; } }
        private sealed partial class WV2FilterState
        {
            internal bool TrainingOnly;
            /// <summary>
            /// Defaults are taken from the clock when an instance is created, giving the six months
            /// up to today.
            /// </summary>
            internal DateTime From = DateTime.Today.AddMonths(-6);
            internal DateTime To = DateTime.Today;
            internal string Discipline = "";
            internal string Weapon = "";
            internal string Member = "";
        }
        private sealed class W2103ReturnChoice { internal MobileSessionRecord Mobile; internal CompetitionRecord Competition; internal ParticipantResult Participant; }
        /// <summary>
        /// A null Member stands for the "all shooters" entry. A non-blank club is appended after a
        /// middle dot.
        /// </summary>
        private sealed class W1101ShooterChoice { internal MemberRecord Member; public override string ToString() { return Member == null ? W1101Text.T("AllShooters") : Member.FullName + (string.IsNullOrWhiteSpace(Member.Club) ? "" : " · " + Member.Club); } }
        private sealed class W1101PeriodControls { internal ComboBox Period; internal DateTimePicker From; internal DateTimePicker To; internal FlowLayoutPanel Panel; }
        /// <summary>
        /// Derives from InvalidOperationException, so handlers catching that type also catch a
        /// generation conflict.
        /// </summary>
        private sealed class W6100GenerationConflictException : InvalidOperationException
        {
            internal W6100GenerationConflictException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Keeps a top-aligned panel's visual bottom edge stationary while moving its content upward.
        /// </summary>
        private sealed class W10ButtonLiftTableLayoutPanel : TableLayoutPanel
        {
            /// <summary>
            /// The lift as a non-negative millimetre amount. It is converted to pixels for the
            /// current DPI on each use.
            /// </summary>
            private readonly double liftMillimetres;
            private bool applyingStationaryBounds;
            /// <summary>
            /// The unshifted bounds callers asked for, kept apart from the shifted bounds actually
            /// applied.
            /// </summary>
            private Rectangle lastRequestedBounds;
            private Rectangle lastAppliedBounds;
            private bool hasLastAppliedBounds;
            private int lastAppliedDpi;
            /// <summary>
            /// The children pushed back down after each layout so they stay where they would be
            /// without the lift.
            /// </summary>
            private readonly HashSet<Control> stationaryControls = new HashSet<Control>();

            internal W10ButtonLiftTableLayoutPanel(double liftMillimetres)
            {
                // Negative values are clamped to zero, and zero makes SetBoundsCore pass bounds
                // through unchanged.
                this.liftMillimetres = Math.Max(0d, liftMillimetres);
            }

            internal void KeepAtOriginalVerticalPosition(params Control[] controls)
            {
                if (controls == null) return;
                // Null arrays and null entries are ignored, and the set skips controls already
                // registered.
                foreach (var control in controls) if (control != null) stationaryControls.Add(control);
            }

            /// <summary>
            /// Moves the top up by the compensation and grows the height by the same amount, so the
            /// bottom edge stays put. For example, a requested Y of 100 and height 50 with
            /// compensation 8 becomes Y 92 and height 58, and 92 + 58 = 100 + 50.
            /// </summary>
            protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
            {
                if (Parent == null || liftMillimetres <= 0)
                {
                    base.SetBoundsCore(x, y, width, height, specified);
                    // Without a parent or a lift, the remembered bounds are dropped so stale
                    // values are not compared later.
                    hasLastAppliedBounds = false;
                    return;
                }

                int dpi = W2309DeviceDpi(this);
                int compensation = W2309LogicalMillimetres(this, liftMillimetres);
                // BoundsSpecified.None is treated as every bound being set explicitly.
                bool explicitEverything = specified == BoundsSpecified.None;
                bool yExplicit = explicitEverything || (specified & BoundsSpecified.Y) != 0;
                bool heightExplicit = explicitEverything || (specified & BoundsSpecified.Height) != 0;
                // Remembered bounds are only trusted at the same DPI, because a DPI change alters
                // the compensation.
                bool appliedBoundsStillFresh = hasLastAppliedBounds && dpi == lastAppliedDpi;
                // A Y equal to the last applied, already shifted Y but different from the last
                // requested Y is the panel's own value coming back. In the example, a later call
                // with Y 92 is left at 92 instead of moving to 84, so the panel does not climb on
                // every layout pass.
                bool yIsLayoutEngineResult = appliedBoundsStillFresh && yExplicit && y == lastAppliedBounds.Y && y != lastRequestedBounds.Y;
                bool heightIsLayoutEngineResult = appliedBoundsStillFresh && heightExplicit && height == lastAppliedBounds.Height && height != lastRequestedBounds.Height;

                int adjustedY = yExplicit && !yIsLayoutEngineResult ? y - compensation : y;
                int adjustedHeight = heightExplicit && !heightIsLayoutEngineResult
                    ? height + compensation
                    : height;
                // The requested basis starts from the previous request, or from the current bounds
                // if there is none, and only takes the components the caller actually set.
                Rectangle requestedBasis = hasLastAppliedBounds ? lastRequestedBounds : Bounds;
                if (explicitEverything || (specified & BoundsSpecified.X) != 0) requestedBasis.X = x;
                if (yExplicit && !yIsLayoutEngineResult) requestedBasis.Y = y;
                if (explicitEverything || (specified & BoundsSpecified.Width) != 0) requestedBasis.Width = width;
                if (heightExplicit && !heightIsLayoutEngineResult) requestedBasis.Height = height;

                base.SetBoundsCore(x, adjustedY, width, adjustedHeight, specified);
                lastRequestedBounds = requestedBasis;
                lastAppliedBounds = Bounds;
                hasLastAppliedBounds = true;
                lastAppliedDpi = dpi;
            }

            /// <summary>
            /// Stationary children are adjusted after the base layout has placed them, since that
            /// layout would otherwise overwrite the correction.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                ApplyStationaryBounds();
            }

            private void ApplyStationaryBounds()
            {
                // The guard stops the child SetBounds calls below from starting this adjustment
                // again through a nested layout.
                if (applyingStationaryBounds || stationaryControls.Count == 0) return;
                applyingStationaryBounds = true;
                SuspendLayout();
                try
                {
                    int compensation = W2309LogicalMillimetres(this, liftMillimetres);
                    foreach (var child in stationaryControls)
                    {
                        // Disposed controls and controls that have moved to another parent are
                        // skipped, so only current children are adjusted.
                        if (child == null || child.IsDisposed || !ReferenceEquals(child.Parent, this)) continue;
                        Rectangle r = child.Bounds;
                        // Each child moves down by the compensation and shrinks by it, never below
                        // a height of 1. This cancels the panel's upward shift for that child.
                        child.SetBounds(r.X, r.Y + compensation, r.Width, Math.Max(1, r.Height - compensation), BoundsSpecified.Y | BoundsSpecified.Height);
                    }
                }
                finally
                {
                    // ResumeLayout(false) avoids an immediate layout pass that would run over the
                    // children just adjusted.
                    ResumeLayout(false);
                    applyingStationaryBounds = false;
                }
            }
        }

        private sealed partial class W10StationaryFlowLayoutPanel : FlowLayoutPanel
        {
            /// <summary>
            /// Read-only, so the millimetre amount is fixed once the instance is constructed.
            /// </summary>
            private readonly double compensationMillimetres;
            private bool applyingStationaryBounds;
        }
    }
}
