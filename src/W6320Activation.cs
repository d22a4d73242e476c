/*
 * Holds the activation logic of the demo edition and the helpers around it. W6320Activation keeps
 * the current and the inherited licence state behind one lock. Its v5/v6 verification always
 * refuses, so only the demo profile ever becomes current. W2000ActivationRequestStore keeps the
 * customer profile and one pending request, stored as key=value text inside an XML file; each save
 * goes to a temp file that is then swapped in. The remaining code builds guide texts from the
 * licence state, creates and removes the marked K2 demo data, prepares logos, switches a W1 to the
 * W2 role after a verified backup, and checks the update server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The phase only moves forward; code compares the values with &gt;.
    /// </summary>
    internal enum W6320NetworkInitializationPhase
    {
        None,
        Prepared,
        Completed
    }

    /// <summary>
    /// The universal (v5/v6) activation. This demo edition holds no licence key, so no licence
    /// file verifies and the state stays the inactive demo profile.
    /// </summary>
    internal static class W6320Activation
    {
        /// <summary>
        /// Guards current and inherited, and every property reads under it so the two are seen
        /// together. C# locks are re-entrant, so SignedLogoFileOr can call HasSignedLogo while it
        /// holds the lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Starts as the inactive demo profile, and Refresh only ever resets it to that same
        /// profile.
        /// </summary>
        private static W6320ActivationState current = W6320ActivationState.Inactive();
        // A W2 inherits the verified licence of its W1 for the current connection only.
        private static W6320ActivationState inherited;

        internal static W6320ActivationState Current { get { lock (Gate) return current; } }
        internal static bool IsActivated { get { lock (Gate) return current.IsValid; } }
        internal static bool IsFullVersion
        {
            // True if either this installation's own valid state or the inherited state is a full
            // version. A W2 demo with a valid inherited full licence reports true here while
            // IsActivated stays false.
            get { lock (Gate) return (current.IsValid && current.FullVersion) || (inherited != null && inherited.IsValid && inherited.FullVersion); }
        }
        internal static int AdditionalWorkstations { get { lock (Gate) return current.IsValid ? current.AdditionalWorkstations : 0; } }
        internal static string LicenseFamilyId { get { lock (Gate) return current.IsValid ? current.LicenseId : ""; } }
        /// <summary>
        /// An inherited licence wins whenever one is set. Only without one does the installation's
        /// own valid licence count; otherwise the result is the empty string.
        /// </summary>
        internal static string EffectiveLicenseId { get { lock (Gate) return inherited != null ? inherited.LicenseId : (current.IsValid ? current.LicenseId : ""); } }
        internal static int EffectiveAdditionalWorkstations { get { lock (Gate) return inherited != null ? inherited.AdditionalWorkstations : (current.IsValid ? current.AdditionalWorkstations : 0); } }
        /// <summary>
        /// Non-empty only for a valid full version; every other state gives the empty string.
        /// </summary>
        internal static string SignedSourceTextForNetwork { get { lock (Gate) return current.IsValid && current.FullVersion ? current.SourceText : ""; } }
        internal static W2000LicensedIdentity VerifiedPersonalIdentity { get { lock (Gate) return current.IsValid ? current.PersonalIdentity : null; } }
        internal static bool HasLicenseFixedLogos
        {
            // Takes the lock only through VerifiedPersonalIdentity. A null identity counts as no
            // fixed logos.
            get { W2000LicensedIdentity identity = VerifiedPersonalIdentity; return identity != null && identity.LogosFixed; }
        }
        internal static bool HasSignedLogo { get { lock (Gate) return current.IsValid && current.LogoPng != null && current.LogoPng.Length > 0; } }

        /// <summary>
        /// No activation store exists in this edition, so a reread gives the demo profile.
        /// </summary>
        internal static void Refresh()
        {
            lock (Gate) current = W6320ActivationState.Inactive();
        }

        internal static string SignedLogoFileOr(bool left, string fallback)
        {
            // Returns the stored path only when a non-empty signed logo exists and the path is not
            // blank. Otherwise the caller's fallback comes back.
            lock (Gate) return HasSignedLogo && !string.IsNullOrWhiteSpace(current.StoredLogoPath) ? current.StoredLogoPath : fallback;
        }

        /// <summary>
        /// The signed logo as a new image, or null without one.
        /// </summary>
        internal static Image CreateInMemoryLogoImage(bool left)
        {
            W2000LicensedIdentity identity = VerifiedPersonalIdentity;
            // The per-side Base64 from the verified identity is tried first. An empty string falls
            // through to the state's shared LogoPng.
            string base64 = identity == null ? "" : (left ? identity.LogoLeftPngBase64 : identity.LogoRightPngBase64);
            // Convert.FromBase64String throws FormatException on malformed Base64, and nothing
            // here catches it.
            byte[] png = !string.IsNullOrEmpty(base64) ? Convert.FromBase64String(base64) : (HasSignedLogo ? Current.LogoPng : null);
            if (png == null || png.Length == 0) return null;
            // A GDI+ image loaded from a stream needs that stream to stay open. The loaded image
            // is therefore copied into a new Bitmap before both are disposed, and the caller owns
            // the returned Bitmap.
            using (MemoryStream stream = new MemoryStream(png, false))
            using (Image loaded = Image.FromStream(stream))
                return new Bitmap(loaded);
        }

        private static bool Verify(string text, out W6320ActivationState state, out string reason)
        {
            state = null;
            // The ordinal prefix ends in a bare LF, so a file whose first line ends in CRLF counts
            // as an unknown format. Null text is treated as empty and ends in the same branch.
            if ((text ?? "").StartsWith("FORMAT=BS-LIZENZ-6\n", StringComparison.Ordinal)) return W2100LicenseV6.TryParseAndVerify(text, out state, out reason);
            if ((text ?? "").StartsWith("FORMAT=BS-LIZENZ-5\n", StringComparison.Ordinal)) return W2000LicenseV5.TryParseAndVerify(text, out state, out reason);
            reason = "Die Freischaltdatei hat ein unbekanntes Format.";
            return false;
        }

        /// <summary>
        /// v5/v6 files must verify; any other file goes to the personalized licence import, which
        /// this edition's placeholder licence family refuses.
        /// </summary>
        internal static W6320ActivationImportResult ImportFile(string path, string expectedSha256 = null)
        {
            W6320ActivationImportResult result = new W6320ActivationImportResult();
            // While a switch to W2 is pending, no licence file is read at all.
            if (W1101RoleSetup.RoleChangePending) { result.Message = W1101RoleSetupWords.PendingMessage; return result; }
            string text;
            try
            {
                // Files over 1 MiB (1,048,576 bytes) are refused before reading. This message,
                // like missing-file and access errors, lands in result.Message through the catch
                // below.
                if (new FileInfo(path).Length > 1048576) throw new InvalidDataException("WLIZ: Datei zu groß.");
                // The decoder throws on invalid UTF-8 instead of substituting characters, so a
                // damaged file fails here.
                text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
            }
            catch (Exception ex) { result.Message = ex.Message; return result; }
            // Anything that does not start with a v5 or v6 format line goes to
            // W6320ProLicense.ImportFile, which gets the path rather than the text. Its flags are
            // copied over, and Recognized stays false.
            if (!text.StartsWith("FORMAT=BS-LIZENZ-6\n", StringComparison.Ordinal) && !text.StartsWith("FORMAT=BS-LIZENZ-5\n", StringComparison.Ordinal))
            {
                W6320LicenseImportResult personalized = W6320ProLicense.ImportFile(path);
                result.Success = personalized.Success;
                result.AlreadyActive = personalized.AlreadyActive;
                result.DowngradeRejected = personalized.DowngradeRejected;
                result.Message = personalized.Message;
                return result;
            }
            // Recognized marks a v5/v6 file even when the verification below fails.
            result.Recognized = true;
            W6320ActivationState parsed;
            string reason;
            if (!Verify(text, out parsed, out reason)) { result.Message = reason; return result; }
            // A verified licence still has to name this edition's licence family.
            result.Message = "Die Lizenzkennung der W-Freischaltdatei ist ungültig.";
            return result;
        }

        internal static bool ApplyInheritedFromW1(string wlz, string w1InstallationId, out string reason)
        {
            W6320ActivationState parsed;
            // A state is stored only if the text verifies and names exactly this W1 installation
            // id, compared ordinally and case-sensitively. On either failure, inherited keeps its
            // previous value.
            if (!Verify(wlz, out parsed, out reason)) return false;
            if (!string.Equals(parsed.TargetW1InstallationId, w1InstallationId, StringComparison.Ordinal))
            {
                reason = "Die WLIZ gehört zu einer anderen W1.";
                return false;
            }
            lock (Gate) inherited = parsed;
            return true;
        }

        internal static void ClearInheritedAuthorization()
        {
            // With no inherited licence, IsFullVersion and the Effective values fall back to the
            // installation's own state.
            lock (Gate) inherited = null;
        }
    }

    internal static class W2000LicenseV5
    {
        internal static bool TryParseAndVerify(string text, out W6320ActivationState state, out string reason)
        {
            // Refuses every text without parsing it: state stays null and the reason says that
            // this demo accepts no licence file. The v6 parser delegates here too, so Verify never
            // succeeds.
            state = null;
            reason = "Die Signatur der Freischaltdatei kann nicht bestätigt werden. Diese 45-Tage-Demo nimmt keine Lizenzdatei an.";
            return false;
        }
    }

    internal static class W2100LicenseV6
    {
        internal static bool TryParseAndVerify(string text, out W6320ActivationState state, out string reason)
        {
            return W2000LicenseV5.TryParseAndVerify(text, out state, out reason);
        }

        /// <summary>
        /// Checks a logo (PNG, at most 256 KiB, 10,000 pixels a side, 25 million pixels) and
        /// returns it as Base64.
        /// </summary>
        internal static string EncodeLogo(byte[] png)
        {
            // Eight-byte signature that must open the file; it is compared with the first eight
            // bytes through Take and SequenceEqual.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Rejects null data, data shorter than the signature and anything over 262,144 bytes
            // (256 KiB), all before any image decoding.
            if (png == null || png.Length < signature.Length || png.Length > 262144 || !png.Take(signature.Length).SequenceEqual(signature))
                throw new InvalidDataException("Logo: keine gültige PNG-Datei bis 256 KiB.");
            // With validateImageData true, GDI+ decodes the data. A file with a correct signature
            // but broken content therefore throws here.
            using (MemoryStream stream = new MemoryStream(png, false))
            using (Image image = Image.FromStream(stream, false, true))
            {
                // Width times height is computed as a long. For example, 5000 x 5000 = 25,000,000
                // passes, while 6000 x 5000 = 30,000,000 fails although both sides are under
                // 10,000.
                if (image.Width < 1 || image.Height < 1 || image.Width > 10000 || image.Height > 10000 || (long)image.Width * image.Height > 25000000L)
                    throw new InvalidDataException("Logo: Bildgröße unzulässig.");
            }
            // The original bytes are encoded unchanged; the decoded image served only the checks.
            return Convert.ToBase64String(png);
        }
    }

    internal sealed class W2000LicensedIdentity
    {
        internal string LicenseId = "";
        internal string FullName = "";
        internal string Street = "";
        internal string PostalCode = "";
        internal string City = "";
        internal string OrganizationName = "";
        internal string LogoLeftPngBase64 = "";
        internal string LogoRightPngBase64 = "";
        internal bool IsV6;
        internal bool NameEditable;
        /// <summary>
        /// When false, Apply overwrites the profile's organization name with OrganizationName.
        /// </summary>
        internal bool OrganizationEditable;
        /// <summary>
        /// When true, Apply copies both logo strings from here into the profile, replacing the
        /// user's choice even when the strings are empty.
        /// </summary>
        internal bool LogosFixed;
    }

    public sealed class W2000ActivationProfile
    {
        public string FirstName = "";
        public string LastName = "";
        public string Street = "";
        public string PostalCode = "";
        public string City = "";
        public string Email = "";
        public string Phone = "";
        public string OrganizationName = "";
        public string OrganizationPostalCode = "";
        public string OrganizationCity = "";
        public string OrganizationEmail = "";
        public string CustomerReference = "";
        public string OrderReference = "";
        public string LogoLeftPngBase64 = "";
        public string LogoRightPngBase64 = "";
        public bool LogoSelectionInitialized;
    }

    internal sealed class W2000PendingActivationRequest
    {
        internal string RequestId = "";
        internal string RequestText = "";
        internal bool Sent;
        internal int AdditionalClients;
        /// <summary>
        /// Empty until ConfirmActivated records a licence id. Once it is set,
        /// VerifyResponseAgainstPending refuses the request.
        /// </summary>
        internal string ActivatedLicenseId = "";
    }

    /// <summary>
    /// Keeps the customer profile and the one current activation request (.lzmreq) in
    /// freischaltung-w2000.dat beside the W data.
    /// </summary>
    internal sealed class W2000ActivationRequestStore
    {
        private readonly string file;

        internal W2000ActivationRequestStore(string root)
        {
            // Only the path is kept. Every operation reloads the file, so no state is cached
            // between calls.
            file = Path.Combine(root, "freischaltung-w2000.dat");
        }

        private W2000ActivationStorage Load()
        {
            // A missing file reads as empty storage, so the first use needs no setup.
            if (!File.Exists(file)) return new W2000ActivationStorage();
            // A deserialized null is replaced by new storage. Malformed XML makes XmlSerializer
            // throw InvalidOperationException to the caller.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                return (W2000ActivationStorage)new XmlSerializer(typeof(W2000ActivationStorage)).Deserialize(stream) ?? new W2000ActivationStorage();
        }

        private void Save(W2000ActivationStorage storage)
        {
            // The revision is raised on the caller's object before writing, so that object matches
            // what lands on disk.
            storage.Revision++;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A unique temp name beside the target means concurrent saves never share a temp file,
            // and File.Replace works within one volume.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block deletes the temp file only if it still exists, which happens when
            // writing or swapping failed.
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    new XmlSerializer(typeof(W2000ActivationStorage)).Serialize(stream, storage);
                // File.Replace swaps the complete temp file in for an existing file, and the first
                // save moves it instead. Either way, readers never see a half-written file.
                if (File.Exists(file)) File.Replace(temp, file, null, true); else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Fields the licence fixes are taken from the verified identity.
        /// </summary>
        private static W2000ActivationProfile Apply(W2000ActivationProfile profile, W2000LicensedIdentity identity)
        {
            // Mutates and returns the same profile instance. A null profile becomes a new empty
            // one, and without an identity nothing is overridden.
            profile = profile ?? new W2000ActivationProfile();
            if (identity == null) return profile;
            if (!identity.OrganizationEditable) profile.OrganizationName = identity.OrganizationName;
            if (identity.LogosFixed) { profile.LogoLeftPngBase64 = identity.LogoLeftPngBase64; profile.LogoRightPngBase64 = identity.LogoRightPngBase64; }
            return profile;
        }

        internal W2000ActivationProfile LoadProfile(W2000LicensedIdentity identity)
        {
            // Fixed fields are reapplied on every load, so stored values for licence-fixed fields
            // never reach the caller.
            return Apply(Load().Profile, identity);
        }

        internal void SaveProfile(W2000ActivationProfile profile, W2000LicensedIdentity identity)
        {
            W2000ActivationStorage storage = Load();
            // Fixed fields are reapplied before saving, so any change made to them through the
            // profile is discarded.
            storage.Profile = Apply(profile, identity);
            Save(storage);
        }

        private static string Field(string value)
        {
            // Line breaks become spaces and the ends are trimmed, so every value stays on its own
            // key line. A street typed as Main, then a line break, then PLZ=1 is stored as "Main
            // PLZ=1" and adds no PLZ key.
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string Value(string text, string key)
        {
            // Returns the rest of the first line that starts with the key plus '='. The '=' keeps
            // VEREIN from matching VEREIN_PLZ, and a missing key gives the empty string. Lines are
            // split on LF, matching how PrepareRequest joins them.
            string line = (text ?? "").Split('\n').FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            return line == null ? "" : line.Substring(key.Length + 1);
        }

        internal W2000PendingActivationRequest PrepareRequest(W2000ActivationProfile profile, string installationId, string version, string buildId,
            int additionalClients, string proof, bool confirmed, W2000LicensedIdentity identity, bool deviceTransfer)
        {
            // The caller must pass confirmed as true; otherwise nothing is stored.
            if (!confirmed) throw new InvalidOperationException("Die Anfrage wurde nicht bestätigt.");
            profile = Apply(profile, identity);
            // Checked after the fixed fields are applied: a request needs an organization name, or
            // else both a first and a last name.
            if (string.IsNullOrWhiteSpace(profile.OrganizationName) && (string.IsNullOrWhiteSpace(profile.FirstName) || string.IsNullOrWhiteSpace(profile.LastName)))
                throw new InvalidOperationException(W2000ActivationUi.L("Bitte Verein ODER Vor- und Nachname eintragen.", "Укажите клуб ИЛИ имя и фамилию.", "Enter a club OR first and last name.", "Vul club OF voor- en achternaam in.", "Indiquez un club OU prénom et nom.", "Indique club O nombre y apellidos.", "Indique clube OU nome e apelido.", "Συμπληρώστε σύλλογο Ή όνομα και επώνυμο."));
            // Zero to ten additional workstations are allowed. For example, 11 throws before
            // anything is written.
            if (additionalClients < 0 || additionalClients > 10) throw new ArgumentOutOfRangeException("additionalClients");
            // The id is W- plus the UTC time as yyyyMMdd-HHmmss plus the first eight GUID hex
            // digits in upper case, so two requests made in the same second still differ.
            string requestId = "W-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // LoadPending reads INSTALLATION_ID, ZUSAETZLICHE_ARBEITSPLAETZE and ANFRAGE_ID back
            // from this text, so those keys must stay as they are written.
            var lines = new List<string>
            {
                "FORMAT=W-FREISCHALTANFRAGE-1", "ANFRAGE_ID=" + requestId, "INSTALLATION_ID=" + Field(installationId),
                "VERSION=" + Field(version), "BUILD=" + Field(buildId), "ZUSAETZLICHE_ARBEITSPLAETZE=" + additionalClients,
                "GERAETEWECHSEL=" + (deviceTransfer ? "1" : "0"), "LIZENZ_ID=" + (identity == null ? "" : Field(identity.LicenseId)),
                "VORNAME=" + Field(profile.FirstName), "NACHNAME=" + Field(profile.LastName), "STRASSE=" + Field(profile.Street),
                "PLZ=" + Field(profile.PostalCode), "ORT=" + Field(profile.City), "EMAIL=" + Field(profile.Email), "TELEFON=" + Field(profile.Phone),
                "VEREIN=" + Field(profile.OrganizationName), "VEREIN_PLZ=" + Field(profile.OrganizationPostalCode), "VEREIN_ORT=" + Field(profile.OrganizationCity),
                "VEREIN_EMAIL=" + Field(profile.OrganizationEmail), "KUNDENNUMMER=" + Field(profile.CustomerReference), "AUFTRAGSNUMMER=" + Field(profile.OrderReference),
                "LOGO_LINKS_PNG=" + Field(profile.LogoLeftPngBase64), "LOGO_RECHTS_PNG=" + Field(profile.LogoRightPngBase64),
                "DEAKTIVIERUNGSNACHWEIS=" + Field(proof), "ERSTELLT_UTC=" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
            };
            // A new request replaces the previous one and resets the sent and activated markers,
            // so at most one request is stored.
            W2000ActivationStorage storage = Load();
            storage.Profile = profile;
            // The lines are joined by LF with a trailing LF and encoded as UTF-8 without BOM.
            // ExportPending writes exactly these bytes.
            storage.RequestBytes = new UTF8Encoding(false).GetBytes(string.Join("\n", lines) + "\n");
            storage.CreatedUtc = DateTime.UtcNow;
            storage.Sent = false;
            storage.SentUtc = DateTime.MinValue;
            storage.ActivatedUtc = DateTime.MinValue;
            storage.ActivatedLicenseId = "";
            Save(storage);
            // The result is read back from the saved file, so the caller gets what was stored,
            // parsed the same way as every later load.
            return LoadPending(installationId, identity);
        }

        /// <summary>
        /// The stored request of this installation, or null when there is none.
        /// </summary>
        internal W2000PendingActivationRequest LoadPending(string installationId, W2000LicensedIdentity identity)
        {
            W2000ActivationStorage storage = Load();
            if (storage.RequestBytes == null || storage.RequestBytes.Length == 0) return null;
            // Throws on invalid UTF-8 rather than returning a damaged request text.
            string text = new UTF8Encoding(false, true).GetString(storage.RequestBytes);
            // A request made under another installation id is ignored, and a null id compares as
            // the empty string.
            if (!string.Equals(Value(text, "INSTALLATION_ID"), installationId ?? "", StringComparison.Ordinal)) return null;
            int clients;
            // A missing or non-numeric seat count leaves clients at 0.
            int.TryParse(Value(text, "ZUSAETZLICHE_ARBEITSPLAETZE"), out clients);
            return new W2000PendingActivationRequest { RequestId = Value(text, "ANFRAGE_ID"), RequestText = text, Sent = storage.Sent, AdditionalClients = clients, ActivatedLicenseId = storage.ActivatedLicenseId ?? "" };
        }

        private W2000ActivationStorage RequirePending(string requestId, string installationId, W2000LicensedIdentity identity)
        {
            // Confirms that the stored request belongs to this installation and has exactly this
            // requestId. The storage is then loaded again for the caller to change and save.
            W2000PendingActivationRequest pending = LoadPending(installationId, identity);
            if (pending == null || !string.Equals(pending.RequestId, requestId, StringComparison.Ordinal))
                throw new InvalidOperationException("Die gespeicherte Anfrage wurde nicht gefunden.");
            return Load();
        }

        internal void ExportPending(string path, string requestId, string installationId, W2000LicensedIdentity identity)
        {
            // Writes the stored bytes unchanged, and File.WriteAllBytes overwrites an existing
            // target.
            File.WriteAllBytes(path, RequirePending(requestId, installationId, identity).RequestBytes);
        }

        internal void ConfirmSent(string requestId, string installationId, W2000LicensedIdentity identity)
        {
            W2000ActivationStorage storage = RequirePending(requestId, installationId, identity);
            storage.Sent = true;
            storage.SentUtc = DateTime.UtcNow;
            Save(storage);
        }

        internal void ConfirmActivated(string requestId, string installationId, W2000LicensedIdentity identity)
        {
            W2000ActivationStorage storage = RequirePending(requestId, installationId, identity);
            storage.ActivatedUtc = DateTime.UtcNow;
            // Without an identity the licence id stays empty, and VerifyResponseAgainstPending
            // still treats such a request as open.
            storage.ActivatedLicenseId = identity == null ? "" : identity.LicenseId;
            Save(storage);
        }

        /// <summary>
        /// A licence answers the stored request only with the seat count asked for.
        /// </summary>
        internal void VerifyResponseAgainstPending(W2000LicensedIdentity identity, int additionalWorkstations)
        {
            // The request is looked up under W6320ProLicense.InstallationId rather than under a
            // passed-in id.
            W2000PendingActivationRequest pending = LoadPending(W6320ProLicense.InstallationId, identity);
            // For example, a request for 2 extra workstations answered by a licence for 3 throws.
            // Any answer after ConfirmActivated also throws.
            if (pending == null || !string.IsNullOrEmpty(pending.ActivatedLicenseId) || pending.AdditionalClients != additionalWorkstations)
                throw new InvalidDataException("Die Lizenz passt zu keiner offenen Anfrage dieser Installation.");
        }
    }

    internal static class W1101LicenseMove
    {
        /// <summary>
        /// A licence move needs a full version, which this demo edition never has, so the
        /// installation is never deactivated.
        /// </summary>
        internal static bool IsDeactivated { get { return false; } }

        /// <summary>
        /// Nothing to load: this edition keeps no licence move state.
        /// </summary>
        internal static void Initialize(string root, string id)
        {
        }

        internal static string CreateFreshInstallationId(string root)
        {
            // A new GUID in N form: 32 lower-case hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The old id file holds one id in 32-digit hex form.
        /// </summary>
        internal static string ReadLegacyUniversalInstallationId(string path)
        {
            // Files over 1,024 bytes are refused before reading.
            if (new FileInfo(path).Length > 1024) throw new InvalidDataException("Die alte W1-Installationskennung ist ungültig.");
            string text = File.ReadAllText(path, new UTF8Encoding(false, true)).Trim();
            Guid parsed;
            // Only the exact N form parses, so a hyphenated GUID fails. The result is formatted
            // again, so upper-case input comes back in lower case.
            if (!Guid.TryParseExact(text, "N", out parsed)) throw new InvalidDataException("Die alte W1-Installationskennung ist ungültig.");
            return parsed.ToString("N");
        }
    }

    internal static class W1101RoleSetup
    {
        /// <summary>
        /// Set once this W1 has been set up as W2 for its next start.
        /// </summary>
        internal static bool RoleChangePending { get; set; }
    }

    internal enum W1130GuideState
    {
        Checking,
        Demo,
        Full,
        MasterFull,
        ClientDemo,
        ClientWaiting,
        Deactivated,
        ServerDeactivated,
        LicenseProblem,
        CannotCheck
    }

    internal static class W1130ActivationGuide
    {
        internal static W1130GuideState ReadState()
        {
            bool client = W1703EditionConfig.RequiresClientRole;
            // ClientLicenseRevoked counts only when this edition needs the client role, and the
            // sixth argument is always false here.
            return W1130GuidePolicy.Resolve(W6320ProLicense.IsInitialized, client, W1101LicenseMove.IsDeactivated,
                client && W6100MultiUser.ClientLicenseRevoked, W6320ProLicense.HasIntegrityFailure, false,
                W6320Activation.IsFullVersion, W6100MultiUser.ClientConnectionHealthy);
        }

        internal static string Description(W1130GuideState state)
        {
            switch (state)
            {
                case W1130GuideState.Full:
                case W1130GuideState.MasterFull: return W1101LicenseWords.Full;
                // CannotCheck reuses the LicenseProblem wording.
                case W1130GuideState.CannotCheck: return W1130GuideWords.T("LicenseProblem");
                // Every other state is looked up by its enum name, so renaming a member changes
                // its text key.
                default: return W1130GuideWords.T(state.ToString());
            }
        }

        internal static string LicenseCenterStatusText()
        {
            return Description(ReadState());
        }

        /// <summary>
        /// Shows the guide text for the current state. True means the licence centre should open.
        /// </summary>
        internal static bool Show(IWin32Window owner)
        {
            W1130GuideState state = ReadState();
            bool client = W1703EditionConfig.RequiresClientRole;
            bool canOpen = W1130GuidePolicy.CanOpenLicense(state, client);
            // The help part is ClientHelp for a client, otherwise MoveHelp when deactivated,
            // otherwise ImageMissing.
            string text = Description(state) + "\r\n\r\n" + W1130GuideWords.T(client ? "ClientHelp" : state == W1130GuideState.Deactivated ? "MoveHelp" : "ImageMissing");
            // Only the Demo state uses the Open caption. The result is true only when the box
            // offered OK and Cancel and OK was pressed; OK on a plain OK box returns false.
            return MessageBox.Show(owner, text, W1130GuideWords.T(state == W1130GuideState.Demo ? "Open" : "Help"),
                canOpen ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK && canOpen;
        }
    }

    /// <summary>
    /// The demo licence state the main window shows; filled from W1703LicenseManager.Evaluate.
    /// </summary>
    internal sealed class DemoLicenseState
    {
        public DateTime FirstStartUtc;
        public DateTime LastRunUtc;
        public DateTime ExpiresUtc;
        public bool ClockRollbackDetected;
        public bool IsExpired;
        public int DaysRemaining;
    }

    internal sealed class W1713DemoDataResult
    {
        internal int Clubs;
        internal int Members;
        internal int Competitions;
        internal int Starts;
    }

    /// <summary>
    /// The K2 demo: four clearly marked fantasy clubs with six fantasy shooters each in one shared
    /// K2 club comparison. Every record carries the group id, so it can be removed apart from real
    /// data.
    /// </summary>
    internal static class W1713DemoData
    {
        internal const string GroupId = "W-DEMO-K2-4X6-V1";
        private static readonly string[] ClubNames = { "DEMO SV Adlerhorst", "DEMO SG Birkenhain", "DEMO SSV Kranichsee", "DEMO SC Falkenau" };
        private static readonly string[] FirstNames = { "Anna", "Ben", "Clara", "David", "Emma", "Felix", "Greta", "Hannes", "Ida", "Jonas", "Katrin", "Lukas", "Mia", "Niklas", "Olga", "Paul", "Rita", "Simon", "Tina", "Uwe", "Vera", "Willi", "Xenia", "Yannik" };
        private static readonly string[] LastNames = { "Amsel", "Buchfink", "Dachs", "Eibe", "Fuchs", "Ginster", "Habicht", "Iltis", "Kiebitz", "Lerche", "Marder", "Nachtigall" };

        private static bool IsGroup(string id) { return string.Equals(id, GroupId, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Clubs are matched by trimmed name, ignoring case, because the club lists hold names
        /// without a group id.
        /// </summary>
        private static bool IsDemoClub(string name) { return ClubNames.Contains((name ?? "").Trim(), StringComparer.OrdinalIgnoreCase); }

        internal static bool Exists(AppData data)
        {
            // Missing lists count as empty. Demo clubs alone do not count; only a competition,
            // member or start that carries the group id does.
            return data != null && ((data.Competitions ?? new List<CompetitionRecord>()).Any(x => x != null && IsGroup(x.DemoGroupId))
                || (data.Members ?? new List<MemberRecord>()).Any(x => x != null && IsGroup(x.DemoGroupId))
                || (data.StartRegistrations ?? new List<StartRegistration>()).Any(x => x != null && IsGroup(x.DemoGroupId)));
        }

        /// <summary>
        /// Earlier demo data had one K2 competition per club; now all clubs share one.
        /// </summary>
        internal static bool NeedsSharedCompetitionMigration(AppData data)
        {
            // True for zero or several demo competitions. Four per-club competitions give 4 != 1,
            // and demo members without any competition give 0 != 1.
            return Exists(data) && data.Competitions.Count(x => x != null && IsGroup(x.DemoGroupId)) != 1;
        }

        internal static W1713DemoDataResult Remove(AppData data)
        {
            var result = new W1713DemoDataResult();
            // Demo member ids are collected before the members are removed, so memberships that
            // point at a demo member also go even without their own group id. All lists of data
            // must be non-null here.
            var memberIds = new HashSet<string>(data.Members.Where(x => x != null && IsGroup(x.DemoGroupId)).Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            result.Members = data.Members.RemoveAll(x => x != null && IsGroup(x.DemoGroupId));
            data.Memberships.RemoveAll(x => x != null && (IsGroup(x.DemoGroupId) || memberIds.Contains(x.MemberId ?? "")));
            result.Competitions = data.Competitions.RemoveAll(x => x != null && IsGroup(x.DemoGroupId));
            result.Starts = data.StartRegistrations.RemoveAll(x => x != null && IsGroup(x.DemoGroupId));
            // Clubs, organizations and directory entries are matched only by the four demo names,
            // so every entry that bears one of those names is removed.
            result.Clubs = data.Clubs.RemoveAll(IsDemoClub);
            data.Organizations.RemoveAll(x => x != null && IsDemoClub(x.Name));
            data.ClubDirectory.RemoveAll(x => x != null && IsDemoClub(x.Name));
            data.DemoGroups.RemoveAll(x => x != null && IsGroup(x.Id));
            return result;
        }

        internal static W1713DemoDataResult CreateOrReplace(AppData data)
        {
            // Removing first makes the call repeatable: a second run replaces the demo set instead
            // of adding another.
            Remove(data);
            var result = new W1713DemoDataResult();
            // The fixed seed gives the same series values on every run.
            var random = new Random(1703);
            var competition = new CompetitionRecord
            {
                Name = "DEMO K2-Vereinsvergleich", EventType = "Vereinsvergleich", VenueMode = "Vereinsheim", Location = "DEMO-Schießstand",
                HostClub = ClubNames[0], GuestClubs = ClubNames.Skip(1).ToList(), Director = "DEMO-Wettkampfleitung", Federation = "DSU",
                WeaponType = "Kurzwaffe", DisciplineCode = "K2", DisciplineName = "Zeitserien-Mehrdistanz", Distance = "10 m / 15 m",
                SeriesCount = 4, ShotsPerSeries = 5, MaxPerShot = 10, IsDemo = true, DemoGroupId = GroupId
            };
            // 4 clubs times 6 shooters gives 24 members, starts and participants, exactly the
            // length of FirstNames.
            for (int c = 0; c < ClubNames.Length; c++)
            {
                data.Clubs.Add(ClubNames[c]);
                result.Clubs++;
                for (int s = 0; s < 6; s++)
                {
                    // n runs from 0 to 23. For example, club 3 and shooter 5 give n = 23: Yannik
                    // Nachtigall (LastNames[23 % 12 = 11]) with start number 24.
                    int n = c * 6 + s;
                    var member = new MemberRecord { FirstName = FirstNames[n], LastName = LastNames[n % LastNames.Length], Club = ClubNames[c], Note = "DEMO – Fantasieschütze", IsDemo = true, DemoGroupId = GroupId };
                    data.Members.Add(member);
                    result.Members++;
                    data.StartRegistrations.Add(new StartRegistration { MemberId = member.Id, CompetitionId = competition.Id, CompetitionName = competition.Name, CompetitionDate = competition.Date, GuestClub = ClubNames[c], DisciplineCode = "K2", Note = "DEMO", IsDemo = true, DemoGroupId = GroupId });
                    result.Starts++;
                    var participant = new ParticipantResult { MemberId = member.Id, StartNumber = (n + 1).ToString(), FirstName = member.FirstName, LastName = member.LastName, Club = ClubNames[c], IsDemo = true, DemoGroupId = GroupId };
                    // Random.Next(34, 51) excludes 51, so each series scores 34 to 50 and a
                    // four-series total lies between 136 and 200.
                    for (int i = 0; i < competition.SeriesCount; i++) participant.SeriesValues.Add(random.Next(34, 51));
                    competition.Participants.Add(participant);
                }
            }
            // The competition is added only after all 24 participants are in it.
            data.Competitions.Add(competition);
            result.Competitions = 1;
            data.DemoGroups.Add(new DemoGroupRecord { Id = GroupId });
            data.Settings.K2DemoDataProvisioned = true;
            return result;
        }
    }

    internal static class W1810LogoTransparency
    {
        /// <summary>
        /// A copy at most maxWidth x maxHeight with its aspect ratio kept; pure white becomes
        /// transparent.
        /// </summary>
        internal static Bitmap PrepareLogo(Image source, int maxWidth, int maxHeight)
        {
            // The scale never exceeds 1, so logos are only shrunk. For example, 3200 x 800 within
            // 1600 x 1600 gives min(0.5, 2) = 0.5, which makes 1600 x 400.
            double scale = Math.Min(1.0, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
            // Each side is at least 1 pixel; 10000 x 1 scaled by 0.16 would otherwise round its
            // height to 0.
            var result = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, result.Width, result.Height);
            }
            // Only exactly white pixels become transparent, while near-white edge pixels stay
            // opaque.
            result.MakeTransparent(Color.White);
            return result;
        }

        /// <summary>
        /// Copies the chosen original into the data folder's Logo-Originale archive.
        /// </summary>
        internal static string PreserveOriginal(string sourceFile, string dataSubfolder, string purpose)
        {
            string folder = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "Logo-Originale"), purpose);
            Directory.CreateDirectory(folder);
            // Characters not allowed in file names become '_', and a null purpose gives Logo.
            string safe = new string((purpose ?? "Logo").Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x).ToArray());
            // Local time down to ten-millionths of a second keeps the names apart. File.Copy
            // without overwrite throws if the target already exists.
            string target = Path.Combine(folder, safe + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + Path.GetExtension(sourceFile));
            File.Copy(sourceFile, target, false);
            return target;
        }

        internal static void SaveProcessedLogo(string sourceFile, string targetFile, string dataSubfolder, string purpose)
        {
            // The original is archived before processing, so it is kept even if decoding or saving
            // below fails.
            PreserveOriginal(sourceFile, dataSubfolder, purpose);
            // Image.FromFile keeps the source file locked until it is disposed, so targetFile must
            // differ from sourceFile.
            using (Image source = Image.FromFile(sourceFile))
            using (Bitmap prepared = PrepareLogo(source, 1600, 1600))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                prepared.Save(targetFile, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        internal static string CreateProcessedCopy(string sourceFile, string targetFolder, string dataSubfolder, string purpose)
        {
            // The name is the source name without extension, a dash, the local time as
            // yyyyMMdd-HHmmss and .png.
            string target = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(sourceFile) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            SaveProcessedLogo(sourceFile, target, dataSubfolder, purpose);
            return target;
        }
    }
}
namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Sets this W1 demo up as W2 for the next start: open input is saved, a full backup is
        /// written and checked, then the role file W-ROLLE.ini names W2.
        /// </summary>
        private void ShowW1101ClientSetup()
        {
            string title = W1101RoleSetupWords.ConfirmTitle;
            // Only a W1 that is neither a full version nor deactivated may become a W2.
            if (!W1703InstalledRole.IsW1 || W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated)
            { MessageBox.Show(this, W1101RoleSetupWords.Blocked, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (MessageBox.Show(this, W1101RoleSetupWords.Hint, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // A role file either in ROLLE or directly in the program folder means a role is
            // already set, and nothing is changed.
            if (File.Exists(Path.Combine(baseDirectory, "ROLLE", W1703InstalledRole.RoleFileName)) || File.Exists(Path.Combine(baseDirectory, W1703InstalledRole.RoleFileName)))
            { MessageBox.Show(this, W1101RoleSetupWords.ExistingAssignment, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // Open input is saved first so that the backup contains it.
                SaveData();
                string backup = W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "W-VOR-W2-EINRICHTUNG");
                // The recorded hash is the first space-separated token of the .sha256.txt file
                // beside the backup.
                string recorded = File.ReadAllText(backup + ".sha256.txt").Split(' ')[0];
                // The backup is hashed again as lower-case hex without dashes and compared
                // ignoring case.
                string actual;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(backup))
                    actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                AppData verified; string error;
                // Both the hash check and a full reload must pass. Any failure, including
                // exceptions from the steps above, ends in the catch with BackupFailed and no role
                // file.
                if (!string.Equals(recorded, actual, StringComparison.OrdinalIgnoreCase) || !W6100DataSafety.TryLoadVerifiedFullBackup(backup, out verified, out error))
                    throw new InvalidDataException();
            }
            catch { MessageBox.Show(this, W1101RoleSetupWords.BackupFailed, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The second confirmation is asked only after the backup has been checked.
            if (MessageBox.Show(this, W1101RoleSetupWords.Confirm, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            string roleFile = Path.Combine(W1101Installation.ProductRoot, "ROLLE", W1703InstalledRole.RoleFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(roleFile));
            // Two lines ending in CRLF, written as UTF-8 without BOM; ROLLE=W2 is what assigns the
            // W2 role.
            File.WriteAllText(roleFile, "FORMAT=FENRIDOR-W-ROLLE-1\r\nROLLE=W2\r\n", new UTF8Encoding(false));
            // From here on, ImportFile refuses licence files.
            W1101RoleSetup.RoleChangePending = true;
            MessageBox.Show(this, W1101RoleSetupWords.PendingMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The move with deactivation needs an active full version; this edition keeps no move
        /// state, so it reports the licence state instead.
        /// </summary>
        private void ShowW1101LegacyLicenseMove(System.Windows.Forms.IWin32Window owner)
        {
            string text = W1101LicenseMove.IsDeactivated ? W1130GuideWords.T("MoveHelp") : W1130ActivationGuide.LicenseCenterStatusText();
            MessageBox.Show(owner, text, W1101LicenseWords.Move, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    internal static class W2300AutoUpdateUi
    {
        /// <summary>
        /// Asks the update server for the prepared package and says what it reached; installing
        /// needs the user's own step. Only the manual check in 2.2.1 calls it.
        /// </summary>
        internal static void Check(System.Windows.Forms.IWin32Window owner, bool manual)
        {
            string title = W2300AutoUpdateText.T("Check"), text;
            try
            {
                // A HEAD request fetches only the headers, so no package is downloaded; the
                // timeout is 10 seconds.
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(W1101UiSettings.PreparedUpdateEndpoint);
                request.Method = "HEAD";
                request.Timeout = 10000;
                // ResponseUri shows where any redirects ended, and ContentLength is -1 when the
                // server sends no length.
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                    text = W500Localization.ProgramText("Auf dem Update-Server liegt ein Update-Paket bereit.") + "\r\n\r\n" + response.ResponseUri + "\r\n" + response.LastModified.ToString("dd.MM.yyyy HH:mm") + " · " + response.ContentLength + " B\r\n\r\n" + W2300AutoUpdateText.T("SettingsHint");
            }
            catch (System.Net.WebException ex)
            {
                // Only WebException is caught. Timeouts and HTTP error statuses also arrive as
                // WebException, while other exceptions reach the caller.
                text = W500Localization.ProgramText("Der Update-Server ist nicht erreichbar.") + "\r\n\r\n" + ex.Message;
            }
            W500Localization.ShowMessage(owner, text, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
