// Replacement for ACadSharp: a 3D POLYLINE (flag 8).
namespace ACadSharp.Entities;

public class Polyline3D : Polyline<Vertex3D>
{
}
