/*
 * Collects dialog pieces of MainForm and a few helpers: the field holders for the team page, a
 * two-stand series entry window, a theme-aware ShowDialog wrapper and the normalising of a stored
 * workflow state. In W3DualStandForm each stand chains competition choice to participant choice to
 * one text box per series. Its save button parses the boxes, writes the series back to the
 * participant and calls the save delegate passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        // Closure scopes of the team comparison page (WV2TeamTransferScope.TransferTeam in MainForm.DialogScopes.cs).
        private sealed class WV2TeamPageScope { public MainForm owner; }

        /// <summary>
        /// Controls and data of the team comparison page, read by
        /// WV2TeamTransferScope.TransferTeam. activeDraft is the draft currently loaded and decides
        /// whether a handoff reuses its Id; store holds the draft list written through SaveTeams.
        /// </summary>
        private sealed class WV2TeamScope
        {
            public WV2TeamPageScope pageScope;
            public DataGridView grid;
            public NumericUpDown size, countedScores;
            public TextBox teamRule, teamName, details;
            public List<CompetitionRecord> competitions;
            public ComboBox competition, drafts;
            public WV2TeamDraft activeDraft;
            public DateTimePicker from, to;
            public WV2TeamStore store;
        }

        private sealed partial class WV2TeamTransferScope
        {
            public WV2TeamScope teamScope;
            /// <summary>
            /// Throws to block a transfer; TransferTeam shows the exception message and stops.
            /// </summary>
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
        private readonly AppData data;
        /// <summary>
        /// Called after each stored participant so the caller persists the change.
        /// </summary>
        private readonly Action save;

        /// <summary>
        /// Both stands share the same data and save delegate. The close button returns OK and is
        /// also the CancelButton, so Esc closes the window.
        /// </summary>
        public W3DualStandForm(AppData appData, Action save)
        {
            data = appData; this.save = save;
            Text = "9.4 Zweifachansicht"; StartPosition = FormStartPosition.CenterParent; Size = new Size(1120, 640); MinimumSize = new Size(900, 520);
            TableLayoutPanel stands = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            stands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); stands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stands.Controls.Add(Stand("Stand 1"), 0, 0); stands.Controls.Add(Stand("Stand 2"), 1, 0);
            Button close = new Button { Text = "Schließen", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK };
            Controls.Add(stands); Controls.Add(close);
            CancelButton = close;
        }

        /// <summary>One entry stand: competition, participant, one box per series; saving writes the series and saves the data.</summary>
        private Control Stand(string title)
        {
            GroupBox box = new GroupBox { Text = title, Dock = DockStyle.Fill };
            ComboBox competition = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            ComboBox participant = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            FlowLayoutPanel series = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            Label status = new Label { Dock = DockStyle.Bottom, Height = 40 };
            Button store = new Button { Text = "Serien speichern", Dock = DockStyle.Bottom, Height = 40, Enabled = false };
            // Only competitions with at least one series are offered.
            foreach (CompetitionRecord c in data.Competitions.Where(x => x != null && x.SeriesCount > 0)) competition.Items.Add(new Choice(c.Date.ToString("dd.MM.yyyy") + " · " + c.Name, c));
            competition.SelectedIndexChanged += delegate
            {
                // Switching competition clears the participant list and the boxes and disables
                // saving until a participant is chosen, so no series can be written to a
                // participant of another competition.
                participant.Items.Clear(); series.Controls.Clear(); store.Enabled = false;
                foreach (ParticipantResult p in ((CompetitionRecord)((Choice)competition.SelectedItem).Value).Participants) participant.Items.Add(new Choice((p.StartNumber + " " + p.FullName).Trim(), p));
            };
            participant.SelectedIndexChanged += delegate
            {
                CompetitionRecord c = (CompetitionRecord)((Choice)competition.SelectedItem).Value;
                ParticipantResult p = (ParticipantResult)((Choice)participant.SelectedItem).Value;
                series.Controls.Clear();
                // One labelled box per series; a box is prefilled only when SeriesValues has a
                // value at that index, so with 4 series and 2 stored values boxes 3 and 4 start
                // empty.
                for (int i = 0; i < c.SeriesCount; i++)
                {
                    series.Controls.Add(new Label { Text = "Serie " + (i + 1), AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
                    series.Controls.Add(new TextBox { Width = 70, Text = p.SeriesValues != null && i < p.SeriesValues.Count ? p.SeriesValues[i].ToString("0.##", CultureInfo.CurrentCulture) : "" });
                }
                store.Enabled = true; status.Text = "Gesamt: " + p.TotalDisplay;
            };
            store.Click += delegate
            {
                CompetitionRecord c = (CompetitionRecord)((Choice)competition.SelectedItem).Value;
                ParticipantResult p = (ParticipantResult)((Choice)participant.SelectedItem).Value;
                // The upper limit per series is shots per series times the maximum per shot, e.g.
                // 10 × 10.9 = 109; a limit of 0 disables the check.
                decimal maximum = c.ShotsPerSeries * c.MaxPerShot, value;
                List<decimal> values = new List<decimal>();
                foreach (TextBox input in series.Controls.OfType<TextBox>())
                {
                    // Comma becomes dot and parsing is invariant without a sign, so "9,5" reads as
                    // 9.5 while an empty box or a negative value fails. The message names the
                    // failing box by position and nothing is stored.
                    if (!decimal.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || (maximum > 0 && value > maximum))
                    { status.Text = "Serie " + (values.Count + 1) + ": ungültiger Wert (0 bis " + maximum.ToString("0.##", CultureInfo.CurrentCulture) + ")."; input.Focus(); return; }
                    values.Add(value);
                }
                // The whole list is replaced and the revision raised before saving.
                p.SeriesValues = values; p.ModifiedAt = DateTime.Now; p.Revision++;
                save();
                status.Text = "Gespeichert: " + p.FullName + " · Gesamt " + p.TotalDisplay;
            };
            // Docking runs in reverse order of adding: status docks at the very bottom with the
            // button above it, competition sits above participant at the top, and series fills the
            // rest.
            box.Controls.Add(series); box.Controls.Add(participant); box.Controls.Add(competition); box.Controls.Add(store); box.Controls.Add(status);
            return box;
        }

        /// <summary>
        /// Pairs a display text with the record it stands for; ToString supplies the combo box
        /// text.
        /// </summary>
        private sealed class Choice
        {
            internal Choice(string text, object value) { Text = text; Value = value; }
            internal readonly string Text; internal readonly object Value;
            public override string ToString() { return Text; }
        }
    }

    internal static partial class W1101UiSettings
    {
        /// <summary>
        /// Only forwards to W400ThemeManager.ShowDialogPrepared, which takes the dialog first and
        /// the owner second.
        /// </summary>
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
            // A null state gives a fresh instance; otherwise the same object is filled in place
            // and returned.
            if (state == null) return new WPWorkflowState();
            if (state.Eligibility == null) state.Eligibility = new List<WPEligibilityCheck>();
            if (state.Schedule == null) state.Schedule = new List<WPStartSlot>();
            if (state.Protests == null) state.Protests = new List<WPProtest>();
            if (state.History == null) state.History = new List<WPPhaseChange>();
            return state;
        }
    }
}
