/*
 * Checks a team draft against the team settings in a competition's workflow state, and records the
 * draft's settings there where they are still unset.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SchiesssportManagerW {
 internal static class WPWorkflowTeamRules {
  /// <summary>
  /// Returns one message per failed check; an empty list means the draft passed.
  /// </summary>
  internal static List<string> Validate(CompetitionRecord competition, WV2TeamDraft draft) {
   List<string> issues=new List<string>(); WPWorkflowState w=WPWorkflowCore.State(competition);
   if(draft.TeamSize<=0 || draft.CountedScores<=0 || draft.CountedScores>draft.TeamSize)issues.Add(WPWorkflowText.T("Mannschaftsgröße und gewertete Leistungen ausdrücklich festlegen."));
   if(draft.MemberIds==null || draft.MemberIds.Count!=draft.TeamSize)issues.Add(WPWorkflowText.T("Ausgewählte Schützen stimmen nicht mit der Mannschaftsgröße überein."));
   if(string.IsNullOrWhiteSpace(draft.RuleDescription))issues.Add(WPWorkflowText.T(""));
   // Stored values are compared only once set, and the rule text ignores surrounding spaces and
   // case. Stored size 3 with draft size 4 adds the mismatch message; stored size 0 skips it.
   if((w.TeamSize>0 && w.TeamSize!=draft.TeamSize)||(w.CountedScores>0 && w.CountedScores!=draft.CountedScores)||(!string.IsNullOrWhiteSpace(w.TeamRule)&&!string.Equals(w.TeamRule.Trim(), (draft.RuleDescription??"").Trim(), StringComparison.OrdinalIgnoreCase)))issues.Add(WPWorkflowText.T("Die Mannschaftsvorgabe weicht vom Zielwettkampf ab. Ausschreibung prüfen."));
   return issues;
  }
  internal static void Apply(CompetitionRecord competition, WV2TeamDraft draft) {
   WPWorkflowState w=WPWorkflowCore.Clone(WPWorkflowCore.State(competition));
   if(w.TeamSize<=0)w.TeamSize=draft.TeamSize;
   if(w.CountedScores<=0)w.CountedScores=draft.CountedScores;
   if(string.IsNullOrWhiteSpace(w.TeamRule))w.TeamRule=draft.RuleDescription;
   // Revision 0 or 1 becomes 2, and higher values go up by one.
   competition.Workflow=w; competition.ModifiedAt=DateTime.Now; competition.Revision=Math.Max(1,competition.Revision)+1;
  }
 }
}
