/*
 * Reads a signed discipline catalogue, checks its RSA-SHA256 signature against the built-in public
 * key before parsing any line, and turns each DISZIPLIN line into a DisciplineProfile. Parse
 * splits the file at the last SIGNATUR= line, so the signed bytes are exactly the text before it.
 * WriteVerified rebuilds that same text and reads it back through Read before it replaces the
 * target. Map keys the profiles by Federation|WeaponType|Code and lets an entry without scoring
 * inherit the scoring of the profile already known under that key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>A signed master catalogue (.sdx) as read or imported.</summary>
    internal sealed class W2103SignedCatalog
    {
        /// <summary>
        /// Taken from the STAND= line; it stays empty until such a line is read.
        /// </summary>
        internal string Stand = "";
        /// <summary>The exact text the signature covers: every line before SIGNATUR=.</summary>
        internal string SignedText = "";
        /// <summary>
        /// The Base64 text after SIGNATUR=, trimmed of its line break.
        /// </summary>
        internal string Signature = "";
        internal readonly List<DisciplineProfile> Disciplines = new List<DisciplineProfile>();
    }

    /// <summary>
    /// .sdx: UTF-8 lines FORMAT=, STAND=, SIGNATUR_ALGORITHMUS=RSA-SHA256, DISZIPLIN=Verband|Waffenart|Code|Name|Entfernung[|Serien|Schuss|Max],
    /// closed by SIGNATUR=(Base64) over all lines before it, made with the publisher's key. W only verifies and
    /// passes a verified catalogue on unchanged; it signs nothing.
    /// </summary>
    internal static class W2103CatalogExchange
    {
        /// <summary>
        /// Must appear verbatim as the first non-empty line of the signed text.
        /// </summary>
        internal const string Format = "M-W-KATALOG-1";
        private const string SignatureLine = "SIGNATUR=";

        internal static W2103SignedCatalog Read(string path) { return Parse(File.ReadAllText(path, new UTF8Encoding(false))); }

        private static W2103SignedCatalog Parse(string text)
        {
            // The signature line must follow a line break, so a file whose very first line is
            // SIGNATUR= counts as unsigned; when there are several, the last one wins.
            int at = text.LastIndexOf("\n" + SignatureLine, StringComparison.Ordinal);
            if (at < 0) throw new InvalidDataException("Der Katalog ist nicht signiert.");
            // SignedText keeps everything up to and including that line break. Example:
            // "FORMAT=…\nSTAND=A\nSIGNATUR=xyz\n" gives SignedText "FORMAT=…\nSTAND=A\n" and
            // Signature "xyz".
            var catalog = new W2103SignedCatalog { SignedText = text.Substring(0, at + 1), Signature = text.Substring(at + 1 + SignatureLine.Length).Trim() };
            // Verification runs on the raw signed bytes before any parsing, so CR characters and
            // blank lines are covered by the signature even though the parse below drops them.
            if (!Verify(Encoding.UTF8.GetBytes(catalog.SignedText), catalog.Signature)) throw new InvalidDataException("Die Signatur des Katalogs ist ungültig. Der Katalog wurde nicht übernommen.");
            string[] lines = catalog.SignedText.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0] != "FORMAT=" + Format) throw new InvalidDataException("Unbekanntes Katalogformat.");
            foreach (string line in lines.Skip(1))
            {
                // A discipline takes the Stand seen so far, so only DISZIPLIN lines that come
                // after STAND= carry it.
                if (line.StartsWith("STAND=", StringComparison.Ordinal)) catalog.Stand = line.Substring(6).Trim();
                if (!line.StartsWith("DISZIPLIN=", StringComparison.Ordinal)) continue;
                string[] f = line.Substring(10).Split('|').Select(x => x.Trim()).ToArray();
                // Only 5 or 8 fields are accepted, and the first four must be non-empty; the
                // distance may be blank.
                if (f.Length != 5 && f.Length != 8 || f.Take(4).Any(x => x.Length == 0)) throw new InvalidDataException("Ungültige Katalogzeile: " + line);
                var profile = new DisciplineProfile { Federation = f[0], WeaponType = f[1], Code = f[2], Name = f[3], Distance = f[4], CatalogStand = catalog.Stand, DetailLevel = DisciplineDetailLevel.Unstructured };
                if (f.Length == 8)
                {
                    // The three numbers are read with the invariant culture, so a decimal maximum
                    // must use a point; a value that is not a number throws a FormatException from
                    // the parser.
                    profile.SeriesCount = int.Parse(f[5], CultureInfo.InvariantCulture);
                    profile.ShotsPerSeries = int.Parse(f[6], CultureInfo.InvariantCulture);
                    profile.MaxPerShot = decimal.Parse(f[7], CultureInfo.InvariantCulture);
                    profile.DetailLevel = DisciplineDetailLevel.NumericScoring;
                }
                catalog.Disciplines.Add(profile);
            }
            return catalog;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, including a signature that is not
        /// valid Base64.
        /// </summary>
        private static bool Verify(byte[] data, string signature)
        {
            try
            {
                // The key exists only for this call; PersistKeyInCsp = false keeps it out of any
                // key container.
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(W6320ProLicense.PublicModulus), Exponent = Convert.FromBase64String(W6320ProLicense.PublicExponent) });
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));
                }
            }
            catch { return false; }
        }

        /// <summary>Writes the catalogue exactly as signed, reads it back and verifies it before it replaces path.</summary>
        internal static void WriteVerified(string path, W2103SignedCatalog catalog)
        {
            // SignedText already ends with a line break, so appending the signature line
            // reproduces the file exactly as it was read.
            string text = catalog.SignedText + SignatureLine + catalog.Signature + "\n";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The check step runs the full Read on the temporary file, so the target is replaced
            // only if the signature still verifies and the signed text matches; otherwise Atomic
            // leaves the target untouched.
            W2510FormatsCore.Atomic(path, temp => File.WriteAllText(temp, text, new UTF8Encoding(false)), temp => { if (Read(temp).SignedText != catalog.SignedText) throw new IOException(path); });
        }

        /// <summary>Discipline profiles of the catalogue by discipline key.</summary>
        internal static Dictionary<string, DisciplineProfile> Map(W2103SignedCatalog catalog, Dictionary<string, DisciplineProfile> disciplines)
        {
            // Keys compare case-insensitively, and a later entry with the same key replaces an
            // earlier one.
            var result = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
            var serializer = new XmlSerializer(typeof(DisciplineProfile));
            foreach (DisciplineProfile entry in catalog.Disciplines)
            {
                string key = entry.Federation + "|" + entry.WeaponType + "|" + entry.Code;
                DisciplineProfile existing, profile = entry;
                // An entry without scoring keeps the scoring of the profile already known under its key.
                if (!entry.HasNumericScoring && disciplines.TryGetValue(key, out existing))
                    using (var writer = new StringWriter(CultureInfo.InvariantCulture))
                    {
                        // The XML round trip makes a separate copy, so changing Name, Distance and
                        // CatalogStand below leaves the profile in disciplines untouched.
                        serializer.Serialize(writer, existing);
                        using (var reader = new StringReader(writer.ToString())) profile = (DisciplineProfile)serializer.Deserialize(reader);
                        profile.Name = entry.Name; profile.Distance = entry.Distance; profile.CatalogStand = entry.CatalogStand;
                    }
                result[key] = profile;
            }
            return result;
        }
    }
}
