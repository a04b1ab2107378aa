using System.Collections.Generic;
using System.IO;

namespace App.Geometry;

/// <summary>The triangles of one model as <see cref="GeometryCache"/> collects them: float positions relative to the offset,
/// a colour and an element (part) index per vertex, and three vertex indices per triangle. Cached on disk with <see cref="A"/>.</summary>
public sealed class MeshFile
{
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double OffsetZ { get; set; }
    public List<float> Positions { get; } = new List<float>();
    public List<uint> Materials { get; } = new List<uint>();
    public List<int> GroupIds { get; } = new List<int>();
    public List<int> TriangleIndices { get; } = new List<int>();
    public List<PartRecord> Parts { get; } = new List<PartRecord>();

    /// <summary>Write the mesh to a cache file.</summary>
    public void A(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var w = new BinaryWriter(File.Create(path));
        w.Write(OffsetX); w.Write(OffsetY); w.Write(OffsetZ);
        w.Write(GroupIds.Count);
        for (int i = 0; i < GroupIds.Count; i++)
        {
            w.Write(Positions[i * 3]); w.Write(Positions[i * 3 + 1]); w.Write(Positions[i * 3 + 2]);
            w.Write(Materials[i]); w.Write(GroupIds[i]);
        }
        w.Write(TriangleIndices.Count);
        foreach (int t in TriangleIndices) w.Write(t);
        w.Write(Parts.Count);
        foreach (PartRecord p in Parts)
        {
            w.Write(p.Key); w.Write(p.Name ?? string.Empty); w.Write(p.Description ?? string.Empty); w.Write(p.Tag);
        }
    }

    /// <summary>Read a cache file written by <see cref="A"/>; null when it is missing or unreadable.</summary>
    public static MeshFile rmj(string path)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            var m = new MeshFile { OffsetX = r.ReadDouble(), OffsetY = r.ReadDouble(), OffsetZ = r.ReadDouble() };
            for (int i = r.ReadInt32(); i > 0; i--)
            {
                m.Positions.Add(r.ReadSingle()); m.Positions.Add(r.ReadSingle()); m.Positions.Add(r.ReadSingle());
                m.Materials.Add(r.ReadUInt32()); m.GroupIds.Add(r.ReadInt32());
            }
            for (int i = r.ReadInt32(); i > 0; i--) m.TriangleIndices.Add(r.ReadInt32());
            for (int i = r.ReadInt32(); i > 0; i--)
                m.Parts.Add(new PartRecord { Key = r.ReadInt64(), Name = r.ReadString(), Description = r.ReadString(), Tag = r.ReadInt64() });
            return m;
        }
        catch { return null; }
    }
}
