/*
 * Keeps the personalized Pro license of W for one data folder: it checks signed .wliz files,
 * stores the accepted license, and works out the effective workstation count. Each kind of record
 * is written as a DPAPI-protected main/mirror pair, and the pair is read back after every write.
 * Initialize must run first. It resolves the installation id from a bootstrap journal, the
 * identity pair, an old network INI, an old id text or a fresh id, then loads the license and the
 * two network-initialization records. Every mutating path takes the in-process Gate lock and then
 * a named global mutex derived from the data root, so processes sharing the folder run one at a
 * time. An import writes a prepared transaction journal before the license, binding and anchor
 * pairs and deletes it only after all six files read back equal, so an interrupted import is
 * rolled forward on the next load.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;

namespace SchiesssportManagerW
{
    internal static class W6320ProLicense
    {
        /// <summary>
        /// Exact value the FORMAT line of an import file must carry; compared ordinally, so case
        /// and spacing must match.
        /// </summary>
        internal const string LicenseFormat = "W-LIZENZ-1";
        internal const string Product       = "W";
        /// <summary>
        /// Only accepted value of the SIGNATUR_ALGORITHMUS line. VerifySignature checks with
        /// SHA-256 over the rebuilt signed text.
        /// </summary>
        internal const string SignatureAlgorithm = "RSA-SHA256";
        /// <summary>
        /// Upper bound of 65536 bytes, used for the import file, the old network INI, the decoded
        /// license source and most protected records. The transaction and installed-license records
        /// allow 256 KiB of protected bytes instead.
        /// </summary>
        private const int MaximumLicenseBytes = 64 * 1024;
        /// <summary>
        /// Base64 RSA modulus imported by VerifySignature together with PublicExponent.
        /// TryParseAndVerifyCore requires a signature of exactly 384 bytes to match it.
        /// </summary>
        internal const string PublicModulus =
            "pkTj6KrV+OVV2H4n4uS+aw8svb3gfqy3/iGhi3tbePGRSTwXvSfNPk/HbhtGc7RyDu7OPK5axDLm8bXaDi8Sy" +
            "+QhFT1UK5TD3+FunB21b28IAeoLOtsXn6uxRPb+OMmACu5/oD3aQWPuBRwNbo5OlIR40t2mQNhmURLqAM4TEx20y4egV" +
            "JPPjwEAbOgP2YTLer7Ik+S2L06FWkfyQJkjuzMNBEyr7jUESaxuHbGrUxoDIqDB7sNKqxkbTU+hPV2XrAVoGNVGz5BSG" +
            "hfGQQaRlkSTVLExYMcBPveVO8tbPHLc+zF4ZtKdb/ynwaXA8MxEZuvWkHylcBj0jA2oF3Ml+VxMPDO5FA9MlzjmWG3PA" +
            "/deuXIAsP8rgyOkQ0QL1OQiHeKnObj/6m9b3HWgZGSpt7pGSLt6NfP5qdjQkM7m32/bHCWMcacqMBCBfkEdvvP5HfzN6" +
            "oDh/v0OHQ5VD3wPuirqObtRjzikwf0kO7aFZ4VivyTqCw9bv078xnQXZpCN";
        /// <summary>
        /// Base64 public exponent paired with PublicModulus in VerifySignature.
        /// </summary>
        internal const string PublicExponent = "AQAB";
        internal const string UniversalPublicModulus =
            "1u5DjohB7dA9/Dej4r4NA4NA6PvjyDyFWhNdqz0kZ9e2fJqHxvvKb0LdEcc59HjW0H3S29uIycVoucav2oN99" +
            "4o3+uD0SskoSiqjaANuw4GCpa7kcAxh+UUeRewMaV/nTkIwhioGmEkJnhKGvSTJ5o3oaIh5YXQmfdPxbLBYyAnZF" +
            "fF++pxApT9UEVj9k03z0zI8lGExb1L5o4NAhvwuxlIZABjhB1oWTm7ikwtqLI61oKn87c8584b1xcAKcqZ8Pz3LiUo" +
            "qtrlgjbCZuivlChTi7h2HvCqGDmbnCBVPAgWWojfsP3OOgEGUi+OTYGpozL6q75zkuvwvyP0RYHpEGylfSGd3A0JHq" +
            "rzJ7PqOv6+TyFPDmbbGlmPJbHjSBxZBTnfciPV726WGtMTrA94m47LIh81mYFXYK+RBgSWitO+x1l0Eu5J63cooWGX93" +
            "JWMOyAvW8fIgRxy7+Qlm+7OIqhfw1J0VFAq9Muv54qmvXqBfNpc5PrXVnFuhMjJ95zF";
        /// <summary>
        /// Cached result of LoadLegacyNetworkMigrationAuthorizationLocked. It is true only while
        /// the migration record says AUTHORIZED and the old INI still hashes to the recorded value.
        /// CompleteLegacyNetworkSettingsMigration clears it.
        /// </summary>
        private static bool legacyNetworkMigrationAuthorized;
        /// <summary>
        /// In-memory copy of the phase stored in the installation identity pair. The code compares
        /// phases with &gt; and &lt;, so the enum values must stay ordered None &lt; Prepared &lt;
        /// Completed.
        /// </summary>
        private static W6320NetworkInitializationPhase networkStateInitializationPhase;
        /// <summary>
        /// True once the network initialization marker pair exists or has been recreated from a
        /// non-None identity phase. HasNetworkStateInitializationBarrier also requires the phase to
        /// be non-None.
        /// </summary>
        private static bool networkStateInitializationBarrier;
        /// <summary>
        /// Mirrors whether the reconciled phase is Completed after
        /// LoadNetworkStateInitializationLocked or CompleteInitialNetworkStateInitialization ran.
        /// </summary>
        private static bool networkStateInitializationCompleted;
        /// <summary>
        /// Guards every static field within this process; the named mutex from
        /// BuildLicenseStateMutexName serializes other processes.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Empty means not initialized. IsInitialized and EnsureInitialized test it, and Initialize
        /// resets it to empty on any failure.
        /// </summary>
        private static string dataRoot = "";
        /// <summary>
        /// The file paths are all set in Initialize beneath dataRoot. Each has a ".mirror" partner
        /// that is always written with the same bytes right after it, and all are reset to empty if
        /// Initialize fails.
        /// </summary>
        private static string installedLicenseFile = "";
        private static string installedLicenseMirrorFile = "";
        private static string installationIdentityFile = "";
        private static string installationIdentityMirrorFile = "";
        private static string installationBootstrapFile = "";
        private static string installationBootstrapMirrorFile = "";
        private static string licenseBindingFile = "";
        private static string licenseBindingMirrorFile = "";
        private static string licenseBindingMarkerFile = "";
        private static string licenseBindingMarkerMirrorFile = "";
        private static string licenseTransactionFile = "";
        private static string licenseTransactionMirrorFile = "";
        private static string legacyNetworkMigrationFile = "";
        private static string legacyNetworkMigrationMirrorFile = "";
        private static string networkStateInitializationFile = "";
        private static string networkStateInitializationMirrorFile = "";
        /// <summary>
        /// Installation GUID in 32-hex "N" form. It is written into every protected record and
        /// mixed into most entropies, so a record made for another id fails to unprotect or fails
        /// its id comparison.
        /// </summary>
        private static string installationId = "";
        /// <summary>
        /// Non-empty German message means the stored license copies did not match the binding. It
        /// blocks the personalized count and is shown through IntegrityFailureMessage.
        /// </summary>
        private static string storedLicenseIntegrityKey = "";
        /// <summary>
        /// Non-empty German message means the anchor or binding pair could not be validated. It
        /// takes precedence over storedLicenseIntegrityKey in messages and blocks ImportFile.
        /// </summary>
        private static string licenseBindingIntegrityKey = "";
        /// <summary>
        /// License state from the last successful load or import. It is Standard whenever any
        /// integrity check fails.
        /// </summary>
        private static W6320LicenseState current = W6320LicenseState.Standard();
        /// <summary>
        /// Binding state accepted from the anchor pair. ImportFile compares new files against it so
        /// that family, highest stage and latest issue time never go backwards.
        /// </summary>
        private static W6320LicenseBindingState currentBinding = W6320LicenseBindingState.Empty();

        /// <summary>
        /// Initialized means dataRoot is set. Initialize clears it again on failure, so a failed
        /// start reads as not initialized.
        /// </summary>
        internal static bool IsInitialized
        {
            get { lock (Gate) return !string.IsNullOrWhiteSpace(dataRoot); }
        }

        /// <summary>
        /// Pro means at least one additional workstation from any source AdditionalWorkstations
        /// considers.
        /// </summary>
        internal static bool IsPro
        {
            get { return AdditionalWorkstations >= 1; }
        }

        /// <summary>
        /// Checks in order: a license move deactivation gives 0, then an active universal
        /// activation wins outright, otherwise the larger of the personalized count and the
        /// base-limited value applies. Example: personalized +1 with BaseTimeLimited set gives
        /// max(1, 2) = 2.
        /// </summary>
        internal static int AdditionalWorkstations
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                    return 0;
                // Read before IsActivated but used only when the activation is active.
                int universalWorkstations = W6320Activation.AdditionalWorkstations;
                if (W6320Activation.IsActivated)
                    return universalWorkstations;
                int personalizedWorkstations;
                // Only the read of the cached license is locked. An integrity failure or an
                // invalid license counts as 0 personalized workstations.
                lock (Gate)
                    personalizedWorkstations = !HasIntegrityFailureLocked() && current.IsValid ? current.AdditionalWorkstations : 0;
                // The base-limited edition contributes a fixed 2, and Math.Max lets a higher
                // personalized stage exceed it.
                int baselimitedWorkstations = W1703EditionConfig.BaseTimeLimited ? 2 : 0;
                return Math.Max(personalizedWorkstations, baselimitedWorkstations);
            }
        }

        /// <summary>
        /// The local workstation plus the additional ones; for example +3 gives 4.
        /// </summary>
        internal static int TotalWorkstations
        {
            get { return 1 + AdditionalWorkstations; }
        }

        /// <summary>
        /// A non-blank universal family id wins. Otherwise the personalized id is returned only
        /// while no integrity failure is recorded, else an empty string.
        /// </summary>
        internal static string LicenseId
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                    return "";
                string universalLicenseId = W6320Activation.LicenseFamilyId;
                if (!string.IsNullOrWhiteSpace(universalLicenseId))
                    return universalLicenseId;
                lock (Gate) return !HasIntegrityFailureLocked() && current.IsValid ? current.LicenseId : "";
            }
        }

        internal static string InstallationId
        {
            get { lock (Gate) return installationId; }
        }

        internal static bool HasLegacyNetworkSettingsMigrationAuthorization
        {
            get { lock (Gate) return legacyNetworkMigrationAuthorized; }
        }

        /// <summary>
        /// Needs both a non-None durable phase and the marker flag, so a marker flag left over from
        /// an earlier state without a phase does not count.
        /// </summary>
        internal static bool HasNetworkStateInitializationBarrier
        {
            get { lock (Gate) return networkStateInitializationPhase != W6320NetworkInitializationPhase.None && networkStateInitializationBarrier; }
        }

        /// <summary>
        /// True only when the identity phase and the marker both say Completed after
        /// reconciliation.
        /// </summary>
        internal static bool HasCompletedNetworkStateInitialization
        {
            get
            {
                lock (Gate)
                    return networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed && networkStateInitializationCompleted;
            }
        }

        internal static bool HasIntegrityFailure
        {
            get { lock (Gate) return HasIntegrityFailureLocked(); }
        }

        /// <summary>
        /// The binding message is preferred over the stored-license message, and the chosen text is
        /// passed through W6320LicenseText.T. It returns an empty string when neither is set.
        /// </summary>
        internal static string IntegrityFailureMessage
        {
            get
            {
                string message;
                lock (Gate)
                    message = !string.IsNullOrWhiteSpace(licenseBindingIntegrityKey) ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                return string.IsNullOrWhiteSpace(message) ? "" : W6320LicenseText.T(message);
            }
        }

        /// <summary>
        /// Produces "DEAKTIVIERT", "PRO-PLUS-n" or "STANDARD". For example, 2 additional
        /// workstations give "PRO-PLUS-2".
        /// </summary>
        internal static string StatusCode
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                    return "DEAKTIVIERT";
                // Goes through AdditionalWorkstations, so universal activation and the
                // base-limited edition are reflected in the code as well.
                int workstations = AdditionalWorkstations;
                if (workstations > 0)
                    return "PRO-PLUS-" + workstations.ToString(CultureInfo.InvariantCulture);
                // When AdditionalWorkstations yields nothing, the personalized count is re-read
                // under the lock with the same integrity rule.
                lock (Gate)
                {
                    int personalizedWorkstations = !HasIntegrityFailureLocked() && current.IsValid ? current.AdditionalWorkstations : 0;
                    return personalizedWorkstations > 0 ? "PRO-PLUS-" + personalizedWorkstations.ToString(CultureInfo.InvariantCulture) : "STANDARD";
                }
            }
        }

        /// <summary>
        /// Any integrity message is returned first, translated. Otherwise it takes the larger of
        /// the personalized and universal counts; for example personalized 2 and universal 0 give
        /// "Pro +2 · 3 Arbeitsplätze insgesamt".
        /// </summary>
        internal static string StatusText
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                    return "Lizenzumzug – Vollversion deaktiviert";
                string message; int personalizedWorkstations;
                lock (Gate)
                {
                    message = !string.IsNullOrWhiteSpace(licenseBindingIntegrityKey) ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                    // The integrity check is not repeated here because a non-empty message already
                    // returns above.
                    personalizedWorkstations = current.IsValid ? current.AdditionalWorkstations : 0;
                }
                if (!string.IsNullOrWhiteSpace(message))
                    return W6320LicenseText.T(message);
                personalizedWorkstations = Math.Max(personalizedWorkstations, W6320Activation.AdditionalWorkstations);
                if (personalizedWorkstations <= 0)
                    return W6320LicenseText.T("Standard – lokaler Einzelplatz");
                // Numbers use CurrentCulture here, unlike StatusCode, which uses InvariantCulture.
                return W6320LicenseText.T("Pro") + " +" + personalizedWorkstations.ToString(CultureInfo.CurrentCulture) +
                    " · " + (1 + personalizedWorkstations).ToString(CultureInfo.CurrentCulture) + " " + W6320LicenseText.T("Arbeitsplätze insgesamt");
            }
        }

        /// <summary>
        /// Reserves a crash-visible first-run attempt. It is intentionally called
        /// before the first destructive migration phase.
        /// </summary>
        internal static void PrepareInitialNetworkStateInitialization()
        {
            lock (Gate)
            {
                // Throws when Initialize has not completed, because the identity and marker paths
                // would be empty.
                EnsureInitialized();
                // The mutex name comes from the data root, so every process using the same folder
                // contends for the same mutex.
                using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    // Waits up to 30 seconds; a timeout becomes an exception rather than a silent
                    // skip, because the caller is about to change the database.
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        // Only the None phase is raised here. A Prepared or Completed phase is
                        // left as is, so a repeated call never lowers the phase.
                        if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None)
                        {
                            // First raise the monotone installation-identity floor,
                            // then publish the fresh-database anchor.
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Prepared);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Prepared;
                        }
                        bool unusedCompleted;
                        // With phase Prepared and no marker files,
                        // LoadNetworkStateInitializationLocked writes a PREPARED marker pair and
                        // returns true. With an existing marker it reconciles it with the identity
                        // phase.
                        if (!LoadNetworkStateInitializationLocked(out unusedCompleted))
                            throw new InvalidDataException("Der W-Netzwerk-Initialisierungsanker konnte nicht vorbereitet werden.");
                        // The in-memory flags are set only after both durable records agree.
                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = unusedCompleted;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Raises the durable barrier to the first fresh-only phase. The caller
        /// must have committed a fresh, empty SQLite database first.
        /// </summary>
        internal static void CompleteInitialNetworkStateInitialization()
        {
            // Same locking as the prepare step. It fails unless a marker was prepared or can be
            // rebuilt from a non-None identity phase.
            lock (Gate)
            {
                EnsureInitialized();
                using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        W6320NetworkInitializationState state;
                        bool unusedCompleted;
                        // LoadNetworkStateInitializationLocked runs first, so a marker lost after
                        // a crash is recreated from the identity phase before TryLoad reads it
                        // back. With phase None and no marker, both fail and the call throws.
                        if (!LoadNetworkStateInitializationLocked(out unusedCompleted) ||
                            !TryLoadNetworkStateInitializationPairLocked(out state))
                            throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wurde nicht vorbereitet.");
                        if (networkStateInitializationPhase != W6320NetworkInitializationPhase.Completed)
                        {
                            // Raise the identity phase before the marker flag.
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Completed);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Completed;
                        }
                        if (!state.Completed)
                        {
                            // The marker is written only when it is not already Completed, so a
                            // repeated call changes no files.
                            state.Completed = true;
                            WriteNetworkStateInitializationPairLocked(state);
                        }
                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = true;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Durably consumes the one-time INI authorization after it has been
        /// copied into the database and verified. Any later client/server config
        /// change must use the network configuration, never the old INI values.
        /// </summary>
        internal static void CompleteLegacyNetworkSettingsMigration()
        {
            // Turns an AUTHORIZED migration record into COMPLETED and clears the in-memory grant.
            // After this, LoadLegacyNetworkMigrationAuthorizationLocked returns false for good.
            lock (Gate)
            {
                EnsureInitialized();
                using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkmigration wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        W6320LegacyNetworkMigrationState migrationState;
                        // TryLoadLegacyNetworkMigrationStateLocked returns false when no files
                        // exist, when both copies are unreadable, or when the two copies disagree.
                        if (!TryLoadLegacyNetworkMigrationStateLocked(out migrationState))
                        {
                            // The caller may consume a pre-creation grant when no
                            // authorization was ever present; otherwise preserve a
                            // damaged hidden state as a hard file-level stop.
                            if (legacyNetworkMigrationAuthorized ||
                                File.Exists(legacyNetworkMigrationFile) ||
                                File.Exists(legacyNetworkMigrationMirrorFile))
                                throw new InvalidDataException("Die geschützte W-Netzwerkmigrationsfreigabe ist nicht mehr eindeutig lesbar.");
                            // No record and no grant means there is nothing to consume, so the
                            // call returns without writing.
                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }
                        // An already completed record needs no write; only the cached flag is
                        // cleared.
                        if (migrationState.Completed)
                        {
                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }
                        // The COMPLETED record is written to both copies and read back before the
                        // flag is cleared.
                        migrationState.Completed = true;
                        WriteLegacyNetworkMigrationStatePairLocked(migrationState);
                        legacyNetworkMigrationAuthorized = false;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Initialize is idempotent for the same folder, compared as a full path ignoring case; a
        /// different folder throws. The first successful call fixes all paths, the installation id
        /// and the loaded state for the rest of the process.
        /// </summary>
        internal static void Initialize(string root)
        {
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentException(W6320LicenseText.T("Datenordner für die W-Lizenz fehlt."), "root");
            // GetFullPath makes relative and absolute forms of the same folder compare equal.
            string normalized = Path.GetFullPath(root);
            lock (Gate)
            {
                if (!string.IsNullOrWhiteSpace(dataRoot))
                {
                    if (!string.Equals(dataRoot, normalized, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(W6320LicenseText.T("Die W-Lizenz wurde bereits für einen anderen Datenordner initialisiert."));
                    return;
                }
                // The folder is created before the mutex is taken, because
                // BuildLicenseStateMutexName uses dataRoot.
                Directory.CreateDirectory(normalized);
                dataRoot = normalized;
                // Fixed file names below the data root; the mirrors and the bootstrap journal are
                // derived by appending suffixes to the main names.
                installedLicenseFile = Path.Combine(dataRoot, "pro-lizenz-w6320.dat");
                installedLicenseMirrorFile = installedLicenseFile + ".mirror";
                installationIdentityFile = Path.Combine(dataRoot, "installation-w6320.dat");
                installationIdentityMirrorFile = installationIdentityFile + ".mirror";
                installationBootstrapFile = installationIdentityFile + ".bootstrap";
                installationBootstrapMirrorFile = installationBootstrapFile + ".mirror";
                licenseBindingFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding");
                licenseBindingMirrorFile = licenseBindingFile + ".mirror";
                licenseBindingMarkerFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding.protected");
                licenseBindingMarkerMirrorFile = licenseBindingMarkerFile + ".mirror";
                licenseTransactionFile = Path.Combine(dataRoot, "pro-lizenz-w6320.txn");
                licenseTransactionMirrorFile = licenseTransactionFile + ".mirror";
                legacyNetworkMigrationFile = Path.Combine(dataRoot, "netzwerk-w6100.migration-w6320");
                legacyNetworkMigrationMirrorFile = legacyNetworkMigrationFile + ".mirror";
                networkStateInitializationFile = Path.Combine(dataRoot, "netzwerk-w6100.initialization-w6320");
                networkStateInitializationMirrorFile = networkStateInitializationFile + ".mirror";
                // Any failure inside this block restores the uninitialized state so that
                // IsInitialized is false and a later Initialize can try again.
                try
                {
                    using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                        if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                            throw new InvalidOperationException("Die geschützte W-Lizenzverwaltung wird gerade von einem anderen Prozess initialisiert.");
                        try
                        {
                            // The id must be resolved first, because every later reader compares
                            // record ids against installationId and most entropies include it.
                            installationId = LoadOrRecoverInstallationIdLocked();
                            // The license move component receives the resolved id before any
                            // license state is loaded.
                            W1101LicenseMove.Initialize(dataRoot, installationId);
                            // Bind all protected files to the resolved installation id.
                            LoadRecoveredLicenseStateLocked();
                            // Both network records are loaded only after the license state, under
                            // the same mutex hold.
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally { try { stateMutex.ReleaseMutex(); } catch { } }
                    }
                }
                catch
                {
                    // Every field is reset, including the cached license and binding, before the
                    // exception is rethrown to the caller.
                    dataRoot = "";
                    installedLicenseFile = "";
                    installedLicenseMirrorFile = "";
                    installationIdentityFile = "";
                    installationIdentityMirrorFile = "";
                    installationBootstrapFile = "";
                    installationBootstrapMirrorFile = "";
                    licenseBindingFile = "";
                    licenseBindingMirrorFile = "";
                    licenseBindingMarkerFile = "";
                    licenseBindingMarkerMirrorFile = "";
                    licenseTransactionFile = "";
                    licenseTransactionMirrorFile = "";
                    legacyNetworkMigrationFile = "";
                    legacyNetworkMigrationMirrorFile = "";
                    networkStateInitializationFile = "";
                    networkStateInitializationMirrorFile = "";
                    installationId = "";
                    legacyNetworkMigrationAuthorized = false;
                    networkStateInitializationPhase = W6320NetworkInitializationPhase.None;
                    networkStateInitializationBarrier = false;
                    networkStateInitializationCompleted = false;
                    storedLicenseIntegrityKey = "";
                    licenseBindingIntegrityKey = "";
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reloads the license and network state from disk so changes made by another process
        /// become visible.
        /// </summary>
        internal static void Refresh()
        {
            lock (Gate)
            {
                try
                {
                    // Calling Refresh before Initialize lands in the catch below, so it also drops
                    // the cached license and sets the binding message.
                    EnsureInitialized();
                    using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                        // Another process currently holding the state lock is not
                        // waited for; the caller can poll again later.
                        if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.Zero)) return;
                        try
                        {
                            // Runs the same journal recovery and binding checks as Initialize.
                            LoadRecoveredLicenseStateLocked();
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally { try { stateMutex.ReleaseMutex(); } catch { } }
                    }
                }
                catch
                {
                    // On failure the cached license falls back to Standard and a binding message
                    // is set if none was recorded, so AdditionalWorkstations no longer counts the
                    // personalized license.
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    if (!HasIntegrityFailureLocked())
                        licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    throw;
                }
            }
        }

        /// <summary>
        /// Callers must hold Gate. Either message being non-blank counts as a failure.
        /// </summary>
        private static bool HasIntegrityFailureLocked()
        {
            return !string.IsNullOrWhiteSpace(licenseBindingIntegrityKey) || !string.IsNullOrWhiteSpace(storedLicenseIntegrityKey);
        }

        /// <summary>
        /// Reports every outcome through the result object instead of throwing. The mutex hold
        /// covers reading the file, comparing it with the persisted state and the transactional
        /// save.
        /// </summary>
        internal static W6320LicenseImportResult ImportFile(string path)
        {
            W6320LicenseImportResult result = new W6320LicenseImportResult();
            // A pending role change or a move deactivation rejects the import before any file is
            // touched.
            if (W1101RoleSetup.RoleChangePending)
                return Failure(result, W1101RoleSetupWords.PendingMessage);
            if (W1101LicenseMove.IsDeactivated)
                return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
            lock (Gate)
            {
                // The mutex is created inside the try so that an uninitialized manager becomes a
                // failure result, not an exception.
                Mutex stateMutex;
                try
                {
                    EnsureInitialized();
                    // Deactivation is checked again here and after the mutex wait, because it can
                    // change while this thread waits.
                    if (W1101LicenseMove.IsDeactivated)
                        return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                    stateMutex = new Mutex(false, BuildLicenseStateMutexName());
                }
                catch (Exception ex)
                {
                    return Failure(result, W6320LicenseText.T("Die W-Freischaltdatei konnte nicht übernommen werden: ") + ex.Message);
                }
                using (stateMutex)
                {
                    bool acquired = false;
                    try
                    {
                        // Same abandoned-mutex rule as WaitForLicenseStateMutex, but acquired is
                        // tracked so that only an owned mutex is released in the finally.
                        try { acquired = stateMutex.WaitOne(TimeSpan.FromSeconds(30)); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired)
                            return Failure(result, "Ein anderer W-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.");
                        if (W1101LicenseMove.IsDeactivated)
                            return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                        // Reloads under the mutex so the checks below compare against what another
                        // process may have just committed, not a stale cache.
                        LoadRecoveredLicenseStateLocked();
                        // Only a binding failure blocks here. A stored-license failure leaves
                        // current as Standard, and a successful import rewrites the license pair,
                        // after which LoadInstalledLicense clears that message.
                        if (!string.IsNullOrWhiteSpace(licenseBindingIntegrityKey))
                            return Failure(result, "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.");
                        // Extension check on the raw argument, compared ignoring case.
                        if (string.IsNullOrWhiteSpace(path) ||
                            !string.Equals(Path.GetExtension(path), ".wliz", StringComparison.OrdinalIgnoreCase))
                            return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        string fullPath;
                        // Example: a path of the form C:\folder\file.wliz on a local fixed drive
                        // passes; a UNC path, a drive-relative path or a path with a link in it
                        // fails.
                        if (!TryGetSecureLocalLicensePath(path, out fullPath) || !LicenseImportPathHasNoReparsePoints(fullPath))
                            return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        byte[] rawBytes;
                        // FileShare.Read keeps other writers out while the bytes are read.
                        using (FileStream input = new FileStream(
                            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                            4096, FileOptions.SequentialScan))
                        {
                            // The reparse walk runs again after opening and after reading, so a
                            // link swapped in between the earlier check and the open is still
                            // rejected.
                            if (!LicenseImportPathHasNoReparsePoints(fullPath))
                                return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                            // Returns exactly the file's bytes or throws InvalidDataException for
                            // sizes outside 1 to 65536 bytes.
                            rawBytes = ReadLicenseImportBytesBounded(input);
                            if (!LicenseImportPathHasNoReparsePoints(fullPath))
                                return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        }
                        // The strict decoder throws DecoderFallbackException on invalid UTF-8,
                        // which the catch below maps to its own message. A BOM is kept as a
                        // character and rejected by the parser.
                        string text = new UTF8Encoding(false, true).GetString(rawBytes);
                        W6320LicenseState parsed;
                        string error;
                        if (!TryParseAndVerify(text, out parsed, out error)) return Failure(result, error);
                        // The durable binding checks run even when current is Standard after an
                        // integrity problem, so family, highest stage and latest issue time cannot
                        // go backwards through a damaged license copy.
                        if (currentBinding.Exists && !string.Equals(parsed.LicenseId, currentBinding.LicenseId, StringComparison.Ordinal))
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // Example: a binding with highest stage 3 rejects a file for +2 and sets
                        // DowngradeRejected.
                        if (currentBinding.Exists && parsed.AdditionalWorkstations < currentBinding.HighestAdditionalWorkstations)
                        {
                            result.DowngradeRejected = true;
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // An equal issue time passes; only a strictly older file is rejected.
                        if (currentBinding.Exists && parsed.IssuedUtc < currentBinding.LatestIssuedUtc)
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // The same three checks are repeated against the currently loaded license.
                        if (current.IsValid && !string.Equals(parsed.LicenseId, current.LicenseId, StringComparison.Ordinal))
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        if (current.IsValid && parsed.AdditionalWorkstations < current.AdditionalWorkstations)
                        {
                            result.DowngradeRejected = true;
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        if (current.IsValid && parsed.IssuedUtc < current.IssuedUtc)
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        // SourceText equals the accepted file text exactly, so the same file is
                        // reported as already active and nothing is written. A different file at
                        // the same stage goes on to the save.
                        if (current.IsValid &&
                            string.Equals(parsed.LicenseId, current.LicenseId, StringComparison.Ordinal) &&
                            parsed.AdditionalWorkstations == current.AdditionalWorkstations &&
                            string.Equals(parsed.SourceText, current.SourceText, StringComparison.Ordinal))
                        {
                            result.Success = true;
                            result.AlreadyActive = true;
                            result.State = Clone(current);
                            result.Message = W6320LicenseText.T("Diese W-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.");
                            return result;
                        }
                        // The save replaces current only after the whole transaction reads back
                        // equal; any throw there ends in the generic catch below.
                        current = SaveInstalledLicenseTransactional(parsed.SourceText, parsed);
                        result.Success = true;
                        result.State = Clone(current);
                        // StatusText is read after current was replaced, so the message shows the
                        // new stage.
                        result.Message = string.Format(
                            CultureInfo.CurrentCulture,
                            W6320LicenseText.T("W wurde erfolgreich als {0} freigeschaltet."),
                            StatusText);
                        return result;
                    }
                    catch (FileNotFoundException)
                    {
                        // These two exceptions come from the path walk or the open when a file or
                        // folder is missing.
                        return Failure(result, "Die W-Freischaltdatei wurde nicht gefunden.");
                    }
                    catch (DirectoryNotFoundException)
                    {
                        return Failure(result, "Die W-Freischaltdatei wurde nicht gefunden.");
                    }
                    catch (DecoderFallbackException)
                    {
                        return Failure(result, "Die W-Freischaltdatei ist nicht gültig UTF-8-codiert.");
                    }
                    catch (Exception ex)
                    {
                        return Failure(result, W6320LicenseText.T("Die W-Freischaltdatei konnte nicht übernommen werden: ") + ex.Message);
                    }
                    finally
                    {
                        // The mutex is released only when it was acquired, including the abandoned
                        // case.
                        if (acquired) { try { stateMutex.ReleaseMutex(); } catch { } }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only absolute drive-letter paths of the form X:\ on a local drive, rejecting
        /// surrounding whitespace, UNC prefixes, drive-relative forms and any further colon, which
        /// would name an NTFS alternate data stream. On success fullPath holds the normalized path.
        /// </summary>
        private static bool TryGetSecureLocalLicensePath(string path, out string fullPath)
        {
            fullPath = "";
            if (string.IsNullOrWhiteSpace(path) ||
                !string.Equals(path, path.Trim(), StringComparison.Ordinal) ||
                path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) ||
                path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || path.IndexOf(':', 2) >= 0 ||
                (path[2] != Path.DirectorySeparatorChar && path[2] != Path.AltDirectorySeparatorChar))
                return false;
            string candidate, root;
            // GetFullPath resolves "." and ".." segments, and the checks below run again on the
            // result.
            try { candidate = Path.GetFullPath(path); }
            catch { return false; }
            if (!Path.IsPathRooted(candidate) || candidate.StartsWith("\\\\", StringComparison.Ordinal) ||
                candidate.StartsWith("//", StringComparison.Ordinal) || candidate.IndexOf(':', 2) >= 0 ||
                !string.Equals(Path.GetExtension(candidate), ".wliz", StringComparison.OrdinalIgnoreCase))
                return false;
            root = Path.GetPathRoot(candidate);
            if (string.IsNullOrWhiteSpace(root) || root.Length < 3 || !char.IsLetter(root[0]) ||
                root[1] != ':' || (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))
                return false;
            try
            {
                // Network, Unknown and NoRootDirectory drives are refused; DriveInfo errors also
                // count as refusal.
                DriveType driveType = new DriveInfo(root).DriveType;
                if (driveType == DriveType.Network || driveType == DriveType.Unknown || driveType == DriveType.NoRootDirectory)
                    return false;
            }
            catch { return false; }
            fullPath = candidate;
            return true;
        }

        /// <summary>
        /// Walks the path from the root one segment at a time. It fails if any part, the root
        /// included, is a reparse point, if a middle part is not a directory, or if the last part
        /// is a directory. Example: for C:\A\b.wliz it checks C:\, then C:\A as a directory, then
        /// C:\A\b.wliz as a file.
        /// </summary>
        private static bool LicenseImportPathHasNoReparsePoints(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return false;
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root)) return false;
            // DriveInfo and File.GetAttributes can throw for missing paths; ImportFile turns those
            // exceptions into failure results.
            DriveType driveType = new DriveInfo(root).DriveType;
            if (driveType == DriveType.Network || driveType == DriveType.Unknown || driveType == DriveType.NoRootDirectory)
                return false;
            FileAttributes rootAttributes = File.GetAttributes(root);
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0 ||
                (rootAttributes & FileAttributes.Directory) == 0)
                return false;
            // Empty segments from doubled separators are dropped, so C:\A\\b.wliz is checked as
            // C:\A\b.wliz.
            string[] segments = fullPath.Substring(root.Length).Split(
                new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return false;
            string cursor = root;
            for (int i = 0; i < segments.Length; i++)
            {
                cursor = Path.Combine(cursor, segments[i]);
                FileAttributes attributes = File.GetAttributes(cursor);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    return false;
                bool final = i == segments.Length - 1;
                bool directory = (attributes & FileAttributes.Directory) != 0;
                if ((final && directory) || (!final && !directory))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole stream into memory with strict bounds and compares the length before and
        /// after the read. Example: a declared 1200 bytes, 1200 read and a final length of 1200
        /// give a 1200-byte array; a file that changes size during the read is rejected.
        /// </summary>
        private static byte[] ReadLicenseImportBytesBounded(FileStream stream)
        {
            if (stream == null || !stream.CanRead || stream.Position != 0)
                throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));
            long declaredLength = stream.Length;
            if (declaredLength <= 0 || declaredLength > MaximumLicenseBytes)
                throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));
            // The buffer holds one byte more than the limit, so a file that grew past 65536 bytes
            // shows as offset greater than the maximum instead of being truncated.
            byte[] buffer = new byte[MaximumLicenseBytes + 1];
            int offset = 0, read;
            while (offset < buffer.Length)
            {
                read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0) break;
                offset += read;
            }
            long finalLength = stream.Length;
            // All four conditions must hold: the length did not change, at least one byte was
            // read, the limit was kept, and the byte count equals the final length.
            if (finalLength != declaredLength || offset <= 0 || offset > MaximumLicenseBytes || offset != finalLength)
                throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));
            byte[] exact = new byte[offset];
            Buffer.BlockCopy(buffer, 0, exact, 0, offset);
            return exact;
        }

        /// <summary>
        /// Builds a global mutex name from the compatibility customer id and the data root.
        /// Trailing separators are trimmed and the text is upper-cased, so differently written
        /// forms of the same folder share one mutex.
        /// </summary>
        private static string BuildLicenseStateMutexName()
        {
            string canonicalRoot = (dataRoot ?? "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            byte[] seed = Sha256("W-LIZENZ-STATE-1|" +
                W1703EditionConfig.CompatibilityCustomerId + "|" + canonicalRoot);
            StringBuilder builder = new StringBuilder(32);
            // The first 16 hash bytes give 32 lowercase hex characters after the fixed prefix.
            for (int i = 0; i < 16 && i < seed.Length; i++)
                builder.Append(seed[i].ToString("x2", CultureInfo.InvariantCulture));
            // The Global namespace makes the mutex visible across Windows sessions, not only
            // within one session.
            return "Global\\SyraLio-W6320-License-" + builder;
        }

        private static bool WaitForLicenseStateMutex(Mutex stateMutex, TimeSpan timeout)
        {
            if (stateMutex == null) throw new ArgumentNullException("stateMutex");
            // When WaitOne throws AbandonedMutexException in .NET, the calling thread already owns
            // the mutex, so returning true keeps the later ReleaseMutex balanced.
            try
            {
                // An abandoned mutex is recovered; every prepared journal is
                // verified before use.
                return stateMutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// Entry point for imported files: the issue time may be at most 10 minutes ahead of the
        /// current clock. Stored copies and journals are re-verified through the core method
        /// without that limit.
        /// </summary>
        internal static bool TryParseAndVerify(string text, out W6320LicenseState state, out string error)
        {
            return TryParseAndVerifyCore(text, true, out state, out error);
        }

        /// <summary>
        /// Checks text of exactly eight KEY=value lines in a fixed order, separated by single LF
        /// characters and ending in exactly one LF. Then it checks each field, verifies the RSA
        /// signature over the first seven lines and returns a state whose SourceText equals the
        /// accepted text.
        /// </summary>
        private static bool TryParseAndVerifyCore(
            string text,
            bool enforceCurrentClockLimit,
            out W6320LicenseState state,
            out string error)
        {
            state = W6320LicenseState.Standard();
            error = "";
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "Die W-Freischaltdatei ist leer.";
                return false;
            }
            if (text.IndexOf('\0') >= 0)
            {
                error = "Die W-Freischaltdatei enthält unzulässige Zeichen.";
                return false;
            }
            // A leading BOM or any tab is rejected before the general control-character scan.
            if ((text.Length > 0 && text[0] == '\uFEFF') || text.IndexOf('\t') >= 0)
            {
                error = "Die W-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen.";
                return false;
            }
            // Every control character except CR and LF is rejected here; CR is rejected right
            // after, so CRLF files fail too.
            foreach (char ch in text)
                if (char.IsControl(ch) && ch != '\r' && ch != '\n')
                {
                    error = "Die W-Freischaltdatei enthält unzulässige Steuerzeichen.";
                    return false;
                }
            if (text.IndexOf('\r') >= 0)
            {
                error = "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche.";
                return false;
            }
            // Exactly one trailing LF is required; two or more are rejected.
            if (!text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
            {
                error = "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche.";
                return false;
            }
            // The final LF is dropped, and the remaining text must neither start nor end with LF,
            // which excludes blank first and last lines.
            string signedText = text.Substring(0, text.Length - 1);
            if (signedText.Length == 0 || signedText.StartsWith("\n", StringComparison.Ordinal) ||
                signedText.EndsWith("\n", StringComparison.Ordinal))
            {
                error = "Die W-Freischaltdatei besitzt unzulässige Leerzeilen.";
                return false;
            }
            // A blank line in the middle produces an extra or empty entry and fails the count or
            // the separator check below.
            string[] lines = signedText.Split('\n');
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] expectedKeys = new string[] {
                "FORMAT", "PRODUKT", "KUNDEN_ID", "LIZENZ_ID", "AUSGESTELLT_UTC",
                "ZUSAETZLICHE_ARBEITSPLAETZE", "SIGNATUR_ALGORITHMUS", "SIGNATUR" };
            if (lines.Length != expectedKeys.Length)
            {
                error = "Die W-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau.";
                return false;
            }
            for (int i = 0; i < lines.Length; i++)
            {
                // The first '=' splits key and value, so Base64 padding '=' in the signature value
                // stays in the value. A position of 0 or -1 means an empty key or no separator.
                int separator = lines[i].IndexOf('=');
                if (separator <= 0)
                {
                    error = "Die W-Freischaltdatei enthält eine ungültige Zeile.";
                    return false;
                }
                string key = lines[i].Substring(0, separator);
                string value = lines[i].Substring(separator + 1);
                // Keys must appear in the expected order. Values must be non-blank with no
                // surrounding whitespace, and a repeated key is rejected.
                if (!string.Equals(key, expectedKeys[i], StringComparison.Ordinal) || fields.ContainsKey(key) ||
                    string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
                    value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0)
                {
                    error = "Die W-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung.";
                    return false;
                }
                fields.Add(key, value);
            }
            if (!string.Equals(fields["FORMAT"], LicenseFormat, StringComparison.Ordinal))
            { error = "Das Format der W-Freischaltdatei wird nicht unterstützt."; return false; }
            if (!string.Equals(fields["PRODUKT"], Product, StringComparison.Ordinal))
            { error = "Die Freischaltdatei gehört nicht zum Produkt W."; return false; }
            // Either the edition's customer id or its compatibility customer id is accepted, and
            // the resulting state always carries the edition's CustomerId.
            bool universalCustomer = string.Equals(
                fields["KUNDEN_ID"], W1703EditionConfig.CustomerId, StringComparison.Ordinal);
            bool compatibilityCustomer = string.Equals(
                fields["KUNDEN_ID"], W1703EditionConfig.CompatibilityCustomerId, StringComparison.Ordinal);
            if (!universalCustomer && !compatibilityCustomer)
            { error = "Die Freischaltdatei gehört nicht zu dieser personalisierten W."; return false; }
            // License ids are 16 to 96 characters of A-Z, a-z, 0-9, '-' or '_'.
            if (!IsSafeIdentifier(fields["LIZENZ_ID"], 16, 96))
            { error = "Die Lizenzkennung der W-Freischaltdatei ist ungültig."; return false; }
            string expectedLicenseFamilyId = W1703EditionConfig.ExpectedLicenseFamilyId;
            // The id must also equal the family this build expects. A non-personalized build, the
            // placeholder value or an ill-formed expected id rejects every file.
            if (!W1703EditionConfig.Personalized ||
                string.Equals(expectedLicenseFamilyId, "__KEINE_LIZENZFAMILIE__", StringComparison.Ordinal) ||
                !IsSafeIdentifier(expectedLicenseFamilyId, 16, 96) ||
                !string.Equals(fields["LIZENZ_ID"], expectedLicenseFamilyId, StringComparison.Ordinal))
            { error = "Die Lizenzkennung der W-Freischaltdatei ist ungültig."; return false; }
            if (!string.Equals(fields["SIGNATUR_ALGORITHMUS"], SignatureAlgorithm, StringComparison.Ordinal))
            { error = "Das Signaturverfahren der W-Freischaltdatei wird nicht unterstützt."; return false; }
            DateTime issuedUtc;
            // The timestamp must match the exact UTC pattern with a trailing Z and is read as UTC.
            if (!DateTime.TryParseExact(
                    fields["AUSGESTELLT_UTC"], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out issuedUtc))
            { error = "Der Ausstellungszeitpunkt der W-Freischaltdatei ist ungültig."; return false; }
            // The 10-minute allowance covers small clock differences between the issuer and this
            // machine.
            if (enforceCurrentClockLimit && issuedUtc > DateTime.UtcNow.AddMinutes(10))
            { error = "Der Ausstellungszeitpunkt der W-Freischaltdatei liegt unzulässig in der Zukunft."; return false; }
            int workstations;
            // NumberStyles.None rejects signs, whitespace and separators, so only the digits 1 to
            // 4 in some form get past this step.
            if (!int.TryParse(
                    fields["ZUSAETZLICHE_ARBEITSPLAETZE"], NumberStyles.None,
                    CultureInfo.InvariantCulture, out workstations) ||
                workstations < 1 || workstations > 4)
            { error = "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein."; return false; }
            // The canonical check rejects forms such as "03", which parse to 3 but do not
            // round-trip to the same text.
            if (!string.Equals(
                    fields["ZUSAETZLICHE_ARBEITSPLAETZE"],
                    workstations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            { error = "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise."; return false; }
            byte[] signature;
            try { signature = Convert.FromBase64String(fields["SIGNATUR"]); }
            catch { error = "Die Signatur der W-Freischaltdatei ist ungültig codiert."; return false; }
            // 384 bytes is a 3072-bit RSA signature. Re-encoding must reproduce the field exactly,
            // which rejects Base64 with extra padding or whitespace.
            if (signature.Length != 384 || !string.Equals(Convert.ToBase64String(signature), fields["SIGNATUR"], StringComparison.Ordinal))
            { error = "Die Signatur der W-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung."; return false; }
            // The signed data is the first seven lines joined with LF and no trailing LF, the same
            // bytes as the file without its SIGNATUR line and last newline.
            string signedData = string.Join("\n", new string[] {
                "FORMAT=" + fields["FORMAT"],
                "PRODUKT=" + fields["PRODUKT"],
                "KUNDEN_ID=" + fields["KUNDEN_ID"],
                "LIZENZ_ID=" + fields["LIZENZ_ID"],
                "AUSGESTELLT_UTC=" + fields["AUSGESTELLT_UTC"],
                "ZUSAETZLICHE_ARBEITSPLAETZE=" + fields["ZUSAETZLICHE_ARBEITSPLAETZE"],
                "SIGNATUR_ALGORITHMUS=" + fields["SIGNATUR_ALGORITHMUS"]
            });
            if (!VerifySignature(Encoding.UTF8.GetBytes(signedData), signature))
            { error = "Die digitale Signatur der W-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen."; return false; }
            // SourceText is rebuilt from the verified fields. Because the input had to match this
            // layout exactly, it equals the original text, and hashing SourceText hashes the file
            // content.
            state = new W6320LicenseState {
                IsValid = true,
                CustomerId = W1703EditionConfig.CustomerId,
                LicenseId = fields["LIZENZ_ID"],
                IssuedUtc = DateTime.SpecifyKind(issuedUtc, DateTimeKind.Utc),
                AdditionalWorkstations = workstations,
                SourceText = signedData + "\nSIGNATUR=" + fields["SIGNATUR"] + "\n"
            };
            return true;
        }

        /// <summary>
        /// Imports the fixed public key into a key container that is not persisted and checks an
        /// RSA PKCS#1 v1.5 signature with SHA-256. Any exception, such as a malformed key, counts
        /// as an invalid signature.
        /// </summary>
        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            try
            {
                RSAParameters parameters = new RSAParameters {
                    Modulus = Convert.FromBase64String(PublicModulus),
                    Exponent = Convert.FromBase64String(PublicExponent)
                };
                CspParameters cspParameters = new CspParameters(24); // PROV_RSA_AES
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Decides which installation id this folder owns, in order: a pending bootstrap journal,
        /// readable identity copies, then on first run the old INI, the old id text or a fresh id.
        /// New ids always go through a bootstrap journal, so an interrupted start can be replayed.
        /// </summary>
        private static string LoadOrRecoverInstallationIdLocked()
        {
            W6320IdentityBootstrapState bootstrap;
            // A leftover bootstrap journal means an earlier start stopped midway; it is validated
            // against the current files and then applied again.
            if (TryLoadIdentityBootstrapPairLocked(out bootstrap))
            {
                ValidateIdentityBootstrapReplayLocked(bootstrap);
                return ApplyIdentityBootstrapLocked(bootstrap);
            }

            W6320InstallationIdentityState mainIdentity;
            bool mainIdentityReadable = TryReadInstallationIdentity(installationIdentityFile, out mainIdentity);
            W6320InstallationIdentityState mirrorIdentity;
            bool mirrorIdentityReadable = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirrorIdentity);
            bool mainExists = File.Exists(installationIdentityFile);
            bool mirrorExists = File.Exists(installationIdentityMirrorFile);
            // At least one identity copy decrypted and parsed, so the id is known and only its
            // phase and companions need checking.
            if (mainIdentityReadable || mirrorIdentityReadable)
            {
                // A valid key remains the identity anchor; the higher network
                // phase of both copies is kept.
                if (mainIdentityReadable && mirrorIdentityReadable &&
                    !string.Equals(mainIdentity.InstallationId, mirrorIdentity.InstallationId, StringComparison.Ordinal))
                    throw new InvalidDataException("Die beiden geschützten W-Installationskennungen widersprechen sich.");
                // The main copy supplies the id when readable, and the higher phase of both
                // readable copies wins. Example: main PREPARED and mirror COMPLETED give
                // COMPLETED.
                string anchoredIdentity = mainIdentityReadable ? mainIdentity.InstallationId : mirrorIdentity.InstallationId;
                W6320NetworkInitializationPhase anchoredPhase =
                    mainIdentityReadable ? mainIdentity.NetworkStateInitialization : mirrorIdentity.NetworkStateInitialization;
                if (mirrorIdentityReadable && mirrorIdentity.NetworkStateInitialization > anchoredPhase)
                    anchoredPhase = mirrorIdentity.NetworkStateInitialization;

                // A readable identity normally must have license files beside it. The one
                // exception is a lone main copy in an old format with no mirror and no license
                // files, which is an older installation being upgraded.
                bool licenseArtifactsExist = AnyLicensePersistenceArtifactExists();
                bool pristineLegacyAnchor = mainIdentityReadable && mainIdentity.LegacyFormat &&
                                            !mirrorExists && !licenseArtifactsExist;
                if (!licenseArtifactsExist && !pristineLegacyAnchor)
                    throw new InvalidDataException("Zur geschützten W-Installationskennung fehlt der verbindliche Lizenzanker.");
                if (pristineLegacyAnchor)
                {
                    // For that upgrade the old INI, if present, must carry the same id, and its
                    // hash becomes the migration grant stored in the bootstrap.
                    string mainPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
                    string migrationBackupFile = mainPath + ".bak";
                    string preservedSettingsHash;
                    if (File.Exists(mainPath))
                    {
                        string legacyId;
                        if (!TryReadLegacyNetworkInstallationId(mainPath, out legacyId, out preservedSettingsHash) ||
                            !string.Equals(legacyId, anchoredIdentity, StringComparison.Ordinal))
                            throw new InvalidDataException("Die alten W-Netzwerkeinstellungen besitzen keine eindeutige autoritative Installationskennung.");
                    }
                    else
                    {
                        // A backup without the authoritative INI fails closed
                        // instead of trusting backup content.
                        if (File.Exists(migrationBackupFile))
                            throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
                        // Without an INI the hash stays empty, so the bootstrap yields phase None
                        // and no migration records.
                        preservedSettingsHash = "";
                    }
                    W6320IdentityBootstrapState recoveredBootstrap = new W6320IdentityBootstrapState {
                        InstallationId = anchoredIdentity,
                        LegacyNetworkSettingsHash = preservedSettingsHash
                    };
                    // The bootstrap is written before it is applied so that a stop in between
                    // resumes with the same id and hash.
                    WriteIdentityBootstrapPairLocked(recoveredBootstrap);
                    return ApplyIdentityBootstrapLocked(recoveredBootstrap);
                }
                // The pair is rewritten when only one copy is readable, when either copy uses an
                // old format, or when the phases differ. The rewrite uses the current format and
                // the higher phase.
                if (!mainIdentityReadable || !mirrorIdentityReadable ||
                    (mainIdentityReadable && mainIdentity.LegacyFormat) || (mirrorIdentityReadable && mirrorIdentity.LegacyFormat) ||
                    (mainIdentityReadable && mirrorIdentityReadable && mainIdentity.NetworkStateInitialization != mirrorIdentity.NetworkStateInitialization))
                    WriteInstallationIdentityPairLocked(anchoredIdentity, anchoredPhase);
                // No rewrite happens when both copies are current and equal; the phase is only
                // mirrored into memory.
                networkStateInitializationPhase = anchoredPhase;
                return anchoredIdentity;
            }
            // DPAPI with the CurrentUser scope also makes copies created by another Windows user
            // unreadable, and they end here as well.
            if (mainExists || mirrorExists)
            {
                // A key that exists but cannot be authenticated is not first run.
                // Regenerating it would give an attacker a freshness reset.
                throw new InvalidDataException(W6320LicenseText.T(
                    "Die gespeicherte W-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer."));
            }
            // Never create a new anchor beside any protected license persistence
            // file. After deleting both identity keys, those files would look like
            // a valid first-run installation and a copied license could be
            // adopted by attacker-controlled new DPAPI files.
            if (AnyLicensePersistenceArtifactExists())
                throw new InvalidDataException("Lizenzartefakte sind vorhanden, aber beide geschützten W-Installationskennungen fehlen.");
            // Ownership order: 1. authoritative old ini, 2. a lone backup stops,
            // 3. original W1 id text, 4. only true first run mints a fresh key.
            string migrationMainPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
            string migrationBackup = migrationMainPath + ".bak";
            string legacyInstallationId;
            string settingsHash;
            // The INI is the first source of an id on a true first run; a malformed INI stops
            // startup instead of falling back.
            if (File.Exists(migrationMainPath))
            {
                if (!TryReadLegacyNetworkInstallationId(migrationMainPath, out legacyInstallationId, out settingsHash))
                    throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei ist mehrdeutig oder beschädigt; ihre Installationskennung wurde nicht übernommen.");
            }
            else if (File.Exists(migrationBackup))
            {
                // A .bak can survive while the primary ini is missing.
                throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
            }
            else
            {
                // Without INI or backup, the id comes from the old id text file if present,
                // otherwise a fresh one; both come from W1101LicenseMove.
                string legacyIdFile = Path.Combine(dataRoot, "W1-INSTALLATIONS-ID.txt");
                legacyInstallationId = File.Exists(legacyIdFile)
                    ? W1101LicenseMove.ReadLegacyUniversalInstallationId(legacyIdFile)
                    : W1101LicenseMove.CreateFreshInstallationId(dataRoot);
                // No INI means no migration hash, so the bootstrap leads to phase None.
                settingsHash = "";
            }
            W6320IdentityBootstrapState newBootstrap = new W6320IdentityBootstrapState {
                InstallationId = legacyInstallationId,
                LegacyNetworkSettingsHash = settingsHash
            };
            WriteIdentityBootstrapPairLocked(newBootstrap);
            return ApplyIdentityBootstrapLocked(newBootstrap);
        }

        /// <summary>
        /// Checks that replaying a bootstrap journal cannot rewind existing state. It sets
        /// installationId to the journal's id, because the genesis check below reads records that
        /// carry and are keyed by that id.
        /// </summary>
        private static void ValidateIdentityBootstrapReplayLocked(W6320IdentityBootstrapState bootstrap)
        {
            if (bootstrap == null) throw new ArgumentNullException("bootstrap");
            Guid parsedId;
            // Bootstrap ids must be 32 hex digits in GUID "N" form.
            if (!Guid.TryParseExact(bootstrap.InstallationId, "N", out parsedId))
                throw new InvalidDataException("Ungültiges W-Identitätsjournal.");
            W6320InstallationIdentityState mainIdentity;
            bool mainReadable = TryReadInstallationIdentity(installationIdentityFile, out mainIdentity);
            W6320InstallationIdentityState mirrorIdentity;
            bool mirrorReadable = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirrorIdentity);
            bool mainExists = File.Exists(installationIdentityFile);
            bool mirrorExists = File.Exists(installationIdentityMirrorFile);

            // With no readable identity, replay is allowed only while no identity file and no
            // license or network record exists at all, which is the state before the first write
            // of ApplyIdentityBootstrapLocked.
            if (!mainReadable && !mirrorReadable)
            {
                // A replayed pre-apply journal must not rewind an existing
                // anchor or overwrite a same-path license after bootstrap
                // cleanup. It may resume only the exact genesis phase.
                if (mainExists || mirrorExists || AnyLicensePersistenceArtifactExists())
                    throw new InvalidDataException("Ein wieder eingespieltes W-Identitätsjournal darf vorhandene Identitäts- oder Lizenzanker nicht zurücksetzen.");
                installationId = bootstrap.InstallationId;
                return;
            }
            // Every readable copy must carry the journal's id, and readable copies must agree with
            // each other.
            if ((mainReadable && !string.Equals(mainIdentity.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal)) ||
                (mirrorReadable && !string.Equals(mirrorIdentity.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal)) ||
                (mainReadable && mirrorReadable && !string.Equals(mainIdentity.InstallationId, mirrorIdentity.InstallationId, StringComparison.Ordinal)))
                throw new InvalidDataException("Das W-Identitätsjournal widerspricht der bereits geschützten Installationskennung.");

            // A journal with a migration hash stands for phase Completed, one without for None,
            // the same mapping ApplyIdentityBootstrapLocked uses.
            W6320NetworkInitializationPhase bootstrapPhase = string.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None
                : W6320NetworkInitializationPhase.Completed;
            W6320NetworkInitializationPhase observed = mainReadable ? mainIdentity.NetworkStateInitialization : mirrorIdentity.NetworkStateInitialization;
            if (mirrorReadable && mirrorIdentity.NetworkStateInitialization > observed)
                observed = mirrorIdentity.NetworkStateInitialization;
            // An unreadable copy never counts as legacy for resetting the
            // other copy's monotonic phase.
            bool everyRecordLegacy = (!mainReadable || mainIdentity.LegacyFormat) &&
                                     (!mirrorReadable || mirrorIdentity.LegacyFormat);
            // Normally the stored phase already equals the journal phase, because
            // ApplyIdentityBootstrapLocked writes the identity first. Example of the single
            // allowed difference: all readable copies in an old format at None, the journal at
            // Completed, and no license files.
            if (observed != bootstrapPhase)
            {
                // Only an all-legacy no-phase record may be replayed towards the
                // completed bootstrap phase, and only without license artifacts.
                if (!everyRecordLegacy ||
                    observed != W6320NetworkInitializationPhase.None ||
                    bootstrapPhase != W6320NetworkInitializationPhase.Completed ||
                    AnyLicensePersistenceArtifactExists())
                    throw new InvalidDataException("Ein altes W-Identitätsjournal darf die monotone Netzwerkphase nicht zurücksetzen.");
            }
            installationId = bootstrap.InstallationId;
            // Only genesis-level license records may exist when a journal is replayed with a
            // readable identity.
            ValidateBootstrapGenesisPersistenceLocked();
        }

        /// <summary>
        /// Fails unless the license state is still at genesis. There may be no installed license or
        /// transaction files, any binding or anchor copy must equal the empty genesis state, and no
        /// other pro-lizenz-w6320.* file may exist.
        /// </summary>
        private static void ValidateBootstrapGenesisPersistenceLocked()
        {
            if (File.Exists(installedLicenseFile) || File.Exists(installedLicenseMirrorFile) ||
                File.Exists(licenseTransactionFile) || File.Exists(licenseTransactionMirrorFile))
                throw new InvalidDataException("Ein W-Identitätsjournal darf einen vorhandenen Lizenzstand nicht auf Genesis zurücksetzen.");
            // Genesis is the empty binding with Bound=0 and generation 0, which
            // WriteLicensePersistenceGenesisLocked writes before any import.
            W6320LicenseBindingState genesis = W6320LicenseBindingState.Empty();
            W6320LicenseBindingState loadedState;
            foreach (string path in new string[] { licenseBindingFile, licenseBindingMirrorFile })
                if (File.Exists(path))
                {
                    if (!TryReadLicenseBinding(path, out loadedState) ||
                        !LicensePersistenceStatesEqual(genesis, loadedState))
                        throw new InvalidDataException("Ein W-Identitätsjournal darf eine vorhandene Lizenzbindung nicht auf Genesis zurücksetzen.");
                }
            foreach (string path in new string[] { licenseBindingMarkerFile, licenseBindingMarkerMirrorFile })
                if (File.Exists(path))
                {
                    if (!TryReadLicenseAnchor(path, out loadedState) ||
                        !LicensePersistenceStatesEqual(genesis, loadedState))
                        throw new InvalidDataException("Ein W-Identitätsjournal darf einen vorhandenen Lizenzanker nicht auf Genesis zurücksetzen.");
                }
            // Any other license file in the data folder blocks the genesis write.
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
                if (!string.Equals(path, licenseBindingFile, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path, licenseBindingMirrorFile, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path, licenseBindingMarkerFile, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(path, licenseBindingMarkerMirrorFile, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Ein W-Identitätsjournal darf unbekannte Lizenzartefakte nicht überschreiben.");
        }

        /// <summary>
        /// Returns false when no journal copy exists and throws when both copies are unreadable or
        /// disagree. A single readable copy is written back to both paths before it is returned.
        /// </summary>
        private static bool TryLoadIdentityBootstrapPairLocked(out W6320IdentityBootstrapState state)
        {
            state = null;
            bool mainExists = File.Exists(installationBootstrapFile);
            bool mirrorExists = File.Exists(installationBootstrapMirrorFile);
            if (!mainExists && !mirrorExists) return false;
            W6320IdentityBootstrapState main;
            bool mainReadable = TryReadIdentityBootstrap(installationBootstrapFile, out main);
            W6320IdentityBootstrapState mirror;
            bool mirrorReadable = TryReadIdentityBootstrap(installationBootstrapMirrorFile, out mirror);
            if (!mainReadable && !mirrorReadable)
                throw new InvalidDataException("Das geschützte W-Identitätsjournal ist beschädigt.");
            if (mainReadable && mirrorReadable && !IdentityBootstrapsEqual(main, mirror))
                throw new InvalidDataException("Die Spiegel des geschützten W-Identitätsjournals widersprechen sich.");
            state = mainReadable ? main : mirror;
            if (!mainReadable || !mirrorReadable) WriteIdentityBootstrapPairLocked(state);
            return true;
        }

        /// <summary>
        /// Reads a three-line journal protected with InstallationEntropy, which does not include
        /// installationId because the id is what these records supply. The hash may be empty or 64
        /// uppercase hex digits.
        /// </summary>
        private static bool TryReadIdentityBootstrap(string path, out W6320IdentityBootstrapState state)
        {
            state = null;
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, InstallationEntropy(), MaximumLicenseBytes, out protectedBytes)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(protectedBytes), 3, out lines) ||
                    lines[0] != "W-INSTALLATION-BOOTSTRAP-1" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LegacyNetworkSettingsHash=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string hash = lines[2].Substring("LegacyNetworkSettingsHash=".Length);
                Guid parsedId;
                if (!Guid.TryParseExact(id, "N", out parsedId) ||
                    (hash.Length != 0 && !IsCanonicalSha256Hex(hash))) return false;
                state = new W6320IdentityBootstrapState { InstallationId = id, LegacyNetworkSettingsHash = hash };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Validates, protects with the current user's DPAPI scope, writes main then mirror, and
        /// rereads both. It throws if either copy does not match the state it was given.
        /// </summary>
        private static void WriteIdentityBootstrapPairLocked(W6320IdentityBootstrapState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            Guid parsedId;
            if (!Guid.TryParseExact(state.InstallationId, "N", out parsedId) ||
                (!string.IsNullOrEmpty(state.LegacyNetworkSettingsHash) && !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash)))
                throw new InvalidDataException("Ungültiges W-Identitätsjournal.");
            string clear = "W-INSTALLATION-BOOTSTRAP-1" + "\n" +
                "InstallationId=" + state.InstallationId + "\n" +
                "LegacyNetworkSettingsHash=" + state.LegacyNetworkSettingsHash + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), InstallationEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationBootstrapFile, protectedBytes);
            ReplaceLicenseFileDurably(installationBootstrapMirrorFile, protectedBytes);
            W6320IdentityBootstrapState main, mirror;
            if (!TryReadIdentityBootstrap(installationBootstrapFile, out main) ||
                !TryReadIdentityBootstrap(installationBootstrapMirrorFile, out mirror) ||
                !IdentityBootstrapsEqual(state, main) || !IdentityBootstrapsEqual(state, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des W-Identitätsjournals ist fehlgeschlagen.");
        }

        /// <summary>
        /// Applies a validated bootstrap: identity pair, in-memory id and phase, genesis binding
        /// and anchor, and the migration and network records when a hash exists, then deletes the
        /// journal. Because the identity is written first, a replay after any later step finds a
        /// readable identity with the matching phase.
        /// </summary>
        private static string ApplyIdentityBootstrapLocked(W6320IdentityBootstrapState bootstrap)
        {
            // Establish the monotone identity anchor before its migration journal is removed.
            W6320NetworkInitializationPhase bootstrapPhase = string.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None
                : W6320NetworkInitializationPhase.Completed;
            WriteInstallationIdentityPairLocked(bootstrap.InstallationId, bootstrapPhase);
            installationId = bootstrap.InstallationId;
            networkStateInitializationPhase = bootstrapPhase;
            // Writing genesis also validates that no other license state exists, so a bootstrap
            // never overwrites an imported license.
            WriteLicensePersistenceGenesisLocked();
            if (!string.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash))
            {
                // The record starts as AUTHORIZED with the INI hash;
                // LoadLegacyNetworkMigrationAuthorizationLocked honors it only while the INI still
                // hashes to that value.
                WriteLegacyNetworkMigrationStatePairLocked(new W6320LegacyNetworkMigrationState {
                    InstallationId = installationId,
                    LegacyNetworkSettingsHash = bootstrap.LegacyNetworkSettingsHash,
                    Completed = false
                });
                // An installation carried over from the old INI is treated as having completed
                // network initialization.
                WriteNetworkStateInitializationPairLocked(new W6320NetworkInitializationState {
                    InstallationId = installationId,
                    Completed = true
                });
            }
            // DeleteReplicatedFilesStrict throws if either copy survives, so the journal is never
            // half removed without an error.
            DeleteReplicatedFilesStrict(installationBootstrapFile, installationBootstrapMirrorFile);
            return installationId;
        }

        private static bool IdentityBootstrapsEqual(W6320IdentityBootstrapState left, W6320IdentityBootstrapState right)
        {
            return left != null && right != null &&
                   string.Equals(left.InstallationId, right.InstallationId, StringComparison.Ordinal) &&
                   string.Equals(left.LegacyNetworkSettingsHash, right.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts three layouts. The oldest is one line of prefix plus id with no newline and
        /// means phase None. W-INSTALLATION-2 has a 0/1 flag, and W-INSTALLATION-3 names the phase.
        /// The first two are marked LegacyFormat so callers rewrite them in the current layout.
        /// </summary>
        private static bool TryReadInstallationIdentity(string path, out W6320InstallationIdentityState state)
        {
            state = null;
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, InstallationEntropy(),
                        MaximumLicenseBytes, out protectedBytes)) return false;
                string clear = new UTF8Encoding(false, true).GetString(protectedBytes);
                // The oldest format stored only this prefix followed by the id.
                string legacyPrefix = "W-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|";
                // In the oldest layout the remainder after the prefix must be exactly the 32-hex
                // id, so even a trailing newline makes the copy unreadable.
                string compatibilityPrefix = clear.StartsWith(legacyPrefix, StringComparison.Ordinal)
                    ? legacyPrefix : "";
                if (!string.IsNullOrEmpty(compatibilityPrefix))
                {
                    string value = clear.Substring(compatibilityPrefix.Length);
                    Guid parsedLegacy;
                    if (!Guid.TryParseExact(value, "N", out parsedLegacy)) return false;
                    state = new W6320InstallationIdentityState {
                        InstallationId = value,
                        NetworkStateInitialization = W6320NetworkInitializationPhase.None,
                        LegacyFormat = true
                    };
                    return true;
                }
                string[] lines;
                if (!TrySplitStrictLines(clear, 4, out lines)) return false;
                // Newer layouts must name the compatibility customer id on line two.
                if (lines[1] != "CustomerId=" + W1703EditionConfig.CompatibilityCustomerId ||
                    !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal)) return false;
                string id = lines[2].Substring("InstallationId=".Length);
                Guid parsed;
                if (!Guid.TryParseExact(id, "N", out parsed)) return false;
                bool legacyThreeState = lines[0] == "W-INSTALLATION-2";
                W6320NetworkInitializationPhase phase;
                if (legacyThreeState)
                {
                    // 0 means fresh-empty is still allowed; 1 means a network
                    // database is anchored.
                    if (!lines[3].StartsWith("NetworkStateEverInitialized=", StringComparison.Ordinal)) return false;
                    string legacyFlag = lines[3].Substring("NetworkStateEverInitialized=".Length);
                    if (legacyFlag != "0" && legacyFlag != "1") return false;
                    phase = legacyFlag == "1"
                        ? W6320NetworkInitializationPhase.Completed
                        : W6320NetworkInitializationPhase.None;
                }
                else
                {
                    if (lines[0] != "W-INSTALLATION-3" ||
                        !lines[3].StartsWith("NetworkStateInitialization=", StringComparison.Ordinal)) return false;
                    // Only the three upper-case names are accepted; anything else makes the copy
                    // unreadable.
                    switch (lines[3].Substring("NetworkStateInitialization=".Length))
                    {
                        case "NONE": phase = W6320NetworkInitializationPhase.None; break;
                        case "PREPARED": phase = W6320NetworkInitializationPhase.Prepared; break;
                        case "COMPLETED": phase = W6320NetworkInitializationPhase.Completed; break;
                        default: return false;
                    }
                }
                state = new W6320InstallationIdentityState {
                    InstallationId = id,
                    NetworkStateInitialization = phase,
                    LegacyFormat = legacyThreeState
                };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Always writes the W-INSTALLATION-3 layout to both copies and requires both to read back
        /// in that layout with the same id and phase. It writes the phase it is given and does not
        /// compare it with the stored one, so phase ordering is left to the callers.
        /// </summary>
        private static void WriteInstallationIdentityPairLocked(string value, W6320NetworkInitializationPhase networkPhase)
        {
            Guid parsed;
            if (!Guid.TryParseExact(value, "N", out parsed) ||
                (networkPhase != W6320NetworkInitializationPhase.None &&
                 networkPhase != W6320NetworkInitializationPhase.Prepared &&
                 networkPhase != W6320NetworkInitializationPhase.Completed))
                throw new InvalidDataException("Ungültige W-Installationskennung.");
            string phaseText = networkPhase == W6320NetworkInitializationPhase.None ? "NONE" :
                               networkPhase == W6320NetworkInitializationPhase.Prepared ? "PREPARED" : "COMPLETED";
            string clear = "W-INSTALLATION-3\nCustomerId=" + W1703EditionConfig.CompatibilityCustomerId +
                           "\nInstallationId=" + value +
                           "\nNetworkStateInitialization=" + phaseText + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), InstallationEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationIdentityFile, protectedBytes);
            ReplaceLicenseFileDurably(installationIdentityMirrorFile, protectedBytes);
            W6320InstallationIdentityState main, mirror;
            if (!TryReadInstallationIdentity(installationIdentityFile, out main) ||
                !TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror) ||
                main.LegacyFormat || mirror.LegacyFormat ||
                !string.Equals(value, main.InstallationId, StringComparison.Ordinal) ||
                !string.Equals(value, mirror.InstallationId, StringComparison.Ordinal) ||
                main.NetworkStateInitialization != networkPhase ||
                mirror.NetworkStateInitialization != networkPhase)
                throw new InvalidDataException("Die Rückleseprüfung der gespiegelten W-Installationskennung ist fehlgeschlagen.");
        }
        /// <summary>
        /// Reports whether any license, binding, anchor, transaction or network record exists in
        /// the data folder. The exact list covers the network records, which the pattern search
        /// below does not match.
        /// </summary>
        private static bool AnyLicensePersistenceArtifactExists()
        {
            string[] exactPaths = new string[] {
                installedLicenseFile, installedLicenseMirrorFile,
                licenseBindingFile, licenseBindingMirrorFile,
                licenseBindingMarkerFile, licenseBindingMarkerMirrorFile,
                licenseTransactionFile, licenseTransactionMirrorFile,
                legacyNetworkMigrationFile, legacyNetworkMigrationMirrorFile,
                networkStateInitializationFile, networkStateInitializationMirrorFile,
                licenseBindingFile + ".bak"
            };
            foreach (string exactPath in exactPaths)
                if (!string.IsNullOrWhiteSpace(exactPath) && File.Exists(exactPath))
                    return true;
            // A failed temporary write can leave an unpredictable protected
            // sibling; it counts as an artifact as well.
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
                if (File.Exists(path)) return true;
            return false;
        }

        /// <summary>
        /// Reads the old network INI: four lines in fixed order, CRLF allowed and normalized, at
        /// most one trailing newline. The hash is taken over the raw bytes, so any byte change,
        /// including line endings, changes it.
        /// </summary>
        private static bool TryReadLegacyNetworkInstallationId(
            string path, out string legacyInstallationId, out string settingsHash)
        {
            // Strictly parses the old four-line network INI.
            legacyInstallationId = "";
            settingsHash = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                FileInfo candidateInfo = new FileInfo(path);
                // The size is checked from metadata and again after reading, within 1 to 65536
                // bytes.
                if (candidateInfo.Length <= 0 || candidateInfo.Length > MaximumLicenseBytes)
                    return false;
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0 || bytes.Length > MaximumLicenseBytes) return false;
                string raw = new UTF8Encoding(false, true).GetString(bytes);
                if (raw.Length == 0 || raw[0] == '\uFEFF' || raw.IndexOf('\t') >= 0) return false;
                foreach (char ch in raw)
                    if (char.IsControl(ch) && ch != '\r' && ch != '\n') return false;
                string normalized = raw.Replace("\r\n", "\n");
                if (normalized.IndexOf('\r') >= 0) return false;
                if (normalized.EndsWith("\n", StringComparison.Ordinal))
                    normalized = normalized.Substring(0, normalized.Length - 1);
                // After one trailing newline is removed, any further leading or trailing newline
                // rejects the file.
                if (normalized.StartsWith("\n", StringComparison.Ordinal) ||
                    normalized.EndsWith("\n", StringComparison.Ordinal)) return false;
                string[] lines = normalized.Split('\n');
                if (lines.Length != 4 ||
                    !lines[0].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[1].StartsWith("Mode=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LastServer=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("LastServerId=", StringComparison.Ordinal)) return false;
                string id = lines[0].Substring("InstallationId=".Length);
                string mode = lines[1].Substring("Mode=".Length);
                string host = lines[2].Substring("LastServer=".Length);
                string lastServerId = lines[3].Substring("LastServerId=".Length);
                Guid parsedId;
                // Mode must be Local, Server or Client, the host at most 255 characters, and
                // LastServerId empty or 64 hex digits of either case.
                if (!Guid.TryParseExact(id, "N", out parsedId) ||
                    (mode != "Local" && mode != "Server" && mode != "Client") ||
                    host.Length > 255 ||
                    (lastServerId.Length != 0 && (lastServerId.Length != 64 || !IsHexText(lastServerId))))
                    return false;
                if (host.Length > 0)
                {
                    System.Net.IPAddress address;
                    if (!System.Net.IPAddress.TryParse(host, out address) ||
                        address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                        !string.Equals(address.ToString(), host, StringComparison.Ordinal) ||
                        !IsPrivateOrLocalLegacyAddress(address))
                        return false;
                }
                legacyInstallationId = id;
                // Sha256Hex gives 64 uppercase hex digits, the form IsCanonicalSha256Hex demands
                // in the migration record.
                settingsHash = Sha256Hex(bytes);
                return true;
            }
            catch { return false; }
        }

        private static bool IsPrivateOrLocalLegacyAddress(System.Net.IPAddress address)
        {
            if (address == null) return false;
            if (System.Net.IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// The grant holds only while the record is still AUTHORIZED and the current INI carries
        /// this installation's id with the recorded hash. Editing the INI after the bootstrap
        /// therefore revokes it.
        /// </summary>
        private static bool LoadLegacyNetworkMigrationAuthorizationLocked()
        {
            W6320LegacyNetworkMigrationState state;
            if (!TryLoadLegacyNetworkMigrationStateLocked(out state) || state.Completed)
                return false;
            string legacyId;
            string hash;
            if (!TryReadLegacyNetworkInstallationId(
                    Path.Combine(dataRoot, "netzwerk-w6100.ini"),
                    out legacyId, out hash))
                return false;
            return string.Equals(legacyId, installationId, StringComparison.Ordinal) &&
                   string.Equals(hash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Unlike the other pair loaders, this returns false instead of throwing when both copies
        /// are unreadable or disagree on id or hash, and callers decide what that means. A
        /// COMPLETED state in either readable copy wins, and single or differing copies are
        /// rewritten.
        /// </summary>
        private static bool TryLoadLegacyNetworkMigrationStateLocked(out W6320LegacyNetworkMigrationState state)
        {
            state = null;
            bool mainExists = File.Exists(legacyNetworkMigrationFile);
            bool mirrorExists = File.Exists(legacyNetworkMigrationMirrorFile);
            if (!mainExists && !mirrorExists) return false;
            W6320LegacyNetworkMigrationState main;
            bool mainReadable = TryReadLegacyNetworkMigrationState(
                legacyNetworkMigrationFile, out main);
            W6320LegacyNetworkMigrationState mirror;
            bool mirrorReadable = TryReadLegacyNetworkMigrationState(
                legacyNetworkMigrationMirrorFile, out mirror);
            if (!mainReadable && !mirrorReadable) return false;
            if (mainReadable && mirrorReadable)
            {
                if (!string.Equals(main.InstallationId, mirror.InstallationId, StringComparison.Ordinal) ||
                    !string.Equals(main.LegacyNetworkSettingsHash, mirror.LegacyNetworkSettingsHash, StringComparison.Ordinal))
                    return false;
            }
            state = mainReadable ? main : mirror;
            if (mainReadable && mirrorReadable && (main.Completed || mirror.Completed))
                state.Completed = true;
            if (!mainReadable || !mirrorReadable || (mainReadable && mirrorReadable && main.Completed != mirror.Completed))
                WriteLegacyNetworkMigrationStatePairLocked(state);
            return true;
        }

        /// <summary>
        /// The reader also requires the id to equal the current installationId, so a record made
        /// for another installation reads as unreadable.
        /// </summary>
        private static bool TryReadLegacyNetworkMigrationState(
            string path, out W6320LegacyNetworkMigrationState state)
        {
            state = null;
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, LegacyNetworkMigrationEntropy(),
                        MaximumLicenseBytes, out protectedBytes)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(protectedBytes), 4, out lines) ||
                    lines[0] != "W-NETZWERK-MIGRATION-1" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LegacySettingsHash=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("State=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string hash = lines[2].Substring("LegacySettingsHash=".Length);
                string phase = lines[3].Substring("State=".Length);
                Guid parsed;
                if (!Guid.TryParseExact(id, "N", out parsed) ||
                    !string.Equals(id, installationId, StringComparison.Ordinal) ||
                    !IsCanonicalSha256Hex(hash) ||
                    (phase != "AUTHORIZED" && phase != "COMPLETED")) return false;
                state = new W6320LegacyNetworkMigrationState {
                    InstallationId = id,
                    LegacyNetworkSettingsHash = hash,
                    Completed = phase == "COMPLETED"
                };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes a record for the current installationId only, protects it with the migration
        /// entropy and rereads both copies for state and hash.
        /// </summary>
        private static void WriteLegacyNetworkMigrationStatePairLocked(W6320LegacyNetworkMigrationState state)
        {
            if (state == null || !string.Equals(state.InstallationId, installationId, StringComparison.Ordinal) ||
                !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash))
                throw new InvalidDataException("Ungültige W-Netzwerkmigrationsfreigabe.");
            string clear = "W-NETZWERK-MIGRATION-1" + "\n" +
                           "InstallationId=" + installationId + "\n" +
                           "LegacySettingsHash=" + state.LegacyNetworkSettingsHash + "\n" +
                           "State=" + (state.Completed ? "COMPLETED" : "AUTHORIZED") + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), LegacyNetworkMigrationEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(legacyNetworkMigrationFile, protectedBytes);
            ReplaceLicenseFileDurably(legacyNetworkMigrationMirrorFile, protectedBytes);
            W6320LegacyNetworkMigrationState main, mirror;
            if (!TryReadLegacyNetworkMigrationState(legacyNetworkMigrationFile, out main) ||
                !TryReadLegacyNetworkMigrationState(legacyNetworkMigrationMirrorFile, out mirror) ||
                main.Completed != state.Completed || mirror.Completed != state.Completed ||
                !string.Equals(main.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal) ||
                !string.Equals(mirror.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal))
                throw new InvalidDataException("Die Rückleseprüfung der W-Netzwerkmigrationsfreigabe ist fehlgeschlagen.");
        }

        /// <summary>
        /// Reconciles the marker pair with the phase in the identity pair, always raising the lower
        /// side. Example: identity COMPLETED with marker PREPARED rewrites the marker; marker
        /// COMPLETED with identity PREPARED raises the identity. It returns false only when no
        /// marker exists and the phase is None.
        /// </summary>
        private static bool LoadNetworkStateInitializationLocked(out bool completed)
        {
            completed = false;
            W6320NetworkInitializationState state;
            bool found;
            try
            {
                found = TryLoadNetworkStateInitializationPairLocked(out state);
            }
            catch (InvalidDataException)
            {
                // A known prepared or accepted phase must never be reset by a
                // damaged marker. Fresh-empty recovery is allowed only when the
                // durable phase is still None.
                if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None) throw;
                // The marker is rebuilt from the identity phase, which becomes the source of truth
                // here.
                state = new W6320NetworkInitializationState {
                    InstallationId = installationId,
                    Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed
                };
                WriteNetworkStateInitializationPairLocked(state);
                found = true;
            }
            if (!found)
            {
                if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None) return false;
                // The identity file is the durable authority. A missing marker
                // after a crash must still preserve the barrier.
                state = new W6320NetworkInitializationState {
                    InstallationId = installationId,
                    Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed
                };
                WriteNetworkStateInitializationPairLocked(state);
            }
            // A marker has no NONE state, so a found marker counts as Prepared or Completed.
            W6320NetworkInitializationPhase markerPhase = state.Completed
                ? W6320NetworkInitializationPhase.Completed
                : W6320NetworkInitializationPhase.Prepared;
            if (markerPhase > networkStateInitializationPhase)
            {
                WriteInstallationIdentityPairLocked(installationId, markerPhase);
                networkStateInitializationPhase = markerPhase;
            }
            else if (networkStateInitializationPhase > markerPhase)
            {
                state.Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
                WriteNetworkStateInitializationPairLocked(state);
            }
            // The out value follows the reconciled identity phase, not the marker as read.
            completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
            return true;
        }

        /// <summary>
        /// Returns false only when neither marker file exists. It throws when both are unreadable
        /// or the ids differ, lets Completed in either copy win and rewrites single or differing
        /// copies.
        /// </summary>
        private static bool TryLoadNetworkStateInitializationPairLocked(
            out W6320NetworkInitializationState state)
        {
            state = null;
            bool mainExists = File.Exists(networkStateInitializationFile);
            bool mirrorExists = File.Exists(networkStateInitializationMirrorFile);
            if (!mainExists && !mirrorExists) return false;
            W6320NetworkInitializationState main;
            bool mainReadable = TryReadNetworkStateInitialization(
                networkStateInitializationFile, out main);
            W6320NetworkInitializationState mirror;
            bool mirrorReadable = TryReadNetworkStateInitialization(
                networkStateInitializationMirrorFile, out mirror);
            if (!mainReadable && !mirrorReadable)
                throw new InvalidDataException("Der geschützte W-Netzwerk-Initialisierungsanker ist beschädigt.");
            if (mainReadable && mirrorReadable &&
                !string.Equals(main.InstallationId, mirror.InstallationId, StringComparison.Ordinal))
                throw new InvalidDataException("Die Spiegel des W-Netzwerk-Initialisierungsankers widersprechen sich.");
            state = mainReadable ? main : mirror;
            if (mainReadable && mirrorReadable && (main.Completed || mirror.Completed))
                state.Completed = true;
            if (!mainReadable || !mirrorReadable ||
                (mainReadable && mirrorReadable && main.Completed != mirror.Completed))
                WriteNetworkStateInitializationPairLocked(state);
            return true;
        }

        /// <summary>
        /// A marker holds PREPARED or COMPLETED only; the absence of both files stands for None.
        /// </summary>
        private static bool TryReadNetworkStateInitialization(
            string path, out W6320NetworkInitializationState state)
        {
            state = null;
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, NetworkStateInitializationEntropy(),
                        MaximumLicenseBytes, out protectedBytes)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(protectedBytes), 3, out lines) ||
                    lines[0] != "W-NETZWERK-INITIALISIERUNG-1" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("State=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string phase = lines[2].Substring("State=".Length);
                Guid parsed;
                if (!Guid.TryParseExact(id, "N", out parsed) ||
                    !string.Equals(id, installationId, StringComparison.Ordinal) ||
                    (phase != "PREPARED" && phase != "COMPLETED")) return false;
                state = new W6320NetworkInitializationState { InstallationId = id, Completed = phase == "COMPLETED" };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes a marker for the current installationId only and rereads both copies for the
        /// Completed flag.
        /// </summary>
        private static void WriteNetworkStateInitializationPairLocked(
            W6320NetworkInitializationState state)
        {
            if (state == null || !string.Equals(state.InstallationId, installationId, StringComparison.Ordinal))
                throw new InvalidDataException("Ungültiger W-Netzwerk-Initialisierungsanker.");
            string clear = "W-NETZWERK-INITIALISIERUNG-1" + "\n" + "InstallationId=" + installationId + "\n" +
                           "State=" + (state.Completed ? "COMPLETED" : "PREPARED") + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), NetworkStateInitializationEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(networkStateInitializationFile, protectedBytes);
            ReplaceLicenseFileDurably(networkStateInitializationMirrorFile, protectedBytes);
            W6320NetworkInitializationState main, mirror;
            if (!TryReadNetworkStateInitialization(networkStateInitializationFile, out main) ||
                !TryReadNetworkStateInitialization(networkStateInitializationMirrorFile, out mirror) ||
                main.Completed != state.Completed || mirror.Completed != state.Completed)
                throw new InvalidDataException("Die Rückleseprüfung des W-Netzwerk-Initialisierungsankers ist fehlgeschlagen.");
        }

        /// <summary>
        /// Order matters: an interrupted import is recovered first because it may rewrite files,
        /// then the anchor-backed binding is loaded, then the installed license is matched against
        /// it. Both messages are cleared first so they describe only this load.
        /// </summary>
        private static void LoadRecoveredLicenseStateLocked()
        {
            storedLicenseIntegrityKey = "";
            licenseBindingIntegrityKey = "";
            try
            {
                RecoverPreparedLicenseTransactionLocked();
                currentBinding = LoadLicenseBinding();
                current = LoadInstalledLicense();
                EnsureLicenseBindingConsistency();
            }
            catch
            {
                // On any exception the cache becomes Standard with an empty binding, and the
                // binding message is set when neither loader recorded one.
                current = W6320LicenseState.Standard();
                currentBinding = W6320LicenseBindingState.Empty();
                if (!HasIntegrityFailureLocked())
                    licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                throw;
            }
        }

        /// <summary>
        /// Writes the empty binding and then the empty anchor, each as a read-back-checked pair,
        /// after verifying that nothing beyond genesis exists.
        /// </summary>
        private static void WriteLicensePersistenceGenesisLocked()
        {
            ValidateBootstrapGenesisPersistenceLocked();
            W6320LicenseBindingState genesis = W6320LicenseBindingState.Empty();
            WriteLicenseBindingPairLocked(genesis);
            WriteLicenseAnchorPairLocked(genesis);
        }

        /// <summary>
        /// Commits a verified license as the next binding generation through the prepared journal
        /// and returns a copy of the reloaded license. It throws unless every file rereads equal to
        /// the target.
        /// </summary>
        private static W6320LicenseState SaveInstalledLicenseTransactional(
            string sourceText, W6320LicenseState expected)
        {
            if (expected == null || !expected.IsValid || !string.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new ArgumentException("Gültiger kanonischer Lizenzstatus fehlt.", "expected");
            // long.MaxValue would overflow the generation + 1 below.
            if (currentBinding == null || currentBinding.Generation == long.MaxValue)
                throw new InvalidDataException("Die Generation der W-Lizenz kann nicht sicher erhöht werden.");
            if (currentBinding.Exists && !string.Equals(currentBinding.LicenseId, expected.LicenseId, StringComparison.Ordinal))
                throw new InvalidDataException("Der Lizenzkandidat gehört nicht zur dauerhaft gebundenen W-Lizenzfamilie.");
            // The target keeps the highest stage and latest issue time seen so far. Example:
            // binding generation 2 with highest +2; importing +3 with a later issue time gives
            // generation 3 with highest +3 and that time.
            W6320LicenseBindingState target = new W6320LicenseBindingState {
                Exists = true,
                Generation = currentBinding.Generation + 1,
                LicenseId = expected.LicenseId,
                HighestAdditionalWorkstations = Math.Max(
                    currentBinding.Exists ? currentBinding.HighestAdditionalWorkstations : 0,
                    expected.AdditionalWorkstations),
                LatestIssuedUtc = currentBinding.Exists && currentBinding.LatestIssuedUtc > expected.IssuedUtc
                    ? currentBinding.LatestIssuedUtc : expected.IssuedUtc,
                ActiveLicenseHash = Sha256Hex(new UTF8Encoding(false, true).GetBytes(expected.SourceText))
            };
            // The candidate must itself be the new maximum: an older or lower file would leave the
            // maxima unchanged and is refused here as a second line behind ImportFile's checks.
            if (target.HighestAdditionalWorkstations != expected.AdditionalWorkstations ||
                target.LatestIssuedUtc != expected.IssuedUtc)
                throw new InvalidDataException("Der Lizenzkandidat ist nicht monoton zur dauerhaft gesicherten Freischaltung.");
            // A fresh transaction id distinguishes this journal from any earlier one with the same
            // target.
            W6320LicenseTransactionState prepared = new W6320LicenseTransactionState {
                TransactionId = Guid.NewGuid().ToString("N"),
                TargetBinding = target,
                TargetLicenseSource = expected.SourceText
            };
            try
            {
                // The journal is written before the local apply, so a crash can
                // only roll forward this one exact target.
                WritePreparedLicenseTransactionPairLocked(prepared);
                ApplyPreparedLicenseTransactionLocked(prepared);
            }
            catch (Exception first)
            {
                try
                {
                    // If recovery fails too, the journal is left behind and the
                    // license is locked until a later recovery succeeds.
                    RecoverPreparedLicenseTransactionLocked();
                }
                catch (Exception recovery)
                {
                    // Both messages are set and the cache is cleared, so AdditionalWorkstations
                    // counts no personalized workstations until a later load recovers.
                    storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    throw new InvalidDataException(W6320LicenseText.T("Die W-Lizenz konnte nicht sicher zurückgesetzt werden: ") + recovery.Message, first);
                }
                // The strict recovery rolled forward the already validated journal.
                currentBinding = LoadLicenseBinding();
                current = LoadInstalledLicense();
                EnsureLicenseBindingConsistency();
                // Even after a successful recovery, the reloaded state must equal this import's
                // target; a recovery that settled on a different state fails the import.
                if (!LicensePersistenceStatesEqual(currentBinding, target) || !LicenseStatesEqual(current, expected))
                    throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen."));
                return Clone(current);
            }
            // Normal path: the state is reloaded through the same loaders the next start would
            // use, then compared with the target.
            currentBinding = LoadLicenseBinding();
            current = LoadInstalledLicense();
            EnsureLicenseBindingConsistency();
            if (!LicensePersistenceStatesEqual(currentBinding, target) || !LicenseStatesEqual(current, expected))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen."));
            return Clone(current);
        }

        /// <summary>
        /// Rolls an interrupted import forward, or removes its journal when a newer state is
        /// already anchored. Every inconsistency throws instead of guessing. Apply writes installed
        /// license, then binding, then anchor, and this method relies on that order.
        /// </summary>
        private static void RecoverPreparedLicenseTransactionLocked()
        {
            W6320LicenseTransactionState prepared;
            if (!TryLoadPreparedLicenseTransactionPairLocked(out prepared)) return;

            W6320LicenseBindingState markerMain;
            bool markerMainVerified = TryReadLicenseAnchor(licenseBindingMarkerFile, out markerMain);
            W6320LicenseBindingState markerMirror;
            bool markerMirrorVerified = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out markerMirror);
            W6320LicenseBindingState expectedMain = prepared.TargetBinding;
            // Even genesis counts as a readable anchor, so a journal without any anchor cannot
            // start a license by itself.
            if (!markerMainVerified && !markerMirrorVerified)
                throw new InvalidDataException("Ein vorbereitetes W-Lizenzjournal darf ohne validierten Vorgängeranker keinen Lizenzstand wiederbeleben.");
            bool mainAlreadyTarget = markerMainVerified && LicensePersistenceStatesEqual(markerMain, expectedMain);
            bool mirrorAlreadyTarget = markerMirrorVerified && LicensePersistenceStatesEqual(markerMirror, expectedMain);
            bool targetAlreadyAnchored = mainAlreadyTarget || mirrorAlreadyTarget;
            // Two differing anchors are tolerated only when one is already the target, which is
            // the state after a stop between the main and mirror anchor writes.
            if (markerMainVerified && markerMirrorVerified &&
                !LicensePersistenceStatesEqual(markerMain, markerMirror) && !targetAlreadyAnchored)
                throw new InvalidDataException("Zwei widersprechende W-Lizenzanker dürfen nicht durch ein Journal überschrieben werden.");
            long highestAnchorGeneration = -1;
            if (markerMainVerified) highestAnchorGeneration = markerMain.Generation;
            if (markerMirrorVerified && markerMirror.Generation > highestAnchorGeneration)
                highestAnchorGeneration = markerMirror.Generation;
            ValidatePreparedLicenseCounterAnchorsLocked(
                prepared, targetAlreadyAnchored, highestAnchorGeneration);
            // An anchor beyond the journal's generation means the journal is stale, so it is
            // removed without applying.
            if (highestAnchorGeneration > expectedMain.Generation)
            {
                CleanupPreparedLicenseTransactionAfterCommitLocked(prepared);
                return;
            }
            if ((markerMainVerified && markerMain.Generation == expectedMain.Generation &&
                 !LicensePersistenceStatesEqual(markerMain, expectedMain)) ||
                (markerMirrorVerified && markerMirror.Generation == expectedMain.Generation &&
                 !LicensePersistenceStatesEqual(markerMirror, expectedMain)))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal widerspricht einem Anker derselben Generation.");
            // Example: anchors at generation 4 accept a journal for generation 5 but reject one
            // for generation 7.
            if (!targetAlreadyAnchored && highestAnchorGeneration >= 0 &&
                expectedMain.Generation != highestAnchorGeneration + 1)
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal besitzt keine unmittelbar monotone Zielgeneration.");
            if (targetAlreadyAnchored)
            {
                // If one anchor was already replaced, its predecessor is in
                // the other copy and must pass the same monotone gate.
                if ((markerMainVerified && !LicensePersistenceStatesEqual(markerMain, expectedMain) &&
                     !IsMonotonicLicenseTransition(markerMain, expectedMain)) ||
                    (markerMirrorVerified && !LicensePersistenceStatesEqual(markerMirror, expectedMain) &&
                     !IsMonotonicLicenseTransition(markerMirror, expectedMain)))
                    throw new InvalidDataException("Der bereits teilweise gesetzte W-Lizenzanker ist nicht monoton zu seinem Vorgänger.");
            }
            else if (!IsMonotonicLicenseTransition(markerMainVerified ? markerMain : markerMirror, expectedMain))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal ist nicht stufen-, zeit-, familien- und generationsmonoton.");

            // A fully committed target only needs journal cleanup; otherwise applying again
            // rewrites all three pairs with the same content.
            if (targetAlreadyAnchored && IsPreparedLicenseTargetFullyCommittedLocked(prepared))
                CleanupPreparedLicenseTransactionAfterCommitLocked(prepared);
            else
                ApplyPreparedLicenseTransactionLocked(prepared);
        }

        /// <summary>
        /// Checks the binding and installed-license copies against the journal before recovery may
        /// touch them. Each readable copy must be the target, an allowed predecessor or, only for a
        /// stale journal, something newer. A present but unreadable copy throws.
        /// </summary>
        private static void ValidatePreparedLicenseCounterAnchorsLocked(
            W6320LicenseTransactionState prepared,
            bool targetAlreadyAnchored,
            long highestAnchorGeneration)
        {
            if (prepared == null || prepared.TargetBinding == null)
                throw new InvalidDataException("Vorbereitetes W-Lizenzjournal fehlt.");
            W6320LicenseBindingState expected = prepared.TargetBinding;
            W6320LicenseState parsed;
            string parseError;
            // The journal's license text is re-verified, without the clock limit, and must match
            // the target binding exactly.
            if (!TryParseAndVerifyCore(prepared.TargetLicenseSource, false, out parsed, out parseError) ||
                !TransactionMatchesVerifiedLicense(prepared, parsed))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal besitzt keinen signierten Zielstand. " + parseError);

            // At least one existing binding counterpart must match the journal
            // or be its immediate monotone predecessor.
            W6320LicenseBindingState bindingMain;
            bool bindingMainPresent = File.Exists(licenseBindingFile);
            bool bindingMainReadable = TryReadLicenseBinding(licenseBindingFile, out bindingMain);
            W6320LicenseBindingState bindingMirror;
            bool bindingMirrorPresent = File.Exists(licenseBindingMirrorFile);
            bool bindingMirrorReadable = TryReadLicenseBinding(licenseBindingMirrorFile, out bindingMirror);
            if ((bindingMainPresent && !bindingMainReadable) ||
                (bindingMirrorPresent && !bindingMirrorReadable))
                throw new InvalidDataException("Ein vorhandener W-Lizenzbindungsspiegel ist während der Journal-Recovery nicht validierbar.");
            if (!bindingMainReadable && !bindingMirrorReadable)
                throw new InvalidDataException("Ein vorbereitetes W-Lizenzjournal darf ohne validen Bindungsgegenanker keinen Lizenzstand wiederbeleben.");
            bool bindingTarget = false;
            bool bindingOld = false;
            bool bindingFuture = false;
            // Each readable binding copy is sorted as target, newer than the target, or its
            // monotone predecessor; anything else throws.
            foreach (W6320LicenseBindingState candidate in new W6320LicenseBindingState[] {
                bindingMainReadable ? bindingMain : null,
                bindingMirrorReadable ? bindingMirror : null })
            {
                if (candidate == null) continue;
                if (LicensePersistenceStatesEqual(candidate, expected))
                    bindingTarget = true;
                else if (candidate.Generation > expected.Generation)
                    bindingFuture = true;
                else if (IsMonotonicLicenseTransition(candidate, expected))
                    bindingOld = true;
                else
                    throw new InvalidDataException("Das vorbereitete W-Lizenzjournal widerspricht einem aktuellen Bindungsgegenanker.");
            }
            // Example: main at target generation 5 and mirror at generation 4 of the same family
            // with no higher stage passes; two different copies both below the target fail.
            if (bindingMainReadable && bindingMirrorReadable &&
                !LicensePersistenceStatesEqual(bindingMain, bindingMirror))
            {
                // One copy already at the target beside its direct predecessor
                // is recoverable; any other disagreement fails.
                if (!(LicensePersistenceStatesEqual(bindingMain, expected) && IsMonotonicLicenseTransition(bindingMirror, expected)) &&
                    !(LicensePersistenceStatesEqual(bindingMirror, expected) && IsMonotonicLicenseTransition(bindingMain, expected)))
                    throw new InvalidDataException("Die Bindungsgegenanker des vorbereiteten W-Lizenzjournals widersprechen sich.");
            }
            // A newer binding is allowed only when an anchor is also beyond the target, which is
            // the stale-journal case.
            if (bindingFuture && highestAnchorGeneration <= expected.Generation)
                throw new InvalidDataException("Ein altes W-Lizenzjournal darf keinen neueren Bindungsstand überschreiben.");
            // Because anchors are written after bindings, an anchor at the target means both
            // binding copies had already been written and reread, so an older binding contradicts
            // it.
            if (targetAlreadyAnchored && bindingOld)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Bindungsgegenanker.");

            // The installed license copies must match the target, be older
            // states of the same family, or belong to a newer anchored state.
            W6320LicenseState installedMain;
            bool installedMainPresent = File.Exists(installedLicenseFile);
            bool installedMainReadable = TryReadInstalledLicense(installedLicenseFile, out installedMain);
            W6320LicenseState installedMirror;
            bool installedMirrorPresent = File.Exists(installedLicenseMirrorFile);
            bool installedMirrorReadable = TryReadInstalledLicense(installedLicenseMirrorFile, out installedMirror);
            if ((installedMainPresent && !installedMainReadable) ||
                (installedMirrorPresent && !installedMirrorReadable))
                throw new InvalidDataException("Ein vorhandener W-Lizenzspiegel ist während der Journal-Recovery nicht validierbar.");
            // Generation 1 is the first import, before which no installed license exists; later
            // generations need at least one readable installed copy.
            if (expected.Generation > 1 && !installedMainReadable && !installedMirrorReadable)
                throw new InvalidDataException("Ein vorbereitetes Folgejournal darf ohne validen Lizenzgegenanker keinen früheren Pro-Stand wiederbeleben.");
            bool installedTarget = false;
            bool installedOld = false;
            bool installedForeign = false;
            foreach (W6320LicenseState candidate in new W6320LicenseState[] {
                installedMainReadable ? installedMain : null,
                installedMirrorReadable ? installedMirror : null })
            {
                if (candidate == null) continue;
                // An installed copy is the target, an older copy of the same family with no higher
                // stage or later issue time, or foreign.
                if (LicenseStatesEqual(candidate, parsed)) installedTarget = true;
                else if (string.Equals(candidate.LicenseId, parsed.LicenseId, StringComparison.Ordinal) &&
                    candidate.AdditionalWorkstations <= parsed.AdditionalWorkstations &&
                    candidate.IssuedUtc <= parsed.IssuedUtc)
                    installedOld = true;
                else
                    installedForeign = true;
            }
            // A foreign installed copy is allowed only beside an anchor newer than the journal.
            if (installedForeign && highestAnchorGeneration <= expected.Generation)
                throw new InvalidDataException("Ein altes W-Lizenzjournal darf keinen neueren oder fremden Lizenzstand überschreiben.");
            if (targetAlreadyAnchored && installedOld)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Lizenzgegenanker.");
            // With the target already anchored, both the binding and the installed side must show
            // the target.
            if (targetAlreadyAnchored && (!bindingTarget || !installedTarget))
                throw new InvalidDataException("Ein wieder eingespielter Zielanker besitzt keinen bestätigten Lizenz- und Bindungsgegenanker.");
        }

        /// <summary>
        /// Allowed steps raise the generation by exactly one. From genesis only generation 0 to 1
        /// is allowed; otherwise the family must match and neither the stage nor the issue time may
        /// fall. Example: generation 3 at +2 to generation 4 at +3 passes; generation 3 to 5 fails.
        /// </summary>
        private static bool IsMonotonicLicenseTransition(
            W6320LicenseBindingState previous, W6320LicenseBindingState target)
        {
            if (previous == null || target == null || !target.Exists ||
                previous.Generation == long.MaxValue || target.Generation != previous.Generation + 1)
                return false;
            if (!previous.Exists) return previous.Generation == 0 && target.Generation == 1;
            return string.Equals(previous.LicenseId, target.LicenseId, StringComparison.Ordinal) &&
                   target.HighestAdditionalWorkstations >= previous.HighestAdditionalWorkstations &&
                   target.LatestIssuedUtc >= previous.LatestIssuedUtc;
        }

        /// <summary>
        /// Re-verifies the journal, then writes the installed license, the binding and the anchor
        /// pairs in that order. The journal is removed only after a full reread.
        /// </summary>
        private static void ApplyPreparedLicenseTransactionLocked(
            W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null)
                throw new InvalidDataException("Vorbereitetes W-Lizenzjournal fehlt.");
            W6320LicenseState parsed;
            string parseError;
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out parsed, out parseError) ||
                !TransactionMatchesVerifiedLicense(transaction, parsed))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal enthält keinen passenden signierten Zielstand. " + parseError);
            WriteInstalledLicensePairLocked(transaction.TargetLicenseSource, parsed);
            WriteLicenseBindingPairLocked(transaction.TargetBinding);
            WriteLicenseAnchorPairLocked(transaction.TargetBinding);
            if (!IsPreparedLicenseTargetFullyCommittedLocked(transaction))
                throw new InvalidDataException("Die vollständige Rückleseprüfung des vorbereiteten W-Lizenzziels ist fehlgeschlagen.");
            // Remove the recovery envelope only after every committed side has
            // been reread.
            CleanupPreparedLicenseTransactionAfterCommitLocked(transaction);
        }

        /// <summary>
        /// Returns true only when all six files decrypt, parse and equal the journal's target.
        /// </summary>
        private static bool IsPreparedLicenseTargetFullyCommittedLocked(
            W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null) return false;
            W6320LicenseState parsed;
            string parseError;
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out parsed, out parseError) ||
                !TransactionMatchesVerifiedLicense(transaction, parsed)) return false;
            W6320LicenseState installedMain, installedMirror;
            W6320LicenseBindingState bindingMain, bindingMirror, anchorMain, anchorMirror;
            if (!TryReadInstalledLicense(installedLicenseFile, out installedMain) ||
                !TryReadInstalledLicense(installedLicenseMirrorFile, out installedMirror) ||
                !LicenseStatesEqual(parsed, installedMain) ||
                !LicenseStatesEqual(parsed, installedMirror) ||
                !TryReadLicenseBinding(licenseBindingFile, out bindingMain) ||
                !TryReadLicenseBinding(licenseBindingMirrorFile, out bindingMirror) ||
                !TryReadLicenseAnchor(licenseBindingMarkerFile, out anchorMain) ||
                !TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out anchorMirror) ||
                !LicensePersistenceStatesEqual(transaction.TargetBinding, bindingMain) ||
                !LicensePersistenceStatesEqual(transaction.TargetBinding, bindingMirror) ||
                !LicensePersistenceStatesEqual(transaction.TargetBinding, anchorMain) ||
                !LicensePersistenceStatesEqual(transaction.TargetBinding, anchorMirror)) return false;
            return true;
        }

        /// <summary>
        /// Deletes both journal copies. If deletion fails, copies that still exist are tolerated
        /// only when they equal the committed journal, because the next load then finds the target
        /// fully committed and deletes them; anything else throws.
        /// </summary>
        private static void CleanupPreparedLicenseTransactionAfterCommitLocked(
            W6320LicenseTransactionState committed)
        {
            System.Exception deleteError = null;
            try
            {
                DeleteReplicatedFilesStrict(licenseTransactionFile, licenseTransactionMirrorFile);
                return;
            }
            catch (System.Exception ex)
            {
                deleteError = ex;
            }
            bool mainStillExists = File.Exists(licenseTransactionFile);
            bool mirrorStillExists = File.Exists(licenseTransactionMirrorFile);
            if (!mainStillExists && !mirrorStillExists) return;
            W6320LicenseTransactionState remainingMain = null;
            W6320LicenseTransactionState remainingMirror = null;
            bool mainMatches = !mainStillExists || TryReadPreparedLicenseTransaction(licenseTransactionFile, out remainingMain);
            bool mirrorMatches = !mirrorStillExists || TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out remainingMirror);
            if (!mainMatches || !mirrorMatches ||
                (mainStillExists && !LicenseTransactionsEqual(committed, remainingMain)) ||
                (mirrorStillExists && !LicenseTransactionsEqual(committed, remainingMirror)))
                throw new InvalidDataException("Das abgeschlossene W-Lizenzjournal konnte nicht sicher bereinigt werden.", deleteError);
        }

        /// <summary>
        /// Ties a journal to its verified license: same family, stage and issue time, a hash of the
        /// exact source text, and the same source string.
        /// </summary>
        private static bool TransactionMatchesVerifiedLicense(
            W6320LicenseTransactionState transaction, W6320LicenseState verified)
        {
            W6320LicenseBindingState target = transaction == null ? null : transaction.TargetBinding;
            return target != null && target.Exists && verified != null && verified.IsValid &&
                   string.Equals(target.LicenseId, verified.LicenseId, StringComparison.Ordinal) &&
                   target.HighestAdditionalWorkstations == verified.AdditionalWorkstations &&
                   target.LatestIssuedUtc == verified.IssuedUtc &&
                   string.Equals(target.ActiveLicenseHash, Sha256Hex(new UTF8Encoding(false, true).GetBytes(verified.SourceText)), StringComparison.Ordinal) &&
                   string.Equals(transaction.TargetLicenseSource, verified.SourceText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Throws when both copies are unreadable or the copies disagree. Unlike the other pair
        /// loaders, a single readable copy is returned without rewriting the other.
        /// </summary>
        private static bool TryLoadPreparedLicenseTransactionPairLocked(
            out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            bool mainExists = File.Exists(licenseTransactionFile);
            bool mirrorExists = File.Exists(licenseTransactionMirrorFile);
            if (!mainExists && !mirrorExists) return false;
            W6320LicenseTransactionState main;
            bool mainReadable = TryReadPreparedLicenseTransaction(licenseTransactionFile, out main);
            W6320LicenseTransactionState mirror;
            bool mirrorReadable = TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror);
            if (!mainReadable && !mirrorReadable)
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal ist beschädigt.");
            if (mainReadable && mirrorReadable && !LicenseTransactionsEqual(main, mirror))
                throw new InvalidDataException("Die Spiegel des vorbereiteten W-Lizenzjournals widersprechen sich.");
            transaction = mainReadable ? main : mirror;
            return true;
        }

        /// <summary>
        /// Parses the ten-line journal. The installation id must match, the numbers must be
        /// canonical, and the embedded license source must be canonical Base64 of at most 65536
        /// bytes. Reading also re-verifies the source signature.
        /// </summary>
        private static bool TryReadPreparedLicenseTransaction(
            string path, out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            try
            {
                byte[] protectedBytes;
                // 256 KiB allows for the Base64 expansion of a 64 KiB license source plus the
                // header lines.
                if (!TryReadProtectedFile(path, LicenseTransactionEntropy(), 256 * 1024, out protectedBytes)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(protectedBytes), 10, out lines) ||
                    lines[0] != "W-LIZENZ-TRANSAKTION-1" || lines[1] != "Phase=PREPARED" ||
                    !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("TransactionId=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[5].StartsWith("LicenseId=", StringComparison.Ordinal) ||
                    !lines[6].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal) ||
                    !lines[7].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal) ||
                    !lines[8].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal) ||
                    !lines[9].StartsWith("LicenseSourceBase64=", StringComparison.Ordinal)) return false;
                string id = lines[2].Substring("InstallationId=".Length);
                string transactionId = lines[3].Substring("TransactionId=".Length);
                string generationText = lines[4].Substring("Generation=".Length);
                string licenseId = lines[5].Substring("LicenseId=".Length);
                string stageText = lines[6].Substring("HighestAdditionalWorkstations=".Length);
                string issued = lines[7].Substring("LatestIssuedUtc=".Length);
                string hash = lines[8].Substring("ActiveLicenseHash=".Length);
                string encodedSource = lines[9].Substring("LicenseSourceBase64=".Length);
                long generation;
                int stage;
                DateTime issuedUtc;
                Guid parsedTransactionId;
                byte[] sourceBytes;
                string sourceText;
                W6320LicenseTransactionState parsed;
                W6320LicenseState parsedLicense;
                string parseError;
                // Generation must be at least 1 and written without leading zeros; the stage is 1
                // to 4; the time must round-trip through FormatUtc.
                if (!string.Equals(id, installationId, StringComparison.Ordinal) ||
                    !Guid.TryParseExact(transactionId, "N", out parsedTransactionId) ||
                    !long.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out generation) ||
                    generation < 1 || !string.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !IsSafeIdentifier(licenseId, 16, 96) ||
                    !int.TryParse(stageText, NumberStyles.None, CultureInfo.InvariantCulture, out stage) ||
                    stage < 1 || stage > 4 || !string.Equals(stageText, stage.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !TryParseCanonicalUtc(issued, out issuedUtc) || !IsCanonicalSha256Hex(hash))
                    return false;
                try { sourceBytes = Convert.FromBase64String(encodedSource); }
                catch { return false; }
                if (sourceBytes.Length == 0 || sourceBytes.Length > MaximumLicenseBytes ||
                    !string.Equals(Convert.ToBase64String(sourceBytes), encodedSource, StringComparison.Ordinal)) return false;
                sourceText = new UTF8Encoding(false, true).GetString(sourceBytes);
                parsed = new W6320LicenseTransactionState {
                    TransactionId = transactionId,
                    TargetBinding = new W6320LicenseBindingState {
                        Exists = true,
                        Generation = generation,
                        LicenseId = licenseId,
                        HighestAdditionalWorkstations = stage,
                        LatestIssuedUtc = issuedUtc,
                        ActiveLicenseHash = hash
                    },
                    TargetLicenseSource = sourceText
                };
                // The full target signature is mandatory for all recovery decisions.
                if (!TryParseAndVerifyCore(sourceText, false, out parsedLicense, out parseError) ||
                    !TransactionMatchesVerifiedLicense(parsed, parsedLicense))
                    return false;
                transaction = parsed;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Validates the journal, including its signature, writes main then mirror, and rereads
        /// both for equality before any license file is changed.
        /// </summary>
        private static void WritePreparedLicenseTransactionPairLocked(W6320LicenseTransactionState transaction)
        {
            W6320LicenseState parsed;
            string parseError;
            Guid transactionId;
            if (transaction == null || transaction.TargetBinding == null ||
                !Guid.TryParseExact(transaction.TransactionId, "N", out transactionId) ||
                !IsValidLicensePersistenceState(transaction.TargetBinding) ||
                !TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out parsed, out parseError) ||
                !TransactionMatchesVerifiedLicense(transaction, parsed))
                throw new InvalidDataException("Ungültiges vorbereitetes W-Lizenzjournal.");
            W6320LicenseBindingState binding = transaction.TargetBinding;
            string clear = "W-LIZENZ-TRANSAKTION-1\nPhase=PREPARED\nInstallationId=" + installationId +
                           "\nTransactionId=" + transaction.TransactionId +
                           "\nGeneration=" + binding.Generation.ToString(CultureInfo.InvariantCulture) +
                           "\nLicenseId=" + binding.LicenseId +
                           "\nHighestAdditionalWorkstations=" + binding.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture) +
                           "\nLatestIssuedUtc=" + FormatUtc(binding.LatestIssuedUtc) +
                           "\nActiveLicenseHash=" + binding.ActiveLicenseHash +
                           "\nLicenseSourceBase64=" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(transaction.TargetLicenseSource)) + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), LicenseTransactionEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(licenseTransactionFile, protectedBytes);
            ReplaceLicenseFileDurably(licenseTransactionMirrorFile, protectedBytes);
            W6320LicenseTransactionState main, mirror;
            if (!TryReadPreparedLicenseTransaction(licenseTransactionFile, out main) ||
                !TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror) ||
                !LicenseTransactionsEqual(transaction, main) || !LicenseTransactionsEqual(transaction, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des vorbereiteten W-Lizenzjournals ist fehlgeschlagen.");
        }

        /// <summary>
        /// Compares transaction id, source text and target binding; a null on either side compares
        /// unequal.
        /// </summary>
        private static bool LicenseTransactionsEqual(
            W6320LicenseTransactionState left, W6320LicenseTransactionState right)
        {
            return left != null && right != null &&
                   string.Equals(left.TransactionId, right.TransactionId, StringComparison.Ordinal) &&
                   string.Equals(left.TargetLicenseSource, right.TargetLicenseSource, StringComparison.Ordinal) &&
                   LicensePersistenceStatesEqual(left.TargetBinding, right.TargetBinding);
        }

        /// <summary>
        /// The anchor pair is the authority. A binding copy counts only when it equals the anchor,
        /// and a missing or stale copy is rewritten from the anchor. Any failure records the
        /// binding message and returns the empty binding instead of throwing.
        /// </summary>
        private static W6320LicenseBindingState LoadLicenseBinding()
        {
            licenseBindingIntegrityKey = "";
            try
            {
                W6320LicenseBindingState anchor = LoadLicenseAnchorPairLocked();
                W6320LicenseBindingState main;
                bool mainOk = TryReadLicenseBinding(licenseBindingFile, out main);
                W6320LicenseBindingState mirror;
                bool mirrorOk = TryReadLicenseBinding(licenseBindingMirrorFile, out mirror);
                bool mainCurrent = mainOk && LicensePersistenceStatesEqual(anchor, main);
                bool mirrorCurrent = mirrorOk && LicensePersistenceStatesEqual(anchor, mirror);
                if (!mainCurrent && !mirrorCurrent)
                    throw new InvalidDataException("Kein Bindungsspiegel entspricht dem validierten W-Lizenzanker.");
                if (!mainCurrent || !mirrorCurrent)
                    WriteLicenseBindingPairLocked(anchor);
                return CloneBinding(anchor);
            }
            catch
            {
                licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                return W6320LicenseBindingState.Empty();
            }
        }

        /// <summary>
        /// Throws when both anchor copies are unreadable or they disagree; one readable copy is
        /// written back to both paths.
        /// </summary>
        private static W6320LicenseBindingState LoadLicenseAnchorPairLocked()
        {
            W6320LicenseBindingState main;
            bool mainOk = TryReadLicenseAnchor(licenseBindingMarkerFile, out main);
            W6320LicenseBindingState mirror;
            bool mirrorOk = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirror);
            if (!mainOk && !mirrorOk)
                throw new InvalidDataException("Der validierte W-Lizenzanker fehlt oder ist beschädigt.");
            if (mainOk && mirrorOk && !LicensePersistenceStatesEqual(main, mirror))
                throw new InvalidDataException("Die Spiegel des W-Lizenzankers widersprechen sich.");
            W6320LicenseBindingState anchor = mainOk ? main : mirror;
            if (!mainOk || !mirrorOk)
                WriteLicenseAnchorPairLocked(anchor);
            return anchor;
        }

        /// <summary>
        /// Binding and anchor share one layout but differ in header and entropy, so a file of one
        /// kind placed at the other's path fails to read.
        /// </summary>
        private static bool TryReadLicenseBinding(
            string path, out W6320LicenseBindingState loaded)
        {
            return TryReadLicensePersistenceState(path,
                "W-LIZENZ-BINDUNG-2", LicenseBindingEntropy(), out loaded);
        }

        private static bool TryReadLicenseAnchor(
            string path, out W6320LicenseBindingState loaded)
        {
            return TryReadLicensePersistenceState(path,
                "W-LIZENZ-ANKER-1", LicenseAnchorEntropy(), out loaded);
        }

        /// <summary>
        /// Reads an eight-line record for this installationId. Bound=0 requires the all-empty
        /// genesis values: generation 0, empty id and hash, stage 0 and the minimum time. Bound=1
        /// requires generation at least 1, a valid id, stage 1 to 4 and an uppercase hash.
        /// </summary>
        private static bool TryReadLicensePersistenceState(
            string path, string format, byte[] entropy, out W6320LicenseBindingState loaded)
        {
            loaded = W6320LicenseBindingState.Empty();
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, entropy,
                        MaximumLicenseBytes, out protectedBytes)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(protectedBytes), 8, out lines) ||
                    lines[0] != format ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Bound=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("LicenseId=", StringComparison.Ordinal) ||
                    !lines[5].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal) ||
                    !lines[6].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal) ||
                    !lines[7].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string boundText = lines[2].Substring("Bound=".Length);
                string generationText = lines[3].Substring("Generation=".Length);
                string licenseId = lines[4].Substring("LicenseId=".Length);
                string stageText = lines[5].Substring("HighestAdditionalWorkstations=".Length);
                string issuedText = lines[6].Substring("LatestIssuedUtc=".Length);
                string hash = lines[7].Substring("ActiveLicenseHash=".Length);
                long generation;
                int stage;
                DateTime latestIssued;
                if (!string.Equals(id, installationId, StringComparison.Ordinal) ||
                    (boundText != "0" && boundText != "1") ||
                    !long.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out generation) ||
                    generation < 0 || !string.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !int.TryParse(stageText, NumberStyles.None, CultureInfo.InvariantCulture, out stage) ||
                    !string.Equals(stageText, stage.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !TryParseCanonicalUtc(issuedText, out latestIssued)) return false;
                bool exists = boundText == "1";
                if (!exists)
                {
                    // DateTime equality ignores Kind, so the Utc-marked minimum matches the value
                    // FormatUtc produced for genesis.
                    if (generation != 0 || licenseId.Length != 0 || stage != 0 ||
                        latestIssued != DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) || hash.Length != 0)
                        return false;
                }
                else if (generation < 1 || !IsSafeIdentifier(licenseId, 16, 96) || stage < 1 || stage > 4 ||
                    latestIssued == DateTime.MinValue || !IsCanonicalSha256Hex(hash)) return false;
                loaded = new W6320LicenseBindingState {
                    Exists = exists,
                    Generation = generation,
                    LicenseId = licenseId,
                    HighestAdditionalWorkstations = stage,
                    LatestIssuedUtc = latestIssued,
                    ActiveLicenseHash = hash
                };
                return true;
            }
            catch
            {
                loaded = W6320LicenseBindingState.Empty();
                return false;
            }
        }

        private static void WriteLicenseBindingPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "W-LIZENZ-BINDUNG-2",
                LicenseBindingEntropy(), licenseBindingFile, licenseBindingMirrorFile, false);
        }

        private static void WriteLicenseAnchorPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "W-LIZENZ-ANKER-1",
                LicenseAnchorEntropy(), licenseBindingMarkerFile, licenseBindingMarkerMirrorFile, true);
        }

        /// <summary>
        /// Validates the state, writes main then mirror with the given header and entropy, and
        /// rereads both with the matching reader chosen by the anchor flag.
        /// </summary>
        private static void WriteLicensePersistencePairLocked(
            W6320LicenseBindingState state, string format, byte[] entropy,
            string mainPath, string mirrorPath, bool anchor)
        {
            if (!IsValidLicensePersistenceState(state))
                throw new InvalidDataException("Ungültiger dauerhafter W-Lizenzzustand.");
            string clear = format +
                "\nInstallationId=" + installationId +
                "\nBound=" + (state.Exists ? "1" : "0") +
                "\nGeneration=" + state.Generation.ToString(CultureInfo.InvariantCulture) +
                "\nLicenseId=" + state.LicenseId +
                "\nHighestAdditionalWorkstations=" + state.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture) +
                "\nLatestIssuedUtc=" + FormatUtc(state.LatestIssuedUtc) +
                "\nActiveLicenseHash=" + state.ActiveLicenseHash + "\n";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(mainPath, protectedBytes);
            ReplaceLicenseFileDurably(mirrorPath, protectedBytes);
            W6320LicenseBindingState main, mirror;
            bool mainReadable = anchor
                ? TryReadLicenseAnchor(mainPath, out main)
                : TryReadLicenseBinding(mainPath, out main);
            bool mirrorReadable = anchor
                ? TryReadLicenseAnchor(mirrorPath, out mirror)
                : TryReadLicenseBinding(mirrorPath, out mirror);
            if (!mainReadable || !mirrorReadable ||
                !LicensePersistenceStatesEqual(state, main) || !LicensePersistenceStatesEqual(state, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des gespiegelten W-Lizenzzustands ist fehlgeschlagen.");
        }

        /// <summary>
        /// Same rules as the reader: either exact genesis or a bound state with generation at least
        /// 1, stage 1 to 4, a set time and an uppercase 64-digit hash.
        /// </summary>
        private static bool IsValidLicensePersistenceState(W6320LicenseBindingState state)
        {
            if (state == null) return false;
            if (!state.Exists)
                return state.Generation == 0 && string.IsNullOrEmpty(state.LicenseId) &&
                       state.HighestAdditionalWorkstations == 0 && state.LatestIssuedUtc == DateTime.MinValue &&
                       string.IsNullOrEmpty(state.ActiveLicenseHash);
            return state.Generation >= 1 && IsSafeIdentifier(state.LicenseId, 16, 96) &&
                   state.HighestAdditionalWorkstations >= 1 && state.HighestAdditionalWorkstations <= 4 &&
                   state.LatestIssuedUtc != DateTime.MinValue && IsCanonicalSha256Hex(state.ActiveLicenseHash);
        }

        /// <summary>
        /// With no binding, any installed file is an integrity failure. With a binding, an
        /// installed copy counts only when its family, stage, issue time and source hash match the
        /// binding; one matching copy is written back to both paths.
        /// </summary>
        private static W6320LicenseState LoadInstalledLicense()
        {
            storedLicenseIntegrityKey = "";
            bool main = File.Exists(installedLicenseFile);
            bool mirror = File.Exists(installedLicenseMirrorFile);
            if (!currentBinding.Exists)
            {
                if (!main && !mirror) return W6320LicenseState.Standard();
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState mainLicense;
            bool mainReadable = TryReadInstalledLicense(installedLicenseFile, out mainLicense);
            W6320LicenseState mirrorLicense;
            bool mirrorReadable = TryReadInstalledLicense(installedLicenseMirrorFile, out mirrorLicense);
            bool mainTarget = mainReadable && CommittedLicenseMatchesBinding(mainLicense, currentBinding);
            bool mirrorTarget = mirrorReadable && CommittedLicenseMatchesBinding(mirrorLicense, currentBinding);
            if (!mainTarget && !mirrorTarget)
            {
                // A license file without the matching binding anchor may not
                // activate Pro by itself.
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState target = mainTarget ? mainLicense : mirrorLicense;
            if (!mainTarget || !mirrorTarget)
            {
                // If writing the other copy back fails, the license stays locked at Standard with
                // a message instead of running on one copy.
                try { WriteInstalledLicensePairLocked(target.SourceText, target); }
                catch
                {
                    storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    return W6320LicenseState.Standard();
                }
            }
            return Clone(target);
        }

        /// <summary>
        /// A record is one line of prefix, installation id and Base64 source with no newline. The
        /// source is re-verified without the clock limit, so the signature is checked on every
        /// load.
        /// </summary>
        private static bool TryReadInstalledLicense(string path, out W6320LicenseState parsed)
        {
            parsed = W6320LicenseState.Standard();
            try
            {
                byte[] protectedBytes;
                if (!TryReadProtectedFile(path, LicenseEntropy(), 256 * 1024, out protectedBytes)) return false;
                string clear = new UTF8Encoding(false, true).GetString(protectedBytes);
                string prefix = "W-LIZENZ-LOCAL-1|" + installationId + "|";
                if (!clear.StartsWith(prefix, StringComparison.Ordinal)) return false;
                string encoded = clear.Substring(prefix.Length);
                byte[] sourceBytes;
                try { sourceBytes = Convert.FromBase64String(encoded); }
                catch { return false; }
                // The Base64 must round-trip exactly, and the decoded source is limited to 65536
                // bytes like an import file.
                if (sourceBytes.Length == 0 || sourceBytes.Length > MaximumLicenseBytes ||
                    !string.Equals(Convert.ToBase64String(sourceBytes), encoded, StringComparison.Ordinal)) return false;
                string sourceText = new UTF8Encoding(false, true).GetString(sourceBytes);
                string error;
                return TryParseAndVerifyCore(sourceText, false, out parsed, out error);
            }
            catch
            {
                parsed = W6320LicenseState.Standard();
                return false;
            }
        }

        /// <summary>
        /// The source text must equal the expected state's SourceText; both copies are reread and
        /// compared field by field.
        /// </summary>
        private static void WriteInstalledLicensePairLocked(string sourceText, W6320LicenseState expected)
        {
            if (expected == null || !expected.IsValid || !string.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new InvalidDataException("Ungültiger aktiver W-Lizenzstand.");
            string clear = "W-LIZENZ-LOCAL-1|" + installationId + "|" +
                           Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(sourceText));
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                new UTF8Encoding(false, true).GetBytes(clear), LicenseEntropy(),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installedLicenseFile, protectedBytes);
            ReplaceLicenseFileDurably(installedLicenseMirrorFile, protectedBytes);
            W6320LicenseState main, mirror;
            if (!TryReadInstalledLicense(installedLicenseFile, out main) ||
                !TryReadInstalledLicense(installedLicenseMirrorFile, out mirror) ||
                !LicenseStatesEqual(expected, main) || !LicenseStatesEqual(expected, mirror))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen."));
        }

        /// <summary>
        /// Matches a verified license against a bound binding, including the SHA-256 of the exact
        /// source text, so two different files with equal fields still differ.
        /// </summary>
        private static bool CommittedLicenseMatchesBinding(W6320LicenseState state, W6320LicenseBindingState binding)
        {
            return state != null && state.IsValid && binding != null && binding.Exists &&
                   string.Equals(state.LicenseId, binding.LicenseId, StringComparison.Ordinal) &&
                   state.AdditionalWorkstations == binding.HighestAdditionalWorkstations &&
                   state.IssuedUtc == binding.LatestIssuedUtc &&
                   string.Equals(Sha256Hex(new UTF8Encoding(false, true).GetBytes(state.SourceText)), binding.ActiveLicenseHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Forces current to Standard whenever the binding is damaged, when a license exists
        /// without a binding, or when the license does not match the binding. Only the last two
        /// cases set the stored-license message.
        /// </summary>
        private static void EnsureLicenseBindingConsistency()
        {
            if (!string.IsNullOrWhiteSpace(licenseBindingIntegrityKey))
            {
                // A damaged binding must not keep a previously accepted
                // license visible.
                current = W6320LicenseState.Standard();
                return;
            }
            if (!currentBinding.Exists)
            {
                if (current.IsValid)
                {
                    storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    current = W6320LicenseState.Standard();
                }
            }
            else if (!CommittedLicenseMatchesBinding(current, currentBinding))
            {
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                current = W6320LicenseState.Standard();
            }
        }

        /// <summary>
        /// Copies the binding so callers never share the instance held in currentBinding; null
        /// becomes the empty binding.
        /// </summary>
        private static W6320LicenseBindingState CloneBinding(W6320LicenseBindingState value)
        {
            if (value == null) return W6320LicenseBindingState.Empty();
            return new W6320LicenseBindingState {
                Exists = value.Exists,
                Generation = value.Generation,
                LicenseId = value.LicenseId,
                HighestAdditionalWorkstations = value.HighestAdditionalWorkstations,
                LatestIssuedUtc = value.LatestIssuedUtc,
                ActiveLicenseHash = value.ActiveLicenseHash
            };
        }

        /// <summary>
        /// Field-by-field equality with ordinal strings; null on either side compares unequal.
        /// </summary>
        private static bool LicensePersistenceStatesEqual(W6320LicenseBindingState left, W6320LicenseBindingState right)
        {
            return left != null && right != null && left.Exists == right.Exists && left.Generation == right.Generation &&
                   string.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal) &&
                   left.HighestAdditionalWorkstations == right.HighestAdditionalWorkstations &&
                   left.LatestIssuedUtc == right.LatestIssuedUtc &&
                   string.Equals(left.ActiveLicenseHash, right.ActiveLicenseHash, StringComparison.Ordinal);
        }

        private static bool LicenseStatesEqual(W6320LicenseState left, W6320LicenseState right)
        {
            return left != null && right != null && left.IsValid == right.IsValid &&
                   string.Equals(left.CustomerId, right.CustomerId, StringComparison.Ordinal) &&
                   string.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal) &&
                   left.IssuedUtc == right.IssuedUtc && left.AdditionalWorkstations == right.AdditionalWorkstations &&
                   string.Equals(left.SourceText, right.SourceText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Each record kind uses its own entropy prefix plus the compatibility customer id and
        /// installationId, so DPAPI data of one kind or installation does not unprotect as another.
        /// </summary>
        private static byte[] LicenseBindingEntropy()
        { return Sha256("W-LIZENZ-BINDUNG-2|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static byte[] LicenseAnchorEntropy()
        { return Sha256("W-LIZENZ-ANKER-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static byte[] LicenseTransactionEntropy()
        { return Sha256("W-LIZENZ-TRANSAKTION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static byte[] LegacyNetworkMigrationEntropy()
        { return Sha256("W-NETZWERK-MIGRATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static byte[] NetworkStateInitializationEntropy()
        { return Sha256("W-NETZWERK-INITIALISIERUNG-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        /// <summary>
        /// CreateNew fails if the path already exists, and Flush(true) asks the OS to write the
        /// data to disk before the handle closes.
        /// </summary>
        internal static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes to a unique temporary sibling, then replaces the target with File.Replace or
        /// moves it into place when absent. A leftover temporary file is deleted in the finally,
        /// and errors while deleting it are ignored.
        /// </summary>
        private static void ReplaceLicenseFileDurably(string path, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(path) || bytes == null || bytes.Length == 0)
                throw new ArgumentException("Ungültiges Ziel für eine dauerhafte W-Lizenzdatei.", "path");
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                WriteBytesDurably(temporaryPath, bytes);
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, null, true);
                else
                    File.Move(temporaryPath, path);
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }

        /// <summary>
        /// Checks the size before reading, after reading and after unprotecting. Any exception,
        /// including a DPAPI failure for another user or the wrong entropy, returns false.
        /// </summary>
        private static bool TryReadProtectedFile(
            string path, byte[] entropy, int maximumBytes, out byte[] clear)
        {
            clear = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || entropy == null || maximumBytes <= 0 || !File.Exists(path))
                    return false;
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > maximumBytes) return false;
                byte[] protectedBytes = File.ReadAllBytes(path);
                if (protectedBytes.Length == 0 || protectedBytes.Length > maximumBytes) return false;
                byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                if (bytes == null || bytes.Length == 0 || bytes.Length > maximumBytes) return false;
                clear = bytes;
                return true;
            }
            catch { clear = null; return false; }
        }

        /// <summary>
        /// Requires LF-only text ending in exactly one LF, with no BOM, tab or other control
        /// character, and exactly the expected number of lines. Example: "A\nB\nC\n" with 3 gives
        /// A, B, C. An empty middle line still passes here, so callers check each line's prefix.
        /// </summary>
        private static bool TrySplitStrictLines(string text, int expectedLineCount, out string[] lines)
        {
            lines = null;
            if (string.IsNullOrEmpty(text) || expectedLineCount <= 0 ||
                text[0] == '\uFEFF' || text.IndexOf('\t') >= 0 || text.IndexOf('\r') >= 0 ||
                !text.EndsWith("\n", StringComparison.Ordinal)) return false;
            foreach (char ch in text)
                if (char.IsControl(ch) && ch != '\n') return false;
            string payload = text.Substring(0, text.Length - 1);
            if (payload.StartsWith("\n", StringComparison.Ordinal) ||
                payload.EndsWith("\n", StringComparison.Ordinal)) return false;
            string[] parsed = payload.Split('\n');
            if (parsed.Length != expectedLineCount) return false;
            lines = parsed;
            return true;
        }

        /// <summary>
        /// Attempts both deletions before reporting. It throws when either file still exists, and
        /// otherwise rethrows a delete error.
        /// </summary>
        private static void DeleteReplicatedFilesStrict(string mainPath, string mirrorPath)
        {
            System.Exception firstError = null;
            foreach (string path in new string[] { mainPath, mirrorPath })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (System.Exception ex) { firstError = ex; }
            }
            if (File.Exists(mainPath) || File.Exists(mirrorPath))
                throw new InvalidDataException("Ein abgeschlossenes geschütztes W-Journal konnte nicht vollständig entfernt werden.", firstError);
            if (firstError != null) throw firstError;
        }
        /// <summary>
        /// DateTime.MinValue has Unspecified kind, which ToUniversalTime would treat as local time;
        /// marking it Utc keeps the genesis value unchanged.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            if (value == DateTime.MinValue)
                value = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only text that formats back to itself, so every stored time has one canonical
        /// spelling.
        /// </summary>
        private static bool TryParseCanonicalUtc(string text, out DateTime value)
        {
            value = DateTime.MinValue;
            DateTime parsed;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return false;
            parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            if (!string.Equals(text, FormatUtc(parsed), StringComparison.Ordinal)) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Produces 64 uppercase hex digits; a null array is hashed as empty.
        /// </summary>
        internal static string Sha256Hex(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes ?? new byte[0])).Replace("-", "");
        }

        private static bool IsHexText(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < value.Length; i++) if (!Uri.IsHexDigit(value[i])) return false;
            return true;
        }

        /// <summary>
        /// Only uppercase digits are canonical, matching what Sha256Hex produces.
        /// </summary>
        private static bool IsCanonicalSha256Hex(string value)
        {
            return value != null && value.Length == 64 && IsHexText(value) &&
                   string.Equals(value, value.ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// This entropy omits installationId because identity and bootstrap records are read before
        /// the id is known.
        /// </summary>
        private static byte[] InstallationEntropy()
        { return Sha256("W-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId); }

        /// <summary>
        /// Ties installed-license records to the installation id as well as to the customer id.
        /// </summary>
        private static byte[] LicenseEntropy()
        { return Sha256("W-LIZENZ-LOCAL-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static byte[] Sha256(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// Only ASCII letters, digits, '-' and '_' are allowed, within the given length range.
        /// </summary>
        private static bool IsSafeIdentifier(string value, int minimum, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < minimum || value.Length > maximum) return false;
            foreach (char c in value)
            {
                bool safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!safe) return false;
            }
            return true;
        }

        /// <summary>
        /// The message is passed through W6320LicenseText.T and the state copied from current, so a
        /// failed import always reports the license still in effect.
        /// </summary>
        private static W6320LicenseImportResult Failure(W6320LicenseImportResult result, string message)
        {
            result.Success = false;
            result.Message = W6320LicenseText.T(message ?? "Die W-Freischaltdatei wurde abgelehnt.");
            result.State = Clone(current);
            return result;
        }

        /// <summary>
        /// Copies the license so callers never share the instance held in current; null becomes
        /// Standard.
        /// </summary>
        private static W6320LicenseState Clone(W6320LicenseState value)
        {
            if (value == null) return W6320LicenseState.Standard();
            return new W6320LicenseState {
                IsValid = value.IsValid,
                CustomerId = value.CustomerId,
                LicenseId = value.LicenseId,
                IssuedUtc = value.IssuedUtc,
                AdditionalWorkstations = value.AdditionalWorkstations,
                SourceText = value.SourceText
            };
        }

        /// <summary>
        /// Both the data root and the resolved installation id must be set; the internal methods
        /// rely on this before touching any path.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(installationId))
                throw new InvalidOperationException(W6320LicenseText.T("Die W-Lizenzverwaltung ist noch nicht initialisiert."));
        }
    }
}
