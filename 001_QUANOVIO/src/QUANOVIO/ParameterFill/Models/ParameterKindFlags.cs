namespace QUANOVIO.ParameterFill.Models;

/// <summary>The bits of ParameterInfo.KindFlags, in the order its tags read them.</summary>
public static class ParameterKindFlags
{
    public const int Instance = 1;
    public const int Type = 2;
    public const int Name = 4;
}
