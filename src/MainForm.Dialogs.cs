using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        // Closure scopes of the team comparison page (ax.TransferTeam in 04-forms.cs).
        private sealed class WV2TeamPageScope { public MainForm bhu; }

        private sealed class WV2TeamScope
        {
            public WV2TeamPageScope bia;
            public DataGridView grid;
            public NumericUpDown size, countedScores;
            public TextBox teamRule, teamName, details;
            public List<CompetitionRecord> competitions;
            public ComboBox competition, drafts;
            public WV2TeamDraft activeDraft;
            public DateTimePicker from, to;
            public WV2TeamStore store;
        }

        private sealed partial class ax
        {
            public WV2TeamScope biv;
            public Action requireTeamRule;
        }

        /// <summary>
        /// Further DSB disciplines beyond 2.10 and 2.40. The first commit holds no DSB catalogue
        /// data, and none is invented here.
        /// </summary>
        private void AddDsbCatalog()
        {
        }
    }

    /// <summary>9.4: two parallel entry stands side by side.</summary>
    internal sealed class W3DualStandForm : Form
    {
        public W3DualStandForm(AppData appData, Action save)
        {
            throw new NotImplementedException();
        }
    }

    internal static partial class W1101UiSettings
    {
        internal static DialogResult ShowDialogScaled(IWin32Window owner, Form dialog)
        {
            return W400ThemeManager.ShowDialogPrepared(dialog, owner);
        }
    }

    public sealed partial class WPWorkflowState
    {
        /// <summary>Competition the stored workflow state belongs to.</summary>
        public string CompetitionId { get; set; }

        /// <summary>A missing state becomes the default state; missing lists become empty.</summary>
        public static WPWorkflowState Normalise(WPWorkflowState state)
        {
            if (state == null) return new WPWorkflowState();
            if (state.Eligibility == null) state.Eligibility = new List<WPEligibilityCheck>();
            if (state.Schedule == null) state.Schedule = new List<WPStartSlot>();
            if (state.Protests == null) state.Protests = new List<WPProtest>();
            if (state.History == null) state.History = new List<WPPhaseChange>();
            return state;
        }
    }
}
