/*
 * Drives the main form's guest-club dialog and the chain of selection combos that filter the
 * discipline catalog from federation to weapon type to discipline, with distance choices derived
 * from venue, weapon and catalog. The methods share the `disciplines` dictionary, `data.Settings`,
 * `data.CustomDisciplines`, `current` and the `suppressProfileApplication` flag.
 * `RefreshCatalogFilters` fills the federations and then refills weapon types and disciplines, so
 * each later list is built from the text the earlier combo now holds. `GetSelectedProfile` turns
 * the chosen discipline text back into a profile, from the custom records or from the catalog by
 * exact key with a legacy-key fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using SchiesssportManagerW;


namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens a modal dialog with exactly `count` editable club rows, prefilled from the current
        /// guest clubs. OK is accepted only when every row is filled, no club repeats (ignoring
        /// case) and none equals the host; only then are `current`, the club list and the combos
        /// updated.
        /// </summary>
        private void EditGuestClubs()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (!data.Settings.EnableMultipleClubs) { return; }
            // Clamps the setting to 1..8, so 0 gives 1, 12 gives 8 and 3 stays 3.
            int count = Math.Max(1, Math.Min(8, data.Settings.AdditionalGuestClubCount));
            List<string> values = GetCurrentGuestClubs();
            // Pads with blanks or truncates so there is one prefill value per row; for example,
            // two stored clubs with `count` 4 give two empty rows.
            while (values.Count < count) { values.Add(""); }
            if (values.Count > count) { values = values.Take(count).ToList(); }
            using (Form f = new Form())
            {
                f.Text = W500Localization.ProgramText("Gastvereine bearbeiten");
                f.StartPosition = FormStartPosition.CenterParent;
                // Adds 46 pixels per row to a base of 150; with `count` capped at 8 the height
                // reaches at most 518, below the 650 limit.
                f.Size = new Size(650, Math.Min(650, 150 + count * 46));
                f.MinimumSize = new Size(560, 280);
                // Rows are the info label at 0, the club rows at 1..count and the buttons at
                // count+1, hence `count + 2`.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = count + 2, Padding = new Padding(12), AutoScroll = true };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Shows the host from the same source the OK handler checks against: the editable
                // host combo or `FixedHostClub`.
                Label lblInfo = new Label { Dock = DockStyle.Fill, AutoSize = true, Text = W500Localization.ProgramText("Gastgeber: ") + (HostClubEditable ? cmbHostClub.Text : FixedHostClub) + "\n" + W500Localization.ProgramText("Bitte die zusätzlichen Gastvereine eintragen."), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                layout.Controls.Add(lblInfo, 0, 0); layout.SetColumnSpan(lblInfo, 2);
                List<ComboBox> inputs = new List<ComboBox>();
                for (int i = 0; i < count; i++)
                {
                    Label l = new Label { Text = W500Localization.ProgramText("Gastverein ") + (i + 1), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0), Tag = "NO_LOCALIZE" };
                    ComboBox c = NewComboEditable();
                    // Each combo lists every known club in alphabetical order but still accepts
                    // free text.
                    foreach (string club in data.Clubs.OrderBy(x => x)) { c.Items.Add(club); }
                    if (i < values.Count) { c.Text = values[i]; }
                    inputs.Add(c);
                    layout.Controls.Add(l, 0, i + 1);
                    layout.Controls.Add(c, 1, i + 1);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Übernehmen", null, true), cancel = MakeButton("Abbrechen", null, false);
                cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
                ok.Click += delegate
                {
                    // Blank rows are dropped, so any empty row makes the count differ; for
                    // example, `count` 3 with one blank row yields 2 and shows the message.
                    List<string> selected = inputs.Select(x => x.Text.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    if (selected.Count != count) { W500Localization.ShowMessage("Bitte alle " + count + " Gastvereine eintragen.", "Gastvereine unvollständig", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // Case is ignored here, so "SV Nord" and "sv nord" count as the same club.
                    if (selected.Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Count) { W500Localization.ShowMessage("Ein Gastverein wurde mehrfach eingetragen.", "Doppelter Verein", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // The host is trimmed here, and the comparison ignores case, so an entry
                    // differing only in case or surrounding spaces is still rejected.
                    string host = HostClubEditable ? cmbHostClub.Text.Trim() : FixedHostClub;
                    if (selected.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)))
                    {
                        W500Localization.ShowMessage("Der gastgebende Verein darf nicht zusätzlich als Gastverein eingetragen werden.", "Gastgeber doppelt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // `GuestClubs` receives the full list. `GuestClub` gets the first entry, which
                    // always exists here because at least one non-blank entry passed the count
                    // check.
                    current.GuestClubs = selected;
                    current.GuestClub = selected.FirstOrDefault() ?? "";
                    // New names are registered through `AddClub` before the combos are refreshed,
                    // so the refreshed lists include them.
                    foreach (string club in selected) { AddClub(club); }
                    UpdateGuestClubSummary(); RefreshClubCombos();
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons, 0, count + 1); layout.SetColumnSpan(buttons, 2);
                f.Controls.Add(layout);
                // Shown with this form as owner; the `using` block disposes the dialog after it
                // closes, whichever button was used.
                W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        /// <summary>
        /// Returns the host alone when there are no guests. Otherwise the result looks like "A
        /// (Gastgeber) · Gast: B, C". A null `current` gives an empty host.
        /// </summary>
        private string BuildClubDisplayText()
        {
            string host = current == null ? "" : current.HostClub;
            List<string> guests = GetCurrentGuestClubs();
            if (guests.Count == 0) { return host; }
            return host + " (Gastgeber) · Gast: " + string.Join(", ", guests.ToArray());
        }

        private void UpdateChampionshipVisibility()
        {
            if (cmbChampionship != null && lblChampionship != null)
            {
                // The championship combo applies only when the canonical event type is
                // "Meisterschaft", compared without regard to case.
                bool visible = string.Equals(W500Localization.Canonical(cmbType.Text), "Meisterschaft", StringComparison.OrdinalIgnoreCase);
                cmbChampionship.Visible = visible;
                lblChampionship.Visible = visible;
                // Even while visible, the combo stays disabled in read-only mode.
                cmbChampionship.Enabled = visible && !readOnlyMode;
                // Collapses row index 1 of the parent table to zero height when hidden, so that
                // row is expected to hold the championship controls.
                TableLayoutPanel table = lblChampionship.Parent as TableLayoutPanel;
                if (table != null && table.RowStyles.Count > 1)
                {
                    table.RowStyles[1].SizeType = SizeType.Absolute;
                    table.RowStyles[1].Height = visible ? 40 : 0;
                    table.PerformLayout();
                }
                // Picks the first entry when the combo becomes visible without a selection, and
                // clears the selection when hidden so no stale championship remains.
                if (visible && cmbChampionship.SelectedIndex < 0) { cmbChampionship.SelectedIndex = 0; }
                if (!visible) { cmbChampionship.SelectedIndex = -1; }
            }
        }

        private void VenueOrWeaponChanged()
        {
            // Distances are rebuilt before the stand check runs, so the check sees the updated
            // distance text.
            if (cmbVenueMode != null && cmbWeaponType != null)
            {
                RefreshDistanceChoices();
                CheckStandAvailability();
            }
        }
        /// <summary>
        /// Rebuilds the distance list and keeps the previous text when it is still allowed. In away
        /// mode it keeps any non-blank previous text even if it is not in the list; otherwise it
        /// falls back to the first item or to empty.
        /// </summary>
        private void RefreshDistanceChoices()
        {
            if (cmbDistance == null || data == null || data.Settings == null) { return; }
            string previous = cmbDistance.Text;
            List<string> allowed = GetAllowedDistances();
            cmbDistance.BeginUpdate();
            cmbDistance.Items.Clear();
            // `Distinct` here removes only exact duplicates, such as repeats inside a settings
            // list.
            foreach (string item in allowed.Distinct()) { cmbDistance.Items.Add(item); }
            cmbDistance.EndUpdate();
            bool awayMode = cmbVenueMode != null && W500Localization.Canonical(cmbVenueMode.Text) == "Auswärts";
            bool previousAllowed = allowed.Any(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase));
            // Example: "25 m" stays selected after a switch to away mode even if the away list
            // lacks it; in home mode it would be replaced by the first allowed distance.
            if (!string.IsNullOrWhiteSpace(previous) && (awayMode || previousAllowed)) { cmbDistance.Text = previous; return; }
            if (cmbDistance.Items.Count > 0) { cmbDistance.SelectedIndex = 0; }
            else { cmbDistance.Text = ""; }
        }
        /// <summary>
        /// Builds the distance list from settings by weapon family, then appends catalog distances
        /// for selectable disciplines of the current federation and weapon. Items are added
        /// case-insensitively only if not already present.
        /// </summary>
        private List<string> GetAllowedDistances()
        {
            // A missing venue combo, or any venue other than "Auswärts", counts as home.
            bool homeMode = cmbVenueMode == null || W500Localization.Canonical(cmbVenueMode.Text) != "Auswärts";
            string weapon = cmbWeaponType == null ? "Kurzwaffe" : W500Localization.Canonical(cmbWeaponType.Text);
            List<string> result = new List<string>();
            // Weapon families are matched by substring in this order, so a weapon containing
            // "Kurzwaffe" takes this branch before any later test.
            if (weapon.IndexOf("Kurzwaffe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.AddRange(homeMode ? data.Settings.HomeHandgunDistances : data.Settings.AwayHandgunDistances);
                // The rifle-range entry is offered only for handguns at home, and only when the
                // setting enables it.
                if (homeMode && data.Settings.ShowHomeHandgun50RifleRange) { result.Add("50 m – Gewehrstand"); }
            }
            else if (weapon.IndexOf("Langwaffe", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("Vorderlader", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.AddRange(homeMode ? data.Settings.HomeLonggunDistances : data.Settings.AwayLonggunDistances);
            }
            else if (weapon.IndexOf("Druckluft", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("Lichtpunkt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Air and light-point weapons get the fixed "10 m" instead of a settings list; for
                // example, "Druckluft/Zimmerstutzen" contains "Druckluft" and lands here.
                result.Add("10 m");
            }
            else if (!weapon.Equals("Schwarzpulver-Hinterlader", StringComparison.OrdinalIgnoreCase))
            {
                result.AddRange(homeMode ? data.Settings.HomeHandgunDistances : data.Settings.AwayHandgunDistances);
            }

            string federation = cmbFederation == null ? "" : W500Localization.Canonical(cmbFederation.Text);
            // Unlike the substring tests above, the catalog filter needs the weapon type to equal
            // the selected weapon. A blank federation or weapon matches every discipline. Entries
            // of "-" and blank pieces are skipped.
            var catalogDistances = disciplines.Values
                .Where(d => d != null && d.Selectable &&
                            (string.IsNullOrWhiteSpace(federation) || string.Equals(d.Federation, federation, StringComparison.OrdinalIgnoreCase)) &&
                            (string.IsNullOrWhiteSpace(weapon) || string.Equals(d.WeaponType, weapon, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(d => SplitLooseList(d.Distance))
                .Select(d => d.Trim())
                .Where(d => !string.IsNullOrWhiteSpace(d) && d != "-");
            foreach (string distance in catalogDistances)
            {
                if (!result.Any(x => string.Equals(x, distance, StringComparison.OrdinalIgnoreCase))) { result.Add(distance); }
            }
            return result;
        }


        /// <summary>
        /// Federations named in the known list come first, in that list's order and only if present
        /// in the catalog. The rest follow alphabetically, and "Eigene Disziplin" is always
        /// appended last. The previous federation is restored if still listed; otherwise "DSU" is
        /// chosen, then the first item.
        /// </summary>
        private void RefreshCatalogFilters()
        {
            if (cmbFederation == null || cmbWeaponType == null) { return; }
            string previousFederation = W500Localization.Canonical(cmbFederation.Text);
            string[] known = new[]{"DSU","DSB","BDS","BDMP","VdRBw","Kyffhäuserbund","BSSB"};
            List<string> values = disciplines.Values.Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> ordered = known.Where(x => values.Any(v => string.Equals(v, x, StringComparison.OrdinalIgnoreCase))).ToList();
            ordered.AddRange(values.Where(x => !ordered.Any(v => string.Equals(v, x, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            ordered.Add("Eigene Disziplin");
            cmbFederation.BeginUpdate(); cmbFederation.Items.Clear(); foreach (string v in ordered) { cmbFederation.Items.Add(v); } cmbFederation.EndUpdate();
            if (!string.IsNullOrWhiteSpace(previousFederation) && ordered.Any(x => string.Equals(x, previousFederation, StringComparison.OrdinalIgnoreCase))) { cmbFederation.Text = previousFederation; }
            else if (ordered.Any(x => string.Equals(x, "DSU", StringComparison.OrdinalIgnoreCase))) { cmbFederation.Text = "DSU"; }
            else if (cmbFederation.Items.Count > 0) { cmbFederation.SelectedIndex = 0; }
            // The weapon list must be refreshed before the discipline list, because the discipline
            // prefix is built from the weapon combo's text.
            RefreshWeaponTypeChoices();
            RefreshDisciplineChoices();
        }
        /// <summary>
        /// Weapon types come from a fixed list plus non-hidden custom disciplines when the
        /// federation is "Eigene Disziplin". Otherwise they come from all catalog entries of that
        /// federation, including entries that are not selectable. This method does not refresh
        /// disciplines itself.
        /// </summary>
        private void RefreshWeaponTypeChoices()
        {
            if (cmbWeaponType == null || cmbFederation == null) { return; }
            string previous = W500Localization.Canonical(cmbWeaponType.Text);
            List<string> values;
            if (string.Equals(W500Localization.Canonical(cmbFederation.Text), "Eigene Disziplin", StringComparison.OrdinalIgnoreCase))
            {
                values = new List<string>{"Kurzwaffe","Langwaffe","Flinte","Druckluft","Druckluft/Zimmerstutzen","Vorderlader","Armbrust","Laufende Scheibe","Sommerbiathlon","Lichtpunkt","Jugend"};
                if (data != null && data.CustomDisciplines != null) { values.AddRange(data.CustomDisciplines.Where(x => x != null && !x.Hidden).Select(x => x.WeaponType).Where(x => !string.IsNullOrWhiteSpace(x))); }
            }
            else
            {
                values = disciplines.Values
                    .Where(x => string.Equals(x.Federation, W500Localization.Canonical(cmbFederation.Text), StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.WeaponType)
                    .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            }
            string[] known = new[]{"Kurzwaffe","Langwaffe","Flinte","Druckluft","Druckluft/Zimmerstutzen","Vorderlader","Armbrust","Laufende Scheibe","Sommerbiathlon","Lichtpunkt","Jugend"};
            values = values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> ordered = known.Where(x => values.Any(v => string.Equals(v, x, StringComparison.OrdinalIgnoreCase))).ToList();
            // Ordering matches the federations: known types first in their fixed order, then the
            // rest alphabetically ignoring case. The previous type is restored, else "Kurzwaffe",
            // else the first item.
            ordered.AddRange(values.Where(x => !ordered.Any(v => string.Equals(v, x, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            cmbWeaponType.BeginUpdate(); cmbWeaponType.Items.Clear(); foreach (string v in ordered) { cmbWeaponType.Items.Add(v); } cmbWeaponType.EndUpdate();
            if (!string.IsNullOrWhiteSpace(previous) && ordered.Any(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase))) { cmbWeaponType.Text = previous; }
            else if (ordered.Any(x => string.Equals(x, "Kurzwaffe", StringComparison.OrdinalIgnoreCase))) { cmbWeaponType.Text = "Kurzwaffe"; }
            else if (cmbWeaponType.Items.Count > 0) { cmbWeaponType.SelectedIndex = 0; }
        }

        /// <summary>
        /// Adds the value only when the combo exists, the value is not blank and no item's
        /// invariant string form equals it ignoring case.
        /// </summary>
        private static void EnsureComboItem(ComboBox combo, string value)
        {
            if (combo != null && !string.IsNullOrWhiteSpace(value) && !combo.Items.Cast<object>().Any(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase))) { combo.Items.Add(value); }
        }

        /// <summary>
        /// Builds a sort key so that numbers inside codes compare by value. Separators are removed,
        /// digit runs become "1" plus ten zero-padded digits, and text runs become "0", the text,
        /// then "|". Example: "P 2" gives "0P|10000000002" and "P 10" gives "0P|10000000010", so P
        /// 2 sorts first. A digit run too large for `int` fails to parse and is kept as text.
        /// </summary>
        private static string NaturalDisciplineSortKey(string code)
        {
            string source = (code ?? string.Empty).Trim().ToUpperInvariant();
            // Removing dots joins their digits, so "1.10" and "110" produce the same key; the
            // later code and name comparisons then decide their order.
            source = Regex.Replace(source, "[\\s\\-\\./_]+", string.Empty);
            MatchCollection parts = Regex.Matches(source, "\\d+|[^\\d]+");
            StringBuilder sb = new StringBuilder();
            foreach (Match part in parts)
            {
                int number;
                if (int.TryParse(part.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    sb.Append("1").Append(number.ToString("D10", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append("0").Append(part.Value).Append("|");
                }
            }
            return sb.ToString();
        }

        private void RefreshDisciplineChoices()
        {
            // Default refresh: an unavailable previous choice is not kept, and the selected
            // profile is applied afterwards.
            RefreshDisciplineChoices(false, true);
        }

        private void RefreshDisciplineChoices(bool preserveUnavailableSelection, bool applyProfile)
        {
            if (cmbDiscipline == null) { return; }
            string previous = cmbDiscipline.Text;
            // Catalog keys begin with federation and weapon joined by "|", so this prefix selects
            // exactly the disciplines of the current pair. Both combos are read without a null
            // check here.
            string prefix = W500Localization.Canonical(cmbFederation.Text) + "|" + W500Localization.Canonical(cmbWeaponType.Text) + "|";
            List<string> codes = disciplines
                .Where(x => x.Value != null && x.Value.Selectable && x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => NaturalDisciplineSortKey(x.Value.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Value.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Value.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => x.Value.SelectionText).ToList();
            if (string.Equals(W500Localization.Canonical(cmbFederation.Text), "Eigene Disziplin", StringComparison.OrdinalIgnoreCase))
            {
                // For "Eigene Disziplin", non-hidden custom records whose weapon matches are
                // added; a blank weapon admits all of them.
                codes.AddRange(data.CustomDisciplines.Where(x => x != null && !x.Hidden && (string.IsNullOrWhiteSpace(W500Localization.Canonical(cmbWeaponType.Text)) || string.Equals(x.WeaponType, W500Localization.Canonical(cmbWeaponType.Text), StringComparison.OrdinalIgnoreCase))).OrderBy(x => NaturalDisciplineSortKey(x.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Select(x => x.SelectionText));
            }
            codes = codes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool oldSuppress = suppressProfileApplication;
            suppressProfileApplication = true;   // kein Aufklappen/Profilwechsel durch Text- oder Indexänderung
            cmbDiscipline.BeginUpdate();
            try
            {
                cmbDiscipline.Items.Clear();
                foreach (string code in codes) { cmbDiscipline.Items.Add(code); }
                // The manual-entry item is always last, after the deduplicated codes.
                cmbDiscipline.Items.Add("Eigene Disziplin eintragen");
                // `previous` is matched only against `codes`. If the manual-entry item was chosen
                // and codes exist, the first code is selected instead, unless
                // `preserveUnavailableSelection` keeps the text.
                if (codes.Any(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase)) || (preserveUnavailableSelection && !string.IsNullOrWhiteSpace(previous)))
                {
                    cmbDiscipline.Text = previous;
                }
                else if (codes.Count > 0)
                {
                    cmbDiscipline.SelectedIndex = 0;
                }
                else
                {
                    // With no codes, the manual-entry item is the only item and gets selected.
                    cmbDiscipline.SelectedIndex = cmbDiscipline.Items.Count - 1;
                }
            }
            finally
            {
                cmbDiscipline.EndUpdate();
                // The flag is restored in `finally` so an exception during filling cannot leave
                // profile application blocked.
                suppressProfileApplication = oldSuppress;
            }
            UpdateOwnDisciplineLabel();
            // The profile is applied only after the flag is restored, so the caller's setting
            // governs it.
            if (applyProfile) { ApplySelectedProfile(); }
        }

        private bool IsOwnDisciplineSelection(string text)
        {
            // Null is treated as empty; the text is trimmed and canonicalised before being
            // compared with the manual-entry item.
            return string.Equals(W500Localization.Canonical((text ?? "").Trim()), "Eigene Disziplin eintragen", StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateOwnDisciplineLabel()
        {
            // The label reads "Disziplin eintragen" while the manual-entry item is selected,
            // otherwise "Disziplin".
            if (lblDiscipline != null) { lblDiscipline.Text = IsOwnDisciplineSelection(cmbDiscipline.Text) ? W500Localization.T("Disziplin eintragen") : W500Localization.T("Disziplin"); }
        }

        /// <summary>
        /// Liefert das aktuell gewählte Disziplinprofil aus dem Katalog exakt nach
        /// Verband, Waffe und Disziplincode. Der Anzeigename darf nicht mehr
        /// suffix-gesucht werden, weil mehrere Disziplinen denselben Namen haben.
        /// Manuelle Eingaben bleiben möglich, entsprechen dann aber keinem Offiziellen Profil.
        /// </summary>
        private DisciplineProfile GetSelectedProfile()
        {
            if (cmbDiscipline == null) { return null; }
            string code;
            string legacyN;
            // Only `code` is used below; `legacyN` is filled but not read in this method.
            ParseDisciplineText(cmbDiscipline.Text, out code, out legacyN);
            if (string.Equals(W500Localization.Canonical(cmbFederation.Text), "Eigene Disziplin", StringComparison.OrdinalIgnoreCase))
            {
                // Custom records are matched by code alone, ignoring case; the first match wins
                // even when weapon types differ.
                CustomDisciplineRecord custom = data.CustomDisciplines.FirstOrDefault(x => x != null && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                if (custom != null)
                {
                    // A new profile is built from the custom record on each call, with the
                    // record's note placed after a fixed description prefix.
                    return new DisciplineProfile
                    {
                        Federation = "Eigene Disziplin",
                        WeaponType = custom.WeaponType,
                        Code = custom.Code,
                        Name = custom.Name,
                        Distance = custom.Distance,
                        SeriesCount = custom.SeriesCount,
                        ShotsPerSeries = custom.ShotsPerSeries,
                        MaxPerShot = custom.MaxPerShot,
                        Position = custom.Position,
                        Calibers = custom.Caliber,
                        TimeText = custom.TimeText,
                        Targets = custom.Target,
                        Description = "Benutzerdefinierte Disziplin. " + custom.Note,
                        RuleStatus = "Benutzerdefiniert – keine offizielle Verbandsdisziplin"
                    };
                }
                // For "Eigene Disziplin" an unknown code gives null without consulting the
                // catalog.
                return null;
            }
            string key;
            // A key that `BuildDisciplineKey` rejects with `InvalidDataException` is treated as no
            // profile rather than an error.
            try { key = BuildDisciplineKey(W500Localization.Canonical(cmbFederation.Text), W500Localization.Canonical(cmbWeaponType.Text), code); }
            catch (InvalidDataException) { return null; }
            DisciplineProfile p;
            if (disciplines.TryGetValue(key, out p)) { return p; }
            // The legacy key is tried only when the exact key is missing from the catalog.
            string legacy = ResolveLegacyProfileKey(key);
            if (!string.IsNullOrWhiteSpace(legacy) && disciplines.TryGetValue(legacy, out p)) { return p; }
            return null;
        }
    }
}
