/*
 * Adds or removes W-style numbers in the visible texts of WinForms labels, buttons, group boxes,
 * tab pages, tool strip items and grid column headers, depending on one process-wide switch.
 * Attach or Apply walks a control tree recursively. For each text it keeps a TextState, created
 * from the first text seen and refreshed from the current text on every pass, so the numbered and
 * plain forms can be rebuilt again and again without stacking numbers. When numbering is on, an
 * explicit W-number in the text is normalized by ToFullNumber to the W-NN-NN-NN form and placed
 * before the rest of the text. When it is off, the stored or stripped numberless text is shown,
 * and SetEnabled reapplies this to the open forms of the calling thread.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W5210ControlNumbering
    {
        /// <summary>
        /// Splits a text into a leading W-number and its tail. The full three-part form is tried
        /// first, so "W-01-02-03 Name" keeps the whole number. Singleline lets the tail span the
        /// line break of the two-line layout, so "W-01-02-03\r\nName" gives tail "Name".
        /// </summary>
        private static readonly Regex WPrefix = new Regex(@"^((?:W-\d{2}-\d{2}-\d{2}|W-\d{2}-\d{2}|W-\d{2}(?:\.\d+)*))\s+(.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        /// <summary>
        /// Matches a text that is only a W-number with no tail, in any of the accepted forms.
        /// </summary>
        private static readonly Regex BareWNumber = new Regex(@"^(?:W-\d{2}-\d{2}-\d{2}|W-\d{2}-\d{2}|W-\d{2}(?:\.\d+)*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a leading dotted number plus the whitespace after it, such as "W-02.1 " or "3.4
        /// ". A plain integer like "12 " is not matched, because digit-only forms need at least one
        /// dot.
        /// </summary>
        private static readonly Regex LegacyAnyLeadingNumber = new Regex(@"^(?:(?:W-\d{2}(?:\.\d+)*)|\d+(?:\.\d+)+)\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Works like the legacy pattern but also removes the hyphenated forms, including the full
        /// W-NN-NN-NN output of this class.
        /// </summary>
        private static readonly Regex AnyLeadingNumber = new Regex(@"^(?:(?:W-\d{2}-\d{2}-\d{2})|(?:W-\d{2}-\d{2})|(?:W-\d{2}(?:\.\d+)*)|\d+(?:\.\d+)+)\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Dotted form with up to two extra parts: "W-02.7.9" yields groups 02, 7 and 9.
        /// </summary>
        private static readonly Regex LegacyWNumber = new Regex(@"^W-(\d{2})(?:\.(\d+))?(?:\.(\d+))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Two-part hyphen form such as "W-03-07", which ToFullNumber reads as main 3 and field 7.
        /// </summary>
        private static readonly Regex LegacyHyphenWNumber = new Regex(@"^W-(\d{2})-(\d{2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The normalized output form; a text that already carries it is treated as produced by
        /// this class.
        /// </summary>
        private static readonly Regex FullWNumber = new Regex(@"^W-(\d{2})-(\d{2})-(\d{2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Records which forms already have the ControlAdded handler, so Attach subscribes only
        /// once per form. Weak keys let disposed forms be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, CacheMarker> Attached = new ConditionalWeakTable<Form, CacheMarker>();
        /// <summary>
        /// Per-object text state, keyed weakly so entries vanish together with their controls,
        /// items or columns.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, TextState> ControlStates = new ConditionalWeakTable<Control, TextState>();
        private static readonly ConditionalWeakTable<ToolStripItem, TextState> ItemStates = new ConditionalWeakTable<ToolStripItem, TextState>();
        private static readonly ConditionalWeakTable<DataGridViewColumn, TextState> ColumnStates = new ConditionalWeakTable<DataGridViewColumn, TextState>();
        /// <summary>
        /// Process-wide switch read by every apply pass; it changes only through SetEnabled.
        /// </summary>
        private static bool enabled = true;

        /// <summary>
        /// Numbering memory for one text. ExplicitWNumber is the W-number taken from the text and
        /// OriginalTail the text after it when first seen. NumberlessText is the last non-empty
        /// text with legacy numbers removed, used while numbering is off.
        /// </summary>
        private sealed class TextState
        {
            public string ExplicitWNumber;
            public string OriginalTail;
            public string NumberlessText;
        }

        private sealed class CacheMarker { }

        public static bool Enabled { get { return enabled; } }

        /// <summary>
        /// Setting the value it already has does nothing. A change re-applies every open form owned
        /// by the calling thread. Exceptions from enumerating or applying are swallowed, so the new
        /// switch value still takes effect.
        /// </summary>
        public static void SetEnabled(bool value)
        {
            if (enabled == value) return;
            enabled = value;
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form != null && !form.IsDisposed && !form.InvokeRequired) Apply(form);
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies numbering to root and, once per form, hooks the form's ControlAdded so that
        /// controls added to it later are numbered as they arrive. Calling it again for the same
        /// form only re-applies.
        /// </summary>
        public static void Attach(Control root)
        {
            if (root == null || root.IsDisposed) return;
            // root may be the form itself or sit inside one; without a form, only the immediate
            // apply happens.
            Form form = root as Form ?? root.FindForm();
            CacheMarker ignored;
            if (form != null && !form.IsDisposed && !Attached.TryGetValue(form, out ignored))
            {
                Attached.Add(form, new CacheMarker());
                form.ControlAdded += (sender, e) => Apply(e.Control);
            }
            Apply(root);
        }

        /// <summary>
        /// One-off pass over root and all its descendants, with no event hooks.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            NumberTree(root);
        }

        /// <summary>
        /// Works depth-first: the control's own text, then its tool strip items or grid headers,
        /// then each child control.
        /// </summary>
        private static void NumberTree(Control control)
        {
            if (control == null || control.IsDisposed) return;
            ApplyControlText(control);

            ToolStrip strip = control as ToolStrip;
            if (strip != null) ApplyToolStripItems(strip.Items, control);

            DataGridView grid = control as DataGridView;
            if (grid != null) ApplyGridColumns(grid);

            foreach (Control child in control.Controls) NumberTree(child);
        }

        private static void ApplyControlText(Control control)
        {
            // A Tag with a ";"-separated part "NO_NUMBER" in any case opts the control out, so Tag
            // "x;no_number" skips it. Input controls are skipped as well.
            if (Array.Exists((Convert.ToString(control.Tag) ?? string.Empty).Split(';'), part => string.Equals(part.Trim(), "NO_NUMBER", StringComparison.OrdinalIgnoreCase)) || !IsStaticDisplayControl(control)) return;
            // The state is captured from the text at the first visit and then updated from the
            // current text, so text set later by other code is still picked up.
            TextState state = ControlStates.GetValue(control, c => Capture(c.Text));
            RefreshStateFromCurrent(state, control.Text);

            if (!enabled)
            {
                SetControlText(control, NormalLayoutText(state, control.Text));
                return;
            }

            // While numbering is on, texts without an explicit W-number stay untouched.
            if (string.IsNullOrWhiteSpace(state.ExplicitWNumber)) return;

            string full = ToFullNumber(state.ExplicitWNumber, control);

            // Only a Tag that is exactly this string puts the number and the text on separate
            // lines; a combined tag with ";" does not.
            if (string.Equals(Convert.ToString(control.Tag), "W5210-TwoLineNumber", StringComparison.Ordinal))
            {
                string tail = CurrentTailForNumberedMode(state, control.Text);
                SetControlText(control, string.IsNullOrWhiteSpace(tail) ? full : full + Environment.NewLine + tail);
                return;
            }

            // Labels that caption an input in a table layout get the number on its own line above
            // the caption.
            if (IsFieldNumberLabel(control))
            {
                string tail = CurrentTailForNumberedMode(state, control.Text);
                SetControlText(control, string.IsNullOrWhiteSpace(tail) ? full : full + Environment.NewLine + tail);
                Label numberLabel = control as Label;
                if (numberLabel != null)
                {
                    // Ellipsis is turned off so the two lines are not cut, and mnemonic handling
                    // is turned off so "&" in captions stays visible. Left alignment keeps the
                    // number flush with the caption.
                    if (numberLabel.AutoEllipsis) numberLabel.AutoEllipsis = false;
                    if (numberLabel.UseMnemonic) numberLabel.UseMnemonic = false;
                    if (numberLabel.TextAlign != ContentAlignment.MiddleLeft) numberLabel.TextAlign = ContentAlignment.MiddleLeft;
                }
                return;
            }

            // Default layout: outside the main form, explicit "W-02.5" with tail "Name" becomes
            // "W-02-00-05 Name".
            string oneLineTail = CurrentTailForNumberedMode(state, control.Text);
            SetControlText(control, string.IsNullOrWhiteSpace(oneLineTail) ? full : full + " " + oneLineTail);
        }

        /// <summary>
        /// True only for a Label placed directly in a TableLayoutPanel whose cell to the right
        /// holds an input or a container control. An empty right cell or another label gives false.
        /// </summary>
        private static bool IsFieldNumberLabel(Control control)
        {
            Label label = control as Label;
            if (label == null) return false;
            TableLayoutPanel table = label.Parent as TableLayoutPanel;
            if (table == null) return false;
            TableLayoutPanelCellPosition position;
            // Lookup failures count as "not a field label" instead of breaking the pass; a
            // position of -1 means the label is not in a cell.
            try { position = table.GetPositionFromControl(label); } catch { return false; }
            if (position.Column < 0 || position.Row < 0) return false;
            Control next = null;
            try { next = table.GetControlFromPosition(position.Column + 1, position.Row); } catch { }
            return next != null && !(next is Label) && (next is TextBoxBase || next is ComboBox || next is NumericUpDown || next is DateTimePicker || next is CheckBox || next is RadioButton || next is Panel || next is TableLayoutPanel || next is FlowLayoutPanel || next is ListBox || next is CheckedListBox);
        }

        /// <summary>
        /// Input controls are excluded first because their Text holds user data. Only labels,
        /// ButtonBase controls (buttons, check boxes, radio buttons), group boxes and tab pages are
        /// numbered.
        /// </summary>
        private static bool IsStaticDisplayControl(Control control)
        {
            if (control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker || control is ListBox || control is CheckedListBox) return false;
            return control is Label || control is ButtonBase || control is GroupBox || control is TabPage;
        }

        /// <summary>
        /// Applies the same rules as for controls and recurses into drop-down items. The owner
        /// control supplies the form context for ToFullNumber. While numbering is on, items without
        /// an explicit number keep their text.
        /// </summary>
        private static void ApplyToolStripItems(ToolStripItemCollection items, Control owner)
        {
            foreach (ToolStripItem item in items)
            {
                TextState state = ItemStates.GetValue(item, i => Capture(i.Text));
                RefreshStateFromCurrent(state, item.Text);

                if (enabled && !string.IsNullOrWhiteSpace(state.ExplicitWNumber))
                {
                    string tail = CurrentTailForNumberedMode(state, item.Text);
                    string value = ToFullNumber(state.ExplicitWNumber, owner);
                    SetItemText(item, string.IsNullOrWhiteSpace(tail) ? value : value + " " + tail);
                }
                else if (!enabled)
                {
                    SetItemText(item, NormalLayoutText(state, item.Text));
                }

                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null) ApplyToolStripItems(dropDown.DropDownItems, owner);
            }
        }

        /// <summary>
        /// Applies the same numbering to column header texts, with the grid as the form context.
        /// </summary>
        private static void ApplyGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                TextState state = ColumnStates.GetValue(column, c => Capture(c.HeaderText));
                RefreshStateFromCurrent(state, column.HeaderText);

                if (enabled && !string.IsNullOrWhiteSpace(state.ExplicitWNumber))
                {
                    string tail = CurrentTailForNumberedMode(state, column.HeaderText);
                    string value = ToFullNumber(state.ExplicitWNumber, grid);
                    SetColumnText(column, string.IsNullOrWhiteSpace(tail) ? value : value + " " + tail);
                }
                else if (!enabled)
                {
                    SetColumnText(column, NormalLayoutText(state, column.HeaderText));
                }
            }
        }

        /// <summary>
        /// Assigns only on a real change, so repeated passes do not rewrite unchanged texts.
        /// </summary>
        private static void SetControlText(Control control, string value)
        {
            value = value ?? string.Empty;
            if (!string.Equals(control.Text, value, StringComparison.Ordinal)) control.Text = value;
        }

        private static void SetItemText(ToolStripItem item, string value)
        {
            value = value ?? string.Empty;
            if (!string.Equals(item.Text, value, StringComparison.Ordinal)) item.Text = value;
        }

        private static void SetColumnText(DataGridViewColumn column, string value)
        {
            value = value ?? string.Empty;
            if (!string.Equals(column.HeaderText, value, StringComparison.Ordinal)) column.HeaderText = value;
        }

        /// <summary>
        /// Builds the initial state. "W-02.5 Name" gives number "W-02.5" and tail "Name"; a bare
        /// "W-03" gives the number with empty texts. Any other text keeps the whole text as tail
        /// and its legacy-stripped form as numberless text.
        /// </summary>
        private static TextState Capture(string text)
        {
            string value = text ?? string.Empty;
            Match match = WPrefix.Match(value);
            TextState state = new TextState();
            if (match.Success)
            {
                state.ExplicitWNumber = match.Groups[1].Value;
                state.OriginalTail = match.Groups[2].Value;
                state.NumberlessText = match.Groups[2].Value;
            }
            else if (BareWNumber.IsMatch(value))
            {
                state.ExplicitWNumber = value;
                state.OriginalTail = string.Empty;
                state.NumberlessText = string.Empty;
            }
            else
            {
                state.OriginalTail = value;
                state.NumberlessText = StripLegacyNumbers(value);
            }
            return state;
        }

        /// <summary>
        /// A leading full W-NN-NN-NN number marks the text as this class's own output, and the
        /// state is kept. Any other leading W-number replaces the stored number and tail. Plain
        /// text replaces only the numberless text, and only when stripping leaves something.
        /// </summary>
        private static void RefreshStateFromCurrent(TextState state, string currentText)
        {
            string value = currentText ?? string.Empty;
            Match match = WPrefix.Match(value);
            if (match.Success)
            {
                if (FullWNumber.IsMatch(match.Groups[1].Value)) return;
                state.ExplicitWNumber = match.Groups[1].Value;
                state.OriginalTail = match.Groups[2].Value;
                state.NumberlessText = StripLegacyNumbers(value);
            }
            else if (!BareWNumber.IsMatch(value))
            {
                string stripped = StripLegacyNumbers(value);
                if (!string.IsNullOrWhiteSpace(stripped)) state.NumberlessText = stripped;
            }
        }

        /// <summary>
        /// Gives the text for the unnumbered mode. Output carrying a full number falls back to the
        /// stored numberless text. Otherwise the current text loses its leading legacy numbers,
        /// which also refreshes the stored value; "3.4 Name" gives "Name".
        /// </summary>
        private static string NormalLayoutText(TextState state, string currentText)
        {
            string value = currentText ?? string.Empty;
            if (Regex.IsMatch(value, @"^W-\d{2}-\d{2}-\d{2}(?:\s+|$)", RegexOptions.CultureInvariant)) return state.NumberlessText ?? string.Empty;
            string stripped = StripLegacyNumbers(value);
            if (!string.IsNullOrWhiteSpace(stripped))
            {
                state.NumberlessText = stripped;
                return stripped;
            }
            return state.NumberlessText ?? string.Empty;
        }

        /// <summary>
        /// Gives the text to place after the number. It is empty for a bare number and the tail for
        /// a text led by a W-number. Otherwise it is the text with all leading numbers removed, or
        /// the tail recorded at capture if that is blank. "W-01-02-03\r\nName" gives "Name", so
        /// re-applying never doubles the number.
        /// </summary>
        private static string CurrentTailForNumberedMode(TextState state, string currentText)
        {
            string trimmed = (currentText ?? string.Empty).Trim();
            if (BareWNumber.IsMatch(trimmed)) return string.Empty;
            Match match = WPrefix.Match(currentText ?? string.Empty);
            if (match.Success) return match.Groups[2].Value;
            string stripped = StripAllNumbers(currentText ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(stripped)) return stripped;
            return state.OriginalTail ?? string.Empty;
        }

        /// <summary>
        /// Removes leading numbers one at a time until nothing changes: "W-02.1 3.4 Name" becomes
        /// "3.4 Name" and then "Name".
        /// </summary>
        private static string StripLegacyNumbers(string text)
        {
            string value = (text ?? string.Empty).TrimStart();
            string old;
            do
            {
                old = value;
                value = LegacyAnyLeadingNumber.Replace(value, string.Empty, 1).TrimStart();
            } while (!string.Equals(old, value, StringComparison.Ordinal));
            return value;
        }

        /// <summary>
        /// Runs the same loop with the wider pattern, so stacked output like "W-01-02-03 W-04 Name"
        /// reduces to "Name".
        /// </summary>
        private static string StripAllNumbers(string text)
        {
            string value = (text ?? string.Empty).TrimStart();
            string old;
            do
            {
                old = value;
                value = AnyLeadingNumber.Replace(value, string.Empty, 1).TrimStart();
            } while (!string.Equals(old, value, StringComparison.Ordinal));
            return value;
        }


        /// <summary>
        /// Converts a one- or two-digit page number with an optional one- or two-digit sub part:
        /// "3" gives "W-03-00-00" and "3.12" gives "W-03-12-00". Anything else, such as "123" or
        /// "3.4.5", is returned trimmed but otherwise unchanged.
        /// </summary>
        public static string DashboardPageNumber(string number)
        {
            string value = (number ?? string.Empty).Trim();
            Match m = Regex.Match(value, @"^(\d{1,2})(?:\.(\d{1,2}))?$");
            if (!m.Success) return value;
            int sub = 0; int field = 0;
            int main; if (!int.TryParse(m.Groups[1].Value, out main)) return value;
            if (m.Groups[2].Success) int.TryParse(m.Groups[2].Value, out sub);
            return FormatFull(main, sub, field);
        }

        /// <summary>
        /// Normalizes a W-number to W-NN-NN-NN. Outside MainForm, "W-12" gives W-12-00-00, "W-02.5"
        /// gives W-02-00-05 and "W-02.305" splits into W-02-03-05. "W-02.3.4" gives W-02-03-04, and
        /// hyphen "W-03-07" gives W-03-00-07. Unrecognized input is returned as it is.
        /// </summary>
        private static string ToFullNumber(string legacyNumber, Control context)
        {
            string value = (legacyNumber ?? string.Empty).Trim();
            if (FullWNumber.IsMatch(value)) return value;
            Match hyphen = LegacyHyphenWNumber.Match(value);
            if (hyphen.Success) return FormatFull(int.Parse(hyphen.Groups[1].Value), 0, int.Parse(hyphen.Groups[2].Value));
            Match m = LegacyWNumber.Match(value);
            if (!m.Success) return value;
            int a = int.Parse(m.Groups[1].Value);
            bool hasSecond = m.Groups[2].Success;
            bool hasThird = m.Groups[3].Success;
            int b = hasSecond ? int.Parse(m.Groups[2].Value) : 0;
            int c = hasThird ? int.Parse(m.Groups[3].Value) : 0;
            // Inside MainForm, main numbers 1 to 5 move under main 1 with the old main as sub
            // part: "W-03" gives W-01-03-00 and "W-02.7" gives W-01-02-07.
            if (context != null && context.FindForm() is MainForm && a >= 1 && a <= 5)
            {
                if (!hasSecond) return FormatFull(1, a, 0);
                if (hasThird)
                {
                    // Two three-part groups get special fields: "W-03.55.2" becomes W-01-03-57,
                    // "W-03.90.4" moves to sub 6 with field 40, and "W-03.90.15" keeps field 15.
                    // Other three-part numbers lose the middle part, so "W-02.7.9" gives
                    // W-01-02-09.
                    if (a == 3 && b == 55)
                    {
                        int renumbered;
                        switch (c)
                        {
                            case 3: renumbered = 58; break;
                            case 2: renumbered = 57; break;
                            case 1: renumbered = 56; break;
                            default: renumbered = c; break;
                        }
                        return FormatFull(1, 3, renumbered);
                    }
                    if (a == 3 && b == 90) return FormatFull(1, 6, (c <= 9 ? c * 10 : c));
                    return FormatFull(1, a, c);
                }
                return FormatFull(1, a, b);
            }
            if (!hasSecond) return FormatFull(a, 0, 0);
            if (hasThird) return FormatFull(a, b, c);
            if (b > 99) return FormatFull(a, b / 100, b % 100);
            return FormatFull(a, 0, b);
        }

        /// <summary>
        /// Each part is clamped to 0..99 and padded to two digits, so (1, 3, 150) gives
        /// "W-01-03-99".
        /// </summary>
        private static string FormatFull(int main, int sub, int field)
        {
            main = Math.Max(0, Math.Min(99, main));
            sub = Math.Max(0, Math.Min(99, sub));
            field = Math.Max(0, Math.Min(99, field));
            return "W-" + main.ToString("00") + "-" + sub.ToString("00") + "-" + field.ToString("00");
        }
    }
}
