/*
 * Reads the filters on a Revit view, or on the view template that controls them, into SavedFilter
 * records, and writes those records back onto other views. Each record holds the filter's
 * visibility, graphic overrides, category ids and names, and serialized rules. GetViewFilters is
 * the read side. ApplyFiltersToViews opens one transaction per target view and hands off to
 * ApplyFiltersCore, which gets a ParameterFilterElement by name through GetOrCreateFilter and then
 * sets its overrides and visibility. OverrideToData and DataToOverride convert graphic overrides
 * to and from name-based data, so line and fill patterns are looked up again by name in the
 * receiving document. Problems are mostly collected as strings in a list that is passed along
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Failures;
using Autodesk.Revit.DB;
using QUANOVIO.FilterCopy.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterCopy.Helpers;

/// <summary>
/// Helper, mis kopeerib filtreid vaadete vahel.
/// </summary>
public static class RevitFilterHelper
{
    /// <summary>
    /// Leiab kõik vaate filtrid ja kogub nende parameetrid.
    /// </summary>
    public static List<SavedFilter> GetViewFilters(View view, Document doc,
        List<string> errors = null)
    {
        // The result starts empty and is returned as-is on each early exit, so callers get an
        // empty list rather than null.
        var result = new List<SavedFilter>();

        if (view == null || doc == null)
        {
            errors?.Add(Lang.T("Selection is empty.", "Valik on tühi."));
            return result;
        }

        // Diagnostika: vaate tehniline olek
        errors?.Add(Lang.T(
            $"Selected view: '{view.Name}' viewType={view.ViewType}, AreGraphicsOverridesAllowed={view.AreGraphicsOverridesAllowed()}",
            $"Valitud vaade: '{view.Name}' viewType={view.ViewType}, AreGraphicsOverridesAllowed={view.AreGraphicsOverridesAllowed()}"));

        // Kui vaate filtreid haldab view template, loeme filtrid template vaatest.
        var effectiveView = ResolveFilterSourceView(view, doc);
        // ReferenceEquals works here because ResolveFilterSourceView returns the same instance it
        // was given when no controlling template applies.
        if (!ReferenceEquals(effectiveView, view))
            errors?.Add(Lang.T($"View has template '{effectiveView.Name}', reading filters from template view.",
                $"Vaatel on templiit '{effectiveView.Name}', loen filtrid mall-vaatest."));

        ICollection<ElementId> filterIds;
        // GetFilters is called on the resolved view; if it throws, the failure becomes a message
        // and the caller gets an empty list.
        try
        {
            filterIds = effectiveView.GetFilters();
        }
        catch (Exception ex)
        {
            errors?.Add(Lang.T($"GetFilters() failed: {ex.Message}",
                $"GetFilters() viga: {ex.Message}"));
            return result;
        }

        // Diagnostika: leitud filtrite arv
        errors?.Add(Lang.T($"GetFilters() returned {filterIds?.Count ?? 0} filter(s)",
            $"GetFilters() tagastas {filterIds?.Count ?? 0} filtrit"));

        // A null collection is treated like an empty one, and the count message above prints 0 for
        // it.
        if (filterIds == null || filterIds.Count == 0)
            return result;

        // Each filter is read inside its own try, so one unreadable filter is reported and the
        // rest are still collected.
        foreach (var filterId in filterIds)
        {
            try
            {
                // The type pattern rejects both a null element and an element of any other class.
                if (doc.GetElement(filterId) is not ParameterFilterElement filter)
                {
                    errors?.Add(Lang.T($"Skipping id {filterId.Value}: not a ParameterFilterElement",
                        $"Vahelejätt id {filterId.Value}: ei ole ParameterFilterElement"));
                    continue;
                }

                // Visibility and overrides come from effectiveView, because the template holds
                // them when it controls filters.
                var savedFilter = new SavedFilter
                {
                    FilterName = filter.Name,
                    IsVisible = effectiveView.GetFilterVisibility(filterId),
                    GraphicOverrides = OverrideToData(effectiveView.GetFilterOverrides(filterId), doc)
                };

                foreach (var catId in filter.GetCategories())
                {
                    // The long id value is cast to int for storage. A name is stored alongside
                    // each id so that ConvertCategoryIds can fall back to a name lookup in another
                    // document.
                    savedFilter.CategoryIds.Add((int)catId.Value);
                    try
                    {
                        var cat = Category.GetCategory(doc, catId);
                        // When the category cannot be resolved, the id text is stored as the name,
                        // so CategoryNames keeps one entry per id.
                        savedFilter.CategoryNames.Add(cat?.Name ?? catId.Value.ToString());
                    }
                    catch
                    {
                        savedFilter.CategoryNames.Add(catId.Value.ToString());
                    }
                }

                // Rules are serialized in a separate try. If this fails, only the rules are lost,
                // and the filter is still added with its categories and overrides.
                try
                {
                    var elemFilter = filter.GetElementFilter();
                    if (elemFilter != null)
                        savedFilter.FilterRules = FilterRuleSerializer.Serialize(elemFilter, doc);
                }
                catch (Exception ex)
                {
                    errors?.Add(Lang.T($"'{filter.Name}': filter rules not saved ({ex.Message})",
                        $"'{filter.Name}': filtri reegleid ei salvestatud ({ex.Message})"));
                }

                result.Add(savedFilter);
            }
            catch (Exception ex)
            {
                errors?.Add(Lang.T($"Failed to read filter id {filterId.Value}: {ex.Message}",
                    $"Filtri id {filterId.Value} lugemine ebaõnnestus: {ex.Message}"));
            }
        }

        return result;
    }

    /// <summary>
    /// Paneb salvestatud filtrid teistesse vaadetesse.
    /// </summary>
    /// <param name="overwriteExisting">
    /// True: olemasoleva samanimelise filtri kategooriad ja reeglid kirjutatakse üle.
    /// False: olemasolevat filtrit ei puudutata.
    /// Uued filtrid luuakse alati.
    /// </param>
    public static (int successCount, List<string> errors) ApplyFiltersToViews(List<SavedFilter> filters,
        List<ElementId> viewIds, Document doc, bool overwriteExisting)
    {
        // successCount counts views whose transaction got through CommitOrThrow, not individual
        // filters.
        int successCount = 0;
        var errors = new List<string>();

        foreach (var viewId in viewIds)
        {
            try
            {
                // A view that does not allow graphic overrides is skipped with the same message as
                // a missing or non-View element.
                if (doc.GetElement(viewId) is not View view || !view.AreGraphicsOverridesAllowed())
                {
                    errors.Add(Lang.T($"View id {viewId.Value}: element not found or not a View",
                        $"Vaade id {viewId.Value}: element ei leitud või ei ole vaade"));
                    continue;
                }

                // One transaction per view means a failure undoes only that view's changes. The
                // using declaration disposes the transaction after either commit or rollback.
                using var txn = new Transaction(doc, "Copy filters - " + view.Name);
                txn.Start();

                try
                {
                    // ApplyFiltersCore catches per-filter exceptions itself, so a view can still
                    // commit and be counted while some of its filters appear in errors.
                    ApplyFiltersCore(filters, view, doc, overwriteExisting, errors);
                    TxCheck.CommitOrThrow(txn);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // CommitOrThrow is inside the try, so an exception from it also reaches this
                    // rollback.
                    TransactionExtensions.RollBackSafely(txn);
                    errors.Add(Lang.T($"'{view.Name}': {ex.Message}", $"'{view.Name}': {ex.Message}"));
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the inner try, such as element lookup or
                // the transaction start.
                errors.Add(Lang.T($"View id {viewId.Value}: {ex.Message}",
                    $"Vaade id {viewId.Value}: {ex.Message}"));
            }
        }

        return (successCount, errors);
    }

    /// <summary>
    /// Sihtvaates seatakse filtrid. overwriteExisting=false: olemasolev
    /// samanimeline filter üleskirjutamata jäetakse.
    /// </summary>
    private static void ApplyFiltersCore(List<SavedFilter> filters, View view, Document doc,
        bool overwriteExisting, List<string> errors)
    {
        // Kui sihtvaate filtreid haldab view template, rakendame filtrid template vaatele.
        var targetView = ResolveFilterSourceView(view, doc);

        // This snapshot of filter ids already on the target prevents AddFilter from being called
        // for a filter the view already has.
        var existingFilterIds = new HashSet<ElementId>(targetView.GetFilters());

        foreach (var filterData in filters)
        {
            try
            {
                // Recording the error count first lets the code tell whether GetOrCreateFilter
                // already explained a null result.
                int errCountBefore = errors?.Count ?? 0;
                var filterElement = GetOrCreateFilter(filterData, doc, overwriteExisting, errors);

                if (filterElement == null)
                {
                    // Spetsiaalsed sõnumid on juba errors listis — ära dubleeri generic sõnumit.
                    var newErrCount = errors?.Count ?? 0;
                    // When GetOrCreateFilter added its own message, the generic message below is
                    // skipped.
                    if (newErrCount > errCountBefore) continue;

                    errors?.Add(Lang.T($"'{filterData.FilterName}': failed to create/find filter",
                        $"'{filterData.FilterName}': ei suutnud luua/leida filtrit"));
                    continue;
                }

                // Lisa filter, kui seda vaates veel pole
                if (!existingFilterIds.Contains(filterElement.Id))
                    targetView.AddFilter(filterElement.Id);

                // Rakenda overrides
                var ogs = DataToOverride(filterData.GraphicOverrides, doc, projectionFromCut: IsTemplateView(view));
                // Overrides and visibility are set on both new and reused filters, so any
                // overrides the target view already had for that filter are replaced.
                targetView.SetFilterOverrides(filterElement.Id, ogs);

                // Rakenda visibility
                targetView.SetFilterVisibility(filterElement.Id, filterData.IsVisible);
            }
            catch (Exception ex)
            {
                // A failure on one filter is recorded and the loop continues with the next filter
                // in the same transaction.
                errors?.Add(Lang.T($"'{filterData.FilterName}': {ex.Message}",
                    $"'{filterData.FilterName}': {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Tagastab vaate, millelt filtrid loetakse ja kuhu need pannakse.
    /// Kui vaatel on template, mis haldab filtrite parameetrit, tagastab template vaate.
    /// Muidu tagastab algse vaate.
    /// </summary>
    private static View ResolveFilterSourceView(View view, Document doc)
    {
        try
        {
            var template = view.ViewTemplateId;
            // Both a null id and InvalidElementId count as no template, and the view itself is
            // returned.
            bool hasTemplate = template != null && template != ElementId.InvalidElementId;
            if (!hasTemplate) return view;

            // If the template id does not resolve to a View, the original view is used.
            var templateView = doc.GetElement(template) as View;
            if (templateView == null) return view;

            // Template haldab filtreid, kui filtrite parameeter on template parameetrite hulgas
            // ja ei ole mittehallatud parameetrite hulgas.
            var viewFiltersParamId = new ElementId((BuiltInParameter)(-1006964));
            // The parameter in viewFiltersParamId is looked up in two template lists: the
            // parameters the template includes and the ones it leaves non-controlled.
            var templateParams = templateView.GetTemplateParameterIds();
            var nonControlledParams = templateView.GetNonControlledTemplateParameterIds();
            // Example: if the parameter is in templateParams and absent from nonControlledParams,
            // the template view is returned; if it is in both, the original view is returned.
            bool templateAggregatesFilters = templateParams.Contains(viewFiltersParamId)
                                             && !nonControlledParams.Contains(viewFiltersParamId);
            return templateAggregatesFilters ? templateView : view;
        }
        catch
        {
            // Any exception while inspecting the template falls back to the original view.
            return view;
        }
    }

    /// <summary>
    /// Leiab sihtdokumendist samanimelise filtri või loob uue.
    /// </summary>
    private static ParameterFilterElement GetOrCreateFilter(SavedFilter filterData,
        Document doc, bool overwriteExisting, List<string> errors)
    {
        // Names are compared exactly with ==, and the first ParameterFilterElement whose name
        // matches is reused.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>()
            .FirstOrDefault(f => f.Name == filterData.FilterName);

        // Kategooriad + reeglid valideeritakse sihtdokumendi vastu
        var catIds = ConvertCategoryIds(filterData, doc);
        // With no categories that resolve in this document nothing can be created, so the existing
        // filter, or null, is returned. Because ConvertCategoryIds adds no message, a null result
        // then gets the generic message in ApplyFiltersCore.
        if (!catIds.Any()) return existing;

        ElementFilter rulesFilter = null;
        var droppedRuleParams = new List<string>();
        // Deserialize receives droppedRuleParams and may add to it the rule parameters it could
        // not map, which the check below reads.
        if (filterData.FilterRules != null)
        {
            try
            {
                // If deserializing throws, rulesFilter stays null and the filter can still be
                // created or updated with categories alone.
                rulesFilter = FilterRuleSerializer.Deserialize(filterData.FilterRules, doc, droppedRuleParams);
            }
            catch (Exception ex)
            {
                errors?.Add(Lang.T($"'{filterData.FilterName}': filter rules not restored ({ex.Message})",
                    $"'{filterData.FilterName}': filtri reegleid ei taastatud ({ex.Message})"));
            }
        }

        // Kui reegli parameetrid puuduvad — hoia olemasolev filter muutmata.
        // Kui pole olemasolevat filtrit — ära loo uut ilma reegliteta (tühi filter muidu).
        if (droppedRuleParams.Count > 0 && (existing == null || overwriteExisting))
        {
            // Distinct removes repeated parameter names from the message when several rules used
            // the same parameter.
            errors?.Add(Lang.T(
                $"Skipping '{filterData.FilterName}': rule parameter(s) not found in target project ({string.Join(", ", droppedRuleParams.Distinct())})",
                $"Vahelejätt '{filterData.FilterName}': reegli parameeter(id) ei leitud sihtprojektis ({string.Join(", ", droppedRuleParams.Distinct())})"));
            return existing;
        }

        // Each category is tested on its own against the rules, so one category that cannot accept
        // them does not block the rest.
        if (rulesFilter != null && (existing == null || overwriteExisting))
        {
            // Jäta alles ainult kategooriad, mis toetavad salvestatud reegleid
            var missing = new List<string>();
            var supported = new List<ElementId>();
            foreach (var id in catIds)
            {
                bool acceptable = false;
                try
                {
                    // If this check throws, the empty catch leaves acceptable false, and the
                    // category is treated as not supporting the rules.
                    acceptable = ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                        doc, new HashSet<ElementId> { id }, rulesFilter);
                }
                catch
                {
                }

                if (acceptable)
                {
                    supported.Add(id);
                    continue;
                }

                try
                {
                    var name = Category.GetCategory(doc, id)?.Name ?? id.ToString();
                    missing.Add(name);
                }
                catch { missing.Add(id.ToString()); }
            }

            // When no category accepts the rules, the existing filter (or null) is returned
            // untouched, with a message so the caller adds no generic one.
            if (supported.Count == 0)
            {
                if (errors != null)
                {
                    errors.Add(Lang.T(
                        $"'{filterData.FilterName}': categories [{string.Join(", ", missing)}] do not support the saved rules — saved rules skipped.",
                        $"'{filterData.FilterName}': kategooriad [{string.Join(", ", missing)}] ei toeta talletatud reegleid — salvestus reegliteta."));
                }
                return existing;
            }

            // Example: for saved categories [Walls, Doors] where only Walls accepts the rules,
            // catIds becomes [Walls] and Doors is listed in the message.
            if (missing.Count > 0)
            {
                errors?.Add(Lang.T(
                    $"'{filterData.FilterName}': categories removed that do not support the rules: {string.Join(", ", missing)}",
                    $"'{filterData.FilterName}': eemaldati kategooriad, mis reegleid ei toeta: {string.Join(", ", missing)}"));
                catIds = supported;
            }
        }

        if (existing != null)
        {
            // With overwriting off, a same-named filter is reused exactly as it is in the target
            // document.
            if (!overwriteExisting) return existing;

            try
            {
                // A failure in SetCategories is ignored, and the rules update below is still
                // attempted.
                existing.SetCategories(catIds);
            }
            catch
            {
            }

            try
            {
                // When rulesFilter is null, because no rules were saved or they could not be
                // restored, the existing filter keeps its current rules.
                if (rulesFilter != null) existing.SetElementFilter(rulesFilter);
            }
            catch (Exception ex)
            {
                errors?.Add(Lang.T($"'{filterData.FilterName}': rules update failed ({ex.Message})",
                    $"'{filterData.FilterName}': reegli seadistamine ei õnnestunud ({ex.Message})"));
            }
            return existing;
        }

        // Loo uus filter; ebaõnnestumisel proovi varunimega
        try
        {
            // The first attempt uses the saved name. The overload is chosen by whether rules were
            // restored.
            return rulesFilter != null
                ? ParameterFilterElement.Create(doc, filterData.FilterName, catIds, rulesFilter)
                : ParameterFilterElement.Create(doc, filterData.FilterName, catIds);
        }
        catch
        {
            try
            {
                // The second attempt adds a suffix to the name. It can itself throw, which ends in
                // a message and a null result.
                var fallback = Lang.T($"{filterData.FilterName}-Copy", $"{filterData.FilterName}-Koopia");
                return rulesFilter != null
                    ? ParameterFilterElement.Create(doc, fallback, catIds, rulesFilter)
                    : ParameterFilterElement.Create(doc, fallback, catIds);
            }
            catch (Exception ex)
            {
                errors?.Add(Lang.T($"Could not create filter '{filterData.FilterName}': {ex.Message}",
                    $"Ei saanud luua filtrit '{filterData.FilterName}': {ex.Message}"));
                // Null tells ApplyFiltersCore to skip this filter, and the message just added
                // stops its generic message.
                return null;
            }
        }
    }

    /// <summary>
    /// Konverteerib kategooria-id-nimi listi ElementId-listiks, korjates kätte
    /// sihtdokumendis olemasolevad kategooriad, hoides salvestatud järjekorda.
    /// </summary>
    private static List<ElementId> ConvertCategoryIds(SavedFilter filterData, Document doc)
    {
        var result = new List<ElementId>();
        // seenIds removes duplicates across both passes by the long id value, so a category found
        // by id is not added again by name.
        var seenIds = new HashSet<long>();

        // 1) ID põhine
        foreach (var catIdInt in filterData.CategoryIds)
        {
            try
            {
                var cid = new ElementId(catIdInt);
                // An id that is not a category in this document gives null from GetCategory and is
                // skipped. Ids that make the call throw are also skipped.
                if (Category.GetCategory(doc, cid) != null && !seenIds.Contains(cid.Value))
                {
                    result.Add(cid);
                    seenIds.Add(cid.Value);
                }
            }
            catch
            {
                // jätka, kui id on dokumendis vana/puudub
            }
        }

        // 2) Kui mõned ID-d ei olnud — otsime täiendavalt nimega
        if (result.Count < filterData.CategoryNames.Count)
        {
            foreach (var name in filterData.CategoryNames)
            {
                try
                {
                    // The first category in doc.Settings.Categories whose name matches exactly and
                    // has not been seen is taken.
                    foreach (Category cat in doc.Settings.Categories)
                    {
                        if (cat.Name == name && !seenIds.Contains(cat.Id.Value))
                        {
                            result.Add(cat.Id);
                            seenIds.Add(cat.Id.Value);
                            break;
                        }
                    }
                }
                catch
                {
                    // ignoreeri
                }
            }
        }

        // The order is the id matches in saved order, followed by the categories found by name.
        return result;
    }

    #region Overriden konverteerimine

    /// <summary>
    /// A null settings object gives a default OverrideGraphicData. Line patterns are stored by name
    /// and colors through ColorData.FromRevit.
    /// </summary>
    public static OverrideGraphicData OverrideToData(OverrideGraphicSettings ogs, Document doc)
    {
        if (ogs == null) return new OverrideGraphicData();

        var data = new OverrideGraphicData
        {
            ProjectionLineColor = ColorData.FromRevit(ogs.ProjectionLineColor),
            ProjectionLineWeight = ogs.ProjectionLineWeight,
            ProjectionLinePatternName = GetLinePatternName(ogs.ProjectionLinePatternId, doc),
            CutLineColor = ColorData.FromRevit(ogs.CutLineColor),
            CutLineWeight = ogs.CutLineWeight,
            CutLinePatternName = GetLinePatternName(ogs.CutLinePatternId, doc),
            ProjectionFillColor = ColorData.FromRevit(ogs.SurfaceForegroundPatternColor),
            CutFillColor = ColorData.FromRevit(ogs.CutForegroundPatternColor),
            Halftone = ogs.Halftone,
            Transparency = ogs.Transparency
        };

        // A fill pattern is stored as its name plus its target text. With no pattern id, or an id
        // that is not a FillPatternElement, the name stays unset.
        if (ogs.SurfaceForegroundPatternId != null && ogs.SurfaceForegroundPatternId != ElementId.InvalidElementId)
        {
            try
            {
                var pattern = doc.GetElement(ogs.SurfaceForegroundPatternId) as FillPatternElement;
                if (pattern != null)
                {
                    data.ProjectionFillPatternName = pattern.Name;
                    // Salvesta target ka — kasulik kui mitu patterni sama nimega olemas
                    data.ProjectionFillPatternTarget = pattern.GetFillPattern().Target.ToString();
                }
            }
            catch
            {
                // ignoreeri
            }
        }

        if (ogs.CutForegroundPatternId != null && ogs.CutForegroundPatternId != ElementId.InvalidElementId)
        {
            try
            {
                var pattern = doc.GetElement(ogs.CutForegroundPatternId) as FillPatternElement;
                if (pattern != null)
                {
                    data.CutFillPatternName = pattern.Name;
                    data.CutFillPatternTarget = pattern.GetFillPattern().Target.ToString();
                }
            }
            catch
            {
                // ignoreeri
            }
        }

        // The visibility flags are copied whether or not a pattern was resolved.
        data.ProjectionFillPatternVisible = ogs.IsSurfaceForegroundPatternVisible;
        data.CutFillPatternVisible = ogs.IsCutForegroundPatternVisible;

        return data;
    }

    /// <summary>
    /// 3D- ja fassaadivaadetes täidetakse tühjad projection-väärtused cut-väärtustest.
    /// </summary>
    private static bool IsTemplateView(View view)
    {
        // True is returned for 3D and elevation views; an exception while reading ViewType gives
        // false.
        try { return view.ViewType == ViewType.ThreeD || view.ViewType == ViewType.Elevation; }
        catch { return false; }
    }

    public static OverrideGraphicSettings DataToOverride(OverrideGraphicData data, Document doc,
        bool projectionFromCut = false)
    {
        var ogs = new OverrideGraphicSettings();
        // Null data yields a blank OverrideGraphicSettings. Otherwise each value is set only if it
        // passes its check, and the rest keep the defaults of a new object.
        if (data == null) return ogs;

        // Täida tühjad projection-väärtused cut-väärtustest
        if (projectionFromCut)
            data = BackfillProjectionFromCut(data);

        // ---- Projection lines ----
        if (data.ProjectionLineColor?.IsValid == true)
        {
            ogs.SetProjectionLineColor(data.ProjectionLineColor.ToRevit());
        }
        // A weight of 0 or less counts as unset and is not applied.
        if (data.ProjectionLineWeight > 0)
        {
            ogs.SetProjectionLineWeight(data.ProjectionLineWeight);
        }
        // FindLinePatternId returns InvalidElementId both for the solid-line names and for names
        // it cannot find, and that id is set as the pattern in either case.
        if (data.ProjectionLinePatternName != null)
        {
            var pid = FindLinePatternId(data.ProjectionLinePatternName, doc);
            ogs.SetProjectionLinePatternId(pid);
        }

        // ---- Cut lines ----
        if (data.CutLineColor?.IsValid == true)
        {
            ogs.SetCutLineColor(data.CutLineColor.ToRevit());
        }
        if (data.CutLineWeight > 0)
        {
            ogs.SetCutLineWeight(data.CutLineWeight);
        }
        if (data.CutLinePatternName != null)
        {
            var pid = FindLinePatternId(data.CutLinePatternName, doc);
            ogs.SetCutLinePatternId(pid);
        }

        // ---- Projection fill (surface foreground) — ID nime ja targeti järgi ----
        if (!string.IsNullOrEmpty(data.ProjectionFillPatternName))
        {
            // Unlike line patterns, an unresolved fill pattern leaves the pattern id unset instead
            // of setting InvalidElementId.
            var pid = FindFillPatternId(data.ProjectionFillPatternName, data.ProjectionFillPatternTarget, doc);
            if (pid != ElementId.InvalidElementId)
                ogs.SetSurfaceForegroundPatternId(pid);
        }
        if (data.ProjectionFillColor?.IsValid == true)
        {
            ogs.SetSurfaceForegroundPatternColor(data.ProjectionFillColor.ToRevit());
        }
        // The visibility flag is always set, even when no pattern name was stored.
        ogs.SetSurfaceForegroundPatternVisible(data.ProjectionFillPatternVisible);

        // ---- Cut fill (cut foreground) ----
        if (!string.IsNullOrEmpty(data.CutFillPatternName))
        {
            var pid = FindFillPatternId(data.CutFillPatternName, data.CutFillPatternTarget, doc);
            if (pid != ElementId.InvalidElementId)
                ogs.SetCutForegroundPatternId(pid);
        }
        if (data.CutFillColor?.IsValid == true)
        {
            ogs.SetCutForegroundPatternColor(data.CutFillColor.ToRevit());
        }
        ogs.SetCutForegroundPatternVisible(data.CutFillPatternVisible);

        // ---- Halftone + transparency ----
        ogs.SetHalftone(data.Halftone);
        // Example: a transparency of 50 is applied, while -1 or 120 is skipped.
        if (data.Transparency >= 0 && data.Transparency <= 100)
        {
            ogs.SetSurfaceTransparency(data.Transparency);
        }

        return ogs;
    }

    /// <summary>
    /// Täidab tühjad projection-väärtused cut-väärtustest:
    /// cut line weight/color/pattern + cut pattern → projection.
    /// </summary>
    private static OverrideGraphicData BackfillProjectionFromCut(OverrideGraphicData data)
    {
        // Every field is copied into a new object, so backfilling never changes the caller's
        // SavedFilter data.
        var d = new OverrideGraphicData
        {
            ProjectionLineColor = data.ProjectionLineColor,
            ProjectionLineWeight = data.ProjectionLineWeight,
            ProjectionLinePatternName = data.ProjectionLinePatternName,
            CutLineColor = data.CutLineColor,
            CutLineWeight = data.CutLineWeight,
            CutLinePatternName = data.CutLinePatternName,
            ProjectionFillPatternVisible = data.ProjectionFillPatternVisible,
            ProjectionFillPatternName = data.ProjectionFillPatternName,
            ProjectionFillPatternTarget = data.ProjectionFillPatternTarget,
            ProjectionFillColor = data.ProjectionFillColor,
            CutFillPatternVisible = data.CutFillPatternVisible,
            CutFillPatternName = data.CutFillPatternName,
            CutFillPatternTarget = data.CutFillPatternTarget,
            CutFillColor = data.CutFillColor,
            Halftone = data.Halftone,
            Transparency = data.Transparency
        };

        // A projection value is replaced only when it is unset and the matching cut value is set.
        // Example: projection weight 0 with cut weight 5 becomes 5, but a projection weight of 3
        // stays 3.
        if (d.ProjectionLineColor?.IsValid != true && d.CutLineColor?.IsValid == true)
            d.ProjectionLineColor = d.CutLineColor;
        if (d.ProjectionLineWeight <= 0 && d.CutLineWeight > 0)
            d.ProjectionLineWeight = d.CutLineWeight;
        if (d.ProjectionLinePatternName == null && d.CutLinePatternName != null)
            d.ProjectionLinePatternName = d.CutLinePatternName;
        // The fill pattern's name, target and visibility move together, so the target always
        // belongs to the copied name.
        if (string.IsNullOrEmpty(d.ProjectionFillPatternName) && !string.IsNullOrEmpty(d.CutFillPatternName))
        {
            d.ProjectionFillPatternName = d.CutFillPatternName;
            d.ProjectionFillPatternTarget = d.CutFillPatternTarget;
            d.ProjectionFillPatternVisible = d.CutFillPatternVisible;
        }
        if (d.ProjectionFillColor?.IsValid != true && d.CutFillColor?.IsValid == true)
            d.ProjectionFillColor = d.CutFillColor;
        return d;
    }

    private static string GetLinePatternName(ElementId id, Document doc)
    {
        // Null means no pattern. It is also returned when the element is not a LinePatternElement,
        // and DataToOverride treats a null name as nothing to set.
        if (id == null || id == ElementId.InvalidElementId) return null;
        try { return (doc.GetElement(id) as LinePatternElement)?.Name; }
        catch { return null; }
    }

    private static ElementId FindLinePatternId(string name, Document doc)
    {
        if (string.IsNullOrEmpty(name)) return ElementId.InvalidElementId;

        // Solid line (sisseehitatud Revit pattern) — kasuta InvalidElementId
        if (name == "<Solid line>" || name == "Tahke joon" || name == "Solid line")
            return ElementId.InvalidElementId;

        // The first exact name match wins; with no match the result is InvalidElementId.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(LinePatternElement))
            .Cast<LinePatternElement>()
            .FirstOrDefault(p => p.Name == name)?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>
    /// Otsib FillPatternElement ID nime ja (valikuliselt) Target'i järgi.
    /// Dokumendis võib olla mitu sama-nimega patterni erineva target'iga —
    /// siis target aitab valida õige.
    /// </summary>
    private static ElementId FindFillPatternId(string name, string expectedTarget, Document doc)
    {
        if (string.IsNullOrEmpty(name)) return ElementId.InvalidElementId;

        // Drafting is used as the starting value, but no target is compared when expectedTarget is
        // empty. Unparseable text leaves targetEnum at the enum's default value.
        FillPatternTarget targetEnum = FillPatternTarget.Drafting;
        if (!string.IsNullOrEmpty(expectedTarget))
            Enum.TryParse(expectedTarget, out targetEnum);

        // With a target given, both the name and the pattern's target must match; otherwise the
        // name alone decides.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(p => p.Name == name
                && (string.IsNullOrEmpty(expectedTarget) || p.GetFillPattern().Target == targetEnum))?.Id
            ?? ElementId.InvalidElementId;
    }
    #endregion

    #region Vaated

    /// <summary>
    /// Leiab kõik saadavad vaated kontekstiandmetega.
    /// Format: (displayName, viewId, viewType)
    /// </summary>
    public static List<(string displayName, ElementId viewId, ViewType viewType)> GetFilterableViews(Document doc)
    {
        // Templates and views that refuse graphic overrides are left out. Views are sorted by the
        // ViewType enum text, then by view name, and labelled like "[Plan] Level 1".
        return new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => !v.IsTemplate && v.AreGraphicsOverridesAllowed())
            .OrderBy(v => v.ViewType.ToString())
            .ThenBy(v => v.Name)
            .Select(v => (
                $"[{GetViewTypeName(v.ViewType)}] {v.Name}",
                v.Id,
                v.ViewType))
            .ToList();
    }

    /// <summary>
    /// Tagastab user-friendly nime vaate tüübile.
    /// </summary>
    private static string GetViewTypeName(ViewType viewType)
    {
        // The listed view types get a translated label, and any other type falls back to its enum
        // name.
        switch (viewType)
        {
            case ViewType.FloorPlan:
                return Lang.T("Plan", "Plaan");
            case ViewType.CeilingPlan:
                return Lang.T("Reflected ceiling plan", "Peegeldatud lae plaan");
            case ViewType.Elevation:
                return Lang.T("Elevation", "Vaated");
            case ViewType.Section:
                return Lang.T("Section", "Lõiked");
            case ViewType.ThreeD:
                return "3D";
            case ViewType.Detail:
                return Lang.T("Detail", "Detail");
            case ViewType.AreaPlan:
                return Lang.T("Area plan", "Pinnaplaan");
            case ViewType.DraftingView:
                return Lang.T("Drafting view", "Joonestusvaade");
            default:
                return viewType.ToString();
        }
    }
    #endregion
}
