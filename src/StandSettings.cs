/*
 * Holds the per-stand settings object: distance lists, club options, folders, certificate layout
 * and text, print mode and a schema version. CreateDefaults builds a complete instance at the
 * current schema version 9. Normalize repairs an instance that may be incomplete or older. It
 * fills null fields, coerces restricted strings to allowed values, clamps the guest-club count,
 * and cleans the certificate rules. Version-gated steps in Normalize raise SchemaVersion, so each
 * one runs only once per stored instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SchiesssportManagerW
{
    [Serializable]
    public class StandSettings
    {
        public List<string> HomeHandgunDistances { get; set; }
        public List<string> HomeLonggunDistances { get; set; }
        public List<string> AwayHandgunDistances { get; set; }
        public List<string> AwayLonggunDistances { get; set; }
        public bool ShowHomeHandgun50RifleRange { get; set; }
        public bool EnableMultipleClubs { get; set; }
        /// <summary>
        /// Normalize keeps this value between 1 and 8.
        /// </summary>
        public int AdditionalGuestClubCount { get; set; }
        public string DefaultHostClub { get; set; }
        public string BackupFolder { get; set; }
        public string TemplateFolder { get; set; }
        public string CertificatePlacementStyle { get; set; }
        public string CertificateLeftLogoPath { get; set; }
        public string CertificateRightLogoPath { get; set; }
        public bool EnableDualStandView { get; set; }
        public string UpdateFolder { get; set; }
        /// <summary>
        /// Normalize compares this against 2 and 9 to decide which one-time migrations to apply,
        /// and then raises it.
        /// </summary>
        public int SchemaVersion { get; set; }
        public bool K2DemoDataProvisioned { get; set; }
        public string PrintMode { get; set; }
        public List<CertificateTextRule> CertificateTextRules { get; set; }
        public string CertificateBodyWinner { get; set; }
        public string CertificateBodyStandard { get; set; }
        public string CertificateBodyParticipation { get; set; }
        public string CertificateBodyTeam { get; set; }

        /// <summary>
        /// Uses the same distance lists that Normalize uses as null fallbacks, and sets
        /// SchemaVersion to 9, so Normalize runs neither migration block on a fresh default
        /// instance.
        /// </summary>
        public static StandSettings CreateDefaults()
        {
            return new StandSettings
            {
                HomeHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m" },
                HomeLonggunDistances = new List<string> { "50 m", "100 m" },
                AwayHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" },
                AwayLonggunDistances = new List<string> { "50 m", "100 m", "300 m" },
                ShowHomeHandgun50RifleRange = true,
                EnableMultipleClubs = true,
                AdditionalGuestClubCount = 2,
                DefaultHostClub = "",
                BackupFolder = "",
                TemplateFolder = "",
                CertificatePlacementStyle = "Platz: 1",
                CertificateLeftLogoPath = "",
                CertificateRightLogoPath = "",
                EnableDualStandView = true,
                UpdateFolder = "",
                SchemaVersion = 9,
                K2DemoDataProvisioned = false,
                PrintMode = "Dialog",
                CertificateTextRules = new List<CertificateTextRule>(),
                CertificateBodyWinner = "",
                CertificateBodyStandard = "",
                CertificateBodyParticipation = "",
                CertificateBodyTeam = ""
            };
        }

        public void Normalize()
        {
            // Only null lists are replaced; an empty list is kept as it is.
            if (HomeHandgunDistances == null)
                HomeHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m" };
            if (HomeLonggunDistances == null)
                HomeLonggunDistances = new List<string> { "50 m", "100 m" };
            if (AwayHandgunDistances == null)
                AwayHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" };
            if (AwayLonggunDistances == null)
                AwayLonggunDistances = new List<string> { "50 m", "100 m", "300 m" };
            // Instances below version 2 get multiple clubs switched on and two guest clubs,
            // whatever values they held before.
            if (SchemaVersion < 2)
            {
                EnableMultipleClubs = true;
                AdditionalGuestClubCount = 2;
                if (DefaultHostClub == null)
                    DefaultHostClub = "";
                SchemaVersion = 2;
            }
            // The migration above runs before this clamp, so the clamp also covers migrated
            // values: 0 becomes 1, 12 becomes 8, and 5 stays 5.
            AdditionalGuestClubCount = Math.Max(1, Math.Min(8, AdditionalGuestClubCount));
            if (DefaultHostClub == null)
                DefaultHostClub = "";
            if (BackupFolder == null)
                BackupFolder = "";
            if (TemplateFolder == null)
                TemplateFolder = "";
            // Only these three spellings are accepted; any other value, including null or
            // whitespace, falls back to "Platz: 1".
            if (string.IsNullOrWhiteSpace(CertificatePlacementStyle) || (CertificatePlacementStyle != "Platz: 1" && CertificatePlacementStyle != "1. Platz" && CertificatePlacementStyle != "Erster Platz"))
                CertificatePlacementStyle = "Platz: 1";
            if (CertificateLeftLogoPath == null)
                CertificateLeftLogoPath = "";
            if (CertificateRightLogoPath == null)
                CertificateRightLogoPath = "";
            if (UpdateFolder == null)
                UpdateFolder = "";
            // Any value other than exactly "Dialog" or "Direct" becomes "Dialog"; the comparison
            // is case-sensitive.
            if (string.IsNullOrWhiteSpace(PrintMode) || (PrintMode != "Dialog" && PrintMode != "Direct"))
                PrintMode = "Dialog";
            if (CertificateTextRules == null) CertificateTextRules = new List<CertificateTextRule>();
            // Drops null rules, rules with a non-positive place and rules with blank text, then
            // orders the rest by FromPlace and then ToPlace. For example, rules (3-5), (1-2),
            // (0-1) become (1-2), (3-5).
            CertificateTextRules = CertificateTextRules.Where(x => x != null && x.FromPlace > 0 && x.ToPlace > 0 && !string.IsNullOrWhiteSpace(x.Text)).OrderBy(x => x.FromPlace).ThenBy(x => x.ToPlace).ToList();
            if (CertificateBodyWinner == null) CertificateBodyWinner = "";
            if (CertificateBodyStandard == null) CertificateBodyStandard = "";
            if (CertificateBodyParticipation == null) CertificateBodyParticipation = "";
            if (CertificateBodyTeam == null) CertificateBodyTeam = "";

            // Runs after the earlier normalization, so an instance below version 9 ends up at 9
            // with the dual stand view turned on.
            if (SchemaVersion < 9)
            {
                EnableDualStandView = true;
                SchemaVersion = 9;
            }
        }
    }
}
