/*
 * Builds a closed terrain block from a site dataset. The smoothed surface is sampled onto a
 * regular grid of vertices in model feet. TerrainMeshState then feeds triangles for the top
 * surface, a flat base below the lowest point and four side walls into one
 * TessellatedShapeBuilder. The result becomes a single generic-model DirectShape, and the method
 * returns the count of top-surface vertices.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Failures
{
    internal static class TerrainMeshBuilder
    {
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// Needs an open transaction on doc. Returns 0 with no element when the terrain is empty or
        /// the builder yields no geometry, and adds a note in the second case.
        /// </summary>
        public static int BuildTerrainMesh(Autodesk.Revit.DB.Document doc, QUANOVIO.AutoContour.SiteDataset dataset, QUANOVIO.AutoContour.SiteOptions options, double anchorX, double anchorY, List<string> notes)
        {
            TerrainMeshState state = new TerrainMeshState();
            double unitScale = ((options.UnitScale > 0.0) ? options.UnitScale : 1.0);
            double spacing = Math.Max(0.5, options.TerrainPointSpacing);
            QUANOVIO.AutoContour.TerrainZ terrain = new QUANOVIO.AutoContour.TerrainZ(dataset, Math.Max(10.0, spacing * 5.0));
            if (terrain.IsEmpty || terrain.MaxX <= terrain.MinX || terrain.MaxY <= terrain.MinY)
            {
                return 0;
            }
            // Grid resolution is sqrt(TerrainMaxPoints / 4), clamped to 30..140, with 60000 as the
            // default; 60000 gives sqrt(15000) = 122.47, truncated to 122.
            int resolution = (int)Math.Sqrt((double)((options.TerrainMaxPoints > 0) ? options.TerrainMaxPoints : 60000) / 4.0);
            if (resolution < 30)
            {
                resolution = 30;
            }
            if (resolution > 140)
            {
                resolution = 140;
            }
            double spanX = terrain.MaxX - terrain.MinX;
            double spanY = terrain.MaxY - terrain.MinY;
            int cellsX;
            int cellsY;
            // The longer span gets the full resolution, and the shorter one gets a proportional
            // count of at least 4; spans of 800 by 400 with resolution 122 give 122 by 61 cells.
            if (spanX >= spanY)
            {
                cellsX = resolution;
                cellsY = Math.Max(4, (int)Math.Round((double)resolution * spanY / spanX));
            }
            else
            {
                cellsY = resolution;
                cellsX = Math.Max(4, (int)Math.Round((double)resolution * spanX / spanY));
            }
            double stepX = spanX / (double)cellsX;
            double stepY = spanY / (double)cellsY;
            state.VertexGrid = new XYZ[cellsX + 1, cellsY + 1];
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            for (int i = 0; i <= cellsX; i++)
            {
                for (int j = 0; j <= cellsY; j++)
                {
                    double x = terrain.MinX + stepX * (double)i;
                    double y = terrain.MinY + stepY * (double)j;
                    double z = terrain.ZSmooth(x, y);
                    if (z < minZ)
                    {
                        minZ = z;
                    }
                    if (z > maxZ)
                    {
                        maxZ = z;
                    }
                    // Each vertex is stored relative to the anchor and scaled to feet, height
                    // included, while minZ and maxZ stay in dataset units.
                    state.VertexGrid[i, j] = new XYZ((x - anchorX) * unitScale * 3.280839895013123, (y - anchorY) * unitScale * 3.280839895013123, z * unitScale * 3.280839895013123);
                }
            }
            // The base sits below the lowest sample by a quarter of the relief, and at least 2
            // units: a relief of 40 gives 10, and a relief of 4 gives 2.
            double depth = Math.Max(2.0, (maxZ - minZ) * 0.25);
            state.BaseZ = (minZ - depth) * unitScale * 3.280839895013123;
            state.TessellatedBuilder = new TessellatedShapeBuilder();
            // The face set is opened as a solid, so the walls and base have to seal the top
            // surface completely.
            state.TessellatedBuilder.OpenConnectedFaceSet(true);
            state.GraphicsStyleId = ElementId.InvalidElementId;
            System.Action<XYZ, XYZ, XYZ> addTriangle = state.AddTriangle;
            System.Func<int, int, XYZ> gridVertex = state.GridVertex;
            for (int i = 0; i < cellsX; i++)
            {
                for (int j = 0; j < cellsY; j++)
                {
                    XYZ p00 = state.VertexGrid[i, j];
                    XYZ p10 = state.VertexGrid[i + 1, j];
                    XYZ p11 = state.VertexGrid[i + 1, j + 1];
                    XYZ p01 = state.VertexGrid[i, j + 1];
                    // Each cell gets two top triangles, plus two base triangles with reversed
                    // vertex order so the base faces the opposite way from the top.
                    addTriangle(p00, p10, p11);
                    addTriangle(p00, p11, p01);
                    XYZ b00 = gridVertex(i, j);
                    XYZ b10 = gridVertex(i + 1, j);
                    XYZ b11 = gridVertex(i + 1, j + 1);
                    XYZ b01 = gridVertex(i, j + 1);
                    addTriangle(b00, b11, b10);
                    addTriangle(b00, b01, b11);
                }
            }
            // The front and back walls join the first and last grid rows to the base; the vertex
            // order of each pair is mirrored between the two walls so they face opposite ways.
            for (int i = 0; i < cellsX; i++)
            {
                XYZ top0 = state.VertexGrid[i, 0];
                XYZ top1 = state.VertexGrid[i + 1, 0];
                XYZ base0 = gridVertex(i, 0);
                XYZ base1 = gridVertex(i + 1, 0);
                addTriangle(top0, base0, base1);
                addTriangle(top0, base1, top1);
                XYZ farTop0 = state.VertexGrid[i, cellsY];
                XYZ farTop1 = state.VertexGrid[i + 1, cellsY];
                XYZ farBase0 = gridVertex(i, cellsY);
                XYZ farBase1 = gridVertex(i + 1, cellsY);
                addTriangle(farTop0, farBase1, farBase0);
                addTriangle(farTop0, farTop1, farBase1);
            }
            // The left and right walls run along the first and last grid columns, mirrored in the
            // same way.
            for (int j = 0; j < cellsY; j++)
            {
                XYZ left0 = state.VertexGrid[0, j];
                XYZ left1 = state.VertexGrid[0, j + 1];
                XYZ leftBase0 = gridVertex(0, j);
                XYZ leftBase1 = gridVertex(0, j + 1);
                addTriangle(left0, left1, leftBase1);
                addTriangle(left0, leftBase1, leftBase0);
                XYZ right0 = state.VertexGrid[cellsX, j];
                XYZ right1 = state.VertexGrid[cellsX, j + 1];
                XYZ rightBase0 = gridVertex(cellsX, j);
                XYZ rightBase1 = gridVertex(cellsX, j + 1);
                addTriangle(right0, rightBase1, right1);
                addTriangle(right0, rightBase0, rightBase1);
            }
            state.TessellatedBuilder.CloseConnectedFaceSet();
            // A solid is attempted first, and a mesh is accepted when the solid cannot be built.
            state.TessellatedBuilder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            state.TessellatedBuilder.Fallback = TessellatedShapeBuilderFallback.Mesh;
            state.TessellatedBuilder.Build();
            IList<GeometryObject> geometry = state.TessellatedBuilder.GetBuildResult().GetGeometricalObjects();
            if (geometry == null || geometry.Count == 0)
            {
                notes.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.UL(), Resources.Strings.Ul()));
                return 0;
            }
            DirectShape shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.Name = Resources.Strings.UM();
            shape.SetShape(geometry);
            notes.Add(string.Format(QUANOVIO.Shared.Lang.T(Resources.Strings.Um(), Resources.Strings.UN()), cellsX, cellsY));
            // Counts the top vertices: 122 by 61 cells give 123 * 62 = 7626.
            return (cellsX + 1) * (cellsY + 1);
        }

        /// <summary>
        /// Shared state for the triangle callbacks: the builder receiving the faces, the top vertex
        /// grid and the base height in feet.
        /// </summary>
        private sealed class TerrainMeshState
        {
            public TessellatedShapeBuilder TessellatedBuilder;
            public ElementId GraphicsStyleId;
            public XYZ[,] VertexGrid;
            public double BaseZ;
            internal void AddTriangle(XYZ a, XYZ b, XYZ c)
            {
                TessellatedBuilder.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, GraphicsStyleId));
            }

            /// <summary>
            /// Point on the base plane directly below grid vertex (i, j).
            /// </summary>
            internal XYZ GridVertex(int i, int j)
            {
                return new XYZ(VertexGrid[i, j].X, VertexGrid[i, j].Y, BaseZ);
            }
        }
    }
}
