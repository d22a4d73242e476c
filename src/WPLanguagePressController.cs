/*
 * Adds press-and-hold behaviour to a WinForms button. A normal click runs shortAction, while
 * holding the left mouse button, Space or Return for more than two seconds runs longAction once. A
 * Stopwatch times the press and a 25 ms timer polls it, so the long action can fire while the
 * button is still held; mouse release and Click also check the time. Leaving the button, losing
 * capture or focus, deactivating the form or pressing Escape cancels the press. Disposing the
 * button disposes the controller, which unhooks every handler.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal sealed class WPLanguagePressController : IDisposable
    {
        /// <summary>
        /// The threshold is exclusive: exactly 2000 ms is still a short press, and 2001 ms is long.
        /// </summary>
        internal const int HoldMilliseconds = 2000;

        private readonly Button button;
        private readonly Action shortAction;
        private readonly Action longAction;
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread alongside the mouse and key
        /// handlers and the flags need no locking.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 25 };
        private Form owner;
        private bool active;
        /// <summary>
        /// consumed marks that an action already ran for the current press. cancelled stays set
        /// until the next Begin, so a Click after a cancel is ignored.
        /// </summary>
        private bool consumed;
        private bool cancelled;
        private bool disposed;

        internal WPLanguagePressController(Button button, Action shortAction, Action longAction)
        {
            this.button = button;
            this.shortAction = shortAction;
            this.longAction = longAction;
            button.MouseDown += MouseDown;
            button.MouseUp += MouseUp;
            button.MouseLeave += MouseLeave;
            button.MouseCaptureChanged += CaptureChanged;
            button.LostFocus += LostFocus;
            button.KeyDown += KeyDown;
            button.KeyUp += KeyUp;
            button.Click += Click;
            button.Disposed += ButtonDisposed;
            button.ParentChanged += ParentChanged;
            timer.Tick += Tick;
            AttachOwner();
        }

        internal static bool IsLongPress(long elapsedMilliseconds)
        {
            return elapsedMilliseconds > HoldMilliseconds;
        }

        /// <summary>
        /// Deactivate is subscribed on whichever form currently holds the button, and the
        /// subscription moves when the button is reparented.
        /// </summary>
        private void AttachOwner()
        {
            Form current = button.FindForm();
            if (current == owner)
                return;
            if (owner != null)
                owner.Deactivate -= Deactivate;
            owner = current;
            if (owner != null)
                owner.Deactivate += Deactivate;
        }

        private void ParentChanged(object sender, EventArgs e)
        {
            AttachOwner();
        }

        /// <summary>
        /// Ignored while disabled, disposed or already timing, so a repeated KeyDown from a held
        /// key does not restart the clock.
        /// </summary>
        private void Begin()
        {
            if (disposed || active || button.Enabled == false)
                return;
            AttachOwner();
            active = true;
            consumed = false;
            cancelled = false;
            clock.Restart();
            timer.Start();
        }

        private void MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                Begin();
        }

        /// <summary>
        /// A release inside the button past the threshold fires the long action if the timer has
        /// not already done so. A release outside the button leaves it unfired.
        /// </summary>
        private void MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            if (active &&
                consumed == false &&
                cancelled == false &&
                button.ClientRectangle.Contains(e.Location) &&
                IsLongPress(clock.ElapsedMilliseconds))
                ConsumeLong();
            active = false;
            clock.Stop();
            timer.Stop();
        }

        private void MouseLeave(object sender, EventArgs e)
        {
            if (active)
                Cancel();
        }

        /// <summary>
        /// Losing capture while Control.MouseButtons still reports the left button down cancels the
        /// press; a normal release does not.
        /// </summary>
        private void CaptureChanged(object sender, EventArgs e)
        {
            if (active && button.Capture == false &&
                (Control.MouseButtons & MouseButtons.Left) != 0)
                Cancel();
        }

        private void LostFocus(object sender, EventArgs e)
        {
            if (active)
                Cancel();
        }

        private void Deactivate(object sender, EventArgs e)
        {
            if (active)
                Cancel();
        }

        private void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Cancel();
                return;
            }
            if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) &&
                active == false)
                Begin();
        }

        private void KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Cancel();
                return;
            }
            // Releasing Space or Return only stops the timing: the long action comes from Tick,
            // and the short one from the button's Click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                active = false;
                clock.Stop();
                timer.Stop();
            }
        }

        private void Tick(object sender, EventArgs e)
        {
            if (active && consumed == false && cancelled == false &&
                IsLongPress(clock.ElapsedMilliseconds))
                ConsumeLong();
        }

        private void ConsumeLong()
        {
            if (disposed || consumed || cancelled)
                return;
            consumed = true;
            timer.Stop();
            longAction();
        }

        /// <summary>
        /// A Click that arrives while the press is still being timed and is past the threshold runs
        /// the long action instead of the short one. After a long action or a cancel, the click is
        /// ignored.
        /// </summary>
        private void Click(object sender, EventArgs e)
        {
            if (disposed || cancelled || consumed)
                return;
            if (active && IsLongPress(clock.ElapsedMilliseconds))
            {
                ConsumeLong();
                return;
            }
            // Consumed is set during shortAction so a tick cannot also fire the long action. Once
            // shortAction returns, the press stops being timed and consumed is cleared, so later
            // clicks still work.
            consumed = true;
            timer.Stop();
            shortAction();
            active = false;
            consumed = false;
        }

        /// <summary>
        /// Callable from elsewhere in the assembly to abort a press. It leaves consumed unchanged.
        /// </summary>
        internal void Cancel()
        {
            active = false;
            cancelled = true;
            clock.Stop();
            timer.Stop();
        }

        private void ButtonDisposed(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Idempotent. It cancels any press, disposes the timer and removes every handler added in
        /// the constructor, including the form's Deactivate.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Cancel();
            timer.Dispose();
            button.MouseDown -= MouseDown;
            button.MouseUp -= MouseUp;
            button.MouseLeave -= MouseLeave;
            button.MouseCaptureChanged -= CaptureChanged;
            button.LostFocus -= LostFocus;
            button.KeyDown -= KeyDown;
            button.KeyUp -= KeyUp;
            button.Click -= Click;
            button.Disposed -= ButtonDisposed;
            button.ParentChanged -= ParentChanged;
            if (owner != null)
                owner.Deactivate -= Deactivate;
            owner = null;
        }
    }
}
