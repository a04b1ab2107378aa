/*
 * Keeps one scan window at a time: ShowTab creates it on first use or after it has closed, makes
 * Revit's main window its owner, and otherwise restores the existing one, then selects the
 * requested tab. The window hosts two FileScanPanel instances, built with false and true. It swaps
 * a fixed set of brush resources between a dark and a light palette when first built and whenever
 * the theme is toggled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO;
using QUANOVIO.Shared;

namespace QUANOVIO.FileScan.Views;

public partial class FileScanWindow : Window
{
    private static FileScanWindow? _instance;

    /// <summary>패널 탭 전환 + 창 열기/재활성.</summary>
    public static void ShowTab(int tab)
    {
        // A window that has been closed is recreated as well.
        if (_instance == null || !_instance.IsLoaded)
        {
            _instance = new FileScanWindow();
            try
            {
                // Owner failures are ignored, and the window is then shown without an owner.
                var hWnd = App.UIApp?.MainWindowHandle ?? IntPtr.Zero;
                if (hWnd != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(_instance).Owner = hWnd;
            }
            catch { }
            // Clearing the static reference on close makes the next ShowTab build a fresh window.
            _instance.Closed += (s, e) => _instance = null;
            _instance.Show();
        }
        else WindowHelper.Restore(_instance);
        // Any value other than 1, such as 0, 2 or -1, selects the first tab.
        _instance.MainTabs.SelectedIndex = tab == 1 ? 1 : 0;
    }

    public FileScanWindow()
    {
        InitializeComponent();
        FirstTab.Content = new FileScanPanel(false);
        SecondTab.Content = new FileScanPanel(true);
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        FontScaler.Attach(this);
        TypeAhead.Attach(this);
    }

    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
    }

    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            SetRes("CmToolBg", "#0E0E0E"); SetRes("CmPanelBg", "#171717"); SetRes("CmToolbarIcon", "#171717");
            SetRes("CmCardBg", "#1C1C1C"); SetRes("CmBorderColor", "#2A2A2A"); SetRes("TextDark", "#FFFFFF");
            SetRes("TextGray", "#E8E8E8"); SetRes("TextLight", "#B5B5B5"); SetRes("TextMuted", "#808080");
            SetRes("InputBg", "#141414"); SetRes("ToggleGreen", "#2E7D32");
        }
        else
        {
            SetRes("CmToolBg", "#F0F1F3"); SetRes("CmPanelBg", "#FAFAFA"); SetRes("CmToolbarIcon", "#FAFAFA");
            SetRes("CmCardBg", "#FFFFFF"); SetRes("CmBorderColor", "#E6E6E6"); SetRes("TextDark", "#141414");
            SetRes("TextGray", "#4A4A4A"); SetRes("TextLight", "#7C7C7C"); SetRes("TextMuted", "#ABABAB");
            SetRes("InputBg", "#F5F6F8"); SetRes("ToggleGreen", "#C8E6C9");
        }
        ThemeManager.SetToggle(ThemeToggleButton, dark);
    }

    /// <summary>
    /// Each call replaces the window-level resource under the key with a new brush parsed from the
    /// hex string.
    /// </summary>
    private void SetRes(string key, string hex) =>
        Resources[key] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
