/*
 * Supplies the localized captions and instruction texts for a browser-access screen: a title,
 * three numbered step headings, an introduction, a certificate-trust notice, four action labels
 * and three status messages. Every property passes W1101LicenseWords.L an inline array of eight
 * translations. They are ordered German, Russian, English, Dutch, French, Spanish, Portuguese,
 * Greek, the same order as the Codes array in W1130GuideWords. No string is cached: each read
 * builds its array anew and returns whatever L yields at that moment, so a language change is
 * picked up on the next read.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds no fields and needs no setup. The position of a string within its array is the only
    /// thing tying it to a language, so adding or reordering a language means changing the same
    /// position in all thirteen arrays here.
    /// </summary>
    internal static class W1130BrowserWords
    {
        /// <summary>
        /// Unnumbered, unlike the step headings Address, Pairing and Certificate that follow it.
        /// </summary>
        internal static string Title { get { return W1101LicenseWords.L(new[] { "Browserzugang", "Доступ через браузер", "Browser access", "Browsertoegang", "Accès par navigateur", "Acceso por navegador", "Acesso pelo navegador", "Πρόσβαση μέσω προγράμματος περιήγησης" }); } }
        /// <summary>
        /// The step numbers 1 to 3 are written into every translation of Address, Pairing and
        /// Certificate rather than added by code, so reordering the steps means editing all 24
        /// strings.
        /// </summary>
        internal static string Address { get { return W1101LicenseWords.L(new[] { "1. Adresse für den Browser-Arbeitsplatz", "1. Адрес для браузерного рабочего места", "1. Address for the browser workstation", "1. Adres voor de browserwerkplek", "1. Adresse du poste navigateur", "1. Dirección del puesto del navegador", "1. Endereço do posto no navegador", "1. Διεύθυνση σταθμού περιήγησης" }); } }
        internal static string Pairing { get { return W1101LicenseWords.L(new[] { "2. Arbeitsplatz-Code für die Anmeldung", "2. Код рабочего места для входа", "2. Workstation code for sign-in", "2. Werkplekcode voor aanmelden", "2. Code du poste pour la connexion", "2. Código del puesto para iniciar sesión", "2. Código do posto para iniciar sessão", "2. Κωδικός σταθμού για σύνδεση" }); } }
        /// <summary>
        /// Heading for the step that Trust explains in detail; both refer to checking the server
        /// certificate on first access.
        /// </summary>
        internal static string Certificate { get { return W1101LicenseWords.L(new[] { "3. Serverzertifikat beim ersten Zugriff prüfen", "3. Проверить сертификат сервера при первом доступе", "3. Verify the server certificate on first access", "3. Servercertificaat bij eerste toegang controleren", "3. Vérifier le certificat du serveur au premier accès", "3. Verificar el certificado del servidor al primer acceso", "3. Verificar o certificado do servidor no primeiro acesso", "3. Ελέγξτε το πιστοποιητικό στην πρώτη πρόσβαση" }); } }
        /// <summary>
        /// The demo limit of two clients is spelled out literally in all eight translations, so if
        /// that limit changes, each string must be edited by hand. The French, Spanish, Portuguese
        /// and Greek versions say all clients share the limit, without naming browser and installed
        /// clients separately.
        /// </summary>
        internal static string Intro { get { return W1101LicenseWords.L(new[] { "Dieser W1-Rechner muss laufen. Der andere Rechner oder das Tablet muss im selben LAN/WLAN sein. Dort genügt ein unterstützter Browser; Internet ist nicht erforderlich. Browser und installierte Clients teilen sich die gekaufte Clientzahl (Demo: 2 Clients).", "Компьютер W1 должен работать. Другой компьютер или планшет должен быть в той же локальной сети. Достаточно поддерживаемого браузера; Интернет не требуется. Браузерные и установленные клиенты используют общую лицензию (демо: 2 клиента).", "This W1 computer must be running. Connect the other computer or tablet to the same LAN/Wi-Fi. A supported browser is sufficient; no Internet is required. Browser and installed clients share the licensed client limit (demo: 2 clients).", "Deze W1-computer moet aanstaan. Verbind de andere computer of tablet met hetzelfde LAN/wifi. Een ondersteunde browser volstaat; internet is niet nodig. Browser- en geïnstalleerde clients delen de licentielimiet (demo: 2 clients).", "Cet ordinateur W1 doit rester allumé. Reliez l’autre ordinateur ou tablette au même réseau local. Un navigateur pris en charge suffit ; Internet n’est pas nécessaire. Tous les clients partagent la limite de licence (démo : 2 clients).", "Este equipo W1 debe estar encendido. Conecte el otro equipo o tableta a la misma red local. Basta un navegador compatible; no se requiere Internet. Todos los clientes comparten el límite de licencia (demo: 2 clientes).", "Este computador W1 deve estar ligado. Ligue o outro computador ou tablet à mesma rede local. Basta um navegador compatível; não é necessária Internet. Todos os clientes partilham o limite da licença (demo: 2 clientes).", "Ο υπολογιστής W1 πρέπει να λειτουργεί. Συνδέστε τον άλλο υπολογιστή ή tablet στο ίδιο τοπικό δίκτυο. Αρκεί υποστηριζόμενο πρόγραμμα περιήγησης, χωρίς Internet. Όλοι οι πελάτες μοιράζονται το όριο άδειας (δοκιμή: 2 πελάτες)." }); } }
        /// <summary>
        /// The text asks the user to compare a SHA-256 fingerprint with the one shown in this
        /// window and mentions exporting the public certificate. It therefore only reads correctly
        /// beside a displayed fingerprint and the Export action.
        /// </summary>
        internal static string Trust { get { return W1101LicenseWords.L(new[] { "W1 verwendet ein eigenes lokales HTTPS-Zertifikat. Vergleichen Sie vor dem ersten Vertrauen den SHA-256-Fingerabdruck im Browser mit diesem Fenster. Nur bei Übereinstimmung bestätigen. Alternativ das öffentliche Zertifikat exportieren und auf dem Client als vertrauenswürdig einrichten. Bei abweichendem Fingerabdruck abbrechen. Internet Explorer wird nicht unterstützt.", "W1 использует локальный сертификат HTTPS. Перед доверием сравните отпечаток SHA-256 в браузере с этим окном. Подтверждайте только при совпадении. Можно экспортировать открытый сертификат и настроить доверие на клиенте. При несовпадении отмените. Internet Explorer не поддерживается.", "W1 uses its own local HTTPS certificate. Before trusting it, compare the SHA-256 fingerprint in the browser with this window. Confirm only if they match. Alternatively export the public certificate and configure trust on the client. Cancel if the fingerprint differs. Internet Explorer is not supported.", "W1 gebruikt een eigen lokaal HTTPS-certificaat. Vergelijk vóór vertrouwen de SHA-256-vingerafdruk in de browser met dit venster. Bevestig alleen bij overeenkomst. U kunt ook het openbare certificaat exporteren en op de client vertrouwen instellen. Annuleer bij verschil. Internet Explorer wordt niet ondersteund.", "W1 utilise son propre certificat HTTPS local. Avant de lui faire confiance, comparez son empreinte SHA-256 dans le navigateur à cette fenêtre. Confirmez uniquement si elles correspondent. Vous pouvez exporter le certificat public et configurer la confiance sur le client. Sinon, annulez. Internet Explorer n’est pas pris en charge.", "W1 utiliza su propio certificado HTTPS local. Antes de confiar, compare la huella SHA-256 del navegador con esta ventana. Confirme solo si coinciden. También puede exportar el certificado público y configurar la confianza en el cliente. Si difiere, cancele. Internet Explorer no es compatible.", "O W1 usa um certificado HTTPS local próprio. Antes de confiar, compare a impressão digital SHA-256 no navegador com esta janela. Confirme apenas se coincidir. Pode exportar o certificado público e configurar a confiança no cliente. Se for diferente, cancele. O Internet Explorer não é suportado.", "Το W1 χρησιμοποιεί δικό του τοπικό πιστοποιητικό HTTPS. Πριν το εμπιστευτείτε, συγκρίνετε το SHA-256 στο πρόγραμμα περιήγησης με αυτό το παράθυρο. Επιβεβαιώστε μόνο αν ταιριάζει. Εναλλακτικά εξάγετε το δημόσιο πιστοποιητικό και ρυθμίστε την εμπιστοσύνη στον πελάτη. Διαφορετικά ακυρώστε. Δεν υποστηρίζεται Internet Explorer." }); } }
        /// <summary>
        /// Label for exporting the public certificate that Trust offers as the alternative to
        /// comparing fingerprints.
        /// </summary>
        internal static string Export { get { return W1101LicenseWords.L(new[] { "Zertifikat exportieren", "Экспорт сертификата", "Export certificate", "Certificaat exporteren", "Exporter le certificat", "Exportar certificado", "Exportar certificado", "Εξαγωγή πιστοποιητικού" }); } }
        /// <summary>
        /// The French, Spanish, Portuguese and Greek versions drop the word for browser that the
        /// other four keep.
        /// </summary>
        internal static string Shortcut { get { return W1101LicenseWords.L(new[] { "Browser-Verknüpfung speichern", "Сохранить ярлык браузера", "Save browser shortcut", "Browsersnelkoppeling opslaan", "Enregistrer le raccourci", "Guardar acceso directo", "Guardar atalho", "Αποθήκευση συντόμευσης" }); } }
        /// <summary>
        /// Plain label; unlike Shortcut, it keeps the word for browser in every language.
        /// </summary>
        internal static string Open { get { return W1101LicenseWords.L(new[] { "Browser öffnen", "Открыть браузер", "Open browser", "Browser openen", "Ouvrir le navigateur", "Abrir navegador", "Abrir navegador", "Άνοιγμα προγράμματος περιήγησης" }); } }
        /// <summary>
        /// NetworkDone and NetworkError are worded as the success and failure results of this
        /// action.
        /// </summary>
        internal static string Network { get { return W1101LicenseWords.L(new[] { "Netzwerkfreigabe einrichten", "Настроить доступ к сети", "Configure network access", "Netwerktoegang instellen", "Configurer l’accès réseau", "Configurar acceso de red", "Configurar acesso à rede", "Ρύθμιση πρόσβασης δικτύου" }); } }
        /// <summary>
        /// Speaks only of the private local network, matching the private network profile that
        /// NetworkError asks the user to check.
        /// </summary>
        internal static string NetworkDone { get { return W1101LicenseWords.L(new[] { "Netzwerkfreigabe für das private lokale Netz eingerichtet.", "Доступ в частной локальной сети настроен.", "Access configured for the private local network.", "Toegang voor het particuliere lokale netwerk ingesteld.", "Accès configuré pour le réseau local privé.", "Acceso configurado para la red local privada.", "Acesso configurado para a rede local privada.", "Ρυθμίστηκε πρόσβαση στο ιδιωτικό τοπικό δίκτυο." }); } }
        /// <summary>
        /// Names two conditions to check in every language: Windows administrator approval and a
        /// private network profile.
        /// </summary>
        internal static string NetworkError { get { return W1101LicenseWords.L(new[] { "Netzwerkfreigabe nicht eingerichtet. Windows-Administratorbestätigung und privates Netzwerkprofil prüfen.", "Доступ не настроен. Проверьте подтверждение администратора Windows и частный профиль сети.", "Access not configured. Check Windows administrator approval and the private network profile.", "Toegang niet ingesteld. Controleer Windows-beheerdersbevestiging en het particuliere netwerkprofiel.", "Accès non configuré. Vérifiez l’autorisation administrateur Windows et le profil réseau privé.", "Acceso no configurado. Compruebe la autorización de administrador de Windows y el perfil de red privada.", "Acesso não configurado. Verifique a autorização de administrador Windows e o perfil de rede privada.", "Η πρόσβαση δεν ρυθμίστηκε. Ελέγξτε την έγκριση διαχειριστή Windows και το ιδιωτικό προφίλ δικτύου." }); } }
        /// <summary>
        /// Covers three separate causes in one message, server, network and licence, so the text
        /// does not tell which one applied.
        /// </summary>
        internal static string Missing { get { return W1101LicenseWords.L(new[] { "Browserzugang noch nicht verfügbar. W1-Server, Netzwerk und Lizenzfreigabe prüfen.", "Доступ пока недоступен. Проверьте сервер W1, сеть и лицензию.", "Browser access is unavailable. Check the W1 server, network and licence.", "Browsertoegang niet beschikbaar. Controleer W1-server, netwerk en licentie.", "Accès indisponible. Vérifiez le serveur W1, le réseau et la licence.", "Acceso no disponible. Compruebe el servidor W1, la red y la licencia.", "Acesso indisponível. Verifique o servidor W1, a rede e a licença.", "Η πρόσβαση δεν είναι διαθέσιμη. Ελέγξτε διακομιστή W1, δίκτυο και άδεια." }); } }
    }
}
