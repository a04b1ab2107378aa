using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace QUANOVIO.CopyParameter.Views
{
    public partial class CopyParameterWindow
    {
        /// <summary>
        /// A row's check box was clicked: its new state goes to that row, and to every other selected row when the
        /// clicked row is part of the list's selection.
        /// </summary>
        private void ApplyCheckToSelection<T>(object sender, ListBox list, Action<T, bool> set) where T : class
        {
            CheckBox box = sender as CheckBox;
            if (!(box?.DataContext is T clicked)) return;
            bool value = box.IsChecked == true;
            List<T> rows = list.SelectedItems.Contains(clicked) ? list.SelectedItems.OfType<T>().ToList() : new List<T> { clicked };
            foreach (T item in rows) set(item, value);
        }
    }
}
