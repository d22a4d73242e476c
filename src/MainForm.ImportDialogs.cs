/*
 * Imports a filled-in Excel participant registration workbook into the application data. The
 * workbook's member rows and start rows are read and validated, and a preview is shown. After the
 * user confirms, members are matched or created and start registrations are added, and the result
 * is saved. A data fingerprint and load generation are captured before any user interaction and
 * checked again just before changes begin. If either differs, the import aborts instead of
 * overwriting concurrent edits. Changes made before a successful save are rolled back from a
 * cloned snapshot, and small helpers do the row lookup, value merging and date and discipline
 * normalisation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using System.Text.RegularExpressions;
namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs the whole import in one pass: guards, file choice, validation, preview,
        /// confirmation, recheck of concurrent changes, mutation, save, and report. Every exception
        /// thrown inside the outer try, including the change-detection exceptions, ends in the
        /// single error message at the bottom.
        /// </summary>
        private void ImportExcelRegistration()
        {

            // Read-only mode stops before the file dialog opens, so nothing can be read or
            // changed.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // Client sessions and blocked writes also stop here; when writes are blocked, the
            // stored load-failure text is shown instead of the generic message.
            if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient || dataWriteBlocked) { W500Localization.ShowMessage(dataWriteBlocked ? dataLoadFailure : W2500Text.T("W1"), W2510FormatsText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Ausgefüllte Excel-Teilnehmermeldung auswählen");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                // The last import folder is offered only when it is set and still exists, which
                // avoids a dialog error on a deleted folder; the folder is stored again after a
                // successful import.
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && System.IO.Directory.Exists(data.Settings.TemplateFolder))
                {
                    dialog.InitialDirectory = data.Settings.TemplateFolder;
                }
                // Cancelling the file dialog leaves the data untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Captured before the workbook is read and before any prompt, so everything
                    // the user does while dialogs are open counts as a possible concurrent change.
                    W2500Authority(true);
                    string imported_base=W2510FormatsCore.Fingerprint(data);
                    long imported_generation=w6100LoadedGeneration;
                    var import = XlsxLite.ReadRegistrationTemplate(dialog.FileName);
                    // The guest club can come from the workbook or from the user; an empty answer
                    // or a cancelled prompt both give an empty string and abort the import
                    // silently.
                    if (string.IsNullOrWhiteSpace(import.GuestClub))
                    {
                        import.GuestClub = PromptText("Gastverein", "Name des Gastvereins:", "");
                    }
                    if (string.IsNullOrWhiteSpace(import.GuestClub))
                    {
                        return;
                    }

                    var errors = new List<string>();
                    var warnings = new List<string>();
                    // Keys compare case-insensitively, so IDs such as "a7" and "A7" count as the
                    // same member and the second is reported as a duplicate.
                    var importedMembers = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

                    // Rows missing an ID or a name are reported and skipped; for a repeated ID the
                    // first row is kept and each later one adds an error.
                    foreach (var row in import.MemberRows)
                    {
                        var externalId = Value(row, "Melde-ID");
                        var firstName = Value(row, "Vorname");
                        var lastName = Value(row, "Nachname");
                        if (string.IsNullOrWhiteSpace(externalId) || string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
                        {
                            errors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID, Vorname oder Nachname fehlt."));
                            continue;
                        }

                        if (importedMembers.ContainsKey(externalId))
                        {
                            errors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID ") + externalId + W500Localization.ProgramText(" ist doppelt vorhanden."));
                            continue;
                        }

                        importedMembers[externalId] = row;
                    }

                    // Start rows are only validated here; a single row can produce both an error
                    // (unknown ID) and a warning (unknown discipline), but an unknown discipline
                    // alone never blocks the import.
                    foreach (var row in import.StartRows)
                    {
                        var externalId = Value(row, "Melde-ID");
                        var code = NormalizeDisciplineCode(Value(row, "Disziplin"));
                        if (string.IsNullOrWhiteSpace(externalId) || string.IsNullOrWhiteSpace(code))
                        {
                            errors.Add(W500Localization.ProgramText("Startblatt: Melde-ID oder Disziplin fehlt."));
                        }
                        else if (!importedMembers.ContainsKey(externalId))
                        {
                            errors.Add(W500Localization.ProgramText("Startblatt: Die Melde-ID ") + externalId + W500Localization.ProgramText(" ist im Blatt Schützen nicht vorhanden."));
                        }
                        if (!string.IsNullOrWhiteSpace(code) && !IsKnownDisciplineCode(code))
                        {
                            warnings.Add(W500Localization.ProgramText("Disziplin") + " " + code + W500Localization.ProgramText(" ist nicht im aktuellen Katalog hinterlegt und wird als freie Angabe übernommen."));
                        }
                    }

                    // The member count covers only valid, unique member rows, while the start
                    // count includes every start row, even invalid ones.
                    var preview = new System.Text.StringBuilder();
                    preview.AppendLine(W500Localization.ProgramText("Wettkampf: ") + import.CompetitionName);
                    preview.AppendLine(W500Localization.ProgramText("Datum: ") + import.CompetitionDate.ToString("dd.MM.yyyy"));
                    preview.AppendLine(W500Localization.ProgramText("Gastverein: ") + import.GuestClub);
                    preview.AppendLine(W500Localization.ProgramText("Schützen: ") + importedMembers.Count);
                    preview.AppendLine(W500Localization.ProgramText("Starts: ") + import.StartRows.Count);
                    preview.AppendLine();
                    if (errors.Count > 0)
                    {
                        preview.AppendLine(W500Localization.ProgramText("FEHLER – Import ist noch nicht möglich:"));
                        // Distinct merges identical messages, so ten rows with missing names give
                        // a single bullet.
                        foreach (var error in errors.Distinct()) { preview.AppendLine("• " + error); }
                    }
                    if (warnings.Count > 0)
                    {
                        preview.AppendLine();
                        preview.AppendLine(W500Localization.ProgramText("HINWEISE:"));
                        foreach (var warning in warnings.Distinct()) { preview.AppendLine("• " + warning); }
                    }
                    if (errors.Count == 0)
                    {
                        preview.AppendLine(W500Localization.ProgramText("Die Datei ist importbereit."));
                    }
                    ShowTextPreview(W500Localization.ProgramText("Importvorschau"), preview.ToString());
                    // The || short-circuits, so when there are errors no confirmation is asked and
                    // the method returns after the preview; otherwise only an explicit Yes
                    // continues.
                    if (errors.Count > 0 || W500Localization.ShowMessage(
                        string.Format(W500Localization.ProgramText("Sollen die {0} Schützen und {1} Starts jetzt eingelesen werden?"), importedMembers.Count, import.StartRows.Count),
                        "Import bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }

                    W2500Authority(true);
                    // Any difference in generation or fingerprint since the start means the data
                    // changed while dialogs were open; throwing here reaches the outer catch
                    // before anything has been modified.
                    if(w6100LoadedGeneration!=imported_generation || W2510FormatsCore.Fingerprint(data)!=imported_base){ throw new InvalidOperationException(W2510FormatsText.T("Changed")); }
                    var importSafetyBackup=CreateW1703ImportSafetyBackup();
                    // Checked again after the backup is created, so changes made while the backup
                    // was being written are also detected before mutation starts.
                    W2500Authority(true);
                    if(w6100LoadedGeneration!=imported_generation || W2510FormatsCore.Fingerprint(data)!=imported_base){ throw new InvalidOperationException(W2510FormatsText.T("Changed")); }
                    // Deep copy taken after the last check, used by the inner catch to undo
                    // partial changes if saving has not yet succeeded.
                    AppData import_rollback_snapshot=CloneW1800AppData(data);

                    int createdMembers = 0;
                    int updatedMembers = 0;
                    int createdStarts = 0;
                    int duplicateStarts = 0;
                    // Maps each workbook Melde-ID to the Id of the stored member it was merged
                    // into, so start rows can be attached to the right member.
                    var externalMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Becomes true only after the save succeeds; the inner catch uses it to decide
                    // between rollback and a warning.
                    bool data_mutated_for_excel_import=false;
                    try {
                    foreach (var item in importedMembers)
                    {
                        var row = item.Value;
                        // A new member is added to the list before FillMember runs, so the
                        // rollback snapshot is needed if any later step throws.
                        var existing = FindExistingMember(row, import.GuestClub);
                        if (existing == null)
                        {
                            existing = new MemberRecord();
                            data.Members.Add(existing);
                            createdMembers++;
                        }
                        else
                        {
                            updatedMembers++;
                        }

                        FillMember(existing, row, import.GuestClub, item.Key);
                        // Read after FillMember, so the stored Id is the one the record holds once
                        // it has been filled in.
                        externalMap[item.Key] = existing.Id;
                        AddClub(import.GuestClub);
                    }

                    // Any start row with an unmapped ID has already produced an error and blocked
                    // the import, so the skip at the next check only guards the lookup.
                    foreach (var row in import.StartRows)
                    {
                        var externalId = Value(row, "Melde-ID");
                        string memberId;
                        if (!externalMap.TryGetValue(externalId, out memberId))
                        {
                            continue;
                        }

                        var code = NormalizeDisciplineCode(Value(row, "Disziplin"));
                        var execution = W500Localization.Canonical(Value(row, "Ausführung"));
                        var sight = W500Localization.Canonical(Value(row, "Visierung"));
                        var team = Value(row, "Mannschaft");
                        // A start counts as a duplicate when member, competition name and day,
                        // normalised discipline, execution, sight and team all match
                        // case-insensitively, with null treated as empty. For example, stored "lg
                        // 10" and imported "LG10" both normalise to "LG10". Starts added earlier
                        // in this loop are also found, so repeated rows in the workbook are
                        // skipped.
                        var exists = data.StartRegistrations.Any(x => x.MemberId == memberId
                            && string.Equals(x.CompetitionName ?? "", import.CompetitionName ?? "", StringComparison.OrdinalIgnoreCase)
                            && x.CompetitionDate.Date == import.CompetitionDate.Date
                            && string.Equals(NormalizeDisciplineCode(x.DisciplineCode), code, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(x.Execution ?? "", execution ?? "", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(x.Sight ?? "", sight ?? "", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(x.Team ?? "", team ?? "", StringComparison.OrdinalIgnoreCase));
                        if (exists)
                        {
                            duplicateStarts++;
                            continue;
                        }

                        // The start is linked to the current competition only when the name and
                        // the calendar date both match; otherwise CompetitionId stays empty and
                        // only the name and date snapshots identify it.
                        data.StartRegistrations.Add(new StartRegistration
                        {
                            MemberId = memberId,
                            CompetitionId = current != null && string.Equals(current.Name, import.CompetitionName, StringComparison.OrdinalIgnoreCase) && current.Date.Date == import.CompetitionDate.Date ? current.Id : "",
                            CompetitionName = import.CompetitionName,
                            CompetitionDate = import.CompetitionDate,
                            GuestClub = import.GuestClub,
                            FederationSnapshot = W3DataTools.FindByName(data, import.GuestClub)==null ? "" : W3DataTools.FindByName(data, import.GuestClub).Federation,
                            OrganizationIdSnapshot = W3DataTools.FindByName(data, import.GuestClub)==null ? "" : W3DataTools.FindByName(data, import.GuestClub).Id,
                            OrganizationNameSnapshot = import.GuestClub,
                            MemberNumberSnapshot = data.Memberships.Where(m=>m!=null && m.MemberId==memberId && string.Equals(m.OrganizationName,import.GuestClub,StringComparison.OrdinalIgnoreCase)).Select(m=>m.MemberNumber).FirstOrDefault() ?? "",
                            DisciplineCode = code,
                            Execution = execution,
                            Sight = sight,
                            Team = team,
                            Note = Value(row, "Bemerkung"),
                            ImportedAt = DateTime.Now
                        });
                        createdStarts++;
                    }

                    // Stores the workbook's folder for the next file dialog; if the path has no
                    // directory part, the old setting is kept.
                    data.Settings.TemplateFolder = System.IO.Path.GetDirectoryName(dialog.FileName) ?? data.Settings.TemplateFolder;
                    // New records add members and starts together, for example 3 new members and
                    // 12 new starts give 15; skipped records count only duplicate starts.
                    data.ImportLogs.Add(new ImportLogRecord
                    {
                        SourceSystem = "Excel",
                        SourceFile = dialog.FileName,
                        ImportType = "Teilnehmermeldung",
                        NewRecords = createdMembers + createdStarts,
                        UpdatedRecords = updatedMembers,
                        SkippedRecords = duplicateStarts,
                        Details = "Gastverein: " + import.GuestClub + "; Wettkampf: " + import.CompetitionName + "; Sicherung: " + importSafetyBackup
                    });
                    UpdateW2007FromRegistrationImport(import);
                    NormalizeLoadedData(data);
                    // Saved against the generation captured at the start, so the save is tied to
                    // the data state that the checks above verified.
                    W6100MultiUser.SaveAuthoritativeData(data,imported_generation);
                    // From here on an exception no longer triggers rollback, because the data is
                    // already saved.
                    data_mutated_for_excel_import=true;
                    w6100LoadedGeneration=W6100MultiUser.KnownGeneration;
                    CreateAutomaticSnapshot();
                    // A tracking failure only updates the status line, so it does not turn a saved
                    // import into an error.
                    try{ W2500LocalState.Track(W2500Xml(data),W2500LocalState.LoadSettings()); }catch(Exception lx){UpdateStatus(W2510FormatsText.T("Done") + " | " + lx.Message);}

                    W500Localization.ShowMessage(
                        "Import abgeschlossen.\n\n" +
                        "Neue Schützen: " + createdMembers + "\n" +
                        "Vorhandene Schützen ergänzt/zugeordnet: " + updatedMembers + "\n" +
                        "Neue Starts: " + createdStarts + "\n" +
                        "Doppelte Starts übersprungen: " + duplicateStarts, "Teilnehmermeldung importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ShowMembersAndStarts();
                    }
                    catch(Exception mutation_ex)
                    {
                        // After a successful save the data is kept, and the message shows the
                        // backup reference together with the error.
                        if(data_mutated_for_excel_import)
                        {
                            W500Localization.ShowMessage(W2510FormatsText.T("Done")+"\n\n"+importSafetyBackup+"\n\n"+mutation_ex.Message, W2510FormatsText.T("Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            // Before the save, the snapshot is restored and any rollback error
                            // text is appended to the rethrown message, which the outer catch then
                            // displays.
                            var rollback_error=RecoverFailedDataMutation(import_rollback_snapshot,mutation_ex,"Excel-Import");
                            throw new InvalidOperationException(mutation_ex.Message+rollback_error, mutation_ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage("Die Meldedatei konnte nicht eingelesen werden.\n\n" + ex.Message, "Importfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
        }

        /// <summary>
        /// Merges one workbook row into a member through Prefer, so blank cells never erase stored
        /// values; ExternalId is the only field that is always overwritten.
        /// </summary>
        private void FillMember(MemberRecord member, Dictionary<string, string> row, string club, string externalId)
        {
            member.ExternalId = externalId;
            member.FirstName = Prefer(Value(row, "Vorname"), member.FirstName);
            member.LastName = Prefer(Value(row, "Nachname"), member.LastName);
            member.BirthDate = Prefer(NormalizeDateText(Value(row, "Geburtsdatum")), member.BirthDate);
            member.Gender = Prefer(W500Localization.Canonical(Value(row, "Geschlecht")), member.Gender);
            member.Club = Prefer(club, member.Club);
            member.MemberNumber = Prefer(Value(row, "Mitgliedsnummer"), member.MemberNumber);
            member.FederationNumber = Prefer(Value(row, "Verbandsnummer"), member.FederationNumber);
            member.StateFederationNumber = Prefer(Value(row, "Landesverbandsnummer"), member.StateFederationNumber);
            member.Email = Prefer(Value(row, "E-Mail"), member.Email);
            member.Phone = Prefer(Value(row, "Telefon"), member.Phone);
            // An empty Aktiv cell leaves the flag unchanged; otherwise, after Canonical, only
            // "Nein" (any case) or "0" gives inactive, and any other text such as "ja" or "x"
            // gives active.
            var active = Value(row, "Aktiv");
            if (!string.IsNullOrWhiteSpace(active))
            {
                var normalized = W500Localization.Canonical(active.Trim());
                member.Active = !normalized.Equals("Nein", StringComparison.OrdinalIgnoreCase) && normalized != "0";
            }
            member.Note = Prefer(Value(row, "Bemerkung"), member.Note);
            // Finds the club organization by name and creates it when it is missing and the name
            // is not blank. It assigns a user code only if the member has none, falling back to
            // the software organization id. It then finds a membership by organization id or club
            // name and creates one if none exists: this is primary only if it is the member's
            // first membership, with SortOrder count*10+10 (two existing give 30). If a membership
            // already exists, only its member number is updated. Revision becomes max(1,old)+1, so
            // both 0 and 1 become 2.
            var organization=W3DataTools.FindByName(data,member.Club); if(organization==null && !string.IsNullOrWhiteSpace(member.Club)){organization=new OrganizationRecord{OrganizationCode=W3DataTools.NextOrganizationCode(data),Name=member.Club,ShortName=member.Club,OrganizationType="Verein / lokale Organisation",Federation=""};data.Organizations.Add(organization);}if(string.IsNullOrWhiteSpace(member.UserCode)){member.UserCode=W3DataTools.NextUserCode(data,organization==null || string.IsNullOrWhiteSpace(organization.OrganizationCode)? W1703EditionConfig.SoftwareOrganizationId:organization.OrganizationCode);}var membership=data.Memberships.FirstOrDefault(x=>x!=null && x.MemberId==member.Id && (organization!=null && x.OrganizationId==organization.Id || string.Equals(x.OrganizationName,member.Club,StringComparison.OrdinalIgnoreCase)));if(membership==null && organization!=null){membership=new MembershipRecord{MemberId=member.Id,Federation=organization.Federation,OrganizationId=organization.Id,OrganizationName=organization.Name,MemberNumber=member.MemberNumber,IsPrimary=!data.Memberships.Any(x=>x!=null && x.MemberId==member.Id),SortOrder=data.Memberships.Count(x=>x!=null && x.MemberId==member.Id)*10+10};data.Memberships.Add(membership);}else if(membership!=null && !string.IsNullOrWhiteSpace(member.MemberNumber)){membership.MemberNumber=member.MemberNumber;}member.ModifiedAt=DateTime.Now;member.Revision=Math.Max(1,member.Revision)+1;
        }

        /// <summary>
        /// Tries the strongest key first and falls through when there is no match: first the
        /// federation number across all clubs, then the member number within the guest club, then
        /// first and last name within the club.
        /// </summary>
        private MemberRecord FindExistingMember(Dictionary<string, string> row, string club)
        {
            var federation = Value(row, "Verbandsnummer");
            var memberNo = Value(row, "Mitgliedsnummer");
            var first = Value(row, "Vorname");
            var last = Value(row, "Nachname");
            var birth = NormalizeDateText(Value(row, "Geburtsdatum"));

            if (!string.IsNullOrWhiteSpace(federation))
            {
                var member = data.Members.FirstOrDefault(x => string.Equals(x.FederationNumber, federation, StringComparison.OrdinalIgnoreCase));
                if (member != null)
                {
                    return member;
                }
            }
            // Member numbers are only unique within a club, which is why this match also requires
            // the guest club, unlike the federation number above.
            if (!string.IsNullOrWhiteSpace(memberNo))
            {
                var member = data.Members.FirstOrDefault(x => string.Equals(x.MemberNumber, memberNo, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Club, club, StringComparison.OrdinalIgnoreCase));
                if (member != null)
                {
                    return member;
                }
            }
            // A blank birth date in the row makes the birth date ignored, so any stored member
            // with the same name in the club matches; the first match in list order wins.
            return data.Members.FirstOrDefault(x => string.Equals(x.FirstName, first, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.LastName, last, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(birth) || string.Equals(x.BirthDate, birth, StringComparison.OrdinalIgnoreCase))
                && string.Equals(x.Club, club, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns "" for a null row, a missing column or a null cell, and trims everything else,
        /// so callers only need blank checks.
        /// </summary>
        private string Value(Dictionary<string, string> row, string key)
        {
            string value;
            if (row == null || !row.TryGetValue(key, out value))
            {
                return "";
            }
            return (value ?? "").Trim();
        }

        /// <summary>
        /// Whitespace-only new values keep the old one; a null old value becomes "", so merged
        /// fields never become null.
        /// </summary>
        private string Prefer(string newValue, string oldValue)
        {
            return string.IsNullOrWhiteSpace(newValue) ? (oldValue ?? "") : newValue.Trim();
        }

        private static bool TryParseStableDate(string value, out DateTime date)
        {
            // Exact parsing with the invariant culture, so the result does not depend on the
            // machine's regional date settings.
            return DateTime.TryParseExact((value ?? "").Trim(), StableImportedDateFormats, System.Globalization.CultureInfo.InvariantCulture,
                                          System.Globalization.DateTimeStyles.AllowWhiteSpaces, out date);
        }
        /// <summary>
        /// Produces dd.MM.yyyy when it can: first from the accepted text formats, then from an
        /// Excel serial number. Text that cannot be parsed is kept trimmed, so birth-date matching
        /// compares it literally.
        /// </summary>
        private string NormalizeDateText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            DateTime parsed;
            if (TryParseStableDate(value, out parsed)) return parsed.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double oa;
            // Only numbers strictly between 1 and 100000 are treated as serial dates; FromOADate
            // can still throw, so the catch falls through to the raw text.
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out oa) && oa > 1 && oa < 100000)
            {
                try { var d = DateTime.FromOADate(oa); return d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture); } catch { }
            }
            return value.Trim();
        }

        private string NormalizeDisciplineCode(string value)
        {
            // Upper-cases and removes all whitespace, so " lg 10 " and "LG10" compare as equal
            // everywhere.
            return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
        }

        /// <summary>
        /// Normalises both sides before comparing, checking the built-in catalogue first and then
        /// the custom disciplines, whose null entries are ignored.
        /// </summary>
        private bool IsKnownDisciplineCode(string code)
        {
            var normalized = NormalizeDisciplineCode(code);
            if (disciplines.Values.Any(x => NormalizeDisciplineCode(x.Code) == normalized))
            {
                return true;
            }
            return data.CustomDisciplines.Any(x => x != null && NormalizeDisciplineCode(x.Code) == normalized);
        }

        /// <summary>
        /// Simple modal text prompt; it returns the trimmed text on OK and "" on cancel or close,
        /// so callers cannot tell a cancel from an empty answer.
        /// </summary>
        private string PromptText(string title, string labelText, string initial)
        {
            using (var dialog = new Form())
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(560, 175);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                table.Controls.Add(new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                var box = NewText();
                box.Text = initial ?? "";
                table.Controls.Add(box, 0, 1);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var ok = MakeButton("Übernehmen", null, true);
                var cancel = MakeButton("Abbrechen", null, false);
                ok.Click += delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                table.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(table);
                // Enter triggers OK and Escape triggers Cancel through the accept and cancel
                // buttons.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                return W400ThemeManager.ShowDialogPrepared(dialog, this) == DialogResult.OK ? box.Text.Trim() : "";
            }
        }

        /// <summary>
        /// Shows read-only text in a resizable modal window and blocks until the user closes it.
        /// </summary>
        private void ShowTextPreview(string title, string text)
        {
            using (var dialog = new Form())
            {
                string translatedTitle=W500Localization.ProgramText(title);
                // When the full title has no translation, only the part before " - " is translated
                // and the rest is kept, so "Importvorschau - x" keeps its " - x" suffix. Because
                // suffixStart must be greater than 0, a title that starts with " - " is left as it
                // is.
                if(string.Equals(translatedTitle,title,StringComparison.Ordinal))
                {
                    int suffixStart=title!=null ? title.IndexOf(" - ",StringComparison.Ordinal):-1;
                    if(suffixStart>0)
                    {
                        string prefix=title.Substring(0,suffixStart);
                        string translatedPrefix=W500Localization.ProgramText(prefix);
                        if(!string.Equals(translatedPrefix,prefix,StringComparison.Ordinal))
                        {
                            translatedTitle=translatedPrefix+title.Substring(suffixStart);
                        }
                    }
                }
                dialog.Text = translatedTitle;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(780, 620);
                dialog.MinimumSize = new Size(620, 460);
                // The body text is also passed through translation before display.
                var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Font = new Font("Segoe UI", 10), BackColor = Color.White, Text = W500Localization.ProgramText(text) };
                dialog.Controls.Add(box);
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }
    }
}
