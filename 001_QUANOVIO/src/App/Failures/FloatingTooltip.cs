/*
 * Shows a borderless, topmost tooltip card of text lines that never takes focus and lets mouse
 * input pass through, placed beside a screen point. The constructor builds the WPF window. When
 * its native handle exists, SourceInitialized adds the no-activate, click-through and tool-window
 * extended styles and registers the handle with HoverProbe. Show(lines) fills the text and makes
 * the window visible, Reposition then places it near a point, and MoveOffscreen parks it far away
 * instead of closing it. Reposition and MoveOffscreen do nothing until Show has run and the handle
 * exists. Hide and Closed mark the instance dead for good.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Resources;

namespace App.Failures;

sealed class FloatingTooltip : Window

{
  readonly TextBlock _text;
  IntPtr _hwnd;
  bool _shown, _dead;
  public bool Shown => _shown;
  public bool Dead => _dead;
  /// <summary>
  /// Only flips the flags and leaves the native window as it is; after this, Show(lines) throws.
  /// </summary>
  public new void Hide() { _dead = true; _shown = false; }
  // Owner window handle for the popup.
  public IntPtr OwnerHwnd { get; private set; }

  public FloatingTooltip(IntPtr ownerHwnd)
  {
    Closed += OnClosed; // drop our reference if something disposes us
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ShowInTaskbar = false;
    ShowActivated = false;
    Topmost = true;
    Focusable = false;
    IsHitTestVisible = false;
    SizeToContent = SizeToContent.WidthAndHeight;
    Left = Top = -32000; // park far off-screen until first show
    _text = new TextBlock
    {
      Foreground = Brushes.White,
      FontSize = 12.5,
      FontFamily = new FontFamily(Strings.gY()),
      LineHeight = 18
    };
    var card = new Border
    {
      Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x26, 0x28, 0x2D)),
      CornerRadius = new CornerRadius(6),
      Padding = new Thickness(10, 6, 10, 6),
      Child = _text
    };
    Content = card;
    SourceInitialized += (_, _) =>
    {
      _hwnd = new WindowInteropHelper(this).Handle;
      HoverProbe.SetExcludedWindow(_hwnd);
      int ex = GetWindowLong(_hwnd, GwlExStyle);
      // Extended styles are only reachable through the handle, so this runs in SourceInitialized
      // rather than in the constructor.
      SetWindowLong(_hwnd, GwlExStyle, ex | WsExNoActivate | WsExTransparent | WsExToolWindow);
    };
    OwnerHwnd = ownerHwnd;
    if (ownerHwnd != IntPtr.Zero)
    {
      // A failure here is swallowed and leaves the popup without an owner.
      try { new WindowInteropHelper(this).Owner = ownerHwnd; } catch { }
    }
  }

  public void Show(System.Collections.Generic.List<string> lines)
  {
    if (_dead) throw new InvalidOperationException(Strings.atw());
    _text.Text = string.Join(Strings.aC(), lines);
    _text.FontSize = RegistrySettings.FontSize;
    // Line height follows the current font size: 14 gives 14 × 1.45 = 20.3, rounded to 20.
    _text.LineHeight = Math.Round(RegistrySettings.FontSize * 1.45);
    // Calls the base Window.Show only on first use; later calls just swap text and size.
    if (!IsVisible) Show();
    _shown = true;
  }

  public void MoveOffscreen()
  {
    if (!_shown) return;
    _shown = false;
    // If the handle does not exist yet, only the flag changes.
    if (_hwnd != IntPtr.Zero)
      SetWindowPos(_hwnd, IntPtr.Zero, -32000, -32000, 0, 0,
        SwpNoSize | SwpNoZOrder | SwpNoActivate);
  }

  public void Reposition(int x, int y)
  {
    if (!_shown || _hwnd == IntPtr.Zero) return;
    // The card sits 18 px right of and 20 px below the point.
    int wx = x + 18, wy = y + 20;
    try
    {
      GetWindowRect(_hwnd, out NativeRect r);
      int w = r.Right - r.Left, h = r.Bottom - r.Top;
      IntPtr mon = MonitorFromPoint(new NativePoint { X = x, Y = y }, MonitorDefaultToNearest);
      MonitorInfo mi = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
      // The window rectangle must already be measured (non-zero), otherwise the unclamped offset
      // is used.
      if (w > 0 && h > 0 && GetMonitorInfo(mon, ref mi))
      {
        var wa = mi.WorkArea;
        // Flips to the other side when the card would pass the work area edge: with x=1900, w=200
        // and right edge 1920, 1918+200 overflows, so wx = max(left, 1900−12−200) = 1688.
        if (wx + w > wa.Right) wx = Math.Max(wa.Left, x - 12 - w);
        if (wy + h > wa.Bottom) wy = Math.Max(wa.Top, y - 12 - h);
      }
    }
    catch { }
    // Runs even if measuring failed, and passes the topmost handle again so the card stays above
    // other topmost windows.
    SetWindowPos(_hwnd, HwndTopmost, wx, wy, 0, 0,
      SwpNoSize | SwpNoActivate);
  }

  void OnClosed(object? s, EventArgs e) => Hide();

  #region native interop (user32)
  [StructLayout(LayoutKind.Sequential)]
  private struct NativeRect { public int Left, Top, Right, Bottom; }
  [StructLayout(LayoutKind.Sequential)]
  private struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect WorkArea; public uint Flags; }
  [StructLayout(LayoutKind.Sequential)]
  private struct NativePoint { public int X, Y; }
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);
  [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(NativePoint pt, uint flags);
  [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr hMon, ref MonitorInfo mi);
  [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int idx);
  [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int idx, int val);

  const int GwlExStyle = -20;
  const int WsExToolWindow = 0x00000080;
  const int WsExNoActivate = 0x08000000;
  const int WsExTransparent = 0x00000020;
  const uint SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
  const uint MonitorDefaultToNearest = 2;
  static readonly IntPtr HwndTopmost = new IntPtr(-1);

  [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
  static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
  #endregion
}
