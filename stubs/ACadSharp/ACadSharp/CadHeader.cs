// Replacement for ACadSharp: the drawing's header variables that are read ($INSUNITS).
using ACadSharp.Types.Units;

namespace ACadSharp;

public class CadHeader
{
    public UnitsType InsUnits { get; internal set; }
}
