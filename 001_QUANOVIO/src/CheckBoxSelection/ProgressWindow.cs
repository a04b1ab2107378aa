/*
 * Shows a floating, always-on-top progress panel on its own STA thread with its own dispatcher,
 * while a worker thread reports through public methods that post their updates with BeginInvoke.
 * Create opens the window and publishes the instance as Current; Dispose clears it, saves timing
 * estimates and shuts the UI dispatcher down. The pause and cancel buttons set flags that the
 * worker polls through WaitWhilePaused, which waits on a shared gate event. A per-file list
 * records start and finish times, which feed a linear fit of seconds against megabytes that drives
 * the remaining-time text and is stored per title between runs. Window position and opacity are
 * also stored under the application data folder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using L = QUANOVIO.Shared.Lang;
using C = global::Resources.Strings;
namespace CheckBoxSelection{
    /// <summary>
    /// Once Open starts the UI thread, the controls and most fields belong to that thread; the
    /// worker touches them only through methods that post to uiDispatcher. The caller owns the
    /// instance and must Dispose it to end the UI thread.
    /// </summary>
    internal sealed class ProgressWindow:IDisposable{
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool EnableWindow(IntPtr hWnd,bool b);
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool IsWindowVisible(IntPtr hWnd);
        delegate bool EnumWindowsProc(IntPtr hWnd,IntPtr lParam);
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool EnumThreadWindows(uint id,EnumWindowsProc p,IntPtr l);
        /// <summary>
        /// With remove flags of 0 this only looks at the queue and takes nothing from it;
        /// WaitWhilePaused calls it while the worker is parked.
        /// </summary>
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool PeekMessage(out NativeMessage m,IntPtr h,uint a,uint b,uint c);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int InternalGetWindowText(IntPtr h,StringBuilder s,int n);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h,uint f);
        [StructLayout(LayoutKind.Sequential)] struct NativeMessage{public IntPtr Hwnd;public uint message;public IntPtr wParam,lParam;public uint time;public int pointX,pointY;}
        [StructLayout(LayoutKind.Sequential)] struct NativeRect{public int Left,Top,Right,Bottom;}
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool GetWindowRect(IntPtr h,out NativeRect r);
        [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int hh,uint f);
        /// <summary>
        /// Passed with SetWindowPos by the topmost timer, so reasserting z-order each second
        /// neither moves, resizes nor activates the window.
        /// </summary>
        const uint SWP_NOSIZE=0x1,SWP_NOMOVE=0x2,SWP_NOACTIVATE=0x10;
        /// <summary>
        /// Minutes a pending message may stay outstanding before RefreshWarning shows the stall
        /// warning.
        /// </summary>
        const int StallMinutes=10;
        Dispatcher uiDispatcher;
        Window window;
        TextBlock messageText,detailText,warningText,counterText,elapsedText;
        Border frame;Brush frameBrush;
        IntPtr ownerHandle;
        /// <summary>
        /// Written by the worker through SetPendingMessage and read by the one-second UI timer,
        /// hence volatile.
        /// </summary>
        volatile string pendingMessage;
        DateTime pendingSince;
        /// <summary>
        /// Counts consecutive timer ticks on which FindForeignDialog found a window; it resets to 0
        /// on any tick without one.
        /// </summary>
        int stallTicks;
        bool warningShown;
        ProgressBar progressBar;
        DateTime startTime;
        bool cancelable,shutdown;
        Border pauseButton,cancelButton;
        TextBlock pauseLabel,cancelLabel;
        Slider opacitySlider;
        CheckBox shutdownCheck;
        /// <summary>
        /// Read by the worker in WaitWhilePaused and written by the UI buttons, so they are
        /// volatile.
        /// </summary>
        volatile bool paused,cancelled,resumeShown;
        /// <summary>
        /// Holds the message displaced by the pause or cancel text; ReportProgress writes new
        /// labels here while paused or cancelled, and resuming puts it back.
        /// </summary>
        string savedMessage;
        TextBlock miniToggle,miniText,titleText;
        StackPanel fullPanel;
        Grid statsRow;
        bool mini;
        /// <summary>
        /// Visibility each full-mode element had before ToggleMini collapsed it, restored when mini
        /// mode ends.
        /// </summary>
        readonly Dictionary<UIElement,Visibility> savedFullState=new Dictionary<UIElement,Visibility>();
        /// <summary>
        /// Top edge captured by OnFilesToggle so that the next PlaceWindow keeps the top fixed
        /// while the files box grows or shrinks.
        /// </summary>
        double? pendingTop;
        string etaObjective;
        TextBlock filesHeader;Border filesBox;StackPanel filesPanel;bool filesExpanded;
        Brush titleBrush,mutedBrush;
        string busyMarker;
        /// <summary>
        /// MinValue and -1 mean no rate measurement has started; TrackProgress fills them and
        /// MinuteCountdown uses them as its fallback estimate.
        /// </summary>
        DateTime rateStart=DateTime.MinValue;int rateTotal=-1,rateDone=-1;
        /// <summary>
        /// File sizes in megabytes, keyed by path without regard to case.
        /// </summary>
        readonly Dictionary<string,double> fileSizes=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string,DateTime> fileStarted=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each sample is {megabytes, seconds} for one file that went from running to done;
        /// TryEstimate fits a line through them.
        /// </summary>
        readonly List<double[]> samples=new List<double[]>();
        /// <summary>
        /// Values from the previous run's ETA file; -1 means nothing was loaded.
        /// </summary>
        double prevOverhead=-1,prevPerMb=-1;
        /// <summary>
        /// Each row is {icon, name, status, error} text blocks in that order; ApplyFileState
        /// indexes them by position.
        /// </summary>
        readonly Dictionary<string,TextBlock[]> fileRows=new Dictionary<string,TextBlock[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// State per path: 0 waiting, 1 running, 2 done and 3 failed, as ApplyFileState,
        /// MinuteCountdown and RefreshFilesHeader treat them.
        /// </summary>
        readonly Dictionary<string,int> fileStates=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        static readonly string OpacityFile=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),C.cg(),C.bPP());
        /// <summary>
        /// Set by Create and cleared by Dispose only while it still refers to the disposing
        /// instance, so a newer window is not cleared by an older one.
        /// </summary>
        internal static ProgressWindow Current{get;private set;}
        /// <summary>
        /// Starts unsignaled; resume, cancel and Dispose set it to wake a worker waiting in
        /// WaitWhilePaused early.
        /// </summary>
        readonly ManualResetEventSlim gate=new ManualResetEventSlim(false);
        public ParameterHelper Undo{get;private set;}=new ParameterHelper();
        public bool IsPaused=>paused;
        public bool IsCancelled=>cancelled;
        /// <summary>
        /// The events are private and exposed only through the Add/Remove methods; both are raised
        /// on the UI thread, and handler exceptions are swallowed.
        /// </summary>
        event Action Paused;
        event Action Cancelled;
        public void AddPaused(Action handler){Paused+=handler;}
        public void RemovePaused(Action handler){Paused-=handler;}
        public void AddCancelled(Action handler){Cancelled+=handler;}
        public void RemoveCancelled(Action handler){Cancelled-=handler;}
        /// <summary>
        /// Disarms ShutdownAfter for cancelable runs, so shutdown stays off until the checkbox is
        /// ticked. Failures in Open are swallowed; the instance is still returned and published,
        /// and without a dispatcher its report methods simply return.
        /// </summary>
        public static ProgressWindow Create(string title,bool cancelable=false,ParameterHelper undo=null,bool shutdown=false){
            if(cancelable)QUANOVIO.Shared.ShutdownAfter.Armed=false;
            var progress=new ProgressWindow{cancelable=cancelable,shutdown=shutdown};
            if(undo!=null) progress.Undo=undo;
            try{progress.Open(title);}catch{}
            // Only cancelable runs create a busy marker; Dispose deletes whatever marker was
            // stored.
            if(cancelable)progress.busyMarker=QUANOVIO.Shared.ShutdownAfter.CreateBusyMarker();
            Current=progress;return progress;
        }
        /// <summary>
        /// Takes the host's main window handle, falls back to the process main window, then climbs
        /// to the root ancestor (GA_ROOT is 3). Returns zero when no handle is found.
        /// </summary>
        static IntPtr ForegroundTopLevel(){
            IntPtr handle=IntPtr.Zero;
            try{var uiApp=QUANOVIO.App.UIApp;if(uiApp!=null)handle=uiApp.MainWindowHandle;}catch{}
            if(handle==IntPtr.Zero)try{handle=System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;}catch{}
            if(handle!=IntPtr.Zero)try{const uint GA_ROOT=3;var root=GetAncestor(handle,GA_ROOT);if(root!=IntPtr.Zero)handle=root;}catch{}
            return handle;
        }
        /// <summary>
        /// Theme, owner and start time are captured on the calling thread, and the ETA history for
        /// this title is loaded before the UI exists. Open waits at most 3 seconds for the UI
        /// thread; if it is slower, uiDispatcher is still null and reports made meanwhile are
        /// dropped.
        /// </summary>
        void Open(string title){
            var darkNow=QUANOVIO.Shared.ThemeManager.IsDark;
            var owner=ForegroundTopLevel();
            ownerHandle=owner;
            startTime=DateTime.Now;
            etaObjective=title;LoadEta();
            var ready=new ManualResetEventSlim(false);
            // ready is set in finally, so a failing build releases Open at once. Dispatcher.Run
            // then pumps this thread until Dispose calls InvokeShutdown.
            var thread=new Thread(()=>{try{
                    var content=BuildUI(title,darkNow);
                    window=new Window{Title=title,SizeToContent=SizeToContent.WidthAndHeight,ResizeMode=ResizeMode.NoResize,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,Topmost=true,WindowStartupLocation=WindowStartupLocation.Manual,FontFamily=new FontFamily(C.BJ()),Content=QUANOVIO.Shared.Msg.WithShadow(content,14,darkNow)};
                    // The slider already holds the stored opacity from LoadOpacity; each later
                    // change is applied and written back to disk.
                    window.Opacity=opacitySlider.Value;
                    opacitySlider.ValueChanged+=(s,a)=>{window.Opacity=a.NewValue;SaveOpacity(a.NewValue);};
                    // Placement reruns on every size change, because mini mode, detail lines and
                    // the files box all resize the window.
                    window.Loaded+=(s,a)=>PlaceWindow(owner);window.SizeChanged+=(s,a)=>PlaceWindow(owner);
                    // Walks up from the clicked element and leaves when it reaches an interactive
                    // control, so only clicks on plain areas drag. Visuals use the visual tree and
                    // other elements, such as text runs, use the logical tree. After a drag the
                    // bottom-left corner is saved, since the window is anchored by its bottom
                    // edge.
                    content.MouseLeftButtonDown+=(s,a)=>{var h=a.OriginalSource as DependencyObject;while(h!=null){if(ReferenceEquals(h,pauseButton)||ReferenceEquals(h,cancelButton)||ReferenceEquals(h,opacitySlider)||ReferenceEquals(h,shutdownCheck)||ReferenceEquals(h,filesHeader)||ReferenceEquals(h,filesBox)||ReferenceEquals(h,miniToggle))return;h=(h is Visual||h is System.Windows.Media.Media3D.Visual3D)?VisualTreeHelper.GetParent(h):LogicalTreeHelper.GetParent(h);}try{window.DragMove();}catch{}SaveBL(window.Left,window.Top+window.ActualHeight);};
                    content.Cursor=Cursors.SizeAll;content.ToolTip=L.T(C.cHp(),C.cHQ());
                    var elapsedTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
                    // Both timers run on this UI thread; this one refreshes the elapsed and
                    // countdown text and re-evaluates the warning once per second.
                    elapsedTimer.Tick += (s,a)=>{RefreshElapsed();RefreshWarning();};elapsedTimer.Start();
                    RefreshElapsed();
                    var topmostTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
                    // Puts the window back at the top of the topmost band each second, using the
                    // well-known HWND_TOPMOST value of -1.
                    topmostTimer.Tick+=(s,a)=>{try{SetWindowPos(new WindowInteropHelper(window).Handle,new IntPtr(-1),0,0,0,0,SWP_NOSIZE|SWP_NOMOVE|SWP_NOACTIVATE);}catch{}};topmostTimer.Start();
                    // Assigned just before Show; the public methods treat a null dispatcher as a
                    // window that is not ready or already disposed.
                    uiDispatcher=Dispatcher.CurrentDispatcher;
                    window.Show();
                }catch{}finally{ready.Set();}try{Dispatcher.Run();}catch{}});
            // A background thread does not keep the process alive if Dispose is never called.
            thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Start();
            ready.Wait(3000);
        }
        /// <summary>
        /// Builds the visual tree and stores references to the controls in fields; both Open and
        /// the preview in CreateWindowDetailed use it. ToggleMini depends on these children: the
        /// header DockPanel, progressBar, miniText and warningText stay visible in mini mode.
        /// </summary>
        Border BuildUI(string title,bool dark){
            // Parses a color string into a fresh solid brush.
            Func<string,Brush> B=h=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            var titleB=B(dark?C.dd():C.Bp());
            var mutedB=B(dark?C.ek():C.uc());
            var sp=new StackPanel{Margin=new Thickness(22,18,22,18),Width=380};
            var top=new DockPanel{LastChildFill=true};
            miniToggle=new TextBlock{Text=C.Zy(),FontSize=14,FontWeight=FontWeights.Bold,Foreground=mutedB,Cursor=Cursors.Hand,Padding=new Thickness(8,0,2,0),VerticalAlignment=VerticalAlignment.Center,ToolTip=L.T(C.bod(),C.boE())};
            miniToggle.MouseLeftButtonUp+=(s,e)=>{e.Handled=true;ToggleMini(!mini);};
            DockPanel.SetDock(miniToggle,Dock.Right);top.Children.Add(miniToggle);
            var symbol=global::App.Failures.ImageLoader.LoadSizedImage(global::App.Failures.ImageLoader.SymbolPath,18);
            if(symbol!=null){symbol.Margin=new Thickness(0,0,8,0);symbol.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(symbol,Dock.Left);top.Children.Add(symbol);}
            titleText=new TextBlock{Text=title,FontSize=14,FontWeight=FontWeights.Bold,Foreground=titleB,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=title};
            top.Children.Add(titleText);
            sp.Children.Add(top);fullPanel=sp;
            messageText=new TextBlock{FontSize=12.5,Foreground=titleB,Margin=new Thickness(0,10,0,0),TextWrapping=TextWrapping.Wrap};
            sp.Children.Add(messageText);
            detailText=new TextBlock{FontSize=11.5,Foreground=mutedB,Margin=new Thickness(0,4,0,0),TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
            sp.Children.Add(detailText);
            warningText=new TextBlock{FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=B(C.abq()),Margin=new Thickness(0,6,0,0),TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
            sp.Children.Add(warningText);
            // Stays indeterminate until ReportProgress supplies a positive total.
            progressBar=new ProgressBar{Height=6,Margin=new Thickness(0,12,0,0),IsIndeterminate=true,Foreground=B(C.boe()),Background=B(dark?C.aRd():C.aRD()),BorderThickness=new Thickness(0)};
            sp.Children.Add(progressBar);
            var stats=new Grid{Margin=new Thickness(0,8,0,0)};
            counterText=new TextBlock{FontSize=11.5,Foreground=mutedB};
            elapsedText=new TextBlock{FontSize=11.5,Foreground=mutedB,HorizontalAlignment=HorizontalAlignment.Right};
            // Both texts share the grid's single cell, one aligned left and one right.
            stats.Children.Add(counterText);stats.Children.Add(elapsedText);sp.Children.Add(stats);statsRow=stats;
            miniText=new TextBlock{FontSize=12,Foreground=titleB,Margin=new Thickness(0,6,0,0),Visibility=Visibility.Collapsed,TextTrimming=TextTrimming.CharacterEllipsis};
            sp.Children.Add(miniText);
            filesHeader=new TextBlock{FontSize=11.5,Foreground=B(C.dr()),FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0),Cursor=Cursors.Hand,Visibility=Visibility.Collapsed};
            filesHeader.MouseLeftButtonUp+=(s,e)=>OnFilesToggle();
            sp.Children.Add(filesHeader);
            filesPanel=new StackPanel();
            // The list scrolls past 260 units, so long file lists do not keep growing the window.
            filesBox=new Border{Margin=new Thickness(0,6,0,0),BorderBrush=B(dark?C.aRc():C.aRC()),Background=B(dark?C.bof():C.boF()),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(8,4,8,4),Child=new ScrollViewer{MaxHeight=260,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=filesPanel,Padding=new Thickness(0,0,12,0)},Visibility=Visibility.Collapsed};
            sp.Children.Add(filesBox);
            this.titleBrush=titleB;this.mutedBrush=mutedB;
            var transRow=new Grid{Margin=new Thickness(0,8,0,0)};
            transRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            transRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            var transLbl=new TextBlock{Text=L.T(C.boG(),C.bog()),FontSize=11.5,Foreground=mutedB,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,10,0)};
            // The 0.3–1.0 range matches the clamp in LoadOpacity.
            opacitySlider=new Slider{Minimum=0.3,Maximum=1.0,Value=LoadOpacity(),VerticalAlignment=VerticalAlignment.Center,Cursor=Cursors.Hand,IsMoveToPointEnabled=true};
            Grid.SetColumn(opacitySlider,1);
            transRow.Children.Add(transLbl);transRow.Children.Add(opacitySlider);sp.Children.Add(transRow);
            // The checkbox exists only when both cancelable and shutdown are set, and ticking it
            // sets ShutdownAfter.Armed directly.
            if(cancelable&&shutdown){shutdownCheck=new CheckBox{Content=new TextBlock{Text=L.T(C.bLq(),C.bLR()),FontSize=12,Foreground=titleB},Margin=new Thickness(0,10,0,0),VerticalContentAlignment=VerticalAlignment.Center,Cursor=Cursors.Hand};shutdownCheck.Checked+=(s,e)=>QUANOVIO.Shared.ShutdownAfter.Armed=true;shutdownCheck.Unchecked+=(s,e)=>QUANOVIO.Shared.ShutdownAfter.Armed=false;sp.Children.Add(shutdownCheck);}
            // The buttons are only built for cancelable windows, and only they call DoPause and
            // DoCancel, which dereference the buttons.
            if(cancelable){
                var btnRow=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
                pauseButton=PillButton(L.T(C.boH(),C.boh()),dark,true,out pauseLabel);
                cancelButton=PillButton(L.T(C.BR(),C.Br()),dark,false,out cancelLabel);cancelButton.Margin=new Thickness(8,0,0,0);
                pauseButton.MouseLeftButtonUp+=(s,e)=>DoPause();
                cancelButton.MouseLeftButtonUp+=(s,e)=>DoCancel();
                btnRow.Children.Add(pauseButton);btnRow.Children.Add(cancelButton);sp.Children.Add(btnRow);
            }
            var frameBorder=new Border{Background=B(dark?C.aRB():C.BH()),BorderBrush=B(dark?C.aRc():C.aRC()),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Child=sp};
            // The normal border brush is kept so SetWarning can restore it when the warning
            // clears.
            frame=frameBorder;frameBrush=frameBorder.BorderBrush;return frameBorder;
        }
        /// <summary>
        /// Builds the mini-mode line from the counter and the countdown. When the countdown starts
        /// with the C.aNv() marker, its first character is dropped. Without counter text the line
        /// falls back to the countdown, then to the current message.
        /// </summary>
        string MiniActivityText(string countdown){
            string counter=counterText?.Text??C.p();
            string tail=(countdown??C.p()).Trim();
            if(tail.StartsWith(C.aNv()))tail=tail.Substring(1).Trim();
            if(counter.Length==0){
                return tail.Length!=0?tail:(messageText?.Text??C.p());
            }
            return tail.Length!=0?counter+C.gt()+tail:counter;
        }
        /// <summary>
        /// In mini mode, elements that ToggleMini collapsed only have their saved visibility
        /// updated, so leaving mini mode shows the latest request; all other elements change at
        /// once.
        /// </summary>
        void SetFullVisible(UIElement el,Visibility v){if(el==null)return;if(mini&&savedFullState.ContainsKey(el))savedFullState[el]=v;else el.Visibility=v;}
        /// <summary>
        /// Does nothing before BuildUI has run or when the mode is already the one requested.
        /// </summary>
        void ToggleMini(bool on){
            if(fullPanel==null||on==mini)return;mini=on;
            if(on){
                savedFullState.Clear();
                foreach(UIElement ch in fullPanel.Children){
                    // Keeps the progress bar, the mini line, the warning and the header DockPanel;
                    // every other child is saved and collapsed.
                    if(ReferenceEquals(ch,progressBar)||ReferenceEquals(ch,miniText)||ReferenceEquals(ch,warningText)||ch is DockPanel)continue;
                    savedFullState[ch]=ch.Visibility;ch.Visibility=Visibility.Collapsed;
                }
                fullPanel.Width=280;fullPanel.Margin=new Thickness(16,12,16,12);
                miniText.Visibility=Visibility.Visible;miniText.Text=MiniActivityText(MinuteCountdown());
                miniToggle.Text=C.ahc();
            }else{
                // Restores each saved visibility, including any updated through SetFullVisible
                // while in mini mode.
                foreach(var kv in savedFullState)kv.Key.Visibility=kv.Value;
                savedFullState.Clear();
                fullPanel.Width=380;fullPanel.Margin=new Thickness(22,18,22,18);
                miniText.Visibility=Visibility.Collapsed;
                miniToggle.Text=C.Zy();miniToggle.ToolTip=L.T(C.bod(),C.boE());
            }
        }
        /// <summary>
        /// Builds a standalone preview window filled with sample content. It starts no thread or
        /// timers and is never published as Current.
        /// </summary>
        public static Window CreateWindow(string title,string message,string counter,bool shutdownChecked){return CreateWindowDetailed(title,message,counter,shutdownChecked,false);}
        public static Window CreateWindowDetailed(string title,string message,string counter,bool shutdownChecked,bool compact){
            var progress=new ProgressWindow{cancelable=true,shutdown=true};
            // A null title swaps in default title, message and counter texts.
            if(title==null){title=L.T(C.awU(),C.awu());message=L.T(C.boI(),C.boi());counter=L.T(C.boJ(),C.boj());}
            bool dark=QUANOVIO.Shared.ThemeManager.IsDark;
            var content=progress.BuildUI(title,dark);
            progress.messageText.Text=message;progress.counterText.Text=counter;progress.elapsedText.Text=C.boK();
            // Sets the bar to 3 of 10; shutdownCheck is present because both cancelable and
            // shutdown are true.
            progress.progressBar.IsIndeterminate=false;progress.progressBar.Maximum=10;progress.progressBar.Value=3;progress.shutdownCheck.IsChecked=shutdownChecked;
            try{
                var defFiles=new[]{C.bok(),C.boL(),C.bol(),C.boM(),C.bom()};
                // Sample states: the first two files start done, the third is set running, the
                // fourth failed with a message, and the fifth stays waiting.
                progress.BuildFileRows(defFiles.Select(f=>new KeyValuePair<string,string>(f,f)).ToList(),new HashSet<string>(StringComparer.OrdinalIgnoreCase){defFiles[0],defFiles[1]});
                progress.ApplyFileState(defFiles[2],1,null);progress.ApplyFileState(defFiles[3],3,L.T(C.boN(),C.bon()));progress.filesExpanded=true;
                progress.filesBox.Visibility=Visibility.Visible;progress.RefreshFilesHeader();
                progress.elapsedText.Text=L.T(C.boO(),C.boo());
                if(compact){
                    progress.ToggleMini(true);
                    progress.miniText.Text=L.T(C.boP(),C.bop());
                }
            }catch{}
            return new Window{SizeToContent=SizeToContent.WidthAndHeight,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,FontFamily=new FontFamily(C.BJ()),Content=QUANOVIO.Shared.Msg.WithShadow(content,14,dark)};
        }
        /// <summary>
        /// Clamps the stored value into 0.3–1.0, so 0.1 becomes 0.3 and 1.5 becomes 1.0. A missing
        /// or unparsable file gives 1.0.
        /// </summary>
        static double LoadOpacity(){
            try{
                double v;
                if(System.IO.File.Exists(OpacityFile)&&double.TryParse(System.IO.File.ReadAllText(OpacityFile).Trim(),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out v))return Math.Max(0.3,Math.Min(1.0,v));
            }catch{}
            return 1.0;
        }
        /// <summary>
        /// Called on every slider change; write failures are ignored and the opacity then simply is
        /// not kept.
        /// </summary>
        static void SaveOpacity(double v){
            try{System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OpacityFile));
                System.IO.File.WriteAllText(OpacityFile,v.ToString(C.Rn(),System.Globalization.CultureInfo.InvariantCulture));
            }catch{}
        }
        /// <summary>
        /// The primary style uses the accent brush. Hover only recolors an enabled pill, and a
        /// disabled pill is dimmed to 0.45 opacity.
        /// </summary>
        static Border PillButton(string text,bool dark,bool primary,out TextBlock label){
            Func<string,Brush> B=h=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            var normal=primary?B(C.boe()):B(dark?C.aRd():C.aRD());
            var hover=primary?B(C.apQ()):B(dark?C.aRc():C.boQ());
            label=new TextBlock{Text=text,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=primary?Brushes.White:B(dark?C.dd():C.Bp()),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            var pill=new Border{Background=normal,CornerRadius=new CornerRadius(6),Padding=new Thickness(16,6,16,6),MinWidth=78,Cursor=Cursors.Hand,Child=label};
            pill.MouseEnter+=(s,e)=>{if(pill.IsEnabled)pill.Background=hover;};
            pill.MouseLeave+=(s,e)=>pill.Background=normal;
            pill.IsEnabledChanged+=(s,e)=>pill.Opacity=pill.IsEnabled?1.0:0.45;
            return pill;
        }
        /// <summary>
        /// Works in two steps. The first click sets paused, saves the message and disables the
        /// button until the worker reaches WaitWhilePaused and RequestResumeDisplay turns it into a
        /// resume button. A click on that re-enabled button clears paused, restores the message,
        /// sets the gate and raises Paused.
        /// </summary>
        void DoPause(){
            if(cancelled||!pauseButton.IsEnabled)return;
            if(!paused){
                paused=true;savedMessage=messageText.Text;pauseButton.IsEnabled=false;
                messageText.Text=L.T(C.boq(),C.boR());
                return;
            }
            paused=false;resumeShown=false;
            pauseLabel.Text=L.T(C.boH(),C.boh());
            progressBar.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(C.boe()));
            if(savedMessage!=null)messageText.Text=savedMessage;
            gate.Set();
            try{Paused?.Invoke();}catch{}
        }
        /// <summary>
        /// One-way: once set, cancelled is never cleared. Both buttons are disabled, the gate is
        /// set so a waiting worker rechecks at once, and then Cancelled is raised.
        /// </summary>
        void DoCancel(){
            if(cancelled)return;
            cancelled=true;pauseButton.IsEnabled=false;cancelButton.IsEnabled=false;
            cancelLabel.Text=L.T(C.bor(),C.boS());
            messageText.Text=L.T(C.bor(),C.boS());
            gate.Set();
            try{Cancelled?.Invoke();}catch{}
        }
        /// <summary>
        /// The worker calls this; the change is posted to the UI thread. It does nothing before the
        /// UI exists or after Dispose.
        /// </summary>
        public void RequestResumeDisplay(){
            var dispatcher=uiDispatcher;if(dispatcher==null)return;
            try{dispatcher.BeginInvoke((Action)ShowResumable);}catch{}
        }
        /// <summary>
        /// Acts only while still paused and not cancelled, so a cancel posted earlier wins.
        /// </summary>
        void ShowResumable(){
            if(cancelled||!paused||pauseButton==null)return;
            resumeShown=true;
            pauseLabel.Text=L.T(C.bkt(),C.bob());
            pauseButton.IsEnabled=true;
            progressBar.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(C.Bq()));
            messageText.Text=L.T(C.bPp(),C.bPQ());
        }
        /// <summary>
        /// The worker's checkpoint. It returns false at once when cancelled and true at once when
        /// not paused. Otherwise it resets the gate, asks the UI to offer resume and disables this
        /// thread's visible, enabled windows until the pause ends. It returns true on resume and
        /// false on cancel.
        /// </summary>
        public bool WaitWhilePaused(){
            if(cancelled)return false;
            if(!paused)return true;
            gate.Reset();RequestResumeDisplay();var disabled=DisableThreadWindows();
            // The 200 ms timeout rechecks the flags even if a gate signal is missed. Only the
            // windows this call disabled are re-enabled, even if the loop throws.
            try{while(paused&&!cancelled){gate.Wait(200);try{NativeMessage message;PeekMessage(out message,IntPtr.Zero,0,0,0);}catch{}}}
            finally{foreach(var h in disabled)try{EnableWindow(h,true);}catch{}}
            return !cancelled;
        }
        /// <summary>
        /// Collects the windows first and disables them afterwards. Windows that were already
        /// hidden or disabled are skipped, so they stay disabled after the pause.
        /// </summary>
        static List<IntPtr> DisableThreadWindows(){
            var found=new List<IntPtr>();
            try{
                EnumThreadWindows(GetCurrentThreadId(),(h,l)=>{
                    if(IsWindowVisible(h)&&IsWindowEnabled(h))found.Add(h);
                    return true;
                },IntPtr.Zero);
                foreach(var h in found)EnableWindow(h,false);
            }catch{}
            return found;
        }
        static string PosFile=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),C.cg(),C.boT());
        /// <summary>
        /// An in-process cache shared by all instances, so a later window reuses the last position
        /// without reading the file.
        /// </summary>
        static double? savedLeft,savedBottom;
        /// <summary>
        /// The bottom-left corner is stored instead of the top, so height changes grow the window
        /// upward and keep its bottom edge in place.
        /// </summary>
        static void SaveBL(double left,double bottom){
            savedLeft=left;savedBottom=bottom;
            try{System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PosFile));
                System.IO.File.WriteAllText(PosFile,left.ToString(System.Globalization.CultureInfo.InvariantCulture)+C.cc()+bottom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }catch{}
        }
        /// <summary>
        /// Prefers the in-memory cache. Otherwise the file must split on ';' into exactly two
        /// invariant-culture numbers, which are then cached.
        /// </summary>
        static bool LoadBL(out double left,out double bottom){
            left=bottom=0;
            if(savedLeft.HasValue){left=savedLeft.Value;bottom=savedBottom.Value;return true;}
            try{if(!System.IO.File.Exists(PosFile))return false;
                var parts=System.IO.File.ReadAllText(PosFile).Split(';');
                var culture=System.Globalization.CultureInfo.InvariantCulture;
                if(parts.Length==2&&double.TryParse(parts[0],System.Globalization.NumberStyles.Float,culture,out left)&&double.TryParse(parts[1],System.Globalization.NumberStyles.Float,culture,out bottom)){savedLeft=left;savedBottom=bottom;return true;}
            }catch{}
            return false;
        }
        /// <summary>
        /// Three cases in order: keep a pending top edge after a files toggle and update only the
        /// in-memory bottom-left; use the saved corner if it lies on the virtual screen; otherwise
        /// center on the owner.
        /// </summary>
        void PlaceWindow(IntPtr owner){
            if(pendingTop.HasValue){double top=pendingTop.Value;pendingTop=null;window.Top=top;savedLeft=window.Left;savedBottom=top+window.ActualHeight;return;}
            double left,bottom;
            // Requires 40 units of margin. With a virtual screen starting at 0 and 1920 wide, left
            // must lie between -40 and 1880, and bottom minus 40 must lie inside the screen's
            // height.
            if(LoadBL(out left,out bottom)&&left+40>SystemParameters.VirtualScreenLeft&&left<SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth-40
               &&bottom-40>SystemParameters.VirtualScreenTop&&bottom-40<SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight){
                window.Left=left;window.Top=bottom-window.ActualHeight;return;
            }
            CenterOnOwner(owner);
        }
        /// <summary>
        /// Converts the owner's device-pixel rectangle into WPF units. Owners 200 px wide or less,
        /// or with no handle, fall back to the work area. The window is centered horizontally and
        /// placed 70 units above the bottom, never above the top; a 424-unit window over a 0–1000
        /// owner gets left 288.
        /// </summary>
        void CenterOnOwner(IntPtr owner){
            try{
                var fromDevice=PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice??Matrix.Identity;
                double left,top,right,bottom;
                NativeRect rect;
                if(owner!=IntPtr.Zero&&GetWindowRect(owner,out rect)&&(rect.Right-rect.Left)>200){
                    var topLeft=fromDevice.Transform(new Point(rect.Left,rect.Top));var bottomRight=fromDevice.Transform(new Point(rect.Right,rect.Bottom));
                    left=topLeft.X;top=topLeft.Y;right=bottomRight.X;bottom=bottomRight.Y;
                }else{
                    var workArea=SystemParameters.WorkArea;
                    left=workArea.Left;top=workArea.Top;right=workArea.Right;bottom=workArea.Bottom;
                }
                window.Left=left+(right-left-window.ActualWidth)/2;
                window.Top=Math.Max(top,bottom-window.ActualHeight-70);
            }catch{}
        }
        /// <summary>
        /// Ignores calls without a positive total or with negative done. The rate clock restarts on
        /// the first call, on a new total, or when done goes backwards.
        /// </summary>
        void TrackProgress(int done,int total){
            if(total<=0||done<0)return;
            if(total!=rateTotal||done<rateDone||rateStart==DateTime.MinValue){rateStart=DateTime.Now;rateTotal=total;}
            rateDone=done;
        }
        /// <summary>
        /// One file per title, named through DocKey.SafeName, with a fixed fallback name when the
        /// title is blank.
        /// </summary>
        string EtaFile=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),C.cg(),C.bot(),QUANOVIO.Shared.DocKey.SafeName(string.IsNullOrWhiteSpace(etaObjective)?C.boU():etaObjective)+C.RQ());
        /// <summary>
        /// Accepts the first two whitespace-separated numbers only when both parse and neither is
        /// negative; otherwise the previous values stay at -1.
        /// </summary>
        void LoadEta(){
            try{
                if(!System.IO.File.Exists(EtaFile))return;
                var parts=System.IO.File.ReadAllText(EtaFile).Split(new[]{' ','\n','\r'},StringSplitOptions.RemoveEmptyEntries);
                double overhead,perMb;
                if(parts.Length>=2&&double.TryParse(parts[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out overhead)&&double.TryParse(parts[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out perMb)&&overhead>=0&&perMb>=0){
                    prevOverhead=overhead;prevPerMb=perMb;
                }
            }catch{}
        }
        /// <summary>
        /// Writes nothing when no file was measured this run. Otherwise it averages with the loaded
        /// history, so a previous overhead of 5 and a new one of 9 are stored as 7.
        /// </summary>
        void SaveEta(){
            try{
                double overhead,perMb;if(samples.Count==0||!TryEstimate(out overhead,out perMb,false))return;
                if(prevOverhead>=0){overhead=(overhead+prevOverhead)/2.0;perMb=(perMb+prevPerMb)/2.0;}
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(EtaFile));
                System.IO.File.WriteAllText(EtaFile,overhead.ToString(C.bZ(),System.Globalization.CultureInfo.InvariantCulture)+C.gI()+perMb.ToString(C.bZ(),System.Globalization.CultureInfo.InvariantCulture));
            }catch{}
        }
        /// <summary>
        /// Fits seconds = overhead + perMb × megabytes over the finished files. Example: samples
        /// (10 MB, 25 s) and (30 MB, 65 s) give meanX=20, meanY=45, sxx=200 and sxy=400, so perMb=2 and
        /// overhead=5.
        /// </summary>
        bool TryEstimate(out double overhead,out double perMb,bool mayFallback=true){
            overhead=0;perMb=0;
            if(samples.Count>=2){
                double meanX=samples.Average(s=>s[0]),meanY=samples.Average(s=>s[1]);
                double sxx=samples.Sum(s=>(s[0]-meanX)*(s[0]-meanX));
                double sxy=samples.Sum(s=>(s[0]-meanX)*(s[1]-meanY));
                // A slope needs spread in file sizes and a positive trend; otherwise every file is
                // estimated at the mean time.
                if(sxx>1e-6&&sxy>0){
                    perMb=sxy/sxx;overhead=meanY-perMb*meanX;
                    // A negative intercept falls back to total seconds over total megabytes.
                    // Samples (10 MB, 5 s) and (20 MB, 30 s) give slope 2.5 and overhead -20, so
                    // perMb becomes 35/30.
                    if(overhead<0){overhead=0;perMb=samples.Sum(s=>s[1])/Math.Max(1e-6,samples.Sum(s=>s[0]));}
                }else{
                    overhead=meanY;perMb=0;
                }
                return true;
            }
            if(samples.Count==1){
                // With one sample, the stored overhead is kept but capped at 80% of the measured
                // time. With a previous overhead of 5 and a sample of (10 MB, 20 s), perMb is 1.5;
                // with a previous overhead of 30 the cap is 16, so perMb is 0.4.
                double keptOverhead=prevOverhead>=0? Math.Min(prevOverhead,samples[0][1]*0.8):0;
                overhead=keptOverhead;perMb=samples[0][0]>0.01? (samples[0][1]-keptOverhead)/samples[0][0]:0;
                // A tiny file or a non-positive slope makes the whole measured time the fixed cost
                // per file.
                if(perMb<=0){overhead=samples[0][1];perMb=0;}
                return true;
            }
            // SaveEta passes false, so without samples nothing is returned from history alone.
            if(mayFallback&&prevOverhead>=0){overhead=prevOverhead;perMb=prevPerMb;return true;}
            return false;
        }
        /// <summary>
        /// Returns no text while paused. Otherwise it prefers the per-file model and falls back to
        /// the overall rate from TrackProgress.
        /// </summary>
        string MinuteCountdown(){
            if(paused)return C.p();
            double remaining=-1;bool fromHistory=false;
            double overhead,perMb;
            // Needs file sizes for at least 80% of the rows, so 8 of 10 files.
            if(fileRows.Count>0&&fileSizes.Count>=fileRows.Count*0.8&&TryEstimate(out overhead,out perMb)){
                // When no file was measured this run, the estimate comes only from history, and a
                // suffix later marks it so.
                fromHistory=samples.Count==0;
                double avgLen=fileSizes.Count>0?fileSizes.Values.Average():0;
                remaining=0;
                foreach(var kv in fileStates){if(kv.Value==0||kv.Value==1){
                    double size;if(!fileSizes.TryGetValue(kv.Key,out size))size=avgLen;
                    double expected=overhead+perMb*size;
                    // A running file's estimate is reduced by the time it has already run, but not
                    // below 10% of it. With overhead 5, perMb 2 and a 10 MB file running for 22 s,
                    // the expected 25 s becomes max(2.5, 3) = 3.
                    DateTime started;if(kv.Value==1&&fileStarted.TryGetValue(kv.Key,out started))expected=Math.Max(expected*0.1,expected-(DateTime.Now-started).TotalSeconds);
                    remaining+=expected;
                }}
                if(remaining<=0)return C.p();
            }
            if(remaining<0){
                if(rateTotal<=0||rateDone<=0||rateDone>=rateTotal)return C.p();
                // Average time per finished item times the items left: 60 s for 3 of 10 gives 140
                // s.
                remaining=(DateTime.Now-rateStart).TotalSeconds/rateDone*(rateTotal-rateDone);
            }
            var ts=TimeSpan.FromSeconds(remaining);
            // One hour or more shows hours and minutes. From one minute up, minutes are rounded
            // up, so 140 s shows 3. Under a minute, a fixed text is used.
            string span=ts.TotalHours>=1?L.T($"{(int)ts.TotalHours}{C.aPu()}{ts.Minutes}{C.bov()}",$"{(int)ts.TotalHours}{C.aPW()}{ts.Minutes}{C.UD()}"):ts.TotalMinutes>=1?L.T($"{(int)Math.Ceiling(ts.TotalMinutes)}{C.bov()}",$"{(int)Math.Ceiling(ts.TotalMinutes)}{C.boW()}"):L.T(C.bou(),C.boV());
            return L.T(C.bow(),C.boX())+span+L.T(C.p(),C.box())+(fromHistory?L.T(C.boY(),C.boy()):C.p());
        }
        /// <summary>
        /// Runs every second; the elapsed format switches at one hour.
        /// </summary>
        void RefreshElapsed(){
            var elapsed=DateTime.Now-startTime;
            var countdown=MinuteCountdown();
            elapsedText.Text=L.T(C.boZ(),C.boz())+(elapsed.TotalHours>=1?elapsed.ToString(C.bPa()):elapsed.ToString(C.bPA()))+countdown;
            if(miniText!=null&&mini)miniText.Text=MiniActivityText(countdown);
        }
        /// <summary>
        /// Restarts the stall clock and the dialog tick count for each new pending message.
        /// </summary>
        public void SetPendingMessage(string message){pendingSince=DateTime.Now;stallTicks=0;pendingMessage=message;}
        /// <summary>
        /// Priority: a running OpenQuiet dialog countdown comes first; then, with a pending
        /// message, a foreign dialog seen on three consecutive ticks; then a message pending for
        /// StallMinutes or more. Paused or cancelled runs show no warning.
        /// </summary>
        void RefreshWarning(){
            try{
                int secondsLeft=QUANOVIO.Shared.OpenQuiet.DialogSecondsLeft;
                if(secondsLeft>=0&&!paused&&!cancelled){
                    var dialog=FindForeignDialog();
                    string warning=string.IsNullOrEmpty(dialog)?L.T(C.bPc(),C.bPD()):L.T(C.bPB()+dialog+C.bPb(),C.bPC()+dialog+C.NI());
                    // Force selects one set of texts and its absence the other; a non-positive
                    // secondsLeft uses the final wording instead of a count.
                    if(QUANOVIO.Shared.OpenQuiet.Force) SetWarning(warning+(secondsLeft<=0?L.T(C.bPd(),C.bPE()):L.T($"{C.gI()}{secondsLeft}{C.bPe()}",$"{C.bPF()}{secondsLeft}{C.bPf()}")));
                    else SetWarning(warning+(secondsLeft<=0?L.T(C.bPG(),C.bPg()):L.T($"{C.gI()}{secondsLeft}{C.bPH()}",$"{C.bPh()}{secondsLeft}{C.bPI()}")));
                    return;
                }
                var pending=pendingMessage;
                if(pending==null||paused||cancelled){SetWarning(null);return;}
                var liveFind=FindForeignDialog();
                if(liveFind!=null && ++stallTicks>=3){SetWarning(L.T(C.bPB()+liveFind+C.bPi(),C.bPC()+liveFind+C.bPJ()));return;}
                if(liveFind==null) stallTicks=0;
                var mins=(DateTime.Now-pendingSince).TotalMinutes;
                SetWarning(mins>=StallMinutes?L.T($"{pending}{C.bPj()}{StallMinutes}{C.bPK()}",$"{C.bIG()}{pending}{C.bPk()}{StallMinutes}{C.bPL()}"):null);
            }catch{}
        }
        /// <summary>
        /// A null text hides the warning. The text updates on every call, but the frame, border
        /// width and bar colors change only when the shown state flips.
        /// </summary>
        void SetWarning(string s){
            bool show=s!=null;
            if(warningText==null||!show&&!warningShown)return;
            warningText.Text=s??C.p();
            if(show==warningShown)return;
            warningShown=show;
            warningText.Visibility=show?Visibility.Visible:Visibility.Collapsed;
            frame.BorderBrush=show?new SolidColorBrush((Color)ColorConverter.ConvertFromString(C.abq())):frameBrush;
            frame.BorderThickness=new Thickness(show?2:1);
            progressBar.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(show?C.abq():C.boe()));
        }
        /// <summary>
        /// Looks only while the owner window is disabled. It enumerates the windows on the owner's
        /// thread and returns the title of the first visible, enabled one other than the owner that
        /// has a title; otherwise it returns null.
        /// </summary>
        string FindForeignDialog(){
            if(ownerHandle==IntPtr.Zero||IsWindowEnabled(ownerHandle))return null;
            uint pid;uint thread=GetWindowThreadProcessId(ownerHandle,out pid);
            if(thread==0)return null;
            string found=null;
            EnumThreadWindows(thread,(h,l)=>{
                if(h==ownerHandle||!IsWindowVisible(h)||!IsWindowEnabled(h))return true;
                var sb=new StringBuilder(256);
                if(InternalGetWindowText(h,sb,256)<=0)return true;
                found=sb.ToString();return false;
            },IntPtr.Zero);
            return found;
        }
        /// <summary>
        /// May be called from the worker. While paused or cancelled, the label goes to savedMessage
        /// so the pause or cancel text stays visible. With a positive total and non-negative done
        /// the bar is determinate and clamped, so 12 of 10 shows full; otherwise it turns
        /// indeterminate.
        /// </summary>
        public void ReportProgress(string label,int done=-1,int total=-1,string caption=null){
            var dispatcher=uiDispatcher;if(dispatcher==null)return;
            var overall=QUANOVIO.Shared.SplitRun.OverallText;
            // The overall text from SplitRun is appended to the given caption, or to a done/total
            // caption built here.
            if(overall!=null&&total>0&&done>=0)caption=(caption??(done.ToString(C.zJ())+C.eP()+total.ToString(C.zJ())))+overall;
            var update=new Action(()=>{
                if(label!=null){if(paused||cancelled)savedMessage=label;else messageText.Text=label;}
                TrackProgress(done,total);
                if(total>0&&done>=0){progressBar.IsIndeterminate=false;progressBar.Maximum=total;progressBar.Value=Math.Min(done,total);counterText.Text=caption??(done.ToString(C.zJ())+C.eP()+total.ToString(C.zJ()));}
                else{progressBar.IsIndeterminate=true;counterText.Text=C.p();}
            });
            try{dispatcher.BeginInvoke(update);}catch{}
        }
        /// <summary>
        /// A null or blank value hides the line; this goes through SetFullVisible so mini mode
        /// keeps the change for later.
        /// </summary>
        public void ReportDetail(string s){
            var update=new Action(()=>{detailText.Text=s??C.p();SetFullVisible(detailText,string.IsNullOrEmpty(s)?Visibility.Collapsed:Visibility.Visible);});
            var dispatcher=uiDispatcher;if(dispatcher==null)return;
            try{dispatcher.BeginInvoke(update);}catch{}
        }
        /// <summary>
        /// Keys are paths and values are display names. Sizes are read on the calling thread and
        /// converted to megabytes, so 5242880 bytes becomes 5.0.
        /// </summary>
        public void ShowFiles(IList<KeyValuePair<string,string>> files,ICollection<string> alreadyDone){
            var dispatcher=uiDispatcher;if(dispatcher==null||files==null)return;
            var list=files.ToList();
            var sizes=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
            foreach(var kv in list){try{if(kv.Key!=null&&System.IO.File.Exists(kv.Key)){sizes[kv.Key]=new System.IO.FileInfo(kv.Key).Length/1048576.0;}}catch{}}
            var done=alreadyDone!=null?new HashSet<string>(alreadyDone,StringComparer.OrdinalIgnoreCase):new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try{dispatcher.BeginInvoke((Action)(()=>{BuildFileRows(list,done);fileSizes.Clear();foreach(var entry in sizes)fileSizes[entry.Key]=entry.Value;RefreshFilesHeader();}));}catch{}
        }
        /// <summary>
        /// Resets the rows and states but keeps fileStarted and samples. Duplicate or null paths
        /// are skipped. Files already done start in state 2 from 0, which adds no timing sample.
        /// </summary>
        void BuildFileRows(List<KeyValuePair<string,string>> files,HashSet<string> alreadyDone){
            filesPanel.Children.Clear();fileRows.Clear();fileStates.Clear();
            foreach(var kv in files){if(kv.Key==null||fileRows.ContainsKey(kv.Key))continue;
                // Three columns: an 18-unit icon, the name that takes the remaining width, and an
                // auto-sized status; the error text spans the last two columns on a second row.
                var rowGrid=new Grid{Margin=new Thickness(0,2,0,2)};rowGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});rowGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});rowGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                var icon=new TextBlock{FontSize=11.5,FontWeight=FontWeights.Bold};
                var nameText=new TextBlock{Text=kv.Value??System.IO.Path.GetFileName(kv.Key),FontSize=11.5,TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=kv.Key};
                var stateText=new TextBlock{FontSize=11,Margin=new Thickness(8,0,0,0)};
                var errorText=new TextBlock{FontSize=10.5,TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(220,38,38)),Visibility=Visibility.Collapsed,Margin=new Thickness(0,1,0,2)};
                rowGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});rowGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                Grid.SetColumn(nameText,1);Grid.SetColumn(stateText,2);Grid.SetRow(errorText,1);Grid.SetColumn(errorText,1);Grid.SetColumnSpan(errorText,2);
                rowGrid.Children.Add(icon);rowGrid.Children.Add(nameText);rowGrid.Children.Add(stateText);rowGrid.Children.Add(errorText);
                filesPanel.Children.Add(rowGrid);fileRows[kv.Key]=new[]{icon,nameText,stateText,errorText};
                ApplyFileState(kv.Key,alreadyDone.Contains(kv.Key)?2:0,null);
            }
            SetFullVisible(filesHeader,fileRows.Count>0?Visibility.Visible:Visibility.Collapsed);
        }
        /// <summary>
        /// Unknown paths are ignored by ApplyFileState; the header counts update after each change.
        /// </summary>
        public void SetFileState(string path,int state,string err=null){
            var update=new Action(()=>{ApplyFileState(path,state,err);RefreshFilesHeader();});
            var dispatcher=uiDispatcher;if(dispatcher==null||path==null)return;
            try{dispatcher.BeginInvoke(update);}catch{}
        }
        /// <summary>
        /// Entering state 1 records the start time, and re-entering it from 1 keeps the original
        /// one. A change from 1 to 2 with a known size adds a {megabytes, seconds} sample; failures
        /// add none.
        /// </summary>
        void ApplyFileState(string path,int state,string err=null){
            TextBlock[] row;if(!fileRows.TryGetValue(path,out row))return;
            int prev;fileStates.TryGetValue(path,out prev);fileStates[path]=state;
            if(state==1 && prev!=1){fileStarted[path]=DateTime.Now;}
            else if(state==2 && prev==1 && fileStarted.TryGetValue(path,out var started) && fileSizes.TryGetValue(path,out var megabytes))
                samples.Add(new double[]{megabytes,(DateTime.Now-started).TotalSeconds});
            // The error line is shown only for state 3 with a non-blank message.
            if(row.Length>3){bool show=state==3&&!string.IsNullOrWhiteSpace(err);row[3].Text=show?err.Trim():C.p();row[3].Visibility=show?Visibility.Visible:Visibility.Collapsed;}
            Func<string,Brush>B=h=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            switch(state){
                case 1:row[0].Text=C.BYM();row[0].Foreground=B(C.aiL());row[1].Foreground=titleBrush;row[1].FontWeight=FontWeights.SemiBold;row[2].Text=L.T(C.bPl(),C.bPM());row[2].Foreground=B(C.aiL());
                      // Keeps the running file visible in the scrolling list.
                      try{row[1].BringIntoView();}catch{}break;
                case 2:row[0].Text=C.BAA();row[0].Foreground=B(C.boe());row[1].Foreground=titleBrush;row[1].FontWeight=FontWeights.Normal;row[2].Text=L.T(C.aT(),C.bPm());row[2].Foreground=B(C.boe());break;
                case 3:row[0].Text=C.BZz();row[0].Foreground=B(C.abq());row[1].Foreground=titleBrush;row[1].FontWeight=FontWeights.Normal;row[2].Text=L.T(C.anR(),C.oP());row[2].Foreground=B(C.abq());break;
                // Any other state, including 0, shows the name in the muted brush with no icon or
                // status text.
                default:row[0].Text=C.p();row[1].Foreground=mutedBrush;row[1].FontWeight=FontWeights.Normal;row[2].Text=C.p();break;}
        }
        void RefreshFilesHeader(){
            if(filesHeader==null)return;
            // Counts done and failed entries for the summary; a failure part is added only when at
            // least one file failed.
            int done=fileStates.Values.Count(v=>v==2),fail=fileStates.Values.Count(v=>v==3);
            filesHeader.Inlines.Clear();
            filesHeader.Inlines.Add(new Run(filesExpanded?C.bPN():C.aPf()){FontSize=13});
            string summary=L.T($"{C.bPn()}{fileRows.Count}{C.aRI()}{done}{C.bkh()}",$"{C.bPO()}{done}{C.aKH()}{fileRows.Count}{C.bPo()}");
            string failures=fail<=0?C.p():L.T($"{C.BWH()}{fail}",$"{C.om()}{fail}{C.axf()}");
            filesHeader.Inlines.Add(new Run(summary+failures));
        }
        /// <summary>
        /// Records the top edge first so that the resize triggered by the files box keeps the top
        /// in place. Scrolling waits until Loaded priority, after layout has measured the rows.
        /// </summary>
        void OnFilesToggle(){
            pendingTop=window?.Top;
            filesExpanded=!filesExpanded;
            filesBox.Visibility=filesExpanded?Visibility.Visible:Visibility.Collapsed;
            RefreshFilesHeader();
            if(filesExpanded)filesBox.Dispatcher.BeginInvoke((Action)ScrollToActiveFile,DispatcherPriority.Loaded);
        }
        void ScrollToActiveFile(){
            // Finds the first running file; with none, the key is null and nothing scrolls.
            var key=fileStates.FirstOrDefault(kv=>kv.Value==1).Key;
            TextBlock[] row;
            if(key!=null&&fileRows.TryGetValue(key,out row)){try{row[1].BringIntoView();}catch{}}
        }
        /// <summary>
        /// The overall text is appended only when a non-empty string is given.
        /// </summary>
        public void SetProgressText(string s){
            var dispatcher=uiDispatcher;if(dispatcher==null)return;
            var overall=QUANOVIO.Shared.SplitRun.OverallText;
            if(overall!=null&&!string.IsNullOrEmpty(s))s=s+overall;
            var update=new Action(()=>{counterText.Text=s??C.p();});
            try{dispatcher.BeginInvoke(update);}catch{}
        }
        /// <summary>
        /// Clears Current, deletes the busy marker, saves the ETA, sets the gate and resets Undo.
        /// It then detaches the dispatcher so later reports do nothing, closes the window and shuts
        /// down the dispatcher on the UI thread, which ends Dispatcher.Run and the thread.
        /// </summary>
        public void Dispose(){
            if(ReferenceEquals(Current,this))Current=null;
            QUANOVIO.Shared.ShutdownAfter.DeleteBusyMarker(busyMarker);busyMarker=null;
            SaveEta();gate.Set();Undo.Reset();
            var dispatcher=uiDispatcher;uiDispatcher=null;
            if(dispatcher==null)return;
            try{dispatcher.BeginInvoke((Action)(()=>{try{window?.Close();}catch{}dispatcher.InvokeShutdown();}));}catch{}
        }
    }
}
