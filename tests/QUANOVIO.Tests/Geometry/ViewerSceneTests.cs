/*
 * Builds small scenes of boxes as a MeshModel, then checks how ClearanceFinder classifies and
 * filters pairs and how Matrix4Utils projects and inverts. Scene packs every box into one MeshFile
 * and tags each vertex with its box index. Clashes checks every element against every other.
 */
using System.Collections.Generic;
using System.Linq;
using App.Geometry;
using Xunit;

namespace QUANOVIO.Tests.Geometry;

public class ViewerSceneTests
{
    // A model of axis-aligned boxes, one element each, as GeometryCache collects it: 8 vertices and 12 triangles a box.
    static MeshModel Scene(params (string cat, double x0, double y0, double z0, double x1, double y1, double z1)[] boxes)
    {
        var file = new MeshFile();
        // Twelve triangles, two per box face, index the 8 corners listed below, numbered within
        // one box.
        int[] faces = { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 1,2,6, 1,6,5, 2,3,7, 2,7,6, 3,0,4, 3,4,7 };
        for (int p = 0; p < boxes.Length; p++)
        {
            var b = boxes[p];
            // start is the number of vertices already added, so each box's faces are offset onto
            // its own 8 vertices. For example, box 1 uses vertices 8 to 15.
            int start = file.GroupIds.Count;
            foreach (var (x, y, z) in new[] { (b.x0,b.y0,b.z0), (b.x1,b.y0,b.z0), (b.x1,b.y1,b.z0), (b.x0,b.y1,b.z0),
                                              (b.x0,b.y0,b.z1), (b.x1,b.y0,b.z1), (b.x1,b.y1,b.z1), (b.x0,b.y1,b.z1) })
            {
                file.Positions.AddRange(new[] { (float)x, (float)y, (float)z });
                file.Materials.Add(0xFFFFFFFF);
                // Each vertex carries its box index p, the same position its PartRecord takes in
                // Parts.
                file.GroupIds.Add(p);
            }
            file.TriangleIndices.AddRange(faces.Select(i => start + i));
            // Keys start at 100, so each box's part gets a distinct key.
            file.Parts.Add(new PartRecord { Key = 100 + p, Name = b.cat, Description = "Generic#Box", Tag = -2000011 });
        }
        // The scene is a single file entry, paired with a null array.
        var band = new PartInfo { Title = "host.rvt", Code = "host.rvt", Timestamp = -1 };
        return MeshModel.Build(new List<KeyValuePair<PartInfo, KeyValuePair<MeshFile, double[]>>>
        {
            new(band, new KeyValuePair<MeshFile, double[]>(file, null)),
        });
    }

    static List<CheckPair> Clashes(MeshModel scene, double tol = 0.01)
        => ClearanceFinder.FindClearancePairs(scene, Enumerable.Range(0, scene.Bounds.Count).ToList(), null, false, tol, () => false, _ => { });

    [Fact]
    public void Clearance_check_tells_crossing_nested_and_duplicate_elements_apart()
    {
        var crossing = Clashes(Scene(("Walls", 0, 0, 0, 2, 2, 2), ("Walls", 1, 1, 1, 3, 3, 3)));
        var pair = Assert.Single(crossing);
        Assert.Equal(GroupKind.Primary, pair.Kind);
        // Boxes 0..2 and 1..3 share a unit cube, one eighth of either box, and the tolerance only
        // has to fall between 1 and 99.
        Assert.InRange(pair.Tolerance, 1.0, 99.0);

        var nested = Assert.Single(Clashes(Scene(("Walls", 0, 0, 0, 4, 4, 4), ("Ducts", 1, 1, 1, 2, 2, 2))));
        Assert.Equal(GroupKind.PrimaryAlt, nested.Kind);

        var duplicate = Assert.Single(Clashes(Scene(("Walls", 0, 0, 0, 2, 2, 2), ("Walls", 0, 0, 0, 2, 2, 2))));
        Assert.Equal(GroupKind.Secondary, duplicate.Kind);
        // Two identical boxes give a tolerance of exactly 100.
        Assert.Equal(100.0, duplicate.Tolerance);
    }

    [Fact]
    public void Touching_or_separate_elements_and_pairs_outside_the_two_sets_are_not_reported()
    {
        // Faces that meet at x 2 share no volume, so touching boxes are not reported.
        Assert.Empty(Clashes(Scene(("Walls", 0, 0, 0, 2, 2, 2), ("Walls", 2, 0, 0, 4, 2, 2))));
        Assert.Empty(Clashes(Scene(("Walls", 0, 0, 0, 2, 2, 2), ("Walls", 5, 5, 5, 6, 6, 6))));

        // Three crossing boxes; with sets {0} and {1}, only the pair 0-1 counts.
        var scene = Scene(("Walls", 0, 0, 0, 2, 2, 2), ("Walls", 1, 1, 1, 3, 3, 3), ("Walls", 0.5, 0.5, 0.5, 2.5, 2.5, 2.5));
        // With first set {0} and second set {1}, box 2 crosses both boxes but belongs to neither
        // set.
        var found = ClearanceFinder.FindClearancePairs(scene, new[] { 0 }, new[] { 1 }, false, 0.01, () => false, _ => { });
        var pair = Assert.Single(found);
        Assert.Equal(new[] { 0, 1 }, new[] { pair.FirstIndex, pair.SecondIndex }.OrderBy(i => i));
    }

    [Fact]
    public void Viewport_picking_unprojects_a_screen_point_back_to_the_model_point()
    {
        var eye = new Vector3D(10, -20, 15);
        var target = new Vector3D(1, 2, 3);
        // A 45 degree field of view in radians, aspect 1.5, near 0.1 and far 1000, multiplied by a
        // look-at from eye to target with z up.
        double[] mvp = Matrix4Utils.Multiply(Matrix4Utils.Perspective(0.7853981633974483, 1.5, 0.1, 1000),
                                             Matrix4Utils.LookAt(eye, target, new Vector3D(0, 0, 1)));

        // The target sits in the middle of the screen.
        Vector3D centre = Matrix4Utils.TransformPoint(mvp, target.X, target.Y, target.Z);
        // The target projects to x 0 and y 0, the centre of the screen.
        Assert.Equal(0.0, centre.X, 9);
        Assert.Equal(0.0, centre.Y, 9);

        // A point projected to the screen and back through the inverse comes back where it was.
        var p = new Vector3D(4, -1, 7);
        Vector3D ndc = Matrix4Utils.TransformPoint(mvp, p.X, p.Y, p.Z);
        // Projecting p and then applying the inverted matrix must land on p again, to six places.
        Vector3D back = Matrix4Utils.TransformPoint(Matrix4Utils.Invert(mvp), ndc.X, ndc.Y, ndc.Z);
        Assert.Equal(p.X, back.X, 6);
        Assert.Equal(p.Y, back.Y, 6);
        Assert.Equal(p.Z, back.Z, 6);

        // An all-zero matrix has no inverse, and Invert returns null for it.
        Assert.Null(Matrix4Utils.Invert(new double[16]));
    }
}
