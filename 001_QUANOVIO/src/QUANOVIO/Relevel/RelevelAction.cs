namespace QUANOVIO.Relevel
{
    /// <summary>What RelevelEventHandler does when its event is raised.</summary>
    public enum RelevelAction { Collect, Apply }

    /// <summary>How an element keeps its place when its level changes.</summary>
    public enum LevelMech { Offset, LocationCurve, LocationPoint }
}
