using System;
using System.Windows.Interop;
using Diagnostics;
using QUANOVIO.Shared;

namespace QUANOVIO.License;

/// <summary>
/// Gates access to paid features by validating the installed license.
/// Call LicenseGuard.VerifyPaid() at the start of any paid command.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Returns true if the current license permits use of paid features.
    /// Checks remote policy disable list first.
    /// </summary>
    public static bool VerifyPaid(string featureKey)
    {
        // Checked before the license and the session unlock, so a remotely disabled feature is
        // refused even for a licensed user.
        if (RemotePolicy.IsDisabled(featureKey))
        {
            // If the notice cannot be shown, the feature is still refused.
            try
            {
                MessageDialog.Show(MessageDialog.DialogKind.Notice,
                    Lang.T("功能已被停用", "Feature Disabled"),
                    Lang.T("此功能已被遠端政策停用，請聯繫管理員。", "This feature has been disabled by remote policy. Please contact your administrator."),
                    System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, null, null);
            }
            catch { }
            return false;
        }
        return VerifyPaid();
    }
    /// <summary>
    /// Returns true if the current license permits use of paid features.
    /// Valid when: licensed or within trial period.
    /// Shows the license dialog unless paid features were already unlocked this session.
    /// </summary>
    public static bool VerifyPaid()
    {
        // If App has already verified this session, skip re-checking.
        // If App is not set up (e.g. tests), fall through to standard check.
        var app = App.Instance;
        // After one successful pass, no dialog appears for the rest of the session.
        if (app != null && app.PaidUnlocked) return true;

        LicenseInfo info = LicenseManager.Check();

        // Without App no dialog is shown, and only Licensed or Trial passes.
        if (app == null)
        {
            return info.Status == LicenseStatus.Licensed || info.Status == LicenseStatus.Trial;
        }

        var dlg = new LicenseDialog(info);

        try
        {
            var parent = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            // The host's main window owns the dialog. A zero handle leaves it unowned.
            if (parent != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(dlg);
                helper.Owner = parent;
            }
        }
        catch { }

        dlg.Topmost = true;
        dlg.ShowDialog();

        if (!dlg.CanContinue)
        {
            // The free-tier choice is stored, but this paid call still returns false.
            if (dlg.UseFreeVersion) LicenseManager.SetFreeVersionOptIn();
            return false;
        }

        app.SetPaidUnlocked(true);
        return true;
    }
}
