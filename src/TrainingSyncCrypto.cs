/*
 * Builds, authenticates and opens the encrypted JSON frames exchanged over the training routes,
 * and computes discovery MACs. A 32-byte master key is never used directly. Derive turns it into
 * separate HMAC-SHA256 subkeys for "encryption", "authentication" and "discovery". Seal serializes
 * the body, encrypts it with AES-256-CBC, and then MACs a newline-joined context of the frame
 * fields. Open works in the reverse order: it validates the frame shape, checks the server id and
 * the MAC, and only then decrypts and parses the body. Errors are raised as InvalidDataException
 * or CryptographicException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    internal static class TrainingSyncCrypto
    {
        internal const string Family = "ALRITRA-TRAINING";
        internal const int Protocol = 1;
        /// <summary>
        /// 4 * 1024 * 1024 = 4194304 bytes. This caps incoming JSON text and bounds the ciphertext
        /// and plaintext limits below.
        /// </summary>
        internal const int MaximumBodyBytes = 4 * 1024 * 1024;
        internal const int MaximumPayloadBytes = 128 * 1024;
        internal const string Prefix = "/wp-training/v1";
        internal const string DiscoveryFamily = "ALRITRA-TRAINING-DISCOVERY";
        /// <summary>
        /// The encoder writes no byte-order mark and throws on invalid byte sequences, so decrypted
        /// bytes that are not valid UTF-8 fail in Open instead of being replaced.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaximumBodyBytes, RecursionLimit = 40 };
        }

        /// <summary>
        /// Takes alternating key/value arguments. An odd count throws when the loop reads values[i
        /// + 1], and a repeated key throws from Dictionary.Add.
        /// </summary>
        internal static Dictionary<string, object> Object(params object[] values)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            for (var i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]);
            return result;
        }

        internal static Dictionary<string, object> Parse(string value)
        {
            if (value == null || Utf8.GetByteCount(value) > MaximumBodyBytes) throw new InvalidDataException("Trainingspaket zu groß.");
            return Json().DeserializeObject(value) as Dictionary<string, object> ?? throw new InvalidDataException("Trainingspaket muss ein JSON-Objekt sein.");
        }

        /// <summary>
        /// Rejects keys outside the allowed list but does not require every listed key to be
        /// present; Text and Integer handle absence.
        /// </summary>
        internal static void Keys(Dictionary<string, object> value, params string[] keys)
        {
            if (value == null || value.Keys.Any(k => !keys.Contains(k))) throw new InvalidDataException("Unbekannte Trainingsfelder.");
        }

        internal static string Text(Dictionary<string, object> value, string key)
        {
            object item;
            return value != null && value.TryGetValue(key, out item) ? item as string : null;
        }

        /// <summary>
        /// Accepts only values boxed as int; a missing key or a number deserialized as another type
        /// throws.
        /// </summary>
        internal static int Integer(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || !(item is int)) throw new InvalidDataException("Ganzzahl fehlt: " + key);
            return (int)item;
        }

        internal static bool Id(string value) { return value != null && Regex.IsMatch(value, "^[a-zA-Z0-9_-]{1,128}$", RegexOptions.CultureInvariant); }
        internal static bool HashText(string value) { return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant); }
        internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// HashText only accepts exactly 64 lowercase hex characters, so the result is always 32
        /// bytes, which is the length Derive requires.
        /// </summary>
        internal static byte[] Unhex(string value)
        {
            if (!HashText(value)) throw new InvalidDataException("Ungültiger Trainingsschlüssel.");
            var result = new byte[value.Length / 2];
            for (var i = 0; i < result.Length; i++) result[i] = byte.Parse(value.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }
        internal static byte[] Random(int count)
        {
            var bytes = new byte[count]; using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes); return bytes;
        }
        internal static string Hash(string value) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Utf8.GetBytes(value))); }

        /// <summary>
        /// The loop runs over the whole common length without stopping at the first mismatch.
        /// Length differences are folded into diff: "ab" against "abc" gives 2 ^ 3 = 1, so the
        /// result is false.
        /// </summary>
        internal static bool Equal(string a, string b)
        {
            if (a == null || b == null) return false;
            var diff = a.Length ^ b.Length;
            for (var i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        /// <summary>
        /// Each purpose string gives a different 32-byte subkey from the same master. The result is
        /// owned by the caller, which clears it after use.
        /// </summary>
        private static byte[] Derive(byte[] master, string purpose)
        {
            if (master == null || master.Length != 32) throw new CryptographicException("Trainingsschlüssel fehlt.");
            using (var mac = new HMACSHA256(master)) return mac.ComputeHash(Utf8.GetBytes("ALRITRA-TRAINING/1/" + purpose));
        }
        /// <summary>
        /// Only POST to the pair or sessions route is accepted. The fields are joined with
        /// newlines. The Id regex and ValidateFrame both exclude CR and LF, so no field can add
        /// extra separators and shift the meaning of the context.
        /// </summary>
        private static string Context(string direction, string method, string route, Dictionary<string, object> frame)
        {
            if ((direction != "request" && direction != "response") || (method != "POST" || (route != "/wp-training/v1/pair" && route != "/wp-training/v1/sessions"))) throw new InvalidDataException("Ungültiger Trainingskontext.");
            var server = Text(frame, "serverId"); var device = Text(frame, "deviceId"); var request = Text(frame, "requestId");
            if (!Id(server) || !Id(device) || !Id(request)) throw new InvalidDataException("Ungültige Trainingskennung.");
            return Family + "\n" + Protocol + "\n" + direction + "\n" + method + "\n" + route + "\n" + server + "\n" + device + "\n" + request + "\n" + Text(frame, "iv") + "\n" + Text(frame, "ciphertext");
        }
        private static string Mac(byte[] master, string context)
        {
            var key = Derive(master, "authentication");
            try { using (var mac = new HMACSHA256(key)) return Hex(mac.ComputeHash(Utf8.GetBytes(context))); }
            finally { Array.Clear(key, 0, key.Length); }
        }
        internal static string DiscoveryMac(byte[] master, string direction, string serverId, string deviceId, string challenge, int port = 0)
        {
            // The challenge must be 32 lowercase hex characters. The port is checked and appended
            // to the context only for "response", so for "request" the port argument has no
            // effect.
            if ((direction != "request" && direction != "response") || !Id(serverId) || !Id(deviceId) || challenge == null || !Regex.IsMatch(challenge, "^[a-f0-9]{32}$", RegexOptions.CultureInvariant) || (direction == "response" && (port < 1 || port > 65535))) throw new InvalidDataException("Ungültige Trainingssuche.");
            var context = DiscoveryFamily + "\n1\n" + direction + "\n" + serverId + "\n" + deviceId + "\n" + challenge + (direction == "response" ? "\n" + port.ToString(CultureInfo.InvariantCulture) : "");
            var key = Derive(master, "discovery");
            try { using (var mac = new HMACSHA256(key)) return Hex(mac.ComputeHash(Utf8.GetBytes(context))); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        internal static void ValidateFrame(Dictionary<string, object> frame)
        {
            Keys(frame, "family", "protocol", "serverId", "deviceId", "requestId", "iv", "ciphertext", "mac");
            if (Text(frame, "family") != Family || Integer(frame, "protocol") != Protocol || !Id(Text(frame, "serverId")) || !Id(Text(frame, "deviceId")) || !Id(Text(frame, "requestId")) || !HashText(Text(frame, "mac"))) throw new InvalidDataException("Unpassendes Trainingsprotokoll.");
            var iv = Text(frame, "iv"); var ciphertext = Text(frame, "ciphertext");
            // 16 IV bytes encode to exactly 24 Base64 characters, and the smallest CBC ciphertext
            // of one 16-byte block also encodes to 24. Ciphertext text may be at most 4194304 -
            // 512 = 4193792 characters.
            if (iv == null || iv.Length != 24 || ciphertext == null || ciphertext.Length < 24 || ciphertext.Length > MaximumBodyBytes - 512 || iv.Any(c => c == '\r' || c == '\n') || ciphertext.Any(c => c == '\r' || c == '\n')) throw new InvalidDataException("Ungültige Trainingsverschlüsselung.");
        }
        internal static Dictionary<string, object> Seal(byte[] master, string direction, string method, string route, string server, string device, string request, Dictionary<string, object> body)
        {
            return SealWithIv(master, direction, method, route, server, device, request, Json().Serialize(body), Random(16));
        }
        internal static Dictionary<string, object> SealWithIv(byte[] master, string direction, string method, string route, string server, string device, string request, string plaintext, byte[] iv)
        {
            // Plaintext may take up at most 4194304 - 1024 = 4193280 UTF-8 bytes, leaving room for
            // Base64 growth and the other frame fields. The IV must be exactly 16 bytes.
            if (iv == null || iv.Length != 16 || Utf8.GetByteCount(plaintext) > MaximumBodyBytes - 1024) throw new InvalidDataException("Ungültige Trainingslänge.");
            var encryption = Derive(master, "encryption"); byte[] ciphertext;
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Key = encryption; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    using (var encryptor = aes.CreateEncryptor()) { var plain = Utf8.GetBytes(plaintext); ciphertext = encryptor.TransformFinalBlock(plain, 0, plain.Length); }
                }
            }
            finally { Array.Clear(encryption, 0, encryption.Length); }
            var frame = Object("family", Family, "protocol", Protocol, "serverId", server, "deviceId", device, "requestId", request, "iv", Convert.ToBase64String(iv), "ciphertext", Convert.ToBase64String(ciphertext));
            // The MAC is added last because Context reads the finished iv and ciphertext fields
            // from this frame.
            frame.Add("mac", Mac(master, Context(direction, method, route, frame))); return frame;
        }
        internal static Dictionary<string, object> Open(byte[] master, string direction, string method, string route, string expectedServer, Dictionary<string, object> frame)
        {
            ValidateFrame(frame);
            // The server id and the MAC are both checked before any decryption. A frame with a
            // wrong MAC therefore never reaches the AES decryptor.
            if (!Equal(Text(frame, "serverId"), expectedServer) || !Equal(Mac(master, Context(direction, method, route, frame)), Text(frame, "mac"))) throw new CryptographicException("Trainingsauthentifizierung fehlgeschlagen.");
            var iv = Convert.FromBase64String(Text(frame, "iv")); var ciphertext = Convert.FromBase64String(Text(frame, "ciphertext"));
            // Base64 text can pass ValidateFrame and still decode to an IV that is not 16 bytes,
            // or to ciphertext that is not whole 16-byte blocks, so both are checked again here.
            if (iv.Length != 16 || ciphertext.Length == 0 || ciphertext.Length % 16 != 0) throw new CryptographicException("Ungültige Trainingsverschlüsselung.");
            var encryption = Derive(master, "encryption");
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Key = encryption; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    // A padding error surfaces as a CryptographicException. The decrypted text
                    // goes through Parse, so it must be a JSON object within the size limit.
                    using (var decryptor = aes.CreateDecryptor()) return Parse(Utf8.GetString(decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length)));
                }
            }
            finally { Array.Clear(encryption, 0, encryption.Length); }
        }
    }

    /// <summary>
    /// Pairs a failure code with an HTTP status, which is 422 when none is given.
    /// </summary>
    internal sealed class TrainingSyncFailure : IOException
    {
        internal readonly string Code;
        internal readonly int HttpStatus;
        internal TrainingSyncFailure(string code, string message, int status = 422) : base(message) { Code = code; HttpStatus = status; }
    }
}
