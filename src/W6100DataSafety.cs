/*
 * Keeps a competition data file and a shared data file consistent as a pair, and writes and reads
 * self-checking full backups. SavePair writes both parts into a new folder under "Generationen",
 * reads them back, and records their SHA-256 hashes in a marker file. Only then does it copy them
 * over the live files and prune old generations. LoadPair reads the live pair and rejects it if
 * one file is missing or, once verified markers exist, if its hashes match no verified generation.
 * On any such failure it falls back to the newest generation whose marker and hashes still check
 * out. Full backups are one XML envelope holding the Base64 payload and its hash, written to a
 * temp file and read back before they replace the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static class W6100DataSafety
    {
        /// <summary>
        /// Written into every envelope and compared ordinally on load; any file lacking exactly
        /// this value is refused as a full backup.
        /// </summary>
        private const string FullBackupContract = "W-VOLLSICHERUNG-1";
        /// <summary>
        /// Pruning bounds: the 10 newest verified generations are never removed, and older ones go
        /// while more than 100 remain or their total size exceeds 2147483648 bytes (2 GiB).
        /// </summary>
        private const int MinimumGenerationFolders = 10;
        private const int MaximumGenerationFolders = 100;
        private const long MaximumGenerationBytes = 2147483648L;

        public static AppData LoadPair(string competitionFile, string sharedFile)
        {
            bool competitionExists = File.Exists(competitionFile);
            bool sharedExists = File.Exists(sharedFile);
            // With neither live file present and no leftovers (.bak files, generations, XML files,
            // backup folders), this is a first start and yields a merge of two empty AppData. Any
            // leftover forces the error path instead, so an existing data folder is never silently
            // reinitialized.
            if (!competitionExists && !sharedExists && !HasPairEvidence(competitionFile, sharedFile)) return W1703DataSeparation.Merge(new AppData(), new AppData());
            try
            {
                // Both deliberate throws land in the catch below, so a missing file triggers
                // recovery from a generation rather than an empty start.
                if (competitionExists != sharedExists)
                    throw new InvalidDataException("Von den zwei zusammengehoerigen W-Datendateien fehlt genau eine Datei.");
                if (!competitionExists)
                    throw new InvalidDataException("Die zwei zusammengehoerigen W-Datendateien fehlen, obwohl Sicherungs- oder Generationsdaten existieren.");
                var competition = Deserialize(competitionFile);
                var shared = Deserialize(sharedFile);
                string currentGeneration;
                // The hash check applies only once some verified marker exists. The live pair must
                // then equal the recorded hashes of some verified generation, not necessarily the
                // newest one. This catches a pair where only one file was promoted.
                if (HasVerifiedGenerationMarker(competitionFile) && !CurrentPairMatchesVerifiedGeneration(competitionFile, sharedFile, out currentGeneration))
                    throw new InvalidDataException("Die zwei lesbaren W-Hauptdateien gehoeren nicht zu derselben geprueften Datengeneration.");
                return W1703DataSeparation.Merge(competition, shared);
            }
            catch (Exception primaryEx)
            {
                AppData recovered;
                string generation;
                // Every failure above, including XML parse errors and the deliberate throws,
                // reaches this point. Recovery scans the generations newest first; the log entry
                // keeps the original cause. Without a usable generation, the original exception is
                // rethrown as the inner exception.
                if (TryLoadLatestGeneration(competitionFile, sharedFile, out recovered, out generation))
                {
                    AppendRecoveryLog(competitionFile, "Automatische Wiederherstellung aus Generation " + generation + ". Ursache: " + primaryEx.Message);
                    return recovered;
                }
                throw new InvalidDataException("Der zusammengehoerige W-Datenstand ist nicht lesbar und es existiert keine gueltige Generation. W startet schreibgesperrt. " + primaryEx.Message, primaryEx);
            }
        }

        public static void SavePair(AppData data, string competitionFile, string sharedFile)
        {
            if (data == null) throw new ArgumentNullException("data");
            string dir = Path.GetDirectoryName(competitionFile);
            if (string.IsNullOrWhiteSpace(dir)) throw new InvalidOperationException("W-Datenordner fehlt.");
            Directory.CreateDirectory(dir);

            // The id starts with a sortable UTC timestamp at 100-nanosecond precision, so
            // descending ordinal order of folder names is newest first. The eight GUID hex
            // characters keep two saves within the same tick apart.
            string generationId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string generationFolder = Path.Combine(dir, "Generationen", generationId);
            Directory.CreateDirectory(generationFolder);
            string genCompetition = Path.Combine(generationFolder, Path.GetFileName(competitionFile));
            string genShared = Path.Combine(generationFolder, Path.GetFileName(sharedFile));

            // Both parts go into the generation folder first, so the live files stay untouched
            // until the new pair has passed the read-back.
            W1703DataSeparation.SaveAtomic(W1703DataSeparation.CompetitionPart(data), genCompetition);
            W1703DataSeparation.SaveAtomic(W1703DataSeparation.SharedPart(data), genShared);

            // Rücklesetest vor der Übernahme: Paar muss lesbar und konsistent kombinierbar sein.
            var reloaded = W1703DataSeparation.Merge(Deserialize(genCompetition), Deserialize(genShared));
            // Only the counts of competitions, members and invitation campaigns are compared, not
            // the content.
            ValidateCounts(data, reloaded);
            string competitionHash = Sha256(genCompetition);
            string sharedHash = Sha256(genShared);
            // The marker is written last. A folder without it counts as unverified: recovery
            // ignores it and pruning deletes it after a day. The keys written here are exactly the
            // ones Value later looks up.
            File.WriteAllLines(Path.Combine(generationFolder, "GENERATION-GEPRUEFT.txt"), new string[] {"W-DATENGENERATION 6.4.1.0", "Generation=" + generationId, "Utc=" + DateTime.UtcNow.ToString("o"), "CompetitionFile=" + Path.GetFileName(competitionFile), "CompetitionSha256=" + competitionHash, "SharedFile=" + Path.GetFileName(sharedFile), "SharedSha256=" + sharedHash, "Competitions=" + reloaded.Competitions.Count, "Members=" + reloaded.Members.Count, "InvitationCampaigns=" + reloaded.InvitationCampaigns.Count }, new UTF8Encoding(true));

            // Promotion comes after the marker, so if replacing the live files fails midway,
            // LoadPair can already recover from this generation.
            PromotePair(genCompetition, competitionFile, genShared, sharedFile, generationId);
            // The new generation id is passed so pruning never removes the generation just
            // promoted.
            PruneVerifiedGenerations(dir, generationId);
        }

        public static string CreateVerifiedMergedSnapshot(AppData data, string folder, string prefix)
        {
            Directory.CreateDirectory(folder);
            // The local-time stamp down to 100 nanoseconds keeps snapshot names distinct and
            // sortable within one prefix.
            string fileName = prefix + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fffffff") + ".xml";
            string path = Path.Combine(folder, fileName);
            string sha = SaveVerifiedFullBackup(data, path);
            // The sidecar line is "hash, two spaces, file name", the layout used by sha256sum
            // checksum lists. The hash is of the envelope file, not of the payload.
            File.WriteAllText(path + ".sha256.txt", sha + "  " + fileName + Environment.NewLine, Encoding.ASCII);
            return path;
        }

        public static string SaveVerifiedFullBackup(AppData data, string path)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Sicherungsdatei fehlt.", "path");
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(dir)) throw new DirectoryNotFoundException("Sicherungsordner fehlt.");
            Directory.CreateDirectory(dir);
            byte[] payload = SerializeAppData(data);
            // 256 * 1024 * 1024 = 268435456 bytes is the payload ceiling; the reader enforces the
            // same limit.
            if (payload.Length == 0 || payload.LongLength > 256L * 1024L * 1024L)
                throw new InvalidDataException("Der vollstaendige Sicherungsinhalt ist ungueltig oder groesser als 256 MB.");
            var envelope = new W6100FullBackupEnvelope {
                Contract = FullBackupContract,
                ProductVersion = W6100MultiUser.ProductVersion,
                CreatedUtc = DateTime.UtcNow,
                PayloadSha256 = Sha256(payload),
                PayloadBase64 = Convert.ToBase64String(payload)
            };
            // A GUID-suffixed temp name together with FileMode.CreateNew means an existing file is
            // never overwritten by the first write.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                var serializer = new XmlSerializer(typeof(W6100FullBackupEnvelope));
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    serializer.Serialize(stream, envelope);
                AppData verified;
                string verificationError;
                // The read-back uses the same checks a later restore will apply, so a backup that
                // passes here is loadable by TryLoadVerifiedFullBackup.
                if (!TryLoadVerifiedFullBackup(temp, out verified, out verificationError))
                    throw new InvalidDataException("Ruecklesetest der Vollsicherung ist fehlgeschlagen. " + verificationError);
                ValidateCounts(data, verified);
                // Replacing keeps the previous backup as path + ".bak". After a successful replace
                // or move the temp file is gone, so the finally step only cleans up after a
                // failure.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
                return Sha256(path);
            }
            finally { TryDelete(temp); }
        }

        /// <summary>
        /// Never throws: failures return false with the message in error, extended by a note that
        /// single split data files are not full backups.
        /// </summary>
        public static bool TryLoadVerifiedFullBackup(string path, out AppData data, out string error)
        {
            data = null; error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Sicherungsdatei fehlt.", path);
                // The 350 MB file limit leaves room for Base64 growth: a 256 MB payload becomes
                // about 341.3 MB of text (4/3 of it) plus the XML wrapper.
                if (new FileInfo(path).Length <= 0 || new FileInfo(path).Length > 350L * 1024L * 1024L)
                    throw new InvalidDataException("Sicherungsdatei ist leer oder groesser als 350 MB.");
                var serializer = new XmlSerializer(typeof(W6100FullBackupEnvelope));
                W6100FullBackupEnvelope envelope;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    envelope = (W6100FullBackupEnvelope)serializer.Deserialize(stream);
                if (envelope == null || !string.Equals(envelope.Contract, FullBackupContract, StringComparison.Ordinal))
                    throw new InvalidDataException("Die Datei traegt nicht den verbindlichen W-Vollsicherungsvertrag.");
                // The hash format is checked before the comparatively expensive Base64 decoding
                // and hashing of the payload.
                if (!IsSha256(envelope.PayloadSha256)) throw new InvalidDataException("Die Nutzlast-Pruefsumme der Vollsicherung fehlt oder ist ungueltig.");
                // A missing Base64 element becomes an empty payload and then fails the length
                // check below.
                byte[] payload = Convert.FromBase64String(envelope.PayloadBase64 ?? "");
                if (payload.Length == 0 || payload.LongLength > 256L * 1024L * 1024L) throw new InvalidDataException("Die Nutzlast der Vollsicherung ist leer oder groesser als 256 MB.");
                if (!string.Equals(envelope.PayloadSha256, Sha256(payload), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die Nutzlast-Pruefsumme der Vollsicherung stimmt nicht.");
                data = DeserializeAppData(payload);
                if (data == null) throw new InvalidDataException("Die Vollsicherung enthaelt keinen Datenbestand.");
                return true;
            }
            catch (Exception ex)
            {
                data = null;
                error = ex.Message + " Einzelne w-wettkaempfe.xml-, gemeinsame-stammdaten.xml-, Auto- oder Notfall-Splitdateien duerfen nicht als Vollsicherung eingelesen werden.";
                return false;
            }
        }

        /// <summary>
        /// Copies both generation files to ".next-&lt;generationId&gt;" files beside the targets,
        /// confirms the copies hash identically, then replaces the competition file before the
        /// shared file.
        /// </summary>
        private static void PromotePair(string sourceCompetition, string targetCompetition, string sourceShared, string targetShared, string generationId)
        {
            string tempCompetition = targetCompetition + ".next-" + generationId;
            string tempShared = targetShared + ".next-" + generationId;
            File.Copy(sourceCompetition, tempCompetition, true);
            File.Copy(sourceShared, tempShared, true);
            if (!string.Equals(Sha256(sourceCompetition), Sha256(tempCompetition), StringComparison.OrdinalIgnoreCase) || !string.Equals(Sha256(sourceShared), Sha256(tempShared), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Pruefsumme der vorbereiteten Datengeneration stimmt nicht.");
            bool competitionPromoted = false;
            try { ReplaceOrMove(tempCompetition, targetCompetition); competitionPromoted = true; ReplaceOrMove(tempShared, targetShared); }
            catch { if (competitionPromoted && File.Exists(targetCompetition + ".bak")) File.Copy(targetCompetition + ".bak", targetCompetition, true); throw; }
            finally { TryDelete(tempCompetition); TryDelete(tempShared); }
        }

        private static void ReplaceOrMove(string source, string target)
        {
            // An existing target is kept as target + ".bak"; those .bak files are also what
            // HasPairEvidence treats as signs of an earlier installation.
            if (File.Exists(target)) File.Replace(source, target, target + ".bak", true);
            else File.Move(source, target);
        }

        private static bool TryLoadLatestGeneration(string competitionFile, string sharedFile, out AppData data, out string generation)
        {
            data = null; generation = "";
            string root = Path.Combine(Path.GetDirectoryName(competitionFile), "Generationen");
            if (!Directory.Exists(root)) return false;
            // Folder names start with the UTC timestamp, so descending name order tries the newest
            // generation first.
            foreach (var folder in new DirectoryInfo(root).GetDirectories().OrderByDescending(x => x.Name))
            {
                try
                {
                    string marker = Path.Combine(folder.FullName, "GENERATION-GEPRUEFT.txt");
                    string competition = Path.Combine(folder.FullName, Path.GetFileName(competitionFile));
                    string shared = Path.Combine(folder.FullName, Path.GetFileName(sharedFile));
                    if (!File.Exists(marker) || !File.Exists(competition) || !File.Exists(shared)) continue;
                    var values = File.ReadAllLines(marker, Encoding.UTF8);
                    // A folder qualifies only if its marker names this very folder and the same
                    // two file names. Both recorded hashes must be well-formed and equal the
                    // files' current hashes. Any mismatch or exception moves on to the next, older
                    // folder.
                    if (!string.Equals(Value(values, "Generation"), folder.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(Value(values, "CompetitionFile"), Path.GetFileName(competitionFile), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(Value(values, "SharedFile"), Path.GetFileName(sharedFile), StringComparison.OrdinalIgnoreCase)) continue;
                    string competitionHash = Value(values, "CompetitionSha256"), sharedHash = Value(values, "SharedSha256");
                    if (!IsSha256(competitionHash) || !IsSha256(sharedHash)) continue;
                    if (!string.Equals(competitionHash, Sha256(competition), StringComparison.OrdinalIgnoreCase) || !string.Equals(sharedHash, Sha256(shared), StringComparison.OrdinalIgnoreCase)) continue;
                    data = W1703DataSeparation.Merge(Deserialize(competition), Deserialize(shared));
                    generation = folder.Name;
                    return true;
                }
                catch { }
            }
            return false;
        }

        private static bool CurrentPairMatchesVerifiedGeneration(string competitionFile, string sharedFile, out string generation)
        {
            generation = "";
            string root = Path.Combine(Path.GetDirectoryName(competitionFile), "Generationen");
            if (!Directory.Exists(root)) return false;
            // The live files are hashed once, outside the per-folder try, so an unreadable live
            // file propagates into LoadPair's catch and starts recovery.
            string competitionHash = Sha256(competitionFile), sharedHash = Sha256(sharedFile);
            foreach (var folder in new DirectoryInfo(root).GetDirectories().OrderByDescending(x => x.Name))
            {
                try
                {
                    string marker = Path.Combine(folder.FullName, "GENERATION-GEPRUEFT.txt");
                    if (!File.Exists(marker)) continue;
                    var values = File.ReadAllLines(marker, Encoding.UTF8);
                    string expectedCompetition = Value(values, "CompetitionSha256"), expectedShared = Value(values, "SharedSha256");
                    if (!string.Equals(Value(values, "Generation"), folder.Name, StringComparison.OrdinalIgnoreCase) || !string.Equals(Value(values, "CompetitionFile"), Path.GetFileName(competitionFile), StringComparison.OrdinalIgnoreCase) || !string.Equals(Value(values, "SharedFile"), Path.GetFileName(sharedFile), StringComparison.OrdinalIgnoreCase) || !IsSha256(expectedCompetition) || !IsSha256(expectedShared)) continue;
                    if (string.Equals(expectedCompetition, competitionHash, StringComparison.OrdinalIgnoreCase) && string.Equals(expectedShared, sharedHash, StringComparison.OrdinalIgnoreCase)) { generation = folder.Name; return true; }
                }
                catch { }
            }
            return false;
        }

        private static bool HasVerifiedGenerationMarker(string competitionFile)
        {
            string root = Path.Combine(Path.GetDirectoryName(competitionFile), "Generationen");
            if (!Directory.Exists(root)) return false;
            try
            {
                return new DirectoryInfo(root).GetDirectories().Any(folder =>
                    File.Exists(Path.Combine(folder.FullName, "GENERATION-GEPRUEFT.txt")));
            }
            catch { return true; }
        }

        private static bool HasPairEvidence(string competitionFile, string sharedFile)
        {
            // Eine bereits begonnene Erstsicherung kann einen kurzzeitigen Platzhalter
            // als ".bak" hinterlassen. Solche Reste duerfen weder als neue Leerdatei gelesen
            // noch stillschweigend neu initialisiert werden.
            if (File.Exists(competitionFile + ".bak") || File.Exists(sharedFile + ".bak")) return true;
            string dir = Path.GetDirectoryName(competitionFile);
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            try
            {
                string generationRoot = Path.Combine(dir, "Generationen");
                if (Directory.Exists(generationRoot) && new DirectoryInfo(generationRoot).GetFileSystemInfos().Length > 0) return true;
                // This searches all subfolders, so any XML file anywhere below the data folder,
                // including generation contents, counts as evidence.
                if (Directory.EnumerateFiles(dir, "*.xml", SearchOption.AllDirectories).Any()) return true;
                string competitionName = Path.GetFileName(competitionFile), sharedName = Path.GetFileName(sharedFile);
                // Leftover ".BESCHAEDIGT-*" copies and ".next-*" temp files from an interrupted
                // promotion also count.
                if (Directory.GetFiles(dir, competitionName + ".BESCHAEDIGT-*", SearchOption.TopDirectoryOnly).Length > 0 || Directory.GetFiles(dir, sharedName + ".BESCHAEDIGT-*", SearchOption.TopDirectoryOnly).Length > 0 || Directory.GetFiles(dir, competitionName + ".next-*", SearchOption.TopDirectoryOnly).Length > 0 || Directory.GetFiles(dir, sharedName + ".next-*", SearchOption.TopDirectoryOnly).Length > 0) return true;
                foreach (string childName in new[] { "AutoSicherungen", "Sicherungen", "Datenrettung", "Import-Sicherungen" })
                {
                    string child = Path.Combine(dir, childName);
                    if (Directory.Exists(child) && Directory.EnumerateFiles(child, "*", SearchOption.AllDirectories).Any()) return true;
                }
                return File.Exists(Path.Combine(dir, "auto-backup-w1703.txt"));
            }
            catch { return true; }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; Sha256 below always produces lowercase,
        /// and comparisons ignore case.
        /// </summary>
        private static bool IsSha256(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length == 64 && value.All(Uri.IsHexDigit); }
        /// <summary>
        /// Returns the trimmed text after the first "key=" line, matched case-insensitively, or ""
        /// when no line has that key.
        /// </summary>
        private static string Value(IEnumerable<string> lines, string key) { string prefix = key + "="; var found = lines.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)); return found == null ? "" : found.Substring(prefix.Length).Trim(); }
        /// <summary>
        /// The size check runs before parsing, and a null deserialization result is turned into an
        /// error rather than returned.
        /// </summary>
        private static AppData Deserialize(string path) { if (!File.Exists(path)) throw new FileNotFoundException("W-Datendatei fehlt.", path); if (new FileInfo(path).Length > 256L * 1024L * 1024L) throw new InvalidDataException("W-Datendatei ist groesser als 256 MB."); var serializer = new XmlSerializer(typeof(AppData)); using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return (AppData)serializer.Deserialize(stream) ?? throw new InvalidDataException("W-Datendatei ist leer."); }
        private static byte[] SerializeAppData(AppData value) { var serializer = new XmlSerializer(typeof(AppData)); using (var stream = new MemoryStream()) { serializer.Serialize(stream, value); return stream.ToArray(); } }
        private static AppData DeserializeAppData(byte[] payload) { var serializer = new XmlSerializer(typeof(AppData)); using (var stream = new MemoryStream(payload, false)) return (AppData)serializer.Deserialize(stream); }

        private static void ValidateCounts(AppData expected, AppData actual)
        {
            // A null list counts as zero, so a null list and an empty list compare as equal.
            if (actual == null || (expected.Competitions != null ? expected.Competitions.Count : 0) != (actual.Competitions != null ? actual.Competitions.Count : 0) || (expected.Members != null ? expected.Members.Count : 0) != (actual.Members != null ? actual.Members.Count : 0) || (expected.InvitationCampaigns != null ? expected.InvitationCampaigns.Count : 0) != (actual.InvitationCampaigns != null ? actual.InvitationCampaigns.Count : 0))
                throw new InvalidDataException("Ruecklesetest der W-Datengeneration ist fehlgeschlagen.");
        }

        private static string Sha256(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        private static string Sha256(byte[] value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Logging failures are swallowed so they cannot hide a successful recovery.
        /// </summary>
        private static void AppendRecoveryLog(string competitionFile, string message) { try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(competitionFile), "DATENRETTUNG-W6100.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine, Encoding.UTF8); } catch { } }

        private static void PruneVerifiedGenerations(string dataRoot, string currentGeneration)
        {
            try
            {
                string root = Path.Combine(dataRoot, "Generationen");
                if (!Directory.Exists(root)) return;
                // Only marked folders enter the list, newest first; unmarked folders are handled
                // separately at the end.
                var folders = new DirectoryInfo(root).GetDirectories()
                    .Where(x => File.Exists(Path.Combine(x.FullName, "GENERATION-GEPRUEFT.txt")))
                    .OrderByDescending(x => x.Name).ToList();
                long total = 0;
                foreach (DirectoryInfo f in folders)
                {
                    long b = DirectoryBytes(f);
                    // The running total is clamped at long.MaxValue instead of overflowing, which
                    // still keeps it above the size limit.
                    if (b > 0 && total > long.MaxValue - b) { total = long.MaxValue; break; }
                    total += Math.Max(0, b);
                }
                var removed = new List<string>();
                // Walks from the oldest folder toward index 10 and stops once at most 100 remain
                // and the size is within bounds. Example: 105 folders of 1 MB each delete indices
                // 104 down to 100, leaving 100. A failed delete is not counted as removed.
                for (int i = folders.Count - 1; i >= MinimumGenerationFolders && ((folders.Count - removed.Count) > MaximumGenerationFolders || total > MaximumGenerationBytes); i--)
                {
                    DirectoryInfo candidate = folders[i];
                    if (string.Equals(candidate.Name, currentGeneration, StringComparison.OrdinalIgnoreCase)) continue;
                    long bytes = DirectoryBytes(candidate);
                    try { candidate.Delete(true); removed.Add(candidate.Name); total = Math.Max(0, total - bytes); } catch { }
                }
                if (removed.Count > 0) File.AppendAllText(Path.Combine(dataRoot, "GENERATIONEN-BEREINIGUNG.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Entfernt: " + string.Join(", ", removed.ToArray()) + " | Verbleibend: " + (folders.Count - removed.Count) + Environment.NewLine, Encoding.UTF8);
                DateTime stale = DateTime.UtcNow.AddDays(-1);
                // Unmarked folders are removed only when created more than a day ago, so a folder
                // still being written by a running save is left alone.
                foreach (DirectoryInfo unverified in new DirectoryInfo(root).GetDirectories().Where(x => !File.Exists(Path.Combine(x.FullName, "GENERATION-GEPRUEFT.txt")) && x.CreationTimeUtc < stale))
                    try { unverified.Delete(true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 for a folder that cannot be read, so such a folder adds nothing to the pruning
        /// total.
        /// </summary>
        private static long DirectoryBytes(DirectoryInfo folder) { try { return folder.GetFiles("*", SearchOption.AllDirectories).Sum(x => x.Length); } catch { return 0; } }
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }

    [Serializable]
    [XmlRoot("W-VOLLSICHERUNG")]
    public sealed class W6100FullBackupEnvelope
    {
        public string Contract { get; set; }
        public string ProductVersion { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string PayloadSha256 { get; set; }
        public string PayloadBase64 { get; set; }
        /// <summary>
        /// Strings start as "" so a new envelope serializes no null elements; XmlSerializer needs
        /// this public parameterless constructor and the public read-write properties.
        /// </summary>
        public W6100FullBackupEnvelope() { Contract = ""; ProductVersion = ""; PayloadSha256 = ""; PayloadBase64 = ""; }
    }
}
