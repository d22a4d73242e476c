/*
 * Part of the main window that runs small maintenance dialogs: importing a document update file,
 * showing repair guidance and the legal notice, entering licence codes, managing the left and
 * right logos, and editing extension-module settings. A helper also writes a verified full backup
 * before an import. Most methods open a modal window or message box, pass the user's choice to a
 * static helper class, and then report its outcome through W500Localization.ShowMessage. They
 * share the form's dataDirectory, DataSubfolder, licenseFile, licenseState, readOnlyMode and data
 * fields. Only the licence dialog updates the running window's state afterwards; the logo and
 * settings dialogs save changes and tell the user they take effect later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Lets the user pick one update file, imports it, and records the import in the operation
        /// history only when the import itself succeeded.
        /// </summary>
        private void ImportW6400DocumentUpdate(IWin32Window owner)
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = W6400Text.T("SelectWdu");
                d.Filter = W6400Text.T("WduFilter");
                d.CheckFileExists = true;
                d.Multiselect = false;
                // Any result other than OK, including closing the dialog, ends the method without
                // importing anything.
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                W6328DocumentUpdateResult result = W6328DocumentUpdater.Import(d.FileName);
                string message = result.Message;
                // Starts true so that a failed import, which never writes history, is reported
                // with the Error icon and not the history Warning icon.
                bool historyOk = true;
                if (result.Success)
                {
                    string historyWarning;
                    // The event text carries the revision number reported by the import result. A
                    // failed history write does not undo the import; it only adds a warning to the
                    // message.
                    historyOk = W6400OperationStore.RecordEvent(dataDirectory,
                        W6400Text.T("EventDocumentUpdate"),
                        W6400Text.F("EventDocumentRevisionChecked", result.Revision),
                        out historyWarning);
                    // W6400HistoryWarning receives both the success flag and the warning text, and
                    // its return value is appended to the import message.
                    message += W6400HistoryWarning(historyOk, historyWarning);
                }
                // The icon is chosen from the two flags. A failed import shows Error. A successful
                // import whose history write failed shows Warning. Only when both succeed is
                // Information shown.
                W500Localization.ShowMessage(owner, message, W6400Text.T("WduTitle"),
                    MessageBoxButtons.OK, result.Success ? (historyOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning) : MessageBoxIcon.Error);
            }
        }

        private static void ShowW6400RepairGuidance(IWin32Window owner)
        {
            W500Localization.ShowMessage(owner, W6400Text.T("RepairGuide"), W6400Text.T("RepairTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowW1703LegalNotice()
        {
            // The language check ignores case, so "EL" and "el" both select this branch. The
            // return that follows keeps the array-based code from running.
            if (string.Equals(W500Localization.CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
            {
                string title = "Πνευματικά δικαιώματα, άδεια χρήσης και νομικές πληροφορίες";
                string legalText = title + "\r\n\r\n© 2026 Fenridor - Software – δημιουργός και κάτοχος των δικαιωμάτων. "
                    + "Με την επιφύλαξη παντός δικαιώματος.\r\n\r\n"
                    + "Έκδοση: " + W1703EditionConfig.EditionText + "\r\n"
                    + "Κάτοχος άδειας: " + W1703EditionConfig.LegalLicenseeName + "\r\n"
                    + "Διεύθυνση: " + W1703EditionConfig.FixedAddress + "\r\n\r\n"
                    + "Το λογισμικό, ο πηγαίος κώδικάς του, οι κατάλογοι, τα εγχειρίδια, τα γραφικά "
                    + "και η τεκμηρίωση προστατεύονται από τη νομοθεσία περί πνευματικών δικαιωμάτων. "
                    + "Απαγορεύεται η μη εξουσιοδοτημένη τροποποίηση, αναπαραγωγή, διανομή, δημοσίευση ή εμπορική χρήση.\r\n\r\n"
                    + "Όλα τα δεδομένα υποβάλλονται σε επεξεργασία τοπικά. Ο χρήστης είναι υπεύθυνος για τη νομιμότητα των καταχωρίσεων, "
                    + "τη δημιουργία αντιγράφων ασφαλείας και την τήρηση των εκάστοτε ισχυόντων αθλητικών κανονισμών. "
                    + "Στον βαθμό που επιτρέπεται από τον νόμο, αποκλείεται η ευθύνη για σφάλματα χειρισμού, απώλεια δεδομένων, "
                    + "εσφαλμένες καταχωρίσεις ή αποφάσεις αθλητικού δικαίου.\r\n\r\n"
                    + "Οι εξατομικευμένες εκδόσεις δεν επιτρέπεται ποτέ να χρησιμοποιούνται ως γενική βάση ανάπτυξης.";
                // Every branch uses the same "10.00 " prefix on the preview title so the window
                // caption matches the other branches.
                ShowTextPreview("10.00 " + title, legalText);
                return;
            }
            if (string.Equals(W500Localization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
            {
                string title = "Авторское право, лицензия и правовая информация";
                string legalText = title + "\r\n\r\n© 2026 Fenridor - Software — автор и правообладатель. Все права защищены.\r\n\r\n"
                    + "Версия: " + W1703EditionConfig.EditionText + "\r\n"
                    + "Лицензиат: " + W1703EditionConfig.LegalLicenseeName + "\r\n"
                    + "Адрес: " + W1703EditionConfig.FixedAddress + "\r\n\r\n"
                    + "Программа, её исходные тексты, каталоги, руководства, графика и документация защищены авторским правом. "
                    + "Несанкционированное изменение, копирование, распространение, публикация или коммерческое использование запрещены.\r\n\r\n"
                    + "Все данные обрабатываются локально. Пользователь отвечает за законность ввода, резервные копии "
                    + "и соблюдение действующих спортивных регламентов. В пределах, допускаемых законом, "
                    + "ответственность за ошибки управления, потерю данных, неверный ввод или спортивные решения исключается.\r\n\r\n"
                    + "Персонализированные выпуски нельзя использовать как общую основу разработки.";
                ShowTextPreview("10.00 " + title, legalText);
                return;
            }
            // Maps the localisation index onto the six array entries. Example: CurrentIndex 2
            // gives 1, the second entry in each array. CurrentIndex 9 is clamped to 5. A value of
            // 0 or below gives entry 0. All arrays below must therefore have exactly six entries
            // in the same language order.
            int index = W500Localization.CurrentIndex > 0
                ? Math.Max(0, Math.Min(W500Localization.CurrentIndex - 1, 5)) : 0;
            string[] titles = {
                "Urheberrecht, Lizenz und Rechtliches",
                "Copyright, licence and legal information",
                "Auteursrecht, licentie en juridische informatie",
                "Droits d’auteur, licence et informations juridiques",
                "Derechos de autor, licencia e información legal",
                "Direitos de autor, licença e informações legais" };
            string[] rights = {
                "Die Software, ihre Quelltexte, Kataloge, Handbücher, Grafiken und Dokumentationen sind urheberrechtlich geschützt. Unautorisierte Veränderung, Vervielfältigung, Weitergabe, Veröffentlichung oder kommerzielle Nutzung sind untersagt.",
                "The software, source code, catalogues, manuals, graphics and documentation are protected by copyright. Unauthorised modification, reproduction, distribution, publication or commercial use is prohibited.",
                "De software, broncode, catalogi, handleidingen, afbeeldingen en documentatie zijn auteursrechtelijk beschermd. Ongeoorloofde wijziging, reproductie, verspreiding, publicatie of commercieel gebruik is verboden.",
                "Le logiciel, les codes sources, catalogues, manuels, graphiques et documents sont protégés par le droit d’auteur. Toute modification, reproduction, diffusion, publication ou utilisation commerciale non autorisée est interdite.",
                "El software, el código fuente, los catálogos, los manuales, los gráficos y la documentación están protegidos por derechos de autor. Se prohíbe toda modificación, reproducción, distribución, publicación o uso comercial no autorizado.",
                "O software, o código-fonte, os catálogos, os manuais, os gráficos e a documentação estão protegidos por direitos de autor. É proibida qualquer alteração, reprodução, distribuição, publicação ou utilização comercial não autorizada." };
            string[] dataProtection = {
                "Alle Daten werden lokal verarbeitet. Der Anwender ist für rechtmäßige Eingaben, Datensicherungen und die Beachtung der jeweils aktuellen Sportordnungen verantwortlich. Eine Haftung für Bedienfehler, Datenverlust, fehlerhafte Eingaben oder sportrechtliche Entscheidungen ist – soweit gesetzlich zulässig – ausgeschlossen.",
                "All data are processed locally. The user is responsible for lawful data entry, backups and compliance with the current sporting rules. To the extent permitted by law, no liability is accepted for operating errors, data loss, incorrect entries or sporting decisions.",
                "Alle gegevens worden lokaal verwerkt. De gebruiker is verantwoordelijk voor rechtmatige invoer, back-ups en naleving van de actuele sportreglementen. Voor zover wettelijk toegestaan wordt geen aansprakelijkheid aanvaard voor bedieningsfouten, gegevensverlies, onjuiste invoer of sportrechtelijke beslissingen.",
                "Toutes les données sont traitées localement. L’utilisateur est responsable de la légalité des saisies, des sauvegardes et du respect des règlements sportifs en vigueur. Dans la mesure permise par la loi, aucune responsabilité n’est assumée pour les erreurs d’utilisation, les pertes de données, les saisies incorrectes ou les décisions sportives.",
                "Todos los datos se procesan localmente. El usuario es responsable de que las entradas sean legales, de las copias de seguridad y del cumplimiento de los reglamentos deportivos vigentes. En la medida permitida por la ley, no se asume responsabilidad por errores de manejo, pérdida de datos, entradas incorrectas o decisiones deportivas.",
                "Todos os dados são processados localmente. O utilizador é responsável pela legalidade das introduções, pelas cópias de segurança e pelo cumprimento dos regulamentos desportivos em vigor. Na medida permitida por lei, não é assumida responsabilidade por erros de utilização, perda de dados, introduções incorretas ou decisões desportivas." };
            string[] personalized = {
                "Personalisierte Ausgaben dürfen niemals als allgemeine Entwicklungsgrundlage verwendet werden.",
                "Personalised editions must never be used as a general development basis.",
                "Gepersonaliseerde uitgaven mogen nooit als algemene ontwikkelingsbasis worden gebruikt.",
                "Les éditions personnalisées ne doivent jamais servir de base générale de développement.",
                "Las ediciones personalizadas nunca deben utilizarse como base general de desarrollo.",
                "As edições personalizadas nunca devem ser utilizadas como base geral de desenvolvimento." };
            string[] copyright = { CopyrightText,
                "© 2026 Fenridor - Software – author and rights holder. All rights reserved.",
                "© 2026 Fenridor - Software – auteur en rechthebbende. Alle rechten voorbehouden.",
                "© 2026 Fenridor - Software – auteur et titulaire des droits. Tous droits réservés.",
                "© 2026 Fenridor - Software – autor y titular de los derechos. Todos los derechos reservados.",
                "© 2026 Fenridor - Software – autor e titular dos direitos. Todos os direitos reservados." };
            string[] editionLabel = { "Ausgabe", "Edition", "Uitgave", "Édition", "Edición", "Edição" };
            string[] licenseeLabel = { "Lizenznehmer", "Licensee", "Licentiehouder", "Titulaire de licence", "Titular de la licencia", "Titular da licença" };
            string[] addressLabel = { "Adresse", "Address", "Adres", "Adresse", "Dirección", "Endereço" };
            string localizedTitle = titles[index];
            // The edition, licensee and address values come from W1703EditionConfig, so every
            // language shows the same licence data with only the labels translated.
            string body = localizedTitle + "\r\n\r\n"
                + copyright[index] + "\r\n\r\n"
                + editionLabel[index] + ": " + W1703EditionConfig.EditionText + "\r\n"
                + licenseeLabel[index] + ": " + W1703EditionConfig.LegalLicenseeName + "\r\n"
                + addressLabel[index] + ": " + W1703EditionConfig.FixedAddress + "\r\n\r\n"
                + rights[index] + "\r\n\r\n"
                + dataProtection[index] + "\r\n\r\n"
                + personalized[index];
            ShowTextPreview("10.00 " + localizedTitle, body);
        }

        /// <summary>
        /// For an edition without a time limit, only a status message is shown. Otherwise a small
        /// modal window lets the user enter codes repeatedly until it is closed.
        /// </summary>
        private void ShowW1703LicenseDialog()
        {
            if (!W1703EditionConfig.TimeLimited)
            {
                W500Localization.ShowMessage(W500Localization.T("Diese Master-/Vollversion ist dauerhaft freigeschaltet."),
                    W500Localization.T("Lizenzstatus"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (Form form = new Form())
            {
                form.Text = W500Localization.T("Laufzeit und Freischaltung");
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(620, 260);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
                // The label starts with the current status and is refreshed after each code is
                // applied, so the user sees the effect without reopening the window.
                Label info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = LicenseStatusText(), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
                // The code is masked while it is typed, like a password.
                TextBox code = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
                Button apply = new Button { Text = W500Localization.T("Freischaltcode anwenden"), Dock = DockStyle.Fill, Height = 42, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                Button close = new Button { Text = W500Localization.T("Schließen"), Dock = DockStyle.Fill, Height = 40 };
                apply.Click += delegate
                {
                    // ApplyCode reports its outcome as a state string. FULL means a permanent
                    // unlock. EXT1 and EXT2 mean an extension was accepted. USED1 and USED2 mean
                    // that extension code was already used. ORDER means the second extension was
                    // tried before the first. Any other string, including null, falls to the
                    // invalid-code message.
                    string state = W1703LicenseManager.ApplyCode(licenseFile, code.Text);
                    switch (state)
                    {
                        case "FULL":
                            W500Localization.ShowMessage(W500Localization.T("Die Vollversion wurde dauerhaft freigeschaltet."));
                            break;
                        case "EXT1":
                        case "EXT2":
                            W500Localization.ShowMessage(W500Localization.T("Die Laufzeit wurde um weitere 90 Tage verlängert."));
                            break;
                        case "USED1":
                        case "USED2":
                            W500Localization.ShowMessage(W500Localization.T("Dieser Verlängerungscode wurde bereits verwendet."),
                                W500Localization.T("Code bereits verwendet"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        case "ORDER":
                            W500Localization.ShowMessage(W500Localization.T("Zuerst muss der erste Verlängerungscode verwendet werden."),
                                W500Localization.T("Reihenfolge beachten"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        default:
                            W500Localization.ShowMessage(W500Localization.T("Der Freischaltcode ist ungültig."),
                                W500Localization.T("Ungültiger Code"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            break;
                    }
                    // These calls run after every outcome, valid or not. EvaluateLicense has to
                    // run before ApplyLicenseStateToUi and LicenseStatusText so that both read the
                    // state the code just changed.
                    EvaluateLicense();
                    ApplyLicenseStateToUi();
                    info.Text = LicenseStatusText();
                    // The entry is cleared after each attempt, so a code is never left in the box
                    // for a second press.
                    code.Clear();
                };
                close.Click += delegate { form.Close(); };
                root.Controls.Add(info, 0, 0);
                root.Controls.Add(code, 0, 1);
                root.Controls.Add(apply, 0, 2);
                root.Controls.Add(close, 0, 3);
                form.Controls.Add(root);
                // The form is passed as owner so the dialog centres on this window, as
                // StartPosition.CenterParent requests.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Returns one of three status strings. The permanent text is used when no licence state
        /// has been loaded or the edition has no time limit. Active or expired is decided by
        /// readOnlyMode, not by DaysRemaining. Example: with readOnlyMode false and 12 days left,
        /// the text shows "· 12 " between the localised parts.
        /// </summary>
        private string LicenseStatusText()
        {
            if (licenseState == null || !W1703EditionConfig.TimeLimited) return W500Localization.T("Dauerhafte Vollversion");
            if (!readOnlyMode)
            {
                return W500Localization.T("Laufzeit aktiv") + " · " + licenseState.DaysRemaining + " " + W500Localization.T("Tag(e) verbleibend");
            }
            return W500Localization.T("Laufzeit abgelaufen – Nur-Lesen");
        }

        /// <summary>
        /// Writes a full backup of the current data before an import and returns the backup file's
        /// path. Callers only ever see an IOException on failure.
        /// </summary>
        private string CreateW1703ImportSafetyBackup()
        {
            try
            {
                // Creating the data directory first lets the backup succeed on a first run, before
                // anything else has created it. CreateDirectory does nothing if the folder already
                // exists.
                Directory.CreateDirectory(dataDirectory);
                string folder = Path.Combine(dataDirectory, "Import-Sicherungen");
                Directory.CreateDirectory(folder);
                // The timestamp reaches milliseconds, and a 32-digit GUID is appended. Two backups
                // made in the same millisecond therefore still get different names, and no earlier
                // backup is overwritten.
                string file = Path.Combine(folder,
                    "VOR-M-IMPORT-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff")
                    + "-" + Guid.NewGuid().ToString("N") + ".xml");
                string hash = W6100DataSafety.SaveVerifiedFullBackup(data, file);
                // The hash returned by the verified save is stored next to the backup as "hash,
                // two spaces, file name", the layout sha256sum check files use. Only the bare file
                // name is written, so the hash file stays valid if the folder is moved.
                File.WriteAllText(file + ".sha256.txt", hash + "  " + Path.GetFileName(file) + Environment.NewLine, Encoding.UTF8);
                return file;
            }
            catch (Exception ex)
            {
                // Any failure, including one from writing the hash file after the backup itself
                // succeeded, becomes an IOException. Its German message is followed by the
                // original message, and the original exception is kept as the inner exception.
                throw new IOException("Die automatische Sicherung vor dem M-Import konnte nicht erstellt werden. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Opens a hub titled with section 9.6 whose two entries open the left-logo and right-logo
        /// dialogs below.
        /// </summary>
        private void ShowW1103LogoAdministration()
        {
            ShowW1805Hub("9.6 " + W1102LeftLogo.T("ManageLogos"), new[] {
                Tuple.Create(W1102LeftLogo.T("ManageLeft"), new EventHandler(delegate { ShowW1103LeftLogoDialog(); })),
                Tuple.Create(W500Localization.T("Rechtes Logo verwalten"), new EventHandler(delegate { ShowW1703RightLogoDialog(); }))
            });
        }
        /// <summary>
        /// The left logo can be locked. When it is editable, a Yes/No/Cancel prompt picks between
        /// choosing a new image (Yes) and removing the current one (No). Cancel changes nothing.
        /// </summary>
        private void ShowW1103LeftLogoDialog()
        {
            if (!W1102LeftLogo.CanEdit)
            {
                W500Localization.ShowMessage(W1102LeftLogo.T("Locked"), W1102LeftLogo.T("ManageLeft"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult result = W500Localization.ShowMessage(W1102LeftLogo.T("ManagePrompt"),
                W1102LeftLogo.T("ManageLeft"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                // The confirmation appears only when Choose returns true, so cancelling the file
                // selection inside Choose shows nothing.
                if (W1102LeftLogo.Choose(this, DataSubfolder))
                    W500Localization.ShowMessage(W1102LeftLogo.T("Saved"));
            }
            else if (result == DialogResult.No)
            {
                // Remove's return value decides whether a confirmation appears. A false result
                // shows no message.
                if (W1102LeftLogo.Remove(DataSubfolder))
                    W500Localization.ShowMessage(W1102LeftLogo.T("Removed"));
            }
        }
        /// <summary>
        /// Same Yes/No/Cancel pattern as the left logo, gated instead by the edition setting
        /// RightLogoEditable. The saved-logo message says the logo appears only after a restart.
        /// </summary>
        private void ShowW1703RightLogoDialog()
        {
            if (!W1703EditionConfig.RightLogoEditable)
            {
                W500Localization.ShowMessage(W500Localization.T("Das rechte Logo ist in dieser Ausgabe fest hinterlegt."),
                    W500Localization.T("Logo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult result = W500Localization.ShowMessage(
                W500Localization.T("Ja: neues rechtes Logo auswählen.\r\nNein: vorhandenes rechtes Logo entfernen.\r\nAbbrechen: nichts ändern."),
                W500Localization.T("Rechtes Logo verwalten"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                if (W1703RightLogo.Choose(this, DataSubfolder))
                    W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde gespeichert. Es wird nach dem Neustart angezeigt."));
            }
            else if (result == DialogResult.No)
            {
                // Remove's result is not read here, so the removal message is shown after every No
                // answer.
                W1703RightLogo.Remove(DataSubfolder);
                W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde entfernt. Die Position bleibt frei editierbar."));
            }

        }
        /// <summary>
        /// Loads the settings from disk on each call instead of caching them, so a value saved in
        /// the settings dialog is seen by the next caller.
        /// </summary>
        private bool IsW1800StarterExchangeEnabled()
        {
            return W1800Storage.LoadSettings(dataDirectory).StarterExchangeEnabled;
        }

        /// <summary>
        /// Edits the starter-exchange settings in a modal form. The loaded settings object is
        /// changed and saved only when Save is pressed. Closing discards the checkbox and text
        /// changes.
        /// </summary>
        private void ShowW1800FeatureSettings()
        {
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dataDirectory);
            using (Form form = new Form())
            {
                form.Text = "SSV-WP-2.0.1-R2 - " + W500Localization.ProgramText("Erweiterungsmodule");
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(620, 390);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(18);
                root.ColumnCount = 2;
                // There are seven rows: three 30-pixel checkbox rows, two 34-pixel text-entry
                // rows, a 70-pixel row for the hint text, and a final row that takes the remaining
                // height for the buttons.
                root.RowCount = 7;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
                // The RowStyles are added in the same order as the row indexes used in
                // Controls.Add below. Reordering them would give controls the wrong heights.
                for (int i = 0; i < 3; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                CheckBox enabled = new CheckBox { Text = W1800Text.T("Funktionsbereich aktiv"), Checked = settings.StarterExchangeEnabled, Dock = DockStyle.Fill, AutoSize = true };
                CheckBox import = new CheckBox { Text = W1800Text.T("Import aktiv"), Checked = settings.StarterExchangeImportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                CheckBox export = new CheckBox { Text = W1800Text.T("Export aktiv"), Checked = settings.StarterExchangeExportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                TextBox clubId = new TextBox { Text = settings.LocalClubId, Dock = DockStyle.Fill };
                TextBox email = new TextBox { Text = settings.ReplyToEmail, Dock = DockStyle.Fill };
                // The checkboxes, the hint label and the button panel span both columns. The two
                // text rows put a right-aligned label in the 44 % column and the box in the 56 %
                // column.
                root.Controls.Add(enabled, 0, 0); root.SetColumnSpan(enabled, 2);
                root.Controls.Add(import, 0, 1); root.SetColumnSpan(import, 2);
                root.Controls.Add(export, 0, 2); root.SetColumnSpan(export, 2);
                root.Controls.Add(new Label { Text = W1800Text.T("Lokale Vereinskennung"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 3);
                root.Controls.Add(clubId, 1, 3);
                root.Controls.Add(new Label { Text = W1800Text.T("Antwort-E-Mail"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 4);
                root.Controls.Add(email, 1, 4);
                Label info = new Label { Text = W1800Text.T("Austausch-Hinweis"), Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
                root.Controls.Add(info, 0, 5); root.SetColumnSpan(info, 2);
                // With right-to-left flow, the first control added sits at the right edge. Cancel
                // is added before Save, so Save appears to Cancel's left.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button save = MakeButton(W1800Text.T("Einstellungen speichern"), null, true);
                Button cancel = MakeButton(W1800Text.T("Schließen"), null, false);
                cancel.Click += delegate { form.Close(); };
                save.Click += delegate
                {
                    settings.StarterExchangeEnabled = enabled.Checked;
                    settings.StarterExchangeImportEnabled = import.Checked;
                    settings.StarterExchangeExportEnabled = export.Checked;
                    // A blank or whitespace-only club identifier is replaced by a new GUID as 32
                    // hex digits, so the saved setting is never empty. A typed identifier is
                    // trimmed before it is stored.
                    settings.LocalClubId = string.IsNullOrWhiteSpace(clubId.Text) ? Guid.NewGuid().ToString("N") : clubId.Text.Trim();
                    // The reply address is only trimmed and may be saved empty.
                    settings.ReplyToEmail = email.Text.Trim();
                    W1800Storage.SaveSettings(dataDirectory, settings);
                    // The message says the menus are refreshed fully only after the main window is
                    // next opened. This handler does not rebuild the menus itself.
                    W500Localization.ShowMessage("Die Erweiterungseinstellungen wurden gespeichert. Menüs werden nach dem nächsten Öffnen der Hauptmaske vollständig aktualisiert.",
                        "Einstellungen gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    form.Close();
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                root.Controls.Add(buttons, 0, 6); root.SetColumnSpan(buttons, 2);
                form.Controls.Add(root);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
