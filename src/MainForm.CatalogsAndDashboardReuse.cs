/*
 * Registers shooting-discipline profiles for two federations in the shared disciplines dictionary.
 * It also manages how a reusable form instance is saved, reloaded and released when a dashboard
 * hosts it. Both catalog methods build DisciplineProfile objects and pass each one through
 * AddProfile, which keys it by federation, weapon type and code, so a later profile with the same
 * three values replaces an earlier one. The dashboard members share the dashboardReusableInstance
 * flag, hasUnsavedChanges, the participant draft and the current competition. Shutdown and
 * disconnect preparation try to persist pending input and report failure through an out message,
 * network-mode reload reloads only when no client-side edits would be lost, and release tears down
 * the timer, lock and event subscription before disposing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each entry here is one of two shapes. Structured entries have SeriesCount 1, a fixed
        /// shot count, MaxPerShot 10 and DetailLevel left at its default. Unstructured entries set
        /// all three counts to 0 and DetailLevel to Unstructured, because their program must be
        /// entered manually. Every call uses a different code, so each call adds its own entry.
        /// </summary>
        private void AddBssbCatalog()
        {
            // The program text describes eight series of five shots, but the entry models them as
            // a single series of 40 shots (8 × 5 = 40), each worth at most 10.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Druckluft", Code = "B.01",
                Name = "Mehrschüssiges Luftgewehr 10 m", Distance = "10 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "4,5 mm", TimeText = "8 Serien à 5 Schuss, je 20 Sekunden",
                Targets = "Klappscheiben, Scheibe Nr. 9 modifiziert",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            // Sets SeriesCount, ShotsPerSeries and MaxPerShot to 0 together with DetailLevel
            // Unstructured, so this entry carries no scoring figures of its own. Its Description
            // asks for the scoring to be entered by hand before saving.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Druckluft", Code = "B.07",
                Name = "Luftgewehr 50 m", Distance = "50 m", SeriesCount = 0,
                ShotsPerSeries = 0, MaxPerShot = 0, Position = "gemäß BSSB-Regelheft",
                Calibers = "4,5 mm", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft", DetailLevel = DisciplineDetailLevel.Unstructured,
                Description = "Offizieller Quellenkonflikt: Das Gesamtregelheft verweist auf mehrere DSB-Programme, die Liste B nennt abweichend ein festes 3×20-Programm. Wertung vor dem Speichern nach Regelheft und Ausschreibung manuell eintragen.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 / Liste B 08.07.2025 – Quellenkonflikt, keine automatische Wertung"
            });

            // B.08 and B.09 carry identical scoring parameters (1 × 30, at most 10 per shot) and
            // differ only in code, name and distance, so they land under separate keys.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.08",
                Name = "Zielfernrohrgewehr 50 m", Distance = "50 m", SeriesCount = 1,
                ShotsPerSeries = 30, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.09",
                Name = "Zielfernrohrgewehr 100 m", Distance = "100 m", SeriesCount = 1,
                ShotsPerSeries = 30, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            // Distance is free text, as in B.10 through B.14: it can hold a reference phrase
            // instead of a measured range without affecting the numeric fields.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.10",
                Name = "Wehrmanngewehr", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 30, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            // B.11 through B.14 share the same structured shape of one series of 40 shots, each
            // capped at 10.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.11",
                Name = "Bayerisches Ordonnanzgewehr", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.12",
                Name = "Unterhebel A (Lever Action)", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.13",
                Name = "Unterhebel B (Lever Action)", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.14",
                Name = "Unterhebel C (Lever Action)", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            // Keeps the structured 1 × 40 shape although its Description states that other
            // parameters are open, because DetailLevel is not set to Unstructured here. Only the
            // shot count is pinned down by the numeric fields.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.15",
                Name = "KK-Mehrladergewehr", Distance = "gemäß BSSB-Regelheft", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "gemäß BSSB-Regelheft",
                Calibers = ".22 l.r.", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "40 Schuss sind bestätigt; weitere Parameter widersprechen sich in offiziellen BSSB-Quellen und bleiben ausdrücklich offen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });

            // A variant profile whose Distance string lists two ranges in one value. Its counts
            // stay 0 because the Description allows 15 or 30 shots, which cannot be expressed as
            // one fixed count.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.16",
                Name = "Feuerstutzen", Distance = "100 m / 130 m", SeriesCount = 0,
                ShotsPerSeries = 0, MaxPerShot = 0, Position = "stehend",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Offizielle Varianten: 15 oder 30 Schuss auf 100 m oder 130 m. Wertung und Distanz nach Ausschreibung manuell festlegen.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Variantenprofil, keine automatische Wertung",
                DetailLevel = DisciplineDetailLevel.Unstructured
            });

            // Same variant pattern as B.16: two distances in one Distance string, counts 0 and
            // DetailLevel Unstructured, so the scoring comes from manual entry.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Langwaffe", Code = "B.17",
                Name = "Traditioneller Zimmerstutzen", Distance = "10 m / 15 m", SeriesCount = 0,
                ShotsPerSeries = 0, MaxPerShot = 0, Position = "stehend",
                Calibers = "4,65 mm", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Offizielle Distanzvarianten: 10 m oder 15 m. Wertung und Distanz nach Ausschreibung manuell festlegen.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Variantenprofil, keine automatische Wertung",
                DetailLevel = DisciplineDetailLevel.Unstructured
            });

            // Unstructured because the Description allows either 30 or 60 shots. Any single
            // ShotsPerSeries value would be wrong for one of the two variants.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Druckluft", Code = "B.20",
                Name = "Mehrschüssige Luftpistole 10 m", Distance = "10 m", SeriesCount = 0,
                ShotsPerSeries = 0, MaxPerShot = 0, Position = "stehend freihändig",
                Calibers = "4,5 mm", TimeText = "gemäß BSSB-Regelheft",
                Targets = "BSSB/DSB-Mehrschussscheibe",
                Description = "Offizielle Varianten: 30 oder 60 Schuss. Wertung vor dem Speichern nach Ausschreibung manuell festlegen.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Variantenprofil, keine automatische Wertung",
                DetailLevel = DisciplineDetailLevel.Unstructured
            });

            // Structured like B.01: one series of 40 shots at up to 10 each, with only the caliber
            // text pointing to the rule book.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.21",
                Name = "Großkaliber-Kombinationswettbewerb", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "Großkaliber gemäß Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            // B.24, B.26, B.29 and B.31 pair structured counts with a Description warning about
            // conflicting parameters. The counts still apply, because DetailLevel keeps its
            // default.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.24",
                Name = "Ordonnanzpistole/-revolver", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Offizielle Quellen widersprechen sich bei Programmparametern; vor Nutzung Ausschreibung prüfen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });

            // One of the two 60-shot entries in this catalog (with B.30): one series of 60 shots,
            // each worth at most 10.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.25",
                Name = "Großkalibersportpistole 25 m", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 60, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "60 Schuss sind bestätigt; weitere Parameter widersprechen sich in offiziellen BSSB-Quellen und bleiben ausdrücklich offen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.26",
                Name = "Alte Scheibenpistole", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 30, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Offizielle Quellen widersprechen sich bei Programmparametern; vor Nutzung Ausschreibung prüfen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });

            // B.27 and B.28 differ only in code, name and caliber text. Their shot program,
            // position and target text are identical.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.27",
                Name = "KK-Klappscheibe 25 m", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = ".22 l.r.", TimeText = "gemäß BSSB-Regelheft",
                Targets = "BSSB-Klappscheiben",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.28",
                Name = "GK-Klappscheibe 25 m", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "Großkaliber gemäß Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "BSSB-Klappscheiben",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Grundprofil"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.29",
                Name = "BSSB Sportrevolver KK", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = ".22 l.r.", TimeText = "gemäß BSSB-Regelheft",
                Targets = "gemäß BSSB-Regelheft",
                Description = "Offizielle Quellen widersprechen sich bei Programmparametern; vor Nutzung Ausschreibung prüfen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });

            // Second 60-shot entry. Its RuleStatus marks the shot count as the checked value,
            // while time and caliber stay reference texts.
            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.30",
                Name = "BSSB Schnellfeuerpistole", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 60, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "BSSB-Klapp-/Schnellfeuerscheiben",
                Description = "60 Schuss gemäß bestätigtem BSSB-Programm; Ausschreibung zusätzlich prüfen.",
                RuleStatus = "BSSB-Regelheft, Stand 11/2025 – Schusszahl codeweise geprüft"
            });

            AddProfile(new DisciplineProfile
            {
                Federation = "BSSB", WeaponType = "Kurzwaffe", Code = "B.31",
                Name = "BSSB Klappscheibe für Reflexvisier", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 40, MaxPerShot = 10, Position = "stehend freihändig",
                Calibers = "gemäß BSSB-Regelheft", TimeText = "gemäß BSSB-Regelheft",
                Targets = "BSSB-Klappscheiben",
                Description = "Offizielle Quellen widersprechen sich bei Programmparametern; vor Nutzung Ausschreibung prüfen.",
                RuleStatus = "BSSB Liste B 08.07.2025 / Gesamtregelheft 11/2025 – Quellenkonflikt sichtbar"
            });
        }

        /// <summary>
        /// Adds 14 structured profiles and then runs the loop at the end over exactly these codes.
        /// After the call, each of them is therefore a non-selectable entry with zero counts and no
        /// stages. The scoring values written in the initializers below do not survive the method.
        /// </summary>
        private void AddBdmpCatalog()
        {
            // DP 1 through DR 1 share one shape: 25 m, one series of 20 shots, at most 10 per
            // shot, with the same target text.
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "DP 1",
                Name = "Dienstpistole 1", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m/50m Pistole",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "DP 2",
                Name = "Dienstpistole 2", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m/50m Pistole",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "DP 3",
                Name = "Dienstpistole 3", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m/50m Pistole",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "DR 1",
                Name = "Dienstrevolver 1", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m/50m Pistole",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "SP",
                Name = "Sportpistole", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m/50m Pistole",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            // SP 3 and SP 4 repeat the SP parameters and differ from SP only in the target text.
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "SP 3",
                Name = "Sportpistole 3", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m Duell",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Kurzwaffe", Code = "SP 4",
                Name = "Sportpistole 4", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "ISSF 25m Duell",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            // SG 1 and CISM 100 share the 100 m target text, and SG 2 and CISM 300 share the 300 m
            // one. Their codes differ, so all four get separate keys.
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = "SG 1",
                Name = "Sportgewehr 1", Distance = "100 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 1, 100 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = "SG 2",
                Name = "Sportgewehr 2", Distance = "300 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 2 / ISSF 300 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = "CISM 100",
                Name = "CISM-Gewehr 100 m", Distance = "100 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 1, 100 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = "CISM 300",
                Name = "CISM-Gewehr 300 m", Distance = "300 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = "gemäß Disziplin", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 2 / ISSF 300 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });

            // The three .30 M1 entries differ by distance and code suffix, giving three separate
            // dictionary keys for the same caliber.
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = ".30 M1 25",
                Name = ".30 M1 Carbine 25 m", Distance = "25 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = ".30 Carbine", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 1, reduziert für 25 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = ".30 M1 50",
                Name = ".30 M1 Carbine 50 m", Distance = "50 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = ".30 Carbine", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 1, reduziert für 50 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });
            AddProfile(new DisciplineProfile
            {
                Federation = "BDMP", WeaponType = "Langwaffe", Code = ".30 M1 100",
                Name = ".30 M1 Carbine 100 m", Distance = "100 m", SeriesCount = 1,
                ShotsPerSeries = 20, MaxPerShot = 10, Position = "gemäß BDMP-Sportordnung",
                Calibers = ".30 Carbine", TimeText = "gemäß BDMP-Sportordnung",
                Targets = "BDMP-Scheibe Nr. 1, 100 m",
                Description = "Strukturierter Katalogeintrag. Verbindlich sind die aktuelle Sportordnung und die konkrete Ausschreibung.",
                RuleStatus = "BDMP-Sportordnung 24.02.2026 – Scheibenzuordnung geprüft, Detailablauf gemäß Disziplinteil"
            });

            // Lists exactly the 14 codes added above, so every profile this method just registered
            // matches the filter below.
            string[] legacyAliases =
            {
                "DP 1", "DP 2", "DP 3", "DR 1", "SP", "SP 3", "SP 4", "SG 1",
                "SG 2", "CISM 100", "CISM 300", ".30 M1 25", ".30 M1 50", ".30 M1 100"
            };
            // Both comparisons ignore case. The filter also catches any profile registered
            // elsewhere with the same federation value and one of these codes, whatever its weapon
            // type. Changing properties of the values does not add or remove keys, so enumerating
            // disciplines.Values while mutating them stays valid. Federation, WeaponType and Code
            // are left untouched, so each profile still matches its key.
            foreach (DisciplineProfile profile in disciplines.Values.Where(profile =>
                string.Equals(profile.Federation, "BDMP", StringComparison.OrdinalIgnoreCase)
                && legacyAliases.Contains(profile.Code, StringComparer.OrdinalIgnoreCase)))
            {
                // Marks the profile as not selectable while leaving it in the dictionary, so it
                // can still be found by its key.
                profile.Selectable = false;
                // The next six assignments zero every scoring figure. For example, DP 1 starts
                // this loop as 1 × 20 at up to 10 per shot and ends with 0 series, 0 shots and a
                // maximum result of 0.
                profile.SeriesCount = 0;
                profile.ShotsPerSeries = 0;
                profile.MaxPerShot = 0;
                profile.TotalShotsFired = 0;
                profile.CountedShots = 0;
                profile.MaximumResult = 0;
                // Unstructured matches the zeroed counts, the same pairing the variant profiles of
                // the other catalog use.
                profile.DetailLevel = DisciplineDetailLevel.Unstructured;
                // Removes any stage definitions, so no structured scoring remains on the profile.
                profile.Stages.Clear();
                profile.Description = "Nicht auswählbarer Historienalias. Gespeicherte Alt-Wettkämpfe behalten ihren eigenen Profil- und Wertungssnapshot.";
                profile.RuleStatus = "BDMP-Altalias – für Neuanlage gesperrt; kanonischen Registercode verwenden";
            }
        }

        /// <summary>
        /// Sets the flag that ReleaseDashboardReusableInstance clears again before it disposes the
        /// form.
        /// </summary>
        internal void EnableDashboardReuse()
        {
            dashboardReusableInstance = true;
        }

        /// <summary>
        /// Returns true when there is nothing to save or everything pending was saved, and false
        /// with a message otherwise. Exceptions from the save steps inside the try block are turned
        /// into false. The draft check before the try block is not covered by it.
        /// </summary>
        internal bool TryPrepareDashboardShutdown(out string failureMessage)
        {
            // Success paths leave the message empty, so callers can show it only after a false
            // result.
            failureMessage = "";
            // A disposed, disposing or read-only form has nothing it is allowed to save, so
            // shutdown may proceed at once.
            if (IsDisposed || Disposing || readOnlyMode)
            {
                return true;
            }

            // The draft state is captured once to choose the save steps. It is queried again after
            // saving to verify the result.
            bool hasDraft = W1805HasParticipantDraft();
            // With neither a draft nor unsaved changes there is nothing to persist.
            if (!hasDraft && !hasUnsavedChanges)
            {
                return true;
            }

            try
            {
                // Pending changes without a current competition have no target. Throwing routes
                // this case into the catch block, so the caller gets the text as failureMessage
                // instead of an exception.
                if (current == null)
                {
                    throw new InvalidOperationException("Der geänderte Wettkampf ist nicht mehr verfügbar und kann deshalb nicht sicher gespeichert werden.");
                }

                // The draft is persisted first. hasUnsavedChanges is read fresh in the next check
                // rather than cached, so if saving the draft leaves the form marked as changed,
                // that change is saved in the same pass.
                if (hasDraft)
                {
                    PersistParticipantDraftForDashboardShutdown();
                }
                if (hasUnsavedChanges)
                {
                    PersistCurrentSilently(true);
                }
                // Both conditions are re-read after saving. A persist call that returns normally
                // but leaves a draft or the unsaved flag behind still counts as a failure.
                if (W1805HasParticipantDraft() || hasUnsavedChanges)
                {
                    throw new InvalidOperationException("Die offenen Eingaben konnten nicht vollständig als Entwurf gespeichert werden.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Holds the message of any exception raised above, including the two
                // InvalidOperationExceptions thrown in this method.
                failureMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds one refusal case in front of the dashboard shutdown path: a client with an
        /// unhealthy connection and pending input fails before any save is attempted.
        /// </summary>
        internal bool TryPrepareClientDisconnect(out string failureMessage)
        {
            // The conditions are evaluated left to right with short-circuiting, so
            // W1805HasParticipantDraft is called only when client mode is selected, the connection
            // is unhealthy and hasUnsavedChanges is false.
            if (W6100MultiUser.ClientModeSelected && !W6100MultiUser.ClientConnectionHealthy
                && (hasUnsavedChanges || W1805HasParticipantDraft()))
            {
                // The message is looked up through the localization helper by key instead of being
                // a fixed string.
                failureMessage = W6400Text.T("NetworkClientPendingOffline");
                return false;
            }
            // In every other case the result of the shutdown preparation is returned, which may
            // persist the draft and the current competition.
            return TryPrepareDashboardShutdown(out failureMessage);
        }

        /// <summary>
        /// Returns true unless the reload throws. Unlike the shutdown preparation, it does not skip
        /// read-only forms.
        /// </summary>
        internal bool TryReloadAfterNetworkModeChange(out string failureMessage)
        {
            failureMessage = "";
            // A form that is being or has been disposed has no state to refresh.
            if (IsDisposed || Disposing)
            {
                return true;
            }
            try
            {
                // The license is evaluated before any branch, so both the offline path and the
                // reload path apply the freshly evaluated state to the UI.
                EvaluateLicense();
                // A client whose connection is unhealthy gets only a UI and status refresh. No
                // reload is attempted, and this still counts as success.
                if (W6100MultiUser.ClientModeSelected && !W6100MultiUser.ClientConnectionHealthy)
                {
                    ApplyLicenseStateToUi();
                    UpdateStatus(W6100MultiUser.StatusMessage);
                    return true;
                }
                // Reloads when not in client mode, or in client mode with nothing pending. A
                // client with unsaved changes or a draft skips the reload, so its local edits are
                // not replaced by the reloaded state.
                if (!W6100MultiUser.ClientModeSelected
                    || (!hasUnsavedChanges && !W1805HasParticipantDraft()))
                {
                    // Passes the open competition's Id, or an empty string when none is open.
                    ReloadAuthoritativeStateAfterGenerationConflict(current == null ? "" : current.Id);
                }
                // The UI refresh runs whether or not the reload happened.
                ApplyLicenseStateToUi();
                UpdateStatus(W6100MultiUser.StatusMessage);
                return true;
            }
            catch (Exception ex)
            {
                // A failed reload blocks further data writes and records the failure text. Nothing
                // in this method clears these fields again.
                dataWriteBlocked = true;
                dataLoadFailure = ex.Message;
                failureMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Ends the reusable lifetime: it clears the flag, stops background synchronization,
        /// releases the participant lock and event subscription, and then disposes the form.
        /// </summary>
        internal void ReleaseDashboardReusableInstance()
        {
            // Cleared before disposal, so the flag is already false while Dispose runs.
            dashboardReusableInstance = false;
            // The timer is stopped and disposed, then set to null, so a second call skips this
            // block.
            if (w6100SyncTimer != null)
            {
                w6100SyncTimer.Stop();
                w6100SyncTimer.Dispose();
                w6100SyncTimer = null;
            }
            // A lock is released only when a competition is open and a participant id is selected,
            // because both ids are needed for the call.
            if (current != null && !string.IsNullOrWhiteSpace(selectedParticipantId))
            {
                W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
            }
            // Unsubscribes the handler, so the localization event no longer holds or calls into
            // this form after it is disposed.
            W500Localization.LanguageChanged -= HandleLanguageChanged;
            // Component.Dispose() calls the virtual Dispose(bool), so any Dispose(bool) override
            // of this form still runs.
            base.Dispose();
        }

        /// <summary>
        /// Every catalog entry goes through here. A null profile throws ArgumentNullException
        /// before any key is built from its fields.
        /// </summary>
        private void AddProfile(DisciplineProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            // Indexer assignment replaces an existing entry under the same key instead of
            // throwing, so registering an equal federation, weapon type and code twice keeps only
            // the later profile.
            disciplines[BuildDisciplineKey(profile.Federation, profile.WeaponType, profile.Code)] = profile;
        }
    }
}
