/*
 * Builds the W-03 entry form, the W-04 participant grid and the W-05 ranking grid as group boxes,
 * plus the helpers that create, style and watch their controls. BuildEntryGroup splits its group
 * into a scrolling field area and a button area below it. Both are placed by hand from Resize
 * handlers: one fits nine row heights between fixed limits, the other centres the buttons.
 * RegisterEdit wires the listed editors to MarkDirty, which sets hasUnsavedChanges unless dirty
 * tracking is off, controls are being loaded, or the form is read-only. Series inputs are rebuilt
 * through lastSeriesPanelWidth and QueueSeriesValueRebuild only after a large width change.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private GroupBox BuildEntryGroup()
        {
            GroupBox group = MakeGroup("W-03  Schütze, Wertung/Mannschaft und Ergebnis eingeben");
            // Two fixed rows: 430 px for the fields and 120 px for the buttons. With FixedSize, a
            // third control cannot be added to this two-cell frame; the table throws instead of
            // growing.
            TableLayoutPanel entryFrame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            entryFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            entryFrame.RowStyles.Add(new RowStyle(SizeType.Absolute, 430));
            entryFrame.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            group.Controls.Add(entryFrame);
            // The field table is not docked and is taller than the space it gets, so scrolling
            // happens in this panel rather than in the table.
            Panel fieldScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(0) };
            entryFrame.Controls.Add(fieldScroll, 0, 0);
            // MakeFormTable returns a docked, self-scrolling table, so the following lines undo
            // that: no docking, no own scrolling, no auto-size. Size and position now come from
            // positionEntryTable.
            TableLayoutPanel table = MakeFormTable(9);
            table.Name = "W03EntryTable";
            table.AccessibleName = "W-03 Eingabetabelle";
            table.AutoScroll = false;
            table.AutoScrollMinSize = Size.Empty;
            table.Dock = DockStyle.None;
            table.AutoSize = false;
            table.Margin = new Padding(0);
            table.Padding = new Padding(4, 4, 4, 4);
            // This height is only a starting value; fitEntryRows replaces it on the first layout
            // pass.
            table.Height = 454;
            table.MinimumSize = new Size(0, 0);
            // Removes the 40 px rows that MakeFormTable added. Until fitEntryRows runs, the table
            // has no row styles at all.
            table.RowStyles.Clear();
            // Each index is a table row from 0 to 8. The minimums add up to 400 and the preferred
            // heights to 430, the same bounds fitEntryRows uses for its content height.
            int[] minimumEntryRowHeights = { 34, 34, 34, 34, 58, 60, 58, 42, 46 };
            int[] preferredEntryRowHeights = { 38, 38, 38, 38, 60, 66, 62, 42, 48 };
            fieldScroll.Controls.Add(table);
            // Fits all row heights into the panel's current client height. The height is clamped
            // to 400–430 px, every row starts at its minimum, and the leftover pixels are handed
            // out one at a time.
            Action fitEntryRows = delegate
            {
                int minimumContentHeight = 400, preferredContentHeight = 430;
                // Subtracts the table padding (8) and 2 more. Example: client height 420 gives
                // 410, which stays inside 400–430. A client height of 200 is raised to 400, and
                // the panel then scrolls.
                int availableContentHeight = Math.Max(minimumContentHeight, Math.Min(preferredContentHeight, fieldScroll.ClientSize.Height - table.Padding.Vertical - 2));
                int[] adjustableRows = (int[])minimumEntryRowHeights.Clone(); int minimumSum = 0; foreach (int height in adjustableRows) minimumSum += height;
                int remainingHeight = Math.Max(0, availableContentHeight - minimumSum);
                // Jede Zeile bekommt höchstens ihre gut lesbare Vorzugsgröße;
                // überzählige Höhe wird unten leer gelassen, statt Felder auf Kosten der Lesbarkeit abzuflachen.
                int[] growthOrder = { 4, 5, 6, 8, 0, 1, 2, 3 };
                bool grew = true;
                // Each pass gives at most one pixel to every row below its preferred height, in
                // growthOrder. Row 7 is never grown. Example with 10 spare pixels: the first pass
                // grows rows 4, 5, 6, 8, 0, 1, 2 and 3 by one each; the second pass grows rows 4
                // and 5. The flag ends the loop once no row can grow.
                while (remainingHeight > 0 && grew)
                {
                    grew = false;
                    foreach (int row in growthOrder) { if (remainingHeight <= 0) break; if (adjustableRows[row] < preferredEntryRowHeights[row]) { adjustableRows[row]++; remainingHeight--; grew = true; } }
                }
                // Writes the result back as absolute row styles. The table height is their sum
                // plus the vertical padding, so 410 becomes 418.
                table.RowStyles.Clear(); int contentHeight = 0; foreach (int height in adjustableRows) { table.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); contentHeight += height; }
                table.Height = contentHeight + table.Padding.Vertical;
            };
            // Places the field table. The table is at most 980 px wide and centred, and the label
            // column gets 22 % of the table width, kept between 130 and 210 px.
            Action positionEntryTable = delegate
            {
                int panelWidth = fieldScroll.ClientSize.Width;
                int availableFieldWidth = Math.Max(1, panelWidth - 8);
                int tableWidth = Math.Min(980, availableFieldWidth);
                // Example: a 1000 px panel gives a table 980 px wide, starting at x = 10, with a
                // 210 px label column (215 capped). A 600 px panel gives 592 px, starting at x =
                // 4, with 130 px.
                int labelColumnWidth = Math.Min(210, Math.Max(130, (int)(tableWidth * 0.22)));
                // Setting the width can raise the table's own Resize handler from MakeFormTable.
                // The column styles are replaced right after that, so the 22 % rule decides the
                // label width here.
                fitEntryRows(); table.Width = tableWidth;
                table.Left = availableFieldWidth >= tableWidth ? Math.Max(4, (panelWidth - tableWidth) / 2) : 4;
                table.Top = 0; table.ColumnStyles.Clear(); table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelColumnWidth)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // A zero minimum width keeps the panel from scrolling sideways. The height makes
                // the panel scroll whenever the fitted table is taller than its client area.
                fieldScroll.AutoScrollMinSize = new Size(0, table.Height);
            };
            fieldScroll.Resize += delegate { positionEntryTable(); };

            txtStartNumber = NewText(); txtStartNumber.Name = "W0310Startnummer"; txtStartNumber.AccessibleName = "W-03.10 Startnummer";
            AddRow(table, 0, "W-03.10", "Startnummer", txtStartNumber);
            txtFirstName = NewText(); txtFirstName.Name = "W0320Vorname"; txtFirstName.AccessibleName = "W-03.20 Vorname";
            AddRow(table, 1, "W-03.20", "Vorname", txtFirstName);
            txtLastName = NewText(); txtLastName.Name = "W0330Nachname"; txtLastName.AccessibleName = "W-03.30 Nachname";
            AddRow(table, 2, "W-03.30", "Nachname", txtLastName);
            cmbParticipantClub = NewComboEditable(); cmbParticipantClub.Name = "W0340Verein"; cmbParticipantClub.AccessibleName = "W-03.40 Verein";
            AddRow(table, 3, "W-03.40", "Verein", cmbParticipantClub);
            // The panel for the per-series values. Its content is built by
            // RebuildSeriesValueInputs, called at the end of this method, and again through
            // QueueSeriesValueRebuild after width changes.
            pnlSeriesValues = new Panel { Dock = DockStyle.Fill, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(2), BackColor = Color.FromArgb(226, 232, 240), BorderStyle = BorderStyle.None, AccessibleDescription = "W_NO_UNIFORM_FRAME" };
            // Die aktuelle Breite kann beim ersten Anzeigen noch 0 sein.
            // Nur deutliche Breitenänderungen planen die UI-Erstellung neu ein.
            pnlSeriesValues.Resize += delegate
            {
                int currentWidth = pnlSeriesValues.ClientSize.Width;
                // lastSeriesPanelWidth changes only when a rebuild is queued, so small steps add
                // up against the last rebuilt width. Example: from 500, widths of 540 and 560 do
                // nothing, while 570 queues a rebuild and becomes the new reference.
                if (currentWidth > 0 && Math.Abs(currentWidth - lastSeriesPanelWidth) >= 70)
                {
                    lastSeriesPanelWidth = currentWidth;
                    QueueSeriesValueRebuild();
                }
            };
            pnlSeriesValues.Name = "W0350Serienwerte"; pnlSeriesValues.AccessibleName = "W-03.50 Ringe je Serie";
            AddRow(table, 4, "W-03.50", "Ringe je Serie", pnlSeriesValues);
            // Four columns in two rows. The top row holds the computed-total label and box, the
            // correction checkbox, and the corrected value. The bottom row holds the reason label
            // and a reason box spanning the remaining three columns.
            TableLayoutPanel total = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            total.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78)); total.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            total.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146)); total.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            total.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); total.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            total.Controls.Add(new Label { Text = "W-03.55.1 Berechnet", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 0);
            txtCalculatedTotal = NewText(); txtCalculatedTotal.ReadOnly = true; txtCalculatedTotal.BackColor = Color.White; txtCalculatedTotal.TextAlign = HorizontalAlignment.Center; txtCalculatedTotal.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            total.Controls.Add(txtCalculatedTotal, 1, 0);
            chkUseCorrectedTotal = new CheckBox { Text = "W-03.55.2 Korrektur", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false, Font = new Font("Segoe UI", 8.25f, FontStyle.Regular), Margin = new Padding(6, 2, 2, 2) };
            total.Controls.Add(chkUseCorrectedTotal, 2, 0);
            // The corrected total is kept apart from the computed one and allows two decimals in
            // 0.1 steps.
            numCorrectedTotal = NewNumber(0, 999999, 0); numCorrectedTotal.DecimalPlaces = 2; numCorrectedTotal.Increment = 0.1M;
            total.Controls.Add(numCorrectedTotal, 3, 0);
            total.Controls.Add(new Label { Text = "W-03.55.3 Grund", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 1);
            txtTotalCorrectionReason = NewText(); total.Controls.Add(txtTotalCorrectionReason, 1, 1); total.SetColumnSpan(txtTotalCorrectionReason, 3);
            txtCalculatedTotal.Name = "W0355BerechneteGesamtringzahl"; txtCalculatedTotal.AccessibleName = "W-03.55.1 berechnete Gesamtringzahl";
            chkUseCorrectedTotal.Name = "W0355KorrekturAktiv"; chkUseCorrectedTotal.AccessibleName = "W-03.55.2 Korrektur aktiv";
            numCorrectedTotal.Name = "W0355Korrekturwert"; numCorrectedTotal.AccessibleName = "W-03.55.2 korrigierte Gesamtringzahl";
            txtTotalCorrectionReason.Name = "W0355Korrekturgrund"; txtTotalCorrectionReason.AccessibleName = "W-03.55.3 Korrekturgrund";
            AddRow(table, 5, "W-03.55", "Gesamtringzahl", total);
            W500Localization.SetToolTip(fieldToolTip, txtCalculatedTotal, "Automatisch aus den eingegebenen Serienwerten berechnete Gesamtringzahl.");
            W500Localization.SetToolTip(fieldToolTip, chkUseCorrectedTotal, "Nur nach einer erneuten Auszählung aktivieren. Serienwerte bleiben unverändert; Korrekturwert, Grund und Zeitpunkt werden separat gespeichert.");
            W500Localization.SetToolTip(fieldToolTip, txtTotalCorrectionReason, "Pflichtangabe bei einer manuellen Korrektur, z. B. 'erneut ausgezählt'.");
            // Runs UpdateTotalCorrectionUi on every toggle, including during loading, so the
            // linked controls follow the checkbox state. Only user changes mark the form dirty.
            chkUseCorrectedTotal.CheckedChanged += delegate { UpdateTotalCorrectionUi(); if (!isLoadingControls) MarkDirty(); };
            numCorrectedTotal.ValueChanged += delegate { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            txtTotalCorrectionReason.TextChanged += delegate { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            // Runs once at build time so the correction controls match the checkbox's initial
            // unchecked state.
            UpdateTotalCorrectionUi();

            // A 2×2 grid: the distance and its "entered" checkbox on top, and the priority label
            // and value below.
            TableLayoutPanel tieLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            tieLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tieLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tieLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); tieLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            numTieDistance = NewNumber(0, 9999, 0);
            numTieDistance.DecimalPlaces = 2;
            numTieDistance.Increment = 0.1M;
            chkTieDistanceEntered = new CheckBox { Text = "W-03.61 erfasst", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(6, 2, 2, 2) };
            // Priority 0 means no manual decision; among entries still tied, a lower positive
            // value ranks first.
            numManualPriority = NewNumber(0, 999, 0);
            tieLayout.Controls.Add(numTieDistance, 0, 0);
            tieLayout.Controls.Add(chkTieDistanceEntered, 1, 0);
            tieLayout.Controls.Add(new Label { Text = "W-03.62 Priorität", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Padding = new Padding(0, 0, 8, 0) }, 0, 1);
            tieLayout.Controls.Add(numManualPriority, 1, 1);
            numTieDistance.Name = "W0360Trefferlage"; numTieDistance.AccessibleName = "W-03.60 Trefferlage in Millimeter";
            chkTieDistanceEntered.Name = "W0361TrefferlageErfasst"; chkTieDistanceEntered.AccessibleName = "W-03.61 Trefferlage erfasst";
            numManualPriority.Name = "W0362Prioritaet";
            numManualPriority.AccessibleName = "W-03.62 manuelle Priorität";
            AddRow(table, 6, "W-03.60", "Trefferlage / Entscheidung", tieLayout);
            W500Localization.SetToolTip(fieldToolTip, chkTieDistanceEntered, "Aktivieren, wenn die Trefferlage tatsächlich gemessen wurde. Dadurch ist auch 0,00 mm als gültiger Bestwert möglich.");
            W500Localization.SetToolTip(fieldToolTip, numManualPriority, "Nur bei weiterhin identischem Gleichstand verwenden: 1 ist besser als 2. 0 bedeutet keine manuelle Entscheidung.");
            // A positive distance ticks "entered" automatically. Returning to 0 leaves it ticked,
            // so a measured 0.00 mm stays distinct from no measurement. During loading, the stored
            // checkbox state is left as loaded.
            numTieDistance.ValueChanged += delegate { if (!isLoadingControls && numTieDistance.Value > 0) chkTieDistanceEntered.Checked = true; };
            Label tieHint = new Label { Dock = DockStyle.Fill, Text = "Kleinerer mm-Wert ist besser. Bei identischen Werten kann die Priorität 1, 2, 3 ...\r\nden Gleichstand auflösen.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 64, 175), Font = new Font("Segoe UI", 8.25f, FontStyle.Bold), AutoEllipsis = false, UseMnemonic = false, Padding = new Padding(4, 0, 4, 0) };
            // Row 7 holds only this hint across both columns. Its height is fixed at 42 in both
            // height arrays and it is not in growthOrder.
            table.Controls.Add(tieHint, 0, 7); table.SetColumnSpan(tieHint, 2);
            txtParticipantNote = NewText(); txtParticipantNote.Name = "W0370Bemerkung"; txtParticipantNote.AccessibleName = "W-03.70 Bemerkung";
            txtParticipantNote.Margin = new Padding(3);
            AddRow(table, 8, "W-03.70", "Bemerkung", txtParticipantNote);

            // Fills the 120 px lower frame row. The 112 px button table inside it is centred by
            // positionActions rather than docked.
            Panel actionsHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(0) };
            entryFrame.Controls.Add(actionsHost, 0, 1);
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.None, ColumnCount = 2, RowCount = 3, Margin = new Padding(0), Padding = new Padding(2), Height = 112, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            actionsHost.Controls.Add(actions);
            Action positionActions = delegate
            {
                // The width stays between 260 and 820 px. Example: a 500 px host gives a 488 px
                // table at x = 6. A 200 px host still gives 260 px at x = 4, which runs past the
                // right edge.
                int availableWidth = Math.Max(260, actionsHost.ClientSize.Width - 12);
                actions.Width = Math.Min(820, availableWidth);
                actions.Left = Math.Max(4, (actionsHost.ClientSize.Width - actions.Width) / 2);
                actions.Top = Math.Max(0, (actionsHost.ClientSize.Height - actions.Height) / 2);
            };
            actionsHost.Resize += delegate { positionActions(); };
            btnAddParticipant = MakeButton("W-03.80 Schütze und Ergebnis hinzufügen", delegate { AddParticipant(); }, true);
            btnUpdateParticipant = MakeButton("W-03.81 Ausgewählten Eintrag speichern", delegate { UpdateParticipant(); }, false);
            btnDeleteParticipant = MakeButton("W-03.82 Ausgewählten Eintrag löschen", delegate { DeleteParticipant(); }, false);
            btnClearParticipant = MakeButton("W-03.83 Eingabefelder leeren", delegate { ClearParticipantFields(); }, false);
            btnParticipantDetails = MakeButton("W-03.84 Wertung und Mannschaft festlegen", delegate { ShowParticipantDetails(); }, false);
            btnAddParticipant.Name = "W03Hinzufuegen"; btnUpdateParticipant.Name = "W03AenderungSpeichern"; btnDeleteParticipant.Name = "W03Loeschen"; btnClearParticipant.Name = "W03FelderLeeren"; btnParticipantDetails.Name = "W03WertungMannschaft";
            // Shared styling for the five buttons. A 30 px minimum height inside 36 px rows leaves
            // room for the vertical margins.
            foreach (Button button in new[] { btnAddParticipant, btnUpdateParticipant, btnDeleteParticipant, btnClearParticipant, btnParticipantDetails })
            {
                button.AutoSize = false; button.AutoEllipsis = true; button.Dock = DockStyle.Fill; button.Margin = new Padding(3, 2, 3, 2);
                button.Padding = new Padding(8, 3, 8, 4); button.MinimumSize = new Size(0, 30); button.TextAlign = ContentAlignment.MiddleCenter; button.UseCompatibleTextRendering = true;
            }
            // The details button spans the top row, add and update share the middle row, and clear
            // and delete share the bottom row.
            actions.Controls.Add(btnParticipantDetails, 0, 0); actions.SetColumnSpan(btnParticipantDetails, 2);
            actions.Controls.Add(btnAddParticipant, 0, 1); actions.Controls.Add(btnUpdateParticipant, 1, 1);
            actions.Controls.Add(btnClearParticipant, 0, 2); actions.Controls.Add(btnDeleteParticipant, 1, 2);
            btnDeleteParticipant.BackColor = Color.FromArgb(254, 226, 226);
            btnDeleteParticipant.ForeColor = Color.FromArgb(153, 27, 27);
            // Registers the editable fields for dirty tracking. The read-only computed total and
            // the series panel are not in this list.
            RegisterEdit(txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub, chkUseCorrectedTotal, numCorrectedTotal, txtTotalCorrectionReason, numTieDistance, chkTieDistanceEntered, numManualPriority, txtParticipantNote);
            // Called directly because the Resize handlers may not have run yet. Without this call
            // the table would keep its cleared row styles and its 454 px starting height.
            positionEntryTable();
            positionActions();
            RebuildSeriesValueInputs();
            return group;
        }
        private GroupBox BuildParticipantGridGroup()
        {
            // A 34 px help row above the grid, which fills the rest.
            GroupBox group = MakeGroup("W-04  Teilnehmer und Ringe je Serie"); TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label help = new Label { Dock = DockStyle.Fill, Text = "Zeile auswählen, um den Eintrag oben in W-03 zu bearbeiten. Nicht übernommene W-03-Eingaben werden vor dem Wechsel geschützt.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) }; layout.Controls.Add(help, 0, 0);
            gridParticipants = NewGrid(); gridParticipants.BorderStyle = BorderStyle.None; gridParticipants.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            gridParticipants.Columns.Add("Start", "W-04.10  Startnr."); gridParticipants.Columns.Add("Name", "W-04.20  Schütze"); gridParticipants.Columns.Add("Club", "W-04.30  Verein");
            gridParticipants.Columns.Add("ValueClass", "W-04.40  Wertungsklasse"); gridParticipants.Columns.Add("Series", "W-04.50  Ringe je Serie"); gridParticipants.Columns.Add("Total", "W-04.60  Gesamt"); gridParticipants.Columns.Add("Tie", "W-04.70  Trefferlage mm");
            // Each row carries a hidden Id column next to the visible columns.
            gridParticipants.Columns.Add("Id", "Id"); gridParticipants.Columns["Id"].Visible = false;
            // Selecting a row runs ParticipantSelectionChanged; according to the help text, that
            // loads the entry into W-03 and protects unsaved input.
            gridParticipants.SelectionChanged += ParticipantSelectionChanged;
            W2309FixedInsetPanel participantsHost = new W2309FixedInsetPanel(1, 3, 1, 1, false);
            participantsHost.AddContent(gridParticipants);
            layout.Controls.Add(participantsHost, 0, 1);
            group.Controls.Add(layout); return group;
        }
        private GroupBox BuildRankingGroup()
        {
            // A 30 px summary label above the ranking grid.
            GroupBox group = MakeGroup("W-05  Rangliste – höchste Ringzahl zuerst"); TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lblSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9, FontStyle.Bold), Padding = new Padding(4, 0, 0, 0) }; layout.Controls.Add(lblSummary, 0, 0);
            gridRanking = NewGrid(); gridRanking.BorderStyle = BorderStyle.None; gridRanking.AccessibleDescription = "W_NO_UNIFORM_FRAME"; gridRanking.Columns.Add("Place", "W-01-05-10  Platz"); gridRanking.Columns.Add("Name", "W-01-05-20  Schütze"); gridRanking.Columns.Add("Club", "W-01-05-30  Verein"); gridRanking.Columns.Add("ValueClass", "W-01-05-40  Wertungsklasse"); gridRanking.Columns.Add("Total", "W-01-05-50  Ringe"); gridRanking.Columns.Add("Decision", "W-01-05-60  Gleichstand / Entscheidung");
            ConfigureNumberedHeaderGrid(gridRanking);
            ConfigureRankingColumnWidths(gridRanking);
            // Feste Spaltenbreiten werden bei UI-Neuaufbau und Fenstergröße verteilt.
            gridRanking.Resize += delegate { ConfigureRankingColumnWidths(gridRanking); };
            W2309FixedInsetPanel rankingHost = new W2309FixedInsetPanel(3, 3, 3, 1, false);
            rankingHost.AddContent(gridRanking);
            layout.Controls.Add(rankingHost, 0, 1);
            group.Controls.Add(layout); return group;
        }
        /// <summary>
        /// Adds each control to editControls once and hooks the change event that fits its type to
        /// MarkDirty. Null controls and controls already in the list are skipped, so calling again
        /// never stacks handlers. Controls of other types are listed but get no handler.
        /// </summary>
        private void RegisterEdit(params Control[] controls)
        {
            foreach (Control c in controls)
            {
                if (c == null || editControls.Contains(c)) continue;
                editControls.Add(c);
                // TextBoxBase covers every text box type. The type checks run in order, and the
                // first match decides which event is hooked.
                if (c is TextBoxBase) ((TextBoxBase)c).TextChanged += delegate { MarkDirty(); };
                else if (c is ComboBox) ((ComboBox)c).TextChanged += delegate { MarkDirty(); };
                else if (c is NumericUpDown) ((NumericUpDown)c).ValueChanged += delegate { MarkDirty(); };
                else if (c is CheckBox) ((CheckBox)c).CheckedChanged += delegate { MarkDirty(); };
                else if (c is DateTimePicker) ((DateTimePicker)c).ValueChanged += delegate { MarkDirty(); };
            }
        }

        /// <summary>
        /// Sets the unsaved-changes flag and the status text. Handlers may fire it many times; it
        /// has no effect while tracking is disabled, while controls are being filled
        /// programmatically, or in read-only mode.
        /// </summary>
        private void MarkDirty()
        {
            if (!dirtyTrackingEnabled || isLoadingControls || readOnlyMode) return;
            hasUnsavedChanges = true; UpdateStatus("Ungespeicherte Änderungen");
        }

        /// <summary>
        /// The shared group style for the sections. Font is an ambient property in WinForms, so
        /// child controls without their own font inherit this bold 9 pt font.
        /// </summary>
        private GroupBox MakeGroup(string title)
        {
            return new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(10), Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), BackColor = Color.White };
        }
        /// <summary>
        /// Creates a two-column form table with a 190 px label column and a filling field column.
        /// It has the given number of 40 px rows and scrolls itself by default.
        /// </summary>
        private TableLayoutPanel MakeFormTable(int rows)
        {
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows, Padding = new Padding(4), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = true, Margin = new Padding(0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int r = 0; r < rows; r++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            // Reserves room for all rows plus padding and 8 px. Example: 9 rows give 360 + 8 + 8 =
            // 376 px.
            t.AutoScrollMinSize = new Size(0, rows * 40 + t.Padding.Vertical + 8);
            t.Resize += delegate
            {
                // The label column takes 31 % of the usable width, kept between 150 and 285 px.
                // Example: client width 800 with a 17 px scrollbar gives 771, so the label column
                // is 239 px.
                int contentAreaWidth = Math.Max(440, t.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12);
                int labelColumnWidth = Math.Max(150, Math.Min(285, (int)(contentAreaWidth * 0.31)));
                t.ColumnStyles[0].Width = labelColumnWidth;
            };
            W5209ResponsiveLayout.Attach(t);
            return t;
        }
        /// <summary>
        /// Short form of AddRow that passes an empty code string to the five-argument version.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string label, Control control) { AddRow(table, row, "", label, control); }
    }
}
