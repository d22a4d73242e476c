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
        private sealed class PageInfo { internal Control Control; }

        // Page helpers of the flow-layout pages in MainForm.37.cs.
        private Panel Page(string title)
        {
            return new FlowLayoutPanel { Text = title, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        }

        private Form OverviewPage(string subtitle, Panel page)
        {
            Form form = new Form { Text = page.Text, Size = new Size(1180, 820), MinimumSize = new Size(800, 560), StartPosition = FormStartPosition.CenterParent };
            form.Controls.Add(page);
            form.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 0, 12, 0), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11F, FontStyle.Bold) });
            return form;
        }

        /// <summary>Shows the page window modeless, so the caller can fill it afterwards.</summary>
        private void Adjust(Form form)
        {
            W400ThemeManager.PrepareForDisplay(form);
            form.Show(this);
        }

        private PageInfo Info(string text)
        {
            return new PageInfo { Control = new Label { Text = text, AutoSize = true, MaximumSize = new Size(1100, 0), Margin = new Padding(4, 4, 4, 8) } };
        }

        private Label Label(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(1100, 0), Margin = new Padding(4) };
        }

        private Button Button(string text, EventHandler click)
        {
            return MakeButton(text, click, false);
        }

        /// <summary>Text box behind a caption; the caller adds the returned box's Parent row.</summary>
        private TextBox TextField(string label, string value, int width)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            TextBox box = new TextBox { Text = value, Width = width, AccessibleName = label };
            row.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(4, 8, 8, 4) });
            row.Controls.Add(box);
            return box;
        }

        private TextBox ReadOnly(string text)
        {
            return new TextBox { Text = text, ReadOnly = true, Multiline = true, Width = 900, Height = 64, ScrollBars = ScrollBars.Vertical };
        }

        private NumericUpDown Number(string label, decimal minimum, decimal maximum, decimal value)
        {
            return new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = Math.Max(minimum, Math.Min(maximum, value)), Width = 120, AccessibleName = label };
        }

        private DateTimePicker Date(string label, DateTime value)
        {
            return new DateTimePicker { Format = DateTimePickerFormat.Short, Value = value, AccessibleName = label };
        }

        private CheckBox Check(string text, bool value)
        {
            return new CheckBox { Text = text, Checked = value, AutoSize = true };
        }

        private ComboBox Choice(string label, IEnumerable<string> items)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 580, AccessibleName = label };
            foreach (string item in items) combo.Items.Add(item);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        private ComboBox Combo(string label, List<string> items, int selectedIndex)
        {
            ComboBox combo = Choice(label, items);
            if (selectedIndex >= 0 && selectedIndex < combo.Items.Count) combo.SelectedIndex = selectedIndex;
            return combo;
        }

        private ComboBox MemberChoice(string label)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 580, AccessibleName = label, DisplayMember = "FullName" };
            foreach (MemberRecord member in data.Members.Where(x => x.Active).OrderBy(x => x.LastName).ThenBy(x => x.FirstName)) combo.Items.Add(member);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>Member list; unless required, item 0 is an empty entry meaning "all".</summary>
        private ComboBox Members(string label, List<MemberRecord> members, bool required)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 580, AccessibleName = label };
            if (!required) combo.Items.Add("");
            foreach (MemberRecord member in members) combo.Items.Add(member.FullName);
            return combo;
        }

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
        private readonly AppData data;
        private readonly Action save;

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
            foreach (CompetitionRecord c in data.Competitions.Where(x => x != null && x.SeriesCount > 0)) competition.Items.Add(new Choice(c.Date.ToString("dd.MM.yyyy") + " · " + c.Name, c));
            competition.SelectedIndexChanged += delegate
            {
                participant.Items.Clear(); series.Controls.Clear(); store.Enabled = false;
                foreach (ParticipantResult p in ((CompetitionRecord)((Choice)competition.SelectedItem).Value).Participants) participant.Items.Add(new Choice((p.StartNumber + " " + p.FullName).Trim(), p));
            };
            participant.SelectedIndexChanged += delegate
            {
                CompetitionRecord c = (CompetitionRecord)((Choice)competition.SelectedItem).Value;
                ParticipantResult p = (ParticipantResult)((Choice)participant.SelectedItem).Value;
                series.Controls.Clear();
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
                decimal maximum = c.ShotsPerSeries * c.MaxPerShot, value;
                List<decimal> values = new List<decimal>();
                foreach (TextBox input in series.Controls.OfType<TextBox>())
                {
                    if (!decimal.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || (maximum > 0 && value > maximum))
                    { status.Text = "Serie " + (values.Count + 1) + ": ungültiger Wert (0 bis " + maximum.ToString("0.##", CultureInfo.CurrentCulture) + ")."; input.Focus(); return; }
                    values.Add(value);
                }
                p.SeriesValues = values; p.ModifiedAt = DateTime.Now; p.Revision++;
                save();
                status.Text = "Gespeichert: " + p.FullName + " · Gesamt " + p.TotalDisplay;
            };
            box.Controls.Add(series); box.Controls.Add(participant); box.Controls.Add(competition); box.Controls.Add(store); box.Controls.Add(status);
            return box;
        }

        private sealed class Choice
        {
            internal Choice(string text, object value) { Text = text; Value = value; }
            internal readonly string Text; internal readonly object Value;
            public override string ToString() { return Text; }
        }
    }

    /// <summary>Marks a text box as the editor of a named setting.</summary>
    internal sealed class W500ApiSettingControl
    {
        internal W500ApiSettingControl(string key, Control control, Func<string> read, Action<string> write)
        {
            Key = key; Control = control; Read = read; Write = write;
        }

        internal string Key { get; }
        internal Control Control { get; }
        internal Func<string> Read { get; }
        internal Action<string> Write { get; }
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
