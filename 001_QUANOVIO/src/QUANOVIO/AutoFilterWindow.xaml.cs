/*
 * Lets the user pick model categories and parameter names, then passes those choices and the
 * checkbox options to a FilterCreationHandler and raises its ExternalEvent, so the document work
 * is done by the handler when the event runs. Purge, dedupe, delete and merge requests take the
 * same route: set a mode flag and data on the handler, then raise the event. The handler reports
 * back through OnFiltersCreated, which rebuilds the tree of the document's
 * ParameterFilterElements. Filters that the handler reports as in use drive the view-mode radios.
 * Ctrl/Shift picks in that tree supply the ids for delete and merge. Presets save and restore the
 * selection state through FilterPresetManager, and DocWatch resets everything when the active
 * document changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Color = System.Windows.Media.Color;
using Visibility = System.Windows.Visibility;
using Strings = Resources.Strings;

namespace QUANOVIO
{
    public partial class AutoFilterWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. Every document lookup in this window goes through it.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// The same handler instance receives every request. Before each raise, this window
        /// overwrites only the properties that the request needs.
        /// </summary>
        private readonly FilterCreationHandler _handler;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Re-read on every access, so it always follows whichever document is active now. It is
        /// null when no document is open.
        /// </summary>
        private Document _doc => _uiApp?.ActiveUIDocument?.Document;
        private UIDocument _uidoc => _uiApp?.ActiveUIDocument;
        /// <summary>
        /// Category ids from SelectionWindow or from a loaded preset. The set is replaced as a
        /// whole on each change, not edited in place.
        /// </summary>
        private HashSet<ElementId> _selectedCategoryIds = new HashSet<ElementId>();
        /// <summary>
        /// Parameter names sampled from the selected categories. The set is cleared whenever the
        /// categories change, because the names may not apply to the new ones.
        /// </summary>
        private HashSet<string> _selectedParameterNames = new HashSet<string>();
        /// <summary>
        /// Light-theme defaults. ApplyTheme replaces all seven brushes, and UpdateUI and the hover
        /// handlers paint the two cards with them.
        /// </summary>
        private SolidColorBrush _darkBg = new SolidColorBrush(Colors.White);
        private SolidColorBrush _darkActive = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        private SolidColorBrush _darkReady = new SolidColorBrush(Color.FromRgb(248, 250, 255));
        private SolidColorBrush _colYellow = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        private SolidColorBrush _colDim = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        private SolidColorBrush _borderActive = new SolidColorBrush(Color.FromRgb(191, 219, 254));
        private SolidColorBrush _borderReady = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        /// <summary>
        /// True only when the matching set is non-empty after a dialog OK or a preset load.
        /// UpdateUI, the parameter dialog and SavePreset all branch on these two flags.
        /// </summary>
        private bool _categoryFilterActive;
        private bool _parameterFilterActive;

        // Filtros aplicados en el documento (los marca el handler).
        private readonly HashSet<TreeViewItem> _multiSelectedItems = new HashSet<TreeViewItem>();

        // Ítems marcados con Ctrl/Shift en el árbol.
        private readonly System.Collections.Generic.List<TreeViewItem> _unionOrder = new System.Collections.Generic.List<TreeViewItem>();
        /// <summary>
        /// The item last clicked without Shift, or null. A Shift-click picks the visible range
        /// between this item and the clicked one. It is reset when the item is hidden or the tree
        /// is rebuilt.
        /// </summary>
        private TreeViewItem _rangeAnchor;
        /// <summary>
        /// Filled by ParameterScope.Accumulate while parameters are sampled, then passed to
        /// ParameterSelectionWindow. It is cleared at the start of each sampling, so it only
        /// describes the latest sample.
        /// </summary>
        private Dictionary<string, int> _lastSampleStorageCache = new Dictionary<string, int>();

        // =====================================================
        // INIT
        // =====================================================
        public AutoFilterWindow(
            UIApplication uiApp,
            FilterCreationHandler handler,
            ExternalEvent externalEvent)
        {
            // InitializeComponent must run first, because every later step touches named controls.
            InitializeComponent();
            Shared.TypeAhead.Attach(this);
            _uiApp = uiApp;
            _handler = handler;
            _externalEvent = externalEvent;

            // The window subscribes here, and Window_Closing removes the subscription again.
            _handler.OnFiltersCreated += OnFiltersCreated;
            _handler.ParentWindow = this;
            LoadPresetList();
            RefreshExistingFilters();
            // The document key passed to the callback is ignored. Any change of active document
            // triggers a full reload against _doc.
            DocWatch.Attach(this, uiApp, docKey => ReloadForActiveDocument());
            ThemeManager.Initialize();
            // The theme is applied last because ApplyTheme ends with UpdateUI, which paints the
            // cards and the summary.
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        // Recarga la ventana contra el documento activo.
        private void ReloadForActiveDocument()
        {
            // The method runs from the DocWatch callback. The empty catch keeps any failure, such
            // as a missing document, from escaping into that callback.
            try
            {
                // New sets are created instead of clearing the old ones, so any set object held
                // elsewhere is left as it was.
                _selectedCategoryIds = new HashSet<ElementId>();
                _selectedParameterNames = new HashSet<string>();
                _categoryFilterActive = false;
                _parameterFilterActive = false;
                RefreshExistingFilters();
                UpdateUI();
                // This runs after UpdateUI and overwrites the summary UpdateUI just wrote,
                // replacing it with a message that includes the new document's title.
                if (SummaryText != null) SummaryText.Text = Lang.T(Strings.DY() + DocKey.TitleOf(_doc), Strings.Dy() + DocKey.TitleOf(_doc));
            }
            catch { }
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // The theme state is stored per window. It is flipped first, then read back to repaint
            // the window and to sync the toggle button.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Writes one brush per resource key into the window's resource dictionary, then swaps the
        /// private brushes that code-set backgrounds use. Several keys share one colour value.
        /// </summary>
        private void ApplyTheme(bool toDark)
        {
            if (toDark)
            {
                SetR(Strings.DZ(), Strings.Dz());
                SetR(Strings.dA(), Strings.da());
                SetR(Strings.dB(), Strings.db());
                SetR(Strings.dC(), Strings.dc());
                SetR(Strings.dD(), Strings.dd());
                SetR(Strings.dE(), Strings.de());
                SetR(Strings.dF(), Strings.df());
                SetR(Strings.dG(), Strings.db());
                SetR(Strings.dg(), Strings.dc());
                SetR(Strings.dH(), Strings.dc());
                SetR(Strings.dh(), Strings.db());
                SetR(Strings.dI(), Strings.di());
                SetR(Strings.dJ(), Strings.BH());
                SetR(Strings.dj(), Strings.de());
                SetR(Strings.dK(), Strings.dc());
                SetR(Strings.dk(), Strings.db());
                SetR(Strings.dL(), Strings.dc());
                SetR(Strings.dl(), Strings.dc());
                SetR(Strings.dM(), Strings.dc());
                SetR(Strings.dm(), Strings.dN());
                // In dark mode, background, active and ready are the same colour, so hovering over
                // an inactive card does not visibly change it.
                _darkBg = Brush(Strings.db()); _darkActive = Brush(Strings.db()); _darkReady = Brush(Strings.db());
                _borderActive = Brush(Strings.di()); _borderReady = Brush(Strings.dc());
                _colYellow = Brush(Strings.dn()); _colDim = Brush(Strings.df());
            }
            else
            {
                SetR(Strings.DZ(), Strings.Bj());
                SetR(Strings.dA(), Strings.BH());
                SetR(Strings.dB(), Strings.BH());
                SetR(Strings.dC(), Strings.dO());
                SetR(Strings.dD(), Strings.@do());
                SetR(Strings.dE(), Strings.Bk());
                SetR(Strings.dF(), Strings.Bo());
                SetR(Strings.dG(), Strings.BH());
                SetR(Strings.dg(), Strings.Bg());
                SetR(Strings.dH(), Strings.BK());
                SetR(Strings.dh(), Strings.dP());
                SetR(Strings.dI(), Strings.dp());
                SetR(Strings.dJ(), Strings.dQ());
                SetR(Strings.dj(), Strings.Bk());
                SetR(Strings.dK(), Strings.Bg());
                SetR(Strings.dk(), Strings.dP());
                SetR(Strings.dL(), Strings.BK());
                SetR(Strings.dl(), Strings.BS());
                SetR(Strings.dM(), Strings.BK());
                SetR(Strings.dm(), Strings.BN());
                // In light mode, the card background is plain white, while active and ready get
                // their own tints.
                _darkBg = new SolidColorBrush(Colors.White);
                _darkActive = Brush(Strings.dq()); _darkReady = Brush(Strings.dR());
                _borderActive = Brush(Strings.dS()); _borderReady = Brush(Strings.BK());
                _colYellow = Brush(Strings.dr()); _colDim = Brush(Strings.Bo());
            }
            // The cards and the summary are painted from the private brushes, not from resources,
            // so they must be repainted here for the new theme to show.
            UpdateUI();
        }
        private void SetR(string key, string hex)
        {
            // A new brush object replaces whatever was stored under the key. ColorConverter parses
            // the string into a Color first.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        private SolidColorBrush Brush(string hex)
        {
            // Each call returns a new brush, so brushes are never shared between calls.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        // Quita la suscripción para no retener la ventana cerrada desde el handler.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _handler.OnFiltersCreated -= OnFiltersCreated;
            _handler.ParentWindow = null;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises the window's Closing event, where the handler subscription is
            // removed.
            Close();
        }

        // =====================================================
        // FILTROS EXISTENTES
        // =====================================================
        private void OnFiltersCreated(List<string> createdNames)
        {
            // The handler may call back from a thread other than the UI thread. Invoke runs the
            // refresh on the UI thread and blocks the caller until it finishes.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RefreshExistingFilters);
                return;
            }
            // The created names are not needed because the tree is rebuilt from the document
            // itself.
            RefreshExistingFilters();
        }

        /// <summary>
        /// Rebuilds the tree from scratch. Picks are cleared before Items.Clear, so the IsPicked
        /// flag is reset on the old items and not left on detached containers.
        /// </summary>
        private void RefreshExistingFilters()
        {
            ClearPicked();
            _rangeAnchor = null;
            FilterTree.Items.Clear();
            _multiSelectedItems.Clear();

            // The handler decides which filters count as in use. Only their ids are compared
            // below.
            HashSet<ElementId> docFilters = new HashSet<ElementId>(_handler.GetDocumentFilters(_doc));

            // Every ParameterFilterElement in the document is listed, sorted by name with the
            // current culture's rules.
            List<ParameterFilterElement> filters = new FilteredElementCollector(_doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .OrderBy(fe => fe.Name, StringComparer.CurrentCulture)
                .ToList();
            foreach (ParameterFilterElement filter in filters)
            {
                bool inUse = docFilters.Contains(filter.Id);
                TreeViewItem item = new TreeViewItem
                {
                    Header = filter.Name,
                    Tag = filter.Id,
                    ToolTip = inUse ? Lang.T(Strings.dt(), Strings.dU()) : Lang.T(Strings.ds(), Strings.dT())
                };
                // Marcador para la carga diferida al expandir.
                item.Items.Add(Strings.du());
                // In-use items go into _multiSelectedItems. The view-mode radios in
                // ApplyTreeFilter test membership in that set.
                if (inUse)
                {
                    _multiSelectedItems.Add(item);
                }
                FilterTree.Items.Add(item);
            }
            // The current search text and view mode are reapplied so the new items follow them. A
            // null search box skips this step.
            if (SearchTextBox != null)
            {
                ApplyTreeFilter((SearchTextBox.Text ?? string.Empty).Trim());
            }
        }

        private static string SafeText(string text)
        {
            // Turns null into an empty string so that concatenation and display never see null.
            return text ?? string.Empty;
        }

        private void ViewModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The null-conditional covers a Checked event that fires before the search box field
            // has been assigned.
            ApplyTreeFilter((SearchTextBox?.Text ?? string.Empty).Trim());
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloads both the filter list and the in-use marks from the document.
            RefreshExistingFilters();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchTextBox == null) return;
            // Trimmed text decides the placeholder. Input of only spaces counts as empty, so the
            // placeholder stays visible over the spaces.
            string text = (SearchTextBox.Text ?? string.Empty).Trim();
            if (SearchPlaceholder != null)
            {
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            }
            ApplyTreeFilter(text);
        }

        /// <summary>
        /// An item is visible only if all three hold: it is in use when "picked only" is checked,
        /// it is not in use when "hide picked" is checked, and the query is empty or is a
        /// case-insensitive substring of the name. For example, the query "wall" on an in-use item
        /// named "Walls - Fire" with "hide picked" checked gives hidden.
        /// </summary>
        private void ApplyTreeFilter(string query)
        {
            if (FilterTree == null) return;
            bool pickedOnly = ShowPickedOnlyRadio != null && ShowPickedOnlyRadio.IsChecked == true;
            bool hidePicked = HidePickedRadio != null && HidePickedRadio.IsChecked == true;
            foreach (TreeViewItem item in FilterTree.Items.OfType<TreeViewItem>())
            {
                string header = item.Header?.ToString() ?? string.Empty;
                bool inUse = _multiSelectedItems.Contains(item);
                bool visible = (!pickedOnly || inUse)
                    && !(hidePicked && inUse)
                    && (string.IsNullOrEmpty(query) || header.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Hidden items lose their pick, their anchor role and their selection, so delete
                // and merge never act on filters the user cannot see.
                if (!visible)
                {
                    if (_unionOrder.Remove(item))
                    {
                        FilterMultiSelect.SetIsPicked(item, false);
                    }
                    if (_rangeAnchor == item)
                    {
                        _rangeAnchor = null;
                    }
                    if (FilterTree.SelectedItem == item)
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        private void PurgeUnusedButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the mode flag and the parent window are set. The purge itself happens in the
            // handler when the event runs.
            _handler.IsPurgeUnusedMode = true;
            _handler.ParentWindow = this;
            SafeEvent.RaiseQueued(_externalEvent);
        }

        private void DedupeButton_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as purge: a mode flag on the handler, then the external event is
            // raised.
            _handler.IsDedupeMode = true;
            _handler.ParentWindow = this;
            SafeEvent.RaiseQueued(_externalEvent);
        }

        // Al expandir un filtro se listan los elementos que lo cumplen (vista activa si es gráfica).
        private void FilterTree_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up from nested items, so OriginalSource gives the item that
            // actually expanded.
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item == null) return;
            // Runs only on the first expansion, while the single placeholder child from
            // RefreshExistingFilters is still there. Later expansions keep the loaded list until
            // the tree is rebuilt.
            if (item.Items.Count != 1 || !(item.Items[0] is string placeholder) || placeholder != Strings.du())
            {
                return;
            }
            // The placeholder is removed before querying, so a failure leaves only the error leaf.
            item.Items.Clear();
            ElementId filterId = item.Tag as ElementId;
            if (filterId == null) return;
            try
            {
                ParameterFilterElement filter = _doc.GetElement(filterId) as ParameterFilterElement;
                if (filter == null) return;
                ICollection<ElementId> categories = filter.GetCategories();
                // A filter with no categories matches nothing. It gets a single message leaf
                // instead of a query.
                if (categories == null || categories.Count == 0)
                {
                    item.Items.Add(CreateLeaf(Lang.T(Strings.dV(), Strings.dv())));
                    return;
                }
                ElementMulticategoryFilter categoryFilter = new ElementMulticategoryFilter(categories);
                ElementFilter rules = filter.GetElementFilter();
                // Elements must be in one of the filter's categories and, when the filter has
                // rules, also pass those rules.
                ElementFilter combined = rules == null
                    ? (ElementFilter)categoryFilter
                    : new LogicalAndFilter(categoryFilter, rules);
                // The search is limited to the active view only for graphical views. Templates,
                // schedules, legends and sheets fall back to the whole document.
                View view = _doc.ActiveView;
                IList<Element> matches = view != null
                    && !view.IsTemplate
                    && view.ViewType != ViewType.Schedule
                    && view.ViewType != ViewType.Legend
                    && view.ViewType != ViewType.DrawingSheet
                    ? new FilteredElementCollector(_doc, view.Id).WherePasses(combined).ToElements()
                    : new FilteredElementCollector(_doc).WherePasses(combined).ToElements();
                if (matches.Any())
                {
                    // At most 100 leaves are shown, ordered by element name. Each leaf shows
                    // category, name and id.
                    foreach (Element element in matches.OrderBy(x => x.Name).Take(100))
                    {
                        item.Items.Add(CreateLeaf($"{element.Category?.Name}{Strings.dW()}{element.Name}{Strings.dw()}{element.Id}{Strings.S()}"));
                    }
                    // Example: 250 matches produce 100 leaves plus one leaf reporting the
                    // remaining 150.
                    if (matches.Count > 100)
                    {
                        string english = $"{Strings.dX()}{matches.Count - 100}{Strings.dx()}";
                        string spanish = $"{Strings.dY()}{matches.Count - 100}{Strings.dy()}";
                        item.Items.Add(CreateLeaf(Lang.T(english, spanish)));
                    }
                }
                else
                {
                    item.Items.Add(CreateLeaf(Lang.T(Strings.dZ(), Strings.dz())));
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown as a leaf under the filter, so the user sees why
                // the list is empty.
                item.Items.Add(CreateLeaf(Lang.T(Strings.EA() + ex.Message, Strings.Ea() + ex.Message)));
            }
        }

        /// <summary>
        /// Leaves get no Tag, which is how the click and selection code tells element rows apart
        /// from filter rows.
        /// </summary>
        private static TreeViewItem CreateLeaf(string text)
        {
            TreeViewItem leaf = new TreeViewItem();
            leaf.Header = text;
            return leaf;
        }

        // =====================================================
        // CATEGORÍAS / PARÁMETROS
        // =====================================================
        private void CategoryBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog is seeded with the current selection. Cancel leaves all state untouched.
            SelectionWindow dialog = new SelectionWindow(Lang.T(Strings.EB(), Strings.Eb()), GetModelCategories(), _selectedCategoryIds) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _selectedCategoryIds = dialog.SelectedIds;
                _categoryFilterActive = _selectedCategoryIds.Count > 0;
                // New categories invalidate the sampled parameter names, so the parameter choice
                // is reset as well.
                _selectedParameterNames.Clear();
                _parameterFilterActive = false;
                UpdateUI();
            }
        }

        private void CategoryBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover shows the ready tint only while the card is inactive. An active card keeps its
            // active brush.
            CategoryBorder.Background = _categoryFilterActive ? _darkActive : _darkReady;
        }

        private void CategoryBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            CategoryBorder.Background = _categoryFilterActive ? _darkActive : _darkBg;
        }

        private void ParameterBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Parameters are sampled from the selected categories, so a category selection must
            // exist first.
            if (!_categoryFilterActive || _selectedCategoryIds.Count == 0)
            {
                Msg.Notify(this, Lang.T(Strings.EC(), Strings.Ec()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Sampling also refills _lastSampleStorageCache, which the dialog below receives.
            HashSet<string> available = CollectParameterNames();
            if (available.Count == 0)
            {
                Msg.Notify(this, Lang.T(Strings.ED(), Strings.Ed()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ParameterSelectionWindow dialog = new ParameterSelectionWindow(Lang.T(Strings.EE(), Strings.Ee()), available, _selectedParameterNames, _lastSampleStorageCache) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // The dialog's set replaces the old one. An empty result switches the parameter
                // filter off.
                _selectedParameterNames = dialog.SelectedParameters;
                _parameterFilterActive = _selectedParameterNames.Count > 0;
                UpdateUI();
            }
        }

        private void ParameterBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same hover rule as the category card, driven by the parameter flag.
            ParameterBorder.Background = _parameterFilterActive ? _darkActive : _darkReady;
        }

        private void ParameterBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            ParameterBorder.Background = _parameterFilterActive ? _darkActive : _darkBg;
        }

        /// <summary>
        /// Paints both cards and the summary from the two flags and the set sizes. Example: with 3
        /// categories and no parameters, only the category part is added, and the summary is
        /// written in the yellow brush with the highlighted background.
        /// </summary>
        private void UpdateUI()
        {
            CategoryBorder.Background = _categoryFilterActive ? _darkActive : _darkBg;
            CategoryBorder.BorderBrush = _categoryFilterActive ? _borderActive : _borderReady;
            CategoryIndicatorBorder.Background = _categoryFilterActive ? _colYellow : _colDim;
            CategoryStatusText.Text = _categoryFilterActive
                ? Lang.T($"{_selectedCategoryIds.Count}{Strings.EG()}", $"{_selectedCategoryIds.Count}{Strings.Eg()}")
                : Lang.T(Strings.EF(), Strings.Ef());
            CategoryStatusText.Foreground = _categoryFilterActive ? _colYellow : _colDim;

            ParameterBorder.Background = _parameterFilterActive ? _darkActive : _darkBg;
            ParameterBorder.BorderBrush = _parameterFilterActive ? _borderActive : _borderReady;
            ParameterIndicatorBorder.Background = _parameterFilterActive ? _colYellow : _colDim;
            ParameterStatusText.Text = _parameterFilterActive
                ? Lang.T($"{_selectedParameterNames.Count}{Strings.EG()}", $"{_selectedParameterNames.Count}{Strings.Eg()}")
                : Lang.T(Strings.EF(), Strings.Ef());
            ParameterStatusText.Foreground = _parameterFilterActive ? _colYellow : _colDim;

            List<string> parts = new List<string>();
            if (_categoryFilterActive)
            {
                parts.Add($"{Strings.EH()}{_selectedCategoryIds.Count}{Strings.bA()}");
            }
            if (_parameterFilterActive)
            {
                parts.Add($"{Strings.Eh()}{_selectedParameterNames.Count}{Strings.bA()}");
            }
            // With at least one active part, the summary lists the parts and returns early,
            // skipping the neutral text below.
            if (parts.Count > 0)
            {
                SummaryText.Text = Lang.T(Strings.EI() + string.Join(Strings.Ei(), parts), Strings.EJ() + string.Join(Strings.Ei(), parts));
                SummaryText.Foreground = _colYellow;
                SummaryBorder.Background = Brush(ThemeManager.ForWindow(this) ? Strings.Ej() : Strings.dp());
                return;
            }
            // With nothing active, the summary shows the neutral text in theme-dependent colours.
            SummaryText.Text = Lang.T(Strings.EK(), Strings.Ek());
            SummaryText.Foreground = Brush(ThemeManager.ForWindow(this) ? Strings.EL() : Strings.BN());
            SummaryBorder.Background = Brush(ThemeManager.ForWindow(this) ? Strings.El() : Strings.dP());
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // TargetViewIds is reset, so no view list from an earlier request carries over.
                _handler.TargetViewIds = null;
                _handler.SelectedCategories = _selectedCategoryIds;
                _handler.SelectedParameters = _selectedParameterNames;
                _handler.CategoryFilterActive = _categoryFilterActive;
                _handler.ParameterFilterActive = _parameterFilterActive;
                _handler.UseNotEquals = NotEqualsCheckBox.IsChecked == true;
                _handler.UseContains = ContainsCheckBox.IsChecked == true;
                _handler.IncludeLinks = IncludeLinksCheckBox.IsChecked == true;
                _handler.ParentWindow = this;
                // The catch only covers setting the handler properties and raising the event. Work
                // done later by the handler is not caught here.
                SafeEvent.RaiseQueued(_externalEvent);
            }
            catch (Exception ex)
            {
                Msg.Notify(this, Lang.T(Strings.EM() + ex.Message, Strings.Em() + ex.Message), Lang.T(Strings.aV(), Strings.av()), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =====================================================
        // BORRAR / COMBINAR
        // =====================================================
        private void DeleteFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Ids come from the Ctrl/Shift picks in pick order, with duplicates removed.
            List<ElementId> ids = _unionOrder
                .Select(item => item.Tag as ElementId)
                .Where(id => id != null)
                .Distinct()
                .ToList();
            // With no picks, the tree's selected item is used. GetSelectedFilterId walks up from
            // an element leaf, so selecting an element deletes its filter.
            if (ids.Count == 0)
            {
                ElementId selected = GetSelectedFilterId();
                if (selected != null)
                {
                    ids.Add(selected);
                }
            }
            if (ids.Count == 0)
            {
                Msg.Notify(this, Lang.T(Strings.EN(), Strings.En()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            // The name of the first id is used only in the single-filter confirmation message.
            string singleName = SafeText(FilterTree.Items.OfType<TreeViewItem>().FirstOrDefault(item => ids[0].Equals(item.Tag))?.Header?.ToString());
            string message = ids.Count != 1
                ? Lang.T($"{Strings.CR()}{ids.Count}{Strings.EO()}", $"{Strings.CS()}{ids.Count}{Strings.Eo()}")
                : Lang.T(Strings.Bv() + singleName + Strings.EP(), Strings.Ep() + singleName + Strings.EQ());
            // Only an explicit Yes hands the ids to the handler. Any other answer cancels.
            if (Msg.Show(this, message, Lang.T(Strings.CT(), Strings.Ct()), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _handler.FilterIdsToDelete = ids;
                _handler.IsDeleteFilterMode = true;
                _handler.ParentWindow = this;
                SafeEvent.RaiseQueued(_externalEvent);
            }
        }

        private void MergeFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike delete, merge uses picks only and has no fallback to the selected item.
            List<ElementId> ids = _unionOrder
                .Select(item => item.Tag as ElementId)
                .Where(id => id != null)
                .Distinct()
                .ToList();
            // At least two distinct filters are needed for a merge.
            if (ids.Count < 2)
            {
                Msg.Notify(this, Lang.T(Strings.DI(), Strings.Di()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Null means the user dismissed the choice. The handler is then left untouched.
            bool? useAnd = AskMergeMode(ids.Count);
            if (!useAnd.HasValue) return;
            _handler.FilterIdsToMerge = ids;
            _handler.MergeUseAnd = useAnd.Value;
            _handler.IsMergeMode = true;
            _handler.ParentWindow = this;
            SafeEvent.RaiseQueued(_externalEvent);
        }

        private bool? AskMergeMode(int count)
        {
            // Choice 0 maps to true and choice 1 to false for MergeUseAnd. Any other value cancels
            // the merge.
            int choice = Msg.Choose(this,
                Lang.T($"{Strings.CR()}{count}{Strings.Eq()}", $"{Strings.ER()}{count}{Strings.Er()}"),
                Lang.T(Strings.ES(), Strings.Es()),
                new string[] { Lang.T(Strings.ET(), Strings.Et()), Lang.T(Strings.EU(), Strings.Eu()) });
            switch (choice)
            {
                case 0:
                    return true;
                case 1:
                    return false;
                default:
                    return null;
            }
        }

        // =====================================================
        // SELECCIÓN MÚLTIPLE
        // =====================================================
        // Ctrl suma/quita un ítem; Shift marca el rango visible entre el ancla y el destino.
        private void FilterTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click may land on any visual inside an item, so the code walks up to the nearest
            // item. Element leaves have no ElementId tag and are ignored.
            TreeViewItem item = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (item == null || !(item.Tag is ElementId)) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Shift needs an anchor that differs from the clicked item. Otherwise the click falls
            // through to the Ctrl or plain-click branch. Shift with Ctrl and a valid anchor takes
            // the range branch.
            if (shift && _rangeAnchor != null && _rangeAnchor != item)
            {
                SelectRange(_rangeAnchor, item);
            }
            else if (ctrl)
            {
                // Ctrl toggles the clicked item and makes it the new anchor.
                if (_unionOrder.Contains(item))
                {
                    _unionOrder.Remove(item);
                    FilterMultiSelect.SetIsPicked(item, false);
                }
                else
                {
                    _unionOrder.Add(item);
                    FilterMultiSelect.SetIsPicked(item, true);
                }
                _rangeAnchor = item;
            }
            else
            {
                // A plain click replaces all picks with this one item.
                ClearPicked();
                _unionOrder.Add(item);
                FilterMultiSelect.SetIsPicked(item, true);
                _rangeAnchor = item;
            }
            // The TreeView still moves its own selection to the clicked item. The deferred call at
            // Input priority runs after that and unselects the item if it is not picked, for
            // example after a Ctrl toggle-off.
            if (ctrl || shift)
            {
                Dispatcher.BeginInvoke(new Action(DeselectUnpickedItem), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Picks every visible filter between the two items in tree order. Example: anchor at
        /// visible index 5 and target at index 2 are swapped, so indexes 2 to 5 give four picks. If
        /// either item is not in the visible list, the picks stay empty.
        /// </summary>
        private void SelectRange(TreeViewItem from, TreeViewItem to)
        {
            ClearPicked();
            // ContainerOf can return null for an item without a generated container. Such items
            // are skipped along with collapsed ones.
            List<TreeViewItem> visible = FilterTree.Items
                .Cast<object>()
                .Select(ContainerOf)
                .Where(item => item != null && item.Visibility == Visibility.Visible)
                .ToList();
            int start = visible.IndexOf(from);
            int end = visible.IndexOf(to);
            if (start < 0 || end < 0) return;
            if (start > end)
            {
                int swap = start;
                start = end;
                end = swap;
            }
            for (int i = start; i <= end; i++)
            {
                _unionOrder.Add(visible[i]);
                FilterMultiSelect.SetIsPicked(visible[i], true);
            }
        }

        /// <summary>
        /// The flag is reset on every picked item before the list is emptied.
        /// </summary>
        private void ClearPicked()
        {
            foreach (TreeViewItem item in _unionOrder)
            {
                FilterMultiSelect.SetIsPicked(item, false);
            }
            _unionOrder.Clear();
        }

        private static TreeViewItem FindTreeViewItem(DependencyObject source)
        {
            // Walks the visual tree upward, so it returns the nearest enclosing item, which for a
            // click on an element row is that leaf.
            while (source != null && !(source is TreeViewItem))
            {
                source = VisualTreeHelper.GetParent(source);
            }
            return source as TreeViewItem;
        }

        private ElementId GetSelectedFilterId()
        {
            // Walks up logical parents until an item tagged with a filter id is found. The result
            // is null when nothing is selected.
            TreeViewItem item = FilterTree.SelectedItem as TreeViewItem;
            while (item != null)
            {
                if (item.Tag is ElementId id) return id;
                item = item.Parent as TreeViewItem;
            }
            return null;
        }

        private string GetSelectedFilterName()
        {
            // Climbs until an item with a filter id or the top of the tree is reached, then
            // returns that item's header text.
            TreeViewItem item = FilterTree.SelectedItem as TreeViewItem;
            if (item == null) return string.Empty;
            while (!(item.Tag is ElementId) && item.Parent is TreeViewItem parent)
            {
                item = parent;
            }
            return SafeText(item.Header?.ToString());
        }

        private void DeselectUnpickedItem()
        {
            // Only filter rows are unselected. An element leaf or a picked row keeps its
            // selection.
            if (FilterTree.SelectedItem is TreeViewItem item && item.Tag is ElementId && !_unionOrder.Contains(item))
            {
                item.IsSelected = false;
            }
        }

        private TreeViewItem ContainerOf(object item)
        {
            // Maps a filter item in the tree's item list to its generated container.
            return FilterTree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        }

        // =====================================================
        // PRESETS
        // =====================================================
        private void LoadPresetList()
        {
            // Errors are swallowed, so a failed load leaves an empty or partly filled list.
            try
            {
                PresetComboBox.Items.Clear();
                foreach (string name in FilterPresetManager.LoadPresets().Keys)
                {
                    PresetComboBox.Items.Add(name);
                }
            }
            catch { }
        }

        private void SavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed, so a name of only spaces counts as missing.
            string name = PresetNameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                Msg.Notify(this, Lang.T(Strings.EV(), Strings.Ev()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            // Saving needs at least one active part. An all-off state is refused.
            if (!_categoryFilterActive && !_parameterFilterActive)
            {
                Msg.Notify(this, Lang.T(Strings.EW(), Strings.Ew()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            try
            {
                // Each category is stored as both an integer id and a name, so loading can fall
                // back to the name when the id no longer matches.
                FilterPresetManager.SavePreset(name, new FilterPreset
                {
                    CategoryIds = _selectedCategoryIds.Select(id => (int)id.Value).ToList(),
                    CategoryNames = _selectedCategoryIds.Select(GetCategoryName).ToList(),
                    Parameters = _selectedParameterNames.ToList(),
                    CategoryActive = _categoryFilterActive,
                    ParameterActive = _parameterFilterActive,
                    IncludeLinks = IncludeLinksCheckBox.IsChecked == true,
                    NotEquals = NotEqualsCheckBox.IsChecked == true,
                    Contains = ContainsCheckBox.IsChecked == true
                });
                // The list is reloaded so the new or overwritten preset shows, and the name box is
                // cleared.
                LoadPresetList();
                PresetNameTextBox.Clear();
                Msg.Notify(this, Lang.T(Strings.EX(), Strings.Ex()), Lang.T(Strings.aT(), Strings.at()));
            }
            catch (Exception ex)
            {
                Msg.Notify(this, Lang.T(Strings.EY(), Strings.Ey()) + ex.Message, Lang.T(Strings.aV(), Strings.av()));
            }
        }

        // Las categorías se resuelven por id y, si el nombre no coincide, por nombre.
        private void LoadPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // A preset must be chosen in the combo box first.
            if (PresetComboBox.SelectedItem == null)
            {
                Msg.Notify(this, Lang.T(Strings.EZ(), Strings.Ez()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            try
            {
                FilterPreset preset = FilterPresetManager.LoadPreset(PresetComboBox.SelectedItem.ToString());
                if (preset == null) return;
                HashSet<ElementId> categoryIds = new HashSet<ElementId>();
                // Ordinal comparison, with the first category seen for a name kept. This map is
                // used only as the fallback below.
                Dictionary<string, ElementId> byName = new Dictionary<string, ElementId>(StringComparer.Ordinal);
                try
                {
                    foreach (Category category in _doc.Settings.Categories)
                    {
                        if (category != null && !string.IsNullOrEmpty(category.Name) && !byName.ContainsKey(category.Name))
                        {
                            byName[category.Name] = category.Id;
                        }
                    }
                }
                catch { }
                // Example: a saved id with the name "Doors" is kept if that id still resolves to a
                // category called "Doors". If it resolves to another name or to nothing, the id is
                // looked up again by "Doors". Negative ids are accepted on the id alone. A
                // category found by neither route is dropped without notice.
                for (int i = 0; i < preset.CategoryIds.Count; i++)
                {
                    ElementId id = ElementIdHelper.Create(preset.CategoryIds[i]);
                    Category category = null;
                    try
                    {
                        category = Category.GetCategory(_doc, id);
                    }
                    catch { }
                    string savedName = preset.CategoryNames != null && i < preset.CategoryNames.Count ? preset.CategoryNames[i] : null;
                    if (category != null && (string.IsNullOrEmpty(savedName) || preset.CategoryIds[i] < 0 || category.Name == savedName))
                    {
                        categoryIds.Add(id);
                        continue;
                    }
                    if (!string.IsNullOrEmpty(savedName) && byName.TryGetValue(savedName, out ElementId byNameId))
                    {
                        categoryIds.Add(byNameId);
                    }
                }
                _selectedCategoryIds = categoryIds;
                // A preset without a parameter list throws here, and the outer catch reports it.
                _selectedParameterNames = preset.Parameters.ToHashSet();
                // A part is active only if the preset marked it active and at least one entry
                // survived resolution.
                _categoryFilterActive = preset.CategoryActive && _selectedCategoryIds.Count > 0;
                _parameterFilterActive = preset.ParameterActive && _selectedParameterNames.Count > 0;
                IncludeLinksCheckBox.IsChecked = preset.IncludeLinks;
                NotEqualsCheckBox.IsChecked = preset.NotEquals;
                ContainsCheckBox.IsChecked = preset.Contains;
                UpdateUI();
                Msg.Notify(this, Lang.T(Strings.eA(), Strings.ea()), Lang.T(Strings.aT(), Strings.at()));
            }
            catch (Exception ex)
            {
                Msg.Notify(this, Lang.T(Strings.eB(), Strings.eb()) + ex.Message, Lang.T(Strings.aV(), Strings.av()));
            }
        }

        private void DeletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            // Deleting also requires a chosen preset, and a Yes/No confirmation follows.
            if (PresetComboBox.SelectedItem == null)
            {
                Msg.Notify(this, Lang.T(Strings.eC(), Strings.ec()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            string name = PresetComboBox.SelectedItem.ToString();
            if (Msg.Show(this, Lang.T(Strings.Bv() + name + Strings.eD(), Strings.ed() + name + Strings.eE()), Lang.T(Strings.CT(), Strings.Ct()), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    // The preset is removed and the combo box is reloaded, so the deleted name
                    // disappears.
                    FilterPresetManager.DeletePreset(name);
                    LoadPresetList();
                    Msg.Notify(this, Lang.T(Strings.ee(), Strings.eF()), Lang.T(Strings.aT(), Strings.at()));
                }
                catch (Exception ex)
                {
                    Msg.Notify(this, Lang.T(Strings.ef(), Strings.eG()) + ex.Message, Lang.T(Strings.aV(), Strings.av()));
                }
            }
        }

        // =====================================================
        // DATOS DEL DOCUMENTO
        // =====================================================
        private Dictionary<ElementId, string> GetModelCategories()
        {
            // Keeps only named model categories that allow bound parameters. The pairs are sorted
            // by name before the dictionary is built for the selection dialog.
            Dictionary<ElementId, string> categories = new Dictionary<ElementId, string>();
            foreach (Category category in _doc.Settings.Categories)
            {
                if (category.AllowsBoundParameters
                    && category.CategoryType == CategoryType.Model
                    && !string.IsNullOrEmpty(category.Name)
                    && !categories.ContainsKey(category.Id))
                {
                    categories[category.Id] = category.Name;
                }
            }
            return categories
                .OrderBy(pair => pair.Value)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        // Muestrea hasta 300 elementos por categoría (y sus tipos) en el documento y, si se pide, en los vínculos.
        private HashSet<string> CollectParameterNames()
        {
            // Parameter names from instances and their types are merged into one set by name, so
            // same-named parameters from different definitions show up once.
            HashSet<string> names = new HashSet<string>();
            // The storage cache is cleared so it reflects only this sample.
            _lastSampleStorageCache.Clear();
            List<Document> documents = new List<Document> { _doc };
            if (IncludeLinksCheckBox.IsChecked == true)
            {
                // Linked documents are added only when "include links" is checked.
                documents.AddRange(GetLinkedDocuments());
            }
            foreach (Document document in documents)
            {
                // Type ids are only meaningful within one document, so the set of types already
                // read starts empty for each document.
                HashSet<ElementId> seenTypes = new HashSet<ElementId>();
                foreach (ElementId categoryId in _selectedCategoryIds)
                {
                    try
                    {
                        // At most 300 instances per category are read. Types reached through those
                        // instances are read once per document.
                        List<Element> sample = new FilteredElementCollector(document)
                            .OfCategoryId(categoryId)
                            .WhereElementIsNotElementType()
                            .Take(300)
                            .ToList();
                        foreach (Element element in sample)
                        {
                            foreach (Parameter parameter in element.Parameters)
                            {
                                if (parameter.Definition != null && !string.IsNullOrEmpty(parameter.Definition.Name))
                                {
                                    names.Add(parameter.Definition.Name);
                                    ParameterScope.Accumulate(_lastSampleStorageCache, parameter);
                                }
                            }
                            ElementId typeId = element.GetTypeId();
                            if (typeId != null && typeId != ElementId.InvalidElementId && !seenTypes.Contains(typeId))
                            {
                                seenTypes.Add(typeId);
                                Element type = document.GetElement(typeId);
                                if (type != null)
                                {
                                    foreach (Parameter parameter in type.Parameters)
                                    {
                                        if (parameter.Definition != null && !string.IsNullOrEmpty(parameter.Definition.Name))
                                        {
                                            names.Add(parameter.Definition.Name);
                                            ParameterScope.Accumulate(_lastSampleStorageCache, parameter);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return names;
        }

        private List<Document> GetLinkedDocuments()
        {
            // Only links whose document is loaded are returned. Several instances of the same file
            // count once, compared by path without regard to case.
            List<Document> documents = new List<Document>();
            try
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document linked = link.GetLinkDocument();
                    if (linked != null && documents.All(d => !string.Equals(d.PathName, linked.PathName, StringComparison.OrdinalIgnoreCase)))
                    {
                        documents.Add(linked);
                    }
                }
            }
            catch { }
            return documents;
        }

        private string GetCategoryName(ElementId id)
        {
            try
            {
                // Used when saving presets. An unresolved id or a lookup failure gives the
                // fallback string instead of throwing.
                return Category.GetCategory(_doc, id)?.Name ?? Strings.p();
            }
            catch
            {
                return Strings.p();
            }
        }
    }
}
