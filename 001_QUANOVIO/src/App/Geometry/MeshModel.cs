using System;
using System.Collections.Generic;

namespace App.Geometry
{
    /// <summary>
    /// The viewer's scene: the meshes of the host and its links merged into one vertex buffer (20 bytes a vertex: x, y, z floats
    /// relative to the origin, an RGBA colour and the element's index) and one triangle index array, grouped by element.
    /// </summary>
    public sealed class MeshModel
    {
        public ChunkedBuffer Vertices { get; } = new ChunkedBuffer();
        public ChunkedUIntArray Triangles { get; } = new ChunkedUIntArray();
        /// <summary>One entry per element; an element's index is its part number.</summary>
        public List<PartBounds> Bounds { get; } = new List<PartBounds>();
        /// <summary>First triangle and triangle count of each element.</summary>
        public int[] GroupOffsets { get; private set; }
        public int[] GroupCounts { get; private set; }
        /// <summary>The source models (bands), host first.</summary>
        public List<PartInfo> Sources { get; } = new List<PartInfo>();
        /// <summary>Level names and elevations in scene coordinates, lowest first.</summary>
        public List<KeyValuePair<string, double>> Statistics { get; } = new List<KeyValuePair<string, double>>();
        public double OriginX, OriginY, OriginZ;
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>Number of vertices.</summary>
        public int FaceCount { get; private set; }
        public long TriangleCount => Triangles.Count / 3;
        public string Name { get; set; }
        /// <summary>The scene was built with light (coarse) meshes.</summary>
        public bool IsValid { get; set; }
        /// <summary>Free slot for a caller's lookup built over this scene.</summary>
        public object Tag { get; set; }

        /// <summary>Merge the bands' meshes, each placed by its transform (12 values: basis X, Y, Z, origin; null for none), around
        /// the first mesh's offset.</summary>
        public static MeshModel Build(List<KeyValuePair<PartInfo, KeyValuePair<MeshFile, double[]>>> bands)
        {
            var model = new MeshModel();
            bool originSet = false;
            var offsets = new List<int>();
            var counts = new List<int>();
            model.MinX = model.MinY = model.MinZ = float.MaxValue;
            model.MaxX = model.MaxY = model.MaxZ = float.MinValue;
            for (int band = 0; band < bands.Count; band++)
            {
                model.Sources.Add(bands[band].Key);
                MeshFile mesh = bands[band].Value.Key;
                double[] t = bands[band].Value.Value;
                if (mesh == null) continue;
                if (!originSet)
                {
                    model.OriginX = mesh.OffsetX; model.OriginY = mesh.OffsetY; model.OriginZ = mesh.OffsetZ;
                    originSet = true;
                }
                int first = model.Bounds.Count;
                foreach (PartRecord part in mesh.Parts)
                    model.Bounds.Add(new PartBounds
                    {
                        PartIndex = band, FirstKey = part.Key, SecondKey = part.Tag, Name = part.Name, Description = part.Description,
                        MinX = float.MaxValue, MinY = float.MaxValue, MinZ = float.MaxValue,
                        MaxX = float.MinValue, MaxY = float.MinValue, MaxZ = float.MinValue,
                    });
                int vertexBase = model.FaceCount;
                int vertexCount = mesh.GroupIds.Count;
                var points = new float[vertexCount * 3];
                for (int v = 0; v < vertexCount; v++)
                {
                    double x = mesh.Positions[v * 3] + mesh.OffsetX, y = mesh.Positions[v * 3 + 1] + mesh.OffsetY, z = mesh.Positions[v * 3 + 2] + mesh.OffsetZ;
                    if (t != null)
                        (x, y, z) = (t[0] * x + t[3] * y + t[6] * z + t[9], t[1] * x + t[4] * y + t[7] * z + t[10], t[2] * x + t[5] * y + t[8] * z + t[11]);
                    float px = (float)(x - model.OriginX), py = (float)(y - model.OriginY), pz = (float)(z - model.OriginZ);
                    points[v * 3] = px; points[v * 3 + 1] = py; points[v * 3 + 2] = pz;
                    int item = first + mesh.GroupIds[v];
                    model.Vertices.WriteSingle(px); model.Vertices.WriteSingle(py); model.Vertices.WriteSingle(pz);
                    model.Vertices.WriteUInt32(mesh.Materials[v]);
                    model.Vertices.WriteUInt32((uint)item);
                    PartBounds b = model.Bounds[item];
                    b.MinX = Math.Min(b.MinX, px); b.MinY = Math.Min(b.MinY, py); b.MinZ = Math.Min(b.MinZ, pz);
                    b.MaxX = Math.Max(b.MaxX, px); b.MaxY = Math.Max(b.MaxY, py); b.MaxZ = Math.Max(b.MaxZ, pz);
                    model.MinX = Math.Min(model.MinX, px); model.MinY = Math.Min(model.MinY, py); model.MinZ = Math.Min(model.MinZ, pz);
                    model.MaxX = Math.Max(model.MaxX, px); model.MaxY = Math.Max(model.MaxY, py); model.MaxZ = Math.Max(model.MaxZ, pz);
                }
                model.FaceCount += vertexCount;
                // Triangles are emitted element by element, so each element's triangles form one run.
                var byPart = new List<int>[mesh.Parts.Count];
                for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
                {
                    int part = mesh.GroupIds[mesh.TriangleIndices[i]];
                    (byPart[part] ??= new List<int>()).Add(i);
                }
                for (int part = 0; part < byPart.Length; part++)
                {
                    offsets.Add((int)model.TriangleCount);
                    counts.Add(byPart[part]?.Count ?? 0);
                    if (byPart[part] == null) continue;
                    foreach (int i in byPart[part])
                        for (int k = 0; k < 3; k++) model.Triangles.Add((uint)(vertexBase + mesh.TriangleIndices[i + k]));
                }
            }
            model.Triangles.Trim();
            model.GroupOffsets = offsets.ToArray();
            model.GroupCounts = counts.ToArray();
            return model;
        }
    }
}
