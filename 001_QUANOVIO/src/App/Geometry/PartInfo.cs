namespace App.Geometry
{
    /// <summary>One source model of a scene (the host or a link): a band of <see cref="MeshModel.Sources"/>.</summary>
    public sealed class PartInfo
    {
        public string Title { get; set; }
        /// <summary>The model's file path.</summary>
        public string Code { get; set; }
        /// <summary>The link's key (its path in the link tree); null for the host.</summary>
        public string Path { get; set; }
        /// <summary>The link instance id; negative for files shown on their own.</summary>
        public long Timestamp { get; set; }
        /// <summary>The host band.</summary>
        public bool IsHidden { get; set; }
        /// <summary>A nested link.</summary>
        public bool IsLocked { get; set; }
        public bool IsSelected { get; set; }
    }
}
