/*
 * Builds the activation and customer-details dialog for a W1 installation and imports WLIZ license
 * files into it. The dialog loads the saved profile from the edition's data root, shows the
 * contact fields, two logo pickers, a device-transfer option and a seat count, and wires buttons
 * that save the profile, prepare a pending request, export it as a .lzmreq file, copy it, open
 * WhatsApp or a mail client, and record that it was sent. A request store on that same data root
 * holds the shared state, and each button refreshes the pending-request status after its action
 * succeeds. License import accepts two header formats, verifies the file, checks it against this
 * installation and the pending request, and shows a preview for confirmation. Only then does it
 * pass the file and its SHA-256 to the activation import. When the guide state is Full and no
 * transfer is requested, the dialog switches to a managing mode that hides the request steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Stateless static helper: every method builds its own W2000ActivationRequestStore on Root, so
    /// nothing persists between calls except the files under that data root.
    /// </summary>
    internal static class W2000ActivationUi
    {
        /// <summary>
        /// The caption depends on the guide state at the moment it is read. Once the state is Full
        /// it is the navigation text for customer data and license management; before that it is
        /// the localized activation title. Because it is re-read on every access, message boxes
        /// shown after an import can already carry the new caption.
        /// </summary>
        internal static string Title
        {
            get
            {
                if (W1130ActivationGuide.ReadState() == W1130GuideState.Full)
                {
                    return W2530Navigation.T("Kundendaten und Lizenzverwaltung");
                }
                return L(
                    "Freischaltung und Kundendaten",
                    "Активация и данные клиента", "Activation and customer details", "Activering en klantgegevens", "Activation et coordonnées", "Activación y datos del cliente", "Ativação e dados do cliente", "Ενεργοποίηση και στοιχεία πελάτη");
            }
        }

        /// <summary>
        /// Data folder for the current edition's subfolder. The profile, pending requests and the
        /// recipient file all resolve against it, so ContactValue, NameValue, ShowCore and
        /// ImportLicense read and write the same location.
        /// </summary>
        private static string Root
        {
            get
            {
                return W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder);
            }
        }

        /// <summary>
        /// Three-step instructions. They serve both as the intro text of the non-managing dialog
        /// and as the confirmation text shown before a new request is prepared.
        /// </summary>
        private static string Info
        {
            get
            {
                return L(
                    "1. Daten und Logos prüfen · 2. Anfrage speichern und als Anhang senden · 3. WLIZ übernehmen. Verein ODER Vor- und Nachname sind erforderlich; Kontakte sind freiwillig. Bei neuer Freischaltung bleiben Verein und bestätigte Logos fest; Name und Anschrift sind änderbar.",
                    "1. Проверьте данные и логотипы · 2. Сохраните запрос и отправьте вложением · 3. Импортируйте WLIZ. Укажите клуб ИЛИ имя и фамилию; контакты необязательны. Новая лицензия закрепляет клуб и логотипы; имя и адрес можно менять.",
                    "1. Check details and logos · 2. Save the request and send it as an attachment · 3. Import WLIZ. A club OR first and last name is required; contact details are optional. New activation fixes the club and approved logos; name and address stay editable.",
                    "1. Controleer gegevens en logo’s · 2. Sla de aanvraag op en stuur als bijlage · 3. Importeer WLIZ. Club OF voor- en achternaam vereist; contactgegevens optioneel. Nieuwe activering legt club en goedgekeurde logo’s vast; naam en adres blijven wijzigbaar.",
                    "1. Vérifiez données et logos · 2. Enregistrez et envoyez la demande en pièce jointe · 3. Importez WLIZ. Club OU prénom et nom requis ; coordonnées facultatives. La nouvelle activation fixe le club et les logos approuvés ; nom et adresse restent modifiables.",
                    "1. Revise datos y logotipos · 2. Guarde la solicitud y envíela como adjunto · 3. Importe WLIZ. Se requiere club O nombre y apellidos; contacto opcional. La nueva activación fija el club y los logotipos aprobados; nombre y dirección editables.",
                    "1. Confira dados e logótipos · 2. Guarde o pedido e envie como anexo · 3. Importe WLIZ. Clube OU nome e apelido obrigatórios; contactos opcionais. A nova ativação fixa o clube e os logótipos aprovados; nome e morada editáveis.",
                    "1. Ελέγξτε στοιχεία και λογότυπα · 2. Αποθηκεύστε και στείλτε ως συνημμένο · 3. Εισαγάγετε WLIZ. Απαιτείται σύλλογος Ή όνομα και επώνυμο· επαφή προαιρετική. Η νέα άδεια δεσμεύει σύλλογο και εγκεκριμένα λογότυπα· όνομα και διεύθυνση αλλάζουν.");
            }
        }

        /// <summary>
        /// Forwards the variant array to W1101LicenseWords.L unchanged. Every call in this class
        /// passes the variants in the same language order, so new strings must follow that order.
        /// </summary>
        internal static string L(params string[] values)
        {
            return W1101LicenseWords.L(values);
        }

        /// <summary>
        /// Returns either the club name (club true) or a two-line postal address from the stored
        /// profile of the verified identity. The caller's fallback is used when there is no
        /// verified identity, when the edition requires the client role, or when loading throws.
        /// The address is trimmed but otherwise returned even when empty. Example: Street "Hauptstr
        /// 1", PostalCode "12345", City "Ort" gives "Hauptstr 1\n12345 Ort". With all three empty,
        /// "\n " trims to "", not to the fallback.
        /// </summary>
        internal static string ContactValue(bool club, string fallback)
        {
            W2000LicensedIdentity identity = W6320Activation.VerifiedPersonalIdentity;
            if (identity == null || W1703EditionConfig.RequiresClientRole) return fallback;
            try
            {
                // A fresh store is created for each call; the profile is looked up for the
                // verified identity, so the stored values belong to whoever the current license
                // names.
                W2000ActivationProfile profile = new W2000ActivationRequestStore(Root).LoadProfile(identity);
                return club
                    ? profile.OrganizationName
                    : (profile.Street + "\n" + profile.PostalCode + " " + profile.City).Trim();
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Same lookup as ContactValue, but for first or last name. It also falls back when the
        /// license marks the name as not editable, so callers then keep showing their own value
        /// instead of the stored profile name.
        /// </summary>
        internal static string NameValue(bool first, string fallback)
        {
            W2000LicensedIdentity identity = W6320Activation.VerifiedPersonalIdentity;
            if (identity == null || !identity.NameEditable || W1703EditionConfig.RequiresClientRole)
                return fallback;
            try
            {
                W2000ActivationProfile profile = new W2000ActivationRequestStore(Root).LoadProfile(identity);
                return first ? profile.FirstName : profile.LastName;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Convenience overload that opens the normal activation dialog without a device-transfer
        /// request.
        /// </summary>
        internal static void Show(IWin32Window owner)
        {
            Show(owner, false);
        }

        /// <summary>
        /// Entry point for the dialog. Installations that are not W1, or that have a role change
        /// pending, only see the client help text. Exceptions from building or running the dialog
        /// are shown as a warning and not rethrown, so callers can open it without their own
        /// try/catch.
        /// </summary>
        internal static void Show(IWin32Window owner, bool moveRequest)
        {
            if (!W1703InstalledRole.IsW1 || W1101RoleSetup.RoleChangePending)
            {
                MessageBox.Show(owner, W1130GuideWords.T("ClientHelp"), Title);
                return;
            }
            try { ShowCore(owner, moveRequest); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds and runs the modal dialog. The order is: load the profile and identity, seed the
        /// logos if needed, create the fields and the logo, move and seat panels, apply the
        /// managing-mode visibility, wire the status refresh, collect and button helpers, then do
        /// the layout and show the form. The form is disposed in the finally block whether showing
        /// succeeds or throws.
        /// </summary>
        private static void ShowCore(IWin32Window owner, bool moveRequest)
        {
            W2000ActivationRequestStore store = new W2000ActivationRequestStore(Root);
            W2000LicensedIdentity licensed = W6320Activation.VerifiedPersonalIdentity;
            // licensed may be null when no verified license exists; the store is asked for the
            // profile under that identity, and null later means every field stays editable.
            W2000ActivationProfile profile = store.LoadProfile(licensed);
            // The logos are seeded from the current user logo files only when this profile has
            // never recorded a logo choice and the license does not fix the logos. collect always
            // sets LogoSelectionInitialized, so once the profile is saved, later openings keep the
            // saved choice, even a deliberately removed (empty) logo.
            if (!profile.LogoSelectionInitialized &&
                (licensed == null || !licensed.LogosFixed))
            {
                profile.LogoLeftPngBase64 = InitialLogo(W1102LeftLogo.UserLogoPath(
                    W1703EditionConfig.DataSubfolder));
                profile.LogoRightPngBase64 = InitialLogo(W1703RightLogo.UserLogoPath(
                    W1703EditionConfig.DataSubfolder));
            }
            // The installation id keys every pending-request operation below: load, prepare,
            // export, confirm sent and confirm activated.
            string installation = W6320ProLicense.InstallationId;
            // A transfer request never enters managing mode, so a device transfer can still be
            // requested from an installation that is already Full.
            bool managingFull = !moveRequest &&
                W1130ActivationGuide.ReadState() == W1130GuideState.Full;
            // The form is created before the try so the finally block can dispose it together with
            // all child controls, including the logo images released by the panel Disposed
            // handlers.
            Form form = new Form();
            try
            {
              form.Text = moveRequest ? W1101LicenseWords.Move : Title;
              form.ClientSize = new Size(960, 760);
              form.MinimumSize = new Size(450, 430);
              form.StartPosition = FormStartPosition.CenterParent;
              form.AutoScaleMode = AutoScaleMode.Dpi;
              // The requested size is clipped to the working area of the owner's screen, or the
              // form's screen when the owner is not a Control, minus 24 pixels. Example: with a
              // working-area height of 700, the height becomes min(form.Height, 676).
              Rectangle work = Screen.FromControl(owner as Control ?? form).WorkingArea;
              form.Size = new Size(Math.Min(form.Width, work.Width - 24),
                  Math.Min(form.Height, work.Height - 24));
              // The layout has three rows: the intro sizes to its text, the field area takes all
              // remaining height, and the button area has a fixed 175-pixel height with its own
              // scrolling.
              TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                  Padding = new Padding(12), Tag = "NO_LOCALIZE;NO_NUMBER" };
              root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
              root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
              root.RowStyles.Add(new RowStyle(SizeType.Absolute, 175));
              // The intro text is the managing note or Info. When the license binds the name, the
              // legacy-name hint is appended on a new line.
              Label intro = new Label { Text = (managingFull
                  ? W2530Navigation.T("Die Vollversion ist bereits freigeschaltet. Hier verwaltest du deine Kundendaten. Eine erneute Freischaltung ist nicht erforderlich.")
                  : Info) + (licensed != null && !licensed.NameEditable
                      ? "\r\n" + V6Words("LegacyName") : ""),
                  AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(4, 4, 4, 10),
                  Tag = "NO_LOCALIZE;NO_NUMBER" };
              // The field panels flow and wrap inside this scrolling panel; their widths and
              // heights are set later by resize, not here.
              FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                  WrapContents = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
              // boxes maps field keys to their text boxes; collect and the read-only rules look
              // them up by these exact keys. panels lists every panel that resize must size,
              // including the logo, move and seat panels added later.
              Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
              List<Panel> panels = new List<Panel>();
              // Each field is a panel with its label at the top and a text box placed initially at
              // y 28, capped at 512 characters. resize later moves the box under the wrapped
              // label. Adding a key twice throws in Dictionary.Add.
              Action<string, string, string> add = (key, titleText, value) =>
              {
                  Panel panel = new Panel { Height = 66, Margin = new Padding(4),
                      Tag = "NO_LOCALIZE;NO_NUMBER" };
                  Label l = new Label { Text = titleText, AutoSize = true, Location = new Point(0, 0),
                      Tag = "NO_LOCALIZE;NO_NUMBER" };
                  TextBox b = new TextBox { Text = value ?? "", Location = new Point(0, 28),
                      Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                      MaxLength = 512, Tag = "NO_LOCALIZE;NO_NUMBER" };
                  panel.Controls.Add(l);
                  panel.Controls.Add(b);
                  fields.Controls.Add(panel);
                  panels.Add(panel);
                  boxes.Add(key, b);
              };
              // The display order of the fields is the order of these add calls, because each one
              // appends its panel to the flow panel.
              add("FirstName", L("Vorname", "Имя", "First name", "Voornaam", "Prénom", "Nombre", "Nome", "Όνομα"), profile.FirstName);
              add("LastName", L("Nachname", "Фамилия", "Last name", "Achternaam", "Nom", "Apellidos", "Apelido", "Επώνυμο"), profile.LastName);
              add("Street", L("Straße / Hausnummer", "Улица / дом", "Street / number", "Straat / nummer", "Rue / numéro", "Calle / número", "Rua / número", "Οδός / αριθμός"), profile.Street);
              add("PostalCode", L("Postleitzahl", "Индекс", "Postal code", "Postcode", "Code postal", "Código postal", "Código postal", "Ταχυδρομικός κώδικας"), profile.PostalCode);
              add("City", L("Wohnort", "Город", "City", "Woonplaats", "Ville", "Ciudad", "Localidade", "Πόλη"), profile.City);
              add("Email", "E-Mail", profile.Email);
              add("Phone", L("Mobil / WhatsApp", "Мобильный / WhatsApp", "Mobile / WhatsApp", "Mobiel / WhatsApp", "Mobile / WhatsApp", "Móvil / WhatsApp", "Telemóvel / WhatsApp", "Κινητό / WhatsApp"), profile.Phone);
              add("OrganizationName", L("Vereinsname", "Название клуба", "Club name", "Clubnaam", "Nom du club", "Nombre del club", "Nome do clube", "Όνομα συλλόγου"), profile.OrganizationName);
              add("OrganizationPostalCode", L("Verein: Postleitzahl", "Клуб: индекс", "Club: postal code", "Club: postcode", "Club : code postal", "Club: código postal", "Clube: código postal", "Σύλλογος: ΤΚ"), profile.OrganizationPostalCode);
              add("OrganizationCity", L("Verein: Ort", "Клуб: город", "Club: city", "Club: plaats", "Club : ville", "Club: ciudad", "Clube: localidade", "Σύλλογος: πόλη"), profile.OrganizationCity);
              add("OrganizationEmail", L("Verein: E-Mail", "Клуб: E-Mail", "Club: email", "Club: e-mail", "Club : e-mail", "Club: correo", "Clube: e-mail", "Σύλλογος: e-mail"), profile.OrganizationEmail);
              add("CustomerReference", L("Kundennummer (optional)", "Номер клиента (необязательно)", "Customer reference (optional)", "Klantnummer (optioneel)", "Référence client (facultatif)", "Referencia cliente (opcional)", "Referência cliente (opcional)", "Αριθμός πελάτη (προαιρετικό)"), profile.CustomerReference);
              add("OrderReference", L("Auftragsnummer (optional)", "Номер заказа (необязательно)", "Order reference (optional)", "Ordernummer (optioneel)", "Référence commande (facultatif)", "Referencia pedido (opcional)", "Referência pedido (opcional)", "Αριθμός παραγγελίας (προαιρετικό)"), profile.OrderReference);
              // The deactivation proof is not part of the profile; it always starts empty and is
              // only passed to PrepareRequest. Its limit is raised after creation because add
              // applies 512 to every box.
              add("Proof", V6Words("OptionalProof"), "");
              boxes["Proof"].MaxLength = 24000;
              // The recipient address comes from freischalt-email.txt. ReadRecipient throws on an
              // oversized or invalid file, which aborts ShowCore and ends up in the warning shown
              // by Show.
              add("Recipient", L("Freischalt-E-Mail (optional, vom Anbieter)", "E-mail активации (от поставщика)", "Activation email (optional, from provider)", "Activerings-e-mail (optioneel, aanbieder)", "E-mail activation (facultatif, fournisseur)", "Correo activación (opcional, proveedor)", "E-mail ativação (opcional, fornecedor)", "E-mail ενεργοποίησης (προαιρετικό, πάροχος)"), ReadRecipient());
              // With no verified license, both name boxes stay editable; they are locked only when
              // a license exists and says the name is not editable.
              boxes["FirstName"].ReadOnly = licensed != null && !licensed.NameEditable;
              boxes["LastName"].ReadOnly = licensed != null && !licensed.NameEditable;
              // The four club fields are locked or unlocked together according to the license's
              // OrganizationEditable flag.
              foreach (string key in new[] { "OrganizationName", "OrganizationPostalCode",
                  "OrganizationCity", "OrganizationEmail" })
                  boxes[key].ReadOnly = licensed != null && !licensed.OrganizationEditable;
              // These locals hold the current logo choice. The LogoPanel callbacks overwrite them,
              // and collect reads them when it runs, so saving and preparing a request always use
              // the latest selection.
              string leftLogo = profile.LogoLeftPngBase64;
              string rightLogo = profile.LogoRightPngBase64;
              // locked disables the logo buttons and switches the note to the fixed-logos text.
              // The click handlers additionally re-check the license at click time.
              bool locked = licensed != null && licensed.LogosFixed;
              // The left and right panels differ only in title text and in which local the
              // callback updates.
              Panel leftPanel = LogoPanel(form, true, leftLogo, locked, value => leftLogo = value);
              Panel rightPanel = LogoPanel(form, false, rightLogo, locked, value => rightLogo = value);
              panels.Add(leftPanel);
              panels.Add(rightPanel);
              fields.Controls.Add(leftPanel);
              fields.Controls.Add(rightPanel);
              // The checkbox starts checked when the dialog was opened for a transfer; its value
              // is read only when a new request is prepared.
              CheckBox move = new CheckBox { Text = V6Words("RequestMove"), Checked = moveRequest,
                  AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
              // The W2100_MOVE tag makes resize use the stacked checkbox-and-note layout for this
              // panel instead of the label-and-input layout.
              Panel movePanel = new Panel { Height = 72, Margin = new Padding(4),
                  Tag = "NO_LOCALIZE;NO_NUMBER;W2100_MOVE" };
              movePanel.Controls.Add(move);
              panels.Add(movePanel);
              fields.Controls.Add(movePanel);
              Label moveNote = new Label { Text = V6Words("MoveOptional"), AutoSize = true,
                  Top = 27, Tag = "NO_LOCALIZE;NO_NUMBER" };
              movePanel.Controls.Add(moveNote);
              Panel seatPanel = new Panel
              {
                  Height = 66,
                  Margin = new Padding(4),
                  Tag = "NO_LOCALIZE;NO_NUMBER"
              };

              seatPanel.Controls.Add(new Label
              {
                  Text = L(
                      "Zusätzliche W2-Plätze (0 bis 10)",
                      "Дополнительные места W2 (0–10)",
                      "Additional W2 seats (0 to 10)",
                      "Extra W2-plaatsen (0 tot 10)",
                      "Postes W2 supplémentaires (0 à 10)",
                      "Puestos W2 adicionales (0 a 10)",
                      "Postos W2 adicionais (0 a 10)",
                      "Πρόσθετες θέσεις W2 (0 έως 10)"),
                  AutoSize = true,
                  Tag = "NO_LOCALIZE;NO_NUMBER"
              });

              // The current seat count is clamped into 0..10 before being assigned, because
              // setting Value outside Minimum..Maximum throws. Example: 12 shows as 10 and -1
              // shows as 0.
              NumericUpDown seats = new NumericUpDown
              {
                  Minimum = 0,
                  Maximum = 10,
                  Value = Math.Max(0, Math.Min(10,
                          W6320Activation.AdditionalWorkstations)),
                  Location = new Point(0, 28),
                  Width = 110
              };

              seatPanel.Controls.Add(seats);
              panels.Add(seatPanel);
              fields.Controls.Add(seatPanel);

              // Managing mode hides the proof, recipient, transfer and seat panels. Each box's
              // Parent is the panel created by add. Hidden panels stay in panels and are still
              // sized by resize.
              if (managingFull)
              {
                  boxes["Proof"].Parent.Visible = false;
                  boxes["Recipient"].Parent.Visible = false;
                  movePanel.Visible = false;
                  seatPanel.Visible = false;
              }
              FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false,
                  AutoScroll = true, WrapContents = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
              Label status = new Label { AutoSize = true, Padding = new Padding(4, 4, 4, 8),
                  Tag = "NO_LOCALIZE;NO_NUMBER" };
              bottom.Controls.Add(status);
              bottom.SetFlowBreak(status, true);
              // The first load uses the identity captured at startup; refresh reloads with the
              // current verified identity, which can change after a license import.
              W2000PendingActivationRequest pending = store.LoadPending(installation, licensed);
              // Status precedence: no request, then sent or not sent. An activated license id
              // overrides that with the request id plus the full-version text, and managing mode
              // overrides everything with the full-version text alone. refresh also updates the
              // shared pending variable that the sent-confirmation button reads.
              Action refresh = () => {
                  pending = store.LoadPending(
                      installation, W6320Activation.VerifiedPersonalIdentity);
                  status.Text = pending == null
                      ? L("Noch keine gespeicherte Anfrage.", "Сохранённых запросов нет.", "No saved request yet.", "Nog geen opgeslagen aanvraag.", "Aucune demande enregistrée.", "Sin solicitud guardada.", "Nenhum pedido guardado.", "Δεν υπάρχει αποθηκευμένο αίτημα.")
                      : "ID: " + pending.RequestId + " · " + (pending.Sent
                          ? L("Versand von Ihnen bestätigt", "Отправка подтверждена вами", "Sending confirmed by you", "Verzending door u bevestigd", "Envoi confirmé par vous", "Envío confirmado por usted", "Envio confirmado por si", "Η αποστολή επιβεβαιώθηκε από εσάς")
                          : L("Versand noch nicht bestätigt", "Отправка не подтверждена", "Sending not yet confirmed", "Verzending nog niet bevestigd", "Envoi non confirmé", "Envío no confirmado", "Envio não confirmado", "Η αποστολή δεν επιβεβαιώθηκε"));
                  if (pending != null && !string.IsNullOrEmpty(pending.ActivatedLicenseId))
                      status.Text = "ID: " + pending.RequestId + " · " + W1101LicenseWords.Full;
                  if (managingFull)
                      status.Text = W1101LicenseWords.Full;
              };
              // collect builds a fresh profile from the boxes and the current logo strings and
              // always marks the logo selection as initialized. Proof, recipient, seats and the
              // transfer flag are not profile data and travel separately.
              Func<W2000ActivationProfile> collect = () => new W2000ActivationProfile {
                  FirstName = boxes["FirstName"].Text, LastName = boxes["LastName"].Text,
                  Street = boxes["Street"].Text, PostalCode = boxes["PostalCode"].Text,
                  City = boxes["City"].Text, Email = boxes["Email"].Text, Phone = boxes["Phone"].Text,
                  OrganizationName = boxes["OrganizationName"].Text,
                  OrganizationPostalCode = boxes["OrganizationPostalCode"].Text,
                  OrganizationCity = boxes["OrganizationCity"].Text,
                  OrganizationEmail = boxes["OrganizationEmail"].Text,
                  CustomerReference = boxes["CustomerReference"].Text,
                  OrderReference = boxes["OrderReference"].Text,
                  LogoLeftPngBase64 = leftLogo, LogoRightPngBase64 = rightLogo,
                  LogoSelectionInitialized = true };
              // Each button runs its action and then refresh inside one try, so a failing action
              // shows a warning and skips the refresh. Buttons appear in the bottom panel in the
              // order these calls are made.
              Action<string, Action> button = (text, action) => {
                  Button b = new Button
                  {
                      Text = text,
                      AutoSize = true,
                      MinimumSize = new Size(0, 36),
                      Margin = new Padding(4),
                      Tag = "NO_LOCALIZE;NO_NUMBER"
                  };
                  b.Click += (s, e) => {
                      try { action(); refresh(); }
                      catch (Exception ex) { MessageBox.Show(form, ex.Message, Title,
                          MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                  };
                  bottom.Controls.Add(b);
              };
              // The profile is saved before the recipient. If the recipient address is invalid,
              // the profile is already written when the warning appears.
              button(L("Daten speichern", "Сохранить данные", "Save details", "Gegevens opslaan", "Enregistrer les données", "Guardar datos", "Guardar dados", "Αποθήκευση στοιχείων"), () => {
                  store.SaveProfile(collect(), W6320Activation.VerifiedPersonalIdentity);
                  SaveRecipient(boxes["Recipient"].Text);
              });
              if (!managingFull)
              {
                  // A new request is refused once the license move has deactivated this
                  // installation. Otherwise it needs OK on the Info prompt, whose default button
                  // is Cancel; cancelling leaves the pending request unchanged.
                  button(L("Neue Anfrage erstellen", "Создать новый запрос", "Create new request", "Nieuwe aanvraag maken", "Créer une demande", "Crear nueva solicitud", "Criar novo pedido", "Νέο αίτημα"), () => {
                if (W1101LicenseMove.IsDeactivated)
                    throw new InvalidOperationException(W1130GuideWords.T("MoveHelp"));
                if (MessageBox.Show(form, Info, Title, MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.OK)
                    pending = store.PrepareRequest(collect(), installation, "2.0.1.2", "A00004",
                        (int)seats.Value, boxes["Proof"].Text, true,
                        W6320Activation.VerifiedPersonalIdentity, move.Checked);
                  });
                  // export reloads the pending request and throws the current status text as the
                  // message when there is none. It returns the chosen path, or null when the save
                  // dialog is cancelled, so callers can tell a cancel from success.
                  Func<string> export = () => {
                pending = store.LoadPending(installation, W6320Activation.VerifiedPersonalIdentity);
                if (pending == null) throw new InvalidOperationException(status.Text);
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "LZM (*.lzmreq)|*.lzmreq";
                    // The suggested file name is built from the request id. Example: id "ABC"
                    // gives "W-ABC.lzmreq".
                    dialog.FileName = "W-" + pending.RequestId + ".lzmreq";
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(form) != DialogResult.OK) return null;
                    store.ExportPending(dialog.FileName, pending.RequestId, installation, W6320Activation.VerifiedPersonalIdentity);
                    return dialog.FileName;
                }
              };
                  // The returned path is ignored here; saving the file is the whole action.
                  button(L("Anfrage speichern", "Сохранить запрос", "Save request", "Aanvraag opslaan", "Enregistrer demande", "Guardar solicitud", "Guardar pedido", "Αποθήκευση αιτήματος"), () => { export(); });
                  // The request text is copied only when a pending request exists; otherwise the
                  // click does nothing visible beyond the refresh.
                  button(W1101LicenseWords.Copy, () => {
                pending = store.LoadPending(installation, W6320Activation.VerifiedPersonalIdentity);
                if (pending != null) Clipboard.SetText(pending.RequestText);
                  });
                  // For email, the recipient is validated before the save dialog opens, so a bad
                  // address fails without writing a file. After a successful export the note and
                  // saved path are shown, and only OK launches the mail client or WhatsApp link
                  // through the shell. Neither path attaches the file or marks the request as
                  // sent; that is recorded only by the sent-confirmation button.
                  Action<bool> send = email => {
                string target = email ? ValidateRecipient(boxes["Recipient"].Text) : "";
                string saved = export();
                if (saved == null) return;
                string note = L("Die gespeicherte .lzmreq bitte selbst als Dateianhang hinzufügen und senden. Das Öffnen von WhatsApp/E-Mail ist noch kein Versand.",
                    "Добавьте сохранённый .lzmreq вложением и отправьте. Открытие WhatsApp/E-Mail не означает отправку.",
                    "Attach the saved .lzmreq file yourself and send it. Opening WhatsApp/email does not send the request.",
                    "Voeg het opgeslagen .lzmreq-bestand zelf als bijlage toe en verzend. WhatsApp/e-mail openen is nog geen verzending.",
                    "Ajoutez vous-même le fichier .lzmreq enregistré et envoyez-le. Ouvrir WhatsApp/e-mail ne signifie pas envoyer.",
                    "Adjunte el archivo .lzmreq guardado y envíelo. Abrir WhatsApp/correo no envía la solicitud.",
                    "Anexe o ficheiro .lzmreq guardado e envie. Abrir WhatsApp/e-mail não envia o pedido.",
                    "Επισυνάψτε το αποθηκευμένο .lzmreq και στείλτε το. Το άνοιγμα WhatsApp/e-mail δεν είναι αποστολή.");
                if (MessageBox.Show(form, note + "\r\n\r\n" + saved,
                    Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    Process.Start(new ProcessStartInfo(email ? "mailto:" + Uri.EscapeDataString(target) +
                        "?subject=W%20Freischaltung" : "https://wa.me/490000000000") { UseShellExecute = true });
                  };
                  button("WhatsApp", () => send(false));
                  button("E-Mail", () => send(true));
                  // Sending is recorded only when a pending request is loaded and the user answers
                  // Yes; the default button is No. It uses the pending value kept current by
                  // refresh.
                  button(L("Ich habe die Datei versendet", "Я отправил файл", "I have sent the file", "Ik heb het bestand verstuurd", "J’ai envoyé le fichier", "He enviado el archivo", "Enviei o ficheiro", "Έστειλα το αρχείο"), () => {
                if (pending != null && MessageBox.Show(form,
                    L("Versand wirklich erfolgt?", "Файл действительно отправлен?", "Was the file actually sent?", "Is het bestand echt verstuurd?", "Le fichier a-t-il été envoyé ?", "¿Se envió realmente el archivo?", "O ficheiro foi mesmo enviado?", "Στάλθηκε πράγματι το αρχείο;"),
                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    store.ConfirmSent(pending.RequestId, installation, W6320Activation.VerifiedPersonalIdentity);
                  });
              }
              // The same import handler serves both modes; only the caption differs. A null result
              // means the preview was declined, and the form closes only after a successful
              // import, once the result message has been shown.
              button(managingFull
                  ? W2530Navigation.T("Vorhandene Lizenzdatei verwalten")
                  : W1101LicenseWords.Import, () => {
                  using (OpenFileDialog dialog = new OpenFileDialog())
                    {
                        dialog.Filter = "W (*.wliz)|*.wliz";
                        dialog.CheckFileExists = true;
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            W6320ActivationImportResult imported = ImportLicense(form, dialog.FileName);
                            if (imported != null)
                            {
                                MessageBox.Show(form, imported.Message, Title);
                                if (imported.Success) form.Close();
                            }
                        }
                  }
              });
              // Closing needs no saving step; unsaved field edits are discarded with the form.
              button(W500Localization.ProgramText("Schließen"), () => form.Close());
              // The layout uses one column below 710 pixels of field width and two otherwise. Each
              // panel gets (width - scrollbar - 12) / columns - 8, with a minimum of 180. Example:
              // 900 pixels with a 17-pixel scrollbar gives (900 - 17 - 12) / 2 - 8 = 435 - 8 = 427
              // with integer division. At 400 pixels it gives one column of 363.
              Action resize = () => {
                  int columns = fields.ClientSize.Width < 710 ? 1 : 2;
                  int width = Math.Max(180,
                      (fields.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12) / columns - 8);
                  foreach (Panel p in panels)
                  {
                      p.Width = width;
                      // Logo panels only receive the width here; their own Resize handler computes
                      // their height.
                      if (Convert.ToString(p.Tag).IndexOf("W2100_LOGO", StringComparison.Ordinal) >= 0)
                          continue;
                      // In the transfer panel, the checkbox and note wrap to the panel width, the
                      // note is stacked 5 pixels below the checkbox, and the panel height follows
                      // the note's bottom.
                      if (Convert.ToString(p.Tag).IndexOf("W2100_MOVE", StringComparison.Ordinal) >= 0)
                      {
                          move.MaximumSize = new Size(width - 4, 0);
                          moveNote.MaximumSize = new Size(width - 4, 0);
                          moveNote.Top = move.Bottom + 5;
                          p.Height = moveNote.Bottom + 8;
                          continue;
                      }
                      // The label area is at least 22 pixels; a label that wraps at the new width
                      // pushes the input further down.
                      int labelBottom = 22;
                      foreach (Control child in p.Controls)
                          if (child is Label)
                          {
                              ((Label)child).MaximumSize = new Size(width - 4, 0);
                              labelBottom = Math.Max(labelBottom, child.PreferredSize.Height);
                          }
                      int panelBottom = labelBottom;
                      // Text boxes and the seat control are placed 4 pixels below the tallest
                      // label. Only text boxes are stretched to the panel width; the numeric
                      // control keeps its 110-pixel width.
                      foreach (Control child in p.Controls)
                          if (child is TextBox || child is NumericUpDown)
                          {
                              child.Top = labelBottom + 4;
                              if (child is TextBox) child.Width = width - 4;
                              panelBottom = Math.Max(panelBottom, child.Bottom);
                          }
                      p.Height = panelBottom + 8;
                  }
                  // The intro and status labels wrap at the form width minus 40, never below 200,
                  // so long texts do not widen the layout.
                  intro.MaximumSize = new Size(Math.Max(200, form.ClientSize.Width - 40), 0);
                  status.MaximumSize = intro.MaximumSize;
              };
              root.Controls.Add(intro, 0, 0);
              root.Controls.Add(fields, 0, 1);
              root.Controls.Add(bottom, 0, 2);
              form.Controls.Add(root);
              // The layout runs on every resize of the field area and once when the form is shown,
              // so the first layout uses the final on-screen size.
              fields.Resize += (s, e) => resize();
              form.Shown += (s, e) => resize();
              // The status is filled before the dialog is displayed rather than after the first
              // click.
              refresh();
              W400ThemeManager.ShowDialogPrepared(form, owner);
            }
            finally { if (form != null) form.Dispose(); }
        }

        /// <summary>
        /// Reads a user logo file as the starting logo. It returns "" when the file is missing,
        /// larger than 262144 bytes (256 KiB, the same bound the picker enforces), or when reading
        /// or EncodeLogo fails, so a bad file only means no initial logo.
        /// </summary>
        private static string InitialLogo(string path)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 262144) return "";
                return W2100LicenseV6.EncodeLogo(File.ReadAllBytes(path));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Turns a stored base64 logo into a displayable image, or null for an empty string. The
        /// bytes pass EncodeLogo before GDI+ parses them; invalid base64 or rejected data throws to
        /// the caller. The decoded image is copied into a new Bitmap so the stream and the loaded
        /// image can be disposed at once; the caller owns the returned bitmap.
        /// </summary>
        private static Image PngImage(string canonical)
        {
            if (string.IsNullOrEmpty(canonical)) return null;
            byte[] data = Convert.FromBase64String(canonical);
            W2100LicenseV6.EncodeLogo(data); // strict validation and raster limits
            using (MemoryStream stream = new MemoryStream(data, false))
            using (Image loaded = Image.FromStream(stream, true, true))
            {
                return new Bitmap(loaded);
            }
        }

        /// <summary>
        /// Builds one logo slot with a preview, choose and remove buttons, and a note. The changed
        /// callback receives the canonical encoded PNG string, or "" when the logo is removed. The
        /// W2100_LOGO tag tells the dialog's resize step to leave this panel's height to the panel
        /// itself.
        /// </summary>
        private static Panel LogoPanel(Form owner, bool left, string initial, bool locked,
            Action<string> changed)
        {
            Panel panel = new Panel { Height = 132, Margin = new Padding(4),
                Tag = "NO_LOCALIZE;NO_NUMBER;W2100_LOGO" };
            Label title = new Label { Text = V6Words(left ? "LeftLogo" : "RightLogo"), Dock = DockStyle.Top,
                AutoSize = false, Height = 25, Tag = "NO_LOCALIZE;NO_NUMBER" };
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill,
                WrapContents = false, Tag = "NO_LOCALIZE;NO_NUMBER" };
            // The preview is decoded from the initial value right away; an invalid stored logo
            // throws here and aborts the whole dialog.
            PictureBox picture = new PictureBox { Width = 88, Height = 88,
                SizeMode = PictureBoxSizeMode.Zoom, Image = PngImage(initial),
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            FlowLayoutPanel controls = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
            Button choose = new Button { Text = V6Words("ChooseLogo"), AutoSize = true, Enabled = !locked,
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            Button remove = new Button { Text = V6Words("RemoveLogo"), AutoSize = true, Enabled = !locked,
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            Label note = new Label { Text = V6Words(locked ? "LogosFixed" : "LogoLimit"),
                AutoSize = true, MaximumSize = new Size(290, 0), Tag = "NO_LOCALIZE;NO_NUMBER" };
            // The new image is built first, so if decoding throws, both the preview and the
            // caller's value stay unchanged. The old image is disposed only after it has been
            // swapped out of the PictureBox.
            Action<string> assign = value => {
                Image replacement = PngImage(value);
                Image previous = picture.Image;
                picture.Image = replacement;
                if (previous != null) previous.Dispose();
                changed(value);
            };
            choose.Click += (s, e) => {
                try
                {
                    // The click does nothing when the active license fixes the logos, even if the
                    // button is enabled.
                    if (W6320Activation.HasLicenseFixedLogos) return;
                    using (OpenFileDialog dialog = new OpenFileDialog())
                    {
                        dialog.Title = title.Text;
                        dialog.Filter = "PNG (*.png)|*.png";
                        dialog.CheckFileExists = true;
                        if (dialog.ShowDialog(owner) == DialogResult.OK)
                        {
                            byte[] data;
                            using (FileStream stream = new FileStream(dialog.FileName,
                                FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // Empty files and files over 262144 bytes are rejected before
                                // reading; the exception goes to the catch below, which shows the
                                // generic invalid-logo message.
                                if (stream.Length <= 0 || stream.Length > 262144)
                                    throw new InvalidDataException(V6Words("LogoLimit"));
                                data = new byte[(int)stream.Length];
                                int read = 0;
                                // Read may return fewer bytes than requested, so the loop
                                // continues until the buffer is full or the stream ends; a short
                                // file raises EndOfStreamException.
                                while (read < data.Length)
                                {
                                    int n = stream.Read(data, read, data.Length - read);
                                    if (n <= 0) break;
                                    read += n;
                                }
                                if (read != data.Length) throw new EndOfStreamException();
                            }
                            // EncodeLogo both validates the PNG and produces the canonical string
                            // that is stored and later decoded by PngImage.
                            assign(W2100LicenseV6.EncodeLogo(data));
                        }
                    }
                }
                catch (Exception) { MessageBox.Show(owner, V6Words("LogoInvalid"), title.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            // Removing assigns "", which PngImage maps to no image, and reports "" to the caller.
            remove.Click += (s, e) => { if (!W6320Activation.HasLicenseFixedLogos) assign(""); };
            // The preview image is released when the panel is disposed, which happens when the
            // dialog form is disposed.
            panel.Disposed += (s, e) => {
                if (picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            };
            controls.Controls.Add(choose);
            controls.Controls.Add(remove);
            controls.Controls.Add(note);
            row.Controls.Add(picture);
            row.Controls.Add(controls);
            panel.Controls.Add(row);
            // The title is added after the row so that, in WinForms docking order, its Dock Top
            // strip is laid out before the Fill row takes the remaining space.
            panel.Controls.Add(title);
            // The note and button column get the panel width minus 104 (space for the 88-pixel
            // preview), at least 110. The height is the title plus the larger of 94 and the
            // buttons plus note plus 22, plus 8. Example: title 25, buttons 30 and 30, note 40
            // gives 25 + 122 + 8 = 155. Setting Height triggers Resize again, but the second pass
            // computes the same value and stops.
            panel.Resize += (s, e) => {
                int textWidth = Math.Max(110, panel.ClientSize.Width - 104);
                note.MaximumSize = new Size(textWidth - 8, 0);
                controls.MaximumSize = new Size(textWidth, 0);
                title.MaximumSize = new Size(panel.ClientSize.Width, 0);
                title.Height = Math.Max(25, title.PreferredHeight);
                int required = Math.Max(94,
                    choose.PreferredSize.Height + remove.PreferredSize.Height +
                    note.PreferredSize.Height + 22);
                int desired = title.Height + required + 8;
                if (panel.Height != desired) panel.Height = desired;
            };
            return panel;
        }

        /// <summary>
        /// Returns the localized text for a fixed set of keys; an unknown key throws
        /// ArgumentException, so a mistyped key fails as soon as its text is requested.
        /// </summary>
        internal static string V6Words(string key)
        {
            switch (key)
            {
                case "LegacyName":
                    return L("Ihre bisherige Lizenz bindet weiterhin Vor- und Nachnamen.", "Ваша прежняя лицензия по-прежнему закрепляет имя и фамилию.", "Your existing licence still fixes first and last name.", "Uw bestaande licentie legt voor- en achternaam nog steeds vast.", "Votre ancienne licence fixe toujours le prénom et le nom.", "Su licencia anterior sigue fijando nombre y apellidos.", "A licença anterior continua a fixar nome e apelido.", "Η προηγούμενη άδεια εξακολουθεί να δεσμεύει όνομα και επώνυμο.");
                case "OptionalProof":
                    return L("Vorhandener Deaktivierungsnachweis (optional)", "Имеющийся код деактивации (необязательно)", "Existing deactivation proof (optional)", "Bestaande deactiveringscode (optioneel)", "Preuve de désactivation existante (facultatif)", "Prueba de desactivación existente (opcional)", "Comprovativo de desativação existente (opcional)", "Υπάρχουσα απόδειξη απενεργοποίησης (προαιρετική)");
                case "RequestMove":
                    return L("Gerätewechsel anfordern", "Запросить перенос на другое устройство", "Request device transfer", "Apparaatwissel aanvragen", "Demander un changement d’appareil", "Solicitar cambio de dispositivo", "Pedir mudança de dispositivo", "Αίτημα αλλαγής συσκευής");
                case "MoveOptional":
                    return L("Auf dem neuen Gerät anfordern. B-Software bestätigt den Wechsel; ein alter Deaktivierungscode ist nicht erforderlich.", "Запросите на новом устройстве. B-Software подтверждает перенос; старый код деактивации не обязателен.", "Request on the new device. B-Software approves the transfer; no old deactivation code is required.", "Vraag aan op het nieuwe apparaat. B-Software bevestigt de wissel; een oude deactiveringscode is niet nodig.", "Demandez depuis le nouvel appareil. B-Software valide le transfert ; aucun ancien code de désactivation n’est requis.", "Solicite desde el dispositivo nuevo. B-Software confirma el traslado; no se necesita el código antiguo de desactivación.", "Peça no dispositivo novo. A B-Software confirma a transferência; não é necessário código antigo de desativação.", "Ζητήστε από τη νέα συσκευή. Η B-Software εγκρίνει τη μεταφορά· δεν απαιτείται παλιός κωδικός απενεργοποίησης.");
                case "LeftLogo":
                    return L("Linkes Logo (PNG)", "Левый логотип (PNG)", "Left logo (PNG)", "Linker logo (PNG)", "Logo gauche (PNG)", "Logotipo izquierdo (PNG)", "Logótipo esquerdo (PNG)", "Αριστερό λογότυπο (PNG)");
                case "RightLogo":
                    return L("Rechtes Logo (PNG)", "Правый логотип (PNG)", "Right logo (PNG)", "Rechter logo (PNG)", "Logo droit (PNG)", "Logotipo derecho (PNG)", "Logótipo direito (PNG)", "Δεξί λογότυπο (PNG)");
                case "ChooseLogo":
                    return L("Auswählen", "Выбрать", "Choose", "Kiezen", "Choisir", "Seleccionar", "Selecionar", "Επιλογή");
                case "RemoveLogo":
                    return L("Entfernen", "Удалить", "Remove", "Verwijderen", "Retirer", "Quitar", "Remover", "Αφαίρεση");
                case "LogoLimit":
                    return L("Optional · PNG bis 256 KiB je Logo", "Необязательно · PNG до 256 КиБ на логотип", "Optional · PNG up to 256 KiB per logo", "Optioneel · PNG tot 256 KiB per logo", "Facultatif · PNG de 256 Kio maximum par logo", "Opcional · PNG de hasta 256 KiB por logotipo", "Opcional · PNG até 256 KiB por logótipo", "Προαιρετικό · PNG έως 256 KiB ανά λογότυπο");
                case "LogoInvalid":
                    return L("Bitte eine gültige PNG-Datei bis 256 KiB auswählen. Höchstens 10.000 Pixel je Seite und 25 Millionen Pixel insgesamt.", "Выберите корректный PNG до 256 КиБ: не более 10 000 пикселей по стороне и 25 миллионов пикселей всего.", "Choose a valid PNG up to 256 KiB: at most 10,000 pixels per side and 25 million pixels in total.", "Kies een geldige PNG tot 256 KiB: maximaal 10.000 pixels per zijde en 25 miljoen pixels totaal.", "Choisissez un PNG valide de 256 Kio maximum : 10 000 pixels par côté et 25 millions au total.", "Seleccione un PNG válido de hasta 256 KiB: máximo 10.000 píxeles por lado y 25 millones en total.", "Selecione um PNG válido até 256 KiB: máximo de 10.000 píxeis por lado e 25 milhões no total.", "Επιλέξτε έγκυρο PNG έως 256 KiB: έως 10.000 εικονοστοιχεία ανά πλευρά και 25 εκατομμύρια συνολικά.");
                case "LogosFixed":
                    return L("Durch Ihre Lizenz bestätigt und festgelegt.", "Подтверждено и закреплено вашей лицензией.", "Approved and fixed by your licence.", "Goedgekeurd en vastgelegd door uw licentie.", "Approuvé et fixé par votre licence.", "Aprobado y fijado por su licencia.", "Aprovado e fixado pela sua licença.", "Εγκεκριμένο και δεσμευμένο από την άδειά σας.");
                case "PreviewPolicy":
                    return L("Verein und beide Logo-Plätze bleiben fest. Name und persönliche Kontaktdaten dürfen später geändert werden.", "Клуб и оба места логотипов фиксированы. Имя и личные контакты можно менять позже.", "The club and both logo slots remain fixed. Name and personal contact details can be edited later.", "De club en beide logoposities blijven vast. Naam en persoonlijke contactgegevens kunnen later worden gewijzigd.", "Le club et les deux emplacements de logo restent fixes. Le nom et les coordonnées personnelles sont modifiables ensuite.", "El club y ambas posiciones de logotipo quedan fijos. Nombre y contacto personal se pueden editar después.", "O clube e ambas as posições dos logótipos ficam fixos. Nome e contactos pessoais podem ser alterados depois.", "Ο σύλλογος και οι δύο θέσεις λογοτύπων μένουν σταθερά. Το όνομα και τα προσωπικά στοιχεία επαφής αλλάζουν αργότερα.");
                case "MoveSteps":
                    return L(
                        "1. Auf dem bisherigen Gerät eine Datensicherung erstellen.\r\n" +
                        "2. W-Demo auf dem neuen Gerät starten und dort unter Freischaltung „Gerätewechsel anfordern“ wählen.\r\n" +
                        "3. Anfrage und vorhandene Lizenzdatei an B-Software senden.\r\n" +
                        "4. Bestätigte WLIZ auf dem neuen Gerät öffnen und Daten übernehmen.\r\n\r\n" +
                        "Ein Deaktivierungsnachweis ist für die neue Freischaltung nicht zwingend. Eine alte Offline-Installation kann nicht aus der Ferne gesperrt werden.",
                        "1. Создайте резервную копию на старом устройстве.\r\n" +
                        "2. Запустите W-Demo на новом и выберите в активации «Запросить перенос на другое устройство».\r\n" +
                        "3. Отправьте запрос и текущую лицензию в B-Software.\r\n" +
                        "4. Откройте подтверждённый WLIZ на новом устройстве и восстановите данные.\r\n\r\n" +
                        "Код деактивации для новой активации необязателен. Старую автономную установку нельзя заблокировать удалённо.",
                        "1. Back up your data on the old device.\r\n" +
                        "2. Start W-Demo on the new device and select ‘Request device transfer’ in Activation.\r\n" +
                        "3. Send the request and existing licence file to B-Software.\r\n" +
                        "4. Open the approved WLIZ on the new device and restore your data.\r\n\r\n" +
                        "Deactivation proof is optional for the new activation. An old offline installation cannot be blocked remotely.",
                        "1. Maak een back-up op het oude apparaat.\r\n" +
                        "2. Start W-Demo op het nieuwe apparaat en kies bij Activering ‘Apparaatwissel aanvragen’.\r\n" +
                        "3. Stuur de aanvraag en bestaande licentie naar B-Software.\r\n" +
                        "4. Open de goedgekeurde WLIZ op het nieuwe apparaat en herstel de gegevens.\r\n\r\n" +
                        "Een deactiveringsbewijs is optioneel voor de nieuwe activering. Een oude offline-installatie kan niet op afstand worden geblokkeerd.",
                        "1. Sauvegardez les données sur l’ancien appareil.\r\n" +
                        "2. Lancez W-Demo sur le nouvel appareil et choisissez « Demander un changement d’appareil » dans Activation.\r\n" +
                        "3. Envoyez la demande et la licence existante à B-Software.\r\n" +
                        "4. Ouvrez le WLIZ approuvé sur le nouvel appareil et restaurez les données.\r\n\r\n" +
                        "La preuve de désactivation est facultative pour la nouvelle activation. Une ancienne installation hors ligne ne peut pas être bloquée à distance.",
                        "1. Haga una copia de seguridad en el dispositivo antiguo.\r\n" +
                        "2. Inicie W-Demo en el nuevo y seleccione «Solicitar cambio de dispositivo» en Activación.\r\n" +
                        "3. Envíe solicitud y licencia existente a B-Software.\r\n" +
                        "4. Abra el WLIZ aprobado en el nuevo dispositivo y restaure los datos.\r\n\r\n" +
                        "La prueba de desactivación es opcional para la nueva activación. No se puede bloquear remotamente una instalación antigua sin conexión.",
                        "1. Faça uma cópia de segurança no dispositivo antigo.\r\n" +
                        "2. Inicie W-Demo no novo e selecione «Pedir mudança de dispositivo» em Ativação.\r\n" +
                        "3. Envie o pedido e a licença existente à B-Software.\r\n" +
                        "4. Abra o WLIZ aprovado no dispositivo novo e restaure os dados.\r\n\r\n" +
                        "O comprovativo de desativação é opcional na nova ativação. Não é possível bloquear remotamente uma instalação antiga offline.",
                        "1. Δημιουργήστε αντίγραφο ασφαλείας στην παλιά συσκευή.\r\n" +
                        "2. Ξεκινήστε το W-Demo στη νέα και επιλέξτε «Αίτημα αλλαγής συσκευής» στην ενεργοποίηση.\r\n" +
                        "3. Στείλτε αίτημα και υπάρχουσα άδεια στην B-Software.\r\n" +
                        "4. Ανοίξτε το εγκεκριμένο WLIZ στη νέα συσκευή και επαναφέρετε τα δεδομένα.\r\n\r\n" +
                        "Η απόδειξη απενεργοποίησης είναι προαιρετική για τη νέα ενεργοποίηση. Η παλιά εγκατάσταση εκτός σύνδεσης δεν μπορεί να αποκλειστεί απομακρυσμένα.");
                case "RequestHere":
                    return L("Dies ist das neue Gerät: Anfrage öffnen", "Это новое устройство: открыть запрос", "This is the new device: open request", "Dit is het nieuwe apparaat: aanvraag openen", "C’est le nouvel appareil : ouvrir la demande", "Este es el dispositivo nuevo: abrir solicitud", "Este é o dispositivo novo: abrir pedido", "Αυτή είναι η νέα συσκευή: άνοιγμα αιτήματος");
                case "LegacyMove":
                    return L("Bisheriger Umzug mit Deaktivierung", "Прежний перенос с деактивацией", "Previous transfer with deactivation", "Eerdere verhuizing met deactivering", "Ancien transfert avec désactivation", "Traslado anterior con desactivación", "Transferência anterior com desativação", "Προηγούμενη μεταφορά με απενεργοποίηση");
                default:
                    throw new ArgumentException("Unknown activation text", "key");
            }
        }

        /// <summary>
        /// Returns "" when the file is missing. A file over 1024 bytes throws before it is read,
        /// and the strict UTF-8 decoder throws on invalid byte sequences. The result is trimmed.
        /// </summary>
        private static string ReadRecipient()
        {
            string path = Path.Combine(Root, "freischalt-email.txt");
            if (!File.Exists(path)) return "";
            if (new FileInfo(path).Length > 1024) throw new InvalidDataException("Freischalt-E-Mail: ungültige Konfiguration.");
            return File.ReadAllText(path, new System.Text.UTF8Encoding(false, true)).Trim();
        }

        private static string ValidateRecipient(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length == 0) throw new InvalidOperationException(L("Bitte die Freischalt-E-Mail vom Anbieter eintragen oder WhatsApp wählen.", "Укажите e-mail поставщика или выберите WhatsApp.", "Enter the provider’s activation email or use WhatsApp.", "Vul het activeringsadres van de aanbieder in of kies WhatsApp.", "Saisissez l’e-mail du fournisseur ou choisissez WhatsApp.", "Introduzca el correo del proveedor o elija WhatsApp.", "Introduza o e-mail do fornecedor ou escolha WhatsApp.", "Εισαγάγετε το e-mail του παρόχου ή επιλέξτε WhatsApp."));
            System.Net.Mail.MailAddress address = new System.Net.Mail.MailAddress(value);
            if (address.Address != value || value.IndexOfAny(new[] { '\r', '\n', '?', '&' }) >= 0)
                throw new InvalidDataException("E-Mail");
            return value;
        }


        /// <summary>
        /// An empty value is allowed and writes an empty file, clearing the stored address. Any
        /// non-empty value must pass ValidateRecipient before the file is overwritten.
        /// </summary>
        private static void SaveRecipient(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length > 0) value = ValidateRecipient(value);
            File.WriteAllText(Path.Combine(Root, "freischalt-email.txt"),
                value, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Only verified BS-LIZENZ-5 or -6 files aimed at this W1 installation go through the
        /// preview and confirmation path. The other cases are handed straight to
        /// W6320Activation.ImportFile: a non-W1 role, a pending role change, a deactivated
        /// installation, another header, or another target installation. A failed verification
        /// returns a recognized result with the reason and imports nothing.
        /// </summary>
        internal static W6320ActivationImportResult ImportLicense(IWin32Window owner, string path)
        {
            if (!W1703InstalledRole.IsW1 || W1101RoleSetup.RoleChangePending ||
                W1101LicenseMove.IsDeactivated)
                return W6320Activation.ImportFile(path);
            byte[] bytes;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The 1048576-byte (1 MiB) limit is checked before the buffer is allocated from
                // the stream length.
                if (stream.Length > 1048576) throw new InvalidDataException("WLIZ: Datei zu groß.");
                bytes = new byte[(int)stream.Length];
                int read = 0;
                // Same full-read loop as the logo picker; a file shorter than its reported length
                // raises EndOfStreamException.
                while (read < bytes.Length)
                {
                    int count = stream.Read(bytes, read, bytes.Length - read);
                    if (count <= 0) break;
                    read += count;
                }
                if (read != bytes.Length) throw new EndOfStreamException();
            }
            // The strict decoder throws on invalid UTF-8, which reaches the caller; inside the
            // dialog this becomes the button warning.
            string text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            // The headers must match exactly with a single '\n' and ordinal comparison; a file
            // starting with "\r\n" line endings matches neither and goes to ImportFile.
            bool v6 = text.StartsWith("FORMAT=BS-LIZENZ-6\n", StringComparison.Ordinal);
            bool v5 = text.StartsWith("FORMAT=BS-LIZENZ-5\n", StringComparison.Ordinal);
            if (!v6 && !v5)
                return W6320Activation.ImportFile(path);
            W6320ActivationState parsed;
            string reason;
            bool verified = v6
                ? W2100LicenseV6.TryParseAndVerify(text, out parsed, out reason)
                : W2000LicenseV5.TryParseAndVerify(text, out parsed, out reason);
            if (!verified)
                return new W6320ActivationImportResult { Recognized = true, Message = reason };
            // A license issued for another installation id is not previewed here and follows the
            // generic import path.
            if (parsed.TargetW1InstallationId != W6320ProLicense.InstallationId)
                return W6320Activation.ImportFile(path);
            W2000LicensedIdentity identity = parsed.PersonalIdentity;
            W2000ActivationRequestStore store = new W2000ActivationRequestStore(Root);
            W6320ActivationState current = W6320Activation.Current;
            // Re-importing the exact text of the currently valid license skips the pending-request
            // check and lookup, so an active license can be reopened without a matching request.
            bool alreadyImported = current.IsValid &&
                string.Equals(current.SourceText, text, StringComparison.Ordinal);
            // The response is checked against the stored pending request, using the license
            // identity and seat count, before any preview is shown.
            if (!alreadyImported)
                store.VerifyResponseAgainstPending(identity, parsed.AdditionalWorkstations);
            W2000PendingActivationRequest pending = alreadyImported ? null :
                store.LoadPending(W6320ProLicense.InstallationId,
                    W6320Activation.VerifiedPersonalIdentity);
            // The preview lists the name, the address, the club, the seat line and the license id.
            // Example seat line: two additional seats read "W1 + 2 W2".
            string preview = identity.FullName + "\r\n" + identity.Street + ", " +
                identity.PostalCode + " " + identity.City + "\r\n" + identity.OrganizationName +
                "\r\nW1 + " + parsed.AdditionalWorkstations + " W2\r\n" + identity.LicenseId;
            preview += "\r\n\r\n" + L(
                "Bitte mit Ihrer Anfrage vergleichen. Die Lizenz enthält keine signierte Anfrage-ID.",
                "Сравните с запросом. Лицензия не содержит подписанный ID запроса.",
                "Compare with your request. The licence has no signed request ID.",
                "Vergelijk met uw aanvraag. De licentie bevat geen ondertekend aanvraag-ID.",
                "Comparez avec votre demande. La licence n’a pas d’identifiant de demande signé.",
                "Compare con su solicitud. La licencia no incluye ID de solicitud firmado.",
                "Compare com o pedido. A licença não tem ID de pedido assinado.",
                "Συγκρίνετε με το αίτημά σας. Η άδεια δεν περιέχει υπογεγραμμένο ID αιτήματος.");
            // When a pending request exists, its id and requested seat count are added so the user
            // can compare them with the license line above.
            if (pending != null)
                preview += "\r\n" + pending.RequestId + " · W1 + " + pending.AdditionalClients + " W2";
            if (v6)
                preview += "\r\n\r\n" + V6Words("PreviewPolicy");
            // Declining returns null, which the dialog treats as nothing to report.
            if (!ConfirmResponse(owner, preview, identity))
                return null;
            // Lowercase hex SHA-256 of the exact bytes read, without dashes. BitConverter yields
            // "AB-CD-...", which becomes "abcd...". It is passed along with the path to
            // ImportFile.
            string sha;
            using (SHA256 hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            W6320ActivationImportResult imported =
                W6320Activation.ImportFile(path, sha);
            // The pending request is marked activated only after a successful import, and only
            // once. A failure here does not undo the activation; its message is appended to the
            // import result instead.
            if (imported.Success && pending != null && string.IsNullOrEmpty(pending.ActivatedLicenseId))
            {
                try { store.ConfirmActivated(pending.RequestId,
                    W6320ProLicense.InstallationId, imported.State.PersonalIdentity); }
                catch (Exception ex)
                {
                    imported.Message += "\r\n" + L(
                        "Die Vollversion ist aktiv; der lokale Vorgangsabschluss konnte nicht gespeichert werden: ",
                        "Полная версия активна; завершение запроса не сохранено: ",
                        "Full version is active; local request completion could not be saved: ",
                        "Volledige versie actief; afronding aanvraag niet opgeslagen: ",
                        "Version complète active ; clôture locale non enregistrée : ",
                        "Versión completa activa; cierre local no guardado: ",
                        "Versão completa ativa; conclusão local não guardada: ",
                        "Η πλήρης έκδοση είναι ενεργή· το τοπικό κλείσιμο δεν αποθηκεύτηκε: ") + ex.Message;
                }
            }
            return imported;
        }

        /// <summary>
        /// Non-v6 identities get a plain OK/Cancel box with Cancel as the default. v6 identities
        /// get a dialog showing the preview text and both licensed logos. It returns true only for
        /// OK.
        /// </summary>
        private static bool ConfirmResponse(IWin32Window owner, string note,
            W2000LicensedIdentity identity)
        {
            if (!identity.IsV6)
            {
                return MessageBox.Show(owner, note, W1101LicenseWords.Import,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2) == DialogResult.OK;
            }
            using (Form form = new Form())
            using (Image left = PngImage(identity.LogoLeftPngBase64))
            using (Image right = PngImage(identity.LogoRightPngBase64))
            {
                form.Text = W1101LicenseWords.Import;
                form.ClientSize = new Size(750, 560);
                form.MinimumSize = new Size(430, 390);
                form.StartPosition = FormStartPosition.CenterParent;
                form.AutoScaleMode = AutoScaleMode.Dpi;
                Rectangle work = Screen.FromControl(owner as Control ?? form).WorkingArea;
                form.Size = new Size(Math.Min(form.Width, work.Width - 24), Math.Min(form.Height, work.Height - 24));
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1,
                    Padding = new Padding(12), Tag = "NO_LOCALIZE;NO_NUMBER" };
                // The preview text takes the remaining height, the logos get a fixed 160 pixels,
                // and the buttons size to their content.
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.Controls.Add(new TextBox { Text = note, Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER" }, 0, 0);
                TableLayoutPanel previews = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                    RowCount = 2, Tag = "NO_LOCALIZE;NO_NUMBER" };
                previews.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                previews.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                previews.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                previews.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                previews.Controls.Add(new Label { Text = V6Words("LeftLogo"), AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" }, 0, 0);
                previews.Controls.Add(new Label { Text = V6Words("RightLogo"), AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" }, 1, 0);
                previews.Controls.Add(new PictureBox { Image = left, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom }, 0, 1);
                previews.Controls.Add(new PictureBox { Image = right, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom }, 1, 1);
                root.Controls.Add(previews, 0, 1);
                // With right-to-left flow, Cancel is added first and therefore appears at the far
                // right, with Import to its left.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft, Tag = "NO_LOCALIZE;NO_NUMBER" };
                Button cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"),
                    DialogResult = DialogResult.Cancel, AutoSize = true,
                    Tag = "NO_LOCALIZE;NO_NUMBER" };
                Button accept = new Button { Text = W1101LicenseWords.Import, DialogResult = DialogResult.OK, AutoSize = true,
                    Tag = "NO_LOCALIZE;NO_NUMBER" };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(accept);
                root.Controls.Add(buttons, 0, 2);
                // Both Enter and Escape map to Cancel, so the license is accepted only by clicking
                // the Import button.
                form.CancelButton = cancel;
                form.AcceptButton = cancel;
                form.Controls.Add(root);
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK;
            }
        }

    }
}
