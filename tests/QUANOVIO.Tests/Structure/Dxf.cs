/*
 * Builds a small ASCII DXF as pairs of lines, group code then value. Each entity method appends to
 * whichever buffer is current, and Block and EndBlock move that buffer between the block and
 * entity sections. Save then wraps both buffers in a header that sets $INSUNITS to 4 (millimetres)
 * and writes the result to a new temporary file. A Block call must be closed with EndBlock, or
 * later entities also land in the blocks section.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QUANOVIO.Tests.Structure;

/// <summary>Writes small ASCII DXF files for the CAD jobs: a header in millimetres, one block and the drawing's entities.</summary>
internal sealed class Dxf
{
    private readonly StringBuilder entities = new StringBuilder();
    private readonly StringBuilder blocks = new StringBuilder();
    /// <summary>
    /// This is the buffer that Add writes to. It starts as entities and switches only through Block
    /// and EndBlock.
    /// </summary>
    private StringBuilder target;

    internal Dxf() { target = entities; }

    /// <summary>
    /// The "R" format with the invariant culture keeps a double's full round-trip precision and
    /// always uses a dot as the decimal separator, so 0.1 is written as 0.1 on any locale.
    /// </summary>
    private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private Dxf Add(params object[] pairs)
    {
        // The pairs array alternates code and value, so it needs an even count. Doubles go through
        // N, and ints and strings are written as they are.
        for (int i = 0; i < pairs.Length; i += 2)
            target.Append(pairs[i]).Append('\n').Append(pairs[i + 1] is double d ? N(d) : pairs[i + 1]).Append('\n');
        return this;
    }

    /// <summary>Entities after this go into the named block until EndBlock.</summary>
    internal Dxf Block(string name) { target = blocks; return Add(0, "BLOCK", 2, name, 70, 0, 10, 0.0, 20, 0.0, 30, 0.0); }
    internal Dxf EndBlock() { Add(0, "ENDBLK"); target = entities; return this; }

    internal Dxf Line(double x1, double y1, double x2, double y2, int color, string layer = "0") =>
        Add(0, "LINE", 8, layer, 62, color, 10, x1, 20, y1, 30, 0.0, 11, x2, 21, y2, 31, 0.0);

    internal Dxf Text(double x, double y, string value, int color, string layer = "0") =>
        Add(0, "TEXT", 8, layer, 62, color, 10, x, 20, y, 30, 0.0, 40, 250.0, 1, value);

    internal Dxf MText(double x, double y, string value, int color, string layer = "0") =>
        Add(0, "MTEXT", 8, layer, 62, color, 10, x, 20, y, 30, 0.0, 40, 250.0, 71, 7, 1, value);

    /// <summary>
    /// Writes a closed polyline (flag 70 = 1) with four vertices. For example, Rect(0, 0, 600, 600)
    /// gives the corners (0,0), (600,0), (600,600) and (0,600).
    /// </summary>
    internal Dxf Rect(double x0, double y0, double x1, double y1, int color, string layer = "0") =>
        Add(0, "LWPOLYLINE", 8, layer, 62, color, 90, 4, 70, 1, 10, x0, 20, y0, 10, x1, 20, y0, 10, x1, 20, y1, 10, x0, 20, y1);

    internal Dxf Circle(double x, double y, double r, int color, string layer = "0") =>
        Add(0, "CIRCLE", 8, layer, 62, color, 10, x, 20, y, 30, 0.0, 40, r);

    /// <summary>
    /// Group 41 is the x scale, 42 fixes the y scale at 1, and 50 is the rotation in degrees.
    /// </summary>
    internal Dxf Insert(string block, double x, double y, double rotationDeg = 0, double xScale = 1, string layer = "0") =>
        Add(0, "INSERT", 8, layer, 2, block, 10, x, 20, y, 30, 0.0, 41, xScale, 42, 1.0, 50, rotationDeg);

    internal string Save()
    {
        // A GUID in the name keeps separate tests from sharing a file. The callers delete the file
        // afterwards.
        string path = Path.Combine(Path.GetTempPath(), "structure-" + System.Guid.NewGuid().ToString("N") + ".dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nBLOCKS\n" + blocks +
            "0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" + entities + "0\nENDSEC\n0\nEOF\n");
        return path;
    }
}
