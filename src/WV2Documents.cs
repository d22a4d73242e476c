/*
 * Looks up a manual file for a given language and role in an index.json catalogue below the
 * application's DOKUMENTE\WP folder, returning its full path and page count. Installed only checks
 * that the catalogue exists, while TryGet reads and parses it again on every call and reports any
 * failure as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>Language-specific operating manuals delivered below DOKUMENTE\WP.</summary>
    internal static class WV2Documents
    {
        static string Root { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DOKUMENTE", "WP"); } }
        internal static bool Installed { get { return File.Exists(Path.Combine(Root, "index.json")); } }
        internal static bool TryGet(string language, string role, out string path, out int pages)
        {
            // Both out values are set first, so every false return leaves an empty path and zero
            // pages.
            path = ""; pages = 0; if (!Installed) return false;
            try
            {
                // Catalogue text longer than 262144 characters is rejected before it is parsed.
                string json = File.ReadAllText(Path.Combine(Root, "index.json")); if (json.Length > 262144) return false;
                WV2DocumentEntry entry = new JavaScriptSerializer().Deserialize<List<WV2DocumentEntry>>(json).FirstOrDefault(
                    x => string.Equals(x.Language, language, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase));
                // GetFileName differs from the entry for names with a folder part, such as
                // "sub\a.pdf", so only plain file names directly in the folder are accepted.
                if (entry == null || string.IsNullOrWhiteSpace(entry.File) || Path.GetFileName(entry.File) != entry.File || entry.Pages < 1) return false;
                string full = Path.Combine(Root, entry.File); if (!File.Exists(full)) return false;
                path = full; pages = entry.Pages; return true;
            }
            catch { return false; }
        }
    }
}
