namespace App.Geometry
{
    /// <summary>An element to pick out in the viewer: the A and B files, the element id, and the change kind (0 added, 1 deleted,
    /// 2 changed).</summary>
    public sealed class ResourceInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public long Sequence { get; set; }
        public int Version { get; set; }
    }
}
