using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CheckBoxSelection
{
    internal static partial class ReturnKeyActivator
    {
        // Every element of type T below the root in the visual tree, depth first.
        private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T t)
                    yield return t;
                foreach (T d in FindDescendants<T>(child))
                    yield return d;
            }
        }
    }
}
