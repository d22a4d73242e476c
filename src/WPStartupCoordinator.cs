/*
 * Shows a full-screen intro on its own STA thread for a fixed five seconds while the dashboard is
 * built on the calling thread, then gives the calling thread's message loop to the dashboard. Run
 * and the intro form coordinate through three manual-reset events: the intro signals that it is on
 * screen, Run signals that dashboard work has ended, and the intro thread signals that it has
 * exited. Inside the form, a background thread renders animation frames into a shared bitmap under
 * a lock, a UI timer repaints and watches the deadline, and audio starts and stops on the thread
 * pool behind its own lock.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace SchiesssportManagerW
{
    /// <summary>
    /// Serializable data holders with public get/set properties and no behaviour of their own.
    /// </summary>
    [Serializable]
    public sealed class WPPhaseChange { public int From{get;set;} public int To{get;set;} public DateTime At{get;set;} public string Note{get;set;} }
    [Serializable]
    public sealed class WPProtest { public string Reference{get;set;} public string Matter{get;set;} public string Decision{get;set;} public bool Resolved{get;set;} }
    [Serializable]
    public sealed class WPStartSlot { public string EntryKey{get;set;} public string Lane{get;set;} public string Relay{get;set;} public DateTime? Start{get;set;} public int DurationMinutes{get;set;} public string Staff{get;set;} }
    internal static class WPStartupCoordinator
    {
        /// <summary>
        /// Measured on the intro form's stopwatch; the renderer and audio are constructed with a
        /// literal 5.0 seconds, so changing this alone puts them out of step.
        /// </summary>
        internal const int IntroMilliseconds = 5000;
        /// <summary>
        /// One column: a 90-pixel row for the note, a 62-pixel row for the colour button, and the
        /// remaining height for the crest button, which docks to the top at 52 pixels. Both buttons
        /// look up their hosting form only when clicked.
        /// </summary>
        internal static Control CreateSettingsPanel(string settingsFile)
        {
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12),Tag="NO_LOCALIZE;NO_NUMBER"};
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,90F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,62F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            var note=new Label{Text=WPWorkflowText.T("Fenridor-Software-Vorspann: bei jedem Start 5 Sekunden. Der Arbeitsbereich lädt parallel."),Dock=DockStyle.Fill,Font=new Font("Segoe UI",11F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Tag="NO_LOCALIZE;NO_NUMBER"};
            var pick=new Button{Text=W1131StartupOptions.SplashText(3),Dock=DockStyle.Fill,Font=new Font("Segoe UI",10F,FontStyle.Bold),Tag="NO_LOCALIZE;NO_NUMBER",Margin=new Padding(3)};
            pick.Click+=delegate { W1131StartupOptions.ShowColorSelector(panel.FindForm()); };
            var crest=new Button{Text=WPWorkflowText.T("Familienwappen / Herkunft"),Dock=DockStyle.Top,Height=52,Font=new Font("Segoe UI",10F,FontStyle.Bold),Tag="NO_LOCALIZE;NO_NUMBER",Margin=new Padding(3)};
            crest.Click+=delegate { W2530CrestInfo.Show(panel.FindForm()); };
            panel.Controls.Add(note,0,0);
            panel.Controls.Add(pick,0,1);
            panel.Controls.Add(crest,0,2);
            return panel;
        }
        /// <summary>
        /// Blocks until the dashboard closes, and throws only after the intro thread has ended, so
        /// no window is left behind.
        /// </summary>
        internal static void Run()
        {
            W500Localization.BootstrapStartupLanguage();
            using(var introStarted=new ManualResetEvent(false))
            using(var workReady=new ManualResetEvent(false))
            using(var finished=new ManualResetEvent(false))
            {
                // Written by the intro thread before it sets introStarted or finished, so reading
                // it after either wait sees the value.
                Exception splashError=null;
                // Chosen here from the cursor position and passed to the intro, which falls back
                // to the primary screen on null.
                Screen monitor=Screen.FromPoint(Cursor.Position);
                // Mono's Windows Forms posts every awaited continuation to the thread that made its
                // first WindowsFormsSynchronizationContext: that is to be this thread, not the intro's.
                if(Type.GetType("Mono.Runtime")!=null)SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var splash=new Thread(delegate()
                {
                    // If the form fails before OnShown, the catch still sets introStarted so Run's
                    // first wait cannot block forever.
                    try{using(var intro=new WPRequiredIntroForm(monitor,introStarted,workReady))Application.Run(intro);}
                    catch(Exception ex){splashError=ex;introStarted.Set();}
                    finally{finished.Set();}
                });
                // Background so it cannot keep the process alive; STA because Windows Forms
                // requires it.
                splash.IsBackground=true;
                splash.Name="SOLVEVIK-WP Fenridor introduction";
                splash.SetApartmentState(ApartmentState.STA);
                splash.Start();
                // Dashboard construction begins only once the intro is visible or has failed.
                introStarted.WaitOne();
                // Mono's X11 driver shares one display connection between the threads and stalls
                // when both build windows, so there the dashboard is built after the intro.
                if(Type.GetType("Mono.Runtime")!=null){workReady.Set();finished.WaitOne();}
                W400DashboardForm dashboard=null;Exception workerError=null;
                try
                {
                    // An intro failure skips construction and becomes workerError; the finally
                    // still releases workReady.
                    if(splashError!=null)throw new InvalidOperationException("Fenridor-Software-Vorspann konnte nicht angezeigt werden.",splashError);
                    dashboard=new W400DashboardForm();
                    dashboard.PrepareWPWorkspace();
                }
                catch(Exception ex){workerError=ex;}
                finally{workReady.Set();}
                // Waiting for the intro thread keeps the dashboard from appearing while the intro
                // is still on screen.
                finished.WaitOne();
                splash.Join();
                if(workerError!=null)
                {
                    if(dashboard!=null)dashboard.Dispose();
                    throw workerError;
                }
                // Reached only when the intro failed after construction had begun; an earlier
                // failure already surfaced as workerError.
                if(splashError!=null)
                {
                    if(dashboard!=null)dashboard.Dispose();
                    throw new InvalidOperationException("Fenridor-Software-Vorspann wurde unerwartet beendet.",splashError);
                }
                using(dashboard)Application.Run(dashboard);
            }
        }
        private sealed class WPRequiredIntroForm:Form
        {
            private readonly ManualResetEvent started,workReady;private readonly Stopwatch clock=new Stopwatch();private readonly System.Windows.Forms.Timer timer;
            private readonly W400ThemeManager.ThemeDefinition theme;
            private W1131CombinedSplashRenderer scene;private W2300StartupAudio audio;private Bitmap frame,loadingFrame;private readonly object audioGate=new object();private volatile bool audioMayPlay=true;
            private readonly object frameGate=new object();private readonly Size frameSize;private volatile bool renderingStopped;private bool renderingStarted;private bool introComplete,allowedToClose;private long introCompletedMilliseconds;
            /// <summary>
            /// Stopwatch reading at the first tick past the deadline, so it is at least 5000 and
            /// exceeds it by about one timer interval, more if the UI thread was busy.
            /// </summary>
            internal long IntroCompletedMilliseconds{get{return introCompletedMilliseconds;}}
            internal WPRequiredIntroForm(Screen screen,ManualResetEvent started,ManualResetEvent workReady)
            {
                // Borderless and topmost, covering the whole chosen screen; the taskbar entry and
                // control box are suppressed.
                this.started=started;this.workReady=workReady;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;Bounds=(screen??Screen.PrimaryScreen).Bounds;ShowInTaskbar=false;TopMost=true;AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;ControlBox=false;Text="Fenridor-Software · SOLVEVIK-WP";Name="WPRequiredFenridorIntro";
                theme=W1131StartupOptions.ReadTheme(W1131StartupOptions.DefaultSettingsPath);BackColor=theme.Background;
                scene=new W1131CombinedSplashRenderer("SOLVEVIK-WP",W1131StartupOptions.SplashText(1),W400Edition.VersionText+" · Beta",5.0,theme);
                // Audio is optional: if creating it throws, the field stays null and the intro
                // runs silent.
                try{audio=new W2300StartupAudio(5.0);}catch{}
                // frameSize is captured once, after Bounds are set, so the render thread never
                // reads ClientSize. Frame 0 is rendered here so the first paint has an image.
                frameSize=ClientSize;frame=RenderFrame(0);loadingFrame=RenderLoadingFrame();
                timer=new System.Windows.Forms.Timer{Interval=10};timer.Tick+=Tick;
                SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            }
            protected override void OnShown(EventArgs e)
            {
                // Order matters: Refresh paints frame 0, the clock then starts so the five seconds
                // count from display, started releases Run, and only then do frames begin.
                base.OnShown(e);Refresh();clock.Start();timer.Start();started.Set();StartRendering();
                W2300StartupAudio currentAudio=audio;
                if(currentAudio==null)return;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // Playback starts at the current clock position, so a late pool thread stays
                    // in step with the animation; if StopAudio already ran, the flag prevents
                    // playback.
                    lock(audioGate){try{if(audioMayPlay)currentAudio.PlayFrom(clock.Elapsed.TotalSeconds);}catch{}}
                });
            }
            private void Tick(object sender,EventArgs e)
            {
                // Runs once: it stops frame rendering, drops topmost and stops audio.
                if(!introComplete&&clock.ElapsedMilliseconds>=IntroMilliseconds)
                {
                    introCompletedMilliseconds=clock.ElapsedMilliseconds;introComplete=true;renderingStopped=true;TopMost=false;
                    StopAudio();
                }
                // Closes only when both the deadline has passed and workReady is set. If the
                // dashboard is ready at 2 s, the intro closes at about 5 s; if at 8 s, the loading
                // frame shows from 5 to 8 s.
                if(introComplete&&workReady.WaitOne(0)){allowedToClose=true;timer.Stop();Close();return;}
                Invalidate();
            }
            private Bitmap RenderFrame(double seconds)
            {
                // Width and height are clamped to 1 because a zero-sized Bitmap cannot be created.
                var result=new Bitmap(Math.Max(1,frameSize.Width),Math.Max(1,frameSize.Height));
                // On success the caller owns the bitmap; it is disposed here only when rendering
                // throws.
                try{using(var graphics=Graphics.FromImage(result))scene.RenderAt(graphics,result.Size,seconds);return result;}
                catch{result.Dispose();throw;}
            }
            private Bitmap RenderLoadingFrame()
            {
                var result=new Bitmap(Math.Max(1,frameSize.Width),Math.Max(1,frameSize.Height));
                using(var graphics=Graphics.FromImage(result))using(var title=new Font("Segoe UI",22F,FontStyle.Bold))using(var sub=new Font("Segoe UI",12F))using(var fore=new SolidBrush(theme.Text))using(var center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
                {
                    // The loading text is drawn once, in the splash language read at construction.
                    int language=W1131StartupOptions.SplashLanguage;
                    graphics.Clear(theme.Background);
                    graphics.DrawString(WPWorkflowText.ForLanguageIndex("Arbeitsbereich wird vorbereitet…",language),title,fore,new RectangleF(30,frameSize.Height/2F-70,Math.Max(1,frameSize.Width-60),60),center);
                    graphics.DrawString(WPWorkflowText.ForLanguageIndex("Der Vorspann ist beendet. Programmdaten und Funktionen werden noch geladen.",language),sub,fore,new RectangleF(50,frameSize.Height/2F,Math.Max(1,frameSize.Width-100),100),center);
                }
                return result;
            }
            private void StartRendering()
            {
                var renderer=new Thread(RenderFrames);
                // renderingStarted marks that the render thread now owns disposing scene; it is
                // cleared if Start throws, so Dispose frees scene instead.
                renderer.IsBackground=true;renderer.Name="SOLVEVIK-WP introduction frames";renderingStarted=true;
                try{renderer.Start();}catch{renderingStarted=false;throw;}
            }
            private void StopAudio()
            {
                // Nulling audio means a second call, from Tick and then Dispose, queues no second
                // disposal. Disposal waits on audioGate on the pool, not on the UI thread, for any
                // playback start in progress.
                audioMayPlay=false;W2300StartupAudio currentAudio=audio;audio=null;
                if(currentAudio==null)return;
                ThreadPool.QueueUserWorkItem(delegate{lock(audioGate){try{currentAudio.Dispose();}catch{}}});
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The current frame is drawn under the lock so the render thread cannot dispose it
                // mid-draw; the loading frame needs no lock because only the UI thread touches it.
                if(!introComplete)lock(frameGate){if(frame!=null)e.Graphics.DrawImageUnscaled(frame,Point.Empty);}
                else if(loadingFrame!=null)e.Graphics.DrawImageUnscaled(loadingFrame,Point.Empty);
            }
            /// <summary>
            /// User closes such as Alt+F4 are cancelled until Tick allows closing; other close
            /// reasons pass through.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e){if(!allowedToClose&&e.CloseReason==CloseReason.UserClosing)e.Cancel=true;base.OnFormClosing(e);}
            protected override void Dispose(bool disposing)
            {
                if(disposing)
                {
                    // renderingStopped is set first; the render thread checks it inside frameGate
                    // and disposes any frame it just finished instead of storing it.
                    renderingStopped=true;clock.Stop();if(timer!=null)timer.Dispose();
                    StopAudio();
                    lock(frameGate){if(frame!=null){frame.Dispose();frame=null;}}
                    if(loadingFrame!=null){loadingFrame.Dispose();loadingFrame=null;}
                    // Once the render thread has started, its own finally disposes scene, so it is
                    // left alone here.
                    if(!renderingStarted&&scene!=null){scene.Dispose();scene=null;}
                }
                base.Dispose(disposing);
            }
            private void RenderFrames()
            {
                try
                {
                    // Ends on the stop flag or at the deadline, whichever comes first.
                    while(!renderingStopped&&clock.ElapsedMilliseconds<IntroMilliseconds)
                    {
                        // Rendered outside the lock so a slow frame never blocks painting.
                        Bitmap next=RenderFrame(clock.Elapsed.TotalSeconds);
                        lock(frameGate){if(renderingStopped)next.Dispose();else{Bitmap old=frame;frame=next;if(old!=null)old.Dispose();}}
                        // The 20 ms pause caps rendering at about 50 frames per second.
                        if(!renderingStopped)Thread.Sleep(20);
                    }
                }
                catch{}
                finally{scene.Dispose();}
            }
        }
    }
}
