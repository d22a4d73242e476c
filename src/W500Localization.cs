/*
 * Works out which UI language the program starts in and translates German program texts into the
 * selected language. The startup index comes from a chain of sources: the data folder's language
 * file (as a code or a legacy number), two dashboard settings files, then the installation marker,
 * with certain editions forced to index 0. Initialize and SetLanguage set the shared languageIndex
 * and the thread cultures. SetLanguage also saves the code, re-applies open forms and tooltips,
 * and raises LanguageChanged. ProgramTextForLanguageIndex first reduces any text to its German
 * canonical form, then tries registered translators, the exact-text and phrase tables, and finally
 * splits off prefixes, markers and lines to translate the pieces recursively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
    {
        /// <summary>
        /// Per-data-folder file in which EnsureInstallationLanguage stores the setup language code
        /// once, using CreateNew so an existing file is never overwritten.
        /// </summary>
        internal const string InstallationLanguageFile = "installation-language-wp.ini";
        /// <summary>
        /// Marker file under the product's INSTALLATION folder, read as a fallback language code.
        /// </summary>
        internal const string InstallationLanguageMarker = "WP-EINRICHTUNGSSPRACHE.txt";
        /// <summary>
        /// Assigned only by EnsureInstallationLanguage, which clamps it to a valid index into
        /// Codes.
        /// </summary>
        private static int installationLanguageIndex;
        private static readonly string[] Codes;
        private static readonly string[] Names;
        /// <summary>
        /// Keyed by German text. Each row holds one translation per language slot, or a shorter
        /// legacy layout that TryExactProgramText and ProgramTextForLanguageIndex map by row
        /// length.
        /// </summary>
        private static readonly Dictionary<string, string[]> ExactProgramTexts;
        /// <summary>
        /// Weak tables remember each UI object's untranslated text so it can be translated again
        /// later; the tables do not keep collected objects alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, OriginalTextState> OriginalControlText;
        private static readonly ConditionalWeakTable<ToolStripItem, OriginalTextState> OriginalItemText;
        private static readonly ConditionalWeakTable<DataGridViewColumn, OriginalTextState> OriginalColumnText;
        private static readonly ConditionalWeakTable<ColumnHeader, OriginalTextState> OriginalListColumnText;
        private static readonly ConditionalWeakTable<TreeNode, OriginalTextState> OriginalTreeNodeText;
        private static readonly ConditionalWeakTable<ListControl, FormattingMarker> FormattedListControls;
        private static readonly ConditionalWeakTable<DataGridView, FormattingMarker> FormattedGrids;
        private static readonly ConditionalWeakTable<Control, ToolTipBindingCollection> ToolTipBindingsByControl;
        private static readonly List<WeakReference> ToolTipBindings;
        /// <summary>
        /// Phrase rows use the five-language layout: index 0 and index 2 read values[0] and
        /// values[1], and Russian and Greek are derived from values[0] by their own translators.
        /// </summary>
        private static readonly Dictionary<string, string[]> Phrases;
        /// <summary>
        /// Substrings that ProfileText replaces inside already translated text; a key only has an
        /// effect if it is also a Phrases key.
        /// </summary>
        private static readonly string[] ProfileCompositeKeys;
        /// <summary>
        /// Reverse map from any stored translation back to its German key, filled by
        /// BuildCanonicalProgramTexts and compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalProgramTexts;
        /// <summary>
        /// Keys that contain a line break or end in ": ", ordered longest first by
        /// BuildStructuredProgramCompositeKeys.
        /// </summary>
        private static readonly string[] StructuredProgramCompositeKeys;
        /// <summary>
        /// Index into Codes for the active language; the Current* properties clamp it when reading.
        /// </summary>
        private static int languageIndex;
        /// <summary>
        /// Set by Initialize. While it is still empty, SetLanguage changes the language without
        /// saving it.
        /// </summary>
        private static string settingsPath;

        internal static int InstallationLanguageIndex
        {
            get
            {
                // These editions report index 0 whatever language EnsureInstallationLanguage
                // recorded.
                return W1703EditionConfig.BasePersonalized ||
                    W1703EditionConfig.BaseOwnerMaster ||
                    W1703EditionConfig.OwnerMaster
                        ? 0
                        : installationLanguageIndex;
            }
        }

        /// <summary>
        /// Returns the index in Codes of a language code stored in a small text file, or -1. A
        /// missing file, a file over 32 bytes, invalid UTF-8 and an unknown code all give -1. The
        /// text is trimmed and lower-cased first, so " EL\r\n" finds the same index as "el".
        /// </summary>
        private static int ReadInstallationLanguageCode(string path)
        {
            try
            {
                // The size check comes before the read, so an oversized file is never loaded.
                if (!File.Exists(path) || new FileInfo(path).Length > 32L)
                    return -1;
                // UTF8Encoding(false, true) throws on invalid bytes, and the catch below turns
                // that into -1.
                return Array.IndexOf(
                    Codes,
                    File.ReadAllText(path, new UTF8Encoding(false, true))
                        .Trim().ToLowerInvariant());
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Startup language for this edition's default data folder.
        /// </summary>
        internal static int ReadStartupLanguageIndex()
        {
            return ReadStartupLanguageIndexForFolder(
                W1703DataSeparation.DataRoot(W400Edition.DataSubfolder));
        }

        /// <summary>
        /// Tries, in order: language-w500.ini as a code, the same file as a number, the Language
        /// entries of two dashboard files, and then the installation marker. The first valid value
        /// wins, and 0 is the final default.
        /// </summary>
        internal static int ReadStartupLanguageIndexForFolder(string dataFolder)
        {
            string path = Path.Combine(dataFolder, "language-w500.ini");
            int languageCode = ReadInstallationLanguageCode(path);
            if (languageCode >= 0)
                return languageCode;
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length <= 32L)
                {
                    int value;
                    if (int.TryParse(File.ReadAllText(path).Trim(), out value))
                    {
                        // Legacy numbering shifts 1..5 up by one, so a stored 3 becomes index 4
                        // and 0 stays 0; no old number lands on index 1, which the translation
                        // code treats as Russian.
                        if (value >= 1 && value <= 5)
                            value++;
                        // A number still outside Codes is not clamped here; the search continues
                        // with the dashboard files.
                        if (value >= 0 && value < Codes.Length)
                            return value;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // The v2 file is checked first, and the first file that yields a valid index ends the
            // search.
            foreach (string fileName in new string[] { "dashboard-w-v2.ini", "dashboard-w5201.ini" })
            {
                try
                {
                    string settingsPath = Path.Combine(dataFolder, fileName);
                    // Missing files and files over 4096 bytes are skipped.
                    if (!File.Exists(settingsPath) ||
                        new FileInfo(settingsPath).Length > 4096L)
                        continue;
                    int value = -1;
                    int schema = 1;
                    // Lines without '=' or with a non-integer value are ignored, and a later
                    // Language or LanguageSchema line overrides an earlier one.
                    foreach (string line in File.ReadAllLines(settingsPath))
                    {
                        int separator = line.IndexOf('=');
                        if (separator < 0)
                            continue;
                        string key = line.Substring(0, separator).Trim();
                        int number;
                        if (!int.TryParse(line.Substring(separator + 1).Trim(), out number))
                            continue;
                        if (key.Equals("Language", StringComparison.OrdinalIgnoreCase))
                            value = number;
                        else if (key.Equals("LanguageSchema", StringComparison.OrdinalIgnoreCase))
                            schema = number;
                    }
                    // LanguageSchema=2 means the number is already a current index; any other
                    // schema, including the default 1 when the key is absent, gets the legacy
                    // shift. Language=2 gives 3 without a schema and stays 2 with
                    // LanguageSchema=2.
                    if (schema != 2 && value >= 1 && value <= 5)
                        value++;
                    if (value >= 0 && value < Codes.Length)
                        return value;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            // These editions never consult the installation marker and start in index 0.
            if (W1703EditionConfig.BasePersonalized ||
                W1703EditionConfig.BaseOwnerMaster ||
                W1703EditionConfig.OwnerMaster)
                return 0;
            languageCode = ReadInstallationLanguageCode(
                Path.Combine(W1101Installation.ProductRoot, "INSTALLATION",
                    InstallationLanguageMarker));
            // An unreadable or unknown marker gives index 0.
            return languageCode < 0 ? 0 : languageCode;
        }

        /// <summary>
        /// Sets the shared index from the startup files and applies the matching thread cultures;
        /// nothing is written to disk.
        /// </summary>
        internal static void BootstrapStartupLanguage()
        {
            languageIndex = ReadStartupLanguageIndex();
            ApplyLanguageCulture();
        }

        /// <summary>
        /// Fixes a data folder's installation language on first use and keeps it in
        /// installationLanguageIndex. A valid existing file always wins; otherwise the marker's
        /// code, or 0, is written once.
        /// </summary>
        internal static void EnsureInstallationLanguage(string dataFolder)
        {
            string path = Path.Combine(dataFolder, InstallationLanguageFile);
            int code = ReadInstallationLanguageCode(path);

            // The fallback and the write happen only when the data folder holds no valid code.
            if (code < 0)
            {
                code = ReadInstallationLanguageCode(
                    Path.Combine(W1101Installation.ProductRoot, "INSTALLATION",
                        InstallationLanguageMarker));
                if (code < 0)
                    code = 0;
                // For these editions 0 is stored whatever the marker says.
                if (W1703EditionConfig.BasePersonalized ||
                    W1703EditionConfig.BaseOwnerMaster ||
                    W1703EditionConfig.OwnerMaster)
                    code = 0;

                try
                {
                    // Publish the setup language once. CreateNew rejects a racing
                    // direct launch unless that process already read the same file.
                    Directory.CreateDirectory(dataFolder);
                    // CreateNew throws if the file already exists, and FileShare.Read lets other
                    // processes read the file while it is being written.
                    using (var stream = new FileStream(path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.Read))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(Codes[code]);
                        stream.Write(bytes, 0, bytes.Length);
                        // Flush(true) also flushes the operating system's buffers to disk before
                        // the stream closes.
                        stream.Flush(true);
                    }
                }
                catch (IOException)
                {
                    // An IOException includes the file already existing. Taking over whatever
                    // valid code it now holds keeps both processes on one language; otherwise the
                    // local choice stands.
                    int winner = ReadInstallationLanguageCode(path);
                    if (winner >= 0)
                        code = winner;
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Clamped so that a code read from a file can never index past Codes.
            installationLanguageIndex = Math.Max(0, Math.Min(Codes.Length - 1, code));
        }

        /// <summary>
        /// Exact texts are added before phrases, and AddCanonicalProgramTexts never replaces an
        /// existing entry, so an exact-text row wins any value it shares with a phrase row.
        /// </summary>
        private static Dictionary<string, string> BuildCanonicalProgramTexts()
        {
            var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddCanonicalProgramTexts(canonical, ExactProgramTexts);
            AddCanonicalProgramTexts(canonical, Phrases);
            W6320LicenseText.AddCanonicalTranslations(canonical);
            W6320GreekText.AddCanonicalTranslations(canonical);
            return canonical;
        }

        /// <summary>
        /// Maps every non-null value of each row to that row's key. Null rows and null values are
        /// skipped, and a value equal to its key maps to itself.
        /// </summary>
        private static void AddCanonicalProgramTexts(
            Dictionary<string, string> canonical,
            Dictionary<string, string[]> source)
        {
            foreach (var row in source)
            {
                string[] values = row.Value;
                if (values == null)
                    continue;
                foreach (string value in values)
                {
                    if (value != null && !canonical.ContainsKey(value))
                        canonical.Add(value, row.Key);
                }
            }
        }

        /// <summary>
        /// Returns the existing state for the key, or creates one whose text is the given text
        /// (null becomes empty). A later call with another text returns the old state unchanged, so
        /// callers set Text themselves.
        /// </summary>
        private static OriginalTextState GetOrAddOriginalText<TKey>(
            ConditionalWeakTable<TKey, OriginalTextState> table,
            TKey key,
            string text) where TKey : class
        {
            OriginalTextState state;
            if (table.TryGetValue(key, out state))
                return state;
            state = new OriginalTextState { Text = text ?? string.Empty };
            table.Add(key, state);
            return state;
        }

        /// <summary>
        /// Collects structured keys from both tables without duplicates, using List.Contains, so
        /// the cost grows quadratically with the key count. Keys are sorted longest first, so in
        /// array order a longer key comes before any shorter key it contains.
        /// </summary>
        private static string[] BuildStructuredProgramCompositeKeys()
        {
            var keys = new List<string>();
            foreach (string key in ExactProgramTexts.Keys)
            {
                if (IsStructuredProgramCompositeKey(key) && !keys.Contains(key))
                    keys.Add(key);
            }
            foreach (string key in Phrases.Keys)
            {
                if (IsStructuredProgramCompositeKey(key) && !keys.Contains(key))
                    keys.Add(key);
            }
            // List.Sort is not stable, so keys of equal length end up in no defined order.
            keys.Sort(delegate(string left, string right) { return right.Length.CompareTo(left.Length); });
            return keys.ToArray();
        }

        private static bool IsStructuredProgramCompositeKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            // A key is structured if it contains \n or \r, or if it ends with exactly ": ".
            return key.IndexOf('\n') >= 0 || key.IndexOf('\r') >= 0 || key.EndsWith(": ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Steps to the next entry of DisplayLanguageOrder and wraps from the last entry to the
        /// first. A current value that is not in the order gives IndexOf -1, so the result is the
        /// first entry.
        /// </summary>
        internal static int NextDisplayLanguage(int current)
        {
            int index = Array.IndexOf(DisplayLanguageOrder, current);
            return DisplayLanguageOrder[
                (index + 1) % DisplayLanguageOrder.Length];
        }

        /// <summary>
        /// Restored as the thread cultures for every language except Greek.
        /// </summary>
        private static readonly CultureInfo InitialCulture;
        private static readonly CultureInfo InitialUiCulture;
        internal static readonly int[] DisplayLanguageOrder;

        public static string CurrentLanguage
        {
            // Clamped so that even an out-of-range languageIndex yields a valid code.
            get { return Codes[Math.Max(0, Math.Min(languageIndex, Codes.Length - 1))]; }
        }

        public static string CurrentLanguageName
        {
            get { return Names[Math.Max(0, Math.Min(languageIndex, Names.Length - 1))]; }
        }

        public static int CurrentIndex
        {
            get { return languageIndex; }
        }

        public static int LanguageCount
        {
            get { return Codes.Length; }
        }

        public static string CurrentDocumentSuffix
        {
            // The upper-cased language code, so "el" gives "EL".
            get { return CurrentLanguage.ToUpperInvariant(); }
        }

        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Only Greek changes the cultures, to el-GR. Every other language restores the initial
        /// cultures, so number and date formats stay as they were at startup. Only the calling
        /// thread is affected.
        /// </summary>
        private static void ApplyLanguageCulture()
        {
            try
            {
                bool greek = string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase);
                Thread.CurrentThread.CurrentCulture = greek
                    ? CultureInfo.GetCultureInfo("el-GR")
                    : InitialCulture;
                Thread.CurrentThread.CurrentUICulture = greek
                    ? CultureInfo.GetCultureInfo("el-GR")
                    : InitialUiCulture;
            }
            catch
            {
                // The program-owned texts still work if a culture is unavailable.
            }
        }

        /// <summary>
        /// Looks the text up in ExactProgramTexts and chooses a slot by row length: a full row is
        /// indexed directly, a row one short has no Greek slot, and a row two short is the old
        /// five-language layout. Returns false only when no non-empty row exists, and a null slot
        /// falls back to the input text.
        /// </summary>
        private static bool TryExactProgramText(string text, out string translated)
        {
            translated = text;
            string[] values;
            if (!ExactProgramTexts.TryGetValue(text, out values) ||
                values == null || values.Length == 0)
                return false;
            if (values.Length == Codes.Length)
            {
                translated = values[Math.Max(0, Math.Min(languageIndex, values.Length - 1))]
                    ?? text;
                return true;
            }
            if (values.Length == Codes.Length - 1)
            {
                // A row without a Greek slot takes Greek from the German text.
                translated = languageIndex == Codes.Length - 1
                    ? W6320GreekText.TranslateExact(values[0] ?? text)
                    : values[Math.Max(0, Math.Min(languageIndex, values.Length - 1))] ?? text;
                return true;
            }
            if (values.Length == Codes.Length - 2)
            {
                if (languageIndex == 1)
                    translated = W6100RussianText.TranslateExact(values[0] ?? text);
                else if (languageIndex == Codes.Length - 1)
                    translated = W6320GreekText.TranslateExact(values[0] ?? text);
                else
                {
                    // Old five-language strings have no Russian or Greek slot.
                    int oldIndex = languageIndex > 0 ? languageIndex - 1 : 0;
                    translated = values[Math.Max(0, Math.Min(oldIndex, values.Length - 1))] ?? text;
                }
                return true;
            }
            // Any other row length is clamped, so a short row gives its last slot for high
            // indexes.
            int index = Math.Max(0, Math.Min(languageIndex, values.Length - 1));
            translated = values[index] ?? text;
            return true;
        }

        /// <summary>
        /// An empty or missing row gives "" rather than the key, so callers must check for it.
        /// </summary>
        private static string PhraseValue(string[] values)
        {
            if (values == null || values.Length == 0)
                return "";
            if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
                return W6100RussianText.TranslateExact(values[0]);
            if (string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
                return W6320GreekText.TranslateExact(values[0]);
            // Index 0 reads values[0] and index n reads values[n-1]; for example, index 4 reads
            // values[3].
            int index = languageIndex > 0 ? languageIndex - 1 : 0;
            return values[Math.Max(0, Math.Min(index, values.Length - 1))];
        }

        /// <summary>
        /// Order matters: settingsPath is set, the installation language is fixed, and
        /// preferredIndex is clamped. The marker overrides that index only for a new folder, and a
        /// saved language file overrides everything else.
        /// </summary>
        public static void Initialize(string dataFolder, int preferredIndex)
        {
            settingsPath = Path.Combine(dataFolder, "language-w500.ini");
            EnsureInstallationLanguage(dataFolder);
            languageIndex = Math.Max(0, Math.Min(preferredIndex, Codes.Length - 1));
            // A folder with neither the language file nor the v2 dashboard file counts as new.
            if (!File.Exists(settingsPath) &&
                !File.Exists(Path.Combine(dataFolder, "dashboard-w-v2.ini")))
            {
                int installationLanguage = ReadInstallationLanguageCode(
                    Path.Combine(W1101Installation.ProductRoot, "INSTALLATION",
                        InstallationLanguageMarker));
                if (installationLanguage >= 0)
                    languageIndex = W1703EditionConfig.BasePersonalized ||
                        W1703EditionConfig.BaseOwnerMaster ||
                        W1703EditionConfig.OwnerMaster
                            ? 0
                            : installationLanguage;
            }
            try
            {
                if (File.Exists(settingsPath))
                {
                    string value = File.ReadAllText(settingsPath).Trim();
                    int numeric;
                    // Numeric values get the legacy shift and are then clamped, not rejected as in
                    // the startup read; for example, 9 becomes the last index.
                    if (int.TryParse(value, out numeric))
                    {
                        if (numeric >= 1 && numeric <= 5)
                            numeric++;
                        languageIndex = Math.Max(0, Math.Min(numeric, Codes.Length - 1));
                    }
                    else
                    {
                        // An unknown code leaves the index chosen so far.
                        int index = Array.IndexOf(Codes, value.ToLowerInvariant());
                        if (index >= 0) languageIndex = index;
                    }
                }
            }
            catch { }
            ApplyLanguageCulture();
        }

        /// <summary>
        /// Clamps the index, applies the cultures and saves the code as text, so later reads take
        /// the code path. It then translates open forms and tooltips again and raises
        /// LanguageChanged with a null sender. Save errors are ignored.
        /// </summary>
        public static void SetLanguage(int index)
        {
            languageIndex = Math.Max(0, Math.Min(index, Codes.Length - 1));
            ApplyLanguageCulture();
            try
            {
                if (!string.IsNullOrWhiteSpace(settingsPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    File.WriteAllText(settingsPath, CurrentLanguage);
                }
            }
            catch { }
            ApplyAllOpenForms();
            ApplyToolTips();
            if (LanguageChanged != null)
                LanguageChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Translates the whole text first, then replaces known composite phrases inside the
        /// result; index 0 returns the plain translation.
        /// </summary>
        public static string ProfileText(string text)
        {
            string translated = ProgramText(text);
            if (string.IsNullOrEmpty(translated) || languageIndex == 0)
                return translated;
            // Keys are applied in array order, so an earlier replacement can change what a later
            // key finds.
            foreach (string key in ProfileCompositeKeys)
            {
                string[] values;
                if (translated.IndexOf(key, StringComparison.Ordinal) >= 0 &&
                    Phrases.TryGetValue(key, out values))
                {
                    string value = PhraseValue(values);
                    // The replace is skipped when the phrase already reads the same in the current
                    // language.
                    if (!string.Equals(key, value, StringComparison.Ordinal))
                        translated = translated.Replace(key, value);
                }
            }
            return translated;
        }

        /// <summary>
        /// If German words remain after translation, keeps any leading part that ends in a dash
        /// with spaces around it and replaces the rest with the translated "Disziplin". For
        /// example, "10 – Gewehr liegend" becomes "10 – " plus T("Disziplin").
        /// </summary>
        public static string ProfileNameText(string text)
        {
            string translated = ProfileText(text);
            if (string.IsNullOrWhiteSpace(translated) || languageIndex == 0)
                return translated;
            if (!ContainsGermanProfileResidue(translated))
                return translated;

            // The lazy group stops at the first dash surrounded by whitespace, and at least one
            // character must follow it.
            Match dash = Regex.Match(translated, @"^(.+?\s+[–-]\s+).+$");
            if (!dash.Success)
                return T("Disziplin");
            return dash.Groups[1].Value + T("Disziplin");
        }

        /// <summary>
        /// Any German residue replaces the whole description with one generic translated notice.
        /// </summary>
        public static string ProfileDescriptionText(string text)
        {
            string translated = ProfileText(text);
            if (string.IsNullOrWhiteSpace(translated) || languageIndex == 0)
                return translated;
            if (!ContainsGermanProfileResidue(translated))
                return translated;
            return T("Offizieller Katalogeintrag. Wertungsablauf, Klassen und "
                     + "Sonderregeln sind vor dem Wettkampf anhand der aktuellen "
                     + "Sportordnung und Ausschreibung zu prüfen.");
        }

        /// <summary>
        /// Uses the same residue test and the same generic notice as descriptions.
        /// </summary>
        public static string ProfileSummaryText(string text)
        {
            string translated = ProfileText(text);
            if (string.IsNullOrWhiteSpace(translated) || languageIndex == 0)
                return translated;
            if (!ContainsGermanProfileResidue(translated))
                return translated;
            return T("Offizieller Katalogeintrag. Wertungsablauf, Klassen und "
                     + "Sonderregeln sind vor dem Wettkampf anhand der aktuellen "
                     + "Sportordnung und Ausschreibung zu prüfen.");
        }

        /// <summary>
        /// Residue turns the whole value into a generic translated phrase.
        /// </summary>
        public static string ProfileValueText(string text)
        {
            string translated = ProfileText(text);
            if (string.IsNullOrWhiteSpace(translated) || languageIndex == 0)
                return translated;
            if (!ContainsGermanProfileResidue(translated))
                return translated;
            return T("gemäß aktuellem Regelwerk und Ausschreibung");
        }

        /// <summary>
        /// On residue, returns the translated rule name plus the first date-like token found in the
        /// untranslated input. For example, "Stand 03/2024" yields the rule name, " – " and
        /// "03/2024".
        /// </summary>
        public static string RuleStatusText(string text)
        {
            string translated = ProfileText(text);
            if (string.IsNullOrWhiteSpace(translated) || languageIndex == 0)
                return translated;
            if (!ContainsGermanProfileResidue(translated))
                return translated;

            // Matches a day.month.year date with . or / separators, a month/year pair, or a bare
            // year from 2000 to 2099; the leftmost match wins.
            Match validity = Regex.Match(text ?? string.Empty,
                @"\b\d{1,2}[./]\d{1,2}[./]\d{2,4}\b|\b\d{1,2}/\d{4}\b|\b20\d{2}\b");
            string rule = T("aktuelle Sportordnung");
            return validity.Success ? rule + " – " + validity.Value : rule;
        }

        /// <summary>
        /// True if the text contains ä, ö, ü, ß or any listed word, ignoring case.
        /// </summary>
        private static bool ContainsGermanProfileResidue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Dutch shares some of these words, so its list leaves them out.
            string pattern = string.Equals(
                    CurrentLanguage, "nl", StringComparison.OrdinalIgnoreCase)
                ? @"(?i)(?:[äöüß]|" +
                  @"\b(?:schießen|schiessen|gewehr|büchse|pistole|flinte|" +
                  @"kurzwaffe|langwaffe|visierung|mehrdistanz|zeitserie|" +
                  @"präzision|auflage|scheibe|scheiben|sportordnung|" +
                  @"sporthandbuch|regelheft|regelwerksstand|katalogeintrag|" +
                  @"detailablauf|kennziffernliste|ergänzungen|ergänzungsblatt|" +
                  @"wettkampf|ausschreibung|geprüft|offiziell|dienst|ordonnanz|" +
                  @"perkussion|steinschloss|luntenschloss|selbstlader|repetier|" +
                  @"vorderlader|hinterlader|schwarzpulver|mindestens|höchstens|" +
                  @"unter|über|für|freier|freie|freies|klassische|klassisches|" +
                  @"frühe|stationen|stellung|stehend|kniend|liegend|beidhändig|" +
                  @"einhändig|freihändig|rahmen|patronen|verstellbare|zivil|auch|" +
                  @"schuss|ringe|wertung|zeitvorgabe|sekunden|beginn|wechsel|" +
                  @"entfernung|grundprofil|arbeitsprofil|prüfung|jugend|nachwuchs|" +
                  @"magazinwechsel|sicherheitskontrolle|standortwechsel|" +
                  @"kommando|gemäß)\b)"
                : @"(?i)(?:[äöüß]|" +
                  @"\b(?:schießen|schiessen|gewehr|büchse|pistole|flinte|" +
                  @"kurzwaffe|langwaffe|visierung|mehrdistanz|zeitserie|" +
                  @"präzision|auflage|scheibe|scheiben|sportordnung|" +
                  @"sporthandbuch|regelheft|regelwerksstand|katalogeintrag|" +
                  @"detailablauf|kennziffernliste|ergänzungen|ergänzungsblatt|" +
                  @"wettkampf|ausschreibung|geprüft|offiziell|dienst|ordonnanz|" +
                  @"perkussion|steinschloss|luntenschloss|selbstlader|repetier|" +
                  @"vorderlader|hinterlader|schwarzpulver|mindestens|höchstens|" +
                  @"unter|über|für|freier|freie|freies|klassische|klassisches|" +
                  @"frühe|stationen|stellung|stehend|kniend|liegend|beidhändig|" +
                  @"einhändig|freihändig|lauf|rahmen|patronen|verstellbare|" +
                  @"zivil|auch|klasse|klassen|serie|serien|schuss|ringe|" +
                  @"wertung|zeitvorgabe|sekunden|beginn|wechsel|positionen|" +
                  @"entfernung|grundprofil|arbeitsprofil|prüfung|jugend|" +
                  @"nachwuchs|dynamisch|intervall|duell|magazinwechsel|" +
                  @"sicherheitskontrolle|standortwechsel|kommando|gemäß)\b)";
            // CultureInvariant keeps the case-insensitive match independent of the thread culture,
            // which may be Greek.
            return Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant);
        }

        public static string ProgramText(string text)
        {
            return T(text);
        }

        /// <summary>
        /// The code is trimmed and matched case-insensitively; null is treated as "de", and an
        /// unknown code falls back to index 0.
        /// </summary>
        public static string ProgramTextForLanguage(string text, string languageCode)
        {
            int index = 0;
            string code = (languageCode ?? "de").Trim().ToLowerInvariant();
            for (int i = 0; i < Codes.Length; i++)
            {
                if (string.Equals(Codes[i], code, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
            return ProgramTextForLanguageIndex(text, index);
        }

        /// <summary>
        /// Tries registered translators first, then the exact and phrase tables, then splits off
        /// markers, prefixes, labels and lines and translates each part recursively. Null or empty
        /// input is returned as is.
        /// </summary>
        private static string ProgramTextForLanguageIndex(string text, int targetIndex)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            targetIndex = Math.Max(0, Math.Min(targetIndex, Codes.Length - 1));
            string registeredNavigation;
            // Navigation texts are looked up by their navigation canonical form, before any other
            // table.
            if (W2530Navigation.TryTranslate(W2530Navigation.Canonical(text), targetIndex,
                    out registeredNavigation))
                return registeredNavigation;
            string registeredDiagnostic;
            if (W1101DiagnosticText.TryTranslate(text, Codes[targetIndex], out registeredDiagnostic))
                return registeredDiagnostic;
            string registeredNetwork;
            if (W1101NetworkText.TryTranslate(text, Codes[targetIndex], out registeredNetwork))
                return registeredNetwork;
            string registered;
            if (W1101Text.TryTranslateGerman(text, Codes[targetIndex], out registered))
                return registered;
            // License text is tried first on the raw text and then on its canonical form.
            string localizedNotice = W6320LicenseText.ForLanguage(text, Codes[targetIndex]);
            if (!string.Equals(localizedNotice, text, StringComparison.Ordinal))
                return localizedNotice;
            string canonical = Canonical(text);
            localizedNotice = W6320LicenseText.ForLanguage(canonical, Codes[targetIndex]);
            if (!string.Equals(localizedNotice, canonical, StringComparison.Ordinal))
                return localizedNotice;
            // For index 0, the canonical German form is the result.
            if (targetIndex == 0)
                return canonical;
            // A trailing " ▼" is removed, the rest is translated, and the arrow is added back.
            if (canonical.EndsWith(" ▼", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex(canonical.Substring(0, canonical.Length - " ▼".Length), targetIndex) + " ▼";

            string[] values;
            if (ExactProgramTexts.TryGetValue(canonical, out values) && values != null && values.Length > 0)
            {
                // Same layout rules as TryExactProgramText, but for targetIndex; a full row needs
                // no clamp because targetIndex is already clamped.
                if (values.Length == Codes.Length)
                    return values[targetIndex] ?? canonical;
                if (values.Length == Codes.Length - 1)
                    return targetIndex == Codes.Length - 1
                        ? W6320GreekText.TranslateExact(values[0] ?? canonical)
                        : values[Math.Max(0, Math.Min(targetIndex, values.Length - 1))] ?? canonical;
                if (values.Length == Codes.Length - 2)
                {
                    if (targetIndex == 1)
                        return W6100RussianText.TranslateExact(values[0] ?? canonical);
                    if (targetIndex == Codes.Length - 1)
                        return W6320GreekText.TranslateExact(values[0] ?? canonical);
                    int oldIndex = targetIndex > 0 ? targetIndex - 1 : 0;
                    return values[Math.Max(0, Math.Min(oldIndex, values.Length - 1))] ?? canonical;
                }
                return values[Math.Max(0, Math.Min(targetIndex, values.Length - 1))] ?? canonical;
            }
            // targetIndex 0 has already returned, so index 1 and the last index are derived from
            // values[0], and any other index n reads values[n-1].
            if (Phrases.TryGetValue(canonical, out values) && values != null && values.Length > 0)
            {
                if (targetIndex == 1)
                    return W6100RussianText.TranslateExact(values[0] ?? canonical);
                if (targetIndex == Codes.Length - 1)
                    return W6320GreekText.TranslateExact(values[0] ?? canonical);
                int index = targetIndex - 1;
                return values[Math.Max(0, Math.Min(index, values.Length - 1))] ?? canonical;
            }
            // Text found in neither table still goes to the Russian or Greek translator; a result
            // equal to the input counts as no translation.
            if (targetIndex == 1)
            {
                string maintained = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(maintained, canonical, StringComparison.Ordinal))
                    return maintained;
            }
            if (targetIndex == Codes.Length - 1)
            {
                string maintained = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(maintained, canonical, StringComparison.Ordinal))
                    return maintained;
            }

            // Keep a trailing " [?]" marker and translate the text before it.
            Match unit = Regex.Match(canonical,
                @"^(.*?)(\s+\[\?\])$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant);
            // The marker is kept only when the part before it actually changes; otherwise the
            // later rules still run on the full text.
            if (unit.Success)
            {
                string baseText = ProgramTextForLanguageIndex(unit.Groups[1].Value, targetIndex);
                if (!string.Equals(baseText, unit.Groups[1].Value, StringComparison.Ordinal))
                    return baseText + unit.Groups[2].Value;
            }

            // Keeps a leading number prefix such as "W-12-03 ", "W-4.2 - " or "3.1 " and
            // translates the remainder; a plain number without a dot does not match the third
            // form.
            Match prefixed = Regex.Match(canonical,
                @"^((?:(?:W-\d{2}(?:-\d{2}){1,2})|(?:W-\d+(?:\.\d+)*)|(?:\d+(?:\.\d+)+))(?:\s+-\s+|\s+))(.+)$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (prefixed.Success)
            {
                string suffix = prefixed.Groups[2].Value;
                string localizedSuffix = ProgramTextForLanguageIndex(suffix, targetIndex);
                if (!string.Equals(localizedSuffix, suffix, StringComparison.Ordinal))
                    return prefixed.Groups[1].Value + localizedSuffix;
            }

            // The label and the value after "Farbe: " are translated separately; Substring(7)
            // starts just after that prefix.
            if (canonical.StartsWith("Farbe: ", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex("Farbe", targetIndex)
                    + ": " + ProgramTextForLanguageIndex(canonical.Substring(7), targetIndex);
            // Whatever follows "Sprache: " is discarded and replaced by the display name of the
            // target language.
            if (canonical.StartsWith("Sprache: ", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex("Sprache", targetIndex)
                    + ": " + Names[targetIndex];
            if (canonical.IndexOf('\n') >= 0)
            {
                // The captured group keeps the line breaks in the array, so Concat restores them
                // exactly. Empty pieces come back unchanged from the recursive call.
                string[] lines = Regex.Split(canonical, @"(\r?\n)");
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] == "\r\n" || lines[i] == "\n")
                        continue;
                    string localized = ProgramTextForLanguageIndex(lines[i], targetIndex);
                    if (!string.Equals(localized, lines[i], StringComparison.Ordinal))
                    {
                        lines[i] = localized;
                        changed = true;
                    }
                }
                // Returns the joined lines only if at least one line changed; otherwise the
                // canonical text is returned.
                if (changed)
                    return string.Concat(lines);
            }
            // Text with no match returns its German canonical form, not the original input.
            return canonical;
        }

        /// <summary>
        /// Reduces text to its German key by applying the Greek, Russian and navigation
        /// canonicalizers in turn and then the case-insensitive reverse map. Text with no mapping
        /// comes back as those three calls left it.
        /// </summary>
        public static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            text = W6320GreekText.Canonical(text);
            text = W6100RussianText.Canonical(text);
            text = W2530Navigation.Canonical(text);
            string canonicalText;
            return CanonicalProgramTexts.TryGetValue(text, out canonicalText) ? canonicalText : text;
        }

        /// <summary>
        /// Stores originalText as the control's source text, replacing any earlier one, and shows
        /// its translation. Null or disposed controls are ignored, and Text is assigned only when
        /// it differs.
        /// </summary>
        public static void SetLocalizedText(Control control, string originalText)
        {
            if (control != null && !control.IsDisposed)
            {
                // Overwritten on every call, so a later retranslation starts from the newest
                // source text.
                GetOrAddOriginalText(OriginalControlText, control, originalText).Text = originalText ?? string.Empty;
                string localized = ProgramText(originalText ?? string.Empty);
                if (!string.Equals(control.Text, localized, StringComparison.Ordinal))
                    control.Text = localized;
            }
        }
    }
}
