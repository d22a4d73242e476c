/*
 * Writes a prepared club import into the shared authoritative data only after checking several
 * times that nothing has changed. Each stage re-checks write authority and compares fingerprints
 * of the editor copy, the freshly loaded data and the plan. The write then takes exclusive
 * maintenance, writes and reloads a verified backup, and confirms the stored generation has not
 * moved. After that it saves against the verified generation. Once a write may have happened, a
 * failure is either absorbed into a result flagged as blocked or raised as an uncertain-outcome
 * exception, never silently dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace SchiesssportManagerW {
    internal static class W2510ClubCommit {
        /// <summary>
        /// Throws when this process is a client, the license was moved away, or the license file
        /// under dataRoot is expired; Commit calls it again between stages because any of these can
        /// change while it runs.
        /// </summary>
        private static void RequireAuthority(string dataRoot) { if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient || W1101LicenseMove.IsDeactivated || W1703LicenseManager.Evaluate(Path.Combine(dataRoot, "lizenz-w1703.dat")).IsExpired) throw new InvalidOperationException(W2510ClubText.T("ReadOnly")); }
        /// <summary>
        /// Returns the freshly loaded authoritative data, not the editor copy, and only when both
        /// fingerprints match exactly; the optional verifyLocal callback may throw to veto it.
        /// </summary>
        internal static AppData LoadSnapshot(AppData editor, string dataRoot, Action<AppData> verifyLocal) {
            RequireAuthority(dataRoot);
            long gen; AppData current = W6100MultiUser.LoadAuthoritativeData(out gen);
            if (!string.Equals(W2510ClubImportPlan.Fingerprint(editor), W2510ClubImportPlan.Fingerprint(current), StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Changed"));
            if (verifyLocal != null) verifyLocal(current); return current;
        }
        internal static W2510ClubCommitResult Commit(W2510ClubImportPlan plan, AppData editor, string dataRoot, Action<AppData> verifyLocal) {
            if (plan == null) throw new ArgumentNullException("plan"); if (editor == null) throw new ArgumentNullException("editor");
            // The plan is checked against the editor before the lock is requested, so a stale plan
            // fails without blocking other users.
            RequireAuthority(dataRoot); plan.VerifyFingerprint(editor); string block; if (!W6100MultiUser.TryBeginExclusiveMaintenance(W2510ClubText.T("Preview"), out block)) throw new InvalidOperationException(block);
            // ownsMaintenance tells the finally block to cancel the lock; mayHaveWritten marks the
            // point after which failure leaves the stored state unknown; saved means the candidate
            // is known to be stored.
            bool ownsMaintenance = true; bool mayHaveWritten = false; bool saved = false; string backupPath = ""; string expected = ""; AppData candidate = null; W2510ClubCommitResult result = null;
            try {
                // Data may have changed before the lock was granted, so everything is verified
                // again under the lock.
                RequireAuthority(dataRoot); long verifiedGeneration; AppData verified = W6100MultiUser.LoadAuthoritativeData(out verifiedGeneration); plan.VerifyFingerprint(verified); plan.VerifyFingerprint(editor); if (verifyLocal != null) verifyLocal(verified);
                // The expected fingerprint is later the only test of whether a save actually
                // landed, even when the save call threw.
                candidate = plan.BuildCandidate(); expected = W2510ClubImportPlan.Fingerprint(candidate); result = new W2510ClubCommitResult { EditorCopy = W2510ClubImportPlan.Clone(candidate), OtherEditorCopy = W2510ClubImportPlan.Clone(candidate) };
                string importBase = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(dataRoot, "Import-Sicherungen"), W2510ClubText.T("Preview"));
                backupPath = W6100DataSafety.CreateVerifiedMergedSnapshot(verified, importBase, "VOR-VEREINS-CSV"); AppData check; string verifyError;
                // The backup counts only if it reloads and its fingerprint equals the plan's
                // original fingerprint; otherwise nothing has been written yet and the error
                // propagates unchanged.
                if (!W6100DataSafety.TryLoadVerifiedFullBackup(backupPath, out check, out verifyError) || !string.Equals(W2510ClubImportPlan.Fingerprint(check), plan.OriginalFingerprint, StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Backup") + "\r\n" + verifyError);
                result.BackupPath = backupPath; RequireAuthority(dataRoot); long initialGeneration; AppData savingCurrent = W6100MultiUser.LoadAuthoritativeData(out initialGeneration);
                // If another writer saved during backup creation, for example verified generation
                // 7 but now 8, the commit stops before writing.
                if (initialGeneration != verifiedGeneration) throw new InvalidDataException(W2510ClubText.T("Changed")); plan.VerifyFingerprint(savingCurrent); plan.VerifyFingerprint(editor); if (verifyLocal != null) verifyLocal(savingCurrent);
                mayHaveWritten = true;
                try {
                    // The save is conditioned on verifiedGeneration, not initialGeneration, though
                    // both are equal here.
                    result.Data = W6100MultiUser.SaveAuthoritativeData(candidate, verifiedGeneration);
                    saved = true;
                } catch (Exception saveProblem) {
                    // A thrown save may still have stored the data, so the store is reloaded and
                    // compared with the expected fingerprint; a mismatch rethrows the save error.
                    long afterFailureGeneration; AppData afterFailure = W6100MultiUser.LoadAuthoritativeData(out afterFailureGeneration);
                    if (!string.Equals(W2510ClubImportPlan.Fingerprint(afterFailure), expected, StringComparison.Ordinal)) throw;
                    // With verified generation 7, a reloaded generation of 7 or less flags
                    // WriteBlocked; 8 does not.
                    result.Data = afterFailure; saved = true; result.WriteBlocked = afterFailureGeneration <= verifiedGeneration; result.Warning = saveProblem.Message;
                }
                result.Generation = W6100MultiUser.KnownGeneration; if (result.Data == null || !string.Equals(W2510ClubImportPlan.Fingerprint(result.Data), expected, StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Changed"));
                // Clearing ownsMaintenance only after success keeps the finally block from
                // cancelling a completed maintenance.
                try { W6100MultiUser.CompleteExclusiveMaintenance(result.Data); ownsMaintenance = false; }
                catch (Exception close) { result.WriteBlocked = true; result.Warning = Join(result.Warning, close.Message); }
                // Local tracking of the saved XML is best effort; a failure here only adds a
                // warning.
                try { using (StringWriter stream = new StringWriter(CultureInfo.InvariantCulture)) { new XmlSerializer(typeof(AppData)).Serialize(stream, result.Data); W2500LocalState.Track(stream.ToString(), W2500LocalState.LoadSettings()); } }
                catch (Exception stateProblem) { result.Warning = Join(result.Warning, W2500Text.T("Title") + ": " + stateProblem.Message); }
                return result;
            } catch (Exception problem) {
                // After a confirmed save, later errors become warnings on a blocked result instead
                // of exceptions, falling back to the candidate if no data was loaded.
                if (saved && result != null) { result.WriteBlocked = true; result.Generation = W6100MultiUser.KnownGeneration; result.Warning = Join(result.Warning, problem.Message); if (result.Data == null) result.Data = candidate; return result; }
                // Reached only after the verified backup exists, so its path is included for
                // recovery.
                if (mayHaveWritten) throw new W2510ClubCommitException(W2510ClubCommitText.Uncertain + "\r\n" + backupPath + "\r\n" + problem.Message, problem, true);
                throw;
            } finally { if (ownsMaintenance) { try { W6100MultiUser.CancelExclusiveMaintenance(); } catch (Exception cleanup) { if (saved && result != null) { result.WriteBlocked = true; result.Warning = Join(result.Warning, cleanup.Message); } } } }
        }
        /// <summary>
        /// Join("", "b") gives "b"; Join("a", "b") gives "a", a line break, then "b".
        /// </summary>
        private static string Join(string first, string next) { return string.IsNullOrEmpty(first) ? next : first + "\r\n" + next; }
        /// <summary>
        /// Replaces only the four club-related sections of destination with those of prepared;
        /// every other section keeps its value.
        /// </summary>
        internal static void AdoptPreparedClubSections(AppData destination, AppData prepared) { destination.Clubs = prepared.Clubs; destination.ClubDirectory = prepared.ClubDirectory; destination.Organizations = prepared.Organizations; destination.ImportLogs = prepared.ImportLogs; }
    }
    /// <summary>
    /// Commit always passes true, signalling that further changes must stay blocked.
    /// </summary>
    internal sealed class W2510ClubCommitException : InvalidOperationException { internal readonly bool WriteBlocked; internal W2510ClubCommitException(string message, Exception inner, bool writeBlocked) : base(message, inner) { WriteBlocked = writeBlocked; } }
    /// <summary>
    /// Receipt is the backup path, followed by a blank line and the warnings only when Warning is
    /// non-empty.
    /// </summary>
    internal sealed class W2510ClubCommitResult { internal AppData Data; internal AppData EditorCopy; internal AppData OtherEditorCopy; internal long Generation; internal bool WriteBlocked; internal string Receipt { get { return BackupPath + (Warning.Length == 0 ? "" : "\r\n\r\n" + Warning); } } internal string BackupPath = ""; internal string Warning = ""; }
    internal static class W2510ClubCommitText {
        internal static string Uncertain { get { return Pick(new string[] { "Der Schreibabschluss konnte nicht eindeutig festgestellt werden. Weitere Änderungen sind gesperrt. Schutzsicherung:", "The write completion could not be determined. Further changes are blocked. Safety backup:", "De schrijfvoltooiing kon niet worden vastgesteld. Verdere wijzigingen zijn geblokkeerd. Veiligheidskopie:", "La fin de l’écriture n’a pas pu être établie. Les modifications sont bloquées. Sauvegarde de protection :", "No se pudo determinar la finalización de la escritura. Más cambios bloqueados. Copia de seguridad:", "Não foi possível determinar a conclusão da gravação. Novas alterações bloqueadas. Backup de proteção:", "Завершение записи не удалось установить. Дальнейшие изменения запрещены. Резервная копия:", "Δεν επιβεβαιώθηκε η ολοκλήρωση εγγραφής. Περαιτέρω αλλαγές αποκλείονται. Αντίγραφο ασφαλείας:" }); } }
        internal static string Committed { get { return Pick(new string[] { "Der Vereinsimport ist gespeichert. Hinweis zum anschließenden Schritt:", "The club import is saved. Note about the following step:", "De verenigingsimport is opgeslagen. Opmerking over de volgende stap:", "L’import de clubs est enregistré. Remarque sur l’étape suivante :", "La importación de clubes está guardada. Aviso sobre el paso siguiente:", "A importação de clubes foi salva. Observação sobre a etapa seguinte:", "Импорт клубов сохранён. Примечание о следующем шаге:", "Η εισαγωγή συλλόγων αποθηκεύτηκε. Σημείωση για το επόμενο βήμα:" }); } }
        /// <summary>
        /// The language code's position in Codes selects the entry, so every text array must follow
        /// this order; "fr" gives index 3, and an unknown code falls back to index 0.
        /// </summary>
        private static string Pick(string[] values) { int index = Array.IndexOf(Codes, W500Localization.CurrentLanguage); return values[index >= 0 ? index : 0]; } static readonly string[] Codes = new string[] { "de", "en", "nl", "fr", "es", "pt", "ru", "el" };
    }
    internal sealed class W2510ClubDifference { internal string Field; internal string Before; internal string After; }
}
