/*
 * Holds the program's German interface texts and routes them to translation. Keyed tables map
 * short keys to German sentences. WKeyText resolves a key and hands the German result to
 * W500Localization.ProgramText, or to ProgramTextForLanguage with a chosen language code in the
 * case of W2510VoiceText. Other classes pass a German literal straight through. W1101LicenseWords
 * does not go through ProgramText at all: it carries eight literal translations per text and picks
 * one by W500Localization.CurrentLanguage. Every accessor builds its text on each call, so a
 * change of program language shows at the next access.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>Keyed German texts; the result goes through W500Localization. An unknown key is returned as is.</summary>
    internal static class WKeyText
    {
        /// <summary>
        /// Keys match case-sensitively with the dictionary's default string comparer, so "saved"
        /// does not find "Saved" and comes back as the raw key.
        /// </summary>
        internal static string German(Dictionary<string, string> table, string key)
        {
            string text;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key; a null key yields an empty string.
            return key != null && table.TryGetValue(key, out text) ? text : key ?? "";
        }

        internal static string T(Dictionary<string, string> table, string key)
        {
            // Lookup comes before translation, so ProgramText receives the German sentence, never
            // the key.
            return W500Localization.ProgramText(German(table, key));
        }
    }

    // Maintained translation tables. None are filled yet, so each gives the text back unchanged.
    internal static class W6320LicenseText
    {
        /// <summary>
        /// The canonical dictionary is left untouched and no text reports an exact translation;
        /// ForLanguage and T ignore the language and return text.
        /// </summary>
        internal static void AddCanonicalTranslations(Dictionary<string, string> canonical) { }
        internal static bool CanTranslateExact(string text) { return false; }
        internal static string ForLanguage(string text, string languageCode) { return text; }
        internal static string T(string text) { return text; }
    }

    internal static class W6320GreekText
    {
        /// <summary>
        /// Canonical and TranslateExact both return their argument, so a canonical form equals the
        /// input text.
        /// </summary>
        internal static void AddCanonicalTranslations(Dictionary<string, string> canonical) { }
        internal static bool CanTranslateExact(string text) { return false; }
        internal static string Canonical(string text) { return text; }
        internal static string TranslateExact(string text) { return text; }
    }

    internal static class W6100RussianText
    {
        /// <summary>
        /// Same pass-through contract as W6320GreekText: false for every text, input returned
        /// unchanged.
        /// </summary>
        internal static bool CanTranslateExact(string text) { return false; }
        internal static string Canonical(string text) { return text; }
        internal static string TranslateExact(string text) { return text; }
    }

    internal static class W1101DiagnosticText
    {
        /// <summary>
        /// translated is set to the input even though the method reports false, so a caller that
        /// uses it regardless still gets the original text.
        /// </summary>
        internal static bool TryTranslate(string text, string languageCode, out string translated) { translated = text; return false; }
    }

    internal static class W1101NetworkText
    {
        /// <summary>
        /// Same contract as W1101DiagnosticText: no translation is reported and the input comes
        /// back in translated.
        /// </summary>
        internal static bool TryTranslate(string text, string languageCode, out string translated) { translated = text; return false; }
    }

    // Callers pass German texts.
    internal static class W1800Text
    {
        /// <summary>
        /// No lookup table: the German literal itself goes to ProgramText for the current language.
        /// </summary>
        internal static string T(string text) { return W500Localization.ProgramText(text); }
    }

    internal static class W2007Text
    {
        /// <summary>
        /// Texts are translated the same way as in W1800Text.
        /// </summary>
        internal static string T(string text) { return W500Localization.ProgramText(text); }
        /// <summary>
        /// Returns the very instance passed in, so changes a caller makes to the result also change
        /// the template it supplied.
        /// </summary>
        internal static W2007InvitationTemplateRecord LocalizeBuiltIn(W2007InvitationTemplateRecord template) { return template; }
    }

    internal static class W1130BrowserText
    {
        /// <summary>
        /// Translates for the given languageCode rather than the program's current language.
        /// </summary>
        internal static string ForLanguage(string text, string languageCode, string product) { return W500Localization.ProgramTextForLanguage(text, languageCode); }
    }

    internal static class W1132DashboardText
    {
        /// <summary>
        /// A getter rather than a stored field, so the text is resolved on every access and follows
        /// a language change.
        /// </summary>
        internal static string Exit { get { return W500Localization.ProgramText("Programm beenden"); } }

        internal static string NetworkHeader(bool serverAuthorized, string status)
        {
            // Builds two lines: the fixed code W-00-00-84, then the status. When serverAuthorized
            // is false the status is prefixed with the translated word Betrieb and a colon, so
            // "läuft" becomes "Betrieb: läuft". When it is true the status stands alone, and the
            // status itself is never translated.
            return "W-00-00-84" + Environment.NewLine + (serverAuthorized ? status : W500Localization.ProgramText("Betrieb") + ": " + status);
        }
    }

    internal static class W1101LicenseWords
    {
        /// <summary>
        /// Each property passes its eight translations to L on every access, so the shown language
        /// follows the current program language at once.
        /// </summary>
        internal static string Title { get { return L("Lizenz und Installation", "Лицензия и установка", "Licence and installation", "Licentie en installatie", "Licence et installation", "Licencia e instalación", "Licença e instalação", "Άδεια και εγκατάσταση"); } }
        internal static string Identity { get { return L("Installationskennung", "Идентификатор установки", "Installation ID", "Installatie-ID", "Identifiant d’installation", "ID de instalación", "ID da instalação", "Αναγνωριστικό εγκατάστασης"); } }
        internal static string Copy { get { return L("Kopieren", "Копировать", "Copy", "Kopiëren", "Copier", "Copiar", "Copiar", "Αντιγραφή"); } }
        internal static string UpdateHint { get { return L("Ein Update ändert die Lizenz nicht. Die Installationskennung bleibt erhalten.", "Обновление не меняет лицензию. Идентификатор установки сохраняется.", "An update does not change the licence. The installation ID is kept.", "Een update wijzigt de licentie niet. De installatie-ID blijft behouden.", "Une mise à jour ne modifie pas la licence. L’identifiant d’installation est conservé.", "Una actualización no cambia la licencia. El ID de instalación se conserva.", "Uma atualização não altera a licença. O ID da instalação é mantido.", "Μια ενημέρωση δεν αλλάζει την άδεια. Το αναγνωριστικό εγκατάστασης διατηρείται."); } }
        internal static string Import { get { return L("Lizenzdatei importieren", "Импортировать файл лицензии", "Import licence file", "Licentiebestand importeren", "Importer le fichier de licence", "Importar archivo de licencia", "Importar ficheiro de licença", "Εισαγωγή αρχείου άδειας"); } }
        internal static string Move { get { return L("Lizenzumzug", "Перенос лицензии", "Licence transfer", "Licentieverhuizing", "Transfert de licence", "Traslado de licencia", "Transferência de licença", "Μεταφορά άδειας"); } }
        internal static string Backup { get { return L("Vollsicherung speichern", "Сохранить полную резервную копию", "Save full backup", "Volledige back-up opslaan", "Enregistrer une sauvegarde complète", "Guardar copia completa", "Guardar cópia completa", "Αποθήκευση πλήρους αντιγράφου"); } }
        internal static string Full { get { return L("Vollversion aktiv", "Полная версия активна", "Full version active", "Volledige versie actief", "Version complète active", "Versión completa activa", "Versão completa ativa", "Πλήρης έκδοση ενεργή"); } }
        internal static string Inactive { get { return L("LIZENZ UMGEZOGEN – diese Installation ist deaktiviert. Nur-Lesen, vorhandene Daten bleiben erhalten.", "ЛИЦЕНЗИЯ ПЕРЕНЕСЕНА – эта установка деактивирована. Только чтение, данные сохраняются.", "LICENCE TRANSFERRED – this installation is deactivated. Read-only; existing data is kept.", "LICENTIE VERHUISD – deze installatie is gedeactiveerd. Alleen-lezen; bestaande gegevens blijven behouden.", "LICENCE TRANSFÉRÉE – cette installation est désactivée. Lecture seule ; les données sont conservées.", "LICENCIA TRASLADADA – esta instalación está desactivada. Solo lectura; los datos se conservan.", "LICENÇA TRANSFERIDA – esta instalação está desativada. Só leitura; os dados são mantidos.", "Η ΑΔΕΙΑ ΜΕΤΑΦΕΡΘΗΚΕ – η εγκατάσταση είναι απενεργοποιημένη. Μόνο ανάγνωση· τα δεδομένα διατηρούνται."); } }

        /// <summary>Eight texts in the order de, ru, en, nl, fr, es, pt, el; an unknown language gives German.</summary>
        internal static string L(params string[] values)
        {
            // The code list is built anew on each call. IndexOf gives -1 for any code not in it,
            // null included. With CurrentLanguage "fr" the index is 4, and the fifth argument is
            // returned.
            int index = Array.IndexOf(new[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" }, W500Localization.CurrentLanguage);
            // values must hold all eight texts. A call with only five throws
            // IndexOutOfRangeException once the language's index lies beyond them, such as 6 for
            // "pt".
            return values[index >= 0 ? index : 0];
        }
    }

    internal static class W2103CatalogText
    {
        /// <summary>
        /// Collection initializers call Add, so a duplicate key in any of these tables throws when
        /// the class is first used, surfacing as a TypeInitializationException. The "Saved" text
        /// ends in a colon and space so that further text can be appended to it.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Import", "Signierten Katalog importieren" }, { "Export", "Signierten Katalog exportieren" },
            { "Error", "Der Katalog konnte nicht verarbeitet werden." },
            { "Confirm", "Den geprüften Katalog übernehmen? Vorher wird eine Schutzsicherung angelegt." },
            { "Saved", "Katalog übernommen. Schutzsicherung: " }, { "Exported", "Katalog exportiert und geprüft." }
        };
        /// <summary>
        /// A key missing from Texts comes back unchanged from WKeyText, so a mistyped key shows up
        /// as the key itself.
        /// </summary>
        internal static string T(string key) { return WKeyText.T(Texts, key); }
        /// <summary>
        /// Takes a free message rather than a key; null becomes an empty string and the message
        /// goes to ProgramText as it is.
        /// </summary>
        internal static string Detail(string message) { return W500Localization.ProgramText(message ?? ""); }
    }

    internal static class W2300AutoUpdateText
    {
        /// <summary>
        /// Values are German source texts, not translations; ProgramText receives them after the
        /// key lookup.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Auto", "Automatisch nach Updates suchen" },
            { "SettingsHint", "W sucht beim Start nach Updates. Installiert wird nur nach Ihrer Bestätigung." },
            { "Check", "Jetzt nach Updates suchen" }
        };
        internal static string T(string key) { return WKeyText.T(Texts, key); }
    }

    internal static class W2500Text
    {
        /// <summary>
        /// "Failed" ends in a colon and "Saved" and "Done" in a full stop, so callers can show them
        /// alone or followed by detail. "Ok" maps to the plain word OK.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Title", "Cloud-Ordner: Abgleich und Sicherung" },
            { "W1", "Der Cloud-Ordner wird nur am Server-Arbeitsplatz W1 bearbeitet." },
            { "ReadOnly", "Nur-Lesen: Änderungen sind nicht möglich." },
            { "Consent", "Fortfahren? Vorher wird eine geprüfte Schutzsicherung angelegt." },
            { "Off", "Diese Funktion ist ausgeschaltet." },
            { "Changed", "Die Daten wurden geändert. Bitte zuerst speichern und erneut versuchen." },
            { "Conflict", "Konflikt: Welcher Stand soll gelten?" },
            { "LocalAppliedCloudPending", "Die Daten wurden lokal übernommen, der Cloud-Ordner ist noch nicht aktualisiert." },
            { "Verified", "Geprüft und übernommen." }, { "Empty", "Im Cloud-Ordner ist keine Sicherung vorhanden." },
            { "Sync", "Abgleich über den Cloud-Ordner" }, { "Backup", "Sicherungen im Cloud-Ordner" },
            { "User", "Benutzername" }, { "Password", "Kennwort" }, { "Folder", "Cloud-Ordner" },
            { "Failed", "Fehlgeschlagen:" }, { "Saved", "Gespeichert." }, { "Done", "Erledigt." }, { "Ok", "OK" },
            { "ConnectedRemote", "Verbunden mit dem Cloud-Ordner." }, { "ConnectedLocal", "Verbunden mit dem lokalen Ordner." },
            { "Preview", "Vorschau" }, { "Merge", "Daten abgleichen" }, { "MakeBackup", "Sicherung erstellen" },
            { "Restore", "Sicherung wiederherstellen" }, { "Test", "Verbindung testen" }, { "Create", "Ordner anlegen" },
            { "Save", "Speichern" }, { "Browse", "Durchsuchen…" }, { "Help", "Hilfe" }, { "Close", "Schließen" },
            { "Local", "Lokalen Stand verwenden" }, { "Cloud", "Cloud-Stand verwenden" }, { "Apply", "Übernehmen" }
        };
        internal static string T(string key) { return WKeyText.T(Texts, key); }

        internal static string Help()
        {
            // The four lines are joined with \n, not Environment.NewLine as in NetworkHeader, and
            // handed over as one string. Editing any line therefore changes the whole text that
            // ProgramText receives.
            return W500Localization.ProgramText("Der Cloud-Ordner ist ein synchronisierter Ordner (zum Beispiel OneDrive).\n"
                + "Abgleichen: zeigt die Unterschiede und übernimmt sie erst nach Ihrer Bestätigung.\n"
                + "Sicherung erstellen und wiederherstellen: vorher wird immer eine geprüfte Schutzsicherung angelegt.\n"
                + "Nur der Server-Arbeitsplatz W1 arbeitet mit dem Cloud-Ordner.");
        }
    }

    internal static class W2510ClubText
    {
        /// <summary>
        /// Each value is a complete sentence looked up by key and translated as a whole, so callers
        /// need not join parts.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Changed", "Die Vereinsdaten wurden inzwischen geändert. Bitte den Import erneut prüfen." },
            { "Preview", "Vereinsimport prüfen und übernehmen" },
            { "Failed", "Vereinsimport nicht möglich" },
            { "Success", "Der Vereinsimport wurde übernommen." },
            { "ReadOnly", "Vereinsdaten können hier nicht geändert werden (Nur-Lesen, W2 oder deaktivierte Lizenz)." },
            { "Unavailable", "Der Vereinsimport ist in diesem Fenster nicht verfügbar." },
            { "Backup", "Die Schutzsicherung konnte nicht geprüft werden." }
        };
        internal static string T(string key) { return WKeyText.T(Texts, key); }
    }

    internal static class W2510FormatsText
    {
        /// <summary>
        /// Summary, NoSheet, RowName and RowTwice contain composite-format placeholders that T
        /// leaves unformatted. string.Format must run on the translated result with the matching
        /// number of arguments: Summary with 3, 2 and 10 reads "3 neu, 2 geändert, 10 unverändert
        /// oder nicht übernommen". Different keys may share one German text, as Apply and Use do.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Title", "W-Formate: Export und Import" },
            { "Help", "Mitglieder und Ranglisten als XLSX, PDF, CSV oder JSON ausgeben. Mitglieder aus XLSX, CSV oder JSON einlesen: Spalten zuordnen, Änderungen prüfen und übernehmen. Vor dem Übernehmen wird eine Schutzsicherung angelegt." },
            { "Export", "Exportieren" }, { "Import", "Mitglieder importieren" }, { "Close", "Schließen" }, { "Cancel", "Abbrechen" },
            { "Next", "Weiter" }, { "Apply", "Übernehmen" }, { "Use", "Übernehmen" }, { "Mapping", "Spalten zuordnen" },
            { "Ignore", "(nicht verwenden)" }, { "Preview", "Änderungen prüfen" },
            { "BlankRule", "Leere Zellen lassen vorhandene Werte unverändert." },
            { "Summary", "{0} neu, {1} geändert, {2} unverändert oder nicht übernommen" },
            { "Row", "Zeile" }, { "Name", "Name" }, { "Club", "Verein" }, { "Status", "Status" }, { "Field", "Feld" },
            { "Before", "Vorher" }, { "After", "Nachher" }, { "Same", "Unverändert" }, { "New", "Neu" }, { "Conflict", "Abweichung" },
            { "Sheet", "Tabellenblatt wählen" }, { "Delimiter", "Trennzeichen wählen" },
            { "JsonSchema", "Die JSON-Datei entspricht nicht dem W-Format." },
            { "Consent", "Die ausgewählten Änderungen übernehmen? Vorher wird eine Schutzsicherung angelegt." },
            { "Done", "Übernommen. Schutzsicherung:" },
            { "Changed", "Die Daten wurden inzwischen geändert. Bitte erneut versuchen." },
            { "Members", "Mitglieder" }, { "Ranking", "Rangliste" }, { "Series", "Serien" }, { "Competition", "Wettkampf" },
            { "Notes", "Hinweise" }, { "DateLabel", "Datum" }, { "Demo", "DEMO – nicht für den offiziellen Gebrauch" },
            { "NoRows", "Keine Daten zum Exportieren." }, { "XlsxInvalid", "Die erzeugte Datei ist ungültig." },
            { "Columns", "Die geschriebene CSV-Datei stimmt nicht mit den Daten überein." }, { "Saved", "Gespeichert:" },
            { "Place", "Platz" }, { "StartNumber", "Startnummer" }, { "ValueClass", "Wertungsklasse" }, { "Total", "Gesamt" },
            { "Decision", "Entscheidung" }, { "Id", "ID" }, { "SeriesNumber", "Serie" }, { "Correction", "Korrektur" },
            { "Note", "Bemerkung" }, { "FirstName", "Vorname" }, { "LastName", "Nachname" }, { "BirthDate", "Geburtsdatum" },
            { "Gender", "Geschlecht" }, { "MemberNumber", "Mitgliedsnummer" }, { "FederationNumber", "Verbandsnummer" },
            { "StateFederationNumber", "Landesverbandsnummer" }, { "Email", "E-Mail" }, { "Phone", "Telefon" }, { "Active", "Aktiv" },
            { "NoSheet", "Das Tabellenblatt „{0}“ fehlt." }, { "NameColumns", "Vorname und Nachname müssen je einer Spalte zugeordnet sein." },
            { "RowName", "Zeile {0}: Vorname und Nachname dürfen nicht leer sein." }, { "RowTwice", "Zeile {0}: Dieses Mitglied steht mehrfach in der Datei." }
        };
        internal static string T(string key) { return WKeyText.T(Texts, key); }
    }

    internal static class W2510VoiceText
    {
        /// <summary>
        /// Unlike the other tables, lookups here can target a language other than the current one
        /// through the two-argument T.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Menu", "Spracheingabe" }, { "Title", "Spracheingabe" },
            { "Help", "Feld wählen, Mikrofon starten und sprechen. Das Erkannte erscheint zuerst in der Vorschau und wird erst mit „Übernehmen“ in das Feld geschrieben. „Abbruch“ verwirft die Eingabe." },
            { "Enabled", "Spracheingabe einschalten" }, { "Field", "Feld" }, { "Preview", "Vorschau" },
            { "Microphone", "Mikrofon starten" }, { "Stop", "Mikrofon stoppen" }, { "Apply", "Übernehmen" },
            { "Cancel", "Verwerfen" }, { "Close", "Schließen" }, { "Ready", "Bereit." },
            { "Disabled", "Die Spracheingabe ist ausgeschaltet." }, { "NoField", "Kein bearbeitbares Feld verfügbar." },
            { "Listening", "Hört zu …" }, { "Review", "Bitte die Vorschau prüfen und übernehmen oder verwerfen." },
            { "NoResult", "Nichts erkannt." }, { "Unavailable", "Die Spracherkennung ist auf diesem Rechner nicht verfügbar." },
            { "Changed", "Das Feld wurde inzwischen geändert. Die Eingabe wurde verworfen." },
            { "Invalid", "Der erkannte Wert ist für dieses Feld ungültig." },
            { "CancelMarked", "Abbruch erkannt. Bitte bestätigen." },
            { "CancelAgain", "Zum Verwerfen erneut auf „Verwerfen“ klicken." },
            { "SettingFailed", "Die Einstellung konnte nicht gespeichert werden." },
            { "CompetitionName", "Bezeichnung" }, { "Location", "Ort" }, { "Director", "Wettkampfleitung" },
            { "FirstName", "Vorname" }, { "LastName", "Nachname" }, { "CorrectionReason", "Korrekturgrund" },
            { "Note", "Bemerkung" }, { "CorrectedTotal", "Korrigierte Gesamtringzahl" },
            { "TieDistance", "Trefferlage in Millimeter" }, { "Priority", "Manuelle Priorität" }, { "Series", "Serie" }
        };
        /// <summary>
        /// Passes the current program language explicitly, so both overloads share one translation
        /// path.
        /// </summary>
        internal static string T(string key) { return T(key, W500Localization.CurrentLanguage); }
        /// <summary>
        /// The German text is looked up first, then translated for language; an unknown key reaches
        /// ProgramTextForLanguage as the raw key.
        /// </summary>
        internal static string T(string key, string language) { return W500Localization.ProgramTextForLanguage(WKeyText.German(Texts, key), language); }
    }

    internal static class W2520LanText
    {
        /// <summary>
        /// Hint, Lifetime and the Review texts describe the exchange with M as German sentences;
        /// they are translated for the current language only.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Title", "LAN-Austausch mit M" },
            { "Hint", "W empfängt Pakete der M-App im selben privaten Netzwerk. In M die Adresse und den Code eingeben. Empfangene Pakete werden vor dem Übernehmen geprüft." },
            { "Stopped", "Nicht gestartet." }, { "Start", "LAN-Empfang starten" }, { "Review", "Paket prüfen und übernehmen" },
            { "Prepare", "Rückgabe vorbereiten" }, { "Close", "Schließen" }, { "Code", "Code" },
            { "Acknowledged", "M hat die Rückgabe bestätigt." }, { "Already", "Der LAN-Empfang läuft bereits." },
            { "Pending", "Ein Paket ist eingegangen und wartet auf Prüfung." }, { "Waiting", "Wartet auf M …" },
            { "Imported", "Paket übernommen." }, { "Failed", "Übernahme fehlgeschlagen." }, { "Rejected", "Paket abgelehnt." },
            { "Lifetime", "Der LAN-Empfang endet, sobald dieses Fenster geschlossen wird." },
            { "StartFirst", "Bitte zuerst den LAN-Empfang starten." },
            { "ReviewFirst", "Bitte zuerst das empfangene Paket prüfen und übernehmen." },
            { "SameShooter", "Die Rückgabe muss an den Schützen gehen, der das Paket gesendet hat." },
            { "Ready", "Rückgabe bereitgestellt. M kann sie jetzt abholen." }
        };
        /// <summary>
        /// Goes through WKeyText.T, so the German text, not the key, is what gets translated.
        /// </summary>
        internal static string T(string key) { return WKeyText.T(Texts, key); }
    }
}
