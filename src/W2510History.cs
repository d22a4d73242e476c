/*
 * Builds and shows a read-only window with the program's development history in one of eight
 * languages. Copies maps a language code to one Copy, which holds everything the window needs in
 * that language: the caption, the close-button label, a notice line, two prose texts, three tab
 * captions and the milestone paragraphs. ForLanguage picks an entry and falls back to German.
 * TextFor turns a level from 0 to 2 into the text of one tab. CreateForm lays out the notice,
 * three tabs and a close button from one entry. Show builds that form for
 * W500Localization.CurrentLanguage, passes it with the owner to
 * W400ThemeManager.ShowDialogPrepared and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Static holder with no instance state: the only data is the read-only Copies table, which is
    /// filled once during type initialization and never changed afterwards, so every call for the
    /// same language reads the same strings.
    /// </summary>
    internal static class W2510History
    {
        /// <summary>
        /// One language's complete set of texts for the history window. Its fields are only
        /// assigned in the object initializers of Copies, and CreateForm and TextFor read them
        /// without any null checks, so a new entry has to fill every field.
        /// </summary>
        private sealed class Copy
        {
            /// <summary>
            /// Window caption. CreateForm appends a fixed suffix to it, and MenuText returns it
            /// unchanged.
            /// </summary>
            internal string Title;
            /// <summary>
            /// Caption of the single button, which closes the window.
            /// </summary>
            internal string Close;
            /// <summary>
            /// Line shown above the tabs. CreateForm adds a fixed version line under it, separated
            /// by CRLF.
            /// </summary>
            internal string Notice;
            /// <summary>
            /// Text of the first tab (level 0 in TextFor). It must not be null, because CreateForm
            /// calls Replace on the result and a null value would throw NullReferenceException.
            /// </summary>
            internal string Short;
            /// <summary>
            /// Text of the second tab (level 1 in TextFor). Paragraphs are separated by a bare
            /// "\n\n", which CreateForm turns into CRLF pairs before showing the text.
            /// </summary>
            internal string Standard;
            /// <summary>
            /// Captions of the three tabs, in the order Short, Standard, Milestones. CreateForm
            /// reads indexes 0 to 2 and also uses each caption as the AccessibleName of its text
            /// box, so every entry needs at least three items or IndexOutOfRangeException follows.
            /// </summary>
            internal string[] Tabs;
            /// <summary>
            /// One string per milestone. Inside each string, a "\n" separates its heading line from
            /// its description. TextFor level 2 joins the strings with a blank line between them. A
            /// null array would make string.Join throw ArgumentNullException.
            /// </summary>
            internal string[] Milestones;
        }

        /// <summary>
        /// Eight entries, keyed de, en, nl, fr, es, pt, ru and el. OrdinalIgnoreCase makes "EN" and
        /// "en" find the same entry without any culture-specific casing, but the match is still on
        /// the whole key, so a region-qualified code such as "en-GB" finds nothing and ends up on
        /// the German fallback. The "de" key must stay, because ForLanguage indexes it directly as
        /// its fallback.
        /// </summary>
        private static readonly Dictionary<string, Copy> Copies = new Dictionary<string, Copy>(StringComparer.OrdinalIgnoreCase)
        {
            { "de", new Copy {
                Title = "Entwicklungshistorie",
                Close = "Schließen",
                Notice = "„Ich“ bedeutet hier: der Entwickler. Frühe Datumsangaben stammen aus der erhaltenen Chronik. Versionsnummern wurden mehrfach neu geordnet.",
                Short = "Der frühe Ansatz war einfach: Wettkämpfe anlegen, Teilnehmer erfassen und Ranglisten ausgeben. Das beschreibt der früheste erhaltene Historieneintrag zu W-1.0.0 vom 09.07.2026.\n\nDaraus entstand eine Windows-Anwendung für Vereine: mit Mitgliedern, Disziplinen, Ergebnissen, Urkunden, Sicherungen, mehreren Arbeitsplätzen und dem Dateiaustausch mit M. M bleibt die verwandte Android-App für persönliche Trainingsdaten.\n\nW-2.5.0.0 ergänzte den freiwilligen OneDrive-Abgleich mit Vorschau, Zusammenführen und Backup. W-2.5.1.0 ergänzt eine kompakte Historie, die einheitliche Versionsanzeige, die vier Kernformate und die abschaltbare Spracheingabe als Goodie ohne zugesicherte Funktion.",
                Standard = "Beginn: Aus dem frühen Dreischritt Wettkampf – Teilnehmer – Rangliste wuchs im Juli 2026 die Vereins- und Wettkampfverwaltung. Die erhaltene Chronik nennt Excel-Meldungen, Mitglieder und Starts, freie Disziplinen, Urkunden, automatische Sicherungen und das lokale Vereinsverzeichnis. Das ursprüngliche Startdatum außerhalb dieser Belege ist nicht gesichert.\n\nAusbau: Im August und September folgten Leistungsentwicklung, klarere Navigation und Feldhilfe, mehr Sprachen, Druck- und Darstellungskorrekturen sowie der Betrieb mehrerer Arbeitsplätze im lokalen Vereinsnetz. Datenprüfung, Wiederherstellung und Schutz vor widersprüchlichen Änderungen wurden schrittweise verstärkt. Handbücher und Flyer erhielten einen eigenen signierten Aktualisierungsweg. Ältere Versionsreihen bleiben erhalten; ihre Nummern allein geben keine zeitliche Reihenfolge an.\n\nJüngere Stände: W-2.1.0.3 erweiterte den bewussten Dateiaustausch mit M und die Auswertungszeiträume. W-2.2.0.0 und W-2.3.0.0 entwickelten den Vorspann, Updateablauf und die Arbeitsplatzverbindung weiter. W-2.5.0.0 ergänzte optionales OneDrive: Vorschau, eigene Konfliktentscheidung und Sicherung vor der Übernahme. Programmupdates kommen weiterhin über die Homepage.\n\nDieser Stand W-2.5.1.0 ergänzt die verständliche Historie, einheitliche Versionsangaben und formatabhängige Export-/Importwege für XLSX, CSV, JSON und PDF. Sprache ist ein abschaltbares Goodie ohne zugesicherte Funktion. Eine technische Prüfung ersetzt keine Prüfung an echten Windows-Rechnern und mit Microsoft-Konten.",
                Tabs = new[] { "Kurz", "Überblick", "Meilensteine" },
                Milestones = new[] {
                    "09.07.2026 · W-1.0.0\nFrühester erhaltener Historieneintrag: Wettkampf anlegen, Teilnehmer erfassen und Ranglisten ausgeben. Der tatsächliche Projektbeginn ist damit nicht unabhängig bewiesen.",
                    "12.–16.07.2026 · W-1.5.0 bis W-4.0.0\nExcel-Meldungen, Mitglieder und Starts, freie Disziplinen, Urkunden, Sicherungen, Vereinsverzeichnis und feste Feldkennungen erscheinen in der Chronik.",
                    "27.07.–14.08.2026 · ältere W-B-/W-1.8-/W-2.0-Reihen\nVereinszuordnung, Leistungszentrum, Katalogzentrum, Hilfe, Dokumente und Bedienoberfläche werden ausgebaut.",
                    "21.–30.08.2026 · ältere W-2.1-/W-2.3-Reihe, intern 6.x\nLokaler Mehrplatzbetrieb, Datensicherheit und Darstellung werden schrittweise überarbeitet. Diese historische Nummernreihe ist von den späteren A02xxx-Bauten zu unterscheiden.",
                    "01.–08.09.2026 · ältere W-2.3.2.1 bis W-2.4.1.0, intern 6.x\nGriechisch, getrennte signierte Dokumentupdates, Reparatursicherung und geprüfte Katalogübernahme werden in der erhaltenen Chronik dokumentiert.",
                    "15.09.2026 · W-1.1.3.3 / A01133, intern 7.10.1133.0\nEin weiterer Versionsstrang ist durch ein eigenes Baujournal belegt. Frühere sichtbare Nummern werden nicht nachträglich umbenannt.",
                    "27.09.2026 · W-2.1.0.1 / A02101\nLesbarere Hilfe und Dokumentkarten sowie versionsneutrale Unterlagen in acht Sprachen.",
                    "28.09.2026 · W-2.1.0.3 / A02103\nErweiterter Dateiaustausch mit M: Vorschau, Revisionen, Rücknahmen und Konfliktentscheidungen. Einheitliche Auswertungszeiträume. A02102 wurde zuvor nach der Prüfung zurückgestellt und nicht ausgeliefert.",
                    "28.09.2026 · W-2.1.0.4 / A02104\nEin gesicherter Nachfolgeschlüssel ermöglicht neue signierte Dokumentupdates; gültige ältere Signaturen bleiben prüfbar.",
                    "28.09.2026 · W-2.2.0.0 / A02200 und W-2.3.0.0 / A02300\nWeiterentwickelter Vorspann, bestätigter Updateablauf, klare Fenster-Rückkehr und bewusste W1-/W2-Verbindung.",
                    "02.10.2026 · W-2.5.0.0 / A02500\nOptionaler OneDrive-Abgleich und Backup: Vorschau, Zusammenführen, einzelne Konfliktentscheidungen und Sicherung vor der Übernahme. Echte Microsoft- und Windows-Praxistests bleiben gesondert nötig.",
                    "W-2.5.1.0 · dieser Stand\nKompakte Entwicklungshistorie, einheitliche Versionsanzeige, XLSX/CSV/JSON/PDF mit formatabhängigen Importwegen und abschaltbare Sprache als Goodie."
                }
            } },
            { "en", new Copy {
                Title = "Development history",
                Close = "Close",
                Notice = "“I” means the developer here. Early dates come from the retained chronicle. Version numbering was reorganised several times.",
                Short = "The early approach was simple: create competitions, enter participants and produce rankings. The earliest retained history entry describes this for W-1.0.0 on 9 July 2026.\n\nIt grew into a Windows application for clubs, covering members, disciplines, results, certificates, backups, multiple workstations and file exchange with M. M remains the related Android app for personal training data.\n\nW-2.5.0.0 added optional OneDrive comparison, merging and backup. W-2.5.1.0 adds a compact history, consistent version labels, four core file formats and switchable voice input as an extra without guaranteed functionality.",
                Standard = "Beginning: The early competition – participant – ranking workflow grew into club and competition management in July 2026. The retained chronicle records Excel registration, members and entries, custom disciplines, certificates, automatic backups and the local club directory. An original start date beyond this evidence is not established.\n\nExpansion: August and September brought performance development, clearer navigation and field help, more languages, printing and display improvements, and several workstations on the local club network. Data validation, recovery and protection against conflicting changes were strengthened step by step. Manuals and flyers gained their own signed update path. Earlier version series are retained; their numbers alone do not establish chronology.\n\nRecent versions: W-2.1.0.3 expanded deliberate file exchange with M and the analysis periods. W-2.2.0.0 and W-2.3.0.0 developed the startup screen, update process and workstation connections. W-2.5.0.0 added optional OneDrive previews, your own conflict decisions and backups before applying changes. Program updates still come through the homepage.\n\nThis W-2.5.1.0 version adds readable history, consistent version labels and format-specific export/import paths for XLSX, CSV, JSON and PDF. Voice is a switchable extra without guaranteed functionality. Technical checks do not replace tests on real Windows devices or with real Microsoft accounts.",
                Tabs = new[] { "Brief", "Overview", "Milestones" },
                Milestones = new[] {
                    "9 July 2026 · W-1.0.0\nEarliest retained history entry: create competitions, enter participants and produce rankings. This does not independently establish the actual project start.",
                    "12–16 July 2026 · W-1.5.0 to W-4.0.0\nExcel registration, members and entries, custom disciplines, certificates, backups, club directory and fixed field identifiers appear in the chronicle.",
                    "27 July–14 August 2026 · earlier W-B-/W-1.8-/W-2.0 series\nClub assignments, performance centre, catalogue centre, help, documents and interface are expanded.",
                    "21–30 August 2026 · earlier W-2.1-/W-2.3 series, internal 6.x\nLocal multi-workstation operation, data safety and display are improved step by step. This historical numbering differs from the later A02xxx builds.",
                    "1–8 September 2026 · earlier W-2.3.2.1 to W-2.4.1.0, internal 6.x\nGreek, separate signed document updates, repair backups and validated catalogue imports are recorded in the retained chronicle.",
                    "15 September 2026 · W-1.1.3.3 / A01133, internal 7.10.1133.0\nAnother version series is evidenced by its own build journal. Earlier visible versions are not renamed retrospectively.",
                    "27 September 2026 · W-2.1.0.1 / A02101\nMore readable help and document cards, with version-neutral documentation in eight languages.",
                    "28 September 2026 · W-2.1.0.3 / A02103\nExpanded file exchange with M: preview, revisions, withdrawals and conflict choices. Consistent analysis periods. A02102 was previously rejected after verification and was not delivered.",
                    "28 September 2026 · W-2.1.0.4 / A02104\nA retained successor key enables new signed document updates; valid earlier signatures remain verifiable.",
                    "28 September 2026 · W-2.2.0.0 / A02200 and W-2.3.0.0 / A02300\nDeveloped startup screen, confirmed update process, clear return to the calling window and deliberate W1/W2 connections.",
                    "2 October 2026 · W-2.5.0.0 / A02500\nOptional OneDrive sync and backup: preview, merging, individual conflict choices and backup before applying. Real Microsoft-account and Windows tests remain separately necessary.",
                    "W-2.5.1.0 · this version\nCompact development history, consistent version labels, XLSX/CSV/JSON/PDF with format-specific import paths and switchable voice as an extra."
                }
            } },
            { "nl", new Copy {
                Title = "Ontwikkelingshistorie",
                Close = "Sluiten",
                Notice = "“Ik” betekent hier de ontwikkelaar. Vroege datums komen uit de bewaarde kroniek. Versienummers zijn meerdere keren opnieuw ingedeeld.",
                Short = "Het eerste uitgangspunt was eenvoudig: wedstrijden aanmaken, deelnemers invoeren en ranglijsten maken. Dit staat bij W-1.0.0 in het vroegste bewaarde historie-item van 9 juli 2026.\n\nDaaruit groeide een Windows-programma voor verenigingen, met leden, disciplines, resultaten, oorkonden, back-ups, meerdere werkplekken en bestandsuitwisseling met M. M blijft de verwante Android-app voor persoonlijke trainingsgegevens.\n\nW-2.5.0.0 voegde optionele OneDrive-vergelijking, samenvoeging en back-up toe. W-2.5.1.0 voegt een compacte historie, uniforme versieaanduiding, vier kernformaten en uitschakelbare spraakinvoer als extra zonder gegarandeerde werking toe.",
                Standard = "Begin: De eenvoudige stappen wedstrijd – deelnemers – ranglijst groeiden in juli 2026 uit tot verenigings- en wedstrijdbeheer. De bewaarde kroniek noemt Excel-aanmelding, leden en starts, eigen disciplines, oorkonden, automatische back-ups en een lokaal verenigingsregister. Een eerdere werkelijke startdatum is niet vastgesteld.\n\nUitbreiding: In augustus en september volgden prestatieontwikkeling, duidelijkere navigatie en veldhulp, meer talen, druk- en weergaveverbeteringen en meerdere werkplekken in het lokale verenigingsnetwerk. Gegevenscontrole, herstel en bescherming tegen tegenstrijdige wijzigingen zijn stapsgewijs versterkt. Handleidingen en folders kregen een eigen ondertekende updateweg. Oudere versiereeksen blijven bewaard; alleen het nummer bepaalt de volgorde niet.\n\nRecente versies: W-2.1.0.3 breidde de bewuste bestandsuitwisseling met M en de analyseperioden uit. W-2.2.0.0 en W-2.3.0.0 verbeterden het startscherm, de updates en de verbinding tussen werkplekken. W-2.5.0.0 voegde optioneel OneDrive met voorbeeld, eigen conflictkeuze en back-up vóór toepassing toe. Programma-updates komen nog steeds via de homepage.\n\nDeze W-2.5.1.0 voegt een begrijpelijke historie, uniforme versieaanduidingen en formaatafhankelijke export-/importwegen voor XLSX, CSV, JSON en PDF toe. Spraak is een uitschakelbare extra zonder gegarandeerde werking. Technische controles vervangen geen tests op echte Windows-apparaten of met echte Microsoft-accounts.",
                Tabs = new[] { "Kort", "Overzicht", "Mijlpalen" },
                Milestones = new[] {
                    "9 juli 2026 · W-1.0.0\nVroegste bewaarde historie-item: wedstrijden aanmaken, deelnemers invoeren en ranglijsten maken. Geen onafhankelijk bewijs van de werkelijke projectstart.",
                    "12–16 juli 2026 · W-1.5.0 tot W-4.0.0\nExcel-aanmelding, leden en starts, eigen disciplines, oorkonden, back-ups, verenigingsregister en vaste veldcodes verschijnen in de kroniek.",
                    "27 juli–14 augustus 2026 · oudere W-B-/W-1.8-/W-2.0-reeksen\nVerenigingstoewijzing, prestatiecentrum, cataloguscentrum, hulp, documenten en bediening worden uitgebreid.",
                    "21–30 augustus 2026 · oudere W-2.1-/W-2.3-reeks, intern 6.x\nLokaal gebruik met meerdere werkplekken, gegevensveiligheid en weergave worden verbeterd. Deze nummerreeks verschilt van de latere A02xxx-bouwen.",
                    "1–8 september 2026 · oudere W-2.3.2.1 tot W-2.4.1.0, intern 6.x\nGrieks, afzonderlijke ondertekende documentupdates, reparatieback-ups en gecontroleerde catalogusimport staan in de bewaarde kroniek.",
                    "15 september 2026 · W-1.1.3.3 / A01133, intern 7.10.1133.0\nEen andere versiereeks is met een eigen bouwverslag aangetoond. Oudere zichtbare nummers worden niet achteraf gewijzigd.",
                    "27 september 2026 · W-2.1.0.1 / A02101\nBeter leesbare hulp en documentkaarten, met versieneutrale documentatie in acht talen.",
                    "28 september 2026 · W-2.1.0.3 / A02103\nUitgebreide bestandsuitwisseling met M: voorbeeld, revisies, intrekkingen en conflictkeuzes. Vaste analyseperioden. A02102 werd na controle afgewezen en niet geleverd.",
                    "28 september 2026 · W-2.1.0.4 / A02104\nEen bewaarde opvolgerssleutel maakt nieuwe ondertekende documentupdates mogelijk; geldige oudere handtekeningen blijven controleerbaar.",
                    "28 september 2026 · W-2.2.0.0 / A02200 en W-2.3.0.0 / A02300\nVerbeterd startscherm, bevestigde updates, duidelijke terugkeer naar het vorige venster en bewuste W1/W2-verbinding.",
                    "2 oktober 2026 · W-2.5.0.0 / A02500\nOptionele OneDrive-synchronisatie en back-up: voorbeeld, samenvoegen, afzonderlijke conflictkeuzes en back-up vóór toepassing. Echte Microsoft- en Windows-tests blijven apart nodig.",
                    "W-2.5.1.0 · deze versie\nCompacte ontwikkelingshistorie, uniforme versieaanduidingen, XLSX/CSV/JSON/PDF met formaatafhankelijke import en uitschakelbare spraak als extra."
                }
            } },
            { "fr", new Copy {
                Title = "Historique du développement",
                Close = "Fermer",
                Notice = "« Je » désigne ici le développeur. Les premières dates proviennent de la chronique conservée. La numérotation a été réorganisée plusieurs fois.",
                Short = "L’approche initiale était simple : créer des compétitions, saisir les participants et produire des classements. C’est ce que décrit la plus ancienne entrée conservée, W-1.0.0 du 9 juillet 2026.\n\nElle est devenue une application Windows pour les clubs : membres, disciplines, résultats, diplômes, sauvegardes, postes multiples et échange de fichiers avec M. M reste l’application Android apparentée pour les données personnelles d’entraînement.\n\nW-2.5.0.0 a ajouté la comparaison, la fusion et la sauvegarde facultatives via OneDrive. W-2.5.1.0 ajoute un historique compact, une indication de version uniforme, quatre formats principaux et une saisie vocale désactivable, proposée comme supplément sans fonctionnement garanti.",
                Standard = "Début : Le parcours compétition – participants – classement est devenu une gestion des clubs et compétitions en juillet 2026. La chronique conservée cite les inscriptions Excel, membres et départs, disciplines personnelles, diplômes, sauvegardes automatiques et annuaire local des clubs. Une date de début antérieure n’est pas établie.\n\nÉvolution : En août et septembre sont venus le suivi des performances, une navigation et une aide des champs plus claires, davantage de langues, des corrections d’impression et d’affichage et plusieurs postes sur le réseau local du club. Validation, restauration et protection contre les modifications contradictoires ont été renforcées progressivement. Manuels et dépliants ont obtenu une voie de mise à jour signée distincte. Les anciennes séries sont conservées ; leur numéro seul n’indique pas l’ordre chronologique.\n\nVersions récentes : W-2.1.0.3 a élargi l’échange volontaire de fichiers avec M et les périodes d’analyse. W-2.2.0.0 et W-2.3.0.0 ont amélioré le démarrage, les mises à jour et les connexions entre postes. W-2.5.0.0 a ajouté OneDrive facultatif avec aperçu, décision personnelle en cas de conflit et sauvegarde avant application. Les mises à jour du programme passent toujours par le site.\n\nCette version W-2.5.1.0 ajoute un historique lisible, une indication de version uniforme et des voies d’export/import adaptées aux formats XLSX, CSV, JSON et PDF. La voix est un supplément désactivable sans fonctionnement garanti. Les contrôles techniques ne remplacent pas les essais sur de vrais appareils Windows et comptes Microsoft.",
                Tabs = new[] { "Bref", "Vue d’ensemble", "Étapes" },
                Milestones = new[] {
                    "9 juillet 2026 · W-1.0.0\nPlus ancienne entrée conservée : créer des compétitions, saisir les participants et produire des classements. Elle ne prouve pas indépendamment le véritable début du projet.",
                    "12–16 juillet 2026 · W-1.5.0 à W-4.0.0\nInscriptions Excel, membres et départs, disciplines personnelles, diplômes, sauvegardes, annuaire des clubs et identifiants fixes des champs apparaissent dans la chronique.",
                    "27 juillet–14 août 2026 · anciennes séries W-B-/W-1.8-/W-2.0\nAffectation des clubs, centres de performance et de catalogue, aide, documents et interface sont développés.",
                    "21–30 août 2026 · ancienne série W-2.1-/W-2.3, interne 6.x\nFonctionnement local multiposte, sécurité des données et affichage sont améliorés. Cette numérotation diffère des constructions A02xxx ultérieures.",
                    "1–8 septembre 2026 · anciennes W-2.3.2.1 à W-2.4.1.0, interne 6.x\nGrec, mises à jour documentaires signées distinctes, sauvegarde de réparation et importation de catalogue validée sont documentés.",
                    "15 septembre 2026 · W-1.1.3.3 / A01133, interne 7.10.1133.0\nUne autre série est attestée par son propre journal de construction. Les anciens numéros visibles ne sont pas renommés rétroactivement.",
                    "27 septembre 2026 · W-2.1.0.1 / A02101\nAide et cartes documentaires plus lisibles, avec documentation indépendante de la version en huit langues.",
                    "28 septembre 2026 · W-2.1.0.3 / A02103\nÉchange élargi avec M : aperçu, révisions, retraits et décisions de conflit. Périodes d’analyse uniformes. A02102 avait été rejetée après contrôle et non livrée.",
                    "28 septembre 2026 · W-2.1.0.4 / A02104\nUne clé de remplacement conservée permet de nouvelles mises à jour documentaires signées ; les anciennes signatures valides restent vérifiables.",
                    "28 septembre 2026 · W-2.2.0.0 / A02200 et W-2.3.0.0 / A02300\nDémarrage amélioré, mise à jour confirmée, retour clair à la fenêtre appelante et connexion volontaire W1/W2.",
                    "2 octobre 2026 · W-2.5.0.0 / A02500\nOneDrive et sauvegarde facultatifs : aperçu, fusion, décisions individuelles et sauvegarde avant application. Les essais Windows et Microsoft réels restent nécessaires séparément.",
                    "W-2.5.1.0 · cette version\nHistorique compact, indication de version uniforme, XLSX/CSV/JSON/PDF avec import adapté au format et voix désactivable comme supplément."
                }
            } },
            { "es", new Copy {
                Title = "Historial de desarrollo",
                Close = "Cerrar",
                Notice = "Aquí «yo» significa el desarrollador. Las fechas iniciales proceden de la crónica conservada. La numeración se reorganizó varias veces.",
                Short = "El planteamiento inicial era sencillo: crear competiciones, registrar participantes y generar clasificaciones. Así lo describe la primera entrada conservada, W-1.0.0 del 9 de julio de 2026.\n\nDe ahí surgió una aplicación Windows para clubes: socios, disciplinas, resultados, diplomas, copias de seguridad, varios puestos e intercambio de archivos con M. M sigue siendo la aplicación Android relacionada para datos personales de entrenamiento.\n\nW-2.5.0.0 añadió comparación, fusión y copias opcionales con OneDrive. W-2.5.1.0 añade un historial compacto, una indicación uniforme de versión, cuatro formatos principales y entrada de voz desactivable como extra sin funcionamiento garantizado.",
                Standard = "Inicio: La secuencia competición – participantes – clasificación pasó a ser gestión de clubes y competiciones en julio de 2026. La crónica conservada cita inscripciones Excel, socios y salidas, disciplinas propias, diplomas, copias automáticas y directorio local de clubes. No está establecida una fecha anterior de inicio real.\n\nAmpliación: En agosto y septiembre llegaron la evolución del rendimiento, navegación y ayuda de campos más claras, más idiomas, mejoras de impresión y visualización y varios puestos en la red local del club. Validación, restauración y protección frente a cambios contradictorios se reforzaron gradualmente. Manuales y folletos obtuvieron una vía propia de actualización firmada. Se mantienen las series anteriores; sus números por sí solos no indican la cronología.\n\nVersiones recientes: W-2.1.0.3 amplió el intercambio consciente de archivos con M y los periodos de análisis. W-2.2.0.0 y W-2.3.0.0 desarrollaron el inicio, las actualizaciones y la conexión entre puestos. W-2.5.0.0 añadió OneDrive opcional con vista previa, decisión propia ante conflictos y copia antes de aplicar cambios. Las actualizaciones del programa siguen llegando desde la web.\n\nEsta W-2.5.1.0 añade historial comprensible, versiones uniformes y vías de exportación/importación según el formato XLSX, CSV, JSON o PDF. La voz es un extra desactivable sin funcionamiento garantizado. Las comprobaciones técnicas no sustituyen las pruebas en dispositivos Windows y cuentas Microsoft reales.",
                Tabs = new[] { "Breve", "Resumen", "Hitos" },
                Milestones = new[] {
                    "9 de julio de 2026 · W-1.0.0\nPrimera entrada conservada: crear competiciones, registrar participantes y generar clasificaciones. No prueba de forma independiente el inicio real del proyecto.",
                    "12–16 de julio de 2026 · W-1.5.0 a W-4.0.0\nLa crónica incorpora inscripciones Excel, socios y salidas, disciplinas propias, diplomas, copias, directorio de clubes e identificadores fijos de campos.",
                    "27 de julio–14 de agosto de 2026 · series anteriores W-B-/W-1.8-/W-2.0\nSe amplían asignación de clubes, centro de rendimiento, catálogo, ayuda, documentos e interfaz.",
                    "21–30 de agosto de 2026 · serie anterior W-2.1-/W-2.3, interna 6.x\nMejoras graduales del funcionamiento local con varios puestos, seguridad y visualización. Esta serie difiere de las compilaciones A02xxx posteriores.",
                    "1–8 de septiembre de 2026 · anteriores W-2.3.2.1 a W-2.4.1.0, interna 6.x\nSe documentan griego, actualizaciones documentales firmadas separadas, copia de reparación e importación validada del catálogo.",
                    "15 de septiembre de 2026 · W-1.1.3.3 / A01133, interna 7.10.1133.0\nOtra serie consta en su propio registro de compilación. No se cambian retrospectivamente los números visibles anteriores.",
                    "27 de septiembre de 2026 · W-2.1.0.1 / A02101\nAyuda y tarjetas documentales más legibles, con documentación independiente de la versión en ocho idiomas.",
                    "28 de septiembre de 2026 · W-2.1.0.3 / A02103\nIntercambio ampliado con M: vista previa, revisiones, retiradas y decisiones de conflicto. Periodos de análisis uniformes. A02102 fue rechazada tras comprobarla y no se entregó.",
                    "28 de septiembre de 2026 · W-2.1.0.4 / A02104\nUna clave sucesora conservada permite nuevas actualizaciones documentales firmadas; siguen comprobándose las firmas anteriores válidas.",
                    "28 de septiembre de 2026 · W-2.2.0.0 / A02200 y W-2.3.0.0 / A02300\nInicio mejorado, actualización confirmada, regreso claro a la ventana de origen y conexión consciente W1/W2.",
                    "2 de octubre de 2026 · W-2.5.0.0 / A02500\nOneDrive y copias opcionales: vista previa, fusión, decisiones individuales y copia antes de aplicar. Siguen siendo necesarias pruebas reales de Windows y Microsoft.",
                    "W-2.5.1.0 · esta versión\nHistorial compacto, versiones uniformes, XLSX/CSV/JSON/PDF con importación según el formato y voz desactivable como extra."
                }
            } },
            { "pt", new Copy {
                Title = "Histórico de desenvolvimento",
                Close = "Fechar",
                Notice = "Aqui, «eu» significa o desenvolvedor. As datas iniciais vêm da crónica preservada. A numeração foi reorganizada várias vezes.",
                Short = "A ideia inicial era simples: criar competições, registar participantes e produzir classificações. É o que descreve a primeira entrada preservada, W-1.0.0 de 9 de julho de 2026.\n\nDaí surgiu uma aplicação Windows para clubes: membros, disciplinas, resultados, certificados, backups, vários postos e troca de ficheiros com M. M continua a aplicação Android relacionada para dados pessoais de treino.\n\nW-2.5.0.0 acrescentou comparação, combinação e backup opcionais com OneDrive. W-2.5.1.0 acrescenta histórico compacto, indicação uniforme de versão, quatro formatos principais e entrada de voz desativável como extra sem funcionamento garantido.",
                Standard = "Início: A sequência competição – participantes – classificação tornou-se gestão de clubes e competições em julho de 2026. A crónica preservada refere inscrições Excel, membros e partidas, disciplinas próprias, certificados, backups automáticos e diretório local de clubes. Não está estabelecida uma data anterior de início real.\n\nExpansão: Em agosto e setembro chegaram evolução do desempenho, navegação e ajuda dos campos mais claras, mais idiomas, melhorias de impressão e apresentação e vários postos na rede local do clube. Validação, recuperação e proteção contra alterações contraditórias foram reforçadas gradualmente. Manuais e folhetos passaram a ter uma via própria de atualização assinada. As séries anteriores são mantidas; só os seus números não indicam a ordem cronológica.\n\nVersões recentes: W-2.1.0.3 ampliou a troca deliberada de ficheiros com M e os períodos de análise. W-2.2.0.0 e W-2.3.0.0 desenvolveram o arranque, as atualizações e a ligação entre postos. W-2.5.0.0 acrescentou OneDrive opcional com prévia, decisão própria em conflitos e backup antes de aplicar. As atualizações do programa continuam pela página web.\n\nEsta W-2.5.1.0 acrescenta histórico compreensível, versões uniformes e caminhos de exportação/importação conforme XLSX, CSV, JSON ou PDF. A voz é um extra desativável sem funcionamento garantido. Verificações técnicas não substituem testes em dispositivos Windows e contas Microsoft reais.",
                Tabs = new[] { "Breve", "Visão geral", "Marcos" },
                Milestones = new[] {
                    "9 de julho de 2026 · W-1.0.0\nPrimeira entrada preservada: criar competições, registar participantes e produzir classificações. Não comprova de forma independente o início real do projeto.",
                    "12–16 de julho de 2026 · W-1.5.0 a W-4.0.0\nInscrições Excel, membros e partidas, disciplinas próprias, certificados, backups, diretório de clubes e identificadores fixos dos campos surgem na crónica.",
                    "27 de julho–14 de agosto de 2026 · séries anteriores W-B-/W-1.8-/W-2.0\nAtribuição de clubes, centros de desempenho e catálogo, ajuda, documentos e interface são ampliados.",
                    "21–30 de agosto de 2026 · série anterior W-2.1-/W-2.3, interna 6.x\nOperação local com vários postos, segurança e apresentação são melhoradas. Esta numeração difere das compilações A02xxx posteriores.",
                    "1–8 de setembro de 2026 · anteriores W-2.3.2.1 a W-2.4.1.0, interna 6.x\nGrego, atualizações documentais assinadas separadas, backup de reparação e importação validada do catálogo estão documentados.",
                    "15 de setembro de 2026 · W-1.1.3.3 / A01133, interna 7.10.1133.0\nOutra série tem o seu próprio diário de compilação. Os números visíveis antigos não são alterados retroativamente.",
                    "27 de setembro de 2026 · W-2.1.0.1 / A02101\nAjuda e cartões de documentos mais legíveis, com documentação independente da versão em oito idiomas.",
                    "28 de setembro de 2026 · W-2.1.0.3 / A02103\nTroca ampliada com M: prévia, revisões, retiradas e decisões de conflito. Períodos de análise uniformes. A02102 foi rejeitada após verificação e não entregue.",
                    "28 de setembro de 2026 · W-2.1.0.4 / A02104\nUma chave sucessora preservada permite novas atualizações documentais assinadas; as assinaturas antigas válidas continuam verificáveis.",
                    "28 de setembro de 2026 · W-2.2.0.0 / A02200 e W-2.3.0.0 / A02300\nArranque melhorado, atualização confirmada, retorno claro à janela de origem e ligação deliberada W1/W2.",
                    "2 de outubro de 2026 · W-2.5.0.0 / A02500\nOneDrive e backup opcionais: prévia, combinação, decisões individuais e backup antes de aplicar. Testes Windows e Microsoft reais continuam necessários separadamente.",
                    "W-2.5.1.0 · esta versão\nHistórico compacto, versões uniformes, XLSX/CSV/JSON/PDF com importação conforme o formato e voz desativável como extra."
                }
            } },
            { "ru", new Copy {
                Title = "История разработки",
                Close = "Закрыть",
                Notice = "«Я» здесь означает разработчика. Ранние даты взяты из сохранённой хроники. Нумерация версий неоднократно менялась.",
                Short = "Первоначальный подход был прост: создать соревнование, ввести участников и получить таблицу мест. Именно так описана W-1.0.0 в самой ранней сохранившейся записи от 9 июля 2026 года.\n\nИз этого выросла программа Windows для клубов: участники клуба, дисциплины, результаты, грамоты, резервные копии, несколько рабочих мест и обмен файлами с M. M остаётся родственным приложением Android для личных тренировочных данных.\n\nW-2.5.0.0 добавила необязательные сравнение, объединение и резервное копирование через OneDrive. W-2.5.1.0 добавляет компактную историю, единое обозначение версии, четыре основных формата и отключаемый голосовой ввод как дополнительную возможность без гарантии работоспособности.",
                Standard = "Начало: Простая последовательность соревнование – участники – места в июле 2026 года выросла в управление клубами и соревнованиями. Сохранённая хроника упоминает заявки Excel, участников и старты, собственные дисциплины, грамоты, автоматические резервные копии и локальный справочник клубов. Более ранняя фактическая дата начала не установлена.\n\nРазвитие: В августе и сентябре появились анализ результатов, более понятная навигация и подсказки полей, дополнительные языки, исправления печати и отображения, работа нескольких мест в локальной сети клуба. Проверка данных, восстановление и защита от противоречивых изменений постепенно усиливались. Руководства и буклеты получили отдельный путь обновления с подписью. Старые серии сохранены; их номера сами по себе не определяют хронологию.\n\nНедавние версии: W-2.1.0.3 расширила осознанный обмен файлами с M и периоды анализа. W-2.2.0.0 и W-2.3.0.0 развили заставку, обновления и подключение рабочих мест. W-2.5.0.0 добавила необязательный OneDrive с просмотром, личным выбором при конфликтах и резервной копией перед применением. Обновления программы по-прежнему приходят с сайта.\n\nЭтот вариант W-2.5.1.0 добавляет понятную историю, единое обозначение версии и пути экспорта/импорта с учётом форматов XLSX, CSV, JSON и PDF. Голос — отключаемая дополнительная возможность без гарантии работоспособности. Технические проверки не заменяют испытания на реальных устройствах Windows и с реальными учётными записями Microsoft.",
                Tabs = new[] { "Кратко", "Обзор", "Этапы" },
                Milestones = new[] {
                    "9 июля 2026 · W-1.0.0\nСамая ранняя сохранённая запись: создание соревнований, ввод участников и таблицы мест. Фактическое начало проекта независимо не подтверждено.",
                    "12–16 июля 2026 · W-1.5.0 — W-4.0.0\nВ хронике появляются заявки Excel, участники и старты, собственные дисциплины, грамоты, копии, справочник клубов и постоянные коды полей.",
                    "27 июля — 14 августа 2026 · старые серии W-B-/W-1.8-/W-2.0\nРасширяются привязка клубов, центры результатов и каталога, справка, документы и интерфейс.",
                    "21–30 августа 2026 · старая серия W-2.1-/W-2.3, внутренняя 6.x\nПостепенно улучшаются локальная работа нескольких мест, безопасность и отображение. Эта серия отличается от последующих сборок A02xxx.",
                    "1–8 сентября 2026 · старые W-2.3.2.1 — W-2.4.1.0, внутренняя 6.x\nДокументированы греческий язык, отдельные подписанные обновления документов, копия для ремонта и проверенная загрузка каталога.",
                    "15 сентября 2026 · W-1.1.3.3 / A01133, внутренняя 7.10.1133.0\nДругая серия подтверждена собственным журналом сборки. Прежние видимые номера задним числом не переименовываются.",
                    "27 сентября 2026 · W-2.1.0.1 / A02101\nБолее читаемая справка и карточки документов, документация без привязки к версии на восьми языках.",
                    "28 сентября 2026 · W-2.1.0.3 / A02103\nРасширенный обмен с M: просмотр, ревизии, отзыв записей и выбор при конфликтах. Единые периоды анализа. A02102 отклонена после проверки и не поставлялась.",
                    "28 сентября 2026 · W-2.1.0.4 / A02104\nСохранённый новый ключ позволяет подписывать обновления документов; прежние действительные подписи остаются проверяемыми.",
                    "28 сентября 2026 · W-2.2.0.0 / A02200 и W-2.3.0.0 / A02300\nРазвитая заставка, обновление с подтверждением, понятный возврат к исходному окну и осознанное подключение W1/W2.",
                    "2 октября 2026 · W-2.5.0.0 / A02500\nНеобязательные OneDrive и копирование: просмотр, объединение, отдельные решения конфликтов и копия перед применением. Реальные проверки Microsoft и Windows нужны отдельно.",
                    "W-2.5.1.0 · этот вариант\nКомпактная история, единое обозначение версии, XLSX/CSV/JSON/PDF с импортом по возможностям формата и отключаемый голос."
                }
            } },
            { "el", new Copy {
                Title = "Ιστορικό ανάπτυξης",
                Close = "Κλείσιμο",
                Notice = "Το «εγώ» εδώ σημαίνει τον δημιουργό. Οι πρώτες ημερομηνίες προέρχονται από το διατηρημένο χρονικό. Η αρίθμηση άλλαξε αρκετές φορές.",
                Short = "Η αρχική προσέγγιση ήταν απλή: δημιουργία αγώνων, καταχώριση συμμετεχόντων και παραγωγή κατάταξης. Αυτό περιγράφει η παλαιότερη διατηρημένη εγγραφή, W-1.0.0 της 9ης Ιουλίου 2026.\n\nΑπό αυτήν αναπτύχθηκε εφαρμογή Windows για συλλόγους: μέλη, αγωνίσματα, αποτελέσματα, διπλώματα, αντίγραφα ασφαλείας, πολλοί σταθμοί και ανταλλαγή αρχείων με το M. Το M παραμένει η συγγενική εφαρμογή Android για προσωπικά δεδομένα προπόνησης.\n\nΤο W-2.5.0.0 πρόσθεσε προαιρετική σύγκριση, συγχώνευση και αντίγραφα μέσω OneDrive. Το W-2.5.1.0 προσθέτει σύντομο ιστορικό, ενιαία ένδειξη έκδοσης, τέσσερις βασικές μορφές και απενεργοποιούμενη φωνητική εισαγωγή ως πρόσθετη δυνατότητα χωρίς εγγυημένη λειτουργία.",
                Standard = "Αρχή: Η ακολουθία αγώνας – συμμετέχοντες – κατάταξη εξελίχθηκε σε διαχείριση συλλόγων και αγώνων τον Ιούλιο του 2026. Το διατηρημένο χρονικό αναφέρει δηλώσεις Excel, μέλη και συμμετοχές, προσωπικά αγωνίσματα, διπλώματα, αυτόματα αντίγραφα και τοπικό κατάλογο συλλόγων. Προγενέστερη πραγματική ημερομηνία έναρξης δεν έχει τεκμηριωθεί.\n\nΕπέκταση: Τον Αύγουστο και Σεπτέμβριο προστέθηκαν εξέλιξη επιδόσεων, σαφέστερη πλοήγηση και βοήθεια πεδίων, περισσότερες γλώσσες, διορθώσεις εκτύπωσης και εμφάνισης και πολλοί σταθμοί στο τοπικό δίκτυο του συλλόγου. Έλεγχος δεδομένων, επαναφορά και προστασία από αντικρουόμενες αλλαγές ενισχύθηκαν σταδιακά. Εγχειρίδια και φυλλάδια απέκτησαν ξεχωριστή διαδρομή υπογεγραμμένων ενημερώσεων. Οι παλιές σειρές διατηρούνται· οι αριθμοί μόνοι τους δεν δηλώνουν τη χρονική σειρά.\n\nΠρόσφατες εκδόσεις: Το W-2.1.0.3 διεύρυνε τη συνειδητή ανταλλαγή αρχείων με το M και τις περιόδους ανάλυσης. Τα W-2.2.0.0 και W-2.3.0.0 ανέπτυξαν την εκκίνηση, τις ενημερώσεις και τις συνδέσεις σταθμών. Το W-2.5.0.0 πρόσθεσε προαιρετικό OneDrive με προεπισκόπηση, προσωπική απόφαση σε συγκρούσεις και αντίγραφο πριν την εφαρμογή. Οι ενημερώσεις του προγράμματος συνεχίζουν από τον ιστότοπο.\n\nΑυτό το W-2.5.1.0 προσθέτει κατανοητό ιστορικό, ενιαία ένδειξη έκδοσης και εξαγωγή/εισαγωγή ανάλογα με τις μορφές XLSX, CSV, JSON και PDF. Η φωνή είναι απενεργοποιούμενη πρόσθετη δυνατότητα χωρίς εγγυημένη λειτουργία. Οι τεχνικοί έλεγχοι δεν αντικαθιστούν δοκιμές σε πραγματικές συσκευές Windows και λογαριασμούς Microsoft.",
                Tabs = new[] { "Σύντομα", "Επισκόπηση", "Ορόσημα" },
                Milestones = new[] {
                    "9 Ιουλίου 2026 · W-1.0.0\nΠαλαιότερη διατηρημένη εγγραφή: δημιουργία αγώνων, καταχώριση συμμετεχόντων και κατάταξη. Δεν αποδεικνύει ανεξάρτητα την πραγματική έναρξη του έργου.",
                    "12–16 Ιουλίου 2026 · W-1.5.0 έως W-4.0.0\nΣτο χρονικό εμφανίζονται δηλώσεις Excel, μέλη και συμμετοχές, προσωπικά αγωνίσματα, διπλώματα, αντίγραφα, κατάλογος συλλόγων και σταθεροί κωδικοί πεδίων.",
                    "27 Ιουλίου–14 Αυγούστου 2026 · παλιές σειρές W-B-/W-1.8-/W-2.0\nΕπεκτείνονται αντιστοίχιση συλλόγων, κέντρα επιδόσεων και καταλόγου, βοήθεια, έγγραφα και περιβάλλον.",
                    "21–30 Αυγούστου 2026 · παλιά σειρά W-2.1-/W-2.3, εσωτερική 6.x\nΒελτιώνονται σταδιακά τοπική λειτουργία πολλών σταθμών, ασφάλεια και εμφάνιση. Αυτή η αρίθμηση διαφέρει από τις μεταγενέστερες κατασκευές A02xxx.",
                    "1–8 Σεπτεμβρίου 2026 · παλιές W-2.3.2.1 έως W-2.4.1.0, εσωτερική 6.x\nΤεκμηριώνονται ελληνικά, ξεχωριστές υπογεγραμμένες ενημερώσεις εγγράφων, αντίγραφο επισκευής και ελεγμένη εισαγωγή καταλόγου.",
                    "15 Σεπτεμβρίου 2026 · W-1.1.3.3 / A01133, εσωτερική 7.10.1133.0\nΆλλη σειρά τεκμηριώνεται από το δικό της αρχείο κατασκευής. Οι παλιοί εμφανείς αριθμοί δεν αλλάζουν αναδρομικά.",
                    "27 Σεπτεμβρίου 2026 · W-2.1.0.1 / A02101\nΠιο ευανάγνωστη βοήθεια και κάρτες εγγράφων, με τεκμηρίωση ανεξάρτητη από την έκδοση σε οκτώ γλώσσες.",
                    "28 Σεπτεμβρίου 2026 · W-2.1.0.3 / A02103\nΔιευρυμένη ανταλλαγή με το M: προεπισκόπηση, αναθεωρήσεις, ανακλήσεις και αποφάσεις συγκρούσεων. Ενιαίες περίοδοι ανάλυσης. Το A02102 απορρίφθηκε μετά τον έλεγχο και δεν διανεμήθηκε.",
                    "28 Σεπτεμβρίου 2026 · W-2.1.0.4 / A02104\nΔιατηρημένο νέο κλειδί επιτρέπει υπογεγραμμένες ενημερώσεις εγγράφων· οι παλιές έγκυρες υπογραφές συνεχίζουν να ελέγχονται.",
                    "28 Σεπτεμβρίου 2026 · W-2.2.0.0 / A02200 και W-2.3.0.0 / A02300\nΒελτιωμένη εκκίνηση, ενημέρωση με επιβεβαίωση, σαφής επιστροφή στο αρχικό παράθυρο και συνειδητή σύνδεση W1/W2.",
                    "2 Οκτωβρίου 2026 · W-2.5.0.0 / A02500\nΠροαιρετικά OneDrive και αντίγραφα: προεπισκόπηση, συγχώνευση, επιμέρους αποφάσεις και αντίγραφο πριν την εφαρμογή. Πραγματικές δοκιμές Microsoft και Windows απαιτούνται ξεχωριστά.",
                    "W-2.5.1.0 · αυτή η έκδοση\nΣύντομο ιστορικό, ενιαία ένδειξη έκδοσης, XLSX/CSV/JSON/PDF με εισαγωγή ανάλογα με τη μορφή και απενεργοποιούμενη φωνή ως πρόσθετο."
                }
            } }
        };

        /// <summary>
        /// Window title in the current language, for example for a menu entry that opens the
        /// history.
        /// </summary>
        internal static string MenuText
        {
            // The getter runs on every read, so after W500Localization.CurrentLanguage changes,
            // the next read gives the new title. A language without an entry gives the German
            // title, through the same fallback as the window itself.
            get { return ForLanguage(W500Localization.CurrentLanguage).Title; }
        }

        /// <summary>
        /// Resolves a language code to its Copy. It never returns null and never throws as long as
        /// the "de" entry exists.
        /// </summary>
        private static Copy ForLanguage(string language)
        {
            // Receives the looked-up entry. TryGetValue leaves it null on a miss, but the ternary
            // on the next line never returns it in that case.
            Copy copy;
            // Null is swapped for an empty string because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. No entry has an empty key, so null and every
            // unknown code take the German entry. Examples: "fr" gives French, "FR" also gives
            // French, "fr-CA" gives German.
            return Copies.TryGetValue(language ?? "", out copy) ? copy : Copies["de"];
        }

        /// <summary>
        /// Returns the body text for one tab. Level 0 is the short text, 1 the standard text and 2
        /// all milestones. CreateForm calls it with the tab index, so tab order and level numbering
        /// must stay aligned.
        /// </summary>
        internal static string TextFor(string language, int level)
        {
            // The lookup goes through the same fallback as CreateForm, so a caller passing the
            // same language string gets text from the same entry as the tab captions.
            Copy copy = ForLanguage(language);
            // Only the three levels below are valid. The switch has no fallthrough, so each case
            // returns directly.
            switch (level)
            {
                // Returned unchanged. Line breaks stay as bare "\n" until CreateForm normalises
                // them.
                case 0: return copy.Short;
                // Same as level 0: the stored string comes back as it is, with its "\n\n"
                // paragraph breaks.
                case 1: return copy.Standard;
                // Puts a CRLF blank line between milestones while the "\n" inside each one stays.
                // For example, "A\nx" and "B\ny" become "A\nx\r\n\r\nB\ny". The result therefore
                // mixes both line-break styles, which CreateForm evens out before display.
                case 2: return string.Join("\r\n\r\n", copy.Milestones);
                // Any other value, such as -1 or 3, throws with the parameter name "level" rather
                // than returning empty text, so an extra tab in CreateForm without a matching
                // level fails at once.
                default: throw new ArgumentOutOfRangeException("level");
            }
        }

        /// <summary>
        /// Builds a new, not yet shown window for the given language and hands ownership to the
        /// caller, who must dispose it. Show does that with a using block. An unknown or null
        /// language gives the German texts, and the same string is passed to TextFor for every tab,
        /// so captions and bodies always come from one entry.
        /// </summary>
        internal static Form CreateForm(string language)
        {
            // Resolved once for the captions, notice and button. The tab bodies are fetched
            // through TextFor with the original language string, which resolves to this same
            // entry.
            Copy copy = ForLanguage(language);
            // The caption is the entry's Title plus a fixed suffix. CenterParent centres the
            // window over its owner when shown with one. MinimumSize keeps the outer window at
            // least 630 by 440 pixels, below the initial 860 by 630 client area. With MinimizeBox
            // off only the minimize button disappears, and maximizing stays possible.
            var form = new Form
            {
                Text = copy.Title + " – W",
                Tag = "NO_LOCALIZE",
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(860, 630),
                MinimumSize = new Size(630, 440),
                MinimizeBox = false
            };

            // Single-column grid with three rows, holding the notice, the tabs and the button bar
            // from top to bottom. The 12-pixel padding keeps all three away from the window edge.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Tag = "NO_LOCALIZE"
            };
            // The one column takes the full width, so the notice, tabs and buttons all stretch
            // horizontally with the window.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The notice row is as tall as the label needs, so a longer notice in some language
            // pushes the tabs down instead of being clipped.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The tab row takes all remaining height, so resizing the window grows or shrinks only
            // the text area. For example, maximizing adds every extra pixel of height to the tabs.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The button row also sizes to its content, so the close button keeps its height at
            // the bottom whatever the window size.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The entry's notice plus a fixed version line after CRLF. AutoSize together with the
            // AutoSize row lets the label's own height decide the row height. The bottom padding
            // of 10 sets a gap to the tabs. With AutoEllipsis off, the text is never shortened
            // with an ellipsis.
            var notice = new Label
            {
                Text = copy.Notice + "\r\nVersion: W-2.0.1",
                Dock = DockStyle.Fill,
                AutoSize = true,
                Tag = "NO_LOCALIZE",
                Padding = new Padding(3, 3, 3, 10),
                Font = new Font("Segoe UI", 10.5f),
                AutoEllipsis = false
            };

            // Fills the middle row. Its 11-point font applies to the tab captions, while each text
            // box below sets its own, larger font.
            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Tag = "NO_LOCALIZE",
                Font = new Font("Segoe UI", 11f)
            };

            // One pass per tab. The bound 3 must match both the Tabs length and the levels TextFor
            // accepts: a fourth pass would throw IndexOutOfRangeException on Tabs or
            // ArgumentOutOfRangeException from TextFor.
            for (int i = 0; i < 3; i++)
            {
                // The caption comes from the entry's Tabs at the same index as the body level. The
                // 6-pixel padding insets the text box from the page edge.
                var page = new TabPage(copy.Tabs[i])
                {
                    Padding = new Padding(6),
                    Tag = "NO_LOCALIZE"
                };
                // Read-only, word-wrapped, vertically scrolling text. The body is normalised in
                // two steps: first every CRLF becomes "\n", then every "\n" becomes CRLF, because
                // a multiline Windows TextBox only breaks lines on CRLF. The order matters, since
                // converting "\n" first would turn an existing CRLF into "\r\r\n". For example,
                // "a\nb\r\n\r\nc" becomes "a\nb\n\nc" and then "a\r\nb\r\n\r\nc". TabStop lets the
                // keyboard reach the text, and AccessibleName reuses the tab caption.
                var text = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    WordWrap = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = TextFor(language, i).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Font = new Font("Segoe UI", 12f),
                    Tag = "NO_LOCALIZE",
                    TabStop = true,
                    AccessibleName = copy.Tabs[i],
                    BorderStyle = BorderStyle.None
                };
                // Docked to fill, the text box takes the whole padded page, so the page's size
                // follows the tab row.
                page.Controls.Add(text);
                // Pages are added in loop order, so the short text is the first and selected tab,
                // and the milestones come last.
                tabs.TabPages.Add(page);
            }

            // Bottom bar for the button. RightToLeft flow puts the first added control at the
            // right edge, so the close button sits bottom right. The top padding of 8 separates it
            // from the tabs.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 0, 0),
                Tag = "NO_LOCALIZE"
            };
            // AutoSize lets a long caption in some language widen the button beyond the 135 by 42
            // pixel minimum, while short captions keep at least that size. DialogResult Cancel
            // becomes the form's result when the button closes a modal dialog.
            var close = new Button
            {
                Text = copy.Close,
                AutoSize = true,
                MinimumSize = new Size(135, 42),
                Padding = new Padding(12, 5, 12, 5),
                DialogResult = DialogResult.Cancel,
                Tag = "NO_LOCALIZE"
            };
            // Closing explicitly also covers a form shown without a modal loop, where the button's
            // DialogResult alone would not close the window. In a modal dialog the form is closing
            // anyway, so the extra Close has no further effect on the outcome.
            close.Click += delegate { form.Close(); };
            // Registering the button as CancelButton makes the Escape key act as a click on it, so
            // the keyboard closes the window the same way the mouse does.
            form.CancelButton = close;
            // The bar holds only this button, so the AutoSize bottom row is exactly as tall as the
            // button plus the bar's padding.
            buttons.Controls.Add(close);

            // Column 0, row 0: the AutoSize notice row.
            layout.Controls.Add(notice, 0, 0);
            // Column 0, row 1: the tab control gets the 100 percent row, so it receives all
            // leftover height.
            layout.Controls.Add(tabs, 0, 1);
            // Column 0, row 2: the AutoSize button row at the bottom.
            layout.Controls.Add(buttons, 0, 2);
            // The layout is added after all of its children, and docked to fill, it covers the
            // whole client area and resizes with the window.
            form.Controls.Add(layout);
            // The form is returned unshown. The Font objects created above belong to its controls,
            // and the caller must dispose the form after use, as Show does.
            return form;
        }

        /// <summary>
        /// Opens the history for whatever W500Localization.CurrentLanguage holds at the moment of
        /// the call. The owner is passed through unchanged and is where CenterParent positions the
        /// window.
        /// </summary>
        internal static void Show(IWin32Window owner)
        {
            // The using block disposes the form and all its controls as soon as the display call
            // below returns, so nothing may keep a reference to this form and use it afterwards.
            using (Form form = CreateForm(W500Localization.CurrentLanguage))
            {
                // Showing is delegated to W400ThemeManager.ShowDialogPrepared with the new form
                // and the given owner. Disposal happens only after this call returns.
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }
    }
}
