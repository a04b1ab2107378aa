namespace QUANOVIO.AutoAttach
{
    /// <summary>
    /// What AttachEventHandler does when raised. The window's pick button sets SelectWalls and
    /// the handler picks on PickWalls: they are one action under two names.
    /// </summary>
    public enum AttachAction { PickWalls, SelectWalls = PickWalls, CollectLinks, Run }

    /// <summary>The kinds of structure a wall may be attached to.</summary>
    public enum StructKind { StructFloor, Beam, Foundation, ArchFloor, Roof, Ceiling }
}
