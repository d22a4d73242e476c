/*
 * Loads discipline definitions from XML files in a KATALOGE folder beside the executable and
 * merges them into the form's discipline dictionary as one all-or-nothing batch, then builds the
 * main window. LoadExternalDisciplineCatalogs works on a cloned candidate dictionary and reads the
 * files in a fixed order, checking each file's record counts and each Discipline element through
 * the parse and validation helpers. Only after every file passes is the candidate copied back into
 * disciplines; any exception leaves disciplines untouched and stores a message in
 * catalogLoadFailure, which ShowCatalogLoadFailureIfAny reports once. InitializeForm builds the
 * four-row layout and wires events, and PrepareForFirstDisplay runs the one-time layout and
 * theming pass, guarded by initialDisplayPrepared and preparingInitialDisplay.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Joins federation, weapon type and code into one pipe-separated key after trimming and
        /// Unicode FormC normalization, so the same text in composed and decomposed form yields the
        /// same key. Null counts as empty. Because the pipe is the separator, a part that is empty
        /// or contains a pipe throws InvalidDataException instead of producing an ambiguous key.
        /// Example: " X ", "Luftgewehr", "1.10" becomes "X|Luftgewehr|1.10".
        /// </summary>
        private static string BuildDisciplineKey(string federation, string weaponType, string code)
        {
            string normalizedFederation = (federation ?? "").Trim().Normalize(System.Text.NormalizationForm.FormC);
            string normalizedWeaponType = (weaponType ?? "").Trim().Normalize(System.Text.NormalizationForm.FormC);
            string normalizedCode = (code ?? "").Trim().Normalize(System.Text.NormalizationForm.FormC);
            if (normalizedFederation.Length == 0
                || normalizedWeaponType.Length == 0
                || normalizedCode.Length == 0
                || normalizedFederation.Contains("|")
                || normalizedWeaponType.Contains("|")
                || normalizedCode.Contains("|"))
            {
                throw new System.IO.InvalidDataException("Ungültiger Katalogschlüssel.");
            }
            return normalizedFederation + "|" + normalizedWeaponType + "|" + normalizedCode;
        }

        /// <summary>
        /// Replaces the discipline dictionary only if every XML file in the folder passes all
        /// checks. When the folder does not exist, the method returns and the current profiles stay
        /// as they are.
        /// </summary>
        private void LoadExternalDisciplineCatalogs()
        {
            string catalogFolder = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
            if (!System.IO.Directory.Exists(catalogFolder)) return;
            // All files are processed inside one try, so an exception from any file or element
            // aborts the whole batch, including files that were already read without error.
            try
            {
                // The candidate starts as deep copies of the current profiles, so parsing and
                // replacing never alter live profiles before the commit. With OrdinalIgnoreCase,
                // keys that differ only in letter case count as the same discipline.
                var candidate = new System.Collections.Generic.Dictionary<string, DisciplineProfile>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var entry in disciplines) candidate[entry.Key] = CloneDisciplineProfile(entry.Value);
                // Tracks only keys seen in this batch. A catalog row that matches a built-in key
                // for the first time is therefore not a duplicate; it becomes an identity match
                // below.
                var seenCatalogKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

                // Files named "Verbaende-Disziplinen-*" sort first (sort key 0), all others after
                // them (1), and each group is sorted by file name, ignoring case. The order
                // matters because a later row may redefine a key only with ReplaceExisting=true,
                // and the last such row wins. Example: "Verbaende-Disziplinen-Z.xml" is read
                // before "a.xml".
                var catalogFiles = System.IO.Directory.GetFiles(catalogFolder, "*.xml").OrderBy(file => !System.IO.Path.GetFileName(file).StartsWith("Verbaende-Disziplinen-", System.StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(file => System.IO.Path.GetFileName(file), System.StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (string @file in catalogFiles)
                {
                    // DTDs are prohibited and no resolver is set, so a file with a DOCTYPE throws
                    // and rejects the batch, and no external resources are fetched.
                    var settings = new System.Xml.XmlReaderSettings
                    {
                        DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    System.Xml.Linq.XDocument document;
                    // The reader is disposed right after loading. SetLineInfo keeps line positions
                    // on the loaded nodes.
                    using (var reader = System.Xml.XmlReader.Create(@file, settings))
                        document = System.Xml.Linq.XDocument.Load(reader, System.Xml.Linq.LoadOptions.SetLineInfo);
                    var root = document.Root;
                    // Only the local name is checked, so the root element's namespace does not
                    // matter.
                    if (root == null || root.Name.LocalName != "DisciplineCatalog")
                        throw new System.IO.InvalidDataException("Katalogwurzel fehlt in " + System.IO.Path.GetFileName(@file) + ".");
                    // The optional Stand attribute is copied into CatalogStand on every profile
                    // from this file.
                    string sourceVersion = ((string)root.Attribute("Stand") ?? "").Trim();
                    // Descendants finds Discipline elements at any depth below the root. This list
                    // is the basis for every count check in this file.
                    var elements = root.Descendants("Discipline").ToList();
                    string declaredRecords = ((string)root.Attribute("Records") ?? "").Trim();
                    // Records is optional. When present, it must be an invariant-culture integer
                    // equal to the number of Discipline elements; for example, Records="12" with
                    // 11 elements rejects the batch.
                    if (declaredRecords.Length > 0)
                    {
                        int recordsValue;
                        if (!int.TryParse(declaredRecords, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out recordsValue) || recordsValue != elements.Count)
                            throw new System.IO.InvalidDataException("Records stimmt nicht mit den Katalogzeilen überein: " + System.IO.Path.GetFileName(@file) + ".");
                    }
                    ValidateCatalogMetadata(root, elements, @file);

                    foreach (var element in elements)
                    {
                        string federation = ((string)element.Attribute("Federation") ?? "").Trim();
                        string weaponType = ((string)element.Attribute("WeaponType") ?? "").Trim();
                        string code = ((string)element.Attribute("Code") ?? "").Trim();
                        string name = ((string)element.Attribute("Name") ?? "").Trim();
                        // All four identity fields are required, so a row with a missing or blank
                        // Name rejects the batch.
                        if (string.IsNullOrWhiteSpace(federation) || string.IsNullOrWhiteSpace(weaponType) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
                            throw new System.IO.InvalidDataException("Pflichtfeld fehlt in " + System.IO.Path.GetFileName(@file) + ".");

                        // Without the attribute, a repeated key in the batch is an error, and a
                        // row matching a built-in profile only updates its source fields.
                        bool replaceExisting = ParseOptionalBoolean(element, "ReplaceExisting", false);
                        // The helpers return 0 for a missing attribute and throw for values that
                        // are not positive, so 0 here always means absent.
                        int catalogSeriesCount = ParseOptionalPositiveInt(element, "SeriesCount");
                        int catalogShotsPerSeries = ParseOptionalPositiveInt(element, "ShotsPerSeries");
                        decimal catalogMaximumPerShot = ParseOptionalPositiveDecimal(element, "MaxPerShot");
                        bool scoreFieldsUsed = catalogSeriesCount > 0 || catalogShotsPerSeries > 0 || catalogMaximumPerShot > 0m;
                        bool scoreModelComplete = catalogSeriesCount > 0 && catalogShotsPerSeries > 0 && catalogMaximumPerShot > 0m;
                        // The three scoring values must appear together or not at all. Example:
                        // SeriesCount=4 and ShotsPerSeries=10 without MaxPerShot gives used=true
                        // and complete=false, which throws.
                        if (scoreFieldsUsed != scoreModelComplete)
                            throw new System.IO.InvalidDataException("Unvollständige Wertungstrias bei " + federation + " " + code + ".");

                        // Can throw for a pipe in any identity part, which rejects the batch like
                        // any other error.
                        string key = BuildDisciplineKey(federation, weaponType, code);
                        // A key's second appearance in the batch needs ReplaceExisting=true.
                        // Adding to the HashSet again after a permitted repeat has no effect.
                        if (seenCatalogKeys.Contains(key) && !replaceExisting)
                            throw new System.IO.InvalidDataException("Doppelter Katalogschlüssel ohne ReplaceExisting=true: " + key + ".");
                        seenCatalogKeys.Add(key);

                        DisciplineProfile existingIdentity;
                        // Holds the built-in clone or an earlier catalog row for this key, or null
                        // when the key is new.
                        candidate.TryGetValue(key, out existingIdentity);
                        // Selectable defaults to true. Missing child elements and attributes
                        // become empty strings, and missing numbers become 0.
                        var parsed = new DisciplineProfile
                        {
                            Federation = federation,
                            WeaponType = weaponType,
                            Code = code,
                            Name = name,
                            Distance = ((string)element.Attribute("Distance") ?? "").Trim(),
                            SeriesCount = catalogSeriesCount,
                            ShotsPerSeries = catalogShotsPerSeries,
                            MaxPerShot = catalogMaximumPerShot,
                            TimeText = ElementValue(element, "Time"),
                            Position = ElementValue(element, "Position"),
                            Calibers = ElementValue(element, "Calibers"),
                            Targets = ElementValue(element, "Targets"),
                            Description = ElementValue(element, "Description"),
                            RuleStatus = ElementValue(element, "RuleStatus"),
                            SourceUrl = ElementValue(element, "Source"),
                            SourceStatus = ElementValue(element, "SourceStatus"),
                            CatalogStand = sourceVersion,
                            TotalShotsFired = ParseOptionalPositiveInt(element, "TotalShotsFired"),
                            CountedShots = ParseOptionalPositiveInt(element, "CountedShots"),
                            MaximumResult = ParseOptionalPositiveDecimal(element, "MaximumResult"),
                            ScoringMode = ((string)element.Attribute("ScoringMode") ?? "").Trim(),
                            Selectable = ParseOptionalBoolean(element, "Selectable", true),
                            DetailLevel = ParseDetailLevel((string)element.Attribute("DetailLevel"))
                        };
                        // Stages are parsed before the consistency check, because that check
                        // compares stage sums with SeriesCount and ShotsPerSeries.
                        parsed.Stages = ParseStages(element, federation, code);
                        // Runs even when the parsed row is later discarded in favour of the
                        // built-in profile, so an identity-only row must still be consistent in
                        // itself.
                        ValidateCatalogProfileConsistency(parsed, federation, code);

                        // New keys and explicit replacements take the parsed profile as a whole,
                        // including its scoring values and stages.
                        if (existingIdentity == null || replaceExisting)
                        {
                            candidate[key] = parsed;
                        }
                        else
                        {
                            // Identity-only entries still participate in uniqueness checks and are resolvable,
                            // but their detailed scoring data remain owned by the built-in official profile.
                            var announced = CloneDisciplineProfile(existingIdentity);
                            // In this branch the key was not seen earlier in the batch (otherwise
                            // the duplicate check would have thrown), so the clone comes from the
                            // built-in profiles. It keeps their scoring values, and only the
                            // source fields change. When Stand is empty, CatalogStand is cleared
                            // rather than annotated.
                            announced.CatalogStand = sourceVersion.Length == 0
                                ? ""
                                : sourceVersion + " (Identitätsabgleich; Detailwerte aus eingebettetem Profil)";
                            // The catalog's Source value replaces the URL even when it is empty.
                            announced.SourceUrl = parsed.SourceUrl;
                            // An empty SourceStatus gets a fixed reference note. Otherwise the
                            // catalog status is kept, and the note that no details were overridden
                            // is appended.
                            announced.SourceStatus = string.IsNullOrWhiteSpace(parsed.SourceStatus)
                                ? "Katalogreferenz; keine Detailüberschreibung"
                                : parsed.SourceStatus + "; nur Identitätsabgleich, keine Detailüberschreibung";
                            candidate[key] = announced;
                        }
                    }
                }

                // The commit point, reached only after every file passed. Profiles that no catalog
                // mentions carry over as their cloned copies.
                disciplines.Clear();
                foreach (var entry in candidate) disciplines[entry.Key] = entry.Value;
            }
            catch (System.Exception ex)
            {
                // The message stays in catalogLoadFailure for ShowCatalogLoadFailureIfAny, and
                // disciplines keeps its previous contents.
                catalogLoadFailure = "Externer Katalogbatch vollständig abgewiesen – " + ex.Message;
                // Appends a timestamped UTF-8 line to Fehlerprotokoll.txt in dataDirectory. Any
                // failure while writing the log is ignored, so logging cannot replace the original
                // error.
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(dataDirectory, "Fehlerprotokoll.txt"), System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " – Katalogbatch abgewiesen: " + ex.Message + System.Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
            }
        }

        /// <summary>
        /// The flag is set before the message box opens, so a second call during or after the
        /// dialog shows nothing.
        /// </summary>
        private void ShowCatalogLoadFailureIfAny()
        {
            if (!catalogLoadFailureShown && !string.IsNullOrWhiteSpace(catalogLoadFailure))
            {
                catalogLoadFailureShown = true;
                W500Localization.ShowMessage("Mindestens eine Katalogdatei enthält einen Sicherheits- oder Konsistenzfehler.\r\n\r\n" + catalogLoadFailure + "\r\n\r\nDie eingebauten Profile bleiben verfügbar. Es wurde kein externes Profil aus diesem Batch übernommen.", "Katalogbatch abgewiesen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The Metadata block is optional. Each Federation child needs a Name and an integer
        /// Records attribute equal to the number of Discipline rows with that federation, compared
        /// after trimming and ignoring case. Example: Name="X" Records="3" with two X rows throws.
        /// Federations not listed under Metadata are not counted.
        /// </summary>
        private static void ValidateCatalogMetadata(System.Xml.Linq.XElement root, System.Collections.Generic.List<System.Xml.Linq.XElement> elements, string file)
        {
            var metadata = root.Element("Metadata");
            if (metadata == null) return;
            foreach (var federationElement in metadata.Elements("Federation"))
            {
                string federation = ((string)federationElement.Attribute("Name") ?? "").Trim();
                int declared;
                if (federation.Length == 0 || !int.TryParse((string)federationElement.Attribute("Records"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out declared))
                    throw new System.IO.InvalidDataException("Ungültige Verbandsmetadaten in " + System.IO.Path.GetFileName(file) + ".");
                int actual = elements.Count(element => string.Equals(((string)element.Attribute("Federation") ?? "").Trim(), federation, System.StringComparison.OrdinalIgnoreCase));
                if (declared != actual) throw new System.IO.InvalidDataException("Verbandssumme " + federation + " stimmt nicht in " + System.IO.Path.GetFileName(file) + ".");
            }
        }

        /// <summary>
        /// An empty or missing attribute returns 0. Non-integers, zero and negative values throw.
        /// Example: "" gives 0, "0" throws, " 7 " gives 7.
        /// </summary>
        private static int ParseOptionalPositiveInt(System.Xml.Linq.XElement element, string attributeName)
        {
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim();
            if (raw.Length == 0) return 0;
            int parsed;
            if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
                throw new System.IO.InvalidDataException("Ungültiger positiver Ganzzahlwert " + attributeName + ".");
            return parsed;
        }

        private static decimal ParseOptionalPositiveDecimal(System.Xml.Linq.XElement element, string attributeName)
        {
            // The comma becomes a dot, so "9,5" and "9.5" both parse as 9.5. After the
            // replacement, a value such as "1,000.5" turns into "1.000.5" and throws.
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim().Replace(',', '.');
            if (raw.Length == 0) return 0m;
            decimal parsed;
            if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed <= 0m)
                throw new System.IO.InvalidDataException("Ungültiger positiver Dezimalwert " + attributeName + ".");
            return parsed;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case; values such as "1" or
        /// "ja" throw.
        /// </summary>
        private static bool ParseOptionalBoolean(System.Xml.Linq.XElement element, string attributeName, bool defaultValue)
        {
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim();
            if (raw.Length == 0) return defaultValue;
            bool parsed;
            if (!bool.TryParse(raw, out parsed))
                throw new System.IO.InvalidDataException("Ungültiger Wahrheitswert " + attributeName + ".");
            return parsed;
        }

        /// <summary>
        /// Returns the trimmed text of the first child element with that name, or an empty string
        /// when it is missing.
        /// </summary>
        private static string ElementValue(System.Xml.Linq.XElement element, string name)
        {
            var child = element.Element(name);
            return child == null ? "" : (child.Value ?? "").Trim();
        }

        /// <summary>
        /// An empty value or IdentityOnly maps to Unstructured, and each other level accepts two
        /// spellings. Any other text throws, so an unknown level rejects the batch.
        /// </summary>
        private static DisciplineDetailLevel ParseDetailLevel(string raw)
        {
            string normalized = (raw ?? "").Trim();
            if (normalized.Length == 0 || normalized.Equals("IdentityOnly", System.StringComparison.OrdinalIgnoreCase)) return DisciplineDetailLevel.Unstructured;
            if (normalized.Equals("NumericPresent", System.StringComparison.OrdinalIgnoreCase) || normalized.Equals("NumericScoring", System.StringComparison.OrdinalIgnoreCase)) return DisciplineDetailLevel.NumericScoring;
            if (normalized.Equals("FullyModeledOfficial", System.StringComparison.OrdinalIgnoreCase) || normalized.Equals("FullyModeled", System.StringComparison.OrdinalIgnoreCase)) return DisciplineDetailLevel.FullyModeled;
            throw new System.IO.InvalidDataException("Unbekannter DetailLevel: " + normalized + ".");
        }

        /// <summary>
        /// Enforces the rules that tie DetailLevel, the scoring trio, stages and the shot and
        /// result totals together. Each rule that fails throws InvalidDataException.
        /// </summary>
        private static void ValidateCatalogProfileConsistency(DisciplineProfile profile, string federation, string code)
        {
            if (profile == null)
                throw new System.IO.InvalidDataException("Leeres Katalogprofil bei " + federation + " " + code + ".");
            // Every later rule depends on this flag, which comes from the profile's
            // HasNumericScoring property.
            bool numeric = profile.HasNumericScoring;
            // Upper limits: at most 60 series, 100 shots per series and 100 points per shot.
            if (numeric && (profile.SeriesCount > 60 || profile.ShotsPerSeries > 100 || profile.MaxPerShot > 100m))
                throw new System.IO.InvalidDataException("Wertungsdaten überschreiten die zulässigen Eingabegrenzen bei " + federation + " " + code + ".");
            // An identity-only profile must not carry scoring values, and a NumericScoring or
            // FullyModeled profile must carry them.
            if (profile.DetailLevel == DisciplineDetailLevel.Unstructured && numeric)
                throw new System.IO.InvalidDataException("IdentityOnly-Profil besitzt unerlaubte Wertungsdaten bei " + federation + " " + code + ".");
            if ((profile.DetailLevel == DisciplineDetailLevel.NumericScoring || profile.DetailLevel == DisciplineDetailLevel.FullyModeled) && !numeric)
                throw new System.IO.InvalidDataException("Numerisches Profil besitzt keine vollständige Wertungstrias bei " + federation + " " + code + ".");
            // FullyModeled additionally requires at least one stage.
            if (profile.DetailLevel == DisciplineDetailLevel.FullyModeled && (profile.Stages == null || profile.Stages.Count == 0))
                throw new System.IO.InvalidDataException("Voll modelliertes Profil besitzt keine Ablaufstufen bei " + federation + " " + code + ".");
            // Stage series must add up to SeriesCount, and every stage must use the profile's
            // ShotsPerSeries. Example: SeriesCount=6 and ShotsPerSeries=10 pass with stages of 2
            // and 4 series of 10 shots, and fail if one stage has 5 shots.
            if (profile.Stages != null && profile.Stages.Count > 0)
            {
                if (!numeric) throw new System.IO.InvalidDataException("Ablaufstufen ohne vollständige Wertungstrias bei " + federation + " " + code + ".");
                if (profile.Stages.Any(stage => stage.Series > 60 || stage.ShotsPerSeries > 100))
                    throw new System.IO.InvalidDataException("Ablaufstufe überschreitet die zulässigen Eingabegrenzen bei " + federation + " " + code + ".");
                if (profile.Stages.Sum(stage => (decimal)stage.Series) != profile.SeriesCount || profile.Stages.Any(stage => stage.ShotsPerSeries != profile.ShotsPerSeries))
                    throw new System.IO.InvalidDataException("Ablaufstufen passen nicht zu Serien und Schusszahl bei " + federation + " " + code + ".");
            }
            // CountedShots needs a TotalShotsFired value that is at least as large.
            if (profile.CountedShots > 0 && (profile.TotalShotsFired <= 0 || profile.CountedShots > profile.TotalShotsFired))
                throw new System.IO.InvalidDataException("CountedShots passt nicht zu TotalShotsFired bei " + federation + " " + code + ".");
            if (numeric)
            {
                // Uses decimal, so large products cannot overflow int. Example: 6 series of 10
                // shots at MaxPerShot 10.9 gives 60 shots and a maximum of 654.0. TotalShotsFired
                // and CountedShots must then be 60 and MaximumResult 654 when present, and decimal
                // treats 654 as equal to 654.0.
                decimal shots = profile.SeriesCount * (decimal)profile.ShotsPerSeries;
                decimal maximum = shots * profile.MaxPerShot;
                if (profile.TotalShotsFired > 0 && (decimal)profile.TotalShotsFired != shots)
                    throw new System.IO.InvalidDataException("TotalShotsFired passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
                if (profile.CountedShots > 0 && (decimal)profile.CountedShots != shots)
                    throw new System.IO.InvalidDataException("CountedShots passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
                if (profile.MaximumResult > 0m && profile.MaximumResult != maximum)
                    throw new System.IO.InvalidDataException("MaximumResult passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
            }
        }

        /// <summary>
        /// A missing Stages element gives an empty list. Each Stage needs a positive Series and
        /// ShotsPerSeries, since a missing value parses as 0 and throws. Title, Distance and Time
        /// are optional text.
        /// </summary>
        private static System.Collections.Generic.List<DisciplineStage> ParseStages(System.Xml.Linq.XElement element, string federation, string code)
        {
            var result = new System.Collections.Generic.List<DisciplineStage>();
            var stages = element.Element("Stages");
            if (stages == null) return result;
            foreach (var stageElement in stages.Elements("Stage"))
            {
                int series = ParseOptionalPositiveInt(stageElement, "Series");
                int shots = ParseOptionalPositiveInt(stageElement, "ShotsPerSeries");
                if (series <= 0 || shots <= 0)
                    throw new System.IO.InvalidDataException("Ungültige Ablaufstufe bei " + federation + " " + code + ".");
                result.Add(new DisciplineStage
                {
                    Title = ((string)stageElement.Attribute("Title") ?? "").Trim(),
                    Distance = ((string)stageElement.Attribute("Distance") ?? "").Trim(),
                    Series = series,
                    ShotsPerSeries = shots,
                    Time = ((string)stageElement.Attribute("Time") ?? "").Trim()
                });
            }
            return result;
        }

        /// <summary>
        /// Copies every listed field and rebuilds each stage as a new object, so changes to the
        /// clone or its stage list do not reach the source. A null source returns null. When the
        /// source has no stage list, Stages stays as the new object initializes it.
        /// </summary>
        private static DisciplineProfile CloneDisciplineProfile(DisciplineProfile source)
        {
            if (source == null) return null;
            var result = new DisciplineProfile
            {
                Federation = source.Federation, WeaponType = source.WeaponType, Code = source.Code, Name = source.Name,
                Distance = source.Distance, SeriesCount = source.SeriesCount, ShotsPerSeries = source.ShotsPerSeries,
                MaxPerShot = source.MaxPerShot, Position = source.Position, Calibers = source.Calibers,
                TimeText = source.TimeText, Targets = source.Targets, Description = source.Description,
                RuleStatus = source.RuleStatus, DetailLevel = source.DetailLevel, SourceUrl = source.SourceUrl,
                SourceStatus = source.SourceStatus, CatalogStand = source.CatalogStand, TotalShotsFired = source.TotalShotsFired,
                CountedShots = source.CountedShots, MaximumResult = source.MaximumResult, ScoringMode = source.ScoringMode,
                Selectable = source.Selectable
            };
            if (source.Stages != null)
                result.Stages = source.Stages.Select(stage => new DisciplineStage { Title = stage.Title, Distance = stage.Distance, Series = stage.Series, ShotsPerSeries = stage.ShotsPerSeries, Time = stage.Time }).ToList();
            return result;
        }

        /// <summary>
        /// Copies the status from W1703LicenseManager.Evaluate into a fresh licenseState.
        /// readOnlyMode follows IsExpired directly.
        /// </summary>
        private void EvaluateLicense()
        {
            var status = W1703LicenseManager.Evaluate(licenseFile);
            licenseState = new DemoLicenseState();
            licenseState.FirstStartUtc = status.FirstStartUtc;
            licenseState.LastRunUtc = status.LastRunUtc;
            licenseState.ExpiresUtc = status.ExpiresUtc;
            licenseState.ClockRollbackDetected = status.ClockRollbackDetected;
            licenseState.IsExpired = status.IsExpired;
            licenseState.DaysRemaining = status.DaysRemaining;
            w1703FullVersion = status.FullVersion;
            readOnlyMode = status.IsExpired;
        }

        /// <summary>
        /// Sets window properties, builds a four-row root grid, creates the group controls and the
        /// print document, and wires the resize and first-show handlers.
        /// </summary>
        private void InitializeForm()
        {
            Text = W500Localization.ProgramText("Schießsport-Manager Wettkampf - ") + VersionText;
            Icon = System.Drawing.SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new System.Drawing.Size(900, 700);
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            // KeyPreview lets the form see Escape first. When the profile detail overlay is
            // visible, Escape closes it, and the key is marked handled and suppressed so the
            // focused control never receives it.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape && pnlProfileDetailOverlay != null && pnlProfileDetailOverlay.Visible)
                {
                    CloseProfileInfo();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            // Double buffering plus AllPaintingInWmPaint reduces flicker while the large layout
            // repaints.
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            Font = new System.Drawing.Font("Segoe UI", 9.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            BackColor = System.Drawing.Color.FromArgb(226, 232, 240);
            fieldToolTip.AutoPopDelay = 12000;
            fieldToolTip.InitialDelay = 350;
            fieldToolTip.ReshowDelay = 100;
            fieldToolTip.ShowAlways = true;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4;
            root.ColumnCount = 1;
            root.BackColor = BackColor;
            // Rows: header 182 px, banner 34 px only when HasTimeLimit (otherwise a 0 px row),
            // workspace taking the remaining space, and a 30 px status bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 182));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, HasTimeLimit ? 34 : 0));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);

            lblDemoBanner = new Label();
            lblDemoBanner.Dock = DockStyle.Fill;
            lblDemoBanner.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblDemoBanner.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            lblDemoBanner.Padding = new Padding(10, 4, 10, 4);
            lblDemoBanner.AutoEllipsis = false;
            lblDemoBanner.BackColor = System.Drawing.Color.FromArgb(254, 226, 226);
            lblDemoBanner.ForeColor = System.Drawing.Color.FromArgb(127, 29, 29);
            // The banner starts hidden in its row.
            lblDemoBanner.Visible = false;
            root.Controls.Add(lblDemoBanner, 0, 1);

            mainLayout = new TableLayoutPanel();
            mainLayout.Name = "WMainWorkspaceGrid";
            // The grid docks to the top inside a scrolling panel and does not scroll itself, so
            // the viewport provides the scrollbar when the content is taller than the window.
            mainLayout.Dock = DockStyle.Top;
            mainLayout.AutoScroll = false;
            mainLayout.Padding = new Padding(10,2,10,6);
            mainLayout.BackColor = BackColor;
            mainViewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0) };
            mainViewport.Controls.Add(mainLayout);
            root.Controls.Add(mainViewport, 0, 2);
            // These group controls are built and stored in fields here; this method does not add
            // them to mainLayout.
            competitionGroupControl = BuildCompetitionGroup();
            disciplineGroupControl = BuildDisciplineGroup();
            entryGroupControl = BuildEntryGroup();
            participantGroupControl = BuildParticipantGridGroup();
            rankingGroupControl = BuildRankingGroup();

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblStatus.Padding = new Padding(10, 0, 10, 0);
            lblStatus.BackColor = System.Drawing.Color.FromArgb(8, 10, 14);
            lblStatus.ForeColor = System.Drawing.Color.White;
            lblStatus.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            lblStatus.Text = W500Localization.ProgramText(CopyrightText);
            root.Controls.Add(lblStatus, 0, 3);

            printDocument = new System.Drawing.Printing.PrintDocument();
            printDocument.DocumentName = "Ergebnisliste Schießsport-Manager";
            // Resets the row cursor and page counter at the start of each print job, so a second
            // print starts again at the first row on page 1.
            printDocument.BeginPrint += delegate(object sender, System.Drawing.Printing.PrintEventArgs e)
            {
                printRowIndex = 0;
                printPageNumber = 1;
            };
            printDocument.PrintPage += PrintDocument_PrintPage;

            // Relayout runs only after the first display was prepared and while the window handle
            // is alive, which skips resize events fired during construction.
            SizeChanged += delegate
            {
                if (initialDisplayPrepared && IsHandleCreated && !IsDisposed && !Disposing)
                    ApplyResponsiveLayout();
            };
            // Outside dashboardRouteHostMode, the first show prepares the display if needed and
            // shows the expired notice for time-limited read-only use. The dirty flag is then
            // cleared and tracking enabled, so changes made during setup do not count as unsaved.
            Shown += delegate
            {
                if (!dashboardRouteHostMode)
                {
                    if (!initialDisplayPrepared) PrepareForFirstDisplay();
                    if (HasTimeLimit && readOnlyMode) ShowExpiredNotice();
                }
                if (!IsDisposed && !Disposing)
                {
                    hasUnsavedChanges = false;
                    dirtyTrackingEnabled = true;
                    UpdateStatus(CopyrightText);
                }
            };
            // Filters are filled during construction, before the first show.
            RefreshCatalogFilters();
            if (!dashboardRouteHostMode) W5209ResponsiveLayout.Attach(this);
            if (!dashboardRouteHostMode) KeepW0102WithoutInternalScrollbar();
            // These handlers act only after preparation has finished, so early Shown and Resize
            // events do nothing here.
            Shown += delegate { if (initialDisplayPrepared) KeepW0102WithoutInternalScrollbar(); };
            Resize += delegate { if (initialDisplayPrepared) KeepW0102WithoutInternalScrollbar(); };
        }


        /// <summary>
        /// Returns at once if preparation is done, already running, or the form is disposed.
        /// preparingInitialDisplay blocks re-entry from events raised during the pass. If an
        /// exception occurs, initialDisplayPrepared stays false, so a later call tries again.
        /// </summary>
        internal void PrepareForFirstDisplay()
        {
            if (initialDisplayPrepared || preparingInitialDisplay || IsDisposed || Disposing) return;
            preparingInitialDisplay = true;
            W400ThemeManager.SuspendDrawing(this);
            SuspendLayout();
            try
            {
                // Creates the handle first, because the layout and theme steps below run before
                // the form is shown.
                if (!IsHandleCreated) CreateHandle();
                ApplyResponsiveLayout(true);
                W400ThemeManager.ApplyNow(this);
                W5223QualityHardening.Apply(this, dataDirectory);
                KeepW0102WithoutInternalScrollbar();
                initialDisplayPrepared = true;
            }
            finally
            {
                // Runs even if a step failed, so drawing and layout never stay suspended. Layout
                // resumes without an immediate pass, then one explicit PerformLayout runs before
                // drawing resumes.
                ResumeLayout(false);
                PerformLayout();
                W400ThemeManager.ResumeDrawing(this, false);
                preparingInitialDisplay = false;
            }
        }

        /// <summary>
        /// The parameterless overload used by the SizeChanged handler passes false; only
        /// PrepareForFirstDisplay passes true.
        /// </summary>
        private void ApplyResponsiveLayout() { ApplyResponsiveLayout(false); }
    }
}
