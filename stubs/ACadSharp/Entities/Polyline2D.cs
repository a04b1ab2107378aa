// Replacement for ACadSharp: a 2D POLYLINE.
namespace ACadSharp.Entities;

public class Polyline2D : Polyline<Vertex2D>
{
}
