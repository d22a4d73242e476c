/*
 * Translates guide and licence-status texts by key. T lowercases W500Localization.CurrentLanguage,
 * finds its position in Codes and uses that position to pick one string from the key's array in
 * Texts. The keys cover captions for an illustrated guide viewer, status banners, and help notes
 * for client and deactivated installations. Seven keys share their names with states that
 * W1130GuidePolicy.Resolve returns. A null or unlisted language code falls back to the German
 * entry at position 0.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds only the two readonly tables, filled at type initialization; nothing here writes to
    /// them afterwards, so T can be called without any setup.
    /// </summary>
    internal static class W1130GuideWords
    {
        /// <summary>
        /// Position in this array is the index into every translation array in Texts, in the same
        /// order W1130BrowserWords passes to W1101LicenseWords.L. Array.IndexOf compares whole
        /// strings exactly, so a region-tagged value such as "en-US", lowered to "en-us", matches
        /// nothing and falls back to German, as does any code not listed.
        /// </summary>
        static readonly string[] Codes={"de","ru","en","nl","fr","es","pt","el"};
        /// <summary>
        /// Each array must hold exactly eight strings in Codes order: an array with fewer entries
        /// throws IndexOutOfRangeException when a later language is selected. A language added to
        /// Codes needs a new entry at the same position in every array. The dictionary uses the
        /// default case-sensitive comparer, so "open" does not find "Open". Several strings state
        /// rules such as the .wliz file, the 60-minute period or demo status, so a change to such a
        /// rule means editing every translation of the matching key.
        /// </summary>
        static readonly Dictionary<string,string[]> Texts=new Dictionary<string,string[]>{
            {"Open",new[]{"Vollversion freischalten – Anleitung","Активировать полную версию – инструкция","Activate full version – guide","Volledige versie activeren – handleiding","Activer la version complète – guide","Activar versión completa – guía","Ativar versão completa – guia","Ενεργοποίηση πλήρους έκδοσης – οδηγός"}},
            {"Help",new[]{"Bebilderte Hilfe","Иллюстрированная справка","Illustrated help","Hulp met afbeeldingen","Aide illustrée","Ayuda ilustrada","Ajuda ilustrada","Εικονογραφημένη βοήθεια"}},
            {"Demo",new[]{"DEMO · Schritt für Schritt zur Vollversion. Ihre Daten bleiben erhalten.","ДЕМО · Пошаговая активация полной версии. Ваши данные сохраняются.","DEMO · Step by step to the full version. Your data is retained.","DEMO · Stap voor stap naar de volledige versie. Uw gegevens blijven behouden.","DÉMO · Pas à pas vers la version complète. Vos données sont conservées.","DEMO · Paso a paso a la versión completa. Sus datos se conservan.","DEMO · Passo a passo para a versão completa. Os seus dados são mantidos.","DEMO · Βήμα προς βήμα στην πλήρη έκδοση. Τα δεδομένα σας διατηρούνται."}},
            {"ClientDemo",new[]{"W2 DEMO · Die Vollversion wird ausschließlich auf W1 freigeschaltet.","W2 ДЕМО · Полная версия активируется только на W1.","W2 DEMO · The full version is activated exclusively on W1.","W2 DEMO · De volledige versie wordt uitsluitend op W1 geactiveerd.","W2 DÉMO · La version complète s’active uniquement sur W1.","W2 DEMO · La versión completa se activa exclusivamente en W1.","W2 DEMO · A versão completa é ativada exclusivamente no W1.","W2 DEMO · Η πλήρης έκδοση ενεργοποιείται αποκλειστικά στο W1."}},
            {"ClientWaiting",new[]{"W2 · Verbindung zu W1 prüfen. Das ist kein bestätigter Demo-Rückfall.","W2 · Проверьте соединение с W1. Возврат к демо не подтверждён.","W2 · Check the connection to W1. A return to demo has not been confirmed.","W2 · Controleer de verbinding met W1. Een terugval naar demo is niet bevestigd.","W2 · Vérifiez la connexion à W1. Le retour en démo n’est pas confirmé.","W2 · Compruebe la conexión con W1. No se ha confirmado una vuelta a demo.","W2 · Verifique a ligação ao W1. O regresso à demo não foi confirmado.","W2 · Ελέγξτε τη σύνδεση με το W1. Δεν έχει επιβεβαιωθεί επιστροφή σε demo."}},
            {"Deactivated",new[]{"LIZENZUMZUG · Diese Installation ist deaktiviert. Bitte DraleVex kontaktieren; keine neue Demofrist.","ПЕРЕНОС ЛИЦЕНЗИИ · Эта установка деактивирована. Свяжитесь с DraleVex; новый демопериод не начинается.","LICENSE TRANSFER · This installation is deactivated. Contact DraleVex; no new trial period starts.","LICENTIEVERHUIZING · Deze installatie is gedeactiveerd. Neem contact op met DraleVex; geen nieuwe demoperiode.","TRANSFERT DE LICENCE · Cette installation est désactivée. Contactez DraleVex ; aucun nouvel essai ne commence.","TRASLADO DE LICENCIA · Esta instalación está desactivada. Contacte con DraleVex; no comienza una nueva prueba.","TRANSFERÊNCIA DE LICENÇA · Esta instalação está desativada. Contacte a DraleVex; não começa um novo período de teste.","ΜΕΤΑΦΟΡΑ ΑΔΕΙΑΣ · Αυτή η εγκατάσταση απενεργοποιήθηκε. Επικοινωνήστε με την DraleVex· δεν αρχίζει νέα δοκιμή."}},
            {"ServerDeactivated",new[]{"W1-LIZENZ DEAKTIVIERT · Bitte den W1-Verantwortlichen kontaktieren. Keine 60-Minuten-Nachlaufzeit.","ЛИЦЕНЗИЯ W1 ДЕАКТИВИРОВАНА · Свяжитесь с ответственным за W1. Период 60 минут не действует.","W1 LICENSE DEACTIVATED · Contact the W1 administrator. The 60-minute grace period does not apply.","W1-LICENTIE GEDEACTIVEERD · Neem contact op met de W1-beheerder. De respijtperiode van 60 minuten geldt niet.","LICENCE W1 DÉSACTIVÉE · Contactez le responsable W1. Le délai de 60 minutes ne s’applique pas.","LICENCIA W1 DESACTIVADA · Contacte con el responsable de W1. No se aplica el plazo de 60 minutos.","LICENÇA W1 DESATIVADA · Contacte o responsável pelo W1. Não se aplica o prazo de 60 minutos.","Η ΑΔΕΙΑ W1 ΑΠΕΝΕΡΓΟΠΟΙΗΘΗΚΕ · Επικοινωνήστε με τον υπεύθυνο W1. Δεν ισχύει η περίοδος 60 λεπτών."}},
            {"LicenseProblem",new[]{"LIZENZPRÜFUNG FEHLGESCHLAGEN · Bitte DraleVex kontaktieren. Das ist keine bestätigte Demo.","ОШИБКА ПРОВЕРКИ ЛИЦЕНЗИИ · Свяжитесь с DraleVex. Демо-статус не подтверждён.","LICENSE CHECK FAILED · Contact DraleVex. Demo status has not been confirmed.","LICENTIECONTROLE MISLUKT · Neem contact op met DraleVex. Demostatus is niet bevestigd.","ÉCHEC DU CONTRÔLE DE LICENCE · Contactez DraleVex. Le statut démo n’est pas confirmé.","ERROR AL VERIFICAR LICENCIA · Contacte con DraleVex. El estado de demo no está confirmado.","FALHA NA VERIFICAÇÃO DA LICENÇA · Contacte a DraleVex. O estado de demo não foi confirmado.","ΑΠΟΤΥΧΙΑ ΕΛΕΓΧΟΥ ΑΔΕΙΑΣ · Επικοινωνήστε με την DraleVex. Δεν έχει επιβεβαιωθεί κατάσταση demo."}},
            {"Checking",new[]{"Lizenzstatus wird geprüft. Die Anleitung ist bereits erreichbar.","Проверяется статус лицензии. Инструкция уже доступна.","Checking license status. The guide is already available.","Licentiestatus wordt gecontroleerd. De handleiding is al beschikbaar.","Vérification de la licence en cours. Le guide est déjà accessible.","Comprobando la licencia. La guía ya está disponible.","A verificar a licença. O guia já está disponível.","Έλεγχος κατάστασης άδειας. Ο οδηγός είναι ήδη διαθέσιμος."}},
            {"ClientHelp",new[]{"W2 wird über W1 freigeschaltet. Diese Anleitung ist für den W1-Verantwortlichen. Auf W2 keine .wliz einlesen.","W2 активируется через W1. Эта инструкция предназначена ответственному за W1. Не импортируйте .wliz на W2.","W2 is activated through W1. This guide is for the W1 administrator. Do not import .wliz on W2.","W2 wordt via W1 geactiveerd. Deze handleiding is voor de W1-beheerder. Lees geen .wliz in op W2.","W2 s’active via W1. Ce guide est destiné au responsable W1. N’importez pas de .wliz sur W2.","W2 se activa mediante W1. Esta guía es para el responsable de W1. No importe .wliz en W2.","O W2 é ativado através do W1. Este guia destina-se ao responsável pelo W1. Não importe .wliz no W2.","Το W2 ενεργοποιείται μέσω του W1. Ο οδηγός αφορά τον υπεύθυνο W1. Μην εισάγετε .wliz στο W2."}},
            {"MoveHelp",new[]{"Die alte Lizenzdatei reaktiviert diese deaktivierte Installation nicht. Bitte den Lizenzumzug mit DraleVex abschließen.","Старый файл лицензии не активирует эту деактивированную установку. Завершите перенос с DraleVex.","The old license file does not reactivate this deactivated installation. Complete the transfer with DraleVex.","Het oude licentiebestand reactiveert deze gedeactiveerde installatie niet. Rond de verhuizing af met DraleVex.","L’ancien fichier de licence ne réactive pas cette installation désactivée. Terminez le transfert avec DraleVex.","El archivo de licencia antiguo no reactiva esta instalación desactivada. Complete el traslado con DraleVex.","O ficheiro de licença antigo não reativa esta instalação desativada. Conclua a transferência com a DraleVex.","Το παλιό αρχείο άδειας δεν επανενεργοποιεί αυτή την εγκατάσταση. Ολοκληρώστε τη μεταφορά με την DraleVex."}},
            {"Offline",new[]{"Bebilderte Anleitung · offline lesbar · Vergrößern mit +","Инструкция с иллюстрациями · доступна офлайн · увеличение: +","Illustrated guide · available offline · zoom in with +","Handleiding met afbeeldingen · offline beschikbaar · vergroten met +","Guide illustré · disponible hors ligne · agrandir avec +","Guía ilustrada · disponible sin conexión · ampliar con +","Guia ilustrado · disponível offline · ampliar com +","Εικονογραφημένος οδηγός · διαθέσιμος εκτός σύνδεσης · μεγέθυνση με +"}},
            {"Fit",new[]{"An Breite anpassen","По ширине","Fit width","Aan breedte aanpassen","Ajuster à la largeur","Ajustar al ancho","Ajustar à largura","Προσαρμογή στο πλάτος"}},
            {"ImageMissing",new[]{"Die eingebettete Anleitung konnte nicht geladen werden. Öffnen Sie „Lizenz und Installation“ oder kontaktieren Sie DraleVex.","Не удалось загрузить встроенную инструкцию. Откройте раздел лицензии и установки или свяжитесь с DraleVex.","The embedded guide could not be loaded. Open License and installation or contact DraleVex.","De ingebouwde handleiding kon niet worden geladen. Open Licentie en installatie of neem contact op met DraleVex.","Le guide intégré n’a pas pu être chargé. Ouvrez Licence et installation ou contactez DraleVex.","No se pudo cargar la guía integrada. Abra Licencia e instalación o contacte con DraleVex.","Não foi possível carregar o guia integrado. Abra Licença e instalação ou contacte a DraleVex.","Δεν ήταν δυνατή η φόρτωση του οδηγού. Ανοίξτε Άδεια και εγκατάσταση ή επικοινωνήστε με την DraleVex."}},
        };
        /// <summary>
        /// The ?? turns a null language into "de" before ToLowerInvariant, and a -1 from IndexOf is
        /// replaced by 0. Example: "NL" becomes "nl", found at index 3, so T("Fit") returns "Aan
        /// breedte aanpassen"; "cs" gives -1 and returns "An Breite anpassen". The language is read
        /// on every call, so a switch applies on the next call. A key missing from Texts makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        internal static string T(string key){int i=Array.IndexOf(Codes,(W500Localization.CurrentLanguage??"de").ToLowerInvariant());return Texts[key][i>=0?i:0];}
    }
}
