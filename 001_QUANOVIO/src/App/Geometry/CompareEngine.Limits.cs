namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Parameter values longer than this are clipped before being shown in a parameter change's detail.</summary>
    private const int MaxParamValueLen = 60;

    /// <summary>Deepest link level followed when collecting referenced links.</summary>
    private const int LinksDepth = 2;
}
