using System;
using System.Collections.Generic;
using System.Globalization;

namespace SchiesssportManagerW
{
    internal static partial class W6400Text
    {
        /// <summary>
        /// Each key maps to exactly eight texts in the order de, ru, en, nl, fr, es, pt, el, which
        /// LanguageIndex reads by position. Index 0 (German) is the fallback. Adding a language
        /// means growing every array and updating LanguageIndex and the length check in T together.
        /// </summary>
        private static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>(StringComparer.Ordinal) { { "Title", new string[] { "SOLVEVIK-W Netzwerk", "ССВ-W сетевой режим", "SOLVEVIK-W networkmodus", "SOLVEVIK-W netwerkmodus", "SOLVEVIK-W Mode réseau", "Modo de red SOLVEVIK-W", "Modo de rede SOLVEVIK-W", "Λειτουργία δικτύου SOLVEVIK-W" } }, { "Instructions", new string[] { "Lokale, eigenständige Nutzung bleibt verfügbar. Von diesem PC kann ein Server-Client-Netzwerk gestartet werden. Andere Windows-/Wine-PCs verbinden sich per IP-Adresse, Netzwerk-ID und Passwort. Aufzeichnung geschieht verbindlich auf dem Server-PC.", "Локальный режим доступен всегда. Этот ПК может запустить сервер сети Сервер-Клиент. Другие ПК Windows/Wine подключаются по IP-адресу, ID сети и паролю. Запись выполняется ответственно на сервере.", "De lokale modus blijft altijd beschikbaar. Deze pc kan een server-clientnetwerk starten. Andere Windows-/Wine-pc’s verbinden via IP-adres, netwerk-ID en wachtwoord. Registratie vindt definitief op de servercomputer plaats.", "De lokale modus blijft altijd beschikbaar. Deze pc kan een server-clientnetwerk starten. Andere Windows-/Wine-pc's verbinden via IP-adres, netwerk-ID en wachtwoord. Registratie vindt definitief op de servercomputer plaats.", "Le mode local reste toujours disponible. Ce PC peut démarrer un réseau serveur-client. Les autres PC Windows ou Wine se connectent par adresse IP, Network ID et mot de passe. L'enregistrement est définitivement effectué sur le PC serveur.", "El modo local siempre está disponible. Este PC puede iniciar una red servidor-cliente. Los demás PC con Windows o Wine se conectan por dirección IP, Network ID y contraseña. El registro se realiza definitivamente en el PC servidor.", "O modo local permanece sempre disponível. Este PC pode iniciar uma rede servidor-cliente. Outros PC Windows ou Wine ligam-se por endereço IP, Network ID e palavra-passe. O registo é definitivamente efetuado no PC servidor.", "Η τοπική λειτουργία παραμένει πάντα διαθέσιμη. Αυτός ο υπολογιστής μπορεί να εκκινήσει δίκτυο διακομιστή-πελάτη. Άλλοι υπολογιστές Windows ή Wine συνδέονται με διεύθυνση IP, Network ID και κωδικό πρόσβασης. Η καταγραφή γίνεται καθοριστικά στον υπολογιστή διακομιστή." } }, { "RoleLocal", new string[] { "Lokal", "Локальный", "Lokaal", "Lokaal", "Local", "Local", "Local", "Τοπικός" } }, { "RoleServer", new string[] { "Server", "Сервер", "Server", "Server", "Serveur", "Servidor", "Servidor", "Διακομιστής" } }, { "RoleClient", new string[] { "Client", "Клиент", "Client", "Client", "Client", "Cliente", "Cliente", "Πελάτης" } }, { "NetworkId", new string[] { "Network ID:", "ID сети:", "Network-ID:", "Network-ID:", "Network ID :", "Network ID:", "Network ID:", "Network ID:" } }, { "Password", new string[] { "Network-Passwort:", "Сетевой пароль:", "Netwerkwachtwoord:", "Netwerkwachtwoord:", "Mot de passe réseau :", "Contraseña de red:", "Palavra-passe de rede:", "Κωδικός πρόσβασης δικτύου:" } }, { "Port", new string[] { "Port:", "Порт:", "Poort:", "Poort:", "Port :", "Puerto:", "Porto:", "Θύρα:" } }, { "ConnectTo", new string[] { "Server-IP / Server-PC:", "IP сервера / ПК сервера:", "Server-IP / servercomputer:", "Server-IP / servercomputer:", "IP du serveur / PC serveur :", "IP del servidor / PC servidor:", "IP do servidor / PC servidor:", "IP διακομιστή / υπολογιστή διακομιστή:" } }, { "Start", new string[] { "Netzwerk starten", "Запустить сеть", "Netwerk starten", "Netwerk starten", "Démarrer le réseau", "Iniciar red", "Iniciar rede", "Έναρξη δικτύου" } }, { "Stop", new string[] { "Netzwerk beenden", "Остановить сеть", "Netwerk beëindigen", "Netwerk beëindigen", "Arrêter le réseau", "Detener red", "Terminar rede", "Τερματισμός δικτύου" } }, { "Apply", new string[] { "Verbinden", "Подключить", "Verbinden", "Verbinden", "Connecter", "Conectar", "Ligar", "Σύνδεση" } }, { "Close", new string[] { "Schließen", "Закрыть", "Sluiten", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο" } }, { "MissingConnection", new string[] { "Im Client-Modus bitte Netzwerk-ID, Passwort und Server-IP eintragen.", "В режиме клиента введите сетевой ID, пароль и IP сервера.", "Voer in clientmodus Network-ID, wachtwoord en server-IP in.", "Voer in clientmodus Network-ID, wachtwoord en server-IP in.", "En mode client, saisissez le Network ID, le mot de passe et l'IP du serveur.", "En modo cliente, introduzca Network ID, contraseña e IP del servidor.", "Em modo cliente, introduza Network ID, palavra-passe e IP do servidor.", "Σε λειτουργία πελάτη εισαγάγετε Network ID, κωδικό πρόσβασης και IP διακομιστή." } }, { "ApplyFailed", new string[] { "Netzwerkverbindung konnte nicht aktiviert werden.\r\n{0}", "Не удалось активировать сетевое подключение.\r\n{0}", "Netwerkverbinding kon niet worden geactiveerd.\r\n{0}", "Netwerkverbinding kon niet worden geactiveerd.\r\n{0}", "La connexion réseau n'a pas pu être activée.\r\n{0}", "No se pudo activar la conexión de red.\r\n{0}", "Não foi possível ativar a ligação de rede.\r\n{0}", "Δεν ήταν δυνατή η ενεργοποίηση της σύνδεσης δικτύου.\r\n{0}" } }, { "StartFailed", new string[] { "Netzwerk konnte nicht gestartet werden.\r\n{0}", "Не удалось запустить сеть.\r\n{0}", "Netwerk kon niet worden gestart.\r\n{0}", "Netwerk kon niet worden gestart.\r\n{0}", "Le réseau n'a pas pu être démarré.\r\n{0}", "No se pudo iniciar la red.\r\n{0}", "Não foi possível iniciar a rede.\r\n{0}", "Δεν ήταν δυνατή η εκκίνηση του δικτύου." } }, { "StopFailed", new string[] { "Netzwerk konnte nicht vollständig beendet werden.\r\n{0}", "Не удалось полностью остановить сеть.\r\n{0}", "Netwerk kon niet volledig worden beëindigd.\r\n{0}", "Netwerk kon niet volledig worden beëindigd.\r\n{0}", "Le réseau n'a pas pu être arrêté complètement.\r\n{0}", "No se pudo detener completamente la red.\r\n{0}", "Não foi possível terminar completamente a rede.\r\n{0}", "Δεν ήταν δυνατός ο πλήρης τερματισμός του δικτύου." } }, { "NotAvailable", new string[] { "nicht verfügbar", "недоступно", "niet beschikbaar", "niet beschikbaar", "non disponible", "no disponible", "não disponível", "μη διαθέσιμο" } } };
        /// <summary>
        /// Normalizes the selected language to one of the eight supported codes. For example, " EN
        /// " becomes "en", while null, empty or unsupported codes become "de".
        /// </summary>
        internal static string LanguageCode {
            get {
                string value=(W500Localization.CurrentLanguage ?? "de").Trim().ToLowerInvariant();
                switch(value){
                    case "ru": case "en": case "nl": case "el": case "fr": case "es": case "pt": return value;
                    default: return "de";
                }
            }
        }
        internal static string T(string key){
            string[] values; int index; string text;
            // A missing key or an array without exactly eight entries throws instead of silently
            // showing a wrong or blank label. This check is what guards the fixed index range
            // 0..7.
            if(!Values.TryGetValue(key,out values)||values==null||values.Length!=8) throw new InvalidOperationException("W6400 text key is missing or incomplete: "+key);
            index=LanguageIndex(); text=values[index];
            // An empty or whitespace-only translation falls back to the German text, so a partly
            // translated entry still shows something readable.
            return string.IsNullOrWhiteSpace(text)?values[0]:text;
        }
        /// <summary>
        /// A null argument array becomes an empty one. A text containing {0} then still throws
        /// FormatException, because String.Format finds no argument for it. Number and date
        /// arguments follow the thread's CurrentCulture, not the selected interface language.
        /// </summary>
        internal static string F(string key,params object[] arguments){ return String.Format(CultureInfo.CurrentCulture,T(key),arguments??new object[0]); }
        /// <summary>
        /// Any value outside the three named roles, such as an integer cast to W6100NetworkRole, is
        /// shown as the "not available" text rather than throwing.
        /// </summary>
        internal static string NetworkRoleText(W6100NetworkRole role){
            switch(role){ case W6100NetworkRole.Local: return T("RoleLocal"); case W6100NetworkRole.Server: return T("RoleServer"); case W6100NetworkRole.Client: return T("RoleClient"); default: return T("NotAvailable"); }
        }
        /// <summary>
        /// These positions must match the array order in Values. The normalization is the same as
        /// in LanguageCode, so " Fr " gives index 4 here and "fr" there, and a null or unknown
        /// language gives German on both sides.
        /// </summary>
        private static int LanguageIndex(){
            switch((W500Localization.CurrentLanguage ?? "de").Trim().ToLowerInvariant()){
                case "ru": return 1;
                case "en": return 2;
                case "nl": return 3;
                case "fr": return 4;
                case "es": return 5;
                case "pt": return 6;
                case "el": return 7;
                default: return 0;
            }
        }
    }
}
