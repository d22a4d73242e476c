/*
 * Decides whether the dashboard's left logo may be changed, which image file to show for it, and
 * how a user-chosen image replaces or removes it. Resolve picks the first available source: a
 * license-fixed logo, then the user's saved file, then a default beside the executable. Choose and
 * Remove write or delete the single user file returned by UserLogoPath, and both refuse to act
 * unless CanEdit holds. T turns a key into text in the current language from the Words table,
 * falling back to German.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W1102LeftLogo
    {
        /// <summary>
        /// True only when all four conditions allow edits: the license does not fix logos, the
        /// edition has not locked the base left logo, no client role is required, and the license
        /// is not deactivated.
        /// </summary>
        internal static bool CanEdit
        {
            get
            {
                return !W6320Activation.HasLicenseFixedLogos && !W1703EditionConfig.BaseLeftLogoLocked
                    && !W1703EditionConfig.RequiresClientRole && !W1101LicenseMove.IsDeactivated;
            }
        }
        /// <summary>
        /// Every data subfolder has exactly one user logo file, always stored as PNG under its data
        /// root.
        /// </summary>
        internal static string UserLogoPath(string dataSubfolder)
        {
            return Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "dashboard-left-logo.png");
        }
        /// <summary>
        /// Returns a full path, or an empty string when there is nothing to show. When the license
        /// fixes logos, that signed file is used and nothing else is checked. When the edition has
        /// locked the logo, a saved user file is ignored even if it exists.
        /// </summary>
        internal static string Resolve(string dataSubfolder, string defaultFile)
        {
            if (W6320Activation.HasLicenseFixedLogos)
                return W6320Activation.SignedLogoFileOr(true, "");
            string user = UserLogoPath(dataSubfolder);
            if (!W1703EditionConfig.BaseLeftLogoLocked && File.Exists(user)) return user;
            // A blank defaultFile gives an empty string; otherwise the file name is taken relative
            // to the application's base directory, without checking that the file exists.
            return string.IsNullOrWhiteSpace(defaultFile) ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultFile);
        }
        /// <summary>
        /// Returns true only when a new logo was stored. CanEdit is checked before the dialog,
        /// after it closes and after the image is processed, so a permission change during any of
        /// these steps stops the write.
        /// </summary>
        internal static bool Choose(IWin32Window owner, string dataSubfolder)
        {
            if (!CanEdit) return false;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = T("Select");
                dlg.Filter = T("Images") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
                if (dlg.ShowDialog(owner) != DialogResult.OK || !CanEdit) return false;
                // The temporary name combines the target path with a fresh GUID, so it cannot
                // clash with another save in progress.
                string path = UserLogoPath(dataSubfolder), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // The image is processed into the temporary file first, so a failed read or
                    // conversion never touches the existing logo.
                    W1810LogoTransparency.SaveProcessedLogo(dlg.FileName, temp, dataSubfolder, "Dashboard-linkes-Verbandslogo");
                    if (!CanEdit) return false;
                    // File.Replace swaps in the new file when a logo already exists; File.Move is
                    // needed for a first save because Replace requires an existing target.
                    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                    return true;
                }
                catch { MessageBox.Show(owner, T("SaveError"), T("Tooltip"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            }
        }
        /// <summary>
        /// Returns true whenever editing is allowed, whether or not a file existed. Returns false
        /// without touching anything when editing is locked.
        /// </summary>
        internal static bool Remove(string dataSubfolder)
        {
            if (!CanEdit) return false;
            string path = UserLogoPath(dataSubfolder); if (File.Exists(path)) File.Delete(path); return true;
        }
        /// <summary>
        /// A null language counts as German. A key that is not in Words throws
        /// KeyNotFoundException.
        /// </summary>
        internal static string T(string key)
        {
            string language = W500Localization.CurrentLanguage ?? "de";
            int culture;
            switch (language.Trim().ToLowerInvariant())
            {
                case "ru":
                    culture = 1;
                    break;
                case "en":
                    culture = 2;
                    break;
                case "nl":
                    culture = 3;
                    break;
                case "fr":
                    culture = 4;
                    break;
                case "es":
                    culture = 5;
                    break;
                case "pt":
                    culture = 6;
                    break;
                case "el":
                    culture = 7;
                    break;
                default:
                    culture = 0;
                    break;
            }
            // The number is the column in each Words array; for example "en" gives 2, the third
            // entry.
            return Words[key][culture];
        }

        /// <summary>
        /// Each array holds eight texts in the same order as the culture numbers in T: German,
        /// Russian, English, Dutch, French, Spanish, Portuguese, Greek.
        /// </summary>
        private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "ManageLogos", new[] { "Logos verwalten", "Управление логотипами", "Manage logos", "Logo’s beheren", "Gérer les logos", "Gestionar logotipos", "Gerir logótipos", "Διαχείριση λογοτύπων" } },
            { "ManageLeft", new[] { "Linkes Logo verwalten", "Управление левым логотипом", "Manage left logo", "Linker logo beheren", "Gérer le logo gauche", "Gestionar el logotipo izquierdo", "Gerir o logótipo esquerdo", "Διαχείριση αριστερού λογοτύπου" } },
            { "ManagePrompt", new[] { "Ja: neues linkes Logo auswählen.\r\nNein: vorhandenes linkes Logo entfernen.\r\nAbbrechen: nichts ändern.", "Да: выбрать новый левый логотип.\r\nНет: удалить текущий левый логотип.\r\nОтмена: ничего не менять.", "Yes: select a new left logo.\r\nNo: remove the current left logo.\r\nCancel: make no changes.", "Ja: een nieuw linker logo kiezen.\r\nNee: het huidige linker logo verwijderen.\r\nAnnuleren: niets wijzigen.", "Oui : choisir un nouveau logo gauche.\r\nNon : retirer le logo gauche actuel.\r\nAnnuler : ne rien modifier.", "Sí: seleccionar un nuevo logotipo izquierdo.\r\nNo: quitar el logotipo izquierdo actual.\r\nCancelar: no cambiar nada.", "Sim: selecionar um novo logótipo esquerdo.\r\nNão: remover o logótipo esquerdo atual.\r\nCancelar: não alterar nada.", "Ναι: επιλογή νέου αριστερού λογοτύπου.\r\nΌχι: αφαίρεση του τρέχοντος αριστερού λογοτύπου.\r\nΆκυρο: καμία αλλαγή." } },
            { "Locked", new[] { "Das linke Logo kann an diesem Arbeitsplatz derzeit nicht geändert werden.", "На этом рабочем месте сейчас нельзя изменить левый логотип.", "The left logo cannot currently be changed on this workstation.", "Het linker logo kan momenteel niet op deze werkplek worden gewijzigd.", "Le logo gauche ne peut pas être modifié actuellement sur ce poste.", "Actualmente no se puede cambiar el logotipo izquierdo en este puesto.", "De momento, o logótipo esquerdo não pode ser alterado neste posto.", "Το αριστερό λογότυπο δεν μπορεί προς το παρόν να αλλάξει σε αυτόν τον σταθμό εργασίας." } },
            { "Saved", new[] { "Das linke Logo wurde gespeichert. Es wird nach dem Neustart angezeigt.", "Левый логотип сохранён. Он появится после перезапуска.", "The left logo has been saved. It will appear after restarting.", "Het linker logo is opgeslagen. Het wordt na het opnieuw starten weergegeven.", "Le logo gauche a été enregistré. Il sera affiché après le redémarrage.", "Se ha guardado el logotipo izquierdo. Se mostrará después de reiniciar.", "O logótipo esquerdo foi guardado. Será apresentado após reiniciar.", "Το αριστερό λογότυπο αποθηκεύτηκε. Θα εμφανιστεί μετά την επανεκκίνηση." } },
            { "Removed", new[] { "Das linke Logo wurde entfernt. Die Position bleibt frei editierbar.", "Левый логотип удалён. Позицию можно использовать для нового логотипа.", "The left logo has been removed. The position remains editable.", "Het linker logo is verwijderd. De positie blijft bewerkbaar.", "Le logo gauche a été retiré. Son emplacement reste modifiable.", "Se ha quitado el logotipo izquierdo. La posición sigue siendo editable.", "O logótipo esquerdo foi removido. A posição continua editável.", "Το αριστερό λογότυπο αφαιρέθηκε. Η θέση παραμένει επεξεργάσιμη." } },
            { "Select", new[] { "Linkes Verbandslogo auswählen", "Выбрать логотип федерации слева", "Select left federation logo", "Linker bondslogo kiezen", "Choisir le logo de la fédération à gauche", "Seleccionar el logotipo izquierdo de la federación", "Selecionar o logótipo da federação à esquerda", "Επιλογή αριστερού λογοτύπου ομοσπονδίας" } }, { "Remove", new[] { "Linkes Verbandslogo entfernen", "Удалить логотип федерации слева", "Remove left federation logo", "Linker bondslogo verwijderen", "Retirer le logo de la fédération à gauche", "Quitar el logotipo izquierdo de la federación", "Remover o logótipo da federação à esquerda", "Αφαίρεση αριστερού λογοτύπου ομοσπονδίας" } }, { "Tooltip", new[] { "Verbandslogo", "Логотип федерации", "Federation logo", "Bondslogo", "Logo de la fédération", "Logotipo de la federación", "Logótipo da federação", "Λογότυπο ομοσπονδίας" } }, { "Images", new[] { "Bilddateien", "Файлы изображений", "Image files", "Afbeeldingsbestanden", "Fichiers image", "Archivos de imagen", "Ficheiros de imagem", "Αρχεία εικόνας" } }, { "SaveError", new[] { "Das Verbandslogo konnte nicht gespeichert werden. Bitte eine lesbare Bilddatei wählen und den Datenordner prüfen.", "Не удалось сохранить логотип федерации. Выберите читаемый файл изображения и проверьте папку данных.", "The federation logo could not be saved. Select a readable image file and check the data folder.", "Het bondslogo kon niet worden opgeslagen. Kies een leesbaar afbeeldingsbestand en controleer de gegevensmap.", "Le logo de la fédération n’a pas pu être enregistré. Choisissez un fichier image lisible et vérifiez le dossier des données.", "No se pudo guardar el logotipo de la federación. Seleccione un archivo de imagen legible y compruebe la carpeta de datos.", "Não foi possível guardar o logótipo da federação. Selecione um ficheiro de imagem legível e verifique a pasta de dados.", "Δεν ήταν δυνατή η αποθήκευση του λογοτύπου της ομοσπονδίας. Επιλέξτε ένα αναγνώσιμο αρχείο εικόνας και ελέγξτε τον φάκελο δεδομένων." } }
        };
    }
}
