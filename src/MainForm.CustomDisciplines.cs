/*
 * Builds and runs two modal dialogs from the main form. The first is an editor for custom
 * disciplines. A filtered, sorted list on the left feeds a field grid on the right through one
 * shared `selected` variable, where null means a new record is being entered. Saving and hiding
 * take a snapshot of `data` first and hand it to a recovery routine if the change or `SaveData`
 * throws. Every outcome ends by reloading the list and the discipline choices. The second dialog
 * stacks two certificate pages in tabs, after first pushing pending edits of the current record
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        // W15.7: Eigene Disziplinen pflegen; W6400 ergänzte Listenansicht
        // und getrennte Anzeige eigener und fremder Varianten.
        private void ShowCustomDisciplines()
        {
            // In read-only mode the editor never opens; the user only gets the expiry notice.
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }

            // The using block disposes the dialog and all controls built below once
            // `ShowDialogPrepared` returns.
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("CustomDisciplineEditor");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1160, 650);
                form.MinimumSize = new Size(940, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(form);

                // FixedPanel keeps the list pane at its width when the dialog is resized, so only
                // the editor pane grows or shrinks.
                SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 335, FixedPanel = FixedPanel.Panel1 };
                // Index 0 means "only mine" and index 1 means "all custom". The refresh delegate
                // tests for index 0, so the item order here matters.
                ComboBox viewMode = new ComboBox { Dock = DockStyle.Top, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f), Tag="NO_LOCALIZE" };
                viewMode.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                viewMode.SelectedIndex = 0;
                CheckBox showHidden = new CheckBox { Dock = DockStyle.Top, Height = 32, Text = W6400Text.T("ShowHiddenDisciplines"), Padding = new Padding(4, 3, 0, 0), Tag="NO_LOCALIZE" };
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), Tag="NO_LOCALIZE" };
                split.Panel1.Padding = new Padding(10);
                // Docked controls added later are laid out first, so viewMode ends up on top,
                // showHidden below it, and the list fills the rest. Changing the add order changes
                // the stacking.
                split.Panel1.Controls.Add(list);
                split.Panel1.Controls.Add(showHidden);
                split.Panel1.Controls.Add(viewMode);

                TableLayoutPanel editor = new TableLayoutPanel
                {
                    Name = "WCustomDisciplinesTable",
                    Tag = "W5209-NoAutoScroll",
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 8,
                    Padding = new Padding(12),
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                    AutoScroll = false,
                    AutoScrollMinSize = Size.Empty
                };

                // Label columns have fixed widths, and the two input columns share the remaining
                // width equally.
                editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
                editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
                editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

                // Rows 0 to 5 are fixed at 42 pixels. Row 6, the note, takes all leftover height,
                // and row 7 holds the button bar.
                for (int i = 0; i < 6; i++)
                    editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

                editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

                TextBox codeBox = NewText();
                TextBox nameBox = NewText();
                ComboBox weaponBox = NewCombo();

                // The clear delegate selects index 0, so the first entry here is the default
                // weapon type for a new discipline.
                weaponBox.Items.AddRange(new object[]
                {
                    "Kurzwaffe",
                    "Langwaffe",
                    "Flinte",
                    "Halbautomatische Flinte",
                    "Druckluft",
                    "Vorderlader"
                });

                W500Localization.SetToolTip(fieldToolTip, codeBox, "Kennung der eigenen Disziplin. Der Punkt ist das bevorzugte Trennzeichen, zum Beispiel K.23.LV. Leerzeichen, Bindestrich und Schrägstrich werden bei der Sortierung ebenfalls erkannt.");

                TextBox caliberBox = NewText();
                TextBox distanceBox = NewText();
                NumericUpDown seriesBox = NewNumber(1, 100, 1);
                NumericUpDown shotsBox = NewNumber(1, 500, 10);
                NumericUpDown maxBox = NewNumber(1, 100, 10);
                // One decimal place lets the maximum per shot hold values such as 10.9.
                maxBox.DecimalPlaces = 1;
                TextBox timeBox = NewText();
                TextBox positionBox = NewText();
                TextBox targetBox = NewText();
                TextBox noteBox = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ScrollBars = ScrollBars.None,
                    WordWrap = true
                };

                // Row 3 is left free here because the volume panel below takes it across all four
                // columns.
                AddCompactPairRow(editor, 0, "", "Kürzel", codeBox, "", "Waffenart", weaponBox);
                AddCompactWideRow(editor, 1, "", "Bezeichnung", nameBox);
                AddCompactPairRow(editor, 2, "", "Kaliber", caliberBox, "", "Entfernung", distanceBox);

                // Serien stehen bewusst mit Schuss und Maximalwert in einer Reihe.
                // Dadurch bleibt die Höhe der vorhandenen Maske praktisch gleich und in Standardmaßen lesbar.
                TableLayoutPanel volumePanel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 6,
                    RowCount = 1,
                    Margin = new Padding(0),
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize
                };
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
                volumePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
                volumePanel.Controls.Add(NewRightLabel("Serien"), 0, 0);
                volumePanel.Controls.Add(seriesBox, 1, 0);
                volumePanel.Controls.Add(NewRightLabel("Schüsse je Serie"), 2, 0);
                volumePanel.Controls.Add(shotsBox, 3, 0);
                volumePanel.Controls.Add(NewRightLabel("Max. je Schuss"), 4, 0);
                volumePanel.Controls.Add(maxBox, 5, 0);
                // Without the column span, the six-column volume panel would be squeezed into the
                // first 115-pixel column.
                editor.Controls.Add(volumePanel, 0, 3);
                editor.SetColumnSpan(volumePanel, 4);
                AddCompactPairRow(editor, 4, "", "Zeit", timeBox, "", "Anschlag", positionBox);
                AddCompactWideRow(editor, 5, "", "Scheibe", targetBox);
                AddCompactWideRow(editor, 6, "", "Bemerkung", noteBox);

                TableLayoutPanel actions = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 1,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                    AutoScroll = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                // Four equal 25 percent columns give each action button a quarter of the bar.
                for (int i = 0; i < 4; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                Button newButton = MakeButton(W6400Text.T("New"), null, false);
                Button saveButton = MakeButton(W6400Text.T("Save"), null, true);
                Button hideButton = MakeButton(W6400Text.T("Hide"), null, false);
                Button closeButton = MakeButton(W6400Text.T("Back"), null, false);
                closeButton.Name = "WCustomDisciplinesBack";
                Button[] actionButtons = new[] { newButton, saveButton, hideButton, closeButton };
                // AutoSize is switched off and MinimumSize is cleared so that Dock.Fill can
                // stretch each button to its cell, whatever size MakeButton gave it.
                for (int i = 0; i < actionButtons.Length; i++)
                {
                    Button btn = actionButtons[i];
                    btn.AutoSize = false;
                    btn.MinimumSize = Size.Empty;
                    btn.Dock = DockStyle.Fill;
                    btn.Margin = new Padding(4, 3, 4, 3);
                    actions.Controls.Add(btn, i, 0);
                }
                editor.Controls.Add(actions, 0, 7);
                editor.SetColumnSpan(actions, 4);

                Label identityLabel = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 54,
                    Padding = new Padding(16, 7, 10, 4),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(55, 65, 81),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Tag="NO_LOCALIZE"
                };

                SetW6400Help(viewMode, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineEditorList");
                SetW6400Help(newButton, "TipDisciplineNew");
                SetW6400Help(saveButton, "TipDisciplineSave");
                SetW6400Help(hideButton, "TipDisciplineHideAction");
                SetW6400Help(identityLabel, "DefDisciplineId");
                split.Panel2.Controls.Add(editor);
                // Added after the editor, the identity label is docked first at the top, and the
                // editor fills the space beneath it.
                split.Panel2.Controls.Add(identityLabel);
                form.Controls.Add(split);

                // This variable is shared by all the delegates below. Null means the fields
                // describe a new discipline and no existing record is being edited.
                CustomDisciplineRecord selected = null;

                // Rebuilds the list from scratch. It skips null entries, optionally limits the
                // list to the current customer's submissions, and drops hidden records unless the
                // checkbox is ticked. It then sorts by the natural sort key, with ties broken by
                // the raw code and then by name.
                Action refresh = delegate
                {
                    list.Items.Clear();
                    IEnumerable<CustomDisciplineRecord> visibleSource = data.CustomDisciplines.Where(x => x != null);
                    if (viewMode.SelectedIndex == 0) visibleSource = visibleSource.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    if (!showHidden.Checked) visibleSource = visibleSource.Where(x => !x.Hidden);
                    foreach (CustomDisciplineRecord r in visibleSource.OrderBy(x => NaturalDisciplineSortKey(x.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                        list.Items.Add(r);
                    // DisplayMember makes the list show each record's SelectionText property
                    // instead of its ToString result.
                    list.DisplayMember = "SelectionText";
                };

                // Resets the form to "new discipline" state. The proposed code comes from
                // NextCustomCode, and Hide is disabled because there is no record to act on.
                Action clear = delegate
                {
                    selected = null;
                    codeBox.Text = NextCustomCode();
                    nameBox.Text = "";
                    weaponBox.SelectedIndex = 0;
                    caliberBox.Text = "";
                    distanceBox.Text = "";
                    seriesBox.Value = 1;
                    shotsBox.Value = 10;
                    maxBox.Value = 10;
                    timeBox.Text = "";
                    positionBox.Text = "";
                    targetBox.Text = "";
                    noteBox.Text = "";
                    identityLabel.Text = W6400Text.F("NewOwnDiscipline", new object[] { W1703EditionConfig.CustomerId });
                    hideButton.Text = W6400Text.T("Hide");
                    hideButton.Enabled = false;
                };

                list.SelectedIndexChanged += delegate
                {
                    // When the selection is cleared, the cast yields null and the fields keep
                    // their previous values; only `selected` becomes null.
                    selected = list.SelectedItem as CustomDisciplineRecord;
                    if (selected != null)
                    {
                        // EnsureMetadata runs before any field is read, so the identity line below
                        // shows the metadata it supplies.
                        W6400FreeDisciplineService.EnsureMetadata(selected);
                        codeBox.Text = selected.Code;
                        nameBox.Text = selected.Name;
                        weaponBox.Text = selected.WeaponType;
                        caliberBox.Text = selected.Caliber;
                        distanceBox.Text = selected.Distance;
                        // NumericUpDown.Value throws ArgumentOutOfRangeException outside its
                        // Minimum and Maximum. Stored values are therefore clamped: a record with
                        // 0 series displays as 1.
                        seriesBox.Value = Clamp(selected.SeriesCount, seriesBox.Minimum, seriesBox.Maximum);
                        shotsBox.Value = Clamp(selected.ShotsPerSeries, shotsBox.Minimum, shotsBox.Maximum);
                        maxBox.Value = Clamp(selected.MaxPerShot, maxBox.Minimum, maxBox.Maximum);
                        timeBox.Text = selected.TimeText;
                        positionBox.Text = selected.Position;
                        targetBox.Text = selected.Target;
                        noteBox.Text = selected.Note;
                        // The first line shows the discipline id. The second shows the creator,
                        // with " · " and the origin id appended only when an origin is present.
                        identityLabel.Text = W6400Text.T("DisciplineIdLabel") + ": " + selected.DisciplineId + "\r\n" + W6400Text.T("CreatorLabel") + ": " + selected.OwnerCustomerId + (string.IsNullOrWhiteSpace(selected.OriginDisciplineId) ? "" : " · " + W6400Text.T("OriginLabel") + ": " + selected.OriginDisciplineId);
                        // The same button toggles visibility, so its caption follows the record's
                        // current Hidden state.
                        hideButton.Text = selected.Hidden ? W6400Text.T("ShowAgain") : W6400Text.T("Hide");
                        hideButton.Enabled = true;
                    }
                };

                newButton.Click += delegate { clear(); };

                saveButton.Click += delegate
                {
                    // Code and name are the only required fields; whitespace alone counts as
                    // empty.
                    if (string.IsNullOrWhiteSpace(codeBox.Text) || string.IsNullOrWhiteSpace(nameBox.Text))
                    {
                        W500Localization.ShowMessage(W6400Text.T("EnterCodeAndName"));
                        return;
                    }
                    // The edit goes into a fresh record and `selected` is not changed here.
                    // SaveEditedRecord later decides whether the edit updates the original or
                    // becomes a separate record.
                    CustomDisciplineRecord edited = new CustomDisciplineRecord();
                    edited.Code = codeBox.Text.Trim();
                    edited.Name = nameBox.Text.Trim();
                    edited.WeaponType = weaponBox.Text;
                    edited.Caliber = caliberBox.Text.Trim();
                    edited.Distance = distanceBox.Text.Trim();
                    edited.SeriesCount = (int)seriesBox.Value;
                    edited.ShotsPerSeries = (int)shotsBox.Value;
                    edited.MaxPerShot = maxBox.Value;
                    edited.TimeText = timeBox.Text.Trim();
                    edited.Position = positionBox.Text.Trim();
                    edited.Target = targetBox.Text.Trim();
                    edited.Note = noteBox.Text.Trim();
                    // RuleVersion is not editable in the form; an existing record's value is
                    // carried over and new records start empty.
                    edited.RuleVersion = selected == null ? "" : selected.RuleVersion;

                    // Compares case-insensitive semantic hashes of the stored record and the
                    // edited one. For a new record (`selected` null) this is always false.
                    bool semanticChanged = selected != null && !string.Equals(W6400FreeDisciplineService.SemanticHash(selected), W6400FreeDisciplineService.SemanticHash(edited), StringComparison.OrdinalIgnoreCase);
                    // A foreign save only happens when an existing record belongs to another
                    // customer and its content really changed. Merely re-saving a foreign record
                    // unchanged is not one.
                    bool foreignSave = selected != null && !W6400FreeDisciplineService.IsOwnedByCurrentCustomer(selected) && semanticChanged;
                    bool autoCodeChanged = false;
                    // This check includes the selected record itself. So a foreign variant that
                    // keeps the original's code, for example "K.23.LV", always collides and
                    // receives a fresh code from NextCustomCode, which is also written back to the
                    // code box.
                    if (foreignSave && data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        edited.Code = NextCustomCode();
                        codeBox.Text = edited.Code;
                        autoCodeChanged = true;
                    }

                    // For new or own records a duplicate code is rejected, ignoring the record
                    // being edited. The comparison ignores case, so "k.23" clashes with "K.23".
                    if (!foreignSave && data.CustomDisciplines.Any(x => x != null && x != selected && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        W500Localization.ShowMessage(W6400Text.T("CodeAlreadyExists"));
                        return;
                    }

                    // The snapshot is taken before anything changes, so the failure path can hand
                    // RecoverW6400DisciplineMutation the state from before both the record change
                    // and SaveData.
                    AppData beforeDisciplineMutation = CloneW1800AppData(data);
                    try
                    {
                        // The out argument overwrites the local foreignSave with the service's own
                        // verdict, and the success message below is chosen from that verdict.
                        selected = W6400FreeDisciplineService.SaveEditedRecord(data.CustomDisciplines, selected, edited, out foreignSave);
                        SaveData();
                    }
                    catch(Exception ex)
                    {
                        // After a failure the selection is dropped and the list, fields and
                        // discipline choices are all reloaded. This keeps the screen from showing
                        // a record that may no longer match `data`.
                        string rollback = RecoverW6400DisciplineMutation(beforeDisciplineMutation, ex, "Freie-Disziplin-Bearbeitung");
                        selected = null;
                        refresh();
                        clear();
                        RefreshDisciplineChoices(true, false);
                        W500Localization.ShowMessage(form, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + rollback, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // On success `selected` keeps the record returned by the service, so a second
                    // save edits that record. Refresh rebuilds the list items.
                    refresh();
                    RefreshDisciplineChoices(true, false);
                    string saveMessage = foreignSave ? W6400Text.T("ForeignVariantSaved") : W6400Text.T("CustomDisciplineSaved");
                    // Tells the user about an automatically assigned code, since it replaced the
                    // code they typed.
                    if (autoCodeChanged) saveMessage += "\r\n\r\n" + W6400Text.F("AutomaticCodeAssigned", new object[] { edited.Code });
                    W500Localization.ShowMessage(saveMessage);
                };

                hideButton.Click += delegate
                {
                    if (selected != null)
                    {
                        bool wasHidden = selected.Hidden;
                        // Showing a record again needs no confirmation. Hiding asks first, with No
                        // (Button2) as the default answer.
                        if (wasHidden || W500Localization.ShowMessage(W6400Text.T("HideDisciplinePrompt"), W6400Text.T("HideDisciplineTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        {
                            // The same snapshot-and-recover pattern as in save guards the
                            // visibility change and its SaveData call.
                            AppData beforeVisibilityMutation = CloneW1800AppData(data);
                            try
                            {
                                if (wasHidden) W6400FreeDisciplineService.Restore(selected);
                                else W6400FreeDisciplineService.Hide(selected);
                                SaveData();
                            }
                            catch(Exception ex)
                            {
                                string rollback = RecoverW6400DisciplineMutation(beforeVisibilityMutation, ex, "Freie-Disziplin-Sichtbarkeit");
                                selected = null;
                                refresh();
                                clear();
                                RefreshDisciplineChoices(true, false);
                                W500Localization.ShowMessage(form, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + rollback, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            // After a successful toggle the form returns to new-record state,
                            // because a freshly hidden record may drop out of the list.
                            refresh();
                            clear();
                            RefreshDisciplineChoices(true, false);
                        }
                    }
                };

                closeButton.Click += delegate { form.Close(); };
                // A scope or hidden-filter change can remove the selected record from the list, so
                // both handlers clear the selection before reloading.
                viewMode.SelectedIndexChanged += delegate { selected = null; refresh(); clear(); };
                showHidden.CheckedChanged += delegate { selected = null; refresh(); clear(); };

                // Refresh runs before clear so the list is filled when the dialog opens empty,
                // ready for a new discipline.
                refresh();
                clear();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Proposes the next code: "F" plus one more than the largest trailing number found in any
        /// existing code. Hidden records and other customers' records count too. With codes "F007",
        /// "X12" and "K.23.LV", the last has no trailing digits, the maximum is 12, and the result
        /// is "F013". An empty collection gives "F001".
        /// </summary>
        private string NextCustomCode()
        {
            int max = 0;
            foreach (CustomDisciplineRecord r in data.CustomDisciplines)
            {
                // A null record or null code is matched as an empty string, which has no trailing
                // digits and is skipped.
                Match m = Regex.Match(r == null ? "" : r.Code ?? "", @"(\d+)$");
                int value;
                // A digit run too long for int fails TryParse and is ignored, not thrown.
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    max = Math.Max(max, value);
            }
            // The "000" format pads to at least three digits; 1000 and above are written in full,
            // such as "F1000".
            return "F" + (max + 1).ToString("000", CultureInfo.InvariantCulture);
        }

        private void ShowCertificateCreator()
        {
            // When the certificate feature is disabled, the call does nothing at all.
            if (!CertificateCreatorEnabled)
                return;

            // Pending edits are read into the current record before the pages are built, but only
            // when a record exists and editing is allowed.
            if (current != null && !readOnlyMode)
                ReadControlsToCurrent();

            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Urkunden und Teilnahmebescheinigungen – Eigentümerversion");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1180, 820);
                form.MinimumSize = new Size(980, 700);

                TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f) };
                // Both tab pages get the dialog form itself, the same instance shown below.
                tabs.TabPages.Add(BuildAutomaticCertificatePage(form));
                tabs.TabPages.Add(BuildManualCertificatePage(form));
                form.Controls.Add(tabs);

                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
