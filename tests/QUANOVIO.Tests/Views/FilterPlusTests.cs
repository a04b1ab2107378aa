/*
 * Builds a small model of three walls and checks ElementDataService.Collect, which turns elements
 * into a tree of category, family and type nodes with counts and element ids. Collect can split
 * type nodes by level and can limit itself to given ids. The view model built from that tree is
 * then joined to FilterPlusApplyHandler through its ApplyRequested event. This lets each Apply
 * change the Revit selection and write a status message back through SetStatus.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterPlus.Events;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class FilterPlusTests
{
    // Three walls of one type, two on L1 and one on L2, seen from an active plan.
    private static (Document doc, Wall a, Wall b, Wall c) Model()
    {
        var doc = new Document(new Application());
        var type = doc.AddElement(new WallType { Name = "Generic 200" });
        var l1 = Level.Create(doc, 0); l1.Name = "L1";
        var l2 = Level.Create(doc, 10); l2.Name = "L2";
        doc.ActiveView = doc.AddElement(new ViewPlan { Name = "Plan" });
        // All three walls share one type and one line and differ only by level, so any split in
        // the tree comes from the level.
        Wall Wall(Level level) => Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, level.Id, 10, 0, false, false);
        return (doc, Wall(l1), Wall(l1), Wall(l2));
    }

    [Fact]
    public void The_model_is_grouped_by_category_family_and_type_and_split_by_level()
    {
        var (doc, a, b, c) = Model();

        // Without splitting by level, the three walls collapse into a single type node with a
        // count of 3.
        var whole = ElementDataService.Collect(doc, CollectScope.WholeModel);
        var walls = Assert.Single(whole, n => n.CategoryName == "Walls");
        var typeNode = walls.Families.Single().Types.Single();
        Assert.Equal("Generic 200", typeNode.TypeName);
        Assert.Equal(3, typeNode.Count);

        // The fourth argument splits type nodes per level: L1 holds a and b, and L2 holds c.
        var byLevel = ElementDataService.Collect(doc, CollectScope.WholeModel, null, true)
            .Single(n => n.CategoryName == "Walls").Families.Single().Types;
        Assert.Equal(new[] { ("L1", 2), ("L2", 1) }, byLevel.Select(t => (t.LevelName, t.Count)));

        // Selection scope with no ids gives an empty tree; given c's id, the tree holds only c.
        Assert.Empty(ElementDataService.Collect(doc, CollectScope.Selection));
        var picked = ElementDataService.Collect(doc, CollectScope.Selection, new List<ElementId> { c.Id });
        Assert.Equal(new[] { c.Id }, picked.Single().Families.Single().Types.Single().ElementIds);
    }

    // The window's Apply button runs ApplyCommand; the command raises the apply handler, as FilterPlusCommand joins them.
    [Fact]
    public void Apply_selects_the_ticked_instances_in_Revit_on_the_chosen_level_and_refuses_an_empty_tick()
    {
        var (doc, a, b, c) = Model();
        var selection = new UIApplication(doc).ActiveUIDocument.Selection;
        var vm = new FilterPlusViewModel(ElementDataService.Collect(doc, CollectScope.CurrentView), CollectScope.CurrentView, 3,
            LevelLookup.NamesFor(doc, false));
        var applyEvent = ExternalEvent.Create(new FilterPlusApplyHandler { ViewModel = vm, OnResult = vm.SetStatus });
        vm.ApplyRequested += () => applyEvent.Raise();

        // With nothing ticked, Apply does not confirm and the selection stays empty.
        vm.ApplyCommand.Execute(null);
        Assert.False(vm.Confirmed);
        Assert.Empty(selection.GetElementIds());

        vm.Categories.Single(n => n.CategoryName == "Walls").IsChecked = true;
        // After Walls is ticked, UpdateCount refreshes the view model, and Apply then selects all
        // three walls.
        vm.UpdateCount();
        vm.ApplyCommand.Execute(null);
        Assert.Equal(new[] { a.Id, b.Id, c.Id }, selection.GetElementIds());

        // Choosing L2 narrows the next Apply to c, and the status message names the level.
        vm.SelectedLevel = "L2";
        vm.ApplyCommand.Execute(null);
        Assert.Equal(new[] { c.Id }, selection.GetElementIds());
        Assert.Contains("L2", vm.StatusMessage);
    }
}
