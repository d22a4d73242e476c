/*
 * Keeps every open WinForms window painted in one of seven fixed colour schemes and prepares
 * dialogs so they fit on the screen they open on. SetTheme and the 2.5-second watcher both call
 * ApplyToAllOpenForms, which runs the ApplyNow pipeline: double buffering, recursive colouring,
 * localization, layout and numbering hooks, ControlAdded subscriptions and frame styling. Each
 * form gets a theme index and a control-tree signature, so a form is re-themed only when the theme
 * changes or its controls are added, removed or replaced. ShowDialogPrepared prepares a dialog
 * before it is shown, then shrinks, centres and clamps it again after Load, Shown, visibility and
 * DPI changes until ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal static class W400ThemeManager {
        /// <summary>
        /// Win32 message that turns repainting off (wParam 0) or back on (wParam 1) for one window,
        /// used by SuspendDrawing and ResumeDrawing.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// One colour scheme. Forms and panels use Background, inputs use Surface or SurfaceAlt,
        /// borders and selections use Accent, and disabled or secondary text uses Muted.
        /// </summary>
        internal sealed class ThemeDefinition { public string Name; public Color Background, Surface, SurfaceAlt, Accent, Text, Muted; }
        /// <summary>
        /// Per-form record of the theme index and control-tree signature that were last applied.
        /// Its ThemeIndex starts at -1, so it never matches a real index before it is filled.
        /// </summary>
        private sealed class ThemeState { public int ThemeIndex = -1; public int ControlTreeSignature; }
        /// <summary>
        /// Empty value for the weak tables, which are only used as "already seen" sets.
        /// </summary>
        private sealed class CacheMarker { }
        /// <summary>
        /// The array index is the value SetTheme takes. The order matters, because callers pick a
        /// theme by position, from 0 up to ThemeCount - 1.
        /// </summary>
        private static readonly ThemeDefinition[] Themes = new[] {
            new ThemeDefinition{Name="Grün",Background=Color.FromArgb(7,31,20),Surface=Color.FromArgb(16,61,37),SurfaceAlt=Color.FromArgb(20,74,43),Accent=Color.FromArgb(121,204,57),Text=Color.White,Muted=Color.FromArgb(211,232,217)},
            new ThemeDefinition{Name="Blau",Background=Color.FromArgb(8,35,58),Surface=Color.FromArgb(18,76,116),SurfaceAlt=Color.FromArgb(22,91,137),Accent=Color.FromArgb(110,204,255),Text=Color.White,Muted=Color.FromArgb(218,238,250)},
            new ThemeDefinition{Name="Rot",Background=Color.FromArgb(48,11,15),Surface=Color.FromArgb(105,25,35),SurfaceAlt=Color.FromArgb(127,31,43),Accent=Color.FromArgb(255,110,110),Text=Color.White,Muted=Color.FromArgb(248,220,222)},
            new ThemeDefinition{Name="Anthrazit",Background=Color.FromArgb(21,24,29),Surface=Color.FromArgb(52,58,67),SurfaceAlt=Color.FromArgb(63,70,81),Accent=Color.FromArgb(215,224,235),Text=Color.White,Muted=Color.FromArgb(222,226,232)},
            new ThemeDefinition{Name="Blendfrei Weiß",Background=Color.FromArgb(232,231,223),Surface=Color.FromArgb(242,241,234),SurfaceAlt=Color.FromArgb(236,235,228),Accent=Color.FromArgb(55,82,92),Text=Color.FromArgb(24,27,28),Muted=Color.FromArgb(62,65,65)},
            new ThemeDefinition{Name="Schwarz",Background=Color.Black,Surface=Color.FromArgb(12,12,12),SurfaceAlt=Color.FromArgb(24,24,24),Accent=Color.FromArgb(240,240,240),Text=Color.White,Muted=Color.FromArgb(218,218,218)},
            new ThemeDefinition{Name="Weiß",Background=Color.White,Surface=Color.White,SurfaceAlt=Color.FromArgb(246,246,246),Accent=Color.FromArgb(20,70,115),Text=Color.Black,Muted=Color.FromArgb(58,58,58)}
        };
        /// <summary>
        /// Weak tables hold no strong references to their keys, so closed forms and removed
        /// controls can still be collected while they are tracked here.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, ThemeState> ThemedForms = new ConditionalWeakTable<Form, ThemeState>();
        /// <summary>
        /// Controls that already have NewControlAdded attached, so each control is subscribed only
        /// once.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, CacheMarker> ObservedControls = new ConditionalWeakTable<Control, CacheMarker>();
        /// <summary>
        /// Controls whose DoubleBuffered flag has been set, so the reflection call runs once per
        /// control.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, CacheMarker> DoubleBufferedControls = new ConditionalWeakTable<Control, CacheMarker>();
        /// <summary>
        /// DoubleBuffered is protected on Control, so it can only be reached through reflection
        /// with NonPublic binding. If the lookup returns null, double buffering is skipped quietly.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo DoubleBufferedProperty = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Starts at 0, the first theme, so SetTheme(0) before any other call changes nothing and
        /// triggers no re-theme.
        /// </summary>
        private static int themeIndex;
        private static Timer watcher;
        /// <summary>
        /// Re-entrancy guard: a timer tick or SetTheme call that arrives while a pass is running is
        /// dropped.
        /// </summary>
        private static bool applyingTheme;
        internal static int ThemeCount { get { return Themes.Length; } }
        public static ThemeDefinition Current { get { return EffectiveTheme(); } }
        /// <summary>
        /// Out-of-range indices are clamped, not rejected: -3 gives the first theme and 99 gives
        /// the last.
        /// </summary>
        internal static ThemeDefinition DefinitionAt(int index) { return Themes[Math.Max(0, Math.Min(index, Themes.Length - 1))]; }
        /// <summary>
        /// The index is clamped the same way. Only a real change forces a full re-theme of all open
        /// forms, ignoring their prepared state.
        /// </summary>
        public static void SetTheme(int index) {
            var next = Math.Max(0, Math.Min(index, Themes.Length - 1));
            if (themeIndex != next) {
                themeIndex = next;
                ApplyToAllOpenForms(true);
            }
        }

        private static ThemeDefinition EffectiveTheme() { return Themes[Math.Max(0, Math.Min(themeIndex, Themes.Length - 1))]; }

        /// <summary>
        /// Created once, so repeated calls do nothing. This Timer type ticks on the UI thread, and
        /// each tick re-themes only forms whose signature or theme no longer matches.
        /// </summary>
        public static void StartWatcher() {
            if (watcher == null) { watcher = new Timer(); watcher.Interval = 2500; watcher.Tick += (a,b)=>ApplyToAllOpenForms(false); watcher.Start(); }
        }

        /// <summary>
        /// Does nothing for controls without a window handle. Each call must be paired with
        /// ResumeDrawing, or the window stays frozen.
        /// </summary>
        public static void SuspendDrawing(Control control) {
            try { if (control != null && !control.IsDisposed && control.IsHandleCreated) SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// Turns repainting back on. With redraw set it invalidates the control and its children
        /// and paints them at once, instead of waiting for the message queue.
        /// </summary>
        public static void ResumeDrawing(Control control, bool redraw) {
            try {
                if (control != null && !control.IsDisposed && control.IsHandleCreated) {
                    SendMessage(control.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    if (redraw) { control.Invalidate(true); control.Update(); }
                }
            } catch { }
        }



        /// <summary>
        /// Order matters: the handle is created before the signature and screen lookups need it,
        /// and theming and the first fit happen before ShowDialog. The handlers added afterwards
        /// correct the size and position once the real layout is known. A null form returns Cancel
        /// without showing anything.
        /// </summary>
        public static DialogResult ShowDialogPrepared(Form form, IWin32Window owner) {
            if (form == null) return DialogResult.Cancel;
            owner = ResolveDialogOwner(form, owner);
            var host = form as MainForm;
            if (host != null) host.PrepareForFirstDisplay();
            if (!form.IsHandleCreated) form.CreateControl();
            // Rewrites Close buttons as back buttons and computes the signature in the same walk.
            // The value matches GetControlTreeSignature, so IsPrepared can skip a second theming
            // pass.
            var currentSignature = NormalizeBackButtonsAndGetSignature(form);
            PrepareForDisplay(form, currentSignature);
            FitDialogToWorkingArea(form, owner);
            W5209ResponsiveLayout.Apply(form);
            EventHandler fitAfterLoad = null;
            EventHandler fitAfterShown = null;
            EventHandler visibleChanged = null;
            Action detachDpiChanged = null;
            Action<bool> queueFinalFit = null;
            var finalFitPending = false;
            var finalFitMustCenter = false;
            var dialogFinished = false;
            // Merges bursts of Shown, VisibleChanged and DPI events into one posted fit. A
            // centring request is OR-ed in, so one caller asking to centre wins even if later
            // callers do not.
            queueFinalFit = center => {
                if (dialogFinished || form.IsDisposed || !form.IsHandleCreated) return;
                finalFitMustCenter |= center;
                if (finalFitPending) return;
                finalFitPending = true;
                try {
                    // Posting the fit lets the current event and its layout finish first. The
                    // flags are read and reset inside the callback, so requests made before it
                    // runs still count.
                    form.BeginInvoke((MethodInvoker)(() => {
                        var requestedCenter = finalFitMustCenter;
                        finalFitMustCenter = false;
                        finalFitPending = false;
                        if (!dialogFinished && !form.IsDisposed && form.IsHandleCreated && form.Visible)
                            SettleDialogInWorkingArea(form, owner, requestedCenter);
                    }));
                } catch {
                    // If posting fails, the flags are cleared so that a later event can queue a
                    // new fit.
                    finalFitPending = false;
                    finalFitMustCenter = false;
                }
            };
            // Removes itself after the first Load, so the fit runs only once even if Load is
            // raised again.
            fitAfterLoad = (a, b) => {
                try { SettleDialogInWorkingArea(form, owner, false); }
                finally { form.Load -= fitAfterLoad; }
            };
            fitAfterShown = (a, b) => {
                try { queueFinalFit(true); }
                finally { form.Shown -= fitAfterShown; }
            };
            // Stays attached for the whole dialog, so the dialog is re-centred each time it
            // becomes visible again.
            visibleChanged = (a, b) => {
                if (form.Visible) queueFinalFit(true);
            };
            form.Load += fitAfterLoad;
            form.Shown += fitAfterShown;
            form.VisibleChanged += visibleChanged;
            // Returns the unsubscribe action that the finally block calls.
            detachDpiChanged = W2309Dpi.OnChanged(form, () => queueFinalFit(false));
            try {
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            } finally {
                // Set before the handlers are removed, so any fit already posted with BeginInvoke
                // finds it and does nothing.
                dialogFinished = true;
                form.Load -= fitAfterLoad;
                form.Shown -= fitAfterShown;
                form.VisibleChanged -= visibleChanged;
                detachDpiChanged();
                RestoreDialogOwnerFocus(owner);
            }
        }

        /// <summary>
        /// Changes the owner only when it is a MainForm with Opacity 0 whose Owner is a
        /// W400DashboardForm. In that case the active form is used if its owner chain reaches that
        /// MainForm or its owner; otherwise the MainForm's owner is used.
        /// </summary>
        internal static IWin32Window ResolveDialogOwner(Form dialog, IWin32Window owner) {
            var dimmedHost = owner as MainForm;
            if (dimmedHost == null || dimmedHost.Opacity != 0 || !(dimmedHost.Owner is W400DashboardForm))
                return owner;
            var active = Form.ActiveForm;
            if (active != null && !ReferenceEquals(active, dialog) && !active.IsDisposed
                && active.Visible && active.Enabled && active.Opacity > 0) {
                // Walks up through Owner links; a chain ends at a form whose Owner is null.
                for (var cursor = active; cursor != null; cursor = cursor.Owner)
                    if (ReferenceEquals(cursor, dimmedHost) || ReferenceEquals(cursor, dimmedHost.Owner))
                        return active;
            }
            return dimmedHost.Owner;
        }

        /// <summary>
        /// Only a visible, enabled, non-minimized form with Opacity exactly 0 is activated, which
        /// is the same kind of owner that ResolveDialogOwner looks for.
        /// </summary>
        internal static void RestoreDialogOwnerFocus(IWin32Window owner) {
            var form = owner as Form;
            if (form != null && !form.IsDisposed && !form.Disposing && form.Visible && form.Enabled
                && form.Opacity == 0 && form.WindowState != FormWindowState.Minimized) {
                form.Activate();
            }
        }

        /// <summary>
        /// Fits, lays out and fits again, because the responsive layout and PerformLayout can
        /// change the size. Manual start positions are accepted because centring sets StartPosition
        /// to Manual. Clamping comes last, so the final position stays inside the working area.
        /// </summary>
        private static void SettleDialogInWorkingArea(Form form, IWin32Window owner, bool center) {
            if (form == null || form.IsDisposed) return;
            try {
                FitDialogToWorkingAreaCore(form, owner, false, true);
                W5209ResponsiveLayout.Apply(form);
                form.PerformLayout();
                FitDialogToWorkingAreaCore(form, owner, false, true);
                if (center) CenterDialogInWorkingArea(form, owner);
                ClampDialogLocationToWorkingArea(form, owner, false);
            } catch { }
        }

        /// <summary>
        /// Used for the first fit before showing. Only CenterParent and CenterScreen dialogs with a
        /// border are resized.
        /// </summary>
        internal static void FitDialogToWorkingArea(Form form, IWin32Window owner) {
            FitDialogToWorkingAreaCore(form, owner, false, false);
        }

        /// <summary>
        /// Accepts borderless and Manual-positioned forms, then also moves them back inside the
        /// working area.
        /// </summary>
        internal static void FitBorderlessToWorkingArea(Form form, IWin32Window owner) {
            FitDialogToWorkingAreaCore(form, owner, true, true);
            ClampDialogLocationToWorkingArea(form, owner, true);
        }

        /// <summary>
        /// Shrinks the form to the working area minus 8 px on each side and lowers MinimumSize to
        /// that size. Example: a 1366x728 working area gives a 1350x712 limit, so a 1400x800 form
        /// becomes 1350x712, and a MinimumSize of 1500 wide becomes 1350. The form is never
        /// enlarged.
        /// </summary>
        private static void FitDialogToWorkingAreaCore(
            Form form, IWin32Window owner, bool allowBorderless, bool allowManual) {
            // && binds tighter than ||. The method returns for a borderless form unless
            // allowBorderless is set, and for any start position other than CenterParent or
            // CenterScreen, except Manual when allowManual is set.
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal
                || form is MainForm || form is W400DashboardForm || (!allowBorderless
                    && form.FormBorderStyle == FormBorderStyle.None
                    || form.StartPosition != FormStartPosition.CenterParent
                    && form.StartPosition != FormStartPosition.CenterScreen
                    && (!allowManual || form.StartPosition != FormStartPosition.Manual))) return;
            try {
                var screen = DialogScreen(form, owner);
                if (screen == null) return;
                var work = screen.WorkingArea;
                var maxWidth = Math.Max(1, work.Width - 16);
                var maxHeight = Math.Max(1, work.Height - 16);
                var minimumSize = form.MinimumSize;
                var minimumWidth = minimumSize.Width > 0 ? Math.Min(minimumSize.Width, maxWidth) : 0;
                var minimumHeight = minimumSize.Height > 0 ? Math.Min(minimumSize.Height, maxHeight) : 0;
                var fittedMinimum = new Size(minimumWidth, minimumHeight);
                // MinimumSize is lowered first; otherwise Windows would keep the form at the old
                // minimum when the smaller Size is set.
                if (form.MinimumSize != fittedMinimum) form.MinimumSize = fittedMinimum;
                var width = Math.Max(minimumWidth, Math.Min(form.Width, maxWidth));
                var height = Math.Max(minimumHeight, Math.Min(form.Height, maxHeight));
                var fittedSize = new Size(width, height);
                if (form.Size != fittedSize) form.Size = fittedSize;
            } catch { }
        }

        /// <summary>
        /// Example: in a 1920x1040 working area at the origin, an 800x600 form goes to (560, 220).
        /// A 1910-wide form gets (1920-1910)/2 = 5, which is raised to the 8 px margin.
        /// </summary>
        private static void CenterDialogInWorkingArea(Form form, IWin32Window owner) {
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal
                || form is MainForm || form is W400DashboardForm) return;
            try {
                var screen = DialogScreen(form, owner);
                if (screen == null) return;
                var work = screen.WorkingArea;
                var left = work.Left + Math.Max(8, (work.Width - form.Width) / 2);
                var top = work.Top + Math.Max(8, (work.Height - form.Height) / 2);
                // When the form is wider or taller than the area minus margins, the upper bound
                // falls back to the left or top margin. The top-left corner stays visible and the
                // overflow goes off to the right or bottom.
                var maxLeft = Math.Max(work.Left + 8, work.Right - 8 - form.Width);
                var maxTop = Math.Max(work.Top + 8, work.Bottom - 8 - form.Height);
                left = Math.Max(work.Left + 8, Math.Min(left, maxLeft));
                top = Math.Max(work.Top + 8, Math.Min(top, maxTop));
                // Switching to Manual keeps Windows from repositioning the form by its own start
                // rule after this.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(left, top);
            } catch { }
        }

        /// <summary>
        /// Only moves the form, using the same 8 px margins and the same top-left preference as
        /// centring. Location is written only when it changes.
        /// </summary>
        private static void ClampDialogLocationToWorkingArea(
            Form form, IWin32Window owner, bool allowBorderless) {
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal
                || form is MainForm || form is W400DashboardForm
                || (!allowBorderless && form.FormBorderStyle == FormBorderStyle.None)) return;
            try {
                var screen = DialogScreen(form, owner);
                if (screen == null) return;
                var work = screen.WorkingArea;
                var maxLeft = Math.Max(work.Left + 8, work.Right - 8 - form.Width);
                var maxTop = Math.Max(work.Top + 8, work.Bottom - 8 - form.Height);
                var left = Math.Max(work.Left + 8, Math.Min(form.Left, maxLeft));
                var top = Math.Max(work.Top + 8, Math.Min(form.Top, maxTop));
                var fittedLocation = new Point(left, top);
                if (form.Location != fittedLocation) form.Location = fittedLocation;
            } catch { }
        }

        /// <summary>
        /// Uses the monitor of the visible form first, then the owner's, then the hidden form's
        /// handle, and finally the primary screen. The owner is preferred before first show because
        /// a hidden form's position may not be final.
        /// </summary>
        private static Screen DialogScreen(Form form, IWin32Window owner) {
            Screen screen = null;
            if (form != null && form.Visible && form.IsHandleCreated) screen = Screen.FromHandle(form.Handle);
            if (owner != null && owner.Handle != IntPtr.Zero)
                screen = screen ?? Screen.FromHandle(owner.Handle);
            if (screen == null && form != null && form.IsHandleCreated)
                screen = Screen.FromHandle(form.Handle);
            return screen ?? Screen.PrimaryScreen;
        }

        /// <summary>
        /// Walks the whole tree depth first. It turns Close buttons (German spellings,
        /// case-insensitive, or English) into back buttons and gives every back button one bold 9.5
        /// pt Segoe UI font and a fixed minimum size.
        /// </summary>
        private static int NormalizeBackButtonsAndGetSignature(Control root) {
            if (root == null || root.IsDisposed) return 0;
            unchecked {
                var signature = 17;
                // The hash, child count and child signatures are combined in the same order as in
                // GetControlTreeSignature, so both give the same value for the same tree. Adding,
                // removing or replacing any control changes it.
                signature = signature * 31 + root.GetHashCode();
                signature = signature * 31 + root.Controls.Count;
                var button = root as Button;
                if (button != null) {
                    var text = (button.Text ?? "").Trim();
                    var namedBackButton = string.Equals(button.Name, "WMainHeaderBack", StringComparison.Ordinal)
                        || string.Equals(button.Name, "WCustomDisciplinesBack", StringComparison.Ordinal);
                    if (string.Equals(text, "Schließen", StringComparison.CurrentCultureIgnoreCase) ||
                        string.Equals(text, "Schliessen", StringComparison.CurrentCultureIgnoreCase) ||
                        string.Equals(text, "Close", StringComparison.OrdinalIgnoreCase))
                        button.Text = "← Zurück";
                    // Buttons count as back buttons by one of the two names or by text that starts
                    // with the arrow label, including labels with trailing text.
                    if (namedBackButton || string.Equals(button.Text, "← Zurück", StringComparison.CurrentCultureIgnoreCase) ||
                        button.Text.StartsWith("← Zurück ", StringComparison.CurrentCultureIgnoreCase)) {
                        var currentSize = button.Font;
                        // The font is replaced only when it differs, which avoids a new Font
                        // object and a relayout on every pass.
                        if (currentSize == null || !string.Equals(currentSize.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase)
                            || Math.Abs(currentSize.SizeInPoints - 9.5f) > 0.01f
                            || currentSize.Style != FontStyle.Bold
                            || currentSize.Unit != GraphicsUnit.Point)
                            button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                        // A button that fills a TableLayoutPanel cell takes its size from the
                        // table, so it gets no minimum size.
                        var layoutOwnsSize = button.Dock == DockStyle.Fill
                            && button.Parent is TableLayoutPanel;
                        var dpi = Math.Max(96, W2309Dpi.Of(button));
                        // The reference size of 180x44 at 96 DPI scales up with DPI and is never
                        // scaled below 96. Example: at 144 DPI it becomes 270x66. The two named
                        // buttons and table-filled buttons get Size.Empty, which clears any
                        // minimum.
                        var referenceMinimumSize = namedBackButton || layoutOwnsSize
                            ? Size.Empty
                            : new Size(
                                (int)Math.Ceiling(180f * dpi / 96f),
                                (int)Math.Ceiling(44f * dpi / 96f));
                        if (button.MinimumSize != referenceMinimumSize) button.MinimumSize = referenceMinimumSize;
                        if (!namedBackButton && !layoutOwnsSize && button.Height < referenceMinimumSize.Height)
                            button.Height = referenceMinimumSize.Height;
                        // AutoSize is turned off so that text or font changes do not resize the
                        // button away from these bounds.
                        if (button.AutoSize) button.AutoSize = false;
                    }
                }
                foreach (Control child in root.Controls) signature = signature * 31 + NormalizeBackButtonsAndGetSignature(child);
                return signature;
            }
        }

        /// <summary>
        /// Public entry that computes the signature itself. The handle is created first, so a form
        /// that has never been shown is themed with its handle-dependent state already in place.
        /// </summary>
        public static void PrepareForDisplay(Form form) {
            if (form != null && !form.IsDisposed) {
                if (!form.IsHandleCreated) form.CreateControl();
                PrepareForDisplay(form, GetControlTreeSignature(form));
            }
        }

        /// <summary>
        /// Skips the work when the form already has this theme and tree. Drawing is suspended
        /// without a redraw, because the form is not on screen yet.
        /// </summary>
        private static void PrepareForDisplay(Form form, int currentSignature) {
            if (IsPrepared(form, currentSignature)) return;
            ApplyNow(form, form, currentSignature, suspendDrawing: true, redraw: false);
        }

        /// <summary>
        /// Accepts any control, not just a form. The signature of the containing form is still
        /// computed, but it is stored only when the control is that form. Off-screen controls are
        /// themed without suspending drawing.
        /// </summary>
        public static void ApplyNow(Control control) {
            if (control == null || control.IsDisposed) return;
            var form = control as Form ?? control.FindForm();
            var currentSignature = form == null || form.IsDisposed ? 0 : GetControlTreeSignature(form);
            var visibleRepaint = control.Visible && control.IsHandleCreated;
            ApplyNow(control, form, currentSignature, visibleRepaint, visibleRepaint);
        }

        /// <summary>
        /// Applies in a fixed order: double buffering, colours, localization, responsive-layout and
        /// numbering hooks, ControlAdded subscriptions, then frames in the accent lightened by 16.
        /// Layout stays suspended throughout, and the finally block always resumes layout and
        /// drawing, even if a step throws.
        /// </summary>
        private static void ApplyNow(Control control, Form form, int currentSignature, bool suspendDrawing, bool redraw) {
            if (suspendDrawing) SuspendDrawing(control);
            control.SuspendLayout();
            try {
                EnableDoubleBuffering(control);
                ApplyControl(control, Current);
                W500Localization.Apply(control);
                W5209ResponsiveLayout.Attach(control);
                W5210ControlNumbering.Attach(control);
                AttachImmediateTheming(control);
                W1814UniformFrames.Apply(control, Lighten(Current.Accent, 16));
                // Only a full pass over the form itself marks it prepared; partial passes on child
                // controls do not.
                if (form != null && ReferenceEquals(control, form)) RememberPrepared(form, currentSignature);
            } finally {
                // Resumes without an immediate layout and then forces one PerformLayout, so the
                // whole recoloured tree is laid out once.
                control.ResumeLayout(false);
                control.PerformLayout();
                if (suspendDrawing) ResumeDrawing(control, redraw);
            }
        }

        /// <summary>
        /// Called by the watcher with force false and by SetTheme with force true.
        /// </summary>
        private static void ApplyToAllOpenForms(bool force) {
            if (applyingTheme) return;
            applyingTheme = true;
            try {
                // Copies the open forms first, because theming can open or close forms and change
                // Application.OpenForms while it is being enumerated.
                var forms = new System.Collections.Generic.List<Form>();
                foreach (Form open in Application.OpenForms) if (open != null && !open.IsDisposed) forms.Add(open);
                foreach (var form in forms) {
                    // Forms owned by another thread and hidden dashboard route hosts are left
                    // unchanged.
                    if (form.InvokeRequired || IsHiddenDashboardRouteHost(form)) continue;
                    var currentSignature = GetControlTreeSignature(form);
                    if (!force && IsPrepared(form, currentSignature)) continue;
                    var visibleRepaint = form.Visible && form.IsHandleCreated;
                    ApplyNow(form, form, currentSignature, visibleRepaint, visibleRepaint);
                }
            } catch {
            } finally {
                applyingTheme = false;
            }
        }

        /// <summary>
        /// The marker is added before the reflection call, so a control whose property cannot be
        /// set is not tried again. Recursion into children still runs every time, so controls added
        /// later also get double buffering.
        /// </summary>
        private static void EnableDoubleBuffering(Control control) {
            if (control == null || control.IsDisposed) return;
            CacheMarker marker;
            if (!DoubleBufferedControls.TryGetValue(control, out marker)) {
                DoubleBufferedControls.Add(control, new CacheMarker());
                try { if (DoubleBufferedProperty != null) DoubleBufferedProperty.SetValue(control, true, null); } catch { }
            }
            foreach (Control child in control.Controls) EnableDoubleBuffering(child);
        }

        /// <summary>
        /// Controls on a W400DashboardForm are excluded, whether the dashboard itself or any
        /// control inside it.
        /// </summary>
        private static void AttachImmediateTheming(Control control) {
            if (control != null && !control.IsDisposed && !IsDashboardOwnedControl(control)) AttachImmediateThemingTree(control);
        }

        /// <summary>
        /// Stops at a control that is already observed; its later children are handled by
        /// NewControlAdded.
        /// </summary>
        private static void AttachImmediateThemingTree(Control control) {
            if (control == null || control.IsDisposed) return;
            CacheMarker marker;
            if (ObservedControls.TryGetValue(control, out marker)) return;
            ObservedControls.Add(control, new CacheMarker());
            control.ControlAdded += NewControlAdded;
            foreach (Control child in control.Controls) AttachImmediateThemingTree(child);
        }

        /// <summary>
        /// Runs the same steps as ApplyNow, without suspending layout or drawing and without
        /// updating the prepared state. A control added at run time is coloured at once instead of
        /// waiting for the next watcher tick. Exceptions are swallowed so the add itself still
        /// completes.
        /// </summary>
        private static void NewControlAdded(object sender, ControlEventArgs e) {
            try {
                if (e != null && e.Control != null && !e.Control.IsDisposed && !IsDashboardOwnedControl(e.Control)) {
                    EnableDoubleBuffering(e.Control);
                    ApplyControl(e.Control, Current);
                    W500Localization.Apply(e.Control);
                    W5209ResponsiveLayout.Attach(e.Control);
                    W5210ControlNumbering.Attach(e.Control);
                    AttachImmediateTheming(e.Control);
                    W1814UniformFrames.Apply(e.Control, Lighten(Current.Accent, 16));
                }
            } catch { }
        }

        /// <summary>
        /// Combines the hash codes and child counts of the whole tree with the usual 17/31 scheme;
        /// unchecked lets the multiplication wrap instead of throwing. A disposed or null control
        /// adds 0.
        /// </summary>
        private static int GetControlTreeSignature(Control control) {
            if (control == null || control.IsDisposed) return 0;
            unchecked {
                var signature = 17;
                signature = signature * 31 + control.GetHashCode();
                signature = signature * 31 + control.Controls.Count;
                foreach (Control child in control.Controls) signature = signature * 31 + GetControlTreeSignature(child);
                return signature;
            }
        }

        /// <summary>
        /// A form counts as prepared only when both its stored theme index and its signature match
        /// the current ones.
        /// </summary>
        private static bool IsPrepared(Form form, int signature) {
            if (form == null || form.IsDisposed) return false;
            ThemeState state;
            return ThemedForms.TryGetValue(form, out state) && state.ThemeIndex == themeIndex && state.ControlTreeSignature == signature;
        }

        private static void RememberPrepared(Form form, int signature) {
            if (form == null || form.IsDisposed) return;
            // GetValue creates the state on first use, so every themed form gets exactly one
            // ThemeState.
            var state = ThemedForms.GetValue(form, _ => new ThemeState());
            state.ThemeIndex = themeIndex;
            state.ControlTreeSignature = signature;
        }

        /// <summary>
        /// Matches a MainForm flagged as a dashboard route host while it is hidden or fully
        /// transparent.
        /// </summary>
        private static bool IsHiddenDashboardRouteHost(Form form) {
            var host = form as MainForm;
            return host != null && host.IsDashboardRouteHostForThemeWatcher
                && (!form.Visible || form.Opacity <= 0d);
        }

        /// <summary>
        /// Context menus are not controls in a form's tree, so they are coloured separately. Only
        /// top-level items are coloured; items in submenus are not visited.
        /// </summary>
        public static void ApplyMenu(ContextMenuStrip menu) {
            if (menu == null) return;
            var t = Current;
            menu.BackColor = t.Surface; menu.ForeColor = t.Text; menu.RenderMode = ToolStripRenderMode.System;
            W500Localization.ApplyMenu(menu);
            foreach (ToolStripItem item in menu.Items) { item.BackColor = t.Surface; item.ForeColor = t.Text; }
        }

        /// <summary>
        /// The AccessibleDescription, trimmed, serves as an optional role tag that overrides the
        /// type-based colours in ApplyControlTree.
        /// </summary>
        private static string ThemeRole(Control control) {
            return control == null ? "" : (control.AccessibleDescription ?? "").Trim();
        }

        private static bool IsDashboardOwnedControl(Control control) {
            if (control == null || control.IsDisposed) return false;
            return control is W400DashboardForm || control.FindForm() is W400DashboardForm;
        }

        /// <summary>
        /// The dashboard check runs once at the root; ApplyControlTree does not repeat it for
        /// children.
        /// </summary>
        private static void ApplyControl(Control control, ThemeDefinition t) {
            if (control != null && !control.IsDisposed && !IsDashboardOwnedControl(control))
                ApplyControlTree(control, t);
        }

        /// <summary>
        /// Colours are set in three layers: by control type, then by the role tag, then muted for
        /// disabled controls. Later layers overwrite earlier ones. The branch order matters for
        /// subclasses: TabPage is a Panel, so it is matched before the Panel branch.
        /// </summary>
        private static void ApplyControlTree(Control control, ThemeDefinition t) {
            if (control == null || control.IsDisposed) return;
            var role = ThemeRole(control);
            var form = control as Form;
            if (form != null) { form.BackColor = t.Background; form.ForeColor = t.Text; }
            else if (control is DataGridView) {
                // Header visual styles are turned off, because otherwise Windows draws the column
                // headers itself and ignores their BackColor.
                var grid=(DataGridView)control; grid.BackgroundColor=t.Background; grid.GridColor=t.Accent; grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersDefaultCellStyle.BackColor=t.SurfaceAlt; grid.ColumnHeadersDefaultCellStyle.ForeColor=t.Text; grid.DefaultCellStyle.BackColor=t.Surface; grid.DefaultCellStyle.ForeColor=t.Text; grid.DefaultCellStyle.SelectionBackColor=t.Accent; grid.DefaultCellStyle.SelectionForeColor=ContrastText(t.Accent); grid.AlternatingRowsDefaultCellStyle.BackColor=Lighten(t.Surface,8); grid.AlternatingRowsDefaultCellStyle.ForeColor=t.Text;
            } else if (control is Button) {
                // Example for the first theme: the hover colour mixes (20,74,43) with the accent
                // (121,204,57) at 0.12, which gives (32,90,45).
                var b=(Button)control; b.UseVisualStyleBackColor=false; b.FlatStyle=FlatStyle.Flat; b.BackColor=t.SurfaceAlt; b.ForeColor=t.Text; b.FlatAppearance.BorderColor=t.Accent; b.FlatAppearance.MouseOverBackColor=Blend(t.SurfaceAlt,t.Accent,0.12f); b.FlatAppearance.MouseDownBackColor=Blend(t.SurfaceAlt,t.Accent,0.28f);
                // Disabled buttons use their own colours here, so the later disabled-control rule
                // skips them.
                if (!b.Enabled) { b.BackColor=t.Surface; b.ForeColor=t.Muted; b.FlatAppearance.MouseOverBackColor=t.Surface; b.FlatAppearance.MouseDownBackColor=t.Surface; }
            } else if (control is TextBoxBase) {
                var box=(TextBoxBase)control; box.BackColor=box.ReadOnly?t.Surface:t.SurfaceAlt; box.ForeColor=box.Enabled?t.Text:t.Muted; box.BorderStyle=BorderStyle.FixedSingle;
            } else if (control is ComboBox) { var combo=(ComboBox)control; combo.BackColor=t.SurfaceAlt; combo.ForeColor=t.Text; }
            else if (control is NumericUpDown || control is DateTimePicker) { control.BackColor=t.SurfaceAlt; control.ForeColor=t.Text; }
            else if (control is ListBox || control is CheckedListBox) { control.BackColor=t.Surface; control.ForeColor=t.Text; }
            else if (control is TabPage) { control.BackColor=t.Background; control.ForeColor=t.Text; }
            else if (control is GroupBox) { control.BackColor=t.Surface; control.ForeColor=t.Accent; }
            else if (control is Label) { var label=(Label)control; label.BackColor=Color.Transparent; label.ForeColor=IsSecondaryText(label.Text)?t.Muted:t.Text; }
            else if (control is CheckBox || control is RadioButton) { control.BackColor=Color.Transparent; control.ForeColor=t.Text; }
            else if (control is PictureBox) { var picture=(PictureBox)control; if (picture.BackColor != Color.White) picture.BackColor=Color.Transparent; }
            else if (control is Panel || control is TableLayoutPanel || control is FlowLayoutPanel || control is SplitContainer || control is TabControl) { control.BackColor=t.Background; control.ForeColor=t.Text; }
            else { control.BackColor=t.Background; control.ForeColor=t.Text; }
            // Only these exact tags change the colours; any other AccessibleDescription is
            // ignored.
            switch (role) {
                case "W_THEME_SURFACE": control.BackColor=t.Surface; control.ForeColor=t.Text; break;
                case "W_THEME_SURFACE_ALT": control.BackColor=t.SurfaceAlt; control.ForeColor=t.Text; break;
                case "W_THEME_BACKGROUND": control.BackColor=t.Background; control.ForeColor=t.Text; break;
            }
            // Buttons and text boxes already handled their disabled state above. Other disabled
            // controls get muted text, and input-style controls also get the darker Surface
            // background.
            if (!control.Enabled && !(control is Button) && !(control is TextBoxBase)) {
                control.ForeColor=t.Muted; if (control is ComboBox || control is NumericUpDown || control is DateTimePicker) control.BackColor=t.Surface;
            }
            foreach (Control child in control.Controls) ApplyControlTree(child, t);
        }

        /// <summary>
        /// True for label text that starts with one of four fixed German prefixes, ignoring case
        /// and surrounding whitespace. Empty or null text is never secondary.
        /// </summary>
        private static bool IsSecondaryText(string text) {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var value = text.Trim();
            return value.StartsWith("Hinweis", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Beispiel", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("Diese ", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Der ", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Linear mix per channel, with the amount clamped to 0..1 and the alpha taken from from. 0
        /// returns from and 1 returns to.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount) {
            amount = Math.Max(0, Math.Min(1, amount));
            var r = (int)Math.Round(from.R + (to.R - from.R) * amount); var g = (int)Math.Round(from.G + (to.G - from.G) * amount); var b = (int)Math.Round(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(from.A, r, g, b);
        }
        /// <summary>
        /// Adds the same amount to each channel and caps it at 255. Example: (240,240,240) + 16
        /// gives (255,255,255), while (121,204,57) + 16 gives (137,220,73).
        /// </summary>
        private static Color Lighten(Color color, int amount) { return Color.FromArgb(color.A, Math.Min(255, color.R + amount), Math.Min(255, color.G + amount), Math.Min(255, color.B + amount)); }
        /// <summary>
        /// Weighted brightness on a 0..255 scale. The first theme's accent (121,204,57) gives about
        /// 162.4, so text is dark; (55,82,92) gives about 75.1, so text is white.
        /// </summary>
        private static Color ContrastText(Color color) { var luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000.0; return luminance >= 145 ? Color.FromArgb(15,23,42) : Color.White; }
    }
}
