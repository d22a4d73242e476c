/*
 * Builds a catalog of shooting discipline profiles for a single federation and hands each one to
 * AddProfile. AddAdmiralProfile fills in a fully numeric handgun profile from its arguments.
 * AddGenericDsuCatalog walks fixed pipe-delimited specification lists and passes each one to
 * AddGenericDsuProfile, which creates a placeholder with no scoring. ApplyVerifiedDsuProfileFacts
 * then rewrites the scoring fields by code before the profile is added. It calls
 * SetNumericDsuProfile for equal-series scoring and SetSpecialDsuProfile for totals that a
 * per-shot maximum cannot express. AddGenericDsuProfile adds nothing when the disciplines
 * dictionary already holds the built key.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Every one of the series×shots shots scores at most 10, so fired and counted shots are
        /// equal and the maximum is their product times 10. For example, series 5 and shots 6 give
        /// 30 shots and a maximum of 300. Position, calibers and the scoring sentence appended to
        /// the description are the same for every call. Unlike the generic path, nothing here
        /// checks for an existing key before AddProfile.
        /// </summary>
        private void AddAdmiralProfile(string code, string name, string distance, int series, int shots, string time, string target, string description)
        {
            AddProfile(new DisciplineProfile
            {
                Federation = "DSU",
                WeaponType = "Kurzwaffe",
                Code = code,
                Name = name,
                Distance = distance,
                SeriesCount = series,
                ShotsPerSeries = shots,
                MaxPerShot = 10,
                Position = "stehend freihändig, beidhändig",
                Calibers = "GK-Pistole: 9 mm Luger, 9 mm kurz, .40 S&W, .45 ACP, 7,65 mm/.32 ACP; GK-Revolver: .38 Special/.357 Magnum; KK: .22 lfB",
                TimeText = time,
                Targets = target,
                Description = description + " Wertung: weißer Innenbereich 10 Punkte, grüner Trefferbereich 5 Punkte, sonst 0. Keine Trennung nach Geschlecht, Altersgruppe oder Kaliber; Klassen nach Pistole/Revolver, GK/KK und Visierung.",
                RuleStatus = "Aktuelles undatiertes DSU-Ergänzungsblatt; online geprüft 07.09.2026; PDF-Metadaten 2024",
                DetailLevel = DisciplineDetailLevel.NumericScoring,
                TotalShotsFired = series * shots,
                CountedShots = series * shots,
                MaximumResult = series * shots * 10m
            });
        }

        /// <summary>
        /// Each specification has five pipe-separated fields: code, name, distance, a number and
        /// targets. The weapon type comes from the list a string belongs to, except in the
        /// black-powder list. Strings are processed in list order, so a later string whose key
        /// already exists is dropped.
        /// </summary>
        private void AddGenericDsuCatalog()
        {
            foreach (string specification in new[] {
                "K3|Kurzwaffe 3|25 m|31|B2",
                "K2LV|Kurzwaffe 2 Leuchtpunkt|10 m / 15 m|20|B2",
                "K13|Kurzwaffe 13|25 m|5|A2",
                "K13LV|Kurzwaffe 13 Leuchtpunkt|25 m|5|A2",
                "K14LV|Kurzwaffe 14 Leuchtpunkt|5 / 10 / 15 / 20 / 25 m|25|B2",
                "K15|Kurzwaffe 15|25 m|4|A2",
                "K15LV|Kurzwaffe 15 Leuchtpunkt|25 m|4|A2",
                "K17P/DAO|Kurzwaffe 17 Pistole DAO|5–25 m|3|A2",
                "K17/P/DA|Kurzwaffe 17 Pistole DA|5–25 m|3|A2",
                "K17/R|Kurzwaffe 17 Revolver|5–25 m|3|A2",
                "K24LV|Kurzwaffe 24 Leuchtpunkt|25 m|30|B2",
                "K27LV|Kurzwaffe 27 Leuchtpunkt|25 m|30|B2",
                "K36LV|Kurzwaffe 36 Leuchtpunkt|5–25 m|48|B2",
                "KP/R|Kurzwaffe Kombi Pistole/Revolver|25 m|8|A2",
                "KPEL|Präzisions-Einzelladerpistole Langdistanz|50 m|6|B2"})
                AddGenericDsuProfile(specification, "Kurzwaffe");

            foreach (string specification in new[] {
                "LDG1|Dienstsportgewehr 100 m|100 m|20|B2",
                "LDG2|Dienstsportgewehr 300 m|300 m|20|ISSF 300 m",
                "LDG3|Aufgerüstetes Dienstsportgewehr 300 m|300 m|20|ISSF 300 m",
                "LKS1|Klassisches Scheibengewehr 100 m|100 m|20|B2",
                "LEL1|Einzelladergewehr 50 m|50 m|20|B3/B4",
                "LEL2|Einzelladergewehr 100 m|100 m|20|B2",
                "LEM1|Einzellader-Matchgewehr 50 m|50 m|20|UIT KK",
                "LEM2|Einzellader-Matchgewehr 100 m|100 m|20|UIT Präzision",
                "LEM3|Einzellader-Matchgewehr 300 m|300 m|20|ISSF 300 m",
                "LEZ1|Einzelladergewehr Zielfernrohr 50 m|50 m|20|B5/B3",
                "LEZ2|Einzelladergewehr Zielfernrohr 100 m|100 m|20|B3",
                "LEZ3|Einzelladergewehr Zielfernrohr 300 m|300 m|6|Quigly",
                "LLA|Lever Action Repetiergewehr|50 m|20|B3",
                "LRG1|Repetiergewehr 50 m|50 m|20|B4/B2",
                "LRG2|Repetiergewehr 100 m|100 m|20|B2",
                "LRI1|Repetiergewehr Intervall 50 m|50 m|20|B4/B2",
                "LRI2|Repetiergewehr Intervall 100 m|100 m|20|B2",
                "LRZ1|Repetiergewehr Zielfernrohr 50 m|50 m|20|B5/B3",
                "LRZ2|Repetiergewehr Zielfernrohr 100 m|100 m|20|B3",
                "LPER1|Zielfernrohr Präzision 100 m|100 m|20|B5 Präzision",
                "LPER2|Zielfernrohr Präzision 300 m|300 m|20|B3",
                "LPER3|Kleinkaliber 100 m ZF|100 m|20|BDS 50 ZF",
                "LRMoV1|Repetiergewehr Mehrdistanz 50 m|50 m|35|B2",
                "LRMoV2|Repetiergewehr Mehrdistanz 100 m|100 m|30|B2",
                "LRMZ1|Repetiergewehr Mehrdistanz ZF 50 m|50 m|35|B3",
                "LRMZ2|Repetiergewehr Mehrdistanz ZF 100 m|100 m|30|B3",
                "LHG1|Halbautomatisches Gewehr 50 m|50 m|20|B4/B3",
                "LHG2|Halbautomatisches Gewehr 100 m|100 m|20|B2",
                "LHZ1|Halbautomatisches Gewehr ZF 50 m|50 m|20|B5/B4",
                "LHZ2|Halbautomatisches Gewehr ZF 100 m|100 m|20|B3",
                "LPH1|Halbautomatisches ZF-Gewehr Präzision 100 m|100 m|20|B5 Präzision",
                "LPH2|Halbautomatisches ZF-Gewehr Präzision 300 m|300 m|20|B3",
                "LHMoV1|Halbautomatisches Gewehr Mehrdistanz 50 m|50 m|35|B2",
                "LHMoV2|Halbautomatisches Gewehr Mehrdistanz 100 m|100 m|30|B2",
                "LHMZ1|Halbautomatisches Gewehr Mehrdistanz ZF 50 m|50 m|35|B3",
                "LHMZ2|Halbautomatisches Gewehr Mehrdistanz ZF 100 m|100 m|30|B3",
                "LPERH1|Bullseye Zentralfeuer|100 m|40|Biathlon-Luftgewehr"})
                AddGenericDsuProfile(specification, "Langwaffe");

            foreach (string specification in new[] {
                "LF1|Flintenübung F1|Mehrdistanz|1|IPSC",
                "LF2|Flintenübung F2|Mehrdistanz|13|IPSC",
                "LF3|Flintenübung F3|50 m|20|B2",
                "LF4|Flintenübung F4|25 m|20|B2",
                "LF5|Flintenübung F5|Mehrdistanz|1|IPSC",
                "LKFT|Klassische Flinte Trap|Trap|25|Wurfscheibe"})
                AddGenericDsuProfile(specification, "Flinte");

            // This list covers two weapon types, so the type is chosen per code instead of per
            // list.
            foreach (string specification in new[] {
                "SVPP|Perkussionspistole|25 m|10|UIT Präzision",
                "SVPR1|Perkussionsrevolver geschlossen|25 m|10|UIT Präzision",
                "SVPR2|Perkussionsrevolver offen|25 m|10|UIT Präzision",
                "SVSP|Steinschlosspistole|25 m|10|UIT Präzision",
                "SVPG1|Perkussionsscheibengewehr 50 m|50 m|10|UIT Präzision",
                "SVPG2|Perkussionsjagdgewehr 50 m|50 m|10|Sitzender Fuchs",
                "SVOG|Vorderlader-Ordonnanzgewehr 100 m|100 m|10|UIT Präzision",
                "SVFG|Vorderlader-Freigewehr 100 m|100 m|10|UIT Präzision",
                "SVSG1|Steinschlossgewehr 50 m|50 m|10|UIT Präzision",
                "SVSG2|Steinschlossgewehr 100 m|100 m|10|UIT Präzision",
                "SVSM|Steinschlossmuskete 50 m|50 m|10|Militärscheibe",
                "SHG|Schwarzpulver-Hinterladergewehr 50 m|50 m|10|UIT Präzision",
                "SHSA|Schwarzpulver Single Action Revolver|25 m|20|B2",
                "SHKE1|Klassisches Einzelladergewehr geschlossene Visierung|50 m|10|UIT Präzision",
                "SHKE2|Klassisches Einzelladergewehr offene Visierung|50 m|10|Stehender Keiler",
                "SHKE3|Klassisches Einzelladergewehr Quigley 300 m|300 m|3|Quigley 300",
                "SHFR|Frühe Repetiergewehre Schwarzpulver|50 m|20|B2"})
            {
                // The code is split out here only to pick the weapon type; AddGenericDsuProfile
                // splits the whole string again itself.
                string blackPowderCode = specification.Split('|')[0];
                // The match ignores case. "SHSA" is in the set and becomes
                // Schwarzpulver-Hinterlader, while "SVPP" is not and becomes Vorderlader.
                string blackPowderWeaponType = new[] { "SHG", "SHSA", "SHKE1", "SHKE2", "SHKE3", "SHFR" }.Contains(blackPowderCode, StringComparer.OrdinalIgnoreCase)
                    ? "Schwarzpulver-Hinterlader" : "Vorderlader";
                AddGenericDsuProfile(specification, blackPowderWeaponType);
            }
        }

        private void AddGenericDsuProfile(string specification, string weaponType)
        {
            var parts = specification.Split('|');
            // Strings with fewer than five fields are skipped without notice, and any fields after
            // the fifth are never read.
            if (parts.Length < 5) return;
            // The key includes the weapon type, so the same code under a different weapon type
            // makes a separate entry.
            string key = BuildDisciplineKey("DSU", weaponType, parts[0]);
            // An existing key leaves the earlier profile untouched and skips the scoring
            // corrections as well.
            if (disciplines.ContainsKey(key)) return;
            // The profile starts with zero series, shots and per-shot maximum plus generic rule
            // text. TotalShotsFired, CountedShots, MaximumResult and DetailLevel are not set here.
            // Codes the scoring switch does not match keep these defaults and the "no automatic
            // scoring" mode.
            var profile = new DisciplineProfile
            {
                Federation = "DSU",
                WeaponType = weaponType,
                Code = parts[0],
                Name = parts[1],
                Distance = parts[2],
                SeriesCount = 0,
                ShotsPerSeries = 0,
                MaxPerShot = 0m,
                TimeText = "gemäß DSU-Sporthandbuch und Ausschreibung",
                Position = "gemäß DSU-Sporthandbuch",
                Calibers = "gemäß DSU-Kaliber- bzw. Wertungsklasse",
                Targets = parts[4],
                Description = "Offizielle Identität aus dem DSU-Sporthandbuch. Nur codeweise bestätigte, im W-Gleichserienmodell verlustfrei darstellbare Wertungen werden automatisch vorbelegt.",
                RuleStatus = "DSU-Sporthandbuch 2018 – für W-1.1.0.1 codeweise geprüft",
                ScoringMode = "Keine automatische Wertung, solange der Ablauf nicht verlustfrei im W-Modell darstellbar ist"
            };
            // This must run before AddProfile so the object that is added already carries the
            // code-specific distances, names, targets and scoring.
            ApplyVerifiedDsuProfileFacts(profile);
            AddProfile(profile);
        }

        /// <summary>
        /// Every shot counts, so counted shots equal fired shots and the maximum is series × shots
        /// × per-shot maximum. For example, 4 series of 5 at 10 give 20 shots and a maximum of 200.
        /// This replaces the placeholder ScoringMode text.
        /// </summary>
        private static void SetNumericDsuProfile(DisciplineProfile profile, int series, int shotsPerSeries, decimal maxPerShot)
        {
            profile.SeriesCount = series;
            profile.ShotsPerSeries = shotsPerSeries;
            profile.MaxPerShot = maxPerShot;
            profile.TotalShotsFired = series * shotsPerSeries;
            profile.CountedShots = series * shotsPerSeries;
            profile.MaximumResult = series * shotsPerSeries * maxPerShot;
            profile.DetailLevel = DisciplineDetailLevel.NumericScoring;
            profile.ScoringMode = "Gleichserienwertung; Ablauf und Ausschreibung zusätzlich prüfen";
        }

        /// <summary>
        /// Used where the series×shots model cannot hold the format. The per-series fields are
        /// zeroed, the totals are stored as given and DetailLevel becomes Unstructured. Counted
        /// shots may therefore be fewer than fired shots, as with 13 fired and 10 counted for the
        /// muzzle-loader codes.
        /// </summary>
        private static void SetSpecialDsuProfile(DisciplineProfile profile, int totalShots, int countedShots, decimal maximumResult, string scoringMode)
        {
            profile.SeriesCount = 0;
            profile.ShotsPerSeries = 0;
            profile.MaxPerShot = 0m;
            profile.TotalShotsFired = totalShots;
            profile.CountedShots = countedShots;
            profile.MaximumResult = maximumResult;
            profile.DetailLevel = DisciplineDetailLevel.Unstructured;
            profile.ScoringMode = scoringMode;
        }

        private static void ApplyVerifiedDsuProfileFacts(DisciplineProfile profile)
        {
            // The first switch sets scoring by exact, case-sensitive code match. Codes it does not
            // list, such as LPER1 or LRMoV1, keep the placeholder scoring.
            switch (profile.Code)
            {
                case "K2LV":
                    SetNumericDsuProfile(profile, 4, 5, 10m); break;
                case "K13":
                case "K13LV":
                    profile.Distance = "5 / 10 / 15 / 20 / 25 m";
                    // At one point per shot, 10 series of 5 give 50 shots and a maximum of 50; the
                    // distance text is widened to the five stages.
                    SetNumericDsuProfile(profile, 10, 5, 1m); break;
                case "K14LV":
                    SetNumericDsuProfile(profile, 5, 5, 10m); break;
                case "K17P/DAO": case "K17/P/DA": case "K17/R":
                    profile.Distance = "5 / 10 / 15 / 20 / 25 m";
                    // 6 series of 5 at one point give 30 shots and a maximum of 30 for all three
                    // K17 variants.
                    SetNumericDsuProfile(profile, 6, 5, 1m); break;
                case "K24LV":
                case "K27LV":
                    SetNumericDsuProfile(profile, 6, 5, 10m); break;
                case "KP/R":
                    profile.Distance = "Pistole 25/20/10/5 m; Revolver 25/20/15/10 m";
                    // 8 series of 5 at 2 points give 40 shots and a maximum of 80, with separate
                    // distance sequences for pistol and revolver in one text.
                    SetNumericDsuProfile(profile, 8, 5, 2m); break;
                case "KPEL":
                    profile.Distance = "Gruppe 1: 25/50 m; Gruppe 2: 50/100 m";
                    // 2 series of 10 at 3 points give 20 shots and a maximum of 60.
                    SetNumericDsuProfile(profile, 2, 10, 3m); break;
                case "LDG1": case "LDG2": case "LDG3": case "LEL1": case "LEM1":
                case "LEM2": case "LEZ1": case "LEZ2": case "LLA": case "LRI1":
                case "LRI2": case "LRZ1": case "LRZ2": case "LHG1": case "LHG2":
                case "LHZ1": case "LHZ2":
                    // This one group of codes shares the 4×5 layout at 10 points, giving 20 shots
                    // and a maximum of 200.
                    SetNumericDsuProfile(profile, 4, 5, 10m); break;
                case "LKS1": case "LEL2": case "LRG1": case "LRG2":
                    // 2 series of 10 at 10 points also give 20 shots and a maximum of 200, but in
                    // a different series layout.
                    SetNumericDsuProfile(profile, 2, 10, 10m); break;
                case "LRMoV2": case "LRMZ2": case "LHMoV2": case "LHMZ2":
                    SetNumericDsuProfile(profile, 6, 5, 10m); break;
                case "LEZ3":
                    // A single series of 20 at 3 points gives a maximum of 60.
                    SetNumericDsuProfile(profile, 1, 20, 3m); break;
                case "LPERH1":
                    // 2 series of 10 at 20 points per shot give a maximum of 400.
                    SetNumericDsuProfile(profile, 2, 10, 20m); break;
                case "LF3":
                case "LF4":
                    SetNumericDsuProfile(profile, 4, 5, 10m); break;
                case "SHSA":
                    SetNumericDsuProfile(profile, 2, 10, 10m); break;
                case "SHFR":
                    SetNumericDsuProfile(profile, 4, 5, 10m); break;
                case "K3":
                    profile.Distance = "15 m";
                    profile.Targets = "DSU-Ringscheibe B2 sowie 6 große und 10 kleine Metallziele";
                    // This replaces both the distance and the target text taken from the
                    // specification. The totals of 26 shots and a 310 maximum are given directly
                    // because plate and ring scoring are mixed.
                    SetSpecialDsuProfile(profile, 26, 26, 310m, "Klappfall-/Plate- und Ringwertung; nicht als einheitlicher Maximalwert je Schuss darstellbar");
                    break;
                case "K15": case "K15LV":
                    profile.Distance = "5 / 10 / 15 / 20 / 25 m";
                    // The 40 shots and maximum of 40 are stored as totals, since the 2- and 3-shot
                    // stages do not form equal series.
                    SetSpecialDsuProfile(profile, 40, 40, 40m, "16 Zeitabschnitte mit wechselnd 2 oder 3 Schuss; manuelle Parameter erforderlich");
                    break;
                case "K36LV":
                    // 48 shots with a stored maximum of 480.
                    SetSpecialDsuProfile(profile, 48, 48, 480m, "Ringwertung bis 450 plus Zeitwertung; manuelle Parameter erforderlich");
                    break;
                case "LF1":
                    profile.Distance = "50 / 35 / 25 / 15 m";
                    // LF1 passes 0 as its maximum result, as do LF5 and LKFT further down.
                    SetSpecialDsuProfile(profile, 20, 20, 0m, "Zonen 5/3/1 mit Zeitfaktor; manuelle Parameter erforderlich");
                    break;
                case "LF2":
                    profile.Distance = "50 / 35 / 25 / 15 m";
                    SetSpecialDsuProfile(profile, 20, 20, 130m, "Zonen 5/3/1 mit Zeitwertung; manuelle Parameter erforderlich");
                    break;
                case "LF5":
                    profile.Distance = "25 / 20 / 15 / 10 m";
                    SetSpecialDsuProfile(profile, 20, 20, 0m, "Zonen 5/3/1 mit Zeitfaktor; manuelle Parameter erforderlich");
                    break;
                case "LKFT":
                    profile.Distance = "76 m ± 1 m";
                    // LKFT also stores zero fired and counted shots, since the format depends on
                    // the announcement.
                    SetSpecialDsuProfile(profile, 0, 0, 0m, "Zwei offizielle Formate: 5×5 oder 3×15 Doubletten; Auswahl nach Ausschreibung");
                    break;
                case "SVPP": case "SVPR1": case "SVPR2": case "SVSP": case "SVPG1":
                case "SVPG2": case "SVOG": case "SVFG": case "SVSG1": case "SVSG2":
                case "SVSM": case "SHG": case "SHKE1": case "SHKE2":
                    // 13 shots are fired, the best 10 count, and 10 × 10 gives the stored maximum
                    // of 100.
                    SetSpecialDsuProfile(profile, 13, 10, 100m, "13 Schuss, die besten 10 werden gewertet; manuelle Parameter erforderlich");
                    break;
                case "SHKE3":
                    // The same 13/10 shot count, but with 3 points per counted shot, giving 30.
                    SetSpecialDsuProfile(profile, 13, 10, 30m, "13 Schuss, beste 10; Feldwertung 3/2/1; manuelle Parameter erforderlich");
                    break;
            }

            // The second switch runs after the first, so its text changes win. For codes in both
            // switches, such as LRMoV2 or SHKE1, the scoring from the first switch stays and only
            // distance or name changes. LRMoV1, LRMZ1, LHMoV1 and LHMZ1 get a distance here but
            // keep the placeholder scoring.
            switch (profile.Code)
            {
                case "LRMZ1": case "LHMZ1": case "LRMoV1": case "LHMoV1":
                    profile.Distance = "50 / 40 / 30 / 20 m";
                    break;
                case "LRMZ2": case "LHMZ2": case "LRMoV2": case "LHMoV2":
                    profile.Distance = "100 / 50 / 25 m";
                    break;
                case "LLA":
                    profile.Name = "Lever-Action- und Slide-Action-Repetiergewehr 50 m";
                    profile.Calibers = "DSU-Gruppen 1–4; Gruppe 4 laut Detailregel und offizieller Pokalliste 2026, Kapitelübersicht abweichend";
                    // LLA is the only profile given a SourceStatus in this catalog.
                    profile.SourceStatus = "Offizieller interner Quellenkonflikt zu Gruppe 4 sichtbar dokumentiert";
                    break;
                case "LRG1": case "LRI1":
                    // This replaces the "B4/B2" target text from the specification.
                    profile.Targets = "B4";
                    break;
                case "LEZ1": case "LRZ1":
                    // This replaces the "B5/B3" target text from the specification.
                    profile.Targets = "B5";
                    break;
                case "SVPR1":
                    profile.Name = "Perkussionsrevolver geschlossener Rahmen (gR.)";
                    break;
                case "SVPR2":
                    profile.Name = "Perkussionsrevolver offener Rahmen (oR.)";
                    break;
                case "SHKE1": case "SHKE2":
                    // This overrides the 50 m from the specification after the special scoring was
                    // applied in the first switch.
                    profile.Distance = "100 m";
                    break;
            }
        }
    }
}
