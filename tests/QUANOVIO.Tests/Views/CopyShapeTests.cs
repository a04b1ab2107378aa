/*
 * Checks CopyShapeEventHandler.Paint directly on one document. The wall using type 300 is the
 * source, and its type is set on a wall of type 100. A level among the targets is not changed and
 * adds one entry to the failure list. ShapeHelper.IsSupported accepts the wall but not a wall
 * type.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using QUANOVIO.CopyShape;
using Xunit;

namespace QUANOVIO.Tests.Views;

public class CopyShapeTests
{
    [Fact]
    public void The_source_type_is_painted_on_targets_of_its_category_only()
    {
        var doc = new Document(new Application());
        var thin = doc.AddElement(new WallType { Name = "100", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        var thick = doc.AddElement(new WallType { Name = "300", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        var level = Level.Create(doc, 0);
        Wall Wall(WallType t) => Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(5, 0, 0)), t.Id, level.Id, 10, 0, false, false);
        var source = Wall(thick);
        var target = Wall(thin);
        var fails = new List<string>();

        var handler = new CopyShapeEventHandler { SourceId = source.Id, TargetIds = { target.Id, level.Id } };
        // Paint returns the number of targets changed: 1 here, while the level adds one failure.
        int ok = handler.Paint(doc, fails);

        Assert.Equal(1, ok);
        Assert.Equal(thick.Id, target.GetTypeId());
        Assert.Single(fails);
        Assert.True(ShapeHelper.IsSupported(target));
        Assert.False(ShapeHelper.IsSupported(thick));
    }
}
