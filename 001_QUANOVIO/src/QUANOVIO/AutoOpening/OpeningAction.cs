namespace QUANOVIO.AutoOpening
{
    /// <summary>
    /// What OpeningEventHandler does when raised. The window's pick button sets SelectWalls and
    /// the handler picks on PickWalls: they are one action under two names.
    /// </summary>
    public enum OpeningAction { PickWalls, SelectWalls = PickWalls, Run }

    /// <summary>
    /// The cutter shape. The window offers Auto, Round and Rect; the cut reads Round as the circle
    /// family (Circle) and Rect as the rectangular wall opening (Box).
    /// </summary>
    public enum OpeningShape { Auto, Round, Circle = Round, Rect, Box = Rect }

    /// <summary>What a cut does with openings already along the walls (ExistingOpeningDialog's answer).</summary>
    public enum ExistingMode { SkipExisting, Overwrite }
}
