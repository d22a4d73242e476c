/*
 * Helpers of the main window that build styled WinForms controls, attach field help and support
 * ids, and load or deep-copy the stored data set. AddRow is the usual path for a form field. It
 * places a label from NewRightLabel and the input in a two-column TableLayoutPanel, sets the
 * tooltip from FieldHelpTexts and records the support id in fieldSupportIds. ShowFieldHelpOverview
 * later lists every id recorded that way. Colours come from W400ThemeManager.Current at the moment
 * each control is created. TryLoadAppData and CloneW1800AppData both go through XmlSerializer, the
 * form in which AppData is stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        // Support id → label of every field registered through AddRow or SetSupportId, for 11.6.
        private readonly SortedDictionary<string, string> fieldSupportIds = new SortedDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Help text keyed by the visible field label, ignoring letter case; a label missing here
        /// gets the generic text from GetFieldHelp, so renaming a label without its key changes its
        /// help to that fallback.
        /// </summary>
        private static readonly Dictionary<string, string> FieldHelpTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gespeicherter Wettkampf", "Einen gespeicherten Wettkampf öffnen. Über „Verwalten ...“ lassen sich Wettkämpfe umbenennen oder löschen." },
            { "Bezeichnung", "Name des Wettkampfs, z. B. „Vereinsmeisterschaft 2026“. Pflichtangabe zum Speichern." },
            { "Datum", "Tag, an dem der Wettkampf ausgetragen wird." },
            { "Gastgeber", "Ausrichtender Verein. Bei fest hinterlegtem Verein nicht änderbar." },
            { "Gastverein", "Teilnehmender Gastverein. Kann aus der Liste gewählt oder frei eingetragen werden." },
            { "Gastvereine", "Alle teilnehmenden Gastvereine. Über „Vereine ...“ werden sie einzeln eingetragen." },
            { "Austragungsart", "Vereinsheim oder Auswärts. Bestimmt die vorgeschlagenen Entfernungen." },
            { "Schießstand / Ort", "Schießstand oder Ort der Austragung." },
            { "Wettkampfleitung", "Verantwortliche Wettkampfleitung; erscheint auf Ranglisten und Urkunden." },
            { "Verband", "Verband, nach dessen Regeln geschossen wird. Steuert Waffenarten und Disziplinen." },
            { "Veranstaltungsart", "Training, Wettkampf, Vergleichsschießen oder Meisterschaft." },
            { "Meisterschaft", "Ebene der Meisterschaft; nur bei der Veranstaltungsart Meisterschaft." },
            { "Waffenart", "Waffenart der Disziplin; grenzt die Disziplinliste ein." },
            { "Disziplin", "Disziplin aus dem Katalog oder eigene Disziplin. Das Profil übernimmt Serien, Schüsse und Höchstwert." },
            { "Entfernung", "Schussentfernung; aus den Einstellungen und dem Katalog vorgeschlagen, frei änderbar." },
            { "Wertung", "Serien, Schüsse je Serie und höchster Ringwert je Schuss." },
            { "Serien", "Anzahl der Serien je Schütze." },
            { "Schüsse je Serie", "Anzahl der Schüsse in jeder Serie." },
            { "Max. Ringwert je Schuss", "Höchster Ringwert eines Schusses, z. B. 10 oder 10,9 bei Zehntelwertung." },
            { "Disziplinprofil", "Zusammenfassung des gewählten Disziplinprofils; „Details anzeigen“ öffnet alle Angaben." },
            { "Startnummer", "Startnummer des Schützen in diesem Wettkampf." },
            { "Vorname", "Vorname des Schützen." },
            { "Nachname", "Nachname des Schützen." },
            { "Verein", "Verein, für den der Schütze startet." },
            { "Ringe je Serie", "Ringzahl jeder Serie; die Gesamtringzahl wird daraus berechnet." },
            { "Gesamtringzahl", "Berechnete Summe der Serien. Eine Korrektur ist nur nach erneuter Auszählung mit Grund zulässig." },
            { "Trefferlage / Entscheidung", "Trefferlage in mm und manuelle Priorität zur Auflösung eines Gleichstands." },
            { "Bemerkung", "Freie Bemerkung zu diesem Eintrag." }
        };

        /// <summary>
        /// Primary buttons get the theme accent with white bold text, others SurfaceAlt with the
        /// theme text colour. AutoSize with GrowOnly and a 110×34 minimum lets long captions widen
        /// the button without shrinking below that size. UseMnemonic false keeps '&amp;' in
        /// captions literal.
        /// </summary>
        private Button MakeButton(string text, EventHandler click, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(110, 34),
                Margin = new Padding(4),
                Padding = new Padding(8, 2, 8, 2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, primary ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand,
                UseMnemonic = false,
                BackColor = primary ? W400ThemeManager.Current.Accent : W400ThemeManager.Current.SurfaceAlt,
                ForeColor = primary ? Color.White : W400ThemeManager.Current.Text
            };
            // A null handler is allowed and gives a button without a click action.
            if (click != null) button.Click += click;
            return button;
        }

        /// <summary>
        /// Reuses MakeButton's colours and font, then fills its cell, left-aligns the text and
        /// raises the minimum to 150×42.
        /// </summary>
        private Button MakeHeaderButton(string text, EventHandler click, bool primary)
        {
            Button button = MakeButton(text, click, primary);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(5, 2, 5, 2);
            button.Padding = new Padding(10, 1, 8, 1);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.UseCompatibleTextRendering = true;
            button.MinimumSize = new Size(150, 42);
            return button;
        }

        private Button MakeHeaderMenuButton(string text, ContextMenuStrip menu)
        {
            // The variable is declared before assignment so the anonymous handler captures it and
            // sees the finished button when clicked; the menu opens at the button's lower-left
            // corner.
            Button button = null;
            button = MakeHeaderButton(text + " ▼", delegate { menu.Show(button, new Point(0, button.Height)); }, false);
            return button;
        }

        private TextBox NewText()
        {
            return new TextBox { Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 3), Font = new Font("Segoe UI", 9.5F) };
        }

        private ComboBox NewCombo()
        {
            // DropDownList restricts input to the list items; NewComboEditable switches this to
            // free text.
            return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 6, 3, 3), Font = new Font("Segoe UI", 9.5F) };
        }

        private ComboBox NewComboEditable()
        {
            ComboBox combo = NewCombo();
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            // Suggestions and append-completion come from the combo's own items, so they follow
            // whatever list is loaded.
            combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            combo.AutoCompleteSource = AutoCompleteSource.ListItems;
            return combo;
        }

        private NumericUpDown NewNumber(decimal minimum, decimal maximum, decimal value)
        {
            // Value is clamped into the range first because NumericUpDown throws when Value lies
            // outside Minimum to Maximum; NewNumber(1, 20, 0) starts at 1.
            return new NumericUpDown { Dock = DockStyle.Fill, Minimum = minimum, Maximum = maximum, Value = Math.Max(minimum, Math.Min(maximum, value)), Margin = new Padding(3, 6, 3, 3), Font = new Font("Segoe UI", 9.5F), TextAlign = HorizontalAlignment.Right };
        }

        /// <summary>
        /// Read-only grid with full-row single selection and no user-added rows; columns fill the
        /// width until ConfigureRankingColumnWidths switches that off.
        /// </summary>
        private DataGridView NewGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            return grid;
        }

        private Label NewRightLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Padding = new Padding(0, 0, 8, 0) };
        }

        /// <summary>Field label "id text  [?]" whose tooltip shows the field help.</summary>
        private Label NewRightLabel(string supportId, string label)
        {
            // A null or empty supportId leaves only the label, so ("W-01-05-10", "Datum") shows
            // "W-01-05-10 Datum  [?]" and ("", "Datum") shows "Datum  [?]".
            Label result = NewRightLabel((string.IsNullOrEmpty(supportId) ? "" : supportId + " ") + label + "  [?]");
            W500Localization.SetToolTip(fieldToolTip, result, GetFieldHelp(label));
            return result;
        }

        /// <summary>
        /// Unlike NewRightLabel, the support id and a space are always prefixed, even when the id
        /// is empty.
        /// </summary>
        private Label NewInlineHelpLabel(string supportId, string label)
        {
            Label result = new Label { Text = supportId + " " + label + "  [?]", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, AutoEllipsis = true, Margin = new Padding(2, 0, 2, 0), Font = new Font("Segoe UI", 8.25F) };
            W500Localization.SetToolTip(fieldToolTip, result, GetFieldHelp(label));
            return result;
        }

        private void PrepareInlineNumber(NumericUpDown number)
        {
            number.Dock = DockStyle.Fill;
            number.Margin = new Padding(2, 0, 2, 2);
            number.TextAlign = HorizontalAlignment.Center;
        }

        private void SetFieldHelp(Control control, string label)
        {
            W500Localization.SetToolTip(fieldToolTip, control, GetFieldHelp(label));
        }

        /// <summary>
        /// A null label is looked up as an empty string; an unknown label such as "Klasse" gets
        /// "Klasse: Feld ausfüllen oder auswählen.".
        /// </summary>
        private string GetFieldHelp(string label)
        {
            string help;
            return FieldHelpTexts.TryGetValue(label ?? "", out help) ? help : label + ": Feld ausfüllen oder auswählen.";
        }

        private void SetSupportId(Control control, string supportId, string label)
        {
            if (control == null || string.IsNullOrEmpty(supportId)) return;
            // An AccessibleName already set on the control is kept; only an empty one gets the "id
            // label" text.
            if (string.IsNullOrEmpty(control.AccessibleName)) control.AccessibleName = supportId + " " + label;
            // A support id used twice keeps only the label registered last.
            fieldSupportIds[supportId] = label;
        }

        /// <summary>
        /// The label goes into column 0 and the input into column 1 of the given row, and both
        /// carry the same help tooltip.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string supportId, string label, Control control)
        {
            table.Controls.Add(NewRightLabel(supportId, label), 0, row);
            table.Controls.Add(control, 1, row);
            SetFieldHelp(control, label);
            SetSupportId(control, supportId, label);
        }

        /// <summary>
        /// On leave the background returns to the theme's SurfaceAlt, whatever colour the control
        /// had before it gained focus.
        /// </summary>
        private void ApplyInputFocusStyle(Control input)
        {
            input.Enter += delegate { input.BackColor = Color.FromArgb(254, 249, 195); };
            input.Leave += delegate { input.BackColor = W400ThemeManager.Current.SurfaceAlt; };
        }

        /// <summary>Headers like "W-01-05-10  Platz" wrap to two lines instead of being cut.</summary>
        private void ConfigureNumberedHeaderGrid(DataGridView grid)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Header height is fixed at 46 with resizing disabled, so wrapped headers always get
            // room for two lines.
            grid.ColumnHeadersHeight = 46;
        }

        /// <summary>Spreads the grid width over place, name, club, class, rings and decision.</summary>
        private void ConfigureRankingColumnWidths(DataGridView grid)
        {
            // Weights in percent and minimum pixel widths for the first six columns; further
            // columns keep their width.
            int[] weights = { 8, 24, 22, 16, 10, 20 };
            int[] minimums = { 60, 140, 120, 110, 70, 140 };
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // For example a client width of 1000 with no row headers and a 17-pixel scroll bar
            // leaves 981, so place gets max(60, 981·8/100) = 78 and name max(140, 235) = 235,
            // using integer division. Small grids fall back to the minimums, whose sum can exceed
            // the width.
            int available = grid.ClientSize.Width - (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0) - SystemInformation.VerticalScrollBarWidth - 2;
            for (int i = 0; i < grid.Columns.Count && i < weights.Length; i++)
                grid.Columns[i].Width = Math.Max(minimums[i], available * weights[i] / 100);
        }

        /// <summary>
        /// Lists only fields registered so far, in ordinal order of their support ids, each with
        /// its label and help text.
        /// </summary>
        private void ShowFieldHelpOverview()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Feldkennungen und Feldhilfe");
            text.AppendLine("Die Kennung steht vor jeder Feldbezeichnung und hilft bei Rückfragen an den Support.");
            text.AppendLine();
            foreach (KeyValuePair<string, string> field in fieldSupportIds)
                text.AppendLine(field.Key + "  " + field.Value + " – " + GetFieldHelp(field.Value));
            ShowTextPreview("11.6 Feldkennungen und Feldhilfe", text.ToString());
        }

        /// <summary>Deep copy through the XML form, used as the rollback snapshot of a change.</summary>
        private AppData CloneW1800AppData(AppData source)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, source);
                // Rewinding is needed, since after writing the stream sits at its end and reading
                // would find no content.
                stream.Position = 0;
                return (AppData)serializer.Deserialize(stream);
            }
        }

        /// <summary>Splits "10 m / 25 m; 50 m" into its parts.</summary>
        private static IEnumerable<string> SplitLooseList(string value)
        {
            return (value ?? "").Split(new[] { '/', ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns true only with a non-null data set, and otherwise gives a message in failure;
        /// every exception is caught and its inner message appended, which carries XmlSerializer's
        /// parse details.
        /// </summary>
        private static bool TryLoadAppData(string path, out AppData loaded, out string failure)
        {
            loaded = null;
            failure = "";
            try
            {
                // With DTD processing prohibited and no resolver, a file containing a DTD throws
                // and ends in the failure path.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                // A full backup (6.3, licence move) carries the data in its checked envelope.
                bool envelope;
                // The probe reads only up to the root element; the file is then opened again for
                // the actual load.
                using (XmlReader probe = XmlReader.Create(path, settings))
                    envelope = probe.MoveToContent() == XmlNodeType.Element && probe.LocalName == "W-VOLLSICHERUNG";
                // A root named W-VOLLSICHERUNG hands the whole load and its checks to
                // W6100DataSafety.TryLoadVerifiedFullBackup.
                if (envelope) return W6100DataSafety.TryLoadVerifiedFullBackup(path, out loaded, out failure);
                using (XmlReader reader = XmlReader.Create(path, settings))
                    loaded = (AppData)new XmlSerializer(typeof(AppData)).Deserialize(reader);
                // Covers a deserialiser result of null, which would otherwise return false with an
                // empty failure text.
                if (loaded == null) failure = "Die Datei enthält keinen W-Datenbestand.";
            }
            catch (Exception ex)
            {
                loaded = null;
                failure = ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message;
            }
            return loaded != null;
        }
    }
}
