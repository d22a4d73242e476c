/*
 * Splits the program's AppData into two XML files in one data folder, one for competition data and
 * one for shared master data, and joins them again. Paths are built under the per-user product
 * folder, and every data-folder name must be one plain child name; the active and legacy names are
 * also compared with W1703EditionConfig. Compose copies each public member by name, taking the
 * eight listed sections from the shared source and all others from the competition source; Merge,
 * CompetitionPart and SharedPart are its three uses. SaveAtomic writes a file through a temporary
 * copy, and MigrateLegacy turns one old file into the pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal enum W1703WorkstationRole
    {
        W1,
        W2
    }

    internal static class W1101Installation
    {
        /// <summary>
        /// Comes from the user's local application data folder, so a different HOME or profile
        /// moves all program data.
        /// </summary>
        internal static string ProductRoot
        {
            // Path.Combine only joins the three parts; no folder is created here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenridor-Software", "SOLVEVIK-W-V2"); }
        }
    }

    /// <summary>
    /// The data folder holds two files: the competition part and the shared master data part.
    /// </summary>
    internal static class W1703DataSeparation
    {
        // The master-data sections, as replaced by W6100MultiUser.SaveSharedDataSections.
        private static readonly HashSet<string> SharedSections = new HashSet<string>(StringComparer.Ordinal)
        {
            "Clubs", "Members", "CustomDisciplines", "Organizations", "Memberships", "ClubDirectory", "DemoGroups", "Settings"
        };

        /// <summary>
        /// Reads through to W1101Installation.ProductRoot on each call, so both always give the
        /// same folder.
        /// </summary>
        internal static string ProductRoot { get { return W1101Installation.ProductRoot; } }

        internal static string DataRoot(string dataSubfolder)
        {
            // The third argument appears only in the error text, e.g. "Ungültiger W-Ordnername:
            // DataSubfolder".
            return DirectChildPath(ProductRoot, dataSubfolder, "DataSubfolder");
        }

        internal static string WCompetitionFile(string dataSubfolder)
        {
            // Only the subfolder varies; the file name is fixed, so subfolder "Daten" gives
            // ...\Daten\W-Wettkaempfe.xml.
            return Path.Combine(DataRoot(dataSubfolder), "W-Wettkaempfe.xml");
        }

        internal static string SharedFile(string dataSubfolder)
        {
            return Path.Combine(DataRoot(dataSubfolder), "W-Stammdaten.xml");
        }

        /// <summary>
        /// The child must be one plain folder name: no separators, no "." or "..", no invalid
        /// characters.
        /// </summary>
        internal static string DirectChildPath(string root, string child, string name)
        {
            // Null becomes "", so it fails the blank test below instead of throwing a
            // NullReferenceException.
            string value = child ?? "";
            // Rejects blank names, names with leading or trailing spaces (value differs from its
            // Trim), the two dot names, invalid file-name characters, separators and colons; "
            // Daten" fails the trim test, "a\b" the separator test, "C:" the colon test.
            if (value.Trim().Length == 0 || value != value.Trim() || value == "." || value == ".."
                || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
                throw new InvalidDataException("Ungültiger W-Ordnername: " + name);
            // Since the child is a single plain name, the result always lies directly inside root.
            return Path.Combine(root, value);
        }

        internal static string RequireActiveDataSubfolder(string dataSubfolder)
        {
            // Exact, case-sensitive match with the configured name; the argument is returned
            // unchanged so the call can be used inline.
            if (!string.Equals(dataSubfolder, W1703EditionConfig.DataSubfolder, StringComparison.Ordinal))
                throw new InvalidDataException("Der W-Datenordner gehört nicht zu dieser Ausgabe.");
            return dataSubfolder;
        }

        internal static string RequireRegisteredLegacyDataSubfolder(string dataSubfolder)
        {
            // Same exact match, against the registered legacy name.
            if (!string.Equals(dataSubfolder, W1703EditionConfig.LegacyDataSubfolder, StringComparison.Ordinal))
                throw new InvalidDataException("Der alte W-Datenordner ist für diese Ausgabe nicht eingetragen.");
            return dataSubfolder;
        }

        internal static void ValidateActiveProfileIdentifiers()
        {
            // The returned path is discarded; the call is made only for its exception on a bad
            // name.
            DirectChildPath(ProductRoot, W1703EditionConfig.DataSubfolder, "DataSubfolder");
            string legacy = W1703EditionConfig.LegacyDataSubfolder;
            // Compared without case, so "Daten" and "DATEN" count as one folder, as on a Windows
            // file system.
            if (string.Equals(legacy, W1703EditionConfig.DataSubfolder, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Alter und aktiver W-Datenordner dürfen nicht gleich sein.");
            // A legacy value of "__KEINE_MIGRATION__" skips the folder-name check.
            if (!string.Equals(legacy, "__KEINE_MIGRATION__", StringComparison.Ordinal))
                DirectChildPath(ProductRoot, legacy, "LegacyDataSubfolder");
        }

        /// <summary>
        /// W data stays in the local product folder. Returns the full path, or throws for a path
        /// outside it.
        /// </summary>
        internal static string ValidateLocalCStoragePolicy(string path, string purpose)
        {
            // The root is made to end in exactly one separator, so a sibling folder whose name
            // merely starts with the product folder's name fails the prefix test.
            string root = Path.GetFullPath(ProductRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." and relative parts first, so the path is judged by where
            // it really points.
            string full = Path.GetFullPath(path);
            // Case is ignored, as in Windows paths.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(purpose + ": Der Speicherort muss im lokalen W-Datenordner liegen.");
            return full;
        }

        internal static AppData Merge(AppData competition, AppData shared)
        {
            return Compose(competition, shared);
        }

        /// <summary>
        /// Keeps the non-shared members; the shared sections stay at the defaults of a new AppData.
        /// </summary>
        internal static AppData CompetitionPart(AppData data)
        {
            return Compose(data, null);
        }

        /// <summary>
        /// The reverse: only the shared sections are filled.
        /// </summary>
        internal static AppData SharedPart(AppData data)
        {
            return Compose(null, data);
        }

        /// <summary>
        /// Every AppData member comes from competition, the master-data sections from shared. A
        /// null source leaves the defaults of a new AppData.
        /// </summary>
        private static AppData Compose(AppData competition, AppData shared)
        {
            // A fresh object, so members from a null side keep their constructor and initializer
            // values.
            AppData result = new AppData();
            foreach (PropertyInfo property in typeof(AppData).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Skips get-only and set-only properties and indexers, which SetValue or GetValue
                // could not handle without index arguments.
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0) continue;
                // Section membership is decided by exact member name through the ordinal set.
                AppData source = SharedSections.Contains(property.Name) ? shared : competition;
                // A side passed as null is not read at all.
                if (source != null) property.SetValue(result, property.GetValue(source, null), null);
            }
            // Public fields are split by the same name rule as properties.
            foreach (FieldInfo field in typeof(AppData).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                AppData source = SharedSections.Contains(field.Name) ? shared : competition;
                if (source != null) field.SetValue(result, field.GetValue(source));
            }
            return result;
        }

        internal static string SharedFingerprint(AppData shared)
        {
            using (MemoryStream stream = new MemoryStream())
            using (SHA256 sha = SHA256.Create())
            {
                // Null counts as an empty AppData; only the shared part is serialized, so
                // competition data never changes the result.
                new XmlSerializer(typeof(AppData)).Serialize(stream, SharedPart(shared ?? new AppData()));
                // BitConverter gives "AB-CD-..."; with the dashes removed the fingerprint is 64
                // upper-case hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes a temporary file beside the target and swaps it in, so readers never see a half
        /// written file.
        /// </summary>
        internal static void SaveAtomic(AppData data, string path)
        {
            // Creates the target folder if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A new GUID per call, so two saves to the same target use different temporary files.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew throws rather than overwrite an existing file; FileShare.None keeps
                // others out while it is written.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(AppData)).Serialize(stream, data);
                    // Flush(true) also flushes the operating system buffers to disk before the
                    // swap.
                    stream.Flush(true);
                }
                // File.Replace exchanges the files in one step, with no backup file and ignoring
                // metadata merge errors; Move is used when no target exists yet.
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            }
            finally
            {
                // The temporary file remains only when a step failed; it is removed and the
                // exception still propagates.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// A legacy single file becomes the verified pair when neither pair file exists yet. The
        /// legacy file itself is kept.
        /// </summary>
        internal static void MigrateLegacy(string legacyFile, string competitionFile, string sharedFile)
        {
            // Returns unchanged if either pair file exists or no legacy file is there, so a second
            // call does nothing once the pair exists.
            if (File.Exists(competitionFile) || File.Exists(sharedFile) || !File.Exists(legacyFile)) return;
            AppData legacy;
            // FileShare.Read lets other readers open the legacy file meanwhile.
            using (FileStream stream = new FileStream(legacyFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                legacy = (AppData)new XmlSerializer(typeof(AppData)).Deserialize(stream);
            // A null result is refused before anything is written.
            if (legacy == null) throw new InvalidDataException("Die alte W-Datendatei ist leer.");
            // Both files are written from the same legacy object.
            W6100DataSafety.SavePair(legacy, competitionFile, sharedFile);
        }
    }
}
