/*
 * Builds a starter submission from the ticked rows of an invitation dialog, numbers it as the next
 * revision for that invitation, writes it to a file the user picks, and records it with an audit
 * entry in the exchange store. It then opens a mail draft, or marks the file in Explorer if no
 * draft opens. The same file holds the handlers for a cloud-folder settings dialog, which share
 * one W2500DialogContext whose settings object is replaced on each save. Each cloud action saves
 * the dialog's settings first, runs with the form disabled, and finally resets the checkboxes to
 * the saved values while a flag stops their change handlers from starting another run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private sealed partial class InvitationSubmissionScope
        {
            /// <summary>
            /// Builds the whole entry list before touching storage, so a message-and-return
            /// anywhere in the loop leaves no file and no store change behind.
            /// </summary>
            internal void CreateSubmission(object sender, EventArgs e)
            {
                var entries = new List<W1800StarterEntry>();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // An empty Selected cell counts as unticked.
                    if (!Convert.ToBoolean(row.Cells["Selected"].Value ?? false))
                        continue;
                    MemberRecord member = row.Tag as MemberRecord;
                    if (member == null)
                        continue;

                    // Status is trimmed and lower-cased, and any value other than the three known
                    // ones falls back to "neu". For example, " Geändert" becomes "geändert", an
                    // empty cell becomes "neu", and "storniert" also becomes "neu".
                    string status = Convert.ToString(row.Cells["Status"].Value ?? "neu").Trim().ToLowerInvariant();
                    if (status != "neu" && status != "geändert" && status != "abgemeldet")
                        status = "neu";
                    string discipline = Convert.ToString(row.Cells["Discipline"].Value).Trim();
                    string className = Convert.ToString(row.Cells["Class"].Value).Trim();
                    string start = Convert.ToString(row.Cells["Start"].Value).Trim();
                    // One ticked row with a blank discipline, class or start aborts the whole
                    // submission, and entries already collected are discarded.
                    if (string.IsNullOrWhiteSpace(discipline) || string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(start))
                    {
                        W500Localization.ShowMessage("Für jeden gemeldeten Schützen müssen Disziplin, Klasse und Start vollständig angegeben sein.");
                        return;
                    }

                    // The id input joins the member, the competition and the chosen discipline,
                    // class and start. One member entered for two different starts therefore gets
                    // two different inputs.
                    string recordId = W1800Storage.StableId(new[] { "starter", member.Id, invitationScope.invitation.CompetitionId, discipline, className, start });
                    entries.Add(new W1800StarterEntry
                    {
                        RecordId = recordId,
                        MemberId = member.Id,
                        ExternalMemberId = member.ExternalId,
                        FirstName = member.FirstName,
                        LastName = member.LastName,
                        ClubId = W1800Storage.LoadSettings(invitationScope.owner.dataDirectory).LocalClubId,
                        ClubName = member.Club,
                        Discipline = discipline,
                        ClassName = className,
                        StartLabel = start,
                        Team = Convert.ToString(row.Cells["Team"].Value),
                        Status = status
                    });
                }

                // Reached when rows exist but none are ticked, or none of the ticked rows carries
                // a MemberRecord in its Tag.
                if (entries.Count == 0)
                {
                    W500Localization.ShowMessage("Es wurde kein Schütze ausgewählt.");
                    return;
                }

                W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(invitationScope.owner.dataDirectory);
                // Revision is one more than the highest revision among stored submissions for the
                // same invitation package, and null entries are skipped. No earlier submissions
                // gives 0 + 1 = 1; earlier revisions 1 and 3 give 4.
                int revision = store.Submissions
                    .Where(x => x != null && x.ParentPackageId == invitationScope.invitation.PackageId)
                    .Select(x => x.Revision)
                    .DefaultIfEmpty(0)
                    .Max() + 1;
                // Every entry carries the same revision as the package it belongs to.
                foreach (W1800StarterEntry entry in entries)
                    entry.Revision = revision;

                W1800FeatureSettings settings = W1800Storage.LoadSettings(invitationScope.owner.dataDirectory);
                // The allowed lists are copied into new lists, so the package does not share list
                // instances with the invitation. The guest club name comes from the default host
                // club setting, or is empty when no settings object exists.
                var package = new W1800StarterPackage
                {
                    PackageType = "Submission",
                    ParentPackageId = invitationScope.invitation.PackageId,
                    CompetitionId = invitationScope.invitation.CompetitionId,
                    CompetitionName = invitationScope.invitation.CompetitionName,
                    CompetitionDate = invitationScope.invitation.CompetitionDate,
                    Deadline = invitationScope.invitation.Deadline,
                    HostClubId = invitationScope.invitation.HostClubId,
                    HostClubName = invitationScope.invitation.HostClubName,
                    GuestClubId = settings.LocalClubId,
                    GuestClubName = invitationScope.owner.data.Settings == null ? "" : invitationScope.owner.data.Settings.DefaultHostClub,
                    ReplyToEmail = invitationScope.invitation.ReplyToEmail,
                    Revision = revision,
                    AllowedDisciplines = new List<string>(invitationScope.invitation.AllowedDisciplines),
                    AllowedClasses = new List<string>(invitationScope.invitation.AllowedClasses),
                    AllowedStarts = new List<string>(invitationScope.invitation.AllowedStarts),
                    Entries = entries
                };

                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "W-Starteraustausch (*.wsx)|*.wsx";
                    // A suggested name such as "W-Startermeldung-<sanitized competition
                    // name>-R2.wsx" for revision 2.
                    dialog.FileName = "W-Startermeldung-" + invitationScope.owner.SanitizeW1800FileName(invitationScope.invitation.CompetitionName) + "-R" + revision + ".wsx";
                    // Cancelling here writes nothing, so the revision number is not used up and a
                    // later attempt computes the same number.
                    if (dialog.ShowDialog(invitationScope.form) != DialogResult.OK)
                        return;

                    // The file is written before the store changes, so an exception while writing
                    // leaves the store without this submission.
                    W1800Storage.SaveStarterPackage(dialog.FileName, package);
                    store.Submissions.Add(package);
                    // The audit record counts entries per status; statuses were normalised above,
                    // so the three counts add up to the number of entries.
                    store.Audit.Add(new W1800ExchangeAuditRecord
                    {
                        Action = "Startermeldung erstellt",
                        PackageId = package.PackageId,
                        ParentPackageId = package.ParentPackageId,
                        CompetitionId = package.CompetitionId,
                        ClubName = package.GuestClubName,
                        Revision = revision,
                        NewRecords = entries.Count(x => x.Status == "neu"),
                        UpdatedRecords = entries.Count(x => x.Status == "geändert"),
                        RemovedRecords = entries.Count(x => x.Status == "abgemeldet"),
                        SourceFile = dialog.FileName
                    });
                    W1800Storage.SaveExchangeStore(invitationScope.owner.dataDirectory, store);

                    bool mailOpened = W1800Mail.OpenDraft(
                        invitationScope.invitation.ReplyToEmail,
                        "Startermeldung - " + invitationScope.invitation.CompetitionName,
                        "Anbei die Startermeldung.\r\nRevision: " + revision,
                        dialog.FileName);
                    // Any error from starting Explorer is ignored, and the closing message still
                    // says the file was marked.
                    if (!mailOpened)
                    {
                        try
                        {
                            Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                        }
                        catch
                        {
                        }
                    }
                    W500Localization.ShowMessage("Die Startermeldung wurde erstellt und geprüft." + (mailOpened ? "\nDas Standard-Mailprogramm wurde mit Anlage geöffnet." : "\nDie Datei wurde im Explorer markiert."));
                    // Closes the invitation form only after a successful save; every earlier
                    // return keeps it open for corrections.
                    invitationScope.form.Close();
                }
            }
        }

        /// <summary>
        /// Holds the owning main form, the current saved settings and the settings dialog that the
        /// other handlers show their prompts over.
        /// </summary>
        private sealed class W2500DialogContext
        {
            public MainForm owner;
            public W2500Settings settings;
            public Form f;

            internal void ShowHelp(object sender, EventArgs e)
            {
                using (var help = new Form
                {
                    Text = W2500Text.T("Help"),
                    Size = new Size(900, 680),
                    MinimumSize = new Size(650, 400),
                    StartPosition = FormStartPosition.CenterParent,
                    Tag = "NO_LOCALIZE"
                })
                {
                    // The multiline TextBox only breaks lines at "\r\n", so bare "\n" line ends
                    // are converted.
                    var text = new TextBox
                    {
                        Text = W2500Text.Help().Replace("\n", "\r\n"),
                        Dock = DockStyle.Fill,
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Vertical,
                        Font = new Font("Segoe UI", 11f)
                    };
                    Button close = MainForm.W2500Button("Close", (s, args) => help.Close());
                    close.Dock = DockStyle.Bottom;
                    help.Controls.Add(text);
                    help.Controls.Add(close);
                    // With CancelButton set, pressing Esc closes the help window just as the
                    // button does.
                    help.CancelButton = close;
                    W400ThemeManager.ApplyNow(help);
                    help.ShowDialog(f);
                }
            }

            internal void CloseDialog(object sender, EventArgs e)
            {
                f.Close();
            }
        }

        /// <summary>
        /// The handlers reach Run, PersistSettings and SaveFlags only through the run, persist and
        /// saveFlags delegates. resetFlags is true only while Run writes the checkboxes back, and
        /// SyncChanged and BackupChanged check it so that this write does not start another run.
        /// </summary>
        private sealed class W2500DialogControls
        {
            public TextBox folder;
            public CheckBox sync;
            public CheckBox backup;
            public TextBox username;
            public TextBox password;
            public bool resetFlags;
            public Action<Func<Task>> run;
            public Action persist;
            public Label status;
            public Action saveFlags;
            public W2500DialogContext context;

            /// <summary>
            /// Raises OperationCanceledException when the folder text differs (trimmed,
            /// case-insensitive) from the saved folder, a baseline.json exists, and the user
            /// declines the prompt. Run swallows that exception, so the calling action stops
            /// without an error message.
            /// </summary>
            internal void PersistSettings()
            {
                context.owner.W2500Authority(false);
                if (!string.Equals(context.settings.Folder, folder.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                    && W2500LocalState.Read("baseline.json", context.settings) != null
                    && !MainForm.W2500Confirm(context.f, W2500Text.T("Folder")))
                {
                    throw new OperationCanceledException();
                }

                var updated = new W2500Settings
                {
                    Device = context.settings.Device,
                    Group = context.settings.Group,
                    SyncEnabled = sync.Checked,
                    BackupEnabled = backup.Checked,
                    Username = username.Text.Trim(),
                    Folder = folder.Text.Trim(),
                    ProtectedPassword = context.settings.ProtectedPassword
                };
                // An empty password box keeps the stored protected password; only typed text
                // replaces it. The box is cleared after saving.
                if (password.Text.Length != 0)
                    updated.ProtectedPassword = W2500LocalState.ProtectPassword(password.Text);
                W2500LocalState.SaveSettings(updated);
                context.settings = updated;
                password.Clear();
            }

            /// <summary>
            /// Saves only the two checkbox states. Username, folder and password come from the
            /// saved settings, so unsaved text in those boxes is left out.
            /// </summary>
            internal void SaveFlags()
            {
                context.owner.W2500Authority(false);
                var updated = new W2500Settings
                {
                    Device = context.settings.Device,
                    Group = context.settings.Group,
                    SyncEnabled = sync.Checked,
                    BackupEnabled = backup.Checked,
                    Username = context.settings.Username,
                    Folder = context.settings.Folder,
                    ProtectedPassword = context.settings.ProtectedPassword
                };
                W2500LocalState.SaveSettings(updated);
                context.settings = updated;
            }

            /// <summary>
            /// async void is needed because this is started from event handlers. Cancellation is
            /// silent, and any other exception is shown with its message.
            /// </summary>
            internal async void Run(Func<Task> action)
            {
                context.f.Enabled = false;
                try
                {
                    await action();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    MessageBox.Show(context.f, W2500Text.T("Failed") + "\r\n\r\n" + ex.Message, W2500Text.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                finally
                {
                    // Resets the checkboxes to the saved settings, which undoes a tick whose save
                    // failed or was cancelled. The form may already be gone when the await
                    // finishes, so the reset is skipped then.
                    if (!context.f.IsDisposed)
                    {
                        resetFlags = true;
                        sync.Checked = context.settings.SyncEnabled;
                        backup.Checked = context.settings.BackupEnabled;
                        resetFlags = false;
                        context.f.Enabled = true;
                    }
                }
            }

            internal void BrowseFolder(object sender, EventArgs e)
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = W2500Text.T("Folder");
                    if (dialog.ShowDialog(context.f) == DialogResult.OK)
                        folder.Text = dialog.SelectedPath;
                }
            }

            internal void SaveClicked(object sender, EventArgs e)
            {
                run(SaveAsync);
            }

            private async Task SaveAsync()
            {
                // Must be read before persist() replaces context.settings. For example, saved
                // false and box ticked gives true here, but the same check after saving would read
                // saved true and give false.
                bool syncTurnedOn = !context.settings.SyncEnabled && sync.Checked;
                persist();
                status.Text = W2500Text.T("Save") + " ✓";
                if (syncTurnedOn)
                    await context.owner.W2500Merge(context.f, context.settings);
            }

            internal void TestClicked(object sender, EventArgs e)
            {
                run(async () =>
                {
                    persist();
                    var cloud = new W2500CloudFolder(context.settings);
                    // Listing runs on a worker thread, and the status text then reports whether
                    // the folder is remote or local.
                    await Task.Run(() => cloud.List("W-"));
                    status.Text = W2500Text.T(cloud.IsRemote ? "ConnectedRemote" : "ConnectedLocal");
                });
            }

            internal void CreateClicked(object sender, EventArgs e)
            {
                run(async () =>
                {
                    persist();
                    // Settings are saved before the prompt, so declining still keeps them but
                    // creates nothing and leaves the status text as it was.
                    if (MainForm.W2500Confirm(context.f, W2500Text.T("Create")))
                    {
                        await Task.Run(() => new W2500CloudFolder(context.settings).Create());
                        status.Text = W2500Text.T("Create") + " ✓";
                    }
                });
            }

            internal void MergeClicked(object sender, EventArgs e)
            {
                run(MergeAsync);
            }

            private async Task MergeAsync()
            {
                persist();
                await context.owner.W2500Merge(context.f, context.settings);
            }

            internal void BackupClicked(object sender, EventArgs e)
            {
                run(BackupAsync);
            }

            private async Task BackupAsync()
            {
                persist();
                if (await context.owner.W2500Backup(context.f, context.settings))
                    status.Text = W2500Text.T("Verified");
            }

            internal void RestoreClicked(object sender, EventArgs e)
            {
                run(RestoreAsync);
            }

            private async Task RestoreAsync()
            {
                persist();
                await context.owner.W2500Restore(context.f, context.settings);
            }

            internal void SyncChanged(object sender, EventArgs e)
            {
                if (!resetFlags)
                    run(SyncChangedAsync);
            }

            private async Task SyncChangedAsync()
            {
                // Taken before saving, for the same reason as in SaveAsync.
                bool syncTurnedOn = !context.settings.SyncEnabled && sync.Checked;
                // Ticking saves the full dialog, including folder and credentials, while unticking
                // stores only the flags. A merge follows only when sync was switched on and a
                // folder is set.
                if (sync.Checked)
                    persist();
                else
                    saveFlags();
                if (syncTurnedOn && !string.IsNullOrWhiteSpace(context.settings.Folder))
                    await context.owner.W2500Merge(context.f, context.settings);
            }

            internal void BackupChanged(object sender, EventArgs e)
            {
                if (!resetFlags)
                {
                    run(() =>
                    {
                        if (backup.Checked)
                            persist();
                        else
                            saveFlags();
                        // The work is synchronous, so an already completed task is returned to fit
                        // Run.
                        return Task.FromResult(0);
                    });
                }
            }
        }
    }
}
