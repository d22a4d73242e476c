/*
 * Builds two modal dialogs for the main form: one edits the communication and output settings, and
 * one is a help center that links the installed documents for the current document language. It
 * also tracks whether the participant entry fields differ from a snapshot. The snapshot is taken
 * after each load or reset, and the user is asked to save or discard before another action
 * continues. Section navigation either scrolls the main workspace at once or stores the target in
 * pending fields, which ActivatePendingW1805Workspace uses once the form is visible. The hub
 * methods pass captions and handlers to ShowW1805Hub.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Settings are loaded from dataDirectory each time the dialog opens. The loaded object
        /// changes only through the Save path; Back closes the dialog without writing anything.
        /// </summary>
        private void ShowW2007CommunicationSettings()
        {
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            using (Form form = new Form())
            {
                form.Text = "9.7 " + W2007Text.T("E-Mail- und Ausgabeeinstellungen");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1000, 390);
                form.MinimumSize = new Size(860, 350);

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.AutoScroll = true;
                layout.Padding = new Padding(16);
                // Uses a 4-column grid of two label/input pairs, with fixed label widths of 190
                // and 240 and the inputs sharing the rest 50/50. The rows are three fixed 52px
                // input rows, a percent row that takes the spare height for the info text, and a
                // 64px button row. Because the grow style is FixedSize, the cells used below must
                // stay inside these 5 rows and 4 columns.
                layout.ColumnCount = 4;
                layout.RowCount = 5;
                layout.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                for (int row = 0; row < 3; row++)
                {
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
                }
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));

                CheckBox enabled = new CheckBox();
                enabled.Checked = settings.Enabled;
                enabled.Dock = DockStyle.Fill;
                enabled.Text = "Bereich 8.0 aktiv";

                ComboBox defaultMode = new ComboBox();
                defaultMode.Dock = DockStyle.Fill;
                defaultMode.DropDownStyle = ComboBoxStyle.DropDownList;
                defaultMode.Items.AddRange(new object[] { "E-Mail-Programm", "PDF" });
                // If the stored mode is not one of the two items, the list shows no selection. On
                // save, Convert.ToString of a null item then stores "".
                defaultMode.SelectedItem = settings.DefaultOutputMode;

                TextBox internalRecipients = new TextBox();
                internalRecipients.Dock = DockStyle.Fill;
                internalRecipients.Text = settings.InternalRecipients;

                NumericUpDown retention = new NumericUpDown();
                retention.Dock = DockStyle.Left;
                retention.Width = 140;
                retention.Minimum = 0;
                retention.Maximum = 3650;
                // NumericUpDown.Value throws outside Minimum..Maximum, so the stored value is
                // clamped first. For example, 5000 shows as 3650 and -3 shows as 0, and saving
                // then writes the clamped number.
                retention.Value = Math.Min(3650, Math.Max(0, settings.RetentionDays));

                Label infoLabel = new Label();
                infoLabel.Dock = DockStyle.Fill;
                infoLabel.AutoSize = false;
                infoLabel.TextAlign = ContentAlignment.MiddleLeft;
                infoLabel.Text = "W baut keine Internetverbindung auf und versendet nichts automatisch. E-Mail-Ausgaben werden als Entwurf an Ihr Standard-Mailprogramm übergeben; dort prüfen und senden Sie selbst.";

                AddW2007PairRow(layout, 0, "Funktionsschalter", enabled, "Standard-Ausgabe", defaultMode);
                AddW2007WideRow(layout, 1, "Interne Empfänger", internalRecipients);
                // A blank caption and an empty label fill the second pair of row 2, so the same
                // pair-row helper works for a row with only one input.
                AddW2007PairRow(layout, 2, "Aufbewahrung in Tagen (0 = unbegrenzt)", retention, "", new Label());
                // The info text spans all four columns in the percent-sized row, so it gets
                // whatever height the form has to spare.
                layout.Controls.Add(infoLabel, 0, 3);
                layout.SetColumnSpan(infoLabel, 4);

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
                buttonPanel.Dock = DockStyle.Fill;
                // RightToLeft flow puts the first added control (Back) at the right edge, with
                // Save to its left.
                buttonPanel.FlowDirection = FlowDirection.RightToLeft;

                // Save is created without a handler because its handler needs apply and form,
                // which are defined below.
                Button saveButton = MakeButton(W2007Text.T("Speichern"), null, true);
                Button backButton = MakeButton("← " + W2007Text.T("Zurück"), (sender, args) => form.Close(), false);

                // Copies the control values into the loaded settings object. Recipients are
                // trimmed, and the int cast cannot overflow because the spinner is limited to
                // 0..3650.
                Action apply = () =>
                {
                    settings.Enabled = enabled.Checked;
                    settings.DefaultOutputMode = Convert.ToString(defaultMode.SelectedItem);
                    settings.InternalRecipients = internalRecipients.Text.Trim();
                    settings.RetentionDays = (int)retention.Value;
                };
                // Runs in order: apply, persist, confirm, close. If apply or Save throws, the
                // message is shown and the dialog stays open for another try, but the settings
                // object may already hold the applied values.
                saveButton.Click += (sender, args) =>
                {
                    try
                    {
                        apply();
                        W2007CommunicationStorage.Save(dataDirectory, settings);
                        W500Localization.ShowMessage("Einstellungen wurden gespeichert.");
                        form.Close();
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage(ex.Message, "Einstellungen", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                };

                buttonPanel.Controls.Add(backButton);
                buttonPanel.Controls.Add(saveButton);
                layout.Controls.Add(buttonPanel, 0, 4);
                layout.SetColumnSpan(buttonPanel, 4);
                form.Controls.Add(layout);
                // The form is shown modally with this window as owner, and the using block
                // disposes it once the dialog returns.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        private void ShowHelpCenter()
        {
            using (Form form = new Form())
            {
                // The language is normalized once. The folder button's handler captures it, so
                // every link in the dialog uses the same language.
                string selectedLanguage = NormalizeDocumentLanguage(W500Localization.CurrentDocumentSuffix);
                int shortPages;
                // All five document roles are resolved once, before the dialog is built. Each role
                // gives a path, or "" with 0 pages, and the page count decides the card text.
                string shortPath = ExternalDocumentPath(selectedLanguage, "KURZ", out shortPages);
                int standardPages;
                string standardPath = ExternalDocumentPath(selectedLanguage, "STANDARD", out standardPages);
                int completePages;
                string completePath = ExternalDocumentPath(selectedLanguage, "KOMPLETT", out completePages);
                int flyerPages;
                string flyerPath = ExternalDocumentPath(selectedLanguage, "FLYER", out flyerPages);
                int comboPages;
                string comboPath = ExternalDocumentPath(selectedLanguage, "COMBO", out comboPages);
                // This flag is separate from the per-document page counts. It only chooses the
                // header's revision text and enables the folder button.
                bool documentsInstalled = WV2Documents.Installed;

                form.Text = W6400Text.T("HelpCenterForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimizeBox = false;
                form.MaximizeBox = true;
                form.ClientSize = new Size(1080, 780);
                form.MinimumSize = new Size(920, 650);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                W2101HelpStack root = new W2101HelpStack();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(20);
                W5209ResponsiveLayout.PreserveReadableLayout(root);
                W5209ResponsiveLayout.SuppressOuterFormScroll(form);

                // The header has two lines: the title, then the internal version, the document
                // language name, and either the document revision or the no-documents text.
                string headerText = W6400Text.T("HelpCenterTitle") + "\n"
                    + W6400Text.T("LabelInternalVersion") + ": A00004  ·  "
                    + W6400Text.T("HelpDocumentLanguage") + ": " + W500Localization.CurrentLanguageName + "  ·  "
                    + (documentsInstalled
                        ? W6400Text.T("DocumentRevision") + ": " + W400Edition.VersionText
                        : W6400Text.T("HelpNoDocuments"));
                Label header = new Label();
                header.Text = headerText;
                header.AutoEllipsis = false;
                header.Font = new Font("Segoe UI", 14.5f, FontStyle.Bold);
                header.ForeColor = Color.FromArgb(11, 78, 162);
                header.TextAlign = ContentAlignment.MiddleLeft;
                header.Tag = "NO_LOCALIZE";
                SetW6400Help(header, "HelpCenterStatus");
                root.Controls.Add(header);

                // The three manuals get no share buttons and show a folder hint instead. The flyer
                // and combo cards allow sharing, and only the combo card uses the combo-specific
                // share captions. A role with no path produces disabled buttons and the
                // missing-document text.
                root.Controls.Add(MakeDocumentCard("W-11-02-00 Kurzhandbuch", DocumentDescription(shortPages, W6400Text.T("HelpShortManual")), shortPath, "W-11-02-80 Öffnen", false, false));
                root.Controls.Add(MakeDocumentCard("W-11-01-20 Standardhandbuch", DocumentDescription(standardPages, W6400Text.T("HelpStandardManual")), standardPath, "W-11-01-80 Öffnen", false, false));
                root.Controls.Add(MakeDocumentCard("W-11-03-00 Kompletthandbuch", DocumentDescription(completePages, W6400Text.T("HelpCompleteManual")), completePath, "W-11-03-80 Öffnen", false, false));
                root.Controls.Add(MakeDocumentCard("W-11-04-00 Aktueller W-Flyer", DocumentDescription(flyerPages, W6400Text.T("HelpFlyer")), flyerPath, "W-11-04-80 Öffnen", true, false));
                root.Controls.Add(MakeDocumentCard(W6400Text.T("HelpComboTitle"), DocumentDescription(comboPages, W6400Text.T("HelpComboDescription")), comboPath, W6400Text.T("HelpComboOpen"), true, true));

                FlowLayoutPanel actions = new FlowLayoutPanel();
                actions.FlowDirection = FlowDirection.LeftToRight;
                actions.WrapContents = true;

                // The folder button is the only action here that depends on installed documents.
                // The other action buttons stay enabled.
                Button folderButton = MakeHelpActionButton("W-11-05-00 Dokumentordner öffnen");
                folderButton.Click += (sender, args) => OpenExternalDocumentFolder(selectedLanguage);
                folderButton.Enabled = documentsInstalled;
                Button fieldHelpButton = MakeHelpActionButton("W-11-06-00 Feldkennungen und Feldhilfe");
                fieldHelpButton.Click += (sender, args) => ShowFieldHelpOverview();
                Button historyButton = MakeHelpActionButton("W-11-07-00 " + W2510History.MenuText);
                historyButton.Click += (sender, args) => ShowProgramHistory();
                Button glossaryButton = MakeHelpActionButton(W6400Text.T("OpenGlossary"));
                glossaryButton.Tag = "NO_LOCALIZE";
                glossaryButton.Click += (sender, args) => ShowW6400Glossary();
                Button backButton = MakeHelpActionButton("← Zurück");
                backButton.Click += (sender, args) => form.Close();

                // These widths replace the 220px default set by MakeHelpActionButton.
                folderButton.Width = 190;
                fieldHelpButton.Width = 200;
                historyButton.Width = 175;
                glossaryButton.Width = 205;
                backButton.Width = 130;
                SetW6400Help(folderButton, "TipDocumentFolder");
                SetW6400Help(fieldHelpButton, "TipFieldHelp");
                SetW6400Help(historyButton, "TipProgramHistory");
                SetW6400Help(glossaryButton, "TipGlossary");

                Button crestButton = MakeHelpActionButton("Wappen-Info");
                crestButton.Click += (sender, args) => W2530CrestInfo.Show(form);

                // Add order sets the left-to-right order: the crest button comes first and Back
                // last.
                actions.Controls.Add(crestButton);
                actions.Controls.Add(folderButton);
                actions.Controls.Add(fieldHelpButton);
                actions.Controls.Add(historyButton);
                actions.Controls.Add(glossaryButton);
                actions.Controls.Add(backButton);
                root.Controls.Add(actions);
                form.Controls.Add(root);

                // Localization runs before theming, and a layout pass runs before showing. A
                // second pass runs on Shown, after the form has reached its displayed size.
                W500Localization.Apply(form);
                W400ThemeManager.ApplyNow(form);
                root.PerformLayout();
                form.Shown += (sender, args) => root.PerformLayout();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Looks up the document in WV2Documents first and falls back to W6328DocumentUpdater; the
        /// first lookup that succeeds wins. If neither succeeds, pages is set back to 0, because
        /// the failed calls may have written to it, and "" is returned.
        /// </summary>
        private static string ExternalDocumentPath(string languageCode, string role, out int pages)
        {
            string path;
            if (WV2Documents.TryGet(languageCode, role, out path, out pages))
            {
                return path;
            }
            if (W6328DocumentUpdater.TryGetDocumentPath(languageCode, role, out path, out pages))
            {
                return path;
            }
            pages = 0;
            return "";
        }

        /// <summary>
        /// A page count of 0 or less means the document is missing, even if a path exists. For
        /// example, 12 pages gives "12 " + the translated "Pages" + " - " + the description.
        /// </summary>
        private static string DocumentDescription(int pages, string installedDescription)
        {
            if (pages <= 0)
            {
                return W6400Text.T("HelpDocumentMissing");
            }
            return pages.ToString() + " " + W6400Text.T("Pages") + " - " + installedDescription;
        }

        /// <summary>
        /// Builds one card with a title, a description and an action row. The Open button is
        /// enabled only for a non-blank path, and the description also serves as its tooltip and
        /// accessible description. With allowShare, WhatsApp and e-mail buttons are added for the
        /// same path; otherwise an italic folder hint is shown. The combo flag only changes the
        /// share captions.
        /// </summary>
        private Control MakeDocumentCard(string titleText, string description, string filePath, string openText, bool allowShare, bool combo = false)
        {
            W2101HelpCard card = new W2101HelpCard();
            card.Padding = new Padding(12);
            card.Margin = new Padding(0, 6, 0, 6);
            card.BorderStyle = BorderStyle.FixedSingle;

            Label title = new Label();
            title.Text = W500Localization.ProgramText(titleText);
            title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(16, 109, 89);
            title.AutoEllipsis = false;
            title.Tag = "NO_LOCALIZE";

            Label descriptionLabel = new Label();
            descriptionLabel.Text = description;
            descriptionLabel.Font = new Font("Segoe UI", 11f);
            descriptionLabel.AutoEllipsis = false;
            descriptionLabel.Tag = "NO_LOCALIZE";

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.WrapContents = true;
            actions.Margin = new Padding(0, 8, 0, 0);

            Button openButton = MakeHelpActionButton(openText);
            // The handler captures filePath. With a blank path the button is disabled below, so
            // the handler cannot run.
            openButton.Click += (sender, args) => OpenExternalDocument(filePath);
            openButton.Enabled = !string.IsNullOrWhiteSpace(filePath);
            openButton.AccessibleDescription = description;
            fieldToolTip.SetToolTip(openButton, description);
            actions.Controls.Add(openButton);

            if (allowShare)
            {
                // The share buttons follow the same blank-path rule as Open, so all three are
                // enabled or disabled together.
                Button whatsAppButton = MakeHelpActionButton(combo ? W6400Text.T("HelpComboWhatsApp") : "W-11-04-81 WhatsApp");
                whatsAppButton.Click += (sender, args) => ShareExternalFlyerViaWhatsApp(filePath);
                Button emailButton = MakeHelpActionButton(combo ? W6400Text.T("HelpComboEmail") : "W-11-04-82 E-Mail");
                emailButton.Click += (sender, args) => ShareExternalFlyerViaEmail(filePath);
                whatsAppButton.Enabled = !string.IsNullOrWhiteSpace(filePath);
                emailButton.Enabled = !string.IsNullOrWhiteSpace(filePath);
                SetW6400Help(whatsAppButton, "TipManualShare");
                SetW6400Help(emailButton, "TipManualShare");
                actions.Controls.Add(whatsAppButton);
                actions.Controls.Add(emailButton);
            }
            else
            {
                Label folderHint = new Label();
                folderHint.Text = W500Localization.ProgramText("PDF im Dokumentordner");
                folderHint.Font = new Font("Segoe UI", 10.5f, FontStyle.Italic);
                folderHint.AutoEllipsis = false;
                folderHint.Tag = "NO_LOCALIZE";
                folderHint.Margin = new Padding(8);
                folderHint.AccessibleDescription = description;
                fieldToolTip.SetToolTip(folderHint, description);
                actions.Controls.Add(folderHint);
            }

            card.Controls.Add(title);
            card.Controls.Add(descriptionLabel);
            card.Controls.Add(actions);
            return card;
        }

        /// <summary>
        /// Creates the shared help button. Its text is translated here through ProgramText and then
        /// tagged NO_LOCALIZE. AutoSize is off with a fixed 220x44 size, so callers set Width
        /// themselves when they need another size.
        /// </summary>
        private Button MakeHelpActionButton(string text)
        {
            Button button = new Button();
            button.Text = W500Localization.ProgramText(text);
            button.Tag = "NO_LOCALIZE";
            button.AutoSize = false;
            button.Width = 220;
            button.Height = 44;
            button.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            button.Padding = new Padding(10, 6, 10, 6);
            button.Margin = new Padding(4);
            button.AutoEllipsis = false;
            button.UseCompatibleTextRendering = false;
            button.UseVisualStyleBackColor = true;
            return button;
        }

        /// <summary>
        /// Measures the control's text, word-wrapped to the given width minus the horizontal
        /// padding; the padding is floored at 1 so the width is never zero or negative. It returns
        /// a width capped at the given width and a height of text plus vertical padding plus 4px.
        /// For example, width 220 with 10px side padding wraps the text at 200px.
        /// </summary>
        private static Size MeasureHelpText(Control control, int width)
        {
            using (Graphics graphics = control.CreateGraphics())
            {
                Size measured = TextRenderer.MeasureText(
                    graphics,
                    control.Text ?? "",
                    control.Font,
                    new Size(Math.Max(1, width - control.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                return new Size(
                    Math.Min(width, measured.Width + control.Padding.Horizontal),
                    measured.Height + control.Padding.Vertical + 4);
            }
        }

        /// <summary>
        /// Repeats the FlowLayoutPanel wrapping in code to find the height the panel needs at a
        /// given width. With arrange false it only measures; with arrange true it also sizes each
        /// child.
        /// </summary>
        private static int ArrangeHelpActions(FlowLayoutPanel actions, int width, bool arrange)
        {
            int lineWidth = 0;
            int lineHeight = 0;
            int totalHeight = actions.Padding.Vertical;
            int innerWidth = Math.Max(1, width - actions.Padding.Horizontal);
            foreach (Control child in actions.Controls)
            {
                // The natural width is measured at 32767 as an unbounded width, plus 12px. It is
                // then held between the child's MinimumSize.Width and the room left on a line, and
                // the height is measured again at that chosen width, with 8px extra for buttons.
                int maxWidth = Math.Max(1, innerWidth - child.Margin.Horizontal);
                Size natural = MeasureHelpText(child, 32767);
                int childWidth = Math.Min(maxWidth, Math.Max(child.MinimumSize.Width, natural.Width + 12));
                Size measured = MeasureHelpText(child, childWidth);
                int childHeight = Math.Max(child.MinimumSize.Height, measured.Height + (child is Button ? 8 : 0));
                if (arrange)
                {
                    child.Size = new Size(childWidth, childHeight);
                }
                int outerWidth = childWidth + child.Margin.Horizontal;
                int outerHeight = childHeight + child.Margin.Vertical;
                // A line breaks only if it already holds a child, so a child wider than the panel
                // still takes a line of its own.
                if (lineWidth > 0 && lineWidth + outerWidth > innerWidth)
                {
                    totalHeight += lineHeight;
                    lineWidth = 0;
                    lineHeight = 0;
                }
                lineWidth += outerWidth;
                lineHeight = Math.Max(lineHeight, outerHeight);
            }
            // The loop adds a line's height only when that line breaks, so the last line is added
            // here. For example, an inner width of 400 with three children 150px wide and 50px
            // tall puts two on the first line (300); the third would make 450, so it wraps, giving
            // padding + 50 + 50.
            return totalHeight + lineHeight;
        }

        /// <summary>
        /// Joins every participant entry value into one string used only for equality checks. Texts
        /// are trimmed, top-level fields are separated by '|' and series inputs by ';', booleans
        /// print as True/False, and decimals use the invariant culture. The hidden participant
        /// fields and the selected id are included too. The result is "" only when txtStartNumber
        /// is null.
        /// </summary>
        private string W1805ParticipantFingerprint()
        {
            if (txtStartNumber == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            builder.Append((txtStartNumber.Text ?? "").Trim()).Append('|');
            builder.Append((txtFirstName.Text ?? "").Trim()).Append('|');
            builder.Append((txtLastName.Text ?? "").Trim()).Append('|');
            builder.Append((cmbParticipantClub.Text ?? "").Trim()).Append('|');
            foreach (TextBox input in seriesValueInputs)
            {
                builder.Append((input.Text ?? "").Trim()).Append(';');
            }
            // Controls after the start-number check may still be null; they add False or "" so the
            // string keeps its layout.
            builder.Append('|').Append(chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked);
            builder.Append('|').Append(numCorrectedTotal == null ? "" : numCorrectedTotal.Value.ToString(CultureInfo.InvariantCulture));
            builder.Append('|').Append(txtTotalCorrectionReason == null ? "" : (txtTotalCorrectionReason.Text ?? "").Trim());
            builder.Append('|').Append(chkTieDistanceEntered != null && chkTieDistanceEntered.Checked);
            builder.Append('|').Append(numTieDistance == null ? "" : numTieDistance.Value.ToString(CultureInfo.InvariantCulture));
            builder.Append('|').Append(numManualPriority == null ? "" : numManualPriority.Value.ToString(CultureInfo.InvariantCulture));
            builder.Append('|').Append(txtParticipantNote == null ? "" : (txtParticipantNote.Text ?? "").Trim());
            builder.Append('|').Append(participantBirthDate ?? "");
            builder.Append('|').Append(participantGender ?? "");
            builder.Append('|').Append(participantValueClass ?? "");
            builder.Append('|').Append(participantExecution ?? "");
            builder.Append('|').Append(participantSight ?? "");
            builder.Append('|').Append(participantTeam ?? "");
            builder.Append('|').Append(selectedParticipantId ?? "");
            return builder.ToString();
        }

        /// <summary>
        /// Stores the current fingerprint as the baseline that later checks count as unchanged.
        /// </summary>
        private void W1805MarkParticipantDraftClean()
        {
            w1805ParticipantSnapshot = W1805ParticipantFingerprint();
        }

        /// <summary>
        /// Compares the strings ordinally, with a null snapshot treated as "". Once txtStartNumber
        /// exists, the fingerprint always contains '|' separators, so fields count as a draft until
        /// the first snapshot is taken.
        /// </summary>
        private bool W1805HasParticipantDraft()
        {
            if (txtStartNumber != null)
            {
                return !string.Equals(w1805ParticipantSnapshot ?? "", W1805ParticipantFingerprint(), StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the caller may go on with nextAction. There is no prompt in read-only
        /// mode, while controls are being loaded, or when nothing changed. Cancel is the default
        /// button and stops the action. No reloads the stored values. Yes, or any other result,
        /// adds or updates depending on whether a participant is selected.
        /// </summary>
        private bool W1805ConfirmParticipantDraft(string nextAction)
        {
            if (readOnlyMode || isLoadingControls || !W1805HasParticipantDraft())
            {
                return true;
            }
            DialogResult answer = W500Localization.ShowMessage(
                "In W-03 stehen noch nicht übernommene Angaben.\n\nJa: Angaben jetzt speichern\nNein: Angaben verwerfen\nAbbrechen: " + nextAction + " nicht ausführen",
                "W-03 Eingaben noch nicht übernommen",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button3);
            switch (answer)
            {
                case DialogResult.Cancel:
                    return false;
                case DialogResult.No:
                    W1805ReloadParticipantDraft();
                    return true;
                default:
                    // With no selected id the fields count as a new participant; otherwise the
                    // selected one is updated.
                    if (string.IsNullOrWhiteSpace(selectedParticipantId))
                    {
                        AddParticipant();
                    }
                    else
                    {
                        UpdateParticipant();
                    }
                    // Counts as handled only if the fields match the snapshot after the save call.
                    // If they still differ, the caller does not go on.
                    return !W1805HasParticipantDraft();
            }
        }

        /// <summary>
        /// Restores the fields from the stored participant whose Id matches selectedParticipantId,
        /// or clears them when there is no current data or no match. Either way the result becomes
        /// the new baseline.
        /// </summary>
        private void W1805ReloadParticipantDraft()
        {
            ParticipantResult participant = current == null || current.Participants == null
                ? null
                : current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);
            if (participant == null)
            {
                ClearParticipantFields();
            }
            else
            {
                W1805LoadParticipantToFields(participant);
            }
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// A null participant returns early without touching the fields or the snapshot.
        /// isLoadingControls is raised while the fields are filled and then restored to its earlier
        /// value in finally, so a load nested inside another load does not clear the outer flag.
        /// The snapshot is taken after the flag is restored.
        /// </summary>
        private void W1805LoadParticipantToFields(ParticipantResult p)
        {
            if (p == null)
            {
                return;
            }
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                selectedParticipantId = p.Id;
                txtStartNumber.Text = p.StartNumber;
                txtFirstName.Text = p.FirstName;
                txtLastName.Text = p.LastName;
                cmbParticipantClub.Text = p.Club;
                SetSeriesValueInputs(p.SeriesValues);
                chkUseCorrectedTotal.Checked = p.HasTotalCorrection;
                // Shows CorrectedTotal when a correction exists and CalculatedTotal otherwise. The
                // value is clamped to the spinner's range because out-of-range values throw.
                numCorrectedTotal.Value = Clamp(p.HasTotalCorrection ? p.CorrectedTotal : p.CalculatedTotal, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
                txtTotalCorrectionReason.Text = p.TotalCorrectionReason ?? "";
                UpdateTotalCorrectionUi();
                UpdateTotalDisplay();
                numTieDistance.Value = Clamp(p.TieDistanceMm, numTieDistance.Minimum, numTieDistance.Maximum);
                chkTieDistanceEntered.Checked = p.TieDistanceEntered;
                numManualPriority.Value = Clamp((decimal)p.ManualPriority, numManualPriority.Minimum, numManualPriority.Maximum);
                txtParticipantNote.Text = p.Note ?? "";
                participantBirthDate = p.BirthDate ?? "";
                participantGender = p.Gender ?? "";
                // A blank value class is loaded as "Offene Wertung", so the baseline fingerprint
                // holds that text rather than "". The other hidden fields turn null into "".
                participantValueClass = string.IsNullOrWhiteSpace(p.ValueClass) ? "Offene Wertung" : p.ValueClass;
                participantExecution = p.Execution ?? "";
                participantSight = p.Sight ?? "";
                participantTeam = p.Team ?? "";
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Moves to a workspace section. If the form is fully transparent, or a visible modal
        /// dialog owned by this form or by its owner is open, the target and status are stored as
        /// pending and the last such dialog is closed. Otherwise the workspace scrolls at once.
        /// ActivatePendingW1805Workspace uses the pending target later.
        /// </summary>
        private void W1805GoTo(Control control, string status)
        {
            if (control == null || mainLayout == null)
            {
                return;
            }
            // LastOrDefault takes the last match in Application.OpenForms, and only that one
            // dialog is closed.
            Form openDialog = Application.OpenForms.Cast<Form>().LastOrDefault(form =>
                form != this
                && form != Owner
                && form.Visible
                && form.Modal
                && (form.Owner == this || (Owner != null && form.Owner == Owner)));
            if (Opacity <= 0d || openDialog != null)
            {
                w1805PendingWorkspaceTarget = control;
                w1805PendingWorkspaceStatus = status;
                if (openDialog != null)
                {
                    openDialog.Close();
                }
            }
            else
            {
                ScrollW1805WorkspaceTo(control, status);
            }
        }

        /// <summary>
        /// Ignores null or disposed targets. With a viewport, it scrolls the target into view and
        /// then sets the vertical position to the target's top plus the layout's top margin,
        /// floored at 0, so the section sits at the top. Without a viewport it scrolls mainLayout.
        /// Then it focuses the target and shows the status.
        /// </summary>
        private void ScrollW1805WorkspaceTo(Control target, string status)
        {
            if (target == null || target.IsDisposed)
            {
                return;
            }
            if (mainViewport != null)
            {
                mainViewport.ScrollControlIntoView(target);
                mainViewport.AutoScrollPosition = new Point(0, Math.Max(0, target.Top + mainLayout.Margin.Top));
            }
            else
            {
                mainLayout.ScrollControlIntoView(target);
            }
            target.Focus();
            UpdateStatus(status);
        }

        /// <summary>
        /// Does nothing while the form is hidden or transparent, and leaves any pending target for
        /// a later call. The pending fields are cleared before scrolling, so a second call does
        /// nothing; with no target, the null check in ScrollW1805WorkspaceTo returns at once.
        /// </summary>
        internal void ActivatePendingW1805Workspace()
        {
            if (!Visible || Opacity <= 0d)
            {
                return;
            }
            Control target = w1805PendingWorkspaceTarget;
            string status = w1805PendingWorkspaceStatus;
            w1805PendingWorkspaceTarget = null;
            w1805PendingWorkspaceStatus = null;
            ScrollW1805WorkspaceTo(target, status);
        }

        /// <summary>
        /// Each section shortcut passes its group control and a status text that matches the hub
        /// caption.
        /// </summary>
        private void ShowW1805EntrySection()
        {
            W1805GoTo(entryGroupControl, "3.1 Ergebniserfassung - W-03");
        }

        private void ShowW1805ControlSection()
        {
            W1805GoTo(participantGroupControl, "3.2 Teilnehmer und Ergebnisse kontrollieren - W-04");
        }

        private void ShowW1805RankingSection()
        {
            W1805GoTo(rankingGroupControl, "3.3 Vorläufige Rangliste - W-05");
        }

        /// <summary>
        /// Builds a hub button that fills its cell with an 8px margin and a minimum size of 250x62.
        /// </summary>
        private Button W1805HubButton(string text, EventHandler click, bool primary)
        {
            Button button = MakeButton(text, click, primary);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(8);
            button.MinimumSize = new Size(250, 62);
            button.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            return button;
        }

        /// <summary>
        /// Each hub passes a title and (caption, handler) pairs to ShowW1805Hub. The handlers
        /// ignore sender and args and call a single method.
        /// </summary>
        private void ShowW1805NominationsHub()
        {
            ShowW1805Hub("2.0 Mitglieder, Starts und Meldungen", new[]
            {
                Tuple.Create<string, EventHandler>("2.1 Mitglieder und gemeldete Starts", (sender, args) => ShowMembersAndStarts()),
                Tuple.Create<string, EventHandler>("2.2 Digitaler W-zu-W-Starterlistenaustausch", (sender, args) => ShowW1800StarterExchange()),
                Tuple.Create<string, EventHandler>("2.3 Excel-Meldevorlage erstellen", (sender, args) => CreateExcelRegistrationTemplate()),
                Tuple.Create<string, EventHandler>("2.4 Excel-Meldung importieren", (sender, args) => ImportExcelRegistration())
            });
        }

        private void ShowW1805AnalysisHub()
        {
            // These entries go through W1805GoTo. If the hub is open as a modal dialog owned by
            // this form, that dialog is closed and the scroll waits as pending.
            ShowW1805Hub("3.0 Ergebnisse und Auswertungen", new[]
            {
                Tuple.Create<string, EventHandler>("3.1 Ergebniserfassung - W-03", (sender, args) => ShowW1805EntrySection()),
                Tuple.Create<string, EventHandler>("3.2 Teilnehmer und Ergebnisse kontrollieren - W-04", (sender, args) => ShowW1805ControlSection()),
                Tuple.Create<string, EventHandler>("3.3 Vorläufige Rangliste - W-05", (sender, args) => ShowW1805RankingSection())
            });
        }

        private void ShowW1805OutputHub()
        {
            // The third caption is built from W2510FormatsText, unlike the fixed texts of the
            // other entries.
            ShowW1805Hub("7.0 Druck, PDF und CSV", new[]
            {
                Tuple.Create<string, EventHandler>("7.1 Rangliste drucken oder als PDF ausgeben", (sender, args) => PrintRanking()),
                Tuple.Create<string, EventHandler>("7.2 Daten als CSV exportieren", (sender, args) => ExportCsv()),
                Tuple.Create<string, EventHandler>("7.3 " + W2510FormatsText.T("Title"), (sender, args) => ShowW2510Formats())
            });
        }
    }
}
