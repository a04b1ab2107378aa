/*
 * Shows the grid-copy tool as a themed WPF window parented to Revit's main window. The constructor
 * first paints the saved theme, then hooks window close so the handler's CloseOpenedDocuments runs
 * with the Revit application. It then sets the Revit owner and finally creates the view model as
 * the DataContext, passing it the same external event and handler. Theme changes never rebuild
 * controls. ApplyTheme swaps named brushes in the window's own Resources and syncs the toggle
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyGrid
{
    public partial class GridCopyWindow : Window
    {
        private readonly GridCopyViewModel    _vm;
        private readonly UIApplication        _uiApp;
        private readonly GridCopyExternalEventHandler _handler;

        public GridCopyWindow(
            UIApplication uiApp,
            ExternalEvent exEvent,
            GridCopyExternalEventHandler handler)
        {
            InitializeComponent();
            _uiApp   = uiApp;
            _handler = handler;

            // Theme — restore the persisted Premium / Classic choice before the
            // window becomes visible (no dark↔light flash on open).
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            // Any exception from CloseOpenedDocuments is swallowed, so closing the window cannot
            // fail because of it. A null handler is simply skipped.
            Closed              += (s, _) =>
            {
                try { _handler?.CloseOpenedDocuments(_uiApp); } catch { }
            };

            // Revit's main window is a native handle, not a WPF Window, so the owner is set
            // through interop. EnsureHandle creates the window's handle before it is shown so that
            // Owner can be assigned.
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _vm = new GridCopyViewModel(uiApp, exEvent, handler);
            DataContext = _vm;
        }

        // ── Theme ────────────────────────────────────────────────
        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // ToggleWindow changes the stored choice. The new state is then read back through
            // ForWindow, so the brushes follow whatever ThemeManager holds.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches set the same 19 keys, so switching palettes never leaves a brush from the
        /// other theme behind.
        /// </summary>
        private void ApplyTheme(bool premium)
        {
            if (premium)
            {
                // Premium palette.
                SetBrush("Bg",             Tokens.PremBg);
                SetBrush("Surface",        Tokens.PremSurface);
                SetBrush("SurfaceAlt",     Tokens.PremSurfaceAlt);
                SetBrush("SurfaceHover",   Tokens.PremSurfaceHover);
                SetBrush("BorderSubtle",   Tokens.PremBorderSubtle);
                SetBrush("BorderStrong",   Tokens.PremBorderStrong);
                SetBrush("BorderDefault",  Tokens.PremBorderDefault);
                SetBrush("RevitOrange",    Tokens.PremAccent);
                SetBrush("RevitOrangeDark",Tokens.PremAccentDark);
                SetBrush("TextPrimary",    Tokens.PremTextPrimary);
                SetBrush("TextMedium",     Tokens.PremTextMedium);
                SetBrush("TextMuted",      Tokens.PremTextMuted);
                SetBrush("TextOnDark",     Tokens.PremTextOnDark);
                SetBrush("DarkBlue",       Tokens.PremLink);
                SetBrush("WarnBg",         Tokens.PremWarnBg);
                SetBrush("WarnBorder",     Tokens.PremWarnBorder);
                SetBrush("WarnText",       Tokens.PremWarnText);
                // In the premium palette, TextOnAccent shares the TextOnDark token and Accent
                // shares RevitOrange's accent token.
                SetBrush("TextOnAccent",   Tokens.PremTextOnDark);
                SetBrush("Accent",         Tokens.PremAccent);
            }
            else
            {
                // Classic light palette.
                SetBrush("Bg",             "#FAFAFA");
                SetBrush("Surface",        "#FFFFFF");
                SetBrush("SurfaceAlt",     "#F5F5F5");
                SetBrush("SurfaceHover",   "#EEF3F8");
                SetBrush("BorderSubtle",   "#E0E0E0");
                SetBrush("BorderStrong",   "#BDBDBD");
                SetBrush("BorderDefault",  "#9E9E9E");
                SetBrush("RevitOrange",    "#E67E22");
                SetBrush("RevitOrangeDark","#BF6A00");
                SetBrush("TextPrimary",    "#212121");
                SetBrush("TextMedium",     "#535353");
                SetBrush("TextMuted",      "#9E9E9E");
                SetBrush("TextOnDark",     "#FFFFFF");
                SetBrush("DarkBlue",       "#1A6FA8");
                SetBrush("WarnBg",         "#FFF8E1");
                SetBrush("WarnBorder",     "#FFD54F");
                SetBrush("WarnText",       "#8B6000");
                SetBrush("TextOnAccent",   "#FFFFFF");
                SetBrush("Accent",         "#E67E22");
            }
            // The null check lets the brush update finish even when the toggle button is not
            // available.
            if (themeToggleButton != null) ThemeManager.SetToggle(themeToggleButton, premium);
        }

        /// <summary>
        /// Each call creates a new brush and replaces the resource entry. A string that
        /// ColorConverter cannot parse throws, and the throw stops ApplyTheme partway through the
        /// palette.
        /// </summary>
        private void SetBrush(string key, string hex) =>
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
    }
}
