/*
 * Manages the competition record on the main form: starting a new one, loading it into the
 * controls, reading the controls back, saving with a read-back check, marking it completed and
 * deleting it. The methods share the form state `current`, `data`, `hasUnsavedChanges`,
 * `isLoadingControls`, `profileSnapshotRefreshRequested` and `selectedCompetitionIdForDelete`.
 * Save and complete must call `ReadControlsToCurrent` before they validate, then persist through
 * `SaveData`, and afterwards refresh the history list and the controls. The discipline profile
 * text is stored as a snapshot on the record and is rebuilt only when
 * `profileSnapshotRefreshRequested` is set. Guest clubs are kept as a list, with the older single
 * `GuestClub` field migrated into it on access, and language changes re-translate the visible
 * texts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Deletes the competition chosen in the history combo, or the one remembered in
        /// `selectedCompetitionIdForDelete` when the combo has no selection, after a confirmation
        /// dialog.
        /// </summary>
        private void DeleteSelectedCompetition()
        {
            // In read-only mode deletion is refused with the expiry notice, before any lookup or
            // prompt.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            CompetitionRecord selected = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            // Only the Id is taken from the combo item; the record itself is looked up again in
            // `data.Competitions`, so a stale combo object that is no longer stored counts as "not
            // found".
            string selectedId = selected == null ? selectedCompetitionIdForDelete : selected.Id;
            selected = data.Competitions.FirstOrDefault(x => x != null && x.Id == selectedId);
            if (selected == null)
            {
                // Clears the remembered Id so the delete UI no longer offers a target that does
                // not exist.
                selectedCompetitionIdForDelete = "";
                UpdateCompetitionDeleteUi();
                W500Localization.ShowMessage("Bitte zuerst unter 'Gespeichert' einen Wettkampf auswählen." , "Kein Wettkampf ausgewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The confirmation names how many participants will go with the record; a null
            // participant list is reported as 0.
            if (!W343DeletionSafety.Confirm(this, "Wettkampf endgültig löschen", selected.ToString(), "Abhängige Teilnehmer und Ergebnisse: " + (selected.Participants == null ? 0 : selected.Participants.Count)))
                return;

            // This is evaluated before removal so the code still knows whether the open
            // competition is the one being deleted.
            bool deletingCurrent = current != null && current.Id == selected.Id;
            // RemoveAll drops every entry with this Id, so duplicate records with the same Id all
            // disappear.
            data.Competitions.RemoveAll(x => x != null && x.Id == selected.Id);
            selectedCompetitionIdForDelete = "";
            // Persists the removal before the UI is rebuilt.
            SaveData();

            // When the open record was deleted, or none was open, a fresh competition is started
            // without the discard prompt, because there is nothing left to keep. The history is
            // refreshed with no selection.
            if (deletingCurrent || current == null)
            {
                NewCompetition(false);
                RefreshHistory("");
            }
            else
            {
                // Otherwise the open competition stays selected and is reloaded into the controls.
                RefreshHistory(current.Id);
                LoadCurrentToControls();
            }
            W500Localization.ShowMessage("Der ausgewählte Wettkampf wurde gelöscht.", "Wettkampf gelöscht", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The parameterless overload always asks before discarding drafts or unsaved changes.
        /// </summary>
        private void NewCompetition()
        {
            NewCompetition(true);
        }

        private void NewCompetition(bool confirmDiscard)
        {
            // Read-only mode returns silently here, unlike delete and save, which show the expiry
            // notice.
            if (readOnlyMode) { return; }
            // The participant draft is checked first. The unsaved-changes question is asked only
            // when dirty tracking is on and changes exist, and its default button is No, so
            // pressing Enter cancels.
            if ((confirmDiscard && !W1805ConfirmParticipantDraft("neuen Wettkampf beginnen")) || (confirmDiscard && dirtyTrackingEnabled && hasUnsavedChanges &&
                W500Localization.ShowMessage("Es gibt ungespeicherte Änderungen. Trotzdem einen neuen Wettkampf beginnen?", "Ungespeicherte Änderungen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes))
                return;

            current = new CompetitionRecord();
            current.Name = "Neuer Wettkampf";
            current.VenueMode = "Vereinsheim";
            current.HostClub = HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub;
            current.GuestClub = "";
            current.GuestClubs = new List<string>();
            // Blank guest-club slots are pre-created only when more than one additional club is
            // configured. For example, a count of 3 gives three "" entries; `GetCurrentGuestClubs`
            // filters out blanks, so these slots do not satisfy the save check.
            if (data.Settings.EnableMultipleClubs && data.Settings.AdditionalGuestClubCount > 1)
            {
                while (current.GuestClubs.Count < data.Settings.AdditionalGuestClubCount)
                    current.GuestClubs.Add("");
            }
            current.Location = "";
            // W-01.36/W-01.45: Wettkampfleitung beim neuen Wettkampf nicht vorbelegen.
            current.Director = DirectorEditable ? "Bitte eingeben" : FixedDirector;
            current.DisciplineCode = "K2";
            current.DisciplineName = "Zeitserien-Mehrdistanz";
            current.Distance = "10 m / 15 m";
            current.SeriesCount = 4;
            current.ShotsPerSeries = 5;
            current.MaxPerShot = 10;

            // When the catalog lacks the key "DSU|Kurzwaffe|K2", the fallback snapshot copies
            // whatever the profile summary box currently shows.
            if (disciplines.ContainsKey("DSU|Kurzwaffe|K2"))
                ApplyProfileSnapshot(disciplines["DSU|Kurzwaffe|K2"], "K2", "Zeitserien-Mehrdistanz");
            else
                ApplyProfileSnapshot(null, "K2", "Zeitserien-Mehrdistanz");

            // No participant is selected in a new competition. `LoadCurrentToControls` keeps this
            // object because its Id is not yet in `data`.
            selectedParticipantId = null;
            LoadCurrentToControls();
            // Filling the controls can raise change events, so the dirty flag is reset again
            // afterwards.
            hasUnsavedChanges = false;
            if (dirtyTrackingEnabled) UpdateStatus("Neuer Wettkampf - noch nicht gespeichert");
        }

        /// <summary>
        /// Pushes `current` into every control of the competition header while `isLoadingControls`
        /// is true. The flags are reset in `finally`, so an exception during filling does not leave
        /// them set.
        /// </summary>
        private void LoadCurrentToControls()
        {
            if (current == null) return;
            // If a stored record with the same Id exists, that instance replaces `current`. The UI
            // then always shows, and later edits, the object held in `data`.
            CompetitionRecord persistedCurrent=(data==null||data.Competitions==null)?null:data.Competitions.FirstOrDefault(x=>x!=null && x.Id==current.Id);
            if(persistedCurrent!=null) current=persistedCurrent;
            profileSnapshotRefreshRequested=false;
            isLoadingControls = true;
            try
            {
                cmbVenueMode.Text = string.IsNullOrWhiteSpace(current.VenueMode) ? "Vereinsheim" : current.VenueMode;
                txtCompetitionName.Text = current.Name;
                // An unset date (DateTime.MinValue) is shown as today.
                dtCompetition.Value = current.Date == DateTime.MinValue ? DateTime.Today : current.Date;
                cmbHostClub.Text = HostClubEditable ? current.HostClub : FixedHostClub;
                // Migrates the older single `GuestClub` value into the list. This changes the
                // stored record itself, not a copy.
                if (current.GuestClubs == null) current.GuestClubs = new List<string>();
                if (current.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(current.GuestClub))
                    current.GuestClubs.Add(current.GuestClub);
                cmbGuestClub.Text = current.GuestClubs.FirstOrDefault() ?? current.GuestClub;
                UpdateGuestClubModeUi();
                UpdateGuestClubSummary();
                txtLocation.Text = current.Location;
                // W-01.36/W-01.45: gespeicherte Automatenwerte wie "Verein" oder "Datum" nicht als echten Namen übernehmen.
                txtDirector.Text = DirectorEditable ? (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : (current.Director ?? "")) : FixedDirector;
                // EnsureComboItem runs before the text is set, so a stored value missing from the
                // item list can still be displayed.
                string loadedFederation=string.IsNullOrWhiteSpace(current.Federation)?"DSU":current.Federation;
                EnsureComboItem(cmbFederation, loadedFederation);
                cmbFederation.Text = loadedFederation;
                cmbType.Text = string.IsNullOrWhiteSpace(current.EventType) ? "Wettkampf" : current.EventType;
                cmbChampionship.Text = current.ChampionshipLevel;
                // The weapon-type choices are rebuilt before the weapon type is set. The distance
                // and discipline choices are rebuilt after it, and before the discipline and
                // distance texts are assigned.
                RefreshWeaponTypeChoices();
                string loadedWeaponType=string.IsNullOrWhiteSpace(current.WeaponType)?"Kurzwaffe":current.WeaponType;
                EnsureComboItem(cmbWeaponType,loadedWeaponType);
                cmbWeaponType.Text=loadedWeaponType;
                RefreshDistanceChoices();
                RefreshDisciplineChoices();
                cmbDiscipline.Text = string.IsNullOrWhiteSpace(current.DisciplineCode) ? current.DisciplineName : current.DisciplineCode + " – " + current.DisciplineName;
                cmbDistance.Text = current.Distance;
                // At the club home a long gun cannot use a 300 m range. A distance such as "300 m"
                // is replaced by the first configured home long-gun distance, or "50 m" when that
                // list is empty. This change reaches the record only through
                // `ReadControlsToCurrent`.
                if (string.Equals(W500Localization.Canonical(cmbVenueMode.Text), "Vereinsheim", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(W500Localization.Canonical(cmbWeaponType.Text), "Langwaffe", StringComparison.OrdinalIgnoreCase) &&
                    (cmbDistance.Text ?? "").Trim().StartsWith("300", StringComparison.OrdinalIgnoreCase)) cmbDistance.Text=(data.Settings.HomeLonggunDistances.FirstOrDefault() ?? "50 m");
                // NumericUpDown.Value throws when it is set outside Minimum..Maximum, so stored
                // values are clamped first. For example, 0 series with a minimum of 1 shows as 1.
                numSeriesCount.Value = Clamp(current.SeriesCount, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(current.ShotsPerSeries, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(current.MaxPerShot, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
                DisciplineProfile profile = GetSelectedProfile();
                // Für Wettkämpfe mit genau gespeichertem Profil ist das beim Speichern
                // gebildete Profil-Snapshot die einzige belastbare Referenz. Dadurch werden
                // nachträgliche Katalogänderungen oder das Zwischenformat „nicht angegeben“
                // nicht unnötig angezeigt. Für unvollständige/ältere Altbestände bleibt der
                // aktuell ausgewählte Katalogwert als Lesehilfe sichtbar.
                txtProfileSummary.Text = !string.IsNullOrWhiteSpace(current.ProfileSummary) ? W500Localization.ProfileSummaryText(current.ProfileSummary) : (profile == null ? "" : profile.BuildInfoText());
                RebuildSeriesValueInputs();
                UpdateChampionshipVisibility();
                RefreshParticipantViews();
                ClearParticipantFields();
                CheckStandAvailability();
                // Assigning control values may mark the form dirty; a freshly loaded record starts
                // clean.
                hasUnsavedChanges = false;
            }
            finally
            {
                isLoadingControls = false;
                profileSnapshotRefreshRequested=false;
            }
        }

        /// <summary>
        /// Handles a language change, which may arrive from a non-UI thread. Any exception during
        /// re-translation is swallowed, so a failed refresh never breaks the caller.
        /// </summary>
        private void HandleLanguageChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            Action apply = delegate
            {
                try
                {
                    // Feste Layoutpanels dienen nur als Container und besitzen keine eigene
                    // Transparenz. Eine rekursive Feldübersetzung ist daher ungefährlich.
                    W500Localization.Apply(this);
                    W5210ControlNumbering.Apply(this);
                    // Only a placeholder director text is re-translated; a real name typed by the
                    // user is left untouched.
                    if (txtDirector != null && IsDirectorPlaceholder(txtDirector.Text)) txtDirector.Text = W500Localization.ProgramText("Bitte eingeben");
                    RefreshLanguageDependentContent();
                    // Shows the last status message again so it appears in the new language.
                    UpdateStatus(currentStatusText);
                }
                catch { }
            };
            // From another thread the refresh is queued with BeginInvoke. If no usable handle
            // exists, the refresh is skipped rather than run on the wrong thread.
            if (this.InvokeRequired)
            {
                // BeginInvoke erfordert ein bereits erzeugtes, nicht abgebautes Fensterhandle.
                // Beim Bestätigen im Optionsdialog kann die Sprache noch während des letzten
                // DataBinding-/Layout-Laufs geändert werden; ein früher Aufruf würde dort
                // InvalidOperationException (Control 'MainForm' is invalid) auslösen.
                if (this.IsHandleCreated && !this.IsDisposed && !this.Disposing)
                {
                    try { this.BeginInvoke((Delegate)apply); }
                    catch (InvalidOperationException) { /* Fensterhandle wurde zwischenzeitlich abgebaut: kein Sprachrefresh notwendig */ }
                }
            }
            else apply();
        }

        /// <summary>
        /// Re-renders texts and control drawing that depend on the language without reloading the
        /// record.
        /// </summary>
        private void RefreshLanguageDependentContent()
        {
            // W-11.1.1: Profil-Text, Parallelstand, Badge-Wartezeit und Platzhalter müssen bei laufender MainForm-/CRUD-Instanz ebenfalls gemeinsam umschalten.
            if (txtProfileSummary != null)
            {
                DisciplineProfile selectedProfile=GetSelectedProfile();
                // Vor-Ort-Bearbeitung darf den zuvor verdichteten Katalogsnapshot nicht verwerfen,
                // bevor er durch ReadControlsToCurrent tatsächlich übernommen wurde.
                if(!profileSnapshotRefreshRequested && current!=null && !string.IsNullOrWhiteSpace(current.ProfileSummary)) txtProfileSummary.Text=W500Localization.ProfileSummaryText(current.ProfileSummary);
                else if(selectedProfile!=null) txtProfileSummary.Text=selectedProfile.BuildInfoText();
                else if(current!=null) txtProfileSummary.Text=W500Localization.ProfileSummaryText(current.ProfileSummary??"");
            }
            UpdateProfileDetailOverlay();
            CheckStandAvailability();
            // Refresh and Invalidate force the combos and grids to redraw their current content in
            // the new language.
            if (cmbVenueMode != null) cmbVenueMode.Refresh();
            if (cmbType != null) cmbType.Refresh();
            if (cmbChampionship != null) cmbChampionship.Refresh();
            if (cmbWeaponType != null) cmbWeaponType.Refresh();
            if (cmbFederation != null) cmbFederation.Refresh();
            if (cmbDiscipline != null) cmbDiscipline.Refresh();
            if (gridParticipants != null) gridParticipants.Invalidate();
            if (gridRanking != null) gridRanking.Invalidate();
        }

        /// <summary>
        /// Vollständige, verdichtete Normfassung des Disziplindetails. Der vorhandene Katalog bleibt unverändert.
        /// </summary>
        private static string BuildCanonicalProfileSummary(DisciplineProfile profile)
        {
            // With no profile the snapshot is an empty string.
            if (profile == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(profile.Federation + " " + profile.Code + " – " + profile.Name);
            if (!string.IsNullOrWhiteSpace(profile.WeaponType)) sb.AppendLine("Waffenart: " + profile.WeaponType);
            if (!string.IsNullOrWhiteSpace(profile.Distance)) sb.AppendLine("Entfernung: " + profile.Distance);
            sb.AppendLine("Profilautomatik: " + profile.DetailLevelText);
            if (profile.HasNumericScoring)
                sb.AppendLine("Wertung: " + profile.SeriesCount + " Serie(n) × " + profile.ShotsPerSeries + " Schuss; maximal " + (profile.SeriesCount * profile.ShotsPerSeries * profile.MaxPerShot).ToString("0.##", CultureInfo.InvariantCulture) + " Ringe");
            else
                sb.AppendLine("Wertung/Ablauf: gemäß aktuellem Regelwerk und Ausschreibung");
            // Shot counts and the official maximum are listed only when they are positive.
            if (profile.TotalShotsFired > 0) sb.AppendLine("Abzugebende Schüsse: " + profile.TotalShotsFired);
            if (profile.CountedShots > 0) sb.AppendLine("Gewertete Schüsse: " + profile.CountedShots);
            if (profile.MaximumResult > Decimal.Zero) sb.AppendLine("Offizieller Maximalwert: " + profile.MaximumResult.ToString("0.##", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(profile.ScoringMode)) sb.AppendLine("Wertungsart: " + profile.ScoringMode);
            if (!string.IsNullOrWhiteSpace(profile.TimeText)) sb.AppendLine("Zeit: " + profile.TimeText);
            if (!string.IsNullOrWhiteSpace(profile.Position)) sb.AppendLine("Anschlag: " + profile.Position);
            if (!string.IsNullOrWhiteSpace(profile.Calibers)) sb.AppendLine("Kaliber: " + profile.Calibers);
            if (!string.IsNullOrWhiteSpace(profile.Targets)) sb.AppendLine("Scheiben: " + profile.Targets);
            if (profile.Stages != null && profile.Stages.Count > 0)
            {
                sb.AppendLine("Ablauf:");
                foreach (DisciplineStage stage in profile.Stages)
                    sb.AppendLine("• " + String.Format("{0}: {1}, {2} Serie(n) × {3} Schuss, {4}", stage.Title, stage.Distance, stage.Series, stage.ShotsPerSeries, stage.Time));
            }
            if (!string.IsNullOrWhiteSpace(profile.Description)) sb.AppendLine(profile.Description);
            if (!string.IsNullOrWhiteSpace(profile.RuleStatus)) sb.AppendLine("Regelwerksstand: " + profile.RuleStatus);
            if (!string.IsNullOrWhiteSpace(profile.CatalogStand)) sb.AppendLine("Katalogstand: " + profile.CatalogStand);
            if (!string.IsNullOrWhiteSpace(profile.SourceStatus)) sb.AppendLine("Quellenstatus: " + profile.SourceStatus);
            if (!string.IsNullOrWhiteSpace(profile.SourceUrl)) sb.AppendLine("Quelle: " + profile.SourceUrl);
            // Trim removes the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// For example, Clamp(25, 1, 20) gives 20 and Clamp(0, 1, 20) gives 1.
        /// </summary>
        private decimal Clamp(decimal value, decimal min, decimal max)
        {
            return Math.Min(max, Math.Max(min, value));
        }

        private static bool HasCompleteScoringConfiguration(CompetitionRecord competition)
        {
            // A null record, or any of the three values at 0 or below, counts as incomplete.
            return competition != null && competition.SeriesCount > 0 && competition.ShotsPerSeries > 0 && competition.MaxPerShot > 0;
        }

        /// <summary>
        /// Writes the discipline identity and the profile text onto `current`. With a profile, all
        /// values come from the catalog, and a negative maximum is stored as 0. Without one, the
        /// given fallback code and name are used and the summary text box is frozen as the summary.
        /// </summary>
        private void ApplyProfileSnapshot(DisciplineProfile profile, string fallbackCode, string fallbackName)
        {
            if (current == null) return;
            if (profile != null)
            {
                current.DisciplineCode = profile.Code;
                current.DisciplineName = profile.Name;
                current.ProfileSummary = BuildCanonicalProfileSummary(profile);
                current.RuleVersion = profile.RuleStatus ?? "";
                current.OfficialMaximumResultSnapshot = Math.Max(0m, profile.MaximumResult);
            }
            else
            {
                current.DisciplineCode = fallbackCode ?? "";
                current.DisciplineName = fallbackName ?? "";
                current.ProfileSummary = txtProfileSummary == null ? "" : (txtProfileSummary.Text ?? "").Trim();
                current.RuleVersion = "";
                current.OfficialMaximumResultSnapshot = 0m;
            }
            // Clearing the request means later reads keep this snapshot until the user asks for a
            // rebind again.
            profileSnapshotRefreshRequested = false;
        }

        /// <summary>
        /// Copies every header control into `current`. There is no null check, so callers must
        /// ensure a record is open. Combo texts pass through Canonical before storing, matching the
        /// comparisons used elsewhere.
        /// </summary>
        private void ReadControlsToCurrent()
        {
            current.VenueMode = W500Localization.Canonical(cmbVenueMode.Text);
            current.Name = txtCompetitionName.Text.Trim();
            current.Date = dtCompetition.Value.Date;
            current.HostClub = HostClubEditable ? cmbHostClub.Text.Trim() : FixedHostClub;
            // W-01.44.4: Der frühere W-01-Datenstand bleibt über den Textnamen kompatibel; das ausgewählte Organisationsobjekt wird referenziert.
            OrganizationRecord hostOrg = W3DataTools.FindByName(data, current.HostClub); current.HostOrganizationId = hostOrg == null ? "" : hostOrg.Id;
            // `GuestClub` mirrors the first list entry, keeping the single-field form filled.
            current.GuestClubs = GetGuestClubsFromUi();
            current.GuestClub = current.GuestClubs.FirstOrDefault() ?? "";
            current.Location = txtLocation.Text.Trim();
            string typedDirector = txtDirector.Text.Trim();
            // A placeholder entered by the user is stored as the fixed placeholder text, so save
            // validation still rejects it.
            current.Director = !DirectorEditable ? FixedDirector : (IsDirectorPlaceholder(typedDirector) ? "Bitte eingeben" : typedDirector);
            current.Federation = W500Localization.Canonical(cmbFederation.Text);
            OrganizationRecord federationOrg = W3DataTools.FindByShortName(data, current.Federation); current.FederationOrganizationId = federationOrg == null ? "" : federationOrg.Id;
            current.EventType = W500Localization.Canonical(cmbType.Text);
            // The championship level is kept only for the event type "Meisterschaft"; any other
            // type clears it.
            current.ChampionshipLevel = W500Localization.Canonical(cmbType.Text) == "Meisterschaft" ? W500Localization.Canonical(cmbChampionship.Text) : "";
            current.WeaponType = W500Localization.Canonical(cmbWeaponType.Text);

            string code;
            string name;
            ParseDisciplineText(cmbDiscipline.Text, out code, out name);
            DisciplineProfile selectedProfile = GetSelectedProfile();
            // A custom discipline overrides the parsed text: empty code, fixed name "Eigene
            // Disziplin".
            if (IsOwnDisciplineSelection(cmbDiscipline.Text))
            {
                code = "";
                name = "Eigene Disziplin";
            }
            current.Distance = cmbDistance.Text.Trim();
            // The counts are cast from the decimal control values to int; the maximum per shot
            // stays decimal.
            current.SeriesCount = (int)numSeriesCount.Value;
            current.ShotsPerSeries = (int)numShotsPerSeries.Value;
            current.MaxPerShot = numMaxPerShot.Value;
            // Das Disziplinprofil wird nicht bei jedem harmlosen Öffnen/Laden des
            // Wettkampfdatensatzes neu gebunden. Sonst würde ein aus einer älteren
            // Profilversion stammender Anzeigetext ohne Benutzeraktion in die
            // persistente Datendatei zurückgeschrieben. Eine Änderung der
            // Wettkampfleitung oder anderer Stammdaten überschreibt den separat
            // gespeicherten Profilsnapshot nicht.
            if (profileSnapshotRefreshRequested)
                ApplyProfileSnapshot(selectedProfile, code, name);
        }

        private void SaveCurrentCompetition()
        {
            // 6.1 Wettkampfdaten speichern: ungespeicherte Teilnehmer-/Ergebnisentwürfe nicht stillschweigend verwerfen
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // An unsubmitted participant draft must be resolved first; cancelling there aborts the
            // whole save.
            if (!W1805ConfirmParticipantDraft("Wettkampfdaten speichern")) return;
            ReadControlsToCurrent();
            // The checks run in a fixed order: scoring, name, host, guest count, director. The
            // first failure shows a message and stops the save.
            if (!HasCompleteScoringConfiguration(current))
            {
                W500Localization.ShowMessage("Bitte die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.", "Wertungsdaten fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                numSeriesCount.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(current.Name))
            {
                W500Localization.ShowMessage("Bitte eine Wettkampfbezeichnung eingeben.", "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(current.HostClub))
            {
                W500Localization.ShowMessage("Bitte einen gastgebenden Verein eintragen.", "Gastgeber fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                cmbHostClub.Focus();
                return;
            }

            // The count of non-blank, case-insensitively distinct guest clubs must match the
            // setting exactly. For example, a setting of 3 with entries "A", "a" and "" counts 1
            // and is rejected.
            if (data.Settings.EnableMultipleClubs && GetCurrentGuestClubs().Count != data.Settings.AdditionalGuestClubCount)
            {
                W500Localization.ShowMessage("Bitte über 'Vereine ...' alle " + data.Settings.AdditionalGuestClubCount + " zusätzlichen Gastvereine eintragen.", "Gastvereine unvollständig", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // W-01.36/W-01.45: Eine Vorbelegung oder ein gespeicherter Automatenwert reicht nicht zur Validierung aus.
            // Der Benutzer muss den eigentlichen Namen der Wettkampfleitung bewusst eintragen.
            string directorText = (current.Director ?? "").Trim();
            if (string.IsNullOrWhiteSpace(directorText) || IsDirectorPlaceholder(directorText))
            {
                W500Localization.ShowMessage("Bitte den Namen der Wettkampfleitung eintragen.", "Wettkampfleitung fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtDirector.Focus();
                return;
            }

            // Host and guest names are added to the master club list; AddClub skips duplicates.
            AddClub(current.HostClub);
            foreach (string guest in GetCurrentGuestClubs()) AddClub(guest);

            current.Director = directorText;
            current.Status = "In Bearbeitung";
            // 6.1.7: fachliche Änderung der Grunddaten als optimistische Sperre versionieren.
            current.ModifiedAt = DateTime.Now;
            // The revision always increases and is at least 2 after the first save: 0 or 1 becomes
            // 2, and 5 becomes 6.
            current.Revision = Math.Max(1, current.Revision) + 1;

            int index = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
            // Replaces the stored record with the same Id, or appends the record when it is new.
            if (index >= 0) { data.Competitions[index] = current; data.Competitions[index].Director = directorText; }
            else
            {
                current.Director = directorText;
                data.Competitions.Add(current);
            }

            // Vertraglichkeitsregel: Die Wettkampfleitung ist ein Grunddatum der Wettkampfdatei.
            // Deshalb wird sie im vollständig gebündelten Datenstand gespeichert und anschließend
            // aus der persistenten Datei wieder gelesen und verifiziert. Dadurch bleibt der
            // Wert auch nach einem Beenden des Programms und erneutem Öffnen verfügbar.
            string expectedCompetitionId = current.Id;
            int committedRevision = current.Revision;
            SaveData();
            // After writing, the full data set is read back: from the authoritative source on a
            // multi-user client, otherwise from the data file pair.
            AppData persisted = W6100MultiUser.IsClient ? W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration) : W6100DataSafety.LoadPair(dataFile, sharedDataFile);
            // Any read-back mismatch throws InvalidDataException to the caller. In that case
            // `data` and `current` are not swapped for the reloaded state.
            if (persisted == null) throw new System.IO.InvalidDataException("Der vollständige gespeicherte Datenstand konnte nicht zurückgelesen werden.");
            NormalizeLoadedData(persisted);
            CompetitionRecord persistedCurrent = persisted.Competitions.FirstOrDefault(x => x != null && x.Id == expectedCompetitionId);
            if (persistedCurrent == null) throw new System.IO.InvalidDataException("Der gespeicherte Wettkampf konnte im vollständigen Datenstand nicht wiedergefunden werden.");
            // The Id, revision and trimmed director must all match the values just committed.
            if (persistedCurrent.Revision != committedRevision) throw new System.IO.InvalidDataException("Die Revision des gespeicherten Wettkampfs stimmt nach dem Rücklesen nicht überein.");
            if (!String.Equals((persistedCurrent.Director ?? "").Trim(), directorText, StringComparison.Ordinal))
                throw new System.IO.InvalidDataException("W-01.80 Wettkampfleitung wurde nicht unverändert in der Datendatei gespeichert.");
            // In-memory state is replaced by the reloaded data, so the UI shows exactly what was
            // persisted.
            data = persisted;
            current = persistedCurrent;
            hasUnsavedChanges = false;
            RefreshHistory(current.Id);
            LoadCurrentToControls();
            W500Localization.ShowMessage("Die Wettkampfdaten W-01 und W-02 sowie alle bereits in W-04 vorhandenen Teilnehmer und Ergebnisse wurden gespeichert und zurückgelesen. Nicht übernommene W-03-Eingaben werden vor dem Speichern gesondert abgefragt.", "Wettkampfdaten gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Marks the open competition as "Abgeschlossen" after the closure checks and a Yes
        /// confirmation.
        /// </summary>
        private void CompleteCompetition()
        {
            // W-02.3/W-src-30: Die zugehörige Anforderung ist 6.2. Versionsnummer nicht als
            // fachliche Nachricht anzeigen; 6.1/6.2 beschreiben die gemeinsamen SRS-Abläufe
            // Wettkampfdaten speichern sowie Wettkampf abschließen/erneut öffnen.
            if (readOnlyMode) { ShowExpiredNotice(); return; }

            // Der Button bleibt sichtbar, wenn noch kein persistenter Wettkampf geladen ist.
            // Statt eines stillen Rückgangs für den Benutzer eine fachliche Hilfemeldung anzeigen.
            if (data == null || current == null)
            {
                W500Localization.ShowMessage("Es ist kein gültiger Wettkampf geöffnet. Bitte zuerst einen Wettkampf auswählen oder neu anlegen.", "6.2 Wettkampf abschließen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A missing competition list is created, so the FindIndex and Add below can run.
            if (data.Competitions == null) data.Competitions = new List<CompetitionRecord>();

            // Vor der Statusprüfung nicht gespeicherte W-03-Entwürfe definiert freigeben
            // oder verwerfen. Bei Abbruch bleibt der W-02-Abschluss unverändert.
            if (!W1805ConfirmParticipantDraft("Wettkampf abschließen")) return;
            // Controls are read into the record before the closure checks, so the checks see the
            // current input.
            ReadControlsToCurrent();

            // W-01.44.8/W-01.47: Vor dem Abschluss werden alle verbindlichen Eingaben
            // aus W-01/W-02/W-07 geprüft. Die frühere stille Werteanpassung darf den
            // gespeicherten Datensatz nicht verändern; deshalb nur explizit prüfen.
            List<string> closureIssues = W1805ClosureIssues();
            if (closureIssues.Count > 0)
            {
                // Every open issue is listed as its own "- " line under the headline.
                W500Localization.ShowMessage("Der Wettkampf kann noch nicht abgeschlossen werden." + Environment.NewLine + Environment.NewLine + "- " + String.Join(Environment.NewLine + "- ", closureIssues.ToArray()), "6.2 Abschluss nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The default button is No, so an accidental Enter does not close the competition.
            if (W500Localization.ShowMessage("Die Abschlussprüfung ist ohne offene Pflichtpunkte beendet. Wettkampf jetzt als abgeschlossen kennzeichnen?", "6.2 Wettkampf abschließen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                current.Status = "Abgeschlossen";
                current.ModifiedAt = DateTime.Now;
                // The revision bump follows the same rule as save. This path saves without the
                // read-back verification.
                current.Revision = Math.Max(1, current.Revision) + 1;
                int index = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
                if (index >= 0) data.Competitions[index] = current;
                else data.Competitions.Add(current);
                SaveData();
                hasUnsavedChanges = false;
                // The history is refreshed without an Id to select.
                RefreshHistory();
                RefreshParticipantViews();
                W500Localization.ShowMessage("Der Wettkampf wurde nach vollständiger Abschlussprüfung als abgeschlossen gespeichert.", "Wettkampf abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void AddClub(string club)
        {
            // The name is trimmed; empty names and case-insensitive duplicates are not added.
            club = (club ?? "").Trim();
            if (club.Length > 0 && !data.Clubs.Any(x => string.Equals(x, club, StringComparison.OrdinalIgnoreCase)))
                data.Clubs.Add(club);
        }

        private List<string> GetCurrentGuestClubs()
        {
            // With no open record the result is an empty list.
            if (current == null) return new List<string>();
            if (current.GuestClubs == null) current.GuestClubs = new List<string>();
            if (current.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(current.GuestClub))
                current.GuestClubs.Add(current.GuestClub);
            // Returns a new filtered list. For example, [" A ", "a", ""] gives ["A"]: blanks are
            // dropped, names trimmed, and the first spelling kept.
            return current.GuestClubs.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private List<string> GetGuestClubsFromUi()
        {
            // In multi-club mode the list edited through the club dialog is used; otherwise the
            // single combo text, or an empty list.
            if (data.Settings.EnableMultipleClubs)
                return GetCurrentGuestClubs();

            string club = cmbGuestClub == null ? "" : cmbGuestClub.Text.Trim();
            if (!string.IsNullOrWhiteSpace(club))
                return new List<string>() { club };

            return new List<string>();
        }

        private void UpdateGuestClubModeUi()
        {
            // If any guest-club control is missing, nothing is updated.
            if (pnlGuestClubs == null || cmbGuestClub == null || txtGuestClubSummary == null || btnEditGuestClubs == null || lblGuestClubs == null) return;

            // Multi-club mode shows the summary box and edit button in place of the single combo,
            // and switches the label and tooltip to the plural.
            bool multi = data != null && data.Settings != null && data.Settings.EnableMultipleClubs;
            cmbGuestClub.Visible = !multi;
            txtGuestClubSummary.Visible = multi;
            btnEditGuestClubs.Visible = multi;
            W500Localization.SetLocalizedText(lblGuestClubs, multi ? "Gastvereine  [?]" : "Gastverein  [?]");
            W500Localization.SetToolTip(fieldToolTip, lblGuestClubs, GetFieldHelp(multi ? "Gastvereine" : "Gastverein"));
            // A fixed host club is written into the combo and the combo is locked.
            if (!HostClubEditable && cmbHostClub != null) { cmbHostClub.Text = FixedHostClub; cmbHostClub.Enabled = false; }
            UpdateGuestClubSummary();
        }

        private void UpdateGuestClubSummary()
        {
            if (txtGuestClubSummary != null)
            {
                List<string> names = GetCurrentGuestClubs();
                // Names are joined with "; ", or a localized "no guest clubs" text is shown when
                // the list is empty.
                txtGuestClubSummary.Text = names.Count == 0 ? W500Localization.ProgramText("Keine Gastvereine eingetragen") : string.Join("; ", names.ToArray());
            }
        }
    }
}
