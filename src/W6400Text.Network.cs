/*
 * Adds the translated texts of the W1/W2 network dialogs to the shared Values table when W6400Text
 * is first used, then calls AddMaintenanceTexts. Each key maps to an array of eight strings. The
 * position of each string follows the language order of Values, so a text is picked by its index
 * in that order. NetworkValues is declared below the static constructor, but C# runs static field
 * initializers before the constructor body, so the table is already filled when the loop reads it.
 */
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    internal static partial class W6400Text
    {
        /// <summary>
        /// Runs once, before the first access to any static member of W6400Text, so every lookup
        /// through this class already finds the network texts in Values.
        /// </summary>
        static W6400Text()
        {
            // Adds every network key with its eight-entry array. NetworkValues uses the ordinal
            // comparer, so its own keys are case-sensitive: two keys that differ only in case
            // would both be accepted in that table.
            foreach (KeyValuePair<string, string[]> entry in NetworkValues) Values.Add(entry.Key, entry.Value);
            // Called only after the loop has finished, so when the maintenance texts are added,
            // all network keys are already in Values.
            AddMaintenanceTexts();
        }

        /// <summary>
        /// The texts of the W1/W2 dialogs, in the same language order as Values.
        /// </summary>
        private static readonly Dictionary<string, string[]> NetworkValues = new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            { "NetworkConnect", new string[] { "Verbinden", "Подключить", "Connect", "Verbinden", "Connecter", "Conectar", "Ligar", "Σύνδεση" } },
            { "NetworkDisconnect", new string[] { "Trennen", "Отключить", "Disconnect", "Verbreken", "Déconnecter", "Desconectar", "Desligar", "Αποσύνδεση" } },
            { "NetworkServerManagedOnW1", new string[] { "Der Server wird am W1 verwaltet.", "Сервер управляется на W1.", "The server is managed on W1.", "De server wordt op W1 beheerd.", "Le serveur est géré sur W1.", "El servidor se gestiona en W1.", "O servidor é gerido no W1.", "Ο διακομιστής διαχειρίζεται στο W1." } },
            { "NetworkClientChoiceSaveFailure", new string[] { "Die Verbindungswahl dieses Arbeitsplatzes konnte nicht gespeichert werden.", "Не удалось сохранить выбор подключения этого рабочего места.", "The connection choice of this workstation could not be saved.", "De verbindingskeuze van deze werkplek kon niet worden opgeslagen.", "Le choix de connexion de ce poste n'a pas pu être enregistré.", "No se pudo guardar la opción de conexión de este puesto.", "Não foi possível guardar a opção de ligação deste posto.", "Δεν ήταν δυνατή η αποθήκευση της επιλογής σύνδεσης αυτού του σταθμού." } },
            { "NetworkClientDisconnected", new string[] { "Vom Server getrennt – Eingaben gesperrt.", "Отключено от сервера – ввод заблокирован.", "Disconnected from the server – input locked.", "Van de server losgekoppeld – invoer vergrendeld.", "Déconnecté du serveur – saisie verrouillée.", "Desconectado del servidor – entrada bloqueada.", "Desligado do servidor – introdução bloqueada.", "Αποσυνδέθηκε από τον διακομιστή – η εισαγωγή κλειδώθηκε." } },
            { "NetworkClientChoiceReadFailure", new string[] { "Die Verbindungswahl dieses Arbeitsplatzes ist nicht lesbar – Eingaben gesperrt. Bitte erneut verbinden.", "Выбор подключения этого рабочего места не читается – ввод заблокирован. Подключитесь снова.", "The connection choice of this workstation cannot be read – input locked. Please connect again.", "De verbindingskeuze van deze werkplek is onleesbaar – invoer vergrendeld. Opnieuw verbinden.", "Le choix de connexion de ce poste est illisible – saisie verrouillée. Reconnectez-vous.", "La opción de conexión de este puesto no se puede leer – entrada bloqueada. Vuelva a conectar.", "A opção de ligação deste posto não é legível – introdução bloqueada. Ligue novamente.", "Η επιλογή σύνδεσης αυτού του σταθμού δεν είναι αναγνώσιμη – η εισαγωγή κλειδώθηκε. Συνδεθείτε ξανά." } },
            { "NetworkClientPendingOffline", new string[] { "Dieser Arbeitsplatz ist nicht mit dem Server verbunden und hat ungespeicherte Eingaben. Bitte erst wieder verbinden und speichern.", "Это рабочее место не подключено к серверу и имеет несохранённые данные. Сначала подключитесь и сохраните.", "This workstation is not connected to the server and has unsaved input. Please reconnect and save first.", "Deze werkplek is niet met de server verbonden en heeft niet-opgeslagen invoer. Eerst opnieuw verbinden en opslaan.", "Ce poste n'est pas connecté au serveur et a des saisies non enregistrées. Reconnectez-vous et enregistrez d'abord.", "Este puesto no está conectado al servidor y tiene entradas sin guardar. Vuelva a conectar y guarde primero.", "Este posto não está ligado ao servidor e tem entradas por guardar. Ligue novamente e guarde primeiro.", "Αυτός ο σταθμός δεν είναι συνδεδεμένος στον διακομιστή και έχει μη αποθηκευμένες καταχωρίσεις. Συνδεθείτε ξανά και αποθηκεύστε πρώτα." } }
        };
    }
}
