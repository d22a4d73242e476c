/*
 * Fills in missing defaults on club directory records, keeps the plain club name list in step with
 * them, and mirrors each named club into a matching organization record. EnsureDefaults walks
 * every club and sets id, timestamps, revision and status fields only where they are empty. It
 * then hands the club to SynchronizeOrganization, which finds or creates the organization by name
 * and copies the code, names, federation, parent link and active state onto it. ImageFromRecord
 * turns a stored Base64 logo back into a bitmap, and SearchKey builds a lowercase, accent-free key
 * for matching names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    internal static class W31ClubDirectoryTools
    {
        public static void EnsureDefaults(AppData data)
        {
            // Null data is ignored, and a missing directory list is replaced by an empty one so
            // the loop always has a list to walk.
            if (data == null) return;
            if (data.ClubDirectory == null) data.ClubDirectory = new List<ClubDirectoryRecord>();
            foreach (ClubDirectoryRecord club in data.ClubDirectory)
            {
                if (club == null) continue;
                // The id is a GUID in "N" format (32 hex digits, no dashes). It is assigned only
                // when blank, so existing ids stay stable across calls.
                if (string.IsNullOrWhiteSpace(club.Id)) club.Id = Guid.NewGuid().ToString("N");
                if (club.CreatedAt == DateTime.MinValue) club.CreatedAt = DateTime.Now;
                // This must run after the CreatedAt step: a record missing both timestamps ends
                // with both set to the same current time.
                if (club.ModifiedAt == DateTime.MinValue) club.ModifiedAt = club.CreatedAt;
                if (club.Revision < 1) club.Revision = 1;
                if (string.IsNullOrWhiteSpace(club.SourceSystem)) club.SourceSystem = "W";
                if (string.IsNullOrWhiteSpace(club.RecordStatus)) club.RecordStatus = "aktiv";
                // The default depends on UserDefined: user-entered clubs become "lokal", all
                // others "Grundbestand".
                if (string.IsNullOrWhiteSpace(club.DataStatus)) club.DataStatus = club.UserDefined ? "lokal" : "Grundbestand";
                if (string.IsNullOrWhiteSpace(club.PreferredDispatch)) club.PreferredDispatch = "E-Mail-Programm";
                // Unlike the fields above, the code is recomputed on every pass from the name and
                // the current code, not only when it is empty.
                club.OrganizationCode = W3DataTools.AssignedOrganizationCode(club.Name, club.OrganizationCode);
                // The name is added only if no case-insensitive match exists, so "Verein A" and
                // "verein a" produce one entry.
                if (!string.IsNullOrWhiteSpace(club.Name) && !data.Clubs.Any(x => string.Equals(x, club.Name, StringComparison.OrdinalIgnoreCase)))
                    data.Clubs.Add(club.Name);
                // Syncing runs after all defaults are set, so the organization picks up the
                // filled-in code.
                SynchronizeOrganization(data, club);
            }
        }

        public static void SynchronizeOrganization(AppData data, ClubDirectoryRecord club)
        {
            // A club without a name is skipped, because the name is the key used to find its
            // organization.
            if (data == null || club == null || string.IsNullOrWhiteSpace(club.Name)) return;
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            OrganizationRecord org = W3DataTools.FindByName(data, club.Name);
            if (org == null)
            {
                // SortOrder is computed before the Add, so the new record is not counted. For
                // example, with 3 existing organizations the new one gets 3*10+100 = 130.
                org = new OrganizationRecord
                {
                    Name = club.Name.Trim(),
                    ShortName = string.IsNullOrWhiteSpace(club.ShortName) ? club.Name.Trim() : club.ShortName.Trim(),
                    OrganizationType = "Verein / lokale Organisation",
                    SortOrder = (data.Organizations.Count * 10) + 100
                };
                data.Organizations.Add(org);
            }
            string code = W3DataTools.AssignedOrganizationCode(club.Name, club.OrganizationCode);
            string name = club.Name.Trim();
            string shortName = string.IsNullOrWhiteSpace(club.ShortName) ? name : club.ShortName.Trim();
            string type = "Verein / lokale Organisation";
            string federation = (club.Federation ?? "").Trim();
            // If no federation organization matches the federation text, the parent link is
            // cleared to "".
            OrganizationRecord parent = W3DataTools.FindFederationOrganization(data, federation);
            string parentId = parent == null ? "" : parent.Id;
            string status = club.Active ? "aktiv" : "inaktiv";
            // Comparisons are ordinal and treat null as "", so a difference only in case or
            // trimming counts as a change. All values are written regardless, but ModifiedAt moves
            // only when something differed.
            bool changed = !string.Equals(org.OrganizationCode ?? "", code, StringComparison.Ordinal)
                || !string.Equals(org.Name ?? "", name, StringComparison.Ordinal)
                || !string.Equals(org.ShortName ?? "", shortName, StringComparison.Ordinal)
                || !string.Equals(org.OrganizationType ?? "", type, StringComparison.Ordinal)
                || !string.Equals(org.Federation ?? "", federation, StringComparison.Ordinal)
                || !string.Equals(org.ParentId ?? "", parentId, StringComparison.Ordinal)
                || org.Active != club.Active
                || !string.Equals(org.RecordStatus ?? "", status, StringComparison.Ordinal);
            org.OrganizationCode = code;
            org.Name = name;
            org.ShortName = shortName;
            org.OrganizationType = type;
            org.Federation = federation;
            org.ParentId = parentId;
            org.Active = club.Active;
            org.RecordStatus = status;
            if (changed) org.ModifiedAt = DateTime.Now;
            // Revision is only raised to at least 1 and is never incremented here.
            org.Revision = Math.Max(1, org.Revision);
            W3DataTools.EnsureOrganizationMetadata(org);
        }

        /// <summary>
        /// Any decode failure, such as bad Base64 or bytes that are not an image, yields null.
        /// Image.FromStream needs its stream open for the image's lifetime, so a copy is returned
        /// and both the stream and the source image can be disposed.
        /// </summary>
        public static Image ImageFromRecord(ClubDirectoryRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.LogoDataBase64)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(record.LogoDataBase64);
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: " Schützen-Verein Ä" becomes "schützen-verein ä" after Trim and lowercasing.
        /// FormD then splits ü into u plus a combining mark, the marks are dropped, and the hyphen
        /// becomes a space, giving "schutzen verein a". Null input gives "".
        /// </summary>
        public static string SearchKey(string value)
        {
            string normalized = (value ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder();
            foreach (char ch in normalized) if (char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            return string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
