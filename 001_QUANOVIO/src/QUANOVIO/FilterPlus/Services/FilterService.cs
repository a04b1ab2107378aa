/*
 * Creates or replaces a named view filter built from the chosen categories and checked type nodes,
 * then applies it to a view as visible. All of this happens in one transaction, and the method
 * returns a success flag with a localized message instead of throwing. Any old filter with the
 * same name is deleted first. Categories come only from the selected category nodes, and checked
 * types become an OR of type-equals rules. RemoveFilter detaches a named filter from a view but
 * leaves the filter element in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Services;

public static class FilterService
{
    public static (bool Success, string Message) CreateAndApplyFilter(
        Document doc, View activeView, string filterName,
        IReadOnlyList<TypeNode> selectedTypes,
        IReadOnlyList<CategoryNode> selectedCategories)
    {
        // A call that passes this check with types only still fails further down, because
        // categories come only from selectedCategories.
        if (!selectedTypes.Any() && !selectedCategories.Any())
            return (false, LocalizationManager.GetString("filter_text_96"));

        using var transaction = new Transaction(doc, LocalizationManager.GetString("filter_text_48"));
        transaction.Start();
        try
        {
            // Deleting a filter with the same name first lets Create reuse that name, since filter
            // names must be unique.
            DeleteFilterIfExists(doc, filterName);
            var cats = AggregateCategories(selectedTypes, selectedCategories);
            if (!cats.Any()) { TxCheck.RollBackIfOpen(transaction); return (false, LocalizationManager.GetString("filter_text_97")); }
            var pfe = CreateParameterFilter(doc, filterName, cats, selectedTypes);
            if (!activeView.GetFilters().Contains(pfe.Id)) activeView.AddFilter(pfe.Id);
            activeView.SetFilterVisibility(pfe.Id, true);
            TxCheck.CommitOrThrow(transaction);
            // The count in the message covers all selected type nodes, not only the checked ones.
            return (true, LocalizationManager.GetFormattedString("filter_text_50", filterName, selectedTypes.Count));
        }
        catch (Exception ex) { TxCheck.RollBackIfOpen(transaction); return (false, LocalizationManager.GetFormattedString("filter_text_98", ex.Message)); }
    }

    public static void RemoveFilter(Document doc, View view, string filterName)
    {
        using var tx = new Transaction(doc, LocalizationManager.GetString("filter_text_49"));
        tx.Start();
        // Uses an exact, case-sensitive name match and takes only the first hit.
        var f = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(x => x.Name == filterName);
        if (f != null && view.GetFilters().Contains(f.Id)) view.RemoveFilter(f.Id);
        TxCheck.CommitOrThrow(tx);
    }

    private static void DeleteFilterIfExists(Document d, string n)
    {
        var f = new FilteredElementCollector(d).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(x => x.Name == n);
        if (f != null) d.Delete(f.Id);
    }

    private static IList<ElementId> AggregateCategories(
        IReadOnlyList<TypeNode> selectedTypes, IReadOnlyList<CategoryNode> selectedCategories)
    {
        var hs = new HashSet<int>();
        // Duplicate category ids collapse into one, and selectedTypes plays no part here.
        foreach (var c in selectedCategories) hs.Add(c.CategoryId);
        return hs.Select(x => ToElementId(x)).ToList();
    }

    private static ParameterFilterElement CreateParameterFilter(
        Document d, string n, IList<ElementId> cats, IReadOnlyList<TypeNode> allSelectedTypes)
    {
        // Only nodes with IsChecked exactly true count; null and false are left out.
        var checkedTypeNodes = allSelectedTypes.Where(t => t.IsChecked == true).ToList();
        ElementFilter filter = null;
        if (checkedTypeNodes.Count > 0)
        {
            var rules = new List<ElementFilter>();
            foreach (var tn in checkedTypeNodes)
            {
                // Each rule matches elements whose type parameter equals the node's TypeId, taken
                // as an element id.
                var rule = ParameterFilterRuleFactory.CreateEqualsRule(
                    new ElementId(BuiltInParameter.ELEM_TYPE_PARAM),
                    ToElementId(tn.TypeId));
                rules.Add(new ElementParameterFilter(rule));
            }
            // A single rule is used directly, while several are OR-ed so an element matching any
            // checked type passes. With no checked types, the filter has categories only.
            filter = rules.Count == 1
                ? rules[0]
                : new LogicalOrFilter(rules);
        }
        return filter == null
            ? ParameterFilterElement.Create(d, n, cats)
            : ParameterFilterElement.Create(d, n, cats, filter);
    }

    private static ElementId ToElementId(int v) => new ElementId((long)v);
}
