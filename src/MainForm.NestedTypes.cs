/*
 * Nested helper types for the form. A flow panel lets the normal flow place its children, then
 * moves registered controls down by a millimetre-based amount and widens their bottom margins so
 * the flow leaves room for the shift. Plain data and choice wrappers supply list display text. Two
 * help panels stack their children vertically, measuring label text and action rows through form
 * helpers.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Windows.Forms;
namespace SchiesssportManagerW { public partial class MainForm : System.Windows.Forms.Form { private sealed partial class W10StationaryFlowLayoutPanel : System.Windows.Forms.FlowLayoutPanel {
        private readonly HashSet<Control> stationaryControls = new HashSet<Control>();
        /// <summary>
        /// Holds each control's bottom margin from when it was first registered. Every layout adds
        /// the compensation to this stored value, so the margin does not keep growing.
        /// </summary>
        private readonly Dictionary<Control, int> stationaryBaseBottomMargins = new Dictionary<Control, int>();
        /// <summary>
        /// A negative compensation is clamped to zero, so controls are never moved upward.
        /// </summary>
        internal W10StationaryFlowLayoutPanel(double compensationMillimetres) { this.compensationMillimetres = Math.Max(0d, compensationMillimetres); }
        internal void KeepAtOriginalVerticalPosition(params Control[] controls) {
            if (controls == null) return;
            foreach (Control control in controls) {
                if (control == null) continue;
                // Add returns false for a control that is already registered. The stored base
                // margin is therefore kept, and an already compensated margin never replaces it.
                if (stationaryControls.Add(control)) stationaryBaseBottomMargins[control] = control.Margin.Bottom;
            }
        }
        protected override void OnLayout(LayoutEventArgs levent) {
            // Recomputed on every layout, so the pixel amount follows the panel's current scaling.
            int compensationPixels = MainForm.W2309LogicalMillimetres(this, compensationMillimetres);
            foreach (Control control in stationaryControls) {
                if (control != null && !control.IsDisposed && control.Parent == this) {
                    int baseBottomMargin;
                    if (!stationaryBaseBottomMargins.TryGetValue(control, out baseBottomMargin)) baseBottomMargin = control.Margin.Bottom;
                    Padding margin = control.Margin;
                    // Example: a base bottom margin of 3 with 4 compensation pixels gives 7. The
                    // flow then reserves 4 extra pixels below the control, which the later
                    // downward move uses.
                    int renewedBottomMargin = baseBottomMargin + compensationPixels;
                    if (margin.Bottom != renewedBottomMargin) control.Margin = new Padding(margin.Left, margin.Top, margin.Right, renewedBottomMargin);
                }
            }
            base.OnLayout(levent);
            // SetBounds below can raise layout on this panel again. The flag stops that nested
            // call from shifting the controls a second time.
            if (applyingStationaryBounds || stationaryControls.Count == 0) return;
            applyingStationaryBounds = true;
            SuspendLayout();
            try {
                foreach (Control control in stationaryControls) {
                    if (control != null && !control.IsDisposed && control.Parent == this) {
                        Rectangle bounds = control.Bounds;
                        // Only Y is specified, so the control moves down by the compensation and
                        // keeps the position and size the flow gave it.
                        control.SetBounds(bounds.X, bounds.Y + compensationPixels, bounds.Width, bounds.Height, BoundsSpecified.Y);
                    }
                }
            } finally { ResumeLayout(false); applyingStationaryBounds = false; }
        }
    }
        private sealed class W1800PerformanceRow { public string Key; public string MemberId, Shooter, Discipline; public int SessionCount; public decimal CurrentAverage, PreviousAverage, Delta, DeltaPercent, Best; public string Trend; }
        /// <summary>
        /// The display text is date, competition, host club and revision. A null package shows as
        /// an empty entry.
        /// </summary>
        private sealed class W1800PackageChoice { public W1800StarterPackage Package; public W1800PackageChoice(W1800StarterPackage package){Package=package;} public override string ToString(){return Package==null?"":Package.CompetitionDate.ToString("dd.MM.yyyy")+" - "+Package.CompetitionName+" - "+Package.HostClubName+" - R"+Package.Revision;}}
        private sealed class W2007CampaignChoice { public InvitationCampaignRecord Campaign; public W2007CampaignChoice(InvitationCampaignRecord campaign){Campaign=campaign;} public override string ToString(){return Campaign==null?"":Campaign.ToString();}}
        /// <summary>
        /// The preferred height is the vertical padding plus 2, then each child's vertical margin
        /// and measured height. Text width also loses 2 pixels. Action rows are arranged with false
        /// when measuring and true in OnLayout. OnLayout places each child below the previous one,
        /// and the flag blocks re-entry from SetBounds.
        /// </summary>
        private sealed class W2101HelpCard : System.Windows.Forms.Panel { private bool arranging; public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize){int w=Math.Max(1,proposedSize.Width),textWidth=Math.Max(1,w-Padding.Horizontal-2),height=Padding.Vertical+2;foreach(Control c in Controls){FlowLayoutPanel actions=c as FlowLayoutPanel;height+=c.Margin.Vertical+(actions==null?MainForm.MeasureHelpText(c,textWidth-c.Margin.Horizontal).Height:MainForm.ArrangeHelpActions(actions,textWidth-c.Margin.Horizontal,false));}return new System.Drawing.Size(w,height);}protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e){base.OnLayout(e);if(arranging)return;arranging=true;try{int y=Padding.Top;foreach(Control c in Controls){int w=Math.Max(1,ClientSize.Width-Padding.Horizontal-c.Margin.Horizontal);FlowLayoutPanel actions=c as FlowLayoutPanel;int h=actions==null?MainForm.MeasureHelpText(c,w).Height:MainForm.ArrangeHelpActions(actions,w,true);y+=c.Margin.Top;c.SetBounds(Padding.Left+c.Margin.Left,y,w,h);y+=h+c.Margin.Bottom;}}finally{arranging=false;}}}
        /// <summary>
        /// Scrollbar width is always reserved, so the widths do not change when the scrollbar
        /// appears. Positions are offset by AutoScrollPosition, which holds the scroll offset.
        /// AutoScrollMinSize is set to the total stacked height, and it is only assigned when that
        /// value changes.
        /// </summary>
        private sealed class W2101HelpStack : System.Windows.Forms.Panel { private bool arranging; internal W2101HelpStack(){AutoScroll=true;} protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e){base.OnLayout(e);if(arranging)return;arranging=true;try{int cw=Math.Max(1,ClientSize.Width-Padding.Horizontal-System.Windows.Forms.SystemInformation.VerticalScrollBarWidth),y=Padding.Top;var scroll=AutoScrollPosition;foreach(Control c in Controls){int w=Math.Max(1,cw-c.Margin.Horizontal),h=c is FlowLayoutPanel actions?MainForm.ArrangeHelpActions(actions,w,true):(c is Label?MainForm.MeasureHelpText(c,w).Height:c.GetPreferredSize(new System.Drawing.Size(w,0)).Height);y+=c.Margin.Top;c.SetBounds(Padding.Left+c.Margin.Left+scroll.X,y+scroll.Y,w,h);y+=h+c.Margin.Bottom;}var min=new System.Drawing.Size(0,y+Padding.Bottom);if(AutoScrollMinSize!=min)AutoScrollMinSize=min;}finally{arranging=false;}}}
    }
}
