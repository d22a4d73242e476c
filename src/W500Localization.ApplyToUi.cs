/*
 * Applies the current language to a Windows Forms UI. T sends one string through a chain of lookup
 * tables and pattern rules and returns either a translation or the canonical text. Apply walks a
 * control tree and stores each translatable control's source text the first time it sees it, then
 * translates from that stored text on later passes. Grid cells and list items are translated as
 * they are displayed, through formatting handlers attached once per control. Tooltips set through
 * SetToolTip are kept in weak binding lists so ApplyToolTips can set them again later.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
    {
        /// <summary>
        /// Tries sources in a fixed order and returns the first hit. Navigation, diagnostic,
        /// network and system texts are checked on the raw input, and license text on both the raw
        /// and canonical forms. For languages other than index 0 it then checks exact program
        /// texts, phrases and the Russian or Greek tables, and last applies pattern rules that
        /// split the text and recurse on the parts. Callers detect a translation by comparing the
        /// result with the input.
        /// </summary>
        public static string T(string text)
        {
            // Null and empty strings pass through unchanged, which also ends recursion on an empty
            // part, such as the label of " [?]".
            if (string.IsNullOrEmpty(text)) return text;
            string navigationText;
            // The navigation lookup uses its own canonical form and the numeric CurrentIndex,
            // while the three tables after it are keyed by the language code.
            if (W2530Navigation.TryTranslate(W2530Navigation.Canonical(text), CurrentIndex, out navigationText))
                return navigationText;
            string diagnosticText;
            if (W1101DiagnosticText.TryTranslate(text, CurrentLanguage, out diagnosticText)) return diagnosticText;
            string networkText;
            if (W1101NetworkText.TryTranslate(text, CurrentLanguage, out networkText)) return networkText;
            string translatedSystemText;
            if (W1101Text.TryTranslateGerman(text, CurrentLanguage, out translatedSystemText))
                return translatedSystemText;

            // License texts are tried on the raw string and then on Canonical(text), so an entry
            // matches whether or not the caller already normalized it.
            string licenseText = W6320LicenseText.T(text);
            if (!string.Equals(licenseText, text, StringComparison.Ordinal)) return licenseText;
            string canonical = Canonical(text);
            licenseText = W6320LicenseText.T(canonical);
            if (!string.Equals(licenseText, canonical, StringComparison.Ordinal)) return licenseText;
            // Index 0 returns the canonical form without applying any of the tables or pattern
            // rules below.
            if (languageIndex == 0) return canonical;
            // A trailing " ▼" (space plus arrow, two characters) is cut off, the label translated
            // recursively, and the arrow put back; e.g. "Label ▼" becomes T("Label") + " ▼".
            if (canonical.EndsWith(" ▼", StringComparison.Ordinal))
                return T(canonical.Substring(0, canonical.Length - 2)) + " ▼";
            string exact;
            if (TryExactProgramText(canonical, out exact)) return exact;
            string[] values;
            if (Phrases.TryGetValue(canonical, out values)) return PhraseValue(values);
            // The exact language tables are consulted only when the language code matches,
            // compared case-insensitively.
            if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase)) {
                string russianText = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(russianText, canonical, StringComparison.Ordinal)) return russianText;
            }
            if (string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase)) {
                string greekText = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(greekText, canonical, StringComparison.Ordinal)) return greekText;
            }
            text = canonical;

            // A label followed by whitespace and "[?]" is translated on its own; e.g. "Name [?]"
            // yields T("Name") + " [?]". If the label has no translation, the rules below still
            // run on the whole string.
            Match required = Regex.Match(text, @"^(.*?)(\s+\[\?\])$",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (required.Success) {
                string translatedLabel = T(required.Groups[1].Value);
                if (!string.Equals(translatedLabel, required.Groups[1].Value, StringComparison.Ordinal))
                    return translatedLabel + required.Groups[2].Value;
            }

            // A number-style prefix such as "W-12-03 - ", "W-4.1 " or "2.3 " is kept verbatim and
            // only the payload after it is translated. A bare integer like "3 Abc" does not match,
            // because the last alternative needs at least one dot.
            Match numbered = Regex.Match(text,
                @"^((?:(?:W-\d{2}(?:-\d{2}){1,2})|(?:W-\d+(?:\.\d+)*)|(?:\d+(?:\.\d+)+))(?:\s+-\s+|\s+))(.+)$",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (numbered.Success) {
                string payload = numbered.Groups[2].Value;
                string translatedPayload = T(payload);
                if (!string.Equals(translatedPayload, payload, StringComparison.Ordinal))
                    return numbered.Groups[1].Value + translatedPayload;
                // If the recursive call left the payload unchanged, the Russian exact table is
                // tried on it directly.
                if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase)) {
                    string russianPayload = W6100RussianText.TranslateExact(payload);
                    if (!string.Equals(russianPayload, payload, StringComparison.Ordinal))
                        return numbered.Groups[1].Value + russianPayload;
                }
            }

            // "Farbe: " is seven characters, so Substring(7) is the value after the colon; the
            // word and the value are translated separately.
            if (text.StartsWith("Farbe: ", StringComparison.Ordinal))
                return T("Farbe") + ": " + T(text.Substring(7));
            // Whatever follows "Sprache: " is dropped and replaced with the current language's
            // display name.
            if (text.StartsWith("Sprache: ", StringComparison.Ordinal))
                return T("Sprache") + ": " + CurrentLanguageName;
            if (text.IndexOf('\n') >= 0) {
                // The capturing group makes Regex.Split keep the "\n" and "\r\n" separators as
                // elements, which are skipped and later concatenated back in order. If no line
                // changed, control falls through to the composite replacement below.
                string[] lines = Regex.Split(text, @"(\r?\n)");
                bool changed = false;
                for (int i = 0; i < lines.Length; i++) {
                    if (lines[i] == "\n" || lines[i] == "\r\n") continue;
                    string translated = T(lines[i]);
                    if (!string.Equals(translated, lines[i], StringComparison.Ordinal)) {
                        lines[i] = translated;
                        changed = true;
                    }
                }
                if (changed) return string.Concat(lines);
            }

            // Single-line text without ": " has no rule left and is returned in canonical form.
            if (text.IndexOf(": ", StringComparison.Ordinal) < 0 &&
                text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0) {
                return text;
            }

            // Text with ": " or line breaks gets substring replacement, with each composite key
            // found swapped for its exact program text or phrase value. Keys are applied in
            // collection order to the string as it is being replaced, so an earlier replacement
            // can change whether a later key is found.
            string joined = text;
            foreach (string key in StructuredProgramCompositeKeys) {
                if (joined.IndexOf(key, StringComparison.Ordinal) < 0) continue;
                string replacement;
                if (!TryExactProgramText(key, out replacement)) {
                    if (!Phrases.TryGetValue(key, out values)) continue;
                    replacement = PhraseValue(values);
                }
                if (!string.Equals(key, replacement, StringComparison.Ordinal))
                    joined = joined.Replace(key, replacement);
            }
            return joined;
        }

        /// <summary>
        /// Every overload sends text and caption through ProgramText before MessageBox.Show, so
        /// callers pass source-language strings; owner, buttons, icon and default button are passed
        /// on unchanged.
        /// </summary>
        public static DialogResult ShowMessage(string text)
        {
            return MessageBox.Show(ProgramText(text));
        }

        public static DialogResult ShowMessage(string text, string caption)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption));
        }

        public static DialogResult ShowMessage(string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption), buttons, icon);
        }

        public static DialogResult ShowMessage(string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption), buttons, icon, defaultButton);
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, ProgramText(text));
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, ProgramText(text), ProgramText(caption),
                buttons, icon);
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, ProgramText(text), ProgramText(caption),
                buttons, icon, defaultButton);
        }

        /// <summary>
        /// Sets a tooltip from a source-language string and remembers it for later re-translation.
        /// A control keeps one binding per ToolTip instance, and calling again with the same pair
        /// updates the stored text. Null arguments or a disposed control are ignored.
        /// </summary>
        public static void SetToolTip(ToolTip toolTip, Control control, string originalText)
        {
            if (toolTip == null || control == null || control.IsDisposed) return;
            ToolTipBindingCollection collection;
            if (!ToolTipBindingsByControl.TryGetValue(control, out collection))
            {
                // The Disposed handler is attached only when the control's collection is created,
                // so it is subscribed once per entry.
                collection = new ToolTipBindingCollection();
                ToolTipBindingsByControl.Add(control, collection);
                control.Disposed += RemoveToolTipBindings;
            }
            ToolTipBinding binding = null;
            foreach (ToolTipBinding existing in collection.Bindings)
            {
                if (existing == null || !ReferenceEquals(existing.ToolTip, toolTip)) continue;
                binding = existing;
                break;
            }
            if (binding == null)
            {
                // The binding refers to the control only through a WeakReference, and the global
                // list holds the binding through another one.
                binding = new ToolTipBinding { ToolTip = toolTip, Control = new WeakReference(control) };
                collection.Bindings.Add(binding);
                ToolTipBindings.Add(new WeakReference(binding));
            }
            // Null is stored as empty text, so later re-application never hands null to
            // ProgramText.
            binding.OriginalText = originalText ?? string.Empty;
            toolTip.SetToolTip(control, ProgramText(binding.OriginalText));
            // Pruning runs when the list length is a multiple of 64 above 64, e.g. at 128 or 192
            // entries, not on every call.
            if (ToolTipBindings.Count > 64 && (ToolTipBindings.Count & 63) == 0) CompactToolTipBindings();
        }

        /// <summary>
        /// Drops the disposed control's binding collection; its weak entries in the global list are
        /// removed later by compaction or ApplyToolTips.
        /// </summary>
        private static void RemoveToolTipBindings(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (control != null) ToolTipBindingsByControl.Remove(control);
        }

        private static void CompactToolTipBindings()
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited. Entries are
            // removed when their binding or control was collected, the ToolTip is null, or the
            // control is disposed.
            for (int i = ToolTipBindings.Count - 1; i >= 0; i--)
            {
                WeakReference reference = ToolTipBindings[i];
                ToolTipBinding binding = reference == null ? null : reference.Target as ToolTipBinding;
                Control control = binding == null || binding.Control == null ? null : binding.Control.Target as Control;
                if (binding == null || binding.ToolTip == null || control == null || control.IsDisposed)
                    ToolTipBindings.RemoveAt(i);
            }
        }

        /// <summary>
        /// Sets every live tooltip again from its stored source text and prunes dead entries by the
        /// same test as CompactToolTipBindings. Controls that require Invoke are skipped and keep
        /// their previous tooltip text.
        /// </summary>
        private static void ApplyToolTips()
        {
            for (int i = ToolTipBindings.Count - 1; i >= 0; i--)
            {
                WeakReference reference = ToolTipBindings[i];
                ToolTipBinding binding = reference == null ? null : reference.Target as ToolTipBinding;
                Control control = binding == null || binding.Control == null ? null : binding.Control.Target as Control;
                if (binding == null || binding.ToolTip == null || control == null || control.IsDisposed)
                {
                    ToolTipBindings.RemoveAt(i);
                    continue;
                }
                if (!control.InvokeRequired) binding.ToolTip.SetToolTip(control, ProgramText(binding.OriginalText ?? string.Empty));
            }
        }

        /// <summary>
        /// Translates each open form that is not disposed and belongs to the calling thread. Any
        /// exception is swallowed and ends the pass, leaving later forms untouched.
        /// </summary>
        public static void ApplyAllOpenForms()
        {
            try {
                foreach (Form form in Application.OpenForms)
                {
                    if (form != null && !form.IsDisposed && !form.InvokeRequired) Apply(form);
                }
            } catch { }
        }

        /// <summary>
        /// Works depth-first: first the control's own text, then the parts specific to its type,
        /// then each child control recursively.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            ApplyControl(root);
            ToolStrip toolStrip = root as ToolStrip;
            if (toolStrip != null) ApplyItems(toolStrip.Items);
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                ApplyGridColumns(grid);
                AttachGridFormatting(grid);
            }
            ListView listView = root as ListView;
            if (listView != null) ApplyListViewColumns(listView);
            TreeView tree = root as TreeView;
            if (tree != null) ApplyTreeNodes(tree.Nodes);
            ListControl list = root as ListControl;
            if (list != null) AttachListFormatting(list);
            foreach (Control child in root.Controls) Apply(child);
        }

        /// <summary>
        /// A ContextMenuStrip is not reached through a form's Controls tree, so its items need this
        /// separate entry point.
        /// </summary>
        public static void ApplyMenu(ContextMenuStrip menu)
        {
            if (menu != null) ApplyItems(menu.Items);
        }

        /// <summary>
        /// Editable text boxes are excluded unless tagged LOCALIZE_CONTENT, so text typed by a user
        /// is not rewritten.
        /// </summary>
        private static bool IsStaticDisplayControl(Control control)
        {
            return control is Form || control is Label || control is ButtonBase ||
                control is GroupBox || control is TabPage ||
                (control is TextBoxBase && ((TextBoxBase)control).ReadOnly) ||
                HasTagFlag(control.Tag, "LOCALIZE_CONTENT");
        }

        /// <summary>
        /// Decides whether a control's current text should be stored as its source text. It repeats
        /// T's lookups as existence checks and recurses through the same " ▼", "[?]" and
        /// numbered-prefix rules. It does not consult the diagnostic, network or system-text
        /// tables, and any "Farbe: " or "Sprache: " text counts as known.
        /// </summary>
        private static bool IsKnownTranslatableText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string navigationText;
            if (W2530Navigation.TryTranslate(W2530Navigation.Canonical(text), CurrentIndex, out navigationText))
                return true;
            if (ExactProgramTexts.ContainsKey(text)) return true;
            if (W6320LicenseText.CanTranslateExact(text)) return true;
            if (W6100RussianText.CanTranslateExact(text)) return true;
            if (W6320GreekText.CanTranslateExact(text)) return true;
            if (Phrases.ContainsKey(text)) return true;
            if (text.EndsWith(" ▼", StringComparison.Ordinal) &&
                IsKnownTranslatableText(text.Substring(0, text.Length - 2))) return true;
            Match required = Regex.Match(text, @"^(.*?)(\s+\[\?\])$",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (required.Success && IsKnownTranslatableText(required.Groups[1].Value)) return true;
            Match numbered = Regex.Match(text,
                @"^((?:(?:W-\d{2}(?:-\d{2}){1,2})|(?:W-\d+(?:\.\d+)*)|(?:\d+(?:\.\d+)+))(?:\s+-\s+|\s+))(.+)$",
                RegexOptions.CultureInvariant | RegexOptions.Singleline);
            if (numbered.Success && IsKnownTranslatableText(numbered.Groups[2].Value)) return true;
            if (text.StartsWith("Farbe: ", StringComparison.Ordinal)) return true;
            if (text.StartsWith("Sprache: ", StringComparison.Ordinal)) return true;
            return false;
        }

        private static void ApplyControl(Control control)
        {
            // NO_LOCALIZE in the Tag excludes a control even when its type qualifies.
            if (!IsStaticDisplayControl(control) || HasTagFlag(control.Tag, "NO_LOCALIZE")) return;
            OriginalTextState state;
            // On a control's first visit, its text is stored only if it is recognized; an
            // unrecognized control gets no entry and is checked again on the next pass. Once
            // stored, each pass translates from that text, so a language switch starts from the
            // source string rather than the previous translation.
            if (!OriginalControlText.TryGetValue(control, out state))
            {
                string displayedText = control.Text ?? string.Empty;
                if (!IsKnownTranslatableText(displayedText)) return;
                state = GetOrAddOriginalText(OriginalControlText, control, displayedText);
            }
            string replacement = ProgramText(state.Text ?? string.Empty);
            if (control.Text != replacement) control.Text = replacement;
        }

        /// <summary>
        /// The Tag is read as a string and split on ';', ',' or '|', with parts trimmed and
        /// compared case-insensitively; e.g. Tag "x; no_localize" carries NO_LOCALIZE. A null Tag
        /// gives an empty string and no flags.
        /// </summary>
        private static bool HasTagFlag(object tag, string flag)
        {
            foreach (string raw in (Convert.ToString(tag) ?? string.Empty).Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(raw.Trim(), flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void ApplyGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Unlike ApplyControl, each header is stored as source text on its first visit
                // without a recognition check.
                string replacement = ProgramText(GetOrAddOriginalText(OriginalColumnText, column, column.HeaderText ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(column.HeaderText, replacement, StringComparison.Ordinal))
                    column.HeaderText = replacement;
            }
        }

        /// <summary>
        /// Uses only the table lookups and calls the full T just for text with structure that T's
        /// patterns handle. Returns true when the output differs from the input by ordinal
        /// comparison, and sets translated on every path.
        /// </summary>
        private static bool TryTranslateFormattedText(string original, out string translated)
        {
            translated = original;
            if (string.IsNullOrEmpty(original)) return false;
            string canonical = Canonical(original);
            translated = canonical;
            // At index 0 the result is true only if canonicalization itself changed the text.
            if (languageIndex == 0) return !string.Equals(original, translated, StringComparison.Ordinal);
            string exact;
            if (TryExactProgramText(canonical, out exact))
            {
                translated = exact;
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }
            string[] values;
            if (Phrases.TryGetValue(canonical, out values))
            {
                translated = PhraseValue(values);
                return !string.Equals(original, translated, StringComparison.Ordinal);
            }
            // The Russian and Greek tables are picked by position in Codes, index 1 and the last
            // index, whereas T picks them by language code.
            if (languageIndex == 1) {
                string russianText = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(russianText, canonical, StringComparison.Ordinal)) {
                    translated = russianText;
                    return !string.Equals(original, translated, StringComparison.Ordinal);
                }
            }
            if (languageIndex == Codes.Length - 1) {
                string greekText = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(greekText, canonical, StringComparison.Ordinal)) {
                    translated = greekText;
                    return !string.Equals(original, translated, StringComparison.Ordinal);
                }
            }
            // Plain values return here without calling T; e.g. "Abc" stops here, while "W-1.2 Abc"
            // or "Ort: X" go on to T.
            if (canonical.IndexOf(": ", StringComparison.Ordinal) < 0 &&
                canonical.IndexOf('\n') < 0 && canonical.IndexOf('\r') < 0 &&
                canonical.IndexOf('\t') < 0 && !canonical.EndsWith(" ▼", StringComparison.Ordinal) &&
                !canonical.EndsWith("[?]", StringComparison.Ordinal) &&
                !((canonical[0] == 'W' || char.IsDigit(canonical[0])) && canonical.IndexOf(' ') > 0))
                return !string.Equals(original, translated, StringComparison.Ordinal);
            translated = T(canonical);
            return !string.Equals(original, translated, StringComparison.Ordinal);
        }

        private static void AttachGridFormatting(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            FormattingMarker marker;
            // Grids already in the marker table are skipped, so repeated Apply passes attach the
            // CellFormatting handler only once per grid.
            if (FormattedGrids.TryGetValue(grid, out marker)) return;
            grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e) {
                if (e.Value == null) return;
                string original = Convert.ToString(e.Value) ?? string.Empty;
                string translated;
                TryTranslateFormattedText(original, out translated);
                // If nothing was translated, a value shaped like an uppercase code of up to 40
                // characters, whitespace, an en dash and more text, such as "ABC 12 – rest", goes
                // through ProfileNameText instead.
                if (string.Equals(original, translated, StringComparison.Ordinal) && original.IndexOf('–') >= 0 &&
                    Regex.IsMatch(original, @"^[A-ZÄÖÜ0-9./_ ()-]{1,40}\s+–\s+.+$")) translated = ProfileNameText(original);
                // FormattingApplied is set only when the value changed, so unchanged cells keep
                // the grid's normal formatting.
                if (!string.Equals(original, translated, StringComparison.Ordinal)) {
                    e.Value = translated;
                    e.FormattingApplied = true;
                }
            };
            FormattedGrids.Add(grid, new FormattingMarker());
        }

        private static void ApplyListViewColumns(ListView listView)
        {
            foreach (ColumnHeader column in listView.Columns)
            {
                // List view headers follow the same store-then-translate scheme as grid headers.
                string replacement = ProgramText(GetOrAddOriginalText(OriginalListColumnText, column, column.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(column.Text, replacement, StringComparison.Ordinal))
                    column.Text = replacement;
            }
        }

        private static void ApplyTreeNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                string replacement = ProgramText(GetOrAddOriginalText(OriginalTreeNodeText, node, node.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(node.Text, replacement, StringComparison.Ordinal))
                    node.Text = replacement;
                // Child nodes are handled recursively, so the whole tree is translated at any
                // depth.
                if (node.Nodes.Count > 0) ApplyTreeNodes(node.Nodes);
            }
        }

        private static void AttachListFormatting(ListControl list)
        {
            if (list == null || list.IsDisposed) return;
            FormattingMarker marker;
            if (FormattedListControls.TryGetValue(list, out marker)) return;

            // The Format event fires only with FormattingEnabled set; the marker check above keeps
            // the handler to one per list.
            list.FormattingEnabled = true;
            list.Format += delegate(object sender, ListControlConvertEventArgs e) {
                // A null item value becomes an empty string here and is displayed as empty.
                string original = Convert.ToString(e.Value) ?? string.Empty;
                string translated;
                TryTranslateFormattedText(original, out translated);
                e.Value = translated;
                // Unchanged values with the same code, en dash and text shape as in grids go
                // through ProfileNameText.
                if (string.Equals(translated, original, StringComparison.Ordinal) && original.IndexOf('–') >= 0 &&
                    Regex.IsMatch(original, @"^[A-ZÄÖÜ0-9./_ ()-]{1,40}\s+–\s+.+$")) e.Value = ProfileNameText(original);
                else if (string.Equals(translated, original, StringComparison.Ordinal)) e.Value = original;
            };
            FormattedListControls.Add(list, new FormattingMarker());

            // The list is redrawn once the handler is in place.
            list.Refresh();
        }

        private static void ApplyItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                string replacement = ProgramText(GetOrAddOriginalText(OriginalItemText, item, item.Text ?? string.Empty).Text ?? string.Empty);
                if (!string.Equals(item.Text, replacement, StringComparison.Ordinal))
                    item.Text = replacement;
                ToolStripDropDownItem parent = item as ToolStripDropDownItem;
                // Drop-down items are walked recursively, so nested menus at any depth are
                // translated.
                if (parent != null) ApplyItems(parent.DropDownItems);
            }
        }
    }
}
