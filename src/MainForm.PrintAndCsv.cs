/*
 * Prints and exports the current competition's results and creates the Excel registration template
 * for a guest club. ShowPrintPreviewWithConfiguredPrinter hosts a PrintDocument in a custom
 * preview window, and PrintDocument_PrintPage renders one page per call. The print handler shares
 * printRows, printRowIndex and printPageNumber with the rest of the form and advances them across
 * calls. ExportCsv writes the ranking from BuildRanking as a semicolon-separated file.
 * CreateExcelRegistrationTemplate asks ChooseGuestClub for a club name, then passes the form's
 * current data to XlsxLite.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private void ShowPrintPreviewWithConfiguredPrinter(PrintDocument document, IWin32Window owner, int width, int height)
        {
            // A null document returns before any window is created, so nothing is shown.
            if (document == null) return;
            using (var preview = new Form())
            {
                preview.Text = W500Localization.ProgramText("Druckvorschau");
                preview.StartPosition = FormStartPosition.CenterParent;
                preview.Size = new Size(width, height);
                preview.MinimumSize = new Size(760, 560);
                preview.ShowIcon = false;
                // One page at a time, with AutoZoom fitting it to the window; the arrow buttons
                // below change which page is shown by moving StartPage.
                var control = new PrintPreviewControl { Dock = DockStyle.Fill, Document = document, AutoZoom = true, UseAntiAlias = true, Rows = 1, Columns = 1 };
                var topBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System };
                var btnPrint = new ToolStripButton(W500Localization.ProgramText("Drucken / PDF"));
                var btnPrev = new ToolStripButton("◀");
                var btnNext = new ToolStripButton("▶");
                var pageLabel = new ToolStripLabel(W500Localization.ProgramText("Seite ") + "1");
                var btnClose = new ToolStripButton(W500Localization.ProgramText("Schließen"));
                // The preview window is passed as owner, so any print dialog opens above the
                // preview.
                btnPrint.Click += delegate { PrintWithConfiguredPrinter(document, preview); };
                // StartPage is zero-based and is not lowered below 0; the label shows it
                // one-based, so StartPage 0 reads "Seite 1".
                btnPrev.Click += delegate { if (control.StartPage > 0) control.StartPage--; pageLabel.Text = W500Localization.ProgramText("Seite ") + (control.StartPage + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); };
                // Any exception thrown while setting StartPage is ignored, and the label is
                // refreshed from whatever value StartPage holds afterwards.
                btnNext.Click += delegate { try { control.StartPage++; } catch { } pageLabel.Text = W500Localization.ProgramText("Seite ") + (control.StartPage + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); };
                btnClose.Click += delegate { preview.Close(); };
                topBar.Items.Add(btnPrint); topBar.Items.Add(new ToolStripSeparator()); topBar.Items.Add(btnPrev); topBar.Items.Add(btnNext); topBar.Items.Add(pageLabel); topBar.Items.Add(new ToolStripSeparator()); topBar.Items.Add(btnClose);
                // The fill control is added before the ToolStrip because WinForms docks the
                // last-added control first. The bar therefore takes the top strip and the preview
                // fills the rest.
                preview.Controls.Add(control);
                preview.Controls.Add(topBar);
                W400ThemeManager.ShowDialogPrepared(preview, owner);
            }
        }

        /// <summary>
        /// Renders one page per call and continues from printRowIndex, so that field must point at
        /// the first row when a print run starts. printPageNumber supplies the footer number.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The watermark is drawn first so that all later text and lines lie on top of it.
            W6320DemoOutput.DrawWatermark(e.Graphics, e.MarginBounds);
            float left = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            using (var titleFont = new Font("Segoe UI", 14f, FontStyle.Bold)) using (var title2Font = new Font("Segoe UI", 16f, FontStyle.Bold)) using (var smallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold)) using (var small = new Font("Segoe UI", 8f))
            {
                // With no current competition, an empty club name is passed; a null image means no
                // logo is drawn.
                using (Image hostLogo = GetClubDirectoryLogo(current == null ? "" : current.HostClub))
                using (Image firstGuestLogo = GetClubDirectoryLogo(current == null ? "" : (current.GuestClubs == null ? current.GuestClub : current.GuestClubs.FirstOrDefault())))
                {
                    // Both logos share the title's top edge in two 76×54 boxes at the right
                    // margin: the host at Right−164 and the first guest at Right−82.
                    float logoTop = y;
                    if (hostLogo != null) DrawClubDirectoryLogo(e.Graphics, hostLogo, new RectangleF(e.MarginBounds.Right - 164, logoTop, 76, 54));
                    if (firstGuestLogo != null) DrawClubDirectoryLogo(e.Graphics, firstGuestLogo, new RectangleF(e.MarginBounds.Right - 82, logoTop, 76, 54));
                }
                e.Graphics.DrawString(W500Localization.ProgramText("Ergebnisliste"), title2Font, Brushes.Black, left, y);
                y += 28;
                e.Graphics.DrawString(current.Name + " · " + current.Date.ToString("dd.MM.yyyy"), smallBold, Brushes.Black, left, y);
                y += 18;
                e.Graphics.DrawString(W500Localization.ProgramText(BuildClubDisplayText() + " · " + current.DisciplineCode + " " + current.DisciplineName + " – " + current.Distance + " · " + current.EventType), small, Brushes.Black, left, y);
                y += 24;
                float totalWidth = e.MarginBounds.Width;
                // The fractions add up to 1.0, so the columns fill the margin width exactly; for a
                // width of 650 they give 39, 52, 123.5, 104, 117, 65 and 149.5.
                float[] widths = new[] { 0.06f, 0.08f, 0.19f, 0.16f, 0.18f, 0.10f, 0.23f }.Select(s => totalWidth * s).ToArray();
                string[] headers = { "Platz", "Startnr.", "Schütze", "Verein", "Wertungsklasse", "Ergebnis", "Entscheidung" };
                float x = left;
                // Header cells are 24 high, and their text is inset 3 units on each side so it
                // stays inside the border.
                for (int i = 0; i < headers.Length; i++) { e.Graphics.DrawRectangle(Pens.Black, x, y, widths[i], 24); e.Graphics.DrawString(W500Localization.ProgramText(headers[i]), smallBold, Brushes.Black, new RectangleF(x + 3, y + 4, widths[i] - 6, 18)); x += widths[i]; }
                y += 24;
                // Rows stop once another 30-high row plus a little slack would reach the 58 units
                // kept free above the bottom margin. The footer lines are drawn in that space.
                while (printRowIndex < printRows.Count && y + 32 < e.MarginBounds.Bottom - 58)
                {
                    var r = printRows[printRowIndex];
                    // Total is shown with at most two decimals, so 95.5 prints as "95.5" and 96.0
                    // as "96".
                    string[] cells = { r.Place.ToString(), r.StartNumber, r.Name, r.Club, W500Localization.T(r.ValueClass), r.Total.ToString("0.##"), W500Localization.ProgramText(r.Decision) };
                    x = left; for (int i = 0; i < cells.Length; i++) { e.Graphics.DrawRectangle(Pens.Black, x, y, widths[i], 30); e.Graphics.DrawString(cells[i] ?? "", small, Brushes.Black, new RectangleF(x + 3, y + 3, widths[i] - 6, 24)); x += widths[i]; }
                    y += 30; printRowIndex++;
                }
            }

            using (var footerFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                e.Graphics.DrawString(W500Localization.ProgramText("Seite ") + printPageNumber + " · " + VersionText, footerFont, Brushes.Black, left, e.MarginBounds.Bottom - 38);
                e.Graphics.DrawString(W500Localization.ProgramText(CopyrightText), footerFont, Brushes.Black, left, e.MarginBounds.Bottom - 20);
            }
            // More pages are requested while rows remain. The page number advances only then, so
            // the next call's footer shows the next number.
            e.HasMorePages = printRowIndex < printRows.Count;
            if (e.HasMorePages) printPageNumber++;
        }

        /// <summary>
        /// Delegates to the shared watermark drawing so other drawing code in the form can use the
        /// same mark.
        /// </summary>
        private void DrawDemoWatermark(Graphics graphics, Rectangle bounds)
        {
            W6320DemoOutput.DrawWatermark(graphics, bounds);
        }

        private void ExportCsv()
        {
            // With no competition or no participants, a message is shown and no dialog opens.
            if (current == null || current.Participants.Count == 0) { W500Localization.ShowMessage("Keine Ergebnisse zum Exportieren vorhanden."); return; }
            using (var dlg = new SaveFileDialog { Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"), FileName = SafeFileName(current.Name) + "-Ergebnisliste.csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                // In demo mode a marker line comes first, followed by the information line and the
                // column header.
                if (W6320DemoOutput.IsDemo) sb.AppendLine(W500Localization.ProgramText(W6320DemoOutput.CsvMarker));
                sb.AppendLine(W500Localization.ProgramText("Software im Entwicklungsstatus;Fehler, Wünsche und Verbesserungsvorschläge;Fenridor - Software;software@vendor.example oder alternativ per WhatsApp"));
                sb.AppendLine(W500Localization.ProgramText("Platz;Startnummer;Schütze;Verein;Wertungsklasse;Serien;Gesamt;Entscheidung"));
                // Text fields pass through Csv and are quoted. Place and Total use the invariant
                // culture, so the decimal separator is always '.' and cannot clash with the ';'
                // delimiter.
                foreach (var r in BuildRanking()) sb.AppendLine(string.Join(";", new[] { r.Place.ToString(System.Globalization.CultureInfo.InvariantCulture), Csv(r.StartNumber), Csv(r.Name), Csv(r.Club), Csv(W500Localization.T(r.ValueClass)), Csv(W500Localization.ProgramText(r.Series)), r.Total.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Csv(W500Localization.ProgramText(r.Decision)) }));
                // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs
                // detect UTF-8 and read umlauts correctly.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                W500Localization.ShowMessage("CSV-Datei wurde gespeichert.");
            }
        }

        /// <summary>
        /// Wraps the text in double quotes and doubles any inner quote, so a"b becomes "a""b"; null
        /// becomes "".
        /// </summary>
        private string Csv(string text) { return "\"" + (text ?? "").Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Replaces each character the file system forbids with '_', so "A/B" becomes "A_B". The
        /// fallback name is used only when the result is empty or whitespace.
        /// </summary>
        private string SafeFileName(string name) { foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_'); return string.IsNullOrWhiteSpace(name) ? "Wettkampf" : name; }

        private void CreateExcelRegistrationTemplate()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // ReadControlsToCurrent then copies the form fields into current, so the name and date
            // written below match what the user sees.
            if (current == null) NewCompetition();
            ReadControlsToCurrent();
            string guestClub = ChooseGuestClub();
            // A blank result means the club dialog was cancelled or left empty, so no file is
            // written.
            if (string.IsNullOrWhiteSpace(guestClub)) return;

            string competitionName = string.IsNullOrWhiteSpace(current.Name) ? "Wettkampf" : current.Name.Trim();
            string defaultFileName = "Teilnehmermeldung_" + SafeFileName(competitionName) + "_" + SafeFileName(guestClub) + ".xlsx";
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Excel-Meldevorlage speichern");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                dialog.FileName = defaultFileName;
                // The last used folder is offered only if it still exists.
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && Directory.Exists(data.Settings.TemplateFolder)) dialog.InitialDirectory = data.Settings.TemplateFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    XlsxLite.WriteRegistrationTemplate(dialog.FileName, competitionName, current.Date, current.HostClub, guestClub, VersionText);
                    // The folder is remembered and saved only after the workbook has been written
                    // successfully.
                    data.Settings.TemplateFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
                    SaveData();
                    W500Localization.ShowMessage("Die Excel-Meldevorlage wurde erstellt.\n\n" + dialog.FileName + "\n\nSie kann jetzt per USB-Stick, lokalem Datenträger, E-Mail oder WhatsApp manuell an den Gastverein weitergegeben werden.", "Meldevorlage erstellt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (W500Localization.ShowMessage("Soll der Zielordner geöffnet werden?", "Ordner öffnen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                }
                catch (Exception ex)
                {
                    // Failures while writing, saving settings or starting Explorer all end here
                    // with the exception's message.
                    W500Localization.ShowMessage("Die Excel-Meldevorlage konnte nicht erstellt werden.\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private string ChooseGuestClub()
        {
            // Blank names are dropped, and duplicates are removed ignoring case, so "SV A" and "sv
            // a" count once.
            var guestClubs = GetCurrentGuestClubs().Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (guestClubs.Count == 0 && !string.IsNullOrWhiteSpace(cmbGuestClub.Text)) guestClubs.Add(cmbGuestClub.Text.Trim());
            // When exactly one club is known it is returned without asking; with none or several,
            // the dialog below lets the user pick or type one.
            if (guestClubs.Count == 1) return guestClubs[0];

            using (var dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Gastverein für Meldevorlage");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(560, 180);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(new Label { Text = "Gastverein auswählen oder eintragen:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                var combo = NewComboEditable();
                foreach (var item in guestClubs) combo.Items.Add(item);
                if (guestClubs.Count > 0) combo.Text = guestClubs[0];
                layout.Controls.Add(combo, 0, 1);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var ok = MakeButton("Übernehmen", null, true);
                var cancel = MakeButton("Abbrechen", null, false);
                // OK is ignored while the text is blank, so the dialog can only close with OK once
                // a name is entered.
                ok.Click += delegate { if (!string.IsNullOrWhiteSpace(combo.Text)) { dialog.DialogResult = DialogResult.OK; dialog.Close(); } };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(layout);
                // Cancel or closing the window yields "", which the caller treats as an abort;
                // otherwise the typed or chosen text is returned trimmed.
                return W400ThemeManager.ShowDialogPrepared(dialog, this) == DialogResult.OK ? combo.Text.Trim() : "";
            }
        }
    }
}
