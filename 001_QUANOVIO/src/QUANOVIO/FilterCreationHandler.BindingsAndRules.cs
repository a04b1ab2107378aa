/*
 * Helpers for building Revit parameter filters. They check whether a named parameter holds a value
 * in the current document or in selected linked documents, and read the categories a project
 * parameter is bound to. They capture parameter values and write them back, and they widen a
 * parameter's binding. They resolve filterable parameter ids, turn GUI rows into filter rules, and
 * create or reuse ParameterFilterElements with colour overrides in views. CollectParameterValues
 * produces ElementBindingInfo snapshots keyed by element id value, which ApplyParameterValues
 * consumes. FilterNameExists and CreateOrUpdateFilter share the static FilterElementsByName index
 * that LoadFilterIndex builds, and FilterNameExists scans the document when that index is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    /// <summary>
    /// Creates Revit parameter filters from GUI-selected parameters, colours, categories and filter rules.
    /// </summary>
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Detects whether the parameter, or its type element, already contains a value in the current
        /// document or in any loaded document selected by the user.
        /// </summary>
        private static bool HasMatchingElement(Document doc, List<QUANOVIO.Shared.LinkedDocRef> scopeDocs,
                                               ElementId targetCategoryId, string parameterName)
        {
            // The current document comes first, so its category id is used unchanged. Linked
            // documents are added once each, leaving out null entries and any that wrap the
            // current document.
            var docs = new List<Document> { doc };
            if (scopeDocs != null)
                docs.AddRange(scopeDocs.Where(d => d != null && d.Document != doc && d.Document != null).Select(d => d.Document).Distinct());

            foreach (var sourceDoc in docs)
            {
                // An exception inside one document abandons only that document; the search goes on
                // with the next.
                try
                {
                    var sourceCategoryId = targetCategoryId;
                    // Category ids can differ between documents, so in a linked document the
                    // category is matched by its display name. Ids with a value of zero or below,
                    // which built-in categories use, are kept unchanged.
                    if (!ReferenceEquals(sourceDoc, doc) && IssueRecord.Utils.ElementIdHelper.GetValue(targetCategoryId) > 0)
                    {
                        var targetCategoryName = Category.GetCategory(doc, targetCategoryId)?.Name;
                        Category sourceCategory = null;
                        foreach (Category category in sourceDoc.Settings.Categories)
                        {
                            if (category.Name == targetCategoryName) { sourceCategory = category; break; }
                        }
                        // A linked document with no category of the same name cannot contain
                        // matching elements, so it is skipped.
                        if (sourceCategory == null) continue;
                        sourceCategoryId = sourceCategory.Id;
                    }

                    // Many instances share one type, so each type id is read at most once per
                    // document.
                    var checkedTypes = new HashSet<long>();
                    foreach (Element e in new FilteredElementCollector(sourceDoc)
                        .OfCategoryId(sourceCategoryId).WhereElementIsNotElementType())
                    {
                        // The first instance or type with a non-empty display value ends the whole
                        // search with true.
                        if (GetParameterDisplayValue(e, parameterName) != null) return true;
                        var typeId = e.GetTypeId();
                        if (typeId != null && typeId != ElementId.InvalidElementId)
                        {
                            if (!checkedTypes.Add(IssueRecord.Utils.ElementIdHelper.GetValue(typeId))) continue;
                            if (GetParameterDisplayValue(sourceDoc.GetElement(typeId), parameterName) != null) return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Walks the whole binding map and gathers the category ids of every element binding whose
        /// definition name matches exactly (ordinal, case-sensitive). Several matching bindings add
        /// their categories in turn, so duplicates are possible. If the map walk throws, the ids
        /// gathered so far are returned; an empty list means no match or an early failure.
        /// </summary>
        private static List<ElementId> GetBindingCategoryIds(Document doc, string parameterName)
        {
            var categoryIds = new List<ElementId>();
            try
            {
                var iterator = doc.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    if (iterator.Key == null || !string.Equals(iterator.Key.Name, parameterName, StringComparison.Ordinal))
                        continue;

                    if (iterator.Current is ElementBinding binding)
                    {
                        foreach (Category category in binding.Categories)
                            categoryIds.Add(category.Id);
                    }
                }
            }
            catch
            {
            }
            return categoryIds;
        }

        /// <summary>
        /// The definition is tried first; lookup by name is the fallback when there is no
        /// definition, the lookup returns nothing or it throws. Null is returned for a null element
        /// or when both attempts fail.
        /// </summary>
        private static Parameter FindParameter(Element element, string parameterName, Definition definition)
        {
            if (element == null) return null;

            Parameter parameter = null;
            try
            {
                if (definition != null)
                    parameter = element.get_Parameter(definition);
            }
            catch
            {
            }

            if (parameter == null)
            {
                try { parameter = element.LookupParameter(parameterName); } catch { }
            }

            return parameter;
        }

        /// <summary>
        /// Reads only a usable parameter value. Empty string and invalid element values are
        /// treated as absent.
        /// </summary>
        private static ElementBindingInfo ReadParameterValue(Parameter parameter)
        {
            try
            {
                // A null parameter or one with no value yields null, so callers treat it the same
                // as an empty string or invalid id.
                if (parameter == null || !parameter.HasValue) return null;

                var snap = new ElementBindingInfo { storageType = parameter.StorageType };
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        snap.stringValue = parameter.AsString();
                        if (string.IsNullOrEmpty(snap.stringValue)) return null;
                        break;
                    // Integer and double values count as usable even when zero; only strings and
                    // element ids have an "empty" case.
                    case StorageType.Integer:
                        snap.intValue = parameter.AsInteger();
                        break;
                    case StorageType.Double:
                        snap.doubleValue = parameter.AsDouble();
                        break;
                    case StorageType.ElementId:
                        snap.elementId = parameter.AsElementId();
                        if (snap.elementId == null || snap.elementId == ElementId.InvalidElementId) return null;
                        break;
                    default:
                        return null;
                }
                return snap;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null on either side or differing storage types compare unequal. Doubles use an absolute
        /// tolerance of 1e-9; for example 1.0 and 1.0000000001 differ by 1e-10 and count as equal.
        /// </summary>
        private static bool ValuesEqual(ElementBindingInfo a, ElementBindingInfo b)
        {
            if (a == null || b == null || a.storageType != b.storageType) return false;
            switch (a.storageType)
            {
                case StorageType.String: return string.Equals(a.stringValue, b.stringValue, StringComparison.Ordinal);
                case StorageType.Integer: return a.intValue == b.intValue;
                case StorageType.Double: return Math.Abs(a.doubleValue - b.doubleValue) < 1e-9;
                case StorageType.ElementId: return a.elementId == b.elementId;
                default: return false;
            }
        }

        /// <summary>
        /// Collects the parameter values of the elements of the given categories and of their types.
        /// </summary>
        private static Dictionary<long, ElementBindingInfo> CollectParameterValues(
            Document doc, List<ElementId> categoryIds, string parameterName, Definition definition)
        {
            // Instance and type values share one dictionary, keyed by the numeric element id
            // value, which is unique within a document.
            var snapshots = new Dictionary<long, ElementBindingInfo>();
            var checkedTypes = new HashSet<long>();

            // A category whose collector throws is skipped; the remaining categories are still
            // read.
            foreach (ElementId categoryId in categoryIds)
            {
                IEnumerable<Element> elements;
                try
                {
                    elements = new FilteredElementCollector(doc)
                        .OfCategoryId(categoryId).WhereElementIsNotElementType().ToElements();
                }
                catch { continue; }

                foreach (Element element in elements)
                {
                    var snap = ReadParameterValue(FindParameter(element, parameterName, definition));
                    // Elements without a usable value get no entry, so ApplyParameterValues only
                    // ever writes real values.
                    if (snap != null) snapshots[IssueRecord.Utils.ElementIdHelper.GetValue(element.Id)] = snap;

                    try
                    {
                        ElementId typeId = element.GetTypeId();
                        // The continue statements here move on to the next element once the
                        // instance value has been recorded.
                        if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                        // The type set spans all categories, so a type shared by elements of
                        // several categories is read once.
                        if (!checkedTypes.Add(IssueRecord.Utils.ElementIdHelper.GetValue(typeId))) continue;
                        snap = ReadParameterValue(FindParameter(doc.GetElement(typeId), parameterName, definition));
                        if (snap != null) snapshots[IssueRecord.Utils.ElementIdHelper.GetValue(typeId)] = snap;
                    }
                    catch { }
                }
            }
            return snapshots;
        }

        private static int ApplyParameterValues(Document doc, Dictionary<long, ElementBindingInfo> snapshots,
                                                string parameterName, Definition definition)
        {
            // Returns how many parameters were actually written; skipped and failed entries are
            // not counted.
            int restored = 0;
            foreach (var item in snapshots)
            {
                // Any exception for one entry skips only that entry, for example when the element
                // no longer exists.
                try
                {
                    Element target = doc.GetElement(IssueRecord.Utils.ElementIdHelper.Create(item.Key));
                    Parameter parameter = FindParameter(target, parameterName, definition);
                    // Missing parameters, for example on a category that was not bound, and
                    // read-only parameters are left alone.
                    if (parameter == null || parameter.IsReadOnly) continue;

                    // Never overwrite an existing value.
                    if (ReadParameterValue(parameter) != null) continue;

                    var value = item.Value;
                    bool changed = false;
                    // A value is written only when the target parameter has the same storage type
                    // as the snapshot. A mismatch, or Set returning false, leaves changed false.
                    switch (value.storageType)
                    {
                        case StorageType.String:
                            changed = parameter.StorageType == StorageType.String && parameter.Set(value.stringValue);
                            break;
                        case StorageType.Integer:
                            changed = parameter.StorageType == StorageType.Integer && parameter.Set(value.intValue);
                            break;
                        case StorageType.Double:
                            changed = parameter.StorageType == StorageType.Double && parameter.Set(value.doubleValue);
                            break;
                        case StorageType.ElementId:
                            changed = parameter.StorageType == StorageType.ElementId && parameter.Set(value.elementId);
                            break;
                    }
                    if (changed) restored++;
                }
                catch { }
            }
            return restored;
        }

        /// <summary>
        /// Obtains a human readable text view of either kind of parameter value.
        /// </summary>
        private static string GetParameterDisplayValue(Element element, string parameterName)
        {
            // Looks the parameter up by name only. Strings are read raw and other types through
            // their formatted value string. When formatting gives null, integers fall back to the
            // raw number and doubles to invariant-culture text; for example 2.5 becomes "2.5"
            // whatever the UI culture. Empty results and exceptions give null.
            try
            {
                Parameter p = element?.LookupParameter(parameterName);
                if (p == null || !p.HasValue) return null;
                string value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (p.StorageType == StorageType.Integer && value == null) value = p.AsInteger().ToString();
                if (p.StorageType == StorageType.Double && value == null)
                    value = p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Extends the existing binding of a project parameter to the given categories
        /// and calls ReInsert().
        /// </summary>
        private static void ReplaceParameterBinding(Document doc, string parameterName, List<ElementId> filterCategoryIds)
        {
            // Only the first binding-map entry whose definition name matches exactly is used.
            Definition definition = null;
            ElementBinding existingBinding = null;
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Key != null && string.Equals(iterator.Key.Name, parameterName, StringComparison.Ordinal))
                {
                    definition = iterator.Key;
                    existingBinding = iterator.Current as ElementBinding;
                    break;
                }
            }

            // A missing parameter or a binding that is not an element binding leaves the document
            // unchanged.
            if (definition == null || existingBinding == null) return;

            // The new set starts from the existing categories, so widening never drops a category
            // already bound.
            CategorySet categories = doc.Application.Create.NewCategorySet();
            foreach (Category c in existingBinding.Categories) categories.Insert(c);
            foreach (ElementId id in filterCategoryIds)
            {
                Category c = Category.GetCategory(doc, id);
                // Categories that are null or do not allow bound parameters are left out instead
                // of making the binding fail.
                if (c != null && c.AllowsBoundParameters) categories.Insert(c);
            }

            // The replacement keeps the type-or-instance kind of the existing binding.
            Binding replacementBinding = existingBinding is TypeBinding
                ? (Binding)doc.Application.Create.NewTypeBinding(categories)
                : (Binding)doc.Application.Create.NewInstanceBinding(categories);

            // For shared parameters, Revit expects the API definition from the currently open shared
            // parameter file rather than the definition read back from the binding map.
            Guid? sharedGuid = null;
            // Finds the shared parameter whose definition name matches and that is bound in this
            // document. Its GUID identifies the definition to look for in the shared parameter
            // file.
            try
            {
                foreach (SharedParameterElement shared in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                {
                    InternalDefinition candidateDefinition = shared.GetDefinition();
                    if (candidateDefinition != null
                        && string.Equals(candidateDefinition.Name, definition.Name, StringComparison.Ordinal)
                        && doc.ParameterBindings.Contains(candidateDefinition))
                    {
                        sharedGuid = shared.GuidValue;
                        break;
                    }
                }
            }
            catch { }

            if (sharedGuid != null)
            {
                var sharedPlan = new CopyParameter.Services.ParamPlan { Guid = sharedGuid.Value, Name = definition.Name };
                // The scope is given a plan holding the GUID and name, and it is disposed at the
                // end of this block, after ReInsert.
                using (var scope = new CopyParameter.Services.CopyParamService.SharedFileScope(doc.Application, doc, new[] { sharedPlan }))
                {
                    ExternalDefinition sharedDefinition = null;
                    if (scope.File != null)
                    {
                        // Every group is scanned; if several external definitions carry the GUID,
                        // the last one found is used.
                        foreach (DefinitionGroup group in scope.File.Groups)
                            foreach (Definition candidate in group.Definitions)
                                if (candidate is ExternalDefinition external && external.GUID == sharedGuid.Value)
                                    sharedDefinition = external;
                    }

                    if (sharedDefinition != null)
                    {
                        // The parameter group of the existing definition is carried over when it
                        // can be read; otherwise the overload without a group is used.
                        ForgeTypeId keepGroup = null;
                        try { keepGroup = definition.GetGroupTypeId(); } catch { }
                        if (keepGroup != null)
                            doc.ParameterBindings.ReInsert(sharedDefinition, replacementBinding, keepGroup);
                        else
                            doc.ParameterBindings.ReInsert(sharedDefinition, replacementBinding);
                        // Returning here skips the fallback below, so only one ReInsert runs.
                        return;
                    }
                }
            }

            // Fallback for non-shared parameters, and for shared ones whose definition was not
            // found in the file: the binding-map definition is reinserted with its group when
            // readable.
            ForgeTypeId groupType = null;
            try { groupType = definition.GetGroupTypeId(); } catch { }
            if (groupType != null) doc.ParameterBindings.ReInsert(definition, replacementBinding, groupType);
            else doc.ParameterBindings.ReInsert(definition, replacementBinding);
        }

        /// <summary>
        /// Returns the filterable parameter of the category whose name matches the given name.
        /// </summary>
        private static ElementId FindFilterableParameterId(Document doc, ElementId filterParameterId, string sharedGuidName)
        {
            // Asks for the filterable parameters common to a one-item list built from
            // filterParameterId. It returns the first whose resolved name equals sharedGuidName
            // exactly, and InvalidElementId on an exception, a null result or no match.
            ICollection<ElementId> commonParams;
            try { commonParams = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { filterParameterId }); }
            catch { return ElementId.InvalidElementId; }
            if (commonParams == null) return ElementId.InvalidElementId;

            foreach (ElementId pid in commonParams)
            {
                string name = GetParameterName(doc, pid);
                if (string.Equals(name, sharedGuidName, StringComparison.Ordinal))
                    return pid;
            }
            return ElementId.InvalidElementId;
        }

        private static string GetParameterName(Document doc, ElementId pid)
        {
            try
            {
                // Negative id values are built-in parameters; zero and positive values are looked
                // up as elements.
                long v = IssueRecord.Utils.ElementIdHelper.GetValue(pid);
                if (v < 0)
                {
                    // Built-in parameter: get its label (localized, culture-dependent)
                    try
                    {
                        return LabelUtils.GetLabelFor((BuiltInParameter)v);
                    }
                    catch { return null; }
                }
                else
                {
                    Element e = doc.GetElement(pid);
                    // Elements that are not ParameterElements give a null name, which matches no
                    // parameter name.
                    return (e as ParameterElement)?.Name;
                }
            }
            catch { return null; }
        }

        private List<ElementId> HasMatchingElement(Document doc, List<ElementId> cats, ElementId filterParameterId, string sharedGuidName)
        {
            // Categories that lack the parameter are dropped until the remaining set shares the
            // parameter. Example: with [A, B, C] where only C lacks it, [A, B] is returned and one
            // note names C.
            var list = new List<ElementId>(cats);
            // Every remaining category is checked, so the result is empty when none of them has
            // the parameter.
            while (list.Count > 0)
            {
                ICollection<ElementId> common;
                // A failed query is treated like "no parameters in common", so the loop goes on
                // removing categories.
                try { common = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, list); }
                catch { common = null; }

                if (common != null && common.Contains(filterParameterId))
                    return list;

                // Picks the first category that on its own lacks the parameter, or whose query
                // throws. When each category passes alone but the set still fails, the last
                // category is removed instead. Each pass removes exactly one category, so the loop
                // ends after at most cats.Count passes.
                int idx = list.FindIndex(c =>
                {
                    try { return !ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { c }).Contains(filterParameterId); }
                    catch { return true; }
                });
                if (idx < 0) idx = list.Count - 1;
                ElementId removed = list[idx];
                list.RemoveAt(idx);
                string catName = null;
                try { catName = Category.GetCategory(doc, removed)?.Name; } catch { }
                // One note per removed category; the id text stands in when the category name
                // cannot be read.
                AddNote(Lang.T((catName ?? removed.ToString()) + " is not activatable for parameter " + sharedGuidName + "已跳过", (catName ?? removed.ToString()) + " is not activatable for parameter " + sharedGuidName + ", skipped"));
            }
            return list;
        }

        /// <summary>
        /// Finds an existing bound project parameter and returns its project-parameter Id.
        /// </summary>
        private static ElementId FindParameterIdForElements(Document doc, string sharedGuidName, IList<Element> elements)
        {
            // First, inspect the parameters of the given elements.
            foreach (Element element in elements)
            {
                // The first element whose named parameter resolves to a valid id wins; instance
                // parameters are checked before type parameters.
                ElementId id = ResolveParameterId(doc, element.LookupParameter(sharedGuidName));
                if (id != null && id != ElementId.InvalidElementId) return id;
            }

            // Then inspect the element types so type parameters are found as well.
            var checkedTypes = new HashSet<ElementId>();
            foreach (Element element in elements)
            {
                ElementId typeId = element.GetTypeId();
                // Each type is looked up once even when many elements share it.
                if (typeId == null || typeId == ElementId.InvalidElementId || !checkedTypes.Add(typeId)) continue;
                Element type = doc.GetElement(typeId);
                if (type == null) continue;
                ElementId id = ResolveParameterId(doc, type.LookupParameter(sharedGuidName));
                if (id != null && id != ElementId.InvalidElementId) return id;
            }

            // Last resort: any project parameter with that name.
            ParameterElement existingParameter = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterElement)).Cast<ParameterElement>()
                .FirstOrDefault(p => p.Name == sharedGuidName);
            return existingParameter?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Built-in parameters map straight to an id from their enum value. Any other parameter
        /// resolves to the first ParameterElement whose definition has the same name, or to
        /// InvalidElementId.
        /// </summary>
        private static ElementId ResolveParameterId(Document doc, Parameter sampleParameter)
        {
            if (sampleParameter?.Definition == null) return ElementId.InvalidElementId;

            if (sampleParameter.Definition is InternalDefinition internalDefinition)
            {
                BuiltInParameter builtInParameter = internalDefinition.BuiltInParameter;
                if (builtInParameter != BuiltInParameter.INVALID)
                    return new ElementId(builtInParameter);
            }

            // Shared/custom parameters should be represented by their project definition Id.
            ParameterElement projectParameter = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterElement))
                .Cast<ParameterElement>()
                .FirstOrDefault(p => p.GetDefinition()?.Name == sampleParameter.Definition.Name);
            return projectParameter?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Converts one GUI filter row to an ElementParameterFilter Revit rule.
        /// </summary>
        private static FilterRule CreateStringRule(ElementId parameterId, string value, bool negate, bool ignoreCase)
        {
            // The ignoreCase flag selects contains or not-contains rules, and otherwise equals or
            // not-equals rules. The value is passed on unchanged in both cases.
            if (ignoreCase)
                return negate
                    ? ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, value)
                    : ParameterFilterRuleFactory.CreateContainsRule(parameterId, value);

            return negate
                ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, value)
                : ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
        }

        /// <summary>
        /// The prefix depends on contains, and the value is wrapped in single quotes only when
        /// ignoreCase is set.
        /// </summary>
        private static string BuildRuleLabel(string value, bool contains, bool ignoreCase)
            => (contains ? "包含" : "不包含") + (ignoreCase ? "'" + value + "'" : value);

        /// <summary>
        /// Converts one GUI filter row of the captured parameter value to an ElementParameterFilter Revit rule.
        /// </summary>
        private static FilterRule CreateValueRule(ElementId parameterId, FilterValue snapshot,
                                                  bool negate, bool ignoreCase)
        {
            // RawValue is cast according to the captured storage type, so it must hold a string,
            // int or double to match. ElementId and other storage types yield null, meaning no
            // rule is created.
            switch (snapshot.StorageType)
            {
                case StorageType.String:
                    return CreateStringRule(parameterId, (string)snapshot.RawValue, negate, ignoreCase);
                case StorageType.Integer:
                    return negate
                        ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, (int)snapshot.RawValue)
                        : ParameterFilterRuleFactory.CreateEqualsRule(parameterId, (int)snapshot.RawValue);
                // Doubles match within 1e-9; for example a captured 3.0 also matches 3.0000000005.
                case StorageType.Double:
                    return negate
                        ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, (double)snapshot.RawValue, 1e-9)
                        : ParameterFilterRuleFactory.CreateEqualsRule(parameterId, (double)snapshot.RawValue, 1e-9);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates a new filter and adds it to every selected view.
        /// Existing matching filters are scanned and reused instead.
        /// </summary>
        private void CreateOrUpdateFilter(Document doc, IList<View> views, string sharedGuidName,
                                          List<ElementId> cats, ElementFilter elementFilter, Random rnd)
        {
            // Reuse a matching existing filter before creating a new one.
            ParameterFilterElement existing = FindMatchingFilter(doc, sharedGuidName, cats, elementFilter);

            // An existing filter with the same name, categories and rules is reused instead of
            // creating a duplicate.
            if (existing != null)
            {
                // Overrides already used for that filter are copied to every view. Only when none
                // are found does a new random colour get applied.
                OverrideGraphicSettings usedSettings = FindFilterOverrides(doc, existing.Id);
                // Random.Next excludes its upper bound, so each channel falls between 50 and 255.
                Color usedColour = new Color((byte)rnd.Next(50, 256), (byte)rnd.Next(50, 256), (byte)rnd.Next(50, 256));

                foreach (View view in views)
                {
                    // Templates and null entries are skipped, and a failure in one view does not
                    // stop the others.
                    if (view == null || view.IsTemplate) continue;
                    try
                    {
                        if (usedSettings != null)
                        {
                            if (!view.GetFilters().Contains(existing.Id)) view.AddFilter(existing.Id);
                            view.SetFilterVisibility(existing.Id, true);
                            view.SetFilterOverrides(existing.Id, usedSettings);
                        }
                        else
                            ApplyFilterOverride(view, existing.Id, usedColour);
                    }
                    catch (Exception) { }
                }

                // The reused filter is recorded and the method returns, so no new filter is
                // created.
                ExistingFilterNames.Add(existing.Name);
                RecordIssue(doc, existing.Id);
                return;
            }

            // Prevent Autodesk duplicate-name validation for future Apply/Undo/Redo cycles.
            string name = sharedGuidName;
            bool renamed = false;
            // Appends a growing suffix to the base name until it is free; for example if "Walls"
            // and "Walls 2" exist, the filter is named "Walls 3".
            for (int suffix = 2; FilterNameExists(doc, name); suffix++)
            {
                name = $"{sharedGuidName} {suffix}";
                renamed = true;
            }

            ParameterFilterElement newFilter;
            // If creation fails or returns null, the method ends without touching views or
            // recording anything.
            try { newFilter = ParameterFilterElement.Create(doc, name, cats, elementFilter); }
            catch (Exception) { return; }

            if (newFilter == null) return;

            // One colour is drawn per new filter and shared by all views it is added to.
            Color colour = new Color((byte)rnd.Next(50, 256), (byte)rnd.Next(50, 256), (byte)rnd.Next(50, 256));

            foreach (View view in views)
            {
                if (view == null || view.IsTemplate) continue;
                try { ApplyFilterOverride(view, newFilter.Id, colour); }
                catch (Exception) { }
            }

            CreatedFilterNames.Add(newFilter.Name);
            // The new filter joins the name index, so later FilterNameExists calls in the same run
            // see its name.
            if (FilterElementsByName != null)
            {
                if (!FilterElementsByName.TryGetValue(newFilter.Name, out var list))
                    FilterElementsByName[newFilter.Name] = list = new List<ParameterFilterElement>();
                list.Add(newFilter);
            }
            if (OverridesByElementId != null)
            {
                try
                {
                    // Stores the overrides read from the first non-template view under the
                    // filter's id, or null when there is no such view.
                    OverridesByElementId[ToLongId(newFilter.Id)] = views
                        .FirstOrDefault(v => v != null && !v.IsTemplate)
                        ?.GetFilterOverrides(newFilter.Id);
                }
                catch { }
            }
            // Names that needed a suffix are also listed as renamed, alongside the created list.
            if (renamed) RenamedFilterNames.Add(newFilter.Name);
            RecordIssue(doc, newFilter.Id);
        }

        /// <summary>
        /// Replaces invalid characters in filter names.
        /// </summary>
        private static string SanitizeName(string name)
        {
            // Null or whitespace-only names become an empty string; other names have matches of
            // SanitizeRegex replaced with "_" and are then trimmed.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            return SanitizeRegex.Replace(name, "_").Trim();
        }

        private static bool IsValidName(string text)
            => !string.IsNullOrEmpty(text) && ValidNameRegex.IsMatch(text);

        private static void LoadFilterIndex(Document doc)
        {
            // Rebuilds the name index from all filters in the document, using ordinal
            // (case-sensitive) keys. A name may map to several filters.
            FilterElementsByName = new Dictionary<string, List<ParameterFilterElement>>(StringComparer.Ordinal);
            foreach (ParameterFilterElement filter in new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
            {
                if (!FilterElementsByName.TryGetValue(filter.Name, out var list))
                    FilterElementsByName[filter.Name] = list = new List<ParameterFilterElement>();
                list.Add(filter);
            }
            // Resetting OverridesByElementId to null means CreateOrUpdateFilter records no
            // overrides until the dictionary is assigned again.
            OverridesByElementId = null;
            LastElementId = null;
        }

        private static bool FilterNameExists(Document doc, string name)
        {
            // Without a loaded index, each call scans every filter in the document; with one, the
            // lookup is a dictionary check.
            if (FilterElementsByName == null)
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .Any(f => f.Name == name);
            return FilterElementsByName.ContainsKey(name);
        }
    }
}
