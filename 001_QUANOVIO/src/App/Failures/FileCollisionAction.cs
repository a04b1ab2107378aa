namespace App.Failures;

/// <summary>
/// What to do with output files that already exist in the target folder (CollisionDialog's answer).
/// </summary>
public enum FileCollisionAction
{
    Cancel,
    Skip,
    Rename,
    Overwrite
}
