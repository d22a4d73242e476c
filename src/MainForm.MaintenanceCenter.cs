/*
 * This code builds several modal dialogs for MainForm: the Excel registration hub, the quality
 * audit report, the glossary, the maintenance center and the network assistant. It also holds the
 * file helpers for copying legacy data and for making verified backups. Each dialog is a
 * TableLayoutPanel grid handed to W400ThemeManager.ShowDialogPrepared with this form as owner, and
 * it is disposed when that call returns. The maintenance and network dialogs rebuild their report
 * text through a refresh delegate after each button action, so the view reflects what the action
 * changed. The helpers read the shared fields dataDirectory, dataFile, sharedDataFile, data and
 * fieldToolTip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens a fixed-size dialog whose two action buttons call CreateExcelRegistrationTemplate
        /// and ImportExcelRegistration without closing it, so both can be used in one session; only
        /// the close button or the window frame ends the dialog.
        /// </summary>
        private void ShowExcelRegistrationHub()
        {
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Excel-Meldungen") + " – " + W400Edition.VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(660, 250);

                // The grid has three rows: a 70-pixel title row, a middle row that takes all
                // remaining height for the two half-width buttons, and a 52-pixel row for the
                // close button, which spans both columns.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(18) };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                Label title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Text = "Excel-Teilnehmermeldungen für Gastvereine" };
                root.Controls.Add(title, 0, 0);
                root.SetColumnSpan(title, 2);

                Button createButton = MakeButton("Excel-Meldevorlage erstellen", null, true);
                Button importButton = MakeButton("Excel-Datei importieren", null, false);
                createButton.Dock = DockStyle.Fill;
                importButton.Dock = DockStyle.Fill;
                createButton.Margin = new Padding(8);
                importButton.Margin = new Padding(8);
                createButton.Click += delegate { CreateExcelRegistrationTemplate(); };
                importButton.Click += delegate { ImportExcelRegistration(); };
                root.Controls.Add(createButton, 0, 1);
                root.Controls.Add(importButton, 1, 1);

                Button closeButton = MakeButton("Schließen", null, false);
                closeButton.Dock = DockStyle.Fill;
                closeButton.Margin = new Padding(8, 4, 8, 4);
                closeButton.Click += delegate { form.Close(); };
                root.Controls.Add(closeButton, 0, 2);
                root.SetColumnSpan(closeButton, 2);

                form.Controls.Add(root);
                // The theme is applied explicitly before ShowDialogPrepared runs; the surrounding
                // using block disposes the form once that call returns.
                W400ThemeManager.ApplyNow(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Copies the legacy data folder into the active data folder only if the target holds no
        /// file yet, so repeated calls after a successful copy do nothing. Any exception, including
        /// validation failures, is rethrown as InvalidOperationException with the original as its
        /// inner exception.
        /// </summary>
        private static void MigrateW343DataToW400(string root, string sourceSubfolder, string targetSubfolder)
        {
            try
            {
                // Validation runs before any path is resolved, so an invalid profile stops the
                // copy before any folder is created.
                W1703DataSeparation.ValidateActiveProfileIdentifiers();
                string source = W1703DataSeparation.RequireRegisteredLegacyDataSubfolder(sourceSubfolder);

                string target = W1703DataSeparation.DataRoot(W1703DataSeparation.RequireActiveDataSubfolder(targetSubfolder));
                // ContainsAnyFile searches every subfolder, so a single file anywhere under the
                // target skips the copy; a target with only empty folders still counts as empty.
                if (ContainsAnyFile(target)) return;
                // The fixed marker value returned for the source means no data is copied; only an
                // empty target folder is created.
                if (string.Equals(source, "__KEINE_MIGRATION__", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    return;
                }

                // The candidate list has one entry, the "Daten" folder under the legacy root; the
                // loop takes the first candidate that exists and contains at least one file.
                var sourceCandidates = new List<string>();
                string sourceRoot = W1703DataSeparation.DirectChildPath(root, source, "LegacyDataSubfolder");
                sourceCandidates.Add(Path.Combine(sourceRoot, "Daten"));

                string foundSource = null;
                foreach (string candidate in sourceCandidates)
                {
                    if (string.IsNullOrWhiteSpace(candidate) || !Directory.Exists(candidate) || !ContainsAnyFile(candidate)) continue;
                    foundSource = candidate;
                    break;
                }

                // With no usable source, only an empty target is created; because an empty folder
                // is not counted as containing files, a later call checks the source again.
                if (string.IsNullOrWhiteSpace(foundSource))
                {
                    Directory.CreateDirectory(target);
                    return;
                }

                // Niemals move/delete verwenden: Die alte Version muss sofort unverändert
                // weiterlaufen können. Die neue Version erhält nur eine dauerhafte Datenkopie.
                CopyDirectoryRecursive(foundSource, target);
                // The note file is written after the copy and records the source, the target and
                // the local time. It is itself a file, so later calls see a non-empty target and
                // return early.
                File.WriteAllText(
                    Path.Combine(target, "DATENKOPIE-IN-STABILEN-W-DATENORDNER.txt"),
                    "Beim ersten Start von W-2.4.0.0 wurden vorhandene W-Daten ausschließlich als Kopie in den dauerhaft gleichbleibenden Datenordner übernommen.\r\n" +
                    "Die vorhandene Installation und ihr Datenordner bleiben unverändert.\r\n" +
                    "Quelle: " + foundSource + "\r\n" +
                    "Ziel: " + target + "\r\n" +
                    "Zeit: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Die Datenkopie in den stabilen W-Datenordner konnte nicht vollständig erstellt werden. Der bisherige W-Datenordner bleibt unverändert. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Copies depth-first: first the files of the current folder, overwriting same-named files
        /// in the target, then each subfolder under the same name. Empty subfolders are recreated
        /// as well.
        /// </summary>
        private static void CopyDirectoryRecursive(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string directory in Directory.GetDirectories(source)) CopyDirectoryRecursive(directory, Path.Combine(target, Path.GetFileName(directory)));
        }

        /// <summary>
        /// Returns false for a blank or missing path. Otherwise it stops at the first file found
        /// instead of listing the whole tree; a folder that holds only empty subfolders gives
        /// false.
        /// </summary>
        private static bool ContainsAnyFile(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            using (IEnumerator<string> files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).GetEnumerator())
            {
                return files.MoveNext();
            }
        }

        /// <summary>
        /// Backs up the database file and returns the lowercase hex SHA-256 of the finished copy.
        /// It throws if the source is missing, if the destination is blank, or if the destination
        /// has no folder part; for a bare name such as "sicherung.wdu", GetDirectoryName returns an
        /// empty string, so DirectoryNotFoundException is thrown.
        /// </summary>
        private string CreateVerifiedBackupCopy(string source, string destination)
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                throw new FileNotFoundException("Die aktuelle W-Datenbank wurde nicht gefunden.", source);
            }

            if (string.IsNullOrWhiteSpace(destination))
            {
                throw new ArgumentException("Kein Sicherungsziel angegeben.", "destination");
            }

            string destinationFolder = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new DirectoryNotFoundException("Der Sicherungsordner konnte nicht ermittelt werden.");
            }

            Directory.CreateDirectory(destinationFolder);
            // The check copy sits next to the destination, e.g. "X.wdu" becomes
            // "X.wdu.pruefung.tmp"; a leftover from an earlier run is deleted first, so the check
            // never reads stale content.
            string temporary = destination + ".pruefung.tmp";
            try
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                File.Copy(source, temporary, true);

                string validationError;
                AppData copiedData;
                // The copy must load as AppData before the destination is touched; the loaded
                // object itself is not used further.
                if (!TryLoadAppData(temporary, out copiedData, out validationError))
                {
                    throw new InvalidDataException("Die erzeugte Sicherung ist nicht lesbar: " + validationError);
                }

                // Both hashes come from ComputeSha256 and are therefore lowercase. The
                // case-insensitive compare only demands equal digests.
                string sourceHash = ComputeSha256(source);
                string hash = ComputeSha256(temporary);
                if (!string.Equals(sourceHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Die SHA-256-Prüfsumme der Sicherung stimmt nicht mit der Datenbank überein.");
                }

                // The destination is overwritten only after the check copy passed both tests. It
                // is hashed again because this second copy could also fail.
                File.Copy(temporary, destination, true);
                string finalHash = ComputeSha256(destination);
                if (!string.Equals(sourceHash, finalHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Die abschließende Prüfung der Sicherungsdatei ist fehlgeschlagen.");
                }

                // The side file holds the hash, two spaces and the file name, the line layout used
                // by the common sha256sum tool, written in ASCII.
                File.WriteAllText(destination + ".sha256.txt", finalHash + "  " + Path.GetFileName(destination) + Environment.NewLine, Encoding.ASCII);
                return finalHash;
            }
            finally
            {
                // Runs after both success and failure. A failed delete is ignored, so a leftover
                // check copy cannot turn a finished backup into an exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { /* Eine verwaiste Prüfkopie soll die Sicherung nicht infrage stellen. */ }
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and formats the 32-byte digest as 64 lowercase hex
        /// characters, two per byte via "x2".
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash) text.Append(value.ToString("x2"));
                return text.ToString();
            }
        }

        /// <summary>
        /// The report is built once and is used both for the file and for the text box. The file in
        /// the data folder is named after the version text and written as UTF-8 with a byte order
        /// mark. Write errors are ignored, so the dialog still shows the report.
        /// </summary>
        private void ShowQualityAudit()
        {
            string report = W5223QualityHardening.BuildAuditReport(this);
            try
            {
                Directory.CreateDirectory(dataDirectory);
                File.WriteAllText(Path.Combine(dataDirectory, "QUALITAETSPRUEFUNG-" + W400Edition.VersionText + ".txt"), report, new UTF8Encoding(true));
            }
            catch { }
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Qualitätsprüfung / Prüfbericht") + " - " + W400Edition.VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 680);
                form.MinimumSize = new Size(720, 520);
                TextBox box = new TextBox();
                box.Dock = DockStyle.Fill;
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical;
                box.Font = new Font("Consolas", 10F);
                box.Text = report;
                form.Controls.Add(box);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Shows the glossary text in a read-only box between a header and a right-docked back
        /// button. The button has DialogResult OK and is the AcceptButton, so either Enter or a
        /// click closes the dialog without a Click handler.
        /// </summary>
        private void ShowW6400Glossary()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("GlossaryForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(980, 740);
                form.MinimumSize = new Size(800, 600);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
                Label header = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("GlossaryHeader") + Environment.NewLine + W6400Text.T("GlossaryIntro"), Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10.5F), BackColor = Color.White, Text = BuildW6400GlossaryText(), Tag = "NO_LOCALIZE" };
                Button close = new Button { Dock = DockStyle.Right, Width = 150, Text = W6400Text.T("Back"), DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                root.Controls.Add(header, 0, 0);
                root.Controls.Add(text, 0, 1);
                root.Controls.Add(close, 0, 2);
                form.Controls.Add(root);
                form.AcceptButton = close;
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Appends the sixteen term and definition pairs in a fixed order. The final TrimEnd
        /// removes any trailing whitespace that a definition text might end with.
        /// </summary>
        private static string BuildW6400GlossaryText()
        {
            StringBuilder text = new StringBuilder();
            // W6.9: Keine Leerzeile und kein Rest hinter dem letzten Eintrag.
            AppendW6400GlossaryItem(text, "TermWdu", "DefWdu");
            AppendW6400GlossaryItem(text, "TermWfd", "DefWfd");
            AppendW6400GlossaryItem(text, "TermBackup", "DefBackup");
            AppendW6400GlossaryItem(text, "TermUpdate", "DefUpdate");
            AppendW6400GlossaryItem(text, "TermRepair", "DefRepair");
            AppendW6400GlossaryItem(text, "TermCustomerId", "DefCustomerId");
            AppendW6400GlossaryItem(text, "TermDisciplineId", "DefDisciplineId");
            AppendW6400GlossaryItem(text, "TermPool", "DefPool");
            AppendW6400GlossaryItem(text, "TermServer", "DefServer");
            AppendW6400GlossaryItem(text, "TermMaintenance", "DefMaintenance");
            AppendW6400GlossaryItem(text, "TermDiagnostic", "DefDiagnostic");
            AppendW6400GlossaryItem(text, "TermNetworkAssistant", "DefNetworkAssistant");
            AppendW6400GlossaryItem(text, "TermLastBackup", "DefLastBackup");
            AppendW6400GlossaryItem(text, "TermInstalledStatus", "DefInstalledStatus");
            AppendW6400GlossaryItem(text, "TermOwnAll", "DefOwnAll");
            AppendW6400GlossaryItem(text, "TermHideShare", "DefHideShare");
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// The separator goes before every entry except the first, so entries are split by one
        /// blank line and none trails. For example, after "Term1\r\nDef1" the next call adds
        /// "\r\n\r\nTerm2\r\nDef2".
        /// </summary>
        private static void AppendW6400GlossaryItem(StringBuilder text, string termKey, string definitionKey)
        {
            if (text.Length > 0) text.AppendLine().AppendLine();
            text.AppendLine(W6400Text.T(termKey));
            text.Append(W6400Text.T(definitionKey));
        }

        /// <summary>
        /// If EnsureInstalled succeeds, nothing else happens. Otherwise its status text is appended
        /// with a timestamp to Fehlerprotokoll.txt in the data folder. A failing log write is
        /// ignored, so the caller always continues.
        /// </summary>
        private void InitializeW6400Operations()
        {
            string status;
            if (W6400OperationStore.EnsureInstalled(dataDirectory, out status))
            {
                return;
            }

            try
            {
                File.AppendAllText(Path.Combine(dataDirectory, "Fehlerprotokoll.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " – " + W6400Text.T("LabelOperationalStatus") + ": " + status + Environment.NewLine, new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Builds the maintenance dialog: a header, a read-only status box and eight action buttons
        /// in a 4×2 grid. Button i goes to column i % 4 and row i / 4, so repair (index 6) lands in
        /// column 2 of row 1. Back is the AcceptButton and has no DialogResult, so Enter runs its
        /// Click handler, which closes the form.
        /// </summary>
        private void ShowW6400MaintenanceCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("MaintenanceForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1040, 720);
                form.MinimumSize = new Size(880, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 214));
                Label header = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("MaintenanceHeader"), Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox status = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F), BackColor = Color.White, Tag = "NO_LOCALIZE" };
                TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
                for (int i = 0; i < 4; i++)
                {
                    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
                }
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                Button diagnostic = W6400ActionButton(W6400Text.T("SaveDiagnostic"), true);
                Button network = W6400ActionButton(W6400Text.T("NetworkAssistant"), false);
                Button backup = W6400ActionButton(W6400Text.T("BackupNow"), false);
                Button installed = W6400ActionButton(W6400Text.T("StatusProof"), false);
                Button document = W6400ActionButton(W6400Text.T("DocumentUpdate"), false);
                Button disciplines = W6400ActionButton(W6400Text.T("ExchangeDisciplines"), false);
                Button repair = W6400ActionButton(W6400Text.T("UpdateRepair"), false);
                Button back = W6400ActionButton(W6400Text.T("Back"), false);
                SetW6400Help(status, "TipMaintenanceStatus");
                SetW6400Help(diagnostic, "TipDiagnostic");
                SetW6400Help(network, "TipNetwork");
                SetW6400Help(backup, "TipBackupNow");
                SetW6400Help(installed, "TipStatusProof");
                SetW6400Help(document, "TipDocumentUpdate");
                SetW6400Help(disciplines, "TipDisciplines");
                SetW6400Help(repair, "TipUpdateRepair");
                Button[] buttons = new Button[] { diagnostic, network, backup, installed, document, disciplines, repair, back };
                for (int i = 0; i < buttons.Length; i++)
                {
                    actions.Controls.Add(buttons[i], i % 4, i / 4);
                }
                root.Controls.Add(header, 0, 0);
                root.Controls.Add(status, 0, 1);
                root.Controls.Add(actions, 0, 2);
                form.Controls.Add(root);

                // The delegate reads dataDirectory, dataFile, sharedDataFile and data each time it
                // runs, so after an action such as BackupData the summary shows the current state.
                // It is called once before showing to fill the box; the repair and back handlers
                // do not refresh.
                Action refresh = delegate { status.Text = W6400ReportBuilder.BuildMaintenanceSummary(dataDirectory, dataFile, sharedDataFile, data); };
                diagnostic.Click += delegate { SaveW6400Diagnostic(form); refresh(); };
                network.Click += delegate { ShowW6400NetworkAssistant(); refresh(); };
                backup.Click += delegate { BackupData(); refresh(); };
                installed.Click += delegate { ShowW6400InstalledStatus(); refresh(); };
                document.Click += delegate { ImportW6400DocumentUpdate(form); refresh(); };
                disciplines.Click += delegate { ShowW6400DisciplineExchange(); refresh(); };
                repair.Click += delegate { ShowW6400RepairGuidance(form); };
                back.Click += delegate { form.Close(); };
                form.AcceptButton = back;
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// The primary button is blue with white text and the others are white with dark text, all
        /// flat and bold at 9.5 points with a hand cursor.
        /// </summary>
        private static Button W6400ActionButton(string text, bool primary)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(6), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand, BackColor = primary ? Color.FromArgb(11, 78, 162) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(17, 24, 39), FlatStyle = FlatStyle.Flat, Tag = "NO_LOCALIZE" };
        }
        /// <summary>
        /// Sets the same localized text as the control's AccessibleDescription and as its tooltip
        /// in the shared fieldToolTip; a null control or a blank key is ignored.
        /// </summary>
        private void SetW6400Help(Control control, string textKey)
        {
            if (control == null || string.IsNullOrWhiteSpace(textKey)) return;
            string text = control.AccessibleDescription = W6400Text.T(textKey);
            fieldToolTip.SetToolTip(control, text);
        }
        /// <summary>
        /// Cancelling the save dialog returns before any report is built. After a file is chosen,
        /// the report is written through WriteVerifiedTextFile and its returned hash is shown to
        /// the user. Any exception while building or writing is reported in an error message box
        /// and is not rethrown.
        /// </summary>
        private void SaveW6400Diagnostic(IWin32Window owner)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W6400Text.T("DiagnosticDialog");
                dialog.Filter = W6400Text.T("TextFileFilter");
                dialog.FileName = "W-DIAGNOSE-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".txt";
                dialog.RestoreDirectory = true;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    string report = W6400ReportBuilder.BuildDiagnostic(dataDirectory, dataFile, sharedDataFile, data);
                    string hash = W6400ReportBuilder.WriteVerifiedTextFile(dialog.FileName, report, true);
                    string historyError;
                    // The history event is recorded only after the file is written. If recording
                    // fails, the save still counts as done: the message gets the text from
                    // W6400HistoryWarning and a warning icon instead of the information icon.
                    bool historyOk = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventDiagnostics"), W6400Text.F("EventDiagnosticCreated", Path.GetFileName(dialog.FileName)), out historyError);
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticSaved") + "\r\n\r\n" + dialog.FileName + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(historyOk, historyError), W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, historyOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// The network assistant shows the text from BuildW6400NetworkCheck and rebuilds it when
        /// the dialog opens, after the role dialog, after the firewall setup and on the check-again
        /// button.
        /// </summary>
        private void ShowW6400NetworkAssistant()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("NetworkForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 590);
                form.MinimumSize = new Size(760, 520);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
                Label header = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("NetworkHeader"), Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox report = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F), BackColor = Color.White, Tag = "NO_LOCALIZE" };
                // With RightToLeft flow, the first button added sits at the right edge, so the
                // order from right to left is back, firewall, check again, role.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                // DialogResult OK lets the back button close the dialog without a Click handler;
                // unlike in the other dialogs, it is not set as the AcceptButton here.
                Button back = new Button { Text = W6400Text.T("Back"), Width = 130, Height = 46, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                Button firewall = new Button { Text = W6400Text.T("FirewallRules"), Width = 150, Height = 46, Tag = "NO_LOCALIZE" };
                Button refresh = new Button { Text = W6400Text.T("CheckAgain"), Width = 140, Height = 46, Tag = "NO_LOCALIZE" };
                Button role = new Button { Text = W6400Text.T("ConfigureMode"), Width = 190, Height = 46, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                SetW6400Help(report, "TipNetworkReport");
                SetW6400Help(firewall, "TipFirewall");
                SetW6400Help(refresh, "TipNetworkRefresh");
                SetW6400Help(role, "TipNetworkRole");
                actions.Controls.Add(back);
                actions.Controls.Add(firewall);
                actions.Controls.Add(refresh);
                actions.Controls.Add(role);
                root.Controls.Add(header, 0, 0);
                root.Controls.Add(report, 0, 1);
                root.Controls.Add(actions, 0, 2);
                form.Controls.Add(root);

                Action refreshReport = delegate { report.Text = BuildW6400NetworkCheck(); };
                role.Click += delegate { W400DashboardForm.ShowNetworkRoleDialog(form); refreshReport(); };
                refresh.Click += delegate { refreshReport(); };
                firewall.Click += delegate { ConfigureW6400Firewall(form); refreshReport(); };
                refreshReport();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
