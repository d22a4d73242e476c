/*
 * Sets up the W500Localization tables once, when the class is first used, and shows OK/Cancel
 * confirmations through ShowMessage. Codes, Names and every eight-slot text table share one index
 * per language.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
    {
        // Same order as every eight-slot text table: de, ru, en, nl, fr, es, pt, el.
        static W500Localization()
        {
            // Index 0 is de and 7 is el; Names[i] is the display name for Codes[i].
            Codes = new[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
            Names = new[] { "Deutsch", "Русский", "English", "Nederlands", "Français", "Español", "Português", "Ελληνικά" };
            // Identity order, so languages are shown in table order.
            DisplayLanguageOrder = new[] { 0, 1, 2, 3, 4, 5, 6, 7 };
            // Captured when the static constructor runs, so the starting cultures stay available
            // after the thread's cultures change.
            InitialCulture = Thread.CurrentThread.CurrentCulture;
            InitialUiCulture = Thread.CurrentThread.CurrentUICulture;
            ExactProgramTexts = new Dictionary<string, string[]>();
            Phrases = new Dictionary<string, string[]>();
            ProfileCompositeKeys = new string[0];
            // ConditionalWeakTable keys do not keep a control, item, column, header or node alive,
            // so remembered texts go away with their controls.
            OriginalControlText = new ConditionalWeakTable<Control, OriginalTextState>();
            OriginalItemText = new ConditionalWeakTable<ToolStripItem, OriginalTextState>();
            OriginalColumnText = new ConditionalWeakTable<DataGridViewColumn, OriginalTextState>();
            OriginalListColumnText = new ConditionalWeakTable<ColumnHeader, OriginalTextState>();
            OriginalTreeNodeText = new ConditionalWeakTable<TreeNode, OriginalTextState>();
            FormattedListControls = new ConditionalWeakTable<ListControl, FormattingMarker>();
            FormattedGrids = new ConditionalWeakTable<DataGridView, FormattingMarker>();
            ToolTipBindingsByControl = new ConditionalWeakTable<Control, ToolTipBindingCollection>();
            ToolTipBindings = new List<WeakReference>();
            // Built after all the tables above are assigned, so anything these builders read from
            // them is already set.
            CanonicalProgramTexts = BuildCanonicalProgramTexts();
            StructuredProgramCompositeKeys = BuildStructuredProgramCompositeKeys();
        }

        public static DialogResult Confirm(string text, string caption, MessageBoxIcon icon)
        {
            // Asks with OK and Cancel buttons and passes ShowMessage's result through unchanged.
            return ShowMessage(text, caption, MessageBoxButtons.OKCancel, icon);
        }
    }
}
