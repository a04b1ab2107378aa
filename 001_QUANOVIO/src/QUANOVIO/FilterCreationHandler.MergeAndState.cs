/*
 * Merges several parameter filters into one new filter and keeps a per-document record of the
 * filters made this way. MergeFilters resolves the selected ids, unions their categories, trims
 * category-only parts from each rule with SimplifyFilter, flattens them with FlattenFilter and
 * joins them with CombineFilters. If anything was trimmed, it compares the result against the
 * untouched rules with AreFilterSetsEqual before using it. After creating the filter inside a
 * transaction, RegisterMergedFilter stamps a marker entity on it and saves its id to a DataStorage
 * list. The static documentFilterCache, keyed by GetDocumentKey, is shared across handler
 * instances for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        private readonly List<string> CreatedFilterNames = new List<string>();
        private readonly List<string> RenamedFilterNames = new List<string>();
        private readonly List<string> ExistingFilterNames = new List<string>();
        private readonly List<PendingFilter> filterDefinitions = new List<PendingFilter>();
        private readonly List<string> noteTexts = new List<string>();
        /// <summary>
        /// Ordinal comparison is case-sensitive, so names that differ only in letter case count as
        /// different entries.
        /// </summary>
        private readonly HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);

        // ========================================================================
        // MERGE
        // ========================================================================

        private void MergeFilters(Document doc)
        {
            // The outer try turns any exception, including one thrown by CommitOrThrow, into an
            // error box, so the method never throws to its caller.
            try
            {
                // A null FilterIdsToMerge is treated as an empty selection. Ids that no longer
                // resolve, or that point to other element kinds, drop out through the cast and
                // null check, so later counts reflect only live parameter filters.
                var filters = (FilterIdsToMerge ?? new List<ElementId>())
                    .Select(id => doc.GetElement(id) as ParameterFilterElement)
                    .Where(f => f != null)
                    .ToList();

                // Stopping here happens before any transaction opens, so the document is left
                // untouched.
                if (filters.Count < 2)
                {
                    Msg.Show(ParentWindow, Lang.T("Select at least 2 filters to merge.", "Выберите не менее 2 фильтров для объединения."), Lang.T("Warning", "Внимание"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Categories are the deduplicated union over all sources; for example, filters on
                // {Walls, Doors} and {Doors, Windows} give {Walls, Doors, Windows}.
                var filterCats = new HashSet<ElementId>();
                foreach (var filter in filters)
                {
                    foreach (var catId in filter.GetCategories())
                        filterCats.Add(catId);
                }

                List<ElementId> categories = filterCats.ToList();

                var rules = new List<ElementFilter>();
                foreach (var filter in filters)
                {
                    // A source that yields no element filter is skipped here and contributes only
                    // its categories.
                    var f = filter.GetElementFilter();
                    if (f != null) rules.Add(f);
                }

                // Strip category-only rules from each source filter and flatten the rest;
                // remember whether anything had to be dropped.
                bool anyUnverified = false;
                var extractedParts = new List<ElementFilter>();
                foreach (var rule in rules)
                {
                    bool unverified;
                    // Example with MergeUseAnd true: rule AND(A, AND(B, C)) and rule D become
                    // parts [A, B, C, D], which CombineFilters joins into one AND of four
                    // children.
                    var extracted = SimplifyFilter(rule, out unverified);
                    if (unverified) anyUnverified = true;
                    if (extracted != null)
                        FlattenFilter(extracted, MergeUseAnd, extractedParts);
                }

                // The result is null when every part was dropped; the create call below then uses
                // the categories-only overload.
                ElementFilter finalFilter = CombineFilters(extractedParts, MergeUseAnd);

                // If rules were dropped and the merged filter no longer matches the same elements
                // as the unchanged source filters, combine the source filters as they are.
                if (anyUnverified && !AreFilterSetsEqual(doc, categories, finalFilter, CombineFilters(rules, MergeUseAnd)))
                {
                    // The fallback keeps the source rules exactly as read, category parts
                    // included.
                    finalFilter = CombineFilters(rules, MergeUseAnd);
                }

                // An AND merge is labelled "Parallel" and an OR merge "Series"; the label becomes
                // part of the new filter's name.
                string opName = MergeUseAnd ? "Parallel" : "Series";
                string baseName = Lang.T("Merged filter " + opName, "Объедин. фильтр " + opName);
                string newFilterName = baseName;
                int suffix = 2;
                // Numbering starts at 2. If the base name is taken, the loop tries "(2)", then
                // "(3)", and so on until FilterNameExists returns false. The base text comes from
                // Lang.T, so it depends on the current language.
                while (FilterNameExists(doc, newFilterName))
                    newFilterName = $"{baseName} ({suffix++})";

                // Creation, registration and commit share one transaction, and the using block
                // disposes it on every exit path, including early returns and exceptions.
                using (var tx = new Transaction(doc, "Merge filters"))
                {
                    tx.Start();
                    ParameterFilterElement merged;
                    try
                    {
                        // Without a rule filter, the new filter carries only the category list.
                        merged = finalFilter != null
                            ? ParameterFilterElement.Create(doc, newFilterName, categories, finalFilter)
                            : ParameterFilterElement.Create(doc, newFilterName, categories);
                    }
                    catch (Exception createEx)
                    {
                        // The transaction is closed before the modal message box, so the document
                        // is not left with an open transaction while the dialog waits.
                        TxCheck.RollBackIfOpen(tx);
                        Msg.Show(ParentWindow,
                            Lang.T("Revit rejected the merged filter.\n\nUsual causes:\n", "Revit отверг объединённый фильтр.\n\nОбычные причины:\n") + Lang.T("  - A category already belongs to another filter. A category can only appear in one filter.\n", "  - Категория уже входит в другой фильтр. Категория может быть только в одном фильтре.\n") + Lang.T("  - One of the source filters contains a rule type Revit won't accept in a merged filter.\n\n", "  - Один из исходных фильтров содержит тип правила, который Revit не принимает в объединённом фильтре.\n\n") + Lang.T("Underlying error: " + createEx.Message, "Подробности: " + createEx.Message),
                            Lang.T("Merge failed", "Объединение не удалось"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // This call must run inside the open transaction, because it writes an entity
                    // onto the new filter and may create a DataStorage element.
                    RegisterMergedFilter(doc, merged.Id);
                    TxCheck.CommitOrThrow(tx);

                    // The callback receives an empty list; the merge reports no names to it.
                    completionCallback?.Invoke(new List<string>());
                    string opNameFinal = MergeUseAnd ? "Parallel" : "Series";
                    // filters.Count counts only the resolved filters, not the raw selected ids.
                    Msg.Show(ParentWindow,
                        Lang.T($"{filters.Count} filters merged into \'{newFilterName}\' ({opNameFinal})", $"Объединено {filters.Count} фильтров в \'{newFilterName}\' ({opNameFinal})"),
                        Lang.T("Merge filters", "Объединение фильтров"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Msg.Show(ParentWindow, Lang.T("Error merging filters: ", "Ошибка при объединении фильтров: ") + ex.Message, Lang.T("Error", "Ошибка"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Combine filters into one filter: a logical AND when <paramref name="useAnd"/> is set, otherwise a logical OR.
        /// </summary>
        private static ElementFilter CombineFilters(List<ElementFilter> filters, bool useAnd)
        {
            // Empty input gives null. A single filter is returned as the same instance rather than
            // wrapped, so a caller may get a source filter back unchanged.
            if (filters.Count == 0) return null;
            if (filters.Count == 1) return filters[0];
            if (!useAnd)
                return new LogicalOrFilter(filters);

            return new LogicalAndFilter(filters);
        }

        /// <summary>
        /// Remove category-only filters from the filter tree. Returns the remaining filter (null if
        /// nothing is left) and sets <paramref name="foundUnverified"/> when anything was removed.
        /// </summary>
        private static ElementFilter SimplifyFilter(ElementFilter filter, out bool foundUnverified)
        {
            // The flag is set before any early return, so every path leaves it defined.
            foundUnverified = false;
            if (filter == null) return null;

            // A category-only node at this level is dropped entirely and reported through the
            // flag.
            if (IsCategoryOnlyFilter(filter))
            {
                foundUnverified = true;
                return null;
            }

            // Inverted filters are returned whole. No category parts are removed from inside them,
            // and the flag stays false.
            if (filter.Inverted) return filter;

            var asLogical = filter as ElementLogicalFilter;
            // Non-logical filters, such as parameter rules, are leaves and come back unchanged.
            if (asLogical == null) return filter;

            bool isAnd = filter is LogicalAndFilter;
            var children = new List<ElementFilter>();
            foreach (var sub in asLogical.GetFilters())
            {
                // Under an AND, a category-only child is skipped directly. Under an OR, the
                // recursive call returns null for the same child, so it is dropped either way, and
                // both paths set the flag.
                if (isAnd && IsCategoryOnlyFilter(sub)) { foundUnverified = true; continue; }
                bool childUnverified;
                var child = SimplifyFilter(sub, out childUnverified);
                foundUnverified |= childUnverified;
                if (child != null) children.Add(child);
            }

            // Example: AND(Category, RuleA) keeps [RuleA] and returns RuleA itself, while
            // AND(CategoryX, CategoryY) keeps nothing and returns null. OR(RuleA, RuleB) is
            // rebuilt as a new OR with both children.
            if (children.Count == 0) return null;
            if (children.Count == 1) return children[0];

            return isAnd
                ? (ElementFilter)new LogicalAndFilter(children)
                : new LogicalOrFilter(children);
        }

        /// <summary>Append the filter to <paramref name="outList"/>, unpacking non-inverted logical filters of the same kind as the merge.</summary>
        private static void FlattenFilter(ElementFilter filter, bool useAnd, List<ElementFilter> outList)
        {
            // && binds tighter than ||, so there are two alternatives: a non-inverted AND during
            // an AND merge, or a non-inverted OR during an OR merge. Anything else, including
            // inverted groups and groups of the opposite kind, is appended as a single part.
            if (!filter.Inverted && useAnd && filter is LogicalAndFilter
                || !filter.Inverted && !useAnd && filter is LogicalOrFilter)
            {
                var children = ((ElementLogicalFilter)filter).GetFilters().ToList();
                foreach (var c in children) FlattenFilter(c, useAnd, outList);
                return;
            }
            outList.Add(filter);
        }

        // ========================================================================
        // VERIFICATION
        // ========================================================================

        /// <summary>
        /// True when both filters match the same elements within the given categories.
        /// </summary>
        private static bool AreFilterSetsEqual(
            Document doc,
            IList<ElementId> categories,
            ElementFilter merged,
            ElementFilter fallback)
        {
            try
            {
                // Each filter is run against every element in the given categories, and matches
                // are compared as long id values. The collector therefore runs twice, and the cost
                // grows with the element count of those categories.
                Func<ElementFilter, HashSet<long>> matched = f =>
                    new FilteredElementCollector(doc)
                        .WherePasses(new ElementMulticategoryFilter(categories))
                        .WherePasses(f)
                        .Select(e => ElementIdHelper.GetValue(e.Id))
                        .ToHashSet();

                var got = matched(merged);
                var union = matched(fallback);
                // Equal sets mean that dropping the category parts did not change which elements
                // match within these categories.
                return got.SetEquals(union);
            }
            catch
            {
                // WherePasses rejects some filter shapes; trust the structural extraction.
                return true;
            }
        }

        // ========================================================================
        // HELPERS
        // ========================================================================

        private void RegisterMergedFilter(Document doc, ElementId filterId)
        {
            // The cache is loaded first, so it already holds stored and marked ids before this id
            // is checked. Marking runs on every call, since MarkFilterAsMerged returns early when
            // a mark exists. The id list is saved only when the id is new.
            string docKey = GetDocumentKey(doc);
            LoadStoredIds(doc, docKey);
            MarkFilterAsMerged(doc, filterId);
            if (!documentFilterCache[docKey].Contains(filterId))
            {
                documentFilterCache[docKey].Add(filterId);
                SaveStoredIds(doc, docKey);
            }
        }

        /// <summary>
        /// Schema.Lookup returns a schema already registered in the session. Otherwise one is built
        /// with public read and write access and a single string field. Any failure returns null,
        /// and callers then skip marking.
        /// </summary>
        private static Schema GetMarkerSchema()
        {
            try
            {
                Schema schema = Schema.Lookup(markerSchemaGuid);
                if (schema != null) return schema;

                var builder = new SchemaBuilder(markerSchemaGuid);
                builder.SetSchemaName(Resources.Strings.Dt());
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(Resources.Strings.DU(), typeof(string));
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        private static void MarkFilterAsMerged(Document doc, ElementId filterId)
        {
            try
            {
                var filter = doc.GetElement(filterId) as ParameterFilterElement;
                Schema schema = GetMarkerSchema();
                if (filter == null || schema == null) return;

                try
                {
                    // A valid entity of the marker schema means the filter is already marked, so
                    // nothing is written. If the read throws, the empty catch falls through and a
                    // fresh entity is written.
                    if (filter.GetEntity(schema)?.IsValid() ?? false) return;
                }
                catch
                {
                }

                var entity = new Entity(schema);
                // LoadStoredIds checks only for the presence of a valid entity, not for this
                // stored value.
                entity.Set<string>(Resources.Strings.DU(), Resources.Strings.P());
                filter.SetEntity(entity);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saved documents are keyed by full path and unsaved ones by title, so a document's key
        /// changes once it is first saved to a path.
        /// </summary>
        private static string GetDocumentKey(Document doc)
        {
            if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName;
            return doc.Title;
        }

        /// <summary>
        /// This follows the same pattern as GetMarkerSchema, but the schema's single field is an
        /// array of strings.
        /// </summary>
        private static Schema GetIdListSchema()
        {
            try
            {
                Schema schema = Schema.Lookup(idListSchemaGuid);
                if (schema != null) return schema;

                var builder = new SchemaBuilder(idListSchemaGuid);
                builder.SetSchemaName(Resources.Strings.Du());
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddArrayField(Resources.Strings.DV(), typeof(string));
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        private static DataStorage FindOrCreateDataStorage(Document doc, bool create)
        {
            try
            {
                Schema schema = GetIdListSchema();
                if (schema == null) return null;

                // The first DataStorage holding a valid entity of the id-list schema is reused.
                // Storage elements whose read throws are skipped.
                foreach (DataStorage storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                {
                    try
                    {
                        if (storage.GetEntity(schema)?.IsValid() ?? false) return storage;
                    }
                    catch
                    {
                    }
                }

                // With create false, a missing storage returns null. With create true, a new
                // element is added, which requires an open transaction.
                if (!create) return null;

                DataStorage created = DataStorage.Create(doc);
                created.Name = Resources.Strings.Du();
                var entity = new Entity(schema);
                // The empty array makes the new storage pass the validity check above on later
                // lookups.
                entity.Set<IList<string>>(Resources.Strings.DV(), new List<string>());
                created.SetEntity(entity);
                return created;
            }
            catch
            {
                return null;
            }
        }

        private static void LoadStoredIds(Document doc, string docKey)
        {
            List<ElementId> ids;
            // Because the dictionary is static, the entry created here lives for the whole session
            // and is reused on later calls.
            if (!documentFilterCache.TryGetValue(docKey, out ids))
            {
                ids = new List<ElementId>();
                documentFilterCache[docKey] = ids;
            }
            processedKeys.Add(docKey);
            // Ids whose elements were deleted, or that now resolve to non-filter elements, are
            // pruned before anything is added.
            ids.RemoveAll(id => !(doc.GetElement(id) is ParameterFilterElement));

            // Ids stored as decimal text in every matching DataStorage are merged in. Unparsable
            // text, missing elements and duplicates are skipped; for example, stored ["1234", "x"]
            // adds 1234 only if element 1234 is a parameter filter.
            try
            {
                Schema schema = GetIdListSchema();
                if (schema != null)
                {
                    foreach (DataStorage storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                    {
                        IList<string> stored = null;
                        try
                        {
                            Entity entity = storage.GetEntity(schema);
                            if (entity == null || !entity.IsValid()) continue;
                            stored = entity.Get<IList<string>>(Resources.Strings.DV());
                        }
                        catch
                        {
                            continue;
                        }

                        if (stored == null) continue;
                        foreach (string text in stored)
                        {
                            long value;
                            if (!long.TryParse(text, out value)) continue;
                            ElementId id = ElementIdHelper.Create(value);
                            if (doc.GetElement(id) is ParameterFilterElement && !ids.Contains(id))
                                ids.Add(id);
                        }
                    }
                }
            }
            catch
            {
            }

            // Filters carrying a valid marker entity are added even when the stored list lacks
            // them, so the list can be rebuilt from markers alone. This block has its own try, so
            // a failure while reading storage does not stop this scan.
            try
            {
                Schema markerSchema = GetMarkerSchema();
                if (markerSchema != null)
                {
                    foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)))
                    {
                        try
                        {
                            if ((element.GetEntity(markerSchema)?.IsValid() ?? false) && !ids.Contains(element.Id))
                                ids.Add(element.Id);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The whole entity is overwritten with the cached list, so the stored list mirrors the
        /// pruned cache. Writing needs an open transaction, and any failure leaves the storage as
        /// it was.
        /// </summary>
        private static void SaveStoredIds(Document doc, string docKey)
        {
            try
            {
                List<ElementId> ids;
                if (!documentFilterCache.TryGetValue(docKey, out ids)) return;

                Schema schema = GetIdListSchema();
                if (schema == null) return;

                DataStorage storage = FindOrCreateDataStorage(doc, true);
                if (storage == null) return;

                var entity = new Entity(schema);
                // Each id is written as its numeric text, which LoadStoredIds reads back with
                // long.TryParse.
                entity.Set<IList<string>>(Resources.Strings.DV(), ids.Select(id => id.ToString()).ToList());
                storage.SetEntity(entity);
            }
            catch
            {
            }
        }

        // ========================================================================
        // PARAMETER VALUES
        // ========================================================================

        /// <summary>Distinct non-empty values of the named parameter on the elements and their types.</summary>
        private static List<FilterValue> CollectParameterValues(Document doc, IList<Element> elements, string parameterName)
        {
            // Keys are display strings compared case-insensitively, so "Wall" and "WALL" collapse
            // into one entry, and the first one seen is kept.
            var values = new Dictionary<string, FilterValue>(StringComparer.OrdinalIgnoreCase);
            var seenTypeIds = new HashSet<ElementId>();
            foreach (Element element in elements)
            {
                AddParameterValue(element.LookupParameter(parameterName), values);
                ElementId typeId = element.GetTypeId();
                // Each type is read once, however many instances share it. Because an instance is
                // read before its type, the instance's raw value wins when both give the same
                // display text.
                if (typeId != null && typeId != ElementId.InvalidElementId && seenTypeIds.Add(typeId))
                {
                    Element type = doc.GetElement(typeId);
                    if (type != null)
                        AddParameterValue(type.LookupParameter(parameterName), values);
                }
            }
            // The returned list is not sorted here.
            return values.Values.ToList();
        }

        private static void AddParameterValue(Parameter parameter, Dictionary<string, FilterValue> values)
        {
            if (parameter == null) return;

            string display;
            object raw;
            // Only the String, Integer and Double storage types produce values; ElementId and the
            // rest are skipped. Numbers prefer AsValueString for display, while raw keeps the
            // unformatted number.
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    string text = parameter.AsString();
                    // Whitespace-only text is treated as empty and produces no entry.
                    if (string.IsNullOrWhiteSpace(text)) return;
                    display = text;
                    raw = text;
                    break;
                case StorageType.Integer:
                    if (!parameter.HasValue) return;
                    display = parameter.AsValueString();
                    if (string.IsNullOrWhiteSpace(display))
                        display = parameter.AsInteger().ToString();
                    raw = parameter.AsInteger();
                    break;
                case StorageType.Double:
                    if (!parameter.HasValue) return;
                    display = parameter.AsValueString();
                    if (string.IsNullOrWhiteSpace(display))
                        display = parameter.AsDouble().ToString(Resources.Strings.Dv());
                    raw = parameter.AsDouble();
                    break;
                default:
                    return;
            }

            // Only the first value with a given display text is kept. A later value with the same
            // text is ignored even if its raw value differs, such as two doubles that format
            // alike.
            if (!values.ContainsKey(display))
                values[display] = new FilterValue { DisplayValue = display, StorageType = parameter.StorageType, RawValue = raw };
        }

        // ========================================================================
        // STATE
        // ========================================================================

        /// <summary>Merged filter ids per document key.</summary>
        private static readonly Dictionary<string, List<ElementId>> documentFilterCache = new Dictionary<string, List<ElementId>>();
        private static readonly Regex SanitizeRegex = new Regex(Resources.Strings.DW());
        private static readonly Regex ValidNameRegex = new Regex(Resources.Strings.Dw());
        /// <summary>
        /// These fixed GUIDs are what Schema.Lookup uses to find the schemas again in later
        /// sessions and documents.
        /// </summary>
        private static readonly Guid markerSchemaGuid = new Guid(Resources.Strings.DX());
        private static readonly Guid idListSchemaGuid = new Guid(Resources.Strings.Dx());
        private static readonly HashSet<string> processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);    // docs hydrated this session

        /// <summary>
        /// RawValue is a string, an int or a double, matching StorageType as set by
        /// AddParameterValue.
        /// </summary>
        private class FilterValue
        {
            public string DisplayValue { get; set; }
            public StorageType StorageType { get; set; }
            public object RawValue { get; set; }
        }

        private class PendingFilter
        {
            public string name;
            public List<ElementId> elementIds;
            public ElementFilter filter;
        }

        /// <summary>One row in the pick dialog.</summary>
        public class PickRow : System.ComponentModel.INotifyPropertyChanged
        {
            private string _name;

            /// <summary>Display text in the second column.</summary>
            public string Name { get => _name; set => _name = value; }

            private object _tag;

            /// <summary>The element being offered (filter or parameter). Opaque to the dialog.</summary>
            public object Tag { get => _tag; set => _tag = value; }

            private bool _isChecked;

            /// <summary>Binds to the leading checkbox.</summary>
            public bool IsChecked
            {
                get => _isChecked;
                // Only IsChecked raises PropertyChanged, and only on a real change; Name and Tag
                // notify no bindings when they change.
                set { if (_isChecked == value) return; _isChecked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsChecked")); }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        private sealed class ViewContext
        {
            public View view;
            public ViewVisibilityFilter options;
        }

        private sealed class DocumentContext
        {
            public Document document;
            public Guid schemaId;
            /// <summary>
            /// A new context starts enabled with an empty id list, so it needs no further setup
            /// before use.
            /// </summary>
            public bool enabled = true;
            public List<ElementId> elementIds = new List<ElementId>();
        }

        private sealed class ElementBindingInfo
        {
            public StorageType storageType;
            public string stringValue;
            public int intValue;
            public double doubleValue;
            public ElementId elementId;
        }

        private class DuplicatePair
        {
            public ParameterFilterElement sourceFilter;
            public ParameterFilterElement targetFilter;
            public int sortIndex;
            public string sourceName;
            public string targetName;
        }

        private class FilterEntry
        {
            public ParameterFilterElement filterElement;
            public HashSet<long> sourceIds;
            public string sourceLabel;
            public string targetLabel;
            public HashSet<long> targetIds;
        }
    }
}
