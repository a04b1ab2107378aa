namespace QUANOVIO.AutoStructure
{
    /// <summary>
    /// A shape's points with the mean of their X and Y (TypeMakerHandler.DelegateCache.ShapeCentroid).
    /// </summary>
    internal sealed class Centroid<TPoints, TX, TY>
    {
        public readonly TPoints Points;

        public readonly TX X;

        public readonly TY Y;

        public Centroid(TPoints points, TX x, TY y)
        {
            Points = points;
            X = x;
            Y = y;
        }
    }
}
