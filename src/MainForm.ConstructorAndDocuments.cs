/*
 * Opens, shares and locates external PDF documents, converts millimetres to device pixels through
 * a DPI lookup chain, builds the main form and fills the built-in discipline catalog. Each
 * document action takes a display language from the file path and checks that the file exists. It
 * then hands the file to the shell, puts it on the clipboard, or writes an unsent .eml draft, and
 * falls back to the clipboard plus a mailto link if the draft fails. DocumentShareText supplies
 * the teaser, subject and body text by a kind index. The constructor runs in a fixed order: data
 * migration, path setup, multi-user start, localization, discipline profiles, then data load or
 * write-blocked empty data, license check, UI build, initial competition and synchronization.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Shows a localized warning and returns if the file is missing. Otherwise it opens the
		/// file with its associated program. A failure to start is shown as an error message and is
		/// not rethrown.
		/// </summary>
		private void OpenExternalDocument(string path)
		{
			// Messages use the language that ExternalDocumentLanguageFromPath derives from the
			// path. So the texts follow the document's language, not necessarily the current UI
			// language.
			string visibleLanguage = ExternalDocumentLanguageFromPath(path);
			if (!File.Exists(path))
			{
				W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Das externe Dokument wurde nicht gefunden.", visibleLanguage) + "\n\n" + path, W500Localization.ProgramTextForLanguage("Dokument", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// UseShellExecute is set to true explicitly, so the path opens through its file
			// association and is not started as an executable.
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
			catch (Exception ex) { W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Das externe Dokument konnte nicht geöffnet werden.", visibleLanguage) + "\n\n" + ex.Message, W500Localization.ProgramTextForLanguage("Dokument", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
		/// <summary>
		/// Puts the flyer file and a short accompanying text on the clipboard, highlights the file
		/// in Explorer, and then tells the user to paste it into a chat by hand. No network
		/// connection is made here.
		/// </summary>
		private void ShareExternalFlyerViaWhatsApp(string path)
		{
			string visibleLanguage = ExternalDocumentLanguageFromPath(path);
			if (!File.Exists(path))
			{
				W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der externe Flyer wurde nicht gefunden.", visibleLanguage) + "\n\n" + path, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// Kind 0 selects the one-line teaser text from DocumentShareText.
			string text = DocumentShareText(visibleLanguage, 0, path);
			try
			{
				// The clipboard holds both a file drop and Unicode text, so the paste target can
				// take whichever format it supports.
				DataObject dataObject = new DataObject();
				dataObject.SetData(DataFormats.FileDrop, true, new[] { path });
				dataObject.SetData(DataFormats.UnicodeText, true, text);
				// The second argument true keeps the clipboard content available after this
				// process exits.
				Clipboard.SetDataObject(dataObject, true);
			}
			catch (Exception ex)
			{
				W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der Flyer konnte nicht in die Zwischenablage gelegt werden.", visibleLanguage) + "\n\n" + ex.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Returns before the instructions are shown, because nothing usable is on the
				// clipboard at this point.
				return;
			}
			// The /select, switch opens Explorer with the file highlighted. Errors are swallowed
			// because the clipboard already holds the file and the instructions still apply.
			try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
			catch { }
			W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der Flyer und der Begleittext liegen in der Windows-Zwischenablage. W stellt dabei selbst keine Internetverbindung her.\n\n1. WhatsApp außerhalb von W öffnen.\n2. Gewünschten Chat auswählen.\n3. Strg+V drücken und den Versand bestätigen.", visibleLanguage), W500Localization.ProgramTextForLanguage("1. Per WhatsApp senden", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		/// <summary>
		/// Writes a MIME multipart .eml draft with the flyer as a PDF attachment into a local
		/// drafts folder, then opens it with the default mail program. Any failure along the way,
		/// such as the folder, the file read, the write or the shell start, drops into a fallback.
		/// The fallback opens a mailto link with the subject only and puts the file on the
		/// clipboard.
		/// </summary>
		private void ShareExternalFlyerViaEmail(string path)
		{
			string visibleLanguage = ExternalDocumentLanguageFromPath(path);
			if (!File.Exists(path))
			{
				W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der externe Flyer wurde nicht gefunden.", visibleLanguage) + "\n\n" + path, "E-Mail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			try
			{
				// The folder path passes through ValidateLocalCStoragePolicy with a descriptive
				// label, and only the returned path is used. The file path below is handled the
				// same way.
				string mailFolder = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "Versand-Entwuerfe"), "lokale Flyer-Versandentwürfe");
				Directory.CreateDirectory(mailFolder);
				// The prefix depends on IsCombinedFlyer, and the local time stamp has the format
				// yyyyMMdd-HHmmss, which is precise to the second.
				string mailFile = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(mailFolder, (IsCombinedFlyer(path) ? "M-W-Flyer-" : "W-Flyer-") + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".eml"), "lokaler Flyer-E-Mail-Entwurf");
				// The boundary is a fixed prefix plus 32 hex digits. Base64 output never contains
				// '-', so a "--" boundary line cannot occur inside either encoded part.
				string boundary = "----WFLYER" + Guid.NewGuid().ToString("N");
				// Kind 1 is the subject line and kind 2 is the message body.
				string subject = DocumentShareText(visibleLanguage, 1, path);
				string body = DocumentShareText(visibleLanguage, 2, path);
				// InsertLineBreaks wraps the base64 text every 76 characters, which keeps the body
				// lines within the MIME line length limit.
				string bodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks);
				string attachmentBase64 = Convert.ToBase64String(File.ReadAllBytes(path), Base64FormattingOptions.InsertLineBreaks);
				StringBuilder message = new StringBuilder();
				// X-Unsent: 1 makes mail clients that honour it open the file as an editable
				// draft. The To header is left empty for the user to fill in.
				message.AppendLine("X-Unsent: 1");
				message.AppendLine("To:");
				// The subject and, further down, the attachment name pass through W1800Mail.Header
				// before they are placed in header lines.
				message.AppendLine("Subject: " + W1800Mail.Header(subject));
				message.AppendLine("MIME-Version: 1.0");
				message.AppendLine("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"");
				// The empty line ends the top-level headers. Each part below likewise has its
				// headers, then an empty line, then its content.
				message.AppendLine();
				message.AppendLine("--" + boundary);
				message.AppendLine("Content-Type: text/plain; charset=utf-8");
				message.AppendLine("Content-Transfer-Encoding: base64");
				message.AppendLine();
				message.AppendLine(bodyBase64);
				message.AppendLine("--" + boundary);
				string attachmentName = W1800Mail.Header(ExternalDocumentVisibleFileName(path, visibleLanguage));
				message.AppendLine("Content-Type: application/pdf; name=\"" + attachmentName + "\"");
				message.AppendLine("Content-Transfer-Encoding: base64");
				message.AppendLine("Content-Disposition: attachment; filename=\"" + attachmentName + "\"");
				message.AppendLine();
				message.AppendLine(attachmentBase64);
				// The boundary with a trailing "--" closes the multipart message.
				message.AppendLine("--" + boundary + "--");
				// UTF8Encoding(false) writes no byte order mark, so the file starts directly with
				// the first header line.
				File.WriteAllText(mailFile, message.ToString(), new UTF8Encoding(false));
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailFile) { UseShellExecute = true });
				W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Das Standard-E-Mail-Programm wurde mit einem neuen Entwurf und dem Flyer als PDF-Anlage geöffnet.", visibleLanguage), W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception mailException)
			{
				// The fallback puts only the file on the clipboard, not the text, and opens a
				// mailto link with just the subject. The original exception message is appended to
				// the notice.
				try
				{
					DataObject dataObject = new DataObject();
					dataObject.SetData(DataFormats.FileDrop, true, new[] { path });
					Clipboard.SetDataObject(dataObject, true);
					// Uri.EscapeDataString percent-encodes spaces, punctuation and non-ASCII
					// characters so the subject survives inside the mailto URI.
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString(DocumentShareText(visibleLanguage, 1, path))) { UseShellExecute = true });
					W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der E-Mail-Entwurf wurde ohne automatische Anlage geöffnet. Der Flyer liegt als Datei in der Zwischenablage und kann mit Strg+V eingefügt werden.", visibleLanguage) + "\n\n" + mailException.Message, W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				catch (Exception fallbackException)
				{
					W500Localization.ShowMessage(W500Localization.ProgramTextForLanguage("Der E-Mail-Entwurf konnte nicht geöffnet werden.", visibleLanguage) + "\n\n" + fallbackException.Message, W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", visibleLanguage), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}
		/// <summary>
		/// Only the file name is compared, ignoring case, so the same PDF is recognised in any
		/// folder.
		/// </summary>
		private static bool IsCombinedFlyer(string path)
		{
			return string.Equals(Path.GetFileName(path), "M-W-Zusammenspiel.pdf", StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// The kind index selects the text: 0 is the teaser, 1 the subject, 2 the body.
		/// Out-of-range kinds are clamped, so -1 gives 0 and 5 gives Min(5, 2) = 2. The combined
		/// flyer always returns German text, whatever the language.
		/// </summary>
		private static string DocumentShareText(string languageCode, int kind, string path)
		{
			if (IsCombinedFlyer(path))
			{
				string[] combined = new[] { "M + W - Zusammenspiel: Praxisbeispiele für Schützen und Vereine (deutscher Flyer).", "M + W - Zusammenspiel - deutscher Flyer", "Guten Tag,\r\n\r\nim Anhang befindet sich der deutsche Flyer zum Zusammenspiel von M und W mit sechs Praxisbeispielen für Schützen und Vereine.\r\n\r\nViele Grüße" };
				return combined[Math.Max(0, Math.Min(kind, combined.Length - 1))];
			}
			// The language is normalized and then looked up in DocumentLanguageCodes. An unknown
			// code falls back to column 0. Each row below must keep one entry per position of
			// DocumentLanguageCodes, in the same order.
			int index = Array.IndexOf(DocumentLanguageCodes, NormalizeDocumentLanguage(languageCode));
			if (index < 0) index = 0;
			string[][] texts = new string[][] {
				new[] { "W - Schießsport-Manager Wettkampf: aktueller Flyer ohne Preisliste.", "W - Менеджер соревнований по стрелковому спорту: актуальный флаер без прайс-листа.", "W - Shooting Sports Competition Manager: current flyer without a price list.", "W - Schietsport-Manager Wedstrijd: actuele flyer zonder prijslijst.", "W - Gestionnaire de compétition de tir sportif : dépliant actuel sans liste de prix.", "W - Gestor de competición de tiro deportivo: folleto actual sin lista de precios.", "W - Gestor de competição de tiro desportivo: folheto atual sem tabela de preços.", "W - Διαχειριστής αγώνων σκοποβολής: τρέχον φυλλάδιο χωρίς τιμοκατάλογο." },
				new[] { "W - Schießsport-Manager Wettkampf - aktueller Flyer", "W - Менеджер соревнований по стрелковому спорту - актуальный флаер", "W - Shooting Sports Competition Manager - current flyer", "W - Schietsport-Manager Wedstrijd - actuele flyer", "W - Gestionnaire de compétition de tir sportif - dépliant actuel", "W - Gestor de competición de tiro deportivo - folleto actual", "W - Gestor de competição de tiro desportivo - folheto atual", "W - Διαχειριστής αγώνων σκοποβολής - τρέχον φυλλάδιο" },
				new[] { "Guten Tag,\r\n\r\nim Anhang befindet sich der aktuelle Flyer ohne Preisliste zu W - Schießsport-Manager Wettkampf und zum Zusammenspiel mit M.\r\n\r\nViele Grüße", "Здравствуйте!\r\n\r\nВо вложении находится актуальный флаер без прайс-листа о W - менеджере соревнований по стрелковому спорту и его взаимодействии с M.\r\n\r\nС уважением", "Hello,\r\n\r\nAttached is the current flyer without a price list for W - Shooting Sports Competition Manager and its interaction with M.\r\n\r\nKind regards", "Goedendag,\r\n\r\nbijgevoegd vindt u de actuele flyer zonder prijslijst voor W - Schietsport-Manager Wedstrijd en de samenwerking met M.\r\n\r\nMet vriendelijke groet", "Bonjour,\r\n\r\nveuillez trouver ci-joint le dépliant actuel sans liste de prix pour W - Gestionnaire de compétition de tir sportif et son interaction avec M.\r\n\r\nCordialement", "Buenos días,\r\n\r\nse adjunta el folleto actual sin lista de precios de W - Gestor de competición de tiro deportivo y su interacción con M.\r\n\r\nUn saludo", "Bom dia,\r\n\r\nsegue em anexo o folheto atual sem tabela de preços do W - Gestor de competição de tiro desportivo e da sua interação com o M.\r\n\r\nCom os melhores cumprimentos", "Γεια σας,\r\n\r\nΣτο συνημμένο θα βρείτε το τρέχον φυλλάδιο χωρίς τιμοκατάλογο για το W - Διαχειριστή αγώνων σκοποβολής και για τη συνεργασία του με το M.\r\n\r\nΜε φιλικούς χαιρετισμούς" }
			};
			// The outer index is the clamped kind and the inner index is the language column.
			return texts[Math.Max(0, Math.Min(kind, texts.Length - 1))][index];
		}
		/// <summary>
		/// When WV2Documents.Installed is true, it opens the fixed DOKUMENTE\WP folder under the
		/// program directory and ignores the language. Otherwise it opens the folder that
		/// W6328DocumentUpdater returns for the normalized language.
		/// </summary>
		private void OpenExternalDocumentFolder(string languageCode)
		{
			try
			{
				string directory = WV2Documents.Installed ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DOKUMENTE", "WP") : W6328DocumentUpdater.OpenDocumentFolderPath(NormalizeDocumentLanguage(languageCode));
				// A missing folder is turned into an exception so it goes through the same warning
				// path as a failed Explorer start.
				if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
				System.Diagnostics.Process.Start("explorer.exe", "\"" + directory + "\"");
			}
			catch (Exception ex)
			{
				// Unlike the other document actions, this message is localized with ProgramText
				// rather than with a language taken from a path.
				W500Localization.ShowMessage(W500Localization.ProgramText("Der Dokumentordner konnte nicht geöffnet werden.") + "\n\n" + ex.Message, "Dokumentordner öffnen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		/// <summary>
		/// Finds a DPI in a fixed order: the control itself, then its form, then the first open
		/// form usable from this thread, then the screen device context, and finally 96. At each
		/// stage a value is taken only from an object with a created handle and only if W2309Dpi.Of
		/// returns a positive value.
		/// </summary>
		internal static int W2309DeviceDpi(Control control)
		{
			if (control != null)
			{
				if (control.IsHandleCreated && W2309Dpi.Of(control) > 0)
				{
					return W2309Dpi.Of(control);
				}
				// A Form is used as its own owner. Any other control is resolved to its containing
				// form, which may be null for a control that is not yet parented.
				Form owner = control as Form ?? control.FindForm();
				if (owner != null && owner.IsHandleCreated && W2309Dpi.Of(owner) > 0)
				{
					return W2309Dpi.Of(owner);
				}
			}
			foreach (Form openForm in Application.OpenForms)
			{
				// Forms that require Invoke belong to another thread and are skipped, as are
				// disposed forms and forms without a handle, so no cross-thread handle access
				// happens here.
				if (openForm != null && !openForm.InvokeRequired && !openForm.IsDisposed && openForm.IsHandleCreated && W2309Dpi.Of(openForm) > 0)
				{
					return W2309Dpi.Of(openForm);
				}
			}
			try
			{
				// Graphics.FromHwnd(IntPtr.Zero) gives the screen's device context. DpiX is
				// rounded and raised to at least 96, so 143.9 becomes 144 and 72 becomes 96.
				using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
				{
					return Math.Max(96, (int)Math.Round(graphics.DpiX, MidpointRounding.AwayFromZero));
				}
			}
			catch
			{
				// Any GDI failure falls back to the standard 96 DPI.
				return 96;
			}
		}
		/// <summary>
		/// Converts millimetres to pixels as mm × dpi / 25.4, rounded away from zero and never
		/// below 0. For example, 10 mm at 144 DPI gives 1440 / 25.4 = 56.69, so 57; negative input
		/// gives 0.
		/// </summary>
		internal static int W2309LogicalMillimetres(Control control, double millimetres)
		{
			int dpi = W2309DeviceDpi(control);
			return Math.Max(0, (int)Math.Round(millimetres * dpi / 25.4, MidpointRounding.AwayFromZero));
		}
		/// <summary>
		/// Same formula at a fixed 96 DPI, where 10 mm gives 37.80, so 38. It yields unscaled
		/// logical pixels regardless of any control.
		/// </summary>
		internal static int W2309LogicalMillimetres(double millimetres)
		{
			return Math.Max(0, (int)Math.Round(millimetres * 96.0 / 25.4, MidpointRounding.AwayFromZero));
		}
		/// <summary>
		/// The public constructor builds the normal stand-alone form, with dashboard host mode off.
		/// </summary>
		public MainForm() : this(false) { }
		private string wpTrainingFailure = "";
		/// <summary>
		/// Filter state keyed by a string name, kept for the lifetime of the form.
		/// </summary>
		private readonly Dictionary<string, WV2FilterState> wv2Filters = new Dictionary<string, WV2FilterState>();
		private string dataLoadFailure = "";
		private string catalogLoadFailure = "";
		private string selectedCompetitionIdForDelete = "";
		private readonly ToolTip fieldToolTip = new ToolTip();
		private readonly List<TextBox> seriesValueInputs = new List<TextBox>();
		private string participantBirthDate = "";
		private string participantGender = "";
		private string participantValueClass = "Offene Wertung";
		private string participantExecution = "";
		private string participantSight = "";
		private string participantTeam = "";
		private string currentStatusText = "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.";
		private readonly List<Control> editControls = new List<Control>();
		private readonly Dictionary<Control, bool> w1101PausedControls = new Dictionary<Control, bool>();
		private DateTime w1101LastLicenseEvaluation = DateTime.MinValue;
		/// <summary>
		/// Keys ignore case, so codes such as "k2" and "K2" address the same profile.
		/// </summary>
		private readonly Dictionary<string, DisciplineProfile> disciplines = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Starts at -1, a value no real column count takes, and likewise for the input count
		/// below.
		/// </summary>
		private int lastSeriesColumnCount = -1;
		private int lastSeriesInputCount = -1;
		private string lastSeriesLabelSignature = "";
		/// <summary>
		/// Field initializers run before the constructor body, so this path is resolved before
		/// migration runs and before dataDirectory is set.
		/// </summary>
		private readonly string sharedDataFile = W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder);
		private string w1805ParticipantSnapshot = "";
		internal MainForm(bool dashboardRouteHostMode)
		{
			this.dashboardRouteHostMode = dashboardRouteHostMode;
			// Profile identifiers are validated before any path or file is touched.
			W1703DataSeparation.ValidateActiveProfileIdentifiers();
			// Programmstart wird nicht als Wettkampf-Datensatz-Änderung gewertet.
			// Ein Wettkampf gilt erst als geändert, wenn nach dem Laden/Neuanlegen tatsächliche Felder angepasst werden.
			dirtyTrackingEnabled = false;
			string productRoot = W1703DataSeparation.ProductRoot;
			string migrationError = "";
			// A migration failure is captured instead of thrown. It decides below whether data is
			// loaded or replaced by write-blocked empty data.
			try { MigrateW343DataToW400(productRoot, LegacyDataSubfolder, DataSubfolder); }
			catch (Exception ex) { migrationError = ex.Message; }
			dataDirectory = W1703DataSeparation.DataRoot(DataSubfolder);
			dataFile = W1703DataSeparation.WCompetitionFile(DataSubfolder);
			// Checked before MigrateLegacy, because that call may create these files and the check
			// would then no longer detect a first start.
			bool firstW6000Start = !File.Exists(dataFile) || !File.Exists(sharedDataFile);
			W1703DataSeparation.MigrateLegacy(Path.Combine(dataDirectory, "wettkaempfe.xml"), dataFile, sharedDataFile);
			W6100MultiUser.Initialize(dataFile, sharedDataFile);
			if (firstW6000Start)
			{
				// Only on a first start is the multi-user server data reloaded from disk, so it
				// sees what the migration just wrote.
				W6100MultiUser.ReloadServerDataFromDiskAfterMigration();
			}
			licenseFile = Path.Combine(dataDirectory, "lizenz-w1703.dat");
			Directory.CreateDirectory(dataDirectory);
			// Localization needs the data directory, so it is initialized only after the directory
			// is created.
			W500Localization.Initialize(dataDirectory, W500Localization.CurrentIndex);
			BuildDisciplineProfiles();
			// Discipline profiles already exist at this point, before data is loaded or
			// normalized.
			if (string.IsNullOrWhiteSpace(migrationError)) LoadData();
			else
			{
				// After a failed migration, writing is blocked and the form works on a fresh
				// normalized AppData. The error is recorded in dataLoadFailure and shown once.
				dataWriteBlocked = true;
				dataLoadFailure = migrationError;
				data = new AppData();
				NormalizeLoadedData(data);
				W500Localization.ShowMessage("Die einmalige Kopie des bisherigen W-Datenstandes in den neuen stabilen W-Datenordner ist fehlgeschlagen.\r\n\r\nDer alte Datenordner wurde nicht verändert. Der neue Datenstand bleibt schreibgesperrt.\r\n\r\n" + migrationError, "Datenübernahme abgebrochen", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			EvaluateLicense();
			InitializeW6400Operations();
			SuspendLayout();
			// Layout is suspended while the controls are built. ResumeLayout runs in finally even
			// if InitializeForm throws, and false skips an immediate layout pass.
			try { InitializeForm(); } finally { ResumeLayout(false); }
			// The catalog load error is deferred until the form is first shown, so the message
			// appears over a visible window.
			Shown += delegate { ShowCatalogLoadFailureIfAny(); };
			W500Localization.LanguageChanged += HandleLanguageChanged;
			// The static LanguageChanged event is unsubscribed on close, so it no longer calls
			// into this form's disposed controls.
			FormClosed += delegate { W500Localization.LanguageChanged -= HandleLanguageChanged; };
			W400ThemeManager.StartWatcher();
			if (!dashboardRouteHostMode) RefreshHistory();
			// In read-only mode with stored competitions, the one with the latest Date is loaded;
			// First() cannot fail because Count > 0. Otherwise a new competition is started.
			if (readOnlyMode && data.Competitions.Count > 0)
			{
				current = data.Competitions.OrderByDescending(x => x.Date).First();
				LoadCurrentToControls();
			}
			else
			{
				NewCompetition(false);
			}
			ApplyLicenseStateToUi();
			StartW6100Synchronization();
			// Cleared after all setup steps, because loading or creating a competition during
			// construction may have set the flag.
			hasUnsavedChanges = false;
			UpdateStatus(CopyrightText);
			if (!dashboardRouteHostMode) PrepareForFirstDisplay();
		}
		
		
		/// <summary>
		/// Adds the inline built-in profiles first, then the generated federation catalogs, then
		/// external catalog files and finally the shared catalog, in that order.
		/// </summary>
		private void BuildDisciplineProfiles()
		{
			// The SeriesCount of 4 matches the two stages of 2 series each. At 5 shots and 10 per
			// shot, the result is at most 4 × 5 × 10 = 200.
			AddProfile(new DisciplineProfile { Federation="DSU", WeaponType="Kurzwaffe", Code="K2", Name="Zeitserien-Mehrdistanz", Distance="10 m / 15 m", SeriesCount=4, ShotsPerSeries=5, MaxPerShot=10, TimeText="60 Sekunden je 5-Schuss-Serie", Position="stehend freihändig, beidhändig", Calibers="Pistole oder Revolver; bis einschließlich .44 Magnum und .45 ACP", Targets="2 DSU-Ovalringscheiben b2", RuleStatus="DSU-Kurzprofil geprüft; K7 nicht hinterlegt", Description="Beginn bei 10 m mit 2 Serien, anschließend Sicherheitskontrolle und Wechsel auf 15 m mit 2 Serien.", Stages=new List<DisciplineStage>{new DisciplineStage{Title="Teil 1",Distance="10 m",Series=2,ShotsPerSeries=5,Time="60 s je Serie"},new DisciplineStage{Title="Teil 2",Distance="15 m",Series=2,ShotsPerSeries=5,Time="60 s je Serie"}} });
			AddProfile(new DisciplineProfile { Federation="DSU", WeaponType="Kurzwaffe", Code="K14", Name="Mehrdistanz-Zeitserie", Distance="5 / 10 / 15 / 20 / 25 m", SeriesCount=5, ShotsPerSeries=5, MaxPerShot=10, TimeText="60 Sekunden je 5-Schuss-Serie", Position="stehend freihändig, beidhändig", Calibers="Pistole oder Revolver; bis einschließlich .44 Magnum und .45 ACP", Targets="2 DSU-Ovalringscheiben b2", RuleStatus="DSU-Kurzprofil geprüft", Description="Je eine 5-Schuss-Serie auf 5, 10, 15, 20 und 25 m; Standortwechsel nur auf Kommando.", Stages=new List<DisciplineStage>{new DisciplineStage{Title="Serie 1",Distance="5 m",Series=1,ShotsPerSeries=5,Time="60 s"},new DisciplineStage{Title="Serie 2",Distance="10 m",Series=1,ShotsPerSeries=5,Time="60 s"},new DisciplineStage{Title="Serie 3",Distance="15 m",Series=1,ShotsPerSeries=5,Time="60 s"},new DisciplineStage{Title="Serie 4",Distance="20 m",Series=1,ShotsPerSeries=5,Time="60 s"},new DisciplineStage{Title="Serie 5",Distance="25 m",Series=1,ShotsPerSeries=5,Time="60 s"}} });
			AddProfile(new DisciplineProfile { Federation="DSU", WeaponType="Kurzwaffe", Code="K24", Name="Präzision und Zeitserie", Distance="25 m", SeriesCount=6, ShotsPerSeries=5, MaxPerShot=10, Position="stehend freihändig, beidhändig", Calibers="gemäß DSU-Kaliberklasse", TimeText="Präzisions- und Zeitserienteil gemäß Sporthandbuch", Targets="DSU-Scheiben gemäß Sporthandbuch", Description="Automatische Grundwerte; Einzelzeiten und Ablauf vor offiziellem Wettkampf anhand der gültigen DSU-Unterlagen prüfen.", RuleStatus="Arbeitsprofil – Detailprüfung erforderlich" });
			AddProfile(new DisciplineProfile { Federation="DSU", WeaponType="Kurzwaffe", Code="K27", Name="Präzision, Intervall und Zeitserie", Distance="25 m", SeriesCount=6, ShotsPerSeries=5, MaxPerShot=10, Position="stehend freihändig, beidhändig", Calibers="gemäß DSU-Kaliberklasse", TimeText="Präzision, Intervall und Zeitserie gemäß Sporthandbuch", Targets="DSU-Scheiben gemäß Sporthandbuch", Description="Automatische Grundwerte; Einzelzeiten und Ablauf vor offiziellem Wettkampf anhand der gültigen DSU-Unterlagen prüfen.", RuleStatus="Arbeitsprofil – Detailprüfung erforderlich" });
			// Series, shots and maximum per shot are 0 because this scoring is not a plain ring
			// sum. MaximumResult of 480 is set directly, above the 45 × 10 = 450 from rings alone.
			AddProfile(new DisciplineProfile { Federation="DSU", WeaponType="Kurzwaffe", Code="K36", Name="Dynamische Mehrdistanz", Distance="5–25 m", SeriesCount=0, ShotsPerSeries=0, MaxPerShot=0, Position="mehrere Positionen; beidhändig", Calibers="gemäß DSU-Kaliberklasse", TimeText="Zeitwertung gemäß Sporthandbuch", Targets="mehrere DSU-Zielbilder", Description="45 Ringschüsse ergeben höchstens 450 Ringe; durch die Zeitwertung beträgt der offizielle Maximalwert 480. Diese Sonderwertung wird nicht als einfache Ringwertung automatisch vorbelegt.", RuleStatus="DSU-Sporthandbuch 2018 – Sonderwertung codeweise geprüft", TotalShotsFired=45, CountedShots=45, MaximumResult=480, ScoringMode="Ringwertung mit Zeit-Zu-/Abschlägen; manuelle Wettkampfparameter erforderlich" });
			AddProfile(new DisciplineProfile { Federation="DSB", WeaponType="Druckluft", Code="2.10", Name="Luftpistole 10 m", Distance="10 m", SeriesCount=4, ShotsPerSeries=10, MaxPerShot=10, Position="stehend, freihändig, einhändig", Calibers="4,5 mm Druckluft", TimeText="Zeitvorgabe gemäß aktueller DSB-Sportordnung und Klasse", Targets="Luftpistolenscheibe", Description="40-Schuss-Grundprofil; Klassen- und Ausschreibungsvorgaben prüfen.", RuleStatus="DSB-Sportordnung Stand 01.01.2026" });
			AddProfile(new DisciplineProfile { Federation="DSB", WeaponType="Kurzwaffe", Code="2.40", Name="25 m Pistole", Distance="25 m", SeriesCount=6, ShotsPerSeries=5, MaxPerShot=10, Position="stehend, freihändig, einhändig", Calibers=".22 l.r.", TimeText="Präzisions- und Duellteil gemäß DSB-Sportordnung", Targets="Präzisions- und Duellscheibe", Description="Grundprofil für die Ergebniserfassung; Klassenvorgaben prüfen.", RuleStatus="DSB-Sportordnung Stand 01.01.2026" });
			// Three stages of 5 shots give TotalShotsFired 15, and 15 × 10 = 150 equals
			// MaximumResult.
			AddProfile(new DisciplineProfile { Federation="BDMP", WeaponType="Kurzwaffe", Code="C.5", Name="Dienstpistole 3", Distance="25 m", SeriesCount=3, ShotsPerSeries=5, MaxPerShot=10, Position="gemäß BDMP-Sportordnung", Calibers="gemäß BDMP-Disziplin C.5", TimeText="120 / 90 / 60 Sekunden", Targets="ISSF-Scheibe 25 m/50 m Pistole", Description="15 Schuss in drei Kurzzeitserien zu je fünf Schuss.", RuleStatus="BDMP-Sportordnung 24.02.2026 – Register C.5 geprüft", DetailLevel=DisciplineDetailLevel.FullyModeled, TotalShotsFired=15, CountedShots=15, MaximumResult=150, Stages=new List<DisciplineStage>{new DisciplineStage{Title="Serie 1",Distance="25 m",Series=1,ShotsPerSeries=5,Time="120 s"},new DisciplineStage{Title="Serie 2",Distance="25 m",Series=1,ShotsPerSeries=5,Time="90 s"},new DisciplineStage{Title="Serie 3",Distance="25 m",Series=1,ShotsPerSeries=5,Time="60 s"}} });
			AddDsuAdmiralProfiles();
			AddGenericDsuCatalog();
			AddDsbCatalog();
			AddBssbCatalog();
			AddBdmpCatalog();
			LoadExternalDisciplineCatalogs();
			LoadW2103SharedCatalog();
		}
		/// <summary>
		/// Adds six base codes, each with an "LV" twin that differs only in code and name. The two
		/// numbers match the described layouts: K18 passes 6 and 3, six series of three shots, and
		/// K20 passes 1 and 18, one block of 18 shots in 60 seconds.
		/// </summary>
		private void AddDsuAdmiralProfiles()
		{
			AddAdmiralProfile("K18","KADETT – Holster","5 m",6,3,"6 Sekunden je Serie","DSU-Symbolscheibe KADETT","Start aus dem Holster. Holster- und Sicherheitseinweisung erforderlich.");
			AddAdmiralProfile("K18LV","KADETT – Holster, Leuchtpunkt","5 m",6,3,"6 Sekunden je Serie","DSU-Symbolscheibe KADETT","Start aus dem Holster. Holster- und Sicherheitseinweisung erforderlich.");
			AddAdmiralProfile("K19","KADETT – 45° Voranschlag","5 m",6,3,"6 Sekunden je Serie","DSU-Symbolscheibe KADETT","Start aus dem 45°-Voranschlag.");
			AddAdmiralProfile("K19LV","KADETT – 45° Voranschlag, Leuchtpunkt","5 m",6,3,"6 Sekunden je Serie","DSU-Symbolscheibe KADETT","Start aus dem 45°-Voranschlag.");
			AddAdmiralProfile("K20","KAPITÄN 10 m","10 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe KAPITÄN","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K20LV","KAPITÄN 10 m, Leuchtpunkt","10 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe KAPITÄN","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K21","KAPITÄN 15 m","15 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe KAPITÄN","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K21LV","KAPITÄN 15 m, Leuchtpunkt","15 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe KAPITÄN","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K22","ADMIRAL25","25 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe ADMIRAL25","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K22LV","ADMIRAL25, Leuchtpunkt","25 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe ADMIRAL25","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K23","ADMIRAL50","50 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe ADMIRAL50","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
			AddAdmiralProfile("K23LV","ADMIRAL50, Leuchtpunkt","50 m",1,18,"60 Sekunden Gesamtzeit","DSU-Symbolscheibe ADMIRAL50","18 Schuss als 2×9 oder 3×6; selbstständiger Magazinwechsel bzw. Speedloader.");
		}
	}
}
