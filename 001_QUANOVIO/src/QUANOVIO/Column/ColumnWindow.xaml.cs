/*
 * Keeps the type-only-match checkbox in step with the shared TypeOnlyMatch setting each time it
 * becomes visible, and stores the window's options through WindowOptionStore as the window closes.
 */
using QUANOVIO.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.Column;

public partial class ColumnWindow : System.Windows.Window
{
    private void OnVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (TypeOnlyMatchCheck.IsVisible) TypeOnlyMatchCheck.IsChecked = TypeOnlyMatch.Enabled;
    }

    private void OnClosingSaveOptions(object? sender, System.ComponentModel.CancelEventArgs e)
        => WindowOptionStore.Capture(this);
}
