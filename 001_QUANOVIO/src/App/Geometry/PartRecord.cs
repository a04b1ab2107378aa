namespace App.Geometry;

/// <summary>One element of a <see cref="MeshFile"/>: its id, category name, family#type text and category id.</summary>
public sealed class PartRecord
{
    public long Key { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public long Tag { get; set; }
}
