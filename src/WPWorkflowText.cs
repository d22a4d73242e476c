/*
 * Translates a fixed set of German workflow labels, status names and check messages into eight
 * languages, for either the current language or a given language index. The static constructor
 * fills one table keyed by the German text. Each row holds that text followed by seven
 * translations, and a small index array turns the caller's language number into a column of the
 * row. T looks up the exact text for the language reported by W500Localization.CurrentIndex. It
 * rewrites unknown German sentences ending in " fehlt." or " fehlen." into a translated stem plus
 * the translated "Erforderlich", and passes anything else to WV2Text.T. ForLanguageIndex does the
 * same lookup for an explicit index, but falls back to T, and so to the current language, for text
 * missing from the table.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>Kuratierte Workflow-Beschriftungen; sonstige Texte werden an WV2Text weitergereicht.</summary>
    internal static class WPWorkflowText
    {
        /// <summary>
        /// Turns a language index 0 to 7 into a column of a Words row, whose columns follow Add's
        /// argument order: 0 de, 1 en, 2 el, 3 nl, 4 fr, 5 es, 6 pt, 7 ru. Index 0 keeps column 0
        /// (German), 1 reads column 7, 2 reads column 1, 3 to 6 read the same-numbered column, and
        /// 7 reads column 2. Both readers clamp the index to 0..7 first, because the array has
        /// exactly eight entries and any other position would throw IndexOutOfRangeException.
        /// </summary>
        private static readonly int[] LanguageMap={0,7,1,3,4,5,6,2};
        /// <summary>
        /// Keyed by the German text itself and compared ordinally, so a match needs identical
        /// characters, case, spacing and punctuation, including a trailing period or typographic
        /// apostrophes and ellipses. Each value is the eight-column row built by Add. Different
        /// keys can share a translation (the Greek text for "Kontrolle" and "Prüfung" is
        /// identical), so a translated string cannot be traced back to one key.
        /// </summary>
        private static readonly Dictionary<string,string[]> Words=new Dictionary<string,string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Stores the German text twice, as the key and as column 0, so language index 0 returns
        /// the input exactly as written. Dictionary.Add throws ArgumentException when the key
        /// already exists. Because this runs inside the static constructor, a repeated German key
        /// would make type initialization fail, and every later call into the class would then
        /// throw TypeInitializationException. New entries must pass their strings in the column
        /// order LanguageMap expects.
        /// </summary>
        private static void Add(string de,string en,string el,string nl,string fr,string es,string pt,string ru)
        {Words.Add(de,new string[]{de,en,el,nl,fr,es,pt,ru});}

        /// <summary>
        /// Runs once, before the first call to ForLanguageIndex or T, and fills Words completely.
        /// No code in the class adds or removes entries afterwards, so all lookups read one fixed
        /// table. Entries cover single-word labels, workflow check messages, status names, phase
        /// and step titles, form captions, button captions and startup notices. Each new entry
        /// needs all eight strings and a German key not used elsewhere.
        /// </summary>
        static WPWorkflowText()
        {
            Add("Neuer Wettkampf","New competition","Νέος αγώνας","Nieuwe wedstrijd","Nouvelle compétition","Nueva competición","Nova competição","Новое соревнование");
            Add("Startberechtigung","Eligibility","Δικαίωμα συμμετοχής","Startrecht","Admissibilité","Elegibilidad","Elegibilidade","Допуск");
            Add("Bezeichnung","Name","Ονομασία","Naam","Désignation","Nombre","Nome","Название");
            Add("Termin","Date","Ημερομηνία","Datum","Date","Fecha","Data","Дата");
            Add("Ort","Location","Τόπος","Locatie","Lieu","Lugar","Local","Место");
            Add("Verband","Federation","Ομοσπονδία","Bond","Fédération","Federación","Federação","Федерация");
            Add("Disziplin","Discipline","Αγώνισμα","Discipline","Discipline","Disciplina","Disciplina","Дисциплина");
            Add("Schütze","Shooter","Σκοπευτής","Schutter","Tireur","Tirador","Atirador","Стрелок");
            Add("Verein","Club","Σύλλογος","Vereniging","Club","Club","Clube","Клуб");
            Add("Mannschaft","Team","Ομάδα","Team","Équipe","Equipo","Equipa","Команда");
            // Singular and plural forms are separate keys ("Mannschaft" and "Mannschaften" here,
            // "Durchgang" and "Durchgänge" elsewhere), because lookup matches whole strings
            // without any stemming or pluralization.
            Add("Mannschaften","Teams","Ομάδες","Teams","Équipes","Equipos","Equipas","Команды");
            Add("Stände","Lanes","Θέσεις","Banen","Postes","Puestos","Postos","Позиции");
            Add("Durchgänge","Relays","Σειρές","Series","Relais","Tandas","Séries","Смены");
            Add("Starts","Starts","Συμμετοχές","Starts","Départs","Salidas","Partidas","Старты");
            Add("Zeitkonflikte","Time conflicts","Χρονικές συγκρούσεις","Tijdconflicten","Conflits horaires","Conflictos horarios","Conflitos horários","Конфликты времени");
            Add("Meldungen","Entries","Δηλώσεις","Inschrijvingen","Inscriptions","Inscripciones","Inscrições","Заявки");
            Add("Prüfnachweis","Evidence","Τεκμήριο ελέγχου","Controlebewijs","Justificatif","Justificación","Comprovativo","Подтверждение проверки");
            Add("Ergebniserfassung","Result entry","Καταχώριση αποτελεσμάτων","Resultaatinvoer","Saisie des résultats","Captura de resultados","Introdução de resultados","Ввод результатов");
            Add("Ergebnisse","Results","Αποτελέσματα","Resultaten","Résultats","Resultados","Resultados","Результаты");
            Add("Kontrolle","Checking","Έλεγχος","Controle","Contrôle","Control","Controlo","Контроль");
            Add("Vorläufige Ranglisten","Provisional rankings","Προσωρινές κατατάξεις","Voorlopige ranglijsten","Classements provisoires","Clasificaciones provisionales","Classificações provisórias","Предварительные рейтинги");
            Add("Prüfung","Review","Έλεγχος","Controle","Vérification","Revisión","Revisão","Проверка");
            Add("Einsprüche","Protests","Ενστάσεις","Bezwaren","Réclamations","Reclamaciones","Protestos","Протесты");
            Add("Freigabe","Release","Έγκριση","Vrijgave","Validation","Aprobación","Aprovação","Утверждение");
            Add("Urkunden","Certificates","Διπλώματα","Oorkonden","Diplômes","Diplomas","Diplomas","Дипломы");
            Add("Ranglisten","Rankings","Κατατάξεις","Ranglijsten","Classements","Clasificaciones","Classificações","Рейтинги");
            // Two entries sit on this line, and each Add call registers its own key, so "Archiv"
            // and "Sicherung" are found independently of each other and of the combined key
            // "Ranglisten / Archiv geprüft".
            Add("Archiv","Archive","Αρχείο","Archief","Archives","Archivo","Arquivo","Архив");Add("Sicherung","Backup","Αντίγραφο ασφαλείας","Back-up","Sauvegarde","Copia de seguridad","Cópia de segurança","Резервная копия");
            // Besides being a label in its own right, this row supplies the word T appends after
            // ": " when it rewrites an unknown message ending in " fehlt." or " fehlen.". If this
            // key were removed or spelled differently, that path would fall through to WV2Text.T
            // for the appended word.
            Add("Erforderlich","Required","Απαιτείται","Vereist","Requis","Obligatorio","Obrigatório","Требуется");
            // The sentences from here on are matched as complete strings, including the final
            // period. A variant without the period, or with extra spaces, misses the table and
            // goes on to the suffix rule or to WV2Text.T.
            Add("Bitte einen Wettkampf anlegen oder auswählen.","Please create or select a competition.","Δημιουργήστε ή επιλέξτε αγώνα.","Maak of selecteer een wedstrijd.","Créez ou sélectionnez une compétition.","Cree o seleccione una competición.","Crie ou selecione uma competição.","Создайте или выберите соревнование.");
            // This key ends in " fehlen.", but T tries the dictionary before the suffix rule, so
            // this curated translation is returned whole. The rule's "stem: Erforderlich" form is
            // never produced for this exact text.
            Add("Verantwortliche Rollen fehlen.","Responsible roles are missing.","Λείπουν υπεύθυνοι ρόλοι.","Verantwoordelijke rollen ontbreken.","Les responsables manquent.","Faltan los responsables.","Faltam os responsáveis.","Не назначены ответственные.");
            Add("Veröffentlichung noch nicht dokumentiert.","Publication has not been recorded.","Η δημοσίευση δεν έχει καταγραφεί.","Publicatie is nog niet vastgelegd.","La publication n’est pas consignée.","La publicación no está registrada.","A publicação não está registada.","Публикация ещё не отмечена.");
            Add("Noch keine Meldungen / Starts vorhanden.","No entries / starts yet.","Δεν υπάρχουν ακόμη δηλώσεις / συμμετοχές.","Nog geen inschrijvingen / starts.","Aucune inscription / départ.","Aún no hay inscripciones / salidas.","Ainda não há inscrições / partidas.","Заявок / стартов пока нет.");
            Add("Startberechtigung und Prüfnachweis offen.","Eligibility and evidence remain open.","Εκκρεμούν δικαίωμα συμμετοχής και τεκμήριο.","Startrecht en bewijs staan nog open.","Admissibilité et justificatif à vérifier.","Elegibilidad y justificación pendientes.","Elegibilidade e comprovativo pendentes.","Допуск и подтверждение не проверены.");
            Add("Zugelassene Starts überschreiten die Kapazität.","Eligible starts exceed capacity.","Οι εγκεκριμένες συμμετοχές υπερβαίνουν τη χωρητικότητα.","Toegelaten starts overschrijden de capaciteit.","Les départs admis dépassent la capacité.","Las salidas admitidas superan la capacidad.","As partidas admitidas excedem a capacidade.","Допущенных стартов больше вместимости.");
            Add("Keine zugelassenen Starts vorhanden.","No eligible starts.","Δεν υπάρχουν εγκεκριμένες συμμετοχές.","Geen toegelaten starts.","Aucun départ admis.","No hay salidas admitidas.","Não há partidas admitidas.","Нет допущенных стартов.");
            Add("Stand, Durchgang, Zeit oder Personal offen.","Lane, relay, time or staff missing.","Λείπει θέση, σειρά, ώρα ή προσωπικό.","Baan, serie, tijd of personeel ontbreekt.","Poste, relais, horaire ou personnel manquant.","Falta puesto, tanda, hora o personal.","Falta posto, série, hora ou pessoal.","Не задана позиция, смена, время или персонал.");
            Add("Noch keine Ergebnisse erfasst.","No results entered yet.","Δεν καταχωρίστηκαν ακόμη αποτελέσματα.","Nog geen resultaten ingevoerd.","Aucun résultat saisi.","Aún no se han registrado resultados.","Ainda não há resultados introduzidos.","Результаты ещё не введены.");
            Add("Ergebnisse sind noch nicht freigegeben.","Results have not been released.","Τα αποτελέσματα δεν έχουν εγκριθεί.","Resultaten zijn nog niet vrijgegeven.","Les résultats ne sont pas validés.","Los resultados no están aprobados.","Os resultados não estão aprovados.","Результаты ещё не утверждены.");
            Add("Ergebnisse wurden nach der Freigabe geändert. Erneut prüfen.","Results changed after release. Review again.","Τα αποτελέσματα άλλαξαν μετά την έγκριση. Ελέγξτε ξανά.","Resultaten zijn na vrijgave gewijzigd. Opnieuw controleren.","Résultats modifiés après validation. Vérifiez à nouveau.","Los resultados cambiaron tras aprobarse. Revíselos de nuevo.","Os resultados mudaram após aprovação. Reveja novamente.","Результаты изменены после утверждения. Проверьте снова.");
            // Like the roles message above, this key ends in " fehlen." and is matched whole by
            // the table lookup, so the suffix rule in T does not split it.
            Add("Prüfer und Freigabenachweis fehlen.","Reviewer and release evidence are missing.","Λείπουν ελεγκτής και τεκμήριο έγκρισης.","Controleur en vrijgavebewijs ontbreken.","Vérificateur et justificatif manquants.","Faltan revisor y justificación de aprobación.","Faltam revisor e comprovativo de aprovação.","Не указан проверяющий и основание утверждения.");
            Add("Offene Einsprüche / Entscheidungen vorhanden.","Unresolved protests / decisions remain.","Υπάρχουν εκκρεμείς ενστάσεις / αποφάσεις.","Er zijn open bezwaren / besluiten.","Réclamations / décisions non résolues.","Quedan reclamaciones / decisiones pendientes.","Há protestos / decisões pendentes.","Есть неразрешённые протесты / решения.");
            Add("Urkunden / Ehrung noch nicht geprüft.","Certificates / awards are not checked.","Δεν ελέγχθηκαν διπλώματα / βράβευση.","Oorkonden / huldiging nog niet gecontroleerd.","Diplômes / récompenses non vérifiés.","Diplomas / premios sin comprobar.","Diplomas / prémios por verificar.","Дипломы / награждение не проверены.");
            Add("Ranglisten / Archiv noch nicht geprüft.","Rankings / archive are not checked.","Δεν ελέγχθηκαν κατατάξεις / αρχείο.","Ranglijsten / archief nog niet gecontroleerd.","Classements / archives non vérifiés.","Clasificaciones / archivo sin comprobar.","Classificações / arquivo por verificar.","Рейтинги / архив не проверены.");
            // Short labels without a final period, such as this and "Zeitkonflikt", are distinct
            // from the sentence-style messages above. Ordinal matching would not find them if a
            // caller added punctuation.
            Add("Doppelte Startzuordnung","Duplicate start assignment","Διπλή ανάθεση συμμετοχής","Dubbele starttoewijzing","Affectation de départ en double","Asignación de salida duplicada","Atribuição de partida duplicada","Двойное назначение старта");
            Add("Zeitkonflikt","Time conflict","Χρονική σύγκρουση","Tijdconflict","Conflit horaire","Conflicto horario","Conflito horário","Конфликт времени");
            Add("Dieser Bereich ist schreibgeschützt.","This workspace is read-only.","Αυτός ο χώρος είναι μόνο για ανάγνωση.","Dit werkgebied is alleen-lezen.","Cet espace est en lecture seule.","Esta área es de solo lectura.","Esta área é só de leitura.","Эта область доступна только для чтения.");
            // The letter M is kept unchanged in every column; only the words around it are
            // translated, so the text around M differs by language while M stays the same.
            Add("M-Training über WLAN","M training over Wi-Fi","Προπόνηση M μέσω Wi-Fi","M-training via wifi","Entraînement M par Wi-Fi","Entrenamiento M por wifi","Treino M por Wi-Fi","Тренировки M по Wi-Fi");
            Add("Training aus M empfangen und auswerten","Receive and analyse M training","Λήψη και ανάλυση προπόνησης M","M-training ontvangen en analyseren","Recevoir et analyser l’entraînement M","Recibir y analizar entrenamientos M","Receber e analisar treino M","Приём и анализ тренировок M");
            Add("Fenridor-Software-Vorspann: bei jedem Start 5 Sekunden. Der Arbeitsbereich lädt parallel.","Fenridor-Software introduction: five seconds on every start. The workspace loads in parallel.","Εισαγωγή Fenridor-Software: πέντε δευτερόλεπτα σε κάθε εκκίνηση. Ο χώρος εργασίας φορτώνεται παράλληλα.","Fenridor-Software-introductie: bij elke start vijf seconden. Het werkgebied laadt tegelijk.","Introduction Fenridor-Software : cinq secondes à chaque démarrage. L’espace de travail charge en parallèle.","Introducción Fenridor-Software: cinco segundos en cada inicio. El área de trabajo se carga en paralelo.","Introdução Fenridor-Software: cinco segundos em cada início. A área de trabalho carrega em paralelo.","Заставка Fenridor-Software: пять секунд при каждом запуске. Рабочая область загружается параллельно.");
// Two more entries share this unindented line. Indentation and line layout have no effect; each
// Add call registers its key the same way.
Add("Familienwappen / Herkunft","Family crest / origin","Οικογενειακό οικόσημο / προέλευση","Familiewapen / oorsprong","Blason familial / origine","Escudo familiar / origen","Brasão familiar / origem","Фамильный герб / происхождение");Add("Wettkampf- und Planungsmanager","Competition and planning manager","Διαχείριση αγώνων και σχεδιασμού","Wedstrijd- en planningsbeheer","Gestion des compétitions et préparation","Gestor de competiciones y planificación","Gestor de competições e planeamento","Управление соревнованиями и планированием");
            // This key ends in " fehlt.", but it is found in the table first, so T returns its
            // full translation instead of translating "Ergebnis oder dokumentierter Nichtstart"
            // and appending the "Erforderlich" word.
            Add("Ergebnis oder dokumentierter Nichtstart fehlt.","Result or documented non-start missing.","Λείπει αποτέλεσμα ή τεκμηριωμένη μη συμμετοχή.","Resultaat of vastgelegde niet-start ontbreekt.","Résultat ou non-départ documenté manquant.","Falta resultado o no participación documentada.","Falta resultado ou não participação documentada.","Нет результата или документированного нестарта.");
            Add("Rollen","Roles","Ρόλοι","Rollen","Rôles","Funciones","Funções","Роли");
            Add("Entwurf","Draft","Προσχέδιο","Concept","Brouillon","Borrador","Rascunho","Черновик");
            Add("In Bearbeitung","In progress","Σε εξέλιξη","In bewerking","En cours","En curso","Em curso","В работе");
            Add("Geprüft","Checked","Ελεγμένο","Gecontroleerd","Vérifié","Revisado","Verificado","Проверено");
            Add("Abgeschlossen","Completed","Ολοκληρωμένο","Afgesloten","Terminé","Completado","Concluído","Завершено");
            Add("Archiviert","Archived","Αρχειοθετημένο","Gearchiveerd","Archivé","Archivado","Arquivado","Архивировано");
            Add("Meldeverfahren","Entry procedure","Διαδικασία δηλώσεων","Meldprocedure","Procédure d’inscription","Procedimiento de inscripción","Procedimento de inscrição","Порядок подачи заявок");
            Add("Mannschaftsgröße","Team size","Μέγεθος ομάδας","Teamgrootte","Taille de l’équipe","Tamaño del equipo","Tamanho da equipa","Размер команды");
            Add("Gewertete Leistungen","Counted scores","Βαθμολογούμενες επιδόσεις","Meetellende scores","Résultats retenus","Resultados puntuables","Resultados contabilizados","Учитываемые результаты");
            // These captions differ from the plain "Mannschaftsgröße" and "Gewertete Leistungen"
            // keys only by the parenthesised note. Ordinal matching treats them as separate rows,
            // and each translation carries its own form of the "(0 = …)" note.
            Add("Mannschaftsgröße (0 = festlegen)","Team size (0 = choose)","Μέγεθος ομάδας (0 = ορίστε)","Teamgrootte (0 = instellen)","Taille d’équipe (0 = définir)","Tamaño del equipo (0 = definir)","Tamanho da equipa (0 = definir)","Размер команды (0 = задать)");
            Add("Gewertete Leistungen (0 = festlegen)","Counted scores (0 = choose)","Βαθμολογούμενες επιδόσεις (0 = ορίστε)","Meetellende scores (0 = instellen)","Résultats retenus (0 = définir)","Resultados puntuables (0 = definir)","Resultados contabilizados (0 = definir)","Учитываемые результаты (0 = задать)");
            // Several sentences form one key, so the whole text must be passed at once. Splitting
            // it at the period before lookup would miss this row, and each half would go to the
            // suffix rule or to WV2Text.T.
            Add("Mannschaftsgröße, gewertete Leistungen und Regel festlegen (0 = offen). Nur gleiche Vergleichsprofile auswählen.","Set team size, counted scores and rule (0 = open). Select matching comparison profiles only.","Ορίστε μέγεθος ομάδας, βαθμολογούμενες επιδόσεις και κανόνα (0 = εκκρεμές). Επιλέξτε μόνο ίδια προφίλ.","Stel teamgrootte, meetellende scores en regel in (0 = open). Kies alleen gelijke profielen.","Définir taille d’équipe, résultats retenus et règle (0 = ouvert). Choisir des profils identiques.","Defina tamaño, resultados puntuables y regla (0 = pendiente). Seleccione perfiles iguales.","Defina tamanho, resultados contabilizados e regra (0 = pendente). Selecione perfis iguais.","Задайте размер команды, учитываемые результаты и правило (0 = не задано). Выбирайте одинаковые профили.");
            Add("Mannschaftsgröße und gewertete Leistungen ausdrücklich festlegen.","Explicitly set team size and counted scores.","Ορίστε ρητά μέγεθος ομάδας και βαθμολογούμενες επιδόσεις.","Stel teamgrootte en meetellende scores expliciet in.","Définir explicitement la taille d’équipe et les résultats retenus.","Defina expresamente tamaño y resultados puntuables.","Defina explicitamente tamanho e resultados contabilizados.","Явно задайте размер команды и учитываемые результаты.");
            Add("Ausgewählte Schützen stimmen nicht mit der Mannschaftsgröße überein.","Selected shooters do not match the team size.","Οι επιλεγμένοι σκοπευτές δεν συμφωνούν με το μέγεθος ομάδας.","Geselecteerde schutters komen niet overeen met de teamgrootte.","Les tireurs sélectionnés ne correspondent pas à la taille d’équipe.","Los tiradores seleccionados no coinciden con el tamaño.","Os atiradores selecionados não correspondem ao tamanho.","Число выбранных стрелков не соответствует размеру команды.");
            Add("Die Mannschaftsvorgabe weicht vom Zielwettkampf ab. Ausschreibung prüfen.","Team settings differ from the target competition. Check the announcement.","Οι ρυθμίσεις ομάδας διαφέρουν από τον αγώνα προορισμού. Ελέγξτε την προκήρυξη.","Teaminstellingen wijken af van de doelwedstrijd. Controleer de aankondiging.","Les règles d’équipe diffèrent de la compétition cible. Vérifier l’annonce.","La configuración difiere de la competición de destino. Revise la convocatoria.","A configuração difere da competição de destino. Verifique o regulamento.","Настройки команды отличаются от целевого соревнования. Проверьте положение.");
            Add("Übergeben werden Meldungen und Mannschaftszuordnungen. Trainingswerte ergeben keine Wettkampfpunkte.","Entries and team assignments are transferred. Training values do not become competition points.","Μεταφέρονται δηλώσεις και αντιστοιχίσεις ομάδων. Οι προπονήσεις δεν γίνονται βαθμοί αγώνα.","Inschrijvingen en teamindelingen worden overgedragen. Trainingswaarden worden geen wedstrijdpunten.","Les inscriptions et affectations sont transférées. L’entraînement ne produit pas de points de compétition.","Se transfieren inscripciones y asignaciones. Los entrenamientos no se convierten en puntos de competición.","São transferidas inscrições e atribuições. Os treinos não se tornam pontos de competição.","Передаются заявки и составы команд. Тренировочные значения не становятся очками соревнований.");
            // "Wettkampf" is independent of "Neuer Wettkampf" and the other compound keys. A
            // lookup never combines or splits entries, so each displayed wording needs its own
            // row.
            Add("Wettkampf","Competition","Αγώνας","Wedstrijd","Compétition","Competición","Competição","Соревнование");
            Add("Training & Mannschaftsplanung","Training & team planning","Προπόνηση & σχεδιασμός ομάδων","Training & teamplanning","Entraînement et équipes","Entrenamiento y equipos","Treino e equipas","Тренировки и команды");
            Add("Verwaltung","Administration","Διαχείριση","Beheer","Administration","Administración","Administração","Управление");
            Add("Veranstaltung","Event","Διοργάνωση","Evenement","Événement","Evento","Evento","Мероприятие");
            Add("Arbeitsphase","Current phase","Τρέχουσα φάση","Werkfase","Phase en cours","Fase actual","Fase atual","Текущий этап");
            Add("Noch nicht gespeichert","Not saved yet","Δεν αποθηκεύτηκε ακόμη","Nog niet opgeslagen","Pas encore enregistré","Aún sin guardar","Ainda não guardado","Ещё не сохранено");
            // Slash-separated titles such as this one are single keys. "Idee / Planen" is not
            // assembled from separate "Idee" and "Planen" entries, and the spaces around the slash
            // must match exactly.
            Add("Idee / Planen","Idea / planning","Ιδέα / σχεδιασμός","Idee / plannen","Idée / préparation","Idea / planificación","Ideia / planeamento","Идея / планирование");
            Add("Ausschreibung","Announcement","Προκήρυξη","Aankondiging","Règlement de l’épreuve","Convocatoria","Regulamento da prova","Положение");
            Add("Meldungen / Startberechtigung","Entries / eligibility","Δηλώσεις / δικαίωμα συμμετοχής","Inschrijvingen / startrecht","Inscriptions / admissibilité","Inscripciones / elegibilidad","Inscrições / elegibilidade","Заявки / допуск");
            Add("Startvorbereitung","Start preparation","Προετοιμασία εκκίνησης","Startvoorbereiding","Préparation des départs","Preparación de salidas","Preparação de partidas","Подготовка стартов");
            Add("Durchführung","Competition in progress","Διεξαγωγή","Uitvoering","Déroulement","Desarrollo","Realização","Проведение");
            Add("Prüfung / Freigabe","Review / release","Έλεγχος / έγκριση","Controle / vrijgave","Vérification / validation","Revisión / aprobación","Revisão / aprovação","Проверка / утверждение");
            Add("Ehrung / Abschluss","Awards / completion","Βράβευση / ολοκλήρωση","Huldiging / afsluiting","Récompenses / clôture","Premios / cierre","Prémios / conclusão","Награждение / завершение");
            Add("Planung bearbeiten","Edit plan","Επεξεργασία σχεδίου","Planning bewerken","Modifier le plan","Editar plan","Editar plano","Изменить план");
            Add("Grunddaten / Disziplin","Event data / discipline","Στοιχεία / αγώνισμα","Basisgegevens / discipline","Données / discipline","Datos / disciplina","Dados / disciplina","Данные / дисциплина");
            Add("Einladungen / Versand","Invitations / dispatch","Προσκλήσεις / αποστολή","Uitnodigingen / verzending","Invitations / envoi","Invitaciones / envío","Convites / envio","Приглашения / отправка");
            Add("Meldungen verwalten","Manage entries","Διαχείριση δηλώσεων","Inschrijvingen beheren","Gérer les inscriptions","Gestionar inscripciones","Gerir inscrições","Управление заявками");
            Add("Startberechtigung prüfen","Check eligibility","Έλεγχος δικαιώματος συμμετοχής","Startrecht controleren","Vérifier l’admissibilité","Comprobar elegibilidad","Verificar elegibilidade","Проверить допуск");
            Add("Startplan / Personal","Start plan / staff","Πρόγραμμα / προσωπικό","Startplan / personeel","Plan de départ / personnel","Plan de salida / personal","Plano de partidas / pessoal","Старты / персонал");
            Add("Ergebnisse erfassen","Enter results","Καταχώριση αποτελεσμάτων","Resultaten invoeren","Saisir les résultats","Introducir resultados","Introduzir resultados","Ввод результатов");
            Add("Ergebnisse kontrollieren","Check results","Έλεγχος αποτελεσμάτων","Resultaten controleren","Contrôler les résultats","Comprobar resultados","Verificar resultados","Проверка результатов");
            Add("Freigabe / Einsprüche","Release / protests","Έγκριση / ενστάσεις","Vrijgave / bezwaren","Validation / réclamations","Aprobación / reclamaciones","Aprovação / protestos","Утверждение / протесты");
            Add("Ranglisten / Ausgabe","Rankings / output","Κατατάξεις / εξαγωγή","Ranglijsten / uitvoer","Classements / sortie","Clasificaciones / salida","Classificações / saída","Рейтинги / вывод");
            Add("Urkunden / Ehrung","Certificates / awards","Διπλώματα / βράβευση","Oorkonden / huldiging","Diplômes / récompenses","Diplomas / premios","Diplomas / prémios","Дипломы / награждение");
            Add("Abschluss / Sicherung","Completion / backup","Ολοκλήρωση / αντίγραφο","Afsluiting / back-up","Clôture / sauvegarde","Cierre / copia","Conclusão / cópia","Завершение / резервирование");
            // "Offene Prüfpunkte" and "Prüfpunkte erfüllt" are separate rows, so both states of
            // the check summary resolve through the same table.
            Add("Offene Prüfpunkte","Open checks","Εκκρεμείς έλεγχοι","Open controlepunten","Points à vérifier","Comprobaciones pendientes","Verificações pendentes","Открытые проверки");
            Add("Prüfpunkte erfüllt","Checks complete","Οι έλεγχοι ολοκληρώθηκαν","Controlepunten afgerond","Vérifications terminées","Comprobaciones completas","Verificações concluídas","Проверки выполнены");
            Add("Phase abschließen und weiter","Complete phase and continue","Ολοκλήρωση φάσης και συνέχεια","Fase afronden en doorgaan","Terminer et continuer","Completar fase y continuar","Concluir fase e continuar","Завершить этап и продолжить");
            Add("Zur vorherigen Arbeitsphase","Return to previous phase","Επιστροφή στην προηγούμενη φάση","Naar vorige werkfase","Revenir à la phase précédente","Volver a la fase anterior","Voltar à fase anterior","Вернуться к предыдущему этапу");
            Add("Phasenprotokoll","Phase history","Ιστορικό φάσεων","Faselogboek","Historique des phases","Historial de fases","Histórico de fases","История этапов");
            Add("Zweck","Purpose","Σκοπός","Doel","Objet","Finalidad","Objetivo","Цель");
            Add("Klassen","Classes","Κατηγορίες","Klassen","Catégories","Categorías","Classes","Классы");
            Add("Kapazität","Capacity","Χωρητικότητα","Capaciteit","Capacité","Capacidad","Capacidade","Вместимость");
            Add("Rollen / Zuständigkeiten","Roles / responsibilities","Ρόλοι / αρμοδιότητες","Rollen / verantwoordelijkheden","Rôles / responsabilités","Funciones / responsabilidades","Funções / responsabilidades","Роли / ответственность");
            Add("Regelversion","Rule version","Έκδοση κανονισμών","Regelversie","Version du règlement","Versión del reglamento","Versão do regulamento","Версия правил");
            Add("Ausschreibungstext","Announcement text","Κείμενο προκήρυξης","Aankondigingstekst","Texte du règlement","Texto de convocatoria","Texto do regulamento","Текст положения");
            Add("Ausschreibungsversion","Announcement version","Έκδοση προκήρυξης","Versie aankondiging","Version de l’annonce","Versión de convocatoria","Versão do anúncio","Версия положения");
            Add("Startbedingungen","Entry conditions","Όροι συμμετοχής","Startvoorwaarden","Conditions d’admission","Condiciones de participación","Condições de participação","Условия допуска");
            Add("Meldeverfahren / Frist","Entry procedure / deadline","Διαδικασία / προθεσμία δηλώσεων","Meldprocedure / termijn","Procédure / délai d’inscription","Procedimiento / plazo","Procedimento / prazo","Подача заявок / срок");
            Add("Mannschaftsregel","Team rule","Κανόνας ομάδας","Teamregel","Règle des équipes","Regla de equipos","Regra das equipas","Правило команд");
            Add("Einspruchsverfahren","Protest procedure","Διαδικασία ενστάσεων","Bezwaarprocedure","Procédure de réclamation","Procedimiento de reclamación","Procedimento de protesto","Порядок протестов");
            Add("Veröffentlichung dokumentiert","Publication recorded","Καταγράφηκε η δημοσίευση","Publicatie vastgelegd","Publication consignée","Publicación registrada","Publicação registada","Публикация отмечена");
            Add("Je Wettbewerb nach Verband, Regelversion und Ausschreibung festlegen.","Set for each competition using federation, rule version and announcement.","Ορίστε ανά αγώνα βάσει ομοσπονδίας, κανονισμών και προκήρυξης.","Per wedstrijd vastleggen volgens bond, regelversie en aankondiging.","Définir par épreuve selon la fédération, le règlement et l’annonce.","Definir por prueba según federación, reglamento y convocatoria.","Definir por prova segundo federação, regulamento e anúncio.","Задать для каждого соревнования по федерации, правилам и положению.");
            Add("Prüfnachweis / Grund","Evidence / reason","Τεκμήριο / αιτία","Bewijs / reden","Justificatif / motif","Justificación / motivo","Comprovativo / motivo","Подтверждение / причина");
            Add("Geprüft durch","Checked by","Ελέγχθηκε από","Gecontroleerd door","Vérifié par","Revisado por","Verificado por","Проверил");
            // "Start" and "Starts" are distinct keys with different translations in several
            // columns (Greek "Συμμετοχή" and "Συμμετοχές"), since ordinal lookup never strips a
            // trailing s.
            Add("Start","Start","Συμμετοχή","Start","Départ","Salida","Partida","Старт");
            Add("Stand","Lane","Θέση","Baan","Poste","Puesto","Posto","Позиция");
            Add("Durchgang","Relay","Σειρά","Serie","Relais","Tanda","Série","Смена");
            Add("Beginn","Start time","Έναρξη","Begin","Début","Inicio","Início","Начало");
            Add("Dauer (Minuten)","Duration (minutes)","Διάρκεια (λεπτά)","Duur (minuten)","Durée (minutes)","Duración (minutos)","Duração (minutos)","Длительность (минуты)");
            Add("Personal","Staff","Προσωπικό","Personeel","Personnel","Personal","Pessoal","Персонал");
            Add("Stand und Personal sind frei benennbar. Zeitkonflikte werden beim Prüfen und Speichern angezeigt.","Lane and staff identifiers are free text. Time conflicts are shown on check and save.","Θέσεις και προσωπικό ονομάζονται ελεύθερα. Οι συγκρούσεις ώρας εμφανίζονται στον έλεγχο και στην αποθήκευση.","Baan en personeel zijn vrij te benoemen. Tijdconflicten verschijnen bij controle en opslaan.","Postes et personnel sont libres. Les conflits horaires apparaissent à la vérification et à l’enregistrement.","Puestos y personal son libres. Los conflictos se muestran al comprobar y guardar.","Postos e pessoal são livres. Os conflitos surgem na verificação e gravação.","Позиции и персонал задаются свободно. Конфликты времени показываются при проверке и сохранении.");
            Add("Veröffentlichungsstatus","Publication status","Κατάσταση δημοσίευσης","Publicatiestatus","État de publication","Estado de publicación","Estado de publicação","Статус публикации");
            // The status words from here to "Ausgeschlossen" are short keys. A caller that passes
            // them with different capitalization, such as "offen" instead of "Offen", misses the
            // table because the comparer is ordinal.
            Add("Unveröffentlicht","Unpublished","Αδημοσίευτο","Ongepubliceerd","Non publié","Sin publicar","Não publicado","Не опубликовано");
            Add("Vorläufig","Provisional","Προσωρινό","Voorlopig","Provisoire","Provisional","Provisório","Предварительно");
            Add("Freigegeben","Released","Εγκεκριμένο","Vrijgegeven","Validé","Aprobado","Aprovado","Утверждено");
            Add("Offen","Open","Εκκρεμές","Open","Ouvert","Abierto","Aberto","Открыто");
            Add("Zugelassen","Eligible","Επιτρέπεται","Toegelaten","Admis","Admitido","Admitido","Допущен");
            Add("Ausgeschlossen","Excluded","Αποκλεισμένο","Uitgesloten","Exclu","Excluido","Excluído","Исключён");
            Add("Prüfung / Entscheidung","Review / decision","Έλεγχος / απόφαση","Controle / besluit","Contrôle / décision","Revisión / decisión","Revisão / decisão","Проверка / решение");
            Add("Bezug","Reference","Αναφορά","Referentie","Référence","Referencia","Referência","Ссылка");
            Add("Einspruch","Protest","Ένσταση","Bezwaar","Réclamation","Reclamación","Protesto","Протест");
            Add("Entscheidung","Decision","Απόφαση","Besluit","Décision","Decisión","Decisão","Решение");
            Add("Erledigt","Resolved","Επιλύθηκε","Afgehandeld","Résolu","Resuelto","Resolvido","Решено");
            Add("Urkunden / Ehrung geprüft","Certificates / awards checked","Ελέγχθηκαν διπλώματα / βράβευση","Oorkonden / huldiging gecontroleerd","Diplômes / récompenses vérifiés","Diplomas / premios comprobados","Diplomas / prémios verificados","Дипломы / награждение проверены");
            Add("Ranglisten / Archiv geprüft","Rankings / archive checked","Ελέγχθηκαν κατατάξεις / αρχείο","Ranglijsten / archief gecontroleerd","Classements / archives vérifiés","Clasificaciones / archivo comprobados","Classificações / arquivo verificados","Рейтинги / архив проверены");
            Add("Abschlussnotiz","Closing note","Σημείωση ολοκλήρωσης","Afsluitnotitie","Note de clôture","Nota de cierre","Nota de conclusão","Примечание о завершении");
            // Button captions are stored like any other label. Column 0 returns them unchanged for
            // index 0, and other indices go through LanguageMap the same way.
            Add("Prüfen","Check","Έλεγχος","Controleren","Vérifier","Comprobar","Verificar","Проверить");
            Add("Speichern","Save","Αποθήκευση","Opslaan","Enregistrer","Guardar","Guardar","Сохранить");
            Add("Abbrechen","Cancel","Ακύρωση","Annuleren","Annuler","Cancelar","Cancelar","Отмена");
            Add("Zurück","Back","Πίσω","Terug","Retour","Atrás","Voltar","Назад");
            Add("Bereit","Ready","Έτοιμο","Gereed","Prêt","Listo","Pronto","Готово");
            // The trailing ellipsis is one character, and ordinal matching requires that exact
            // character; text ending in three separate periods would not match this key.
            Add("Arbeitsbereich wird vorbereitet…","Preparing workspace…","Προετοιμασία χώρου εργασίας…","Werkgebied wordt voorbereid…","Préparation de l’espace de travail…","Preparando el área de trabajo…","A preparar a área de trabalho…","Подготовка рабочей области…");
            Add("Der Vorspann ist beendet. Programmdaten und Funktionen werden noch geladen.","The introduction has ended. Program data and functions are still loading.","Η εισαγωγή ολοκληρώθηκε. Φορτώνονται ακόμη δεδομένα και λειτουργίες.","De introductie is afgelopen. Programma en gegevens worden nog geladen.","L’introduction est terminée. Les données et fonctions sont en cours de chargement.","La introducción ha terminado. Los datos y funciones siguen cargándose.","A introdução terminou. Os dados e funções ainda estão a carregar.","Заставка завершена. Данные и функции программы ещё загружаются.");
        }

        /// <summary>
        /// Clamps language to 0..7 before reading LanguageMap. For example, 9 becomes 7, which maps
        /// to column 2, and -1 becomes 0, which returns the German key. A null value is looked up
        /// as an empty string. When the value is not a key, the result comes from T(value), which
        /// uses W500Localization.CurrentIndex rather than the language argument and may apply the
        /// suffix rule or WV2Text.T.
        /// </summary>
        internal static string ForLanguageIndex(string value,int language)
        {string[] row;if(!Words.TryGetValue(value??"",out row))return T(value);return row[LanguageMap[Math.Max(0,Math.Min(7,language))]];}

        /// <summary>
        /// Resolution runs in a fixed order: exact table match, then the " fehlt." or " fehlen."
        /// rewrite, then WV2Text.T. The order matters because keys that end with these suffixes
        /// must win over the rewrite, and text with no table match and neither suffix is passed on
        /// to WV2Text.T.
        /// </summary>
        internal static string T(string value)
        {
            string[] row;
            // Reads W500Localization.CurrentIndex on every call and clamps it to 0..7, as
            // ForLanguageIndex does, so the same key can give different text when that value
            // changes between calls. A null value is looked up as an empty string here.
            if(Words.TryGetValue(value??"",out row))return row[LanguageMap[Math.Max(0,Math.Min(7,W500Localization.CurrentIndex))]];
            // Runs only for non-null text. skip is the suffix length including its leading space:
            // 8 characters for " fehlen." and 7 for " fehlt."; the ternary repeats the longer test
            // to choose the length. Example at current index 2: "Mannschaftsregel fehlt." is not a
            // key, so it is cut to "Mannschaftsregel". T maps that to "Team rule", then ": " and
            // T("Erforderlich") = "Required" are appended, giving "Team rule: Required". The stem
            // goes through T again, so it can be rewritten once more or reach WV2Text.T; each pass
            // shortens the text, so the recursion ends.
            if(value!=null&&(value.EndsWith(" fehlt.",StringComparison.Ordinal)||value.EndsWith(" fehlen.",StringComparison.Ordinal))){int skip=value.EndsWith(" fehlen.",StringComparison.Ordinal)?8:7;return T(value.Substring(0,value.Length-skip))+": "+T("Erforderlich");}
            // Reached by text that is not in the table and does not end with either suffix. A null
            // value is passed to WV2Text.T as an empty string, and whatever WV2Text.T returns is
            // passed back to the caller as is.
            return WV2Text.T(value??"");
        }
    }
}
