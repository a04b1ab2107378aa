/*
 * Works against the issue record's persistence service, a shared Instance that writes issues.json
 * under the user's application data folder. Because of that, the tests give each document a GUID
 * in its title or path so that their records do not mix. Each test instance gets a fresh document
 * with one level, and Wall() builds walls on it. Entry records an element's id and category, and
 * optionally the file the element was recorded from. The deleted check, the key move from a local
 * copy to its central model, and the colour override are each exercised in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.IssueRecord.Services.Handlers;
using Xunit;

namespace QUANOVIO.Tests.Tables;

/// <summary>
/// Issue Record (A1): the issues file its handlers keep, the deleted-element check, and the colour override.
/// The pick, add, select, zoom, colour and 3D view handlers report through Msg (WPF message boxes), so their
/// Execute can't load here, and the Excel export opens a file dialog; they, and the window's buttons bound to the
/// view model's commands, are followed through the code.
/// </summary>
[Collection("Revit session")]
public class IssueRecordTests
{
    private readonly Document doc = new Document { Title = "Issues " + Guid.NewGuid().ToString("N") };
    private readonly Level level;

    public IssueRecordTests() => level = Level.Create(doc, 0);

    /// <summary>
    /// Builds a 10 ft wall on the test's level with no wall type given, using InvalidElementId.
    /// </summary>
    private Wall Wall() => Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, level.Id, 10, 0, false, false);

    private static IssueElement Entry(Element e, string file = "") =>
        new IssueElement { ElementId = e.Id.Value, Category = e.Category?.Name ?? "", RevitFileName = file, RevitFilePath = file };

    [Fact]
    public void A_saved_group_is_kept_in_the_issues_file_and_the_check_finds_what_was_deleted_since()
    {
        Wall kept = Wall(), gone = Wall(), elsewhere = Wall();
        var group = new IssueGroup { Name = "Cracks", ColorHex = "#1E90FF",
            Elements = new List<IssueElement> { Entry(kept), Entry(gone), Entry(elsewhere, @"C:\other\Annex.rvt") } };
        string key = DataPersistenceService.GetDocumentKey(doc);
        DataPersistenceService.Instance.SaveGroup(key, group);

        // The file is read back separately from the service, to check what was actually written to
        // disk.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleStudio_Tools", "IssueRecord", "issues.json");
        IssueGroup onDisk = JsonConvert.DeserializeObject<IssueDataStore>(File.ReadAllText(file)).DocumentGroups[key].Single();
        Assert.Equal((group.Id, "Cracks", "#1E90FF"), (onDisk.Id, onDisk.Name, onDisk.ColorHex));
        Assert.Equal(group.Elements.Select(e => e.ElementId), onDisk.Elements.Select(e => e.ElementId));

        // Both gone and elsewhere are deleted, but only gone was recorded from this document, so
        // only it should be reported.
        doc.Delete(new List<ElementId> { gone.Id, elsewhere.Id });
        new UIApplication(doc);
        HashSet<IssueElement> deleted = null;
        // Done receives the set of entries whose elements no longer exist.
        var check = new CheckDeletedHandler { Groups = DataPersistenceService.Instance.GetGroups(key), Done = d => deleted = d };
        ExternalEvent.Create(check).Raise();
        // An entry recorded from another file is not this model's to report.
        Assert.Equal(gone.Id.Value, deleted.Single().ElementId);

        // The first removal finds the group and returns true. The second finds nothing and returns
        // false.
        Assert.True(DataPersistenceService.Instance.RemoveGroup(key, group.Id));
        Assert.False(DataPersistenceService.Instance.RemoveGroup(key, group.Id));
    }

    [Fact]
    public void The_records_of_a_local_copy_move_to_its_central_model_once()
    {
        // The GUID in the local path makes both derived keys unique to this run.
        doc.PathName = @"C:\Local\Tower_" + Guid.NewGuid().ToString("N") + ".rvt";
        string local = DataPersistenceService.GetDocumentKey(doc);
        var group = new IssueGroup { Name = "Beams" };
        DataPersistenceService.Instance.SaveGroup(local, group);

        // Once the document is workshared with a central path, its key becomes that path in lower
        // case. The group saved under the local key moves to the central key as the same object.
        doc.IsWorkshared = true;
        string centralPath = @"\\Server\Projects\" + Path.GetFileName(doc.PathName);
        doc.CentralModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(centralPath);
        string central = DataPersistenceService.GetDocumentKey(doc);

        Assert.Equal(centralPath.ToLowerInvariant(), central);
        Assert.Same(group, DataPersistenceService.Instance.GetGroups(central).Single());
        // A later local list is not merged into a central key that already holds records.
        DataPersistenceService.Instance.SaveGroup(local, new IssueGroup { Name = "Later" });
        // Asking for the key again runs the move check once more. Later stays under the local key
        // because the central key already holds Beams.
        DataPersistenceService.GetDocumentKey(doc);
        Assert.Equal(("Beams", "Later"), (DataPersistenceService.Instance.GetGroups(central).Single().Name, DataPersistenceService.Instance.GetGroups(local).Single().Name));
    }

    [Fact]
    public void A_group_colour_becomes_a_solid_fill_override_and_a_malformed_one_falls_back_to_orange()
    {
        FillPatternElement solid = doc.AddElement(new FillPatternElement(new FillPattern("Solid fill", FillPatternTarget.Drafting, true)));
        // #1E90FF gives the RGB values 30, 144, 255. The solid fill pattern in doc is used for
        // both the surface and the cut foreground.
        OverrideGraphicSettings blue = OverrideColorHandler.BuildOverrideSettings(doc, "#1E90FF");
        Assert.Equal((30, 144, 255), (blue.SurfaceForegroundPatternColor.Red, blue.SurfaceForegroundPatternColor.Green, blue.SurfaceForegroundPatternColor.Blue));
        Assert.Equal((solid.Id, solid.Id), (blue.SurfaceForegroundPatternId, blue.CutForegroundPatternId));

        // The three-digit #FFF is treated as malformed, so the fallback orange 255, 107, 53 is
        // used. The new document has no solid fill pattern, so the pattern ids stay invalid.
        OverrideGraphicSettings fallback = OverrideColorHandler.BuildOverrideSettings(new Document(), "#FFF");
        Assert.Equal((255, 107, 53), (fallback.CutForegroundPatternColor.Red, fallback.CutForegroundPatternColor.Green, fallback.CutForegroundPatternColor.Blue));
        Assert.Equal(ElementId.InvalidElementId, fallback.SurfaceForegroundPatternId);
    }
}
