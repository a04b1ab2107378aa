// Replacement for ACadSharp: a vertex of a 2D POLYLINE.
namespace ACadSharp.Entities;

public class Vertex2D : Vertex
{
}
