/*
 * Shows one column of wide buttons for backup, restore, opening the data folder, creating or
 * deleting demo data, resetting all data and uninstalling. The form does none of this work itself:
 * each button only invokes the delegate the caller passed in, and a null delegate makes its button
 * do nothing. The data folder path is shown in a label and can be opened in Explorer. All visible
 * texts pass through W500Localization.ProgramText before display.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal class W3DataManagementForm : Form
    {
        public W3DataManagementForm(Action backup, Action restore, Action createDemo, Action deleteDemo, Action reset, Action uninstall, string dataFolder)
        {
            Text = W500Localization.ProgramText("9.5 Programm- und Datenverwaltung");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(840, 690);
            MinimumSize = new Size(760, 620);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The ten row styles match, in order, the controls added below at rows 0 to 9. Row 8
            // is the only percent row and takes the remaining height, while the button rows keep
            // fixed heights. AutoScroll lets the panel scroll when the window is smaller than
            // these rows need.
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 10,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 104),
                    new RowStyle(SizeType.Absolute, 58),
                    new RowStyle(SizeType.Absolute, 58),
                    new RowStyle(SizeType.Absolute, 54),
                    new RowStyle(SizeType.Absolute, 58),
                    new RowStyle(SizeType.Absolute, 58),
                    new RowStyle(SizeType.Absolute, 54),
                    new RowStyle(SizeType.Absolute, 58),
                    new RowStyle(SizeType.Percent, 100),
                    new RowStyle(SizeType.Absolute, 50)
                }
            };
            Label intro = new Label
            {
                Dock = DockStyle.Fill,
                Text = W500Localization.ProgramText("9.5 Datensicherung: Das Sicherungsziel ist frei wählbar: lokal, USB sowie Netzlaufwerk oder NAS ausschließlich im internen Vereinsnetz. Cloudpfade sind kein Ziel. Beim Einlesen wird die geprüfte Sicherung immer in den fest vorgegebenen Datenordner dieser W-Version übernommen. Vor dem Ersetzen wird automatisch eine Notfallsicherung angelegt."),
                BackColor = Color.FromArgb(254, 242, 242),
                ForeColor = Color.DarkRed,
                Padding = new Padding(10),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            panel.Controls.Add(intro, 0, 0);
            // Delegates are null-checked at click time, so a missing action is silently ignored
            // instead of throwing.
            panel.Controls.Add(WideButton(W500Localization.ProgramText("6.3 Sicherung erstellen – Ziel frei wählen"), (sender, e) => { if (backup != null) backup(); }), 0, 1);
            panel.Controls.Add(WideButton(W500Localization.ProgramText("6.4 Sicherung prüfen und einlesen"), (sender, e) => { if (restore != null) restore(); }), 0, 2);

            panel.Controls.Add(WideButton(W500Localization.ProgramText("9.5.1 Festen Datenordner öffnen"), delegate(object sender, EventArgs e)
            {
                // The path is wrapped in quotes so a folder with spaces reaches explorer.exe as
                // one argument. A failure to start Explorer is shown as a message rather than
                // propagated.
                try { Process.Start("explorer.exe", "\"" + dataFolder + "\""); }
                catch (Exception ex) { W500Localization.ShowMessage(ex.Message); }
            }), 0, 3);
            Button demoCreate = WideButton(W500Localization.ProgramText("9.5.2 K2-Demodaten anlegen oder erneuern"), (sender, e) => { if (createDemo != null) createDemo(); });
            // Color marks the risk level: green for creating demo data, orange for deleting it,
            // dark red for reset and uninstall.
            demoCreate.ForeColor = Color.DarkGreen;
            demoCreate.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            panel.Controls.Add(demoCreate, 0, 4);
            Button demoDelete = WideButton(W500Localization.ProgramText("9.5.3 Nur K2-Demodaten löschen"), (sender, e) => { if (deleteDemo != null) deleteDemo(); });
            demoDelete.ForeColor = Color.DarkOrange;
            demoDelete.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            panel.Controls.Add(demoDelete, 0, 5);
            Button resetButton = WideButton(W500Localization.ProgramText("9.5.4 Gesamten Datenbestand zurücksetzen"), (sender, e) => { if (reset != null) reset(); });
            resetButton.ForeColor = Color.DarkRed;
            resetButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            panel.Controls.Add(resetButton, 0, 6);
            Button uninstallButton = WideButton(W500Localization.ProgramText("9.5.5 W vollständig deinstallieren"), (sender, e) => { if (uninstall != null) uninstall(); });
            uninstallButton.ForeColor = Color.DarkRed;
            uninstallButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            panel.Controls.Add(uninstallButton, 0, 7);
            // AutoEllipsis shortens a long folder path with an ellipsis instead of letting it
            // overflow the row.
            Label folderLabel = new Label { Dock = DockStyle.Fill, Text = W500Localization.ProgramText("Fest vorgegebener Datenordner für Arbeitsdaten und Wiederherstellung:\r\n") + dataFolder, Padding = new Padding(6), AutoEllipsis = true };
            panel.Controls.Add(folderLabel, 0, 8);
            // Right-to-left flow places the Back button at the right edge of the bottom row.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button back = new Button();
            back.Text = W500Localization.ProgramText("9.5.99 Zurück");
            back.AutoSize = true;
            // Back only closes the form and calls none of the passed delegates.
            back.Click += delegate(object sender, EventArgs e) { Close(); };
            actions.Controls.Add(back);
            panel.Controls.Add(actions, 0, 9);
            Controls.Add(panel);
        }

        /// <summary>
        /// Builds a button that fills its table cell, with left-aligned text indented 12 pixels.
        /// The handler is attached only when it is not null.
        /// </summary>
        private Button WideButton(string text, EventHandler handler)
        {
            Button button = new Button();
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(12, 0, 0, 0);
            button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            if (handler != null) button.Click += handler;
            return button;
        }
    }
}
