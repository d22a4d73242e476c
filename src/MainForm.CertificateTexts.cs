/*
 * Manages the body texts printed on certificates and builds the print documents for them. Body
 * texts are kept per document kind in data.Settings: GetSavedCertificateBodyText reads them and
 * falls back to a built-in default, while the save and reset methods write them and then call
 * SaveData. Place-range rules are edited in a modal grid dialog, and ResolveCertificateBodyText
 * uses them to pick a text for a given place. BuildManualCertificatePage assembles a form for one
 * certificate whose preview and print buttons go through CreateCertificateDocument, which draws
 * one page per item. Logo paths come from ResolveCertificateLogoPath, which checks fixed logos
 * first, then a saved path, then a file beside the executable.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal grid prefilled from the rules and returns true only when the dialog ends
        /// with OK. The caller's list is changed in place, through Clear and AddRange, and only
        /// after every row passes validation. Cancel, closing the window or a failed validation
        /// leaves the list as it was.
        /// </summary>
        bool EditCertificateTextRules(IWin32Window owner, System.Collections.Generic.List<CertificateTextRule> rules)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Individuelle Urkundentexte nach Platzierungsbereich");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(920, 560);
                dialog.MinimumSize = new Size(760, 460);
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                table.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Für frei definierbare Bereiche können unterschiedliche Texte verwendet werden, z. B. 1–3, 4–10 und 11–20. Nicht erfasste Plätze verwenden den allgemeinen Urkundentext.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(51, 65, 85) }, 0, 0);
                // AllowUserToAddRows adds a trailing placeholder row, which the save handler skips
                // through IsNewRow.
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "From", HeaderText = "Von Platz", FillWeight = 24, MinimumWidth = 80 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "To", HeaderText = "Bis Platz", FillWeight = 24, MinimumWidth = 80 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Text", HeaderText = "Individueller Text", FillWeight = 152, MinimumWidth = 420 });
                // Sorting here only affects the display order. The caller's list keeps its order
                // until a successful save replaces it.
                foreach (CertificateTextRule rule in rules.OrderBy(x => x.FromPlace)) grid.Rows.Add(rule.FromPlace, rule.ToPlace, rule.Text);
                table.Controls.Add(grid, 0, 1);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                Button cancel = MakeButton("Abbrechen", null, false);
                Button save = MakeButton("Bereiche übernehmen", null, true);
                Button sample = MakeButton("Beispiel 1–3 / 4–10", null, false);
                // Replaces every row, so unsaved edits are discarded. The sample rows are kept
                // only if the user then clicks save.
                sample.Click += (s, e) => { grid.Rows.Clear(); grid.Rows.Add(1, 3, "Für die hervorragende sportliche Leistung wird diese Urkunde verliehen."); grid.Rows.Add(4, 10, "Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen."); };
                cancel.Click += (s, e) => { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                // A row whose three cells are all blank is ignored. Any other row needs two
                // positive integer places and non-empty text, otherwise a warning appears and the
                // handler returns with the dialog still open.
                save.Click += (s, e) => {
                    var parsed = new System.Collections.Generic.List<CertificateTextRule>();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.IsNewRow) continue;
                        // Convert.ToString returns an empty string for a null cell value, so Trim
                        // cannot fail on empty cells. Places added as ints by Rows.Add become
                        // their digit strings.
                        string from = Convert.ToString(row.Cells["From"].Value).Trim();
                        string to = Convert.ToString(row.Cells["To"].Value).Trim();
                        string text = Convert.ToString(row.Cells["Text"].Value).Trim();
                        if (from.Length == 0 && to.Length == 0 && text.Length == 0) continue;
                        int fromPlace, toPlace;
                        if (!int.TryParse(from, out fromPlace) || !int.TryParse(to, out toPlace) || fromPlace < 1 || toPlace < 1 || text.Length == 0) { W500Localization.ShowMessage("Jede Zeile benötigt einen gültigen Von-Platz, Bis-Platz und einen Text.", "Ungültige Bereichsangabe", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        // A reversed range is accepted and normalised, so "10" to "4" is stored as
                        // 4–10.
                        if (fromPlace > toPlace) { int h = fromPlace; fromPlace = toPlace; toPlace = h; }
                        parsed.Add(new CertificateTextRule { FromPlace = fromPlace, ToPlace = toPlace, Text = text });
                    }
                    // Sorting by FromPlace and then ToPlace lets the overlap check compare each
                    // range only with the range before it.
                    parsed = parsed.OrderBy(x => x.FromPlace).ThenBy(x => x.ToPlace).ToList();
                    // Ranges that share a bound count as overlapping. 1–3 followed by 3–5 is
                    // rejected because 3 <= 3, while 1–3 followed by 4–10 passes because 4 > 3.
                    for (int i = 1; i < parsed.Count; i++) if (parsed[i].FromPlace <= parsed[i - 1].ToPlace) { W500Localization.ShowMessage("Die Platzierungsbereiche dürfen sich nicht überschneiden.", "Überschneidung", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    rules.Clear(); rules.AddRange(parsed); dialog.DialogResult = DialogResult.OK; dialog.Close();
                };
                buttons.Controls.Add(cancel); buttons.Controls.Add(save); buttons.Controls.Add(sample);
                table.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(table);
                // The return value is the only signal to the caller that the rules list was
                // replaced.
                return W400ThemeManager.ShowDialogPrepared(dialog, owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Compares the canonical type case-insensitively against three kinds. Any other value,
        /// including "Urkunde" or null, gets the general certificate text.
        /// </summary>
        string DefaultCertificateBodyText(string canonicalType)
        {
            if (string.Equals(canonicalType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Für die erfolgreiche Teilnahme an diesem Wettkampf wird diese Bescheinigung ausgestellt.");
            if (string.Equals(canonicalType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Für die hervorragende sportliche Leistung wird diese Siegerurkunde verliehen.");
            if (string.Equals(canonicalType, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Für die hervorragende Mannschaftsleistung wird diese Urkunde verliehen.");
            return W500Localization.ProgramText("Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen.");
        }

        /// <summary>
        /// Returns the stored text for the document kind, or the built-in default when that field
        /// is null or whitespace. Because of this, a field cleared by ResetCertificateTextSettings
        /// reads back as the default.
        /// </summary>
        string GetSavedCertificateBodyText(string documentType)
        {
            // Even a read creates default settings when none exist, so later accesses to
            // data.Settings do not hit null.
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonical = W500Localization.Canonical(documentType);
            // Kinds that are not recognised share the CertificateBodyStandard field. This mirrors
            // the branch order used in the save and reset methods.
            string saved = string.Equals(canonical, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase) ? data.Settings.CertificateBodyParticipation : (string.Equals(canonical, "Siegerurkunde", StringComparison.OrdinalIgnoreCase) ? data.Settings.CertificateBodyWinner : (string.Equals(canonical, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase) ? data.Settings.CertificateBodyTeam : data.Settings.CertificateBodyStandard));
            return string.IsNullOrWhiteSpace(saved) ? DefaultCertificateBodyText(canonical) : saved;
        }

        /// <summary>
        /// In read-only mode it only shows a message. Otherwise it stores the trimmed text in the
        /// field for the kind and, when rules is not null, replaces the stored rules, then calls
        /// SaveData.
        /// </summary>
        void SaveCertificateTextSettings(string documentType, string bodyText, System.Collections.Generic.List<CertificateTextRule> rules)
        {
            if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonical = W500Localization.Canonical(documentType);
            // A null body is stored as an empty string, which GetSavedCertificateBodyText later
            // turns into the default text.
            string text = (bodyText ?? "").Trim();
            if (string.Equals(canonical, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyParticipation = text;
            else if (string.Equals(canonical, "Siegerurkunde", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyWinner = text;
            else if (string.Equals(canonical, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyTeam = text;
            else data.Settings.CertificateBodyStandard = text;
            // Each rule is copied into a new object, so later edits to the caller's rule objects
            // do not change the settings. Passing null keeps the existing rules.
            if (rules != null) data.Settings.CertificateTextRules = rules.Select(x => new CertificateTextRule { FromPlace = x.FromPlace, ToPlace = x.ToPlace, Text = x.Text }).ToList();
            SaveData();
        }

        /// <summary>
        /// Clears the stored text for the kind so that the default applies again. Range rules are
        /// cleared only when resetRules is true. The change is then saved.
        /// </summary>
        void ResetCertificateTextSettings(string documentType, bool resetRules)
        {
            if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonical = W500Localization.Canonical(documentType);
            if (string.Equals(canonical, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyParticipation = "";
            else if (string.Equals(canonical, "Siegerurkunde", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyWinner = "";
            else if (string.Equals(canonical, "Mannschaftsurkunde", StringComparison.OrdinalIgnoreCase)) data.Settings.CertificateBodyTeam = "";
            else data.Settings.CertificateBodyStandard = "";
            if (resetRules) data.Settings.CertificateTextRules = new System.Collections.Generic.List<CertificateTextRule>();
            SaveData();
        }

        /// <summary>
        /// Chooses the rule with the lowest FromPlace whose inclusive range contains the place.
        /// With rules 1–3 "A" and 4–10 "B", place 5 gives "B", and place 11 gives the fallback, or
        /// "" when the fallback is null.
        /// </summary>
        string ResolveCertificateBodyText(int place, string fallback, System.Collections.Generic.List<CertificateTextRule> rules)
        {
            if (rules != null)
            {
                CertificateTextRule rule = rules.OrderBy(x => x.FromPlace).FirstOrDefault(x => place >= x.FromPlace && place <= x.ToPlace);
                // If the matching rule's text is whitespace, the fallback is used and no other
                // matching rule is tried.
                if (rule != null && !string.IsNullOrWhiteSpace(rule.Text)) return rule.Text.Trim();
            }
            return fallback ?? "";
        }

        /// <summary>
        /// Builds the tab for a single manually entered certificate. Fields are prefilled from
        /// current when a competition is loaded, and owner is closed by the back button.
        /// </summary>
        TabPage BuildManualCertificatePage(Form owner)
        {
            TabPage tab = new TabPage("W-10-02-00 Einzelurkunde manuell");
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 14, Padding = new Padding(14) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 10 and 11 hold the image pickers and get 52 pixels. The fourteenth row, added
            // next, takes the remaining height for the multiline body text.
            for (int i = 0; i < 13; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, (i == 10 || i == 11) ? 52 : 42));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Index 0 is "Urkunde", which matches the "Urkunde" used to load the initial body text
            // below.
            ComboBox type = NewCombo(); type.Items.AddRange(new object[] { "Urkunde", "Teilnahmebescheinigung", "Siegerurkunde", "Mannschaftsurkunde" }); type.SelectedIndex = 0;
            TextBox recipient = NewText();
            TextBox club = NewText();
            club.Text = current == null ? "" : current.HostClub;
            TextBox clubLocation = NewText();
            clubLocation.Text = GetClubLocation(club.Text);
            // The club's location is overwritten only when the directory has a non-empty city, so
            // a location typed by the user survives a club name that is not listed.
            club.TextChanged += (s, e) => { string clubCity = GetClubLocation(club.Text); if (!string.IsNullOrWhiteSpace(clubCity)) clubLocation.Text = clubCity; };
            TextBox competition = NewText(); competition.Text = current == null ? "" : current.Name;
            TextBox discipline = NewText(); discipline.Text = GetCurrentCertificateDisciplineText();
            TextBox result = NewText();
            TextBox place = NewText();
            TextBox location = NewText(); location.Text = current == null ? "" : current.Location;
            TextBox date = NewText(); date.Text = current == null ? DateTime.Today.ToString("dd.MM.yyyy") : current.Date.ToString("dd.MM.yyyy");
            TextBox leftImage = NewText();
            TextBox rightImage = NewText();
            // Paths are loaded before the persistence handlers are attached, so filling the boxes
            // here does not trigger the TextChanged persistence.
            LoadCertificateLogoPaths(leftImage, rightImage);
            AttachCertificateLogoPersistence(leftImage, rightImage);
            // A director value that IsDirectorPlaceholder recognises is replaced by a prompt
            // instead of being shown as the signer.
            TextBox signer = NewText(); signer.Text = current == null ? "" : (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director);
            TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = GetSavedCertificateBodyText("Urkunde") };
            // Switching the document kind replaces the body with that kind's saved text, so
            // unsaved edits in the body are lost.
            type.SelectedIndexChanged += (s, e) => body.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text));

            AddRow(table, 0, "W-10-02-10 Dokumentart", type);
            AddRow(table, 1, "W-10-02-11 Name / Empfänger", recipient);
            AddRow(table, 2, "W-10-02-12 Veranstalter / Verein", club);
            AddRow(table, 3, "W-10-02-13 Vereinsort", clubLocation);
            AddRow(table, 4, "W-10-02-14 Wettkampf", competition);
            AddRow(table, 5, "W-10-02-15 Disziplin", discipline);
            AddRow(table, 6, "W-10-02-16 Ergebnis", result);
            AddRow(table, 7, "W-10-02-17 Platz", place);
            AddRow(table, 8, "W-10-02-18 Ort der Urkunde", location);
            AddRow(table, 9, "W-10-02-19 Datum", date);
            table.Controls.Add(NewRightLabel("W-10-02-20 Grafik links"), 0, 10);
            table.Controls.Add(BuildImagePicker(leftImage, owner, CertificateLeftLogoEditable, "W-10-02-21", true), 1, 10);
            table.Controls.Add(NewRightLabel("W-10-02-22 Grafik rechts"), 0, 11);
            table.Controls.Add(BuildImagePicker(rightImage, owner, CertificateRightLogoEditable, "W-10-02-23", false), 1, 11);
            AddRow(table, 12, "W-10-02-24 Unterzeichner", signer);
            table.Controls.Add(NewRightLabel("W-10-02-25 Urkundentext"), 0, 13);
            table.Controls.Add(body, 1, 13);

            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
            Button back = MakeButton("← Zurück", null, false);
            Button print = MakeButton("Drucken / PDF", null, true);
            Button preview = MakeButton("Vorschau", null, false);
            Button saveText = MakeButton("Text speichern", null, true);
            Button resetText = MakeButton("Standardtext wiederherstellen", null, false);
            // Each call prefixes the button caption with its number, so these calls must run only
            // once per button.
            SetCertificateNumber(back, "W-10-02-90");
            SetCertificateNumber(print, "W-10-02-83");
            SetCertificateNumber(preview, "W-10-02-82");
            SetCertificateNumber(saveText, "W-10-02-81");
            SetCertificateNumber(resetText, "W-10-02-80");
            back.Click += (s, e) => owner.Close();
            // The read-only check is repeated here so the success message is not shown after
            // SaveCertificateTextSettings refuses. Rules are passed as null, which leaves the
            // stored range rules unchanged.
            saveText.Click += (s, e) => { if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } SaveCertificateTextSettings(type.Text, body.Text, null); W500Localization.ShowMessage("Der individuelle Urkundentext wurde dauerhaft gespeichert.", "Urkundentext gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            // After the reset the body is reloaded, so it now shows the built-in default for the
            // selected kind.
            resetText.Click += (s, e) => { if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } ResetCertificateTextSettings(type.Text, false); body.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text)); W500Localization.ShowMessage("Der Standardtext wurde wiederhergestellt.", "Standardtext", MessageBoxButtons.OK, MessageBoxIcon.Information); };

            // Control values are read when a button is clicked, so each preview or print reflects
            // the current entries. BodyText is left unset, so the shared body argument is used for
            // the single page.
            Func<PrintDocument> createDocument = () => {
                var item = new CertificatePrintItem { Recipient = recipient.Text.Trim(), Club = club.Text.Trim(), ClubLocation = clubLocation.Text.Trim(), ParticipantClub = "", Competition = competition.Text.Trim(), Discipline = discipline.Text.Trim(), ValueClass = "", Result = result.Text.Trim(), Place = place.Text.Trim(), Location = location.Text.Trim(), DateText = date.Text.Trim() };
                // An empty signer is passed when the field still holds a director placeholder.
                string signerText = IsDirectorPlaceholder(signer.Text) ? "" : signer.Text.Trim();
                return CreateCertificateDocument(new System.Collections.Generic.List<CertificatePrintItem> { item }, type.Text, leftImage.Text, rightImage.Text, signerText, body.Text);
            };
            // A new document is created for each click and disposed once the preview or print call
            // returns.
            preview.Click += (s, e) => { using (PrintDocument document = createDocument()) { ShowPrintPreviewWithConfiguredPrinter(document, owner, 1100, 850); } };
            print.Click += (s, e) => { using (PrintDocument document = createDocument()) { PrintWithConfiguredPrinter(document, owner); } };
            // With RightToLeft flow, print is placed rightmost. The flow break after resetText
            // moves back onto the next line.
            flow.Controls.Add(print); flow.Controls.Add(preview); flow.Controls.Add(saveText); flow.Controls.Add(resetText); flow.SetFlowBreak(resetText, true); flow.Controls.Add(back);
            scroll.Controls.Add(table);
            scroll.Controls.Add(flow);
            W5209ResponsiveLayout.BindWrappedFlowHeight(flow, 70);
            tab.Controls.Add(scroll);
            return tab;
        }

        /// <summary>
        /// Places two label and control pairs in columns 0–1 and 2–3 of one row.
        /// </summary>
        void AddRowFourColumns(TableLayoutPanel table, int row, string leftLabel, Control leftControl, string rightLabel, Control rightControl)
        {
            table.Controls.Add(NewRightLabel(leftLabel), 0, row);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(NewRightLabel(rightLabel), 2, row);
            table.Controls.Add(rightControl, 3, row);
        }

        /// <summary>
        /// Same layout as AddRowFourColumns, but with support-id labels, and it also registers
        /// field help and a support id for both controls.
        /// </summary>
        void AddCompactPairRow(TableLayoutPanel table, int row, string leftSupportId, string leftLabel, Control leftControl, string rightSupportId, string rightLabel, Control rightControl)
        {
            table.Controls.Add(NewRightLabel(leftSupportId, leftLabel), 0, row);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(NewRightLabel(rightSupportId, rightLabel), 2, row);
            table.Controls.Add(rightControl, 3, row);
            SetFieldHelp(leftControl, leftLabel); SetSupportId(leftControl, leftSupportId, leftLabel);
            SetFieldHelp(rightControl, rightLabel); SetSupportId(rightControl, rightSupportId, rightLabel);
        }

        /// <summary>
        /// The control spans columns 1 to 3, so the row needs a four-column table.
        /// </summary>
        void AddCompactWideRow(TableLayoutPanel table, int row, string supportId, string label, Control control)
        {
            table.Controls.Add(NewRightLabel(supportId, label), 0, row);
            table.Controls.Add(control, 1, row);
            table.SetColumnSpan(control, 3);
            SetFieldHelp(control, label); SetSupportId(control, supportId, label);
        }

        /// <summary>
        /// For example, "Vorschau" with "W-10-02-82" becomes "W-10-02-82 Vorschau". AccessibleName
        /// gets the same value without a trailing space when the caption is empty, and any existing
        /// Tag is replaced by the marker string.
        /// </summary>
        void SetCertificateNumber(Control control, string number)
        {
            if (control != null && !string.IsNullOrWhiteSpace(number)) { string current = control.Text ?? string.Empty; control.Text = number + " " + current; control.AccessibleName = number + (string.IsNullOrWhiteSpace(current) ? string.Empty : " " + current); control.Tag = "W5210-TwoLineNumber"; }
        }

        /// <summary>
        /// Returns the city of the first directory entry whose trimmed name matches
        /// case-insensitively. The result is "" for an empty name, a missing directory, no match or
        /// a blank city.
        /// </summary>
        string GetClubLocation(string clubName)
        {
            string name = (clubName ?? "").Trim();
            if (name.Length == 0) return "";
            if (data != null && data.ClubDirectory != null)
            {
                var found = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    string city = (found.City ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(city)) return city;
                }
            }
            return "";
        }

        /// <summary>
        /// Joins code and name with an en dash when both exist, so "A1" and "Beispiel" give "A1 –
        /// Beispiel". Otherwise it returns whichever one is non-empty.
        /// </summary>
        string GetCurrentCertificateDisciplineText()
        {
            if (current == null) return "";
            string code = (current.DisciplineCode ?? "").Trim();
            string name = (current.DisciplineName ?? "").Trim();
            if (code.Length > 0 && name.Length > 0) return code + " – " + name;
            if (code.Length > 0) return code;
            return name;
        }

        /// <summary>
        /// Null items give an empty list, and null entries are dropped. The document name gets " –
        /// Serienausgabe" for several items, " – " plus the recipient for one item, and nothing
        /// extra for none. Pages are portrait with 35 hundredths of an inch margin on each side.
        /// </summary>
        PrintDocument CreateCertificateDocument(System.Collections.Generic.List<CertificatePrintItem> items, string documentType, string leftPath, string rightPath, string signer, string body)
        {
            var printableItems = items == null ? new System.Collections.Generic.List<CertificatePrintItem>() : items.Where(x => x != null).ToList();
            int pageIndex = 0;
            PrintDocument document = new PrintDocument { DocumentName = documentType + (printableItems.Count > 1 ? " – Serienausgabe" : printableItems.Count == 1 ? " – " + printableItems[0].Recipient : ""), DefaultPageSettings = { Landscape = false, Margins = new Margins(35, 35, 35, 35) } };
            // Resetting the index on BeginPrint lets the same document be rendered again from its
            // first item, for example when printing after a preview.
            document.BeginPrint += (s, e) => pageIndex = 0;
            document.PrintPage += (sender, e) => {
                // With no items, the first PrintPage call draws nothing and ends the job.
                if (pageIndex >= printableItems.Count) { e.HasMorePages = false; return; }
                W6320DemoOutput.DrawWatermark(e.Graphics, e.MarginBounds);
                var item = printableItems[pageIndex];
                // An item's own body text takes precedence over the shared body passed in.
                string itemBody = string.IsNullOrWhiteSpace(item.BodyText) ? body : item.BodyText;
                DrawCertificatePage(e.Graphics, e.MarginBounds, documentType, item.Recipient, item.Club, item.ClubLocation, item.ParticipantClub, item.Competition, item.Discipline, item.Result, item.Place, item.Location, item.DateText, leftPath, rightPath, signer, itemBody, item.ValueClass);
                pageIndex++;
                // With three items, pages use indices 0, 1 and 2. After the third page pageIndex
                // is 3, so HasMorePages becomes false.
                e.HasMorePages = pageIndex < printableItems.Count;
            };
            return document;
        }

        string GetBundledLogoPath(string fileName)
        {
            // A null file name yields the base directory itself.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName ?? "");
        }

        string ResolveCertificateLogoPath(string savedPath, string fallbackFileName, bool leftLogo)
        {
            // When fixed logos are active, both sides use the activation's logo. For the right
            // side only, HasSignedLogo is enough to do the same.
            if (W6320Activation.HasLicenseFixedLogos || (!leftLogo && W6320Activation.HasSignedLogo)) return W6320Activation.SignedLogoFileOr(leftLogo, fallbackFileName);
            if (W1703LogoImages.IsLicensePath(fallbackFileName)) return fallbackFileName;
            string saved = (savedPath ?? "").Trim();
            // A saved path is used only if the file still exists. Otherwise the bundled file
            // beside the executable is tried, and "" is returned when that is missing too.
            if (saved.Length > 0 && System.IO.File.Exists(saved)) return saved;
            string bundled = GetBundledLogoPath(fallbackFileName);
            return System.IO.File.Exists(bundled) ? bundled : "";
        }

        /// <summary>
        /// Saved paths are considered only for sides marked editable. Paths recognised by
        /// IsLicensePath are shown as a fixed label instead of the path, and non-editable boxes are
        /// made read-only.
        /// </summary>
        void LoadCertificateLogoPaths(TextBox leftImage, TextBox rightImage)
        {
            if (leftImage == null || rightImage == null) return;
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string rightFallback = RightLogoFile;
            string savedLeft = CertificateLeftLogoEditable ? data.Settings.CertificateLeftLogoPath : "";
            string savedRight = CertificateRightLogoEditable ? data.Settings.CertificateRightLogoPath : "";
            string leftPath = ResolveCertificateLogoPath(savedLeft, LeftLogoFile, true);
            string rightPath = ResolveCertificateLogoPath(savedRight, rightFallback, false);
            leftImage.Text = W1703LogoImages.IsLicensePath(leftPath) ? W500Localization.ProgramText("Fest hinterlegt") : leftPath;
            rightImage.Text = W1703LogoImages.IsLicensePath(rightPath) ? W500Localization.ProgramText("Fest hinterlegt") : rightPath;
            leftImage.ReadOnly = !CertificateLeftLogoEditable;
            rightImage.ReadOnly = !CertificateRightLogoEditable;
        }

        /// <summary>
        /// Persistence handlers are attached only for editable sides, and every text change,
        /// including each keystroke, calls PersistCertificateLogoSelection.
        /// </summary>
        void AttachCertificateLogoPersistence(TextBox leftImage, TextBox rightImage)
        {
            if (leftImage == null || rightImage == null) return;
            if (CertificateLeftLogoEditable) leftImage.TextChanged += (s, e) => PersistCertificateLogoSelection(leftImage, true);
            if (CertificateRightLogoEditable) rightImage.TextChanged += (s, e) => PersistCertificateLogoSelection(rightImage, false);
        }
    }
}
