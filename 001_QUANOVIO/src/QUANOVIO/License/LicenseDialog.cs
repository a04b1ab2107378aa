/*
 * Shows the license state passed in as a LicenseInfo, accepts an email and key for activation, and
 * records the user's choice in CanContinue or UseFreeVersion for the caller to read once the
 * window closes. The constructor loads the icon and version label, UpdateUI restyles the status
 * area and toggles controls by LicenseStatus, and ShowUpdateNoticeIfNeeded may reveal an update
 * banner. Button handlers either set one of the two flags and close, call LicenseManager.Activate,
 * or open web pages. LicenseGuard.VerifyPaid shows this window modally and, when CanContinue stays
 * false, stores the free-version opt-in if UseFreeVersion was set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Failures;
using Diagnostics;
using QUANOVIO.Shared;

namespace QUANOVIO.License;

/// <summary>
///     License activation dialog. Shows trial/license status and allows key entry.
/// </summary>
public partial class LicenseDialog : Window
{
    /// <summary>
    /// Pages opened in the default browser by the pricing, website and download-page buttons.
    /// </summary>
    private const string UrlPricing  = "https://product-site.example/pricing/";
    private const string UrlWebsite  = "https://product-site.example";
    private const string UrlDownload = "https://license-service.example/download";

    /// <summary>
    /// Read by both the version label and the update banner, so the two show the same value.
    /// </summary>
    internal static string AppVersion => global::App.Geometry.AppVersion.Version;

    /// <summary>True when user chose to continue (trial/licensed).</summary>
    public bool CanContinue { get; private set; }

    /// <summary>True when user chose to use the free version (Minor features only).</summary>
    public bool UseFreeVersion { get; private set; }

    /// <summary>
    /// InitializeComponent must run before any named element is touched. Both flags start false, so
    /// closing through Cancel or the window frame leaves them false unless UpdateUI already set
    /// CanContinue.
    /// </summary>
    public LicenseDialog(LicenseInfo info)
    {
        this.InitializeComponent();

        // When the image loads at size 40, the border's background becomes transparent so only the
        // image shows; on null the border keeps its declared look.
        var appIcon = ImageLoader.LoadSizedImage(ImageLoader.IconPath, 40);
        if (appIcon != null)
        {
            iconBorder.Background = System.Windows.Media.Brushes.Transparent;
            iconBorder.Child = appIcon;
        }

        versionText.Text = "v" + AppVersion;
        UpdateUI(info);
        ShowUpdateNoticeIfNeeded();
    }

    private void ShowUpdateNoticeIfNeeded()
    {
        // Any exception while reading the version checker or filling the text is swallowed, so a
        // failed update lookup leaves the dialog usable with the banner hidden.
        try
        {
            if (!VersionChecker.HasUpdate) return;

            updateText.Text = Lang.T(
                $"新版本 v{VersionChecker.AvailableVersion} 已發布（目前 v{AppVersion})。快速更新無需移除目前版本，可視需求下載 PPAP 官方最新版以完成更新。",
                $"Version {VersionChecker.AvailableVersion} is now available (current v{AppVersion}). Quick Update does not require uninstalling your current build, and you can download the latest official PPAP release when you want to update.");
            updateNote.Text = Lang.T(
                "如果想使用免費版，可下載 PPAP 官方最新版，也可移除目前版本後自行安裝最新版本。",
                "To use the free build, you can download the latest official PPAP release or remove the current build and install the latest version yourself.");
            updateBorder.Visibility = System.Windows.Visibility.Visible;
        }
        catch
        {
        }
    }

    /// <summary>Update UI based on license status.</summary>
    private void UpdateUI(LicenseInfo info)
    {
        // Each branch changes only what differs from the declared layout; any other status value
        // leaves the window as declared and CanContinue false.
        switch (info.Status)
        {
            case LicenseStatus.Licensed:
                // TimeSpan.Days truncates toward zero, so an expiry 2 days 20 hours away shows 2
                // days. ExpiryDate must have a value for Licensed status, or .Value throws.
                int daysLeft = (info.ExpiryDate!.Value - DateTime.UtcNow).Days;
                // ToLocalTime treats an unspecified-kind value as UTC, matching the UtcNow
                // comparison above, and converts it for display in the user's zone.
                string expiryLocal = info.ExpiryDate!.Value.ToLocalTime().ToString(UI.UIConstants.DateTimeFormat);
                statusTitle.Text = Lang.T("已啟用", "Licensed");
                statusTitle.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                statusBorder.Background = new SolidColorBrush(Color.FromRgb(241, 248, 233));
                statusDetail.Text = Lang.T($"剩餘 {daysLeft} 天", $"{daysLeft} days remaining");
                statusDetail.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                statusHint.Text = Lang.T("到期日：" + expiryLocal, "Expires: " + expiryLocal);

                activationPanel.Visibility = Visibility.Collapsed;
                pricingButton.Visibility = Visibility.Collapsed;
                activateButton.Visibility = Visibility.Collapsed;
                continueButton.Visibility = Visibility.Visible;

                // Set here rather than by a button, so for a licensed user even Cancel lets
                // LicenseGuard proceed and unlock paid features.
                CanContinue = true;
                break;

            case LicenseStatus.Trial:
                statusTitle.Text = Lang.T("試用版", "Trial");
                statusTitle.Foreground = new SolidColorBrush(Color.FromRgb(230, 81, 0));
                statusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 248, 240));
                statusDetail.Text = Lang.T($"剩餘 {info.TrialDaysLeft} 天", $"{info.TrialDaysLeft} days remaining");
                statusDetail.Foreground = new SolidColorBrush(Color.FromRgb(230, 81, 0));
                statusHint.Text = Lang.T("輸入授權碼以啟用正式版。", "Enter your license key to activate the full version.");

                // Trial leaves CanContinue false until a button handler sets it, so cancelling
                // during a trial denies the current paid command.
                continueTrialButton.Visibility = Visibility.Visible;

                break;

            case LicenseStatus.Expired:
                // The opt-in is stored by LicenseManager.SetFreeVersionOptIn, which LicenseGuard
                // calls when UseFreeVersion is set; once stored, the expired view shows the
                // free-version message and no longer reveals the opt-in button.
                bool optedFreeNow = LicenseManager.IsFreeVersionOptIn();
                if (optedFreeNow) {
                    statusTitle.Text = Lang.T("使用免費版", "Free Version");
                    statusTitle.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(241, 248, 233));
                    statusDetail.Text = Lang.T("部分功能已鎖定", "Some Features Locked");
                    statusDetail.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                    statusHint.Text = Lang.T("部分功能（如動態圖塊、批次處理等）目前已鎖定。啟用授權碼即可解鎖完整功能。", "Some features (e.g. Dynamic Blocks, Batch Processing) are currently locked. Enter a license key to unlock all features.");
                } else {
                    statusTitle.Text = Lang.T("已過期", "Expired");
                    statusTitle.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                    statusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 240, 240));
                    statusDetail.Text = Lang.T("試用期已結束", "Expired");
                    statusDetail.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                    statusHint.Text = Lang.T("請輸入授權碼以繼續使用，或取消以移除工具。", "Enter a license key to continue, or Cancel to remove the tool.");

                    useFreeVersionButton.Visibility = Visibility.Visible;
                }

                break;

            // Both text fields and the activate button are disabled, so no activation can be
            // started from this state.
            case LicenseStatus.Tampered:
                statusTitle.Text = Lang.T("額外啟用", "Extra Slot");
                statusTitle.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                statusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 240, 240));
                statusDetail.Text = Lang.T("此電腦已啟用過", "This PC Was Already Activated");
                statusDetail.Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40));
                statusHint.Text = Lang.T("此電腦已啟用過額外授權。你可連接網路，或重製授權碼使用同一個啟用次數。", "An additional activation was already used on this PC. Connect to the internet or reset the key to use the same activation.");

                emailTextBox.IsEnabled = false;
                keyTextBox.IsEnabled = false;
                activateButton.IsEnabled = false;
                break;
        }
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        // The empty checks run on trimmed text, so input of spaces only counts as missing, and
        // pasted values lose stray whitespace before Activate sees them.
        string email = emailTextBox.Text.Trim();
        string key = keyTextBox.Text.Trim();

        if (string.IsNullOrEmpty(email))
        {
            ShowError(Lang.T("請輸入您的電子郵件。", "Please enter your email address."));
            return;
        }

        if (string.IsNullOrEmpty(key))
        {
            ShowError(Lang.T("請輸入授權碼。", "Please enter the activation key."));
            return;
        }

        // Activate runs synchronously on this thread; the button is disabled and relabelled for
        // the call, then restored whatever the result so a failed attempt can be retried.
        activateButton.IsEnabled = false;
        ((ContentControl)activateButton).Content = Lang.T("啟用中...", "Activating...");

        ActivateResult result = LicenseManager.Activate(email, key);

        activateButton.IsEnabled = true;
        ((ContentControl)activateButton).Content = Lang.T("啟用", "Activate");

        // Only success closes the window; each failure listed shows its message through ShowError
        // and leaves the fields for another try. A result value not handled here shows nothing.
        switch (result)
        {
            case ActivateResult.Success:
                MessageDialog.Show(
                    MessageDialog.DialogKind.Success,
                    Lang.T("PPAP 授權", "PPAP License"),
                    Lang.T("授權啟用成功！", "License activated successfully!"),
                    this,
                    null,
                    null);
                // Set before Close so LicenseGuard, reading it after ShowDialog returns, marks
                // paid features unlocked for the session.
                CanContinue = true;
                Close();
                break;
            case ActivateResult.InvalidKey:
                ShowError(Lang.T("授權碼格式無效。", "Invalid key format."));
                break;

            case ActivateResult.EmailMismatch:
                ShowError(Lang.T("此授權碼屬於其他電子郵件。", "This key belongs to a different email."));
                break;

            case ActivateResult.KeyExpired:
                ShowError(Lang.T("此授權碼已過期。如需延長，請重新下載軟體後輸入舊授權碼加入 22PAE 純 License 抵用碼。", "This license key has expired. To extend it, download the app again, enter your old key, and apply a 22PAE License-only promo code."));
                break;

            case ActivateResult.MachineMismatch:
                ShowError(Lang.T("此授權碼已啟用於另一台電腦。請略過此電腦聯繫信箱，或連線至網路後等候自動啟用額外次數。", "This key is already activated on another machine. Enter a different email on this PC or connect to the internet to let the extra activation auto-enable."));
                break;

            case ActivateResult.SaveFailed:
                ShowError(Lang.T("啟用失敗，請確認 PC 允許安裝授權資訊。", "Activation failed. Please make sure this PC allows storing license information."));
                break;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPricingClick(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UrlPricing) { UseShellExecute = true });
    }

    private void OnDownloadPageClick(object sender, RoutedEventArgs e)
    {
        OpenUrl(UrlDownload);
    }

    private void OnDownloadUpdateClick(object sender, RoutedEventArgs e)
    {
        // Hands the update download to VersionChecker with this window as owner; the dialog stays
        // open afterwards.
        VersionChecker.DownloadInteractive(this);
    }

    private void OnWebsiteClick(object sender, RoutedEventArgs e)
    {
        OpenUrl(UrlWebsite);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute makes the system's default handler open the URL instead of trying to
            // run it as a program; a launch failure is swallowed and the dialog stays open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // Sets the flag LicenseGuard checks after ShowDialog returns, letting a trial or licensed
        // user run the paid command.
        CanContinue = true;
        Close();
    }

    private void OnFreeVersionClick(object sender, RoutedEventArgs e)
    {
        // CanContinue is left unchanged, so in the expired view LicenseGuard stores the opt-in and
        // still returns false for the current call.
        UseFreeVersion = true;
        Close();
    }

    private void ShowError(string message)
    {
        // The message stays visible until the next ShowError replaces it; a later success closes
        // the window rather than hiding it.
        errorText.Text = message;
        errorText.Visibility = Visibility.Visible;
    }
}
