using System;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds one docked content control at a fixed inset (millimetres at the current DPI, or fixed
    /// pixels), optionally framed by a 1 px line. The compact layout pass leaves its margin and
    /// padding alone.
    /// </summary>
    internal sealed class W2309FixedInsetPanel : Panel
    {
        private readonly bool framed;
        private double left, top, right, bottom;
        private Padding pixels;
        private readonly bool useMillimetres;

        internal W2309FixedInsetPanel(double left, double top, double right, double bottom, bool framed)
        {
            this.left = left; this.top = top; this.right = right; this.bottom = bottom;
            this.framed = framed;
            useMillimetres = true;
            Init();
        }

        internal W2309FixedInsetPanel(Padding inset, bool framed)
        {
            pixels = inset;
            this.framed = framed;
            Init();
        }

        private void Init()
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            ApplyInset();
        }

        internal void AddContent(Control content)
        {
            content.Dock = DockStyle.Fill;
            content.Margin = new Padding(0);
            Controls.Add(content);
        }

        /// <summary>Sets the outer margin and the top inset in millimetres.</summary>
        internal void FixMargin(Padding margin, double topMillimetres)
        {
            Margin = margin;
            if (useMillimetres) top = topMillimetres;
            else pixels.Top = MainForm.W2309LogicalMillimetres(this, topMillimetres);
            ApplyInset();
        }

        private void ApplyInset()
        {
            Padding p = useMillimetres
                ? new Padding(MainForm.W2309LogicalMillimetres(this, left), MainForm.W2309LogicalMillimetres(this, top), MainForm.W2309LogicalMillimetres(this, right), MainForm.W2309LogicalMillimetres(this, bottom))
                : pixels;
            // The frame line is drawn inside the inset, so each side needs at least 1 px.
            if (framed) p = new Padding(Math.Max(1, p.Left), Math.Max(1, p.Top), Math.Max(1, p.Right), Math.Max(1, p.Bottom));
            if (Padding != p) Padding = p;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyInset();
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            ApplyInset();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!framed) return;
            Rectangle content = new Rectangle(Padding.Left - 1, Padding.Top - 1, ClientSize.Width - Padding.Horizontal + 1, ClientSize.Height - Padding.Vertical + 1);
            if (content.Width <= 0 || content.Height <= 0) return;
            using (Pen pen = new Pen(W400ThemeManager.Current.Accent))
                e.Graphics.DrawRectangle(pen, content);
        }
    }
}
