/*
 * Builds and verifies zip full backups, and analyses mobile session records for performance tables
 * and team handoffs. Create gathers the verified data XML and the M-Analyse and M-Originale files
 * into a zip with a SHA256.txt manifest, then reads it back through Read before it replaces the
 * target. Read enforces limits on paths, sizes and entry counts and checks each hash against the
 * manifest. Active, DateOf and Sessions filter records, and Compare ranks them per shooter and
 * profile. LoadTeams and SaveTeams keep team drafts, and Handoff applies a draft only when
 * ValidateHandoff returns no messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SchiesssportManagerW;
namespace SchiesssportManagerW {
    /// <summary>
    /// Create treats Read as its verification step, so the manifest format written in Create and
    /// the format parsed in Read must change together.
    /// </summary>
    internal static class WV2BackupCore {
        /// <summary>
        /// Gives 64 lowercase hex characters without dashes, which is the exact form Read compares
        /// with the first 64 characters of each manifest line.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }
        /// <summary>
        /// The trainingJournal bytes replace the on-disk journal only when that file exists under
        /// M-Analyse, because the swap happens inside the file loop.
        /// </summary>
        internal static void Create(AppData data, string dataRoot, string target, byte[] trainingJournal = null) {
            // Both the temp folder and the temp zip get random suffixes, so the CreateNew open
            // below cannot collide with a leftover file.
            string temp = Path.Combine(Path.GetTempPath(), "SOLVEVIK-W-V2-Backup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp); string tmpTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // Keys are case-sensitive and use forward slashes; a repeated key would make Add
                // throw and abort the backup.
                string xml = Path.Combine(temp, "W-Daten.xml"); W6100DataSafety.SaveVerifiedFullBackup(data, xml); var payload = new Dictionary<string, byte[]>(StringComparer.Ordinal); payload.Add("W-Daten.xml", File.ReadAllBytes(xml));
                foreach (string family in new[] { "M-Analyse", "M-Originale" }) {
                    // The storage policy check runs on every file, including .tmp and .lock files
                    // that are skipped afterwards. The relative name drops the folder prefix and
                    // its separator, so root\M-Analyse\Trainingssync\Trainingsjournal.xml becomes
                    // M-Analyse/Trainingssync/Trainingsjournal.xml.
                    string d = Path.Combine(dataRoot, family); if (!Directory.Exists(d)) continue; foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) { W1703DataSeparation.ValidateLocalCStoragePolicy(f, "M-Sicherung"); if (f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) continue; string rel = family + "/" + f.Substring(d.Length + 1).Replace('\\', '/'); payload.Add(rel, rel == "M-Analyse/Trainingssync/Trainingsjournal.xml" && trainingJournal != null ? trainingJournal : File.ReadAllBytes(f)); }
                }
                using (FileStream output = new FileStream(tmpTarget, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (ZipArchive z = new ZipArchive(output, ZipArchiveMode.Create)) {
                    // Entries are written in the dictionary's enumeration order, and the manifest
                    // below lists them in the same order.
                    foreach (var item in payload) { using (Stream s = z.CreateEntry(item.Key, CompressionLevel.Optimal).Open()) s.Write(item.Value, 0, item.Value.Length); }
                    // Each manifest line is 64 hex characters, two spaces, then the name, so the
                    // name starts at offset 66. The manifest does not list itself; its header line
                    // takes that place in Read's count check.
                    string check = "SOLVEVIK-W-V2-VOLLSICHERUNG-1\n" + string.Join("\n", payload.Select(x => Hash(x.Value) + "  " + x.Key).ToArray()) + "\n";
                    using (StreamWriter w = new StreamWriter(z.CreateEntry("SHA256.txt").Open(), new UTF8Encoding(false))) w.Write(check);
                }
                // If any check in Read throws, the existing target stays untouched and the finally
                // block removes the temp zip.
                Read(tmpTarget);
                // When a target already exists, the previous copy is kept as target.bak.
                if (File.Exists(target)) File.Replace(tmpTarget, target, target + ".bak", true); else File.Move(tmpTarget, target);
            } finally { if (File.Exists(tmpTarget)) File.Delete(tmpTarget); if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
        /// <summary>
        /// Returns every entry's bytes keyed by name. The team store and training journal are only
        /// parsed to prove they are valid, and the parse results are discarded.
        /// </summary>
        internal static Dictionary<string, byte[]> Read(string path) {
            var data = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (FileStream stream = File.OpenRead(path))
            using (ZipArchive z = new ZipArchive(stream, ZipArchiveMode.Read)) {
                long expandedSize = 0; foreach (ZipArchiveEntry entry in z.Entries) {
                    // Rejects names containing "..", a backslash, a leading slash or a colon,
                    // names outside W-Daten.xml, SHA256.txt, M-Analyse/ and M-Originale/, and
                    // repeated names.
                    string name = entry.FullName; if (name.IndexOf("..", StringComparison.Ordinal) >= 0 || name.IndexOf('\\') >= 0 || name.StartsWith("/", StringComparison.Ordinal) || name.IndexOf(':') >= 0 || (name != "W-Daten.xml" && name != "SHA256.txt" && !name.StartsWith("M-Analyse/", StringComparison.Ordinal) && !name.StartsWith("M-Originale/", StringComparison.Ordinal)) || data.ContainsKey(name)) throw new InvalidDataException("Die Sicherung enthält einen ungültigen oder doppelten Pfad.");
                    // The limits are 350 MiB (367001600 bytes) per entry, 2 GiB in total and 20000
                    // entries, because the count is checked before each add. The checked addition
                    // throws OverflowException instead of wrapping.
                    expandedSize = checked(expandedSize + entry.Length); if (entry.Length > 367001600L || expandedSize > 2147483648L || data.Count >= 20000) throw new InvalidDataException("Die Sicherung überschreitet die zulässige Größe.");
                    // Reads in 64 KiB chunks and fails as soon as the data exceeds the declared
                    // length, or if it ends short of it, so a wrong header cannot grow memory past
                    // the limits above.
                    using (Stream s = entry.Open()) using (MemoryStream ms = new MemoryStream()) { byte[] buffer = new byte[65536]; int read; while ((read = s.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + read > entry.Length) throw new InvalidDataException("Die Sicherung enthaelt unerwartet viele Daten."); ms.Write(buffer, 0, read); } if (ms.Length != entry.Length) throw new InvalidDataException("Die Sicherung ist unvollständig."); data.Add(name, ms.ToArray()); }
                }
            }
            if (!data.ContainsKey("SHA256.txt") || !data.ContainsKey("W-Daten.xml")) throw new InvalidDataException("Die Vollsicherung ist unvollständig.");
            // Empty lines are dropped. Line count must equal entry count: with three data files
            // plus the manifest there are four entries, so a header plus three hash lines.
            string[] lines = Encoding.UTF8.GetString(data["SHA256.txt"]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); if (lines.Length != data.Count || lines[0] != "SOLVEVIK-W-V2-VOLLSICHERUNG-1") throw new InvalidDataException("Der Sicherungsvertrag ist ungültig.");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in lines.Skip(1)) {
                // A line shorter than 67 characters has an empty name. Each name may appear only
                // once, must not be the manifest, must exist and must match its hash. With the
                // count check, this covers every other entry exactly once.
                if (line.Length < 67) throw new InvalidDataException("Eine Sicherungsprüfsumme fehlt."); string rel = line.Substring(66); if (!seen.Add(rel) || rel == "SHA256.txt" || !data.ContainsKey(rel) || Hash(data[rel]) != line.Substring(0, 64)) throw new InvalidDataException("Eine Sicherungsprüfsumme stimmt nicht.");
            }if (data.ContainsKey("M-Analyse/Mannschaften.xml")) using (MemoryStream ms = new MemoryStream(data["M-Analyse/Mannschaften.xml"])) new XmlSerializer(typeof(WV2TeamStore)).Deserialize(ms); if (data.ContainsKey("M-Analyse/Trainingssync/Trainingsjournal.xml")) WPMTrainingStore.ValidateJournalBytes(data["M-Analyse/Trainingssync/Trainingsjournal.xml"]);
            return data;
        }
    }
    internal static partial class WV2AnalysisCore {
        /// <summary>
        /// Null counts as empty and both sides are trimmed, so Same(null, "  ") and Same("Lg", " lg
        /// ") are both true.
        /// </summary>
        internal static bool Same(string a, string b) { return String.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Records without a TrainingSyncDeviceId skip the training checks. Synced ones need an
        /// available, comparable, non-disqualified total, a known unit and one of four direction
        /// words. "ascending" is not among them, although Lower accepts it.
        /// </summary>
        internal static bool Active(MobileSessionRecord r) { return r != null && String.IsNullOrWhiteSpace(r.WithdrawnAt) && (String.IsNullOrEmpty(r.TrainingSyncDeviceId) || (r.TrainingTotalAvailable && !r.TrainingDisqualified && r.TrainingResultComparable && !String.IsNullOrWhiteSpace(r.ScoreUnit) && !Same(r.ScoreUnit, "unknown") && new[] { "higher", "lower", "higher-is-better", "lower-is-better" }.Any(x => Same(x, r.ScoreDirection)))) && !new[] { "inaktiv", "gelöscht", "geloescht", "deleted", "withdrawn" }.Any(s => Same(s, r.RecordStatus)); }
        /// <summary>
        /// Joins 17 trimmed fields with " | ", with null as empty and numbers formatted in the
        /// invariant culture. The string serves as the grouping key in Compare and must match
        /// draft.Profile in ValidateHandoff.
        /// </summary>
        internal static string Profile(MobileSessionRecord r) { return String.Join(" | ", new[] { r.Federation, r.DisciplineCode, r.DisciplineName, r.LocalDisciplineKey, r.DisciplineId, r.DisciplineRevision.ToString(System.Globalization.CultureInfo.InvariantCulture), r.RuleVersion, r.WeaponType, r.Distance, r.Position, r.Caliber, r.TimeRule, r.ScoreUnit, r.ScoreDirection, r.ShotCount.ToString(System.Globalization.CultureInfo.InvariantCulture), r.MaxScore.ToString(System.Globalization.CultureInfo.InvariantCulture), r.TrainingScoringProfile }.Select(s => (s ?? "").Trim()).ToArray()); }
        internal static bool Lower(string direction) { return new[] { "lower", "lower-is-better", "ascending" }.Any(x => Same(x, direction)); }
        /// <summary>
        /// Uses the first non-blank identifier. The random fallback puts such a record into a group
        /// of its own.
        /// </summary>
        private static string ShooterKey(MobileSessionRecord r) { return new[] { r.MemberId, r.OriginShooterId, r.ExchangeShooterId, r.UserCode, r.SenderName, r.Id }.FirstOrDefault(x => !String.IsNullOrWhiteSpace(x)) ?? Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Exact formats are tried first, then a German-culture parse; the time part is dropped. An
        /// unparseable date gives null, and Sessions then excludes the record.
        /// </summary>
        internal static DateTime? DateOf(MobileSessionRecord r) { string[] f = { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fffZ" }; DateTime d; if (DateTime.TryParseExact(r.Date, f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) || DateTime.TryParse(r.Date, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out d)) return d.Date; return null; }
        /// <summary>
        /// Throws when from is after to. Bounds compare dates only, so both end days are included.
        /// An empty filter string disables that filter, and a null session list yields an empty
        /// result.
        /// </summary>
        internal static List<MobileSessionRecord> Sessions(AppData data, DateTime from, DateTime to, string discipline, string weapon, string member, bool trainingOnly) { if (from.Date > to.Date) throw new InvalidOperationException("Der Beginn muss vor dem Ende des Zeitraums liegen."); return (data.MobileSessions ?? new List<MobileSessionRecord>()).Where(Active).Where(r => DateOf(r).HasValue && DateOf(r).Value >= from.Date && DateOf(r).Value <= to.Date).Where(r => String.IsNullOrEmpty(discipline) || Same(discipline, r.DisciplineCode)).Where(r => String.IsNullOrEmpty(weapon) || Same(weapon, r.WeaponType)).Where(r => String.IsNullOrEmpty(member) || Same(member, r.MemberId)).Where(r => !trainingOnly || Same(r.Type, "Training") || Same(r.Type, "training")).ToList(); }
        /// <summary>
        /// Groups case-insensitively by shooter key plus profile. Best is the minimum total for
        /// lower-is-better groups, otherwise the maximum. Last is the total of the latest dated
        /// record, because undated records sort after dated ones in descending order.
        /// </summary>
        internal static List<WV2PerformanceRow> Compare(AppData data, IEnumerable<MobileSessionRecord> sessions) {
            // Within a profile the better average comes first: for higher-is-better the average is
            // negated, so averages 98 and 95 sort as -98 before -95. Shooter falls back to
            // SenderName, then UserCode.
            return sessions.GroupBy(r => ShooterKey(r) + "\n" + Profile(r), StringComparer.OrdinalIgnoreCase).Select(g => { MobileSessionRecord first = g.First(); MemberRecord m = data.Members.FirstOrDefault(x => x != null && Same(x.Id, first.MemberId)); bool dirLower = Lower(first.ScoreDirection); return new WV2PerformanceRow { MemberId = first.MemberId, Shooter = m != null ? m.FullName : (first.SenderName ?? first.UserCode ?? ""), Discipline = (first.DisciplineCode + " – " + first.DisciplineName).Trim(), Weapon = first.WeaponType ?? "", Profile = Profile(first), Unit = first.ScoreUnit ?? "Ringe", Direction = first.ScoreDirection ?? "higher", Count = g.Count(), Average = g.Average(x => x.Total), Best = dirLower ? g.Min(x => x.Total) : g.Max(x => x.Total), Last = g.OrderByDescending(x => DateOf(x)).First().Total, Latest = g.Max(x => DateOf(x) ?? DateTime.MinValue) }; }).OrderBy(r => r.Profile, StringComparer.OrdinalIgnoreCase).ThenBy(r => Lower(r.Direction) ? r.Average : -r.Average).ThenBy(r => r.Shooter).ToList();
        }
        /// <summary>
        /// A missing file yields an empty store. Files over 16 MiB, or without a Drafts list,
        /// throw.
        /// </summary>
        internal static WV2TeamStore LoadTeams(string dataRoot) { string p = Path.Combine(dataRoot, "M-Analyse", "Mannschaften.xml"); if (!File.Exists(p)) return new WV2TeamStore(); using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (s.Length > 16777216) throw new InvalidDataException("Die Mannschaftsdatei ist zu groß."); WV2TeamStore store = (WV2TeamStore)new XmlSerializer(typeof(WV2TeamStore)).Deserialize(s); if (store == null || store.Drafts == null) throw new InvalidDataException("Die Mannschaftsdatei ist unvollständig."); return store; } }
        /// <summary>
        /// Writes to a random temp file, flushes it to disk and deserializes it again before
        /// replacing, keeping the old file as .bak. The temp file is deleted on any failure.
        /// </summary>
        internal static void SaveTeams(string dataRoot, WV2TeamStore store) { string d = Path.Combine(dataRoot, "M-Analyse"); Directory.CreateDirectory(d); string p = Path.Combine(d, "Mannschaften.xml"); string tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(WV2TeamStore)).Serialize(f, store); f.Flush(true); } using (FileStream check = File.OpenRead(tmp)) new XmlSerializer(typeof(WV2TeamStore)).Deserialize(check); if (File.Exists(p)) File.Replace(tmp, p, p + ".bak", true); else File.Move(tmp, p); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
        /// <summary>
        /// Returns all problems found, and an empty list means the draft can be handed off. A
        /// missing competition returns only that message. Each distinct member is checked for being
        /// active, for sessions with the draft's profile, for conflicting or multiple starts and
        /// for result rows.
        /// </summary>
        internal static List<string> ValidateHandoff(AppData data, WV2TeamDraft draft) { List<string> e = new List<string>(); CompetitionRecord c = data.Competitions.FirstOrDefault(x => x != null && Same(x.Id, draft.CompetitionId)); if (c == null) { e.Add("Der Zielwettkampf fehlt."); return e; } e.AddRange(WPWorkflowTeamRules.Validate(c, draft)); if (new[] { "abgeschlossen", "archiviert", "gesperrt", "completed", "closed" }.Any(s => Same(s, c.Status))) e.Add("Der Zielwettkampf ist abgeschlossen oder gesperrt."); if (String.IsNullOrWhiteSpace(draft.Name)) e.Add("Der Mannschaftsname fehlt."); if (draft.MemberIds == null || draft.MemberIds.Count == 0) e.Add("Es sind keine Schützen ausgewählt."); if (String.IsNullOrWhiteSpace(draft.DisciplineCode) || !Same(c.DisciplineCode, draft.DisciplineCode)) e.Add("Die Disziplin stimmt nicht mit dem Zielwettkampf überein."); if (!Same(c.Federation, draft.Federation)) e.Add("Der Verband stimmt nicht mit dem Zielwettkampf überein."); if (!Same(c.WeaponType, draft.WeaponType)) e.Add("Die Waffengattung stimmt nicht mit dem Zielwettkampf überein."); if (!Same(c.Distance, draft.Distance)) e.Add("Die Entfernung stimmt nicht mit dem Zielwettkampf überein."); foreach (string id in (draft.MemberIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase)) { MemberRecord m = data.Members.FirstOrDefault(x => x != null && Same(x.Id, id)); if (m == null || !m.Active) { e.Add("Ein ausgewählter Schütze fehlt oder ist inaktiv: " + id); continue; } if (!data.MobileSessions.Where(Active).Any(x => Same(x.MemberId, id) && Same(Profile(x), draft.Profile))) e.Add("Es fehlen passende Leistungsdaten für " + m.FullName + "."); List<StartRegistration> starts = data.StartRegistrations.Where(x => x != null && Same(x.MemberId, id) && Same(x.CompetitionId, c.Id)).ToList(); if (starts.Any(x => !String.IsNullOrWhiteSpace(x.Team) && !Same(x.Team, draft.Name))) e.Add(m.FullName + " ist bereits einer anderen Mannschaft zugeordnet."); if (starts.Count > 1) e.Add(m.FullName + " besitzt mehrere Starts. Bitte die Zuordnung im Wettkampfmanager klären."); List<ParticipantResult> existingResults = (c.Participants ?? new List<ParticipantResult>()).Where(x => Matches(x, m)).ToList(); if (existingResults.Count > 1) e.Add(m.FullName + " ist im Ergebnis mehrfach zugeordnet. Bitte die Zuordnung zuerst klären."); if (existingResults.Any(x => !String.IsNullOrWhiteSpace(x.Team) && !Same(x.Team, draft.Name))) e.Add(m.FullName + " besitzt bereits eine andere Mannschaftszuordnung im Ergebnis."); }
            // A member ID listed twice, ignoring case, is reported once here, after the per-member
            // checks.
            if ((draft.MemberIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != (draft.MemberIds ?? new List<string>()).Count) e.Add("Ein Schütze wurde mehrfach ausgewählt."); return e; }
        /// <summary>
        /// Rows without a MemberId match by first name, last name and club together.
        /// </summary>
        private static bool Matches(ParticipantResult result, MemberRecord member) { return result != null && (Same(result.MemberId, member.Id) || (String.IsNullOrWhiteSpace(result.MemberId) && Same(result.FirstName, member.FirstName) && Same(result.LastName, member.LastName) && Same(result.Club, member.Club))); }
        /// <summary>
        /// Throws with all validation messages joined by newlines. For each member it creates a
        /// missing start registration, which is counted. Team, Revision and ModifiedAt change only
        /// when the team name differs, on both the start and the first matching result row.
        /// </summary>
        internal static int Handoff(AppData data, WV2TeamDraft draft) { List<string> errors = ValidateHandoff(data, draft); if (errors.Count > 0) throw new InvalidOperationException(String.Join(Environment.NewLine, errors.ToArray())); CompetitionRecord c = data.Competitions.First(x => Same(x.Id, draft.CompetitionId)); WPWorkflowTeamRules.Apply(c, draft); int created = 0; foreach (string id in draft.MemberIds) { MemberRecord m = data.Members.First(x => Same(x.Id, id)); StartRegistration start = data.StartRegistrations.FirstOrDefault(x => x != null && Same(x.MemberId, id) && Same(x.CompetitionId, c.Id)); if (start == null) { start = new StartRegistration { MemberId = id, CompetitionId = c.Id, CompetitionName = c.Name, CompetitionDate = c.Date, DisciplineCode = c.DisciplineCode, GuestClub = m.Club, FederationSnapshot = c.Federation, MemberNumberSnapshot = m.MemberNumber, SourceSystem = "W" }; data.StartRegistrations.Add(start); created++; } if (!Same(start.Team, draft.Name)) { start.Team = draft.Name; start.Revision++; start.ModifiedAt = DateTime.Now; } ParticipantResult result = (c.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => Matches(x, m)); if (result != null && !Same(result.Team, draft.Name)) { result.Team = draft.Name; result.ModifiedAt = DateTime.Now; result.Revision++; } }
            // The count covers only newly created registrations, not updated ones.
            return created; }
    }
    /// <summary>
    /// Holds four settable values with no logic of its own.
    /// </summary>
    public sealed class WV2DocumentEntry { public string Language {get;set;} public string Role {get;set;} public string File {get;set;} public int Pages {get;set;} }
}
