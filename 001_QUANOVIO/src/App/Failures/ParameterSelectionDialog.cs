/*
 * Lets the user choose which project parameter names are included, with a checkbox per name, a
 * search box and buttons to check or clear every visible row. The checked set starts from
 * RegistrySettings.Params, and every toggle writes the whole set straight back, so closing needs
 * no save step. ApplyFilter rebuilds the rows on each search change, listing checked names first,
 * while _updating keeps the rebuild from echoing into the saved settings. The static
 * CollectParameterNames gathers the candidate names from saved settings, a sample of model
 * elements and their types, parameter bindings and loaded links, and it fills ParameterUnits,
 * which each row's Display text reads. A row of size buttons writes RegistrySettings.FontSize,
 * which FloatingTooltip.Show reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using CheckBoxSelection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Resources;

namespace App.Failures;

/// <summary>
/// Parameter-inclusion editor: checkbox list of project parameters with name search. Changes
/// apply on the fly; closing is just Close.
/// </summary>
sealed class ParameterSelectionDialog : Window
{
  readonly MessageDialog _frame;
  readonly TextBox _search;
  readonly ListBox _list;
  readonly TextBlock _stats;
  /// <summary>
  /// Names currently checked. It uses ordinal comparison, so names differing only in case count as
  /// different entries.
  /// </summary>
  readonly System.Collections.Generic.HashSet<string> _included;
  /// <summary>
  /// The full candidate list, never changed here; filtering only picks from it.
  /// </summary>
  readonly System.Collections.Generic.List<string> _allNames;
  bool _updating;

  /// <summary>
  /// Shared by every instance. CollectParameterNames clears and refills it, and Display reads it,
  /// so it reflects the last document collected.
  /// </summary>
  internal static readonly System.Collections.Generic.Dictionary<string, int> ParameterUnits =
    new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

  /// One parameter row: name + checkbox state. Checkbox two-way.
  internal sealed class SelectableItem : System.ComponentModel.INotifyPropertyChanged
  {
    bool _checked;
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    readonly System.Action<string, bool> _onToggle;
    readonly string _name;

    public SelectableItem(string name, bool isChecked, System.Action<string, bool> onToggle)
    {
      _name = name;
      _checked = isChecked;
      _onToggle = onToggle;
    }
    public string Name => _name;
    public string Display
    {
      get
      {
        // A name missing from the map leaves scope at 0. If DescribeScope returns empty text, the
        // row shows the bare name.
        ParameterUnits.TryGetValue(Name, out int scope);
        string scopeText = ParameterScope.DescribeScope(scope);
        if (!string.IsNullOrEmpty(scopeText)) return Name + Strings.eh() + scopeText;
        return Name;
      }
    }
    public bool IsChecked
    {
      get { return _checked; }
      set
      {
        // Setting the same value raises nothing and skips the callback, so "include all" on rows
        // already checked writes nothing.
        if (_checked == value) return;
        _checked = value;
        // Raises the same property name that the row template binds IsChecked to, keeping the
        // checkbox in step when code sets the value.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(Strings.BP()));
        _onToggle?.Invoke(Name, value);
      }
    }
  }

  public ParameterSelectionDialog(System.Collections.Generic.List<string> names)
  {
    // A null list is treated as empty, giving an empty dialog rather than a throw.
    _allNames = names ?? new System.Collections.Generic.List<string>();
    _included = new System.Collections.Generic.HashSet<string>(RegistrySettings.Params, System.StringComparer.Ordinal);

    _frame = new MessageDialog(this, Strings.atX(), Strings.atx(), Strings.atX(), Lang.T(Strings.atY(), Strings.aty()), 420, 600);
    _search = _frame.CreateTextBox();
    _search.TextChanged += OnFilter;
    var searchBlock = new Border
    {
      Margin = new Thickness(0, 4, 0, 8),
      Child = _frame.WrapWithPlaceholder(_search, Lang.T(Strings.atZ(), Strings.atz()))
    };
    _frame.AddRow(searchBlock, false);

    _list = _frame.CreateListBox(SelectionMode.Extended);
    _list.SelectionChanged += OnListSelectionChanged;
    _frame.AddRow(_frame.WrapInCard(_list, null), true);

    var headerBar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
    headerBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    headerBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    _stats = _frame.CreateBodyText(Strings.p(), 11.5);
    _stats.Margin = new Thickness(2, 0, 0, 0);
    headerBar.Children.Add(_stats);
    var qBtns = new StackPanel { Orientation = Orientation.Horizontal };
    var incAll = _frame.CreateSecondaryButton(Lang.T(Strings.BM(), Strings.Bm()), OnIncludeAll, 72);
    var incNone = _frame.CreateSecondaryButton(Lang.T(Strings.Bn(), Strings.BO()), OnIncludeNone, 72);
    incAll.Height = incNone.Height = 28;
    incNone.Margin = new Thickness(6, 0, 0, 0);
    qBtns.Children.Add(incAll);
    qBtns.Children.Add(incNone);
    Grid.SetColumn(qBtns, 1);
    headerBar.Children.Add(qBtns);
    _frame.AddRow(headerBar, false);

    var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
    var sizeLabel = _frame.CreateBodyText(Lang.T(Strings.aUA(), Strings.aUa()), 12);
    sizeLabel.Margin = new Thickness(2, 0, 10, 0);
    sizeRow.Children.Add(sizeLabel);
    var sizeButtons = new System.Collections.Generic.List<Button>();
    // Declared before the loop so the click handlers capture the variable; it is assigned below,
    // before any click can run.
    System.Action refreshSizeButtons = null;
    foreach (double sz in new double[] { 11, 12, 13, 14, 16, 18 })
    {
      // Each preset size is stored in Tag, which refreshSizeButtons compares against the saved
      // size.
      var b = _frame.CreateSecondaryButton(((int)sz).ToString(), null, 38);
      b.Tag = sz;
      b.Margin = new Thickness(0, 0, 4, 0);
      b.Padding = new Thickness(0);
      b.Click += (_, _) =>
      {
        RegistrySettings.FontSize = sz;
        refreshSizeButtons();
      };
      sizeButtons.Add(b);
      sizeRow.Children.Add(b);
    }
    refreshSizeButtons = () =>
    {
      double current = RegistrySettings.FontSize;
      foreach (var button in sizeButtons)
      {
        // Match within 0.1, so a saved 13.0 highlights the "13" button, while a size not in the
        // list, such as 12.5, highlights none.
        if (System.Math.Abs((double)button.Tag - current) < 0.1)
        {
          button.SetResourceReference(Control.BackgroundProperty, Strings.en());
          button.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
          button.SetResourceReference(Control.BackgroundProperty, Strings.eO());
          button.SetResourceReference(Control.ForegroundProperty, Strings.Uz());
        }
      }
    };
    // Paints the current choice once before the dialog is shown.
    refreshSizeButtons();
    _frame.AddRow(sizeRow, false);

    var closeButton = _frame.CreatePrimaryButton(Lang.T(Strings.ym(), Strings.lM()), OnClose, 100);
    _frame.AddButtonBar(new[] { closeButton });

    // Fills the list once; after this, only typing in the search box rebuilds it.
    ApplyFilter();
  }

  static System.Windows.DataTemplate BuildRowTemplate()
  {
    var factory = new FrameworkElementFactory(typeof(CheckBox));
    // The binding path comes from the same string IsChecked raises in PropertyChanged; two-way
    // mode is what lets a click reach IsChecked and then OnItemToggle.
    factory.SetBinding(CheckBox.IsCheckedProperty, new Binding(Strings.BP()) { Mode = BindingMode.TwoWay });
    var text = new FrameworkElementFactory(typeof(TextBlock));
    text.SetBinding(TextBlock.TextProperty, new Binding(Strings.aUB()) { Mode = BindingMode.OneWay });
    factory.AppendChild(text);
    factory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));
    factory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
    factory.SetResourceReference(Control.ForegroundProperty, Strings.pg());
    var template = new System.Windows.DataTemplate();
    template.VisualTree = factory;
    return template;
  }

  void ApplyFilter()
  {
    _updating = true;
    try
    {
      string query = (_search.Text ?? Strings.p()).Trim();
      // Built once on first use and then reused by every rebuild.
      if (_list.ItemTemplate is null) _list.ItemTemplate = BuildRowTemplate();
      // Checked names come first, each group in _allNames order: with [A, B, C] and {C} checked
      // the rows are C, A, B. A checked name not in _allNames gets no row.
      var ordered = _allNames.Where(n => _included.Contains(n)).Concat(_allNames.Where(n => !_included.Contains(n)));
      var filtered = new System.Collections.Generic.List<SelectableItem>();
      foreach (var n in ordered)
      {
        // An empty query keeps every name; otherwise it is a case-insensitive substring match, so
        // "heig" keeps "Height".
        if (query.Length > 0 && n.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
        filtered.Add(new SelectableItem(n, _included.Contains(n), OnItemToggle));
      }
      // Each rebuild makes fresh row objects, so the quick buttons affect only the rows now
      // visible.
      _list.ItemsSource = filtered;
    }
    finally { _updating = false; }
    string statsKey = $"{Strings.aUb()}{_included.Count}{Strings.Tb()}";
    // The count covers all checked names, including ones hidden by the search.
    _stats.Text = Lang.T(statsKey, $"{_included.Count}{Strings.aUC()}");
  }

  /// Per-item toggle from the checkbox controls.
  void OnItemToggle(string name, bool isChecked)
  {
    if (_updating) return; // ignore echoes from list rebuilds
    if (isChecked) _included.Add(name);
    else _included.Remove(name);
    // Keeps the saved order: unchecked names are removed and newly checked ones added at the end,
    // so saved [A, B] with A unchecked and C checked becomes [B, C].
    System.Collections.Generic.List<string> updated = RegistrySettings.Params;
    updated.RemoveAll(p => !_included.Contains(p));
    foreach (var n in _included)
      if (!updated.Contains(n)) updated.Add(n);
    RegistrySettings.Params = updated;
    string statsKey = $"{Strings.aUb()}{_included.Count}{Strings.Tb()}";
    _stats.Text = Lang.T(statsKey, $"{_included.Count}{Strings.aUC()}");
  }

  public static System.Collections.Generic.List<string> CollectParameterNames(Autodesk.Revit.DB.Document doc)
  {
    // Static map, so values from an earlier document are dropped first.
    ParameterUnits.Clear();
    var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    // Saved names stay listed even when the document no longer has them, so they can still be
    // unchecked.
    foreach (string saved in RegistrySettings.Params)
      names.Add(saved);
    // With no document, only the saved names are returned, sorted.
    if (doc is null)
      return names.OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase).ToList();

    // Each type's parameters are read once; the key pairs the document's hash code with the type
    // id because ids repeat across linked documents.
    var visitedTypeKeys = new System.Collections.Generic.HashSet<string>();
    System.Action<Autodesk.Revit.DB.Element> collectElement = element =>
    {
      try
      {
        // Only model-category elements count; annotation and other kinds are skipped.
        if (element.Category is null || element.Category.CategoryType != Autodesk.Revit.DB.CategoryType.Model) return;
        foreach (Autodesk.Revit.DB.Parameter parameter in element.Parameters)
        {
          string name = parameter?.Definition?.Name;
          if (string.IsNullOrEmpty(name)) continue;
          names.Add(name);
          ParameterScope.Accumulate(ParameterUnits, parameter);
        }
        Autodesk.Revit.DB.ElementId typeId = element.GetTypeId();
        if (typeId != null && typeId != Autodesk.Revit.DB.ElementId.InvalidElementId)
        {
          string typeKey = element.Document.GetHashCode().ToString() + Strings.cE() + typeId.ToString();
          if (visitedTypeKeys.Add(typeKey))
          {
            Autodesk.Revit.DB.Element type = element.Document.GetElement(typeId);
            if (type != null)
            {
              foreach (Autodesk.Revit.DB.Parameter parameter in type.Parameters)
              {
                string name = parameter?.Definition?.Name;
                if (string.IsNullOrEmpty(name)) continue;
                names.Add(name);
                ParameterScope.Accumulate(ParameterUnits, parameter);
              }
            }
          }
        }
      }
      catch { }
    };
    System.Action<Autodesk.Revit.DB.FilteredElementCollector> collectFromCollector = collector =>
    {
      // Caps sampling at 40 elements per category per collector, so 500 walls contribute only the
      // first 40. The map is new per call, so the host and each link get their own 40.
      var perCategory = new System.Collections.Generic.Dictionary<long, int>();
      foreach (Autodesk.Revit.DB.Element element in collector.WhereElementIsNotElementType())
      {
        // Link and import instances are skipped here; linked documents are walked separately
        // below.
        if (element is Autodesk.Revit.DB.RevitLinkInstance || element is Autodesk.Revit.DB.ImportInstance) continue;
        Autodesk.Revit.DB.Category category = element.Category;
        if (category is null || category.CategoryType != Autodesk.Revit.DB.CategoryType.Model) continue;
        long categoryId = ElementIdHelper.GetValue(category.Id);
        perCategory.TryGetValue(categoryId, out int count);
        if (count < 40)
        {
          perCategory[categoryId] = count + 1;
          collectElement(element);
        }
      }
    };
    System.Action<Autodesk.Revit.DB.Document> collectFromDocument = source =>
    {
      try
      {
        // Adds bound project and shared parameter names even when no sampled element carries them;
        // these get no ParameterUnits entry.
        Autodesk.Revit.DB.DefinitionBindingMapIterator iter = source.ParameterBindings.ForwardIterator();
        while (iter.MoveNext())
        {
          string name = iter.Key?.Name;
          if (!string.IsNullOrEmpty(name)) names.Add(name);
        }
      }
      catch { }
    };

    try
    {
      Autodesk.Revit.DB.View view = doc.ActiveView;
      // A normal active view limits sampling to elements in that view; with no view or a template
      // view, the whole document is sampled.
      collectFromCollector(view != null && !view.IsTemplate
        ? new Autodesk.Revit.DB.FilteredElementCollector(doc, view.Id)
        : new Autodesk.Revit.DB.FilteredElementCollector(doc));
    }
    catch { }
    collectFromDocument(doc);

    try
    {
      var seenLinks = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      foreach (Autodesk.Revit.DB.RevitLinkInstance link in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)))
      {
        Autodesk.Revit.DB.Document linkDoc = null;
        try { linkDoc = link.GetLinkDocument(); } catch { }
        if (linkDoc is null) continue;
        // Several instances of the same link are read once, keyed by path or, when the path is
        // null, by title, ignoring case.
        if (!seenLinks.Add(linkDoc.PathName ?? linkDoc.Title)) continue;
        // Linked documents are always sampled whole, not by view.
        try { collectFromCollector(new Autodesk.Revit.DB.FilteredElementCollector(linkDoc)); } catch { }
        collectFromDocument(linkDoc);
      }
    }
    catch { }

    // Sorted ignoring case for display, but the set was deduplicated ordinally, so "Mark" and
    // "mark" both appear.
    return names.OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase).ToList();
  }

  void OnIncludeAll(object s, System.Windows.RoutedEventArgs e) => SetVisibleChecked(true);
  void OnIncludeNone(object s, System.Windows.RoutedEventArgs e) => SetVisibleChecked(false);

  void SetVisibleChecked(bool value)
  {
    // Acts on the filtered rows only. Each IsChecked change goes through OnItemToggle, which
    // writes the settings once per changed row.
    var rows = _list.ItemsSource as System.Collections.Generic.List<SelectableItem>;
    if (rows is null) return;
    foreach (var row in rows) row.IsChecked = value;
  }


  void OnListSelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
  {
    // The early return stops the UnselectAll below from starting another round.
    if (_list.SelectedItems.Count == 0) return;
    // Deferred to Background priority so the clear runs after the current selection change,
    // keeping rows from staying highlighted while checkbox clicks still toggle.
    _list.Dispatcher.BeginInvoke(new System.Action(() => _list.UnselectAll()), DispatcherPriority.Background);
  }

  /// <summary>
  /// Every keystroke rebuilds the whole row list.
  /// </summary>
  void OnFilter(object s, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
  void OnClose(object s, System.Windows.RoutedEventArgs e) => Close();
}
