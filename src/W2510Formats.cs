using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W formats for members and rankings: XLSX, CSV and the W-MEMBERS-1 JSON.
    /// </summary>
    internal static class W2510FormatsCore
    {
        internal static readonly string[] Fields = { "Id", "FirstName", "LastName", "BirthDate", "Club", "MemberNumber", "FederationNumber", "StateFederationNumber", "Gender", "Email", "Phone", "Active", "Note" };

        internal static Dictionary<string, string> MemberFields(MemberRecord m)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Id", m.Id ?? "" }, { "FirstName", m.FirstName ?? "" }, { "LastName", m.LastName ?? "" }, { "BirthDate", m.BirthDate ?? "" },
                { "Club", m.Club ?? "" }, { "MemberNumber", m.MemberNumber ?? "" }, { "FederationNumber", m.FederationNumber ?? "" },
                { "StateFederationNumber", m.StateFederationNumber ?? "" }, { "Gender", m.Gender ?? "" }, { "Email", m.Email ?? "" },
                { "Phone", m.Phone ?? "" }, { "Active", m.Active ? "1" : "0" }, { "Note", m.Note ?? "" }
            };
        }

        /// <summary>SHA-256 (hex) of the XML form of the whole data.</summary>
        internal static string Fingerprint(AppData data)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            using (var sha = SHA256.Create())
            {
                new XmlSerializer(typeof(AppData)).Serialize(writer, data);
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(writer.ToString()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes to a temporary file next to the target, checks it, and only then moves it into
        /// place; the temporary file is removed on failure.
        /// </summary>
        internal static void Atomic(string path, Action<string> write, Action<string> verify)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                write(temp);
                verify(temp);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Quotes a CSV cell and defuses values a spreadsheet would run as a formula.</summary>
        internal static string SafeCsv(string value)
        {
            string text = value ?? "";
            if (text.Length > 0 && "=+-@\t\r".IndexOf(text[0]) >= 0) text = "'" + text;
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        internal static List<string> SheetNames(string path) { throw new NotImplementedException(); }
        internal static W2510Table ReadXlsx(string path, string sheet) { throw new NotImplementedException(); }
        internal static void WriteXlsx(string path, List<W2510Sheet> sheets) { throw new NotImplementedException(); }
        internal static W2510Table ReadCsv(string path, char delimiter) { throw new NotImplementedException(); }
        internal static string MembersJson(IEnumerable<MemberRecord> members, string version, bool demo) { throw new NotImplementedException(); }
        internal static List<W2510ImportRow> ReadMembersJson(string path) { throw new NotImplementedException(); }
        internal static Dictionary<string, int> GuessMapping(W2510Table table) { throw new NotImplementedException(); }
        internal static List<W2510ImportRow> Map(W2510Table table, Dictionary<string, int> mapping) { throw new NotImplementedException(); }
        internal static W2510MemberPlan Plan(AppData data, List<W2510ImportRow> rows) { throw new NotImplementedException(); }
        internal static void Apply(AppData data, W2510MemberPlan plan) { throw new NotImplementedException(); }
    }

    /// <summary>Excel registration template (2.3) and its read-back (2.4).</summary>
    internal static class XlsxLite
    {
        internal static void WriteRegistrationTemplate(string path, string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version) { throw new NotImplementedException(); }
        internal static RegistrationImportFile ReadRegistrationTemplate(string path) { throw new NotImplementedException(); }
    }

    /// <summary>Offline club CSV import: the plan built against a full snapshot.</summary>
    internal sealed class W2510ClubImportPlan
    {
        internal string OriginalFingerprint = "";

        internal static string Fingerprint(AppData data) { return W2510FormatsCore.Fingerprint(data); }

        internal static AppData Clone(AppData data)
        {
            var serializer = new XmlSerializer(typeof(AppData));
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, data);
                using (var reader = new StringReader(writer.ToString())) return (AppData)serializer.Deserialize(reader);
            }
        }

        internal void VerifyFingerprint(AppData data)
        {
            if (!string.Equals(Fingerprint(data), OriginalFingerprint, StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Changed"));
        }

        internal static W2510ClubImportPlan Read(AppData snapshot, string path) { throw new NotImplementedException(); }
        internal bool ClubSectionsMatch(AppData data) { throw new NotImplementedException(); }
        internal AppData BuildCandidate() { throw new NotImplementedException(); }
    }

    internal static class W2510ClubImportUi
    {
        internal static bool Review(IWin32Window owner, W2510ClubImportPlan plan) { throw new NotImplementedException(); }
        internal static string Summary(W2510ClubImportPlan plan) { throw new NotImplementedException(); }
    }

    /// <summary>Windows speech recogniser behind the voice input (host component).</summary>
    internal sealed class W2510VoiceWindows : IDisposable
    {
        private readonly System.Speech.Recognition.SpeechRecognitionEngine engine;

        private W2510VoiceWindows(System.Speech.Recognition.SpeechRecognitionEngine engine) { this.engine = engine; }

        /// <summary>Dictation from the default microphone; each phrase goes to recognized, the end (with its error) to completed.</summary>
        internal static W2510VoiceWindows Start(string language, Action<string> recognized, Action<Exception> completed)
        {
            var engine = new System.Speech.Recognition.SpeechRecognitionEngine(System.Globalization.CultureInfo.CreateSpecificCulture(language ?? "de"));
            try
            {
                engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                engine.SetInputToDefaultAudioDevice();
                engine.SpeechRecognized += (sender, args) => recognized(args.Result.Text);
                engine.RecognizeCompleted += (sender, args) => completed(args.Error);
                engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
            }
            catch { engine.Dispose(); throw; }
            return new W2510VoiceWindows(engine);
        }

        public void Dispose() { engine.RecognizeAsyncCancel(); engine.Dispose(); }
    }
}
