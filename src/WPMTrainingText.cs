using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Texts for receiving training from M devices, looked up by key in the current program
    /// language.
    /// </summary>
    internal static class WPMTrainingText
    {
        /// <summary>
        /// The position of each code selects the column in every array of Words. "de" is at 0, so
        /// the first entry of each array is the German text and also the fallback. A new language
        /// goes at the end of this list and at the same position in every array.
        /// </summary>
        private static readonly string[] Languages = {"de","en","el","nl","fr","es","pt","ru"};
        /// <summary>
        /// Every array must hold exactly eight texts in the order of Languages. A short array
        /// throws IndexOutOfRangeException only while a later language is active, so a gap can stay
        /// hidden under German.
        /// </summary>
        private static readonly Dictionary<string,string[]> Words = new Dictionary<string,string[]>
        {
            {"Title",new[]{"Training aus M automatisch empfangen","Receive M training automatically","Αυτόματη λήψη προπονήσεων M","M-training automatisch ontvangen","Recevoir automatiquement les entraînements M","Recibir entrenamientos M automáticamente","Receber treinos M automaticamente","Автоматически получать тренировки M"}},
            {"Hint",new[]{"Einmal je Gerät und Vereins-WP koppeln. Gespeicherte Trainings von jedem Trainingsort werden übertragen, sobald dieses WP erreichbar ist. Wettkampfergebnisse gehören nicht zu diesem Empfang.","Pair each device with the club WP once. Saved training from any location transfers when this WP is reachable. Competition results are separate.","Συνδέστε μία φορά κάθε συσκευή με το WP του συλλόγου. Αποθηκευμένες προπονήσεις από κάθε τόπο μεταφέρονται όταν αυτό το WP είναι προσβάσιμο. Τα αποτελέσματα αγώνων είναι ξεχωριστά.","Koppel elk apparaat één keer aan het WP van de vereniging. Opgeslagen trainingen van elke locatie worden verzonden zodra dit WP bereikbaar is. Wedstrijdresultaten blijven apart.","Associez chaque appareil une fois au WP du club. Les entraînements enregistrés, quel que soit le lieu, sont transmis lorsque ce WP est joignable. Les résultats de compétition sont séparés.","Vincule una vez cada dispositivo al WP del club. Los entrenamientos guardados de cualquier lugar se envían cuando este WP está accesible. Los resultados de competición están separados.","Associe uma vez cada dispositivo ao WP do clube. Os treinos guardados de qualquer local são enviados quando este WP está acessível. Os resultados de competição são separados.","Один раз свяжите каждое устройство с WP клуба. Сохранённые тренировки из любого места передаются, когда этот WP доступен. Результаты соревнований обрабатываются отдельно."}},
            {"Start",new[]{"Empfang freigeben","Enable receiving","Ενεργοποίηση λήψης","Ontvangst inschakelen","Activer la réception","Activar recepción","Ativar receção","Разрешить приём"}},
            {"Stop",new[]{"Empfang pausieren","Pause receiving","Παύση λήψης","Ontvangst pauzeren","Suspendre la réception","Pausar recepción","Pausar receção","Приостановить приём"}},
            {"Invitation",new[]{"Mitglied freigeben und Einladung erstellen","Approve member and create invitation","Έγκριση μέλους και δημιουργία πρόσκλησης","Lid toestaan en uitnodiging maken","Autoriser le membre et créer l’invitation","Autorizar socio y crear invitación","Autorizar membro e criar convite","Разрешить участника и создать приглашение"}},
            {"Copy",new[]{"Einladung kopieren","Copy invitation","Αντιγραφή πρόσκλησης","Uitnodiging kopiëren","Copier l’invitation","Copiar invitación","Copiar convite","Копировать приглашение"}},
            {"Revoke",new[]{"Gerätefreigabe widerrufen","Revoke device access","Ανάκληση πρόσβασης συσκευής","Apparaattoegang intrekken","Révoquer l’accès de l’appareil","Revocar acceso del dispositivo","Revogar acesso do dispositivo","Отозвать доступ устройства"}},
            {"Active",new[]{"Empfang aktiv","Receiving enabled","Η λήψη είναι ενεργή","Ontvangst actief","Réception active","Recepción activa","Receção ativa","Приём включён"}},
            {"Paused",new[]{"Empfang pausiert","Receiving paused","Η λήψη έχει παύσει","Ontvangst gepauzeerd","Réception suspendue","Recepción pausada","Receção pausada","Приём приостановлен"}},
            {"InvitationHint",new[]{"Einladung vertraulich auf dem ausgewählten M-Gerät einfügen. Sie gilt 15 Minuten für ein Gerät. Die Zuordnung zum gewählten Mitglied ist damit freigegeben.","Paste this private invitation on the selected M device. It is valid for one device for 15 minutes and approves the selected member assignment.","Επικολλήστε την ιδιωτική πρόσκληση στην επιλεγμένη συσκευή M. Ισχύει για μία συσκευή για 15 λεπτά και εγκρίνει την αντιστοίχιση του μέλους.","Plak deze vertrouwelijke uitnodiging op het gekozen M-apparaat. Ze geldt 15 minuten voor één apparaat en keurt de gekozen lidkoppeling goed.","Collez cette invitation privée sur l’appareil M choisi. Elle est valable 15 minutes pour un appareil et autorise l’association au membre sélectionné.","Pegue esta invitación privada en el dispositivo M elegido. Es válida durante 15 minutos para un dispositivo y autoriza la asociación al socio seleccionado.","Cole este convite privado no dispositivo M escolhido. É válido durante 15 minutos para um dispositivo e autoriza a associação ao membro selecionado.","Вставьте это конфиденциальное приглашение на выбранном устройстве M. Оно действует 15 минут для одного устройства и разрешает привязку к выбранному участнику."}},
            {"NetworkHint",new[]{"WP muss laufen und im privaten Vereinsnetz erreichbar sein. Ist es nicht erreichbar, bleiben die Trainings in der M-Warteschlange. Vorhandene Windows-Firewallfreigaben bitte im Verbindungstest prüfen.","WP must be running and reachable on the private club network. Otherwise training stays in the M queue. Check existing Windows firewall permissions during the connection test.","Το WP πρέπει να λειτουργεί και να είναι προσβάσιμο στο ιδιωτικό δίκτυο του συλλόγου. Διαφορετικά οι προπονήσεις παραμένουν στην ουρά M. Ελέγξτε τις άδειες τείχους προστασίας Windows κατά τη δοκιμή σύνδεσης.","WP moet draaien en bereikbaar zijn op het privénetwerk van de vereniging. Anders blijven trainingen in de M-wachtrij. Controleer de bestaande Windows-firewallrechten bij de verbindingstest.","WP doit fonctionner et être joignable sur le réseau privé du club. Sinon les entraînements restent dans la file M. Vérifiez les autorisations du pare-feu Windows pendant le test de connexion.","WP debe estar funcionando y accesible en la red privada del club. Si no, los entrenamientos permanecen en la cola M. Compruebe los permisos del firewall de Windows en la prueba de conexión.","O WP deve estar a funcionar e acessível na rede privada do clube. Caso contrário, os treinos permanecem na fila M. Verifique as permissões da firewall do Windows no teste de ligação.","WP должен работать и быть доступен в частной сети клуба. Иначе тренировки остаются в очереди M. Проверьте имеющиеся разрешения брандмауэра Windows при проверке связи."}},
            {"Revoked",new[]{"gesperrt","revoked","ανακλήθηκε","ingetrokken","révoqué","revocado","revogado","заблокировано"}},
            {"Devices",new[]{"Geräte","Devices","Συσκευές","Apparaten","Appareils","Dispositivos","Dispositivos","Устройства"}},
            {"Training",new[]{"Trainings","Training sessions","Προπονήσεις","Trainingen","Entraînements","Entrenamientos","Treinos","Тренировки"}},
            {"Location",new[]{"Trainingsort","Training location","Τόπος προπόνησης","Trainingslocatie","Lieu d’entraînement","Lugar de entrenamiento","Local do treino","Место тренировки"}},
            {"Club",new[]{"Trainingsverein","Training club","Σύλλογος προπόνησης","Trainingsvereniging","Club d’entraînement","Club de entrenamiento","Clube do treino","Клуб тренировки"}},
            {"Excluded",new[]{"Ohne gültigen Wert oder disqualifiziert: gespeichert, vom Leistungsvergleich ausgeschlossen.","No valid score or disqualified: saved, excluded from performance comparison.","Χωρίς έγκυρη βαθμολογία ή αποκλεισμός: αποθηκεύτηκε, εξαιρείται από τη σύγκριση επιδόσεων.","Geen geldige score of gediskwalificeerd: opgeslagen, uitgesloten van prestatievergelijking.","Sans valeur valide ou disqualifié : enregistré, exclu de la comparaison des performances.","Sin puntuación válida o descalificado: guardado, excluido de la comparación de rendimiento.","Sem valor válido ou desqualificado: guardado, excluído da comparação de desempenho.","Нет действительного результата или дисквалификация: сохранено, исключено из сравнения результатов."}},
            {"Restored",new[]{"Trainingsjournal wiederhergestellt. Der Empfang ist pausiert. Auf einem anderen Windows-Konto müssen M-Geräte erneut gekoppelt werden; die Trainings bleiben lesbar.","Training journal restored. Receiving is paused. M devices must be paired again under a different Windows account; training remains readable.","Το ημερολόγιο προπόνησης επαναφέρθηκε. Η λήψη έχει παύσει. Σε άλλο λογαριασμό Windows χρειάζεται νέα σύζευξη των συσκευών M· οι προπονήσεις παραμένουν αναγνώσιμες.","Trainingslogboek hersteld. De ontvangst is gepauzeerd. Onder een ander Windows-account moeten M-apparaten opnieuw worden gekoppeld; trainingen blijven leesbaar.","Journal d’entraînement restauré. Réception suspendue. Sous un autre compte Windows, les appareils M doivent être associés à nouveau ; les entraînements restent lisibles.","Diario de entrenamientos restaurado. Recepción pausada. En otra cuenta de Windows, los dispositivos M deben vincularse de nuevo; los entrenamientos siguen siendo legibles.","Diário de treinos restaurado. Receção pausada. Noutra conta Windows, os dispositivos M têm de ser associados novamente; os treinos continuam legíveis.","Журнал тренировок восстановлен. Приём приостановлен. В другой учётной записи Windows устройства M нужно связать заново; тренировки остаются доступными для чтения."}},
            {"UnknownScoring",new[]{"Wertungsprofil nicht für Leistungsvergleiche freigegeben: gespeichert, vom Vergleich ausgeschlossen.","Scoring profile is not approved for performance comparisons: saved, excluded from comparison.","Το προφίλ βαθμολογίας δεν εγκρίνεται για σύγκριση επιδόσεων: αποθηκεύτηκε, εξαιρείται από τη σύγκριση.","Scoreprofiel niet vrijgegeven voor prestatievergelijking: opgeslagen, uitgesloten van vergelijking.","Profil de classement non autorisé pour la comparaison des performances : enregistré, exclu de la comparaison.","Perfil de puntuación no autorizado para comparar el rendimiento: guardado, excluido de la comparación.","Perfil de pontuação não autorizado para comparar desempenhos: guardado, excluído da comparação.","Профиль оценки не разрешён для сравнения результатов: сохранено, исключено из сравнения."}}
        };
        /// <summary>
        /// The language is read on every call, so texts follow a switch made at run time. Callers
        /// that keep the result keep the old language.
        /// </summary>
        internal static string T(string key)
        {
            // IndexOf uses ordinal string equality: "fr" gives 4, but "FR", "de-DE" or null give
            // -1.
            int index=Array.IndexOf(Languages,W500Localization.CurrentLanguage);
            // Math.Max turns -1 into 0, so an unlisted language shows German. An unknown key
            // throws KeyNotFoundException instead of returning the key.
            return Words[key][Math.Max(0,index)];
        }
    }
}
