/*
 * Lets a plain Enter press in a small, non-resizable, non-taskbar dialog click the button with the
 * most strongly coloured background. Register adds one class handler for PreviewKeyDown on every
 * Window, and later calls do nothing. The handler steps aside when a multiline text box or a
 * button has focus, when a button is already IsDefault, or when no button stands out by colour. It
 * swallows any exception, so the key press then proceeds normally.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CheckBoxSelection
{
    internal static partial class ReturnKeyActivator
    {
        /// <summary>
        /// Set by Register so the class handler is added at most once, since class handlers cannot
        /// be removed.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered)
                return;

            registered = true;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler(OnPreviewKeyDown));
        }

        // Enter activates the button with the most saturated background in a small,
        // fixed-size popup of this add-in (one to six visible, enabled buttons).
        private static void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // PreviewKeyDown tunnels, so this runs before the focused control sees Enter, and
                // Enter with any modifier held is ignored.
                if (e.Handled || (e.Key != Key.Enter && e.Key != Key.Return))
                    return;
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
                    return;

                Window window = sender as Window;
                if (window == null || (window.GetType().Assembly != typeof(ReturnKeyActivator).Assembly &&
                    window.GetType() != typeof(Window)))
                    return;
                if (window.ShowInTaskbar || window.ResizeMode != ResizeMode.NoResize)
                    return;

                var focusedTextBox = System.Windows.Input.Keyboard.FocusedElement as TextBox;
                if (focusedTextBox != null && focusedTextBox.AcceptsReturn)
                    return;
                if (System.Windows.Input.Keyboard.FocusedElement is Button)
                    return; // The focused control already handles its own Enter behaviour.

                var buttons = FindDescendants<Button>(window)
                    .Where(button => button.IsVisible && button.IsEnabled)
                    .ToList();
                if (buttons.Count == 0 || buttons.Count > 6)
                    return;
                if (buttons.Any(button => button.IsDefault))
                    return; // Respect an explicit IsDefault assignment.

                Button defaultButton = null;
                // A button must exceed 0.25 saturation to win, so grey buttons score 0 and never
                // win, and on equal scores the earlier button is kept.
                double bestScore = 0.25;
                foreach (Button button in buttons)
                {
                    SolidColorBrush brush = button.Background as SolidColorBrush;
                    if (brush == null)
                        continue;
                    Color color = brush.Color;
                    if (color.A < 128)
                        continue;
                    double maxChannel = Math.Max(color.R, Math.Max(color.G, color.B)) / 255d;
                    double minChannel = Math.Min(color.R, Math.Min(color.G, color.B)) / 255d;
                    // For (200, 50, 50), max is 0.784 and min 0.196, so (0.784 − 0.196) / 0.784 =
                    // 0.75, while black is caught by the guard instead of dividing by zero.
                    double saturation = maxChannel <= 0 ? 0 : (maxChannel - minChannel) / maxChannel;
                    if (saturation > bestScore)
                    {
                        bestScore = saturation;
                        defaultButton = button;
                    }
                }
                if (defaultButton == null)
                    return;

                // Marking the key handled stops the focused control and the window from also
                // acting on Enter.
                e.Handled = true;
                defaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, defaultButton));
                // Raising ClickEvent only runs Click handlers, so a bound command is executed here
                // as well, and its failure is ignored.
                try { defaultButton.Command?.Execute(defaultButton.CommandParameter); }
                catch { }
            }
            catch { }
        }
    }
}
