/*
 * Exchanges shooting-session records as SMX JSON packages. Preview matches each incoming record to
 * a stored session and sorts it into new, unchanged, changed, older or conflict by comparing
 * SHA-256 checksums of canonical JSON. Capture and ApplySnapshot copy origin, event and result
 * fields onto a session chosen for import, and CreateReturn and PrepareNativeReturn build the
 * outgoing package. Every content checksum comes from the same Canonical-plus-Hash pair, so a
 * stored ContentChecksum is only comparable with one computed that way. W1101Performance turns
 * stored sessions into dated samples, W1101ReportWriter writes text lines into a hand-built PDF,
 * and MainForm uses both to print or export a grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>One incoming SMX record against the stored session, with the user's decision.</summary>
    internal sealed class W1101ExchangePreview
    {
        /// <summary>
        /// The record node taken from the package's Records array.
        /// </summary>
        internal SmxJsonNode Incoming;
        /// <summary>
        /// Stored session matched by Id or by its M origin record id; null when the record is new.
        /// </summary>
        internal MobileSessionRecord Existing;
        internal string Status;
        internal string Reason;
        internal bool Conflict;
        internal bool CanApplyIncoming;
        internal bool Apply;
        internal string LocalDisciplineKey;
        internal string ExternalCompetitionId;
        /// <summary>
        /// Hash of the snapshot's ruleSnapshot, or "" for plain SMX; a snapshot without
        /// ruleSnapshot hashes the text "null".
        /// </summary>
        internal string RuleChecksum;
    }

    /// <summary>SMX exchange with the M app: preview, capture, corrections and return packages.</summary>
    internal static class W1101Exchange
    {
        /// <summary>
        /// Null is treated as "", then trimmed and compared case-insensitively against every listed
        /// spelling, so empty or unknown statuses return false.
        /// </summary>
        internal static bool IsWithdrawn(string recordStatus)
        {
            return new[] { "zurueckgezogen", "zurückgezogen", "withdrawn", "gelöscht", "geloescht", "deleted" }.Any(x => string.Equals(x, (recordStatus ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A package of the M1970 extension: records carry an immutable SessionSnapshot.</summary>
        internal static bool IsExtended(SmxJsonNode root) { return Text(root, "Extension") == "M1970"; }

        /// <summary>
        /// Compares every incoming record with the stored session of the same UUID. The content
        /// checksum is taken over the snapshot (extended) or the whole record (plain SMX).
        /// </summary>
        internal static List<W1101ExchangePreview> Preview(SmxJsonNode root, IEnumerable<MobileSessionRecord> sessions)
        {
            // Decides which node the content checksum covers, which must match the choice made in
            // Capture.
            bool extended = IsExtended(root);
            List<W1101ExchangePreview> result = new List<W1101ExchangePreview>();
            foreach (SmxJsonNode record in root.Get("Records").ArrayItems)
            {
                string id = Text(record, "Id");
                // An empty Id never matches. Otherwise the first session wins whose own Id equals
                // it or which came from M under that record id, so a record returned to M and sent
                // back still finds its session.
                MobileSessionRecord existing = id == "" ? null : sessions.FirstOrDefault(x => x != null && (x.Id == id || (x.OriginSystem == "M" && x.OriginRecordId == id)));
                // Even in an extended package a record without SessionSnapshot leaves this null,
                // and the checksum then falls back to the whole record.
                SmxJsonNode snapshot = extended ? record.Get("SessionSnapshot") : null;
                string hash = Hash(Canonical(snapshot ?? record));
                W1101ExchangePreview item = new W1101ExchangePreview { Incoming = record, Existing = existing, CanApplyIncoming = true, LocalDisciplineKey = existing == null ? "" : existing.LocalDisciplineKey, ExternalCompetitionId = existing == null ? "" : existing.ExternalCompetitionId, RuleChecksum = snapshot == null ? "" : Hash(Canonical(snapshot.Get("ruleSnapshot"))) };
                // The wording for a change is chosen once here, with the withdrawn text when the
                // incoming status is one of the withdrawn spellings.
                string changed = W1101Text.T(IsWithdrawn(Text(record, "RecordStatus")) ? "StatusWithdrawn" : "StatusChanged");
                // True when the session was imported before and its current checksum has since
                // drifted from the imported one, i.e. it was edited locally.
                bool localChange = existing != null && !string.IsNullOrEmpty(existing.ImportedContentChecksum) && existing.ContentChecksum != existing.ImportedContentChecksum;
                // Branches are tested in order and the first match wins. A new record is
                // preselected for applying, and a withdrawn new record still gets the withdrawn
                // wording.
                if (existing == null) { item.Status = IsWithdrawn(Text(record, "RecordStatus")) ? changed : W1101Text.T("StatusNew"); item.Apply = true; }
                else if (!extended && !string.IsNullOrEmpty(existing.SessionSnapshotJson)) { item.Status = W1101Text.T("StatusConflict"); item.Reason = W1101Text.T("LegacyConflict"); item.Conflict = true; item.CanApplyIncoming = false; }
                else if (hash == existing.ContentChecksum) item.Status = W1101Text.T("StatusUnchanged");
                else if (localChange && hash != existing.ImportedContentChecksum) { item.Status = W1101Text.T("StatusConflict"); item.Reason = W1101Text.T("ParallelChanges"); item.Conflict = true; }
                else if (Math.Max(1, record.Get("Revision") == null ? 0 : record.Get("Revision").AsInt()) > existing.Revision) { item.Status = changed; item.Apply = true; }
                else item.Status = W1101Text.T("StatusOlder");
                result.Add(item);
            }
            return result;
        }

        /// <summary>Only an explicit "M-Stand" takes the incoming record, and only where it may be applied.</summary>
        internal static bool ShouldApply(W1101ExchangePreview item, string decision) { return item.CanApplyIncoming && decision == "M-Stand"; }

        /// <summary>
        /// The member this sender belongs to: by its M shooter id, by a member created under that
        /// id, by sessions imported from it, then by user code. Never by name.
        /// </summary>
        internal static MemberRecord ResolveMember(IEnumerable<MemberRecord> members, SmxJsonNode sender, IEnumerable<MobileSessionRecord> sessions)
        {
            string shooterId = Text(sender, "Id"), userCode = Text(sender, "UserCode");
            List<MemberRecord> list = (members ?? new MemberRecord[0]).Where(x => x != null).ToList();
            // The conditional binds looser than ??, so with a non-empty id the exact
            // MExchangeShooterId match is tried first, then a case-insensitive match on the member
            // Id.
            MemberRecord member = shooterId == "" ? null : list.FirstOrDefault(x => x.MExchangeShooterId == shooterId) ?? list.FirstOrDefault(x => string.Equals(x.Id, shooterId, StringComparison.OrdinalIgnoreCase));
            if (member == null && shooterId != "")
            {
                // Falls back to sessions already imported from this shooter and takes the first
                // non-empty MemberId among them.
                string memberId = (sessions ?? new MobileSessionRecord[0]).Where(x => x != null && x.ExchangeShooterId == shooterId).Select(x => x.MemberId).FirstOrDefault(x => !string.IsNullOrEmpty(x));
                // A MemberId pointing to a member that is no longer listed leaves member null, so
                // the user code is tried next.
                if (memberId != null) member = list.FirstOrDefault(x => string.Equals(x.Id, memberId, StringComparison.OrdinalIgnoreCase));
            }
            // The user code is the last resort, compared exactly; an empty code never matches.
            return member ?? (userCode == "" ? null : list.FirstOrDefault(x => x.UserCode == userCode));
        }
        /// <summary>
        /// Passes when no owner is recorded; otherwise the ids must match case-insensitively, or
        /// the import is aborted with an InvalidDataException.
        /// </summary>
        internal static void ValidateMembershipOwner(string ownerMemberId, string memberId)
        {
            if (!string.IsNullOrEmpty(ownerMemberId) && !string.Equals(ownerMemberId, memberId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Mitgliedschaft gehört zu einem anderen Schützen. Der Import wurde abgebrochen.");
        }

        /// <summary>Takes over what FillMobileSession leaves: origin, event, snapshot and the checksums of this import.</summary>
        internal static void Capture(MobileSessionRecord target, SmxJsonNode source, SmxJsonNode package)
        {
            // Only an extended package may supply a snapshot.
            SmxJsonNode snapshot = IsExtended(package) ? source.Get("SessionSnapshot") : null;
            // A SessionSnapshot that is not an object is ignored, so the session is handled like a
            // plain SMX record.
            if (snapshot != null && snapshot.Kind != SmxJsonKind.Object) snapshot = null;
            // The sender id is stored as both exchange and origin shooter, which ResolveMember and
            // CreateReturn later rely on.
            target.ExchangeShooterId = target.OriginShooterId = Text(package.Get("Sender"), "Id");
            // Origin "M" with the record id lets Preview find this session again and lets
            // CreateReturn send it back under the same id.
            target.OriginSystem = "M"; target.OriginRecordId = Text(source, "Id"); target.SmxExportId = Text(package, "PackageId");
            string checksum = Text(package, "Checksum");
            // Keeps the first 16 characters of the package checksum; a shorter or missing checksum
            // leaves it empty.
            target.ProofOfOrigin = checksum.Length < 16 ? "" : "SHA-256 " + checksum.Substring(0, 16);
            // Appending ".0.0.0" supplies missing parts. For example "2.5" gives 2, 5, 0 and ""
            // gives 0, 0, 0. A part with a sign or suffix, such as "5-beta", fails
            // NumberStyles.None and becomes 0.
            int[] version = (Text(package, "AppVersion") + ".0.0.0").Split('.').Take(3).Select(x => { int v; return int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : 0; }).ToArray();
            target.MobileVersionMajor = version[0]; target.MobileVersionMinor = version[1]; target.MobileVersionRevision = version[2];
            target.IsInvalid = Flag(source, "IsInvalid"); target.VoidByReferee = Flag(source, "VoidByReferee");
            target.EventName = Text(source, "EventName"); target.EventLocation = Text(source, "EventLocation"); target.EventOrganizer = Text(source, "EventOrganizer");
            target.Placement = Text(source, "Placement"); target.ParticipantCount = Text(source, "ParticipantCount");
            target.SessionSnapshotJson = snapshot == null ? "" : snapshot.ToCompactJson(false);
            // Runs after the plain record fields, so a snapshot's event and result values override
            // them.
            if (snapshot != null) ApplySnapshot(target, snapshot);
            // Both checksums are equal right after import, so Preview sees no local change until
            // the session is edited; hashing the same node as Preview makes an unchanged re-import
            // compare as unchanged.
            target.ContentChecksum = target.ImportedContentChecksum = Hash(Canonical(snapshot ?? source));
            // Records the revision the session holds at this point.
            target.ImportedRevision = target.Revision;
        }

        /// <summary>Sets the session's event, note, status and result fields from its snapshot.</summary>
        internal static void ApplySnapshot(MobileSessionRecord session, SmxJsonNode snapshot)
        {
            // Missing keys become "", so these fields are overwritten even when the snapshot lacks
            // them.
            session.EventName = Text(snapshot, "eventName"); session.EventLocation = Text(snapshot, "eventLocation"); session.EventOrganizer = Text(snapshot, "eventOrganizer");
            session.ChampionshipLevel = Text(snapshot, "championshipLevel"); session.Placement = Text(snapshot, "placement"); session.ParticipantCount = Text(snapshot, "participantCount");
            session.Note = Text(snapshot, "note");
            // Status and input mode are only replaced when the snapshot gives them.
            if (Text(snapshot, "recordStatus") != "") session.RecordStatus = Text(snapshot, "recordStatus");
            if (Text(snapshot, "inputMode") != "") session.InputMode = Text(snapshot, "inputMode");
            SmxJsonNode values = snapshot.Get("shotValues");
            // In total mode the series are cleared, so the total stands alone; ShotCount is left
            // untouched here.
            if (session.InputMode == "total" && snapshot.Get("totalScore") != null) { session.Total = snapshot.Get("totalScore").AsDecimal(); session.ShotSeries = new List<MobileShotSeries>(); }
            else if (values != null && values.Kind == SmxJsonKind.Array)
            {
                // Each row becomes a series numbered from 1, and a row that is not an array
                // becomes an empty series.
                session.ShotSeries = values.ArrayItems.Select((row, i) => new MobileShotSeries { Number = i + 1, Values = row.Kind == SmxJsonKind.Array ? row.ArrayItems.Select(x => x.AsDecimal()).ToList() : new List<decimal>() }).ToList();
                session.Total = session.ShotSeries.Sum(x => x.Total); session.ShotCount = session.ShotSeries.Sum(x => x.Values.Count);
            }
            SmxJsonNode rule = snapshot.Get("ruleSnapshot");
            // MaxScore keeps its previous value when the rule gives no maximum.
            if (rule != null && rule.Get("maximumScore") != null) session.MaxScore = rule.Get("maximumScore").AsDecimal();
            // Example: a total of 385.4 and a maximum of 400 give 96.35. With no maximum, Percent
            // is left as it was.
            if (session.MaxScore > 0) session.Percent = Math.Round(session.Total * 100M / session.MaxScore, 2);
        }

        /// <summary>Refuses a snapshot that a new revision may not hold.</summary>
        internal static void ValidateSnapshot(SmxJsonNode snapshot)
        {
            // A new revision must carry an object snapshot with an object ruleSnapshot.
            if (snapshot == null || snapshot.Kind != SmxJsonKind.Object || snapshot.Get("ruleSnapshot") == null || snapshot.Get("ruleSnapshot").Kind != SmxJsonKind.Object)
                throw new InvalidDataException(W1101Text.T("ExtendedRequired"));
            string status = Text(snapshot, "recordStatus");
            // Accepts an empty status, "aktiv" or any withdrawn spelling.
            if (status != "" && status != "aktiv" && !IsWithdrawn(status)) throw new InvalidDataException("Unbekannter Datensatzstatus: " + status);
            decimal maximum = snapshot.Get("ruleSnapshot").Get("maximumScore") == null ? 0M : snapshot.Get("ruleSnapshot").Get("maximumScore").AsDecimal();
            decimal total = snapshot.Get("totalScore") == null ? 0M : snapshot.Get("totalScore").AsDecimal();
            // Only total mode is range-checked, and a maximum of 0 means no upper bound. A total
            // of 401 against 400 fails, and so does -1.
            if (Text(snapshot, "inputMode") == "total" && (total < 0 || (maximum > 0 && total > maximum)))
                throw new InvalidDataException("Das Gesamtergebnis liegt außerhalb von 0 bis " + maximum.ToString("G29", CultureInfo.InvariantCulture) + ".");
            int place, count;
            // Checked only when both parse as unsigned integers. Place 0, or place 3 with 2
            // participants, throws; a non-numeric value skips the check.
            if (int.TryParse(Text(snapshot, "placement"), NumberStyles.None, CultureInfo.InvariantCulture, out place) && int.TryParse(Text(snapshot, "participantCount"), NumberStyles.None, CultureInfo.InvariantCulture, out count) && (place < 1 || place > count))
                throw new InvalidDataException("Die Platzierung muss zwischen 1 und der Teilnehmerzahl liegen.");
        }

        /// <summary>Replaces the shot values by an explicitly confirmed total.</summary>
        internal static void SetCorrectedTotal(SmxJsonNode snapshot, string total)
        {
            decimal value;
            // AllowDecimalPoint admits neither a sign nor grouping, and the invariant culture
            // needs a dot, so "385,4" is refused. Failure throws before the snapshot is touched.
            if (!decimal.TryParse((total ?? "").Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("Das Gesamtergebnis muss eine Zahl sein, z. B. 385.4.");
            // Total mode plus an empty shotValues array makes ApplySnapshot take the total path.
            snapshot.Set("inputMode", SmxJsonNode.String("total"));
            snapshot.Set("totalScore", SmxJsonNode.Number(value));
            snapshot.Set("shotValues", new SmxJsonNode(SmxJsonKind.Array));
        }

        /// <summary>Checksum of the rule parameters only, so a new rule label alone keeps a confirmed mapping.</summary>
        internal static string SemanticRuleChecksum(SmxJsonNode snapshot)
        {
            // A null snapshot or a missing ruleSnapshot still yields a checksum.
            SmxJsonNode rule = snapshot == null ? null : snapshot.Get("ruleSnapshot");
            SmxJsonNode semantic = new SmxJsonNode(SmxJsonKind.Object);
            // Only these parameters are copied, so other rule fields such as ruleVersion or a
            // label do not change the result.
            foreach (string key in new[] { "serien", "schuesseProSerie", "maxProSchuss", "maximumScore", "distance", "stance", "caliber", "timeRule" })
                semantic.Set(key, rule == null ? null : rule.Get(key));
            return Hash(Canonical(semantic));
        }

        /// <summary>A personal return package for the one M shooter the sessions came from, with its SHA-256.</summary>
        internal static SmxJsonNode CreateReturn(IEnumerable<MobileSessionRecord> sessions, string packageId, DateTime createdUtc)
        {
            // Null entries are dropped before any check.
            List<MobileSessionRecord> list = (sessions ?? new MobileSessionRecord[0]).Where(x => x != null).ToList();
            if (list.Count == 0) throw new InvalidDataException(W1101Text.T("SelectRows"));
            // A null shooter id counts as "", so sessions with and without an M identity count as
            // two recipients.
            List<string> recipients = list.Select(x => x.ExchangeShooterId ?? "").Distinct(StringComparer.Ordinal).ToList();
            if (recipients.Count != 1) throw new InvalidDataException(W1101Text.T("ChooseShooter"));
            // Sessions never linked to an M shooter cannot be returned.
            if (recipients[0] == "") throw new InvalidDataException(W1101Text.T("ImportMIdentityFirst"));
            // The "Z" is written literally and the time is not converted, so createdUtc must
            // already be UTC.
            SmxJsonNode root = Node("Format", "SCHIESSSPORT-MANAGER-EXCHANGE", "FormatVersion", "1.0", "SchemaVersion", 9, "SourceSystem", "W", "Extension", "M1970", "PackageId", packageId, "CreatedAt", createdUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), "ReleaseLevel", "full");
            // Name and user code are taken from the first session.
            root.Set("Recipient", Node("Id", recipients[0], "Name", list[0].SenderName, "UserCode", list[0].UserCode));
            SmxJsonNode records = new SmxJsonNode(SmxJsonKind.Array);
            foreach (MobileSessionRecord m in list)
            {
                // A session that came from M goes back under its M record id so the receiver
                // matches its own record; other sessions use the local Id. ModifiedAt, unlike
                // CreatedAt, is converted to UTC.
                SmxJsonNode record = Node("Id", m.OriginSystem == "M" && !string.IsNullOrEmpty(m.OriginRecordId) ? m.OriginRecordId : m.Id, "Revision", m.Revision, "SourceSystem", m.SourceSystem, "OriginSystem", m.OriginSystem, "Type", m.Type, "InputMode", m.InputMode, "ScoreUnit", m.ScoreUnit, "ScoreDirection", m.ScoreDirection,
                    "Date", m.Date, "StartTime", m.StartTime, "EndTime", m.EndTime, "DisciplineId", m.DisciplineId, "DisciplineCode", m.DisciplineCode, "DisciplineName", m.DisciplineName, "Federation", m.Federation, "WeaponType", m.WeaponType, "RuleVersion", m.RuleVersion,
                    "ShotCount", m.ShotCount, "Total", m.Total, "MaxScore", m.MaxScore, "Percent", m.Percent, "Distance", m.Distance, "Position", m.Position, "Caliber", m.Caliber, "TimeRule", m.TimeRule,
                    "ChampionshipLevel", m.ChampionshipLevel, "EventName", m.EventName, "EventLocation", m.EventLocation, "EventOrganizer", m.EventOrganizer, "Placement", m.Placement, "ParticipantCount", m.ParticipantCount, "Note", m.Note,
                    "RecordStatus", m.RecordStatus, "WithdrawnAt", m.WithdrawnAt, "ModifiedAt", m.ModifiedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), "ContentChecksum", m.ContentChecksum);
                // Shot values are nested arrays, one inner array per series.
                SmxJsonNode values = new SmxJsonNode(SmxJsonKind.Array);
                foreach (MobileShotSeries series in m.ShotSeries ?? new List<MobileShotSeries>())
                {
                    SmxJsonNode row = new SmxJsonNode(SmxJsonKind.Array);
                    foreach (decimal v in series.Values) row.ArrayItems.Add(SmxJsonNode.Number(v));
                    values.ArrayItems.Add(row);
                }
                record.Set("ShotValues", values);
                // The stored snapshot is parsed and sent unchanged, or left null when none exists.
                record.Set("SessionSnapshot", string.IsNullOrEmpty(m.SessionSnapshotJson) ? null : SmxJsonParser.Parse(m.SessionSnapshotJson));
                records.ArrayItems.Add(record);
            }
            root.Set("Records", records);
            // Ordinal sorting is chronological for yyyy-MM-dd strings; empty dates are skipped,
            // and FirstDate and LastDate stay empty when none remain.
            List<string> dates = list.Select(x => x.Date ?? "").Where(x => x != "").OrderBy(x => x, StringComparer.Ordinal).ToList();
            root.Set("Summary", Node("RecordCount", list.Count, "FirstDate", dates.FirstOrDefault() ?? "", "LastDate", dates.LastOrDefault() ?? "", "TotalShots", list.Sum(x => x.ShotCount)));
            root.Set("ChecksumAlgorithm", SmxJsonNode.String("SHA-256"));
            // Computed once every other member, including ChecksumAlgorithm, is set and before
            // Checksum is added, so it covers the whole rest of the package.
            root.Set("Checksum", SmxJsonNode.String(Hash(root.ToCompactJson(true))));
            return root;
        }

        /// <summary>
        /// A W competition result as an M session for the return package, with its own snapshot.
        /// The stored return is given back unchanged when its content is the same.
        /// </summary>
        internal static MobileSessionRecord PrepareNativeReturn(CompetitionRecord competition, ParticipantResult participant, MemberRecord recipientMember, string recipient, MobileSessionRecord existing, DateTime createdUtc, int place, int participantCount)
        {
            // Withdrawing either the participant or the competition withdraws the return.
            bool withdrawn = IsWithdrawn(participant.RecordStatus) || IsWithdrawn(competition.RecordStatus);
            // Any championship level makes the session a championship.
            string type = string.IsNullOrWhiteSpace(competition.ChampionshipLevel) ? "wettkampf" : "meisterschaft";
            // Built in the same shape as incoming snapshots, so ApplySnapshot and the checksum
            // treat it alike; a place or count of 0 or less is written as "".
            SmxJsonNode snapshot = Node("date", competition.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "type", type, "recordStatus", withdrawn ? "zurueckgezogen" : "aktiv",
                "disciplineCodeSnapshot", competition.DisciplineCode, "disciplineNameSnapshot", competition.DisciplineName, "inputMode", "total", "totalScore", participant.Total,
                "eventName", competition.Name, "eventLocation", competition.Location, "eventOrganizer", competition.HostClub, "championshipLevel", competition.ChampionshipLevel,
                "placement", place > 0 ? place.ToString(CultureInfo.InvariantCulture) : "", "participantCount", participantCount > 0 ? participantCount.ToString(CultureInfo.InvariantCulture) : "", "note", participant.Note);
            snapshot.Set("ruleSnapshot", Node("ruleVersion", competition.RuleVersion, "serien", competition.SeriesCount, "schuesseProSerie", competition.ShotsPerSeries, "maxProSchuss", competition.MaxPerShot, "maximumScore", competition.OfficialMaximumResultSnapshot, "distance", competition.Distance));
            string checksum = Hash(Canonical(snapshot));
            // Unchanged content gives back the stored object, so a repeated return does not raise
            // the revision or the timestamps.
            if (existing != null && existing.ContentChecksum == checksum) return existing;
            MobileSessionRecord result = new MobileSessionRecord
            {
                MemberId = recipientMember.Id, SenderName = recipientMember.FullName, UserCode = recipientMember.UserCode, ExchangeShooterId = recipient, OriginShooterId = recipient,
                OriginSystem = "W", OriginRecordId = competition.Id + ":" + participant.Id, Type = type, Date = Text(snapshot, "date"),
                DisciplineCode = competition.DisciplineCode, DisciplineName = competition.DisciplineName, Federation = competition.Federation, WeaponType = competition.WeaponType, RuleVersion = competition.RuleVersion, Distance = competition.Distance,
                OrganizationIdSnapshot = participant.OrganizationIdSnapshot, OrganizationNameSnapshot = participant.OrganizationNameSnapshot, MemberNumberSnapshot = participant.MemberNumberSnapshot,
                SourceSystem = "W", ReleaseLevel = "full", Revision = existing == null ? 1 : checked(existing.Revision + 1), CreatedAt = existing == null ? createdUtc : existing.CreatedAt, ModifiedAt = createdUtc, ImportedAt = createdUtc,
                SessionSnapshotJson = snapshot.ToCompactJson(false), ContentChecksum = checksum, WithdrawnAt = withdrawn ? createdUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : ""
            };
            // Reusing the stored Id lets the new revision replace the old session.
            if (existing != null) result.Id = existing.Id;
            // Fills event fields, Total from totalScore, empty series, MaxScore and Percent from
            // the snapshot just built.
            ApplySnapshot(result, snapshot);
            return result;
        }

        /// <summary>
        /// A null node or a missing member gives "".
        /// </summary>
        private static string Text(SmxJsonNode node, string name) { SmxJsonNode x = node == null ? null : node.Get(name); return x == null ? "" : x.AsString(); }

        /// <summary>
        /// A null node or a missing member gives false.
        /// </summary>
        private static bool Flag(SmxJsonNode node, string name) { SmxJsonNode x = node == null ? null : node.Get(name); return x != null && x.AsBool(); }

        /// <summary>An object node from name/value pairs: strings, ints and decimals.</summary>
        private static SmxJsonNode Node(params object[] pairs)
        {
            // Even positions hold names, odd positions values. An int or decimal becomes a number,
            // any other value is cast to string with null turned into "", and a value of another
            // type fails the cast.
            SmxJsonNode node = new SmxJsonNode(SmxJsonKind.Object);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                object v = pairs[i + 1];
                node.Set((string)pairs[i], v is int ? SmxJsonNode.Number((int)v) : v is decimal ? SmxJsonNode.Number((decimal)v) : SmxJsonNode.String((string)v ?? ""));
            }
            return node;
        }

        internal static void Set(SmxJsonNode node, string name, SmxJsonNode value) { node.Set(name, value); }

        internal static SmxJsonNode Number(int value) { return SmxJsonNode.Number(value); }

        internal static SmxJsonNode String(string value) { return SmxJsonNode.String(value); }

        /// <summary>Compact JSON with sorted members; "null" for a missing node.</summary>
        internal static string Canonical(SmxJsonNode node) { return node == null ? "null" : node.ToCanonicalJson(); }

        /// <summary>64 lowercase hex characters of the UTF-8 SHA-256.</summary>
        internal static string Hash(string text)
        {
            // Null text hashes as "". Each of the 32 bytes gives two lowercase hex digits.
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>
    /// One dated result row for statistics.
    /// </summary>
    internal sealed class W1101PerformanceSample
    {
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public string Discipline { get; set; }
        public string RuleVersion { get; set; }
        /// <summary>
        /// Discipline, rule version and source joined with "|", so only results under the same rule
        /// and source share a key.
        /// </summary>
        public string RuleKey { get; set; }
        public string Source { get; set; }
        public string ScoreUnit { get; set; }
        public bool DerivedMetricsAvailable { get; set; }
        public decimal Total { get; set; }
        public decimal Maximum { get; set; }
        /// <summary>
        /// Null when the session has no maximum.
        /// </summary>
        public decimal? Percent { get; set; }
    }

    internal static class W1101Performance
    {
        /// <summary>The member's valid sessions in the period (both ends inclusive), of one type unless type is empty; external competitions only when the member includes them.</summary>
        internal static List<W1101PerformanceSample> Build(AppData data, string memberId, DateTime from, DateTime to, string type)
        {
            MemberRecord member = data.Members.FirstOrDefault(x => x != null && string.Equals(x.Id, memberId, StringComparison.OrdinalIgnoreCase));
            // External results count only when the nullable flag is explicitly true; an unknown
            // member also excludes them.
            bool external = member != null && member.ExternalResultsInOverallStatistics == true;
            List<W1101PerformanceSample> result = new List<W1101PerformanceSample>();
            // Withdrawn means a non-blank WithdrawnAt here; invalid and referee-voided sessions
            // are dropped too.
            foreach (MobileSessionRecord s in (data.MobileSessions ?? new List<MobileSessionRecord>()).Where(x => x != null && string.Equals(x.MemberId, memberId, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(x.WithdrawnAt) && !x.IsInvalid && !x.VoidByReferee))
            {
                DateTime date;
                // Unparseable dates are skipped, and only the date parts are compared, so times in
                // from and to are ignored.
                if (!TryDate(s.Date, out date) || date.Date < from.Date || date.Date > to.Date) continue;
                // The session type is normalised but the argument is not, so callers must pass a
                // TypeKey value.
                if ((type ?? "").Length > 0 && TypeKey(s.Type) != type) continue;
                if (!external && !string.IsNullOrWhiteSpace(s.ExternalCompetitionId)) continue;
                string discipline = (s.DisciplineCode + " " + s.DisciplineName).Trim();
                // An external competition shows as "extern" whatever its source system.
                string source = string.IsNullOrWhiteSpace(s.ExternalCompetitionId) ? (s.SourceSystem ?? "") : "extern";
                // Example: 95 of 100 gives a Percent of 95.00; a maximum of 0 leaves Percent null.
                result.Add(new W1101PerformanceSample { Date = date.Date, Type = TypeKey(s.Type), Discipline = discipline, RuleVersion = s.RuleVersion ?? "", RuleKey = discipline + "|" + (s.RuleVersion ?? "") + "|" + source, Source = source, ScoreUnit = s.ScoreUnit ?? "", DerivedMetricsAvailable = s.DerivedMetricsAvailable, Total = s.Total, Maximum = s.MaxScore, Percent = s.MaxScore > 0m ? Math.Round(s.Total / s.MaxScore * 100m, 2) : (decimal?)null });
            }
            // OrderBy is stable, so sessions on one day keep their stored order.
            return result.OrderBy(x => x.Date).ToList();
        }

        /// <summary>Session type as compared in lists: trimmed, lower case ("training", "wettkampf", "meisterschaft").</summary>
        internal static string TypeKey(string type) { return (type ?? "").Trim().ToLowerInvariant(); }

        internal static bool TryDate(string value, out DateTime date)
        {
            // The exact formats are tried first; anything else falls back to a lenient
            // German-culture parse. Null fails both.
            return DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out date);
        }
    }

    internal static class W4300CanonicalEvent
    {
        /// <summary>Trims and collapses white space and control characters to single spaces; null becomes "".</summary>
        internal static string CleanExternalText(string value) { return Regex.Replace(value ?? "", @"[\s\p{Cc}]+", " ").Trim(); }

        /// <summary>Comparable key of an external event: cleaned name, location and organizer, upper case.</summary>
        internal static string Input(string name, string location, string organizer)
        {
            // Example: " Spring\tCup ", "Hall" and null give "SPRING CUP|HALL|"; the separators
            // stay even for empty parts.
            return string.Join("|", new[] { name, location, organizer }.Select(x => CleanExternalText(x).ToUpperInvariant()).ToArray());
        }
    }

    internal static class W1101ReportWriter
    {
        private const int LinesPerPage = 50;

        /// <summary>
        /// Example: 120 lines give pages of 50, 50 and 20.
        /// </summary>
        internal static List<List<string>> Paginate(IEnumerable<string> lines)
        {
            List<List<string>> pages = new List<List<string>>();
            foreach (string line in lines ?? new string[0])
            {
                // A new page starts when none exists or the last one is full.
                if (pages.Count == 0 || pages[pages.Count - 1].Count >= LinesPerPage) pages.Add(new List<string>());
                pages[pages.Count - 1].Add(line ?? "");
            }
            // Empty input still yields one empty page, so the PDF always has a page.
            if (pages.Count == 0) pages.Add(new List<string>());
            return pages;
        }

        /// <summary>
        /// A4 pages in Helvetica (WinAnsi): the title in bold on top, the lines below, the page
        /// number at the foot; a logo (as JPEG) at the top right of the first page. The file ends with "%%EOF\n".
        /// </summary>
        internal static void WritePdf(string path, string title, List<List<string>> pages, Image logo = null)
        {
            // Characters outside code page 1252 are replaced by "?" instead of throwing.
            Encoding ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
            // Round-tripping through the encoding applies the escapes to the characters actually
            // written. Backslash and parentheses are escaped as PDF literal strings require, and
            // line breaks and tabs become spaces so each entry stays one line.
            Func<string, string> text = value => "(" + ansi.GetString(ansi.GetBytes(value ?? "")).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ") + ")";
            // Entry i becomes PDF object number i + 1, so the order of Add calls fixes every
            // reference.
            var objects = new List<byte[]>();
            Func<string, byte[]> bytes = value => ansi.GetBytes(value);
            // Object 1, the catalog, points to object 2.
            objects.Add(bytes("<< /Type /Catalog /Pages 2 0 R >>"));
            // Placeholder for the page tree, filled in once the page object numbers are known.
            objects.Add(null);
            // Objects 3 and 4 are the fonts named F1 and F2 on every page.
            objects.Add(bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objects.Add(bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            string image = "", placement = "";
            if (logo != null)
            {
                byte[] jpeg;
                // Drawing the logo on a white bitmap turns transparent areas white before JPEG,
                // which cannot hold transparency.
                using (var flat = new Bitmap(logo.Width, logo.Height))
                using (var stream = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(logo, 0, 0, logo.Width, logo.Height); }
                    flat.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    jpeg = stream.ToArray();
                }
                // Raw JPEG bytes go in with DCTDecode, and /Length is their byte count.
                objects.Add(bytes("<< /Type /XObject /Subtype /Image /Width " + logo.Width.ToString(CultureInfo.InvariantCulture) + " /Height " + logo.Height.ToString(CultureInfo.InvariantCulture) + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n").Concat(jpeg).Concat(bytes("\nendstream")).ToArray());
                // The image was just added, so its object number equals the list count.
                image = " /XObject << /Im1 " + objects.Count.ToString(CultureInfo.InvariantCulture) + " 0 R >>";
                // Scales to fit a 90 by 40 point box keeping the aspect ratio. A 300 by 100 logo
                // gets 0.3, so it is 90 by 30 with its corner at 455, 800, top right under the
                // 545, 830 edge.
                float scale = Math.Min(90f / logo.Width, 40f / logo.Height), width = logo.Width * scale, height = logo.Height * scale;
                placement = string.Format(CultureInfo.InvariantCulture, "q {0:0.##} 0 0 {1:0.##} {2:0.##} {3:0.##} cm /Im1 Do Q\n", width, height, 545 - width, 830 - height);
            }
            var kids = new List<string>();
            for (int p = 0; p < pages.Count; p++)
            {
                // The logo is drawn only on the first page; the title sits at 50, 800.
                var content = new StringBuilder((p == 0 ? placement : "") + "BT /F2 13 Tf 50 800 Td " + text(title) + " Tj ET\n");
                // Line i sits at 775 - 14i, so the 50th line lands at 89, above the page number at
                // 40.
                for (int i = 0; i < pages[p].Count; i++) content.Append("BT /F1 10 Tf 50 " + (775 - i * 14).ToString(CultureInfo.InvariantCulture) + " Td " + text(pages[p][i]) + " Tj ET\n");
                content.Append("BT /F1 9 Tf 500 40 Td " + text((p + 1).ToString(CultureInfo.InvariantCulture) + " / " + pages.Count.ToString(CultureInfo.InvariantCulture)) + " Tj ET\n");
                byte[] stream = bytes(content.ToString());
                // /Length is the byte count of the encoded content stream.
                objects.Add(bytes("<< /Length " + stream.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n").Concat(stream).Concat(bytes("endstream")).ToArray());
                // The content stream was the last object added, so the count is its number; the
                // image resource is listed on every page.
                objects.Add(bytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >>" + image + " >> /Contents " + objects.Count.ToString(CultureInfo.InvariantCulture) + " 0 R >>"));
                // The page object was just added, so the count is its number.
                kids.Add(objects.Count.ToString(CultureInfo.InvariantCulture) + " 0 R");
            }
            // The page tree can only be written now that every kid's number is known.
            objects[1] = bytes("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " >>");
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var offsets = new List<long>();
                Action<byte[]> put = data => output.Write(data, 0, data.Length);
                put(bytes("%PDF-1.4\n"));
                for (int i = 0; i < objects.Count; i++)
                {
                    // The byte offset of each object header is kept for the cross-reference table.
                    offsets.Add(output.Position);
                    put(bytes((i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n")); put(objects[i]); put(bytes("\nendobj\n"));
                }
                long xref = output.Position;
                // Entry 0 is the free-list head; each entry then ends with a space and a line feed
                // to keep the fixed 20-byte width.
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) table.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                // /Size counts entry 0 as well, and startxref gives the byte offset of the table.
                table.Append("trailer\n<< /Size " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                put(bytes(table.ToString()));
            }
        }
    }

    /// <summary>Edits the event fields of one M session.</summary>
    internal sealed class MobileEventEditDialog : Form
    {
        /// <summary>
        /// Each field takes at most 4000 characters.
        /// </summary>
        private readonly TextBox name = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };
        private readonly TextBox location = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };
        private readonly TextBox organizer = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 };

        /// <summary>
        /// Trimmed on read; callers use these after the dialog returns OK.
        /// </summary>
        internal string EventName { get { return name.Text.Trim(); } }
        internal string EventLocation { get { return location.Text.Trim(); } }
        internal string EventOrganizer { get { return organizer.Text.Trim(); } }

        internal MobileEventEditDialog(MobileSessionRecord session)
        {
            Text = W500Localization.ProgramText("Wettkampfveranstaltung");
            Size = new Size(620, 270); MinimumSize = new Size(480, 250); StartPosition = FormStartPosition.CenterParent;
            // Null fields are shown empty.
            name.Text = session.EventName ?? ""; location.Text = session.EventLocation ?? ""; organizer.Text = session.EventOrganizer ?? "";
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(12) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            string[] labels = { "Veranstaltung", "Ort", "Veranstalter" };
            TextBox[] boxes = { name, location, organizer };
            for (int i = 0; i < boxes.Length; i++)
            {
                // Each of the three rows gets a fixed 38-pixel height.
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                panel.Controls.Add(new Label { Text = W500Localization.ProgramText(labels[i]), Dock = DockStyle.Fill }, 0, i);
                panel.Controls.Add(boxes[i], 1, i);
            }
            // Right-to-left flow puts cancel, added first, at the far right.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), DialogResult = DialogResult.Cancel, AutoSize = true };
            Button ok = new Button { Text = W500Localization.ProgramText("Speichern"), DialogResult = DialogResult.OK, AutoSize = true };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            Controls.Add(panel); Controls.Add(buttons);
            // Enter saves and Escape cancels through the buttons' DialogResult.
            AcceptButton = ok; CancelButton = cancel;
        }
    }

    /// <summary>Names the backup taken before a save; SafeName is FileName without characters a file name cannot hold.</summary>
    internal sealed class SaveDataDialog : IDisposable
    {
        public string Backup { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Example: "a/b:c" becomes "abc" on Windows; a null FileName gives "".
        /// </summary>
        public string SafeName { get { return string.Concat((FileName ?? "").Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0)); } }
        /// <summary>
        /// Holds no resources, so Dispose does nothing.
        /// </summary>
        public void Dispose() { }
    }

    public partial class MainForm
    {
        /// <summary>
        /// The header row comes first, then one array per grid row with values converted in the
        /// current culture; null values become "".
        /// </summary>
        private static IEnumerable<string[]> W1101GridLines(DataGridView grid)
        {
            yield return grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray();
            foreach (DataGridViewRow row in grid.Rows) yield return row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value, CultureInfo.CurrentCulture)).ToArray();
        }

        /// <summary>Writes the grid as a PDF report the user can print.</summary>
        private void W1101PrintGrid(DataGridView grid, string title)
        {
            // The suggested file name carries the current local time.
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "W-Leistung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".pdf", OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Errors from writing are shown to the user instead of propagating.
                try { W1101ReportWriter.WritePdf(dialog.FileName, (W6320DemoOutput.IsDemo ? "DEMO | " : "") + title, W1101ReportWriter.Paginate(W1101GridLines(grid).Select(x => string.Join(" | ", x)))); }
                catch (Exception ex) { W500Localization.ShowMessage(ex.Message); }
            }
        }

        private void W1101ExportGridCsv(DataGridView grid)
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "W-Leistung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv", OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                List<string[]> lines = W1101GridLines(grid).ToList();
                // The header row always exists, so the demo mark goes into its first cell and
                // becomes the start of the first CSV field.
                if (W6320DemoOutput.IsDemo) lines[0][0] = "DEMO | " + lines[0][0];
                // Fields are separated by semicolons, pass through SafeCsv and are written through
                // WriteTextAtomic.
                try { WV2AnalysisCore.WriteTextAtomic(dialog.FileName, string.Join(Environment.NewLine, lines.Select(x => string.Join(";", x.Select(W2510FormatsCore.SafeCsv))))); }
                catch (Exception ex) { W500Localization.ShowMessage(ex.Message); }
            }
        }

        /// <summary>Saves the data after a named safety backup (W and M data as a verified ZIP in Import-Sicherungen).</summary>
        private void SaveData(string backupName)
        {
            string folder = Path.Combine(dataDirectory, "Import-Sicherungen");
            Directory.CreateDirectory(folder);
            // Taken before saving, so if creating the backup throws, the data is not saved.
            WV2BackupCore.Create(data, dataDirectory, Path.Combine(folder, backupName));
            SaveData();
        }
    }
}
