/*
 * Builds and repairs the organization hierarchy and the member records held in an AppData
 * instance, and issues sequential organization and user codes. EnsureW3Data is the entry point: it
 * fills missing lists, seeds the root federations and two regional children, and applies the
 * locked host club from the edition config. It then turns free club names into organization
 * records, assigns member codes and primary memberships, and finally stamps Id, timestamps,
 * revision and status on every record. The lookup helpers compare trimmed values
 * case-insensitively, and several of them are also public for use elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    internal static class W3DataTools
    {
        /// <summary>
        /// Idempotent repair pass: each step only adds what its lookup cannot find or overwrites
        /// fields it owns, so calling it again on the same data adds no duplicate organizations or
        /// memberships.
        /// </summary>
        public static void EnsureW3Data(AppData data)
        {
            if (data == null) return;

            // Missing lists are created first because every later step reads or appends to them.
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            if (data.Memberships == null) data.Memberships = new List<MembershipRecord>();
            if (data.ImportLogs == null) data.ImportLogs = new List<ImportLogRecord>();
            if (data.DemoGroups == null) data.DemoGroups = new List<DemoGroupRecord>();
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();

            // Roots are matched by short name only, so an existing record with that short name
            // suppresses seeding even if its long name differs.
            AddRootIfMissing(data, "DSB", "Deutscher Schützenbund", "Bund / Dachverband", "DSB", "");
            AddRootIfMissing(data, "BDS", "Bund Deutscher Sportschützen", "Bund / Dachverband", "BDS", "");
            AddRootIfMissing(data, "BDMP", "Bund der Militär- und Polizeischützen", "Bund / Dachverband", "BDMP", "");
            AddRootIfMissing(data, "DSU", "Deutsche Schießsport Union", "Bund / Dachverband", "DSU", "");
            AddRootIfMissing(data, "BHDS", "Bund der Historischen Deutschen Schützenbruderschaften", "Bund / Dachverband", "BHDS", "");
            AddRootIfMissing(data, "VdRBw", "Verband der Reservisten der Deutschen Bundeswehr", "Bund / Dachverband", "VdRBw", "");
            AddRootIfMissing(data, "KYFF", "Kyffhäuserbund", "Bund / Dachverband", "Kyffhäuserbund", "");
            AddRootIfMissing(data, "BKV", "Bayerische Kameraden- und Soldatenvereinigung", "Bund / Dachverband", "BKV", "");
            AddRootIfMissing(data, "BSB", "Bayerischer Soldatenbund 1874", "Bund / Dachverband", "BSB", "");

            // The two regional children are only added when the DSB root can be found, and they
            // take its Id as ParentId.
            OrganizationRecord dsb = FindByShortName(data, "DSB");
            if (dsb != null)
            {
                AddChildIfMissing(data, dsb.Id, "HSV", "Hessischer Schützenverband", "Landesverband", "DSB");
                AddChildIfMissing(data, dsb.Id, "BSSB", "Bayerischer Sportschützenbund", "Landesverband", "BSSB");
            }

            string fixedClub = (W1703EditionConfig.FixedHostClub ?? "").Trim();
            string fixedOrganizationCode = (W1703EditionConfig.SoftwareOrganizationId ?? "").Trim();

            // With personalization locked, the host club is looked up by name or short name or
            // alias, then by code, and created only if neither lookup finds it; its identifying
            // fields are then overwritten on every call.
            if (W1703EditionConfig.PersonalizationLocked && !string.IsNullOrWhiteSpace(fixedClub))
            {
                OrganizationRecord fixedOrganization = FindByName(data, fixedClub);
                if (fixedOrganization == null && !string.IsNullOrWhiteSpace(fixedOrganizationCode))
                    fixedOrganization = FindByCode(data, fixedOrganizationCode);
                if (fixedOrganization == null)
                {
                    fixedOrganization = new OrganizationRecord();
                    data.Organizations.Add(fixedOrganization);
                }
                fixedOrganization.OrganizationCode = fixedOrganizationCode;
                fixedOrganization.Name = fixedClub;
                fixedOrganization.ShortName = fixedClub;
                fixedOrganization.OrganizationType = "Verein / lokale Organisation";
                fixedOrganization.SortOrder = 10;
                fixedOrganization.Active = true;
                fixedOrganization.RecordStatus = "aktiv";
            }

            if (data.Clubs != null)
            {
                // A club name that is repeated in data.Clubs yields one record, because FindByName
                // finds the record added on the earlier iteration.
                foreach (string club in data.Clubs.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    if (FindByName(data, club) != null) continue;
                    OrganizationRecord item = new OrganizationRecord();
                    item.OrganizationCode = "";
                    item.Name = club.Trim();
                    item.ShortName = club.Trim();
                    item.OrganizationType = "Verein / lokale Organisation";
                    // The federation is copied from a club directory entry with the same trimmed
                    // name, compared case-insensitively, and it then selects the parent
                    // organization.
                    ClubDirectoryRecord directoryClub = data.ClubDirectory == null ? null : data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals((x.Name ?? "").Trim(), club.Trim(), StringComparison.OrdinalIgnoreCase));
                    item.Federation = directoryClub == null ? "" : (directoryClub.Federation ?? "").Trim();
                    OrganizationRecord parent = FindFederationOrganization(data, item.Federation);
                    item.ParentId = parent == null ? "" : parent.Id;
                    // The offset of 100 places clubs after the seeded roots: with 11 organizations
                    // already present, the next club gets 11 * 10 + 100 = 210.
                    item.SortOrder = data.Organizations.Count * 10 + 100;
                    data.Organizations.Add(item);
                }
            }

            // Codes are normalized on every organization: the fixed host club gets the edition's
            // organization id and every other organization keeps its own trimmed code.
            foreach (OrganizationRecord org in data.Organizations)
            {
                if (org == null) continue;
                bool fixedOrganization = IsFixedPersonalizedOrganization(org.Name);
                org.OrganizationCode = AssignedOrganizationCode(org.Name, org.OrganizationCode);
                if (fixedOrganization)
                {
                    org.OrganizationType = "Verein / lokale Organisation";
                    OrganizationRecord parent = FindFederationOrganization(data, org.Federation);
                    org.ParentId = parent == null ? "" : parent.Id;
                }
            }

            // Lizenziertes Haus-System: Organisation und Endanwender kommen aus der geprüften Software-Lizenz.
            W2000LicensedIdentity licensedIdentity = W6320Activation.VerifiedPersonalIdentity;
            // Names count as locked when there is no verified identity, as well as when that
            // identity forbids editing names.
            bool namesLockedByLicense = licensedIdentity == null || !licensedIdentity.NameEditable;

            int sortOrder = 1;
            // sortOrder advances for every member, including those that get no new membership, so
            // a membership's SortOrder reflects the member's position: the third member gets 30.
            foreach (MemberRecord member in data.Members)
            {
                // Metadata runs first so that member.Id is set before it is stored as MemberId
                // below.
                EnsureMemberMetadata(member);
                // Only a member whose trimmed first and last name match the fixed user, while
                // names are locked, is forced to the fixed user code; every other member keeps any
                // existing code.
                if (!(namesLockedByLicense
                      && string.Equals((member.FirstName ?? "").Trim(), W1703EditionConfig.FixedUserFirstName, StringComparison.OrdinalIgnoreCase)
                      && string.Equals((member.LastName ?? "").Trim(), W1703EditionConfig.FixedUserLastName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (string.IsNullOrWhiteSpace(member.UserCode))
                    {
                        // The code prefix comes from the member's club organization and falls back
                        // to the edition's organization id when the club is unknown or has no
                        // code.
                        OrganizationRecord organization = FindByName(data, member.Club);
                        string organizationCode = organization == null || string.IsNullOrWhiteSpace(organization.OrganizationCode)
                            ? W1703EditionConfig.SoftwareOrganizationId
                            : organization.OrganizationCode;
                        // NextUserCode scans data.Members, which includes codes assigned earlier
                        // in this loop, so two new members of the same organization receive
                        // consecutive numbers.
                        member.UserCode = NextUserCode(data, organizationCode);
                    }
                }
                else member.UserCode = W1703EditionConfig.FixedUserCode;

                // A membership is created only for a member with no membership at all and a
                // non-blank club, and it is marked primary.
                if (!data.Memberships.Any(x => x != null && x.MemberId == member.Id) && !string.IsNullOrWhiteSpace(member.Club))
                {
                    OrganizationRecord organization = FindByName(data, member.Club);
                    MembershipRecord membership = new MembershipRecord();
                    membership.MemberId = member.Id;
                    // When no organization matches the club, the membership still records the club
                    // name but leaves OrganizationId and Federation empty.
                    membership.OrganizationId = organization == null ? "" : organization.Id;
                    membership.OrganizationName = member.Club;
                    membership.Federation = organization == null ? "" : organization.Federation;
                    membership.MemberNumber = member.MemberNumber;
                    membership.IsPrimary = true;
                    membership.SortOrder = sortOrder * 10;
                    data.Memberships.Add(membership);
                }

                sortOrder++;
            }

            // Metadata is filled last so that records created in the steps above also get an Id,
            // timestamps and a status.
            foreach (OrganizationRecord org in data.Organizations) EnsureOrganizationMetadata(org);
            foreach (MembershipRecord membership in data.Memberships) EnsureMembershipMetadata(membership);
        }

        /// <summary>
        /// The code argument is blank for every root seeded above, so these roots start without an
        /// organization code.
        /// </summary>
        private static void AddRootIfMissing(AppData data, string shortName, string name, string type, string federation, string code)
        {
            if (FindByShortName(data, shortName) != null) return;
            OrganizationRecord item = new OrganizationRecord();
            item.OrganizationCode = string.IsNullOrWhiteSpace(code) ? "" : code;
            item.Name = name;
            item.ShortName = shortName;
            item.OrganizationType = type;
            item.Federation = federation;
            item.ParentId = "";
            // Sort order follows insertion: on an empty list the first root gets 10 and the second
            // 20.
            item.SortOrder = data.Organizations.Count * 10 + 10;
            data.Organizations.Add(item);
        }

        private static void AddChildIfMissing(AppData data, string parentId, string shortName, string name, string type, string federation)
        {
            if (FindByShortName(data, shortName) != null) return;
            OrganizationRecord item = new OrganizationRecord();
            item.OrganizationCode = "";
            item.Name = name;
            item.ShortName = shortName;
            item.OrganizationType = type;
            item.Federation = federation;
            item.ParentId = parentId;
            item.SortOrder = data.Organizations.Count * 10 + 10;
            data.Organizations.Add(item);
        }

        /// <summary>
        /// True only when personalization is locked, a host club is configured and the trimmed name
        /// matches it case-insensitively.
        /// </summary>
        public static bool IsFixedPersonalizedOrganization(string organizationName)
        {
            return W1703EditionConfig.PersonalizationLocked &&
                   !string.IsNullOrWhiteSpace(W1703EditionConfig.FixedHostClub) &&
                   string.Equals((organizationName ?? "").Trim(), W1703EditionConfig.FixedHostClub.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The locked host club is the one organization whose code comes from configuration; for
        /// every other organization, null becomes an empty string and the code is trimmed.
        /// </summary>
        public static string AssignedOrganizationCode(string organizationName, string existingCode)
        {
            return IsFixedPersonalizedOrganization(organizationName)
                ? (W1703EditionConfig.SoftwareOrganizationId ?? "").Trim()
                : (existingCode ?? "").Trim();
        }

        /// <summary>
        /// The inverse of the type filter in AvailableFederations: a type is local unless it
        /// contains one of the six regional or federal words anywhere in it.
        /// </summary>
        public static bool IsLocalOrganizationType(string organizationType)
        {
            string value = organizationType ?? "";
            return value.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Landesverband", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Landesgruppe", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Region", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Collects the distinct federation labels of active regional or federal organizations and
        /// returns them in a preferred order followed by the rest in alphabetical order.
        /// </summary>
        public static List<string> AvailableFederations(AppData data)
        {
            List<string> values = new List<string>();
            if (data == null || data.Organizations == null) return values;

            foreach (OrganizationRecord item in data.Organizations.Where(x => x != null && x.Active))
            {
                string type = item.OrganizationType ?? "";
                if (type.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Landesverband", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Landesgruppe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string federation = (item.Federation ?? "").Trim();
                    // An organization without a federation contributes its short name instead, and
                    // the KYFF short form is mapped to the longer label used in the preferred
                    // list.
                    if (string.IsNullOrWhiteSpace(federation)) federation = (item.ShortName ?? "").Trim();
                    if (string.Equals(federation, "KYFF", StringComparison.OrdinalIgnoreCase)) federation = "Kyffhäuserbund";
                    if (!string.IsNullOrWhiteSpace(federation)
                        && !values.Any(x => string.Equals(x, federation, StringComparison.OrdinalIgnoreCase)))
                        values.Add(federation);
                }
            }

            string[] preferred = new string[] { "DSU", "DSB", "BDS", "BDMP", "VdRBw", "Kyffhäuserbund", "BSSB" };
            // Preferred labels come first in array order, then the remaining labels sorted in the
            // current culture ignoring case: DSB and BSSB sort as DSB, BSSB, and any other labels
            // follow alphabetically.
            List<string> ordered = preferred.Where(x => values.Any(value => string.Equals(value, x, StringComparison.OrdinalIgnoreCase))).ToList();
            ordered.AddRange(values.Where(x => !ordered.Any(existing => string.Equals(existing, x, StringComparison.OrdinalIgnoreCase)))
                                   .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            return ordered;
        }

        /// <summary>
        /// Returns null for a blank federation; otherwise it returns the best active organization
        /// whose federation or short name equals it.
        /// </summary>
        public static OrganizationRecord FindFederationOrganization(AppData data, string federation)
        {
            if (data == null || data.Organizations == null || string.IsNullOrWhiteSpace(federation)) return null;
            string value = federation.Trim();
            return data.Organizations
                       .Where(x =>
                       {
                           if (x == null || !x.Active) return false;
                           return string.Equals((x.Federation ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)
                               || string.Equals((x.ShortName ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase);
                       })
                       .OrderBy(x => (x.OrganizationType ?? "").IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                       .ThenBy(x => !string.IsNullOrWhiteSpace(x.ParentId) ? 1 : 0)
                       .ThenBy(x => x.SortOrder)
                       .FirstOrDefault();
        }

        /// <summary>
        /// A null code is treated as empty, so this can return the first organization that has a
        /// blank code.
        /// </summary>
        public static OrganizationRecord FindByCode(AppData data, string code)
        {
            if (data == null || data.Organizations == null) return null;
            return data.Organizations.FirstOrDefault(x => x != null && string.Equals((x.OrganizationCode ?? "").Trim(), (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static OrganizationRecord FindByShortName(AppData data, string shortName)
        {
            if (data == null || data.Organizations == null) return null;
            return data.Organizations.FirstOrDefault(x => x != null && string.Equals((x.ShortName ?? "").Trim(), (shortName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches the trimmed name against Name, ShortName and each alias, ignoring case, and
        /// returns the first organization in list order that matches.
        /// </summary>
        public static OrganizationRecord FindByName(AppData data, string name)
        {
            if (data == null || data.Organizations == null) return null;
            string value = (name ?? "").Trim();
            return data.Organizations.FirstOrDefault(x =>
            {
                if (x == null) return false;
                if (string.Equals((x.Name ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals((x.ShortName ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)) return true;
                return x.Aliases != null && x.Aliases.Any(alias => string.Equals((alias ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// Codes are the two-digit current year followed by five digits; only codes of that exact
        /// form for the current year count, so numbering restarts each year.
        /// </summary>
        public static string NextOrganizationCode(AppData data)
        {
            string year = DateTime.Now.ToString("yy", CultureInfo.InvariantCulture);
            int maxSequence = 0;
            if (data != null && data.Organizations != null)
            {
                foreach (OrganizationRecord org in data.Organizations)
                {
                    string code = org == null ? "" : (org.OrganizationCode ?? "").Trim();
                    if (!Regex.IsMatch(code, "^" + year + "[0-9]{5}$")) continue;
                    int value;
                    // Substring(2) drops the year prefix: with codes XY00003 and XY00007 for the
                    // current year XY, the maximum is 7 and the result is XY00008.
                    if (int.TryParse(code.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        maxSequence = Math.Max(maxSequence, value);
                }
            }
            return year + (maxSequence + 1).ToString("00000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// User codes have the form organization code, hyphen, seven digits; a blank organization
        /// code falls back to the edition's organization id.
        /// </summary>
        public static string NextUserCode(AppData data, string organizationCode)
        {
            string org = string.IsNullOrWhiteSpace(organizationCode) ? W1703EditionConfig.SoftwareOrganizationId : organizationCode.Trim();
            int maxSequence = 0;
            if (data != null && data.Members != null)
            {
                foreach (MemberRecord member in data.Members)
                {
                    string code = member == null ? "" : (member.UserCode ?? "").Trim();
                    // The prefix test ignores case, and codes whose suffix does not parse as an
                    // integer are skipped: with ABC-0000004 present, the next code is ABC-0000005.
                    if (!code.StartsWith(org + "-", StringComparison.OrdinalIgnoreCase)) continue;
                    int value;
                    if (int.TryParse(code.Substring(org.Length + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        maxSequence = Math.Max(maxSequence, value);
                }
            }
            return org + "-" + (maxSequence + 1).ToString("0000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a display path from the root down by following ParentId links upward and
        /// prepending each name, for example DSB → HSV for the regional child.
        /// </summary>
        public static string OrganizationPath(AppData data, OrganizationRecord organization)
        {
            if (organization == null) return "";
            List<string> parts = new List<string>();
            OrganizationRecord current = organization;
            HashSet<string> guard = new HashSet<string>();
            // The guard set stops the walk on a cycle of parent links, and a record without an Id
            // or an unknown parent also ends the path.
            while (current != null && !string.IsNullOrWhiteSpace(current.Id) && !guard.Contains(current.Id))
            {
                guard.Add(current.Id);
                // A record's short name is preferred over its full name, and entries that are
                // still blank are dropped at the join.
                parts.Insert(0, string.IsNullOrWhiteSpace(current.ShortName) ? current.Name : current.ShortName);
                if (string.IsNullOrWhiteSpace(current.ParentId)) break;
                current = data.Organizations.FirstOrDefault(x => x != null && x.Id == current.ParentId);
            }
            return string.Join(" → ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        }

        /// <summary>
        /// Fills only fields that are unset, so existing values are kept: a new 32-character hex
        /// Id, creation time now, modification time equal to creation time, revision at least 1 and
        /// a status derived from Active.
        /// </summary>
        public static void EnsureOrganizationMetadata(OrganizationRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.Aliases == null) item.Aliases = new List<string>();
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }

        /// <summary>
        /// Applies the same defaults as for organizations, except that memberships have no alias
        /// list to create.
        /// </summary>
        public static void EnsureMembershipMetadata(MembershipRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }

        /// <summary>
        /// Called per member before membership creation in EnsureW3Data, so it must run before
        /// member.Id is used anywhere.
        /// </summary>
        public static void EnsureMemberMetadata(MemberRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }

    }
}
