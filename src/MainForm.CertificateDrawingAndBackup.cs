/*
 * Handles three jobs for the main form: picking certificate logos and storing them in the
 * settings, drawing a certificate page with GDI+, and the legacy XML backup and restore. The
 * picker button imports a processed copy of the chosen image into the path text box, and
 * PersistCertificateLogoSelection writes a changed, existing path into the settings and saves.
 * DrawCertificatePage lays out one page at fixed offsets from its bounds, using
 * FormatCertificatePlacement for the place line and DrawImageFit for both logos. The restore flow
 * first validates the file and asks twice, then takes an exclusive maintenance lock, writes an
 * emergency snapshot and saves the restored data against the reloaded generation. If any step
 * fails, it puts the form's fields back to their earlier values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms.VisualStyles;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Does nothing when the box is null, the program is read-only or the chosen slot is not
        /// editable. An empty text clears the stored path, while a non-empty path that does not
        /// exist on disk is ignored.
        /// </summary>
        private void PersistCertificateLogoSelection(TextBox imagePath, bool leftLogo)
        {
            if (imagePath == null || readOnlyMode || !(leftLogo ? CertificateLeftLogoEditable : CertificateRightLogoEditable)) return;

            string value = imagePath.Text.Trim();
            if (value.Length > 0 && !File.Exists(value)) return;

            // Default settings are created before the first write, so the path assignment below
            // always has a target.
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            string current = leftLogo ? data.Settings.CertificateLeftLogoPath : data.Settings.CertificateRightLogoPath;
            if (current == null) current = "";
            // The stored path is trimmed and compared case-insensitively, so " C:\Logos\A.PNG "
            // against "c:\logos\a.png" counts as unchanged and triggers no save.
            if (!String.Equals(current.Trim(), value, StringComparison.OrdinalIgnoreCase))
            {
                if (leftLogo) data.Settings.CertificateLeftLogoPath = value; else data.Settings.CertificateRightLogoPath = value;
                SaveData();
            }
        }

        /// <summary>
        /// Builds a two-column row: the path box fills the percent column and the button takes a
        /// fixed 128 px. For the two control numbers checked below, a W10ButtonLiftTableLayoutPanel
        /// is used instead and the path box is kept at its original vertical position.
        /// </summary>
        private Control BuildImagePicker(TextBox pathBox, Form owner, bool editable, string controlNumber, bool leftLogo)
        {
            bool attachedBrowseButton = String.Equals(controlNumber, "W-10-01-45", StringComparison.Ordinal)
                || String.Equals(controlNumber, "W-10-01-47", StringComparison.Ordinal);
            TableLayoutPanel panel = attachedBrowseButton ? new W10ButtonLiftTableLayoutPanel(5d) : new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = 1;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            panel.Controls.Add(pathBox, 0, 0);
            // A non-editable picker shows a fixed label and a disabled button, but the click
            // handler still checks editability itself.
            Button browse = MakeButton(editable ? "Auswählen" : "Fest hinterlegt", null, false);
            SetCertificateNumber(browse, controlNumber);
            browse.Enabled = editable;
            panel.Controls.Add(browse, 1, 0);
            if (attachedBrowseButton) ((W10ButtonLiftTableLayoutPanel)panel).KeepAtOriginalVerticalPosition(new Control[] { pathBox });
            browse.Click += delegate(object sender, EventArgs args)
            {
                // Editability is checked again here and again after the modal dialog closes, so a
                // change to the slot flag while the dialog was open is still respected.
                if (!editable || !(leftLogo ? CertificateLeftLogoEditable : CertificateRightLogoEditable)) return;
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = "Grafikdateien (*.jpg;*.jpeg;*.png;*.gif)|*.jpg;*.jpeg;*.png;*.gif";
                    if (dialog.ShowDialog(owner) == DialogResult.OK)
                    {
                        if (leftLogo ? CertificateLeftLogoEditable : CertificateRightLogoEditable)
                        {
                            try
                            {
                                // The box receives the path of a processed copy in the Logos
                                // folder under the data directory, not the file the user picked.
                                // On an exception the text stays as it was and only a message is
                                // shown.
                                pathBox.Text = W1810LogoTransparency.CreateProcessedCopy(dialog.FileName, Path.Combine(dataDirectory, "Logos"), DataSubfolder, "Urkundenlogo");
                            }
                            catch (Exception ex)
                            {
                                W500Localization.ShowMessage("Das Logo konnte nicht importiert werden.\r\n\r\n" + ex.Message, "Logoimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
            };
            return panel;
        }

        /// <summary>
        /// Every position is an offset from bounds, so the same layout works at any page size. The
        /// border is inset 8 px with a 3 px pen. Logo size is min(150, width/5), so a width of 827
        /// gives 150 and a width of 600 gives 120.
        /// </summary>
        private void DrawCertificatePage(Graphics graphics, Rectangle bounds, string documentType, string recipient, string club, string clubLocation, string participantClub, string competition, string discipline, string result, string place, string location, string date, string leftPath, string rightPath, string signer, string body, string valueClass)
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Color.Black, 3)) graphics.DrawRectangle(border, bounds.Left + 8, bounds.Top + 8, bounds.Width - 16, bounds.Height - 16);
            int imageSize = Math.Min(150, bounds.Width / 5);
            Rectangle leftLogo = new Rectangle(bounds.Left + 35, bounds.Top + 35, imageSize, imageSize);
            Rectangle rightLogo = new Rectangle(bounds.Right - 35 - imageSize, bounds.Top + 35, imageSize, imageSize);
            DrawImageFit(graphics, leftPath, leftLogo, true);
            DrawImageFit(graphics, rightPath, rightLogo, false);
            using (Font clubFont = new Font("Times New Roman", 26, FontStyle.Bold),
                   locationFont = new Font("Times New Roman", 17, FontStyle.Bold),
                   small = new Font("Times New Roman", 13))
            {
                // The club boxes span the gap between the two logos minus 15 px on each side, so
                // their width depends on imageSize above.
                Rectangle clubBox = new Rectangle(leftLogo.Right + 15, bounds.Top + 38, rightLogo.Left - leftLogo.Right - 30, 68);
                Rectangle clubLocationBox = new Rectangle(leftLogo.Right + 15, bounds.Top + 106, rightLogo.Left - leftLogo.Right - 30, 38);
                // A blank club name falls back to the placeholder text, while a blank club
                // location is simply left out.
                graphics.DrawString(String.IsNullOrWhiteSpace(club) ? "Vereinsdaten" : club, clubFont, Brushes.Black, clubBox, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                if (!String.IsNullOrWhiteSpace(clubLocation)) graphics.DrawString(clubLocation, locationFont, Brushes.Black, clubLocationBox, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                using (Font titleFont = new Font("Times New Roman", 30, FontStyle.Bold))
                    graphics.DrawString(documentType, titleFont, Brushes.Black, new Rectangle(bounds.Left + 60, bounds.Top + 225, bounds.Width - 120, 65), new StringFormat { Alignment = StringAlignment.Center });
                using (Font personFont = new Font("Times New Roman", 25, FontStyle.Bold | FontStyle.Italic))
                    graphics.DrawString(recipient, personFont, Brushes.Black, new Rectangle(bounds.Left + 70, bounds.Top + 325, bounds.Width - 140, 60), new StringFormat { Alignment = StringAlignment.Center });
                string placement = FormatCertificatePlacement(place);
                // Each labelled line is added only when its value is non-blank. For example, a
                // body plus only a competition gives "body\n\nWettkampf: X\n", and the Trim below
                // drops that trailing newline.
                string certificateText = body + "\n\n" +
                    (String.IsNullOrWhiteSpace(competition) ? "" : "Wettkampf: " + competition + "\n") +
                    (String.IsNullOrWhiteSpace(participantClub) ? "" : "Verein: " + participantClub + "\n") +
                    (String.IsNullOrWhiteSpace(discipline) ? "" : "Disziplin: " + discipline + "\n") +
                    (String.IsNullOrWhiteSpace(valueClass) ? "" : "Wertungsklasse: " + valueClass + "\n") +
                    (String.IsNullOrWhiteSpace(result) ? "" : "Ergebnis: " + result);
                graphics.DrawString(certificateText.Trim(), small, Brushes.Black,
                    new Rectangle(bounds.Left + 100, bounds.Top + 420, bounds.Width - 200, 245), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near });
                // Der Platz steht bewusst als auffällige Einzelzeile unter dem Basisfließtext.
                if (!String.IsNullOrWhiteSpace(placement))
                    using (Font placementFont = new Font("Times New Roman", 20, FontStyle.Bold))
                        graphics.DrawString(placement, placementFont, Brushes.Black, new Rectangle(bounds.Left + 100, bounds.Top + 675, bounds.Width - 200, 44), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                // Trimming spaces and commas removes the separator when one side is empty:
                // location "Musterstadt" with a blank date gives "Musterstadt", and a blank
                // location gives just the date.
                graphics.DrawString((location + ", " + date).Trim(new[] { ' ', ',' }), small, Brushes.Black, new PointF(bounds.Left + 110, bounds.Bottom - 150));
                // The signature line is 220 px wide, sits 150 px above the bottom edge and is
                // drawn only together with a signer name.
                if (!String.IsNullOrWhiteSpace(signer))
                {
                    int x = bounds.Right - 310, y = bounds.Bottom - 150;
                    graphics.DrawLine(Pens.Black, x, y, x + 220, y);
                    graphics.DrawString(signer, small, Brushes.Black, new Rectangle(x, y + 6, 220, 50), new StringFormat { Alignment = StringAlignment.Center });
                }
            }
        }

        /// <summary>
        /// Takes the first run of digits as the place when it parses to a positive int. "Erster
        /// Platz" style gives words, "1. Platz" gives "N. Platz", and any other style value,
        /// including the "Platz: 1" fallback used when no settings exist, gives "Platz: N". For
        /// example, "3" becomes "Dritter Platz", "3. Platz" or "Platz: 3".
        /// </summary>
        private string FormatCertificatePlacement(string value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return "";
            Match match = Regex.Match(text, @"\d+");
            int numeric = 0;
            // A digit run too long for Int32, or "0", fails this test and is handled as plain
            // text. In the default style "0" becomes "Platz: 0".
            bool numericPlace = match.Success && Int32.TryParse(match.Value, out numeric) && numeric > 0;
            string style = data != null && data.Settings != null ? data.Settings.CertificatePlacementStyle : "Platz: 1";
            if (style == "Erster Platz")
            {
                if (numericPlace) return GermanOrdinalPlacement(numeric);
                // Non-numeric text without the word "Platz" gets it appended, so "geteilt" becomes
                // "geteilt Platz".
                if (text.IndexOf("Platz", StringComparison.OrdinalIgnoreCase) < 0) return text + " Platz";
                return text;
            }
            if (style == "1. Platz")
            {
                if (numericPlace) return numeric.ToString(CultureInfo.InvariantCulture) + ". Platz";
                if (text.IndexOf("Platz", StringComparison.OrdinalIgnoreCase) < 0) return text + " Platz";
                return text;
            }
            if (numericPlace) return "Platz: " + numeric.ToString(CultureInfo.InvariantCulture);
            // "Platzierung" is listed before "Platz" so the longer prefix is removed whole, for
            // example "Platzierung: außer Konkurrenz" becomes "Platz: außer Konkurrenz".
            string cleaned = Regex.Replace(text, @"^(Platzierung|Platz)\s*:?\s*", "", RegexOptions.IgnoreCase).Trim();
            return "Platz: " + cleaned;
        }

        private string GermanOrdinalPlacement(int place)
        {
            // Index 0 is an empty filler so that a place number indexes its word directly; words
            // exist for places 1 to 20.
            string[] words = new[] { "", "Erster", "Zweiter", "Dritter", "Vierter", "Fünfter", "Sechster", "Siebter", "Achter", "Neunter", "Zehnter", "Elfter", "Zwölfter", "Dreizehnter", "Vierzehnter", "Fünfzehnter", "Sechzehnter", "Siebzehnter", "Achtzehnter", "Neunzehnter", "Zwanzigster" };
            if (place > 0 && place < words.Length) return words[place] + " Platz";
            // Places from 21 upward, and non-positive values, fall back to the numeric form, for
            // example 21 becomes "21. Platz".
            return place.ToString(CultureInfo.InvariantCulture) + ". Platz";
        }

        /// <summary>
        /// Loads the slot image with W1703LogoImages.LoadForSlot and draws it centred in the box.
        /// Any exception from loading or drawing is swallowed, which leaves the logo area blank
        /// instead of stopping the page.
        /// </summary>
        private void DrawImageFit(Graphics graphics, string path, Rectangle box, bool leftLogo)
        {
            try
            {
                using (Image image = W1703LogoImages.LoadForSlot(leftLogo, path))
                {
                    if (image == null) return;

                    // Standard-Fit-Ziehen: Proportionen immer erhalten,
                    // das Bild beliebig verkleinern und beliebig oft vergrößern,
                    // aber nie über den eindeutig von der Schablone vorgegebenen
                    // Bereich hinaus ziehen.
                    float scale = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
                    // Example: a 600x300 image in a 150x150 box gives scale 0.25, so 150x75 drawn
                    // at y offset (150-75)/2 = 37. Math.Max keeps a very small scale from
                    // producing a zero-size target.
                    int targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
                    int x = box.Left + (box.Width - targetWidth) / 2;
                    int y = box.Top + (box.Height - targetHeight) / 2;
                    // The quality and compositing settings below are scoped by Save/Restore, so
                    // the text drawn after the logos uses the caller's graphics state.
                    System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                    try
                    {
                        // Transparente Logodateien dürfen auf weißem Urkundenpapier nicht
                        // als verkleinertes, undurchsichtiges Bitmap auf dem Bild liegend
                        // sichtbar werden. Das Bild wird explizit in den vorgegebenen Rahmen
                        // eingepasst und weiterhin proportional gehalten.
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                        Rectangle target = new Rectangle(x, y, targetWidth, targetHeight);
                        graphics.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                    }
                    finally { graphics.Restore(state); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Backup now goes through CreateWV2Backup; BackupLegacyWData below is the older XML path.
        /// </summary>
        private void BackupData()
        {
            CreateWV2Backup();
        }

        /// <summary>
        /// Saves pending edits first unless read-only, and needs the data file to exist before
        /// offering a target. The file itself is written from the in-memory data by
        /// W6100DataSafety.SaveVerifiedFullBackup.
        /// </summary>
        private void BackupLegacyWData()
        {
            if (!readOnlyMode) SaveData();
            if (!File.Exists(dataFile)) { W500Localization.ShowMessage("Noch keine Datenbank vorhanden."); return; }
            using (SaveFileDialog save = new SaveFileDialog())
            {
                save.Title = W500Localization.ProgramText("6.3.1 Sicherungsziel frei wählen – lokal, USB, Netzlaufwerk oder NAS");
                save.Filter = W500Localization.ProgramText("Schießsport-Manager-Sicherung (*.xml)|*.xml");
                // The proposed name carries a yyyy-MM-dd-HHmm timestamp, so backups made in
                // different minutes get distinct default names.
                save.FileName = "W-Backup-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".xml";
                save.RestoreDirectory = true;
                save.OverwritePrompt = true;
                save.CheckPathExists = true;
                // The last used backup folder is offered only while it still exists.
                if (!String.IsNullOrWhiteSpace(data.Settings.BackupFolder) && Directory.Exists(data.Settings.BackupFolder))
                    save.InitialDirectory = data.Settings.BackupFolder;
                if (save.ShowDialog(this) == DialogResult.OK)
                {
                    // The returned hash is shown as the SHA-256 of the backup. The chosen folder
                    // is remembered and saved afterwards.
                    string hash = W6100DataSafety.SaveVerifiedFullBackup(data, save.FileName);
                    data.Settings.BackupFolder = Path.GetDirectoryName(save.FileName) ?? "";
                    if (!readOnlyMode) SaveData();
                    string operationError;
                    // If recording the backup in the operation store fails, the backup is kept;
                    // only a warning text from W6400HistoryWarning is added to the message.
                    bool recorded = W6400OperationStore.RecordBackup(dataDirectory, false, save.FileName, out operationError);
                    W500Localization.ShowMessage("Sicherung wurde erstellt und geprüft." + Environment.NewLine + Environment.NewLine + save.FileName + Environment.NewLine + Environment.NewLine + "SHA-256: " + hash + W6400HistoryWarning(recorded, operationError));
                }
            }
        }

        /// <summary>
        /// Restore now opens the WV2 backup hub; RestoreLegacyWData below is the older XML path.
        /// </summary>
        private void RestoreData()
        {
            ShowWV2BackupHub();
        }

        /// <summary>
        /// Blocked in read-only mode and on client workstations. The chosen file is parsed before
        /// any question is asked, so an unreadable backup never reaches the confirmation or locking
        /// steps.
        /// </summary>
        private void RestoreLegacyWData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Dieser Ergebnis-Arbeitsplatz darf vorhandene Ergebnisse erfassen, kontrollieren und ausgeben. Der gewählte Bereich bleibt dem Server-Arbeitsplatz vorbehalten.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (OpenFileDialog open = new OpenFileDialog())
            {
                open.Title = W500Localization.ProgramText("6.4.1 Sicherung auswählen – Einlesen erfolgt immer in den festen W-Datenordner");
                open.Filter = W500Localization.ProgramText("Schießsport-Manager-Sicherung (*.xml)|*.xml");
                open.RestoreDirectory = true;
                open.CheckFileExists = true;
                open.CheckPathExists = true;
                if (!String.IsNullOrWhiteSpace(data.Settings.BackupFolder) && Directory.Exists(data.Settings.BackupFolder))
                    open.InitialDirectory = data.Settings.BackupFolder;
                if (open.ShowDialog(this) != DialogResult.OK) return;

                AppData restored;
                string failure;
                if (!TryLoadAppData(open.FileName, out restored, out failure))
                {
                    W500Localization.ShowMessage("Die ausgewählte Sicherung ist nicht lesbar und wurde nicht übernommen.\n\n" + failure, "Ungültige Sicherung", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Both confirmations default to No, so pressing Enter cancels.
                DialogResult first = W500Localization.ShowMessage(
                    "Die Sicherung wurde erfolgreich geprüft.\n\n" +
                    "Der aktuelle vollständige Datenstand im fest vorgegebenen Datenordner\n" +
                    dataDirectory + "\n" +
                    "wird ersetzt. Vorher wird automatisch eine Notfallsicherung beider Datenteile erstellt. Fortfahren?",
                    "Sicherung einlesen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (first != DialogResult.Yes) return;
                DialogResult second = W500Localization.ShowMessage(
                    "Willst du die vorhandenen Daten wirklich vollständig durch diese Sicherung ersetzen?\n\n" +
                    "Alle derzeitigen Wettkämpfe, Teilnehmer, Ergebnisse, Schützen, Mitgliedschaften, Organisationen, Disziplinen und Einstellungen werden auf den Stand der Sicherungsdatei zurückgesetzt.\n\n" +
                    "Der vorherige Stand ist danach nur noch über die automatisch erzeugte Notfallsicherung wiederherstellbar.",
                    "Vorhandenen Datenbestand wirklich ersetzen?", MessageBoxButtons.YesNo, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2);
                if (second != DialogResult.Yes) return;

                string restoreLockError;
                // Nothing is changed unless the exclusive maintenance lock is granted; its error
                // text is shown as is.
                if (!W6100MultiUser.TryBeginExclusiveMaintenance("Vollsicherung einlesen", out restoreLockError))
                {
                    W500Localization.ShowMessage(restoreLockError, "Wiederherstellung gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The current form fields are captured so the catch block can put them back. If
                // the failure happens after the authoritative reload, data is set to that reloaded
                // object rather than to the earlier in-memory one.
                string emergencyBackup = "";
                AppData originalData = data;
                CompetitionRecord originalCurrent = current;
                string originalParticipantId = selectedParticipantId;
                long originalGeneration = w6100LoadedGeneration;
                bool originalDataWriteBlocked = dataWriteBlocked;
                string originalDataLoadFailure = dataLoadFailure;
                bool originalHasUnsavedChanges = hasUnsavedChanges;
                bool committed = false;
                AppData restoredCommitted;
                try
                {
                    // The snapshot and the generation come from the authoritative store, not the
                    // form's copy, so the emergency backup matches what is actually replaced.
                    originalData = W6100MultiUser.LoadAuthoritativeData(out originalGeneration);
                    NormalizeLoadedData(originalData);

                    emergencyBackup = W6100DataSafety.CreateVerifiedMergedSnapshot(originalData, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-WIEDERHERSTELLUNG");
                    NormalizeLoadedData(restored);
                    // The restored settings remember the folder of the chosen file as the backup
                    // folder.
                    restored.Settings.BackupFolder = Path.GetDirectoryName(open.FileName) ?? "";
                    // Erst nach geglückter Notfallsicherung und vollständiger W.D-Prüfung
                    // darf die ausgewählte Sicherung den angenommenen Datenstand ersetzen.
                    restoredCommitted = W6100MultiUser.SaveAuthoritativeData(restored, originalGeneration);
                    W6100MultiUser.CompleteExclusiveMaintenance(restoredCommitted);
                    committed = true;
                }
                catch (Exception ex)
                {
                    data = originalData;
                    current = originalCurrent;
                    selectedParticipantId = originalParticipantId;
                    w6100LoadedGeneration = originalGeneration;
                    dataWriteBlocked = originalDataWriteBlocked;
                    dataLoadFailure = originalDataLoadFailure;
                    hasUnsavedChanges = originalHasUnsavedChanges;
                    W500Localization.ShowMessage("Die Wiederherstellung wurde abgebrochen. Die ausgewählte Datei wurde nicht als gültiger Arbeitsstand übernommen.\n\n" + ex.Message, "Wiederherstellung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    // The committed flag makes the lock be cancelled only when
                    // CompleteExclusiveMaintenance was not reached, including when an exception
                    // was thrown.
                    if (!committed) W6100MultiUser.CancelExclusiveMaintenance();
                }
                data = restoredCommitted;
                NormalizeLoadedData(data);
                // The participant lock held for the previous selection is released, because
                // selection and current competition are cleared right after.
                if (originalCurrent != null && !String.IsNullOrWhiteSpace(originalParticipantId)) W6100MultiUser.ReleaseParticipantLock(originalCurrent.Id, originalParticipantId);
                current = null;
                selectedParticipantId = null;
                // The loaded generation is taken from the multi-user layer after the save, and the
                // blocked, failure and unsaved-change flags are cleared because the form now holds
                // the freshly saved data.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                dataWriteBlocked = false;
                dataLoadFailure = "";
                hasUnsavedChanges = false;
                // An automatic snapshot of the restored state is taken only on non-client
                // workstations, then the combos, history and an empty competition editor are
                // rebuilt.
                if (!W6100MultiUser.IsClient) CreateAutomaticSnapshot();
                RefreshClubCombos();
                RefreshHistory();
                NewCompetition(false);
                W500Localization.ShowMessage(
                    "Die Sicherung wurde eingelesen.\n\n" +
                    "Notfallsicherung der vorherigen Datenbank:\n" + (String.IsNullOrWhiteSpace(emergencyBackup) ? "nicht erforderlich" : emergencyBackup),
                    "Wiederherstellung abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
