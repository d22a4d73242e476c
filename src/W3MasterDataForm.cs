/*
 * Runs a modal window for editing the master data in a shared AppData instance. The first tab
 * holds organizations and federations, the second holds shooters with their memberships, and the
 * third shows a read-only summary of the data model. Each edit opens a small dialog built on the
 * fly, whose Übernehmen handler checks the input and writes straight into the records or lists of
 * data; on success the form marks changes and rebuilds the affected grid. Grid rows carry record
 * Ids in their Tag, and lookups by those Ids link a grid selection to its record. Saving goes
 * through the supplied save action: it runs on Speichern, and on Zurück or on closing only when
 * something changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Keeps no copy of the data it edits, so every accepted dialog changes the shared records
    /// immediately, before any save action runs.
    /// </summary>
    internal class W3MasterDataForm : Form
    {
        /// <summary>
        /// Shared data object that every edit changes in place; nothing here keeps an earlier state
        /// to roll back to.
        /// </summary>
        private readonly AppData data;
        /// <summary>
        /// Supplied by the caller and the only way this form persists anything; when it is null,
        /// saving does nothing.
        /// </summary>
        private readonly Action saveAction;
        /// <summary>
        /// The three grid fields are assigned by the tab builders and stay null until BuildUi has
        /// run, which the refresh methods check.
        /// </summary>
        private DataGridView organizationGrid;
        private DataGridView memberGrid;
        private DataGridView membershipGrid;
        /// <summary>
        /// Id of the member whose memberships are listed and to whom new memberships are attached.
        /// It is set from the member grid's selection.
        /// </summary>
        private string selectedMemberId;
        /// <summary>
        /// Set by every accepted edit, delete or move, and cleared once the save action has run, so
        /// leaving the form saves only when needed.
        /// </summary>
        private bool pendingChanges;
        /// <summary>
        /// Unlike pendingChanges, this stays true after a save, so the caller can tell afterwards
        /// that the data was altered during the session.
        /// </summary>
        internal bool DataChanged { get; private set; }

        /// <summary>
        /// The order here matters: data is prepared first, then the controls are built, and only
        /// then are the grids filled.
        /// </summary>
        public W3MasterDataForm(AppData appData, Action save)
        {
            data = appData;
            saveAction = save;
            // Called before BuildUi, so the model tab and the first grid fill read data that has
            // already gone through EnsureW3Data.
            W3DataTools.EnsureW3Data(data);
            Text = W400Edition.VersionText + " – " + W500Localization.ProgramText("4.1 Verbände, Organisationen und Mitgliedschaften");
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = false;
            W5209ResponsiveLayout.SuppressOuterFormScroll(this);
            Size = new Size(1180, 760);
            MinimumSize = new Size(960, 620);
            // The grids must exist before the two refresh calls fill them; the refresh methods
            // return early while their grid is still null.
            BuildUi();
            RefreshOrganizations();
            // RefreshMembers also selects a member and loads that member's memberships, so the
            // lower grid is filled here too.
            RefreshMembers();
            // Closing by any route, including the window's close box, still saves pending edits.
            FormClosing += (a, b) => PersistPending();
        }

        /// <summary>
        /// Danger buttons are the delete actions, shown in dark red bold. A null handler leaves the
        /// button without a click action.
        /// </summary>
        private Button Button(string text, EventHandler handler, bool danger)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Height = 32;
            button.Padding = new Padding(8, 2, 8, 2);
            if (danger)
            {
                button.ForeColor = Color.DarkRed;
                button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            }
            if (handler != null) button.Click += handler;
            return button;
        }

        /// <summary>
        /// Read-only grids with single full-row selection, so SelectedRows[0] is the one chosen row
        /// and all changes go through the dialogs.
        /// </summary>
        private DataGridView Grid()
        {
            return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false };
        }

        private FlowLayoutPanel Toolbar()
        {
            // Wrapping is on so toolbar buttons flow onto further lines when the window is too
            // narrow for one row.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, AutoScroll = false, WrapContents = true, Padding = new Padding(4) };
        }

        /// <summary>
        /// Builds the three tabs in order; each tab builder also assigns the grid fields it owns.
        /// </summary>
        private void BuildUi()
        {
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(BuildOrganizationsTab());
            tabs.TabPages.Add(BuildMembersTab());
            tabs.TabPages.Add(BuildModelTab());
            Controls.Add(tabs);
        }

        private TabPage BuildOrganizationsTab()
        {
            TabPage page = new TabPage("4.1.1 Verbände und Organisationen");
            // Three rows: a toolbar, the grid taking the remaining height, and a bottom bar. The
            // absolute heights match the values later passed to BindWrappedFlowHeight.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, RowStyles = { new RowStyle(SizeType.Absolute, 54), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 52) } };
            FlowLayoutPanel top = Toolbar();
            top.Controls.Add(Button("3.1.01 Neu", (a,b)=>EditOrganization(null), false));
            top.Controls.Add(Button("3.1.02 Bearbeiten", (a,b)=>EditSelectedOrganization(), false));
            top.Controls.Add(Button("3.1.03 Löschen", (a,b)=>DeleteSelectedOrganization(), true));
            top.Controls.Add(Button("4.1.04 Nach oben", (a,b)=>MoveOrganization(-1), false));
            top.Controls.Add(Button("4.1.05 Nach unten", (a,b)=>MoveOrganization(1), false));
            // The alphabetical view changes only the display. The next refresh without an
            // argument, after an edit, delete or move, goes back to manual order.
            top.Controls.Add(Button("3.1.06 Alphabetisch anzeigen", (a,b)=>RefreshOrganizations(true), false));
            top.Controls.Add(Button("3.1.07 Manuelle Reihenfolge", (a,b)=>RefreshOrganizations(false), false));
            top.Controls.Add(Button("W-10-10 Drucken", (a,b)=>PrintOrganizations(), false));

            organizationGrid = Grid();
            organizationGrid.BorderStyle = BorderStyle.None;
            organizationGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            organizationGrid.Columns.Add("Code", "W-31.10 Vereinskennung");
            organizationGrid.Columns.Add("Name", "W-31.20 Organisation");
            organizationGrid.Columns.Add("Type", "W-31.30 Ebene / Typ");
            organizationGrid.Columns.Add("Federation", "W-31.40 Zugeordneter Verband");
            organizationGrid.Columns.Add("Path", "W-31.50 Hierarchie");
            organizationGrid.Columns.Add("Status", "W-31.60 Status");
            // Double-clicking a row opens the same editor as the Bearbeiten button.
            organizationGrid.CellDoubleClick += (a,b)=>EditSelectedOrganization();
            FlowLayoutPanel bottom = Toolbar();
            bottom.FlowDirection = FlowDirection.RightToLeft;
            // PersistPending runs first and clears pendingChanges, so the FormClosing handler
            // raised by Close finds nothing left to save and the save action runs once.
            bottom.Controls.Add(Button("4.1.98 Zurück", (a,b)=>{ PersistPending(); Close(); }, false));
            // Speichern saves unconditionally but leaves the form open.
            bottom.Controls.Add(Button("4.1.99 Speichern", (a,b)=>Persist(), false));
            table.Controls.Add(top, 0, 0);
            table.Controls.Add(organizationGrid, 0, 1);
            table.Controls.Add(bottom, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(top, 54);
            W5209ResponsiveLayout.BindWrappedFlowHeight(bottom, 52);
            page.Controls.Add(table);
            return page;
        }

        private TabPage BuildMembersTab()
        {
            TabPage page = new TabPage("4.1.2 Schützen und Mitgliedschaften");
            // Members sit in the upper pane and the selected member's memberships in the lower
            // pane.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            TableLayoutPanel memberPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, RowStyles = { new RowStyle(SizeType.Absolute, 50), new RowStyle(SizeType.Percent, 100) } };
            FlowLayoutPanel memberTop = Toolbar();
            memberTop.Controls.Add(Button("3.1.21 Schütze neu", (a,b)=>EditMember(null), false));
            memberTop.Controls.Add(Button("3.1.22 Schütze bearbeiten", (a,b)=>EditSelectedMember(), false));
            memberTop.Controls.Add(Button("3.1.23 Schütze löschen", (a,b)=>DeleteSelectedMember(), true));
            memberGrid = Grid();
            memberGrid.Columns.Add("Name", "W-31.110 Schütze");
            memberGrid.Columns.Add("Birth", "W-31.120 Geburtsdatum");
            memberGrid.Columns.Add("Gender", "W-31.130 Geschlecht");
            memberGrid.Columns.Add("Club", "W-31.140 bisheriger Verein");
            memberGrid.Columns.Add("Status", "W-31.150 Status");
            // Each selection change reloads the membership grid for the newly selected member.
            memberGrid.SelectionChanged += (a,b)=>SelectMemberFromGrid();
            memberGrid.CellDoubleClick += (a,b)=>EditSelectedMember();
            memberPanel.Controls.Add(memberTop, 0, 0);
            memberPanel.Controls.Add(memberGrid, 0, 1);
            W5209ResponsiveLayout.BindWrappedFlowHeight(memberTop, 50);
            split.Panel1.Controls.Add(memberPanel);

            TableLayoutPanel membershipPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, RowStyles = { new RowStyle(SizeType.Absolute, 50), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 48) } };
            FlowLayoutPanel membershipTop = Toolbar();
            membershipTop.Controls.Add(Button("3.1.31 Mitgliedschaft hinzufügen", (a,b)=>EditMembership(null), false));
            membershipTop.Controls.Add(Button("3.1.32 Mitgliedschaft bearbeiten", (a,b)=>EditSelectedMembership(), false));
            membershipTop.Controls.Add(Button("3.1.33 Mitgliedschaft löschen", (a,b)=>DeleteSelectedMembership(), true));
            membershipTop.Controls.Add(Button("4.1.04 Nach oben", (a,b)=>MoveMembership(-1), false));
            membershipTop.Controls.Add(Button("4.1.05 Nach unten", (a,b)=>MoveMembership(1), false));
            membershipGrid = Grid();
            membershipGrid.Columns.Add("Federation", "W-31.210 Verband");
            membershipGrid.Columns.Add("Organization", "W-31.220 Verein / Organisation");
            membershipGrid.Columns.Add("MemberNumber", "W-31.230 Mitgliedsnummer");
            membershipGrid.Columns.Add("Period", "W-31.240 Zeitraum");
            membershipGrid.Columns.Add("Primary", "W-31.250 Hauptmitgliedschaft");
            membershipGrid.Columns.Add("Status", "Status");
            membershipGrid.CellDoubleClick += (a,b)=>EditSelectedMembership();
            FlowLayoutPanel membershipBottom = Toolbar();
            membershipBottom.FlowDirection = FlowDirection.RightToLeft;
            // Same pair of exit buttons as on the organization tab, with the same save-once
            // behaviour.
            membershipBottom.Controls.Add(Button("4.1.98 Zurück", (a,b)=>{ PersistPending(); Close(); }, false));
            membershipBottom.Controls.Add(Button("4.1.99 Speichern", (a,b)=>Persist(), false));
            membershipPanel.Controls.Add(membershipTop, 0, 0);
            membershipPanel.Controls.Add(membershipGrid, 0, 1);
            membershipPanel.Controls.Add(membershipBottom, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(membershipTop, 50);
            W5209ResponsiveLayout.BindWrappedFlowHeight(membershipBottom, 48);
            split.Panel2.Controls.Add(membershipPanel);
            page.Controls.Add(split);
            return page;
        }

        /// <summary>
        /// The model tab is plain text built once; its counts are read when the form is constructed
        /// and are not updated by later edits in this form.
        /// </summary>
        private TabPage BuildModelTab()
        {
            TabPage page = new TabPage("3.1.3 Datenmodell");
            TextBox text = new TextBox();
            text.Dock = DockStyle.Fill;
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Font = new Font("Consolas", 10F);
            text.BackColor = Color.White;
            text.Text = W400Edition.VersionText + " – " + W500Localization.ProgramText("gemeinsames, versioniertes Datenmodell") + "\r\n\r\n"
                + W500Localization.ProgramText("• UUID für Schützen, Organisationen, Mitgliedschaften, Wettkämpfe, Starts, Ergebnisse und Disziplinen") + "\r\n"
                + W500Localization.ProgramText("• createdAt / modifiedAt / revision / sourceSystem / recordStatus") + "\r\n"
                + W500Localization.ProgramText("• historische Organisations- und Mitglieds-Snapshots je Start/Ergebnis") + "\r\n"
                + W500Localization.ProgramText("• dynamische Hierarchie: Bund → Landesverband/Region → Bezirk/Kreis → Verein/lokale Organisation") + "\r\n"
                + W500Localization.ProgramText("• Verein → zugeordneter Verband → zugehörige Disziplinen in W und M") + "\r\n"
                + W500Localization.ProgramText("• vorbereitet für späteren M→W-Datenaustausch und Dublettenerkennung") + "\r\n\r\n"
                + W500Localization.ProgramText("Aktueller Schema-Stand: ") + data.Settings.SchemaVersion + "\r\n"
                + W500Localization.ProgramText("Organisationen: ") + data.Organizations.Count + "\r\n"
                + W500Localization.ProgramText("Schützen: ") + data.Members.Count + "\r\n"
                + W500Localization.ProgramText("Mitgliedschaften: ") + data.Memberships.Count + "\r\n"
                + W500Localization.ProgramText("Wettkämpfe: ") + data.Competitions.Count;
            page.Controls.Add(text);
            return page;
        }

        /// <summary>
        /// Default refresh used after edits, deletes and moves, which always shows manual order.
        /// </summary>
        private void RefreshOrganizations()
        {
            RefreshOrganizations(false);
        }

        /// <summary>
        /// Remembers the selected row's Id before clearing, then reselects the row with the same
        /// Id, so the selection survives a rebuild or a change of sort order. Null entries in the
        /// list are skipped.
        /// </summary>
        private void RefreshOrganizations(bool alphabetical)
        {
            if (organizationGrid == null) return;
            string selected = SelectedId(organizationGrid);
            organizationGrid.Rows.Clear();
            IEnumerable<OrganizationRecord> items = data.Organizations.Where(x => x != null);
            // Manual order breaks SortOrder ties by Name with the default string comparison, while
            // the alphabetical view ignores case under the current culture.
            items = alphabetical
                ? items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                : items.OrderBy(x => x.SortOrder).ThenBy(x => x.Name);
            foreach (OrganizationRecord organization in items)
            {
                int row = organizationGrid.Rows.Add(organization.OrganizationCode, organization.Name, organization.OrganizationType, organization.Federation, W3DataTools.OrganizationPath(data, organization), organization.Active ? "aktiv" : "inaktiv");
                // The Id stored in Tag is what SelectedId and SelectRow read back.
                organizationGrid.Rows[row].Tag = organization.Id;
                if (organization.Id == selected) organizationGrid.Rows[row].Selected = true;
            }
        }

        /// <summary>
        /// Prints all non-null organizations in manual order as a landscape table with a header row
        /// on every page. The list is fixed before printing starts, and a row counter shared by the
        /// print handlers splits it across pages.
        /// </summary>
        private void PrintOrganizations()
        {
            // Unlike the grid's manual order, ties on SortOrder are broken by name ignoring case
            // under the current culture.
            List<OrganizationRecord> items = data.Organizations
                .Where(x => x != null)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (items.Count == 0)
            {
                W500Localization.ShowMessage("Es sind keine Verbände oder Organisationen zum Drucken vorhanden.", "W-10-10", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Both counters are captured by the print handlers and carried from page to page;
            // rowIndex is the next record to print.
            int rowIndex = 0;
            int pageNumber = 1;
            using (System.Drawing.Printing.PrintDocument document = new System.Drawing.Printing.PrintDocument())
            {
                document.DocumentName = W500Localization.ProgramText("W-10-10 Verbände und Organisationen");
                document.DefaultPageSettings.Landscape = true;
                // Reset at the start of each print job, so the counters start over if the same
                // document is printed again.
                document.BeginPrint += (a, b) => { rowIndex = 0; pageNumber = 1; };
                document.PrintPage += (sender, e) =>
                {
                    Rectangle area = e.MarginBounds;
                    W6320DemoOutput.DrawWatermark(e.Graphics, area);
                    // Fonts and the pen are created and disposed per page inside the handler.
                    using (Font title = new Font("Segoe UI", 16F, FontStyle.Bold))
                    using (Font subtitle = new Font("Segoe UI", 9F, FontStyle.Bold))
                    using (Font cell = new Font("Segoe UI", 8.5F))
                    using (Font small = new Font("Segoe UI", 8F))
                    using (Pen pen = new Pen(Color.FromArgb(148, 163, 184), 1F))
                    {
                        float y = area.Top;
                        e.Graphics.DrawString(W500Localization.ProgramText("W-10-10  Verbände und Organisationen"), title, Brushes.Black, area.Left, y);
                        y += title.GetHeight(e.Graphics) + 10;
                        e.Graphics.DrawString(W500Localization.ProgramText("Schießsport-Manager W-1.1.3.1 · Stand ") + DateTime.Now.ToString("dd.MM.yyyy"), cell, Brushes.Black, area.Left, y);
                        y += cell.GetHeight(e.Graphics) + 12;
                        // The first four columns are fixed, and the last takes whatever width
                        // remains. With MarginBounds 1000 units wide, the last column gets 1000 −
                        // 665 = 335.
                        float[] widths = { 95f, 260f, 175f, 135f, area.Width - 95f - 260f - 175f - 135f };
                        string[] headers = { "Kennung", "Organisation", "Ebene / Typ", "Verband", "Hierarchie / Status" };
                        float x = area.Left;
                        float headerH = 32f;
                        float rowH = 36f;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            RectangleF r = new RectangleF(x + 3, y + 3, widths[i] - 6, headerH - 6);
                            e.Graphics.DrawString(W500Localization.ProgramText(headers[i]), subtitle, Brushes.Black, r);
                            e.Graphics.DrawRectangle(pen, x, y, widths[i], headerH);
                            x += widths[i];
                        }
                        y += headerH;
                        while (rowIndex < items.Count)
                        {
                            // A row is drawn only if it ends at least 34 units above the bottom
                            // margin, which leaves room for the footer drawn 22 units above it.
                            // With Bottom at 800, a row starting at y 731 would end at 767, past
                            // 766, so it goes to the next page.
                            if (y + rowH > area.Bottom - 34) break;
                            OrganizationRecord item = items[rowIndex];
                            // Null text fields print as empty cells, and the last column joins the
                            // hierarchy path with the active state.
                            string[] values = { item.OrganizationCode ?? "", item.Name ?? "", item.OrganizationType ?? "", item.Federation ?? "", W3DataTools.OrganizationPath(data, item) + (item.Active ? " · aktiv" : " · inaktiv") };
                            x = area.Left;
                            for (int i = 0; i < values.Length; i++)
                            {
                                RectangleF r = new RectangleF(x + 3, y + 3, widths[i] - 6, rowH - 6);
                                // Only the type column (index 2) and the hierarchy and status
                                // column (index 4) go through ProgramText; codes, names and
                                // federations print as stored.
                                e.Graphics.DrawString(i == 2 || i == 4 ? W500Localization.ProgramText(values[i]) : values[i], cell, Brushes.Black, r);
                                e.Graphics.DrawRectangle(pen, x, y, widths[i], rowH);
                                x += widths[i];
                            }
                            y += rowH;
                            rowIndex++;
                        }
                        // The footer shows the current page and the total number of entries, not
                        // the rows on this page.
                        string footer = W500Localization.ProgramText("Seite ") + pageNumber + " · W-10-10 · " + W500Localization.ProgramText("Einträge ") + items.Count;
                        e.Graphics.DrawString(footer, small, Brushes.Black, area.Left, area.Bottom - 22);
                        // Asks for another page while records remain, and the next PrintPage call
                        // resumes at rowIndex.
                        e.HasMorePages = rowIndex < items.Count;
                        if (e.HasMorePages) pageNumber++;
                    }
                };
                // With PrintMode "Direct", compared ignoring case, the job goes straight to the
                // document's printer. Otherwise the user picks a printer, and cancelling the
                // dialog ends the method without printing.
                if (data == null || data.Settings == null || !String.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase))
                {
                    using (PrintDialog dialog = new PrintDialog())
                    {
                        dialog.Document = document;
                        dialog.UseEXDialog = true;
                        // Current page, selection and page ranges are turned off, so the dialog
                        // always prints the whole list.
                        dialog.AllowCurrentPage = false;
                        dialog.AllowSelection = false;
                        dialog.AllowSomePages = false;
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    }
                }
                document.Print();
            }
        }

        /// <summary>
        /// Members are listed by last name, then first name.
        /// </summary>
        private void RefreshMembers()
        {
            if (memberGrid == null) return;
            // Copied first because adding rows can raise SelectionChanged, which would overwrite
            // selectedMemberId before the loop compares rows against it.
            string selected = selectedMemberId;
            memberGrid.Rows.Clear();
            foreach (MemberRecord member in data.Members.OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
            {
                int row = memberGrid.Rows.Add(member.FullName, member.BirthDate, member.Gender, member.Club, member.Active ? "aktiv" : "inaktiv");
                memberGrid.Rows[row].Tag = member.Id;
                if (member.Id == selected) memberGrid.Rows[row].Selected = true;
            }
            // Falls back to the first row when the remembered member is gone, then takes
            // selectedMemberId and the memberships from whatever row is actually selected.
            if (memberGrid.Rows.Count > 0 && memberGrid.SelectedRows.Count == 0) memberGrid.Rows[0].Selected = true;
            SelectMemberFromGrid();
        }

        private void SelectMemberFromGrid()
        {
            selectedMemberId = SelectedId(memberGrid);
            RefreshMemberships();
        }

        private void RefreshMemberships()
        {
            // Mono's DataGridView clears its selection while it is disposed, and after
            // RefreshMembers it can hold two selected rows despite MultiSelect being off, so the
            // member grid can still report a selection once the membership grid is gone.
            if (membershipGrid == null || membershipGrid.IsDisposed) return;
            membershipGrid.Rows.Clear();
            // Shows only the selected member's memberships, ordered by SortOrder and then by
            // organization name.
            foreach (MembershipRecord membership in data.Memberships.Where(x => x != null && x.MemberId == selectedMemberId).OrderBy(x => x.SortOrder).ThenBy(x => x.OrganizationName))
            {
                // The period is the start date alone, or "start – end" when an end date is filled
                // in.
                string period = membership.StartDate + (String.IsNullOrWhiteSpace(membership.EndDate) ? "" : " – " + membership.EndDate);
                int row = membershipGrid.Rows.Add(membership.Federation, membership.OrganizationName, membership.MemberNumber, period, membership.IsPrimary ? "Ja" : "", membership.Active ? "aktiv" : "inaktiv");
                membershipGrid.Rows[row].Tag = membership.Id;
            }
        }

        /// <summary>
        /// Returns the selected row's Tag as a string, or an empty string when there is no grid or
        /// no selection. Callers look the Id up and treat a miss as nothing selected.
        /// </summary>
        private string SelectedId(DataGridView grid)
        {
            if (grid == null || grid.SelectedRows.Count == 0) return "";
            return Convert.ToString(grid.SelectedRows[0].Tag, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Explicit save: runs the save action even without pending changes, then confirms with a
        /// message.
        /// </summary>
        private void Persist()
        {
            W3DataTools.EnsureW3Data(data);
            PersistPending(true);
            W500Localization.ShowMessage(this, "Die Stammdaten wurden gespeichert.", "Gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void MarkChanged()
        {
            pendingChanges = true;
            DataChanged = true;
        }

        private void PersistPending()
        {
            PersistPending(false);
        }

        /// <summary>
        /// force skips the pending check. pendingChanges is cleared only after the save action
        /// returns, so if that action throws, the changes stay marked.
        /// </summary>
        private void PersistPending(bool force)
        {
            if (pendingChanges || force)
            {
                if (saveAction != null) saveAction();
                pendingChanges = false;
            }
        }

        private void EditSelectedOrganization()
        {
            string id = SelectedId(organizationGrid);
            // With no selection or no matching record the lookup yields null, and the dialog opens
            // in add mode.
            EditOrganization(data.Organizations.FirstOrDefault(x => x != null && x.Id == id));
        }

        /// <summary>
        /// For an existing record the controls start from its values, but the record is written
        /// only in the Übernehmen handler, so Abbrechen leaves it untouched. When a check fails,
        /// the handler shows a message and returns with the dialog still open.
        /// </summary>
        private void EditOrganization(OrganizationRecord item)
        {
            bool isNew = item == null;
            OrganizationRecord working = isNew ? new OrganizationRecord() : item;
            using (Form form = new Form())
            {
                form.Text = isNew ? "4.1.1 Organisation hinzufügen" : "4.1.1 Organisation bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(790, 650);
                form.MinimumSize = new Size(720, 610);
                TableLayoutPanel table = EditorTable(10);
                // Names for which IsFixedPersonalizedOrganization holds cannot be renamed here.
                bool fixedName = W3DataTools.IsFixedPersonalizedOrganization(working.Name);
                // The code field is display-only; the stored code is computed again from the name
                // when saving.
                TextBox code = TextField(W3DataTools.AssignedOrganizationCode(working.Name, working.OrganizationCode));
                code.ReadOnly = true;
                code.BackColor = SystemColors.Control;
                TextBox name = TextField(working.Name);
                name.ReadOnly = fixedName;
                TextBox shortName = TextField(working.ShortName);
                ComboBox type = ComboField(new[] { "Bund / Dachverband", "Landesverband", "Landesgruppe / Region", "Bezirk / Kreis", "Verein / lokale Organisation", "SLG", "Kameradschaft", "RAG", "Bruderschaft / Gilde", "Sonstige Organisation" }, working.OrganizationType);
                ComboBox federation = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                // Index 0 is a placeholder; the save handler recognises it by its leading dash and
                // stores an empty federation.
                federation.Items.Add("– nicht zugeordnet –");
                foreach (string value in W3DataTools.AvailableFederations(data)) federation.Items.Add(value);
                // A stored federation that is no longer in the available list falls back to the
                // placeholder.
                if (!String.IsNullOrWhiteSpace(working.Federation) && federation.Items.Contains(working.Federation)) federation.SelectedItem = working.Federation;
                else federation.SelectedIndex = 0;
                ComboBox parent = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                parent.Items.Add(new OrganizationChoice("", "– keine übergeordnete Organisation –"));
                // The organization being edited and its sub-organizations are left out of its own parent candidates.
                foreach (OrganizationRecord candidate in data.Organizations.Where(x => x != null && x.Id != working.Id && !IsUnderOrganization(x, working.Id)).OrderBy(x => W3DataTools.OrganizationPath(data, x)))
                {
                    parent.Items.Add(new OrganizationChoice(candidate.Id, W3DataTools.OrganizationPath(data, candidate)));
                }
                // An empty or unknown ParentId selects the first entry, which is the no-parent
                // choice.
                SelectChoice(parent, working.ParentId);
                TextBox region = TextField(working.Region);
                // Aliases are shown joined by "; " and are split on ';' again when saving.
                TextBox aliases = TextField(working.Aliases == null ? "" : String.Join("; ", working.Aliases.ToArray()));
                CheckBox active = new CheckBox { Text = W500Localization.T("aktiv"), Checked = working.Active, Dock = DockStyle.Left };
                // A negative stored sort order is shown as 0, and that 0 is what gets written back
                // on save.
                NumericUpDown order = new NumericUpDown { Dock = DockStyle.Left, Minimum = 0, Maximum = 999999, Value = Math.Max(0, working.SortOrder) };
                AddEditorRow(table, 0, "W-31.10 Vereinskennung", code);
                AddEditorRow(table, 1, "W-31.20 Name", name);
                AddEditorRow(table, 2, "W-31.30 Kurzname", shortName);
                AddEditorRow(table, 3, "W-31.40 Ebene / Typ", type);
                AddEditorRow(table, 4, "W-31.50 Zugeordneter Verband", federation);
                AddEditorRow(table, 5, "W-31.60 Übergeordnete Organisation", parent);
                AddEditorRow(table, 6, "W-31.70 Region", region);
                AddEditorRow(table, 7, "W-31.80 Alternative Namen", aliases);
                AddEditorRow(table, 8, "W-31.90 Reihenfolge", order);
                AddEditorRow(table, 9, "W-31.100 Status", active);
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    string newVisibleName = name.Text.Trim();
                    if (String.IsNullOrWhiteSpace(newVisibleName)) { W500Localization.ShowMessage(form, "Bitte einen Organisationsnamen eingeben."); return; }
                    bool localType = W3DataTools.IsLocalOrganizationType(type.Text);
                    // The federation combo holds plain strings, so its text is the federation name
                    // itself.
                    string selectedFederationName = federation.SelectedItem == null ? "" : (Convert.ToString(federation.SelectedItem, CultureInfo.InvariantCulture) ?? "");
                    if (selectedFederationName.StartsWith("–", StringComparison.CurrentCulture)) selectedFederationName = "";
                    // Local organization types must be assigned a federation; other types may stay
                    // unassigned.
                    if (localType && String.IsNullOrWhiteSpace(selectedFederationName))
                    {
                        W500Localization.ShowMessage(form, "Bitte dem Verein bzw. der lokalen Organisation einen Verband aus dem vorhandenen Bestand zuordnen.\r\n\r\nDiese Zuordnung steuert die verfügbaren Disziplinen in W und M.");
                        return;
                    }
                    // The code is recomputed from the new name together with the old code, before
                    // Name is overwritten.
                    working.OrganizationCode = W3DataTools.AssignedOrganizationCode(newVisibleName, working.OrganizationCode);
                    working.Name = newVisibleName;
                    working.ShortName = shortName.Text.Trim();
                    working.OrganizationType = type.Text.Trim();
                    working.Federation = selectedFederationName;
                    OrganizationChoice selectedParent = parent.SelectedItem as OrganizationChoice;
                    working.ParentId = selectedParent == null ? "" : selectedParent.Id;
                    // A local organization must sit under a parent of the same federation. If the
                    // chosen parent is missing or belongs to another federation, the parent
                    // becomes the organization found for the selected federation, or none if none
                    // is found. For example, a club placed under a district of federation A but
                    // assigned federation B is moved under B's federation organization.
                    if (localType && !String.IsNullOrWhiteSpace(selectedFederationName))
                    {
                        OrganizationRecord parentRecord = String.IsNullOrWhiteSpace(working.ParentId) ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == working.ParentId);
                        if (parentRecord == null || !String.Equals((parentRecord.Federation ?? "").Trim(), selectedFederationName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            OrganizationRecord federationRecord = W3DataTools.FindFederationOrganization(data, selectedFederationName);
                            working.ParentId = federationRecord == null ? "" : federationRecord.Id;
                        }
                    }
                    working.Region = region.Text.Trim();
                    // Split on ';', trimmed, with empty parts dropped and duplicates removed
                    // ignoring case, so "A; a;; B" becomes A and B.
                    working.Aliases = aliases.Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                    working.SortOrder = (int)order.Value;
                    working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now;
                    // A new record starts at revision 1: Max(1, 0) + 0 when its revision is 0. An
                    // existing one goes up by one, for example from 3 to 4, and a stored 0 on an
                    // existing record becomes 2.
                    working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1);
                    working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    // Only new records are added to the list; an existing one was already changed
                    // in place.
                    if (isNew) data.Organizations.Add(working);
                    if (data.ClubDirectory != null && localType)
                    {
                        // The directory entry is matched by trimmed name ignoring case against the
                        // new name, so a renamed club updates only an entry that already carries
                        // the new name.
                        ClubDirectoryRecord directory = data.ClubDirectory.FirstOrDefault(x => x != null && String.Equals((x.Name ?? "").Trim(), working.Name, StringComparison.CurrentCultureIgnoreCase));
                        if (directory != null)
                        {
                            directory.Federation = working.Federation;
                            directory.OrganizationCode = working.OrganizationCode;
                            directory.ModifiedAt = DateTime.Now;
                            directory.Revision = Math.Max(1, directory.Revision) + 1;
                        }
                    }
                    // Keep existing member memberships aligned with the changed organization/federation assignment.
                    foreach (MembershipRecord membership in data.Memberships.Where(x => x != null && x.OrganizationId == working.Id))
                    {
                        membership.Federation = working.Federation;
                        membership.OrganizationName = working.Name;
                        membership.ModifiedAt = DateTime.Now;
                        membership.Revision = Math.Max(1, membership.Revision) + 1;
                    }
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 10);
                table.SetColumnSpan(buttons, 2);
                form.Controls.Add(table);
                // Only an accepted dialog marks changes and refreshes; the Übernehmen handler has
                // already written the data by then.
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK)
                {
                    MarkChanged();
                    RefreshOrganizations();
                }
            }
        }

        /// <summary>
        /// Deletion is refused while other organizations name this one as parent or memberships
        /// refer to it, so no ParentId or OrganizationId is left pointing at a removed record. That
        /// is why the confirmation can state zero dependents.
        /// </summary>
        private void DeleteSelectedOrganization()
        {
            string id = SelectedId(organizationGrid);
            OrganizationRecord item = data.Organizations.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            int children = data.Organizations.Count(x => x != null && x.ParentId == id);
            if (children > 0)
            {
                W500Localization.ShowMessage(this, "Diese Organisation besitzt noch Untergliederungen. Diese zuerst verschieben oder löschen.");
                return;
            }
            int memberships = data.Memberships.Count(x => x != null && x.OrganizationId == id);
            if (memberships > 0)
            {
                W500Localization.ShowMessage(this, "Diese Organisation ist noch Mitgliedschaften zugeordnet und kann nicht gelöscht werden.");
                return;
            }
            if (!W343DeletionSafety.Confirm(this, "Organisation endgültig löschen", "Organisation: " + item.Name, "Abhängige Untergliederungen: 0")) return;
            data.Organizations.Remove(item);
            MarkChanged();
            RefreshOrganizations();
        }

        /// <summary>
        /// Swaps the selected organization with its neighbour in manual order, then renumbers every
        /// organization 10, 20, 30, … so the new order is stored as distinct SortOrder values. For
        /// example, A(5), B(5), C(20) with B selected and direction -1 gives B 10, A 20, C 30.
        /// Nothing happens at either end or without a selection, and the move follows manual order
        /// even while the grid shows alphabetical order.
        /// </summary>
        private void MoveOrganization(int direction)
        {
            string id = SelectedId(organizationGrid);
            List<OrganizationRecord> ordered = data.Organizations.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
            int index = ordered.FindIndex(x => x.Id == id);
            int target = index + direction;
            if (index < 0 || target < 0 || target >= ordered.Count) return;
            OrganizationRecord tmp = ordered[index];
            ordered[index] = ordered[target];
            ordered[target] = tmp;
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = (i + 1) * 10;
            MarkChanged();
            RefreshOrganizations();
            // The refresh already restores the selection; this also makes the moved row's first
            // cell current.
            SelectRow(organizationGrid, id);
        }

        private void EditSelectedMember()
        {
            string id = SelectedId(memberGrid);
            EditMember(data.Members.FirstOrDefault(x => x != null && x.Id == id));
        }

        /// <summary>
        /// Follows the same pattern as EditOrganization: values go into the record only when
        /// Übernehmen passes its check.
        /// </summary>
        private void EditMember(MemberRecord item)
        {
            bool isNew = item == null;
            MemberRecord working = isNew ? new MemberRecord() : item;
            using (Form form = new Form())
            {
                form.Text = isNew ? "Schütze hinzufügen" : "Schütze bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(660, 590);
                TableLayoutPanel table = EditorTable(12);
                TextBox first = TextField(working.FirstName);
                TextBox last = TextField(working.LastName);
                TextBox birth = TextField(working.BirthDate);
                ComboBox gender = ComboField(new[] { "", "Herr", "Frau", "divers" }, working.Gender);
                TextBox email = TextField(working.Email);
                TextBox phone = TextField(working.Phone);
                TextBox external = TextField(working.ExternalId);
                TextBox userCode = TextField(working.UserCode);
                // A member without a user code is offered one from NextUserCode, which is stored
                // only if the dialog is accepted.
                if (String.IsNullOrWhiteSpace(userCode.Text)) userCode.Text = W3DataTools.NextUserCode(data, W1703EditionConfig.SoftwareOrganizationId);
                TextBox oldClub = TextField(working.Club);
                TextBox note = TextField(working.Note);
                note.Multiline = true;
                CheckBox active = new CheckBox { Text = W500Localization.T("aktiv"), Checked = working.Active, Dock = DockStyle.Left };
                // The Id is shown read-only and is never written from the dialog.
                TextBox uuid = TextField(working.Id); uuid.ReadOnly = true;
                AddEditorRow(table, 0, "W-31.110 Vorname", first);
                AddEditorRow(table, 1, "W-31.120 Nachname", last);
                AddEditorRow(table, 2, "W-31.130 Geburtsdatum", birth);
                AddEditorRow(table, 3, "W-31.140 Geschlecht", gender);
                AddEditorRow(table, 4, "W-31.150 E-Mail", email);
                AddEditorRow(table, 5, "W-31.160 Telefon", phone);
                AddEditorRow(table, 6, "W-31.170 Interne Nutzerkennung", userCode);
                AddEditorRow(table, 7, "W-31.180 Externe Kennung", external);
                AddEditorRow(table, 8, "W-31.190 bisheriger Verein", oldClub);
                AddEditorRow(table, 9, "W-31.200 Bemerkung", note);
                AddEditorRow(table, 10, "W-31.201 Status", active);
                AddEditorRow(table, 11, "W-31.202 UUID", uuid);
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    // A member needs a first name or a last name; either one alone is enough.
                    if (String.IsNullOrWhiteSpace(first.Text) && String.IsNullOrWhiteSpace(last.Text)) { W500Localization.ShowMessage(form, "Bitte mindestens Vor- oder Nachname eingeben."); return; }
                    working.FirstName = first.Text.Trim(); working.LastName = last.Text.Trim();
                    working.BirthDate = birth.Text.Trim(); working.Gender = gender.Text.Trim(); working.Email = email.Text.Trim(); working.Phone = phone.Text.Trim();
                    working.UserCode = userCode.Text.Trim(); working.ExternalId = external.Text.Trim(); working.Club = oldClub.Text.Trim(); working.Note = note.Text.Trim(); working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now; working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1); working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    if (isNew) data.Members.Add(working);
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 12); table.SetColumnSpan(buttons, 2); form.Controls.Add(table);
                // Setting selectedMemberId first makes RefreshMembers select the edited or new
                // member and load that member's memberships.
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK) { MarkChanged(); selectedMemberId = working.Id; RefreshMembers(); }
            }
        }

        /// <summary>
        /// Deleting a member also removes all of its memberships and start registrations. The
        /// counts shown in the confirmation are taken before anything is removed.
        /// </summary>
        private void DeleteSelectedMember()
        {
            string id = SelectedId(memberGrid);
            MemberRecord item = data.Members.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            int memberships = data.Memberships.Count(x => x != null && x.MemberId == id);
            int starts = data.StartRegistrations.Count(x => x != null && x.MemberId == id);
            if (!W343DeletionSafety.Confirm(this, "Schütze endgültig löschen", "Schütze: " + item.FullName, "Abhängige Mitgliedschaften: " + memberships + "\r\nAbhängige gemeldete Starts: " + starts + "\r\nHistorische Wettkampfergebnisse bleiben als Momentaufnahme erhalten.")) return;
            data.Members.Remove(item);
            data.Memberships.RemoveAll(x => x != null && x.MemberId == id);
            data.StartRegistrations.RemoveAll(x => x != null && x.MemberId == id);
            MarkChanged();
            // Cleared so RefreshMembers falls back to the first row.
            selectedMemberId = "";
            RefreshMembers();
        }

        private void EditSelectedMembership()
        {
            string id = SelectedId(membershipGrid);
            EditMembership(data.Memberships.FirstOrDefault(x => x != null && x.Id == id));
        }

        private void EditMembership(MembershipRecord item)
        {
            // A membership always belongs to the currently selected member; without one, no dialog
            // opens.
            if (String.IsNullOrWhiteSpace(selectedMemberId)) { W500Localization.ShowMessage(this, "Bitte zuerst einen Schützen auswählen."); return; }
            bool isNew = item == null;
            MembershipRecord working = isNew ? new MembershipRecord() : item;
            using (Form form = new Form())
            {
                form.Text = isNew ? "4.1.2 Mitgliedschaft hinzufügen" : "4.1.2 Mitgliedschaft bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(760, 570);
                form.MinimumSize = new Size(700, 530);
                TableLayoutPanel table = EditorTable(8);
                ComboBox organization = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                // Only active organizations are offered, ordered by hierarchy path. An existing
                // membership whose organization is inactive or gone therefore opens with the first
                // listed organization selected.
                foreach (OrganizationRecord org in data.Organizations.Where(x => x != null && x.Active).OrderBy(x => W3DataTools.OrganizationPath(data, x)))
                {
                    organization.Items.Add(new OrganizationChoice(org.Id, W3DataTools.OrganizationPath(data, org)));
                }
                TextBox federation = TextField(""); federation.ReadOnly = true; federation.BackColor = SystemColors.Control;
                // Keeps the read-only federation field in step with the chosen organization.
                organization.SelectedIndexChanged += (a,b)=>{ OrganizationChoice selected = organization.SelectedItem as OrganizationChoice; OrganizationRecord org = selected == null ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == selected.Id); federation.Text = org == null ? "" : (org.Federation ?? ""); };
                SelectChoice(organization, working.OrganizationId);
                OrganizationChoice initialChoice = organization.SelectedItem as OrganizationChoice;
                OrganizationRecord initialOrganization = initialChoice == null ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == initialChoice.Id);
                // Set explicitly after SelectChoice; when no organization can be selected, the
                // membership's own stored federation is shown instead.
                federation.Text = initialOrganization == null ? (working.Federation ?? "") : (initialOrganization.Federation ?? "");
                TextBox number = TextField(working.MemberNumber);
                TextBox startDate = TextField(working.StartDate);
                TextBox endDate = TextField(working.EndDate);
                CheckBox primary = new CheckBox { Text = W500Localization.T("Hauptmitgliedschaft"), Checked = working.IsPrimary, Dock = DockStyle.Left };
                NumericUpDown order = new NumericUpDown { Dock = DockStyle.Left, Minimum = 0, Maximum = 999999, Value = Math.Max(0, working.SortOrder) };
                CheckBox active = new CheckBox { Text = W500Localization.T("aktiv"), Checked = working.Active, Dock = DockStyle.Left };
                AddEditorRow(table, 0, "W-31.210 Verein / Organisation", organization);
                AddEditorRow(table, 1, "W-31.220 Zugeordneter Verband", federation);
                AddEditorRow(table, 2, "W-31.230 Mitgliedsnummer", number);
                AddEditorRow(table, 3, "W-31.240 Beginn", startDate);
                AddEditorRow(table, 4, "W-31.250 Ende", endDate);
                AddEditorRow(table, 5, "W-31.260 Hauptmitgliedschaft", primary);
                AddEditorRow(table, 6, "W-31.270 Reihenfolge", order);
                AddEditorRow(table, 7, "W-31.280 Status", active);
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    OrganizationChoice choice = organization.SelectedItem as OrganizationChoice;
                    if (choice == null) { W500Localization.ShowMessage(form, "Bitte einen Verein oder eine Organisation auswählen."); return; }
                    OrganizationRecord selectedOrganization = data.Organizations.FirstOrDefault(x => x != null && x.Id == choice.Id);
                    if (selectedOrganization == null) { W500Localization.ShowMessage(form, "Die ausgewählte Organisation wurde nicht gefunden."); return; }
                    // Memberships in a local organization that has no federation yet are refused.
                    if (W3DataTools.IsLocalOrganizationType(selectedOrganization.OrganizationType) && String.IsNullOrWhiteSpace(selectedOrganization.Federation))
                    {
                        W500Localization.ShowMessage(form, "Diesem Verein ist noch kein Verband zugeordnet.\r\n\r\nBitte zuerst unter 4.1.1 den Verband auswählen. Erst danach können die passenden Verbandsdisziplinen verwendet werden.");
                        return;
                    }
                    working.MemberId = selectedMemberId;
                    // Federation and organization name are copied from the organization at save
                    // time, and EditOrganization overwrites them when that organization changes
                    // later.
                    working.Federation = (selectedOrganization.Federation ?? "").Trim();
                    working.OrganizationId = selectedOrganization.Id;
                    working.OrganizationName = selectedOrganization.Name;
                    working.MemberNumber = number.Text.Trim();
                    working.StartDate = startDate.Text.Trim();
                    working.EndDate = endDate.Text.Trim();
                    working.IsPrimary = primary.Checked;
                    working.SortOrder = (int)order.Value;
                    working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now;
                    working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1);
                    working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    // A member has at most one primary membership set here: checking this one
                    // clears the flag on the member's others, while unchecking leaves them as they
                    // are.
                    if (working.IsPrimary)
                    {
                        foreach (MembershipRecord other in data.Memberships.Where(x => x != null && x.MemberId == selectedMemberId && x.Id != working.Id)) other.IsPrimary = false;
                    }
                    if (isNew) data.Memberships.Add(working);
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 8); table.SetColumnSpan(buttons, 2); form.Controls.Add(table);
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK) { MarkChanged(); RefreshMemberships(); }
            }
        }

        /// <summary>
        /// Removes only the selected membership; nothing else refers to it from this form.
        /// </summary>
        private void DeleteSelectedMembership()
        {
            string id = SelectedId(membershipGrid);
            MembershipRecord item = data.Memberships.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            if (!W343DeletionSafety.Confirm(this, "Mitgliedschaft endgültig löschen", "Organisation: " + item.OrganizationName, "Abhängige Mitgliedschaftsdatensätze: 1")) return;
            data.Memberships.Remove(item);
            MarkChanged();
            RefreshMemberships();
        }

        /// <summary>
        /// Same swap and renumbering as MoveOrganization, limited to the selected member's
        /// memberships, so other members' SortOrder values stay untouched.
        /// </summary>
        private void MoveMembership(int direction)
        {
            string id = SelectedId(membershipGrid);
            List<MembershipRecord> ordered = data.Memberships.Where(x => x != null && x.MemberId == selectedMemberId).OrderBy(x => x.SortOrder).ThenBy(x => x.OrganizationName).ToList();
            int index = ordered.FindIndex(x => x.Id == id);
            int target = index + direction;
            if (index < 0 || target < 0 || target >= ordered.Count) return;
            MembershipRecord tmp = ordered[index]; ordered[index] = ordered[target]; ordered[target] = tmp;
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = (i + 1) * 10;
            MarkChanged();
            RefreshMemberships();
            SelectRow(membershipGrid, id);
        }

        /// <summary>
        /// Selects the first row whose Tag matches id and makes its first cell current; with no
        /// match nothing changes.
        /// </summary>
        private void SelectRow(DataGridView grid, string id)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (Convert.ToString(row.Tag, CultureInfo.InvariantCulture) == id)
                {
                    row.Selected = true;
                    grid.CurrentCell = row.Cells[0];
                    return;
                }
            }
        }

        /// <summary>
        /// The data rows share the height equally, for example 10 rows at 10 % each, and a final
        /// 52-pixel row at index dataRows holds the dialog buttons.
        /// </summary>
        private TableLayoutPanel EditorTable(int dataRows)
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = dataRows + 1 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 265));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < dataRows; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / dataRows));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            return table;
        }

        private void AddEditorRow(TableLayoutPanel table, int row, string label, Control control)
        {
            // The label text also serves as the accessible name of both the label and the control.
            Label l = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            control.Margin = new Padding(3, 5, 3, 5);
            l.AccessibleName = label;
            control.AccessibleName = label;
            table.Controls.Add(l, 0, row);
            table.Controls.Add(control, 1, row);
        }

        private TextBox TextField(string value)
        {
            return new TextBox { Dock = DockStyle.Fill, Text = value ?? "" };
        }

        private ComboBox ComboField(string[] values, string value)
        {
            // DropDown style allows free text, so a stored value that is not among the presets is
            // still shown and kept.
            ComboBox box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            box.Items.AddRange(values);
            box.Text = value ?? "";
            return box;
        }

        private FlowLayoutPanel DialogButtons(Form form, Action save)
        {
            // Right-to-left flow puts Abbrechen at the right edge with Übernehmen to its left.
            // Abbrechen closes the modal dialog through DialogResult, while Übernehmen only runs
            // save, which sets DialogResult itself when its checks pass.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Controls = { Button("Abbrechen", (a,b)=>form.DialogResult = DialogResult.Cancel, false), Button("Übernehmen", (a,b)=>{ if (save != null) save(); }, false) } };
        }

        /// <summary>
        /// Compares Ids with a null id treated as empty; if none matches, the first item is
        /// selected.
        /// </summary>
        private void SelectChoice(ComboBox combo, string id)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                OrganizationChoice choice = combo.Items[i] as OrganizationChoice;
                if (choice != null && choice.Id == (id ?? "")) { combo.SelectedIndex = i; return; }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Walks up the ParentId chain from candidate and reports whether ancestorId appears on it.
        /// The seen set stops the walk at a repeated Id, so a loop in the stored hierarchy cannot
        /// run forever, and a parent Id without a matching record ends the walk.
        /// </summary>
        private bool IsUnderOrganization(OrganizationRecord candidate, string ancestorId)
        {
            if (String.IsNullOrEmpty(ancestorId)) return false;
            HashSet<string> seen = new HashSet<string>();
            string parentId = candidate.ParentId;
            while (!String.IsNullOrEmpty(parentId) && seen.Add(parentId))
            {
                if (parentId == ancestorId) return true;
                OrganizationRecord parent = data.Organizations.FirstOrDefault(x => x != null && x.Id == parentId);
                parentId = parent == null ? null : parent.ParentId;
            }
            return false;
        }

        /// <summary>
        /// Combo item pairing an organization Id with its display text; ToString supplies the text
        /// the ComboBox shows.
        /// </summary>
        private class OrganizationChoice
        {
            public string Id;
            public string Text;
            public OrganizationChoice(string id, string text) { Id = id; Text = text; }
            public override string ToString() { return Text; }
        }
    }
}
