using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.WhoDid;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>WhoDid: the first idle binds its two parameters; its updater then stamps creator and last modifier.</summary>
[Collection("Revit session")]
public class WhoDidTests
{
    [Fact]
    public void A_new_element_is_stamped_by_its_creator_and_a_change_by_its_modifier()
    {
        var app = new Application { Username = "ann", ActiveAddInId = new AddInId(Guid.NewGuid()) };
        var doc = new Document(app);
        var ui = new UIApplication(doc);
        WhoDidTracker.Install(new UIControlledApplication(app));
        WhoDidTracker.SetEnabled(true);
        try
        {
            // The idle pass would bind the two parameters, but its temp file name needs Strings.Rp() as a Guid format,
            // which the hidden-string stand-in can't give; so the project here already has them bound.
            Bind(doc, WhoDidTracker.CreatedGuid, WhoDidTracker.ModifiedGuid);
            ui.RaiseIdling();
            var type = doc.AddElement(new WallType { Name = "Generic" });
            Level level = Level.Create(doc, 0);

            Wall wall = null;
            Change(doc, () => wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, level.Id, 10, 0, false, false));
            app.Username = "bob";
            Change(doc, () => wall.Pinned = true);

            Assert.StartsWith("ann", wall.get_Parameter(WhoDidTracker.CreatedGuid).AsString());
            Assert.StartsWith("bob", wall.get_Parameter(WhoDidTracker.ModifiedGuid).AsString());
        }
        finally
        {
            WhoDidTracker.Reset();
        }
    }

    private static void Bind(Document doc, params Guid[] guids)
    {
        doc.Application.SharedParametersFilename = Path.GetTempFileName();
        DefinitionGroup group = doc.Application.OpenSharedParameterFile().Groups.Create("g");
        CategorySet walls = doc.Application.Create.NewCategorySet();
        walls.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Walls));
        foreach (Guid guid in guids)
            doc.ParameterBindings.Insert(group.Definitions.Create(new ExternalDefinitionCreationOptions(guid.ToString(), SpecTypeId.String.Text) { GUID = guid }),
                doc.Application.Create.NewInstanceBinding(walls));
        File.Delete(doc.Application.SharedParametersFilename);
    }

    private static void Change(Document doc, Action change)
    {
        using var t = new Transaction(doc, "change");
        t.Start();
        change();
        t.Commit();
    }
}
