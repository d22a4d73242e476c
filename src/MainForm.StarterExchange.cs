/*
 * Builds the starter-list exchange hub of the main form and the dialogs behind invitation
 * packages. ShowW1800StarterExchange reads the feature settings and opens a window with six action
 * buttons, each handing off to a separate routine. Five of those buttons reload the audit grid
 * from the exchange store once their routine returns. Creating an invitation runs in a fixed
 * order: SelectW1800Competition picks a competition, then EditW1800Invitation collects the guest
 * club, deadline and allowed lists. The package then gets the next revision number, is written to
 * a user-chosen .wsx file and is recorded in the store with an audit entry. Importing invitations
 * reads several files into one loaded store, keeps only the highest revision per package id and
 * saves the store once at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private void ShowW1800StarterExchange()
        {
            // Settings are read once here and captured by the button handlers below; only the
            // feature-switch button reloads them, so other changes to the flags are not seen while
            // this window stays open.
            var settings = W1800Storage.LoadSettings(dataDirectory);
            // With the master switch off, the method returns after the notice and no window is
            // built at all.
            if (!settings.StarterExchangeEnabled)
            {
                W500Localization.ShowMessage("Der digitale Starterlisten-Austausch ist intern deaktiviert. Unter Verwaltung - Erweiterungsmodule kann er wieder aktiviert werden.", "Funktionsbereich deaktiviert", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The using block disposes the window and all of its child controls once the modal
            // call below returns.
            using (Form dialog = new Form())
            {
                dialog.Text = W1800Text.T("Digitaler Starterlisten-Austausch") + " - SOLVEVIK-WP-2.0.1-R2";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(dialog);
                dialog.Size = new Size(1040, 700);
                dialog.MinimumSize = new Size(860, 600);

                // Root grid with two columns split 34/66 and three rows: a fixed 78-pixel intro
                // band, a filling middle row for the buttons and the audit grid, and a fixed
                // 62-pixel footer.
                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 2;
                root.RowCount = 3;
                root.Padding = new Padding(14);
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
                Label intro = new Label();
                intro.Dock = DockStyle.Fill;
                intro.TextAlign = ContentAlignment.MiddleLeft;
                intro.Text = "Der W-zu-W-Austausch ist technisch vom bestehenden Excel- und M-SMX-Import getrennt. Einladung, Meldung, Revision, Abmeldung, Vorschau, Sicherung und Rollback werden separat verarbeitet.";
                root.Controls.Add(intro, 0, 0);
                root.SetColumnSpan(intro, 2);

                TableLayoutPanel actions = new TableLayoutPanel();
                actions.Dock = DockStyle.Fill;
                actions.ColumnCount = 1;
                actions.RowCount = 6;
                actions.Margin = new Padding(0);
                actions.Padding = new Padding(0);
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // Six rows of 100/6 percent each give the six action buttons equal heights,
                // however tall the middle row becomes.
                for (int r = 0; r < 6; r++)
                {
                    actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 6F));
                }
                Button create = MakeButton(W1800Text.T("Einladungspaket erstellen"), null, true);
                Button importInvitation = MakeButton(W1800Text.T("Einladungspaket einlesen"), null, false);
                Button submit = MakeButton(W1800Text.T("Schützen melden"), null, false);
                Button importSubmission = MakeButton(W1800Text.T("Starterliste einlesen"), null, false);
                Button catalogue = MakeButton(W1800Text.T("Katalogergänzung prüfen"), null, false);
                Button features = MakeButton(W1800Text.T("Erweiterungsmodule / Funktionsschalter"), null, false);
                // The array order is also the row order: the button at index i goes into row i of
                // the actions table.
                Button[] buttons = new Button[] { create, importInvitation, submit, importSubmission, catalogue, features };
                for (int i = 0; i < buttons.Length; i++)
                {
                    // AutoSize is off and the width is zeroed so each button's size comes only
                    // from docking into its table cell.
                    buttons[i].AutoSize = false;
                    buttons[i].Dock = DockStyle.Fill;
                    buttons[i].Width = 0;
                    actions.Controls.Add(buttons[i], 0, i);
                }

                DataGridView audit = new DataGridView();
                audit.Dock = DockStyle.Fill;
                audit.ReadOnly = true;
                audit.AllowUserToAddRows = false;
                audit.AllowUserToDeleteRows = false;
                audit.RowHeadersVisible = false;
                audit.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                audit.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                audit.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                audit.BorderStyle = BorderStyle.None;
                audit.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
                audit.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                audit.Columns.Add("Time", W1800Text.T("Zeit"));
                audit.Columns.Add("Action", W1800Text.T("Vorgang"));
                audit.Columns.Add("Competition", W1800Text.T("Wettkampfkennung"));
                audit.Columns.Add("Club", W1800Text.T("Verein"));
                audit.Columns.Add("Revision", W1800Text.T("Revision"));
                audit.Columns.Add("Result", W1800Text.T("Austauschergebnis"));
                // Fill weights are relative to one another, so the result column (210) gets about
                // three times the width of the revision column (68).
                audit.Columns["Time"].FillWeight = 92F;
                audit.Columns["Action"].FillWeight = 118F;
                audit.Columns["Competition"].FillWeight = 112F;
                audit.Columns["Club"].FillWeight = 100F;
                audit.Columns["Revision"].FillWeight = 68F;
                audit.Columns["Result"].FillWeight = 210F;

                // Rebuilds the grid from a fresh load of the exchange store each time, so changes
                // saved by any action appear here. Only the 250 newest audit entries are shown,
                // newest first.
                Action refreshAudit = delegate
                {
                    audit.Rows.Clear();
                    foreach (var entry in W1800Storage.LoadExchangeStore(dataDirectory).Audit.OrderByDescending(delegate (W1800ExchangeAuditRecord x) { return x.Timestamp; }).Take(250))
                    {
                        // The last column joins the new, updated, removed and skipped counts. For
                        // example, an invitation read in for the first time shows "1 / 0 / 0 / 0",
                        // and a rejected file shows "0 / 0 / 0 / 1".
                        audit.Rows.Add(entry.Timestamp.ToString("dd.MM.yyyy HH:mm"), entry.Action, entry.CompetitionId, entry.ClubName, entry.Revision, entry.NewRecords + " / " + entry.UpdatedRecords + " / " + entry.RemovedRecords + " / " + entry.SkippedRecords);
                    }
                };

                // Both export actions (create and submit) are gated by the export flag and both
                // import actions by the import flag. A blocked action returns before the refresh,
                // so the grid stays as it was.
                create.Click += delegate
                {
                    if (!settings.StarterExchangeExportEnabled)
                    {
                        W500Localization.ShowMessage("Der Export ist intern deaktiviert.");
                        return;
                    }
                    // This button opens the invitation wizard, not CreateW1800InvitationPackage
                    // below.
                    ShowW2007InvitationWizard();
                    refreshAudit();
                };
                importInvitation.Click += delegate
                {
                    if (!settings.StarterExchangeImportEnabled)
                    {
                        W500Localization.ShowMessage("Der Import ist intern deaktiviert.");
                        return;
                    }
                    ImportW1800InvitationPackages();
                    refreshAudit();
                };
                submit.Click += delegate
                {
                    if (!settings.StarterExchangeExportEnabled)
                    {
                        W500Localization.ShowMessage("Der Export ist intern deaktiviert.");
                        return;
                    }
                    CreateW1800SubmissionPackage();
                    refreshAudit();
                };
                importSubmission.Click += delegate
                {
                    if (!settings.StarterExchangeImportEnabled)
                    {
                        W500Localization.ShowMessage("Der Import ist intern deaktiviert.");
                        return;
                    }
                    ImportW1800SubmissionPackages();
                    refreshAudit();
                };
                // Unlike the four actions above, the catalogue check is not gated by an import or
                // export flag.
                catalogue.Click += delegate
                {
                    ImportW1800CatalogContribution();
                    refreshAudit();
                };
                features.Click += delegate
                {
                    ShowW1800FeatureSettings();
                    // Reassigning the captured variable makes the export and import handlers above
                    // use the new flag values on their next click.
                    settings = W1800Storage.LoadSettings(dataDirectory);
                };

                Button back = MakeButton("← " + W1800Text.T("Zurück"), null, false);
                back.Click += delegate { dialog.Close(); };
                FlowLayoutPanel footer = new FlowLayoutPanel();
                footer.Dock = DockStyle.Fill;
                // Right-to-left flow pins the single back button to the right edge of the footer.
                footer.FlowDirection = FlowDirection.RightToLeft;
                footer.Controls.Add(back);

                root.Controls.Add(actions, 0, 1);
                root.Controls.Add(audit, 1, 1);
                root.Controls.Add(footer, 0, 2);
                root.SetColumnSpan(footer, 2);
                dialog.Controls.Add(root);
                // The grid is first filled when the window appears, and after that only when an
                // action finishes.
                dialog.Shown += delegate { refreshAudit(); };
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        private CompetitionRecord SelectW1800Competition(string title)
        {
            // Null entries are dropped and the rest are sorted by date, newest first.
            List<CompetitionRecord> competitions = data.Competitions.Where(delegate (CompetitionRecord x) { return x != null; }).OrderByDescending(delegate (CompetitionRecord x) { return x.Date; }).ToList();
            // The competition currently open is put at the top when no entry with its Id is in the
            // list, so it can still be chosen. If it is already in the list, it keeps its place in
            // the date order.
            if (current != null && !competitions.Any(delegate (CompetitionRecord x) { return x.Id == current.Id; }))
            {
                competitions.Insert(0, current);
            }
            // Returning null here and on cancel gives callers a single check for "nothing chosen".
            if (competitions.Count == 0)
            {
                W500Localization.ShowMessage("Es ist kein Wettkampf vorhanden.");
                return null;
            }

            using (Form dialog = new Form())
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(680, 160);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                ComboBox combo = new ComboBox();
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.Dock = DockStyle.Top;
                combo.Height = 32;
                foreach (CompetitionRecord competition in competitions)
                {
                    combo.Items.Add(competition);
                }
                // The list is never empty at this point, so index 0 preselects either the inserted
                // current competition or the newest one.
                combo.SelectedIndex = 0;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 54;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                Button ok = MakeButton(W1800Text.T("Übernehmen"), null, true);
                Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                // With right-to-left flow, the first control added sits rightmost, so Cancel ends
                // up at the right edge with OK to its left.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.Controls.Add(combo);
                dialog.Controls.Add(buttons);
                // Enter triggers OK and Escape triggers Cancel, and the DialogResult values set on
                // the buttons close the window with the matching result.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK)
                {
                    return null;
                }
                // The combo is a drop-down list with index 0 selected, so on OK this holds one of
                // the listed competitions.
                return combo.SelectedItem as CompetitionRecord;
            }
        }

        /// <summary>
        /// Shows the invitation form and returns its values through the out parameters. It returns
        /// true only when the user confirms and the guest club and all three lists are non-empty
        /// after cleanup; otherwise it returns false and the caller aborts.
        /// </summary>
        private bool EditW1800Invitation(CompetitionRecord competition, out string guestClub, out DateTime deadline, out string email, out List<string> disciplines, out List<string> classes, out List<string> starts)
        {
            // Every out parameter gets a value before the dialog opens, because each early return
            // must leave them all assigned.
            guestClub = "";
            // The suggested deadline is three weeks from today, for example 21 days after the 1st
            // lands on the 22nd of the same month.
            deadline = DateTime.Today.AddDays(21);
            // The reply address is prefilled from the stored settings, and the user may change it
            // in the form.
            email = W1800Storage.LoadSettings(dataDirectory).ReplyToEmail;
            disciplines = new List<string>();
            classes = new List<string>();
            starts = new List<string>();
            using (Form dialog = new Form())
            {
                dialog.Text = W1800Text.T("Einladungspaket erstellen");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(760, 520);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                TableLayoutPanel panel = new TableLayoutPanel();
                panel.Dock = DockStyle.Fill;
                panel.Padding = new Padding(16);
                panel.ColumnCount = 2;
                panel.RowCount = 8;
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                TextBox clubBox = new TextBox();
                clubBox.Dock = DockStyle.Fill;
                DateTimePicker deadlinePicker = new DateTimePicker();
                deadlinePicker.Dock = DockStyle.Left;
                deadlinePicker.Width = 160;
                deadlinePicker.Value = deadline;
                deadlinePicker.Format = DateTimePickerFormat.Short;
                TextBox emailBox = new TextBox();
                emailBox.Dock = DockStyle.Fill;
                emailBox.Text = email;
                TextBox disciplineBox = new TextBox();
                disciplineBox.Dock = DockStyle.Fill;
                disciplineBox.Multiline = true;
                disciplineBox.ScrollBars = ScrollBars.Vertical;
                // The discipline prefill reads "code - name" only when the competition has a
                // discipline code; otherwise the box starts empty.
                disciplineBox.Text = string.IsNullOrWhiteSpace(competition.DisciplineCode) ? "" : competition.DisciplineCode + " - " + competition.DisciplineName;
                TextBox classBox = new TextBox();
                classBox.Dock = DockStyle.Fill;
                classBox.Multiline = true;
                classBox.ScrollBars = ScrollBars.Vertical;
                // The classes are prefilled from the distinct non-blank classes of the
                // competition's participants, one per line; with none, the single entry "Offen" is
                // used.
                classBox.Text = string.Join(Environment.NewLine, competition.Participants.Select(delegate (ParticipantResult x) { return x.ValueClass; }).Where(delegate (string x) { return !string.IsNullOrWhiteSpace(x); }).Distinct().DefaultIfEmpty("Offen"));
                TextBox startsBox = new TextBox();
                startsBox.Dock = DockStyle.Fill;
                startsBox.Multiline = true;
                startsBox.ScrollBars = ScrollBars.Vertical;
                // Three start lines are offered as an editable default.
                startsBox.Text = "Start 1" + Environment.NewLine + "Start 2" + Environment.NewLine + "Start 3";
                panel.Controls.Add(new Label { Text = W1800Text.T("Wettkampf"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 0);
                panel.Controls.Add(new Label { Text = competition.ToString(), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 1, 0);
                panel.Controls.Add(new Label { Text = W1800Text.T("Gastverein"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 1);
                panel.Controls.Add(clubBox, 1, 1);
                panel.Controls.Add(new Label { Text = W1800Text.T("Meldefrist"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 2);
                panel.Controls.Add(deadlinePicker, 1, 2);
                panel.Controls.Add(new Label { Text = W1800Text.T("Antwort-E-Mail"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 3);
                panel.Controls.Add(emailBox, 1, 3);
                panel.Controls.Add(new Label { Text = W1800Text.T("Disziplinen (eine je Zeile)"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 4);
                panel.Controls.Add(disciplineBox, 1, 4);
                panel.Controls.Add(new Label { Text = W1800Text.T("Klassen (eine je Zeile)"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 5);
                panel.Controls.Add(classBox, 1, 5);
                panel.Controls.Add(new Label { Text = W1800Text.T("Starts (einer je Zeile)"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 6);
                panel.Controls.Add(startsBox, 1, 6);
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                Button ok = MakeButton(W1800Text.T("Paket erstellen"), null, true);
                Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                panel.Controls.Add(buttons, 0, 7);
                panel.SetColumnSpan(buttons, 2);
                dialog.Controls.Add(panel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Cancelling returns false while the out parameters still hold the defaults set
                // above.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK)
                {
                    return false;
                }
                guestClub = clubBox.Text.Trim();
                // Only the date part is kept, so any time of day from the picker is dropped.
                deadline = deadlinePicker.Value.Date;
                email = emailBox.Text.Trim();
                // Each list is cleaned the same way: lines are trimmed, blank lines dropped and
                // case-insensitive duplicates removed, keeping the first spelling. For example,
                // "Start 1", " start 1 " and "" reduce to just "Start 1".
                disciplines = disciplineBox.Lines.Select(delegate (string x) { return x.Trim(); }).Where(delegate (string x) { return !string.IsNullOrWhiteSpace(x); }).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                classes = classBox.Lines.Select(delegate (string x) { return x.Trim(); }).Where(delegate (string x) { return !string.IsNullOrWhiteSpace(x); }).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                starts = startsBox.Lines.Select(delegate (string x) { return x.Trim(); }).Where(delegate (string x) { return !string.IsNullOrWhiteSpace(x); }).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                // The check runs after the window has closed, so on failure the user sees the
                // message and the entries are lost; the caller gets false just as it does on
                // cancel.
                if (string.IsNullOrWhiteSpace(guestClub) || disciplines.Count == 0 || classes.Count == 0 || starts.Count == 0)
                {
                    W500Localization.ShowMessage("Gastverein, Disziplinen, Klassen und Starts müssen angegeben werden.");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates, files and records one invitation package. The competition and form dialogs run
        /// first, and cancelling either ends the method before anything is loaded or written.
        /// </summary>
        private void CreateW1800InvitationPackage()
        {
            CompetitionRecord competition = SelectW1800Competition(W1800Text.T("Einladungspaket erstellen"));
            if (competition == null)
            {
                return;
            }
            string guestClub;
            DateTime deadline;
            string email;
            List<string> disciplines;
            List<string> classes;
            List<string> starts;
            if (!EditW1800Invitation(competition, out guestClub, out deadline, out email, out disciplines, out classes, out starts))
            {
                return;
            }
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dataDirectory);
            W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
            // The revision is one above the highest revision already stored for the same
            // competition and guest club, with the club name compared case-insensitively. With no
            // earlier invitation, DefaultIfEmpty(0) makes it 1; with stored revisions 1 and 2, it
            // becomes 3.
            int revision = store.Invitations.Where(delegate (W1800StarterPackage x) { return x != null && x.CompetitionId == competition.Id && string.Equals(x.GuestClubName, guestClub, StringComparison.CurrentCultureIgnoreCase); }).Select(delegate (W1800StarterPackage x) { return x.Revision; }).DefaultIfEmpty(0).Max() + 1;
            // The package combines the competition's data with the form input. Its host club id
            // comes from the local settings, while its guest club id is left empty and only the
            // guest club name is filled.
            W1800StarterPackage package = new W1800StarterPackage();
            package.PackageType = "Invitation";
            package.CompetitionId = competition.Id;
            package.CompetitionName = competition.Name;
            package.CompetitionDate = competition.Date;
            package.Deadline = deadline;
            package.HostClubId = settings.LocalClubId;
            package.HostClubName = competition.HostClub;
            package.GuestClubId = "";
            package.GuestClubName = guestClub;
            package.ReplyToEmail = email;
            package.Revision = revision;
            package.AllowedDisciplines = disciplines;
            package.AllowedClasses = classes;
            package.AllowedStarts = starts;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "W-Starteraustausch (*.wsx)|*.wsx";
                // The suggested file name carries the sanitized competition name and the revision,
                // so successive revisions get different default names.
                dialog.FileName = "W-Einladung-" + SanitizeW1800FileName(competition.Name) + "-R" + revision + ".wsx";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // Cancelling the save dialog discards the package; the store is left unchanged
                    // and no audit entry is written.
                    return;
                }
                // The file is written before the store is updated, so a failure while saving
                // leaves the store as it was.
                W1800Storage.SaveStarterPackage(dialog.FileName, package);
                // Any stored invitation with the same PackageId is removed before the add, which
                // keeps at most one entry per package id.
                store.Invitations.RemoveAll(delegate (W1800StarterPackage x) { return x != null && x.PackageId == package.PackageId; });
                store.Invitations.Add(package);
                store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung erstellt", PackageId = package.PackageId, CompetitionId = package.CompetitionId, ClubName = guestClub, Revision = revision, SourceFile = dialog.FileName, Details = "Meldefrist " + deadline.ToString("dd.MM.yyyy") });
                W1800Storage.SaveExchangeStore(dataDirectory, store);
                // A mail draft addressed to the reply email is requested with the saved file as an
                // attachment; the returned flag decides which message follows.
                bool opened = W1800Mail.OpenDraft(email, "Startermeldung - " + competition.Name, "Anbei das Einladungspaket für " + competition.Name + ".\r\nMeldefrist: " + deadline.ToString("dd.MM.yyyy"), dialog.FileName);
                if (!opened)
                {
                    // When no draft could be opened, Explorer is asked to select the saved file
                    // instead, and any failure to start it is ignored so the confirmation below
                    // still appears.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\""); } catch { }
                }
                W500Localization.ShowMessage("Das Einladungspaket wurde erstellt und geprüft.\n\n" + dialog.FileName + (opened ? "\n\nDas Standard-Mailprogramm wurde mit Anlage geöffnet." : "\n\nDas Standard-Mailprogramm konnte nicht automatisch geöffnet werden; die Datei wurde im Explorer markiert."), "Einladung erstellt", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Reads any number of invitation files into the exchange store. Each file is handled on
        /// its own, so one bad file is logged and skipped without stopping the rest.
        /// </summary>
        private void ImportW1800InvitationPackages()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "W-Starteraustausch (*.wsx)|*.wsx";
                dialog.Multiselect = true;
                dialog.Title = W1800Text.T("Einladungspaket einlesen");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The store is loaded once, every file is applied to that in-memory copy, and the
                // copy is saved after the loop.
                W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                int accepted = 0;
                int updated = 0;
                int skipped = 0;
                foreach (string path in dialog.FileNames)
                {
                    try
                    {
                        W1800StarterPackage package = W1800Storage.LoadStarterPackage(path);
                        // A readable file of another package type is rejected through the same
                        // catch path as an unreadable one.
                        if (package.PackageType != "Invitation")
                        {
                            throw new InvalidDataException("Die Datei ist keine Einladung.");
                        }
                        W1800StarterPackage existing = store.Invitations.FirstOrDefault(delegate (W1800StarterPackage x) { return x != null && x.PackageId == package.PackageId; });
                        // The package id decides whether a file is new. An equal or lower revision
                        // is skipped without an audit entry, so re-reading revision 2 over a
                        // stored revision 2 only raises the skipped count; revision 3 over 2
                        // replaces it and counts as updated.
                        if (existing != null && existing.Revision >= package.Revision)
                        {
                            skipped++;
                            continue;
                        }
                        if (existing != null)
                        {
                            store.Invitations.Remove(existing);
                            updated++;
                        }
                        else
                        {
                            accepted++;
                        }
                        store.Invitations.Add(package);
                        // The new or updated count of 1 in this entry is what the hub's result
                        // column shows as "1 / 0 / 0 / 0" or "0 / 1 / 0 / 0".
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung eingelesen", PackageId = package.PackageId, CompetitionId = package.CompetitionId, ClubName = package.HostClubName, Revision = package.Revision, NewRecords = existing == null ? 1 : 0, UpdatedRecords = existing != null ? 1 : 0, SourceFile = path, Details = "SHA-256 geprüft" });
                    }
                    catch (Exception ex)
                    {
                        // Failed files are counted together with the revision skips in the final
                        // summary, but only failures get a rejection audit entry, which records
                        // the file path and the exception message.
                        skipped++;
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung abgelehnt", SourceFile = path, SkippedRecords = 1, Details = ex.Message });
                    }
                }
                // The store is saved even when every file was skipped or rejected, so any
                // rejection entries added above are kept.
                W1800Storage.SaveExchangeStore(dataDirectory, store);
                W500Localization.ShowMessage("Einladungsimport abgeschlossen.\nNeu: " + accepted + "\nAktualisiert: " + updated + "\nÜbersprungen/abgelehnt: " + skipped, "Einladungen eingelesen", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
