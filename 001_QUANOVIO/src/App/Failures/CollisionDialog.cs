/*
 * Shows a modal, themed prompt that asks how to handle files that already exist in a target
 * folder, and returns the choice as a FileCollisionAction. The single method builds the whole
 * window in code: a shadowed card holding a summary, a scrollable list of file names, three radio
 * options, the folder path and Cancel/confirm buttons. Local closures share two captured
 * variables: the radio buttons write defaultAction, and the buttons copy it into result.
 * ShowDialog blocks until the window closes, and result is then returned, so any way of closing
 * other than the confirm button yields Cancel.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.Shared;

namespace App.Failures;

internal static class CollisionDialog
{
    private const int MaxListedFiles = 8;

    /// <summary>
    /// Everything is built and shown inside this call, so it must run on a thread that can host WPF
    /// windows; files is read by index, so it must not be null.
    /// </summary>
    public static FileCollisionAction ShowCollisionDialog(IList<string> files, int conflictCount, string folder, string actionLabel)
    {
        // Stays Cancel unless the confirm button runs; Escape and the Cancel button both close
        // without changing it.
        var result = FileCollisionAction.Cancel;
        // Must match the option added with isChecked true: that radio is checked in its
        // initializer before its Checked handler is attached, so the handler never fires for the
        // initial selection.
        var defaultAction = FileCollisionAction.Skip;

        bool isDark = ThemeManager.IsDark;
        // Parses colour strings through ColorConverter; a string it cannot parse throws here,
        // before any window exists.
        System.Func<string, Brush> createBrush = color => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Layered, tinted surfaces.
        var surfaceBrush = createBrush(isDark ? Resources.Strings.aRB() : Resources.Strings.BH());
        var textBrush = createBrush(isDark ? Resources.Strings.dd() : Resources.Strings.Bp());
        var mutedTextBrush = createBrush(isDark ? Resources.Strings.aRb() : Resources.Strings.YP());
        var cardBorderBrush = createBrush(isDark ? Resources.Strings.aRc() : Resources.Strings.aRC());
        var buttonBrush = createBrush(isDark ? Resources.Strings.aRd() : Resources.Strings.aRD());
        var buttonBorderBrush = createBrush(isDark ? Resources.Strings.aRe() : Resources.Strings.aRE());
        var accentBrush = createBrush(Resources.Strings.aJF()); // Same colour in both themes
        createBrush(isDark ? Resources.Strings.aRf() : Resources.Strings.aRF());

        // WPF allows AllowsTransparency only with WindowStyle.None, so there is no system title
        // bar; dragging and Escape are handled further down.
        var dialogWindow = new Window
        {
            Title = Lang.T(Resources.Strings.aRG(), Resources.Strings.aRg()),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Width = 520,
            FontFamily = new FontFamily(Resources.Strings.BJ())
        };

        var card = new Border
        {
            Background = surfaceBrush,
            BorderBrush = cardBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        // The shadow border and the card share the Grid's single cell, so the shadow sits exactly
        // behind the card, and the 14-unit margin leaves transparent room for the blur to show.
        var root = new Grid { Margin = new Thickness(14) };
        root.Children.Add(new Border
        {
            Background = surfaceBrush,
            CornerRadius = new CornerRadius(10),
            Effect = new DropShadowEffect
            {
                BlurRadius = 20,
                ShadowDepth = 3,
                Direction = 270,
                Color = Colors.Black,
                Opacity = isDark ? 0.6 : 0.22
            }
        });
        root.Children.Add(card);
        var contentPanel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        card.Child = contentPanel;
        contentPanel.MouseLeftButtonDown += (sender, e) =>
        {
            // DragMove throws if the left button is no longer pressed when it runs; the empty
            // catch keeps that from escaping the event handler.
            try { dialogWindow.DragMove(); } catch { }
        };

        contentPanel.Children.Add(new TextBlock
        {
            Text = Lang.T(Resources.Strings.aRH(), Resources.Strings.aRh()),
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            Foreground = textBrush,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Lang.T gets two texts that place the two counts in different orders, so each variant
        // must keep its own placement of conflictCount and files.Count.
        contentPanel.Children.Add(new TextBlock
        {
            Text = Lang.T(
                $"{Resources.Strings.CR()}{conflictCount}{Resources.Strings.aRI()}{files.Count}{Resources.Strings.aRi()}",
                $"{files.Count}{Resources.Strings.aRJ()}{conflictCount}{Resources.Strings.aRj()}"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
            Foreground = textBrush,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // File list (first few names) so the user knows what they're deciding about.
        var fileList = new StackPanel();
        // At most eight names are listed; with 11 files, eight lines are added and the overflow
        // line below reports 3. With an empty list, nothing is added and the bordered box stays
        // empty.
        int shownCount = System.Math.Min(8, files.Count);
        for (int i = 0; i < shownCount; i++)
        {
            // Only the file name part of each path is shown; long names are cut with an ellipsis
            // rather than wrapped.
            fileList.Children.Add(new TextBlock
            {
                Text = Resources.Strings.zI() + Path.GetFileName(files[i]),
                FontSize = 11.5,
                Foreground = mutedTextBrush,
                Margin = new Thickness(0, 1, 0, 1),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        if (files.Count > shownCount)
        {
            fileList.Children.Add(new TextBlock
            {
                Text = Lang.T(
                    $"{Resources.Strings.oC()}{files.Count - shownCount}{Resources.Strings.Tb()}",
                    $"{Resources.Strings.oD()}{files.Count - shownCount}{Resources.Strings.dy()}"),
                FontSize = 11.5,
                FontStyle = FontStyles.Italic,
                Foreground = mutedTextBrush,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        // MaxHeight with automatic scrolling keeps eight names plus the overflow line from
        // stretching the dialog.
        contentPanel.Children.Add(new Border
        {
            Background = buttonBrush,
            BorderBrush = buttonBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 16),
            Child = new ScrollViewer
            {
                MaxHeight = 132,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = fileList
            }
        });

        // Radio list of apply-to-all actions.
        System.Action<FileCollisionAction, string, string, bool> addOption = (option, title, description, isChecked) =>
        {
            var optionContent = new StackPanel();
            optionContent.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush
            });
            optionContent.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 11.5,
                Foreground = mutedTextBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });

            var radioButton = new RadioButton
            {
                Content = optionContent,
                IsChecked = isChecked,
                GroupName = Resources.Strings.cDG(),
                Foreground = textBrush,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 12),
                VerticalContentAlignment = VerticalAlignment.Top
            };
            // Runs only when the user selects this option, and stores it for the confirm button to
            // read.
            radioButton.Checked += (_, _) => defaultAction = option;
            contentPanel.Children.Add(radioButton);
        };
        addOption(FileCollisionAction.Skip,
            Lang.T(Resources.Strings.aRK(), Resources.Strings.aRk()),
            Lang.T(Resources.Strings.aRL(), Resources.Strings.aRl()),
            true);
        addOption(FileCollisionAction.Rename,
            Lang.T(Resources.Strings.aRM(), Resources.Strings.aRm()),
            Lang.T(Resources.Strings.aRN(), Resources.Strings.aRn()),
            false);
        addOption(FileCollisionAction.Overwrite,
            Lang.T(Resources.Strings.aiH(), Resources.Strings.aih()),
            Lang.T(Resources.Strings.aRO(), Resources.Strings.aRo()),
            false);

        contentPanel.Children.Add(new TextBlock
        {
            Text = Resources.Strings.aRP() + folder,
            FontSize = 11,
            Foreground = mutedTextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 16)
        });

        // Button template scoped to this dialog.
        ControlTemplate buttonTemplate = (ControlTemplate)XamlReader.Parse(Resources.Strings.aRp());

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Buttons are appended in call order, so Cancel appears left of the confirm button in the
        // right-aligned row.
        System.Func<string, bool, Button> createButton = (label, isPrimary) =>
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 94,
                Height = 34,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 0, 14, 0),
                IsDefault = isPrimary,
                Cursor = Cursors.Hand,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(isPrimary ? 0 : 1),
                Background = isPrimary ? accentBrush : buttonBrush,
                Foreground = isPrimary ? Brushes.White : textBrush,
                BorderBrush = buttonBorderBrush,
                Template = buttonTemplate
            };
            buttonRow.Children.Add(button);
            return button;
        };

        createButton(Lang.T(Resources.Strings.BR(), Resources.Strings.Br()), false).Click += (_, _) =>
        {
            result = FileCollisionAction.Cancel;
            dialogWindow.Close();
        };
        // actionLabel is joined at the end in one Lang.T variant and at the start in the other.
        createButton(Lang.T(actionLabel + Resources.Strings.aRQ(), Resources.Strings.aRq() + actionLabel), true).Click += (_, _) =>
        {
            // Returns whichever radio was last checked, or Skip if the user never changed the
            // selection.
            result = defaultAction;
            dialogWindow.Close();
        };

        contentPanel.Children.Add(buttonRow);

        dialogWindow.PreviewKeyDown += (_, e) =>
        {
            // Closes without touching result, so Escape returns Cancel.
            if (e.Key == Key.Escape) { dialogWindow.Close(); }
        };
        dialogWindow.Content = root;
        Msg.AttachOwner(dialogWindow);
        // Blocks until one of the handlers above closes the window; the content has to be assigned
        // before this point.
        dialogWindow.ShowDialog();
        return result;
    }
}
