/*
 * Mutable camera state: view bounds, near and far planes, scale, offset, a dirty flag, and
 * three-float position and direction arrays.
 */
namespace App.Geometry;

internal sealed class CameraState
{
    public double Left;

    public double Right;

    public double Top;

    public double Bottom;

    public double Near;

    public double Far;

    public double Scale;

    public double Offset;

    public bool IsDirty;

    public float[] Position = new float[3];

    public float[] Direction = new float[3];
}
