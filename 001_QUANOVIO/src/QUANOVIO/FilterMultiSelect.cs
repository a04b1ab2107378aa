using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANOVIO
{
    /// <summary>
    /// Marks the filter-tree rows picked with Ctrl or Shift, which the tree's own single selection
    /// can't show; a picked row gets the selection colour.
    /// </summary>
    public static class FilterMultiSelect
    {
        public static readonly DependencyProperty IsPickedProperty = DependencyProperty.RegisterAttached(
            "IsPicked", typeof(bool), typeof(FilterMultiSelect), new PropertyMetadata(false, OnIsPickedChanged));

        public static void SetIsPicked(TreeViewItem item, bool value) => item.SetValue(IsPickedProperty, value);

        public static bool GetIsPicked(TreeViewItem item) => (bool)item.GetValue(IsPickedProperty);

        private static void OnIsPickedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TreeViewItem item)
            {
                if ((bool)e.NewValue) item.Background = SystemColors.HighlightBrush;
                else item.ClearValue(Control.BackgroundProperty);
            }
        }
    }
}
