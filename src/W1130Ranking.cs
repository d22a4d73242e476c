/*
 * Turns a competition's participants into ranked rows. Participants are grouped into ranking
 * classes, each class is sorted by total and tie-break fields, and places are numbered so tied
 * participants share a place and the next place skips ahead. GetEffectiveRankingClass supplies the
 * class key, and HasSameRank decides ties using the sort fields except names. BuildTieDecision
 * writes each row's explanation of the tie break and any total correction.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static class W1130Ranking
    {
        internal static List<RankedRow> Build(CompetitionRecord competition, AppData data)
        {
            List<RankedRow> rows = new List<RankedRow>();
            if (competition == null || competition.Participants == null) return rows;
            // Classes are grouped case-insensitively, so "Herren" and "herren" form one class
            // keyed by the first member's spelling, and classes appear in current-culture
            // alphabetical order.
            foreach (var groupEntry in competition.Participants.GroupBy(x => GetEffectiveRankingClass(competition, x), StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // A priority of zero or less sorts after every positive priority; the name keys
                // only order participants who still share a place.
                List<ParticipantResult> ordered = groupEntry
                    .OrderByDescending(x => x.Total)
                    .ThenBy(x => x.TieDistanceEntered ? 0 : 1) // Messung immer vor Priorität
                    .ThenBy(x => x.TieDistanceEntered ? x.TieDistanceMm : decimal.MaxValue)
                    .ThenBy(x => x.ManualPriority <= 0 ? int.MaxValue : x.ManualPriority)
                    .ThenBy(x => x.LastName, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.FirstName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                int currentPlace = 0;
                ParticipantResult prev = null;
                for (int index = 0; index < ordered.Count; index++)
                {
                    ParticipantResult p = ordered[index];
                    // Example: totals 95, 93, 93 with no distance or priority, then 90, give
                    // places 1, 2, 2, 4.
                    if (prev == null || !HasSameRank(prev, p)) currentPlace = index + 1;
                    string decision = BuildTieDecision(ordered, p);
                    // Series values use the "0.##" format of the current culture, and a null list
                    // yields an empty string.
                    rows.Add(new RankedRow { Place = currentPlace, StartNumber = p.StartNumber, Name = p.FullName, Club = p.Club, ValueClass = groupEntry.Key, Series = string.Join(" | ", (p.SeriesValues ?? new List<decimal>()).Select(x => x.ToString("0.##")).ToArray()), Total = p.Total, Decision = decision, ParticipantId = p.Id });
                    prev = p;
                }
            }
            return rows;
        }
        /// <summary>
        /// Whitespace is removed and case ignored, so " k 20 lv" matches as K20LV, while K24 or
        /// K18X does not.
        /// </summary>
        internal static bool IsK18ToK23(string disciplineCode) { return System.Text.RegularExpressions.Regex.Match(System.Text.RegularExpressions.Regex.Replace((disciplineCode ?? "").Trim().ToUpperInvariant(), @"\s+", ""), @"^K(18|19|20|21|22|23)(LV)?$").Success; }
        internal static string GetEffectiveRankingClass(CompetitionRecord competition, ParticipantResult participant)
        {
            if (participant == null) return "Offene Wertung";
            // For these disciplines the class combines execution and sight, each with placeholder
            // text when blank, and ValueClass is ignored.
            if (IsK18ToK23(competition == null ? "" : competition.DisciplineCode))
            {
                string execution = string.IsNullOrWhiteSpace(participant.Execution) ? "Ausführung nicht angegeben" : participant.Execution.Trim();
                string sight = string.IsNullOrWhiteSpace(participant.Sight) ? "Visierung nicht angegeben" : participant.Sight.Trim();
                return execution + " · " + sight;
            }
            if (!string.IsNullOrWhiteSpace(participant.ValueClass)) return participant.ValueClass.Trim();
            return "Offene Wertung";
        }
        internal static bool HasSameRank(ParticipantResult a, ParticipantResult b)
        {
            // These checks must stay in step with the sort keys in Build, or tied rows could get
            // different places or untied rows the same one.
            if (a == null || b == null || a.Total != b.Total) return false;
            if (a.TieDistanceEntered != b.TieDistanceEntered) return false;
            if (a.TieDistanceEntered && a.TieDistanceMm != b.TieDistanceMm) return false;
            bool priorityA = a.ManualPriority > 0, priorityB = b.ManualPriority > 0;
            if (priorityA != priorityB) return false;
            if (priorityA && a.ManualPriority != b.ManualPriority) return false;
            return true;
        }
        internal static string BuildTieDecision(List<ParticipantResult> ordered, ParticipantResult p)
        {
            string correctionText = "";
            if (p != null && p.HasTotalCorrection) correctionText = "Gesamtringzahl korrigiert: " + p.CalculatedTotalAtCorrection.ToString("0.##") + " → " + p.CorrectedTotal.ToString("0.##") + (string.IsNullOrWhiteSpace(p.TotalCorrectionReason) ? "" : " · " + p.TotalCorrectionReason.Trim());
            // Only the class list passed in is searched, so equal totals in other classes add no
            // text.
            List<ParticipantResult> same = ordered.Where(x => x.Total == p.Total).ToList();
            string tieText = "";
            if (same.Count > 1)
            {
                // Without a distance, the priority or a missing-decision note is shown. A distance
                // shared with no other tied participant is shown alone. A shared distance adds the
                // priority or an identical-distance note.
                tieText = !p.TieDistanceEntered ? (p.ManualPriority > 0 ? "Manuelle Entscheidung: Priorität " + p.ManualPriority.ToString() : "Gleichstand – Trefferlage oder Priorität fehlt") : (same.Where(x => x.TieDistanceEntered && x.TieDistanceMm == p.TieDistanceMm).ToList().Count <= 1 ? "Trefferlage " + p.TieDistanceMm.ToString("0.00") + " mm" : (p.ManualPriority > 0 ? "Trefferlage " + p.TieDistanceMm.ToString("0.00") + " mm · Priorität " + p.ManualPriority.ToString() : "Gleichstand – identische Trefferlage " + p.TieDistanceMm.ToString("0.00") + " mm"));
            }
            if (string.IsNullOrWhiteSpace(correctionText)) return tieText;
            if (string.IsNullOrWhiteSpace(tieText)) return correctionText;
            return correctionText + " · " + tieText;
        }
    }
}
