/*
 * Splits a basic layered Revit wall into one single-layer wall per non-zero compound-structure
 * layer, with each copy shifted along the wall's Orientation so it sits where that layer sat.
 * BuildPlan only reads the model and fills a PeelWallPlan with layer offsets, target type names
 * and hosted instances. FindTypeConflicts reports target names already taken by a differing type,
 * and ResolveTypes reuses, adapts or duplicates wall types and stores their ids on the layer
 * plans. Execute then copies the source once per layer and carries over doors, openings, cuts,
 * end-join settings and geometry joins; it reads ResolvedTypeId from ResolveTypes, which reads
 * TargetTypeName from BuildPlan. TrimSameMaterialLayers runs afterwards over the created walls to
 * pull same-type corner ends together, and diagnostic lines go to one append-only log file when
 * tracing is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.Shared;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoPeel;

/// <summary>
/// Kavram: duvarın N katmanı → N duvar, üst üste dizili.
/// </summary>
public static class WallPeelService
{
    /// <summary>
    /// Tolerance in Revit internal length units (feet). Layers at or below it count as zero width,
    /// and it also rejects near-parallel lines in IntersectXY and degenerate segments in
    /// IsOnSegment.
    /// </summary>
    private const double MM_EPS = 1e-09;

    /// <summary>
    /// Fixed log path under the user's roaming application-data folder, computed once and also
    /// exposed through LogPath.
    /// </summary>
    private static readonly string LogFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QUANOVIO", "_AutoPeel.txt");

    /// <summary>Tanılama açıksa günlüğe bir satır yazar.</summary>
    private static void Log(string message)
    {
        // Returns before any file work when diagnostics are off, so logging costs nothing in
        // normal runs.
        if (!DiagLog.Enabled) return;
        // Any I/O failure is swallowed, so a locked or unwritable log file cannot abort a peel
        // operation.
        try
        {
            // Millisecond timestamps let steps within one command be told apart.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            // Creates the folder on every call, which is harmless when it already exists and
            // covers a folder removed between calls.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFile));
            System.IO.File.AppendAllText(LogFile, line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>Girintili satır yazar; varsa istisna bilgisi eklenir.</summary>
    private static void Log(string message, Exception ex = null)
    {
        // Exception type and message are appended in brackets, and the two leading spaces indent
        // the line under the preceding heading. A call with a single string argument binds to the
        // other overload and is not indented.
        string text = ex != null ? $"{message} [{ex.GetType().Name}: {ex.Message}]" : message;
        Log("  " + text);
    }

    /// <summary>Duvar sayısı ve doküman — bir seansın başında.</summary>
    public static void LogSessionStart(Document doc, int wallCount)
    {
        // An empty message still gets a timestamp, which gives a visual break between sessions in
        // the shared file.
        Log("");
        Log("── OTOMATIK KAT SOYMA ──");
        Log($"duvar sayısı: {wallCount}  doc: {doc?.Title}");
        Log("Günlük dosyası: " + LogFile);
    }

    /// <summary>Log dosyasının yolu — pencerede "Log…" bağlantısı için.</summary>
    public static string LogPath => LogFile;

    /// <summary>Serbest mesaj yazar — eklenti komutları adım adım kayıt düşmek için kullansın diye.</summary>
    public static void LogInfo(string msg) => Log(msg);

    // ── Plan ───────────────────────────────────────────────────────────────

    /// <summary>Yalnız değerlendirir, modele dokunmaz. Değişiklikler
    /// <see cref="Execute"/>'a aittir.</summary>
    public static PeelWallPlan BuildPlan(Document doc, Wall wall, PeelOptions opt)
    {
        // The plan carries the wall id and type name even when it is skipped, so callers can list
        // why each wall was not peeled. Every early return below only sets Skip.
        var plan = new PeelWallPlan { WallId = wall.Id };
        WallType sourceType = wall.WallType;
        plan.WallTypeName = sourceType?.Name ?? "?";

        Log($"soyulacak duvar: {IssueRecord.Utils.ElementIdHelper.GetValue(wall.Id)} tip=\"{plan.WallTypeName}\" Kind={sourceType?.Kind}");

        // Curtain walls get their own skip reason. A missing type, stacked walls and any other
        // non-basic kind all map to NotBasic.
        if (sourceType == null || sourceType.Kind != WallKind.Basic)
        {
            plan.Skip = sourceType != null && sourceType.Kind == WallKind.Curtain
                ? PeelSkipReason.Curtain : PeelSkipReason.NotBasic;
            return plan;
        }

        CompoundStructure cs = sourceType.GetCompoundStructure();
        if (cs == null)
        {
            plan.Skip = PeelSkipReason.NoCompoundStructure;
            return plan;
        }

        IList<CompoundStructureLayer> layers = cs.GetLayers();
        // A type with zero or one layer has nothing to split.
        if (layers == null || layers.Count <= 1)
        {
            plan.Skip = PeelSkipReason.SingleLayer;
            return plan;
        }

        // Yalnız eğri konumlu duvar kabul edilir.
        if (!(wall.Location is LocationCurve))
        {
            plan.Skip = PeelSkipReason.NotStraightWall;
            return plan;
        }

        // Profil eğrilerini bir kez topla — hem plan.IsProfiled hem
        // OuterLoop/InnerLoops için.
        var loops = GetProfileLoops(doc, wall);
        // When the wall has a dependent sketch, its loops are kept on the plan so the outline is
        // preserved. A wall without one yields null here and is treated as a plain wall.
        if (loops != null && loops.Count > 0)
        {
            Log($"  profil döngü sayısı: {loops.Count}");
            for (int li = 0; li < loops.Count; li++)
                Log($"    loop[{li}] eleman={loops[li].Count} alan={AreaXY(loops[li])}");

            // The loop with the largest bounding-box diagonal is taken as the outer outline. The
            // remaining loops, matched by reference, become the inner loops.
            var outer = PickOuterLoop(loops);
            if (outer == null)
            {
                Log("  → atlandı: OUTER loop seçilemedi (profil üzerinden editlenmiş)", null);
                plan.Skip = PeelSkipReason.ProfileEdited;
                return plan;
            }
            plan.IsProfiled = true;
            plan.OuterLoop = outer;
            foreach (var l in loops)
                if (!ReferenceEquals(l, outer)) plan.InnerLoops.Add(l);
            Log($"  dış profil korunacak, inner {plan.InnerLoops.Count} adet profilde kalacak");
        }
        else
        {
            Log("  düz duvar — profile atlanıyor (loop yok)");
        }

        // Sıfır/negatif genişlik önlenir.
        int nonZero = layers.Count(l => l.Width > MM_EPS);
        // Zero-width layers are not peeled, and at least two layers wider than MM_EPS are needed.
        // A type with one real layer plus a zero-width layer is therefore skipped as SingleLayer.
        if (nonZero <= 1)
        {
            plan.Skip = PeelSkipReason.SingleLayer;
            return plan;
        }
        // Records how many zero-width layers were dropped, for reporting.
        plan.DroppedZeroWidth = layers.Count - nonZero;
        plan.TotalWidth = wall.Width;
        plan.Flipped = wall.Flipped;

        plan.LocationLine = GetLocationLine(wall);
        // Distance of the location line from the exterior face. Combined with each layer's center
        // below, it gives where that layer sits relative to the line.
        double lineOffset = GetLocationLineOffset(cs, layers, plan.LocationLine, plan.TotalWidth);

        Log($"katman={layers.Count} sıfır={layers.Count - nonZero} toplam={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(plan.TotalWidth))}mm lokasyon={plan.LocationLine} flipped={plan.Flipped} ofset={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(lineOffset))}mm");

        // Running width measured from the exterior face; GetLayers lists layers from exterior to
        // interior. Zero-width layers add nothing but are still walked, so LayerIndex keeps the
        // source index.
        double thinSum = 0;
        for (int i = 0; i < layers.Count; i++)
        {
            CompoundStructureLayer lyr = layers[i];
            // Center of this layer measured from the exterior face: the widths before it plus half
            // its own.
            double layerCenterFromEnd = thinSum + lyr.Width / 2;
            thinSum += lyr.Width;
            if (lyr.Width <= MM_EPS) continue; // sıfır genişlikli katman — plan dışı

            // CenterOffset is positive when the layer center lies between the exterior face and
            // the location line. Example with layers of 20, 200 and 15 mm and a centerline
            // location line: lineOffset = 117.5, the centers sit at 10, 120 and 227.5 from the
            // exterior face, giving 107.5, -2.5 and -110 mm.
            plan.Layers.Add(new PeelLayerPlan
            {
                LayerIndex    = i,
                Function      = lyr.Function,
                Width         = lyr.Width,
                MaterialId    = lyr.MaterialId,
                MaterialName  = GetMaterialName(doc, lyr.MaterialId),
                CenterOffset  = lineOffset - layerCenterFromEnd,
            });
        }

        // Names depend only on function, material and rounded width, so several layers can get the
        // same name. ResolveTypes then shares the type or adds a suffix, depending on an exact
        // match.
        foreach (var lyr in plan.Layers)
        {
            lyr.TargetTypeName = BuildTargetTypeName(opt, plan.WallTypeName, lyr);
            Log($"  katman[{lyr.LayerIndex}] {lyr.Function,-14} \"{lyr.MaterialName,-20}\" {(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(lyr.Width))}mm ofset={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(lyr.CenterOffset))}mm → \"{lyr.TargetTypeName}\"");
        }

        // Duvara bağlı kapı/pencere envanteri.
        CaptureWallDoors(doc, wall, plan);
        return plan;
    }

    /// <summary>Duvara yerleştirilmiş kapıları saptar; yüzü duvarın dış yönüne
    /// bakan kapı dış katmanda, diğerleri iç katmanda bırakılır.</summary>
    private static void CaptureWallDoors(Document doc, Wall wall, PeelWallPlan plan)
    {
        // Relies on plan.Layers already being filled, because each instance is assigned to the
        // first or last kept layer. A failed dependent lookup leaves the plan without doors.
        List<ElementId> ids;
        try
        {
            // Every dependent FamilyInstance is collected, so windows and other hosted instances
            // are handled as doors too.
            ICollection<ElementId> raw = wall.GetDependentElements(
                new ElementClassFilter(typeof(FamilyInstance)));
            ids = raw == null ? null : new List<ElementId>(raw);
        }
        catch { return; }
        if (ids == null || ids.Count == 0) return;
        if (plan.Layers.Count == 0) return;

        // Orientation is the wall's normal. It is used for the facing test here and, in Execute,
        // as the copy direction.
        XYZ wallNormal = wall.Orientation;
        // Plan layers keep source order, so the first entry is the outermost kept layer and the
        // last is the innermost.
        int outerLayer = plan.Layers[0].LayerIndex;
        int innerLayer = plan.Layers[plan.Layers.Count - 1].LayerIndex;
        foreach (ElementId id in ids)
        {
            if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
            double facing = 0;
            // If the facing vector cannot be read, facing stays 0 and the instance is treated as
            // facing the exterior.
            try { facing = fi.FacingOrientation.DotProduct(wallNormal); } catch { }
            // A dot product of exactly 0 (perpendicular facing) also counts as exterior. Negative
            // values send the instance to the innermost layer.
            bool faces = facing >= 0;
            // Origin is stored so MatchDoor can later find this instance's copy by position. It is
            // null for instances without a point location.
            var door = new PeelDoorPlan
            {
                DoorId           = id,
                Name             = fi.Symbol?.Name ?? fi.Name,
                FacesExterior    = faces,
                KeepOnLayerIndex = faces ? outerLayer : innerLayer,
                Origin           = (fi.Location as LocationPoint)?.Point,
            };
            plan.Doors.Add(door);
            Log($"  duvarda kapı: {door.Name} facingN={facing:F4} → {(faces ? "DIS (dış katmanda bırakılır)" : "İÇ")} hedef katman={door.KeepOnLayerIndex}");
        }
    }

    /// <summary>Konum çizgisinin dış yüzden uzaklığı (ft).</summary>
    private static double GetLocationLineOffset(CompoundStructure cs,
                                                IList<CompoundStructureLayer> layers,
                                                WallLocationLine locLine,
                                                double wallWidthFt)
    {
        // Returns the distance from the exterior finish face. For a 235 mm wall, a centerline
        // location line gives 117.5 mm and FinishFaceInterior gives 235 mm.
        switch (locLine)
        {
            case WallLocationLine.FinishFaceExterior:
                return 0;
            case WallLocationLine.FinishFaceInterior:
                return wallWidthFt;
            case WallLocationLine.WallCenterline:
                return wallWidthFt / 2;
            case WallLocationLine.CoreExterior:
                // A core position is the summed width of all layers before the core boundary index
                // that the compound structure reports for that side.
                return LayerSumBeforeIndex(cs, layers, cs.GetCoreBoundaryLayerIndex(ShellLayerType.Exterior));
            case WallLocationLine.CoreInterior:
                return LayerSumBeforeIndex(cs, layers, cs.GetCoreBoundaryLayerIndex(ShellLayerType.Interior));
            case WallLocationLine.CoreCenterline:
                // The core centerline is the midpoint of the two core boundary distances.
                return (LayerSumBeforeIndex(cs, layers, cs.GetCoreBoundaryLayerIndex(ShellLayerType.Exterior))
                      + LayerSumBeforeIndex(cs, layers, cs.GetCoreBoundaryLayerIndex(ShellLayerType.Interior))) / 2;
            // Any other value falls back to the middle of the wall.
            default:
                return wallWidthFt / 2;
        }
    }

    /// <summary>0..<paramref name="idx"/> aralığındaki katmanların genişlik toplamı.</summary>
    private static double LayerSumBeforeIndex(CompoundStructure cs,
                                              IList<CompoundStructureLayer> layers, int idx)
    {
        // Sums the widths of layers with an index below idx, capped at the layer count. An index
        // past the end yields the full width; 0 or a negative index yields 0.
        double sum = 0;
        for (int i = 0; i < idx && i < layers.Count; i++)
            sum += layers[i].Width;
        return sum;
    }

    /// <summary>Duvarın konum çizgisi; parametre yoksa duvar ekseni.</summary>
    private static WallLocationLine GetLocationLine(Wall wall)
    {
        // The location-line parameter is stored as an integer and cast straight to
        // WallLocationLine. When the parameter is missing, the centerline is assumed.
        Parameter p = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
        if (p == null) return WallLocationLine.WallCenterline;
        return (WallLocationLine)p.AsInteger();
    }

    /// <summary>
    /// Returns one placeholder label when there is no material, and a different one when the id no
    /// longer resolves to a Material.
    /// </summary>
    private static string GetMaterialName(Document doc, ElementId matId)
    {
        if (matId == null || matId == ElementId.InvalidElementId) return "(yok)";
        return (doc.GetElement(matId) as Material)?.Name ?? "(silinmiş)";
    }

    // ── Profil tespiti ─────────────────────────────────────────────────────

    /// <summary>Duvarın profil sketch'indeki döngüleri döker; sketch yoksa veya
    /// okunamazsa null döner.</summary>
    private static List<List<Curve>> GetProfileLoops(Document doc, Wall wall)
    {
        // Any failure while reading the sketch also returns null, which BuildPlan treats as a
        // plain, unedited wall.
        try
        {
            ICollection<ElementId> dep = wall.GetDependentElements(new ElementClassFilter(typeof(Sketch)));
            if (dep == null || dep.Count == 0) return null;

            // Only the first dependent sketch is read.
            Sketch sketch = doc.GetElement(dep.First()) as Sketch;
            if (sketch == null) return null;

            var loops = new List<List<Curve>>();
            foreach (CurveArray loop in sketch.Profile)
            {
                var list = new List<Curve>();
                foreach (Curve c in loop) list.Add(c);
                // Empty curve arrays are dropped, so AreaXY never gets an empty loop from here.
                if (list.Count > 0) loops.Add(list);
            }
            return loops.Count > 0 ? loops : null;
        }
        catch { return null; }
    }

    /// <summary>Ölçüsü en büyük döngüyü seçer.</summary>
    private static List<Curve> PickOuterLoop(List<List<Curve>> loops)
    {
        // Starts below any real size, so the first loop always replaces the initial null.
        List<Curve> best = null;
        double bestLen = -1;
        foreach (List<Curve> l in loops)
        {
            double len = AreaXY(l);
            // The comparison is strictly greater, so on a tie the earlier loop stays chosen.
            if (len > bestLen) { bestLen = len; best = l; }
        }
        return best;
    }

    /// <summary>Döngünün sınır kutusunun köşegen uzunluğu (X, Y ve Z);
    /// boş döngüde <c>-1</c> döner.</summary>
    private static double AreaXY(List<Curve> loop)
    {
        // Tessellates every curve and grows one axis-aligned box over all the points. The result
        // is that box's 3D diagonal, so a profile lying in a vertical plane still gets a non-zero
        // size. Example: points spanning 10 in X, 0 in Y and 3 in Z give sqrt(100 + 9) ≈ 10.44.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (Curve c in loop)
            foreach (XYZ p in c.Tessellate())
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }
        // minX still above maxX means no point was seen.
        if (minX > maxX) return -1;
        double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Duvardaki dikdörtgen açıklıkların iki köşesi; dikdörtgen
    /// olmayanlar atlanır.</summary>
    private static List<OpeningRect> GetRectOpenings(Document doc, Wall wall)
    {
        // An error stops the scan but keeps the rectangles already collected.
        var sonuc = new List<OpeningRect>();
        try
        {
            IList<ElementId> sketchler = wall.GetDependentElements(new ElementClassFilter(typeof(Opening)));
            if (sketchler == null) return sonuc;
            foreach (ElementId id in sketchler)
            {
                var op = doc.GetElement(id) as Opening;
                if (op == null) continue;
                // Non-rectangular openings cannot be rebuilt from two corners, so they are logged
                // and left off the copies.
                if (!op.IsRectBoundary)
                {
                    Log("BİLGİ: duvarın düz körfezli açıklığı dikdörtgen değil, id=" + id + " — açıklık-dışı kesik gerekir; v0: atlandı");
                    continue;
                }
                // Only the first two boundary points are kept. Execute later shifts them and
                // passes them to NewOpening as opposite corners.
                IList<XYZ> bb = op.BoundaryRect;
                if (bb != null && bb.Count >= 2)
                    sonuc.Add(new OpeningRect { StartPoint = bb[0], EndPoint = bb[1] });
            }
        }
        catch (Exception ex)
        {
            Log("duvar açıklıkları okunamadı; açıklık-dışı kesik", ex);
        }
        return sonuc;
    }

    /// <summary>Duvara bağlı açıklık sayısı.</summary>
    private static int CountOpenings(Document doc, Wall wall)
    {
        // Any failure counts as no openings, which makes Execute try to recreate the source
        // rectangles on that copy.
        try
        {
            ICollection<ElementId> dep = wall.GetDependentElements(new ElementClassFilter(typeof(Opening)));
            return dep?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    // ── Duvar gövdesi yaratma ──────────────────────────────────────────────

    /// <summary>Katmanın hedef tip adı.</summary>
    private static string BuildTargetTypeName(PeelOptions opt, string wallTypeName, PeelLayerPlan layer)
    {
        // Example: a Finish1 layer of material "Gypsum Wall Board", 15 mm wide, becomes
        // "Duvar-Finish1-Gypsum-Wall-Board-15". Width is rounded to whole millimetres, so 14.8 and
        // 15.2 mm share a name and TypeMatches must check the exact width.
        double widthMm = global::CheckBoxSelection.UnitConverter.FeetToMillimeters(layer.Width);
        string material = NormalizeMatName(layer.MaterialName);
        // {0}=fonksiyon, {1}=malzeme, {2}=MM cinsinden genişlik.
        return string.Format("Duvar-{0}-{1}-{2}", layer.Function, material, widthMm.ToString("0"));
    }

    private static string NormalizeMatName(string name)
    {
        // Runs of whitespace become single hyphens, so a material name forms one token in type
        // names. A blank name gets a fixed placeholder, which is used both when naming and when
        // comparing in TypeMatches.
        if (string.IsNullOrWhiteSpace(name)) return "Gövde";
        string f = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s+", "-").Trim();
        if (!string.IsNullOrEmpty(f)) return f;
        return "Gövde";
    }

    // ── Tip çakışma denetimi ───────────────────────────────────────────────

    /// <summary>Hedef tip adı modelde varsa ve katmanla uyuşmuyorsa çakışma olarak raporlar.</summary>
    public static List<TypeConflict> FindTypeConflicts(Document doc, List<PeelWallPlan> plans)
    {
        // Read-only scan over the existing basic wall types. It runs before ResolveTypes so a
        // decision can be made for each conflicting name.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(t => t.Kind == WallKind.Basic)
            .ToList();
        // Keyed ignoring case, the same way names are compared below, so each conflicting name is
        // reported once even across many walls.
        var result = new Dictionary<string, TypeConflict>(StringComparer.OrdinalIgnoreCase);

        // Skipped plans are ignored.
        foreach (PeelWallPlan plan in plans.Where(p => p.CanPeel))
        {
            foreach (PeelLayerPlan layer in plan.Layers)
            {
                if (result.ContainsKey(layer.TargetTypeName)) continue;
                WallType t = existing.FirstOrDefault(w =>
                    string.Equals(w.Name, layer.TargetTypeName, StringComparison.OrdinalIgnoreCase));
                // There is no conflict when the name is free or the existing type already has the
                // same single layer.
                if (t == null || TypeMatches(doc, t, layer)) continue;
                // Old layer details are shown only when the existing type has exactly one layer.
                // Otherwise a placeholder label and a zero width are reported.
                CompoundStructureLayer oldLayer = t.GetCompoundStructure()?.GetLayers() is { Count: 1 } ls ? ls[0] : null;
                result[layer.TargetTypeName] = new TypeConflict
                {
                    TypeName     = layer.TargetTypeName,
                    NewMaterial  = layer.MaterialName,
                    NewWidthMm   = global::CheckBoxSelection.UnitConverter.FeetToMillimeters(layer.Width),
                    OldMaterial  = oldLayer != null ? GetMaterialName(doc, oldLayer.MaterialId) : "En katmansız",
                    OldWidthMm   = oldLayer != null ? global::CheckBoxSelection.UnitConverter.FeetToMillimeters(oldLayer.Width) : 0,
                };
            }
        }
        return result.Values.ToList();
    }

    /// <summary>Plandaki her katmanın hedef tipi: uyan tip varsa kullanılır;
    /// uymayan tip ya kullanıcı kararıyla uyarlanır ya da yeni adla kopyalanır.</summary>
    public static void ResolveTypes(Document doc, Wall source, PeelWallPlan plan, PeelOptions opt)
    {
        // Must run inside an open transaction because it may change or duplicate wall types. For
        // each layer it tries, in order: a same-named matching type, adapting the same-named type
        // if the user chose that, a matching type with a hyphen suffix, a new suffixed duplicate,
        // and finally a new duplicate under the exact name.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(t => t.Kind == WallKind.Basic)
            .ToList();
        WallType sourceType = source.WallType;

        foreach (PeelLayerPlan layer in plan.Layers)
        {
            // Names are compared ignoring case, as in FindTypeConflicts.
            WallType existingType = existing.FirstOrDefault(t =>
                string.Equals(t.Name, layer.TargetTypeName, StringComparison.OrdinalIgnoreCase));
            if (existingType != null &&
                TypeMatches(doc, existingType, layer))
            {
                // Reuse is flagged on the layer. ResolvedTypeId is what Execute assigns to the
                // copy.
                layer.TypeAlreadyExists = true;
                layer.ResolvedTypeId    = existingType.Id;
                Log($"  mevcut tip kullanılıyor: \"{layer.TargetTypeName}\"");
                continue;
            }

            if (existingType != null)
            {
                // Only an explicit AdoptExisting decision adapts the type. A missing decision
                // falls through to the renaming path.
                bool adopt = opt.ConflictDecisions.TryGetValue(layer.TargetTypeName, out TypeConflictAction action)
                             && action == TypeConflictAction.AdoptExisting;
                if (adopt)
                {
                    // Rewrites the existing type to this single layer, which changes every wall in
                    // the model that already uses that type.
                    existingType.SetCompoundStructure(
                        CompoundStructure.CreateSingleLayerCompoundStructure(
                            layer.Function, layer.Width, layer.MaterialId));
                    layer.ResolvedTypeId = existingType.Id;
                    Log($"  mevcut tip uyarlandı → \"{layer.TargetTypeName}\"");
                    continue;
                }
                // A type named like "Name-2" that already has the same layer is reused instead of
                // making another copy.
                WallType suffixedMatch = existing.FirstOrDefault(t =>
                    t.Name.StartsWith(layer.TargetTypeName + "-", StringComparison.OrdinalIgnoreCase)
                    && TypeMatches(doc, t, layer));
                if (suffixedMatch != null)
                {
                    layer.TypeAlreadyExists = true;
                    layer.ResolvedTypeId    = suffixedMatch.Id;
                    Log($"  mevcut tip kullanılıyor: \"{suffixedMatch.Name}\"");
                    continue;
                }
                // Picks the first free "-2", "-3", … suffix. The list it checks already includes
                // types created earlier in this call.
                string sourceName = UniqueTypeName(existing, layer.TargetTypeName);
                // Duplicating the source type keeps its other type properties; only the compound
                // structure is replaced.
                var sourceDuplicate = sourceType.Duplicate(sourceName) as WallType;
                sourceDuplicate.SetCompoundStructure(
                    CompoundStructure.CreateSingleLayerCompoundStructure(
                        layer.Function, layer.Width, layer.MaterialId));
                // Adding the new type to the list lets a later layer with the same target name
                // find and reuse it instead of duplicating again.
                existing.Add(sourceDuplicate);
                layer.ResolvedTypeId = sourceDuplicate.Id;
                Log($"  tip yeniden adlandı → \"{layer.TargetTypeName}\" ~ \"{sourceName}\"");
                continue;
            }

            // No type with this name exists, so the duplicate takes the exact target name.
            var dup = sourceType.Duplicate(layer.TargetTypeName) as WallType;
            dup.SetCompoundStructure(
                CompoundStructure.CreateSingleLayerCompoundStructure(
                    layer.Function, layer.Width, layer.MaterialId));
            existing.Add(dup);
            layer.ResolvedTypeId = dup.Id;
            Log($"  yeni tip: \"{layer.TargetTypeName}\"");
        }
    }

    private static bool TypeMatches(Document doc, WallType wt, PeelLayerPlan layer)
    {
        // A match requires a single-layer structure.
        CompoundStructure cs = wt.GetCompoundStructure();
        if (cs == null) return false;
        IList<CompoundStructureLayer> layers = cs.GetLayers();
        if (layers == null || layers.Count != 1) return false;

        CompoundStructureLayer cl = layers[0];
        // Widths must agree within 1e-07 ft.
        if (Math.Abs(cl.Width - layer.Width) > 1e-07) return false;

        // Materials are compared by normalized name ignoring case, not by element id. Layer
        // function is not compared.
        string existingMat = NormalizeMatName(GetMaterialName(doc, cl.MaterialId));
        string wantedMat   = NormalizeMatName(layer.MaterialName);
        return string.Equals(existingMat, wantedMat, StringComparison.OrdinalIgnoreCase);
    }

    private static string UniqueTypeName(List<WallType> existing, string baseName)
    {
        // Tries suffixes 2 to 999. Only if all of them are taken does a six-hex-digit fragment of
        // a new GUID make the name unique.
        for (int i = 2; i < 1000; i++)
        {
            string candidate = $"{baseName}-{i}";
            if (!existing.Any(t => string.Equals(t.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
        return $"{baseName}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
    }

    // ── Soyma ──────────────────────────────────────────────────────────────

    /// <summary>Her katman için kaynak duvarı normal yönünde kaydırarak kopyalar,
    /// tipini atar; kapıları, açıklıkları, kesikleri, uç birleşimlerini ve
    /// geometri birleşimlerini yeni duvarlara aktarır.</summary>
    public static List<Wall> Execute(Document doc, Wall source, PeelWallPlan plan, PeelOptions opt, List<string> warnings)
    {
        // Runs inside the caller's transaction. Everything about the source (join order, cuts,
        // attachment flags, openings, end-join settings) is read before any copy is made. Each
        // layer is then copied, retyped and fixed up in turn, geometry joins are rebuilt after a
        // regenerate, and the source is deleted last. A failure on one layer adds a warning
        // without stopping the others, so the returned list may hold fewer walls than plan.Layers.
        var created = new List<Wall>();
        var wallsWithDoors = new List<Wall>();
        XYZ normal = source.Orientation;
        List<ElementId> joined = GetJoinedElementIds(doc, source);
        var sourceCutsInJoin = new Dictionary<ElementId, bool>();
        // Records whether the source was the cutting element in each join, so the copies can later
        // be put in the same join order. Ids whose order could not be read are rejoined without an
        // order fix.
        foreach (ElementId id in joined)
        {
            Element other = doc.GetElement(id);
            if (other == null) continue;
            try
            {
                sourceCutsInJoin[id] = JoinGeometryUtils.IsCuttingElementInJoin(doc, source, other);
            }
            catch (Exception ex)
            {
                Log("birleşim sırası okunamadı: " + id, ex);
            }
        }
        if (joined.Count > 0)
            Log($"birleşik eleman: {joined.Count}, sıra kaydı: {sourceCutsInJoin.Count}");

        // Captured once from the source and re-applied to every copy by RestoreCuts.
        List<ElementId> voidCuts = GetVoidCuttingInstances(doc, source);
        List<ElementId> cuttingSolids = GetCuttingSolids(doc, source);
        List<ElementId> solidsBeingCut = GetSolidsBeingCut(doc, source);
        if (voidCuts.Count + cuttingSolids.Count + solidsBeingCut.Count > 0)
            Log($"kaynak kesikler: boşluk={voidCuts.Count} kesen-solid={cuttingSolids.Count} kesilen-solid={solidsBeingCut.Count}");

        // Attachment flags are only checked afterwards. A copy that lost the attachment produces a
        // warning, not a retry.
        bool topAttached = IsParameterOn(source, BuiltInParameter.WALL_TOP_IS_ATTACHED);
        bool baseAttached = IsParameterOn(source, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED);
        if (topAttached | baseAttached)
            Log($"bağlı duvar: üst={topAttached} alt={baseAttached}");

        // Read once. Rectangles are rebuilt only on a copy that ends up with no openings of its
        // own.
        List<OpeningRect> openings = GetRectOpenings(doc, source);
        if (openings.Count > 0)
            Log($"dikdörtgen açıklık: {openings.Count}");

        // End joins disallowed on the source are disallowed on each copy too; end 0 is the start
        // and end 1 is the end.
        bool joinOffAtStart = !WallUtils.IsWallJoinAllowedAtEnd(source, 0);
        bool joinOffAtEnd = !WallUtils.IsWallJoinAllowedAtEnd(source, 1);

        foreach (PeelLayerPlan layer in plan.Layers)
        {
            // The copy keeps the source location line, so after retyping, its single layer is
            // placed around that line, and shift moves it so its center lands on the layer's
            // CenterOffset. Example with FinishFaceExterior and layers of 20 and 200 mm: layer 0
            // has CenterOffset -10 and shift = -10 - (0 - 10) = 0; layer 1 has CenterOffset -120
            // and shift = -120 - (0 - 100) = -20, which moves it 20 mm against Orientation.
            double lineFromFace = LocationLineFromFace(plan.LocationLine, layer.Width);
            double shift = layer.CenterOffset - (lineFromFace - layer.Width / 2);
            Log($"  katman[{layer.LayerIndex}] kaydırma={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(shift))}mm merkez={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(layer.CenterOffset))}mm çizgi={(global::CheckBoxSelection.UnitConverter.FeetToMillimeters(lineFromFace - layer.Width / 2))}mm");

            Wall copy = null;
            var copiedIds = new List<ElementId>();
            try
            {
                // The copy is translated along Orientation by shift. CopyElement also returns the
                // ids of copied hosted elements, such as doors.
                ICollection<ElementId> ids = ElementTransformUtils.CopyElement(doc, source.Id, normal.Multiply(shift));
                if (ids != null) copiedIds.AddRange(ids);
                // The first Wall among the returned ids is taken as the layer wall.
                copy = copiedIds.Select(id => doc.GetElement(id)).OfType<Wall>().FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log($"katman[{layer.LayerIndex}] kopyalanamadı", ex);
            }

            if (copy == null)
            {
                warnings.Add(string.Format(Lang.T("Katman {0}: duvar kopyalanamadı.", "Layer {0}: the wall could not be copied."), layer.LayerIndex + 1));
                continue;
            }

            try
            {
                // A retyping failure only adds a warning, and the copy is kept with the source
                // type.
                copy.ChangeTypeId(layer.ResolvedTypeId);
            }
            catch (Exception ex)
            {
                Log($"katman[{layer.LayerIndex}] tip atanamadı", ex);
                warnings.Add(string.Format(Lang.T("Katman {0}: tip atanamadı — {1}", "Layer {0}: type could not be assigned — {1}"), layer.LayerIndex + 1, ex.Message));
            }
            Log($"  katman[{layer.LayerIndex}] → duvar {IssueRecord.Utils.ElementIdHelper.GetValue(copy.Id)}");

            // Runs only when the plan listed hosted instances. A true result marks the copy for
            // the layer-to-layer joins below.
            if (plan.Doors.Count > 0 && ApplyDoorsToLayer(doc, plan, layer, copy, normal, warnings))
                wallsWithDoors.Add(copy);

            if (openings.Count > 0)
            {
                // Regenerates so the copy's dependent openings can be counted.
                try { doc.Regenerate(); }
                catch (Exception ex) { Log("yeniden üretim başarısız", ex); }

                int existingOpenings = CountOpenings(doc, copy);
                Log($"  kopyada açıklık: {existingOpenings} / kaynakta: {openings.Count}");
                // If openings came along with the copy, they are left alone. Otherwise each
                // rectangle is recreated, moved by the same vector as the wall.
                if (existingOpenings == 0)
                {
                    XYZ delta = normal.Multiply(shift);
                    int made = 0;
                    foreach (OpeningRect rect in openings)
                    {
                        try
                        {
                            if (doc.Create.NewOpening(copy, rect.StartPoint.Add(delta), rect.EndPoint.Add(delta)) != null)
                                made++;
                            else
                                Log("açıklık oluşturulamadı", null);
                        }
                        catch (Exception ex)
                        {
                            Log("açıklık oluşturma hatası", ex);
                        }
                    }
                    Log($"  açıklık yeniden oluşturuldu: {made} / {openings.Count}");
                    if (made < openings.Count)
                        warnings.Add(string.Format(Lang.T("Katman {0}: açıklıkların yalnız {1}/{2} kadarı oluşturuldu.", "Layer {0}: only {1} of {2} openings were created."), layer.LayerIndex + 1, made, openings.Count));
                }
            }

            try
            {
                // These settings are applied to the copy, so the source's disallowed ends carry
                // over.
                if (joinOffAtStart) WallUtils.DisallowWallJoinAtEnd(copy, 0);
                if (joinOffAtEnd) WallUtils.DisallowWallJoinAtEnd(copy, 1);
            }
            catch (Exception ex)
            {
                Log($"katman[{layer.LayerIndex}] uç birleşimi kapatılamadı", ex);
            }

            // Re-applies the void and solid cuts captured from the source; failures go into
            // warnings for this layer.
            RestoreCuts(doc, copy, layer, voidCuts, cuttingSolids, solidsBeingCut, warnings);

            // Attachment is only verified here, not re-created.
            if (topAttached && !IsParameterOn(copy, BuiltInParameter.WALL_TOP_IS_ATTACHED))
                warnings.Add(string.Format(Lang.T("Katman {0}: üst bağlantı aktarılamadı.", "Layer {0}: the top attachment was not kept."), layer.LayerIndex + 1));
            if (baseAttached && !IsParameterOn(copy, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED))
                warnings.Add(string.Format(Lang.T("Katman {0}: alt bağlantı aktarılamadı.", "Layer {0}: the base attachment was not kept."), layer.LayerIndex + 1));

            created.Add(copy);
        }

        // Regenerates before joining so the retyped and moved copies have current geometry.
        try { doc.Regenerate(); }
        catch (Exception ex) { Log("son yeniden üretim başarısız", ex); }

        // Each created wall is joined to every element the source was joined to, skipping elements
        // that no longer exist.
        foreach (Wall wall in created)
        {
            foreach (ElementId id in joined)
            {
                Element other = doc.GetElement(id);
                if (other == null) continue;
                try
                {
                    if (!JoinGeometryUtils.AreElementsJoined(doc, wall, other))
                        JoinGeometryUtils.JoinGeometry(doc, wall, other);
                }
                catch
                {
                    // A failed join skips the order fix for that element.
                    continue;
                }
                if (sourceCutsInJoin.TryGetValue(id, out bool sourceCuts))
                {
                    try
                    {
                        // If the copy's role as cutter or cut element differs from the source's
                        // recorded role, the join order is switched.
                        if (JoinGeometryUtils.IsCuttingElementInJoin(doc, wall, other) != sourceCuts)
                            JoinGeometryUtils.SwitchJoinOrder(doc, wall, other);
                    }
                    catch (Exception ex)
                    {
                        Log("birleşim sırası çevrilemedi", ex);
                    }
                }
            }
        }

        // Layer walls are joined to each other only when at least one of them kept a door.
        if (wallsWithDoors.Count > 0)
        {
            // Joins are made pairwise in plan order, exterior to interior, each wall only to its
            // neighbour.
            for (int i = 0; i + 1 < created.Count; i++)
            {
                Wall first = created[i];
                Wall second = created[i + 1];
                try
                {
                    if (!JoinGeometryUtils.AreElementsJoined(doc, first, second))
                        JoinGeometryUtils.JoinGeometry(doc, first, second);
                    Log($"  katmanlar birleştirildi: {IssueRecord.Utils.ElementIdHelper.GetValue(first.Id)} ↔ {IssueRecord.Utils.ElementIdHelper.GetValue(second.Id)}");
                }
                catch (Exception ex)
                {
                    Log("katman birleştirme hatası", ex);
                    warnings.Add(string.Format(Lang.T("Katmanlar birleştirilemedi — {0}", "Layers could not be joined — {0}"), ex.Message));
                }
            }
        }

        // Deletion comes last because the join and cut steps above read the source. A failure
        // leaves the source in place and adds a warning.
        if (opt.DeleteOriginal)
        {
            try
            {
                doc.Delete(source.Id);
            }
            catch (Exception ex)
            {
                Log("kaynak duvar silinemedi", ex);
                warnings.Add(Lang.T("Kaynak duvar silinemedi.", "The source wall could not be deleted."));
            }
        }
        return created;
    }

    /// <summary>Kopyadaki kapılardan yalnız bu katmanda kalacakları bırakır,
    /// diğerlerini siler. Bir kapı bırakıldıysa true döner.</summary>
    private static bool ApplyDoorsToLayer(Document doc, PeelWallPlan plan, PeelLayerPlan layer, Wall copy, XYZ normal, List<string> warnings)
    {
        // Regenerates so the copies of hosted instances show up as dependents of the copy.
        doc.Regenerate();
        List<FamilyInstance> hosted;
        try
        {
            IList<ElementId> ids = copy.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)));
            // A null result means nothing is hosted and is not treated as an error.
            hosted = ids == null
                ? new List<FamilyInstance>()
                : ids.Select(id => doc.GetElement(id)).OfType<FamilyInstance>().ToList();
        }
        catch (Exception ex)
        {
            Log("kopyadaki kapılar okunamadı", ex);
            warnings.Add(string.Format(Lang.T("Katman {0}: kapılar okunamadı.", "Layer {0}: doors could not be read."), layer.LayerIndex + 1));
            return false;
        }
        Log($"  kopyada kapı: {hosted.Count} / planda: {plan.Doors.Count}");

        bool kept = false;
        foreach (FamilyInstance fi in hosted)
        {
            // Each hosted copy is mapped back by position to the plan entry of its original.
            PeelDoorPlan door = MatchDoor(plan, fi, normal);
            // An unmatched instance stays on the copy and only produces a warning.
            if (door == null)
            {
                Log("kapı plana eşlenemedi", null);
                warnings.Add(string.Format(Lang.T("Katman {0}: bir kapı eşlenemedi.", "Layer {0}: a door could not be matched."), layer.LayerIndex + 1));
            }
            else if (door.KeepOnLayerIndex == layer.LayerIndex)
            {
                // An instance assigned to this layer is left as it is; instances assigned to other
                // layers are deleted from this copy.
                Log($"  kapı bırakıldı: {door.Name}");
                kept = true;
            }
            else
            {
                try
                {
                    doc.Delete(fi.Id);
                    Log($"  kapı silindi: {door.Name}");
                }
                catch (Exception ex)
                {
                    Log("kapı silinemedi", ex);
                    warnings.Add(string.Format(Lang.T("Katman {0}: kapı {1} silinemedi — {2}", "Layer {0}: door {1} could not be deleted — {2}"), layer.LayerIndex + 1, door.Name, ex.Message));
                }
            }
        }

        // Warns when the plan assigned a door to this layer but none of the copy's instances was
        // matched and kept.
        if (!kept && plan.Doors.Any(d => d.KeepOnLayerIndex == layer.LayerIndex))
            warnings.Add(string.Format(Lang.T("Katman {0}: bırakılacak kapı bulunamadı.", "Layer {0}: the door to keep was not found."), layer.LayerIndex + 1));
        return kept;
    }

    /// <summary>Kopyadaki kapıyı, duvar düzlemindeki konumuna göre plandaki kapıyla eşler.</summary>
    private static PeelDoorPlan MatchDoor(PeelWallPlan plan, FamilyInstance fi, XYZ normal)
    {
        // Without a point location, matching falls back to the only planned door when there is
        // exactly one.
        XYZ origin = (fi.Location as LocationPoint)?.Point;
        if (origin == null)
            return plan.Doors.Count == 1 ? plan.Doors[0] : null;

        PeelDoorPlan best = null;
        double bestDist = double.MaxValue;
        foreach (PeelDoorPlan door in plan.Doors)
        {
            if (door.Origin == null) continue;
            XYZ d = origin.Subtract(door.Origin);
            // Removes the component along the normal and leaves only the in-plane offset, so a
            // copy moved along the normal measures about 0 from its original. Example: a
            // difference of (0.5, 0, 2) with normal (1, 0, 0) leaves (0, 0, 2), a distance of 2.
            double dist = d.Subtract(normal.Multiply(d.DotProduct(normal))).GetLength();
            if (dist < bestDist)
            {
                bestDist = dist;
                best = door;
            }
        }
        // The nearest planned door is accepted only when it is under 1 ft away in the wall plane;
        // otherwise the result is null.
        return bestDist < 1 ? best : null;
    }

    /// <summary>Tek katmanlı duvarda konum çizgisinin dış yüzden uzaklığı.</summary>
    private static double LocationLineFromFace(WallLocationLine locLine, double width)
    {
        // Applies to a one-layer copy. With a single layer, the core and finish faces coincide, so
        // core lines map to the same values as finish faces and the core centerline falls to the
        // middle.
        switch (locLine)
        {
            case WallLocationLine.FinishFaceExterior:
            case WallLocationLine.CoreExterior:
                return 0;
            case WallLocationLine.FinishFaceInterior:
            case WallLocationLine.CoreInterior:
                return width;
            case WallLocationLine.WallCenterline:
            default:
                return width / 2;
        }
    }

    /// <summary>
    /// A failure gives an empty list, so Execute simply rebuilds no joins.
    /// </summary>
    private static List<ElementId> GetJoinedElementIds(Document doc, Wall wall)
    {
        try
        {
            return JoinGeometryUtils.GetJoinedElements(doc, wall).ToList();
        }
        catch
        {
            return new List<ElementId>();
        }
    }

    // ── Yatayda kırpma (son aşama) ─────────────────────────────────────────

    /// <summary>Aynı tipteki soyulmuş duvarların merkez çizgileri kesişiyorsa
    /// çakışan uçlarını kesişim noktasına çeker. Düzeltilen çift sayısını döner.</summary>
    public static int TrimSameMaterialLayers(Document doc,
                                  Dictionary<long,
                                  List<ElementId>> createdBySource)
    {
        // Takes the walls created for each source wall and, within each group of walls of the same
        // type, tests every pair once.
        Log($"── Son aşama: yatayda kırpma · girdi sayısı {createdBySource.Count} ──");
        try
        {
            // Ids that no longer resolve to a valid wall are dropped before grouping.
            var parçalar = createdBySource.Values
                .SelectMany(l => l)
                .Select(x => doc.GetElement(x) as Wall)
                .Where(w => w != null && w.IsValidObject)
                .ToList();
            int bosluk = 0, kisal = 0, hatali = 0;

            // Walls whose type id cannot be read share the key -1 and are compared with each
            // other.
            foreach (var grup in parçalar.GroupBy(w => GetWallTypeKey(w)))
            {
                var kova = grup.ToList();
                // Pairs are processed in list order. Each successful trim changes location curves
                // that later pairs in the same group then read.
                for (int i = 0; i < kova.Count; i++)
                    for (int j = i + 1; j < kova.Count; j++)
                    {
                        int r = TrimPair(doc, kova[i], kova[j]);
                        // Result 1 means both ends met at a corner, and 2 means one end was pulled
                        // onto the other wall. Result 0 (no change) is counted in the third
                        // counter.
                        if (r == 1) bosluk++;
                        else if (r == 2) kisal++;
                        else hatali++;
                    }
            }
            Log($"kesişim tarafından karar düzenlenen düzeltmediğinde boşluk / geri düzeltme / bayrağı: {bosluk} / {kisal} / {hatali}");
            // Returns the number of pairs that were actually changed.
            return bosluk + kisal;
        }
        catch (Exception ex)
        {
            Log("Son aşama KESİLİYORDU", ex);
            // The exception is logged and then rethrown unchanged to the caller.
            throw;
        }
    }

    /// <summary>Grup anahtarı = duvar tipi.</summary>
    private static long GetWallTypeKey(Wall w)
    {
        // The type id is turned into a number for grouping; any failure returns -1.
        try { return IssueRecord.Utils.ElementIdHelper.GetValue(w.GetTypeId()); } catch { return -1; }
    }

    /// <summary>İki duvarın merkez çizgisi kesişirse çakışan uçları kesişime çeker.
    /// Döner: 0 = dokunulmadı, 1 = iki uç da çekildi, 2 = yalnız bir uç çekildi.</summary>
    private static int TrimPair(Document doc, Wall first, Wall second)
    {
        // Only walls with straight line location curves are handled; arcs and other curves are
        // left alone.
        var locA = first.Location as LocationCurve;
        var locB = second.Location as LocationCurve;
        if (locA == null || locB == null) return 0;
        var lineA = locA.Curve as Line;
        var lineB = locB.Curve as Line;
        if (lineA == null || lineB == null) return 0;

        XYZ a0 = lineA.GetEndPoint(0), a1 = lineA.GetEndPoint(1);
        XYZ b0 = lineB.GetEndPoint(0), b1 = lineB.GetEndPoint(1);
        // Intersects the infinite lines through both walls in plan, ignoring Z. Parallel lines
        // give null.
        XYZ hit = IntersectXY(a0, a1, b0, b1);
        if (hit == null) return 0;                  // paralel

        // Kesişime en yakın uç çekilir, uzak uç yerinde kalır.
        XYZ nearA = DistXY(a0, hit) <= DistXY(a1, hit) ? a0 : a1;
        // The end of each wall closer to the hit point moves and the other end stays fixed. On
        // equal distances the start point counts as the near end.
        XYZ farA = nearA == a0 ? a1 : a0;
        XYZ nearB = DistXY(b0, hit) <= DistXY(b1, hit) ? b0 : b1;
        XYZ farB = nearB == b0 ? b1 : b0;

        // An end within 1.5 ft of the intersection is treated as meeting the other wall there.
        bool nearAJoins = DistXY(nearA, hit) <= 1.5;
        bool nearBJoins = DistXY(nearB, hit) <= 1.5;
        // The moved end keeps the fixed end's elevation, because hit has Z = 0.
        var newEndA = new XYZ(hit.X, hit.Y, farA.Z);
        var newEndB = new XYZ(hit.X, hit.Y, farB.Z);

        // The minimum length is 1.5 times the application's short-curve tolerance, with 0.0033 ft
        // used if that cannot be read.
        double minLen = 0.0033;
        try { minLen = doc.Application.ShortCurveTolerance * 1.5; } catch { }
        // Both near ends are close to the hit, which is an L-shaped corner. The near ends must
        // also be within 2.4 ft of each other, and the pair counts as trimmed if either wall
        // moved.
        if (nearAJoins & nearBJoins)
        {
            if (DistXY(nearA, nearB) > 2.4000000000000004) return 0;
            if (DistXY(nearA, hit) > 15 || DistXY(nearB, hit) > 15) return 0;
            bool movedA = MoveEnd(locA, farA, newEndA, minLen);
            bool movedB = MoveEnd(locB, farB, newEndB, minLen);
            if (!(movedA | movedB)) return 0;
            return 1;
        }
        // Only A's end is near and the hit lies on B's segment (with 2% slack), which is a
        // T-junction. Only A is extended or shortened to B's centerline.
        if (nearAJoins && !nearBJoins && IsOnSegment(b0, b1, hit))
        {
            if (DistXY(nearA, hit) > 15) return 0;
            if (!MoveEnd(locA, farA, newEndA, minLen)) return 0;
            return 2;
        }
        if (nearBJoins && !nearAJoins && IsOnSegment(a0, a1, hit))
        {
            if (DistXY(nearB, hit) > 15) return 0;
            if (!MoveEnd(locB, farB, newEndB, minLen)) return 0;
            return 2;
        }
        // Crossing walls whose ends are both far away, and near ends that miss the other segment,
        // are left unchanged.
        return 0;
    }

    /// <summary>Konum eğrisini sabit uçtan yeni uca uzanan doğruyla değiştirir;
    /// çok kısa ya da boyunun yarısından kısa sonuçları reddeder.</summary>
    private static bool MoveEnd(LocationCurve loc, XYZ fixedEnd, XYZ newEnd, double minLen)
    {
        // Rejects results shorter than minLen and results under half the current plan length, so a
        // wall cannot collapse onto the corner. Example: a 10 ft wall may be trimmed to 5 ft but
        // not to 4.9 ft.
        double len = DistXY(fixedEnd, newEnd);
        if (len < minLen) return false;
        if (loc.Curve is Line line)
        {
            double current = DistXY(line.GetEndPoint(0), line.GetEndPoint(1));
            if (current > 1e-06 && len < current * 0.5) return false;
        }
        try
        {
            // The new line keeps the curve's start-to-end direction, so the wall's exterior side
            // does not flip. If setting the curve throws, the method returns false.
            loc.Curve = fixedEnd.IsAlmostEqualTo(loc.Curve.GetEndPoint(1))
                ? Line.CreateBound(newEnd, fixedEnd)
                : Line.CreateBound(fixedEnd, newEnd);
            return true;
        }
        catch (Exception ex) { Log("set eksenini set etme", ex); return false; }
    }

    private static bool IsOnSegment(XYZ start, XYZ end, XYZ point)
    {
        // Projects the point onto the segment in plan, where k is 0 at the start and 1 at the end.
        // A zero-length segment returns false.
        double h = end.X - start.X, i = end.Y - start.Y;
        double j = h * h + i * i;
        if (j < MM_EPS) return false;
        double k = ((point.X - start.X) * h + (point.Y - start.Y) * i) / j;
        // Allows 2% slack on either side. For a segment from (0,0) to (10,0), point (10.1,0) gives
        // k = 1.01 and passes, while (10.3,0) gives 1.03 and fails.
        return k >= -0.02 && k <= 1.02;
    }

    /// <summary>İki doğrunun XY düzlemindeki kesişim noktası (z = 0);
    /// paralelse null.</summary>
    private static XYZ IntersectXY(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
    {
        // Solves for the parameter n along a with a 2D cross product. Example: a from (0,0) to
        // (10,0) and b from (5,−3) to (5,2) give m = 10·5 − 0·0 = 50 and n = (5·5 − (−3)·0)/50 =
        // 0.5, so the hit is (5,0,0).
        double i = a1.X - a0.X, j = a1.Y - a0.Y;
        double k = b1.X - b0.X, l = b1.Y - b0.Y;
        double m = i * l - j * k;                    // çapraz çarpım
        // A near-zero cross product means the lines are parallel or a segment is degenerate.
        if (Math.Abs(m) < MM_EPS) return null;
        double n = ((b0.X - a0.X) * l - (b0.Y - a0.Y) * k) / m;
        return new XYZ(a0.X + n * i, a0.Y + n * j, 0);
    }

    private static double DistXY(XYZ p, XYZ q)
    {
        // Plan distance only; Z is ignored throughout the trimming step.
        double h = p.X - q.X, g = p.Y - q.Y;
        return Math.Sqrt(h * h + g * g);
    }

    /// <summary>Tek katmanlı duvar tipinin malzemesi.</summary>
    private static ElementId GetSingleLayerMaterialId(Wall wall)
    {
        // Returns the material of a single-layer wall type. Multi-layer types, missing data and
        // any failure give InvalidElementId.
        try
        {
            IList<CompoundStructureLayer> f = wall.WallType?.GetCompoundStructure()?.GetLayers();
            if (f != null && f.Count == 1) return f[0].MaterialId ?? ElementId.InvalidElementId;
        }
        catch { }
        return ElementId.InvalidElementId;
    }

    // ── Kesikleri yeni duvarlara aktarma ───────────────────────────────────

    /// <summary>Kaynağı kesen boşluklu aile örnekleri.</summary>
    private static List<ElementId> GetVoidCuttingInstances(Document doc, Wall wall)
    {
        // The cut readers return an empty list on failure, so an unreadable wall looks the same to
        // Execute as a wall without cuts.
        try { return new List<ElementId>(InstanceVoidCutUtils.GetCuttingVoidInstances(wall)); }
        catch (Exception ex) { Log("kapı yuvası kesimlerini okundurtma", ex); return new List<ElementId>(); }
    }

    /// <summary>Kaynağı kesen solidler.</summary>
    private static List<ElementId> GetCuttingSolids(Document doc, Wall wall)
    {
        try { return new List<ElementId>(SolidSolidCutUtils.GetCuttingSolids(wall)); }
        catch (Exception ex) { Log("kesen-solid okunamadı", ex); return new List<ElementId>(); }
    }

    /// <summary>Kaynağın kestiği solidler.</summary>
    private static List<ElementId> GetSolidsBeingCut(Document doc, Wall wall)
    {
        try { return new List<ElementId>(SolidSolidCutUtils.GetSolidsBeingCut(wall)); }
        catch (Exception ex) { Log("girdi kesilen çözünürlükleri okundu", ex); return new List<ElementId>(); }
    }

    /// <summary>Kaynaktaki boşluk ve solid kesiklerini yeni katman duvarına uygular;
    /// hatalar uyarı listesine düşer.</summary>
    private static void RestoreCuts(Document doc, Wall wall, PeelLayerPlan layer,
        List<ElementId> voidCuts, List<ElementId> cuttingSolids, List<ElementId> solidsBeingCut, List<string> warnings)
    {
        // The same source lists are applied to every layer copy. Elements deleted in the meantime
        // are skipped.
        foreach (ElementId m in voidCuts)
        {
            var n = doc.GetElement(m) as FamilyInstance;
            if (n == null) continue;
            try
            {
                // A void cut is added only when the wall allows void cuts.
                if (InstanceVoidCutUtils.CanBeCutWithVoid(wall))
                    InstanceVoidCutUtils.AddInstanceVoidCut(doc, wall, n);
            }
            catch (Exception ex) { ReportLayerError(layer, "Kapı yuvasını kesme uygulama", "Door cut apply", ex, warnings); }
        }
        // Elements that cut the source are made to cut the copy, when Revit reports that the cut
        // is possible.
        foreach (ElementId o in cuttingSolids)
        {
            Element p = doc.GetElement(o);
            if (p == null) continue;
            try
            {
                if (SolidSolidCutUtils.CanElementCutElement(p, wall, out CutFailureReason reason))
                    SolidSolidCutUtils.AddCutBetweenSolids(doc, wall, p);
            }
            catch (Exception ex) { ReportLayerError(layer, "Solid-Solid kesim add etme", "Solid–solid cut apply", ex, warnings); }
        }
        // Elements the source cut are cut by the copy in turn; the argument order is reversed from
        // the loop above.
        foreach (ElementId r in solidsBeingCut)
        {
            Element u = doc.GetElement(r);
            if (u == null) continue;
            try
            {
                if (SolidSolidCutUtils.CanElementCutElement(wall, u, out CutFailureReason reason))
                    SolidSolidCutUtils.AddCutBetweenSolids(doc, u, wall);
            }
            catch (Exception ex) { ReportLayerError(layer, "Solid-Solid kesim add etme", "Solid–solid cut apply", ex, warnings); }
        }
    }

    /// <summary>
    /// Logs with the zero-based index and adds a localized warning that uses the one-based layer
    /// number.
    /// </summary>
    private static void ReportLayerError(PeelLayerPlan layer,
        string actionTr, string actionEn, Exception ex, List<string> warnings)
    {
        Log($"hata: {layer.LayerIndex} - {actionTr}", ex);
        warnings.Add(Lang.T(
            $"{layer.LayerIndex + 1}: {actionTr} hatalı — {ex.Message}",
            $"Layer {layer.LayerIndex + 1}: {actionEn} failed — {ex.Message}"));
    }

    /// <summary>Evet/hayır parametresi açık mı.</summary>
    private static bool IsParameterOn(Wall wall,
                                                    BuiltInParameter param)
    {
        // True only when the parameter exists, has a value and equals 1. Missing parameters and
        // errors read as off.
        try
        {
            Parameter g = wall.get_Parameter(param);
            return g != null && g.HasValue && g.AsInteger() == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Two corner points of a rectangular wall opening, read from the source and later offset onto
    /// each copy.
    /// </summary>
    private class OpeningRect
    {
        public XYZ StartPoint;
        public XYZ EndPoint;
    }
}
