/*
 * Runs as a Revit external event handler whose work is picked by flags set before the event is
 * raised: it deletes selected filters, purges unused ones, removes duplicates, merges filters, or,
 * when no flag is set, creates new filters. The creation path checks the chosen categories and
 * resets the per-run name and note lists. It then builds candidate filter definitions, either from
 * the selected parameters or from the type names of matching elements, and lets the user pick from
 * them in a dialog. The picked filters are created or updated inside one transaction on the target
 * views. Execute then reports the created, existing and renamed names in a message box and pushes
 * the created names to subscribers.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Data;

using System.Windows.Input;

using System.Windows.Media;

using QUANOVIO.IssueRecord.Utils;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Events;

using Autodesk.Revit.UI;

using RevitColor = Autodesk.Revit.DB.Color;

using MediaColor = System.Windows.Media.Color;

using Binding = System.Windows.Data.Binding;

using TextBox = System.Windows.Controls.TextBox;

namespace QUANOVIO

{

    /// <summary>

    /// Handles creation of parameter filters in Revit (External Event Safe)

    /// </summary>

    public partial class FilterCreationHandler : IExternalEventHandler

    {

        #region Submit Handler External Event Properties

        /// <summary>
        /// Owner window for every message box that Execute shows; it is declared non-null, so it
        /// must be assigned before the event is raised.
        /// </summary>
        private Window parentWindow = null!;

        /// <summary>
        /// CreateFilters throws unless CategoryFilterActive is set and this set holds at least one
        /// category id.
        /// </summary>
        private HashSet<ElementId> selectedCategories = null!;

        /// <summary>
        /// A non-empty set, with ParameterFilterActive, switches creation to the parameter-based
        /// path instead of type-name candidates.
        /// </summary>
        private HashSet<string> selectedParameters = null!;

        private bool categoryFilterActive;

        private bool parameterFilterActive;

        /// <summary>
        /// Passed with useContains both to CreateStringRule and to BuildRuleLabel, so a filter's
        /// rule and its generated name use the same operator.
        /// </summary>
        private bool useNotEquals;

        private bool useContains;

        /// <summary>
        /// Adds elements from linked models to the type-name scan; together with
        /// ParameterFilterActive it also triggers ReloadChangedLinks first.
        /// </summary>
        private bool includeLinks;

        /// <summary>
        /// Only ids that resolve to non-template views are used; if none qualify, the active view
        /// is the single target.
        /// </summary>
        private List<ElementId>? targetViewIds;

        private ElementId? filterIdToDelete;

        private List<ElementId>? filterIdsToDelete;

        /// <summary>
        /// Execute tests the mode flags in the order delete, purge, dedupe, merge; the first true
        /// one runs and is cleared, and any other set flag waits for the next raise.
        /// </summary>
        private bool isDeleteFilterMode;

        private bool isPurgeUnusedMode;

        private bool isDedupeMode;

        private List<ElementId>? filterIdsToMerge;

        /// <summary>
        /// Starts true; it is read by the merge path.
        /// </summary>
        private bool mergeUseAnd = true;

        private bool isMergeMode;

        /// <summary>
        /// Backing delegate for OnFiltersCreated; Execute invokes it once per successful creation
        /// run.
        /// </summary>
        private Action<List<string>>? completionCallback;

        public Window ParentWindow { get => parentWindow; set => parentWindow = value; }

        public HashSet<ElementId> SelectedCategories { get => selectedCategories; set => selectedCategories = value; }

        public HashSet<string> SelectedParameters { get => selectedParameters; set => selectedParameters = value; }

        public bool CategoryFilterActive { get => categoryFilterActive; set => categoryFilterActive = value; }

        public bool ParameterFilterActive { get => parameterFilterActive; set => parameterFilterActive = value; }

        public bool UseNotEquals { get => useNotEquals; set => useNotEquals = value; }

        public bool UseContains { get => useContains; set => useContains = value; }

        public bool IncludeLinks { get => includeLinks; set => includeLinks = value; }

        public List<ElementId>? TargetViewIds { get => targetViewIds; set => targetViewIds = value; }

        public ElementId? FilterIdToDelete { get => filterIdToDelete; set => filterIdToDelete = value; }

        public List<ElementId>? FilterIdsToDelete { get => filterIdsToDelete; set => filterIdsToDelete = value; }

        public bool IsDeleteFilterMode { get => isDeleteFilterMode; set => isDeleteFilterMode = value; }

        public bool IsPurgeUnusedMode { get => isPurgeUnusedMode; set => isPurgeUnusedMode = value; }

        public bool IsDedupeMode { get => isDedupeMode; set => isDedupeMode = value; }

        public List<ElementId>? FilterIdsToMerge { get => filterIdsToMerge; set => filterIdsToMerge = value; }

        public bool MergeUseAnd { get => mergeUseAnd; set => mergeUseAnd = value; }

        public bool IsMergeMode { get => isMergeMode; set => isMergeMode = value; }

        /// <summary>
        /// Subscribers get a new list copied from CreatedFilterNames, so changing it does not touch
        /// the handler's own list.
        /// </summary>
        public event Action<List<string>>? OnFiltersCreated

        {

            add { completionCallback += value; }

            remove { completionCallback -= value; }

        }

        #endregion

        /// <summary>
        /// Each thread gets its own copy of these caches, and CreateFilters nulls all three at the
        /// end of its transaction. A name maps to a list because several filter elements can share
        /// one name.
        /// </summary>
        [ThreadStatic]

        private static Dictionary<string, List<ParameterFilterElement>>? FilterElementsByName;

        [ThreadStatic]

        private static Dictionary<long, OverrideGraphicSettings>? OverridesByElementId;

        [ThreadStatic]

        private static ElementId? LastElementId;

        private const string MarkerKey    = "QUANOVIO_AutoFilter_Mine";

        private const string FilterIdsKey = "FilterIds";

        /// <summary>

        /// Appends a non-empty, not-already-present reason to the staged

        /// <see cref="noteTexts"/> collection. Silently ignores empties

        /// so producers can call this unconditionally.

        /// </summary>

        private void AddNote(string? reason)

        {

            // Null and empty reasons are dropped, so callers can pass a lookup result straight
            // through.
            if (string.IsNullOrEmpty(reason)) return;

            // Contains is a linear check, but it keeps first-insertion order and drops repeats;
            // for example, adding X, Y, X stores X, Y.
            if (!noteTexts.Contains(reason)) noteTexts.Add(reason);

        }

        /// <summary>

        /// Joins the staged reasons into the single text string shown in

        /// the info dialog and returned to callers.

        /// Empty list → empty string.

        /// </summary>

        public string GetNotesText()

        {

            // With no notes this returns an empty string, and Execute skips the notes section and
            // picks the information icon.
            if (noteTexts.Count == 0) return string.Empty;

            // Each note goes through SanitizeName before the group is formatted, so notes are
            // cleaned the same way as filter names.
            return Shared.ReasonGroup.Text(

                        noteTexts.Select(note => SanitizeName(note)),

                        Resources.Strings.aG(),

                        20);

        }

        /// <summary>
        /// Revit calls this on its API thread when the external event fires; all mode and option
        /// state is read from the fields above.
        /// </summary>
        public void Execute(UIApplication app)

        {

            UIDocument uidoc = app.ActiveUIDocument;

            // With no active document the call returns at once, and every mode flag keeps its
            // value.
            if (uidoc == null) return;

            Document doc = uidoc.Document;

            // Any exception from a mode method or from creation ends up in the single error box
            // below. The flag reset after a mode call then does not run, so that flag is still set
            // on the next raise.
            try

            {

                if (IsDeleteFilterMode)

                {

                    DeleteSelectedFilters(doc);

                    IsDeleteFilterMode = false;

                    return;

                }

                if (IsPurgeUnusedMode)

                {

                    DeleteUnusedFilters(doc);

                    IsPurgeUnusedMode = false;

                    return;

                }

                if (IsDedupeMode)

                {

                    RemoveDuplicateFilters(doc);

                    IsDedupeMode = false;

                    return;

                }

                if (IsMergeMode)

                {

                    MergeFilters(doc);

                    IsMergeMode = false;

                    return;

                }

                // Reached only when no mode flag is set.
                CreateFilters(doc);

                // Reports both new and already-present filters; for example, 3 created plus 2
                // existing gives a total of 5, followed by both name lists.
                if (CreatedFilterNames.Count + ExistingFilterNames.Count > 0)

                {

                    // Base info every user wants: how many filters were created,

                    // their names, and which ones already existed.

                    int totalFiltersCreated = CreatedFilterNames.Count + ExistingFilterNames.Count;

                    string message;

                    // When some filters already existed, the message gives the total, the created
                    // count and the existing count, then each name list.
                    if (ExistingFilterNames.Count != 0)

                    {

                        string dutch   = $"{Resources.Strings.ag()}{totalFiltersCreated}{Resources.Strings.aH()}{CreatedFilterNames.Count}{Resources.Strings.ah()}{ExistingFilterNames.Count}{Resources.Strings.aI()}";

                        string english = $"{Resources.Strings.ai()}{totalFiltersCreated}{Resources.Strings.aJ()}{CreatedFilterNames.Count}{Resources.Strings.aj()}{ExistingFilterNames.Count}{Resources.Strings.aK()}";

                        message = Shared.Lang.T(dutch, english)

                                + (CreatedFilterNames.Count > 0 ? Shared.Lang.T(Resources.Strings.ak(), Resources.Strings.aL()) + string.Join(Resources.Strings.aC(), CreatedFilterNames) : Resources.Strings.p())

                                + Shared.Lang.T(Resources.Strings.al(), Resources.Strings.aM()) + string.Join(Resources.Strings.aC(), ExistingFilterNames);

                    }

                    else

                    {

                        // Only new filters: the created count followed by their names.
                        string dutch   = $"{Resources.Strings.am()}{CreatedFilterNames.Count}{Resources.Strings.aN()}";

                        string english = $"{CreatedFilterNames.Count}{Resources.Strings.an()}";

                        message = Shared.Lang.T(dutch, english) + string.Join(Resources.Strings.aC(), CreatedFilterNames);

                    }

                    // Renamed names are appended whichever branch built the base message.
                    if (RenamedFilterNames.Count > 0)

                    {

                        message += Shared.Lang.T(Resources.Strings.aO(), Resources.Strings.ao()) + string.Join(Resources.Strings.aC(), RenamedFilterNames);

                    }

                    string notes = GetNotesText();

                    if (!string.IsNullOrEmpty(notes))

                    {

                        message += Shared.Lang.T(Resources.Strings.aP(), Resources.Strings.ap()) + notes;

                    }

                    // Push the created names to every subscriber

                    // BEFORE the user dismisses the MessageBox.

                    completionCallback?.Invoke(new List<string>(CreatedFilterNames));

                    Shared.Msg.Show(ParentWindow,

                                   message,

                                   Shared.Lang.T(Resources.Strings.aQ(), Resources.Strings.aq()),

                                   MessageBoxButton.OK,

                                   MessageBoxImage.Information);

                }

                else

                {

                    // Reached when the run produced no created or existing names, including when
                    // there were no candidates or the user picked none.
                    string notes = GetNotesText();

                    string message = Shared.Lang.T(Resources.Strings.aR(), Resources.Strings.ar());

                    if (!string.IsNullOrEmpty(notes))

                    {

                        message += Shared.Lang.T(Resources.Strings.aS(), Resources.Strings.@as()) + notes;

                    }

                    // The warning icon is used only when notes explain why nothing was produced.
                    Shared.Msg.Show(ParentWindow,

                                   message,

                                   Shared.Lang.T(Resources.Strings.aT(), Resources.Strings.at()),

                                   MessageBoxButton.OK,

                                   notes.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                }

            }

            catch (Exception ex)

            {

                // The exception message is appended to the localized error text in both languages.
                Shared.Msg.Show(ParentWindow,

                               Shared.Lang.T(Resources.Strings.aU() + ex.Message, Resources.Strings.au() + ex.Message),

                               Shared.Lang.T(Resources.Strings.aV(), Resources.Strings.av()),

                               MessageBoxButton.OK,

                               MessageBoxImage.Error);

            }

        }

        /// <summary>
        /// Revit uses this string to identify the handler.
        /// </summary>
        public string GetName()

        {

            return Resources.Strings.aW();

        }

        /// <summary>
        /// Loads the stored ids for the document's key into documentFilterCache and returns that
        /// entry; the indexer relies on LoadStoredIds having added the key.
        /// </summary>
        public List<ElementId> GetDocumentFilters(Document doc)

        {

            string key = GetDocumentKey(doc);

            LoadStoredIds(doc, key);

            return documentFilterCache[key];

        }

        /// <summary>

        /// Main filter-creation routine.

        /// </summary>

        private void CreateFilters(Document doc)

        {

            // Precondition: category filtering must be on and at least one category selected,
            // otherwise the localized error goes to Execute's catch.
            if (!CategoryFilterActive || SelectedCategories == null || SelectedCategories.Count == 0)

                throw new Exception(Shared.Lang.T(Resources.Strings.aw(), Resources.Strings.aX()));

            // Every per-run collection is cleared here, so Execute reports only this run even when
            // a later step returns early.
            CreatedFilterNames.Clear();

            noteTexts.Clear();

            seenNames.Clear();

            RenamedFilterNames.Clear();

            ExistingFilterNames.Clear();

            // Capture active view

            View? activeView = doc.ActiveView;

            // The active view is needed even when target views are given, because it is the
            // fallback target.
            if (activeView == null)

                throw new Exception(Shared.Lang.T(Resources.Strings.ax(), Resources.Strings.aY()) +

                                  Shared.Lang.T(Resources.Strings.ay(), Resources.Strings.aZ()));

            List<ElementId>? visibleCategoryIds = null;

            if (ParameterFilterActive && SelectedParameters != null && SelectedParameters.Count > 0)

            {

                // Keeps only categories that accept bound parameters; for example, 3 selected
                // categories of which 1 does not allow them leave 2. That reduced list is used for
                // binding and filter building.
                visibleCategoryIds = SelectedCategories.Where(id => Category.GetCategory(doc, id)?.AllowsBoundParameters == true).ToList();

                if (visibleCategoryIds.Count == 0)

                    throw new Exception(Shared.Lang.T(Resources.Strings.az(), Resources.Strings.BA()));

                // Binds the selected shared parameters to the reduced category list before any
                // candidate filters are built.
                BindSharedParameters(doc, visibleCategoryIds);

            }

            // Links are reloaded only on the parameter path; the type-name path reads linked
            // elements as they are currently loaded.
            if (IncludeLinks && ParameterFilterActive)

            {

                ReloadChangedLinks(doc);

            }

            // Create parameter filters

            filterDefinitions.Clear();

            // Same test as above, so visibleCategoryIds was assigned here, which is why the
            // null-forgiving operator holds.
            if (ParameterFilterActive && SelectedParameters != null && SelectedParameters.Count > 0)

            {

                CreateParameterFilters(doc, visibleCategoryIds!);

            }

            else

            {

                BuildCandidateFilters(doc);

            }

            // No candidates means nothing is created; the lists were already cleared, so Execute
            // shows the nothing-created message.
            if (filterDefinitions.Count == 0) return;

            // The user's subset of candidates; a null or empty result also ends the run before any
            // transaction starts.
            List<PendingFilter> filtersToCreate = PromptForSelection(filterDefinitions);

            if (filtersToCreate == null || filtersToCreate.Count == 0) return;

            List<View> targetViews = new List<View>();

            // Ids that do not resolve to a View, and view templates, are skipped.
            if (TargetViewIds != null && TargetViewIds.Count > 0)

                foreach (ElementId id in TargetViewIds)

                    if (doc.GetElement(id) is View v && !v.IsTemplate)

                        targetViews.Add(v);

            if (targetViews.Count == 0)

                targetViews.Add(activeView);

            // All picked filters are created in this one transaction, so they commit together.
            using (Transaction transaction = new Transaction(doc, Resources.Strings.Ba()))

            {

                transaction.Start();

                // Builds the filter index inside the open transaction, before any filter is
                // created or updated.
                LoadFilterIndex(doc);

                try

                {

                    // One Random instance is shared by all filters in the run, so successive
                    // filters draw from a single sequence.
                    Random random = new Random();

                    foreach (PendingFilter filterData in filtersToCreate)

                    {

                        // A failure on one filter is swallowed so the remaining filters are still
                        // processed and committed.
                        try

                        {

                            CreateOrUpdateFilter(doc, targetViews, filterData.name, filterData.elementIds, filterData.filter, random);

                        }

                        catch (Exception)
                        {
                        }

                    }

                }

                finally

                {

                    // Always clear per-doc caches at transaction end,

                    // even if an exception propagated out of the loop.

                    FilterElementsByName = null;

                    OverridesByElementId = null;

                    LastElementId = null;

                }

                // Commit happens after the caches are cleared, in the transaction's using block.
                TxCheck.CommitOrThrow(transaction);

            }

        }

        /// <summary>
        /// Shows the candidates by name with a count in the prompt and returns the entries the user
        /// picks.
        /// </summary>
        private List<PendingFilter> PromptForSelection(List<PendingFilter> candidates)

        {

            string title = Shared.Lang.T(Resources.Strings.BB(), Resources.Strings.Bb());

            string dutch   = $"{Resources.Strings.BC()}{candidates.Count}{Resources.Strings.Bc()}";

            string english = $"{Resources.Strings.BD()}{candidates.Count}{Resources.Strings.Bd()}";

            return ShowPickDialog(title,

                     Shared.Lang.T(dutch, english),

                     candidates,

                     candidate => candidate.name,

                     Shared.Lang.T(Resources.Strings.BE(), Resources.Strings.Be()),

                     true);

        }

        /// <summary>
        /// The colour string is parsed by the WPF ColorConverter; a string it cannot parse throws.
        /// </summary>
        private static SolidColorBrush ToBrush(string hex)

        {

            return new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString(hex));

        }

        /// <summary>
        /// Replaces the default button chrome with a rounded Border. The border's background and
        /// padding bind to the button's own properties through TemplatedParent, so the values set
        /// above still apply. The hover trigger targets the border by the same resource name given
        /// to the factory, dimming it to 0.85 opacity.
        /// </summary>
        private static Button CreateButton(string text, string background, string foreground)

        {

            Button button = new Button();

            button.Content         = new TextBlock { Text = text, Foreground = ToBrush(foreground) };

            button.Height          = 28;

            button.MinWidth        = 84;

            button.Padding         = new Thickness(14, 0, 14, 0);

            button.Foreground      = ToBrush(foreground);

            button.Background      = ToBrush(background);

            button.BorderThickness = new Thickness(0);

            button.Cursor          = Cursors.Hand;

            button.FontSize        = 12;

            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), Resources.Strings.BF());

            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));

            border.SetBinding(Border.BackgroundProperty, new Binding(Resources.Strings.Bf()) { RelativeSource = RelativeSource.TemplatedParent });

            border.SetBinding(Border.PaddingProperty, new Binding(Resources.Strings.BG()) { RelativeSource = RelativeSource.TemplatedParent });

            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));

            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);

            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            border.AppendChild(presenter);

            template.VisualTree = border;

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };

            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, Resources.Strings.BF()));

            template.Triggers.Add(hover);

            button.Template = template;

            return button;

        }

        /// <summary>
        /// A text box with a custom template. Background, border brush, border thickness and
        /// padding bind to the control's own values through TemplatedParent, so the initializer
        /// settings take effect in the rounded 16-radius border. The inner ScrollViewer gets a
        /// resource name and is centred vertically.
        /// </summary>
        private static TextBox CreateTextBox()

        {

            TextBox textBox = new TextBox

            {

                Height                   = 32,

                Padding                  = new Thickness(10, 0, 10, 0),

                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,

                BorderThickness          = new Thickness(1),

                BorderBrush              = ToBrush(Resources.Strings.Bg()),

                Background               = ToBrush(Resources.Strings.BH())

            };

            ControlTemplate template = new ControlTemplate(typeof(TextBox));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));

            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));

            border.SetBinding(Border.BackgroundProperty, new Binding(Resources.Strings.Bf()) { RelativeSource = RelativeSource.TemplatedParent });

            border.SetBinding(Border.BorderBrushProperty, new Binding(Resources.Strings.Bh()) { RelativeSource = RelativeSource.TemplatedParent });

            border.SetBinding(Border.BorderThicknessProperty, new Binding(Resources.Strings.BI()) { RelativeSource = RelativeSource.TemplatedParent });

            border.SetBinding(Border.PaddingProperty, new Binding(Resources.Strings.BG()) { RelativeSource = RelativeSource.TemplatedParent });

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ScrollViewer), Resources.Strings.Bi());

            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            border.AppendChild(content);

            template.VisualTree = border;

            textBox.Template = template;

            return textBox;

        }

        /// <summary>
        /// Builds one candidate per distinct type name per selected category. The names come from
        /// elements matched in the view contexts of the host model and, if IncludeLinks is set, of
        /// linked models. Each candidate's rule tests the type-name built-in parameter, and its
        /// name joins a prefix, the sanitized category name and the rule label.
        /// </summary>
        private void BuildCandidateFilters(Document doc)

        {

            ElementId typeNameParamId = new ElementId(BuiltInParameter.SYMBOL_NAME_PARAM);

            List<ViewContext> viewContexts = BuildViewContexts(doc);

            foreach (ElementId categoryId in SelectedCategories)

            {

                Category category = Category.GetCategory(doc, categoryId);

                // Ids that do not resolve to a category are skipped.
                if (category == null) continue;

                // A set, so a type name found in the host and in a link yields only one candidate.
                HashSet<string> values = new HashSet<string>();

                List<KeyValuePair<Document, IList<Element>>> sources = new List<KeyValuePair<Document, IList<Element>>>

                {

                    new KeyValuePair<Document, IList<Element>>(doc, CollectMatchingElements(doc, new ElementCategoryFilter(categoryId), viewContexts))

                };

                if (IncludeLinks)

                {

                    List<ElementId> linkCategoryIds = new List<ElementId> { categoryId };

                    foreach (KeyValuePair<Document, List<Element>> linked in CollectLinkedMatches(doc, linkCategoryIds, viewContexts))

                    {

                        sources.Add(new KeyValuePair<Document, IList<Element>>(linked.Key, linked.Value));

                    }

                }

                foreach (KeyValuePair<Document, IList<Element>> source in sources)

                {

                    // A source that fails to read is skipped, and the other sources still
                    // contribute names.
                    try

                    {

                        foreach (string name in GetParameterNames(source.Key, source.Value))

                            values.Add(name);

                    }

                    catch (Exception)

                    {

                    }

                }

                // A category with no type names adds no candidates.
                if (values.Count == 0) continue;

                // Candidates are sorted by type name; for example, names B and A give A's filter
                // first.
                foreach (string value in values.OrderBy(v => v))

                {

                    // A value whose rule cannot be built is skipped without stopping the other
                    // values.
                    try

                    {

                        FilterRule rule = CreateStringRule(typeNameParamId, value, UseNotEquals, UseContains);

                        string safeValue    = SanitizeName(value);

                        string safeCategory = SanitizeName(category.Name);

                        string filterName   = Resources.Strings.Bs() + safeCategory + Resources.Strings.BT() + BuildRuleLabel(safeValue, UseNotEquals, UseContains);

                        filterDefinitions.Add(new PendingFilter

                        {

                            name       = filterName,

                            elementIds = new List<ElementId> { categoryId },

                            filter     = new ElementParameterFilter(rule)

                        });

                    }

                    catch (Exception)

                    {

                    }

                }

            }

        }

        /// <summary>
        /// Returns type names rather than parameter names. Each element's type id is resolved in
        /// the document the element came from, which matters for linked elements, whose ids belong
        /// to the link. Elements with no type resolve to null and are filtered out, and repeated
        /// names are removed.
        /// </summary>
        private static List<string> GetParameterNames(Document document, IEnumerable<Element> elements)

        {

            return elements.Select(element => document.GetElement(element.GetTypeId())?.Name)

                           .Where(name => !string.IsNullOrWhiteSpace(name))

                           .Distinct()

                           .ToList()!;

        }

        /// <summary>

        /// Reload every linked model whose loaded version differs from the

        /// version saved on disk.

        /// </summary>

        private static void ReloadChangedLinks(Document doc)

        {

            // The outer catch makes reloading best-effort: any failure leaves the remaining steps
            // of CreateFilters to run.
            try

            {

                // Several instances can share one link type; tracking type ids means each type is
                // checked and reloaded at most once.
                HashSet<long> seenTypeIds = new HashSet<long>();

                foreach (RevitLinkInstance instance in new FilteredElementCollector(doc)

                    .OfClass(typeof(RevitLinkInstance))

                    .Cast<RevitLinkInstance>())

                {

                    try

                    {

                        Document linkDoc = instance.GetLinkDocument();

                        RevitLinkType? linkType = doc.GetElement(instance.GetTypeId()) as RevitLinkType;

                        // Add is reached only when both the link document and type exist, and it
                        // returns false for a type already seen.
                        if (linkDoc == null || linkType == null || !seenTypeIds.Add(ElementIdHelper.GetValue(linkType.Id)))

                            continue;

                        string diskPath = linkDoc.PathName;

                        // Links with no path or a file missing on disk cannot be compared and are
                        // left as loaded.
                        if (string.IsNullOrEmpty(diskPath) || !File.Exists(diskPath)) continue;

                        DocumentVersion loadedVersion = Document.GetDocumentVersion(linkDoc);

                        DocumentVersion diskVersion   = BasicFileInfo.Extract(diskPath).GetDocumentVersion();

                        if (loadedVersion == null || diskVersion == null) continue;

                        // Both the version GUID and the save count must match to skip; for
                        // example, the same GUID with 12 saves loaded and 14 on disk triggers a
                        // reload.
                        if (loadedVersion.VersionGUID == diskVersion.VersionGUID && loadedVersion.NumberOfSaves == diskVersion.NumberOfSaves)

                            continue;

                        linkType.Reload();

                    }

                    catch

                    {

                    }

                }

            }

            catch

            {

            }

        }

    }

}
