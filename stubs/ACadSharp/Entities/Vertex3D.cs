// Replacement for ACadSharp: a vertex of a 3D POLYLINE.
namespace ACadSharp.Entities;

public class Vertex3D : Vertex
{
}
