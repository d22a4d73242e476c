/*
 * Recolours WinForms buttons, text boxes, combo boxes, numeric spinners and date pickers from
 * W400ThemeManager.Current, and keeps doing so for controls added to the tree later. Apply first
 * styles the existing tree with HardenTree, then Attach hooks ControlAdded on every control so
 * that each new subtree is styled and watched as well. The static Observed set is shared by all
 * calls and stops a control from being subscribed twice. BuildAuditReport checks that every
 * required identifier appears somewhere in the tree's texts, and it counts visible interactive
 * controls that are still white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W5223QualityHardening
    {
        /// <summary>
        /// Holds every control that already has handlers attached. A control leaves the set when it
        /// is disposed, so the set does not keep growing with dead controls.
        /// </summary>
        private static readonly HashSet<Control> Observed = new HashSet<Control>();

        /// <summary>
        /// Identifiers that BuildAuditReport looks for. A match is a case-insensitive substring, so
        /// a label reading "W-02.71 Name" satisfies "W-02.71".
        /// </summary>
        private static readonly string[] RequiredSupportIds =
        {
            "W-00.10", "W-00.20", "W-00.30", "W-00.40", "W-00.50",
            "W-01.10", "W-01.20", "W-01.30", "W-01.40", "W-01.50", "W-01.60", "W-01.70", "W-01.80",
            "W-02.10", "W-02.20", "W-02.30", "W-02.40", "W-02.50", "W-02.60", "W-02.70", "W-02.71", "W-02.72", "W-02.73", "W-02.80", "W-02.81",
            "W-03.10", "W-03.20", "W-03.30", "W-03.40", "W-03.50", "W-03.55", "W-03.60", "W-03.61", "W-03.62", "W-03.70", "W-03.80", "W-03.81", "W-03.82", "W-03.83", "W-03.84",
            "W-04.10", "W-04.20", "W-04.30", "W-04.40", "W-04.50", "W-04.60", "W-04.70",
            "W-05.10", "W-05.20", "W-05.30", "W-05.40", "W-05.50", "W-05.60"
        };

        /// <summary>
        /// A null or disposed root is ignored. The existing tree is styled here, and Attach only
        /// wires up events for controls that arrive later.
        /// </summary>
        public static void Apply(Control root, string dataDirectory)
        {
            if (root == null || root.IsDisposed)
                return;

            HardenTree(root);
            Attach(root);
        }

        private static void Attach(Control control)
        {
            if (control == null || control.IsDisposed || Observed.Contains(control))
                return;

            Observed.Add(control);
            // ControlAdded fires only for direct children. Each added control is therefore
            // attached too, so that its own later descendants are also caught.
            control.ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                if (e != null && e.Control != null)
                {
                    HardenTree(e.Control);
                    Attach(e.Control);
                }
            };
            control.Disposed += delegate
            {
                Observed.Remove(control);
            };

            // Re-running Apply on the same tree adds no duplicate handlers, because Attach returns
            // early for controls already in Observed.
            foreach (Control child in control.Controls)
                Attach(child);
        }

        /// <summary>
        /// Colours are chosen from Enabled and ReadOnly as they are at this moment. A control whose
        /// state changes afterwards keeps these colours until HardenTree runs on it again.
        /// </summary>
        private static void HardenTree(Control control)
        {
            if (control == null || control.IsDisposed)
                return;

            W400ThemeManager.ThemeDefinition theme = W400ThemeManager.Current;
            Button b = control as Button;
            if (b != null)
            {
                // Without these two settings BackColor and the FlatAppearance colours would not
                // take effect on the button.
                b.UseVisualStyleBackColor = false;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = theme.Accent;
                if (b.Enabled)
                {
                    b.BackColor = theme.SurfaceAlt;
                    b.ForeColor = theme.Text;
                    // Hovering shifts the button 12% toward the accent colour and pressing shifts
                    // it 28%. Disabled buttons keep Surface in every state, so they give no hover
                    // feedback.
                    b.FlatAppearance.MouseOverBackColor = Blend(theme.SurfaceAlt, theme.Accent, 0.12f);
                    b.FlatAppearance.MouseDownBackColor = Blend(theme.SurfaceAlt, theme.Accent, 0.28f);
                }
                else
                {
                    b.BackColor = theme.Surface;
                    b.ForeColor = theme.Muted;
                    b.FlatAppearance.MouseOverBackColor = theme.Surface;
                    b.FlatAppearance.MouseDownBackColor = theme.Surface;
                }
            }

            TextBoxBase tb = control as TextBoxBase;
            if (tb != null)
            {
                // A read-only box gets the Surface background even when it is enabled, while its
                // text stays in the Text colour.
                tb.BackColor = tb.ReadOnly || !tb.Enabled ? theme.Surface : theme.SurfaceAlt;
                tb.ForeColor = tb.Enabled ? theme.Text : theme.Muted;
                tb.BorderStyle = BorderStyle.FixedSingle;
            }

            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                combo.BackColor = combo.Enabled ? theme.SurfaceAlt : theme.Surface;
                combo.ForeColor = combo.Enabled ? theme.Text : theme.Muted;
            }

            if (control is NumericUpDown || control is DateTimePicker)
            {
                control.BackColor = control.Enabled ? theme.SurfaceAlt : theme.Surface;
                control.ForeColor = control.Enabled ? theme.Text : theme.Muted;
            }

            foreach (Control child in control.Controls)
                HardenTree(child);
        }

        /// <summary>
        /// Blends each channel linearly and keeps the alpha of from, with amount clamped to 0..1.
        /// For example, from.R=40, to.R=200 and amount 0.12 give 40+160*0.12=59.2, which rounds to
        /// 59.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int r = (int)Math.Round(from.R + ((to.R - from.R) * amount));
            int g = (int)Math.Round(from.G + ((to.G - from.G) * amount));
            int b = (int)Math.Round(from.B + ((to.B - from.B) * amount));
            return Color.FromArgb(from.A, r, g, b);
        }

        /// <summary>
        /// Adds amount to each colour channel and caps it at 255, so R=250 with amount 20 becomes
        /// 255. Alpha is left unchanged.
        /// </summary>
        private static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(color.A,
                Math.Min(255, color.R + amount),
                Math.Min(255, color.G + amount),
                Math.Min(255, color.B + amount));
        }

        public static string BuildAuditReport(Control root)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(W400Edition.VersionText + " - QUALITAETSPRUEFUNG");
            sb.AppendLine("Erstellt: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine();

            List<string> searchable = new List<string>();
            CollectSearchText(root, searchable);
            // An identifier counts as missing when no collected string contains it. Every
            // identifier scans the whole list.
            List<string> missing = RequiredSupportIds.Where(delegate(string id)
            {
                return !searchable.Any(delegate(string value) { return value.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0; });
            }).ToList();

            sb.AppendLine("Feldkennungen geprüft: " + RequiredSupportIds.Length);
            sb.AppendLine("Fehlende Feldkennungen: " + missing.Count);
            foreach (string id in missing)
                sb.AppendLine("FEHLT: " + id);

            sb.AppendLine();
            // The count is taken after theming, so any nonzero value means some control kept or
            // regained a pure white background.
            int whiteControls = CountWhiteInteractiveControls(root);
            sb.AppendLine("Interaktive weiße Felder/Schaltflächen nach Theme-Anwendung: " + whiteControls);
            sb.AppendLine(whiteControls == 0 ? "ERGEBNIS DARSTELLUNG: OK" : "ERGEBNIS DARSTELLUNG: PRÜFEN");
            sb.AppendLine(missing.Count == 0 ? "ERGEBNIS NUMMERIERUNG: OK" : "ERGEBNIS NUMMERIERUNG: PRÜFEN");
            sb.AppendLine();
            sb.AppendLine("Hinweis: Die Laufzeitprüfung unter Windows ergänzt diese statische Kontrolle. Drucker, DPI-Skalierung und echte Bedienabläufe müssen im W-Master-Prüfpaket praktisch geprüft werden.");

            return sb.ToString();
        }

        /// <summary>
        /// Writes the report as UTF-8 with a byte-order mark into the data directory and creates
        /// the directory if needed. A blank directory writes nothing, and any exception is
        /// discarded.
        /// </summary>
        private static void WriteAudit(Control root, string dataDirectory)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                    File.WriteAllText(Path.Combine(dataDirectory, "QUALITAETSPRUEFUNG-" + W400Edition.VersionText + ".txt"), BuildAuditReport(root), new UTF8Encoding(true));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects text, name, accessible name and description for the whole tree, plus column
        /// names and headers for grids. Null values become empty strings, which never contain an
        /// identifier.
        /// </summary>
        private static void CollectSearchText(Control control, List<string> values)
        {
            if (control == null || control.IsDisposed)
                return;

            values.Add(control.Text ?? "");
            values.Add(control.Name ?? "");
            values.Add(control.AccessibleName ?? "");
            values.Add(control.AccessibleDescription ?? "");
            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    values.Add(column.Name ?? "");
                    values.Add(column.HeaderText ?? "");
                }
            }

            foreach (Control child in control.Controls)
                CollectSearchText(child, values);
        }

        private static int CountWhiteInteractiveControls(Control control)
        {
            if (control == null || control.IsDisposed)
                return 0;

            int count = 0;
            // Only visible controls of the five themed kinds are counted. Comparing ToArgb values
            // means any colour equal to opaque white counts, whether or not it was created as the
            // named colour.
            if ((control is Button || control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker) && control.Visible)
            {
                if (control.BackColor.ToArgb() == Color.White.ToArgb())
                    count++;
            }

            foreach (Control child in control.Controls)
                count += CountWhiteInteractiveControls(child);

            return count;
        }
    }
}
