/*
 * Tests reading a GeoJSON site file with SiteReader, and building it in a document with
 * AutoContourHandler. WriteSite wraps feature text in a FeatureCollection in a temporary file, and
 * Feature builds each feature from raw JSON pieces. Property keys come from the resource strings,
 * so the tests follow the names the reader looks for. Coordinates are given either already
 * projected or as longitude and latitude, and the latter are expected to be projected to the
 * chosen belt.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoContour;
using QUANOVIO.Shared;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Start;

/// <summary>Auto Contour reads a site file (buildings and contour lines) through SiteReader, as its window does.</summary>
[Collection("Revit session")]
public class AutoContourTests
{
    private static string WriteSite(string features)
    {
        // A random file name keeps runs from overwriting one another's site files.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".geojson");
        File.WriteAllText(path, "{\"type\":\"FeatureCollection\",\"features\":[" + features + "]}");
        return path;
    }

    /// <summary>
    /// The id is added only when one is given, and the properties text is inserted as it stands, so
    /// the caller must supply valid JSON members.
    /// </summary>
    private static string Feature(string geometryType, string coordinates, string properties, string id = null) =>
        "{\"type\":\"Feature\"" + (id == null ? "" : ",\"id\":\"" + id + "\"") + ",\"properties\":{" + properties +
        "},\"geometry\":{\"type\":\"" + geometryType + "\",\"coordinates\":" + coordinates + "}}";

    [Fact]
    public void A_site_file_gives_its_buildings_with_holes_and_only_the_contours_that_have_a_height()
    {
        // The polygon has an outer ring and one hole, one line carries a height property, and the
        // last line has no properties, so it should be dropped.
        string path = WriteSite(string.Join(",",
            Feature("Polygon",
                "[[[200000,550000],[200030,550000],[200030,550020],[200000,550000]]," +
                "[[200005,550005],[200010,550005],[200010,550010],[200005,550005]]]",
                $"\"{S.tD()}\":\"Hall\",\"{S.TT()}\":3", "b1"),
            Feature("LineString", "[[200000,550100],[200050,550120]]", $"\"{S.tM()}\":25"),
            Feature("LineString", "[[200000,550200],[200050,550220]]", "")));

        var site = SiteReader.Read(path, KoreanTM.Belt.Central);

        var building = Assert.Single(site.Buildings);
        Assert.Equal(("Hall", 3, "b1"), (building.Name, building.Floors, building.SourceId));
        // The ring's four coordinates, the closing repeat included, are kept as they are.
        Assert.Equal(4, building.Outline.Count);
        Assert.Single(building.Holes);
        var contour = Assert.Single(site.Contours);
        Assert.Equal(25, contour.Elevation);
        // Coordinates that are already projected pass through unchanged.
        Assert.Equal(200050, contour.Points.Last().X);
    }

    [Fact]
    public void Longitude_and_latitude_are_projected_to_the_belt_and_features_starting_outside_the_bounds_are_left_out()
    {
        string path = WriteSite(string.Join(",",
            Feature("Polygon", "[[[127.0,38.0],[127.001,38.0],[127.001,38.001],[127.0,38.0]]]", ""),
            Feature("Polygon", "[[[127.5,38.5],[127.501,38.5],[127.501,38.501],[127.5,38.5]]]", "")));
        // The bounds are a 2000-unit box around the point the first polygon projects to. The
        // second polygon starts half a degree away, far outside the box.
        var bounds = new SiteBounds { MinX = 199000, MinY = 599000, MaxX = 201000, MaxY = 601000 };

        var site = SiteReader.Read(path, KoreanTM.Belt.Central, bounds);

        var first = Assert.Single(site.Buildings).Outline[0];
        // The first vertex is expected to project to 200000, 600000 in the central belt, to three
        // decimal places.
        Assert.Equal(200000, first.X, 3);
        Assert.Equal(600000, first.Y, 3);
    }

    [Fact]
    public void A_first_feature_without_geometry_does_not_decide_the_coordinate_system()
    {
        // The first feature has null geometry, so the second one must decide that the coordinates
        // are longitude and latitude.
        string path = WriteSite("{\"type\":\"Feature\",\"properties\":{},\"geometry\":null}," +
            Feature("Polygon", "[[[127.0,38.0],[127.001,38.0],[127.001,38.001],[127.0,38.0]]]", ""));

        var first = Assert.Single(SiteReader.Read(path, KoreanTM.Belt.Central).Buildings).Outline[0];
        Assert.Equal(200000, first.X, 3);
    }

    [Fact]
    public void Building_a_site_places_its_buildings_as_one_mass_and_stacks_the_terrain_from_its_contours()
    {
        string path = WriteSite(string.Join(",",
            Feature("Polygon", "[[[200000,550000],[200030,550000],[200030,550020],[200000,550020],[200000,550000]]]", $"\"{S.TT()}\":3"),
            Feature("LineString", "[[199980,549980],[200050,549980],[200050,550040],[199980,550040],[199980,549980]]", $"\"{S.tM()}\":25"),
            Feature("LineString", "[[199990,549990],[200040,549990],[200040,550030],[199990,550030],[199990,549990]]", $"\"{S.tM()}\":26")));
        var doc = new Document();
        new UIApplication(doc);
        var site = SiteReader.Read(path, KoreanTM.Belt.Central);
        SiteBuildResult done = null;
        string error = null;
        // Set as the window sets them before raising the event the command made.
        var handler = new AutoContourHandler
        {
            Dataset = site,
            Options = new SiteOptions { Style = TerrainStyle.StackedSlabs, StepHeight = 1, Clip = SiteBounds.FromPoints(site.Contours.SelectMany(c => c.Points)) },
            Action = AutoContourHandler.SiteAction.Build,
            OnDone = r => done = r,
            OnError = e => error = e,
        };

        // The assertions that follow read done right away, so the queued raise has finished by the
        // time it returns.
        SafeEvent.Create(handler).RaiseQueued();

        Assert.Null(error);
        Assert.Equal(1, done.Created);
        // The notes are joined into the failure message to show why no slabs were made.
        Assert.True(done.TerrainSlabs > 0, string.Join("; ", done.Notes));
        // Every DirectShape in the document is either the one building mass or a terrain slab, so
        // the count is one more than the slab count.
        Assert.Equal(1 + done.TerrainSlabs, new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).GetElementCount());
    }
}
