/*
 * Imports a mobile exchange package (SMX) chosen by the user or passed in, and merges its sender,
 * organization, membership and session records into the in-memory data. The package is read as
 * strict UTF-8, parsed, checked for format and checksum, previewed against existing sessions and
 * confirmed twice before anything changes. After confirmation a backup file and an in-memory clone
 * are taken, then members, organizations, memberships and sessions are upserted by revision. The
 * result is logged, the original bytes are archived and the data is saved. Any exception after the
 * first change rolls back to the clone, and if that rollback fails, writing is blocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs the whole import on the UI thread. With suppliedPath set, the file dialog is
        /// skipped. afterSaved runs only after SaveData succeeds. afterFailed receives every caught
        /// exception, whether or not data was already changed. Returning early after a declined
        /// dialog invokes neither callback.
        /// </summary>
        private void ImportMobileSmx(string suppliedPath = null, Action afterSaved = null, Action<Exception> afterFailed = null)
        {
            // Both guards return before any file access, so neither callback fires in read-only or
            // client mode.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("SMX-Dateien werden ausschließlich am Server-Arbeitsplatz importiert. Ergebnis-Arbeitsplätze bearbeiten nur vorhandene Schützen.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = W500Localization.ProgramText("Schießsport-Manager-Austausch (*.smx)|*.smx|JSON-Dateien (*.json)|*.json|Alle Dateien (*.*)|*.*");
                ofd.Title = W500Localization.ProgramText("M-Austauschpaket auswählen");
                // The dialog object is still created for a supplied path, because ofd.FileName
                // carries the path through the rest of the method.
                if (suppliedPath == null) { if (ofd.ShowDialog(this) != DialogResult.OK) return; }
                else ofd.FileName = suppliedPath;
                // backup and mutated decide in the catch block whether a rollback is needed. They
                // stay null and false until the user has confirmed and the backups exist.
                AppData backup = null; bool mutated = false;
                try
                {
                    FileInfo packageInfo = new FileInfo(ofd.FileName);
                    // 26214400 is 25 × 1024 × 1024. The length is checked on disk before reading,
                    // and again on the bytes actually read, so the in-memory copy is also bounded.
                    if (packageInfo.Length > 26214400L) throw new InvalidDataException("Die Austauschdatei ist größer als 25 MB.");
                    byte[] originalPackageBytes = File.ReadAllBytes(ofd.FileName);
                    if (originalPackageBytes.Length > 26214400L) throw new InvalidDataException("Die Austauschdatei ist größer als 25 MB.");
                    string packageText;
                    using (MemoryStream packageStream = new MemoryStream(originalPackageBytes))
                    using (StreamReader packageReader = new StreamReader(packageStream, new UTF8Encoding(false, true), true))
                    {
                        packageText = packageReader.ReadToEnd();
                    }
                    SmxJsonNode root = SmxJsonParser.Parse(packageText);
                    ValidateSmxRoot(root);
                    string checksumAlgorithm = SmxString(root, "ChecksumAlgorithm");
                    string checksum = SmxString(root, "Checksum");
                    bool checksumValid = false; string checksumStatus;
                    // The checksum is checked only when the algorithm is SHA-256 and a checksum
                    // value is present. It is compared case-insensitively against the hash of the
                    // re-serialized root, not of the raw file text.
                    if (string.Equals(checksumAlgorithm, "SHA-256", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(checksum))
                    {
                        string canonicalJson = root.ToCompactJson(true);
                        checksumValid = string.Equals(SmxSha256(canonicalJson), checksum, StringComparison.OrdinalIgnoreCase);
                        checksumStatus = checksumValid ? "gültig" : "UNGÜLTIG";
                        // A mismatch throws before the preview or any change, so a wrong checksum
                        // never reaches the data.
                        if (!checksumValid) throw new InvalidDataException("Die SHA-256-Prüfsumme stimmt nicht. Die Datei wurde nicht importiert.");
                    }
                    else checksumStatus = "nicht vorhanden";
                    // After the throw above, checksumValid can be false here only if no usable
                    // checksum was present. Extended packages reject that case, while plain
                    // packages continue with a warning.
                    if (W1101Exchange.IsExtended(root) && !checksumValid)
                        throw new InvalidDataException("Erweiterte SMX-Dateien benötigen eine gültige SHA-256-Prüfsumme.");
                    // Previews pair each incoming record with any existing session. They carry the
                    // per-record Apply, Conflict and mapping decisions used in the loop below.
                    List<W1101ExchangePreview> previews = W1101Exchange.Preview(root, data.MobileSessions);
                    bool? importScope;
                    // importScope comes back as null when the preview offers no choice. A non-null
                    // value later overwrites the member's statistics flag.
                    if (!W1101ConfirmExchangePreview(root, previews, out importScope)) return;
                    SmxJsonNode sender = root.Get("Sender"); SmxJsonNode membership = root.Get("Membership");
                    List<SmxJsonNode> records = root.Get("Records").ArrayItems;
                    string senderName = (SmxString(sender, "FirstName") + " " + SmxString(sender, "LastName")).Trim();
                    string userCode = SmxString(sender, "UserCode");
                    // A missing or JSON-null membership shows a fixed text. That same text is also
                    // written into the import log.
                    string organization = membership == null || membership.Kind == SmxJsonKind.Null ? "keine Organisationszuordnung" : SmxString(membership, "OrganizationName");
                    string releaseLevel = SmxString(root, "ReleaseLevel");
                    SmxJsonNode summary = root.Get("Summary");
                    StringBuilder confirmation = new StringBuilder();
                    confirmation.AppendLine("Die SMX-Datei wurde geprüft und ist importbereit.");
                    confirmation.AppendLine(); confirmation.AppendLine("Absender: " + senderName);
                    confirmation.AppendLine("Nutzerkennung: " + userCode); confirmation.AppendLine("Organisation: " + organization);
                    // Any release level other than "full" is shown as a summary. ValidateSmxRoot
                    // has already limited it to "summary" or "full".
                    confirmation.AppendLine("Freigabestufe: " + (releaseLevel == "full" ? "vollständige Daten" : "Zusammenfassung"));
                    confirmation.AppendLine("Datensätze: " + records.Count.ToString());
                    confirmation.AppendLine("Zeitraum: " + SmxString(summary, "FirstDate") + " bis " + SmxString(summary, "LastDate"));
                    confirmation.AppendLine("Schüsse gesamt: " + SmxInt(summary, "TotalShots").ToString());
                    confirmation.AppendLine("Prüfsumme: " + checksumStatus);
                    // Given the throws above, this warning appears only for plain packages without
                    // a checksum.
                    if (!checksumValid)
                    {
                        confirmation.AppendLine(); confirmation.AppendLine("ACHTUNG: Das Paket enthält keine prüfbare SHA-256-Prüfsumme.");
                    }
                    confirmation.AppendLine(); confirmation.AppendLine("Die bestätigten Entscheidungen der Vorschau werden angewendet. Vorher wird eine vollständige Sicherung erstellt.");
                    confirmation.AppendLine(); confirmation.AppendLine("M-Daten jetzt in W übernehmen?");
                    MessageBoxIcon confirmationIcon = checksumValid ? MessageBoxIcon.Question : MessageBoxIcon.Warning;
                    // Button2 makes "No" the default, so pressing Enter cancels the import.
                    if (W500Localization.ShowMessage(confirmation.ToString(), "SMX-Import bestätigen", MessageBoxButtons.YesNo, confirmationIcon, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The backup file is created first, then the in-memory clone. mutated is set
                    // only after both exist, so a failure in either leaves nothing to roll back.
                    string importBackup = CreateW1703ImportSafetyBackup(); backup = CloneW1800AppData(data); mutated = true;
                    int createdMembers = 0, updatedMembers = 0, createdMemberships = 0, updatedMemberships = 0;
                    // Member, organization and membership are upserted before the sessions,
                    // because FillMobileSession stamps each session with this member's Id, name
                    // and user code.
                    MemberRecord member = UpsertSmxMember(sender, membership, ref createdMembers, ref updatedMembers);
                    if (importScope.HasValue) member.ExternalResultsInOverallStatistics = importScope.Value;
                    OrganizationRecord organizationRecord = UpsertSmxOrganization(membership);
                    UpsertSmxMembership(membership, member, organizationRecord, ref createdMemberships, ref updatedMemberships);
                    int created = 0, updated = 0, skipped = 0; StringBuilder skippedIds = new StringBuilder();
                    foreach (W1101ExchangePreview preview in previews)
                    {
                        SmxJsonNode incoming = preview.Incoming;
                        // Records without an Id are counted as skipped and noted in the log text
                        // rather than aborting the import.
                        string uuid = SmxString(incoming, "Id"); if (string.IsNullOrWhiteSpace(uuid)) { skipped++; skippedIds.Append("UUID fehlt: Datensatz ohne eindeutige Kennung abgelehnt. | "); continue; }
                        // Revisions are floored at 1, so a missing or zero Revision counts as 1.
                        int incomingRevision = Math.Max(1, SmxInt(incoming, "Revision"));
                        MobileSessionRecord existing = preview.Existing;
                        // Records the user chose not to apply, or that the preview marks as not
                        // applicable, keep the local state. The log entry lists both revisions for
                        // them.
                        if (!preview.Apply || !preview.CanApplyIncoming)
                        {
                            skipped++; skippedIds.Append("UUID=").Append(uuid).Append("; Vorhanden=").Append(existing == null ? 0 : existing.Revision).Append("; Eingehend=").Append(incomingRevision).Append("; Vorschau=").Append(preview.Status).Append("; Entscheidung=W-Stand/Überspringen. | ");
                            continue;
                        }
                        // An existing session is updated in place, so other references to that
                        // object see the new values.
                        MobileSessionRecord target = existing ?? new MobileSessionRecord();
                        int localRevision = existing == null ? 0 : existing.Revision; string localImportId = existing == null ? uuid : existing.Id;
                        FillMobileSession(target, incoming, root, member, ofd.FileName);
                        // FillMobileSession sets Id from the incoming record. This line restores
                        // the local Id for existing sessions, while new sessions keep the incoming
                        // UUID.
                        target.Id = localImportId;
                        // On a conflict the revision moves past both sides, for example local 3
                        // and incoming 5 give 6. checked makes an overflow throw, which triggers
                        // the rollback. Without a conflict, the incoming revision set by
                        // FillMobileSession stays.
                        if (preview.Conflict) target.Revision = checked(Math.Max(localRevision, incomingRevision) + 1);
                        target.LocalDisciplineKey = preview.LocalDisciplineKey;
                        target.ConfirmedRuleChecksum = preview.RuleChecksum;
                        if (!string.IsNullOrEmpty(preview.ExternalCompetitionId)) target.ExternalCompetitionId = preview.ExternalCompetitionId;
                        // Despite its name, skippedIds also collects applied decisions, so the log
                        // records every processed record.
                        skippedIds.Append("UUID=").Append(uuid).Append("; Vorschau=").Append(preview.Status).Append("; Entscheidung=M-Stand; Revision=").Append(target.Revision).Append(" | ");
                        // Only new sessions are added to the list. Existing ones were already
                        // changed in place through target.
                        if (existing == null) { data.MobileSessions.Add(target); created++; }
                        else updated++;
                    }
                    // The log entry is added before archiving and saving, so it is part of the
                    // same rollback if either of those steps fails.
                    data.ImportLogs.Add(new ImportLogRecord { SourceSystem = "M", SourceFile = ofd.FileName, ImportType = W1101Exchange.IsExtended(root) ? "SMX 1.0 / Schema 9 / M1970-Erweiterung" : "SMX 1.0", NewRecords = created, UpdatedRecords = updated, SkippedRecords = skipped, Details = "Absender: " + senderName + "; Nutzerkennung: " + userCode + "; Organisation: " + organization + "; Freigabestufe: " + releaseLevel + "; Prüfsumme: " + checksumStatus + "; Sicherung vor Import: " + importBackup + "; Mitglied neu/aktualisiert: " + createdMembers + "/" + updatedMembers + "; Mitgliedschaft neu/aktualisiert: " + createdMemberships + "/" + updatedMemberships + "; Revisionsablehnungen: " + (skippedIds.Length == 0 ? "keine" : skippedIds.ToString().Trim()) });
                    string archivePath = Path.Combine(dataDirectory, "M-Originale");
                    Directory.CreateDirectory(archivePath);
                    // The archive file name is the hash of the raw package bytes, so identical
                    // packages map to one file. The path is used as returned by the storage-policy
                    // check.
                    string originalOutputPath = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(archivePath, WV2BackupCore.Hash(originalPackageBytes) + ".smx"), "M-Original");
                    // An existing archive file with the same hash is left untouched.
                    if (!File.Exists(originalOutputPath)) File.WriteAllBytes(originalOutputPath, originalPackageBytes);
                    // mutated is cleared only after a successful save. A failure in the callback
                    // or the message that follows then does not roll back saved data.
                    SaveData(); mutated = false;
                    if (afterSaved != null) afterSaved();
                    W500Localization.ShowMessage("SMX-Import abgeschlossen.\n\nNeue M-Datensätze: " + created + "\nAktualisierte M-Datensätze: " + updated + "\nÜbersprungen: " + skipped + "\n\nMitglied neu/aktualisiert: " + createdMembers + "/" + updatedMembers + "\nMitgliedschaft neu/aktualisiert: " + createdMemberships + "/" + updatedMemberships + "\n\nSicherung vor Import:\n" + importBackup, "M-Daten importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // The callback runs before the rollback, so at that moment the in-memory data
                    // may still hold partial changes.
                    if (afterFailed != null) afterFailed(ex);
                    string restoreNote = "";
                    // Failures before confirmation, such as parse, size or checksum errors,
                    // changed nothing and skip the rollback.
                    if (mutated && backup != null)
                    {
                        // If recovery itself throws, the data is marked write-blocked with a
                        // load-failure reason, and the user is told in the same error message.
                        try { restoreNote = RecoverFailedDataMutation(backup, ex, "SMX-Import"); }
                        catch (Exception recoveryException) { dataWriteBlocked = true; dataLoadFailure = "SMX-Rücksetzung konnte nicht sicher abgeschlossen werden: " + recoveryException.Message; restoreNote = "\n\nW wurde sicherheitshalber schreibgesperrt. Die Rücksetzung konnte nicht sicher abgeschlossen werden: " + recoveryException.Message; }
                    }
                    W500Localization.ShowMessage("Das M-Austauschpaket konnte nicht importiert werden.\n\n" + ex.Message + restoreNote, "SMX-Import fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
                }
            }
        }

        /// <summary>
        /// Checks the envelope in a fixed order and throws on the first failure. Format,
        /// FormatVersion, SourceSystem and ReleaseLevel must match exactly and case-sensitively.
        /// Schema must be 9. Sender and Summary must be objects, and Records must be an array of at
        /// most 50000 entries.
        /// </summary>
        private void ValidateSmxRoot(SmxJsonNode root)
        {
            if (root == null || root.Kind != SmxJsonKind.Object) throw new InvalidDataException("Die Datei enthält kein gültiges JSON-Objekt.");
            if (SmxString(root, "Format") != "SCHIESSSPORT-MANAGER-EXCHANGE") throw new InvalidDataException("Unbekanntes Austauschformat.");
            if (SmxString(root, "FormatVersion") != "1.0") throw new InvalidDataException("Die SMX-Formatversion wird nicht unterstützt.");
            if (SmxInt(root, "SchemaVersion") != 9) throw new InvalidDataException("Die SMX-Schemaversion wird nicht unterstützt. Erwartet wird Schema 9.");
            if (SmxString(root, "SourceSystem") != "M") throw new InvalidDataException("Das Paket stammt nicht aus Schießsport-Manager Mobile.");
            string releaseLevel = SmxString(root, "ReleaseLevel");
            if (releaseLevel != "summary" && releaseLevel != "full") throw new InvalidDataException("Unbekannte Freigabestufe.");
            if (root.Get("Sender") == null || root.Get("Sender").Kind != SmxJsonKind.Object) throw new InvalidDataException("Absenderdaten fehlen.");
            if (root.Get("Records") == null || root.Get("Records").Kind != SmxJsonKind.Array) throw new InvalidDataException("Datensätze fehlen.");
            if (root.Get("Summary") == null || root.Get("Summary").Kind != SmxJsonKind.Object) throw new InvalidDataException("Zusammenfassung fehlt.");
            if (root.Get("Records").ArrayItems.Count > 50000) throw new InvalidDataException("Zu viele Datensätze im SMX-Paket.");
        }

        /// <summary>
        /// Finds or creates the member for the sender. It refuses a member already linked to a
        /// different shooter Id, either on the member itself or on any of its sessions. New members
        /// take the shooter Id as their Id when one is given. Fields are overwritten when the
        /// member is new, the incoming revision is higher, or the member does not come from M. For
        /// example, local revision 4 with incoming 4 leaves an M member unchanged, but the shooter
        /// link and club registration still run.
        /// </summary>
        private MemberRecord UpsertSmxMember(SmxJsonNode sender, SmxJsonNode membership, ref int created, ref int updated)
        {
            string shooterId = SmxString(sender, "Id"); string userCode = SmxString(sender, "UserCode");
            MemberRecord member = W1101Exchange.ResolveMember(data.Members, sender, data.MobileSessions);
            if (member != null && ((!string.IsNullOrEmpty(member.MExchangeShooterId) && !string.Equals(member.MExchangeShooterId, shooterId, StringComparison.Ordinal)) || data.MobileSessions.Any(x => x != null && string.Equals(x.MemberId, member.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.ExchangeShooterId) && x.ExchangeShooterId != shooterId))) throw new InvalidDataException("Dieses Mitglied ist bereits mit einer anderen M-Schützenkennung verbunden.");
            int incomingRevision = Math.Max(1, SmxInt(sender, "Revision"));
            bool isNew = member == null;
            if (isNew) { member = new MemberRecord(); if (!string.IsNullOrWhiteSpace(shooterId)) member.Id = shooterId; data.Members.Add(member); created++; }
            member.MExchangeShooterId = shooterId;
            if (isNew || incomingRevision > member.Revision || !string.Equals(member.SourceSystem, "M", StringComparison.OrdinalIgnoreCase))
            {
                member.ExternalId = SmxPrefer(SmxString(sender, "ExternalId"), member.ExternalId);
                member.UserCode = SmxPrefer(userCode, member.UserCode); member.FirstName = SmxPrefer(SmxString(sender, "FirstName"), member.FirstName);
                member.LastName = SmxPrefer(SmxString(sender, "LastName"), member.LastName); member.Club = SmxPrefer(membership != null && membership.Kind == SmxJsonKind.Object ? SmxString(membership, "OrganizationName") : SmxString(sender, "Club"), member.Club);
                member.Email = SmxPrefer(SmxString(sender, "Email"), member.Email); member.Phone = SmxPrefer(SmxString(sender, "Phone"), member.Phone);
                // Only the status "inaktiv", in any letter case, makes the member inactive. A
                // missing status leaves the member active.
                member.Active = !string.Equals(SmxString(sender, "RecordStatus"), "inaktiv", StringComparison.OrdinalIgnoreCase);
                // An existing creation date is kept as the fallback. Only an unset value
                // (DateTime.MinValue) falls back to the current time.
                member.CreatedAt = SmxDate(SmxString(sender, "CreatedAt"), member.CreatedAt == DateTime.MinValue ? DateTime.Now : member.CreatedAt);
                member.ModifiedAt = SmxDate(SmxString(sender, "ModifiedAt"), DateTime.Now); member.Revision = incomingRevision;
                member.SourceSystem = "M"; member.RecordStatus = SmxPrefer(SmxString(sender, "RecordStatus"), "aktiv");
                if (!isNew) updated++;
            }
            AddClub(member.Club); return member;
        }

        /// <summary>
        /// Returns null when there is no membership object or it has neither a code nor a name. The
        /// code comes from OrganizationCode combined with OrganizationId. A match is found by code
        /// (against code or Id) or by name, case-insensitively. Unlike members, an existing
        /// organization is updated only when the incoming revision is strictly higher, whatever its
        /// SourceSystem, and CreatedAt is never changed on update.
        /// </summary>
        private OrganizationRecord UpsertSmxOrganization(SmxJsonNode membership)
        {
            if (membership == null || membership.Kind != SmxJsonKind.Object) return null;
            string code = SmxPrefer(SmxString(membership, "OrganizationCode"), SmxString(membership, "OrganizationId"));
            string name = SmxString(membership, "OrganizationName");
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)) return null;
            OrganizationRecord organization = data.Organizations.FirstOrDefault(x => x != null && ((!string.IsNullOrWhiteSpace(code) && (string.Equals(x.OrganizationCode, code, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Id, code, StringComparison.OrdinalIgnoreCase))) || (!string.IsNullOrWhiteSpace(name) && string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))));
            int incomingRevision = Math.Max(1, SmxInt(membership, "Revision"));
            if (organization == null)
            {
                // The short name starts out equal to the full name, because the package supplies
                // no separate short name here.
                organization = new OrganizationRecord { OrganizationCode = code, Name = name, ShortName = name, OrganizationType = SmxString(membership, "OrganizationType"), Federation = SmxString(membership, "Federation"), Region = SmxString(membership, "Region"), Revision = incomingRevision, SourceSystem = "M", RecordStatus = SmxPrefer(SmxString(membership, "RecordStatus"), "aktiv"), CreatedAt = SmxDate(SmxString(membership, "CreatedAt"), DateTime.Now), ModifiedAt = SmxDate(SmxString(membership, "ModifiedAt"), DateTime.Now) };
                data.Organizations.Add(organization);
            }
            else if (incomingRevision > organization.Revision)
            {
                organization.OrganizationCode = SmxPrefer(code, organization.OrganizationCode); organization.Name = SmxPrefer(name, organization.Name);
                organization.ShortName = SmxPrefer(name, organization.ShortName); organization.OrganizationType = SmxPrefer(SmxString(membership, "OrganizationType"), organization.OrganizationType);
                organization.Federation = SmxPrefer(SmxString(membership, "Federation"), organization.Federation); organization.Region = SmxPrefer(SmxString(membership, "Region"), organization.Region);
                organization.Revision = incomingRevision; organization.ModifiedAt = SmxDate(SmxString(membership, "ModifiedAt"), DateTime.Now);
                organization.SourceSystem = "M"; organization.RecordStatus = SmxPrefer(SmxString(membership, "RecordStatus"), organization.RecordStatus);
            }
            AddClub(organization.Name); return organization;
        }

        /// <summary>
        /// Looks up the membership by its Id first. If that fails, it looks for the same member,
        /// the same organization Id or name, and the same federation, with null compared as empty.
        /// A match owned by another member is handed to ValidateMembershipOwner before any field
        /// changes. As with members, fields are overwritten when the membership is new, the
        /// incoming revision is higher, or the record does not come from M.
        /// </summary>
        private void UpsertSmxMembership(SmxJsonNode source, MemberRecord member, OrganizationRecord organization, ref int created, ref int updated)
        {
            if (source == null || source.Kind != SmxJsonKind.Object || member == null) return;
            string id = SmxString(source, "Id"); string organizationName = SmxString(source, "OrganizationName");
            MembershipRecord membership = data.Memberships.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (membership == null) membership = data.Memberships.FirstOrDefault(x => x != null && x.MemberId == member.Id && ((organization != null && x.OrganizationId == organization.Id) || string.Equals(x.OrganizationName, organizationName, StringComparison.CurrentCultureIgnoreCase)) && string.Equals(x.Federation ?? "", SmxString(source, "Federation") ?? "", StringComparison.CurrentCultureIgnoreCase));
            if (membership != null) W1101Exchange.ValidateMembershipOwner(membership.MemberId, member.Id);
            int incomingRevision = Math.Max(1, SmxInt(source, "Revision")); bool isNew = membership == null;
            if (isNew) { membership = new MembershipRecord(); if (!string.IsNullOrWhiteSpace(id)) membership.Id = id; data.Memberships.Add(membership); created++; }
            if (isNew || incomingRevision > membership.Revision || !string.Equals(membership.SourceSystem, "M", StringComparison.OrdinalIgnoreCase))
            {
                membership.MemberId = member.Id; membership.Federation = SmxPrefer(SmxString(source, "Federation"), membership.Federation);
                // With no organization record, the raw OrganizationId from the package is stored,
                // even if it is empty.
                membership.OrganizationId = organization == null ? SmxString(source, "OrganizationId") : organization.Id;
                membership.OrganizationName = SmxPrefer(organizationName, membership.OrganizationName); membership.MemberNumber = SmxPrefer(SmxString(source, "MemberNumber"), membership.MemberNumber);
                // Active defaults to true when the package omits it.
                membership.Active = SmxBool(source, "Active", true); membership.SortOrder = SmxInt(source, "SortOrder");
                membership.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), membership.CreatedAt == DateTime.MinValue ? DateTime.Now : membership.CreatedAt);
                membership.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), DateTime.Now); membership.Revision = incomingRevision;
                membership.SourceSystem = "M"; membership.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv");
                if (!isNew) updated++;
            }
        }

        /// <summary>
        /// Overwrites every session field from the incoming record and package, including Id, which
        /// the caller restores for existing sessions. ImportedAt is always the current time.
        /// ModifiedAt falls back to CreatedAt, so a record without dates gets both set to now. Shot
        /// series are rebuilt from nested arrays with 1-based numbers. For example, [[10,9],[8]]
        /// becomes series 1 {10,9} and series 2 {8}. A non-array entry still takes a number but
        /// yields an empty series. W1101Exchange.Capture runs last, after all fields are set.
        /// </summary>
        private void FillMobileSession(MobileSessionRecord target, SmxJsonNode source, SmxJsonNode package, MemberRecord member, string sourceFile)
        {
            target.Id = SmxString(source, "Id"); target.MemberId = member == null ? "" : member.Id;
            target.SenderName = member == null ? "" : member.FullName; target.UserCode = member == null ? "" : member.UserCode;
            target.Type = SmxString(source, "Type"); target.InputMode = SmxString(source, "InputMode");
            target.ScoreUnit = SmxString(source, "ScoreUnit"); target.ScoreDirection = SmxString(source, "ScoreDirection");
            target.DerivedMetricsAvailable = SmxBool(source, "DerivedMetricsAvailable", false); target.ChampionshipLevel = SmxString(source, "ChampionshipLevel");
            target.Date = SmxString(source, "Date"); target.StartTime = SmxString(source, "StartTime"); target.EndTime = SmxString(source, "EndTime");
            target.DisciplineId = SmxString(source, "DisciplineId"); target.DisciplineCode = SmxString(source, "DisciplineCode"); target.DisciplineName = SmxString(source, "DisciplineName");
            target.Federation = SmxString(source, "Federation"); target.WeaponType = SmxString(source, "WeaponType"); target.RuleVersion = SmxString(source, "RuleVersion");
            target.MembershipId = SmxString(source, "MembershipId"); target.OrganizationIdSnapshot = SmxString(source, "OrganizationIdSnapshot"); target.OrganizationNameSnapshot = SmxString(source, "OrganizationNameSnapshot"); target.MemberNumberSnapshot = SmxString(source, "MemberNumberSnapshot");
            target.ShotCount = SmxInt(source, "ShotCount"); target.Total = SmxDecimal(source, "Total"); target.MaxScore = SmxDecimal(source, "MaxScore"); target.Percent = SmxDecimal(source, "Percent"); target.AveragePerShot = SmxDecimal(source, "AveragePerShot");
            target.BestSeries = SmxDecimal(source, "BestSeries"); target.WorstSeries = SmxDecimal(source, "WorstSeries"); target.Distance = SmxString(source, "Distance"); target.Position = SmxString(source, "Position"); target.Caliber = SmxString(source, "Caliber"); target.TimeRule = SmxString(source, "TimeRule"); target.Note = SmxString(source, "Note");
            target.ReleaseLevel = SmxString(package, "ReleaseLevel"); target.SourceFile = sourceFile; target.ImportedAt = DateTime.Now;
            target.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), DateTime.Now);
            target.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), target.CreatedAt);
            target.Revision = Math.Max(1, SmxInt(source, "Revision")); target.SourceSystem = "M"; target.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv");
            target.WithdrawnAt = SmxString(source, "WithdrawnAt");
            target.ShotSeries = new List<MobileShotSeries>();
            SmxJsonNode values = source.Get("ShotValues");
            if (values != null && values.Kind == SmxJsonKind.Array)
            {
                int number = 1;
                foreach (SmxJsonNode item in values.ArrayItems)
                {
                    MobileShotSeries series = new MobileShotSeries { Number = number++ };
                    if (item != null && item.Kind == SmxJsonKind.Array) foreach (SmxJsonNode value in item.ArrayItems) series.Values.Add(value.AsDecimal());
                    target.ShotSeries.Add(series);
                }
            }
            W1101Exchange.Capture(target, source, package);
        }
    }
}
