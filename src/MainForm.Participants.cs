/*
 * Handles the participants of the currently open competition. It reads the entry form into a
 * ParticipantResult, checks that start numbers and names are unique, and then adds, replaces or
 * removes the record in current.Participants. Each of those changes is saved with
 * PersistCurrentSilently and followed by a rebuild of the participant and ranking grids. The
 * shared state is selectedParticipantId, the participant* fields filled by the details dialog, and
 * the w1805SelectionGuard and isLoadingControls flags. Editing an existing record depends on a
 * participant lock from W6100MultiUser, which is taken on selection or update and released when
 * the form is cleared or another row is taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing.Printing;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a fresh ParticipantResult from the input controls and the participant* fields
        /// without touching current. Invalid input ends in an Exception whose German message the
        /// callers show to the user. The Id is selectedParticipantId when one is set; otherwise it
        /// is a new GUID in "N" format, which is 32 hex digits with no hyphens.
        /// </summary>
        private ParticipantResult ReadParticipantFields()
        {
            // Only both names blank is rejected; a first name or a last name alone is accepted.
            if (string.IsNullOrWhiteSpace(txtLastName.Text) && string.IsNullOrWhiteSpace(txtFirstName.Text))
                throw new Exception("Bitte mindestens Vor- oder Nachname eingeben.");

            // An empty list means no series value was entered, and such a record is refused.
            var values = ReadSeriesValuesFromInputs();
            if (values.Count == 0)
                throw new Exception("Bitte mindestens einen Serienwert eingeben.");

            decimal calculatedTotal = values.Sum();
            bool useCorrectedTotal = chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked;
            decimal correctedTotal = useCorrectedTotal ? numCorrectedTotal.Value : calculatedTotal;
            string totalCorrectionReason = useCorrectedTotal ? (txtTotalCorrectionReason.Text ?? "").Trim() : "";
            // The maximum the form settings allow, for example 6 series × 10 shots × 10.9 per shot
            // = 654, floored at 0.
            decimal officialMaximum = Math.Max(0, numSeriesCount.Value * numShotsPerSeries.Value * numMaxPerShot.Value);
            // A positive snapshot stored on the competition takes precedence over the value
            // computed from the current form settings.
            decimal officialTotalLimit = current != null && current.OfficialMaximumResultSnapshot > 0 ? current.OfficialMaximumResultSnapshot : officialMaximum;
            // The raw sum is checked only when a snapshot exists. For example, with a snapshot of
            // 654 a sum of 655 throws, while without a snapshot the sum is not limited here.
            if (!useCorrectedTotal && current != null && current.OfficialMaximumResultSnapshot > 0 && calculatedTotal > officialTotalLimit)
                throw new Exception("Das berechnete Gesamtergebnis überschreitet den offiziellen Maximalwert " + officialTotalLimit.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + ". Bitte Wertung prüfen oder eine begründete Gesamtkorrektur verwenden.");
            if (useCorrectedTotal)
            {
                // A corrected total must lie in 0..limit and needs a non-blank reason. Both are
                // checked only when the correction box is ticked.
                if (correctedTotal < 0 || correctedTotal > officialTotalLimit)
                    throw new Exception("Die korrigierte Gesamtringzahl muss zwischen 0 und " + officialTotalLimit.ToString("0.##") + " liegen.");
                if (string.IsNullOrWhiteSpace(totalCorrectionReason))
                    throw new Exception("Bitte bei einer korrigierten Gesamtringzahl den Korrekturgrund angeben.");
            }

            // The stored version of the record being edited, if there is one. It is null for a new
            // entry, because AddParticipant clears selectedParticipantId before calling this
            // method.
            var existingParticipant = string.IsNullOrWhiteSpace(selectedParticipantId) || current == null
                ? null
                : current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);
            DateTime totalCorrectedAt = DateTime.MinValue;
            if (useCorrectedTotal)
            {
                // The original correction timestamp is kept only if the corrected total, the
                // calculated total at correction time and the trimmed reason are all unchanged and
                // a timestamp was stored. Editing a series value alone, for example so the sum
                // goes from 582 to 583, counts as a change and stamps DateTime.Now.
                bool unchangedCorrection = existingParticipant != null && existingParticipant.HasTotalCorrection
                    && existingParticipant.CorrectedTotal == correctedTotal
                    && existingParticipant.CalculatedTotalAtCorrection == calculatedTotal
                    && string.Equals((existingParticipant.TotalCorrectionReason ?? "").Trim(), totalCorrectionReason, StringComparison.Ordinal)
                    && existingParticipant.TotalCorrectedAt != DateTime.MinValue;
                totalCorrectedAt = unchangedCorrection ? existingParticipant.TotalCorrectedAt : DateTime.Now;
            }

            // Without a correction, CorrectedTotal simply equals the calculated sum and
            // CalculatedTotalAtCorrection is 0. A blank value class falls back to "Offene
            // Wertung".
            var result = new ParticipantResult
            {
                Id = selectedParticipantId ?? Guid.NewGuid().ToString("N"),
                StartNumber = txtStartNumber.Text.Trim(),
                FirstName = txtFirstName.Text.Trim(),
                LastName = txtLastName.Text.Trim(),
                Club = cmbParticipantClub.Text.Trim(),
                BirthDate = participantBirthDate,
                Gender = participantGender,
                ValueClass = string.IsNullOrWhiteSpace(participantValueClass) ? "Offene Wertung" : participantValueClass,
                Execution = participantExecution,
                Sight = participantSight,
                Team = participantTeam,
                SeriesValues = values,
                HasTotalCorrection = useCorrectedTotal,
                CorrectedTotal = correctedTotal,
                CalculatedTotalAtCorrection = useCorrectedTotal ? calculatedTotal : 0m,
                TotalCorrectionReason = totalCorrectionReason,
                TotalCorrectedAt = totalCorrectedAt,
                TieDistanceMm = numTieDistance.Value,
                TieDistanceEntered = chkTieDistanceEntered.Checked,
                ManualPriority = (int)numManualPriority.Value,
                Note = txtParticipantNote.Text.Trim()
            };
            // Club data is snapshotted by name lookup. If the club is unknown, the organization Id
            // is empty and the federation falls back to the competition's federation.
            var selectedClub = W3DataTools.FindByName(data, result.Club);
            result.OrganizationIdSnapshot = selectedClub == null ? "" : selectedClub.Id;
            result.OrganizationNameSnapshot = result.Club;
            result.FederationSnapshot = selectedClub != null ? selectedClub.Federation : (current == null ? "" : current.Federation);
            // A member is linked by trimmed first and last name, compared case-insensitively,
            // taking the first match; the club plays no part in this match. MemberNumberSnapshot
            // is set only when a membership of that member matches the club by Id or by name.
            var linkedMember = data.Members.FirstOrDefault(x => x != null
                && string.Equals((x.FirstName ?? "").Trim(), result.FirstName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((x.LastName ?? "").Trim(), result.LastName, StringComparison.OrdinalIgnoreCase));
            if (linkedMember != null)
            {
                result.MemberId = linkedMember.Id;
                // OrderByDescending on IsPrimary puts primary memberships (true) first, so a
                // primary match wins over other matching memberships.
                var linkedMembership = data.Memberships.Where(x => x != null
                    && x.MemberId == linkedMember.Id
                    && (x.OrganizationId == result.OrganizationIdSnapshot || string.Equals(x.OrganizationName, result.OrganizationNameSnapshot, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(x => x.IsPrimary)
                    .FirstOrDefault();
                if (linkedMembership != null) result.MemberNumberSnapshot = linkedMembership.MemberNumber;
            }
            // Only edits of an existing record inherit CreatedAt and bump the Revision, computed
            // as max(1, old) + 1: a stored 0 or 1 becomes 2, and 5 becomes 6. New records keep the
            // type's defaults for these fields.
            if (existingParticipant != null)
            {
                result.CreatedAt = existingParticipant.CreatedAt == DateTime.MinValue ? DateTime.Now : existingParticipant.CreatedAt;
                result.Revision = Math.Max(1, existingParticipant.Revision) + 1;
            }
            result.ModifiedAt = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Modal dialog for the six extra participant attributes. Only the apply button writes them
        /// back into the participant* fields. They reach current later, when ReadParticipantFields
        /// runs during add, update or shutdown save.
        /// </summary>
        private void ShowParticipantDetails()
        {
            using (var form = new Form())
            {
                form.Text = W500Localization.ProgramText("Wertung, Ausführung und Mannschaft");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new System.Drawing.Size(940, 330);
                form.MinimumSize = new System.Drawing.Size(820, 300);

                // A 4×4 grid with two 180px label columns and two columns sharing the remaining
                // width. The first three rows hold the label/field pairs, and the last row takes
                // the rest of the height for the buttons. With FixedSize no cells beyond 4×4 can
                // be added.
                var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = new Padding(12), BackColor = System.Drawing.Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, Margin = new Padding(0) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                table.Padding = new Padding(12);

                var txtBirthDate = NewText();
                txtBirthDate.Text = participantBirthDate;

                // Editable combos accept free text; the preset items are only choices offered to
                // the user.
                var cmbGender = NewComboEditable();
                cmbGender.Items.AddRange(new object[] { "", "Herr", "Frau", "divers" });
                cmbGender.Text = participantGender;

                var cmbValueClass = NewComboEditable();
                cmbValueClass.Items.AddRange(new object[] { "Offene Wertung", "Damen", "Herren", "Junioren", "Senioren 1", "Senioren 2", "Senioren 3" });
                cmbValueClass.Text = participantValueClass;

                var cmbExecution = NewComboEditable();
                cmbExecution.Items.AddRange(new object[] { "", "Serienmäßig", "Modifiziert", "Offene Klasse" });
                cmbExecution.Text = participantExecution;

                var cmbSight = NewComboEditable();
                cmbSight.Items.AddRange(new object[] { "", "Offene Visierung", "Optische Visierung", "Diopter" });
                cmbSight.Text = participantSight;

                var txtTeam = NewText();
                txtTeam.Text = participantTeam;

                AddCompactPairRow(table, 0, "W-03.90.1", "Geburtsdatum", txtBirthDate, "W-03.90.2", "Geschlecht", cmbGender);
                AddCompactPairRow(table, 1, "W-03.90.3", "Wertungsklasse", cmbValueClass, "W-03.90.6", "Mannschaft", txtTeam);
                AddCompactPairRow(table, 2, "W-03.90.4", "Ausführung", cmbExecution, "W-03.90.5", "Visierung", cmbSight);

                // With right-to-left flow the first control added, apply, sits at the far right
                // and cancel to its left.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var cancel = MakeButton("W-03.90.81 Abbrechen", delegate { form.DialogResult = DialogResult.Cancel; }, false);
                var apply = MakeButton("W-03.90.80 Übernehmen", delegate
                {
                    participantBirthDate = txtBirthDate.Text.Trim();
                    // Combo values are passed through W500Localization.Canonical before they are
                    // stored, whereas birth date and team are stored only trimmed.
                    participantGender = W500Localization.Canonical(cmbGender.Text.Trim());
                    participantValueClass = string.IsNullOrWhiteSpace(cmbValueClass.Text) ? "Offene Wertung" : W500Localization.Canonical(cmbValueClass.Text.Trim());
                    participantExecution = W500Localization.Canonical(cmbExecution.Text.Trim());
                    participantSight = W500Localization.Canonical(cmbSight.Text.Trim());
                    participantTeam = txtTeam.Text.Trim();
                    // The dialog marks the form as unsaved even if no value changed, because it
                    // does not compare the old and new values.
                    hasUnsavedChanges = true;
                    UpdateStatus("Ungespeicherte Teilnehmerangaben");
                    form.DialogResult = DialogResult.OK;
                }, true);
                actions.Controls.Add(apply);
                actions.Controls.Add(cancel);
                table.Controls.Add(actions, 0, 3);
                table.SetColumnSpan(actions, 4);

                form.Controls.Add(table);

                // Cancel or closing the window leaves every participant* field as it was. The
                // using block disposes the dialog once it returns.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Rejects a candidate that clashes with another participant of the current competition.
        /// Records with the same Id are skipped, so an update never collides with its own stored
        /// version.
        /// </summary>
        private void ValidateParticipantUniqueness(ParticipantResult candidate)
        {
            if (candidate == null || current == null)
                return;

            var start = (candidate.StartNumber ?? "").Trim();
            // A blank start number skips this check, so any number of participants may have none.
            // Numbers are compared trimmed and case-insensitively, so "a1" clashes with "A1".
            if (start.Length > 0)
            {
                bool duplicateStart = current.Participants.Any(x => x.Id != candidate.Id && string.Equals((x.StartNumber ?? "").Trim(), start, StringComparison.OrdinalIgnoreCase));
                if (duplicateStart)
                    throw new Exception("Die Startnummer " + start + " ist in diesem Wettkampf bereits vergeben.");
            }

            var first = (candidate.FirstName ?? "").Trim();
            var last = (candidate.LastName ?? "").Trim();
            var club = (candidate.Club ?? "").Trim();
            // A clash needs first name, last name and club to all match. The same person in two
            // different clubs therefore passes.
            if (first.Length > 0 || last.Length > 0)
            {
                bool duplicateMember = current.Participants.Any(x => x.Id != candidate.Id && string.Equals((x.FirstName ?? "").Trim(), first, StringComparison.OrdinalIgnoreCase) && string.Equals((x.LastName ?? "").Trim(), last, StringComparison.OrdinalIgnoreCase) && string.Equals((x.Club ?? "").Trim(), club, StringComparison.OrdinalIgnoreCase));
                if (duplicateMember)
                    throw new Exception("Dieser Schütze ist für den Wettkampf bereits eingetragen.");
            }
        }

        /// <summary>
        /// Sort key for start numbers. Values that parse as integers sort numerically ahead of all
        /// others, which get int.MaxValue and are then ordered by their text. For example, "10",
        /// "2" and "A1" give (10,""), (2,"") and (MaxValue,"A1"), which yields 2, 10, A1 instead of
        /// the string order 10, 2, A1.
        /// </summary>
        private static Tuple<int, string> NaturalStartNumberKey(string value)
        {
            var text = (value ?? "").Trim();
            int number;
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)
                ? Tuple.Create(number, "")
                : Tuple.Create(int.MaxValue, text);
        }

        /// <summary>
        /// Creates a new participant from the form. This is refused in read-only mode and on a
        /// client workstation. Any validation or save error is shown as a warning, and the form
        /// keeps its input.
        /// </summary>
        private void AddParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Teilnehmer können ausschließlich am Server-Arbeitsplatz neu angelegt werden. Dieser Ergebnis-Arbeitsplatz darf vorhandene Schützen bearbeiten.", "Neuanlage am Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // current is updated from the controls first, so the reading, checks and save
                // below all work from the form's current state.
                ReadControlsToCurrent();
                // Clearing the selection before reading makes ReadParticipantFields generate a new
                // Id; it is restored afterwards so ClearParticipantFields releases its lock.
                string previousParticipantId = selectedParticipantId;
                selectedParticipantId = null;
                var participant = ReadParticipantFields();
                selectedParticipantId = previousParticipantId;
                ValidateParticipantUniqueness(participant);
                // The record is appended to the end of the list; display order comes only from the
                // sort in RefreshParticipantViews.
                current.Participants.Add(participant);
                AddClub(participant.Club);
                PersistCurrentSilently();
                // The guard keeps the rebuild's first-row selection from loading a row or asking
                // about the entry just saved.
                try { w1805SelectionGuard = true; RefreshParticipantViews(); } finally { w1805SelectionGuard = false; }
                // Clearing runs after the rebuild. It empties the inputs and releases the lock of
                // the participant that was selected before the add.
                ClearParticipantFields();
                W1805MarkParticipantDraftClean();
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces the selected participant with the form's values. The lock is acquired, or
        /// confirmed if already held, before reading, and a refused lock ends as a warning showing
        /// the lock message.
        /// </summary>
        private void UpdateParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (string.IsNullOrWhiteSpace(selectedParticipantId))
            {
                W500Localization.ShowMessage("Bitte zuerst einen Teilnehmer in der Tabelle auswählen.");
                return;
            }

            try
            {
                if (current == null) throw new InvalidOperationException("Es ist kein aktiver Wettkampf geöffnet.");
                ReadControlsToCurrent();
                string lockMessage;
                if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, selectedParticipantId, out lockMessage)) throw new InvalidOperationException(lockMessage);
                var participant = ReadParticipantFields();
                ValidateParticipantUniqueness(participant);
                // If the Id is no longer in the list, nothing is replaced, but the club list, save
                // and refresh still run.
                int index = current.Participants.FindIndex(x => x.Id == selectedParticipantId);
                if (index >= 0)
                    current.Participants[index] = participant;
                AddClub(participant.Club);
                PersistCurrentSilently();
                // Under the guard the rebuild's first-row selection neither asks about the entry
                // just saved nor loads that row; the row selected before (else the saved
                // participant's) is selected again.
                string shownId = gridParticipants.SelectedRows.Count == 0 ? selectedParticipantId : Convert.ToString(gridParticipants.SelectedRows[0].Cells["Id"].Value);
                try
                {
                    w1805SelectionGuard = true;
                    RefreshParticipantViews();
                    foreach (DataGridViewRow row in gridParticipants.Rows)
                        row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), shownId, StringComparison.Ordinal);
                }
                finally
                {
                    w1805SelectionGuard = false;
                }
                // The fields are not cleared here, so the saved participant stays loaded and keeps
                // its lock for further edits.
                W1805MarkParticipantDraftClean();
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the selected participant after a confirmation dialog. This is allowed only on
        /// the server workstation and outside read-only mode.
        /// </summary>
        private void DeleteParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Teilnehmer können ausschließlich am Server-Arbeitsplatz gelöscht werden. Dieser Ergebnis-Arbeitsplatz darf vorhandene Schützen bearbeiten.", "Löschen am Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!string.IsNullOrWhiteSpace(selectedParticipantId))
            {
                var participant = current.Participants.FirstOrDefault(x => x.Id == selectedParticipantId);
                if (participant != null && W343DeletionSafety.Confirm(this, "Teilnehmer und Ergebnis endgültig löschen", "Teilnehmer: " + participant.FullName, "Abhängige Ergebnisdatensätze: 1"))
                {
                    current.Participants.Remove(participant);
                    selectedParticipantId = null;
                    PersistCurrentSilently();
                    try { w1805SelectionGuard = true; RefreshParticipantViews(); } finally { w1805SelectionGuard = false; }
                    ClearParticipantFields();
                }
            }
        }

        /// <summary>
        /// Normal save: the status is derived from completeness rather than forced to draft.
        /// </summary>
        private void PersistCurrentSilently()
        {
            PersistCurrentSilently(false);
        }

        /// <summary>
        /// Saves current into data without asking the user; in read-only mode it returns without
        /// saving. Each call sets the status to either "Entwurf" or "In Bearbeitung", replacing
        /// whatever status was there. It also raises the revision using the same max(1, old) + 1
        /// rule, then updates or appends the competition in data.Competitions by Id.
        /// </summary>
        private void PersistCurrentSilently(bool forceDraft)
        {
            if (readOnlyMode) return;
            if (current == null) throw new InvalidOperationException("Kein aktueller Wettkampf zum Speichern vorhanden.");
            ReadControlsToCurrent();
            current.Status = forceDraft || !IsCompetitionComplete(current) ? "Entwurf" : "In Bearbeitung";
            current.ModifiedAt = DateTime.Now;
            current.Revision = Math.Max(1, current.Revision) + 1;
            int index = data.Competitions.FindIndex(x => x.Id == current.Id);
            if (index >= 0)
                data.Competitions[index] = current;
            else
                data.Competitions.Add(current);
            // If SaveData throws, hasUnsavedChanges stays as it was and the exception reaches the
            // caller.
            SaveData();
            hasUnsavedChanges = false;
        }

        /// <summary>
        /// Saves pending form input when the dashboard closes. Unlike add and update, it throws
        /// instead of showing a message, so the caller can keep the program open. The save is
        /// always forced to draft status, and the in-memory list is rolled back if saving fails.
        /// </summary>
        private void PersistParticipantDraftForDashboardShutdown()
        {
            if (!W1805HasParticipantDraft()) return;
            if (current == null)
                throw new InvalidOperationException("Es ist kein aktiver Wettkampf für die offenen W-03-Eingaben vorhanden.");
            // While controls are being loaded, the form may hold a mix of old and new values, so
            // nothing is read.
            if (isLoadingControls)
                throw new InvalidOperationException("Die Eingabemaske wird noch geladen. W bleibt geöffnet; bitte das Beenden danach erneut ausführen.");

            ReadControlsToCurrent();
            if (string.IsNullOrWhiteSpace(selectedParticipantId))
            {
                if (W6100MultiUser.ClientModeSelected)
                    throw new InvalidOperationException("Teilnehmer können ausschließlich am Server-Arbeitsplatz neu angelegt werden. Die offenen W-03-Eingaben wurden nicht verworfen.");

                var added = ReadParticipantFields();
                ValidateParticipantUniqueness(added);
                current.Participants.Add(added);
                try
                {
                    AddClub(added.Club);
                    PersistCurrentSilently(true);
                }
                catch
                {
                    // Removal is by reference, so only the object inserted above is taken out,
                    // even if another entry has equal values.
                    if (current != null && current.Participants != null)
                    {
                        var rollback = current.Participants.FirstOrDefault(x => ReferenceEquals(x, added));
                        if (rollback != null) current.Participants.Remove(rollback);
                    }
                    throw;
                }
                // The new record becomes the selected one, so the form now represents stored data;
                // unlike AddParticipant, the fields are not cleared.
                selectedParticipantId = added.Id;
                W1805MarkParticipantDraftClean();
                // Refresh errors are ignored because the data has already been saved at this
                // point.
                try { RefreshParticipantViews(); } catch { }
            }
            else
            {
                // The Id is copied once so the lock, the lookup and the error paths all use the
                // same value.
                string participantId = selectedParticipantId;
                string lockMessage;
                if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, participantId, out lockMessage))
                    throw new InvalidOperationException(lockMessage);

                var replacement = ReadParticipantFields();
                ValidateParticipantUniqueness(replacement);
                int index = current.Participants.FindIndex(x => x != null && x.Id == participantId);
                // Unlike UpdateParticipant, a missing record is an error here, so no entered data
                // is silently dropped.
                if (index < 0)
                    throw new InvalidOperationException("Der bearbeitete Teilnehmer wurde im aktuellen Wettkampf nicht mehr gefunden.");

                var previous = current.Participants[index];
                current.Participants[index] = replacement;
                try
                {
                    AddClub(replacement.Club);
                    PersistCurrentSilently(true);
                }
                catch
                {
                    if (current != null && current.Participants != null)
                    {
                        int rollback = current.Participants.FindIndex(x => ReferenceEquals(x, replacement));
                        // Restores the previous object in the slot the replacement took, undoing
                        // the change in memory after a failed save.
                        if (rollback >= 0) current.Participants[rollback] = previous;
                    }
                    throw;
                }
                W1805MarkParticipantDraftClean();
                try { RefreshParticipantViews(); } catch { }
            }
        }

        /// <summary>
        /// A competition counts as complete only with a name, a host club, a real director, a
        /// complete scoring setup and, when multiple clubs are enabled, the right number of guest
        /// clubs.
        /// </summary>
        private bool IsCompetitionComplete(CompetitionRecord competition)
        {
            if (competition == null) return false;
            if (string.IsNullOrWhiteSpace(competition.Name) || string.IsNullOrWhiteSpace(competition.HostClub)) return false;
            if (string.IsNullOrWhiteSpace(competition.Director) || IsDirectorPlaceholder(competition.Director)) return false;
            if (!HasCompleteScoringConfiguration(competition)) return false;
            // The number of non-blank guest clubs must equal the setting exactly. With the setting
            // at 2, {"A", "", "B"} passes, while {"A"} or a null list makes the competition
            // incomplete.
            if (data != null && data.Settings != null && data.Settings.EnableMultipleClubs && (competition.GuestClubs == null || competition.GuestClubs.Count(x => !string.IsNullOrWhiteSpace(x)) != data.Settings.AdditionalGuestClubCount)) return false;
            return true;
        }

        /// <summary>
        /// Matches the text "Bitte eingeben" after trimming and canonical localization, ignoring
        /// case.
        /// </summary>
        private static bool IsDirectorPlaceholder(string value)
        {
            return string.Equals(W500Localization.Canonical((value ?? string.Empty).Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets the entry form to a new-participant state and releases the lock of the
        /// participant that was loaded. The Ids are captured first because selectedParticipantId is
        /// cleared inside the reset.
        /// </summary>
        private void ClearParticipantFields()
        {
            var releasedParticipantId = selectedParticipantId;
            var releasedCompetitionId = current == null ? "" : current.Id;
            bool wasLoading = isLoadingControls;
            // isLoadingControls is raised while controls are reset. It is then restored to its
            // earlier value, not to false, so a call made during a load leaves that load's state
            // intact.
            isLoadingControls = true;
            try
            {
                selectedParticipantId = null;
                txtStartNumber.Text = "";
                txtFirstName.Text = "";
                txtLastName.Text = "";
                // A new entry defaults to the competition's host club.
                cmbParticipantClub.Text = current == null ? "" : current.HostClub;
                ClearSeriesValueInputs();
                chkUseCorrectedTotal.Checked = false;
                numCorrectedTotal.Value = 0;
                txtTotalCorrectionReason.Text = "";
                // These run after the correction box is unticked and the series inputs are
                // cleared, so the correction controls and the total match the emptied form.
                UpdateTotalCorrectionUi();
                UpdateTotalDisplay();
                numTieDistance.Value = 0;
                chkTieDistanceEntered.Checked = false;
                numManualPriority.Value = 0;
                txtParticipantNote.Text = "";
                participantBirthDate = "";
                participantGender = "";
                participantValueClass = "Offene Wertung";
                participantExecution = "";
                participantSight = "";
                participantTeam = "";
                if (gridParticipants != null) gridParticipants.ClearSelection();
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
            // The lock is released only after the form is reset, and only if a participant had
            // been loaded.
            if (!string.IsNullOrWhiteSpace(releasedParticipantId))
                W6100MultiUser.ReleaseParticipantLock(releasedCompetitionId, releasedParticipantId);
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Loads the participant of the newly selected grid row. Rebuilds under the guard, an empty
        /// selection, and re-selecting the already loaded Id are all ignored.
        /// </summary>
        private void ParticipantSelectionChanged(object sender, EventArgs e)
        {
            if (w1805SelectionGuard || gridParticipants.SelectedRows.Count == 0) return;
            var id = Convert.ToString(gridParticipants.SelectedRows[0].Cells["Id"].Value);
            if (string.Equals(id, selectedParticipantId, StringComparison.Ordinal)) return;
            // If the user keeps the unsaved draft, the previously loaded row is selected again
            // under the guard. When nothing was loaded, the new selection stays but nothing is
            // loaded.
            if (!W1805ConfirmParticipantDraft("anderen Teilnehmer auswählen"))
            {
                try
                {
                    w1805SelectionGuard = true;
                    if (!string.IsNullOrWhiteSpace(selectedParticipantId))
                    {
                        foreach (DataGridViewRow row in gridParticipants.Rows)
                            row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), selectedParticipantId, StringComparison.Ordinal);
                    }
                    return;
                }
                finally
                {
                    w1805SelectionGuard = false;
                }
            }
            var result = current.Participants.FirstOrDefault(x => x.Id == id);
            if (result == null) return;
            string lockMessage;
            // The lock is taken before loading. If it is refused, the selection returns to the
            // loaded participant, or to no row at all, and the form stays unchanged.
            if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, id, out lockMessage))
            {
                W500Localization.ShowMessage(lockMessage, "Datensatz ist in Bearbeitung", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try
                {
                    w1805SelectionGuard = true;
                    gridParticipants.ClearSelection();
                    if (!string.IsNullOrWhiteSpace(selectedParticipantId))
                    {
                        foreach (DataGridViewRow row in gridParticipants.Rows)
                            row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), selectedParticipantId, StringComparison.Ordinal);
                    }
                    return;
                }
                finally
                {
                    w1805SelectionGuard = false;
                }
            }
            // The old lock is released only after the new one was acquired, so a refused lock
            // leaves the user holding the record they were editing.
            var previousLockId = selectedParticipantId;
            if (!string.IsNullOrWhiteSpace(previousLockId) && !string.Equals(previousLockId, id, StringComparison.Ordinal)) W6100MultiUser.ReleaseParticipantLock(current.Id, previousLockId);
            W1805LoadParticipantToFields(result);
        }

        /// <summary>
        /// Rebuilds the participant grid, the ranking grid and the summary line from current. Row
        /// values are added by position, so their order must match the grid's column order; the Id
        /// in the last position is read back by the column name "Id".
        /// </summary>
        private void RefreshParticipantViews()
        {
            if (gridParticipants == null || current == null) return;
            gridParticipants.Rows.Clear();
            // Rows are ordered by numeric start numbers, then text start numbers, then last name.
            // The tie-distance cell stays blank unless a distance was marked as entered.
            foreach (var p in current.Participants.OrderBy(x => NaturalStartNumberKey(x.StartNumber).Item1).ThenBy(x => NaturalStartNumberKey(x.StartNumber).Item2, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.LastName, StringComparer.CurrentCultureIgnoreCase))
            {
                gridParticipants.Rows.Add(
                    p.StartNumber,
                    p.FullName,
                    p.Club,
                    GetEffectiveRankingClass(p),
                    string.Join(" | ", p.SeriesValues.Select(x => x.ToString("0.##")).ToArray()),
                    p.TotalDisplay,
                    p.TieDistanceEntered ? p.TieDistanceMm.ToString("0.00") : "",
                    p.Id);
            }

            var ranking = BuildRanking();
            gridRanking.Rows.Clear();
            foreach (var row in ranking)
            {
                gridRanking.Rows.Add(
                    row.Place,
                    row.Name,
                    row.Club,
                    row.ValueClass,
                    row.Total.ToString("0.##"),
                    row.Decision);
            }

            // Classes are counted among the ranked rows, not among all participants, and
            // case-insensitively.
            int distinctClasses = ranking.Select(x => x.ValueClass).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Only "Abgeschlossen" and "Geprüft" give their own heading; every other status is
            // shown as a preliminary ranking.
            var rankingState = string.Equals(current.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase)
                ? "Abgeschlossene Rangliste"
                : string.Equals(current.Status, "Geprüft", StringComparison.OrdinalIgnoreCase)
                    ? "Geprüfte Rangliste"
                    : "Vorläufige Rangliste";
            lblSummary.Text = string.Format(
                W500Localization.ProgramText("{0} · {1} Teilnehmer · {2} Wertungsklasse(n) · bestes Ergebnis: {3}"),
                W500Localization.ProgramText(rankingState),
                current.Participants.Count,
                distinctClasses,
                ranking.Count == 0 ? "–" : ranking.Max(x => x.Total).ToString("0.##"));
        }

        /// <summary>
        /// This method and the two below delegate directly to W1130Ranking for the current
        /// competition.
        /// </summary>
        private List<RankedRow> BuildRanking()
        {
            return W1130Ranking.Build(current, data);
        }

        private bool HasSameRank(ParticipantResult a, ParticipantResult b)
        {
            return W1130Ranking.HasSameRank(a, b);
        }

        private string BuildTieDecision(List<ParticipantResult> ordered, ParticipantResult p)
        {
            return W1130Ranking.BuildTieDecision(ordered, p);
        }

        /// <summary>
        /// Prints the ranking in landscape format. It requires at least one participant and pulls
        /// control values into current only when not read-only.
        /// </summary>
        private void PrintRanking()
        {
            if (current == null || current.Participants.Count == 0)
            {
                W500Localization.ShowMessage("Keine Ergebnisse zum Drucken vorhanden.");
                return;
            }

            if (!readOnlyMode)
            {
                ReadControlsToCurrent();
            }

            // printRows holds the ranking computed at this moment for the print run, so later
            // edits do not change what is printed.
            printRows = BuildRanking();
            printDocument.DefaultPageSettings.Landscape = true;
            PrintWithConfiguredPrinter(printDocument, this);
        }

        /// <summary>
        /// The print dialog is shown unless Settings.PrintMode is "Direct" (case-insensitive);
        /// missing settings also lead to the dialog. Cancelling returns false without printing.
        /// Page-range choices are disabled, so the whole document is printed.
        /// </summary>
        private bool PrintWithConfiguredPrinter(PrintDocument document, IWin32Window owner)
        {
            if (document == null) return false;
            if (data == null || data.Settings == null || !string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase))
            {
                using (var dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowCurrentPage = false, AllowSelection = false, AllowSomePages = false })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                }
            }
            document.Print();
            return true;
        }
    }
}
