/*
 * Holds every edition-dependent switch and text of the demo build as a fixed value, except three
 * that are read at run time: TimeLimited also checks W6320Activation.IsFullVersion, and the two
 * role requirements come from W1703InstalledRole. The derived switches are chained. Personalized
 * decides PersonalizationLocked, and PersonalizationLocked decides whether the host club and
 * director can be edited. The Base properties keep the build's fixed values, while the unprefixed
 * properties are what the rest of the program reads.
 */
namespace SchiesssportManagerW
{
    /// <summary>
    /// This build: the non-personalized 45-day demo edition, one build for W1 and W2. The role
    /// comes from W-ROLLE.ini through W1703InstalledRole. The family id is the placeholder, so no
    /// licence file is accepted.
    /// </summary>
    internal static class W1703EditionConfig
    {
        /// <summary>
        /// One id serves as customer id, compatibility id and licence identity, so all three always
        /// agree in this build.
        /// </summary>
        internal const string DemoCustomerId = "W-DEMO-NEUGENERATION";

        internal static bool BaseTimeLimited { get { return true; } }
        internal static bool BasePersonalized { get { return false; } }
        internal static bool BaseOwnerMaster { get { return false; } }
        internal static bool BaseLeftLogoLocked { get { return false; } }

        /// <summary>
        /// BaseTimeLimited stays true. An activated full version lifts the time limit through
        /// W6320Activation.IsFullVersion without changing it.
        /// </summary>
        internal static bool TimeLimited { get { return BaseTimeLimited && !W6320Activation.IsFullVersion; } }
        internal static bool Personalized { get { return BasePersonalized; } }
        internal static bool OwnerMaster { get { return BaseOwnerMaster; } }
        /// <summary>
        /// Follows Personalized, so it is false here. That makes HostClubEditable and
        /// DirectorEditable true.
        /// </summary>
        internal static bool PersonalizationLocked { get { return Personalized; } }

        /// <summary>
        /// Exactly which of the two holds depends only on the installed role, not on anything in
        /// this class.
        /// </summary>
        internal static bool RequiresServerRole { get { return W1703InstalledRole.IsW1; } }
        internal static bool RequiresClientRole { get { return W1703InstalledRole.IsW2; } }

        internal static string ExpectedLicenseFamilyId { get { return "__KEINE_LIZENZFAMILIE__"; } }
        internal static string CustomerId { get { return DemoCustomerId; } }
        internal static string CompatibilityCustomerId { get { return DemoCustomerId; } }
        internal static string LicenseIdentity { get { return DemoCustomerId; } }
        internal static string SoftwareOrganizationId { get { return "DEMO"; } }

        internal static string EditionText { get { return "45-Tage-Demo"; } }
        internal static string DashboardPersonalizedUser { get { return ""; } }
        internal static string LegalLicenseeName { get { return "Demo-Benutzer"; } }
        internal static string FixedName { get { return "Demo-Benutzer"; } }
        internal static string FixedAddress { get { return "Noch nicht personalisiert"; } }
        internal static string FixedHostClub { get { return ""; } }
        internal static string FixedDirector { get { return ""; } }
        internal static string FixedUserFirstName { get { return "Demo"; } }
        internal static string FixedUserLastName { get { return "Benutzer"; } }
        // NextUserCode starts at 1, so sequence 0 is never given to another member.
        internal static string FixedUserCode { get { return SoftwareOrganizationId + "-0000000"; } }

        internal static string DataSubfolder { get { return "DATEN"; } }
        internal static string LegacyDataSubfolder { get { return "__KEINE_MIGRATION__"; } }
        /// <summary>
        /// Empty file names mean no fixed left logo and no preset right logo. RightLogoEditable
        /// lets the user pick one.
        /// </summary>
        internal static string LeftLogoFile { get { return ""; } }
        internal static string DefaultRightLogoFile { get { return ""; } }
        internal static string RightLogoTooltip { get { return "Frei wählbares Logo"; } }

        /// <summary>
        /// With PersonalizationLocked false in this build, both of these return true.
        /// </summary>
        internal static bool HostClubEditable { get { return !PersonalizationLocked; } }
        internal static bool DirectorEditable { get { return !PersonalizationLocked; } }
        internal static bool RightLogoEditable { get { return true; } }
        internal static bool CertificateCreatorEnabled { get { return true; } }
        internal static bool CertificateLeftLogoEditable { get { return true; } }
        internal static bool CertificateRightLogoEditable { get { return true; } }
    }
}
