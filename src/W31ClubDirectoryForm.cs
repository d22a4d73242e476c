/*
 * Shows the local club directory as a grid that can be filtered by search text, federation and
 * state, with a logo preview and status text for the selected record. It also offers create, edit,
 * logo import and removal, active toggling, copying a name into the club list, CSV template export
 * and CSV import. Each change edits the record in `data.ClubDirectory` in place, raises its
 * `Revision`, sets `DataChanged`, calls `saveAction` and then rebuilds the grid. `Revision` is
 * what the search-key cache and the preview cache compare to decide whether to rebuild. The
 * `refreshingGrid` and `refreshingFilters` flags stop control events from re-entering the refresh
 * methods while lists are being rebuilt. In read-only mode the action buttons are disabled, and
 * every changing method also returns early on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>W-09-01-00 Offline-Vereinsverzeichnis mit lokalem Logoimport.</summary>
    internal sealed class W31ClubDirectoryForm : Form
    {
        /// <summary>
        /// Shared application data; records are edited directly in its lists, so changes are
        /// visible to the owner even before `saveAction` runs.
        /// </summary>
        private readonly AppData data;
        /// <summary>
        /// Called after every committed change to persist it; it may be null, and each call site
        /// checks for that.
        /// </summary>
        private readonly Action saveAction;
        /// <summary>
        /// Only `ImportCsv` uses this and `commitImport`; if either is null, import reports itself
        /// as unavailable.
        /// </summary>
        private readonly Func<AppData> fullSnapshotProvider;
        private readonly Func<W2510ClubImportPlan, string> commitImport;
        /// <summary>
        /// Not readonly, because `BlockFurtherEditing` can switch it to true while the form is
        /// open; nothing in this class sets it back to false.
        /// </summary>
        private bool readOnly;
        private TextBox search;
        private ComboBox federationFilter;
        private ComboBox stateFilter;
        private DataGridView grid;
        private PictureBox logoPreview;
        private Label status;
        private Button addButton;
        private Button editButton;
        private Button logoButton;
        private Button removeLogoButton;
        private Button deactivateButton;
        private Button csvImportButton;
        private Button takeClubButton;
        /// <summary>
        /// True while `RefreshGrid` rebuilds rows, so `SelectionChanged` does not rebuild the
        /// preview once per added row.
        /// </summary>
        private bool refreshingGrid;
        /// <summary>
        /// True while `RefreshFilters` refills the combo boxes, so their index changes do not
        /// trigger grid refreshes against half-filled lists.
        /// </summary>
        private bool refreshingFilters;

        /// <summary>
        /// Becomes true after any change made here and is never reset, so the owner can check it
        /// after the dialog closes.
        /// </summary>
        internal bool DataChanged { get; private set; }

        /// <summary>
        /// The public constructor passes null for the snapshot provider and the import commit, so
        /// forms created this way cannot import CSV.
        /// </summary>
        public W31ClubDirectoryForm(AppData appData, Action save, bool isReadOnly)
            : this(appData, save, isReadOnly, null, null)
        {
        }

        /// <summary>
        /// The call order matters: `Build` must create the controls before `RefreshFilters` and
        /// `RefreshGrid` use them. `ApplyReadOnly` runs last so that its read-only status text
        /// replaces the text that `UpdatePreview` writes during the first grid refresh.
        /// </summary>
        internal W31ClubDirectoryForm(
            AppData appData,
            Action save,
            bool isReadOnly,
            Func<AppData> fullSnapshot,
            Func<W2510ClubImportPlan, string> importCommit)
        {
            data = appData;
            saveAction = save;
            readOnly = isReadOnly;
            fullSnapshotProvider = fullSnapshot;
            commitImport = importCommit;
            // Runs before any control reads `data.ClubDirectory`, so the filter and grid fills
            // below see its result.
            W31ClubDirectoryTools.EnsureDefaults(data);
            Text = "W-09-01-00 Offline-Vereinsverzeichnis und Vereinslogos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1240, 780);
            MinimumSize = new Size(980, 620);
            AutoScaleMode = AutoScaleMode.Dpi;
            Build();
            RefreshFilters();
            RefreshGrid();
            ApplyReadOnly();
        }

        /// <summary>
        /// Lays out five rows: the info text, the filter bar, a split view with the grid and the
        /// logo preview, the action buttons, and the back button. Only the split row takes the
        /// remaining height.
        /// </summary>
        private void Build()
        {
            var mainTable = new TableLayoutPanel();
            mainTable.Dock = DockStyle.Fill;
            mainTable.Padding = new Padding(12);
            mainTable.ColumnCount = 1;
            mainTable.RowCount = 5;
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

            var info = new Label();
            info.Dock = DockStyle.Fill;
            info.Padding = new Padding(10);
            info.BackColor = Color.FromArgb(241, 245, 249);
            info.Text = W500Localization.ProgramText("Das Vereinsverzeichnis arbeitet vollständig lokal. Vereinsdaten können per CSV ergänzt werden. Logos werden nur lokal im W-Datenbestand gespeichert und dürfen ausschließlich bei bestehender Nutzungsberechtigung importiert werden.");
            mainTable.Controls.Add(info, 0, 0);

            var filterTable = new TableLayoutPanel();
            filterTable.Dock = DockStyle.Fill;
            filterTable.ColumnCount = 6;
            filterTable.RowCount = 1;
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            filterTable.Controls.Add(FilterLabel("W-09-01-10 Suche"), 0, 0);
            search = new TextBox();
            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(3, 10, 10, 10);
            // Every keystroke refilters the whole grid; the per-record search-key cache keeps this
            // from rebuilding every record's search text each time.
            search.TextChanged += (_,__) => RefreshGrid();
            filterTable.Controls.Add(search, 1, 0);
            filterTable.Controls.Add(FilterLabel("W-09-01-20 Verband"), 2, 0);
            federationFilter = new ComboBox();
            federationFilter.Dock = DockStyle.Fill;
            federationFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            federationFilter.Margin = new Padding(3, 10, 10, 10);
            federationFilter.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            // Without this guard, clearing and refilling the items in `RefreshFilters` would fire
            // this handler and refresh the grid with an incomplete filter list.
            federationFilter.SelectedIndexChanged += (_,__) =>
            {
                if (!refreshingFilters) RefreshGrid();
            };
            filterTable.Controls.Add(federationFilter, 3, 0);
            filterTable.Controls.Add(FilterLabel("W-09-01-30 Bundesland"), 4, 0);
            stateFilter = new ComboBox();
            stateFilter.Dock = DockStyle.Fill;
            stateFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            stateFilter.Margin = new Padding(3, 10, 3, 10);
            stateFilter.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            stateFilter.SelectedIndexChanged += (_,__) =>
            {
                if (!refreshingFilters) RefreshGrid();
            };
            filterTable.Controls.Add(stateFilter, 5, 0);
            mainTable.Controls.Add(filterTable, 0, 1);

            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            // The grid side initially gets this width in pixels and the preview gets the rest.
            split.SplitterDistance = 930;
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowHeadersVisible = false;
            grid.BorderStyle = BorderStyle.None;
            grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            grid.Columns.Add("Name", "Verein");
            grid.Columns.Add("Short", "Kurzname");
            grid.Columns.Add("Postal", "PLZ");
            grid.Columns.Add("City", "Ort");
            grid.Columns.Add("Federation", "Verband");
            grid.Columns.Add("Email", "E-Mail");
            grid.Columns.Add("Contact", "Ansprechpartner");
            grid.Columns.Add("Dispatch", "Versand");
            grid.Columns.Add("Logo", "Logo");
            // `RefreshGrid` clears and adds rows, which fires this event repeatedly; the guard
            // skips those events, and `RefreshGrid` calls `UpdatePreview` once at the end instead.
            grid.SelectionChanged += (_,__) =>
            {
                if (!refreshingGrid) UpdatePreview();
            };
            // Double-click goes through the same path as the edit button, so the protection and
            // read-only checks in `EditClub` apply here too.
            grid.CellDoubleClick += (_,__) => EditSelected();
            var gridInset = new W2309FixedInsetPanel(new Padding(
                MainForm.W2309LogicalMillimetres(1),
                MainForm.W2309LogicalMillimetres(4),
                MainForm.W2309LogicalMillimetres(1),
                MainForm.W2309LogicalMillimetres(1)), true);
            gridInset.AddContent(grid);
            split.Panel1.Controls.Add(gridInset);

            var preview = new TableLayoutPanel();
            preview.Dock = DockStyle.Fill;
            preview.Padding = new Padding(10);
            preview.RowCount = 3;
            preview.ColumnCount = 1;
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            preview.Controls.Add(new Label { Text = "Vereinslogo", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, 0);
            logoPreview = new PictureBox();
            logoPreview.Dock = DockStyle.Fill;
            logoPreview.SizeMode = PictureBoxSizeMode.Zoom;
            logoPreview.BackColor = Color.White;
            logoPreview.BorderStyle = BorderStyle.FixedSingle;
            preview.Controls.Add(logoPreview, 0, 1);
            status = new Label();
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.TopCenter;
            status.Padding = new Padding(4);
            status.AutoEllipsis = true;
            preview.Controls.Add(status, 0, 2);
            split.Panel2.Controls.Add(preview);
            mainTable.Controls.Add(split, 0, 2);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = true;
            buttons.Padding = new Padding(2, 10, 2, 2);
            // Each button that changes data is stored in a field so `ApplyReadOnly` can disable
            // it. The template button is not stored and stays enabled, because it only writes a
            // file and does not touch `data`.
            addButton = Button("Verein neu", (sender,e) => EditClub(null));
            editButton = Button("Bearbeiten", (sender,e) => EditSelected());
            logoButton = Button("Logo importieren", (sender,e) => ImportLogo());
            removeLogoButton = Button("Logo entfernen", (sender,e) => RemoveLogo());
            deactivateButton = Button("Aktiv/Inaktiv", (sender,e) => ToggleActive());
            buttons.Controls.Add(addButton);
            buttons.Controls.Add(editButton);
            buttons.Controls.Add(logoButton);
            buttons.Controls.Add(removeLogoButton);
            buttons.Controls.Add(deactivateButton);
            csvImportButton = Button("CSV-Vereinsdaten importieren", (sender,e) => ImportCsv());
            buttons.Controls.Add(csvImportButton);
            buttons.Controls.Add(Button("CSV-Vorlage erstellen", (sender,e) => ExportCsvTemplate()));
            takeClubButton = Button("Ausgewählten Verein übernehmen", (sender,e) => AddSelectedToClubList());
            buttons.Controls.Add(takeClubButton);
            mainTable.Controls.Add(buttons, 0, 3);
            W5209ResponsiveLayout.BindWrappedFlowHeight(buttons, 72);

            var closeTable = new TableLayoutPanel();
            closeTable.Dock = DockStyle.Fill;
            closeTable.ColumnCount = 2;
            closeTable.RowCount = 1;
            closeTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            closeTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            // Closing only closes the form; any saving has already happened in the individual
            // actions.
            var closeButton = Button(W500Localization.ProgramText("\u2190 Zur\u00fcck"), (sender,e) => Close());
            closeButton.Dock = DockStyle.Fill;
            closeButton.Margin = new Padding(3, 4, 3, 4);
            closeButton.AutoSize = false;
            closeTable.Controls.Add(closeButton, 1, 0);
            mainTable.Controls.Add(closeTable, 0, 4);
            Controls.Add(mainTable);
        }

        /// <summary>
        /// Builds the bold, left-aligned caption used for each filter field in the filter bar.
        /// </summary>
        private Label FilterLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(3, 10, 3, 10),
                Padding = new Padding(0),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Helper whose name matches the `Button` type; inside it, `new Button()` still means the
        /// control type. A null handler is allowed because the editor dialog attaches its Save and
        /// Cancel handlers afterwards.
        /// </summary>
        private Button Button(string text, EventHandler click)
        {
            var button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Height = 34;
            button.Padding = new Padding(8, 2, 8, 2);
            if (click != null) button.Click += click;
            return button;
        }

        /// <summary>
        /// Only ever disables buttons; there is no path that re-enables them, which matches
        /// `readOnly` never returning to false.
        /// </summary>
        private void ApplyReadOnly()
        {
            if (!readOnly) return;
            addButton.Enabled = editButton.Enabled = logoButton.Enabled = removeLogoButton.Enabled = deactivateButton.Enabled = csvImportButton.Enabled = takeClubButton.Enabled = false;
            status.Text = W500Localization.ProgramText("Nur-Lesen-Modus");
        }
        /// <summary>
        /// Lets the owner lock the form while it is open. The changing methods check `readOnly`
        /// themselves, so actions started later stop even if a control is still reachable.
        /// </summary>
        internal void BlockFurtherEditing()
        {
            readOnly = true;
            ApplyReadOnly();
        }

        /// <summary>
        /// `MultiSelect` is off, so at most one row is selected; its `Tag` holds the record set in
        /// `RefreshGrid`. The result is null when no row is selected.
        /// </summary>
        private ClubDirectoryRecord Selected()
        {
            return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as ClubDirectoryRecord;
        }

        /// <summary>
        /// Rebuilds both filter lists from the current directory and restores the previous choices
        /// by text, comparing case-insensitively. A choice that no longer exists falls back to the
        /// placeholder at index 0, which `RefreshGrid` treats as no filter. It must only run after
        /// `Build`, because `BeginUpdate` is called without a null check.
        /// </summary>
        private void RefreshFilters()
        {
            string selectedFederation = federationFilter == null ? "" : Convert.ToString(federationFilter.SelectedItem);
            string selectedState = stateFilter == null ? "" : Convert.ToString(stateFilter.SelectedItem);
            string all = W500Localization.ProgramText("Hier auswählen");
            refreshingFilters = true;
            try
            {
                federationFilter.BeginUpdate();
                stateFilter.BeginUpdate();
                federationFilter.Items.Clear();
                federationFilter.Items.Add(all);
                // Blank values are skipped, and values differing only in case collapse to the
                // first one seen; for example, "DSB" and "dsb" become one entry. The list is
                // sorted by current-culture rules.
                foreach (var value in data.ClubDirectory.Where(x => x != null).Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)) federationFilter.Items.Add(value);
                stateFilter.Items.Clear();
                stateFilter.Items.Add(all);
                foreach (var value in data.ClubDirectory.Where(x => x != null).Select(x => x.State).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)) stateFilter.Items.Add(value);
                // `Convert.ToString` on a null selection gives "", which matches no real entry, so
                // the first fill after `Build` selects the placeholder.
                object federationMatch = federationFilter.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), selectedFederation, StringComparison.OrdinalIgnoreCase));
                object stateMatch = stateFilter.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), selectedState, StringComparison.OrdinalIgnoreCase));
                federationFilter.SelectedItem = federationMatch ?? all;
                stateFilter.SelectedItem = stateMatch ?? all;
            }
            finally
            {
                federationFilter.EndUpdate();
                stateFilter.EndUpdate();
                refreshingFilters = false;
            }
        }

        /// <summary>
        /// Maps a record key to a pair of revision and normalized search text. An entry is reused
        /// only while the record's `Revision` is unchanged, so any edit that should affect search
        /// results must raise `Revision`.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, string>> searchKeyCache = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);

        private string SearchText(ClubDirectoryRecord club)
        {
            if (club == null) return "";
            // Records without an `Id` are keyed by name instead; a record with a null name and no
            // `Id` uses "".
            string cacheKey = string.IsNullOrWhiteSpace(club.Id) ? club.Name ?? "" : club.Id;
            Tuple<int, string> cached;
            if (searchKeyCache.TryGetValue(cacheKey, out cached) && cached.Item1 == club.Revision) return cached.Item2;
            // Null fields join as empty strings. The combined text goes through the same
            // `SearchKey` normalization as the typed query, so both sides of the later `Contains`
            // test are in the same form.
            string key = W31ClubDirectoryTools.SearchKey(string.Join(" ",
                club.Name, club.ShortName, club.PostalCode, club.City, club.State, club.Federation,
                club.StateFederation, club.District, club.OrganizationCode, club.AliasesText,
                club.Email, club.ContactName, club.ContactRole, club.ContactEmail, club.Phone,
                club.StreetAddress, club.AdditionalContactsText));
            searchKeyCache[cacheKey] = Tuple.Create(club.Revision, key);
            return key;
        }

        /// <summary>
        /// Builds a lazy filter chain: every search token must appear in the record's search text,
        /// and federation and state must match case-insensitively. It then refills the grid sorted
        /// by name and city, restores the previous selection by `Id` (otherwise the first row), and
        /// refreshes the preview once.
        /// </summary>
        private void RefreshGrid()
        {
            if (grid == null) return;
            string selectedId = Selected() != null ? Selected().Id ?? "" : "";
            string text = W31ClubDirectoryTools.SearchKey(search == null ? "" : search.Text);
            // `SelectedIndex` 0 is the placeholder and -1 means nothing is selected; both mean no
            // federation filter.
            string federation = federationFilter == null || federationFilter.SelectedIndex <= 0 ? "" : Convert.ToString(federationFilter.SelectedItem);
            string state = stateFilter == null || stateFilter.SelectedIndex <= 0 ? "" : Convert.ToString(stateFilter.SelectedItem);
            IEnumerable<ClubDirectoryRecord> clubs = data.ClubDirectory.Where(x => x != null);
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Tokens are combined with AND; for example, the query "muster 123" keeps only
                // records whose search text contains both "muster" and "123", in any order.
                string[] tokens = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                clubs = clubs.Where(x =>
                {
                    string haystack = SearchText(x);
                    return tokens.All(token => haystack.Contains(token));
                });
            }
            if (!string.IsNullOrWhiteSpace(federation))
                clubs = clubs.Where(x => string.Equals(x.Federation, federation, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(state))
                clubs = clubs.Where(x => string.Equals(x.State, state, StringComparison.OrdinalIgnoreCase));
            DataGridViewRow selectedRow = null;
            refreshingGrid = true;
            try
            {
                grid.Rows.Clear();
                // The filter chain is evaluated here, after the rows were cleared, so it sees the
                // directory as it is now.
                foreach (var club in clubs.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.City, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Shows "name / role", or only the part that is filled in, or an empty cell
                    // when neither is.
                    string contact = string.Join(" / ", new[] { club.ContactName, club.ContactRole }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
                    // The values must stay in the same order as the columns added in `Build`. The
                    // e-mail column prefers the contact e-mail and falls back to the general
                    // address, as the preview does.
                    int index = grid.Rows.Add(
                        (club.Active ? "" : W500Localization.ProgramText("[inaktiv] ")) + club.Name,
                        club.ShortName, club.PostalCode, club.City, club.Federation,
                        string.IsNullOrWhiteSpace(club.ContactEmail) ? club.Email : club.ContactEmail,
                        contact,
                        club.PreferredDispatch,
                        string.IsNullOrWhiteSpace(club.LogoDataBase64) ? "–" : W500Localization.ProgramText("vorhanden"));
                    // `Selected` reads the record back from this `Tag`, so every row must get one.
                    grid.Rows[index].Tag = club;
                    if (!club.Active) grid.Rows[index].DefaultCellStyle.ForeColor = Color.Gray;
                    // Only the first row with the same `Id` is taken. A record without an `Id` can
                    // never be reselected, so the selection falls back to the first row.
                    if (selectedRow == null && !string.IsNullOrWhiteSpace(selectedId) && string.Equals(club.Id ?? "", selectedId, StringComparison.OrdinalIgnoreCase))
                        selectedRow = grid.Rows[index];
                }
                // Adding rows can leave a row selected; clearing first makes sure that exactly one
                // row, the chosen one, ends up selected.
                grid.ClearSelection();
                if (grid.Rows.Count > 0)
                {
                    if (selectedRow == null) selectedRow = grid.Rows[0];
                    selectedRow.Selected = true;
                    // Moving the current cell as well keeps keyboard navigation starting from the
                    // selected row.
                    if (selectedRow.Cells.Count > 0) grid.CurrentCell = selectedRow.Cells[0];
                }
            }
            finally { refreshingGrid = false; }
            // Runs after the flag is reset, so it uses the final selection rather than one of the
            // intermediate states.
            UpdatePreview();
        }

        /// <summary>
        /// Rebuilds the preview image and status text only when the selected record's `Id`,
        /// `Revision` or logo data differ from what is shown. The old image is disposed before it
        /// is replaced so its image resources are freed. With no selection, the cache is reset so
        /// the next selected club always rebuilds.
        /// </summary>
        private void UpdatePreview()
        {
            var club = Selected();
            if (club == null)
            {
                Image oldImage = logoPreview.Image;
                logoPreview.Image = null;
                if (oldImage != null) oldImage.Dispose();
                previewRecordId = "";
                previewRevision = -1;
                previewLogoData = "";
                status.Text = W500Localization.ProgramText("Kein Verein ausgewählt");
                return;
            }
            string id = club.Id ?? "";
            string logo = club.LogoDataBase64 ?? "";
            // The logo text is compared as well as the revision, so a logo that changes without a
            // revision change still refreshes the preview.
            if (!string.Equals(previewRecordId, id, StringComparison.OrdinalIgnoreCase)
                || previewRevision != club.Revision
                || !string.Equals(previewLogoData, logo, StringComparison.Ordinal))
            {
                Image previousImage = logoPreview.Image;
                logoPreview.Image = null;
                if (previousImage != null) previousImage.Dispose();
                previewRecordId = id;
                previewRevision = club.Revision;
                previewLogoData = logo;
                logoPreview.Image = W31ClubDirectoryTools.ImageFromRecord(club);
                string email = string.IsNullOrWhiteSpace(club.ContactEmail) ? club.Email : club.ContactEmail;
                status.Text = club.DisplayName + "\r\n" + (string.IsNullOrWhiteSpace(email) ? W500Localization.ProgramText("Keine E-Mail hinterlegt") : email) + "\r\n" + (string.IsNullOrWhiteSpace(club.LogoDataBase64) ? W500Localization.ProgramText("Kein Logo hinterlegt") : W500Localization.ProgramText("Logo lokal gespeichert · ") + club.LogoFileName) + (club.Active ? "" : W500Localization.ProgramText(" · INAKTIV"));
            }
        }

        /// <summary>
        /// Cache of what the preview currently shows; `previewRevision` -1 marks that nothing is
        /// shown.
        /// </summary>
        private string previewRecordId = "";
        private int previewRevision = -1;
        private string previewLogoData = "";

        /// <summary>
        /// Protection is decided by the club name alone, through
        /// `W3DataTools.IsFixedPersonalizedOrganization`.
        /// </summary>
        private bool IsProtectedPersonalizedClub(ClubDirectoryRecord club)
        {
            return club != null && W3DataTools.IsFixedPersonalizedOrganization(club.Name);
        }
        /// <summary>
        /// Does nothing when no row is selected; otherwise opens the editor for the selected
        /// record.
        /// </summary>
        private void EditSelected() { var club = Selected(); if (club != null) EditClub(club); }

        /// <summary>
        /// Opens a modal editor bound to a new or existing record. The protection check comes
        /// before the read-only check, so the lock message appears even in read-only mode. Fields
        /// are copied back into the record only in the Save handler, so Cancel leaves it untouched,
        /// and a new record joins the directory only on Save.
        /// </summary>
        private void EditClub(ClubDirectoryRecord club)
        {
            if (IsProtectedPersonalizedClub(club))
            {
                W500Localization.ShowMessage("Dieser Verein ist in dieser personalisierten Ausgabe fest hinterlegt und kann nicht geändert werden.", "Personalisierung gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (readOnly) return;
            bool isNew = club == null;
            var target = club ?? new ClubDirectoryRecord();
            using (var form = new Form())
            {
            form.Text = isNew ? "Verein anlegen" : "Verein bearbeiten";
            form.StartPosition = FormStartPosition.CenterParent;
            form.Size = new Size(1120, 760);
            form.MinimumSize = new Size(980, 720);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            var scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            var table = new TableLayoutPanel();
            table.Dock = DockStyle.Top;
            table.AutoSize = true;
            table.Padding = new Padding(14);
            table.ColumnCount = 4;
            table.RowCount = 15;
            // With `FixedSize`, adding a control beyond the 15 rows times 4 columns throws, so a
            // new field needs `RowCount` and the row styles raised as well. Rows 0 to 12 hold
            // fields, row 13 the hint and row 14 the buttons.
            table.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 13; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            TextBox name = WideField(table, 0, "Vereinsname", target.Name);
            TextBox shortName = Field(table, 1, 0, "Kurzname", target.ShortName);
            // The identifier is derived from the name and the stored code, and cannot be edited;
            // Save derives it again from the name and this box.
            TextBox code = Field(table, 1, 2, "Vereinskennung", W3DataTools.AssignedOrganizationCode(target.Name, target.OrganizationCode));
            code.ReadOnly = true;
            code.BackColor = SystemColors.Control;
            TextBox street = WideField(table, 2, "Straße und Hausnummer", target.StreetAddress);
            TextBox postal = Field(table, 3, 0, "Postleitzahl", target.PostalCode);
            TextBox city = Field(table, 3, 2, "Ort", target.City);
            TextBox state = Field(table, 4, 0, "Bundesland", target.State);
            // Offers the federations returned for `data`. A stored federation that is not in this
            // list selects the blank entry, and saving then clears it.
            ComboBox federation = ComboField(table, 4, 2, "Zugeordneter Verband", W3DataTools.AvailableFederations(data), target.Federation);
            TextBox stateFederation = Field(table, 5, 0, "Landesverband", target.StateFederation);
            TextBox district = Field(table, 5, 2, "Bezirk/Kreis/Gruppe", target.District);
            TextBox website = Field(table, 6, 0, "Website", target.Website);
            TextBox email = Field(table, 6, 2, "Allgemeine E-Mail", target.Email);
            TextBox contactName = Field(table, 7, 0, "Ansprechpartner", target.ContactName);
            TextBox contactRole = Field(table, 7, 2, "Funktion", target.ContactRole);
            TextBox contactEmail = Field(table, 8, 0, "Kontakt-E-Mail", target.ContactEmail);
            TextBox phone = Field(table, 8, 2, "Telefon", target.Phone);
            TextBox furtherContacts = WideField(table, 9, "Weitere Kontakte", target.AdditionalContactsText);
            ComboBox dispatch = ComboField(table, 10, 0, "Bevorzugte Ausgabe", new[] { "E-Mail-Programm", "SMTP", "PDF" }, target.PreferredDispatch);
            // `DateTime.MinValue` stands for "never checked": the check box starts cleared and the
            // picker shows today's date only as a placeholder.
            var contactCheck = new DateTimePicker { Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 7), Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = target.LastContactCheck != DateTime.MinValue, Value = target.LastContactCheck == DateTime.MinValue ? DateTime.Today : target.LastContactCheck };
            table.Controls.Add(new Label { Text = "Kontakt geprüft am", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 2, 10);
            table.Controls.Add(contactCheck, 3, 10);
            TextBox aliases = Field(table, 11, 0, "Suchbegriffe/Aliase", target.AliasesText);
            TextBox source = Field(table, 11, 2, "Datenquelle", target.DataSource);
            TextBox logoSource = WideField(table, 12, "Logo-Herkunft", target.LogoSourceNote);
            var hint = new Label();
            hint.Dock = DockStyle.Fill;
            hint.TextAlign = ContentAlignment.MiddleLeft;
            hint.AutoSize = false;
            hint.Text = "Für Einladungen wird bevorzugt die Kontakt-E-Mail verwendet; fehlt sie, verwendet W die allgemeine E-Mail-Adresse. Weitere Kontakte können z. B. als Funktion | Name | E-Mail erfasst werden.";
            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            var save = Button("Speichern", null);
            var cancel = Button("Abbrechen", null);
            cancel.Click += (sender,e) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
            // Requires a non-blank name, trims each text field, and marks the record as active,
            // user-defined and local. Saving an inactive club therefore reactivates it. `Revision`
            // becomes at least 2; for example, 0 becomes 2 and 5 becomes 6.
            save.Click += (sender,e) =>
                {
                    if (string.IsNullOrWhiteSpace(name.Text)) { W500Localization.ShowMessage("Bitte einen Vereinsnamen eingeben."); name.Focus(); return; }
                    target.Name = name.Text.Trim();
                    target.ShortName = shortName.Text.Trim();
                    target.StreetAddress = street.Text.Trim();
                    target.PostalCode = postal.Text.Trim();
                    target.City = city.Text.Trim();
                    target.State = state.Text.Trim();
                    target.Federation = federation.SelectedItem == null ? "" : Convert.ToString(federation.SelectedItem, CultureInfo.InvariantCulture).Trim();
                    target.StateFederation = stateFederation.Text.Trim();
                    target.District = district.Text.Trim();
                    target.Website = website.Text.Trim();
                    target.Email = email.Text.Trim();
                    target.ContactName = contactName.Text.Trim();
                    target.ContactRole = contactRole.Text.Trim();
                    target.ContactEmail = contactEmail.Text.Trim();
                    target.Phone = phone.Text.Trim();
                    target.AdditionalContactsText = furtherContacts.Text.Trim();
                    // The default is used only when nothing is selected; choosing the blank first
                    // entry stores an empty string.
                    target.PreferredDispatch = dispatch.SelectedItem == null ? "E-Mail-Programm" : Convert.ToString(dispatch.SelectedItem, CultureInfo.InvariantCulture);
                    // An unchecked picker stores `MinValue`, so the next edit shows the box
                    // unchecked again; only the date part is kept.
                    target.LastContactCheck = contactCheck.Checked ? contactCheck.Value.Date : DateTime.MinValue;
                    target.OrganizationCode = W3DataTools.AssignedOrganizationCode(target.Name, code.Text);
                    target.AliasesText = aliases.Text.Trim();
                    target.DataSource = source.Text.Trim();
                    target.LogoSourceNote = logoSource.Text.Trim();
                    target.Active = true;
                    target.UserDefined = true;
                    target.ModifiedAt = DateTime.Now;
                    target.Revision = Math.Max(1, target.Revision) + 1;
                    target.SourceSystem = "W";
                    target.RecordStatus = "aktiv";
                    target.DataStatus = "lokal";
                    // The record is added to the directory only here, for a new club. The name
                    // goes into `data.Clubs` only if no entry matches it case-insensitively.
                    if (isNew) data.ClubDirectory.Add(target);
                    if (!data.Clubs.Any(x => string.Equals(x, target.Name, StringComparison.OrdinalIgnoreCase))) data.Clubs.Add(target.Name);
                    W31ClubDirectoryTools.SynchronizeOrganization(data, target);
                    DataChanged = true;
                    // Persisting happens before the dialog closes, so the grid refresh below shows
                    // saved data.
                    if (saveAction != null) saveAction();
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            table.Controls.Add(hint, 0, 13); table.SetColumnSpan(hint, 4);
            table.Controls.Add(buttons, 0, 14); table.SetColumnSpan(buttons, 4);
            scroll.Controls.Add(table);
            form.Controls.Add(scroll);
            // Refreshes only on OK, because a saved club may bring a new federation or state value
            // that the filter lists must offer.
            if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK)
            {
                RefreshFilters();
                RefreshGrid();
            }
            }
        }

        /// <summary>
        /// Places the label in `labelColumn` and the text box in the next column; a null value
        /// shows as an empty box.
        /// </summary>
        private TextBox Field(TableLayoutPanel table, int row, int labelColumn, string label, string value)
        {
            var labelControl = new Label(); labelControl.Text = label; labelControl.Dock = DockStyle.Fill; labelControl.TextAlign = ContentAlignment.MiddleLeft; labelControl.AutoEllipsis = true;
            var box = new TextBox(); box.Text = value ?? ""; box.Dock = DockStyle.Fill; box.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(labelControl, labelColumn, row);
            table.Controls.Add(box, labelColumn + 1, row);
            return box;
        }

        /// <summary>
        /// Spans the box across columns 1 to 3 so long values such as the name and street use the
        /// full width.
        /// </summary>
        private TextBox WideField(TableLayoutPanel table, int row, string label, string value)
        {
            var box = Field(table, row, 0, label, value);
            table.SetColumnSpan(box, 3);
            return box;
        }

        /// <summary>
        /// The first item is always blank, followed by the distinct non-blank values, with case
        /// ignored. The stored value is selected by a case-insensitive match; a blank or unmatched
        /// value selects the blank entry, so the list never starts without a selection.
        /// </summary>
        private ComboBox ComboField(TableLayoutPanel table, int row, int labelColumn, string label, IEnumerable<string> values, string value)
        {
            var labelControl = new Label(); labelControl.Text = label; labelControl.Dock = DockStyle.Fill; labelControl.TextAlign = ContentAlignment.MiddleLeft; labelControl.AutoEllipsis = true;
            var box = new ComboBox(); box.Dock = DockStyle.Fill; box.DropDownStyle = ComboBoxStyle.DropDownList; box.Margin = new Padding(3, 7, 3, 7);
            box.Items.Add("");
            foreach (string item in values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                box.Items.Add(item);
            }
            object selected = box.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(value) && selected != null) box.SelectedItem = selected; else box.SelectedIndex = 0;
            table.Controls.Add(labelControl, labelColumn, row);
            table.Controls.Add(box, labelColumn + 1, row);
            return box;
        }

        /// <summary>
        /// Steps in order: read-only check, selection check, protection check, a permission prompt
        /// that defaults to No, file selection, a 10 MB size check, keeping a copy of the original,
        /// normalization, and storage as Base64 PNG in the record. Any failure from the size check
        /// onward shows one error message.
        /// </summary>
        private void ImportLogo()
        {
            if (readOnly) return;
            var club = Selected();
            if (club == null) return;
            if (IsProtectedPersonalizedClub(club))
            {
                W500Localization.ShowMessage("Das fest hinterlegte Vereinslogo dieser personalisierten Ausgabe kann nicht ersetzt werden.", "Logo gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (W500Localization.ShowMessage("Es dürfen nur Logos verwendet werden, zu deren Nutzung der Anwender oder der betreffende Verein berechtigt ist. Das Logo wird ausschließlich lokal im W-Datenbestand gespeichert und nicht automatisch weitergegeben.\n\nBerechtigung bestätigen und Datei auswählen?", "Nutzungsberechtigung für Vereinslogo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("Bilddateien (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif");
                dialog.Title = W500Localization.ProgramText("Vereinslogo für ") + club.Name + W500Localization.ProgramText(" auswählen");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var logoFile = new FileInfo(dialog.FileName);
                    // 10485760 is 10 × 1024 × 1024 bytes. The check happens before the file is
                    // decoded, so oversized files are never loaded.
                    if (logoFile.Length > 10485760L)
                        throw new InvalidDataException("Die Bilddatei ist größer als 10 MB.");
                    // Das gewählte Original im W-Datenbestand archivieren.
                    W1810LogoTransparency.PreserveOriginal(dialog.FileName, W400Edition.DataSubfolder, "Vereinslogo-" + club.Name);
                    // `Image.FromFile` keeps the file open until disposal, which `using` ensures.
                    // The result is re-encoded as PNG whatever the source format was, which is why
                    // the MIME type is fixed to image/png.
                    using (var image = Image.FromFile(dialog.FileName))
                    using (var normalized = NormalizeImage(image, 1200, 1200))
                    using (var stream = new MemoryStream())
                    {
                        normalized.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        club.LogoDataBase64 = Convert.ToBase64String(stream.ToArray());
                    }
                    // The file name records the chosen source file, while the stored data is the
                    // normalized PNG.
                    club.LogoFileName = Path.GetFileName(dialog.FileName);
                    club.LogoMimeType = "image/png";
                    club.LogoUsageConfirmed = true;
                    // A source note the user already entered is kept; the default text is written
                    // only when the note is blank.
                    club.LogoSourceNote = string.IsNullOrWhiteSpace(club.LogoSourceNote) ? "Vom Anwender lokal importiert" : club.LogoSourceNote;
                    club.ModifiedAt = DateTime.Now;
                    club.Revision = Math.Max(1, club.Revision) + 1;
                    DataChanged = true;
                    if (saveAction != null) saveAction();
                    RefreshGrid();
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage("Das Logo konnte nicht importiert werden.\n\n" + ex.Message, "Logoimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Passes the bounds on to `W1810LogoTransparency.PrepareLogo`; `ImportLogo` calls it with
        /// 1200 × 1200.
        /// </summary>
        private Bitmap NormalizeImage(Image source, int maxWidth, int maxHeight)
        {
            return W1810LogoTransparency.PrepareLogo(source, maxWidth, maxHeight);
        }

        /// <summary>
        /// Returns silently when nothing is selected or the club has no logo. After confirmation it
        /// clears the logo data, file name, MIME type and usage confirmation, and keeps the source
        /// note.
        /// </summary>
        private void RemoveLogo()
        {
            if (readOnly) return;
            var club = Selected();
            if (club == null || string.IsNullOrWhiteSpace(club.LogoDataBase64)) return;
            if (IsProtectedPersonalizedClub(club))
            {
                W500Localization.ShowMessage("Das fest hinterlegte Vereinslogo dieser personalisierten Ausgabe kann nicht entfernt werden.", "Logo gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!W343DeletionSafety.Confirm(this, "Vereinslogo endgültig entfernen", "Verein: " + club.Name, "Abhängige lokale Logodateien: 1")) return;
            club.LogoDataBase64 = "";
            club.LogoFileName = "";
            club.LogoMimeType = "";
            club.LogoUsageConfirmed = false;
            club.ModifiedAt = DateTime.Now;
            club.Revision = Math.Max(1, club.Revision) + 1;
            DataChanged = true;
            if (saveAction != null) saveAction();
            RefreshGrid();
        }

        /// <summary>
        /// Flips `Active` and keeps `RecordStatus` in step ("aktiv" or "inaktiv"). Inactive clubs
        /// stay in the grid, shown in gray with a prefix.
        /// </summary>
        private void ToggleActive()
        {
            if (readOnly) return;
            var club = Selected();
            if (club == null) return;
            if (IsProtectedPersonalizedClub(club))
            {
                W500Localization.ShowMessage("Dieser Verein ist in dieser personalisierten Ausgabe fest hinterlegt und kann nicht deaktiviert werden.", "Verein gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            club.Active = !club.Active;
            club.RecordStatus = club.Active ? "aktiv" : "inaktiv";
            club.ModifiedAt = DateTime.Now;
            club.Revision = Math.Max(1, club.Revision) + 1;
            DataChanged = true;
            if (saveAction != null) saveAction();
            RefreshGrid();
        }

        // Übernimmt den ausgewählten Verein in die Vereinsliste.
        private void AddSelectedToClubList()
        {
            if (readOnly) return;
            ClubDirectoryRecord club = Selected();
            if (club == null) return;
            bool added = !data.Clubs.Any(x => string.Equals(x, club.Name, StringComparison.OrdinalIgnoreCase));
            if (added) data.Clubs.Add(club.Name);
            if (added && !readOnly)
            {
                DataChanged = true;
                if (saveAction != null) saveAction();
            }
            W500Localization.ShowMessage("„" + club.Name + "“ steht jetzt in den Vereinsauswahllisten zur Verfügung.", "Verein übernommen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Writes a header with 21 semicolon-separated columns and one sample row, the same
        /// separator `ParseCsvLine` splits on. `UTF8Encoding(true)` writes a byte order mark so
        /// spreadsheet programs detect UTF-8.
        /// </summary>
        private void ExportCsvTemplate()
        {
            using (var dialog = new SaveFileDialog { Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"), FileName = "W-Club-Directory-Template.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                sb.AppendLine("Vereinsname;Kurzname;Strasse;PLZ;Ort;Bundesland;Verband;Landesverband;Bezirk_Kreis_Landesgruppe;Website;E-Mail;Ansprechpartner;Funktion;Kontakt-E-Mail;Telefon;Weitere_Kontakte;Bevorzugte_Ausgabe;Kontakt_geprueft_am;Vereinskennung;Aliase;Datenquelle");
                sb.AppendLine("Beispiel-Schützenverein;BSV;Musterweg 1;12345;Beispielstadt;Hessen;DSB;Hessischer Schützenverband;;https://beispiel.de;info@beispiel.de;Erika Beispiel;Schriftführerin;erika@beispiel.de;01234 56789;Sportleiter | Max Beispiel | sport@beispiel.de;E-Mail-Programm;12.08.2026;;BSV Beispiel;Vom Verein bereitgestellt");
                File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
                W500Localization.ShowMessage("CSV-Vorlage wurde erstellt.");
            }
        }

        /// <summary>
        /// Refused in read-only or client mode, and when either delegate is missing. The plan is
        /// read against the full snapshot and must still match this form's `data`. The user reviews
        /// the plan, and the delegate commits it. Any failure up to the commit returns without
        /// setting `DataChanged`. `saveAction` is not called on this path.
        /// </summary>
        private void ImportCsv()
        {
            if (readOnly || W6100MultiUser.ClientModeSelected)
            {
                MessageBox.Show(this, W2510ClubText.T("ReadOnly"), W2510ClubText.T("Failed"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (fullSnapshotProvider == null || commitImport == null)
            {
                MessageBox.Show(this, W2510ClubText.T("Unavailable"), W2510ClubText.T("Failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv");
                dialog.Title = W500Localization.ProgramText("Offline-Vereinsdaten importieren");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                W2510ClubImportPlan plan;
                string result;
                try
                {
                    plan = W2510ClubImportPlan.Read(fullSnapshotProvider(), dialog.FileName);
                    if (!plan.ClubSectionsMatch(data))
                        throw new InvalidDataException(W2510ClubText.T("Changed"));
                    // Declining the review returns before the commit, so nothing changes.
                    if (!W2510ClubImportUi.Review(this, plan)) return;
                    result = commitImport(plan);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, W2510ClubText.T("Failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Set right after the commit and before the refresh, so the owner learns of the
                // change even if redrawing fails.
                DataChanged = true;
                // A refresh failure still reports the committed result, together with the error,
                // as a warning rather than as a failed import.
                try { RefreshFilters(); RefreshGrid(); }
                catch (Exception ex) { MessageBox.Show(this, W2510ClubText.T("Success") + "\r\n" + result + "\r\n\r\n" + ex.Message, W2510ClubText.T("Preview"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                MessageBox.Show(this, W2510ClubText.T("Success") + "\r\n" + result + "\r\n\r\n" + W2510ClubImportUi.Summary(plan), W2510ClubText.T("Preview"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Splits one line on semicolons. Double quotes switch quoted mode, and inside quotes a
        /// doubled quote gives one literal quote. For example, `a;"b;c";"d""e"` gives a, b;c and
        /// d"e. An empty or null line gives one empty field, and an unclosed quote makes the rest
        /// of the line one field.
        /// </summary>
        internal static List<string> ParseCsvLine(string line)
        {
            var values = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line ?? "").Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == ';' && !quoted) { values.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            values.Add(current.ToString());
            return values;
        }

        /// <summary>
        /// Looks up a column by header name; an unknown name or a row too short for the index gives
        /// "". Whether names match case-insensitively depends on the comparer of the `map` passed
        /// in.
        /// </summary>
        internal static string CsvValue(List<string> values, Dictionary<string, int> map, string name)
        {
            int index;
            if (!map.TryGetValue(name, out index) || index < 0 || index >= values.Count) return "";
            return values[index];
        }

        /// <summary>
        /// Accepts German dotted dates, ISO dates, slash dates, and the dotted and ISO forms with a
        /// time, all under the invariant culture. The single-letter patterns such as `d.M.yyyy`
        /// allow day and month without a leading zero. Null input is treated as "" and fails.
        /// </summary>
        internal static bool TryParseImportedDate(string text, out DateTime date)
        {
            string[] formats = {
                "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
                "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
            };
            return DateTime.TryParseExact((text ?? "").Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out date);
        }
    }
}
