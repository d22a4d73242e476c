/*
 * Builds and shows the modal invitation wizard with three tabs: competition details and texts, the
 * clubs to invite, and the output mode. Choosing a competition refills the detail fields and
 * applies the selected template. Templates live in the communication store loaded once from
 * dataDirectory and written back on each save or delete. Club rows carry their ClubDirectoryRecord
 * in Tag and are filtered by hiding rows. Preview and execution both pass every input control to
 * BuildW2007Campaign; execution asks for confirmation, then calls ExecuteW2007Campaign and closes
 * the wizard.
 */
namespace SchiesssportManagerW
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Refused in read-only mode. The competition list holds all stored competitions newest
        /// first, with the current competition put first when it is not stored yet.
        /// </summary>
        private void ShowW2007InvitationWizard()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }

            // EnsureDefaults runs before the club directory is read for the federation filter and
            // the club grid.
            W31ClubDirectoryTools.EnsureDefaults(data);
            var competitions = data.Competitions.Where(x => x != null).OrderByDescending(x => x.Date).ToList();
            if (current != null && !competitions.Any(x => x.Id == current.Id))
            {
                competitions.Insert(0, current);
            }

            // Checked after inserting current, so an unsaved current competition alone is enough
            // to open the wizard.
            if (competitions.Count == 0)
            {
                W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen und speichern.");
                return;
            }

            // Loaded once; the template buttons change this instance and save it, so every later
            // save includes earlier changes.
            var communication = W2007CommunicationStorage.Load(dataDirectory);

            // The using block disposes the wizard and all its controls once the modal dialog
            // returns.
            using (Form form = new Form())
            {
                form.Text = "8.1 " + W2007Text.T("Neue Einladung erstellen") + " – " + W400Edition.VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1280, 850);
                form.MinimumSize = new Size(1040, 700);

                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage competitionTab = new TabPage(W2007Text.T("Wettkampf und Inhalt"));
                TabPage clubsTab = new TabPage(W2007Text.T("Vereine auswählen"));
                TabPage outputTab = new TabPage(W2007Text.T("Vorschau und Ausgabe"));
                tabs.TabPages.Add(competitionTab);
                tabs.TabPages.Add(clubsTab);
                tabs.TabPages.Add(outputTab);

                // Four columns: caption, field, caption, field. Thirteen fixed rows: ten of 40
                // pixels for single-line fields, 100 for the invitation text, 120 for the mail
                // text and 52 for the template line; FixedSize growth keeps the table at exactly
                // these rows.
                TableLayoutPanel competitionLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    Padding = new Padding(14),
                    ColumnCount = 4,
                    RowCount = 13,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize
                };
                competitionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
                competitionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                competitionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
                competitionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int i = 0; i < 10; i++)
                {
                    competitionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                }
                competitionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
                competitionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
                competitionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                ComboBox competitionBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var item in competitions)
                {
                    competitionBox.Items.Add(item);
                }
                // The first entry is selected before the change handler is attached, so the fields
                // are filled by the explicit loadCompetition call below, not by this assignment.
                competitionBox.SelectedIndex = 0;
                DateTimePicker date = new DateTimePicker { Dock = DockStyle.Left, Width = 170, Format = DateTimePickerFormat.Short };
                TextBox start = new TextBox { Dock = DockStyle.Fill };
                // The deadline starts unchecked; loadCompetition resets it to the competition date
                // and unchecked on every change.
                DateTimePicker deadline = new DateTimePicker { Dock = DockStyle.Left, Width = 200, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
                TextBox venue = new TextBox { Dock = DockStyle.Fill };
                TextBox address = new TextBox { Dock = DockStyle.Fill };
                TextBox disciplines = new TextBox { Dock = DockStyle.Fill };
                TextBox fee = new TextBox { Dock = DockStyle.Fill };
                TextBox payment = new TextBox { Dock = DockStyle.Fill };
                TextBox contact = new TextBox { Dock = DockStyle.Fill };
                TextBox reply = new TextBox { Dock = DockStyle.Fill };
                TextBox notes = new TextBox { Dock = DockStyle.Fill };
                TextBox subject = new TextBox { Dock = DockStyle.Fill };
                TextBox invitationText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
                TextBox mailBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
                ComboBox templateBox = new ComboBox { Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
                // Items are what W2007Text.LocalizeBuiltIn returns for each stored template; the
                // template buttons read the selection back as W2007InvitationTemplateRecord.
                foreach (var template in communication.Templates)
                {
                    templateBox.Items.Add(W2007Text.LocalizeBuiltIn(template));
                }
                if (templateBox.Items.Count > 0)
                {
                    templateBox.SelectedIndex = 0;
                }
                FlowLayoutPanel templateLine = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                // The handlers of the template buttons are attached further down, after
                // loadCompetition exists.
                Button applyTemplate = MakeButton("Vorlage anwenden", null, false);
                Button saveTemplate = MakeButton("Als eigene Vorlage speichern", null, false);
                Button deleteTemplate = MakeButton("Eigene Vorlage löschen", null, false);
                templateLine.Controls.Add(templateBox);
                templateLine.Controls.Add(applyTemplate);
                templateLine.Controls.Add(saveTemplate);
                templateLine.Controls.Add(deleteTemplate);

                // Row indexes 0 to 12 match the thirteen row styles above; rows 10 and 11 hold the
                // multi-line texts.
                AddW2007WideRow(competitionLayout, 0, W2007Text.T("Wettkampf"), competitionBox);
                AddW2007PairRow(competitionLayout, 1, "Datum", date, W2007Text.T("Beginn"), start);
                AddW2007PairRow(competitionLayout, 2, W2007Text.T("Meldeschluss"), deadline, W2007Text.T("Startgeld"), fee);
                AddW2007WideRow(competitionLayout, 3, W2007Text.T("Austragungsort"), venue);
                AddW2007WideRow(competitionLayout, 4, W2007Text.T(""), address);
                AddW2007WideRow(competitionLayout, 5, W2007Text.T("Disziplinen"), disciplines);
                AddW2007WideRow(competitionLayout, 6, "Zahlungsangaben", payment);
                AddW2007PairRow(competitionLayout, 7, W2007Text.T("Ansprechpartner"), contact, W2007Text.T("Antwort-E-Mail"), reply);
                AddW2007WideRow(competitionLayout, 8, W2007Text.T("Zusätzliche Hinweise"), notes);
                AddW2007WideRow(competitionLayout, 9, W2007Text.T("Betreff"), subject);
                AddW2007WideRow(competitionLayout, 10, W2007Text.T("Einladungstext"), invitationText);
                AddW2007WideRow(competitionLayout, 11, W2007Text.T("E-Mail-Text"), mailBody);
                AddW2007WideRow(competitionLayout, 12, "Vorlage", templateLine);
                W5209ResponsiveLayout.BindWrappedFlowHeight(templateLine, 52);

                competitionTab.Controls.Add(competitionLayout);
                // Resets all detail fields from the chosen competition and discards earlier edits.
                // A competition with DateTime.MinValue as date uses today; start, address, fee and
                // payment are cleared; disciplines becomes one line of code and name, or empty
                // when both are blank; contact is the director, and the reply address is read from
                // the stored settings each time. The selected template then overwrites subject and
                // both texts.
                Action loadCompetition = delegate
                {
                    CompetitionRecord selected = competitionBox.SelectedItem as CompetitionRecord;
                    if (selected == null) return;
                    date.Value = selected.Date == DateTime.MinValue ? DateTime.Today : selected.Date;
                    deadline.Value = date.Value.Date;
                    deadline.Checked = false;
                    start.Text = "";
                    venue.Text = selected.Location ?? "";
                    address.Text = "";
                    fee.Text = "";
                    payment.Text = "";
                    disciplines.Text = string.Join(Environment.NewLine,
                        new[] { (selected.DisciplineCode + " " + selected.DisciplineName).Trim() }
                            .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
                    contact.Text = selected.Director ?? "";
                    reply.Text = W1800Storage.LoadSettings(dataDirectory).ReplyToEmail;
                    ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord, selected, subject, invitationText, mailBody);
                };
                competitionBox.SelectedIndexChanged += delegate { loadCompetition(); };
                loadCompetition();

                // Applies the template to the current fields without reloading the competition
                // details.
                applyTemplate.Click += delegate { ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord, competitionBox.SelectedItem as CompetitionRecord, subject, invitationText, mailBody); };
                // Saves the current subject and texts under a prompted name; a cancelled or blank
                // prompt stores nothing. A user template of the same name, compared
                // case-insensitively in the current culture, is replaced in the store; built-in
                // templates are never removed.
                saveTemplate.Click += delegate
                {
                    string name = PromptW2007TemplateName(form);
                    if (string.IsNullOrWhiteSpace(name)) return;
                    var template = new W2007InvitationTemplateRecord { Name = name.Trim(), Subject = subject.Text, InvitationText = invitationText.Text, MailBody = mailBody.Text, BuiltIn = false };
                    communication.Templates.RemoveAll(x => x != null && !x.BuiltIn && string.Equals(x.Name, template.Name, StringComparison.CurrentCultureIgnoreCase));
                    communication.Templates.Add(template);
                    W2007CommunicationStorage.Save(dataDirectory, communication);
                    templateBox.Items.Add(template);
                    templateBox.SelectedItem = template;
                };
                // Only user templates can be deleted; removal is by Id, then the store is saved
                // and the first remaining entry selected.
                deleteTemplate.Click += delegate
                {
                    var template = templateBox.SelectedItem as W2007InvitationTemplateRecord;
                    if (template == null || template.BuiltIn)
                    {
                        W500Localization.ShowMessage("Nur selbst gespeicherte Vorlagen können gelöscht werden.");
                        return;
                    }
                    communication.Templates.RemoveAll(x => x != null && x.Id == template.Id);
                    W2007CommunicationStorage.Save(dataDirectory, communication);
                    templateBox.Items.Remove(template);
                    if (templateBox.Items.Count > 0) templateBox.SelectedIndex = 0;
                };

                // Club tab: filter line, club grid and buttons in rows of 48 pixels, the remaining
                // height and 52 pixels.
                TableLayoutPanel clubLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                clubLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                clubLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                clubLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                TextBox search = new TextBox { Width = 520 };
                W2007ControlExtensions.PlaceholderTextCompat(search, "Verein, Ort, Verband oder E-Mail suchen");
                ComboBox clubFederation = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
                // "Alle Verbände" is the first entry, and the filter compares against this exact
                // text to mean no federation restriction.
                clubFederation.Items.Add("Alle Verbände");
                // Federations of active clubs, blanks left out, entries differing only in case
                // merged, sorted.
                foreach (string federation in data.ClubDirectory.Where(x => x.Active).Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x))
                {
                    clubFederation.Items.Add(federation);
                }
                clubFederation.SelectedIndex = 0;
                FlowLayoutPanel filterLine = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                filterLine.Controls.Add(search);
                filterLine.Controls.Add(new Label { Text = "Verband", AutoSize = true, Margin = new Padding(18, 8, 4, 0) });
                filterLine.Controls.Add(clubFederation);

                DataGridView clubGrid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                // The checkbox column is addressed by its name "Selected" in the select and clear
                // buttons.
                clubGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = W2007Text.T("Auswahl"), FillWeight = 35 });
                clubGrid.Columns.Add("Club", W2007Text.T("Verein"));
                clubGrid.Columns.Add("City", "Ort");
                clubGrid.Columns.Add("Email", "E-Mail");
                clubGrid.Columns.Add("Contact", W2007Text.T("Kontakt"));
                clubGrid.Columns.Add("Preferred", W2007Text.T("Versandart"));
                LoadW2007ClubGrid(clubGrid);

                // Filters by hiding rows, so checked rows keep their state while hidden. Search
                // text and row text are both normalised with SearchKey, and an empty search
                // matches every row. The searched text covers name, city, federation and e-mail;
                // the federation match ignores case.
                Action applyClubFilter = delegate
                {
                    string needle = W31ClubDirectoryTools.SearchKey(search.Text);
                    string federationNeedle = Convert.ToString(clubFederation.SelectedItem);
                    foreach (DataGridViewRow row in clubGrid.Rows)
                    {
                        ClubDirectoryRecord club = row.Tag as ClubDirectoryRecord;
                        if (club == null) continue;
                        bool textMatches = string.IsNullOrWhiteSpace(needle) || W31ClubDirectoryTools.SearchKey(club.Name + " " + club.City + " " + club.Federation + " " + W2007ClubEmail(club)).Contains(needle);
                        bool federationMatches = federationNeedle == "Alle Verbände" || string.Equals(club.Federation, federationNeedle, StringComparison.CurrentCultureIgnoreCase);
                        row.Visible = textMatches && federationMatches;
                    }
                };
                search.TextChanged += delegate { applyClubFilter(); };
                clubFederation.SelectedIndexChanged += delegate { applyClubFilter(); };

                FlowLayoutPanel clubButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
                // Checks only rows that are currently visible.
                Button selectVisible = MakeButton("Alle sichtbaren auswählen", delegate
                {
                    foreach (DataGridViewRow row in clubGrid.Rows)
                    {
                        if (row.Visible) row.Cells["Selected"].Value = true;
                    }
                }, false);
                // Clears every row, hidden ones included.
                Button clearVisible = MakeButton("Auswahl aufheben", delegate
                {
                    foreach (DataGridViewRow row in clubGrid.Rows)
                    {
                        row.Cells["Selected"].Value = false;
                    }
                }, false);
                // After the club directory dialog closes, the grid is rebuilt from the directory,
                // which drops all checkmarks, and the current filter is applied again.
                Button clubEditor = MakeButton("Vereine bearbeiten/anlegen", delegate
                {
                    ShowClubDirectory();
                    LoadW2007ClubGrid(clubGrid);
                    applyClubFilter();
                }, false);
                clubButtons.Controls.Add(selectVisible);
                clubButtons.Controls.Add(clearVisible);
                clubButtons.Controls.Add(clubEditor);
                clubLayout.Controls.Add(filterLine, 0, 0);
                clubLayout.Controls.Add(clubGrid, 0, 1);
                clubLayout.Controls.Add(clubButtons, 0, 2);
                W5209ResponsiveLayout.BindWrappedFlowHeight(filterLine, 48);
                W5209ResponsiveLayout.BindWrappedFlowHeight(clubButtons, 52);
                clubsTab.Controls.Add(clubLayout);

                // Output tab: a 290-pixel caption column, six rows of 58 pixels and a last row
                // taking the rest.
                TableLayoutPanel outputPanel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 7 };
                outputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
                outputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int i = 0; i < 6; i++)
                {
                    outputPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                }
                outputPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                ComboBox mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                mode.Items.Add(W2007Text.T("Über mein normales E-Mail-Programm"));
                mode.Items.Add(W2007Text.T("Nur PDF-Einladungen erstellen"));
                // A stored default of "PDF" selects the PDF-only entry; any other value selects
                // the mail program.
                mode.SelectedIndex = communication.DefaultOutputMode == "PDF" ? 1 : 0;
                CheckBox exportPackages = new CheckBox { Dock = DockStyle.Fill, Text = W2007Text.T("Zusätzlich W-zu-W-Pakete erstellen"), Checked = true };
                Label hintLabel = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = ContentAlignment.TopLeft,
                    Text = "W stellt Einladungen ausschließlich lokal bereit. Beim normalen E-Mailprogramm öffnet W je Verein einen Entwurf; erst Sie lösen dort den Versand aus. Empfängeradressen anderer Vereine bleiben unsichtbar."
                };
                AddW2007Row(outputPanel, 0, W2007Text.T("Versandart"), mode);
                // The package checkbox sits in the field column of row 1 without a caption; the
                // hint spans both columns of row 3.
                outputPanel.Controls.Add(exportPackages, 1, 1);
                outputPanel.Controls.Add(hintLabel, 0, 3);
                outputPanel.SetColumnSpan(hintLabel, 2);
                outputTab.Controls.Add(outputPanel);

                // Right-to-left flow puts the first added button at the right: back, then execute,
                // then preview.
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                Button back = MakeButton("← " + W2007Text.T("Zurück"), delegate { form.Close(); }, false);
                Button preview = MakeButton(W2007Text.T("Vorschau anzeigen"), null, false);
                Button execute = MakeButton(W2007Text.T("Einladungen jetzt erstellen"), null, true);
                // BuildW2007Campaign gets every input control; a null result means no campaign,
                // and then no preview appears.
                preview.Click += delegate
                {
                    var campaignResult = BuildW2007Campaign(competitionBox, date, start, deadline, venue, address, disciplines, fee, payment, contact, reply, notes, subject, invitationText, mailBody, mode, exportPackages, clubGrid);
                    if (campaignResult != null) ShowTextPreview(W2007Text.T("Vorschau anzeigen"), W2007CampaignPreview(campaignResult));
                };
                // Execution shows the same preview text for confirmation with No as default; only
                // Yes runs the campaign and closes the wizard, otherwise it stays open with all
                // inputs kept.
                execute.Click += delegate
                {
                    var campaignResult = BuildW2007Campaign(competitionBox, date, start, deadline, venue, address, disciplines, fee, payment, contact, reply, notes, subject, invitationText, mailBody, mode, exportPackages, clubGrid);
                    if (campaignResult == null) return;
                    if (W500Localization.ShowMessage(W2007CampaignPreview(campaignResult) + "\r\n\r\nJetzt genau für diese Vereine erstellen?", "8.4 Vorschau und Freigabe", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        ExecuteW2007Campaign(campaignResult);
                        form.Close();
                    }
                };
                bottom.Controls.Add(back);
                bottom.Controls.Add(execute);
                bottom.Controls.Add(preview);
                form.Controls.Add(tabs);
                form.Controls.Add(bottom);
                W5209ResponsiveLayout.BindWrappedFlowHeight(bottom, 64);
                // Shown modally; the method returns only after the wizard is closed.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Caption in column 0 and control in column 1 of the given row; the control's margin is
        /// replaced by 3 pixels left and right and 7 above and below.
        /// </summary>
        private void AddW2007Row(TableLayoutPanel table, int row, string caption, Control control)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = caption }, 0, row);
            control.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Like AddW2007Row, but the control spans columns 1 to 3 of the four-column layout and a
        /// long caption is cut with an ellipsis.
        /// </summary>
        private void AddW2007WideRow(TableLayoutPanel table, int row, string caption, Control control)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = caption, AutoEllipsis = true }, 0, row);
            control.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(control, 1, row);
            table.SetColumnSpan(control, 3);
        }

        /// <summary>
        /// Two caption and control pairs in columns 0–1 and 2–3 of one row.
        /// </summary>
        private void AddW2007PairRow(TableLayoutPanel table, int row, string leftCaption, Control leftControl, string rightCaption, Control rightControl)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = leftCaption, AutoEllipsis = true }, 0, row);
            leftControl.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = rightCaption, AutoEllipsis = true }, 2, row);
            rightControl.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(rightControl, 3, row);
        }

        /// <summary>
        /// Rebuilds the club grid from active directory entries sorted by name, all unchecked; the
        /// record goes into Tag for the filter and BuildW2007Campaign. The e-mail cell shows a
        /// placeholder text when empty, or the address prefixed with "UNGÜLTIG: " when
        /// W2007IsValidEmail rejects it. Rows whose address fails that check are drawn in dark red.
        /// </summary>
        private void LoadW2007ClubGrid(DataGridView clubGrid)
        {
            if (clubGrid == null) return;
            clubGrid.Rows.Clear();
            foreach (ClubDirectoryRecord club in data.ClubDirectory.Where(x => x.Active).OrderBy(x => x.Name))
            {
                string email = W2007ClubEmail(club);
                string emailDisplay = string.IsNullOrWhiteSpace(email)
                    ? W2007Text.T("Keine E-Mail-Adresse")
                    : (W2007IsValidEmail(email) ? email : "UNGÜLTIG: " + email);
                int rowIndex = clubGrid.Rows.Add(false, club.Name, club.City, emailDisplay, club.ContactName, club.PreferredDispatch);
                clubGrid.Rows[rowIndex].Tag = club;
                if (!W2007IsValidEmail(email))
                {
                    clubGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.DarkRed;
                }
            }
        }

        /// <summary>
        /// Fills subject and both texts from the template, replacing {Wettkampf} with the
        /// competition name and {Veranstalter} with the host club; missing values become empty.
        /// Example: "Einladung {Wettkampf}" with name "Kreispokal" becomes "Einladung Kreispokal".
        /// Does nothing when template or competition is null.
        /// </summary>
        private void ApplyW2007Template(W2007InvitationTemplateRecord template, CompetitionRecord competition, TextBox subject, TextBox invitationText, TextBox mailBody)
        {
            if (template == null || competition == null) return;
            string replace(string text) => (text ?? "")
                .Replace("{Wettkampf}", competition.Name ?? "")
                .Replace("{Veranstalter}", competition.HostClub ?? "");
            subject.Text = replace(template.Subject);
            invitationText.Text = replace(template.InvitationText);
            mailBody.Text = replace(template.MailBody);
        }

        /// <summary>
        /// Modal name prompt: Enter saves, Esc cancels. Returns the trimmed text on OK and an empty
        /// string otherwise, which the caller treats as cancel.
        /// </summary>
        private string PromptW2007TemplateName(IWin32Window owner)
        {
            using (Form form = new Form())
            {
                form.Text = "Eigene Vorlage speichern";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(520, 150);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                TextBox textBox = new TextBox { Dock = DockStyle.Top, Margin = new Padding(14) };
                Panel middle = new Panel { Dock = DockStyle.Top, Height = 65, Padding = new Padding(14) };
                middle.Controls.Add(textBox);
                // Right-to-left flow puts cancel at the right and save to its left.
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Speichern", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                bottom.Controls.Add(cancel);
                bottom.Controls.Add(ok);
                form.Controls.Add(middle);
                form.Controls.Add(bottom);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK ? textBox.Text.Trim() : "";
            }
        }
    }
}
