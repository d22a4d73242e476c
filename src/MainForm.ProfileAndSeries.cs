/*
 * Applies the selected discipline profile to the form: distance, series, shots and
 * maximum-per-shot fields, summary text, a stand warning, a floating detail overlay and a grid of
 * per-series score boxes. ApplySelectedProfile sets numSeriesCount first and then calls
 * RebuildSeriesValueInputs, CheckStandAvailability and UpdateProfileDetailOverlay. The score boxes
 * live in seriesValueInputs and editControls. Their TextChanged handlers keep the calculated total
 * current and, while no correction is checked, numCorrectedTotal too. ReadSeriesValuesFromInputs
 * validates strictly for saving and throws, while TryCalculateEnteredSeriesTotal only sums what
 * parses. DetermineValueClass derives an age and gender class from a member's birth date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO.Compression;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Maps a fixed set of old discipline keys, compared case-insensitively, to keys rebuilt
        /// with BuildDisciplineKey. Any other key, including null or whitespace, yields "".
        /// Example: "bds|kurzwaffe|2109" becomes BuildDisciplineKey("BDS", "Langwaffe", "2109").
        /// </summary>
        static string ResolveLegacyProfileKey(string key) {
            if (string.IsNullOrWhiteSpace(key)) return "";
            // These BDS ids are moved from Kurzwaffe to Langwaffe, keeping the id.
            foreach (string id in new[] { "2109", "3105", "6441", "6471", "8401", "8402" })
                if (string.Equals(key, "BDS|Kurzwaffe|" + id, StringComparison.OrdinalIgnoreCase)) return BuildDisciplineKey("BDS", "Langwaffe", id);
            // These BDS ids are moved from Kurzwaffe to Flinte.
            foreach (string id in new[] { "4700", "4701", "4703" })
                if (string.Equals(key, "BDS|Kurzwaffe|" + id, StringComparison.OrdinalIgnoreCase)) return BuildDisciplineKey("BDS", "Flinte", id);
            // The one BDMP key is moved from Langwaffe to Flinte.
            if (string.Equals(key, "BDMP|Langwaffe|D.17.C", StringComparison.OrdinalIgnoreCase)) return BuildDisciplineKey("BDMP", "Flinte", "D.17.C");
            // These DSU ids are moved from Vorderlader to Schwarzpulver-Hinterlader.
            foreach (string id in new[] { "SHG", "SHSA", "SHKE1", "SHKE2", "SHKE3", "SHFR" })
                if (string.Equals(key, "DSU|Vorderlader|" + id, StringComparison.OrdinalIgnoreCase)) return BuildDisciplineKey("DSU", "Schwarzpulver-Hinterlader", id);
            // Callers get an empty string, not null, when no mapping applies.
            return "";
        }

        void ApplySelectedProfile()
        {
            // Does nothing while suppressProfileApplication is set or before the combo boxes
            // exist, so the fields keep their current values.
            if (suppressProfileApplication || cmbDiscipline == null || cmbDistance == null) return;
            DisciplineProfile profile = GetSelectedProfile();
            if (profile != null)
            {
                cmbDistance.Text = profile.Distance ?? "";
                bool hasNumbers = profile.HasNumericScoring;
                // Clamp keeps each value inside the NumericUpDown range, because assigning an
                // out-of-range Value throws. Profiles without numeric scoring set all three fields
                // to 0.
                numSeriesCount.Value = Clamp(hasNumbers ? profile.SeriesCount : 0, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(hasNumbers ? profile.ShotsPerSeries : 0, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(hasNumbers ? profile.MaxPerShot : 0, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
                txtProfileSummary.Text = profile.BuildInfoText();
                // The reset warning is appended below the profile info text, not in place of it.
                if (!hasNumbers) txtProfileSummary.Text += Environment.NewLine + Environment.NewLine + W500Localization.T("ACHTUNG: Wertungsfelder W-02.71 bis W-02.73 wurden auf 0 zurückgesetzt. Vor dem Speichern nach aktuellem Regelwerk und Ausschreibung vollständig eintragen.");
            }
            else if (IsOwnDisciplineSelection(cmbDiscipline.Text)) txtProfileSummary.Text = W500Localization.T("Eigene Disziplin: Bezeichnung, Entfernung und Wertungsdaten frei eintragen.");
            // Runs for a profile and for an own discipline alike, after numSeriesCount has been
            // set, so the grid matches the new series count.
            RebuildSeriesValueInputs();
            CheckStandAvailability();
            UpdateProfileDetailOverlay();
        }

        /// <summary>
        /// Works as a toggle: a call while the overlay is visible closes it.
        /// </summary>
        void ShowProfileInfo()
        {
            if (pnlProfileDetailOverlay == null || lblProfileDetailText == null) return;
            if (pnlProfileDetailOverlay.Visible) { CloseProfileInfo(); return; }
            lblProfileDetailText.Text = GetProfileInfoTextForDisplay();
            // Stops any running profileDetailCloseTimer before the overlay is shown again.
            if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            // Positioning comes after the label text is set, because the overlay height and font
            // size are measured from that text.
            PositionProfileDetailOverlay();
            pnlProfileDetailOverlay.Visible = true;
            pnlProfileDetailOverlay.BringToFront();
            pnlProfileDetailOverlay.Focus();
            // Forces layout and a synchronous repaint so the overlay appears at once with its new
            // bounds.
            pnlProfileDetailOverlay.PerformLayout();
            pnlProfileDetailOverlay.Invalidate(true);
            pnlProfileDetailOverlay.Update();
            if (btnProfileInfoToggle != null) W500Localization.SetLocalizedText(btnProfileInfoToggle, "W-02.81 Details anzeigen");
        }

        /// <summary>
        /// Hides the overlay and sends it behind its siblings, then repaints the discipline group
        /// so the area it covered is redrawn.
        /// </summary>
        void CloseProfileInfo()
        {
            if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            if (pnlProfileDetailOverlay != null)
            {
                pnlProfileDetailOverlay.Visible = false;
                pnlProfileDetailOverlay.SendToBack();
            }
            if (btnProfileInfoToggle != null) W500Localization.SetLocalizedText(btnProfileInfoToggle, "W-02.81 Details anzeigen");
            if (disciplineGroupControl != null) { disciplineGroupControl.Invalidate(true); disciplineGroupControl.Update(); }
        }
        /// <summary>
        /// Refreshes text and bounds only when the overlay is already open, so an open overlay
        /// follows a new profile selection.
        /// </summary>
        void UpdateProfileDetailOverlay()
        {
            if (btnProfileInfoToggle != null) W500Localization.SetLocalizedText(btnProfileInfoToggle, "W-02.81 Details anzeigen");
            if (pnlProfileDetailOverlay != null && pnlProfileDetailOverlay.Visible && lblProfileDetailText != null)
            {
                lblProfileDetailText.Text = GetProfileInfoTextForDisplay();
                PositionProfileDetailOverlay();
                pnlProfileDetailOverlay.Invalidate(true);
                pnlProfileDetailOverlay.Update();
            }
        }

        /// <summary>
        /// Picks the text in this order: the stored ProfileSummary of the current record, unless a
        /// snapshot refresh was requested; then the selected profile's info text; then a hint for
        /// an own discipline.
        /// </summary>
        string GetProfileInfoTextForDisplay()
        {
            if (!profileSnapshotRefreshRequested && current != null && !string.IsNullOrWhiteSpace(current.ProfileSummary))
                return W500Localization.ProfileSummaryText(current.ProfileSummary);
            DisciplineProfile profile = GetSelectedProfile();
            if (profile != null) return profile.BuildInfoText();
            return W500Localization.T("Für eine eigene Disziplin werden Bezeichnung und Werte direkt in der Maske eingetragen.");
        }

        /// <summary>
        /// Places the overlay in disciplineGroupControl coordinates over txtProfileSummary and
        /// shrinks its font until the text fits. Any exception is swallowed and leaves the previous
        /// bounds.
        /// </summary>
        void PositionProfileDetailOverlay()
        {
            if (pnlProfileDetailOverlay == null || txtProfileSummary == null || disciplineGroupControl == null || lblProfileDetailText == null) return;
            try
            {
                // A DPI of 0 or less falls back to 96.
                int dpi = W2309Dpi.Of(this) <= 0 ? 96 : W2309Dpi.Of(this);
                // The label width is 75.6 px at 96 dpi, scaled with the DPI and never below 40. At
                // 144 dpi it is 113.4, rounded to 113.
                int labelWidth = Math.Max(40, (int)Math.Round(75.6d * dpi / 96d));
                // The summary box origin is taken through screen coordinates into the group's
                // client coordinates, because the two controls can have different parents.
                Point anchorInGroup = disciplineGroupControl.PointToClient(txtProfileSummary.PointToScreen(Point.Empty));
                // Width is the smaller of the group width minus 24 (at least 280) and the summary
                // width plus the label width (at least 360). Example: group 500, summary 300,
                // label 76 gives min(476, 376) = 376.
                int width = Math.Min(Math.Max(280, disciplineGroupControl.ClientSize.Width - 24), Math.Max(360, txtProfileSummary.Width + labelWidth));
                // The overlay starts half a label width left of the summary, is kept 12 px inside
                // the right edge, then at least 12 px from the left. With anchor X 100 in the
                // example, left = max(12, min(62, 112)) = 62.
                int left = Math.Max(12, Math.Min(anchorInGroup.X - (labelWidth / 2), disciplineGroupControl.ClientSize.Width - width - 12));
                int top = Math.Max(30, anchorInGroup.Y - 4);
                // The bottom limit is 18 px above the group's bottom. When the bottom info panel
                // exists, it is 10 px above that panel's top instead.
                int bottomLimitGroup = disciplineGroupControl.ClientSize.Height - 18;
                if (disciplineBottomInfoPanel != null)
                {
                    Point bottomInGroup = disciplineGroupControl.PointToClient(disciplineBottomInfoPanel.PointToScreen(Point.Empty));
                    bottomLimitGroup = bottomInGroup.Y - 10;
                }
                // Height never goes below 110, even when the bottom limit is above top.
                int height = Math.Max(110, bottomLimitGroup - top);
                int textWidth = Math.Max(140, width - 28);
                Font font = new Font("Segoe UI", 8.5f);
                // The wrapped text height is measured at the column width, and 54 px is added for
                // the overlay's surrounding space.
                int needed = TextRenderer.MeasureText(lblProfileDetailText.Text ?? string.Empty, font, new Size(textWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 54;
                // The size drops by 0.25 pt from 8.25 to 7.0, at most six tries, and only while
                // the text is too tall. Each replaced font is disposed first.
                for (float size = 8.25f; needed > height && size >= 7.0f; size -= 0.25f)
                {
                    font.Dispose();
                    font = new Font("Segoe UI", size);
                    needed = TextRenderer.MeasureText(lblProfileDetailText.Text ?? string.Empty, font, new Size(textWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 54;
                }
                // The last font created is handed to the label and is not disposed here.
                lblProfileDetailText.Font = font;
                // The final height lies between 110 and the available height. Text that is still
                // too tall at 7 pt is cut off by that limit.
                int actualHeight = Math.Min(height, Math.Max(110, needed));
                pnlProfileDetailOverlay.Bounds = new Rectangle(left, top, width, actualHeight);
                pnlProfileDetailOverlay.BringToFront();
            }
            catch { }
        }

        void CheckStandAvailability()
        {
            if (lblStandWarning == null || cmbDistance == null) return;
            // For away venues no check is made; any distance is accepted.
            if (W500Localization.Canonical(cmbVenueMode.Text) == "Auswärts")
            {
                lblStandWarning.Text = W500Localization.T("Auswärts: Entfernung frei wählbar; 300 m wird bei Langwaffe angeboten.");
                ApplyStandWarningContrast();
                return;
            }
            DisciplineProfile profile = GetSelectedProfile();
            // Without a profile (own discipline) only the general home-stand rule is shown.
            if (profile == null)
            {
                lblStandWarning.Text = W500Localization.T("Vereinsheim: nur in den Parametern freigegebene Standardentfernungen werden angeboten.");
                ApplyStandWarningContrast();
                return;
            }
            List<string> allowed = GetAllowedDistances();
            List<string> required = new List<string>();
            // A multi-stage profile needs every stage distance; otherwise only the profile's
            // single distance is checked.
            if (profile.Stages != null && profile.Stages.Count > 0) required.AddRange(profile.Stages.Select(x => x.Distance));
            else required.Add(profile.Distance);
            // Each required distance must be a case-insensitive prefix of some allowed distance,
            // so "25" matches "25 m". A profile distance containing "/" passes every requirement.
            bool ok = required.All(r => allowed.Any(a => a.StartsWith(r, StringComparison.OrdinalIgnoreCase)) || profile.Distance.Contains("/"));
            lblStandWarning.Text = ok ? W500Localization.T("Disziplin ist mit der aktuellen Standkonfiguration grundsätzlich abbildbar.") : W500Localization.T("Achtung: Disziplin verlangt eine im Vereinsheim nicht freigegebene Entfernung.");
            ApplyStandWarningContrast();
        }

        /// <summary>
        /// Keeps the warning readable on any theme: transparent background and the current theme's
        /// text colour.
        /// </summary>
        void ApplyStandWarningContrast()
        {
            if (lblStandWarning != null)
            {
                lblStandWarning.BackColor = Color.Transparent;
                lblStandWarning.ForeColor = W400ThemeManager.Current.Text;
            }
        }

        /// <summary>
        /// Splits at the first en dash only (not a hyphen). "2109 – Name" gives code "2109" and
        /// name "Name". Text without an en dash gives an empty code and the whole trimmed text as
        /// the name.
        /// </summary>
        void ParseDisciplineText(string text, out string code, out string name)
        {
            string[] parts = (text ?? "").Split(new char[] { '–' }, 2);
            if (parts.Length == 2) { code = parts[0].Trim(); name = parts[1].Trim(); }
            else { code = ""; name = (text ?? "").Trim(); }
        }

        /// <summary>
        /// Labels stage series as distance plus a running number across all stages, then pads with
        /// localized "Serie n". Example: stages 2×"25 m" and 1×"50 m" with count 4 give "25 m S1",
        /// "25 m S2", "50 m S3", "Serie 4".
        /// </summary>
        List<string> BuildSeriesInputLabels(DisciplineProfile profile, int count)
        {
            List<string> labels = new List<string>();
            int seriesNumber = 1;
            if (profile != null && profile.Stages != null && profile.Stages.Count > 0)
            {
                foreach (DisciplineStage stage in profile.Stages)
                    for (int s = 0; s < stage.Series; s++)
                    {
                        // Once count is reached, each later stage's inner loop also exits at once,
                        // so the list never grows past count.
                        if (labels.Count >= count) break;
                        labels.Add(stage.Distance + " S" + seriesNumber);
                        seriesNumber++;
                    }
            }
            while (labels.Count < count) labels.Add(W500Localization.T("Serie ") + (labels.Count + 1));
            return labels;
        }

        /// <summary>
        /// Removes the boxes from editControls before dropping them, so editControls holds no
        /// controls that are gone from the panel.
        /// </summary>
        void ClearSeriesValueInputControls()
        {
            seriesValueInputs.ForEach(oldInput => editControls.Remove(oldInput));
            seriesValueInputs.Clear();
            pnlSeriesValues.Controls.Clear();
        }

        void RebuildSeriesValueInputs()
        {
            if (pnlSeriesValues == null || numSeriesCount == null) return;
            int seriesCount = (int)numSeriesCount.Value;
            // With zero series everything is cleared and the cached count, column and label
            // signature are reset, so the next non-zero count always builds a new grid.
            if (seriesCount <= 0) { ClearSeriesValueInputControls(); pnlSeriesValues.AutoScroll = false; lastSeriesInputCount = 0; lastSeriesColumnCount = 0; lastSeriesLabelSignature = ""; UpdateTotalDisplay(); return; }

            DisciplineProfile profile = GetSelectedProfile();
            List<string> labels = BuildSeriesInputLabels(profile, seriesCount);
            const int minColumnWidth = 180;
            const int seriesInputMinWidth = 100;
            const int inputRowHeight = 50;
            Size availableSize = pnlSeriesValues.ClientSize;
            int availableWidth = Math.Max(minColumnWidth, availableSize.Width - 12);
            // Up to 4 series get one column each. Above 4, as many 100 px columns fit as possible,
            // from 1 up to seriesCount. Example: 6 series on a 412 px panel give 400/100 = 4
            // columns.
            int columnCount = seriesCount > 4 ? Math.Max(1, Math.Min(seriesCount, availableWidth / seriesInputMinWidth)) : seriesCount;
            // Joining the labels gives a signature that detects label changes even when count and
            // column count stay the same.
            string labelSignature = string.Join("|", labels.ToArray());

            // When count, columns and labels all match the last build, the existing boxes and
            // their typed values are kept. Only the enabled state, theme and total are refreshed.
            if (seriesValueInputs.Count == seriesCount && pnlSeriesValues.Controls.Count > 0 && lastSeriesInputCount == seriesCount && lastSeriesColumnCount == columnCount && string.Equals(lastSeriesLabelSignature, labelSignature, StringComparison.Ordinal))
            {
                foreach (TextBox input in seriesValueInputs) input.Enabled = !readOnlyMode;
                W400ThemeManager.ApplyNow(pnlSeriesValues);
                UpdateTotalDisplay();
                return;
            }

            // Current texts are saved by index so they survive the rebuild. Values past the new
            // count are dropped, and new boxes start empty.
            List<string> preservedValues = seriesValueInputs.Select(x => x.Text).ToList();
            W400ThemeManager.ThemeDefinition theme = W400ThemeManager.Current;
            // Drawing and layout stay suspended during the rebuild. The finally block resumes both
            // even if building throws.
            W400ThemeManager.SuspendDrawing(pnlSeriesValues);
            pnlSeriesValues.SuspendLayout();
            try
            {
                foreach (TextBox oldInput in seriesValueInputs) editControls.Remove(oldInput);
                seriesValueInputs.Clear();
                pnlSeriesValues.Controls.Clear();
                pnlSeriesValues.BackColor = theme.Background;
                pnlSeriesValues.AccessibleDescription = "W_NO_UNIFORM_FRAME";

                // Rows are rounded up, so 6 series in 4 columns need 2 rows.
                int rowCount = (int)Math.Ceiling((double)seriesCount / columnCount);
                TableLayoutPanel grid = new TableLayoutPanel
                {
                    Name = "W0350SeriesGrid",
                    AccessibleDescription = "W_THEME_BACKGROUND",
                    Dock = DockStyle.Top,
                    Height = Math.Max(inputRowHeight, rowCount * inputRowHeight),
                    ColumnCount = columnCount,
                    RowCount = rowCount,
                    Margin = new Padding(0),
                    Padding = new Padding(0),
                    BackColor = theme.Background,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize
                };
                // Columns share the width equally, and every row is a fixed 50 px, matching the
                // grid height set above.
                for (int col = 0; col < columnCount; col++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columnCount));
                for (int row = 0; row < rowCount; row++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, inputRowHeight));
                // The panel scrolls only when the grid has more than one row.
                pnlSeriesValues.AutoScroll = rowCount > 1;

                for (int i = 0; i < seriesCount; i++)
                {
                    string suffix = i.ToString(CultureInfo.InvariantCulture);
                    TableLayoutPanel cell = new TableLayoutPanel
                    {
                        Name = "W0350SeriesItem" + suffix,
                        AccessibleDescription = "W_THEME_SURFACE",
                        Dock = DockStyle.Fill,
                        RowCount = 2,
                        ColumnCount = 1,
                        Margin = new Padding(1),
                        Padding = new Padding(1),
                        BackColor = theme.Surface,
                        CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
                    };
                    cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                    cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 21f));
                    cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

                    Label label = new Label
                    {
                        Name = "W0350SeriesLabel" + suffix,
                        Text = labels[i],
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                        ForeColor = theme.Text,
                        BackColor = Color.Transparent,
                        AutoEllipsis = true,
                        Margin = new Padding(0)
                    };
                    // Tag holds the series index of the box.
                    TextBox input = new TextBox
                    {
                        Name = "W0350SeriesInput" + suffix,
                        Dock = DockStyle.Fill,
                        TextAlign = HorizontalAlignment.Center,
                        Tag = i,
                        BackColor = theme.SurfaceAlt,
                        ForeColor = theme.Text,
                        BorderStyle = BorderStyle.FixedSingle,
                        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                        Margin = new Padding(1, 0, 1, 1)
                    };
                    ApplyInputFocusStyle(input);
                    // The preserved text is set before the TextChanged handler is attached, so
                    // restoring it neither recalculates nor marks the record dirty.
                    if (i < preservedValues.Count) input.Text = preservedValues[i];
                    // While controls are being loaded, edits are ignored. Otherwise the total is
                    // updated, and the record is marked dirty only when dirty tracking is on.
                    input.TextChanged += (sender, args) =>
                    {
                        if (isLoadingControls) return;
                        UpdateTotalDisplay();
                        if (dirtyTrackingEnabled) MarkDirty();
                    };
                    input.Enabled = !readOnlyMode;

                    cell.Controls.Add(label, 0, 0);
                    cell.Controls.Add(input, 0, 1);
                    // Series fill row by row: index i goes to column i % columnCount and row i /
                    // columnCount. i = 5 with 4 columns lands in column 1, row 1.
                    grid.Controls.Add(cell, i % columnCount, i / columnCount);
                    seriesValueInputs.Add(input);
                    RegisterEdit(new Control[] { input });
                }

                pnlSeriesValues.Controls.Add(grid);
                // The cache is recorded only after a complete build, so the reuse check above
                // compares against a grid that exists.
                lastSeriesInputCount = seriesCount;
                lastSeriesColumnCount = columnCount;
                lastSeriesLabelSignature = labelSignature;
                UpdateTotalDisplay();
            }
            finally { pnlSeriesValues.ResumeLayout(false); pnlSeriesValues.PerformLayout(); W400ThemeManager.ResumeDrawing(pnlSeriesValues, initialDisplayPrepared && !preparingInitialDisplay); }
        }

        /// <summary>
        /// Sums every box that parses and skips blank or invalid ones, marking the result
        /// incomplete. A comma counts as decimal point, so "9,5" adds 9.5. Returns false only when
        /// there are no boxes.
        /// </summary>
        bool TryCalculateEnteredSeriesTotal(out decimal total, out bool complete)
        {
            total = 0;
            complete = seriesValueInputs.Count > 0;
            foreach (TextBox input in seriesValueInputs)
            {
                string text = (input.Text ?? "").Trim().Replace(',', '.');
                if (text.Length == 0) { complete = false; continue; }
                decimal value;
                if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) { complete = false; continue; }
                total += value;
            }
            return seriesValueInputs.Count > 0;
        }

        void UpdateTotalDisplay()
        {
            if (txtCalculatedTotal != null)
            {
                decimal total;
                bool complete;
                TryCalculateEnteredSeriesTotal(out total, out complete);
                // A complete sum shows plainly, a partial positive sum gets " *", and otherwise
                // "–" is shown. Inputs "95", "" and "90.5" show 185.5 with " *", formatted in the
                // current culture.
                txtCalculatedTotal.Text = complete ? total.ToString("0.##", CultureInfo.CurrentCulture) : (total > 0 ? total.ToString("0.##", CultureInfo.CurrentCulture) + " *" : "–");
                if (txtCalculatedTotal != null) W500Localization.SetToolTip(fieldToolTip, txtCalculatedTotal, complete ? "Vollständig aus allen Serien berechnet." : "Zwischensumme; mindestens ein Serienwert fehlt oder ist noch ungültig.");
                // While no correction is checked, the corrected-total field follows the computed
                // total, clamped to its range.
                if (chkUseCorrectedTotal != null && !chkUseCorrectedTotal.Checked && numCorrectedTotal != null)
                    numCorrectedTotal.Value = Clamp(total, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
            }
        }

        /// <summary>
        /// The correction fields are editable only when the correction is checked and the form is
        /// not read-only. A corrected value of 0 is then seeded with the current computed total.
        /// </summary>
        void UpdateTotalCorrectionUi()
        {
            bool editable = chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked && !readOnlyMode;
            if (numCorrectedTotal != null) numCorrectedTotal.Enabled = editable;
            if (txtTotalCorrectionReason != null) txtTotalCorrectionReason.Enabled = editable;
            if (chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked && numCorrectedTotal != null && numCorrectedTotal.Value == 0)
            {
                decimal total;
                bool complete;
                TryCalculateEnteredSeriesTotal(out total, out complete);
                numCorrectedTotal.Value = Clamp(total, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
            }
        }

        /// <summary>
        /// Strict reading for saving: every box must hold a number from 0 to shots per series times
        /// max per shot, or an exception with a user message is thrown. Example: 10 shots at 10.9
        /// allow up to 109.
        /// </summary>
        List<decimal> ReadSeriesValuesFromInputs()
        {
            // Builds the boxes when none exist. New boxes are empty, so with a positive series
            // count the first box then throws the missing-value message.
            if (seriesValueInputs.Count == 0) RebuildSeriesValueInputs();
            List<decimal> values = new List<decimal>();
            decimal max = numShotsPerSeries.Value * numMaxPerShot.Value;
            for (int i = 0; i < seriesValueInputs.Count; i++)
            {
                string text = (seriesValueInputs[i].Text ?? "").Trim().Replace(',', '.');
                // The message names the series with the same label the grid shows.
                if (text.Length == 0) throw new Exception("Bitte den Ringwert für " + BuildSeriesInputLabels(GetSelectedProfile(), seriesValueInputs.Count)[i] + " eingeben.");
                decimal value;
                if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                    throw new Exception("Ungültiger Ringwert in Serie " + (i + 1) + ": " + text);
                if (value < 0 || value > max)
                    throw new Exception("Serie " + (i + 1) + " muss zwischen 0 und " + max.ToString("0.##") + " Ringen liegen.");
                values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Clears only the texts and keeps the boxes. Each change raises TextChanged, which
        /// recalculates unless controls are loading.
        /// </summary>
        void ClearSeriesValueInputs()
        {
            foreach (TextBox input in seriesValueInputs) input.Text = "";
        }

        /// <summary>
        /// Rebuilds first if the box count differs from numSeriesCount, then fills by index. Boxes
        /// past the list end become blank, and extra values are ignored.
        /// </summary>
        void SetSeriesValueInputs(IEnumerable<decimal> values)
        {
            List<decimal> list = values == null ? new List<decimal>() : values.ToList();
            if (seriesValueInputs.Count != (int)numSeriesCount.Value) RebuildSeriesValueInputs();
            for (int i = 0; i < seriesValueInputs.Count; i++)
                seriesValueInputs[i].Text = i < list.Count ? list[i].ToString("0.##", CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Splits stored text on ';', '|' and spaces and skips empty pieces. Commas become decimal
        /// points, so "9,5;10|8" gives 9.5, 10 and 8. Any piece that does not parse throws.
        /// </summary>
        List<decimal> ParseSeriesValues(string text)
        {
            List<decimal> values = new List<decimal>();
            foreach (string part in (text ?? "").Replace(',', '.').Split(new char[] { ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                decimal value;
                if (!decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                    throw new Exception("Ungültiger Serienwert: " + part);
                values.Add(value);
            }
            return values;
        }

        string DetermineValueClass(MemberRecord member, DateTime competitionDate)
        {
            if (member == null) return "Offene Wertung";
            string gender = (member.Gender ?? "").Trim();
            // "Frau" maps to Damen and "Herr" to Herren, case-insensitively. Anything else,
            // including empty, gives Offene Wertung.
            string genderClass = gender.Equals("Frau", StringComparison.OrdinalIgnoreCase) ? "Damen" : (gender.Equals("Herr", StringComparison.OrdinalIgnoreCase) ? "Herren" : "Offene Wertung");
            DateTime birth;
            // Without a parseable birth date only the gender class is returned.
            if (!TryParseStableDate(member.BirthDate, out birth)) return genderClass;

            // DateTime.MinValue as competition date means today is used.
            DateTime reference = competitionDate == DateTime.MinValue ? DateTime.Today : competitionDate.Date;
            int age = reference.Year - birth.Year;
            // One year is subtracted when the birthday has not yet come in the reference year.
            // Someone born in June is one year younger at a May competition than the year
            // difference suggests.
            if (birth.Date > reference.AddYears(-age)) age--;

            // Below 18 the classes ignore gender. 18 to 49 gives the plain gender class. 50–59,
            // 60–69 and 70+ give Senioren 1, 2 and 3, with a gender suffix only for Damen or
            // Herren.
            if (age < 12) return "unter 12 / prüfen";
            if (age < 14) return "Jugend A";
            if (age < 16) return "Jugend B";
            if (age < 18) return "Junioren";
            if (age < 50) return genderClass;
            if (age < 60) return genderClass == "Damen" ? "Senioren 1 – Damen" : genderClass == "Herren" ? "Senioren 1 – Herren" : "Senioren 1";
            if (age < 70) return genderClass == "Damen" ? "Senioren 2 – Damen" : genderClass == "Herren" ? "Senioren 2 – Herren" : "Senioren 2";
            return genderClass == "Damen" ? "Senioren 3 – Damen" : genderClass == "Herren" ? "Senioren 3 – Herren" : "Senioren 3";
        }

        bool IsK18ToK23(string disciplineCode) { return W1130Ranking.IsK18ToK23(disciplineCode); }

        /// <summary>
        /// Delegates to W1130Ranking and passes along the record held in current.
        /// </summary>
        string GetEffectiveRankingClass(ParticipantResult participant) { return W1130Ranking.GetEffectiveRankingClass(current, participant); }
    }
}
