// Replacement for ACadSharp: reads ASCII DXF files: the $INSUNITS header, layers, blocks and the entities
// LINE, CIRCLE, ARC, LWPOLYLINE, POLYLINE/VERTEX (2D and 3D), TEXT, ATTDEF, MTEXT, INSERT and DIMENSION
// (linear, aligned, radius, diameter). Other entities, attributes (ATTRIB) and meshes are skipped and
// reported through the notification. Angles are returned in radians. Binary DXF is not read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// ACadSharp's DxfReader has public constructors and an instance Read; this one is built only
/// inside the static Read methods.
/// </summary>
public class DxfReader
{
    private readonly CadDocument document = new CadDocument();
    private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Action> links = new List<Action>();
    private readonly HashSet<string> skipped = new HashSet<string>();
    /// <summary>
    /// The notification here is a plain string callback; ACadSharp reports through its
    /// NotificationEventHandler delegate, with a message and a notification type.
    /// </summary>
    private readonly Action<string> notification;

    private DxfReader(Action<string> notification)
    {
        this.notification = notification;
    }

    public static CadDocument Read(string path, Action<string> notification = null)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            return Read(stream, notification);
        }
    }

    public static CadDocument Read(Stream stream, Action<string> notification = null)
    {
        MemoryStream memory = new MemoryStream();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        if (Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 18)) == "AutoCAD Binary DXF")
        {
            // ACadSharp reads binary DXF as well; this stub refuses it.
            throw new NotSupportedException("Binary DXF files are not read; save the drawing as ASCII DXF.");
        }
        DxfReader reader = new DxfReader(notification);
        reader.ReadRecords(Split(Decode(bytes)));
        return reader.document;
    }

    /// <summary>DXF from AutoCAD 2007 (AC1021) on is UTF-8; older files use the code page named in $DWGCODEPAGE.</summary>
    private static string Decode(byte[] bytes)
    {
        string latin = Encoding.Latin1.GetString(bytes);
        Encoding encoding = Encoding.UTF8;
        string version = HeaderText(latin, "$ACADVER");
        string codePage = HeaderText(latin, "$DWGCODEPAGE");
        if (version != null && string.CompareOrdinal(version, "AC1021") < 0 && codePage != null
            && codePage.StartsWith("ANSI_", StringComparison.OrdinalIgnoreCase) && int.TryParse(codePage.Substring(5), out int page))
        {
            try { encoding = Encoding.GetEncoding(page); } catch (Exception) { }
        }
        return encoding.GetString(bytes).TrimStart('\uFEFF');
    }

    private static string HeaderText(string text, string name)
    {
        Match match = Regex.Match(text, Regex.Escape(name) + @"[ \t]*\r?\n[ \t]*\d+[ \t]*\r?\n([^\r\n]*)");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>Group-code/value pairs gathered into records, each starting at a group 0.</summary>
    private static List<Record> Split(string text)
    {
        string[] lines = text.Split('\n');
        List<Record> records = new List<Record>();
        Record record = null;
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                throw new InvalidDataException("DXF line " + (i + 1) + ": a group code was expected, found '" + lines[i].Trim() + "'.");
            }
            string value = lines[i + 1].TrimEnd('\r');
            if (code == 0)
            {
                record = new Record(value.Trim());
                records.Add(record);
                if (record.Type == "EOF")
                {
                    break;
                }
            }
            else if (record != null)
            {
                record.Pairs.Add(new KeyValuePair<int, string>(code, value));
            }
        }
        return records;
    }

    private void ReadRecords(List<Record> records)
    {
        string section = null;
        BlockRecord block = null;
        Entity sequenceOwner = null;
        foreach (Record record in records)
        {
            switch (record.Type)
            {
                case "SECTION":
                    section = record.Text(2);
                    if (section == "HEADER")
                    {
                        ReadHeader(record);
                    }
                    continue;
                case "ENDSEC":
                    section = null;
                    continue;
            }
            // Only the LAYER table is kept here. ACadSharp also reads line types, text styles,
            // dimension styles and the other tables, plus the CLASSES and OBJECTS sections.
            if (section == "TABLES" && record.Type == "LAYER")
            {
                ReadLayer(record);
            }
            else if (section == "BLOCKS" && record.Type == "BLOCK")
            {
                block = document.BlockRecords.GetOrAdd(record.Text(2) ?? "");
                block.BlockEntity.BasePoint = record.Point(10);
                block.BlockEntity.Handle = record.Handle();
                block.Flags = (BlockTypeFlags)record.Int(70, 0);
            }
            else if (section == "BLOCKS" && record.Type == "ENDBLK")
            {
                block = null;
            }
            else if (section == "BLOCKS" || section == "ENTITIES")
            {
                BlockRecord owner = section == "BLOCKS" ? block
                    : document.BlockRecords.GetOrAdd(record.Int(67, 0) == 1 ? CadDocument.PaperSpaceName : CadDocument.ModelSpaceName);
                ReadEntity(record, owner, ref sequenceOwner);
            }
        }
        foreach (Action link in links)
        {
            link();
        }
    }

    private void ReadHeader(Record record)
    {
        string variable = null;
        foreach (KeyValuePair<int, string> pair in record.Pairs)
        {
            if (pair.Key == 9)
            {
                variable = pair.Value.Trim();
            }
            else if (variable == "$INSUNITS" && pair.Key == 70)
            {
                // Only $INSUNITS is taken from the header here, while ACadSharp fills in the
                // header variables it knows.
                document.Header.InsUnits = (UnitsType)ParseInt(pair.Value);
            }
        }
    }

    private void ReadLayer(Record record)
    {
        Layer layer = LayerNamed(record.Text(2) ?? "");
        int color = record.Int(62, 7);
        layer.Handle = record.Handle();
        layer.Color = new Color((short)Math.Abs(color));
        layer.IsOn = color >= 0;
        layer.Flags = (LayerFlags)record.Int(70, 0);
    }

    private Layer LayerNamed(string name)
    {
        if (!layers.TryGetValue(name, out Layer layer))
        {
            layer = new Layer { Name = name };
            layers[name] = layer;
        }
        return layer;
    }

    /// <summary>VERTEX records belong to the POLYLINE before them, and ATTRIB records to the INSERT, up to SEQEND.</summary>
    private void ReadEntity(Record record, BlockRecord owner, ref Entity sequenceOwner)
    {
        if (record.Type == "VERTEX")
        {
            if ((record.Int(70, 0) & 16) == 0)
            {
                if (sequenceOwner is Polyline2D polyline2D)
                {
                    polyline2D.Vertices.Add(new Vertex2D { Location = record.Point(10) });
                }
                else if (sequenceOwner is Polyline3D polyline3D)
                {
                    polyline3D.Vertices.Add(new Vertex3D { Location = record.Point(10) });
                }
            }
            return;
        }
        if (record.Type == "SEQEND")
        {
            sequenceOwner = null;
            return;
        }
        if (record.Type == "ATTRIB")
        {
            // ATTRIB records are dropped here; ACadSharp attaches them to the insert's Attributes.
            return;
        }
        Entity entity = CreateEntity(record);
        if (record.Type == "POLYLINE")
        {
            sequenceOwner = entity;
        }
        if (entity == null)
        {
            if (skipped.Add(record.Type))
            {
                notification?.Invoke("DXF: " + record.Type + " is not read.");
            }
            return;
        }
        entity.Handle = record.Handle();
        entity.Layer = LayerNamed(record.Text(8) ?? "0");
        // Only the handle, layer and colour are set here; ACadSharp also reads each entity's line
        // type, lineweight and other common groups.
        entity.Color = new Color((short)record.Int(62, 256));
        owner?.Entities.Add(entity);
    }

    private Entity CreateEntity(Record record)
    {
        switch (record.Type)
        {
            case "LINE":
                return new Line { StartPoint = record.Point(10), EndPoint = record.Point(11) };
            case "CIRCLE":
                return new Circle { Center = record.Point(10), Radius = record.Number(40, 0) };
            case "ARC":
                return new Arc { Center = record.Point(10), Radius = record.Number(40, 0), StartAngle = Radians(record.Number(50, 0)), EndAngle = Radians(record.Number(51, 0)) };
            case "LWPOLYLINE":
                return ReadLwPolyline(record);
            case "POLYLINE":
                int flags = record.Int(70, 0);
                // Polygon meshes (16) and polyface meshes (64) are not read; their vertices are skipped.
                if ((flags & (16 | 64)) != 0)
                {
                    // Meshes give null here, so they and their vertices are left out, whereas
                    // ACadSharp reads polyface meshes into their own entity.
                    return null;
                }
                if ((flags & 8) != 0)
                {
                    return new Polyline3D { IsClosed = (flags & 1) != 0 };
                }
                return new Polyline2D { IsClosed = (flags & 1) != 0 };
            case "TEXT":
                return ReadText(new TextEntity(), record, 73);
            case "ATTDEF":
                return ReadText(new AttributeDefinition(), record, 74);
            case "MTEXT":
                return ReadMText(record);
            case "INSERT":
                Insert insert = new Insert
                {
                    InsertPoint = record.Point(10),
                    XScale = record.Number(41, 1),
                    YScale = record.Number(42, 1),
                    ZScale = record.Number(43, 1),
                    Rotation = Radians(record.Number(50, 0))
                };
                string blockName = record.Text(2);
                links.Add(() => insert.Block = document.BlockRecords.Find(blockName));
                return insert;
            case "DIMENSION":
                return ReadDimension(record);
            default:
                // Any type not listed gives null and is skipped after one notification per type,
                // while ACadSharp reads many more, such as ELLIPSE, SPLINE and HATCH.
                return null;
        }
    }

    private static LwPolyline ReadLwPolyline(Record record)
    {
        LwPolyline polyline = new LwPolyline { IsClosed = (record.Int(70, 0) & 1) != 0 };
        LwPolyline.Vertex vertex = null;
        foreach (KeyValuePair<int, string> pair in record.Pairs)
        {
            if (pair.Key == 10)
            {
                vertex = new LwPolyline.Vertex { Location = new XY(ParseNumber(pair.Value), 0) };
                polyline.Vertices.Add(vertex);
            }
            else if (pair.Key == 20 && vertex != null)
            {
                vertex.Location = new XY(vertex.Location.X, ParseNumber(pair.Value));
            }
            else if (pair.Key == 42 && vertex != null)
            {
                // Widths (groups 40, 41) and the elevation (38) are not read here, though
                // ACadSharp keeps them.
                vertex.Bulge = ParseNumber(pair.Value);
            }
        }
        return polyline;
    }

    private static TextEntity ReadText(TextEntity text, Record record, int verticalCode)
    {
        text.Value = record.Content(1) ?? "";
        text.InsertPoint = record.Point(10);
        text.AlignmentPoint = record.Point(11);
        text.Height = record.Number(40, 0);
        text.WidthFactor = record.Number(41, 1);
        text.Rotation = Radians(record.Number(50, 0));
        text.HorizontalAlignment = (TextHorizontalAlignment)record.Int(72, 0);
        text.VerticalAlignment = (TextVerticalAlignmentType)record.Int(verticalCode, 0);
        return text;
    }

    /// <summary>The text is every group 3 chunk followed by group 1; the direction (group 11), when given, sets the rotation.</summary>
    private static MText ReadMText(Record record)
    {
        MText text = new MText
        {
            Value = string.Concat(record.Pairs.Where(p => p.Key == 3).Select(p => Unescape(p.Value))) + (record.Content(1) ?? ""),
            InsertPoint = record.Point(10),
            AlignmentPoint = record.Point(11),
            Height = record.Number(40, 0),
            RectangleWidth = record.Number(41, 0),
            HorizontalWidth = record.Number(42, 0),
            VerticalHeight = record.Number(43, 0),
            AttachmentPoint = (AttachmentPointType)record.Int(71, 1)
        };
        text.Rotation = record.Has(11) ? Math.Atan2(text.AlignmentPoint.Y, text.AlignmentPoint.X) : Radians(record.Number(50, 0));
        return text;
    }

    /// <summary>Group 70 (low three bits) gives the kind; the measurement is group 42, or taken from the definition points.</summary>
    private Dimension ReadDimension(Record record)
    {
        XYZ first = record.Point(13), second = record.Point(14), center = record.Point(10), rim = record.Point(15);
        double rotation = Radians(record.Number(50, 0));
        Dimension dimension;
        double measured;
        switch (record.Int(70, 0) & 7)
        {
            case 0:
                dimension = new DimensionLinear { FirstPoint = first, SecondPoint = second, Rotation = rotation };
                measured = Math.Abs((second.X - first.X) * Math.Cos(rotation) + (second.Y - first.Y) * Math.Sin(rotation));
                break;
            case 1:
                dimension = new DimensionAligned { FirstPoint = first, SecondPoint = second };
                measured = Distance(first, second);
                break;
            case 3:
                dimension = new DimensionDiameter();
                measured = Distance(center, rim);
                break;
            case 4:
                dimension = new DimensionRadius();
                measured = Distance(center, rim);
                break;
            default:
                // Angular (2, 5) and ordinate (6) dimensions give null here, so they are skipped,
                // though ACadSharp reads them.
                return null;
        }
        dimension.Text = record.Content(1) ?? "";
        dimension.Measurement = record.Has(42) ? record.Number(42, 0) : measured;
        dimension.TextMiddlePoint = record.Point(11);
        string blockName = record.Text(2);
        links.Add(() => dimension.Block = document.BlockRecords.Find(blockName));
        return dimension;
    }

    private static double Distance(XYZ a, XYZ b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));

    private static double Radians(double degrees) => degrees * Math.PI / 180;

    private static double ParseNumber(string value) => double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static int ParseInt(string value) => (int)double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Characters written as \U+XXXX (files before AutoCAD 2007) become the characters themselves.</summary>
    private static string Unescape(string value) =>
        Regex.Replace(value, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

    private sealed class Record
    {
        public Record(string type)
        {
            Type = type;
        }

        public string Type { get; }
        public List<KeyValuePair<int, string>> Pairs { get; } = new List<KeyValuePair<int, string>>();

        public bool Has(int code) => Pairs.Any(p => p.Key == code);

        private string First(int code) => Pairs.Where(p => p.Key == code).Select(p => p.Value).FirstOrDefault();

        /// <summary>A text value as written, with \U+XXXX sequences decoded.</summary>
        public string Content(int code) => First(code) is string value ? Unescape(value) : null;

        /// <summary>A name (layer, block, section), trimmed.</summary>
        public string Text(int code) => First(code)?.Trim();

        public double Number(int code, double fallback) => First(code) is string value ? ParseNumber(value) : fallback;

        public int Int(int code, int fallback) => First(code) is string value ? ParseInt(value) : fallback;

        public XYZ Point(int code) => new XYZ(Number(code, 0), Number(code + 10, 0), Number(code + 20, 0));

        public ulong Handle() => ulong.TryParse(First(5)?.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle) ? handle : 0;
    }
}
