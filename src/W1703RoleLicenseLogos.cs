/*
 * Reads the workstation role (W1 or W2) from INI files, keeps a time-limited demo state in two
 * encrypted copies, resolves the dashboard logos, and buffers anonymous usage counts. The role is
 * read once on first access and then cached. The license state is merged from the license file and
 * a second copy under the product root, checked for expiry and clock rollback, and then written
 * back to both. Usage counts build up in memory per CSV file and are merged into that file only
 * when Flush runs, which happens at application exit and at process exit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;

namespace SchiesssportManagerW
{
    internal static class W1703InstalledRole
    {
        internal const string RoleFileName = "W-ROLLE.ini";
        /// <summary>
        /// Guards the lazy load so that concurrent first accesses read the INI files only once.
        /// </summary>
        private static readonly object RoleGate = new object();
        private static bool roleLoaded;
        private static W1703WorkstationRole installedRole;

        internal static W1703WorkstationRole Current
        {
            get
            {
                // If ReadRole throws, roleLoaded stays false, so every later access reads the
                // files again and throws again instead of caching a role.
                lock (RoleGate)
                {
                    if (!roleLoaded)
                    {
                        installedRole = ReadRole();
                        roleLoaded = true;
                    }
                    return installedRole;
                }
            }
        }

        internal static bool IsW1 { get { return Current == W1703WorkstationRole.W1; } }
        internal static bool IsW2 { get { return Current == W1703WorkstationRole.W2; } }
        /// <summary>
        /// Any role other than W1, including the default when no file exists, maps to "W2".
        /// </summary>
        internal static string FolderName { get { return IsW1 ? "W1" : "W2"; } }

        /// <summary>
        /// Checks up to three locations, normalised to full paths and de-duplicated without regard
        /// to case. Every existing file must be valid and all of them must agree. With no file at
        /// all, the result is default(W1703WorkstationRole).
        /// </summary>
        private static W1703WorkstationRole ReadRole()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] roots = new[]
            {
                Path.Combine(W1101Installation.ProductRoot, "ROLLE", RoleFileName),
                Path.Combine(baseDirectory, "ROLLE", RoleFileName),
                // Kompatibler Standort vor der produktiven W1-Installationsstruktur.
                Path.Combine(baseDirectory, RoleFileName)
            };
            string[] candidates = roots
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(File.Exists)
                .ToArray();
            W1703WorkstationRole? installed = null;
            foreach (string candidate in candidates)
            {
                FileInfo ini = new FileInfo(candidate);
                // Files larger than 4096 bytes are rejected before they are read.
                if (ini.Length > 4096L)
                {
                    throw new InvalidDataException("Die W-Rollendatei ist ungültig.");
                }
                // The encoding throws on invalid UTF-8 bytes, so a damaged file ends in an
                // exception rather than in replacement characters. Lines are trimmed, and blank
                // lines and lines starting with # are dropped.
                var lines = File.ReadAllLines(candidate, new UTF8Encoding(false, true))
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0 && !x.StartsWith("#", StringComparison.Ordinal))
                    .ToArray();
                // Needs exactly one format line and exactly one ROLLE= line. A second ROLLE line
                // fails here even if it repeats the same value.
                if (lines.Count(x => x == "FORMAT=FENRIDOR-W-ROLLE-1") != 1
                    || lines.Count(x => x.StartsWith("ROLLE=", StringComparison.Ordinal)) != 1)
                {
                    throw new InvalidDataException("Die gespeicherte W-Arbeitsplatzzuordnung ist ungültig.");
                }
                W1703WorkstationRole candidateRole;
                if (lines.Contains("ROLLE=W1"))
                {
                    candidateRole = W1703WorkstationRole.W1;
                }
                else if (lines.Contains("ROLLE=W2"))
                {
                    candidateRole = W1703WorkstationRole.W2;
                }
                else
                {
                    throw new InvalidDataException("Die Arbeitsplatzrolle ist ungültig.");
                }
                // Two files naming different roles are an error. Files that agree simply confirm
                // the same role.
                if (installed.HasValue && installed.Value != candidateRole)
                {
                    throw new InvalidDataException("Widersprüchliche W1-/W2-Einstellungen. Bitte die Arbeitsplatzzuordnung prüfen.");
                }
                installed = candidateRole;
            }
            return installed.GetValueOrDefault();
        }

        internal static void Initialize()
        {
            // Reading Current here makes INI errors surface at startup instead of at the first
            // later use.
            var role = Current; // erzwingt beim Start die explizite INI-Auswertung
            // Throws for any role that is neither the default value nor W2.
            if (role != default(W1703WorkstationRole) && role != W1703WorkstationRole.W2)
            {
                throw new InvalidDataException("Die Arbeitsplatzrolle ist ungültig.");
            }
        }
    }

    internal static class W1703LicenseManager
    {
        /// <summary>
        /// Passed as additional entropy to DPAPI, so Unprotect in ReadOne needs the same bytes that
        /// Protect used in Write.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SchiesssportManagerW-W1703-LicenseState-v2");
        /// <summary>
        /// Second copy of the state, merged with the license file in Read so that deleting one file
        /// alone does not reset the demo period.
        /// </summary>
        private static string DurableClockPath
        {
            get { return Path.Combine(W1703DataSeparation.ProductRoot, "LIZENZ", "demozeit.dat"); }
        }
        /// <summary>
        /// Returns the current license state and always persists it, except in owner-master mode,
        /// which returns an unlimited status without touching any file.
        /// </summary>
        public static W1703LicenseStatus Evaluate(string licenseFile)
        {
            DateTime now = DateTime.UtcNow;
            if (W1703EditionConfig.OwnerMaster)
            {
                return new W1703LicenseStatus
                {
                    FirstStartUtc = now,
                    LastRunUtc = now,
                    ExpiresUtc = DateTime.MaxValue,
                    FullVersion = true,
                    ClockRollbackDetected = false,
                    DaysRemaining = int.MaxValue,
                    IsExpired = false
                };
            }

            var state = Read(licenseFile);

            // A FirstStartUtc of MinValue means no usable state was found, so the demo period
            // starts now.
            if (state.FirstStartUtc == DateTime.MinValue)
            {
                state.FirstStartUtc = now;
                state.LastRunUtc = now;
                state.ExtensionsUsed = 0;
                state.FullVersion = W6320Activation.IsFullVersion || !W1703EditionConfig.BaseTimeLimited;
            }
            // FullVersion is recomputed on every call from activation and edition, replacing
            // whatever value was stored.
            state.FullVersion = W6320Activation.IsFullVersion || !W1703EditionConfig.BaseTimeLimited;
            // Counts as rollback only when the clock is more than 12 hours behind the last
            // recorded run. Example: last run at 10:00, now 21:00 the day before, which is 13
            // hours back, so rollback. At 23:00 the day before (11 hours back) it is not.
            bool rollback = now < state.LastRunUtc.AddHours(-12);

            // Taking the later of now and the last run means turning the clock back cannot win
            // back demo time.
            DateTime observed = now > state.LastRunUtc ? now : state.LastRunUtc;
            state.ExpiresUtc = state.FirstStartUtc.AddDays(45);
            // The rollback flag only ever turns on. Once set, it stays set through every later
            // write.
            state.ClockRollbackDetected = state.ClockRollbackDetected || rollback;
            state.IsExpired = W1703EditionConfig.TimeLimited
                && !state.FullVersion
                && (state.ClockRollbackDetected || observed >= state.ExpiresUtc);
            // Example: first start at day 0 and observed at day 10.2 gives 34.8 remaining days,
            // which Ceiling rounds to 35. A full or non-limited edition reports int.MaxValue.
            state.DaysRemaining = state.FullVersion || !W1703EditionConfig.TimeLimited
                ? int.MaxValue
                : (state.IsExpired ? 0 : Math.Max(0, (int)Math.Ceiling((state.ExpiresUtc - observed).TotalDays)));
            state.LastRunUtc = observed;

            Write(licenseFile, state);
            return state;
        }

        public static string ApplyCode(string licenseFile, string code)
        {
            // In a base-time-limited edition the code argument is ignored, and the result depends
            // only on the activation state. No license state is read or written.
            if (W1703EditionConfig.BaseTimeLimited)
            {
                // Nur eine lokal verifizierte W-Aktivierung kann die W1-Vollversion freischalten.
                return W6320Activation.IsFullVersion ? "FULL" : "INVALID";
            }

            // Evaluate also writes the state back, so the stored last-run time is updated even
            // when the code is rejected.
            var state = Evaluate(licenseFile);
            // Null becomes an empty string and surrounding whitespace is removed before hashing.
            string normalizedCode = code == null ? "" : code.Trim();
            string hash = Sha256(normalizedCode);
            if (!String.IsNullOrWhiteSpace("") && String.Equals(hash, "", StringComparison.OrdinalIgnoreCase))
            {
                state.FullVersion = true;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "FULL";
            }
            if (!String.IsNullOrWhiteSpace("") && String.Equals(hash, "", StringComparison.OrdinalIgnoreCase))
            {
                if (state.ExtensionsUsed >= 1) return "USED1";
                state.ExtensionsUsed = 1;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "EXT1";
            }
            if (!String.IsNullOrWhiteSpace("") && String.Equals(hash, "", StringComparison.OrdinalIgnoreCase))
            {
                if (state.ExtensionsUsed >= 2) return "USED2";
                if (state.ExtensionsUsed < 1) return "ORDER";
                state.ExtensionsUsed = 2;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "EXT2";
            }

            return "INVALID";
        }

        /// <summary>
        /// Merges the two copies: the earlier first start, the later last run, and the rollback
        /// flag if either copy has it. The other fields come from the license file.
        /// </summary>
        private static W1703LicenseStatus Read(string licenseFile)
        {
            var status = ReadOne(licenseFile);
            var backup = ReadOne(DurableClockPath);
            // When only the second copy holds a first start, that one is used. Otherwise the
            // earlier of the two wins.
            if (status.FirstStartUtc == DateTime.MinValue) status.FirstStartUtc = backup.FirstStartUtc;
            else if (backup.FirstStartUtc != DateTime.MinValue && backup.FirstStartUtc < status.FirstStartUtc)
            {
                status.FirstStartUtc = backup.FirstStartUtc;
            }
            if (backup.LastRunUtc > status.LastRunUtc) status.LastRunUtc = backup.LastRunUtc;
            status.ClockRollbackDetected |= backup.ClockRollbackDetected;
            return status;
        }

        /// <summary>
        /// Returns an empty state when the file is missing. Any decryption, parse or consistency
        /// failure instead returns an empty state with the rollback flag set, which marks a
        /// time-limited, non-full edition as expired in Evaluate.
        /// </summary>
        private static W1703LicenseStatus ReadOne(string licenseFile)
        {
            var status = new W1703LicenseStatus();
            try
            {
                if (!File.Exists(licenseFile)) return status;

                byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(licenseFile), Entropy, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(bytes).Split('|');

                // The format is six pipe-separated fields: first-start ticks, last-run ticks,
                // extensions used, full flag, rollback flag and a non-empty identity.
                if (parts.Length != 6 || String.IsNullOrWhiteSpace(parts[5])) throw new InvalidDataException();

                status.FirstStartUtc = new DateTime(Int64.Parse(parts[0], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                status.LastRunUtc = new DateTime(Int64.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                status.ExtensionsUsed = Int32.Parse(parts[2], CultureInfo.InvariantCulture);
                status.FullVersion = parts[3] == "1";
                status.ClockRollbackDetected = parts[4] == "1";
                if (status.FirstStartUtc == DateTime.MinValue || status.LastRunUtc < status.FirstStartUtc) throw new InvalidDataException();

                return status;
            }
            catch
            {
                // Weder frisch erstellt noch verifiziert: kann ein gelöschter oder gefälschter Zustand sein.
                return new W1703LicenseStatus { ClockRollbackDetected = true };
            }
        }

        /// <summary>
        /// Encrypts once and writes the same bytes to both locations, the second copy first.
        /// </summary>
        private static void Write(string licenseFile, W1703LicenseStatus state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licenseFile));
            string text =
                state.FirstStartUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                state.LastRunUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                state.ExtensionsUsed.ToString(CultureInfo.InvariantCulture) + "|" +
                (state.FullVersion ? "1" : "0") + "|" +
                (state.ClockRollbackDetected ? "1" : "0") + "|" +
                W1703EditionConfig.LicenseIdentity;
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
            WriteClockAtomic(DurableClockPath, protectedBytes);
            WriteClockAtomic(licenseFile, protectedBytes);
        }

        /// <summary>
        /// Writes to a uniquely named temp file, flushes it to disk, then swaps it in. A reader
        /// therefore sees either the old file or the complete new one.
        /// </summary>
        private static void WriteClockAtomic(string path, byte[] value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string source = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(source, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(value, 0, value.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, so a first write moves the temp file into
                // place instead.
                if (File.Exists(path)) File.Replace(source, path, null, true);
                else File.Move(source, path);
            }
            finally
            {
                // Removes the temp file if writing or swapping failed, then lets the exception
                // propagate.
                if (File.Exists(source)) File.Delete(source);
            }
        }

        private static string Sha256(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Hex digest in lower case without separators. Null text is hashed as the empty
                // string.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Shared record for stored and computed license data. FirstStartUtc equal to DateTime.MinValue
    /// means no valid state exists.
    /// </summary>
    internal sealed class W1703LicenseStatus
    {
        public DateTime FirstStartUtc;
        public DateTime LastRunUtc;
        public DateTime ExpiresUtc;
        public int ExtensionsUsed;
        public bool FullVersion;
        public bool ClockRollbackDetected;
        public int DaysRemaining;
        public bool IsExpired;
    }



    internal static class W1703LogoImages
    {
        /// <summary>
        /// Recognises exact, case-sensitive placeholder paths that stand for a logo held in memory
        /// rather than a file on disk.
        /// </summary>
        internal static bool IsLicensePath(string path)
        {
            return String.Equals(path, "@W1-LIZENZLOGO-LINKS-RAM@", StringComparison.Ordinal)
                || String.Equals(path, "@W1-LIZENZLOGO-RECHTS-RAM@", StringComparison.Ordinal)
                || String.Equals(path, "@W1-LIZENZLOGO-RAM@", StringComparison.Ordinal);
        }

        /// <summary>
        /// Priority order: license-fixed logos for both slots (or a signed logo for the right
        /// slot), then placeholder paths, then a file on disk. Any failure gives null, which means
        /// no logo.
        /// </summary>
        internal static Image LoadForSlot(bool left, string path)
        {
            try
            {
                if (W6320Activation.HasLicenseFixedLogos
                    || (!left && W6320Activation.HasSignedLogo))
                {
                    return W6320Activation.CreateInMemoryLogoImage(left);
                }
                if (IsLicensePath(path))
                {
                    return W6320Activation.CreateInMemoryLogoImage(left);
                }
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }
                using (Image source = Image.FromFile(path))
                {
                    // FromFile hält die Datei offen. Die geladene Kopie trennt Logo und Datei sofort.
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }
    }

    internal static class W1703RightLogo
    {
        public static string UserLogoPath(string dataSubfolder)
        {
            return Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "dashboard-right-logo.png");
        }

        /// <summary>
        /// Priority order: license-fixed logo, placeholder path, the user's own logo when editing
        /// is allowed, then the default. A relative default is resolved against the application
        /// directory, and a blank default gives an empty string.
        /// </summary>
        public static string Resolve(string dataSubfolder, string defaultFile)
        {
            if (W6320Activation.HasLicenseFixedLogos)
            {
                return W6320Activation.SignedLogoFileOr(false, defaultFile);
            }
            if (W1703LogoImages.IsLicensePath(defaultFile))
            {
                return defaultFile;
            }
            string userLogo = UserLogoPath(dataSubfolder);
            if (W1703EditionConfig.RightLogoEditable && File.Exists(userLogo))
            {
                return userLogo;
            }
            return String.IsNullOrWhiteSpace(defaultFile)
                ? ""
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultFile);
        }

        public static bool Choose(IWin32Window owner, string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable)
            {
                return false;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.T("Rechtes Logo auswählen");
                dialog.Filter = "Grafikdateien (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                // Editability is checked again after the dialog closes, because the setting is
                // re-read then rather than carried over from the first check.
                if (dialog.ShowDialog(owner) != DialogResult.OK || !W1703EditionConfig.RightLogoEditable)
                {
                    return false;
                }
                string target = UserLogoPath(dataSubfolder);
                W1810LogoTransparency.SaveProcessedLogo(dialog.FileName, target, dataSubfolder, "Dashboard-rechtes-Logo");
                return true;
            }
        }

        /// <summary>
        /// Returns true when editing is allowed, even if there was no file to delete.
        /// </summary>
        public static bool Remove(string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable)
            {
                return false;
            }
            string file = UserLogoPath(dataSubfolder);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            return true;
        }
    }

    internal static class W1703UsageStatistics
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Pending counts keyed by full CSV path, compared without regard to case, so each data
        /// folder's file is handled separately.
        /// </summary>
        private static readonly Dictionary<string, PendingUsageFile> PendingFiles = new Dictionary<string, PendingUsageFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The handlers are attached when the class is first used, so they exist only after the
        /// first Record or Flush call.
        /// </summary>
        static W1703UsageStatistics()
        {
            // Keine permanente Datei-Sperre. Die kleine CSV wird nur atomar im kurzen Flush geschrieben.
            Application.ApplicationExit += delegate { Flush(); };
            AppDomain.CurrentDomain.ProcessExit += delegate { Flush(); };
        }

        public static void Record(string dataSubfolder, string functionId)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(functionId)) return;
                string file = Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "nutzungsstatistik-anonym.csv");
                lock (SyncRoot)
                {
                    PendingUsageFile pendingFile;
                    if (!PendingFiles.TryGetValue(file, out pendingFile))
                    {
                        pendingFile = new PendingUsageFile(file);
                        PendingFiles[file] = pendingFile;
                    }
                    Tuple<int, string> pending;
                    // Counts calls since the last flush and keeps the local time of the most
                    // recent call. Example: three calls before a flush give a pending entry of (3,
                    // time of the third call).
                    int increment = pendingFile.PendingValues.TryGetValue(functionId, out pending) ? pending.Item1 + 1 : 1;
                    pendingFile.PendingValues[functionId] = Tuple.Create(increment, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch
            {
                // Statistik darf die Fachfunktion nicht blockieren.
            }
        }

        /// <summary>
        /// Running twice at exit is harmless, because each file's pending entries are cleared after
        /// a successful write.
        /// </summary>
        public static void Flush()
        {
            // Flush wird beim App-Ende und beim Prozessende aufgerufen,
            // damit keine gepufferte Statistik verlorengeht.
            try
            {
                lock (SyncRoot)
                {
                    // An exception in one file stops the loop, and the catch below swallows it.
                    // Files not yet flushed keep their pending counts.
                    foreach (PendingUsageFile file in PendingFiles.Values) FlushPendingFile(file);
                }
            }
            catch
            {
                // Weder Flush noch Persistenz sollen das Beenden blockieren.
            }
        }

        /// <summary>
        /// Pending counts are added to the stored counts, and the pending timestamp replaces the
        /// stored one. Example: stored 5 and pending 3 are written as 8.
        /// </summary>
        private static void FlushPendingFile(PendingUsageFile pendingFile)
        {
            if (pendingFile == null || pendingFile.PendingValues.Count == 0) return;
            Dictionary<string, Tuple<int, string>> values = ReadValues(pendingFile.FilePath);
            foreach (KeyValuePair<string, Tuple<int, string>> pair in pendingFile.PendingValues)
            {
                Tuple<int, string> existing;
                int total = values.TryGetValue(pair.Key, out existing) ? existing.Item1 + pair.Value.Item1 : pair.Value.Item1;
                values[pair.Key] = Tuple.Create(total, pair.Value.Item2);
            }
            WriteValuesAtomically(pendingFile.FilePath, values);
            // Cleared only after the write succeeds, so a failed write keeps the counts for the
            // next flush.
            pendingFile.PendingValues.Clear();
        }

        private sealed class PendingUsageFile
        {
            public readonly string FilePath;
            public readonly Dictionary<string, Tuple<int, string>> PendingValues = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);
            public PendingUsageFile(string filePath) { FilePath = filePath; }
        }

        /// <summary>
        /// Each line is key;count;timestamp. Lines with fewer than three fields or a count that
        /// does not parse are skipped, and for a repeated key the last line wins.
        /// </summary>
        private static Dictionary<string, Tuple<int, string>> ReadValues(string file)
        {
            var values = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file)) return values;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var parts = line.Split(';');
                int count;
                if (parts.Length >= 3 && Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                    values[parts[0]] = Tuple.Create(count, parts[2]);
            }
            return values;
        }

        private static void WriteValuesAtomically(string file, Dictionary<string, Tuple<int, string>> values)
        {
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            string temporaryFile = Path.Combine(directory, Path.GetFileName(file) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Lines are sorted by key before writing.
                File.WriteAllLines(temporaryFile, values
                    .OrderBy(x => x.Key)
                    .Select(x => x.Key + ";" + x.Value.Item1.ToString(CultureInfo.InvariantCulture) + ";" + x.Value.Item2)
                    .ToArray(), Encoding.UTF8);
                if (File.Exists(file))
                    File.Replace(temporaryFile, file, null, true);
                else
                    File.Move(temporaryFile, file);
            }
            finally
            {
                // Cleanup errors are ignored so that an undeletable temp file does not hide the
                // result of the write.
                try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); } catch { }
            }
        }
    }
}
