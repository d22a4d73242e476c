/*
 * Turns filtered shooting sessions into per-shooter performance rows, picks a team from them, and
 * keeps team drafts and competition entries in step. BuildRows passes a WV2AnalysisSelection
 * through Sessions and Compare. SelectBestTeamRows and MissingPersonIdsBySelectedOrExistingTeams
 * work on those rows, and SaveDraft stores the chosen rows in a WV2TeamDraft together with the
 * path of the competition's entry file. WPRegistrationCore loads that XML file, changes its
 * requests with Upsert or ReplaceTeam and saves it. Every writer here goes through a uniquely
 * named temp file and File.Replace, keeping the previous file as .bak.
 */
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
        /// <summary>
        /// Sessions compares From and To by date only and includes both ends.
        /// </summary>
        internal DateTime From;
        internal DateTime To;
        internal string DisciplineCode = "";
        internal string WeaponType = "";
        internal string MemberId = "";
        internal bool TrainingOnly;
    }

    internal static partial class WV2AnalysisCore
    {
        /// <summary>
        /// Filters the sessions with the selection, then Compare groups them into one row per
        /// shooter and comparison profile.
        /// </summary>
        internal static List<WV2PerformanceRow> BuildRows(WV2AnalysisSelection selection, AppData data)
        {
            return Compare(data, Sessions(data, selection.From, selection.To, selection.DisciplineCode, selection.WeaponType, selection.MemberId, selection.TrainingOnly));
        }

        /// <summary>Member ids of the best team of one comparison profile: the profile with most shooters, best averages first.</summary>
        internal static List<string> SelectBestTeamRows(List<WV2PerformanceRow> rows, int teamSize)
        {
            // A size of zero or less is rejected before any row is looked at.
            if (teamSize <= 0) throw new InvalidOperationException(WPWorkflowText.T("Mannschaftsgröße und gewertete Leistungen ausdrücklich festlegen."));
            // Each profile group is sorted best average first, using each row's own Direction.
            // Groups with fewer distinct members than teamSize are dropped, and of the rest the
            // one with the most rows wins, the first on a tie. For example, teamSize 3 with
            // higher-is-better averages x 98, w 97, y 95 and z 90 sorts to x, w, y, z.
            List<WV2PerformanceRow> best = rows.Where(x => x != null).GroupBy(x => x.Profile, StringComparer.Ordinal).Select(g => g.OrderBy(x => Lower(x.Direction) ? x.Average : -x.Average).ToList()).Where(g => g.Select(x => x.MemberId).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= teamSize).OrderByDescending(g => g.Count).FirstOrDefault();
            if (best == null) throw new InvalidOperationException("Für diese Mannschaftsgröße liegen nicht genug Schützen mit gleichem Vergleichsprofil vor.");
            // Distinct keeps each member's first and therefore best position, so the example
            // returns x, w and y.
            return best.Select(x => x.MemberId).Distinct(StringComparer.OrdinalIgnoreCase).Take(teamSize).ToList();
        }

        /// <summary>Members of the edited team that are not among the selected rows.</summary>
        internal static List<string> MissingPersonIdsBySelectedOrExistingTeams(WV2TeamStore store, WV2TeamDraft draft, List<WV2PerformanceRow> selected)
        {
            // A null draft gives an empty list. Ids compare trimmed and case-insensitively through
            // Same, and duplicates in the draft are kept.
            if (draft == null) return new List<string>();
            return draft.MemberIds.Where(id => !selected.Any(x => x != null && Same(x.MemberId, id))).ToList();
        }

        /// <summary>Updates the draft (a new one joins the store) from the selected rows, all of one comparison profile.</summary>
        internal static WV2TeamDraft SaveDraft(WV2TeamStore store, WV2TeamDraft draft, string name, int teamSize, List<WV2PerformanceRow> selected, CompetitionRecord target)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Der Mannschaftsname fehlt.");
            if (selected.Count == 0) throw new InvalidOperationException("Es sind keine Schützen ausgewählt.");
            // Profiles are compared ordinally here, so two profiles that differ only in case count
            // as different.
            if (selected.Select(x => x.Profile).Distinct(StringComparer.Ordinal).Count() > 1) throw new InvalidOperationException("Nur gleiche Vergleichsprofile auswählen.");
            // A new draft joins store.Drafts here, while an existing one is updated in place.
            if (draft == null) { draft = new WV2TeamDraft(); store.Drafts.Add(draft); }
            // Profile order: federation, discipline code, name, key, id, revision, rule version, weapon type, distance, ...
            string[] profile = selected[0].Profile.Split(new[] { " | " }, StringSplitOptions.None);
            draft.Name = name; draft.TeamSize = teamSize; draft.Profile = selected[0].Profile;
            draft.Federation = profile[0]; draft.DisciplineCode = profile[1]; draft.WeaponType = profile[7]; draft.Distance = profile[8];
            // Both lists are new copies, so later changes to selected do not alter the draft.
            draft.MemberIds = selected.Select(x => x.MemberId).ToList(); draft.Rows = selected.ToList();
            draft.CompetitionId = target == null ? "" : target.Id;
            draft.TargetCompetitionLabel = target == null ? "" : target.ToString();
            // Characters not allowed in file names are replaced by '_' in id-name, and the result
            // is trimmed. Id 17 with name Kreis/Cup gives Ausschreibungen/17-Kreis_Cup.xml under
            // the data root. Without a target all three fields stay empty, which
            // WPRegistrationCore.Load treats as an empty store.
            draft.TargetCompetitionFile = target == null ? "" : Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "Ausschreibungen", string.Concat((target.Id + "-" + target.Name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim() + ".xml");
            draft.ModifiedUtc = DateTime.UtcNow;
            return draft;
        }

        /// <summary>Writes UTF-8 text with BOM through a temp file; the old file is kept as .bak.</summary>
        internal static void WriteTextAtomic(string path, string text)
        {
            // The temp name is unique and sits beside the target.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, text, new UTF8Encoding(true));
                // Replace swaps in the new file and keeps the old one as .bak, ignoring metadata
                // errors. A first write simply moves the temp file into place.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    public sealed partial class WV2TeamDraft
    {
        /// <summary>
        /// The rows the draft was last built from.
        /// </summary>
        public List<WV2PerformanceRow> Rows { get; set; } = new List<WV2PerformanceRow>();
        public string TargetCompetitionLabel { get; set; }
        public string TargetCompetitionFile { get; set; }
    }

    /// <summary>Entry request of one person for a competition.</summary>
    public sealed class WPRegistrationRequest
    {
        public string PersonId { get; set; }
        public StartRegistration Entry { get; set; }
        public string ClubOrRajon { get; set; }
        public string DecisionNote { get; set; }
    }

    /// <summary>Entries and team counting rule of one competition, stored as Ausschreibungen/&lt;id-name&gt;.xml.</summary>
    public sealed class WPRegistrationStore
    {
        /// <summary>
        /// Stays zero until ReplaceTeam copies a draft's CountedScores above zero.
        /// </summary>
        public int CountedScoreCount { get; set; }
        public string CountingRuleDescription { get; set; } = "";
        public List<WPRegistrationRequest> Requests { get; set; } = new List<WPRegistrationRequest>();
    }

    internal static class WPRegistrationCore
    {
        /// <summary>A missing file gives an empty store.</summary>
        internal static WPRegistrationStore Load(string file)
        {
            // A null, empty or missing file gives a fresh empty store.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new WPRegistrationStore();
            using (FileStream s = File.OpenRead(file)) return (WPRegistrationStore)new XmlSerializer(typeof(WPRegistrationStore)).Deserialize(s);
        }

        internal static void Save(string file, WPRegistrationStore store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite an existing temp file. Flush(true) pushes
                // the bytes to disk before the swap.
                using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(WPRegistrationStore)).Serialize(f, store); f.Flush(true); }
                if (File.Exists(file)) File.Replace(tmp, file, file + ".bak", true); else File.Move(tmp, file);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        /// <summary>Replaces the request of the same person or adds it.</summary>
        internal static void Upsert(WPRegistrationStore store, WPRegistrationRequest request)
        {
            // Person ids match case-insensitively but without trimming, unlike Same. The new
            // request always ends up last in the list.
            store.Requests.RemoveAll(x => x != null && string.Equals(x.PersonId, request.PersonId, StringComparison.OrdinalIgnoreCase));
            store.Requests.Add(request);
        }

        /// <summary>The team's requests become exactly its members' requests; counted scores follow the draft when set.</summary>
        internal static void ReplaceTeam(WPRegistrationStore store, WV2TeamDraft draft)
        {
            // Drops the requests entered for this team whose person is no longer in the draft.
            // Requests with a null Entry are left alone.
            store.Requests.RemoveAll(x => x != null && x.Entry != null && WV2AnalysisCore.Same(x.Entry.Team, draft.Name) && !draft.MemberIds.Any(id => WV2AnalysisCore.Same(id, x.PersonId)));
            // Only members with no request at all get a new one. An existing request of a member,
            // even one for another team, stays unchanged.
            foreach (string id in draft.MemberIds.Where(id => !store.Requests.Any(x => x != null && WV2AnalysisCore.Same(x.PersonId, id))))
                store.Requests.Add(new WPRegistrationRequest { PersonId = id, Entry = new StartRegistration { MemberId = id, CompetitionId = draft.CompetitionId, DisciplineCode = draft.DisciplineCode, Team = draft.Name }, DecisionNote = "" });
            // A draft with zero counted scores keeps the store's previous value.
            if (draft.CountedScores > 0) store.CountedScoreCount = draft.CountedScores;
        }
    }
}
