namespace QUANOVIO.AutoLink
{
    /// <summary>A link, CAD file or coordination model inside a linked document.</summary>
    public class NestedLinkInfo
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string RefType { get; set; }
        public string State { get; set; }
        public string Path { get; set; }
        public bool Broken { get; set; }
    }
}
