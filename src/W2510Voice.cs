/*
 * Runs a dictation dialog that lets the user speak text into one of a fixed set of form fields,
 * and declares plain data holders for rows, member changes, sheets and tables alongside it. The
 * dialog lists only the targets that are currently available and drives a W2510VoiceSession, whose
 * generation counter makes engine callbacks from earlier starts harmless. Recognized text is
 * routed to the form's thread through BeginInvoke and collects into an editable preview. Apply
 * writes the preview only if the field still equals the snapshot taken at start, and cancelling
 * needs two taps. The on/off setting lives in a small local file that is checked again before
 * every start and apply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal sealed class W2510ImportRow {
        internal int Number;
        internal Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    internal sealed class W2510MemberChange {
        internal W2510ImportRow Input; internal string ExistingId; internal bool Same; internal bool Apply;
    }

    internal sealed class W2510MemberPlan {
        internal string Fingerprint;
        internal List<W2510MemberChange> Changes = new List<W2510MemberChange>();
        internal List<string> Errors = new List<string>();
    }

    internal sealed class W2510Sheet {
        internal string Name; internal string[] Headers; internal double[] Widths;
        internal List<object[]> Rows = new List<object[]>();
    }

    internal sealed class W2510Table {
        internal string Name;
        internal List<string> Headers = new List<string>();
        internal List<List<string>> Rows = new List<List<string>>();
    }

    /// <summary>
    /// Entry point: the dialog is shown modally through the theme manager and disposed when it
    /// returns.
    /// </summary>
    internal static class W2510Voice {
        internal static string MenuText { get { return W2510VoiceText.T("Menu"); } }
        internal static void Show(IWin32Window owner, IEnumerable<W2510VoiceTarget> targets) {
            using (W2510VoiceDialog dialog = new W2510VoiceDialog(targets)) { W400ThemeManager.ShowDialogPrepared(dialog, owner); }
        }
    }

    internal static class W2510VoicePolicy {
        /// <summary>
        /// Ten fixed keys plus series keys 1 to 60 are allowed: "W-03.50-Serie-60" passes, while
        /// "-61", "-0" and "-05" fail, and \z also rejects a trailing newline. Null skips the
        /// literal comparisons and returns false before the regex.
        /// </summary>
        internal static bool IsAllowedField(string key) {
            if (key == "W-01.30" || key == "W-01.70" || key == "W-01.80" || key == "W-03.20" || key == "W-03.30" || key == "W-03.55.2" || key == "W-03.55.3" || key == "W-03.60" || key == "W-03.62" || key == "W-03.70") {
                return true;
            }
            if (key == null) {
                return false;
            }
            return Regex.IsMatch(key, @"\AW-03\.50-Serie-(?:[1-9]|[1-5][0-9]|60)\z", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Null and unknown language codes both fall back to the German word.
        /// </summary>
        internal static string CancelCommand(string language) {
            switch ((language ?? "de").ToLowerInvariant()) {
                case "en": return "cancel";
                case "nl": return "annuleren";
                case "fr": return "annuler";
                case "es": return "cancelar";
                case "pt": return "cancelar";
                case "ru": return "отмена";
                case "el": return "ακύρωση";
                default: return "abbruch";
            }
        }

        internal static bool IsCancelCommand(string text, string language) {
            // Whitespace is trimmed, then punctuation, then whitespace again, so "Abbruch!" and "
            // cancel. " both match. The German word counts in every language.
            string value = (text ?? "").Trim().Trim(new char[] { '.', ',', '!', '?', ';', ':' }).Trim();
            return string.Equals(value, "abbruch", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, CancelCommand(language), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool TryNumber(string text, CultureInfo culture, decimal minimum, decimal maximum, int decimalPlaces, out decimal value) {
            value = 0;
            string trimmed = (text ?? "").Trim();
            // Only an optional sign, digits and one '.' or ',' separator get through, so
            // "1.000,5", "1e3" and ".5" are rejected before parsing.
            if (!Regex.IsMatch(trimmed, @"\A[+-]?[0-9]+(?:[.,][0-9]+)?\z", RegexOptions.CultureInvariant)) return false;
            decimal parsed;
            // The comma is turned into a dot and parsed with the invariant culture, so "12,5" and
            // "12.5" give the same value.
            if (!decimal.TryParse(trimmed.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed)) return false;
            // The rounding check limits the digits after the separator: with decimalPlaces 1,
            // "12,55" rounds to 12.6, which is not equal, so it fails, while "1.10" equals 1.1 and
            // passes.
            if (parsed < minimum || parsed > maximum || decimal.Round(parsed, decimalPlaces) != parsed) return false;
            value = parsed;
            return true;
        }
    }

    internal static class W2510VoicePreferences {
        private static string PathName { get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "w-voice-goodie-local.txt"); } }
        internal static bool Load() { return Load(PathName); }

        /// <summary>
        /// Speech input counts as enabled only if the file exists, is at most 16 bytes and holds
        /// exactly "1" after trimming. IO and access errors read as disabled.
        /// </summary>
        internal static bool Load(string path) {
            try {
                if (!File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length > 16) return false;
                return string.Equals(File.ReadAllText(path).Trim(), "1", StringComparison.Ordinal);
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        internal static void Save(bool enabled) { Save(PathName, enabled); }

        /// <summary>
        /// The value is written to a uniquely named temporary file beside the target, then swapped
        /// in with Replace or Move, so the target never holds a partial write. The finally block
        /// removes the temporary file if the swap failed, and the exception still reaches the
        /// caller.
        /// </summary>
        internal static void Save(string path, bool enabled) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, enabled ? "1\n" : "0\n");
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Every transition that ends listening increments generation. A token handed out by Start is
    /// then stale, so late Recognized or Complete calls for it return false.
    /// </summary>
    internal sealed class W2510VoiceSession {
        private long generation; private string preview = ""; private int cancelTaps; private bool started;
        internal bool Listening { get; private set; }
        internal bool CancelMarked { get; private set; }
        internal string Preview { get { return preview; } }
        internal long Generation { get { return generation; } }
        internal bool HasPreview { get { return !string.IsNullOrWhiteSpace(preview); } }
        /// <summary>
        /// Apply needs a started session with non-blank preview text that is neither listening nor
        /// marked for cancel.
        /// </summary>
        internal bool CanApply { get { return started && HasPreview && !Listening && !CancelMarked; } }

        internal long Start(bool enabled, bool fieldAllowed) {
            if (!enabled || !fieldAllowed) throw new InvalidOperationException("Speech input is disabled or this field is not editable.");
            generation++; preview = ""; cancelTaps = 0; CancelMarked = false; Listening = true; started = true; return generation;
        }
        /// <summary>
        /// A cancel command ends listening, marks the cancel and increments generation, so later
        /// text from that engine is ignored. Other text is appended with one space, so "Hallo" then
        /// "Welt" gives "Hallo Welt".
        /// </summary>
        internal bool Recognized(long token, string text, string language) {
            if (!Listening || token != generation || string.IsNullOrWhiteSpace(text)) return false;
            if (W2510VoicePolicy.IsCancelCommand(text, language)) { CancelMarked = true; cancelTaps = 0; Listening = false; generation++; return true; }
            preview = preview.Length == 0 ? text.Trim() : preview + " " + text.Trim(); return true;
        }
        /// <summary>
        /// Because generation is incremented, a second Complete for the same token returns false,
        /// which lets the dialog's end handler act once.
        /// </summary>
        internal bool Complete(long token) {
            if (token != generation || !Listening) return false;
            Listening = false; generation++; return true;
        }
        /// <summary>
        /// Manual edits are taken only after a Start and while not listening or marked for cancel.
        /// </summary>
        internal void EditPreview(string text) {
            if (!started || Listening || CancelMarked) return;
            preview = text ?? "";
        }
        /// <summary>
        /// The first tap after a Start or a spoken cancel only marks the cancel and returns false.
        /// The second consecutive tap discards everything and returns true.
        /// </summary>
        internal bool CancelTap() {
            Listening = false; generation++; CancelMarked = true; cancelTaps++;
            if (cancelTaps < 2) return false;
            Discard(); return true;
        }
        /// <summary>
        /// Discard clears started, so a second call without a new Start throws.
        /// </summary>
        internal string ApplyPreview() {
            if (!CanApply) throw new InvalidOperationException("There is no confirmed preview available.");
            string result = preview; Discard(); return result;
        }
        internal void Discard() { generation++; preview = ""; Listening = false; CancelMarked = false; cancelTaps = 0; started = false; }
    }

    internal sealed class W2510VoiceTarget {
        private Control control; private Func<bool> permission; private bool numericText; private decimal minimum, maximum;
        internal string Key { get; private set; }
        internal string Label { get; private set; }
        internal bool Available {
            get {
                // A target is usable only if its key is allowed, the control is alive, visible and
                // enabled up to its form, and the permission callback returns true. Text boxes
                // must also be writable and not masked, and numeric boxes not read-only.
                if (!W2510VoicePolicy.IsAllowedField(Key) || control == null || control.IsDisposed || !control.Visible || !EnabledInForm(control) || permission == null || !permission()) return false;
                TextBox text = control as TextBox; NumericUpDown number = control as NumericUpDown;
                return (number == null || !number.ReadOnly) && (text == null || (!text.ReadOnly && !text.UseSystemPasswordChar && text.PasswordChar == '\0'));
            }
        }
        /// <summary>
        /// Mono sets Enabled = false on every form behind an open dialog, this dialog's owner
        /// included, so there the own Enabled flags (Mono's is_enabled) of the field and its
        /// containers are read up to their form, which is what Enabled answers on Windows.
        /// </summary>
        private static bool EnabledInForm(Control control) {
            if (Type.GetType("Mono.Runtime") == null) return control.Enabled;
            System.Reflection.FieldInfo own = typeof(Control).GetField("is_enabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            for (Control item = control; item != null && !(item is Form); item = item.Parent) if (!(bool)own.GetValue(item)) return false;
            return true;
        }
        /// <summary>
        /// The snapshot is compared as an exact string at apply time, so any change to the field
        /// between start and apply blocks the write.
        /// </summary>
        internal string Snapshot { get { NumericUpDown number = control as NumericUpDown; return number != null ? number.Value.ToString(CultureInfo.InvariantCulture) : control.Text; } }
        private W2510VoiceTarget() { }
        internal static W2510VoiceTarget Text(string key, string label, TextBox control, Func<bool> permission) {
            // The three numeric keys and the series keys are deliberately absent, so pairing a key
            // with the wrong control type throws.
            if (!new[] { "W-01.30", "W-01.70", "W-01.80", "W-03.20", "W-03.30", "W-03.55.3", "W-03.70" }.Contains(key, StringComparer.Ordinal)) throw new ArgumentException("Not a speech-enabled text field.", "key");
            return new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission };
        }
        internal static W2510VoiceTarget Number(string key, string label, NumericUpDown control, Func<bool> permission) {
            if (key != "W-03.55.2" && key != "W-03.60" && key != "W-03.62") throw new ArgumentException("Not a speech-enabled numeric field.", "key");
            return new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission };
        }
        internal static W2510VoiceTarget Series(string key, string label, TextBox control, decimal maximum, Func<bool> permission) {
            // Series fields are text boxes that take a number from 0 to the given maximum.
            if (!W2510VoicePolicy.IsAllowedField(key) || !key.StartsWith("W-03.50-Serie-", StringComparison.Ordinal)) throw new ArgumentException("Not a speech-enabled series field.", "key");
            W2510VoiceTarget target = new W2510VoiceTarget { Key = key, Label = label, control = control, permission = permission, numericText = true };
            target.minimum = 0; target.maximum = maximum; return target;
        }
        /// <summary>
        /// Returns null on success, or the status key "Changed" or "Invalid", which the dialog
        /// passes straight to T.
        /// </summary>
        internal string TryApply(string expectedSnapshot, string preview) {
            if (!Available || !string.Equals(expectedSnapshot, Snapshot, StringComparison.Ordinal)) return "Changed";
            TextBox text = control as TextBox; NumericUpDown number = control as NumericUpDown;
            if (text != null) {
                // A MaxLength of zero means no limit is checked.
                if (text.MaxLength > 0 && preview.Length > text.MaxLength) return "Invalid";
                if (!text.Multiline && (preview.IndexOf('\n') >= 0 || preview.IndexOf('\r') >= 0)) return "Invalid";
                if (numericText) {
                    decimal value;
                    // Passing 28 decimal places accepts any decimal fraction, and the format drops
                    // trailing zeros, so "7,50" is written as "7,5" in a German culture.
                    if (!W2510VoicePolicy.TryNumber(preview, CultureInfo.CurrentCulture, minimum, maximum, 28, out value)) return "Invalid";
                    text.Text = value.ToString("0.############################", CultureInfo.CurrentCulture);
                } else text.Text = preview;
                return null;
            }
            if (number != null) {
                decimal value;
                // The control's own range and decimal places are checked here, so a value out of
                // range reports "Invalid" instead of throwing from the Value setter.
                if (!W2510VoicePolicy.TryNumber(preview, CultureInfo.CurrentCulture, number.Minimum, number.Maximum, number.DecimalPlaces, out value)) return "Invalid";
                number.Value = value;
                return null;
            }
            // A control that is neither a TextBox nor a NumericUpDown cannot take the value.
            return "Changed";
        }
        public override string ToString() { return Key + "  " + Label; }
    }

    internal sealed class W2510VoiceDialog : Form {
        private readonly string language = W500Localization.CurrentLanguage;
        private readonly W2510VoiceSession session = new W2510VoiceSession();
        private readonly CheckBox enabled; private readonly ComboBox field; private readonly TextBox preview; private readonly Label status;
        private readonly Button microphone, apply, cancel; private readonly Timer limit;
        /// <summary>
        /// A null snapshot means there is nothing to apply. closeConfirmed lets closing skip the
        /// two-tap check. updatePreview and updateSetting stop the dialog's own writes from being
        /// treated as user actions.
        /// </summary>
        private W2510VoiceWindows engine; private string snapshot; private bool closeConfirmed, updatePreview, updateSetting;
        private W2510VoiceTarget Target { get { return field.SelectedItem as W2510VoiceTarget; } }

        internal W2510VoiceDialog(IEnumerable<W2510VoiceTarget> targets) {
            Text = T("Title"); StartPosition = FormStartPosition.CenterParent; Size = new Size(840, 700); MinimumSize = new Size(700, 600);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(16) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 25)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            enabled = new CheckBox { Text = T("Enabled"), AutoSize = true, Checked = W2510VoicePreferences.Load(), Padding = new Padding(0, 0, 0, 8) };
            root.Controls.Add(enabled, 0, 0);
            TextBox help = new TextBox { Text = T("Help"), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, TabStop = false, BorderStyle = BorderStyle.FixedSingle };
            root.Controls.Add(help, 0, 1);
            root.Controls.Add(new Label { Text = T("Field"), AutoSize = true, Padding = new Padding(0, 8, 0, 4) }, 0, 2);
            field = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Targets that are unavailable when the dialog opens are never listed. The rest are
            // checked again before each use.
            foreach (W2510VoiceTarget target in (targets ?? Enumerable.Empty<W2510VoiceTarget>()).Where(value => value != null && value.Available)) field.Items.Add(target);
            if (field.Items.Count > 0) field.SelectedIndex = 0;
            root.Controls.Add(field, 0, 3);
            root.Controls.Add(new Label { Text = T("Preview"), AutoSize = true, Padding = new Padding(0, 8, 0, 4) }, 0, 4);
            preview = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, MaxLength = 4096 };
            root.Controls.Add(preview, 0, 5);
            status = new Label { Text = T(!enabled.Checked ? "Disabled" : field.Items.Count > 0 ? "Ready" : "NoField"), Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            root.Controls.Add(status, 0, 6);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            microphone = new Button { Text = T("Microphone"), AutoSize = true, MinimumSize = new Size(140, 38) };
            apply = new Button { Text = T("Apply"), AutoSize = true, MinimumSize = new Size(120, 38) };
            cancel = new Button { Text = T("Cancel"), AutoSize = true, MinimumSize = new Size(120, 38) };
            Button close = new Button { Text = T("Close"), AutoSize = true, MinimumSize = new Size(100, 38) };
            buttons.Controls.AddRange(new Control[] { microphone, apply, cancel, close }); root.Controls.Add(buttons, 0, 7);
            Controls.Add(root);
            // Listening stops after 30 seconds, keeping whatever preview has been collected.
            limit = new Timer { Interval = 30000 };
            limit.Tick += delegate { StopListening(false); };
            enabled.CheckedChanged += OnEnabledChanged;
            // Switching fields stops the engine and drops the dictation, because the snapshot
            // belongs to the previous target.
            field.SelectedIndexChanged += delegate { StopEngine(); session.Discard(); snapshot = null; ShowPreview(); status.Text = T("Ready"); UpdateButtons(); };
            preview.TextChanged += delegate { if (updatePreview) return; session.EditPreview(preview.Text); UpdateButtons(); };
            microphone.Click += delegate { if (session.Listening) StopListening(false); else StartListening(); };
            apply.Click += delegate { Apply(); };
            cancel.Click += delegate { CancelPreview(); };
            close.Click += delegate { Close(); };
            FormClosing += OnClosing;
            UpdateButtons();
        }

        private string T(string key) { return W2510VoiceText.T(key, language); }
        /// <summary>
        /// The setting is saved first. If saving fails, the checkbox is reset from the file, so the
        /// shown state matches what was stored.
        /// </summary>
        private void OnEnabledChanged(object sender, EventArgs args) {
            if (updateSetting) return;
            try { W2510VoicePreferences.Save(enabled.Checked); } catch (IOException) { RevertSetting(); return; } catch (UnauthorizedAccessException) { RevertSetting(); return; }
            StopEngine(); session.Discard(); snapshot = null; ShowPreview(); status.Text = T(!enabled.Checked ? "Disabled" : field.Items.Count > 0 ? "Ready" : "NoField"); UpdateButtons();
        }
        private void RevertSetting() {
            // With updateSetting set, reloading the checkbox does not trigger another save.
            updateSetting = true; enabled.Checked = W2510VoicePreferences.Load(); updateSetting = false;
            status.Text = T("SettingFailed"); StopEngine(); session.Discard(); snapshot = null; ShowPreview(); UpdateButtons();
        }
        private void StartListening() {
            W2510VoiceTarget target = Target;
            // The file is read again, so a setting disabled elsewhere also blocks a start.
            if (!enabled.Checked || !W2510VoicePreferences.Load()) { status.Text = T("Disabled"); return; }
            if (target == null || !target.Available) { status.Text = T("NoField"); return; }
            // The snapshot is taken before listening begins, and the token binds the callbacks
            // below to this start only.
            snapshot = target.Snapshot; long token = session.Start(true, true); ShowPreview(); status.Text = T("Listening"); UpdateButtons();
            try {
                // If the setting, the selected field or its availability changes while text
                // arrives, the dictation is discarded and the status shows "Changed". A null error
                // in the end callback means a normal end, which leads to review or no result.
                engine = W2510VoiceWindows.Start(language,
                    text => Dispatch(() => { if (!enabled.Checked || !W2510VoicePreferences.Load() || !ReferenceEquals(Target, target) || !target.Available) { StopListening(true); status.Text = T("Changed"); return; } if (session.Recognized(token, text, language)) { ShowPreview(); if (session.CancelMarked) { StopEngine(); status.Text = T("CancelMarked"); cancel.Focus(); } UpdateButtons(); } }),
                    error => Dispatch(() => { if (session.Complete(token)) { StopEngine(); ShowPreview(); status.Text = T(error != null ? "Unavailable" : session.HasPreview ? "Review" : "NoResult"); UpdateButtons(); } }));
                // The time limit starts only once the engine was created.
                limit.Start();
            } catch (Exception) { StopEngine(); session.Complete(token); ShowPreview(); status.Text = T("Unavailable"); UpdateButtons(); }
        }
        /// <summary>
        /// Callbacks that arrive after the form is gone or before it has a handle are dropped. An
        /// InvalidOperationException from BeginInvoke in that race is swallowed.
        /// </summary>
        private void Dispatch(Action action) { if (IsDisposed || Disposing || !IsHandleCreated) return; try { BeginInvoke(action); } catch (InvalidOperationException) { } }
        private void StopEngine() {
            // The field is cleared before Dispose, so a re-entrant call finds no engine to dispose
            // a second time.
            limit.Stop(); W2510VoiceWindows running = engine; engine = null; if (running == null) return; running.Dispose();
        }
        private void StopListening(bool discard) {
            if (discard) { session.Discard(); snapshot = null; }
            else session.Complete(session.Generation);
            StopEngine(); ShowPreview(); status.Text = T(session.HasPreview ? "Review" : "NoResult"); UpdateButtons();
        }
        private void ShowPreview() { updatePreview = true; preview.Text = session.Preview; updatePreview = false; }
        private void UpdateButtons() {
            bool valid = enabled.Checked && Target != null && Target.Available;
            // The preview can be edited only for a valid target with a snapshot, while not
            // listening and not marked for cancel.
            field.Enabled = enabled.Checked && !session.Listening; preview.ReadOnly = !valid || session.Listening || session.CancelMarked || snapshot == null;
            microphone.Enabled = valid; microphone.Text = T(session.Listening ? "Stop" : "Microphone"); apply.Enabled = valid && snapshot != null && session.CanApply;
            // A pending cancel is shown by painting the cancel button gold until it is confirmed
            // or reset.
            cancel.BackColor = session.CancelMarked ? Color.Gold : SystemColors.Control; cancel.UseVisualStyleBackColor = !session.CancelMarked;
        }
        private void Apply() {
            // Every condition is checked again because the setting or the session may have changed
            // since the buttons were updated.
            if (!enabled.Checked || !W2510VoicePreferences.Load() || !session.CanApply || snapshot == null || Target == null) return;
            string failure = Target.TryApply(snapshot, session.Preview);
            // "Invalid" keeps the preview so the user can correct it. "Changed" drops it, because
            // the field no longer matches the snapshot.
            if (failure != null) { status.Text = T(failure); if (failure == "Changed") { session.Discard(); snapshot = null; ShowPreview(); UpdateButtons(); } return; }
            // The session is reset only after a successful write.
            session.ApplyPreview();
            closeConfirmed = true; Close();
        }
        private void CancelPreview() {
            // The first tap asks for a second one. The confirming tap closes the dialog without
            // the close check asking again.
            bool confirmed = session.CancelTap(); StopEngine();
            if (confirmed) { snapshot = null; closeConfirmed = true; Close(); return; }
            status.Text = T("CancelAgain"); cancel.Focus(); UpdateButtons();
        }
        private void OnClosing(object sender, FormClosingEventArgs args) {
            // Closing with pending dictation counts as a cancel tap. The first attempt is refused
            // and asks for confirmation, and the second closes.
            if (!closeConfirmed && (session.Listening || session.HasPreview || session.CancelMarked)) {
                bool confirmed = session.CancelTap(); StopEngine();
                if (!confirmed) { args.Cancel = true; status.Text = T("CancelAgain"); cancel.Focus(); UpdateButtons(); return; }
                closeConfirmed = true; snapshot = null;
            }
            session.Discard(); StopEngine();
        }
        /// <summary>
        /// Disposing stops any running engine and the timer, so no callback or tick outlives the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { session.Discard(); StopEngine(); limit.Dispose(); } base.Dispose(disposing); }
    }
}
