/*
 * Shows an information message telling the user how to update the installation, in the current
 * interface language. Show finds the current language code in a fixed list, takes the instruction
 * text at the same position from a parallel array, and puts the edition's version text in front
 * before passing it to the localization helper's message routine.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class WV2UpdateNotice
    {
        internal static void Initialize(Form owner) { }

        internal static void Show(IWin32Window owner)
        {
            // The eight codes pair with the eight texts below by position, so the two arrays must
            // be extended or reordered together; the German text at index 0 also serves as the
            // fallback.
            string[] codes = {"de", "en", "el", "nl", "fr", "es", "pt", "ru"};
            // Every text gives the same steps: download and fully extract the package, run the
            // setup script, choose the update option, and know that data, settings, activation and
            // a running trial are kept.
            string[] updateText = {
                "Das aktuelle SSV-WP-Installationspaket von der Software-Homepage herunterladen und die ZIP vollständig entpacken.\n\nWP-Setup.cmd starten und „Vorhandene Installation aktualisieren“ wählen.\n\nDas Setup prüft Signatur und technische Updateversion. Daten, Einstellungen, Freischaltung und laufende Testfrist bleiben erhalten.\n\nDie genaue Anleitung liegt dem Paket bei. Kontakt: software@vendor.example",
                "Download the current SSV-WP installation package from the software website and extract the entire ZIP.\n\nRun WP-Setup.cmd and choose “Update existing installation”.\n\nSetup verifies the signature and technical update version. Data, settings, activation and any running trial period are retained.\n\nFull instructions are included. Contact: software@vendor.example",
                "Κατεβάστε το τρέχον πακέτο εγκατάστασης SSV-WP από την ιστοσελίδα λογισμικού και αποσυμπιέστε ολόκληρο το ZIP.\n\nΕκτελέστε WP-Setup.cmd και επιλέξτε ενημέρωση της υπάρχουσας εγκατάστασης.\n\nΕλέγχονται η υπογραφή και η τεχνική έκδοση. Διατηρούνται δεδομένα, ρυθμίσεις, ενεργοποίηση και τρέχουσα δοκιμαστική περίοδος.\n\nΠεριλαμβάνονται αναλυτικές οδηγίες. Επικοινωνία: software@vendor.example",
                "Download het actuele SSV-WP-installatiepakket van de softwarewebsite en pak de volledige ZIP uit.\n\nStart WP-Setup.cmd en kies de bestaande installatie bijwerken.\n\nSetup controleert de handtekening en technische versie. Gegevens, instellingen, activering en een lopende proefperiode blijven behouden.\n\nDe volledige instructies staan in het pakket. Contact: software@vendor.example",
                "Téléchargez le paquet d’installation SSV-WP actuel sur le site du logiciel et décompressez entièrement le ZIP.\n\nLancez WP-Setup.cmd et choisissez la mise à jour de l’installation existante.\n\nLa signature et la version technique sont vérifiées. Données, réglages, activation et période d’essai en cours sont conservés.\n\nLes instructions complètes sont incluses. Contact : software@vendor.example",
                "Descargue el paquete de instalación actual de SSV-WP del sitio del software y extraiga todo el ZIP.\n\nEjecute WP-Setup.cmd y elija actualizar la instalación existente.\n\nSe verifican la firma y la versión técnica. Se conservan los datos, ajustes, activación y período de prueba en curso.\n\nSe incluyen las instrucciones completas. Contacto: software@vendor.example",
                "Transfira o pacote de instalação atual do SSV-WP a partir do site do software e extraia todo o ZIP.\n\nExecute WP-Setup.cmd e escolha atualizar a instalação existente.\n\nSão verificadas a assinatura e a versão técnica. Os dados, definições, ativação e período experimental em curso são preservados.\n\nAs instruções completas estão incluídas. Contacto: software@vendor.example",
                "Скачайте актуальный установочный пакет SSV-WP с сайта программного обеспечения и полностью распакуйте ZIP.\n\nЗапустите WP-Setup.cmd и выберите обновление существующей установки.\n\nПроверяются подпись и техническая версия. Данные, настройки, активация и текущий пробный срок сохраняются.\n\nПодробная инструкция включена. Контакт: software@vendor.example"
            };
            // IndexOf compares exactly, so "DE" or "de-DE" is not found and gives -1. Example:
            // "it" gives -1, Math.Max turns it into 0 and the German text is shown; "fr" gives 4
            // and shows the French text.
            int index = Array.IndexOf(codes, W500Localization.CurrentLanguage);
            // The version text comes first, followed by a blank line, so the running version
            // appears above the steps; the title and the single OK button stay the same in every
            // language.
            W500Localization.ShowMessage(owner, W400Edition.VersionText + "\n\n" + updateText[Math.Max(0, index)], "SSV-WP",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
