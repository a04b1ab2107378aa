/*
 * Shows the user's own friend code and friend list, and lets them add or remove friends or pick
 * one to chat with. Every ChatService call runs on the thread pool through Task.Run. Its result
 * comes back to the UI thread through Dispatcher.BeginInvoke, and each callback first checks
 * isClosed so that a closed window is left alone. A single status line reports progress and
 * errors, most through DescribeError. Choosing a friend only raises ChatRequested with that
 * friend's room and name, and subscribers open the chat. On Loaded, the code fetch and the list
 * fetch start side by side.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Chat.Views;

public partial class FriendsWindow:Window{
    /// <summary>
    /// Bound as the list's ItemsSource, so it is changed only inside dispatcher callbacks. A
    /// WPF-bound collection must not be changed from a worker thread.
    /// </summary>
    private readonly ObservableCollection<ChatFriend>friends;
    /// <summary>
    /// Set in Closed and read only by UI-thread callbacks, so it needs no locking.
    /// </summary>
    private bool isClosed;
    /// <summary>
    /// Raised with the friend's room, then name. With no subscribers, nothing happens.
    /// </summary>
    public event Action<string,string> ChatRequested;
    public FriendsWindow(){
        friends=new ObservableCollection<ChatFriend>();
        InitializeComponent();
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(ThemeToggleButton,ThemeManager.ForWindow(this));
        ApplyTexts();
        FriendsList.ItemsSource=friends;
        Loaded+=OnLoaded;
        Closed+=OnClosed;
    }
    private void ApplyTexts(){
        TitleText.Text=Lang.T(Strings.Wq(),Strings.WR());
        MyCodeLabel.Text=Lang.T(Strings.ZU(),Strings.Zu());
        CopyCodeButton.Content=Lang.T(Strings.PE(),Strings.Fx());
        AddFriendLabel.Text=Lang.T(Strings.ZV(),Strings.Zv());
        AddFriendButton.Content=Lang.T(Strings.ZW(),Strings.Zw());
        RemoveFriendButton.Content=Lang.T(Strings.ZX(),Strings.yZ());
        RefreshButton.Content=Lang.T(Strings.Zx(),Strings.ZY());
        SetStatus(Lang.T(Strings.rG(),Strings.rg()));
    }
    private void SetStatus(string text){
        StatusText.Text=text;
    }
    private void OnLoaded(object sender,RoutedEventArgs e){
        LoadMyCode();
        RefreshFriends();
    }
    private void OnClosed(object sender,EventArgs e){
        isClosed=true;
    }
    private void LoadMyCode(){
        Task.Run(FetchMyCode);
    }
    /// <summary>
    /// ChatService.Me blocks on the worker thread. All control updates wait for the dispatcher
    /// callback.
    /// </summary>
    private void FetchMyCode(){
        var result=ChatService.Me();
        Dispatcher.BeginInvoke(new Action(()=>{
            if(isClosed)return;
            // A failure or empty code shows the Strings.Zy() placeholder, which OnCopyCodeClick
            // recognises and refuses to copy.
            if(!result.Ok||string.IsNullOrEmpty(result.Code)){
                MyCodeText.Text=Strings.Zy();
                SetStatus(DescribeError(result.Error));
                return;
            }
            MyCodeText.Text=result.Code;
            SetStatus(Lang.T(Strings.wV(),Strings.wv()));
        }));
    }
    private void FetchFriends(){
        var result=ChatService.ListFriends();
        Dispatcher.BeginInvoke(new Action(()=>{
            if(isClosed)return;
            if(!result.Ok){
                SetStatus(DescribeError(result.Error));
                return;
            }
            // The list is rebuilt in full each time. A successful result with null Friends leaves
            // it empty.
            friends.Clear();
            if(result.Friends!=null)foreach(var friend in result.Friends)friends.Add(friend);
            // With 3 friends, the count is placed between two text pieces. With 0, a separate
            // empty-list message is used.
            SetStatus(friends.Count==0?Lang.T(Strings.cbY(),Strings.cby()):Lang.T(Strings.cbX()+friends.Count+Strings.ww(),friends.Count+Strings.cbx()));
        }));
    }
    private void OnCopyCodeClick(object sender,RoutedEventArgs e){
        var code=MyCodeText.Text;
        if(string.IsNullOrEmpty(code)||code==Strings.Zy())return;
        try{
            // Clipboard access can fail while another process holds the clipboard, so any
            // exception turns into a status message.
            Clipboard.SetText(code);
        }
        catch{
            SetStatus(Lang.T(Strings.xQ(),Strings.xq()));
            return;
        }
        CopyCodeButton.Content=Lang.T(Strings.xR(),Strings.xr());
        // The timer stops itself in its first tick, so it fires once and restores the button label
        // after 1.5 seconds. Repeated clicks each start their own timer.
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(1500)};
        timer.Tick+=(timerSender,timerArgs)=>{
            timer.Stop();
            if(isClosed)return;
            CopyCodeButton.Content=Lang.T(Strings.PE(),Strings.Fx());
        };
        timer.Start();
    }
    private void RefreshFriends(){
        Task.Run(FetchFriends);
    }
    private void OnAddFriendKeyDown(object sender,KeyEventArgs e){
        if(e.Key==Key.Enter){
            // Marking the key handled stops further Enter processing. The click handler never
            // reads its null event argument.
            e.Handled=true;
            OnAddFriendClick(sender,null);
        }
    }
    private void OnAddFriendClick(object sender,RoutedEventArgs e){
        // Input is trimmed and upper-cased, so " ab12cd " becomes "AB12CD" and passes. Codes under
        // 6 characters are rejected without calling the service.
        var code=(AddFriendBox.Text??string.Empty).Trim().ToUpperInvariant();
        if(code.Length<6){
            SetStatus(Lang.T(Strings.ZZ(),Strings.Zz()));
            return;
        }
        // Disabled while the request runs so it cannot be sent twice. It is re-enabled before the
        // isClosed check.
        AddFriendButton.IsEnabled=false;
        SetStatus(Lang.T(Strings.zA(),Strings.za()));
        Task.Run(()=>{
            var result=ChatService.AddFriend(code);
            Dispatcher.BeginInvoke(new Action(()=>{
                AddFriendButton.IsEnabled=true;
                if(isClosed)return;
                if(!result.Ok){
                    // Two specific error codes get their own messages. Any other error goes
                    // through DescribeError.
                    SetStatus(result.Error==Strings.Czd()?Lang.T(Strings.cCa(),Strings.cCB()):result.Error==Strings.cbZ()?Lang.T(Strings.cbz(),Strings.cCA()):DescribeError(result.Error));
                    return;
                }
                AddFriendBox.Clear();
                SetStatus(Lang.T(Strings.Bv()+result.Name+Strings.cCb(),Strings.cCC()+result.Name+Strings.NI()));
                // After success, the list is fetched again so the new friend appears.
                RefreshFriends();
            }));
        });
    }
    private void OnFriendDoubleClick(object sender,MouseButtonEventArgs e){
        OpenSelectedChat();
    }
    private void OnOpenChatClick(object sender,RoutedEventArgs e){
        OpenSelectedChat();
    }
    private void OpenSelectedChat(){
        if(FriendsList.SelectedItem is not ChatFriend friend){
            SetStatus(Lang.T(Strings.zB(),Strings.zb()));
            return;
        }
        ChatRequested?.Invoke(friend.Room,friend.Name);
    }
    private void OnRemoveFriendClick(object sender,RoutedEventArgs e){
        // The Ukey is read here on the UI thread so the worker lambda never touches the control.
        // Any answer but OK cancels.
        if(FriendsList.SelectedItem is not ChatFriend friend)return;
        if(Msg.Show(this,Lang.T(Strings.Bv()+friend.Name+Strings.zC(),Strings.zc()+friend.Name+Strings.zD()),Lang.T(Strings.zd(),Strings.zE()),MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
        var userKey=friend.Ukey;
        Task.Run(()=>{
            var result=ChatService.RemoveFriend(userKey);
            Dispatcher.BeginInvoke(new Action(()=>{
                if(isClosed)return;
                if(!result.Ok){
                    SetStatus(DescribeError(result.Error));
                    return;
                }
                RefreshFriends();
            }));
        });
    }
    /// <summary>
    /// Two known error codes map to fixed messages. Any other error is shown after a generic
    /// prefix, with Strings.cm() in place of null.
    /// </summary>
    private string DescribeError(string error){
        if(error==Strings.Xx())return Lang.T(Strings.XZ(),Strings.Xz());
        if(error==Strings.WE())return Lang.T(Strings.xA(),Strings.xa());
        return Lang.T(Strings.xD(),Strings.xd())+(error??Strings.cm());
    }
    private void OnThemeToggleClick(object sender,RoutedEventArgs e){
        // After the window's theme is toggled, the brushes and the toggle button are set again to
        // match it.
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(ThemeToggleButton,ThemeManager.ForWindow(this));
    }
    /// <summary>
    /// Both branches set the same 14 resource keys, so a theme switch leaves no colour from the
    /// previous theme.
    /// </summary>
    private void ApplyTheme(bool dark){
        var resources=Resources;
        if(dark){
            SetBrush(resources,Strings.Yc(),Strings.Dz());
            SetBrush(resources,Strings.eI(),Strings.da());
            SetBrush(resources,Strings.Yd(),Strings.db());
            SetBrush(resources,Strings.dG(),Strings.db());
            SetBrush(resources,Strings.YE(),Strings.dd());
            SetBrush(resources,Strings.Ye(),Strings.ek());
            SetBrush(resources,Strings.YF(),Strings.ys());
            SetBrush(resources,Strings.YG(),Strings.dc());
            SetBrush(resources,Strings.Yg(),Strings.db());
            SetBrush(resources,Strings.Yh(),Strings.yT());
            SetBrush(resources,Strings.ei(),Strings.YJ());
            SetBrush(resources,Strings.en(),Strings.YL());
            SetBrush(resources,Strings.Yl(),Strings.YM());
            SetBrush(resources,Strings.Ym(),Strings.YN());
        }else{
            SetBrush(resources,Strings.Yc(),Strings.BH());
            SetBrush(resources,Strings.eI(),Strings.Yn());
            SetBrush(resources,Strings.Yd(),Strings.yt());
            SetBrush(resources,Strings.dG(),Strings.BH());
            SetBrush(resources,Strings.YE(),Strings.Yo());
            SetBrush(resources,Strings.Ye(),Strings.YP());
            SetBrush(resources,Strings.YF(),Strings.Yp());
            SetBrush(resources,Strings.YG(),Strings.YQ());
            SetBrush(resources,Strings.Yg(),Strings.Yq());
            SetBrush(resources,Strings.Yh(),Strings.Yq());
            SetBrush(resources,Strings.ei(),Strings.Yr());
            SetBrush(resources,Strings.en(),Strings.YN());
            SetBrush(resources,Strings.Yl(),Strings.YL());
            SetBrush(resources,Strings.Ym(),Strings.YT());
        }
    }
    private static void SetBrush(ResourceDictionary resources,string key,string color){
        // Throws if the colour text cannot be parsed. Each call replaces the entry with a new
        // brush.
        resources[key]=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
