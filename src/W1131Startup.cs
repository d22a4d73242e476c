/*
 * Builds the program's startup: a renderer that draws the intro scene for any elapsed time, a
 * synthesised chime that can start part-way through to stay in step with that scene, and helpers
 * that read and write the intro colour in the dashboard settings file. The renderer and the chime
 * each clamp the intro length to at least 0.1 s and hold disposable resources that need Dispose.
 * The theme passes from the settings file through ReadTheme into the renderer, and
 * ShowColorSelector writes the chosen index back under the SplashTheme key. The other classes show
 * the emblem dialog, give flat buttons a uniform frame and show a one-time demo notice.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The intro scene: the Fenridor-Software emblem, then title, subtitle and version fade in; a
    /// bar at the bottom shows the elapsed intro time.
    /// </summary>
    internal sealed class W1131CombinedSplashRenderer : IDisposable
    {
        private readonly string title, subtitle, version;
        /// <summary>
        /// Used only to scale the progress bar.
        /// </summary>
        private readonly double duration;
        private readonly W400ThemeManager.ThemeDefinition theme;
        /// <summary>
        /// Stays null when the embedded resource is absent, and RenderAt then draws no emblem.
        /// </summary>
        private Bitmap emblem;

        internal W1131CombinedSplashRenderer(string title, string subtitle, string version, double seconds, W400ThemeManager.ThemeDefinition theme)
        {
            // Null texts become empty strings, so DrawText skips them instead of drawing nothing
            // visible.
            this.title = title ?? ""; this.subtitle = subtitle ?? ""; this.version = version ?? "";
            // The lower bound keeps the progress division in RenderAt away from zero; a null theme
            // falls back to the first definition.
            duration = Math.Max(0.1, seconds); this.theme = theme ?? W400ThemeManager.DefinitionAt(0);
            // The image is copied into a new Bitmap because an image from Image.FromStream needs
            // its stream kept open, and the copy lets the stream and source image close here.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SchiesssportManagerW.Branding.FenridorSoftware.png"))
                if (stream != null) using (Image source = Image.FromStream(stream)) emblem = new Bitmap(source);
        }

        /// <summary>
        /// Alpha of an element that fades in from start over one second.
        /// </summary>
        private static float Fade(double seconds, double start)
        {
            // Example: seconds 1.5 with start 1.0 gives 0.5; before start the result is 0 and one
            // second after start it stays at 1.
            return (float)Math.Max(0.0, Math.Min(1.0, seconds - start));
        }

        /// <summary>
        /// Repaints the whole frame from seconds alone, so frames can be drawn in any order or
        /// skipped.
        /// </summary>
        internal void RenderAt(Graphics graphics, Size size, double seconds)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.Clear(theme.Background);
            // Clamped to at least 1 so a minimised or empty client area never gives zero or
            // negative sizes.
            int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
            // The emblem is a square a quarter of the shorter edge. Example: 800×600 gives side
            // 150 and bounds at x 325, y 300 − 150 − 30 = 120.
            int side = Math.Max(1, Math.Min(w, h) / 4);
            Rectangle emblemBounds = new Rectangle((w - side) / 2, h / 2 - side - h / 20, side, side);
            if (emblem != null)
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    // Matrix33 scales the alpha channel, so the emblem fades in over the first
                    // second.
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Fade(seconds, 0.0) });
                    graphics.DrawImage(emblem, emblemBounds, 0, 0, emblem.Width, emblem.Height, GraphicsUnit.Pixel, attributes);
                }
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Font brand = new Font("Segoe UI", Math.Max(8f, h / 60f)))
            using (Font big = new Font("Segoe UI", Math.Max(10f, h / 18f), FontStyle.Bold))
            using (Font small = new Font("Segoe UI", Math.Max(8f, h / 45f)))
            {
                // Rows are stacked under the emblem with heights h/20, h/9, h/16 and h/20, each
                // starting where the previous ends. Their fade-in starts are staggered at 0, 1,
                // 1.6 and 2.2 seconds.
                float y = emblemBounds.Bottom + h / 60f;
                DrawText(graphics, "Fenridor-Software", brand, theme.Muted, Fade(seconds, 0.0), new RectangleF(0, y, w, h / 20f), center);
                DrawText(graphics, title, big, theme.Text, Fade(seconds, 1.0), new RectangleF(0, y + h / 20f, w, h / 9f), center);
                DrawText(graphics, subtitle, small, theme.Text, Fade(seconds, 1.6), new RectangleF(0, y + h / 20f + h / 9f, w, h / 16f), center);
                DrawText(graphics, version, brand, theme.Muted, Fade(seconds, 2.2), new RectangleF(0, y + h / 20f + h / 9f + h / 16f, w, h / 20f), center);
            }
            // Example: duration 4 and seconds 1 give 0.25, so the bar covers a quarter of the
            // track; times past the duration keep it full.
            float progress = (float)Math.Max(0.0, Math.Min(1.0, seconds / duration));
            // The track spans the middle three fifths of the width, 6 px tall, h/12 above the
            // bottom edge. The bar is drawn over it at the same origin.
            using (SolidBrush track = new SolidBrush(theme.Surface)) graphics.FillRectangle(track, w / 5f, h - h / 12f, w * 3f / 5f, 6f);
            using (SolidBrush bar = new SolidBrush(theme.Accent)) graphics.FillRectangle(bar, w / 5f, h - h / 12f, w * 3f / 5f * progress, 6f);
        }

        private static void DrawText(Graphics graphics, string text, Font font, Color color, float alpha, RectangleF bounds, StringFormat format)
        {
            // Fade already clamps alpha to 0..1, so the alpha passed to Color.FromArgb stays
            // within 0..255.
            if (alpha <= 0f || string.IsNullOrEmpty(text)) return;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(alpha * 255), color))) graphics.DrawString(text, font, brush, bounds, format);
        }

        public void Dispose()
        {
            // Setting the field to null makes a second Dispose call harmless.
            if (emblem != null) { emblem.Dispose(); emblem = null; }
        }
    }

    /// <summary>
    /// A short synthesised chime for the intro, written as an in-memory WAV. Without an audio
    /// device Play fails and the caller leaves the intro silent.
    /// </summary>
    internal sealed class W2300StartupAudio : IDisposable
    {
        private const int SampleRate = 22050;
        private readonly double duration;
        private SoundPlayer player;
        private MemoryStream stream;

        internal W2300StartupAudio(double seconds)
        {
            duration = Math.Max(0.1, seconds);
        }

        /// <summary>
        /// Plays the part of the chime from offsetSeconds on, so a late start stays in sync.
        /// </summary>
        internal void PlayFrom(double offsetSeconds)
        {
            // Sample indexes are absolute. Example: duration 3 and offset 1 give first 22050 and
            // total 66150, so 44100 samples are written.
            int first = (int)(Math.Max(0.0, offsetSeconds) * SampleRate), total = (int)(duration * SampleRate);
            // An offset at or past the end plays nothing and leaves any current playback running.
            if (first >= total) return;
            double[] notes = { 440.0, 554.37, 659.25 };
            MemoryStream wav = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(wav, Encoding.ASCII, true))
            {
                // 16-bit mono uses two bytes per sample.
                int bytes = (total - first) * 2;
                // The RIFF size counts everything after its own field: the 36 bytes of format and
                // data headers plus the sample bytes.
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + bytes); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The format chunk is 16 bytes long and declares PCM (1), one channel, the sample
                // rate, a byte rate of rate × 2, a block align of 2 and 16 bits per sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(SampleRate); writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(bytes);
                for (int i = first; i < total; i++)
                {
                    // t is measured from the start of the chime, not from first, so a late start
                    // produces exactly the remaining tail of the sound.
                    double t = (double)i / SampleRate, value = 0.0;
                    for (int n = 0; n < notes.Length; n++)
                    {
                        // Each further frequency enters 0.4 s after the previous one and decays
                        // exponentially at a rate of 1.2 per second.
                        double local = t - n * 0.4;
                        if (local >= 0) value += Math.Sin(2 * Math.PI * notes[n] * local) * Math.Exp(-local * 1.2);
                    }
                    // The last half second fades out so playback ends with the intro.
                    double fade = Math.Min(1.0, (duration - t) / 0.5);
                    // Each term lies within ±1, so dividing by the note count keeps the sum within
                    // ±1; scaling by 9000 then stays well inside the short range.
                    writer.Write((short)(value / notes.Length * fade * 9000));
                }
            }
            // Rewound so the player reads the header from the beginning.
            wav.Position = 0;
            // Stops and releases any earlier playback first, so repeated calls never overlap or
            // leak the previous stream.
            Dispose();
            // Kept in a field because the player reads from it; both are released together in
            // Dispose.
            stream = wav;
            player = new SoundPlayer(stream);
            player.Play();
        }

        public void Dispose()
        {
            // Errors from Stop are ignored so the player and stream are still released.
            if (player != null) { try { player.Stop(); } catch { } player.Dispose(); player = null; }
            if (stream != null) { stream.Dispose(); stream = null; }
        }
    }

    /// <summary>
    /// Scales an image into a rectangle without distortion.
    /// </summary>
    internal static class W2300StartupBranding
    {
        /// <summary>
        /// Fills the bounds with the background and draws the image as large as fits, centred and
        /// with its aspect ratio kept.
        /// </summary>
        internal static void DrawApprovedImage(Graphics graphics, Image image, Rectangle bounds, Color background)
        {
            using (SolidBrush fill = new SolidBrush(background)) graphics.FillRectangle(fill, bounds);
            // The background is filled even when nothing can be drawn, so the area is never left
            // stale.
            if (image == null || image.Width <= 0 || image.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return;
            // Example: a 200×100 image in 400×400 bounds gives scale min(2, 4) = 2, drawn 400×200
            // at a vertical offset of 100.
            float scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            float width = image.Width * scale, height = image.Height * scale;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(image, bounds.X + (bounds.Width - width) / 2f, bounds.Y + (bounds.Height - height) / 2f, width, height);
        }
    }

    /// <summary>
    /// Intro options, stored as SplashTheme in the dashboard settings file next to its own keys.
    /// </summary>
    internal static class W1131StartupOptions
    {
        /// <summary>
        /// The key includes '=', so the value starts right after the key's length.
        /// </summary>
        private const string ThemeKey = "SplashTheme=";

        internal static string DefaultSettingsPath
        {
            get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "dashboard-w-v2.ini"); }
        }

        internal static int SplashLanguage { get { return W500Localization.CurrentIndex; } }

        /// <summary>
        /// Texts in the language order de, ru, en, nl, fr, es, pt, el.
        /// </summary>
        private static string Pick(int language, params string[] values)
        {
            // Out-of-range indexes clamp: negative values pick the first text and too-large values
            // pick the last.
            return values[Math.Max(0, Math.Min(values.Length - 1, language))];
        }

        internal static string Text(int index)
        {
            // Only index 0 exists.
            if (index != 0) throw new ArgumentOutOfRangeException("index");
            return Pick(W500Localization.CurrentIndex, "Vorspann-Einstellungen", "Настройки заставки", "Introduction settings", "Intro-instellingen", "Paramètres de l’introduction", "Ajustes de la introducción", "Definições da introdução", "Ρυθμίσεις εισαγωγής");
        }

        internal static string SplashText(int index)
        {
            switch (index)
            {
                case 1: return Pick(SplashLanguage, "Wettkampf- und Planungsmanager", "Менеджер соревнований и планирования", "Competition and planning manager", "Wedstrijd- en planningsmanager", "Gestionnaire de compétitions et de planification", "Gestor de competiciones y planificación", "Gestor de competições e planeamento", "Διαχείριση αγώνων και προγραμματισμού");
                case 3: return Pick(SplashLanguage, "Farbe des Vorspanns wählen", "Выбрать цвет заставки", "Choose introduction colour", "Kleur van de intro kiezen", "Choisir la couleur de l’introduction", "Elegir el color de la introducción", "Escolher a cor da introdução", "Επιλογή χρώματος εισαγωγής");
                // Only indexes 1 and 3 are defined.
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        private static string[] ReadLines(string path)
        {
            // A missing or unreadable file gives an empty array, so callers fall back to their
            // defaults.
            try { return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; }
            catch { return new string[0]; }
        }

        private static int ReadIndex(string[] lines, string key)
        {
            int value;
            // The last matching line wins. Matching ignores surrounding whitespace and letter
            // case.
            string line = lines.LastOrDefault(x => x.Trim().StartsWith(key, StringComparison.OrdinalIgnoreCase));
            // Returns -1 when the key is absent or its value is not an integer.
            return line != null && int.TryParse(line.Trim().Substring(key.Length).Trim(), out value) ? value : -1;
        }

        /// <summary>
        /// The intro colour, or the dashboard theme when none was chosen. Unreadable files give the
        /// first theme.
        /// </summary>
        internal static W400ThemeManager.ThemeDefinition ReadTheme(string path)
        {
            string[] lines = ReadLines(path);
            int index = ReadIndex(lines, ThemeKey);
            // Falls back to the dashboard's own theme key.
            if (index < 0) index = ReadIndex(lines, "Theme=");
            // Negative values, meaning neither key was usable, select the first theme.
            return W400ThemeManager.DefinitionAt(Math.Max(0, index));
        }

        /// <summary>
        /// The intro lines to keep when the dashboard rewrites the settings file.
        /// </summary>
        internal static string SerializedSettings(string path)
        {
            // Returns the stored line normalised, or an empty string when no intro colour was
            // chosen.
            int index = ReadIndex(ReadLines(path), ThemeKey);
            return index < 0 ? "" : ThemeKey + index + Environment.NewLine;
        }

        internal static void ShowSelector(IWin32Window owner)
        {
            using (Form form = new Form { Text = Text(0), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 300), MinimumSize = new Size(420, 260), AutoScaleMode = AutoScaleMode.Dpi })
            {
                form.Controls.Add(WPStartupCoordinator.CreateSettingsPanel(DefaultSettingsPath));
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        internal static void ShowColorSelector(IWin32Window owner)
        {
            string path = DefaultSettingsPath;
            using (Form form = new Form { Text = SplashText(3), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 330), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                // The list is filled in theme order, so a list position equals a theme index.
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F), IntegralHeight = false, Tag = "NO_NUMBER" };
                for (int i = 0; i < W400ThemeManager.ThemeCount; i++) list.Items.Add(W400ThemeManager.DefinitionAt(i).Name);
                string current = ReadTheme(path).Name;
                // A name not found gives IndexOf −1, which clamps to the first entry.
                list.SelectedIndex = Math.Max(0, list.Items.IndexOf(current));
                Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
                form.Controls.Add(list);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // Cancelling leaves the file untouched.
                if (W400ThemeManager.ShowDialogPrepared(form, owner) != DialogResult.OK || list.SelectedIndex < 0) return;
                // Every existing intro-colour line is dropped and one new line is appended; all
                // other keys keep their order.
                var lines = ReadLines(path).Where(x => !x.Trim().StartsWith(ThemeKey, StringComparison.OrdinalIgnoreCase)).ToList();
                lines.Add(ThemeKey + list.SelectedIndex);
                // Creates the data folder when the file is written for the first time.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
        }
    }

    internal static class W2530CrestInfo
    {
        /// <summary>The Fenridor-Software emblem with its name and the program version.</summary>
        internal static void Show(IWin32Window owner)
        {
            // The stream and image stay open until the dialog call returns, and a missing resource
            // leaves the picture empty.
            using (Form form = new Form { Text = WPWorkflowText.T("Familienwappen / Herkunft"), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(420, 420), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SchiesssportManagerW.Branding.FenridorSoftware.png"))
            using (Image emblem = stream == null ? null : Image.FromStream(stream))
            {
                form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = emblem, SizeMode = PictureBoxSizeMode.Zoom });
                // Docking is laid out from the last added control, so the OK button sits at the
                // very bottom, this label above it, and the picture fills the rest.
                form.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 60, TextAlign = ContentAlignment.MiddleCenter, Text = "Fenridor-Software\r\n" + W400Edition.VersionText, Tag = "NO_LOCALIZE;NO_NUMBER" });
                Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }
    }

    internal static class W1814UniformFrames
    {
        /// <summary>
        /// Flat buttons get a 2 px frame. Only a frame without a colour gets the given one, so
        /// theme colours stay as they are.
        /// </summary>
        internal static void Apply(Control root, Color frameColor)
        {
            // Null or disposed controls end the recursion.
            if (root == null || root.IsDisposed) return;
            Button button = root as Button;
            if (button != null && button.FlatStyle == FlatStyle.Flat)
            {
                // Borders are only raised to 2, never thinned.
                if (button.FlatAppearance.BorderSize < 2) button.FlatAppearance.BorderSize = 2;
                if (button.FlatAppearance.BorderColor.IsEmpty) button.FlatAppearance.BorderColor = frameColor;
            }
            // Recurses through all nested containers.
            foreach (Control child in root.Controls) Apply(child, frameColor);
        }
    }

    internal static class W6105EditionNotice
    {
        /// <summary>
        /// Shown once per data folder in the time-limited demo; the marker file records it.
        /// </summary>
        internal static void ShowIfRequired(string dataSubfolder, IWin32Window owner)
        {
            // Outside the demo edition nothing is shown.
            if (!W6320DemoOutput.IsDemo) return;
            string marker = Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "ausgabe-hinweis-w6105.txt");
            // Only the marker's existence is checked, not its content.
            if (File.Exists(marker)) return;
            W500Localization.ShowMessage(owner,
                W1703EditionConfig.EditionText + "\r\n\r\nAlle Funktionen stehen 45 Tage lang zur Verfügung. Danach bleiben Ihre Daten erhalten und sind nur noch lesbar. Ausgaben tragen einen Demo-Hinweis.\r\n\r\nDie Vollversion wird über „Lizenz und Installation“ freigeschaltet.",
                "W - " + W1703EditionConfig.EditionText, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The marker is written only after the message is closed, and it records the UTC time
            // in round-trip format.
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
        }
    }
}
