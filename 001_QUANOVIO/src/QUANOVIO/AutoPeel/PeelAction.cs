namespace QUANOVIO.AutoPeel
{
    /// <summary>
    /// What PeelEventHandler does when raised. The window's pick button sets SelectWalls and the
    /// handler picks on PickWalls: they are one action under two names.
    /// </summary>
    public enum PeelAction { PickWalls, SelectWalls = PickWalls, Preview, Run }

    /// <summary>Why a wall's plan can't be peeled.</summary>
    public enum PeelSkipReason { None, NotBasic, Curtain, NoCompoundStructure, SingleLayer, NotStraightWall, ProfileEdited, HasHostedElements, StackedWall, ZeroWidthLayer }

    /// <summary>
    /// The answer to a type-name conflict. ConflictDialog's "load from file" writes UseFile, which
    /// WallPeelService reads as AdoptExisting (rewrite the existing type under its name).
    /// </summary>
    public enum TypeConflictAction { UseFile, AdoptExisting = UseFile, KeepProject }
}
