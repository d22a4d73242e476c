/*
 * Plain data holders for a set of documents. A catalog carries a revision, a minimum version,
 * manifest hash, manifest and signature bytes and a list of per-document descriptors. A result
 * records the outcome flags and message of an update.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal sealed class W6328DocumentDescriptor {
        internal string LanguageCode = "";
        internal string Role = "";
        internal string RelativePath = "";
        internal string FullPath = "";
        internal string Sha256 = "";
        internal long Size = 0;
        internal int Pages = 0;
    }

    internal sealed class W6328DocumentCatalog {
        internal long Revision = 0;
        internal Version MinimumInternalVersion = new Version(0, 0, 0, 0);
        internal string ManifestSha256 = "";
        internal readonly List<W6328DocumentDescriptor> Documents = new List<W6328DocumentDescriptor>();
        internal byte[] ManifestBytes = new byte[0];
        internal byte[] SignatureBytes = new byte[0];
        /// <summary>
        /// Returns the first descriptor whose language code and role both match by exact,
        /// case-sensitive ordinal comparison, or null when none does, so callers must check. Later
        /// duplicates are never returned.
        /// </summary>
        internal W6328DocumentDescriptor Find(string languageCode, string role) {
            foreach (W6328DocumentDescriptor item in Documents) if (string.Equals(item.LanguageCode, languageCode, StringComparison.Ordinal) && string.Equals(item.Role, role, StringComparison.Ordinal)) return item;
            return null;
        }
    }

    internal sealed class W6328DocumentUpdateResult {
        internal bool Recognized = false;
        internal bool Success = false;
        internal bool AlreadyInstalled = false;
        internal bool RepairedDocumentRoot = false;
        /// <summary>
        /// Has no initializer, so it starts false like the other flags.
        /// </summary>
        internal bool RepairCleanupComplete;
        internal long Revision = 0;
        internal string RepairBackupPath = "";
        internal string Message = "";
    }
}
