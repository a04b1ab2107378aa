using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using Xunit;

namespace QUANOVIO.Tests.Views;

public class FilterPlusTests
{
    [Fact]
    public void The_model_is_grouped_by_category_family_and_type_and_split_by_level()
    {
        var doc = new Document(new Application());
        var type = doc.AddElement(new WallType { Name = "Generic 200" });
        var l1 = Level.Create(doc, 0); l1.Name = "L1";
        var l2 = Level.Create(doc, 10); l2.Name = "L2";
        Wall Wall(Level level) => Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, level.Id, 10, 0, false, false);
        var a = Wall(l1); var b = Wall(l1); var c = Wall(l2);

        var whole = ElementDataService.Collect(doc, CollectScope.WholeModel);
        var walls = Assert.Single(whole, n => n.CategoryName == "Walls");
        var typeNode = walls.Families.Single().Types.Single();
        Assert.Equal("Generic 200", typeNode.TypeName);
        Assert.Equal(3, typeNode.Count);

        var byLevel = ElementDataService.Collect(doc, CollectScope.WholeModel, null, true)
            .Single(n => n.CategoryName == "Walls").Families.Single().Types;
        Assert.Equal(new[] { ("L1", 2), ("L2", 1) }, byLevel.Select(t => (t.LevelName, t.Count)));

        Assert.Empty(ElementDataService.Collect(doc, CollectScope.Selection));
        var picked = ElementDataService.Collect(doc, CollectScope.Selection, new List<ElementId> { c.Id });
        Assert.Equal(new[] { c.Id }, picked.Single().Families.Single().Types.Single().ElementIds);
    }
}
