/*
 * Reads a shapefile set (.shp geometry, .dbf attributes and .prj projection) into a SiteDataset of
 * buildings and elevation contours expressed in a chosen KoreanTM belt. PeekBelt and HeaderBounds
 * read only the bounding box in the 100-byte main header, so a belt can be chosen or an oversized
 * file rejected before any record is decoded. Read walks the records in file order and pairs the
 * n-th record with the n-th dBASE row through DbfTable. It hands each record to ParseRecord, which
 * turns polygons into buildings and turns polylines and points into contours. Bounds filtering
 * uses the file's own coordinates, and each kept vertex is then reprojected through PrjInfo; when
 * there is no .prj, coordinates pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// Reads site shapefiles: building polygons, contour polylines and elevation
    /// points, with their dBASE attributes, reprojected into the target belt.
    /// </summary>
    public static class ShapefileReader
    {
        /// <summary>
        /// Shape type codes from the shapefile format; each Z variant is the base code plus 10 and
        /// each M variant the base plus 20, so 5, 15 and 25 are all polygons.
        /// </summary>
        const int ShpPolygon = 5, ShpPolygonZ = 15, ShpPolygonM = 25;
        const int ShpPolyLine = 3, ShpPolyLineZ = 13, ShpPolyLineM = 23;
        const int ShpPoint = 1, ShpPointZ = 11, ShpPointM = 21;

        /// <summary>Peek the origin without reading all records.</summary>
        public static KoreanTM.Belt? PeekBelt(string shpPath)
        {
            // Any failure, including a missing .shp or an unreadable .prj, yields null rather than
            // an exception.
            try
            {
                var prj = PrjInfo.Read(Path.ChangeExtension(shpPath, ".prj"));
                // Without a .prj the units of the header box are unknown, so no belt is picked.
                if (prj == null) return null;
                using (var fs = new FileStream(shpPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    // The main header is 100 bytes, so a shorter file cannot hold the bounding
                    // box.
                    if (fs.Length < 100) return null;
                    // Bytes 36 to 67 of the header hold Xmin, Ymin, Xmax and Ymax as little-endian
                    // doubles, which BinaryReader reads natively.
                    fs.Position = 36;
                    double minX = br.ReadDouble(), minY = br.ReadDouble();
                    double maxX = br.ReadDouble(), maxY = br.ReadDouble();
                    // Only the centre of the whole-file box decides the belt.
                    double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;

                    double lon, lat;
                    if (prj.IsGeographic) { lon = cx; lat = cy; }
                    else KoreanTM.ToLonLat(cx, cy, prj.Tm, out lon, out lat);
                    // Korea longitudes sit roughly 124–130.  Anything else is a
                    // mis-labelled belt and we refuse rather than guess.
                    if (lon < 100 || lon > 140) return null;
                    // The cut-offs are half-open: 125.9 gives West, exactly 126.0 gives Central,
                    // 129.5 gives East, and anything from 130 up to 140 gives EastSea.
                    if (lon < 126) return KoreanTM.Belt.West;
                    if (lon < 128) return KoreanTM.Belt.Central;
                    if (lon < 130) return KoreanTM.Belt.East;
                    return KoreanTM.Belt.EastSea;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Keys are tried in array order and the first non-blank value wins, so earlier entries
        /// take priority when a row carries several of them.
        /// </summary>
        static readonly string[] ELevKeys = { Resources.Strings.tU(), Resources.Strings.tu(), Resources.Strings.tN(), Resources.Strings.tm(), Resources.Strings.tM(), Resources.Strings.tn(), Resources.Strings.tO(), Resources.Strings.tP(), Resources.Strings.tV() };
        static readonly string[] FloorKeys = { Resources.Strings.TT(), Resources.Strings.Tt(), Resources.Strings.TU(), Resources.Strings.Tu(), Resources.Strings.Tv(), Resources.Strings.TW(), Resources.Strings.Tw() };
        /// <summary>
        /// Lookups go through Row's case-insensitive dictionary, so these keys match field names
        /// whatever their letter case.
        /// </summary>
        static readonly string[] BsmtKeys  = { "지하층수", "지하" , "UDGRD_FLR", "BsmtArea" };
        static readonly string[] HeightKeys = { "높이", "건축물높이", "AwningHgt", "OTSDVISBLHL", "Height" };
        static readonly string[] NameKeys  = { Resources.Strings.tD(), Resources.Strings.td(), Resources.Strings.tE(), Resources.Strings.te(), Resources.Strings.tf() };
        static readonly string[] UseKeys   = { Resources.Strings.tG(), Resources.Strings.tv(), Resources.Strings.tg(), Resources.Strings.tH(), Resources.Strings.th() };
        static readonly string[] IdKeys    = { "행정동건물키", "시설물관리번호", "고유식별자", "BldmanNo", "모델링키" };

        /// <summary>
        /// Bounds check on the *header* before decoding, so that a file far
        /// larger than the site can be rejected early.
        /// </summary>
        public static SiteBounds HeaderBounds(string shpPath, KoreanTM.Belt belt)
        {
            // Null covers an unreadable, too short or degenerate header alike, and the caller
            // cannot tell these cases apart.
            try
            {
                var prj = PrjInfo.Read(Path.ChangeExtension(shpPath, ".prj"));
                using (var fs = new FileStream(shpPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    if (fs.Length < 100) return null;
                    fs.Position = 36;
                    double minX = br.ReadDouble(), minY = br.ReadDouble();
                    double maxX = br.ReadDouble(), maxY = br.ReadDouble();
                    // Zero-width, zero-height and NaN boxes are all rejected, because the positive
                    // comparison is false for each of them.
                    if (!(maxX > minX) || !(maxY > minY)) return null;
                    // With no .prj the box is returned in the file's own units.
                    if (prj == null) return new SiteBounds { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
                    // Reproject the four corners rather than assuming the file is
                    // axis-aligned in target — the PRJ is arbitrary.
                    double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
                    // Each corner goes through ToTarget, and the min and max of the four results
                    // form the box; for example, corners mapping to x values 10, 12, 11 and 13
                    // give MinX 10 and MaxX 13.
                    foreach (double[] c in new[]{new[]{minX, minY}, new[]{minX, maxY}, new[]{maxX, minY}, new[]{maxX, maxY}})
                    {
                        prj.ToTarget(c[0], c[1], belt, out double tx, out double ty);
                        if (tx < mnX) mnX = tx; if (ty < mnY) mnY = ty;
                        if (tx > mxX) mxX = tx; if (ty > mxY) mxY = ty;
                    }
                    return new SiteBounds { MinX = mnX, MinY = mnY, MaxX = mxX, MaxY = mxY };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the dataset even when it is empty; without bounds every record is kept, and with
        /// them records are tested in the file's CRS after ToSourceBounds.
        /// </summary>
        public static SiteDataset Read(string shpPath, KoreanTM.Belt belt, SiteBounds bounds = null)
        {
            var ds = new SiteDataset { Belt = belt, Source = Path.GetFileNameWithoutExtension(shpPath) };
            var prj = PrjInfo.Read(Path.ChangeExtension(shpPath, ".prj"));

            // Bounds come in target metres; the file is in its own CRS.
            SiteBounds tgt = bounds == null ? null : ToSourceBounds(bounds, prj, belt);

            string dbfPath = Path.ChangeExtension(shpPath, ".dbf");
            // Open returns null when no .dbf exists. ParseRecord then sees no attributes, so
            // points and polylines need a shape Z and buildings get no names or counts.
            using (var dbf = DbfTable.Open(dbfPath))
            using (var fs = new FileStream(shpPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var br = new BinaryReader(fs))
            {
                if (fs.Length < 100) return ds;
                // Records start right after the 100-byte main header.
                fs.Position = 100;
                int idx = 0;
                // Each record needs at least its 8-byte header, which holds the record number and
                // the content length.
                while (fs.Position + 8 <= fs.Length)
                {
                    ReadBE(br); // record number (big-endian)
                    // The content length counts 16-bit words, so 28 words means 56 bytes of
                    // content after the header.
                    int contentWords = ReadBE(br);
                    long contentStart = fs.Position;
                    long contentEnd = contentStart + (long)contentWords * 2;
                    // ReadBE returns -1 on a short read, which lands here and ends the loop; a
                    // zero or negative length could not advance the stream.
                    if (contentWords <= 0) break;
                    // A record that claims more bytes than remain ends the read, and the records
                    // before it are kept.
                    if (contentEnd > fs.Length) break;
                    try { ParseRecord(br, dbf, idx, prj, belt, tgt, ds, contentStart, contentEnd); }
                    catch { /* one bad record never kills the site */ }
                    // Seeking to contentEnd after every record, whether it parsed or not, keeps
                    // the reader aligned even when ParseRecord stopped early or threw midway.
                    fs.Position = contentEnd;
                    // idx counts every record, including null shapes and failed ones, so record n
                    // always pairs with dBASE row n.
                    idx++;
                }
            }
            return ds;
        }

        static void ParseRecord(BinaryReader br, DbfTable dbf, int idx,
                                PrjInfo prj, KoreanTM.Belt belt, SiteBounds tgt,
                                SiteDataset ds, long contentStart, long contentEnd)
        {
            int type = br.ReadInt32(); // shapefiles are little-endian
            // Type 0 is a null shape with no geometry.
            if (type == 0) return;

            // M variants share these branches; their measure arrays are never read, and Read's
            // seek to contentEnd skips them.
            bool isPoline = type == ShpPolyLine || type == ShpPolyLineZ || type == ShpPolyLineM;
            bool isPoly   = type == ShpPolygon  || type == ShpPolygonZ  || type == ShpPolygonM;
            bool isPoint  = type == ShpPoint    || type == ShpPointZ    || type == ShpPointM;

            if (isPoint)
            {
                double x = br.ReadDouble(), y = br.ReadDouble();
                // Shape Z for a point is optional (may be absent at end).
                double? elev = null;
                // The Z double is read only if 8 bytes still remain inside the record.
                if (type == ShpPointZ && br.BaseStream.Position + 8 <= contentEnd)
                    elev = br.ReadDouble();
                double? dbfElev = Num(dbf?.Row(idx), ELevKeys);
                // An elevation attribute in the dBASE row overrides the shape's own Z.
                elev = dbfElev ?? elev;
                if (!elev.HasValue) return;
                // The raw source coordinates are tested, because tgt was already converted into
                // the file's CRS.
                if (tgt != null && !tgt.Contains(x, y)) return;
                var pt = new List<SitePoint>(1);
                if (prj == null) pt.Add(new SitePoint(x, y));
                else { prj.ToTarget(x, y, belt, out double tx, out double ty); pt.Add(new SitePoint(tx, ty)); }
                // A point is stored as a one-vertex contour at its elevation.
                ds.Contours.Add(new SiteContour { Elevation = elev.Value, Points = pt });
                return;
            }

            if (!isPoly && !isPoline) return;

            double minX = br.ReadDouble(), minY = br.ReadDouble();
            double maxX = br.ReadDouble(), maxY = br.ReadDouble();
            // The whole record is skipped when its box misses the bounds, before parts or points
            // are read.
            if (tgt != null && !Overlaps(tgt, minX, minY, maxX, maxY)) return;

            int numParts = br.ReadInt32();
            int numPoints = br.ReadInt32();
            // Empty or implausible counts are rejected before allocation; 10,000,000 points would
            // already need 160 MB for xs and ys.
            if (numParts <= 0 || numPoints <= 0 || numPoints > 10000000) return;
            var parts = new int[numParts];
            for (int i = 0; i < numParts; i++) parts[i] = br.ReadInt32();
            var xs = new double[numPoints];
            var ys = new double[numPoints];
            for (int i = 0; i < numPoints; i++) { xs[i] = br.ReadDouble(); ys[i] = br.ReadDouble(); }

            // Z arrays are optional; only take them if they are still inside the record.
            double[] zs = null;
            // The Z block is zmin, zmax, then one double per point, so 16 + numPoints*8 bytes must
            // fit before contentEnd; for example, 4 points need 48 bytes.
            if ((type == ShpPolygonZ || type == ShpPolyLineZ) &&
                br.BaseStream.Position + 16 + numPoints * 8L <= contentEnd)
            {
                br.ReadDouble(); br.ReadDouble(); // zmin, zmax
                zs = new double[numPoints];
                for (int i = 0; i < numPoints; i++) zs[i] = br.ReadDouble();
            }

            var attrs = dbf?.Row(idx);

            if (isPoly)
            {
                // The first ring is the outline; further rings are holes.
                var bld = new SiteBuilding
                {
                    Name      = N(attrs, NameKeys),
                    Usage     = N(attrs, UseKeys),
                    Floors    = Int(attrs, FloorKeys),
                    Basements = Int(attrs, BsmtKeys),
                    Height    = Num(attrs, HeightKeys),
                    SourceId  = N(attrs, IdKeys),
                };
                // Part 0 becomes the outline and parts with fewer than 3 vertices are dropped. If
                // part 0 is too short, later rings can still become holes, but the check below
                // then discards the building.
                for (int p = 0; p < numParts; p++)
                {
                    var ring = RingToTarget(xs, ys, parts, numPoints, p, prj, belt);
                    if (ring.Count < 3) continue;
                    if (p == 0) bld.Outline = ring;
                    else bld.Holes.Add(ring);
                }
                if (bld.Outline != null && bld.Outline.Count >= 3)
                    ds.Buildings.Add(bld);
            }
            else
            {
                // A dBASE elevation applies to every part; otherwise each part takes the Z of its
                // first vertex, so a sloping part is flattened to that one value.
                var elev = Num(attrs, ELevKeys);
                for (int p = 0; p < numParts; p++)
                {
                    int start = parts[p];
                    // A part ends where the next one starts, or at numPoints for the last part.
                    int end = p + 1 < numParts ? parts[p + 1] : numPoints;
                    double? z = elev;
                    if (!z.HasValue && zs != null && end > start) z = zs[start];
                    if (!z.HasValue) continue;
                    var pts = RingToTarget(xs, ys, parts, numPoints, p, prj, belt);
                    // A single vertex cannot form a line.
                    if (pts.Count < 2) continue;
                    ds.Contours.Add(new SiteContour { Elevation = z.Value, Points = pts });
                }
            }
        }

        /// <summary>
        /// Collects the vertices from parts[p] up to the next part start or numPoints, converted to
        /// target. An end before start gives an empty list, and indices at or past numPoints are
        /// never read.
        /// </summary>
        static List<SitePoint> RingToTarget(double[] xs, double[] ys, int[] parts, int numPoints, int p,
                                                 PrjInfo prj, KoreanTM.Belt belt)
        {
            int start = parts[p];
            int end = p + 1 < parts.Length ? parts[p + 1] : numPoints;
            var pts = new List<SitePoint>(Math.Max(0, end - start));
            for (int i = start; i < end && i < numPoints; i++)
            {
                if (prj == null) pts.Add(new SitePoint(xs[i], ys[i]));
                else { prj.ToTarget(xs[i], ys[i], belt, out double tx, out double ty); pts.Add(new SitePoint(tx, ty)); }
            }
            return pts;
        }

        static bool Overlaps(SiteBounds b, double minX, double minY, double maxX, double maxY)
        {
            // Boxes that only touch still count as overlapping, since only strict separation
            // returns false.
            return !(maxX < b.MinX || minX > b.MaxX || maxY < b.MinY || minY > b.MaxY);
        }

        /// <summary>
        /// Mirrors HeaderBounds in reverse: the target corners are mapped back with FromTarget and
        /// enclosed by their min and max, and without a .prj the bounds return unchanged.
        /// </summary>
        static SiteBounds ToSourceBounds(SiteBounds b, PrjInfo prj, KoreanTM.Belt belt)
        {
            if (prj == null) return b;
            double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
            foreach (double[] c in new[] { new[] { b.MinX, b.MinY }, new[] { b.MinX, b.MaxY }, new[] { b.MaxX, b.MinY }, new[] { b.MaxX, b.MaxY } })
            {
                prj.FromTarget(c[0], c[1], belt, out double sx, out double sy);
                if (sx < mnX) mnX = sx; if (sy < mnY) mnY = sy;
                if (sx > mxX) mxX = sx; if (sy > mxY) mxY = sy;
            }
            return new SiteBounds { MinX = mnX, MinY = mnY, MaxX = mxX, MaxY = mxY };
        }

        /// <summary>
        /// Returns the first non-blank value among the keys in order, or null when the row is null
        /// or no key has text.
        /// </summary>
        static string N(Dictionary<string, string> row, string[] keys)
        {
            if (row == null) return null;
            foreach (var k in keys)
                if (row.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        static double? Num(Dictionary<string, string> row, string[] keys)
        {
            string v = N(row, keys);
            // Parsing uses the invariant culture, so "12.5" gives 12.5, while zero, negatives and
            // unparsable text all give null; an attribute of 0 therefore counts as absent.
            if (v != null && double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && d > 0) return d;
            return null;
        }

        static int? Int(Dictionary<string, string> row, string[] keys)
        {
            double? d = Num(row, keys);
            // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            if (d.HasValue) return (int)Math.Round(d.Value);
            return null;
        }

        /// <summary>Shape records are big-endian; everything else in the file is little-endian.</summary>
        static int ReadBE(BinaryReader br)
        {
            // Bytes 00 00 00 1C give 28; a short read returns -1 so the caller stops.
            var b = br.ReadBytes(4);
            if (b.Length < 4) return -1;
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }
    }

    /// <summary>Tiny dBASE III reader — attributes are only ever looked up by key, so
    /// nothing beyond field name/length/offset is needed.</summary>
    public class DbfTable : IDisposable
    {
        FileStream fs;
        public int RecordCount { get; private set; }
        int headerLen, recordLen;
        System.Text.Encoding enc;

        /// <summary>
        /// Returns null for a missing file or a header under 32 bytes; otherwise the caller owns
        /// the open stream and must Dispose it.
        /// </summary>
        public static DbfTable Open(string path)
        {
            if (!File.Exists(path)) return null;
            var t = new DbfTable();
            t.fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            t.enc = ShapefileEncoding();
            var h = new byte[32];
            if (t.fs.Read(h, 0, 32) != 32) { t.Dispose(); return null; }
            // Bytes 4–7 hold the record count, 8–9 the header length and 10–11 the record length;
            // BitConverter uses machine byte order, which matches these little-endian fields on
            // little-endian hosts.
            t.RecordCount = BitConverter.ToInt32(h, 4);
            t.headerLen = BitConverter.ToInt16(h, 8);
            t.recordLen = BitConverter.ToInt16(h, 10);

            int off = 0;
            var buf = new byte[32];
            // Field descriptors are 32 bytes each from offset 32, and headerLen - 1 leaves room
            // for the 0x0D terminator byte.
            while (t.fs.Position < t.headerLen - 1)
            {
                int first = t.fs.ReadByte();
                if (first < 0 || first == 0x0D) break; // terminator
                buf[0] = (byte)first;
                if (t.fs.Read(buf, 1, 31) != 31) break;
                int nameLen = 0;
                while (nameLen < 11 && buf[nameLen] != 0) nameLen++;
                var field = new DbfField
                {
                    Name = t.enc.GetString(buf, 0, nameLen).Trim(),
                    TypeCode = (char)buf[11],
                    Length = buf[16],
                    Offset = off
                };
                // Offsets accumulate field lengths in declaration order and count from the start
                // of the record data after the deletion flag.
                off += field.Length;
                t.fields.Add(field);
            }
            return t;
        }

        class DbfField { public string Name; public char TypeCode; public int Length; public int Offset; }
        readonly List<DbfField> fields = new List<DbfField>();

        public System.Collections.Generic.IEnumerable<string> FieldNames
        {
            get { foreach (var f in fields) yield return f.Name; }
        }

        /// <summary>
        /// Always returns a dictionary, empty when the index is out of range, the file is short or
        /// the record is deleted. Each call moves the shared stream position.
        /// </summary>
        public Dictionary<string, string> Row(int i)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (fs == null || i < 0 || i >= RecordCount) return row;
            // Rows are fixed-width after the header; for example, headerLen 161 and recordLen 50
            // put row 2 at byte 261.
            long pos = headerLen + (long)i * recordLen;
            if (pos + recordLen > fs.Length) return row;
            fs.Position = pos;
            var buf = new byte[recordLen];
            if (fs.Read(buf, 0, recordLen) != recordLen) return row;
            // The first byte is the deletion flag, and 0x2A marks a deleted record, whose
            // attributes then look absent.
            if (buf.Length != 0 && buf[0] == 0x2A) return row; // deleted record
            foreach (var f in fields)
            {
                // The +1 skips the deletion flag.
                int start = 1 + f.Offset;
                if (start + f.Length > buf.Length) break;
                string v = enc.GetString(buf, start, f.Length).Trim();
                // Blank, space-padded values are left out, so lookups treat them as missing.
                if (v.Length > 0) row[f.Name] = v;
            }
            return row;
        }

        static System.Text.Encoding ShapefileEncoding()
        {
            // Code page 949 works directly where the runtime has it built in; otherwise
            // GetEncoding throws and the provider route is tried.
            try { return System.Text.Encoding.GetEncoding(949); } catch { }
            try
            {
                // Register the code-pages provider so EUC-KR becomes decodable,
                // then retry; otherwise fall back to UTF-8.
                var t = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
                // The provider is found by reflection, so when its assembly is absent t is null
                // and the code falls through to UTF-8.
                var p = t?.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                var provider = p?.GetValue(null, null) as System.Text.EncodingProvider;
                if (provider != null) { System.Text.Encoding.RegisterProvider(provider); return System.Text.Encoding.GetEncoding(949); }
            }
            catch { }
            // The fallback is UTF-8 without a byte order mark.
            return new System.Text.UTF8Encoding(false);
        }

        public void Dispose()
        {
            // Nulling fs makes later Row calls return empty rows and makes repeated Dispose calls
            // do nothing.
            if (fs != null) { fs.Dispose(); fs = null; }
        }
    }

    /// <summary>
    /// Holds counters, an anchor coordinate pair and notes as public mutable fields; nothing in
    /// this file sets or reads them.
    /// </summary>
    public class SiteBuildResult
    {
        public int Created;
        public int SkippedFarAway;
        public int SkippedBadShape;
        public int TerrainPoints;
        public int TerrainSlabs;
        public double AnchorX, AnchorY;
        public List<string> Notes = new List<string>();
        public bool MassHiddenInView;
    }
}
