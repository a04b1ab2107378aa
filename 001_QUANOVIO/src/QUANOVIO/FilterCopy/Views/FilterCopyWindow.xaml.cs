using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.UI;
using QUANOVIO.FilterCopy.Handlers;
using QUANOVIO.FilterCopy.ViewModels;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterCopy.Views
{
    /// <summary>
    /// Left: the filters of the active view, which can be saved to the library. Middle: the
    /// library's sets. Right: the views of an open document that receive the ticked filters and
    /// the chosen sets. Everything that reads or changes the model goes through the handler.
    /// </summary>
    public partial class FilterCopyWindow : Window
    {
        private readonly FilterCopyViewModel _vm;
        private readonly FilterCopyHandler _handler;
        private readonly ExternalEvent _event;
        /// <summary>The document whose views are listed; the ticked views are applied in it.</summary>
        private string _viewsDocument;

        public FilterCopyWindow(UIApplication uiApp, ExternalEvent exEvent, FilterCopyHandler handler)
        {
            InitializeComponent();
            _handler = handler;
            _event = exEvent;
            _vm = new FilterCopyViewModel(DocKey.For(uiApp.ActiveUIDocument?.Document));

            // The handler's results go straight to the view model, which moves them onto this
            // window's thread.
            _handler.OnFiltersRead = _vm.UpdateCurrentViewFilters;
            _handler.OnDocumentsListed = _vm.UpdateOpenDocuments;
            _handler.OnViewsLoaded = _vm.UpdateAvailableViews;
            _handler.OnApplied = _vm.ShowApplyResult;
            _handler.OnError = _vm.SetError;

            // The default view of AvailableViews shows only the ticked views (the lower list), so
            // the list to tick from gets a view of its own.
            AllViewsList.ItemsSource = new CollectionViewSource { Source = _vm.AvailableViews }.View;
            DataContext = _vm;

            Raise(FilterCopyHandler.ActionType.ReadCurrentView);
        }

        private void Raise(FilterCopyHandler.ActionType action)
        {
            _handler.CurrentAction = action;
            SafeEvent.RaiseQueued(_event);
        }

        private void ReadCurrentView_Click(object sender, RoutedEventArgs e) =>
            Raise(FilterCopyHandler.ActionType.ReadCurrentView);

        private void SaveToLibrary_Click(object sender, RoutedEventArgs e)
        {
            try { _vm.SaveSelectedFiltersToLibrary(SetNameBox.Text); }
            catch (Exception ex) { _vm.SetError(ex.Message); }
        }

        private void FilterSetList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            _vm.SelectedFilterSets = FilterSetList.SelectedItems.OfType<FilterSetVm>().ToList();

        private void RenameSet_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedFilterSet == null || string.IsNullOrWhiteSpace(SetNameBox.Text)) return;
            try { _vm.RenameFilterSet(_vm.SelectedFilterSet.Id, SetNameBox.Text.Trim()); }
            catch (Exception ex) { _vm.SetError(ex.Message); }
        }

        private void DeleteSet_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedFilterSet == null) return;
            try { _vm.DeleteFilterSet(_vm.SelectedFilterSet.Id); }
            catch (Exception ex) { _vm.SetError(ex.Message); }
        }

        private void LoadViews_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_vm.SelectedDocument)) return;
            _viewsDocument = _vm.SelectedDocument;
            _handler.TargetDocumentTitle = _viewsDocument;
            Raise(FilterCopyHandler.ActionType.LoadViews);
        }

        private void ViewCheck_Click(object sender, RoutedEventArgs e) => _vm.ViewItemsView.Refresh();

        private void SelectAllViews_Click(object sender, RoutedEventArgs e) => _vm.SelectAllViewsForApply(true);

        private void DeselectAllViews_Click(object sender, RoutedEventArgs e) => _vm.SelectAllViewsForApply(false);

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _handler.Filters = _vm.GetFiltersToApply(out _, out _);
                _handler.ViewIds = _vm.GetSelectedViewIds();
            }
            catch (Exception ex)
            {
                _vm.SetError(ex.Message);
                return;
            }
            _handler.TargetDocumentTitle = _viewsDocument;
            _handler.OverwriteExisting = _vm.OverwriteExisting;
            _vm.IsBusy = true;
            Raise(FilterCopyHandler.ActionType.Apply);
        }
    }
}
