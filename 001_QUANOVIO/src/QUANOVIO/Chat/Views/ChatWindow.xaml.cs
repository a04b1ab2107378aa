/*
 * Runs a chat window in one of two modes: a list of rooms, or a single room opened from that list.
 * List mode gathers project, seen, saved and friend rooms, and polls all of them for unread counts
 * at most once per PeerCheckInterval. Double-click or Enter opens a room in its own room-mode
 * ChatWindow, which registers itself in the static OpenRoomWindows so the list stops polling and
 * leaving that room. Room mode loads history and polls the selected room for new messages; it also
 * handles sending text, images, views and issues, search, export, edit and delete. Server calls
 * run through ChatService on the thread pool, and results come back through Dispatcher.BeginInvoke
 * to Apply* methods that first check ownWasClosed and that the room is still current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QUANOVIO.FindView;
using QUANOVIO.Shared;

using System.Collections.ObjectModel;
using System.Windows.Threading;
using QUANOVIO.IssueRecord.Models;
using App.Failures;
using RevitBridge;
using AppSettings = App.Failures.AppSettings;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Chat.Views
{
    public partial class ChatWindow : Window
    {
        // Adaptive polling: 2 s while active, 15 s while the window is inactive;
        // after SettleIdle without activity polling pauses until the user resumes.
        private static readonly TimeSpan PollActive = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PollIdle = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan SettleIdle = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Only list-mode polling reads this interval; a room-mode window polls its one room on
        /// every timer tick that passes the guards in Poll.
        /// </summary>
        private static readonly TimeSpan PeerCheckInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Static registry keyed by room id and shared by every ChatWindow. A room-mode window adds
        /// itself in LoadRoomMode and removes itself on close, but only if the entry still points
        /// to it. List-mode code reads it to reuse an existing window and to leave those rooms out
        /// of its own polling and leaving.
        /// </summary>
        private static readonly Dictionary<string, ChatWindow> OpenRoomWindows = new Dictionary<string, ChatWindow>();
        /// <summary>
        /// Holds the active search term for bindings; ClearFind and a search with no hits reset it
        /// to null.
        /// </summary>
        public static readonly DependencyProperty FindTermProperty = DependencyProperty.Register("FindTerm", typeof(string), typeof(ChatWindow), new PropertyMetadata(null));

        /// <summary>
        /// Static hook shared by all windows; OnFriendsClick invokes it when set and swallows any
        /// exception it throws.
        /// </summary>
        public static Action FriendsRequested;

        /// <summary>
        /// Set in OnCloseCore and never cleared. Every dispatcher callback checks it, so results
        /// that arrive late do not touch a closed window.
        /// </summary>
        bool ownWasClosed;
        /// <summary>
        /// True from EndOwnPolling until ResumePolling. While it is set, Poll does nothing and
        /// NoteActivity records the time without restarting the timer. Only the resume button or
        /// OpenRoom ends the pause.
        /// </summary>
        bool ownSettling;
        /// <summary>
        /// Project room id passed to the list-mode constructor. LoadRooms adds it first and stores
        /// it as a seen room.
        /// </summary>
        readonly string autoJoin;
        readonly string autoJoinTitle;
        /// <summary>
        /// The single room a room-mode window shows. RoomMode only tests this for null, so it
        /// decides both the layout and the polling path.
        /// </summary>
        readonly ChatRoomItem roomRef;

        bool RoomMode
        {
            get { return roomRef != null; }
        }

        public static bool AnyRoomWindowOpen
        {
            get { return OpenRoomWindows.Count > 0; }
        }

        /// <summary>
        /// In room mode this holds only roomRef. In list mode it holds project, seen, saved and
        /// friend rooms, and every add checks Id first so no id appears twice.
        /// </summary>
        readonly ObservableCollection<ChatRoomItem> rooms = new ObservableCollection<ChatRoomItem>();
        /// <summary>
        /// Messages of the current room, oldest first: new messages are appended at the end, and
        /// older pages are inserted at index 0.
        /// </summary>
        readonly ObservableCollection<ChatMessage> messages = new ObservableCollection<ChatMessage>();
        /// <summary>
        /// Created here but only started and wired in CreateUITimer.
        /// </summary>
        readonly DispatcherTimer pollTimer = new DispatcherTimer();
        // UtcNow of the last activation/user input; after SettleIdle with no further activity
        // polling pauses until the user resumes it.
        DateTime lastActivityUtc = DateTime.UtcNow;
        // Rate limit on the all-rooms poll: at most once per PeerCheckInterval.
        DateTime lastPeerCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Stops polls from overlapping: it is set before a background poll and cleared when its
        /// result is applied, even if the window closed in the meantime.
        /// </summary>
        bool polling;
        /// <summary>
        /// Drives the visibility of the load-older button. It is derived from the server's More
        /// flag, or from Last when nothing was loaded.
        /// </summary>
        bool hasOlder;
        bool loadingOlder;
        /// <summary>
        /// While a search has hits, Poll returns early, so no new messages are appended during a
        /// find.
        /// </summary>
        bool findActive;

        /// <summary>
        /// Message ids returned by the last search, in the server's order. findIndex points at the
        /// hit being shown, and is -1 when there is none.
        /// </summary>
        List<long> findHits = new List<long>();
        int findIndex = -1;
        /// <summary>
        /// User names from the last successful room poll; the member count text and the members
        /// dialog read them.
        /// </summary>
        List<string> currentUsers = new List<string>();
        // Image bytes compress to progressively smaller attempts until they
        // fit the room's upload cap (longest side px, JPEG quality).
        private static readonly int[][] ImageShrinkSteps = new[] {
            new[] { 1600, 80 }, new[] { 1100, 70 }, new[] { 800, 60 }, new[] { 520, 55 } };
        // Remembers the last step that already fit; later uploads start from that step.
        static int lastFittingImageStep;
        /// <summary>
        /// ScrollViewer inside messageList, found on first use by MessageScroll and then kept.
        /// </summary>
        ScrollViewer messageScroll;
        /// <summary>
        /// Count of messages from others that arrived while the user was scrolled up. It drives the
        /// new-messages button, and clearing it saves the read mark.
        /// </summary>
        int newMessageCount;
        /// <summary>
        /// Frozen image waiting to be sent by the next SendCurrent, with the typed text as its
        /// caption.
        /// </summary>
        BitmapSource pendingImage;
        /// <summary>
        /// Re-entrancy guard so that several failed calls in a row open only one reconnect prompt.
        /// </summary>
        bool reconnectPromptOpen;

        /// <summary>
        /// Room-mode constructor: the window shows only this room object, the same instance held in
        /// the list window's collection.
        /// </summary>
        public ChatWindow(ChatRoomItem room) : this(null, null, room)
        {
        }

        /// <summary>
        /// List-mode constructor; projectRoom may be null or empty, in which case no room is
        /// auto-joined.
        /// </summary>
        public ChatWindow(string projectRoom, string projectTitle) : this(projectRoom, projectTitle, null)
        {
        }

        /// <summary>
        /// Both public constructors end here. roomRef must be assigned before ApplyMode, because
        /// ApplyMode branches on RoomMode, and ApplyMode must come after InitializeComponent
        /// because it sets named controls.
        /// </summary>
        private ChatWindow(string projectRoom, string projectTitle, ChatRoomItem room)
        {
            roomRef = room;
            autoJoin = projectRoom;
            // A blank project title falls back to a fixed default text.
            autoJoinTitle = string.IsNullOrWhiteSpace(projectTitle) ? Lang.T(Strings.Wp(), Strings.WQ()) : projectTitle;
            InitializeComponent();
            ApplyMode();
            FontScaler.Attach(this);
            ViewShare.EnsureEvent();
            ThemeManager.Initialize();
            // ThemeManager.ForWindow returns the dark flag for this window; the same value sets
            // both the brushes and the toggle button.
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
            ApplyLanguage();
            roomList.ItemsSource = rooms;
            messageList.ItemsSource = messages;
            displayNameBox.Text = ChatService.DisplayName;
            // Rooms are filled on Loaded rather than in the constructor; the room-mode path then
            // selects index 0, which starts the history load.
            Loaded += OnLoaded;
            Closed += OnClose;
        }

        private void ApplyMode()
        {
            // These three controls are hidden in both modes; room mode hides the link-project
            // button as well.
            projectLabel.Visibility = displayNameBox.Visibility = saveNameButton.Visibility = Visibility.Collapsed;
            if (RoomMode)
            {
                // Room mode collapses the room-list and middle columns to zero width, so only the
                // conversation column remains.
                leftColumn.MinWidth = 0;
                leftColumn.Width = new GridLength(0);
                middleColumn.Width = new GridLength(0);
                roomListHeader.Visibility = Visibility.Collapsed;
                columnSplitter.Visibility = Visibility.Collapsed;
                projectLabel.Visibility = displayNameBox.Visibility = saveNameButton.Visibility = linkProjectButton.Visibility = Visibility.Collapsed;
                titleText.Text = roomRef.Title;
                Title = roomRef.Title;
                MinWidth = 380;
                Width = 520;
                Height = 640;
                // Manual startup location lets OpenRoomWindow place the window through Left and
                // Top before Show.
                WindowStartupLocation = WindowStartupLocation.Manual;
                ShowInTaskbar = true;
                return;
            }
            // List mode gives the whole width to the room list and hides the conversation side
            // panel.
            leftColumn.Width = new GridLength(1, GridUnitType.Star);
            middleColumn.Width = new GridLength(0);
            rightColumn.Width = new GridLength(0);
            columnSplitter.Visibility = Visibility.Collapsed;
            sidePanelGrid.Visibility = Visibility.Collapsed;
            MinWidth = 320;
            Width = 360;
            Height = 620;
        }

        private void ApplyLanguage()
        {
            // Sets every label, tooltip and menu header from pairs of resource strings; it is
            // called once from the constructor.
            openRoomButton.Content = Lang.T(Strings.Wq(), Strings.WR());
            optionsButton.Content = Lang.T(Strings.jB(), Strings.eX());
            privacyButton.Content = Lang.T(Strings.Wr(), Strings.WS());
            projectLabel.Text = Lang.T(Strings.Ws(), Strings.BQ());
            roomHintText.Text = Lang.T(Strings.WT(), Strings.Wt());
            copyCodeButton.Content = Lang.T(Strings.PE(), Strings.Fx());
            deleteMessagesButton.Content = Lang.T(Strings.WU(), Strings.Cq());
            searchButton.ToolTip = Lang.T(Strings.Wu(), Strings.WV());
            closeFindButton.Content = Lang.T(Strings.HD(), Strings.Hd());
            exportButton.Content = Lang.T(Strings.Wv(), Strings.WW());
            insertImageMenuItem.Header = Lang.T(Strings.Ww(), Strings.WX());
            deleteMenuItem.Header = Lang.T(Strings.WU(), Strings.Cq());
            attachFileMenuItem.Header = Lang.T(Strings.Wx(), Strings.WY());
            attachViewMenuItem.Header = Lang.T(Strings.Wy(), Strings.WZ());
            // Two texts are stored as window resources under string keys, so templates that
            // reference those keys get them.
            Resources[Strings.Wz()] = Lang.T(Strings.wA(), Strings.wa());
            attachIssueMenuItem.Header = Lang.T(Strings.wB(), Strings.wb());
            Resources[Strings.wC()] = Lang.T(Strings.wc(), Strings.wD());
            emptyRoomsText.Text = Lang.T(Strings.wd(), Strings.wE());
            saveNameButton.Content = Lang.T(Strings.we(), Strings.wF());
            roomsHeading.Text = Lang.T(Strings.wf(), Strings.wG());
            createRoomButton.Content = Lang.T(Strings.wg(), Strings.wH());
            joinRoomButton.Content = Lang.T(Strings.wh(), Strings.wI());
            leaveRoomButton.Content = Lang.T(Strings.wi(), Strings.wJ());
            sendButton.Content = Lang.T(Strings.wj(), Strings.wK());
            messageInputBox.ToolTip = Lang.T(Strings.wk(), Strings.wL());
            // The initial status line is replaced by LoadRooms or by the first poll or history
            // result.
            SetStatus(Lang.T(Strings.wl(), Strings.wM()));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadRooms();
        }

        /// <summary>
        /// Builds the list in this order: the auto-joined project room, then seen rooms, then saved
        /// code rooms. Each add is skipped when the id is already present. For example, if the
        /// auto-joined room also appears in the seen list, only the first entry (with
        /// autoJoinTitle) is kept. Read marks are then applied, friend rooms are merged in the
        /// background, and the poll timer starts.
        /// </summary>
        private void LoadRooms()
        {
            if (RoomMode)
            {
                // Room mode takes a separate path and does not run the list-building steps below.
                LoadRoomMode();
                return;
            }
            if (!string.IsNullOrEmpty(autoJoin))
            {
                rooms.Add(new ChatRoomItem { Id = autoJoin, Title = autoJoinTitle, IsProject = true });
                AppSettings.SaveSeenRoom(autoJoin, autoJoinTitle);
            }
            foreach (string[] seen in AppSettings.LoadSeenRooms())
            {
                // Each seen entry is a two-element array: id at index 0, title at index 1.
                if (!rooms.Any(r => r.Id == seen[0]))
                    rooms.Add(new ChatRoomItem { Id = seen[0], Title = seen[1], IsProject = true });
            }
            foreach (string[] saved in AppSettings.LoadRooms())
            {
                // Saved entries store a room code at index 0; codes that ChatService.RoomIdForCode
                // cannot map to an id give null and are skipped.
                string id = ChatService.RoomIdForCode(saved[0]);
                if (id != null && !rooms.Any(r => r.Id == id))
                    rooms.Add(new ChatRoomItem { Id = id, Title = saved[1], IsProject = false });
            }
            // Read marks map a room id to the last message id the user has seen; rooms without a
            // mark keep their default Last.
            Dictionary<string, long> marks = AppSettings.LoadReadMarks();
            foreach (ChatRoomItem room in rooms)
            {
                long last;
                if (marks.TryGetValue(room.Id, out last))
                    room.Last = last;
            }
            SyncFriendRooms();
            UpdateRoomControls(null);
            SetStatus(rooms.Count > 0 ? Lang.T(Strings.wn(), Strings.wO()) : Lang.T(Strings.wm(), Strings.wN()));
            // Expired cache files are purged on the thread pool, and any exception is ignored so
            // loading is not affected.
            Task.Run(() =>
            {
                try { TempFileCache.PurgeExpired(); } catch { }
            });
            // Rooms exist before the timer starts, so the first tick already has something to
            // poll.
            CreateUITimer();
        }

        private void LoadRoomMode()
        {
            long last;
            // The read mark is loaded only while Last is still 0; a Last already advanced by the
            // list window's polling is kept.
            if (roomRef.Last == 0 && AppSettings.LoadReadMarks().TryGetValue(roomRef.Id, out last))
                roomRef.Last = last;
            rooms.Add(roomRef);
            // Registering here makes the list window stop polling this room and reuse this window
            // for later opens.
            OpenRoomWindows[roomRef.Id] = this;
            // The room object is shared with the list window, so title changes made there reach
            // this window through PropertyChanged.
            roomRef.PropertyChanged += RoomItemChanged;
            // Selecting index 0 raises OnRoomSelectionChanged, which opens the room on the server
            // and loads its history.
            roomList.SelectedIndex = 0;
            CreateUITimer();
        }

        private void RoomItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes whose property name equals Strings.rU() update the title, and the
            // update is posted to this window's dispatcher instead of running inline.
            if (e.PropertyName == Strings.rU() && roomRef != null)
                Dispatcher.BeginInvoke(new Action(ApplyRoomTitle));
        }

        private void ApplyRoomTitle()
        {
            titleText.Text = roomRef.Title;
            Title = roomRef.Title;
        }

        // A room opens in its own window, cascaded next to this one and kept on screen.
        private void OpenRoomWindow(ChatRoomItem room)
        {
            // A null room does nothing. If a loaded window for the id already exists, it is
            // restored instead of creating a second one.
            if (room == null) return;
            ChatWindow window;
            if (OpenRoomWindows.TryGetValue(room.Id, out window) && window.IsLoaded)
            {
                WindowHelper.Restore(window);
                return;
            }
            // Unread is cleared on the shared room object before the new window starts loading it.
            room.Unread = 0;
            window = new ChatWindow(room);
            try
            {
                // The new window gets this window's owner handle, not this window itself; failures
                // here are swallowed and the window still opens.
                WindowInteropHelper mine = new WindowInteropHelper(this);
                WindowInteropHelper child = new WindowInteropHelper(window);
                child.EnsureHandle();
                child.Owner = mine.Owner;
            }
            catch { }
            // Each window already open shifts the new one by 24 px. Example: this window at Left
            // 100 and ActualWidth 360 with two rooms open gives Left 100+360+8+48 = 516 and Top
            // shifted by 48.
            int offset = OpenRoomWindows.Count;
            window.Left = Left + ActualWidth + 8 + offset * 24;
            window.Top = Top + offset * 24;
            Rect area = SystemParameters.WorkArea;
            // If the window would pass the right edge of the work area, it is placed to the left
            // of this window instead, but not past area.Left.
            if (window.Left + window.Width > area.Right)
                window.Left = Math.Max(area.Left, Left - window.Width - 8 - offset * 24);
            // If the window would pass the bottom edge, it is moved up so its bottom meets the
            // work area, but not above area.Top.
            if (window.Top + window.Height > area.Bottom)
                window.Top = Math.Max(area.Top, area.Bottom - window.Height);
            window.Show();
        }

        private void OnRoomListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RoomMode) return;
            // Walks up the visual tree from the clicked element, so a double-click on empty list
            // space (no ListBoxItem above it) opens nothing.
            DependencyObject hit = e.OriginalSource as DependencyObject;
            while (hit != null && !(hit is ListBoxItem))
                hit = VisualTreeHelper.GetParent(hit);
            if (hit == null) return;
            OpenRoomWindow(Current);
        }

        private void OnRoomListKeyDown(object sender, KeyEventArgs e)
        {
            // Enter on the room list opens the selected room; the key is marked handled only when
            // a room was opened.
            if (RoomMode || e.Key != Key.Enter || Current == null) return;
            OpenRoomWindow(Current);
            e.Handled = true;
        }

        private void OnFriendsClick(object sender, RoutedEventArgs e)
        {
            try { FriendsRequested?.Invoke(); }
            catch { }
        }

        private void OnOptionsClick(object sender, RoutedEventArgs e)
        {
            // Opens options without reconnect mode; PromptReconnect uses the same dialog with
            // reconnect set.
            ShowOptions(false);
        }

        private void ShowOptions(bool reconnect)
        {
            try
            {
                // The dialog is modal, so the display name is read back only after it closes,
                // picking up any change made there. Any exception from either step is swallowed.
                new ChatOptionsWindow(reconnect) { Owner = this }.ShowDialog();
                displayNameBox.Text = ChatService.DisplayName;
            }
            catch { }
        }

        private void OnPrivacyClick(object sender, RoutedEventArgs e)
        {
            // Errors while showing the policy are swallowed and the window stays as it was.
            try { ChatPrivacyCommand.ShowPolicy(); }
            catch { }
        }

        private void CreateUITimer()
        {
            // Starts at the active cadence; UpdatePollCadence adjusts it on the first tick and on
            // later activity or state changes.
            pollTimer.Interval = PollActive;
            // Each tick calls Poll, which first recomputes the cadence and may pause polling.
            pollTimer.Tick += (s, e) => Poll();
            pollTimer.Start();
            Activated += (s, e) => OnActivated();
            // Key and mouse previews count as user activity for the idle timer, wherever they
            // happen in the window.
            PreviewKeyDown += (s, e) => NoteActivity();
            PreviewMouseDown += (s, e) => NoteActivity();
            // Minimising stops the timer through UpdatePollCadence; restoring raises StateChanged
            // again and restarts it.
            StateChanged += (s, e) => { NoteActivity(); UpdatePollCadence(); };
            Deactivated += (s, e) => UpdatePollCadence();
        }

        private void OnActivated()
        {
            NoteActivity();
            // Only a room-mode window clears unread state on activation, and only when the view is
            // already at the bottom, since those messages are then on screen.
            ChatRoomItem room = RoomMode ? Current : null;
            if (room != null && IsAtBottom())
            {
                room.Unread = 0;
                ClearNewMessages();
            }
        }

        private void NoteActivity()
        {
            // The time is always recorded, but while polling is paused activity does not restart
            // it; the user must resume explicitly.
            lastActivityUtc = DateTime.UtcNow;
            if (ownSettling)
                return;
            UpdatePollCadence();
        }

        private void UpdatePollCadence()
        {
            // After close the timer must stay stopped, so no cadence change is made.
            if (ownWasClosed)
                return;
            // A minimised or hidden window stops its timer entirely rather than polling slowly.
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                if (pollTimer.IsEnabled) pollTimer.Stop();
                return;
            }
            // Example: with SettleIdle at 5 minutes, a last activity 5 min 1 s ago ends polling
            // here; 4 min 59 s keeps it running.
            if (!ownSettling && DateTime.UtcNow - lastActivityUtc > SettleIdle) { EndOwnPolling(); return; }
            if (ownSettling) return;
            // Active windows poll at PollActive, inactive ones at PollIdle.
            TimeSpan want = IsActive ? PollActive : PollIdle;
            // The interval is assigned only when it differs, and the timer is started only when it
            // is not already running.
            if (pollTimer.Interval != want) pollTimer.Interval = want;
            if (!pollTimer.IsEnabled) pollTimer.Start();
        }

        private void EndOwnPolling()
        {
            // Setting the flag first makes any tick that is already queued return early in Poll.
            ownSettling = true;
            try { pollTimer.Stop(); }
            catch { }
            // The overlay's button gets the resume label and calls OnResumeClick.
            cancelButton.Content = Lang.T(Strings.wo(), Strings.wP());
            progressOverlay.Visibility = Visibility.Visible;
            SetStatus(Lang.T(Strings.wp(), Strings.wQ()));
            // Room ids are captured on the UI thread before Task.Run, because rooms is a UI-bound
            // collection.
            List<string> rids = RoomIds();
            Task.Run(() =>
            {
                // Each leave is attempted separately, so one failing room does not stop the
                // others.
                foreach (string rid in rids)
                    try { ChatService.Leave(rid); } catch { }
            });
        }

        private List<string> RoomIds()
        {
            // In list mode, rooms that have their own window are left out, because those windows
            // manage their own server membership. Example: rooms A, B, C with B open elsewhere
            // gives A and C.
            if (!RoomMode)
                return rooms.Where(r => !OpenRoomWindows.ContainsKey(r.Id)).Select(r => r.Id).ToList();
            return new List<string> { roomRef.Id };
        }

        private void OnResumeClick(object sender, RoutedEventArgs e)
        {
            ResumePolling();
        }

        private void ResumePolling()
        {
            // Reverses EndOwnPolling: hides the overlay and resets the idle clock so the next
            // cadence check does not pause again at once.
            ownSettling = false;
            progressOverlay.Visibility = Visibility.Collapsed;
            lastActivityUtc = DateTime.UtcNow;
            SetStatus(Lang.T(Strings.wq(), Strings.wR()));
            ChatRoomItem room = RoomMode ? Current : null;
            // Resetting the peer-check time lets the next list-mode tick poll all rooms at once
            // instead of waiting out the rest of PeerCheckInterval.
            if (!RoomMode)
                lastPeerCheckUtc = DateTime.MinValue;
            // Room mode re-opens its room on the server, since EndOwnPolling left it, and reloads
            // history to pick up what arrived during the pause.
            if (room != null)
            {
                string roomId = room.Id;
                string title = room.Title;
                Task.Run(() => ChatService.Open(roomId, title));
                LoadHistory(room);
            }
            // Resumes at the active cadence; the next tick's UpdatePollCadence lowers it again if
            // the window is inactive.
            pollTimer.Interval = PollActive;
            if (!pollTimer.IsEnabled) pollTimer.Start();
        }

        private void OnLinkProjectClick(object sender, RoutedEventArgs e)
        {
            NoteActivity();
            string title;
            // IssueShare.CurrentProjectRoom returns the open project's room id and title; an empty
            // id means there is no project to link.
            string projectRoom = IssueShare.CurrentProjectRoom(out title);
            if (string.IsNullOrEmpty(projectRoom))
            {
                SetStatus(Lang.T(Strings.wr(), Strings.wS()));
                return;
            }
            ChatRoomItem room = rooms.FirstOrDefault(r => r.Id == projectRoom);
            // A new project room is added and stored as seen; a known one only gets its title
            // refreshed.
            if (room == null)
            {
                room = new ChatRoomItem { Id = projectRoom, Title = title, IsProject = true };
                rooms.Add(room);
                AppSettings.SaveSeenRoom(projectRoom, title);
                SetStatus(Lang.T(Strings.Bv() + title + Strings.ws(), Strings.wT() + title + Strings.wt()));
                return;
            }
            room.Title = title;
            SetStatus(Lang.T(Strings.wU(), Strings.wu()));
        }

        private void SyncFriendRooms()
        {
            // Friend rooms are merged only in list mode and are fetched on the thread pool.
            if (RoomMode) return;
            Task.Run(new Action(LoadFriendRooms));
        }

        private void LoadFriendRooms()
        {
            // Runs on the thread pool: the listing and the read marks are loaded off the UI
            // thread, and only the merge into rooms runs on the dispatcher.
            ChatResult listing = ChatService.ListDmRooms();
            if (listing == null || !listing.Ok || listing.Friends == null) return;
            Dictionary<string, long> marks = AppSettings.LoadReadMarks();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The window may have closed while the listing was being fetched.
                if (ownWasClosed) return;
                foreach (ChatFriend friend in listing.Friends)
                {
                    if (string.IsNullOrEmpty(friend.Room)) continue;
                    ChatRoomItem room = rooms.FirstOrDefault(r => r.Id == friend.Room);
                    // A known room is only renamed, and only when the friend has a non-blank name;
                    // its unread state is left alone.
                    if (room != null)
                    {
                        if (!string.IsNullOrWhiteSpace(friend.Name))
                            room.Title = friend.Name;
                        continue;
                    }
                    room = new ChatRoomItem
                    {
                        Id = friend.Room,
                        Title = string.IsNullOrWhiteSpace(friend.Name) ? Lang.T(Strings.ZX(), Strings.cbS()) : friend.Name,
                        IsProject = false
                    };
                    long last;
                    if (marks.TryGetValue(friend.Room, out last))
                        room.Last = last;
                    // A new friend room is flagged with one unread rather than a count. Example:
                    // read mark 40 and friend.Last 42 gives Unread 1, not 2.
                    if (friend.Last > room.Last)
                        room.Unread = 1;
                    rooms.Add(room);
                }
            }));
        }

        /// <summary>
        /// Public entry for opening a room from outside. It resumes a paused window, adds the room
        /// when it is missing (using the title, or the id when the title is null), selects it and
        /// brings this window forward.
        /// </summary>
        public void OpenRoom(string roomId, string title)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            if (ownSettling) ResumePolling();
            ChatRoomItem room = rooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null)
            {
                room = new ChatRoomItem { Id = roomId, Title = title ?? roomId, IsProject = false };
                rooms.Add(room);
            }
            else if (!string.IsNullOrWhiteSpace(title))
            {
                room.Title = title;
            }
            roomList.SelectedItem = room;
            NoteActivity();
            WindowHelper.Restore(this);
            // A room-mode window stops after selecting; only the list window opens a separate room
            // window.
            if (RoomMode) return;
            OpenRoomWindow(room);
        }

        // On close: stop polling and leave the rooms in the background.
        private void OnClose(object s, EventArgs z)
        {
            // Closed is the single place where the window tears down; the work is in OnCloseCore.
            OnCloseCore();
        }

        void OnCloseCore()
        {
            // Set first so that dispatcher callbacks still queued return early.
            ownWasClosed = true;
            try { pollTimer.Stop(); } catch { }
            if (RoomMode)
            {
                ChatWindow open;
                // The registry entry is removed only if it still maps to this window, so a newer
                // window for the same id keeps its registration.
                if (OpenRoomWindows.TryGetValue(roomRef.Id, out open) && open == this)
                    OpenRoomWindows.Remove(roomRef.Id);
                // Unsubscribing stops the shared room object, which the list window keeps, from
                // calling into this closed window.
                roomRef.PropertyChanged -= RoomItemChanged;
            }
            // Computed after the registry entry is removed. A room window leaves its own room; the
            // list window leaves only rooms that have no window of their own.
            List<string> rids = RoomIds();
            Task.Run(() =>
            {
                foreach (string rid in rids)
                    try { ChatService.Leave(rid); } catch { }
            });
        }

        private ChatRoomItem Current
        {
            // The selected room, or null when nothing is selected; in room mode it is roomRef
            // after LoadRoomMode selects index 0.
            get { return roomList.SelectedItem as ChatRoomItem; }
        }

        private void Poll()
        {
            // Skips the tick while a poll is running, after close, or while paused; an active find
            // also blocks polling.
            if (polling || ownWasClosed || ownSettling) return;
            if (findActive) return;
            // Recomputing the cadence can pause polling, so the flag is checked again right after.
            UpdatePollCadence();
            if (ownSettling) return;
            if (!RoomMode)
            {
                PollAllRooms();
                return;
            }
            ChatRoomItem room = Current;
            if (room == null) return;
            polling = true;
            // Room id and Last are captured on the UI thread so the background call uses values
            // that stay the same during the request.
            string roomId = room.Id;
            long lastId = room.Last;
            Task.Run(() =>
            {
                ChatResult result = ChatService.Poll(roomId, lastId);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the closed check, so it is reset even when the
                    // result is thrown away.
                    polling = false;
                    if (ownWasClosed) return;
                    ChatRoomItem current = Current;
                    // The result is applied only if the same room is still selected.
                    if (current != null && current.Id == roomId)
                        ApplyPoll(current, result);
                }));
            });
        }

        private void PollAllRooms()
        {
            // Rate-limits list-mode polling; the time is stored before the work starts, so a
            // failing poll does not retry until the interval has passed again.
            if (DateTime.UtcNow - lastPeerCheckUtc < PeerCheckInterval) return;
            lastPeerCheckUtc = DateTime.UtcNow;
            // Each all-rooms poll also refreshes the friend rooms.
            SyncFriendRooms();
            // Snapshot of id and Last for the rooms that have no window of their own, taken on the
            // UI thread for the background loop.
            List<LastRecord<string, long>> watch = rooms
                .Where(r => !OpenRoomWindows.ContainsKey(r.Id))
                .Select(r => new LastRecord<string, long>(r.Id, r.Last))
                .ToList();
            // With nothing to watch, the status is updated and the polling flag is never set.
            if (watch.Count == 0)
            {
                SetStatus(Lang.T(Strings.wV(), Strings.wv()));
                return;
            }
            polling = true;
            Task.Run(() =>
            {
                List<Tuple<string, ChatResult>> results = new List<Tuple<string, ChatResult>>();
                // Rooms are polled one after another; a room whose call throws is simply missing
                // from the results.
                foreach (LastRecord<string, long> entry in watch)
                {
                    try { results.Add(Tuple.Create(entry.Id, ChatService.Poll(entry.Id, entry.Last))); }
                    catch { }
                }
                Dispatcher.BeginInvoke(new Action(() => ApplyBatchResults(results)));
            });
        }

        private void ApplyBatchResults(List<Tuple<string, ChatResult>> results)
        {
            // The flag is cleared before the closed check so that polling can continue if the
            // window is still alive.
            polling = false;
            if (ownWasClosed) return;
            bool failed = false;
            foreach (Tuple<string, ChatResult> entry in results)
            {
                // Rooms removed from the list while the poll ran, and rooms that gave no result,
                // are skipped.
                ChatRoomItem room = rooms.FirstOrDefault(r => r.Id == entry.Item1);
                if (room == null || entry.Item2 == null) continue;
                if (!entry.Item2.Ok)
                {
                    failed = true;
                }
                else if (!OpenRoomWindows.ContainsKey(room.Id))
                {
                    List<ChatMessage> msgs = entry.Item2.Msgs;
                    if (msgs != null && msgs.Count > 0)
                    {
                        // Only messages from others add to Unread. Example: Last 10 and messages
                        // 11, 12, 13 with 12 being mine gives Unread +2, and Last becomes the
                        // server's Last.
                        int fresh = msgs.Count(m => !m.IsMine);
                        if (fresh > 0) room.Unread += fresh;
                        room.Last = entry.Item2.Last;
                    }
                }
            }
            // When any room failed, the status shows the error of the first failed result.
            Tuple<string, ChatResult> firstFailure = results.FirstOrDefault(t => t.Item2 != null && !t.Item2.Ok);
            SetStatus(failed && firstFailure != null ? ErrorText(firstFailure.Item2.Error) : Lang.T(Strings.wV(), Strings.wv()));
        }

        private void ApplyPoll(ChatRoomItem room, ChatResult result)
        {
            if (result == null) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                return;
            }
            // A different Rev means messages already shown may have changed on the server, so the
            // whole history is reloaded instead of appending.
            if (result.Rev != room.Rev)
            {
                room.Rev = result.Rev;
                LoadHistory(room);
                return;
            }
            // Whether the view was at the bottom is read before appending, since appending makes
            // the content taller.
            bool atBottom = IsAtBottom();
            // The room counts as seen only when this window is active, visible, not minimised and
            // not paused.
            bool seen = IsActive && WindowState != WindowState.Minimized && IsVisible && !ownSettling;
            if (seen) room.Unread = 0;
            if (result.Msgs != null && result.Msgs.Count > 0)
            {
                foreach (ChatMessage message in result.Msgs)
                    AppendMessage(message);
                // Pictures load in the background after the messages are added, and fill in later.
                LoadPictures(result.Msgs);
                room.Last = result.Last;
                int fresh = result.Msgs.Count(x => !x.IsMine);
                // The read mark is saved only when the user is both looking at the window and at
                // the bottom; otherwise messages from others add to the new-messages button, and
                // also to Unread when the window is not seen.
                if (seen && atBottom)
                {
                    ScrollToBottom();
                    AppSettings.SaveReadMark(room.Id, room.Last);
                }
                else if (fresh > 0)
                {
                    newMessageCount += fresh;
                    UpdateNewMessagesButton();
                    if (!seen) room.Unread += fresh;
                }
            }
            // A missing user list becomes empty; the count text then shows its zero-members form.
            currentUsers = result.Users ?? new List<string>();
            int count = currentUsers.Count;
            memberCountText.Text = count == 0
                ? Lang.T(Strings.wx(), Strings.wY())
                : Lang.T(Strings.wW() + count.ToString() + Strings.ww(), Strings.wX() + count.ToString());
            SetStatus(Lang.T(Strings.wV(), Strings.wv()));
        }

        private void AppendMessage(ChatMessage message)
        {
            ChatMessage previous = messages.Count > 0 ? messages[messages.Count - 1] : null;
            // A day header is set only on the first message of a local day. Example: previous
            // message Monday 23:50, new message Tuesday 00:05, so the new one gets a header.
            message.DayHeader = previous == null || previous.LocalDay != message.LocalDay
                ? message.LocalTime.ToString(Lang.T(Strings.wy(), Strings.wZ()))
                : null;
            messages.Add(message);
        }

        private void RebuildDayHeaders()
        {
            // Recomputes the headers over the whole list after older messages are prepended,
            // because the first message of each day may have changed.
            ChatMessage previous = null;
            foreach (ChatMessage message in messages)
            {
                message.DayHeader = previous == null || previous.LocalDay != message.LocalDay
                    ? message.LocalTime.ToString(Lang.T(Strings.wy(), Strings.wZ()))
                    : null;
                previous = message;
            }
            // Refreshes the list items so the recomputed headers are displayed.
            messageList.Items.Refresh();
        }

        private void UpdateLoadOlderButton()
        {
            // Returns quietly when the named button is not available.
            if (loadOlderButton == null) return;
            loadOlderButton.Content = loadingOlder ? Lang.T(Strings.rG(), Strings.rg()) : Lang.T(Strings.wz(), Strings.XA());
            loadOlderButton.IsEnabled = !loadingOlder;
            loadOlderButton.Visibility = hasOlder ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnLoadOlderClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null || loadingOlder) return;
            NoteActivity();
            loadingOlder = true;
            UpdateLoadOlderButton();
            string roomId = room.Id;
            // The oldest message shown is the anchor for the page. With an empty list, beforeId is
            // 0 and the latest 50 are loaded instead.
            long beforeId = messages.Count > 0 ? messages[0].Id : 0;
            Task.Run(() =>
            {
                ChatResult result = beforeId > 0 ? ChatService.HistoryBefore(roomId, beforeId, 50) : ChatService.History(roomId, 50);
                Dispatcher.BeginInvoke(new Action(() => ApplyOlderMessages(roomId, result)));
            });
        }

        private void ApplyOlderMessages(string roomId, ChatResult result)
        {
            // The loading flag is cleared first, so the button becomes usable again on every path
            // below.
            loadingOlder = false;
            if (ownWasClosed) return;
            ChatRoomItem room = Current;
            // The result is dropped if the user switched rooms meanwhile; the button is still
            // refreshed.
            if (room == null || room.Id != roomId)
            {
                UpdateLoadOlderButton();
                return;
            }
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                UpdateLoadOlderButton();
                return;
            }
            if (result.Msgs != null && result.Msgs.Count > 0)
            {
                // Inserting at index 0 from last to first keeps the order. Example: a page [5, 6,
                // 7] is inserted as 7, then 6, then 5, so the list starts 5, 6, 7.
                for (int i = result.Msgs.Count - 1; i >= 0; i--)
                    messages.Insert(0, result.Msgs[i]);
                RebuildDayHeaders();
                LoadPictures(result.Msgs);
            }
            // The server's More flag decides whether older pages remain.
            hasOlder = result.More != 0;
            UpdateLoadOlderButton();
            MarkLoadedFrom(room);
        }

        private void MarkLoadedFrom(ChatRoomItem room)
        {
            if (room == null) return;
            // LoadedFrom records the oldest id on screen, or 0 when empty; LoadHistory later
            // reloads from that same point.
            room.LoadedFrom = messages.Count > 0 ? messages[0].Id : 0;
        }

        public string FindTerm
        {
            get { return (string)GetValue(FindTermProperty); }
            set { SetValue(FindTermProperty, value); }
        }

        private void OnSearchClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // The prompt allows up to 60 characters and starts with the current term; null means
            // the user cancelled.
            string term = Prompt(Lang.T(Strings.Wu(), Strings.WV()), Lang.T(Strings.Xa(), Strings.XB()), FindTerm ?? string.Empty, 60);
            if (term == null) return;
            term = term.Trim();
            if (term.Length == 0)
            {
                ClearFind();
                return;
            }
            NoteActivity();
            SetStatus(Lang.T(Strings.Xb(), Strings.XC()));
            string roomId = room.Id;
            Task.Run(() =>
            {
                // The search runs on the thread pool and asks for up to 200 hits.
                ChatResult result = ChatService.Search(roomId, term, 200);
                Dispatcher.BeginInvoke(new Action(() => ApplySearchResults(roomId, term, result)));
            });
        }

        private void ApplySearchResults(string roomId, string term, ChatResult result)
        {
            // Results are dropped if the window closed or another room was selected.
            if (ownWasClosed) return;
            ChatRoomItem room = Current;
            if (room == null || room.Id != roomId) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                return;
            }
            findHits = (result.Msgs ?? new List<ChatMessage>()).Select(m => m.Id).ToList();
            // With no hits the find bar is closed and polling, which findActive blocks, continues.
            if (findHits.Count == 0)
            {
                findActive = false;
                findBar.Visibility = Visibility.Collapsed;
                FindTerm = null;
                SetStatus(Lang.T(Strings.Bv() + term + Strings.cbs(), Strings.cbT() + term + Strings.NI()));
                return;
            }
            findActive = true;
            FindTerm = term;
            findBar.Visibility = Visibility.Visible;
            // Navigation starts at the last entry of findHits.
            findIndex = findHits.Count - 1;
            ShowCurrentMatch();
        }

        private void OnPreviousMatchClick(object sender, RoutedEventArgs e)
        {
            if (findHits.Count == 0) return;
            // Moves back with wrap-around. Example: 3 hits at index 0 gives (0 - 1 + 3) % 3 = 2.
            findIndex = (findIndex - 1 + findHits.Count) % findHits.Count;
            ShowCurrentMatch();
        }

        private void OnNextMatchClick(object sender, RoutedEventArgs e)
        {
            if (findHits.Count == 0) return;
            // Moves forward with wrap-around, so after the last hit comes index 0.
            findIndex = (findIndex + 1) % findHits.Count;
            ShowCurrentMatch();
        }

        private void UpdateFindCount()
        {
            // The position counts from the end of findHits. Example: 5 hits at index 4 shows 1 of
            // 5; index 0 shows 5 of 5.
            int position = findHits.Count - findIndex;
            findCountText.Text = string.Format(Lang.T(Strings.Xc(), Strings.Xc()), FindTerm, position, findHits.Count);
        }

        private void ShowCurrentMatch()
        {
            // An index out of range does nothing, which covers -1 after ClearFind.
            if (findIndex < 0 || findIndex >= findHits.Count) return;
            UpdateFindCount();
            long messageId = findHits[findIndex];
            ChatMessage hit = messages.FirstOrDefault(m => m.Id == messageId);
            // A hit that is already loaded is only selected and scrolled into view; otherwise the
            // messages around it are fetched.
            if (hit != null)
            {
                messageList.SelectedItem = hit;
                messageList.ScrollIntoView(hit);
                NoteActivity();
                return;
            }
            LoadMessageContext(messageId);
        }

        private void LoadMessageContext(long messageId)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            SetStatus(Lang.T(Strings.rG(), Strings.rg()));
            string roomId = room.Id;
            Task.Run(() =>
            {
                // Up to 25 messages before messageId + 1 and up to 25 after messageId are fetched
                // on the thread pool; ApplyMessageContext then looks for messageId in the combined
                // list.
                ChatResult before = ChatService.HistoryBefore(roomId, messageId + 1, 25);
                ChatResult after = ChatService.HistoryAfter(roomId, messageId, 25);
                Dispatcher.BeginInvoke(new Action(() => ApplyMessageContext(roomId, messageId, before, after)));
            });
        }

        private void ApplyMessageContext(string roomId, long messageId, ChatResult before, ChatResult after)
        {
            if (ownWasClosed) return;
            ChatRoomItem room = Current;
            if (room == null || room.Id != roomId) return;
            // Only the before-half must succeed; a failed or missing after-half just leaves newer
            // messages out.
            if (!before.Ok)
            {
                SetStatus(ErrorText(before.Error));
                return;
            }
            // The loaded history is replaced by the context window, and LoadedFrom moves to its
            // oldest message, so a later LoadHistory reloads from there.
            messages.Clear();
            if (before.Msgs != null)
                foreach (ChatMessage message in before.Msgs)
                    AppendMessage(message);
            if (after != null && after.Ok && after.Msgs != null)
                foreach (ChatMessage message in after.Msgs)
                    AppendMessage(message);
            LoadPictures(before.Msgs);
            if (after != null)
                LoadPictures(after.Msgs);
            // hasOlder follows the before-page's More flag, so older messages can still be paged
            // in from the context.
            hasOlder = before.More != 0;
            UpdateLoadOlderButton();
            MarkLoadedFrom(room);
            // If the hit is not in the returned range, nothing is selected and the list stays
            // where it is.
            ChatMessage target = messages.FirstOrDefault(m => m.Id == messageId);
            if (target != null)
            {
                messageList.SelectedItem = target;
                messageList.ScrollIntoView(target);
            }
            SetStatus(Lang.T(Strings.wV(), Strings.wv()));
        }

        private void OnCloseFindClick(object sender, RoutedEventArgs e)
        {
            ClearFind();
        }

        private static string DefaultRoomName()
        {
            // The default room name is the current file name, cut to 40 characters to match the
            // create prompt's limit, or a fixed default when it is blank.
            string name = IssueShare.CurrentFileName();
            if (string.IsNullOrWhiteSpace(name))
                return Lang.T(Strings.XD(), Strings.Xd());
            if (name.Length > 40)
                name = name.Substring(0, 40);
            return name;
        }

        private void OnMembersClick(object sender, RoutedEventArgs e)
        {
            NoteActivity();
            ChatRoomItem room = Current;
            if (room == null) return;
            // With no user list from polling yet, an information message is shown instead of an
            // empty list.
            if (currentUsers.Count == 0)
            {
                Msg.Show(this, Lang.T(Strings.XE(), Strings.Xe()), Lang.T(Strings.XF(), Strings.Xf()));
                return;
            }
            StringBuilder sb = new StringBuilder();
            string me = ChatService.DisplayName;
            foreach (string user in currentUsers)
            {
                sb.Append(Strings.aG()).Append(user);
                // The user's own name is marked by exact, case-sensitive comparison with the
                // display name.
                if (string.Equals(user, me, StringComparison.Ordinal))
                    sb.Append(Lang.T(Strings.XG(), Strings.Xg()));
                sb.AppendLine();
            }
            Msg.Show(this, sb.ToString().TrimEnd(), string.Format(Lang.T(Strings.XH(), Strings.Xh()), currentUsers.Count, room.Title));
        }

        private void ClearFind()
        {
            // Clearing findActive lets Poll run again on the next tick.
            findActive = false;
            findHits.Clear();
            findIndex = -1;
            FindTerm = null;
            findBar.Visibility = Visibility.Collapsed;
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // The suggested file name is the sanitised room title, a separator and the current
            // local time in the format Strings.XJ().
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Lang.T(Strings.XI(), Strings.Xi()),
                FileName = SafeFileName(room.Title) + Strings.BT() + DateTime.Now.ToString(Strings.XJ()),
                DefaultExt = Strings.RQ(),
                Filter = Lang.T(Strings.Xj(), Strings.XK())
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            NoteActivity();
            exportButton.IsEnabled = false;
            SetStatus(Lang.T(Strings.Xk(), Strings.XL()));
            string roomId = room.Id;
            string roomTitle = room.Title;
            string filePath = dialog.FileName;
            // The chosen file's extension decides the format: a match with Strings.Xl() writes
            // CSV, anything else writes plain text.
            bool isCsv = filePath.EndsWith(Strings.Xl(), StringComparison.OrdinalIgnoreCase);
            Task.Run(() =>
            {
                string error = null;
                int count = 0;
                try
                {
                    // Loads the full history on the thread pool; the file is written only when no
                    // error came back, and an exception from either step becomes the error text.
                    List<ChatMessage> all = LoadFullHistory(roomId, out error);
                    if (error == null)
                    {
                        count = all.Count;
                        WriteExport(filePath, roomTitle, all, isCsv);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                Dispatcher.BeginInvoke(new Action(() => ApplyExportResult(filePath, error, count)));
            });
        }

        private void ApplyExportResult(string filePath, string error, int count)
        {
            // The button is re-enabled before the closed check, so its state is restored on every
            // path.
            exportButton.IsEnabled = true;
            if (ownWasClosed) return;
            if (error != null)
            {
                SetStatus(Lang.T(Strings.cbt(), Strings.cbU()) + error);
                return;
            }
            SetStatus(string.Format(Lang.T(Strings.cbu(), Strings.cbV()), count));
            // On success the exported file is opened through the shell; failure to open it is
            // ignored.
            try { Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true }); }
            catch { }
        }

        private static List<ChatMessage> LoadFullHistory(string roomId, out string error)
        {
            error = null;
            List<ChatMessage> all = new List<ChatMessage>();
            // Starts with the latest 100 messages, then pages backwards 100 at a time from the
            // oldest message collected.
            ChatResult page = ChatService.History(roomId, 100);
            if (!page.Ok)
            {
                error = page.Error;
                return all;
            }
            if (page.Msgs != null)
                all.AddRange(page.Msgs);
            int pages = 0;
            // Stops when the server reports no more messages, a page is empty, a request fails, or
            // after 100 extra pages. That caps the export at 101 requests, at most 10,100
            // messages.
            while (page.More != 0 && all.Count > 0 && pages++ < 100)
            {
                page = ChatService.HistoryBefore(roomId, all[0].Id, 100);
                // On failure the partial list is returned with error set, and OnExportClick then
                // writes nothing.
                if (!page.Ok)
                {
                    error = page.Error;
                    break;
                }
                if (page.Msgs == null || page.Msgs.Count == 0)
                    break;
                // Each older page is inserted at the front, so the final list stays oldest first.
                all.InsertRange(0, page.Msgs);
            }
            return all;
        }

        private static void WriteExport(string filePath, string roomTitle, List<ChatMessage> all, bool csv)
        {
            StringBuilder sb = new StringBuilder();
            if (csv)
            {
                // CSV: one header line, then one row per message with date, time, sender and text,
                // each field quoted by CsvQuote.
                sb.AppendLine(Strings.XM());
                foreach (ChatMessage message in all)
                {
                    DateTime time = message.LocalTime;
                    sb.Append(CsvQuote(time.ToString(Strings.kr()))).Append(',')
                      .Append(CsvQuote(time.ToString(Strings.QY()))).Append(',')
                      .Append(CsvQuote(message.Who)).Append(',')
                      .Append(CsvQuote(ExportText(message))).AppendLine();
                }
            }
            else
            {
                // Plain text: title, export-time line and message count, then a heading before
                // each new local day and one line per message.
                sb.AppendLine(roomTitle);
                sb.AppendLine(Lang.T(Strings.Xm(), Strings.XN()) + DateTime.Now.ToString(Strings.Xn()));
                sb.AppendLine(string.Format(Lang.T(Strings.XO(), Strings.Xo()), all.Count));
                sb.AppendLine();
                // Starting from DateTime.MinValue ensures the first message always writes a day
                // heading.
                DateTime day = DateTime.MinValue;
                foreach (ChatMessage message in all)
                {
                    DateTime time = message.LocalTime;
                    if (time.Date != day)
                    {
                        day = time.Date;
                        sb.AppendLine();
                        sb.AppendLine(Strings.XP() + time.ToString(Lang.T(Strings.wy(), Strings.wZ())) + Strings.Xp());
                    }
                    sb.Append('[').Append(time.ToString(Strings.QY())).Append(Strings.XQ()).Append(message.Who).Append(Strings.cM()).AppendLine(ExportText(message));
                }
            }
            // Written with a UTF-8 encoder that emits a byte-order mark.
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        private static string ExportText(ChatMessage message)
        {
            string text = message.Body ?? string.Empty;
            // An image message exports a placeholder text instead of its body; an issue message
            // gets a prefix before its body.
            if (message.IsImage)
                text = Lang.T(Strings.vH(), Strings.vh());
            else if (message.IsIssue)
                text = Lang.T(Strings.Xq(), Strings.XR()) + text;
            // A non-zero Edited value appends an edited marker to the text.
            if (message.Edited != 0)
                text += Lang.T(Strings.vG(), Strings.vg());
            return text.Replace(Strings.ab(), Strings.gI()).Replace(Strings.aC(), Strings.gI());
        }

        private static string CsvQuote(string value)
        {
            // A null value becomes an empty quoted field.
            value = value ?? string.Empty;
            return Strings.aF() + value.Replace(Strings.aF(), Strings.rO()) + Strings.aF();
        }

        private static string SafeFileName(string name)
        {
            // Each character invalid in a Windows file name is replaced by '_'. Example: "A/B"
            // becomes "A_B".
            StringBuilder sb = new StringBuilder();
            string source = name ?? Strings.Vw();
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in source)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            // A result that is empty after trimming, like a null name, falls back to Strings.Vw().
            string result = sb.ToString().Trim();
            if (result.Length != 0)
                return result;
            return Strings.Vw();
        }

        private static string PicCacheDir
        {
            // Pictures share the directory of TempFileCache, so LoadRooms' purge and a room leave
            // also clear cached pictures there.
            get { return TempFileCache.Dir; }
        }

        private void LoadPictures(IEnumerable<ChatMessage> list)
        {
            if (list == null) return;
            foreach (ChatMessage message in list)
            {
                // Only image messages without a decoded Picture are fetched, so repeated calls for
                // the same messages skip those already loaded.
                if (message.IsImage && message.Picture == null)
                    LoadPicture(message);
            }
        }

        // Pictures come from the local cache when present, else from the server (and are cached).
        private void LoadPicture(ChatMessage message)
        {
            // The payload is read on the UI thread before the background task starts.
            string payload = message.Payload;
            Task.Run(() =>
            {
                byte[] bytes = null;
                try
                {
                    Directory.CreateDirectory(PicCacheDir);
                    // The payload maps to one flat file in the cache directory by replacing both
                    // kinds of slash. Example: "a/b.jpg" becomes "a_b.jpg".
                    string path = Path.Combine(PicCacheDir, payload.Replace('/', '_').Replace('\\', '_'));
                    if (File.Exists(path))
                    {
                        bytes = File.ReadAllBytes(path);
                    }
                    else
                    {
                        bytes = ChatService.DownloadImage(payload);
                        // Only a non-empty download is written to the cache.
                        if (bytes != null && bytes.Length != 0)
                            File.WriteAllBytes(path, bytes);
                    }
                }
                catch { }
                // Any failure, or no bytes, leaves the message without a picture and shows
                // nothing.
                if (bytes == null || bytes.Length == 0) return;
                Dispatcher.BeginInvoke(new Action(() => ApplyDownloadedImage(message, bytes)));
            });
        }

        private void ApplyDownloadedImage(ChatMessage message, byte[] bytes)
        {
            if (ownWasClosed) return;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image usable
                // from any thread; a decode error is ignored.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                // The template is expected to show the picture from Message.Picture once it is
                // set.
                message.Picture = image;
            }
            catch { }
        }

        private void OnPictureClick(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            ChatMessage message = element != null ? element.Tag as ChatMessage : null;
            if (message == null || !message.IsImage) return;
            try
            {
                // Opens the cached file with the default viewer, but only if it was already
                // downloaded; errors are ignored.
                string path = Path.Combine(PicCacheDir, message.Payload.Replace('/', '_').Replace('\\', '_'));
                if (File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch { }
        }

        private void PickImageFile()
        {
            // Without a selected room there is nothing to attach to.
            if (Current == null) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = Lang.T(Strings.Xr(), Strings.XS()),
                Filter = Lang.T(Strings.Xs(), Strings.XT()),
                Multiselect = false
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the file during EndInit, so the image no longer depends on the
                // source file afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(dialog.FileName);
                image.EndInit();
                StageImage(image);
            }
            catch
            {
                // Any load error shows one status message instead of an exception.
                SetStatus(Lang.T(Strings.Xt(), Strings.XU()));
            }
        }

        private bool PasteClipboardImage()
        {
            try
            {
                // Returns false when the clipboard holds no image, so Ctrl+V can fall through to a
                // normal text paste.
                if (!Clipboard.ContainsImage()) return false;
                BitmapSource image = Clipboard.GetImage();
                if (image == null) return false;
                StageImage(image);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static BitmapSource Frozen(BitmapSource image)
        {
            // Returns the image itself when it is already frozen or can be frozen. Otherwise it
            // copies it into a WriteableBitmap and freezes the copy, because encoding later
            // happens on the thread pool.
            if (image.IsFrozen) return image;
            if (image.CanFreeze)
            {
                image.Freeze();
                return image;
            }
            WriteableBitmap copy = new WriteableBitmap(image);
            copy.Freeze();
            return copy;
        }

        private void UploadImage(BitmapSource image, string caption = null)
        {
            ChatRoomItem room = Current;
            if (room == null || image == null) return;
            try
            {
                // An image that cannot be frozen is reported as an image error and not uploaded.
                image = Frozen(image);
            }
            catch
            {
                SetStatus(Lang.T(Strings.Xu(), Strings.XV()));
                return;
            }
            NoteActivity();
            ScrollToBottom();
            ClearNewMessages();
            SetStatus(Lang.T(Strings.Xv(), Strings.XW()));
            // The send button stays disabled until ApplyUploadResult, which prevents a second send
            // during the upload.
            sendButton.IsEnabled = false;
            string roomId = room.Id;
            BitmapSource frozen = image;
            Task.Run(() =>
            {
                ChatResult upload = null;
                ChatResult send = null;
                bool downscaled = false;
                bool encodeFailed = false;
                // Tries the shrink steps from the last one that fitted. A successful upload
                // remembers its step, and a failure stops unless ChatService.LooksBlocked treats
                // it as retryable at a smaller size. Example: start at step 0, 1600 px rejected as
                // blocked, 1100 px accepted, so step 1 is stored and later uploads start at 1100
                // px.
                for (int step = lastFittingImageStep; step < ImageShrinkSteps.Length; step++)
                {
                    byte[] bytes = null;
                    try { bytes = EncodeJpeg(frozen, ImageShrinkSteps[step][0], ImageShrinkSteps[step][1]); }
                    catch { }
                    // An encode that throws or gives no bytes ends the loop and is reported as an
                    // encoding failure.
                    if (bytes == null || bytes.Length == 0)
                    {
                        encodeFailed = true;
                        break;
                    }
                    upload = ChatService.UploadImage(roomId, bytes, Strings.cbv());
                    if (upload != null && upload.Ok)
                    {
                        // downscaled is set only when a step smaller than the remembered one was
                        // needed, and the status then says so.
                        if (step > lastFittingImageStep) downscaled = true;
                        lastFittingImageStep = step;
                        break;
                    }
                    if (!ChatService.LooksBlocked(upload))
                        break;
                }
                // The message is sent only after an upload succeeded and returned a key; it refers
                // to the upload through that key.
                if (upload != null && upload.Ok && !string.IsNullOrEmpty(upload.Key))
                    send = ChatService.SendAttachment(roomId, Lang.T(Strings.vH(), Strings.vh()), Strings.ve(), upload.Key);
                Dispatcher.BeginInvoke(new Action(() => ApplyUploadResult(caption, encodeFailed, upload, send, downscaled)));
            });
        }

        private void ApplyUploadResult(string caption, bool encodeFailed, ChatResult upload, ChatResult send, bool downscaled)
        {
            // Re-enabled before the closed check, so it is restored on every path.
            sendButton.IsEnabled = true;
            if (ownWasClosed) return;
            if (encodeFailed)
            {
                SetStatus(Lang.T(Strings.Xu(), Strings.XV()));
                return;
            }
            if (upload == null || !upload.Ok)
            {
                SetStatus(DescribeUploadError(upload));
                return;
            }
            if (send == null || !send.Ok)
            {
                SetStatus(DescribeError(send));
                // A send failure with error code Strings.Xy() also opens the reconnect prompt.
                if (send != null && send.Error == Strings.Xy())
                    PromptReconnect();
                return;
            }
            if (downscaled)
                SetStatus(Lang.T(Strings.cbW(), Strings.cbw()));
            // The caption goes out as a separate text message after the image, and only if it is
            // non-empty.
            if (!string.IsNullOrEmpty(caption))
                SendText(caption);
            // Polls at once so the new message appears without waiting for the next tick.
            Poll();
        }

        private static byte[] EncodeJpeg(BitmapSource source, int maxSide, int quality)
        {
            double width = source.PixelWidth;
            double height = source.PixelHeight;
            // The longer side is scaled down to maxSide and images are never enlarged. Example:
            // 4000x3000 with maxSide 1600 gives scale 0.4, so 1600x1200; 800x600 stays as it is.
            double scale = Math.Min(1d, maxSide / Math.Max(width, height));
            BitmapSource scaled = source;
            if (scale < 1d)
            {
                TransformedBitmap resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                resized.Freeze();
                scaled = resized;
            }
            // QualityLevel is the JPEG quality from the step table; one frame is encoded into
            // memory and returned as bytes.
            JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private string DescribeError(ChatResult result)
        {
            // A null result is described as the error code Strings.WE().
            if (result == null)
                return ErrorText(Strings.WE());
            string text = ErrorText(result.Error);
            // Server detail, when present, is appended to the mapped error text between
            // Strings.gn() and Strings.bA().
            if (!string.IsNullOrEmpty(result.Detail))
                return text + Strings.gn() + result.Detail + Strings.bA();
            return text;
        }

        private string DescribeUploadError(ChatResult result)
        {
            // An upload whose error is Strings.WE() and whose detail starts with Strings.We() gets
            // its own upload message; every other case falls back to DescribeError.
            if (result != null && !result.Ok && result.Error == Strings.WE() && !string.IsNullOrEmpty(result.Detail) && result.Detail.StartsWith(Strings.We()))
                return Lang.T(Strings.Xw(), Strings.XX()) + Strings.gn() + result.Detail + Strings.bA();
            return DescribeError(result);
        }

        private string ErrorText(string error)
        {
            // Four known error codes map to their own texts; any other code is shown after a
            // generic prefix, and null shows Strings.cm().
            if (error == Strings.Xx())
                return Lang.T(Strings.XZ(), Strings.Xz());
            if (error == Strings.WE())
                return Lang.T(Strings.xA(), Strings.xa());
            if (error == Strings.XY())
                return Lang.T(Strings.xB(), Strings.xb());
            if (error == Strings.Xy())
                return Lang.T(Strings.xC(), Strings.xc());
            return Lang.T(Strings.xD(), Strings.xd()) + (error ?? Strings.cm());
        }

        private void SetStatus(string text)
        {
            statusText.Text = text;
        }

        private ScrollViewer MessageScroll()
        {
            if (messageScroll != null)
                return messageScroll;
            // Follows the first child at each level of the list's visual tree until it finds a
            // ScrollViewer. If the template has not been applied yet it returns null, and a later
            // call tries again since nothing was cached.
            DependencyObject node = messageList;
            while (node != null)
            {
                if (VisualTreeHelper.GetChildrenCount(node) == 0)
                    break;
                node = VisualTreeHelper.GetChild(node, 0);
                ScrollViewer viewer = node as ScrollViewer;
                if (viewer != null)
                {
                    messageScroll = viewer;
                    break;
                }
            }
            return messageScroll;
        }

        private bool IsAtBottom()
        {
            ScrollViewer viewer = MessageScroll();
            // With no scroll viewer found, the list counts as at the bottom.
            if (viewer == null)
                return true;
            // 24 px of tolerance counts as the bottom. Example: ScrollableHeight 1000 and offset
            // 980 is at the bottom; 970 is not.
            return viewer.VerticalOffset >= viewer.ScrollableHeight - 24;
        }

        private void ScrollToBottom()
        {
            ScrollViewer viewer = MessageScroll();
            if (viewer != null)
                viewer.ScrollToEnd();
        }

        private void UpdateNewMessagesButton()
        {
            if (newMessagesButton == null) return;
            // A zero or negative count hides the button.
            if (newMessageCount <= 0)
            {
                newMessagesButton.Visibility = Visibility.Collapsed;
                return;
            }
            newMessagesButton.Content = Lang.T(Strings.xE() + newMessageCount.ToString() + Strings.xe(), newMessageCount.ToString() + Strings.xF());
            newMessagesButton.Visibility = Visibility.Visible;
        }

        private void ClearNewMessages()
        {
            // Does nothing when no new messages are pending, so the read mark is saved only when
            // this call actually clears some.
            if (newMessageCount == 0) return;
            newMessageCount = 0;
            UpdateNewMessagesButton();
            ChatRoomItem room = Current;
            if (room != null)
                AppSettings.SaveReadMark(room.Id, room.Last);
        }

        private void OnNewMessagesClick(object sender, RoutedEventArgs e)
        {
            ScrollToBottom();
            ClearNewMessages();
            NoteActivity();
        }

        private void OnMessagesScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling down to the bottom by hand also clears the new-messages count.
            if (newMessageCount > 0 && IsAtBottom())
                ClearNewMessages();
        }

        private void OnRoomSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In list mode a selection only updates the buttons; conversations open in separate
            // windows.
            if (!RoomMode)
            {
                UpdateRoomControls(Current);
                NoteActivity();
                return;
            }
            ChatRoomItem room = Current;
            // Room mode resets all per-room state before loading: messages, staged image,
            // new-messages count, load-older button and find.
            messages.Clear();
            ClearStagedImage();
            newMessageCount = 0;
            UpdateNewMessagesButton();
            hasOlder = false;
            UpdateLoadOlderButton();
            ClearFind();
            UpdateRoomControls(room);
            NoteActivity();
            if (room == null) return;
            room.Unread = 0;
            SetStatus(Lang.T(Strings.xf(), Strings.xG()));
            string roomId = room.Id;
            string roomTitle = room.Title;
            // The server open and the history load start in parallel; the history does not wait
            // for the open.
            Task.Run(() => OpenRoomOnServer(roomId, roomTitle));
            LoadHistory(room);
        }

        private void OpenRoomOnServer(string roomId, string roomTitle)
        {
            ChatResult result = ChatService.Open(roomId, roomTitle);
            // An open that fails with error code Strings.Xy() shows the error and the reconnect
            // prompt on the UI thread.
            if (result != null && !result.Ok && result.Error == Strings.Xy())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ownWasClosed) return;
                    SetStatus(ErrorText(Strings.Xy()));
                    PromptReconnect();
                }));
                return;
            }
            // A successful open may return a server-side name, which then renames the room.
            if (result == null || !result.Ok || string.IsNullOrWhiteSpace(result.Name)) return;
            Dispatcher.BeginInvoke(new Action(() => ApplyRenamedTitle(roomId, result.Name)));
        }

        private void ApplyRenamedTitle(string roomId, string name)
        {
            if (ownWasClosed) return;
            ChatRoomItem room = rooms.FirstOrDefault(r => r.Id == roomId);
            // Project rooms keep their own title; a saved room with a code also stores the new
            // name in settings.
            if (room == null || room.IsProject) return;
            if (room.Title == name) return;
            room.Title = name;
            if (room.Code != null)
                AppSettings.SaveRoom(room.Code, name);
        }

        private void UpdateRoomControls(ChatRoomItem room)
        {
            // Every room action is enabled only while a room is selected.
            bool hasRoom = room != null;
            leaveRoomButton.IsEnabled = hasRoom;
            deleteMessagesButton.IsEnabled = hasRoom;
            attachMenuButton.IsEnabled = hasRoom;
            searchButton.IsEnabled = hasRoom;
            exportButton.IsEnabled = hasRoom;
            membersButton.IsEnabled = hasRoom;
            messageInputBox.IsEnabled = hasRoom;
            sendButton.IsEnabled = hasRoom;
            string code = hasRoom ? room.Code : null;
            // The code box is shown only for rooms that have a code; other rooms hide it and clear
            // its text.
            if (string.IsNullOrEmpty(code))
            {
                codeBorder.Visibility = Visibility.Collapsed;
                roomCodeText.Text = string.Empty;
                return;
            }
            codeBorder.Visibility = Visibility.Visible;
            roomCodeText.Text = code;
            copyCodeButton.Content = Lang.T(Strings.PE(), Strings.Fx());
        }

        private void LoadHistory(ChatRoomItem room)
        {
            if (room == null) return;
            string roomId = room.Id;
            long loadedFrom = room.LoadedFrom;
            long lastSeen = room.Last;
            Task.Run(() =>
            {
                ChatResult result;
                // Picks what to load: after a reload point, from LoadedFrom onwards (LoadedFrom
                // 120 asks for up to 200 after 119). For a room read before, the latest 100. For a
                // room never read, only HistoryBefore(roomId, 1, 1), so no backlog is shown.
                if (loadedFrom > 0)
                    result = ChatService.HistoryAfter(roomId, loadedFrom - 1, 200);
                else if (lastSeen > 0)
                    result = ChatService.History(roomId, 100);
                else
                    result = ChatService.HistoryBefore(roomId, 1, 1);
                // The values captured before the call are passed on, because ApplyHistory compares
                // against them, not against the room's current state.
                Dispatcher.BeginInvoke(new Action(() => ApplyHistory(roomId, loadedFrom, lastSeen, result)));
            });
        }

        private void ApplyHistory(string roomId, long loadedFrom, long lastSeen, ChatResult result)
        {
            if (ownWasClosed) return;
            ChatRoomItem room = Current;
            // The result is dropped after close or a room switch.
            if (room == null || room.Id != roomId) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                return;
            }
            messages.Clear();
            if (result.Msgs != null)
                foreach (ChatMessage message in result.Msgs)
                    AppendMessage(message);
            LoadPictures(result.Msgs);
            // Last and Rev come from the server, so later polls only ask for newer messages and
            // compare against the current revision.
            room.Last = result.Last;
            room.Rev = result.Rev;
            room.Unread = 0;
            newMessageCount = 0;
            UpdateNewMessagesButton();
            // Reloads from a reload point never show load-older. Otherwise More decides, and with
            // nothing loaded a positive server Last is enough.
            hasOlder = loadedFrom <= 0 && (messages.Count > 0 ? result.More != 0 : result.Last > 0);
            UpdateLoadOlderButton();
            MarkLoadedFrom(room);
            // Only a first load of a room read before counts unread messages from others above the
            // read mark. Example: mark 50 and messages 51 (mine), 52 and 55 from others gives 2.
            int fresh = loadedFrom == 0 && lastSeen > 0 && result.Msgs != null
                ? result.Msgs.Count(m => !m.IsMine && m.Id > lastSeen)
                : 0;
            if (fresh > 0)
            {
                newMessageCount = fresh;
                UpdateNewMessagesButton();
                // Scrolls to the first unread message from others, so the user starts reading
                // there.
                ChatMessage firstNew = messages.FirstOrDefault(m => !m.IsMine && m.Id > lastSeen);
                if (firstNew != null)
                    messageList.ScrollIntoView(firstNew);
                else
                    ScrollToBottom();
            }
            else
            {
                // With nothing new to show, the room is marked read up to its Last and scrolled to
                // the bottom.
                AppSettings.SaveReadMark(room.Id, room.Last);
                ScrollToBottom();
            }
            SetStatus(Lang.T(Strings.wV(), Strings.wv()));
        }

        // Ctrl+V: stage a screenshot from the clipboard.
        private void Clipboardimage(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Without a clipboard image the key is left unhandled, so the text box pastes
                // normally.
                if (PasteClipboardImage())
                    e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter) return;
            // Shift+Enter inserts a line break instead of sending.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                return;
            // plain Enter sends.
            e.Handled = true;
            SendCurrent();
        }

        private void OnSendClick(object sender, RoutedEventArgs e)
        {
            // The send button and the Enter key both go through SendCurrent, so both follow the
            // same image and text rules.
            SendCurrent();
        }

        private void StageImage(BitmapSource image)
        {
            if (image == null) return;
            try
            {
                // Freezing now lets the image be encoded on the thread pool later; an image that
                // cannot be frozen is rejected here.
                image = Frozen(image);
            }
            catch
            {
                SetStatus(Lang.T(Strings.Xu(), Strings.XV()));
                return;
            }
            pendingImage = image;
            imagePreview.Source = image;
            // The preview shows the pixel size of the staged image.
            imageInfoText.Text = string.Format(Lang.T(Strings.xg(), Strings.xH()), image.PixelWidth, image.PixelHeight);
            imagePreviewBorder.Visibility = Visibility.Visible;
            // Focus moves to the input so the user can type a caption; a focus failure is ignored.
            try { messageInputBox.Focus(); }
            catch { }
            NoteActivity();
        }

        private void ClearStagedImage()
        {
            // Clears the image and its preview without touching the typed text.
            pendingImage = null;
            imagePreview.Source = null;
            imagePreviewBorder.Visibility = Visibility.Collapsed;
        }

        private void OnClearImageClick(object sender, RoutedEventArgs e)
        {
            ClearStagedImage();
        }

        // A staged image is sent with the typed text as its caption.
        private void SendCurrent()
        {
            // Without a selected room nothing is sent and the input stays as typed.
            if (Current == null) return;
            string text = (messageInputBox.Text ?? string.Empty).Trim();
            BitmapSource image = pendingImage;
            // An image is sent even with empty text; the text, if any, becomes its caption, and
            // both the preview and the input are cleared first.
            if (image != null)
            {
                ClearStagedImage();
                messageInputBox.Clear();
                UploadImage(image, text);
                return;
            }
            // Text that is only whitespace sends nothing and stays in the box.
            if (text.Length == 0) return;
            messageInputBox.Clear();
            SendText(text);
        }

        private void SendText(string text)
        {
            // There is no local echo; the message appears only after the Poll in ApplySendResult.
            ChatRoomItem room = Current;
            if (room == null || string.IsNullOrEmpty(text)) return;
            ScrollToBottom();
            ClearNewMessages();
            // Stays disabled until the reply arrives, so one message cannot be sent twice in a
            // row.
            sendButton.IsEnabled = false;
            NoteActivity();
            string roomId = room.Id;
            Task.Run(() =>
            {
                ChatResult result = ChatService.Send(roomId, text);
                Dispatcher.BeginInvoke(new Action(() => ApplySendResult(text, result)));
            });
        }

        private void ApplySendResult(string text, ChatResult result)
        {
            // Re-enabled before the closed check, so it is restored on every path.
            sendButton.IsEnabled = true;
            if (ownWasClosed) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                // The failed text goes back into the input only if it is empty, so text typed
                // meanwhile is not overwritten.
                if (string.IsNullOrEmpty(messageInputBox.Text))
                    messageInputBox.Text = text;
                if (result.Error == Strings.Xy())
                    PromptReconnect();
                return;
            }
            // Polls at once so the sent message shows without waiting for the next tick.
            Poll();
        }

        private void OnCreateRoomClick(object sender, RoutedEventArgs e)
        {
            // The name is limited to 40 characters and starts from DefaultRoomName; null covers
            // cancel and empty input.
            string name = Prompt(Lang.T(Strings.xh(), Strings.Xd()), Lang.T(Strings.xI(), Strings.xi()), DefaultRoomName(), 40);
            if (name == null) return;
            SetStatus(Lang.T(Strings.xJ(), Strings.xj()));
            Task.Run(() =>
            {
                ChatResult result = ChatService.Create(name);
                Dispatcher.BeginInvoke(new Action(() => ApplyCreateResult(result)));
            });
        }

        private void ApplyCreateResult(ChatResult result)
        {
            if (ownWasClosed) return;
            // A result without a code counts as a failure even when Ok is set.
            if (!result.Ok || string.IsNullOrEmpty(result.Code))
            {
                SetStatus(ErrorText(result.Error));
                return;
            }
            // The new room is joined by its code, titled with the returned name or else the code,
            // and a dialog shows the code to share.
            JoinRoom(result.Code, string.IsNullOrEmpty(result.Name) ? result.Code : result.Name);
            Msg.Show(this,
                string.Concat(Lang.T(Strings.cbL(), Strings.cbl()), result.Code, Strings.gz(), Lang.T(Strings.cbM(), Strings.cbm())),
                Lang.T(Strings.cbN(), Strings.cbn()));
            SetStatus(Lang.T(Strings.wV(), Strings.wv()));
        }

        private void OnJoinRoomClick(object sender, RoutedEventArgs e)
        {
            string code = Prompt(Lang.T(Strings.xK(), Strings.xk()), Lang.T(Strings.xL(), Strings.xl()), Strings.p(), 40);
            if (string.IsNullOrWhiteSpace(code)) return;
            // Codes are trimmed and upper-cased before checking; a code that RoomIdForCode cannot
            // map is rejected with a dialog.
            code = code.Trim().ToUpperInvariant();
            if (ChatService.RoomIdForCode(code) == null)
            {
                Msg.Show(this, Lang.T(Strings.xM(), Strings.xm()), Lang.T(Strings.xN(), Strings.xn()));
                return;
            }
            JoinRoom(code, code);
        }

        private void JoinRoom(string code, string title)
        {
            string roomId = ChatService.RoomIdForCode(code);
            // A room already in the list is only selected and opened, and is not saved again.
            ChatRoomItem existing = rooms.FirstOrDefault(r => r.Id == roomId);
            if (existing != null)
            {
                roomList.SelectedItem = existing;
                OpenRoomWindow(existing);
                return;
            }
            ChatRoomItem room = new ChatRoomItem { Id = roomId, Title = title, IsProject = false };
            rooms.Add(room);
            // New rooms are stored by code, so LoadRooms can map them back to ids on the next
            // start.
            AppSettings.SaveRoom(code, title);
            roomList.SelectedItem = room;
            OpenRoomWindow(room);
        }

        private void OnLeaveRoomClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // Leaving asks for confirmation; anything other than OK keeps the room.
            if (Msg.Show(this, Lang.T(Strings.xO(), Strings.xo()), Lang.T(Strings.xP(), Strings.xp()), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            // Project rooms are removed from the seen list; others from the saved list, keyed by
            // Code or by Id when Code is null.
            if (room.IsProject)
                AppSettings.RemoveSeenRoom(room.Id);
            else
                AppSettings.RemoveRoom(room.Code ?? room.Id);
            string roomId = room.Id;
            ChatWindow open;
            if (OpenRoomWindows.TryGetValue(roomId, out open))
            {
                // Closing the room's window makes that window leave the room in its own close
                // handler; close errors are ignored.
                try { open.Close(); }
                catch { }
            }
            rooms.Remove(room);
            Task.Run(() =>
            {
                // The server leave and the cache cleanup for the room run on the thread pool, each
                // with its own error guard.
                try { ChatService.Leave(roomId); } catch { }
                try { TempFileCache.RemoveEntries(roomId); } catch { }
            });
            // Selects the first remaining room; with none left, the messages and controls are
            // cleared.
            if (rooms.Count > 0)
            {
                roomList.SelectedIndex = 0;
                return;
            }
            messages.Clear();
            UpdateRoomControls(null);
        }

        private void OnCopyCodeClick(object sender, RoutedEventArgs e)
        {
            // Copies the code shown in the code box; a failing clipboard only changes the status.
            string code = roomCodeText.Text;
            if (string.IsNullOrEmpty(code)) return;
            try
            {
                Clipboard.SetText(code);
            }
            catch
            {
                SetStatus(Lang.T(Strings.xQ(), Strings.xq()));
                return;
            }
            copyCodeButton.Content = Lang.T(Strings.xR(), Strings.xr());
            // A one-shot 1.5 s timer puts the original label back, unless the window closed
            // meanwhile.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                if (!ownWasClosed)
                    copyCodeButton.Content = Lang.T(Strings.PE(), Strings.Fx());
            };
            timer.Start();
        }

        // Only the user's own selected messages are deleted.
        private void OnDeleteMessagesClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // The list allows multiple selection; only the user's own messages among the selected
            // ones are sent for deletion.
            List<ChatMessage> selected = messageList.SelectedItems.Cast<ChatMessage>().ToList();
            if (selected.Count == 0)
            {
                SetStatus(Lang.T(Strings.xS(), Strings.xs()));
                return;
            }
            List<ChatMessage> mine = selected.Where(m => m.IsMine).ToList();
            if (mine.Count == 0)
            {
                Msg.Show(this, Lang.T(Strings.xT(), Strings.xt()), Lang.T(Strings.xU(), Strings.xu()));
                return;
            }
            // The confirmation shows how many own messages will go. Example: three selected with
            // one mine asks about one.
            if (Msg.Show(this,
                    Lang.T(Strings.CR() + mine.Count.ToString() + Strings.xV(), Strings.xv() + mine.Count.ToString() + Strings.xW()),
                    Lang.T(Strings.WU(), Strings.Cq()),
                    MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            List<long> ids = mine.Select(m => m.Id).ToList();
            string roomId = room.Id;
            Task.Run(() =>
            {
                ChatResult result = ChatService.Delete(roomId, ids);
                Dispatcher.BeginInvoke(new Action(() => ApplyDeleteResult(roomId, result)));
            });
        }

        private void ApplyDeleteResult(string roomId, ChatResult result)
        {
            if (ownWasClosed) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                return;
            }
            ChatRoomItem room = Current;
            if (room != null && room.Id == roomId)
            {
                // The server's new Rev is stored before the reload, so the next poll does not
                // reload again for the same change.
                room.Rev = result.Rev;
                LoadHistory(room);
            }
            // The status shows the deleted count reported by the server.
            SetStatus(Lang.T(result.Deleted.ToString() + Strings.cbO(), result.Deleted.ToString() + Strings.cbo()));
        }

        private void OnEditMessageClick(object sender, RoutedEventArgs e)
        {
            EditSelectedMessage();
        }

        private void EditSelectedMessage()
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // Only the single selected item is edited; others' messages are refused with a dialog.
            ChatMessage message = messageList.SelectedItem as ChatMessage;
            if (message == null) return;
            if (!message.IsMine)
            {
                Msg.Show(this, Lang.T(Strings.xw(), Strings.xX()), Lang.T(Strings.xx(), Strings.xY()));
                return;
            }
            // A 400-character limit makes the prompt multi-line, since Prompt accepts returns when
            // maxLength is over 100. Prompt trims, so adding only surrounding whitespace counts as
            // no change.
            string body = Prompt(Lang.T(Strings.xy(), Strings.xZ()), Lang.T(Strings.xz(), Strings.YA()), message.Body, 400);
            if (body == null || body == message.Body) return;
            string roomId = room.Id;
            long messageId = message.Id;
            Task.Run(() =>
            {
                ChatResult result = ChatService.Edit(roomId, messageId, body);
                Dispatcher.BeginInvoke(new Action(() => ApplyEditResult(roomId, result)));
            });
        }

        private void ApplyEditResult(string roomId, ChatResult result)
        {
            if (ownWasClosed) return;
            if (!result.Ok)
            {
                // Error code Strings.cbP() gets the same text as the dialog for editing someone
                // else's message.
                SetStatus(result.Error == Strings.cbP() ? Lang.T(Strings.xw(), Strings.xX()) : ErrorText(result.Error));
                return;
            }
            ChatRoomItem room = Current;
            if (room != null && room.Id == roomId)
            {
                // As with delete, the new Rev is stored and history reloaded so the edited text
                // shows.
                room.Rev = result.Rev;
                LoadHistory(room);
            }
            SetStatus(Lang.T(Strings.cbp(), Strings.cbQ()));
        }

        private void PromptReconnect()
        {
            // Further calls return at once while a prompt is already open.
            if (reconnectPromptOpen) return;
            reconnectPromptOpen = true;
            try
            {
                // A message first, then the options dialog in reconnect mode; the finally block
                // clears the guard even if either throws.
                Msg.Show(this, Lang.T(Strings.xC(), Strings.xc()), Lang.T(Strings.Ya(), Strings.YB()));
                ShowOptions(true);
            }
            finally
            {
                reconnectPromptOpen = false;
            }
        }

        private void OnSaveNameClick(object sender, RoutedEventArgs e)
        {
            string name = (displayNameBox.Text ?? string.Empty).Trim();
            // An empty name is not saved; the box goes back to the current name.
            if (name.Length == 0)
            {
                displayNameBox.Text = ChatService.DisplayName;
                return;
            }
            // Names longer than 24 characters are cut. Example: 30 characters keep the first 24.
            if (name.Length > 24)
                name = name.Substring(0, 24);
            ChatService.DisplayName = name;
            displayNameBox.Text = name;
            SetStatus(Lang.T(Strings.Yb(), Strings.YC()));
        }

        private void OnThemeToggleClick(object sender, RoutedEventArgs e)
        {
            // Switches the theme for this window, then repaints the brushes and the toggle from
            // the new state.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        // Each row: resource key, dark colour, light colour.
        private void ApplyTheme(bool dark)
        {
            // Each entry sets a brush resource to its dark or light colour, replacing the brush
            // object in the window resources.
            string[][] palette =
            {
                new[] { Strings.Yc(), Strings.Dz(), Strings.BH() },
                new[] { Strings.eI(), Strings.da(), Strings.Yn() },
                new[] { Strings.YD(), Strings.da(), Strings.Yn() },
                new[] { Strings.Yd(), Strings.db(), Strings.YO() },
                new[] { Strings.dG(), Strings.db(), Strings.BH() },
                new[] { Strings.YE(), Strings.dd(), Strings.Yo() },
                new[] { Strings.Ye(), Strings.ek(), Strings.YP() },
                new[] { Strings.YF(), Strings.Yf(), Strings.Yp() },
                new[] { Strings.YG(), Strings.dc(), Strings.YQ() },
                new[] { Strings.Yg(), Strings.db(), Strings.Yq() },
                new[] { Strings.YH(), Strings.dd(), Strings.Yo() },
                new[] { Strings.Yh(), Strings.db(), Strings.Yq() },
                new[] { Strings.YI(), Strings.Yi(), Strings.YR() },
                new[] { Strings.ei(), Strings.YJ(), Strings.Yr() },
                new[] { Strings.Yj(), Strings.YK(), Strings.YS() },
                new[] { Strings.Vv(), Strings.Yk(), Strings.Ys() },
                new[] { Strings.en(), Strings.YL(), Strings.YN() },
                new[] { Strings.Yl(), Strings.YM(), Strings.YL() },
                new[] { Strings.Ym(), Strings.YN(), Strings.YT() },
            };
            ResourceDictionary resources = Resources;
            foreach (string[] entry in palette)
                SetBrush(resources, entry[0], dark ? entry[1] : entry[2]);
        }

        private static void SetBrush(ResourceDictionary resources, string key, string color)
        {
            resources[key] = MakeBrush(color);
        }

        private static SolidColorBrush MakeBrush(string color)
        {
            // The colour string is parsed by WPF's ColorConverter.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        private void OnAttachMenuClick(object sender, RoutedEventArgs e)
        {
            // Opens the attach menu above its button on a normal click, as no right click is
            // needed.
            ContextMenu menu = attachMenuButton.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = attachMenuButton;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }

        private void OnAttachFileClick(object sender, RoutedEventArgs e)
        {
            // The file attachment is the image picker, so the file is sent as a staged image.
            PickImageFile();
        }

        // Views are picked in the view finder; the pick arrives through ChatViewPick.
        private void OnAttachViewClick(object sender, RoutedEventArgs e)
        {
            // Requires a selected room, an open document and the host UIApplication.
            if (Current == null) return;
            if (IssueShare.CurrentDoc() == null)
            {
                Msg.Show(this, Lang.T(Strings.wr(), Strings.wS()), Lang.T(Strings.Yt(), Strings.YU()));
                return;
            }
            Autodesk.Revit.UI.UIApplication uiApp = App.UIApp;
            if (uiApp == null) return;
            NoteActivity();
            // The pick callback is registered before the picker is shown. The picker's Closed
            // event cancels the wait, and so does a failure to create it.
            ChatViewPick.StartWaiting(new Action<List<Autodesk.Revit.DB.ElementId>>(OnViewsPicked));
            try
            {
                FindViewWindow picker = new FindViewWindow(uiApp, true, null, false);
                WindowInteropHelper helper = new WindowInteropHelper(picker);
                // The picker is owned by the host application's main window handle, not by this
                // chat window.
                helper.EnsureHandle();
                helper.Owner = uiApp.MainWindowHandle;
                picker.Closed += (s, args) => ChatViewPick.Cancel();
                picker.Show();
                SetStatus(Lang.T(Strings.Yu(), Strings.YV()));
            }
            catch
            {
                ChatViewPick.Cancel();
                SetStatus(Lang.T(Strings.Yv(), Strings.YW()));
            }
        }

        private void OnViewsPicked(List<Autodesk.Revit.DB.ElementId> views)
        {
            // The pick is handed to this window's dispatcher instead of running ShareViews inline.
            Dispatcher.BeginInvoke(new Action(() => ShareViews(views)));
        }

        private void ShareViews(List<Autodesk.Revit.DB.ElementId> views)
        {
            if (ownWasClosed) return;
            ChatRoomItem room = Current;
            if (room == null || views == null || views.Count == 0) return;
            // ViewShare.Build returning null means the views could not be packaged, and nothing is
            // sent.
            ViewPayload payload = ViewShare.Build(views, null);
            if (payload == null)
            {
                SetStatus(Lang.T(Strings.Yw(), Strings.YX()));
                return;
            }
            ViewNoteWindow noteWindow = new ViewNoteWindow(payload.Views) { Owner = this };
            noteWindow.ShowDialog();
            // A null note from the modal dialog means the user cancelled.
            if (noteWindow.Note == null) return;
            payload.Note = noteWindow.Note;
            string summary = ViewShare.Summarize(payload);
            string serialized = ViewShare.Serialize(payload);
            NoteActivity();
            ScrollToBottom();
            ClearNewMessages();
            attachMenuButton.IsEnabled = false;
            SetStatus(Lang.T(Strings.Yx(), Strings.YY()));
            string roomId = room.Id;
            Task.Run(() =>
            {
                // The summary goes as the message text, and the serialized views as the attachment
                // payload under kind Strings.vF().
                ChatResult result = ChatService.SendAttachment(roomId, summary, Strings.vF(), serialized);
                Dispatcher.BeginInvoke(new Action(() => ApplyViewShareResult(result)));
            });
        }

        private void ApplyViewShareResult(ChatResult result)
        {
            // Re-enabled before the closed check, so the menu is restored on every path.
            attachMenuButton.IsEnabled = true;
            if (ownWasClosed) return;
            if (!result.Ok)
            {
                SetStatus(ErrorText(result.Error));
                // Error code Strings.Xy() also opens the reconnect prompt.
                if (result.Error == Strings.Xy())
                    PromptReconnect();
                return;
            }
            Poll();
        }

        private void OnViewRefMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click opens the referenced view; the event is then marked handled.
            if (e.ClickCount != 2) return;
            FrameworkElement element = sender as FrameworkElement;
            ViewRef view = element != null ? element.Tag as ViewRef : null;
            if (view == null) return;
            e.Handled = true;
            NoteActivity();
            if (IssueShare.CurrentDoc() == null)
            {
                SetStatus(Lang.T(Strings.wr(), Strings.wS()));
                return;
            }
            string message;
            // Opens the view through ViewShare with the room it came from. On success the returned
            // message, or a default text with the view name, goes to the status; on failure the
            // message is shown in a dialog.
            if (ViewShare.RequestOpen(view, view.SrcRoom, out message))
            {
                SetStatus(string.IsNullOrEmpty(message)
                    ? Lang.T(Strings.Bv() + view.Name + Strings.Yy(), Strings.YZ() + view.Name + Strings.NI())
                    : message);
                return;
            }
            Msg.Show(this, message, Lang.T(Strings.Yz(), Strings.yA()));
        }

        private void OnAttachIssueClick(object sender, RoutedEventArgs e)
        {
            ChatRoomItem room = Current;
            if (room == null) return;
            // Only the user's own issue groups can be shared; with none, a dialog explains and
            // nothing opens.
            List<IssueGroup> groups = IssueShare.MyGroups();
            if (groups.Count == 0)
            {
                Msg.Show(this, Lang.T(Strings.ya(), Strings.yB()), Lang.T(Strings.yb(), Strings.YU()));
                return;
            }
            string projectTitle;
            // Called only for the project title that the picker shows; the returned room id is not
            // used.
            IssueShare.CurrentRoomId(out projectTitle);
            IssuePickWindow picker = new IssuePickWindow(groups, projectTitle) { Owner = this };
            picker.ShowDialog();
            List<IssueGroup> picked = picker.Picked;
            // An empty or cancelled pick sends nothing.
            if (picked == null || picked.Count == 0) return;
            string summary = IssueShare.Summarize(picked);
            string payload = IssueShare.BuildPayload(picked);
            string roomId = room.Id;
            attachMenuButton.IsEnabled = false;
            SetStatus(Lang.T(Strings.yC(), Strings.yc()));
            Task.Run(() =>
            {
                // Like views, the summary is the message text and the payload goes as an
                // attachment, here under kind Strings.vE().
                ChatResult result = ChatService.SendAttachment(roomId, summary, Strings.vE(), payload);
                Dispatcher.BeginInvoke(new Action(() => ApplyIssueShareResult(result)));
            });
        }

        private void ApplyIssueShareResult(ChatResult result)
        {
            attachMenuButton.IsEnabled = true;
            if (ownWasClosed) return;
            if (!result.Ok)
            {
                // Error code Strings.cbq() gets its own text; other errors go through ErrorText.
                SetStatus(result.Error == Strings.cbq() ? Lang.T(Strings.cbR(), Strings.cbr()) : ErrorText(result.Error));
                return;
            }
            Poll();
        }

        private void OnImportIssueClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            ChatMessage message = button != null ? button.Tag as ChatMessage : null;
            if (message == null || !message.IsIssue) return;
            // The issue payload is parsed from the message; a missing payload or no groups is
            // reported and nothing is imported.
            IssuePayload payload = IssueShare.Parse(message.Payload);
            if (payload == null || payload.Groups == null || payload.Groups.Count == 0)
            {
                Msg.Show(this, Lang.T(Strings.yD(), Strings.yd()), Lang.T(Strings.yE(), Strings.ye()));
                return;
            }
            string projectTitle;
            // Importing needs an open project; its room id decides whether the source is the same
            // project.
            string projectRoom = IssueShare.CurrentRoomId(out projectTitle);
            if (projectRoom == null)
            {
                Msg.Show(this, Lang.T(Strings.VJ(), Strings.Vj()), Lang.T(Strings.yE(), Strings.ye()));
                return;
            }
            // The warning about a different source project is added unless the payload's source
            // room matches the current one.
            bool sameProject = !string.IsNullOrEmpty(payload.SrcRoom) && payload.SrcRoom == projectRoom;
            string source = string.IsNullOrWhiteSpace(payload.SrcTitle) ? Lang.T(Strings.yF(), Strings.yf()) : payload.SrcTitle;
            string question = Lang.T(Strings.yG() + payload.Groups.Count.ToString() + Strings.yg(), Strings.yH() + payload.Groups.Count.ToString() + Strings.yh());
            if (!sameProject)
                question += Lang.T(Strings.yI() + source + Strings.yi() + projectTitle + Strings.yJ(), Strings.yj() + source + Strings.yK() + projectTitle + Strings.VP());
            if (Msg.Show(this, question, Lang.T(Strings.In(), Strings.In()), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            string error;
            // IssueShare.Import returns how many were imported; 0 shows its error, or a default
            // text.
            int imported = IssueShare.Import(payload, out error);
            if (imported == 0)
            {
                Msg.Show(this, error ?? Lang.T(Strings.yk(), Strings.yL()), Lang.T(Strings.yE(), Strings.ye()));
                return;
            }
            SetStatus(Lang.T(Strings.yG() + imported.ToString() + Strings.yl(), imported.ToString() + Strings.yM()));
        }

        // Themed single-field input dialog; returns the trimmed text, or null when cancelled or empty.
        private string Prompt(string title, string message, string initial, int maxLength = 40)
        {
            // The dialog colours follow the window's dark flag, using the same colour strings as
            // ApplyTheme.
            bool dark = ThemeManager.ForWindow(this);
            string background = dark ? Strings.Dz() : Strings.BH();
            string foreground = dark ? Strings.dd() : Strings.Yo();
            string hint = dark ? Strings.df() : Strings.YP();
            string inputBackground = dark ? Strings.db() : Strings.BH();
            string border = dark ? Strings.dc() : Strings.YQ();
            string accent = dark ? Strings.YL() : Strings.YN();

            Window dialog = new Window
            {
                Title = title,
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FontFamily = new FontFamily(Strings.BJ()),
                FontSize = 13,
                Background = MakeBrush(background),
                Foreground = MakeBrush(foreground)
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = MakeBrush(foreground),
                Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = MakeBrush(hint),
                Margin = new Thickness(0, 0, 0, 12)
            });

            TextBox input = new TextBox
            {
                Text = initial ?? string.Empty,
                Background = MakeBrush(inputBackground),
                Foreground = MakeBrush(foreground),
                CaretBrush = MakeBrush(foreground),
                BorderBrush = MakeBrush(border),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                MaxLength = maxLength,
                AcceptsReturn = maxLength > 100,
                TextWrapping = maxLength > 100 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(input);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            Button cancel = new Button
            {
                Content = Lang.T(Strings.BR(), Strings.Br()),
                MinWidth = 76,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand
            };
            Button ok = new Button
            {
                Content = Lang.T(Strings.ym(), Strings.lM()),
                MinWidth = 76,
                Padding = new Thickness(12, 6, 12, 6),
                Background = MakeBrush(accent),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                IsDefault = true
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            panel.Children.Add(buttons);
            dialog.Content = panel;

            string entered = null;
            ok.Click += (s, args) =>
            {
                entered = input.Text;
                dialog.Close();
            };
            cancel.Click += (s, args) =>
            {
                entered = null;
                dialog.Close();
            };
            // Enter without Shift accepts from the text box itself; Shift+Enter falls through,
            // which in multi-line mode adds a line break.
            input.PreviewKeyDown += (s, args) =>
            {
                if (args.Key != Key.Enter) return;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) return;
                args.Handled = true;
                entered = input.Text;
                dialog.Close();
            };
            dialog.Loaded += (s, args) =>
            {
                // Focus and select-all on load let typing replace the initial text.
                input.Focus();
                input.SelectAll();
            };
            dialog.ShowDialog();

            // Closing with the title bar leaves entered null, the same as Cancel.
            if (entered == null)
                return null;
            entered = entered.Trim();
            // Whitespace-only input also returns null, so callers cannot tell it apart from
            // cancel.
            return entered.Length != 0 ? entered : null;
        }
    }
}
