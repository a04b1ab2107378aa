namespace App.Geometry
{
    /// <summary>One element of a scene: its box in scene coordinates, its source band, element id, category and family#type.</summary>
    public sealed class PartBounds
    {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>Index of the element's band in <see cref="MeshModel.Sources"/>.</summary>
        public int PartIndex;
        /// <summary>The element id in its model.</summary>
        public long FirstKey;
        /// <summary>The element's category id.</summary>
        public long SecondKey;
        public string Name;
        public string Description;
    }
}
