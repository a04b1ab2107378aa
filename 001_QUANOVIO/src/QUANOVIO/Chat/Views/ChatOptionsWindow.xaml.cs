/*
 * Runs the dialog that edits the chat display name and the notification options. The constructor
 * applies theme brushes, fills every label through Lang.T, and adds one stay-time item per entry
 * of StaySecondsOptions before LoadSettings copies AppSettings into the controls. OK saves the
 * name and then the settings, and closes with a true DialogResult. Cancel closes with false and
 * writes nothing, unless the test button already saved. The notifications box enables or disables
 * the controls that depend on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Failures;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Chat.Views;

public partial class ChatOptionsWindow:Window{
    /// <summary>
    /// Items are added in this order, so a combo box index maps straight to an element here: index
    /// 3 is 10 seconds.
    /// </summary>
    private static readonly int[] StaySecondsOptions={3,5,8,10,15,20,30};
    public ChatOptionsWindow(bool focusName=false){
        InitializeComponent();
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        LabelTitle.Text=Lang.T(Strings.ZF(),Strings.Zf());
        LabelDescription.Text=Lang.T(Strings.ZG(),Strings.Zg());
        LabelName.Text=Lang.T(Strings.Ws(),Strings.ZH());
        SaveNameButton.Content=Lang.T(Strings.we(),Strings.wF());
        NameBox.Text=ChatService.DisplayName;
        // Focus and select-all are set only once the window has loaded, so typing at once replaces
        // the current name.
        if(focusName)Loaded+=OnLoadedFocusName;
        SetCheckBoxText(NotifyEnabledBox,Lang.T(Strings.Zh(),Strings.ZI()));
        NotifyEnabledHint.Text=Lang.T(Strings.Zi(),Strings.ZJ());
        SetCheckBoxText(NotifyPreviewBox,Lang.T(Strings.Zj(),Strings.ZK()));
        NotifyPreviewHint.Text=Lang.T(Strings.Zk(),Strings.ZL());
        SetCheckBoxText(NotifyKeepPinBox,Lang.T(Strings.Zl(),Strings.ZM()));
        NotifyKeepPinHint.Text=Lang.T(Strings.Zm(),Strings.ZN());
        StaySecondsLabel.Text=Lang.T(Strings.Zn(),Strings.ZO());
        TestHintText.Visibility=Visibility.Collapsed;
        TestToastButton.Content=Lang.T(Strings.Zo(),Strings.ZP());
        OkButton.Content=Lang.T(Strings.qX(),Strings.qx());
        CancelButton.Content=Lang.T(Strings.BR(),Strings.Br());
        // Each item's text is the number joined to a suffix, so item i always matches
        // StaySecondsOptions[i].
        foreach(var seconds in StaySecondsOptions)StaySecondsBox.Items.Add(Lang.T(seconds+Strings.Zp(),seconds+Strings.ZQ()));
        LoadSettings();
    }
    private void OnLoadedFocusName(object sender,RoutedEventArgs e){
        NameBox.Focus();
        NameBox.SelectAll();
    }
    /// <summary>
    /// A TextBlock shows the text as given, so WPF won't read underscores in it as access keys, as
    /// it can for plain string content.
    /// </summary>
    private static void SetCheckBoxText(CheckBox box,string text){
        box.Content=new TextBlock{Text=text};
    }
    private void LoadSettings(){
        NotifyEnabledBox.IsChecked=AppSettings.NotifyEnabled;
        NotifyPreviewBox.IsChecked=AppSettings.NotifyPreview;
        NotifyKeepPinBox.IsChecked=AppSettings.NotifyKeepPin;
        var staySeconds=AppSettings.NotifyStaySeconds;
        // A stored value that is not in the list, such as 12, gives -1, and the box falls back to
        // index 1 (5 seconds). Saving then stores 5.
        var index=Array.IndexOf(StaySecondsOptions,staySeconds);
        StaySecondsBox.SelectedIndex=index>=0?index:1;
        // Called directly with null arguments to match the dependent controls to the loaded
        // checkbox, which is why the handler never reads them.
        OnNotifyEnabledClick(null,null);
    }
    private void OnNotifyEnabledClick(object sender,RoutedEventArgs e){
        // IsChecked is a nullable bool, so an indeterminate state counts as off.
        var enabled=NotifyEnabledBox.IsChecked==true;
        NotifyPreviewBox.IsEnabled=enabled;
        NotifyKeepPinBox.IsEnabled=enabled;
        StaySecondsBox.IsEnabled=enabled;
        TestToastButton.IsEnabled=enabled;
    }
    private void OnOkClick(object sender,RoutedEventArgs e){
        SaveSettings();
        DialogResult=true;
        Close();
    }
    private void OnCancelClick(object sender,RoutedEventArgs e){
        DialogResult=false;
        Close();
    }
    /// <summary>
    /// The message appears only when the stored name actually changed.
    /// </summary>
    private void OnSaveNameClick(object sender,RoutedEventArgs e){
        if(SaveDisplayName())Msg.Show(this,Lang.T(Strings.Yb(),Strings.YC()),Lang.T(Strings.ZF(),Strings.Zf()));
    }
    /// <summary>
    /// Returns true only when the stored name changes. A blank entry restores the current name. A
    /// 30-character entry is cut to its first 24 characters, and the comparison uses the cut value.
    /// </summary>
    private bool SaveDisplayName(){
        var name=(NameBox.Text??string.Empty).Trim();
        if(name.Length==0){
            NameBox.Text=ChatService.DisplayName;
            return false;
        }
        if(name.Length>24)name=name.Substring(0,24);
        if(name==ChatService.DisplayName)return false;
        ChatService.DisplayName=name;
        NameBox.Text=name;
        return true;
    }
    /// <summary>
    /// The name result is ignored here, so OK saves without a message. The stay time is written
    /// only for a valid selection, and -1 leaves the stored value alone.
    /// </summary>
    private void SaveSettings(){
        SaveDisplayName();
        AppSettings.NotifyEnabled=NotifyEnabledBox.IsChecked==true;
        AppSettings.NotifyPreview=NotifyPreviewBox.IsChecked==true;
        AppSettings.NotifyKeepPin=NotifyKeepPinBox.IsChecked==true;
        var index=StaySecondsBox.SelectedIndex;
        if(index>=0&&index<StaySecondsOptions.Length)AppSettings.NotifyStaySeconds=StaySecondsOptions[index];
    }
    private void OnTestToastClick(object sender,RoutedEventArgs e){
        // Saving first commits the dialog's current choices, even if Cancel is pressed later.
        SaveSettings();
        var toast=new ChatToast(null,Lang.T(Strings.Zq(),Strings.ZR()),Lang.T(Strings.Zr(),Strings.ZS()),Lang.T(Strings.Zs(),Strings.ZT()),1);
        toast.Show();
    }
    /// <summary>
    /// Both branches overwrite the same 13 resource keys with new brushes, so switching themes
    /// replaces every themed colour.
    /// </summary>
    private void ApplyTheme(bool dark){
        var resources=Resources;
        if(dark){
            SetBrush(resources,Strings.Yc(),Strings.Dz());
            SetBrush(resources,Strings.eI(),Strings.da());
            SetBrush(resources,Strings.Yd(),Strings.db());
            SetBrush(resources,Strings.YE(),Strings.dd());
            SetBrush(resources,Strings.Ye(),Strings.ek());
            SetBrush(resources,Strings.YG(),Strings.dc());
            SetBrush(resources,Strings.Yg(),Strings.db());
            SetBrush(resources,Strings.YH(),Strings.dd());
            SetBrush(resources,Strings.Yh(),Strings.yT());
            SetBrush(resources,Strings.ei(),Strings.YJ());
            SetBrush(resources,Strings.en(),Strings.YL());
            SetBrush(resources,Strings.Yl(),Strings.YM());
            SetBrush(resources,Strings.Ym(),Strings.YN());
        }else{
            SetBrush(resources,Strings.Yc(),Strings.BH());
            SetBrush(resources,Strings.eI(),Strings.Yn());
            SetBrush(resources,Strings.Yd(),Strings.yt());
            SetBrush(resources,Strings.YE(),Strings.Yo());
            SetBrush(resources,Strings.Ye(),Strings.YP());
            SetBrush(resources,Strings.YG(),Strings.YQ());
            SetBrush(resources,Strings.Yg(),Strings.Yq());
            SetBrush(resources,Strings.YH(),Strings.Yo());
            SetBrush(resources,Strings.Yh(),Strings.Yq());
            SetBrush(resources,Strings.ei(),Strings.Yr());
            SetBrush(resources,Strings.en(),Strings.YN());
            SetBrush(resources,Strings.Yl(),Strings.YL());
            SetBrush(resources,Strings.Ym(),Strings.YT());
        }
    }
    private static void SetBrush(ResourceDictionary resources,string key,string color){
        // ConvertFromString throws if the text cannot be parsed as a colour. Each call puts a new
        // brush in place of the old entry.
        resources[key]=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
