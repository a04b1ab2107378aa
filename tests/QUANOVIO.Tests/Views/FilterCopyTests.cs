/*
 * Tests the FilterCopy feature end to end and in parts. One handler and one SafeEvent serve every
 * step, and each step's results are handed to the next through handler properties.
 * FilterLibraryManager must refuse to save over a library file it cannot parse.
 * FilterRuleSerializer must keep OR groups, integer rules and inverse rules through a round trip.
 * A rule naming a parameter the model lacks must be reported by that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterCopy.Handlers;
using QUANOVIO.FilterCopy.Helpers;
using QUANOVIO.FilterCopy.Models;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class FilterCopyTests
{
    /// <summary>
    /// Every rule in these tests is keyed on the instance comments parameter, for both string and
    /// integer values.
    /// </summary>
    private static readonly ElementId Mark = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

    /// <summary>
    /// Category ids are looked up per document, so the copied filter's category can be compared
    /// with the target's own Walls id.
    /// </summary>
    private static ElementId Walls(Document doc) => Category.GetCategory(doc, BuiltInCategory.OST_Walls).Id;

    // The window's three requests in turn, through the handler's event: read the active view's
    // filters and the open documents, list the views of the chosen one, apply the filters there
    // with their rules and overrides.
    [Fact]
    public void The_window_reads_the_active_view_lists_a_document_s_views_and_applies_the_filters_there()
    {
        var app = new Application();
        var source = new Document(app) { Title = "Site" };
        // The filter on the active view matches walls whose comments equal "A" and carries a
        // halftone override; this is what the read step must return.
        var filter = ParameterFilterElement.Create(source, "Marked A", new List<ElementId> { Walls(source) },
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(Mark, "A")));
        source.ActiveView = source.AddElement(new ViewPlan { Name = "L1" });
        source.ActiveView.AddFilter(filter.Id);
        source.ActiveView.SetFilterOverrides(filter.Id, new OverrideGraphicSettings().SetHalftone(true));
        var target = new Document(app) { Title = "Tower" };
        var targetView = target.AddElement(new ViewPlan { Name = "L2" });
        // A linked document is open as well; it must be left out of the document list and refused
        // as a target.
        new Document(app) { Title = "Link", IsLinked = true };
        new UIApplication(source);
        List<SavedFilter> read = null; string viewName = null; List<string> documents = null;
        List<(string, ElementId, ViewType)> views = null; int applied = -1; List<string> errors = null; string error = null;
        var handler = new FilterCopyHandler
        {
            OnFiltersRead = (f, n) => (read, viewName) = (f, n), OnDocumentsListed = d => documents = d,
            OnViewsLoaded = v => views = v, OnApplied = (n, e) => (applied, errors) = (n, e), OnError = m => error = m
        };
        // Each RaiseQueued runs whatever CurrentAction is set at that moment, so properties are
        // set before each raise and results are read from the callbacks after it.
        var ev = SafeEvent.Create(handler);

        handler.CurrentAction = FilterCopyHandler.ActionType.ReadCurrentView;
        ev.RaiseQueued();
        handler.TargetDocumentTitle = "Tower";
        handler.CurrentAction = FilterCopyHandler.ActionType.LoadViews;
        ev.RaiseQueued();
        // Apply takes the filters from the read step and the view ids from the load step, so the
        // three steps must run in this order.
        handler.Filters = read;
        handler.ViewIds = views.Select(v => v.Item2).ToList();
        handler.CurrentAction = FilterCopyHandler.ActionType.Apply;
        ev.RaiseQueued();

        Assert.Null(error);
        Assert.Equal("L1", viewName);
        Assert.Equal(new[] { "Marked A" }, read.Select(f => f.FilterName));
        // The linked document is absent from the list, leaving Site and Tower.
        Assert.Equal(new[] { "Site", "Tower" }, documents);
        Assert.Equal(new[] { targetView.Id }, views.Select(v => v.Item2));
        Assert.Equal(1, applied);
        Assert.Empty(errors);
        // Single proves the apply created exactly one filter element in the target; the checks
        // below confirm its category, rule value, placement on the view and halftone override.
        var copy = new FilteredElementCollector(target).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().Single();
        Assert.Equal(new[] { Walls(target) }, copy.GetCategories());
        var copiedRule = Assert.IsType<FilterStringRule>(((ElementParameterFilter)copy.GetElementFilter()).GetRules().Single());
        Assert.Equal("A", copiedRule.RuleString);
        Assert.Contains(copy.Id, targetView.GetFilters());
        Assert.True(targetView.GetFilterOverrides(copy.Id).Halftone);

        // CurrentAction is still Apply, so pointing it at the linked document ends with an error
        // message that names it.
        handler.TargetDocumentTitle = "Link";
        ev.RaiseQueued();
        Assert.Contains("Link", error);
    }

    [Fact]
    public void A_library_file_that_cannot_be_read_is_not_overwritten_by_the_next_save()
    {
        // The user's own library content is kept here and written back in finally.
        string path = new FilterLibraryManager().LibraryFilePath_;
        string before = File.Exists(path) ? File.ReadAllText(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{ broken");
        try
        {
            var manager = new FilterLibraryManager();
            // The unparsable content makes adding a set throw rather than replacing the file with
            // a fresh library.
            Assert.Throws<InvalidOperationException>(() => manager.AddFilterSet("Set", new List<SavedFilter>(), "doc"));
            Assert.Equal("{ broken", File.ReadAllText(path));
        }
        finally { if (before == null) File.Delete(path); else File.WriteAllText(path, before); }
    }

    [Fact]
    public void Or_groups_integer_and_inverse_rules_survive_a_round_trip()
    {
        var doc = new Document(new Application());
        // After the round trip, the not-equals rule comes back as a FilterInverseRule wrapping a
        // string rule with the value "X".
        var or = new LogicalOrFilter(new List<ElementFilter>
        {
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(Mark, 3)),
            new ElementParameterFilter(ParameterFilterRuleFactory.CreateNotEqualsRule(Mark, "X"))
        });

        // Serialize turns the filter tree into data, and Deserialize rebuilds it in the same
        // document.
        var data = FilterRuleSerializer.Serialize(or, doc);
        var back = Assert.IsType<LogicalOrFilter>(FilterRuleSerializer.Deserialize(data, doc));

        var filters = back.GetFilters().Cast<ElementParameterFilter>().ToList();
        var intRule = Assert.IsType<FilterIntegerRule>(filters[0].GetRules().Single());
        Assert.Equal(3, intRule.RuleValue);
        Assert.Equal(Mark, intRule.GetRuleParameter());
        var inverse = Assert.IsType<FilterInverseRule>(filters[1].GetRules().Single());
        Assert.Equal("X", Assert.IsType<FilterStringRule>(inverse.GetInnerRule()).RuleString);
    }

    [Fact]
    public void A_rule_whose_parameter_is_not_in_the_model_is_dropped_and_reported_by_name()
    {
        var doc = new Document(new Application());
        // The rule data is written by hand with a parameter name that the empty document does not
        // contain.
        var data = new FilterElementData
        {
            LogicType = Labels.Const.FilterParameter,
            Rules = new List<FilterRuleData>
            {
                new FilterRuleData { RuleType = Labels.Const.RuleType_String, ParameterName = "Fire Rating", Value = "60" }
            }
        };
        var missing = new List<string>();

        // Deserialize adds the name of each rule it cannot resolve to the list it is given, and
        // drops that rule.
        FilterRuleSerializer.Deserialize(data, doc, missing);

        Assert.Equal(new[] { "Fire Rating" }, missing);
    }
}
