/*
 * Tracks a competition through seven work phases and lists, for any phase, the checks that are
 * still open. State reads the workflow stored on a competition through Normalise. Phase clamps the
 * active phase, Advance moves it forward and logs the step, and Clone makes an independent copy
 * through an XML round trip. Issues builds the translated check list. Phases 3 to 5 use Entrants,
 * which merges start registrations with result rows, and phase 4 adds ScheduleConflicts. Phase 6
 * compares the stored release fingerprint with one recomputed by ResultsFingerprintFor, so any
 * change to the results after release reopens that check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>The seven work phases of a competition, their open checks and the release fingerprint.</summary>
    internal static class WPWorkflowCore
    {
        /// <summary>
        /// Index 0 holds the title of phase 1, so a phase number p from Phase is shown as
        /// PhaseTitles[p - 1].
        /// </summary>
        internal static readonly string[] PhaseTitles = { "Idee / Planen", "Ausschreibung", "Meldungen / Startberechtigung", "Startvorbereitung", "Durchführung", "Prüfung / Freigabe", "Ehrung / Abschluss" };

        internal static WPWorkflowState State(CompetitionRecord competition)
        {
            // A null competition is never dereferenced; null is passed on to Normalise instead.
            return WPWorkflowState.Normalise(competition == null ? null : competition.Workflow);
        }

        internal static WPWorkflowState Clone(WPWorkflowState state)
        {
            // The deep copy writes the state to XML and reads it back, so only the members that
            // XmlSerializer writes reach the copy. The copy shares no objects with the original.
            XmlSerializer serializer = new XmlSerializer(typeof(WPWorkflowState));
            using (MemoryStream memory = new MemoryStream())
            {
                serializer.Serialize(memory, WPWorkflowState.Normalise(state));
                // Rewinds the stream after writing; without this, Deserialize would start reading
                // at the end of the written data.
                memory.Position = 0;
                return WPWorkflowState.Normalise((WPWorkflowState)serializer.Deserialize(memory));
            }
        }

        /// <summary>Active phase, 1 to 7.</summary>
        internal static int Phase(WPWorkflowState state) { return Math.Max(1, Math.Min(7, state == null ? 1 : state.ActivePhase)); }

        /// <summary>NotPublished, Provisional or Released.</summary>
        internal static string Publication(CompetitionRecord competition)
        {
            // Any other value, including null or a different spelling, is reported as
            // NotPublished.
            string status = State(competition).PublicationStatus;
            return status == "Provisional" || status == "Released" ? status : "NotPublished";
        }

        internal static string StatusText(string key)
        {
            // An unknown or null key falls through to the "Unveröffentlicht" label, the same as
            // NotPublished.
            return WPWorkflowText.T(key == "Released" ? "Freigegeben" : key == "Provisional" ? "Vorläufig" : "Unveröffentlicht");
        }

        /// <summary>Moves to the next phase and logs the change; phase 7 stays.</summary>
        internal static void Advance(AppData data, CompetitionRecord competition, WPWorkflowState state, string note)
        {
            // The clamped phase is used, so a stored ActivePhase of 0 is logged as a step from 1
            // to 2.
            int phase = Phase(state);
            if (phase >= 7) return;
            // Logs the step in History with local time before the phase changes. Phase 3, for
            // example, adds From 3, To 4 and then stores 4.
            state.History.Add(new WPPhaseChange { From = phase, To = phase + 1, At = DateTime.Now, Note = note });
            state.ActivePhase = phase + 1;
        }

        /// <summary>
        /// Start registrations of the competition (key = registration id), then result rows without a
        /// registration of the same member (key = participant id).
        /// </summary>
        internal static List<WPEntrant> Entrants(AppData data, CompetitionRecord competition)
        {
            List<WPEntrant> result = new List<WPEntrant>();
            if (competition == null) return result;
            // Result rows are filtered once, up front; both loops below and every HasResult test
            // use this list.
            List<ParticipantResult> participants = (competition.Participants ?? new List<ParticipantResult>()).Where(x => x != null).ToList();
            foreach (StartRegistration start in (data.StartRegistrations ?? new List<StartRegistration>()).Where(x => x != null && x.CompetitionId == competition.Id))
            {
                // If no member has the registration's MemberId, the entrant still appears, with an
                // empty Name.
                MemberRecord member = (data.Members ?? new List<MemberRecord>()).FirstOrDefault(x => x != null && x.Id == start.MemberId);
                result.Add(new WPEntrant { Key = start.Id, Name = member == null ? "" : member.FullName, Club = start.GuestClub, Team = start.Team, PersonKey = start.MemberId, HasResult = participants.Any(p => !string.IsNullOrEmpty(p.MemberId) && p.MemberId == start.MemberId) });
            }
            // Where is evaluated lazily while result grows, so a second result row with the same
            // MemberId finds the PersonKey added by the first and is skipped. Rows without a
            // MemberId are always added and use their own Id as PersonKey.
            foreach (ParticipantResult p in participants.Where(p => string.IsNullOrEmpty(p.MemberId) || !result.Any(e => e.PersonKey == p.MemberId)))
                result.Add(new WPEntrant { Key = p.Id, Name = p.FullName, Club = p.Club, StartNumber = p.StartNumber, Team = p.Team, PersonKey = string.IsNullOrEmpty(p.MemberId) ? p.Id : p.MemberId, HasResult = true });
            return result;
        }

        /// <summary>Open checks of one phase, already translated.</summary>
        internal static List<string> Issues(AppData data, CompetitionRecord competition, WPWorkflowState state, int phase)
        {
            List<string> issues = new List<string>();
            // With no competition, the check list has a single entry and no phase is examined.
            if (competition == null) { issues.Add("Bitte einen Wettkampf anlegen oder auswählen."); return issues.Select(WPWorkflowText.T).ToList(); }
            state = WPWorkflowState.Normalise(state);
            // Whitespace-only text counts as missing in every check below.
            Func<string, bool> blank = string.IsNullOrWhiteSpace;
            switch (phase)
            {
                case 1:
                    if (blank(competition.Name)) issues.Add("Bezeichnung fehlt.");
                    if (blank(state.Purpose)) issues.Add("Zweck fehlt.");
                    // DateTime.MinValue serves as the unset date.
                    if (competition.Date == DateTime.MinValue) issues.Add("Termin fehlt.");
                    if (blank(competition.Location)) issues.Add("Ort fehlt.");
                    if (blank(competition.Federation)) issues.Add("Verband fehlt.");
                    if (blank(competition.RuleVersion)) issues.Add("Regelversion fehlt.");
                    if (blank(competition.DisciplineCode)) issues.Add("Disziplin fehlt.");
                    if (blank(state.Classes)) issues.Add("Klassen fehlen.");
                    if (state.Capacity <= 0) issues.Add("Kapazität fehlt.");
                    if (blank(state.Roles)) issues.Add("Verantwortliche Rollen fehlen.");
                    break;
                case 2:
                    if (blank(state.Announcement)) issues.Add("Ausschreibung fehlt.");
                    if (blank(state.AnnouncementVersion)) issues.Add("Ausschreibungsversion fehlt.");
                    if (blank(state.EntryConditions)) issues.Add("Startbedingungen fehlen.");
                    if (blank(state.EntryDeadline)) issues.Add("Meldeverfahren fehlt.");
                    if (blank(state.TeamRule)) issues.Add("Mannschaftsregel fehlt.");
                    if (blank(state.ProtestProcedure)) issues.Add("Einspruchsverfahren fehlt.");
                    if (state.AnnouncementPublishedAt == null) issues.Add("Veröffentlichung noch nicht dokumentiert.");
                    break;
                case 3:
                case 4:
                case 5:
                    List<WPEntrant> entrants = Entrants(data, competition);
                    // An entrant counts as admitted only if an Eligibility record with the
                    // entrant's Key has the status Eligible. The Key is either a registration id
                    // or a result row id.
                    List<WPEntrant> eligible = entrants.Where(e => state.Eligibility.Any(x => x.EntryKey == e.Key && x.Status == "Eligible")).ToList();
                    if (phase == 3)
                    {
                        if (entrants.Count == 0) { issues.Add("Noch keine Meldungen / Starts vorhanden."); break; }
                        // Each entrant needs either an Excluded record, or an Eligible record with
                        // a non-blank Note as proof; an Eligible record without a note still
                        // leaves the check open.
                        if (entrants.Any(e => !state.Eligibility.Any(x => x.EntryKey == e.Key && (x.Status == "Excluded" || (x.Status == "Eligible" && !blank(x.Note))))))
                            issues.Add("Startberechtigung und Prüfnachweis offen.");
                        // Capacity is only tested once it is set: with Capacity 20, 21 admitted
                        // starts raise the issue, and 20 do not.
                        if (eligible.Count == 0) issues.Add("Keine zugelassenen Starts vorhanden.");
                        else if (state.Capacity > 0 && eligible.Count > state.Capacity) issues.Add("Zugelassene Starts überschreiten die Kapazität.");
                    }
                    else if (phase == 4)
                    {
                        // Only admitted entrants need a complete slot; a slot counts only if it
                        // has a lane, a relay, a start time and staff.
                        if (eligible.Any(e => !state.Schedule.Any(s => s.EntryKey == e.Key && !blank(s.Lane) && !blank(s.Relay) && s.Start != null && !blank(s.Staff))))
                            issues.Add("Stand, Durchgang, Zeit oder Personal offen.");
                        // Returns early because the conflict messages are already translated; they
                        // cover every entrant, not only the admitted ones.
                        return issues.Select(WPWorkflowText.T).Concat(ScheduleConflicts(state, entrants)).ToList();
                    }
                    else
                    {
                        // Entrants built from result rows always have HasResult set, so only
                        // admitted registrations without a matching result row trigger the second
                        // message.
                        if (competition.Participants == null || competition.Participants.Count == 0) issues.Add("Noch keine Ergebnisse erfasst.");
                        else if (eligible.Any(e => !e.HasResult)) issues.Add("Ergebnis oder dokumentierter Nichtstart fehlt.");
                    }
                    break;
                case 6:
                    if (state.PublicationStatus != "Released") issues.Add("Ergebnisse sind noch nicht freigegeben.");
                    else if (state.ReleaseFingerprint != ResultsFingerprintFor(competition, state)) issues.Add("Ergebnisse wurden nach der Freigabe geändert. Erneut prüfen.");
                    // The reviewer and the review note are both required; either one blank raises
                    // the issue.
                    if (blank(state.ReviewBy) || blank(state.ReviewNote)) issues.Add("Prüfer und Freigabenachweis fehlen.");
                    if (state.Protests.Any(x => x != null && !x.Resolved)) issues.Add("Offene Einsprüche / Entscheidungen vorhanden.");
                    break;
                case 7:
                    if (!state.CertificatesChecked) issues.Add("Urkunden / Ehrung noch nicht geprüft.");
                    if (!state.ArchiveChecked) issues.Add("Ranglisten / Archiv noch nicht geprüft.");
                    break;
            }
            // Issues are collected as German source texts and translated in one pass at the end.
            return issues.Select(WPWorkflowText.T).ToList();
        }

        /// <summary>SHA-256 over rule version and every result row (id, class, team, series, total), ordered by id.</summary>
        internal static string ResultsFingerprintFor(CompetitionRecord competition, WPWorkflowState state)
        {
            // The rule version forms the first line, with an empty line for null, so a rule change
            // alone also changes the hash.
            StringBuilder text = new StringBuilder((competition.RuleVersion ?? "") + "\n");
            // Sorting rows by Id with the ordinal comparer makes the hash independent of list
            // order. Invariant culture keeps the decimal point as "." on every machine. Decimal
            // text keeps trailing zeros, so 10.0 and 10 give different hashes.
            foreach (ParticipantResult p in (competition.Participants ?? new List<ParticipantResult>()).Where(x => x != null).OrderBy(x => x.Id, StringComparer.Ordinal))
                text.Append(p.Id).Append('|').Append(p.ValueClass).Append('|').Append(p.Team).Append('|')
                    .Append(string.Join(";", (p.SeriesValues ?? new List<decimal>()).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray())).Append('|')
                    .Append(p.Total.ToString(CultureInfo.InvariantCulture)).Append('\n');
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>Same lane and relay given twice, or overlapping times on one lane.</summary>
        internal static List<string> ScheduleConflicts(WPWorkflowState state, List<WPEntrant> entrants)
        {
            List<string> conflicts = new List<string>();
            // If two entrants share a Key, the first one's name is used.
            Dictionary<string, string> names = entrants.GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.First().Name);
            // Slots are dropped if they have no lane or belong to no listed entrant.
            List<WPStartSlot> slots = WPWorkflowState.Normalise(state).Schedule.Where(s => s != null && s.EntryKey != null && names.ContainsKey(s.EntryKey) && !string.IsNullOrWhiteSpace(s.Lane)).ToList();
            // Compares every pair of slots once, so each conflict is reported once per pair.
            for (int i = 0; i < slots.Count; i++)
                for (int j = i + 1; j < slots.Count; j++)
                {
                    WPStartSlot a = slots[i], b = slots[j];
                    // Lanes are matched after trimming and ignoring case, so "A1" and " a1 " count
                    // as the same lane.
                    if (!string.Equals(a.Lane.Trim(), b.Lane.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    string pair = names[a.EntryKey] + " / " + names[b.EntryKey] + " · " + a.Lane.Trim();
                    // Equal non-blank relays on one lane are reported as a double assignment. In
                    // that case the time test is not run.
                    if (!string.IsNullOrWhiteSpace(a.Relay) && string.Equals(a.Relay.Trim(), (b.Relay ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        conflicts.Add(WPWorkflowText.T("Doppelte Startzuordnung") + ": " + pair);
                    else if (a.Start != null && b.Start != null && a.Start.Value < b.Start.Value.AddMinutes(Math.Max(1, b.DurationMinutes)) && b.Start.Value < a.Start.Value.AddMinutes(Math.Max(1, a.DurationMinutes)))
                        conflicts.Add(WPWorkflowText.T("Zeitkonflikt") + ": " + pair);
                }
            return conflicts;
        }
    }
}
