using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>Filter of the M analysis windows; empty strings mean no filter.</summary>
    internal sealed class WV2AnalysisSelection
    {
        internal DateTime From;
        internal DateTime To;
        internal string DisciplineCode = "";
        internal string WeaponType = "";
        internal string MemberId = "";
        internal bool TrainingOnly;
    }

    internal static partial class WV2AnalysisCore
    {
        internal static List<WV2PerformanceRow> BuildRows(WV2AnalysisSelection selection, AppData data)
        {
            return Compare(data, Sessions(data, selection.From, selection.To, selection.DisciplineCode, selection.WeaponType, selection.MemberId, selection.TrainingOnly));
        }

        /// <summary>Read-only result grid; with teams a leading "Selected" check box column.</summary>
        internal static DataGridView Grid(bool teams)
        {
            DataGridView grid = new DataGridView { Name = "WV2AnalysisGrid", Width = 940, Height = 360, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            if (teams) grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = WV2Text.T("Auswahl"), FillWeight = 45 });
            string[] names = { "Schütze", "Disziplin", "Waffengattung", "Einheiten", "Durchschnitt", "Bestwert", "Letzter Wert", "Datum", "Vergleichsprofil" };
            for (int i = 0; i < names.Length; i++) { int c = grid.Columns.Add("V" + i, WV2Text.T(names[i])); grid.Columns[c].ReadOnly = true; }
            return grid;
        }

        /// <summary>One line of two labelled controls.</summary>
        internal static Control Row(string firstLabel, Control first, string secondLabel, Control second)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Tag = "NO_NUMBER" };
            row.Controls.Add(new Label { Text = firstLabel, AutoSize = true, Margin = new Padding(4, 8, 4, 4) });
            row.Controls.Add(first);
            row.Controls.Add(new Label { Text = secondLabel, AutoSize = true, Margin = new Padding(12, 8, 4, 4) });
            row.Controls.Add(second);
            return row;
        }

        /// <summary>Selects the competition with that id; false when the list holds none.</summary>
        internal static bool TrySelectById(ComboBox box, string id)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                CompetitionRecord c = box.Items[i] as CompetitionRecord;
                if (c != null && !string.IsNullOrEmpty(id) && Same(c.Id, id)) { box.SelectedIndex = i; return true; }
            }
            return false;
        }

        internal static List<string> SelectBestTeamRows(List<WV2PerformanceRow> rows, int teamSize) { throw new NotImplementedException(); }

        internal static List<string> MissingPersonIdsBySelectedOrExistingTeams(WV2TeamStore store, WV2TeamDraft draft, List<WV2PerformanceRow> selected) { throw new NotImplementedException(); }

        internal static WV2TeamDraft SaveDraft(WV2TeamDraft draft, string name, int teamSize, List<WV2PerformanceRow> selected, CompetitionRecord target) { throw new NotImplementedException(); }

        /// <summary>Writes UTF-8 text with BOM through a temp file; the old file is kept as .bak.</summary>
        internal static void WriteTextAtomic(string path, string text)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, text, new UTF8Encoding(true));
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    public sealed partial class WV2PerformanceRow
    {
        public string Member { get { return Shooter; } }
        public string DisciplineCode { get { return Discipline; } }
        public string WeaponType { get { return Weapon; } }
        public int Units { get { return Count; } }
        public System.DateTime LastDate { get { return Latest; } }
        public string ProfileKey { get { return Profile; } }
        public string ProfileLabel { get { return Profile; } }
    }

    public sealed partial class WV2TeamDraft
    {
        public List<WV2PerformanceRow> Rows { get; set; } = new List<WV2PerformanceRow>();
        public string TargetCompetitionLabel { get; set; }
        public string TargetCompetitionFile { get; set; }
        [XmlIgnore] public string TargetCompetitionId { get { return CompetitionId ?? ""; } set { CompetitionId = value; } }
    }

    public partial class MainForm
    {
        private sealed partial class WV2FilterState
        {
            internal string DisciplineCode { get { return Discipline; } set { Discipline = value; } }
            internal string WeaponType { get { return Weapon; } set { Weapon = value; } }
            internal string MemberId { get { return Member; } set { Member = value; } }
        }
    }

    /// <summary>Entry request of one person for a competition.</summary>
    public sealed class WPRegistrationRequest
    {
        public string PersonId { get; set; }
        public EntrySportRecord Entry { get; set; }
        public string ClubOrRajon { get; set; }
        public string DecisionNote { get; set; }
    }

    /// <summary>Entries and team counting rule of one competition, stored as Ausschreibungen/&lt;id-name&gt;.xml.</summary>
    public sealed class WPRegistrationStore
    {
        public int CountedScoreCount { get; set; }
        public string CountingRuleDescription { get; set; } = "";
        public List<WPRegistrationRequest> Requests { get; set; } = new List<WPRegistrationRequest>();
    }

    internal static class WPRegistrationCore
    {
        /// <summary>A missing file gives an empty store.</summary>
        internal static WPRegistrationStore Load(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new WPRegistrationStore();
            using (FileStream s = File.OpenRead(file)) return (WPRegistrationStore)new XmlSerializer(typeof(WPRegistrationStore)).Deserialize(s);
        }

        internal static void Save(string file, WPRegistrationStore store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(WPRegistrationStore)).Serialize(f, store); f.Flush(true); }
                if (File.Exists(file)) File.Replace(tmp, file, file + ".bak", true); else File.Move(tmp, file);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        /// <summary>Replaces the request of the same person or adds it.</summary>
        internal static void Upsert(WPRegistrationStore store, WPRegistrationRequest request)
        {
            store.Requests.RemoveAll(x => x != null && string.Equals(x.PersonId, request.PersonId, StringComparison.OrdinalIgnoreCase));
            store.Requests.Add(request);
        }

        internal static void ReplaceTeam(WPRegistrationStore store, WV2TeamDraft draft) { throw new NotImplementedException(); }
    }
}
