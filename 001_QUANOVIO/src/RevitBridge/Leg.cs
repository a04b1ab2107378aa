namespace RevitBridge
{
    /// <summary>
    /// A segment with its distance from an origin (TypeMakerHandler.EntryPlacement.Measure).
    /// </summary>
    internal sealed class Leg<TStart, TDist>
    {
        public readonly TStart Start;

        public readonly TDist Dist;

        public Leg(TStart start, TDist dist)
        {
            Start = start;
            Dist = dist;
        }
    }
}
