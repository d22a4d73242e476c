/*
 * Stores per-user interface preferences in an XML file under the edition's data folder and applies
 * them to navigation controls. Controls register a route through RegisterNavigation; only weak
 * references are kept, and every Load-and-Apply or Save shows or hides each live registered
 * control according to the hidden route list. Load falls back to defaults on a missing, unreadable
 * or wrong-version file, and Save writes through a temporary file and then swaps it in. Show
 * builds a modal dialog where routes and automatic updates are toggled and then saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Serialized with XmlSerializer, which is why it needs a public parameterless constructor and
    /// public settable properties.
    /// </summary>
    [Serializable]
    [XmlRoot("WUiPreferences")]
    public sealed class W1101UiPreferenceData
    {
        public int SchemaVersion { get; set; }
        public bool OnlineUpdatesRequested { get; set; }
        /// <summary>
        /// Null means the user never chose; readers treat that as enabled.
        /// </summary>
        public bool? AutomaticUpdatesEnabled { get; set; }
        public string LastAutomaticUpdateUtcDay { get; set; }
        public List<string> HiddenNavigation { get; set; }

        public W1101UiPreferenceData()
        {
            // Load rejects any file whose version is not 1, so defaults start at 1.
            SchemaVersion = 1;
            OnlineUpdatesRequested = false;
            HiddenNavigation = new List<string>();
        }
    }

    internal static partial class W1101UiSettings
    {
        internal const string PreparedUpdateEndpoint = "https://downloads.example/updates/ww.zip";
        private static readonly string[] OptionalRoutes = { "mobile", "external", "development", "catalog", "free-disciplines", "invitations", "certificates", "club-directory" };
        private static readonly List<NavigationRegistration> Registrations = new List<NavigationRegistration>();

        /// <summary>
        /// Fixed at true, so OnlineUpdateExecutionAllowed depends only on the stored choice.
        /// </summary>
        internal static bool OnlineUpdatesReleased
        {
            get { return true; }
        }

        internal static bool OnlineUpdateExecutionAllowed
        {
            // Reads the settings file on every access; with no file, or no stored choice, updates
            // are allowed.
            get { return OnlineUpdatesReleased && (Load().AutomaticUpdatesEnabled ?? true); }
        }

        private static string SettingsPath
        {
            get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "w-ui-preferences.xml"); }
        }

        internal static void RegisterNavigation(Control control, string route)
        {
            Register(control, route);
        }

        internal static void RegisterNavigation(ToolStripItem item, string route)
        {
            Register(item, route);
        }

        /// <summary>
        /// Null items and routes outside OptionalRoutes are ignored, so only optional entries can
        /// ever be hidden.
        /// </summary>
        private static void Register(object item, string route)
        {
            if (item == null || !OptionalRoutes.Contains(route, StringComparer.Ordinal))
            {
                return;
            }
            // Drops entries whose objects were collected, plus any earlier entry for the same
            // object, so registering an item again changes its route rather than adding a
            // duplicate.
            Registrations.RemoveAll(delegate(NavigationRegistration x) { return !x.Item.IsAlive || x.Item.Target == item; });
            Registrations.Add(new NavigationRegistration { Item = new WeakReference(item), Route = route });
            // Loads the stored preferences again so a newly registered item takes its saved
            // visibility at once.
            Apply(Load());
        }

        internal static W1101UiPreferenceData Load()
        {
            string path = SettingsPath;
            // A missing file is a normal first-run case and gives defaults with nothing hidden.
            if (!File.Exists(path)) return new W1101UiPreferenceData();
            try
            {
                // DTDs are prohibited, external resources are not resolved and documents above
                // 65,536 characters are rejected.
                XmlReaderSettings secure = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
                using (XmlReader reader = XmlReader.Create(path, secure))
                {
                    W1101UiPreferenceData data = (W1101UiPreferenceData)new XmlSerializer(typeof(W1101UiPreferenceData)).Deserialize(reader);
                    if (data == null || data.SchemaVersion != 1) return new W1101UiPreferenceData();
                    // Keeps only known routes and removes repeats, which also replaces a missing
                    // list with an empty one.
                    data.HiddenNavigation = (data.HiddenNavigation ?? new List<string>()).Where(delegate(string x) { return OptionalRoutes.Contains(x, StringComparer.Ordinal); }).Distinct().ToList();
                    return data;
                }
            }
            catch (InvalidOperationException) { return new W1101UiPreferenceData(); }
            catch (XmlException) { return new W1101UiPreferenceData(); }
            catch (IOException) { return new W1101UiPreferenceData(); }
            catch (UnauthorizedAccessException) { return new W1101UiPreferenceData(); }
        }

        /// <summary>
        /// Normalizes the value in place, so the caller's object is changed too. Exceptions
        /// propagate; Show catches them and keeps its dialog open.
        /// </summary>
        internal static void Save(W1101UiPreferenceData value)
        {
            if (value == null) throw new ArgumentNullException("value");
            value.SchemaVersion = 1;
            value.HiddenNavigation = (value.HiddenNavigation ?? new List<string>()).Where(delegate(string x) { return OptionalRoutes.Contains(x, StringComparer.Ordinal); }).Distinct().ToList();
            string path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite a file of the same name, and Flush(true)
                // forces the data to disk before the swap.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(W1101UiPreferenceData)).Serialize(stream, value);
                    stream.Flush(true);
                }
                // Replace swaps over an existing file and Move handles the first save, so the old
                // file is not overwritten directly.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Removes the temporary file only if the swap did not consume it, for example
                // after a failed write.
                if (File.Exists(temp)) File.Delete(temp);
            }
            // Applied only after a successful write, so a failed save leaves the visible
            // navigation unchanged.
            Apply(value);
        }

        /// <summary>
        /// Expects a non-null HiddenNavigation, which Load and Save always provide. Controls are
        /// shown or hidden through Visible, tool strip items through Available.
        /// </summary>
        private static void Apply(W1101UiPreferenceData value)
        {
            Registrations.RemoveAll(delegate(NavigationRegistration x) { return !x.Item.IsAlive; });
            foreach (NavigationRegistration registration in Registrations)
            {
                bool visible = !value.HiddenNavigation.Contains(registration.Route, StringComparer.Ordinal);
                Control ctl = registration.Item.Target as Control;
                if (ctl != null && !ctl.IsDisposed) ctl.Visible = visible;
                ToolStripItem item = registration.Item.Target as ToolStripItem;
                if (item != null && !item.IsDisposed) item.Available = visible;
            }
        }

        private sealed class NavigationRegistration
        {
            internal WeakReference Item;
            internal string Route;
        }

        internal static void Show(IWin32Window owner)
        {
            W1101UiPreferenceData preferences = Load();
            using (Form form = new Form
            {
                Text = W1101Text.T("UiSettings"), StartPosition = FormStartPosition.CenterParent,
                Size = new Size(760, 620), MinimumSize = new Size(600, 470), AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16), Tag = "NO_LOCALIZE" };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
                layout.Controls.Add(new Label { Text = W1101Text.T("NavigationHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE", AutoSize = false }, 0, 0);
                CheckedListBox choices = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 11f), Tag = "NO_LOCALIZE" };
                // Items are added in OptionalRoutes order, and the save handler relies on that:
                // checked item i stands for OptionalRoutes[i]. A checked item means the route is
                // visible.
                foreach (string route in OptionalRoutes) choices.Items.Add(W1101Text.T("Route." + route), !preferences.HiddenNavigation.Contains(route));
                layout.Controls.Add(choices, 0, 1);
                CheckBox online = new CheckBox { Text = W2300AutoUpdateText.T("Auto"), Checked = preferences.AutomaticUpdatesEnabled ?? true, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                layout.Controls.Add(online, 0, 2);
                TableLayoutPanel updatePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Tag = "NO_LOCALIZE;NO_NUMBER" };
                updatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                updatePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                updatePanel.Controls.Add(new Label { Text = W2300AutoUpdateText.T("SettingsHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }, 0, 0);
                LinkLabel checkLink = new LinkLabel { Text = W2300AutoUpdateText.T("Check"), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE;NO_NUMBER" };
                checkLink.LinkClicked += new LinkLabelLinkClickedEventHandler(delegate(object sender, LinkLabelLinkClickedEventArgs e) { W2300AutoUpdateUi.Check(form, true); });
                updatePanel.Controls.Add(checkLink, 0, 1);
                layout.Controls.Add(updatePanel, 0, 3);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Tag = "NO_LOCALIZE" };
                Button save = NewButton("Save"), cancel = NewButton("Cancel"), defaults = NewButton("Defaults"), showAll = NewButton("ShowAll");
                cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; form.Close(); };
                showAll.Click += delegate { for (int i = 0; i < choices.Items.Count; i++) choices.SetItemChecked(i, true); };
                // Defaults checks every route and turns automatic updates back on; ShowAll only
                // checks the routes.
                defaults.Click += delegate { for (int i = 0; i < choices.Items.Count; i++) choices.SetItemChecked(i, true); online.Checked = true; };
                save.Click += delegate
                {
                    preferences.HiddenNavigation.Clear();
                    // Rebuilds the hidden list from the unchecked items.
                    for (int i = 0; i < OptionalRoutes.Length; i++) if (!choices.GetItemChecked(i)) preferences.HiddenNavigation.Add(OptionalRoutes[i]);
                    preferences.OnlineUpdatesRequested = online.Checked;
                    // Both flags take the checkbox value, so a saved file always has a non-null
                    // AutomaticUpdatesEnabled.
                    preferences.AutomaticUpdatesEnabled = online.Checked;
                    try { Save(preferences); form.DialogResult = DialogResult.OK; form.Close(); }
                    catch (Exception ex) { MessageBox.Show(form, W1101Text.T("SaveFailed") + Environment.NewLine + ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                // With right-to-left flow the first control, Save, sits at the right edge.
                buttons.Controls.AddRange(new Control[] { save, cancel, defaults, showAll });
                layout.Controls.Add(buttons, 0, 4);
                form.Controls.Add(layout); form.CancelButton = cancel;
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        internal static Button NewButton(string key)
        {
            return new Button { Text = W1101Text.T(key), AutoSize = true, MinimumSize = new Size(100, 38), Tag = "NO_LOCALIZE", Margin = new Padding(4) };
        }

    }
}
