namespace QUANOVIO.AutoProfile
{
    /// <summary>
    /// What ProfileEventHandler does when raised. The window's pick button sets SelectWalls and
    /// the handler picks on PickWalls: they are one action under two names.
    /// </summary>
    public enum ProfileAction { PickWalls, SelectWalls = PickWalls, Run }
}
