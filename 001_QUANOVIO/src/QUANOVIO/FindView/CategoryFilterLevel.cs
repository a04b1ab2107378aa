/*
 * Holds the category selected at one filter level and notifies WPF bindings each time it is
 * assigned.
 */
using System.ComponentModel;

namespace QUANOVIO.FindView
{
    public class CategoryFilterLevel : INotifyPropertyChanged
    {
        private ViewCategoryItem selectedCategory;

        public ViewCategoryItem SelectedCategory
        {
            get => this.selectedCategory;
            set
            {
                this.selectedCategory = value;
                // Raised on every assignment, even when the value does not change.
                OnPropertyChanged(Resources.Strings.abr());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
