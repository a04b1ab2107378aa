namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// How the terrain is built: a smooth toposolid, a mesh, or one thin slab per contour step.
    /// </summary>
    public enum TerrainStyle
    {
        Smooth,
        Mesh,
        StackedSlabs
    }
}
