/*
 * Backs the dashboard form with a modal dialog that lists signed-in workstations and can send them
 * a logout notice. It also reads and writes theme, layout and language indexes as key=value lines
 * in a settings file, clamping each into range. Several nested panels draw anti-aliased rounded
 * borders through one shared path builder. A header panel places its logos, selectors, labels and
 * branding by hand in OnLayout, and a helper clips a picture box to a circle. A static class
 * exposes edition values, mostly forwarded from W1703EditionConfig.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;
namespace SchiesssportManagerW
{
    internal sealed partial class W400DashboardForm : Form
    {
        /// <summary>
        /// Builds and shows a modal dialog with protectionMessage on top, the current system
        /// members in the middle and three buttons at the bottom, returning once it closes. The
        /// using block disposes the dialog, and with it the child controls added to it.
        /// </summary>
        private void ShowServerCloseProtection(string protectionMessage)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "W-SERVER BLEIBT AKTIV";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(760, 370);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                // Three rows: a fixed 120-pixel message row, a list row that takes all remaining
                // height, and a fixed 74-pixel button row.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
                Label message = new Label { Dock = DockStyle.Fill, Text = protectionMessage, Font = new Font("Segoe UI", 12.0f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                layout.Controls.Add(message, 0, 0);
                ListBox members = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.0f) };
                // Each member string passes through ProgramText before it is shown; the refresh
                // handler below repeats this same fill.
                foreach (string member in W6100MultiUser.CurrentSystemMembers())
                {
                    members.Items.Add(W500Localization.ProgramText(member));
                }
                layout.Controls.Add(members, 0, 1);
                // With RightToLeft flow the first button added sits at the right edge, so the
                // order on screen is back, refresh, notify from right to left; WrapContents lets
                // buttons move to another row when the dialog is too narrow.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(4) };
                // DialogResult OK lets this button close the dialog without a click handler, and
                // AcceptButton below makes Enter do the same.
                Button back = new Button { Text = "Zurück zu W", Width = 165, Height = 46, DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                Button refresh = new Button { Text = "Angemeldete Arbeitsplätze anzeigen", Width = 260, Height = 46, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                Button notify = new Button { Text = "Hinweis senden: Bitte abmelden", Width = 245, Height = 46, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                // The list is cleared before it is read again, so repeated clicks do not add
                // duplicate entries.
                refresh.Click += delegate {
                    members.Items.Clear();
                    foreach (string member in W6100MultiUser.CurrentSystemMembers()) { members.Items.Add(W500Localization.ProgramText(member)); }
                };
                // The confirmation is shown with the dialog as owner only after the send call
                // returns, and the dialog stays open afterwards.
                notify.Click += delegate {
                    W6100MultiUser.SendPleaseLogoutNotice();
                    W500Localization.ShowMessage(dialog, "Der Hinweis wurde an alle angemeldeten Arbeitsplätze übergeben.", "W-Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                actions.Controls.Add(back);
                actions.Controls.Add(refresh);
                actions.Controls.Add(notify);
                layout.Controls.Add(actions, 0, 2);
                // The 74 passed here matches the absolute height given to the button row above.
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 74);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = back;
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }
        /// <summary>
        /// Plain colour set with a name; fields are public and set directly, with no constructor or
        /// checks.
        /// </summary>
        private sealed class ThemeDefinition
        {
            public string Name;
            public Color Background;
            public Color Surface;
            public Color SurfaceAlt;
            public Color Accent;
            public Color Text;
            public Color Muted;
        }
        /// <summary>
        /// Missing file leaves the current indexes untouched. Lines without '=', values that are
        /// not integers and unknown keys are skipped, and keys match case-insensitively. Any
        /// exception is swallowed, so values read before the failure stay applied.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingsFile))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    // Splits at the first '=', so "A=B=C" yields key "A" and value "B=C", which
                    // fails integer parsing and is skipped.
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, equals).Trim();
                    int value;
                    if (int.TryParse(line.Substring(equals + 1).Trim(), out value))
                    {
                        if (key.Equals("Theme", StringComparison.OrdinalIgnoreCase))
                        {
                            // Clamped into the array: with four themes, "Theme=99" becomes 3 and
                            // "Theme=-2" becomes 0; an empty array gives Min -1, which Max lifts
                            // back to 0.
                            themeIndex = Math.Max(0, Math.Min(value, themes.Length - 1));
                        }
                        else if (key.Equals("Layout", StringComparison.OrdinalIgnoreCase))
                        {
                            layoutIndex = Math.Max(0, Math.Min(value, layoutNames.Length - 1));
                        }
                        else if (key.Equals("Language", StringComparison.OrdinalIgnoreCase))
                        {
                            // Older files without LanguageSchema=2 store the language
                            // value one step lower.
                            bool targetLanguageSchema = File.ReadAllLines(settingsFile).Any(x => string.Equals(x.Trim(), "LanguageSchema=2", StringComparison.OrdinalIgnoreCase));
                            // The marker is looked up anywhere in the file, trimmed and
                            // case-insensitively, so its position relative to the Language line
                            // does not matter. Without it, a stored 3 becomes 4, while 0 and
                            // values above 5 are left as they are before clamping.
                            if (!targetLanguageSchema && value >= 1 && value <= 5)
                            {
                                value = value + 1;
                            }
                            // Clamped to the last valid language index, so an out-of-range value
                            // from either schema still selects an existing language.
                            languageIndex = Math.Max(0, Math.Min(value, W500Localization.LanguageCount - 1));
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rewrites the whole file: the three indexes, the LanguageSchema=2 marker so the next load
        /// does not shift the language again, then whatever SerializedSettings returns. Failures
        /// are swallowed, so no error reaches the user.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // Creates the folder first because WriteAllText fails when the directory does not
                // exist; CreateDirectory does nothing when it already does.
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                File.WriteAllText(settingsFile, "Theme=" + themeIndex + Environment.NewLine + "Layout=" + layoutIndex + Environment.NewLine + "Language=" + languageIndex + Environment.NewLine + "LanguageSchema=2" + Environment.NewLine + W1131StartupOptions.SerializedSettings(settingsFile));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Wraps a competition for display in a list; ToString gives the date as
        /// day.month.four-digit year, a middle dot, then the name, and Competition must be set
        /// first.
        /// </summary>
        private sealed class WPEventChoice
        {
            internal CompetitionRecord Competition;
            public override string ToString()
            {
                return Competition.Date.ToString("dd.MM.yyyy") + " · " + Competition.Name;
            }
        }
        /// <summary>
        /// Panel that draws a rounded border of BorderWidth in BorderColor. With ClipToRoundedShape
        /// it also paints the corners in the parent colour, fills the inside with FillColor or
        /// BackColor, and sets Region so the control itself is cut to the shape. Region is rebuilt
        /// only from OnSizeChanged.
        /// </summary>
        private class RoundedBorderPanel : Panel
        {
            public Color BorderColor = Color.FromArgb(120, 190, 225);
            public Color FillColor = Color.Empty;
            public int Radius = 12;
            public float BorderWidth = 4.8f;
            public bool ClipToRoundedShape;
            public RoundedBorderPanel()
            {
                // These styles route all drawing through OnPaintBackground and OnPaint into an
                // off-screen buffer, and ResizeRedraw repaints the whole control on resize so the
                // border follows the new size.
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                UpdateRoundedRegion();
            }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (!ClipToRoundedShape)
                {
                    base.OnPaintBackground(e);
                    return;
                }
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                // Paints the whole client area in the parent colour first so the corners outside
                // the rounded path blend into the surrounding surface.
                using (SolidBrush parentBrush = new SolidBrush(Parent != null ? Parent.BackColor : BackColor))
                {
                    e.Graphics.FillRectangle(parentBrush, ClientRectangle);
                }
                // The fill inset is half the border width plus 0.2, at least 0.5; the default 4.8
                // gives 2.6, so the fill edge lies under the border stroke drawn later in OnPaint.
                RectangleF rect = GetRoundedRectangle(Math.Max(0.5f, BorderWidth / 2f + 0.2f));
                Color fill = FillColor.IsEmpty ? BackColor : FillColor;
                using (Drawing2D.GraphicsPath path = BuildPath(rect, Radius))
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                // Default 4.8 gives an inset of 3.2; the centred pen spreads 2.4 to each side, so
                // the stroke covers 0.8 to 5.6 pixels from the edge and stays inside the client
                // area. The 1.5 minimum covers thin borders.
                RectangleF rect = GetRoundedRectangle(Math.Max(1.5f, BorderWidth / 2f + 0.8f));
                using (Drawing2D.GraphicsPath path = BuildPath(rect, Radius))
                using (Pen pen = new Pen(BorderColor, BorderWidth))
                {
                    pen.Alignment = Drawing2D.PenAlignment.Center;
                    e.Graphics.DrawPath(pen, path);
                }
            }
            private RectangleF GetRoundedRectangle(float inset)
            {
                // Width and height are kept at least 1 so a tiny control still yields a usable
                // rectangle.
                return new RectangleF(inset, inset, Math.Max(1, ClientSize.Width - inset * 2), Math.Max(1, ClientSize.Height - inset * 2));
            }
            /// <summary>
            /// Clears Region when clipping is off or the client area is 2 pixels or less; otherwise
            /// cuts to the path with a 0.25 inset. The previous Region is disposed only after the
            /// replacement is assigned.
            /// </summary>
            private void UpdateRoundedRegion()
            {
                if (!ClipToRoundedShape)
                {
                    Region oldRegion = Region;
                    Region = null;
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                    return;
                }
                if (ClientSize.Width <= 2 || ClientSize.Height <= 2)
                {
                    Region oldRegion = Region;
                    Region = null;
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                    return;
                }
                RectangleF rect = GetRoundedRectangle(0.25f);
                using (Drawing2D.GraphicsPath path = BuildPath(rect, Radius))
                {
                    Region oldRegion = Region;
                    Region = new Region(path);
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                }
            }
            /// <summary>
            /// Traces the corners clockwise: top-left arc from 180°, top-right from 270°,
            /// bottom-right from 0°, bottom-left from 90°, and CloseFigure adds the straight sides.
            /// Radius 12 gives 24-pixel arc squares; the diameter never drops below 2, so radius 0
            /// still yields 1-pixel corners. The caller disposes the returned path.
            /// </summary>
            internal static Drawing2D.GraphicsPath BuildPath(RectangleF rectangle, int radius)
            {
                Drawing2D.GraphicsPath path = new Drawing2D.GraphicsPath();
                float diameter = Math.Max(2f, radius * 2f);
                RectangleF arc = new RectangleF(rectangle.X, rectangle.Y, diameter, diameter);
                path.AddArc(arc, 180, 90);
                arc.X = rectangle.Right - diameter;
                path.AddArc(arc, 270, 90);
                arc.Y = rectangle.Bottom - diameter;
                path.AddArc(arc, 0, 90);
                arc.X = rectangle.Left;
                path.AddArc(arc, 90, 90);
                path.CloseFigure();
                return path;
            }
        }
        private sealed class CopyrightBorderPanel : RoundedBorderPanel
        {
            /// <summary>
            /// Calls OnPaintBackground directly and skips base.OnPaint, so handlers attached to
            /// this panel's Paint event do not run; the border itself matches the base class inset.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                OnPaintBackground(e);
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                float inset = Math.Max(1.5f, BorderWidth / 2f + 0.8f);
                RectangleF rect = new RectangleF(inset, inset, Math.Max(1, ClientSize.Width - inset * 2), Math.Max(1, ClientSize.Height - inset * 2));
                using (Drawing2D.GraphicsPath path = BuildPath(rect, Radius))
                using (Pen pen = new Pen(BorderColor, BorderWidth))
                {
                    pen.Alignment = Drawing2D.PenAlignment.Center;
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }
        private sealed class RoundedTilePanel : RoundedBorderPanel
        {
            public RoundedTilePanel()
            {
                // Clipping is on from construction, but the Region is only built at the first size
                // change.
                ClipToRoundedShape = true;
            }
        }
        /// <summary>
        /// TableLayoutPanel variant with border only: no ResizeRedraw, no fill or clipping, and a
        /// wider inset of half the border plus 1, at least 2.5, which is 3.4 with the default 4.8.
        /// </summary>
        private sealed class RoundedBorderTableLayoutPanel : TableLayoutPanel
        {
            public Color BorderColor = Color.FromArgb(120, 190, 225);
            public int Radius = 12;
            public float BorderWidth = 4.8f;
            public RoundedBorderTableLayoutPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                float inset = Math.Max(2.5f, BorderWidth / 2f + 1f);
                RectangleF rect = new RectangleF(inset, inset, Math.Max(1, ClientSize.Width - inset * 2), Math.Max(1, ClientSize.Height - inset * 2));
                using (Drawing2D.GraphicsPath path = W400DashboardForm.RoundedBorderPanel.BuildPath(rect, Radius))
                using (Pen pen = new Pen(BorderColor, BorderWidth))
                {
                    pen.Alignment = Drawing2D.PenAlignment.Center;
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }
        /// <summary>
        /// Holds four strings as given; the constructor does no checks.
        /// </summary>
        private sealed class DashboardEntry
        {
            public string Number;
            public string Title;
            public string Description;
            public string Target;
            public DashboardEntry(string number, string title, string description, string target)
            {
                Number = number;
                Title = title;
                Description = description;
                Target = target;
            }
        }
        private enum ReusableRouteHostPresentation
        {
            Unconfigured,
            RouteOwner,
            MainWorkspace
        }
        private sealed class ApprovedBrandPictureBox : PictureBox
        {
            /// <summary>
            /// Draws nothing when Image is null and never calls base.OnPaint, so image drawing
            /// rests entirely on DrawApprovedImage with the parent background colour.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Image != null)
                {
                    Color parentColor = Parent == null ? BackColor : Parent.BackColor;
                    W2300StartupBranding.DrawApprovedImage(e.Graphics, Image, ClientRectangle, parentColor);
                }
            }
        }
        /// <summary>
        /// Header panel whose children are placed by hand from the pixel sizes set on its fields.
        /// Layout runs once CenterLabels and both selector panels are set; it then also uses both
        /// logos and Branding and needs at least two labels.
        /// </summary>
        private sealed class CenteredHeaderPanel : Panel
        {
            internal PictureBox LeftLogo;
            internal PictureBox RightLogo;
            internal PictureBox Branding;
            internal TableLayoutPanel LeftSelectors;
            internal TableLayoutPanel RightSelectors;
            internal Label[] CenterLabels;
            internal int LogoWidth;
            internal int SelectorWidth;
            internal int TextWidth;
            internal int TextRowHeight;
            internal int ButtonRowHeight;

            private bool positioning;

            protected override void OnLayout(LayoutEventArgs e)
            {
                // Guards against re-entry, since SetBounds on child controls can raise layout on
                // this panel again while it is still positioning.
                if (positioning)
                {
                    return;
                }

                base.OnLayout(e);
                if (CenterLabels == null || LeftSelectors == null || RightSelectors == null)
                {
                    return;
                }

                positioning = true;
                try
                {
                    int contentWidth = ClientSize.Width - Padding.Horizontal;
                    int contentHeight = ClientSize.Height - Padding.Vertical;

                    // Each logo sits in a LogoWidth slot at the outer edge with a 3-pixel margin
                    // on every side and the full content height minus 6.
                    LeftLogo.SetBounds(Padding.Left + 3, Padding.Top + 3, Math.Max(1, LogoWidth - 6), Math.Max(1, contentHeight - 6));
                    RightLogo.SetBounds(ClientSize.Width - Padding.Right - LogoWidth + 3, Padding.Top + 3, Math.Max(1, LogoWidth - 6), Math.Max(1, contentHeight - 6));

                    int selectorRows = 2;
                    int selectorHeight = selectorRows * ButtonRowHeight;
                    // Selectors are two button rows tall and centred vertically; with content
                    // height 100 and ButtonRowHeight 30 they are 60 high and start 20 below
                    // Padding.Top.
                    int selectorTop = Padding.Top + (contentHeight - selectorHeight) / 2;
                    LeftSelectors.SetBounds(Padding.Left + LogoWidth, selectorTop, Math.Max(1, SelectorWidth), Math.Max(1, selectorHeight));
                    RightSelectors.SetBounds(ClientSize.Width - Padding.Right - LogoWidth - SelectorWidth, selectorTop, Math.Max(1, SelectorWidth), Math.Max(1, selectorHeight));

                    // Labels are centred horizontally with a 3-pixel inner margin; content width
                    // 1000, TextWidth 400 and zero left padding give x 303 and width 394.
                    int centerX = Padding.Left + (contentWidth - TextWidth) / 2 + 3;
                    int centerWidth = Math.Max(1, TextWidth - 6);
                    CenterLabels[0].SetBounds(centerX, Padding.Top, centerWidth, TextRowHeight);
                    CenterLabels[1].SetBounds(centerX, Padding.Top + TextRowHeight, centerWidth, TextRowHeight);

                    // Branding sits below both text rows plus a 4-pixel gap and spans between the
                    // selectors with 8-pixel gaps, so it depends on the selectors being placed
                    // just above.
                    int brandingTop = Padding.Top + (2 * TextRowHeight) + 4;
                    int brandingLeft = LeftSelectors.Right + 8;
                    int brandingRight = RightSelectors.Left - 8;
                    int brandingWidth = Math.Max(1, brandingRight - brandingLeft);
                    int brandingHeight = Math.Max(1, ClientSize.Height - Padding.Bottom - brandingTop - 4);
                    Branding.SetBounds(brandingLeft, brandingTop, brandingWidth, brandingHeight);
                }
                finally
                {
                    positioning = false;
                }
            }
        }
        /// <summary>
        /// Makes a picture box look circular by setting its Region to a centred ellipse. box must
        /// be set before UpdateRegion, and update before HandleUpdate, which has event-handler form
        /// so it can be attached to events and just calls update.
        /// </summary>
        private sealed class CircularImageClip
        {
            public PictureBox box;
            public Action update;

            internal void UpdateRegion()
            {
                // Uses the smaller side: a 120x80 client area gives a circle 80 across, shifted 20
                // pixels right; a zero size returns and keeps the previous Region.
                int size = Math.Min(box.ClientSize.Width, box.ClientSize.Height);
                if (size <= 0)
                {
                    return;
                }
                using (Drawing2D.GraphicsPath path = new Drawing2D.GraphicsPath())
                {
                    path.AddEllipse((box.ClientSize.Width - size) / 2f, (box.ClientSize.Height - size) / 2f, size, size);
                    Region oldRegion = box.Region;
                    box.Region = new Region(path);
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                }
            }

            internal void HandleUpdate(object sender, EventArgs e)
            {
                update();
            }
        }
    }
    /// <summary>
    /// Two values are fixed strings; the rest are read from W1703EditionConfig each time a property
    /// is accessed.
    /// </summary>
    internal static class W400Edition
    {
        public static string VersionText { get { return "SOLVEVIK-WP-2.0.1-R2"; } }
        public static string InternalBuildId { get { return "A00004"; } }
        public static string PersonalizedUser { get { return W1703EditionConfig.DashboardPersonalizedUser; } }
        public static string EditionText { get { return W1703EditionConfig.EditionText; } }
        public static string LeftLogoFile { get { return W1703EditionConfig.LeftLogoFile; } }
        public static string RightLogoFile { get { return W1703EditionConfig.DefaultRightLogoFile; } }
        public static string DataSubfolder { get { return W1703EditionConfig.DataSubfolder; } }
        public static bool HasTimeLimit { get { return W1703EditionConfig.TimeLimited; } }
        public static bool PersonalizationLocked { get { return W1703EditionConfig.PersonalizationLocked; } }
    }
}
