// Replacement for ACadSharp: a DIMENSION; Block is its anonymous block of drawn lines and text.
using System.Globalization;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Dimension : Entity
{
    /// <summary>The text override; "&lt;&gt;" in it stands for the measurement, empty means the measurement alone.</summary>
    public string Text { get; internal set; } = "";
    public double Measurement { get; internal set; }
    public XYZ TextMiddlePoint { get; internal set; }
    public BlockRecord Block { get; internal set; }

    /// <summary>The measurement as plain text, up to four decimals, with a point as the decimal mark.</summary>
    public string GetMeasurementText() => Measurement.ToString("0.####", CultureInfo.InvariantCulture);
}
