/*
 * Creates opening family instances in walls and cuts walls with the members that cross them, using
 * the Revit API. The family instance side finds or loads an opening family and picks or duplicates
 * a type for a given size through a key cache. It then places the instance with several fallback
 * strategies, shifts it onto a target point and attaches it as a void cut. Size parameters follow
 * one convention throughout: a name from the fallback list stores half the size, so it is doubled
 * on read and halved on write. RunCut is the public entry point; it adds solid-to-solid cuts
 * between the selected walls and the overlapping category members, all inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace QUANOVIO.AutoOpening;

public static partial class OpeningCutService
{
    /// <summary>
    /// Looks in the document first and loads from familyPath only when no family passes the cached
    /// predicate. A null result always comes with a message in error, except when a loaded family
    /// has no FamilySymbol, which also sets error.
    /// </summary>
    private static FamilySymbol? FindOrLoadFamilySymbol(Document doc, string familyPath, out string error)
    {
        ElementResolver resolver = new ElementResolver();
        resolver.Document = doc;
        error = null;
        // The predicate delegate is created once and kept in the static DelegateCache field, so
        // later calls reuse it. The first accepted family in collector order wins.
        Family? family = new FilteredElementCollector(resolver.Document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(DelegateCache.IsNamedFamily2 ?? (DelegateCache.IsNamedFamily2 = DelegateCache.Instance.IsNamedFamily));
        if (family == null)
        {
            if (string.IsNullOrEmpty(familyPath))
            {
                error = "프로젝트에 로드된 개구부 패밀리 문서 족이 없습니다.";
                return null;
            }
            try
            {
                // A load is treated as failed only when LoadFamily returns false and also yields
                // no family. A false return that still gives a family goes on to the type lookup.
                if (!resolver.Document.LoadFamily(familyPath, out family) && family == null)
                {
                    error = "개구부 패밀리 문서(.rfa) 로드 실패: " + familyPath;
                    return null;
                }
            }
            catch (Exception ex)
            {
                error = "개구부 패밀리 문서(.rfa) 로드 실패: " + ex.Message;
                return null;
            }
        }
        // Takes the first id, in GetFamilySymbolIds order, that the resolver turns into a
        // FamilySymbol.
        FamilySymbol? symbol = family.GetFamilySymbolIds().Select(resolver.ResolveElement).OfType<FamilySymbol>().FirstOrDefault();
        if (symbol == null)
        {
            error = "선택한 족에 타입(Symbol)이 없습니다.";
        }
        return symbol;
    }

    /// <summary>레벨: 벽의 LevelId → 없으면 가장 낮은 표고의 레벨.</summary>
    private static Level? GetWallLevel(Document doc, Wall wall)
    {
        if (doc.GetElement(wall.LevelId) is Level level)
        {
            return level;
        }
        // The key selector is cached the same way as the family predicate. The result is null only
        // when the document has no levels at all.
        return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(DelegateCache.LevelElevation ?? (DelegateCache.LevelElevation = DelegateCache.Instance.GetLevelElevation)).FirstOrDefault();
    }

    /// <summary>
    /// 벽을 호스트로 개구부 인스턴스를 만든다.
    /// 레벨 지정 호스트 배치 → 호스트만 지정 → 벽 측면 face 배치 → 레벨만 지정(방향 회전 보정) 순으로 시도한다.
    /// </summary>
    private static FamilyInstance? PlaceOpeningInstance(Document doc, Wall wall, FamilySymbol symbol, XYZ point, XYZ direction, Level? level)
    {
        // Each strategy swallows its own exception, so a failure falls through to the next one.
        // The method returns null only when every attempt fails or is skipped.
        StructuralType structuralType = StructuralType.NonStructural;
        FamilyInstance? instance = null;
        if (level != null)
        {
            try
            {
                // This attempt hosts the instance on the wall and also ties it to the level.
                instance = doc.Create.NewFamilyInstance(point, symbol, wall, level, structuralType);
            }
            catch
            {
            }
        }
        if (instance == null)
        {
            try
            {
                instance = doc.Create.NewFamilyInstance(point, symbol, wall, structuralType);
            }
            catch
            {
            }
        }
        if (instance == null)
        {
            // The face-based attempt runs even when level is null. The level-only attempt below
            // needs a level.
            instance = PlaceOpeningOnSideFace(doc, wall, symbol, point, direction);
        }
        if (instance == null && level != null)
        {
            try
            {
                // A level-only instance is not hosted on the wall, so its orientation has to be
                // set by rotating it afterwards.
                instance = doc.Create.NewFamilyInstance(point, symbol, level, structuralType);
                if (instance != null)
                {
                    // The document is regenerated before rotating so that the new instance has
                    // geometry to transform.
                    doc.Regenerate();
                    // This is the plan angle of direction measured from the X axis. For example,
                    // direction (0,1,0) gives atan2(1,0) = π/2, so the instance turns 90° about a
                    // vertical line through point.
                    double radians = Math.Atan2(direction.Y, direction.X);
                    // Angles under 1e-9 rad are treated as already aligned, which skips a needless
                    // rotation.
                    if (Math.Abs(radians) > 1E-09)
                    {
                        Line axis = Line.CreateBound(point, point + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(doc, instance.Id, axis, radians);
                    }
                }
            }
            catch
            {
            }
        }
        return instance;
    }

    /// <summary>벽의 외부 측면 face 위에 Face-Based 패밀리 인스턴스를 만든다.</summary>
    private static FamilyInstance? PlaceOpeningOnSideFace(Document doc, Wall wall, FamilySymbol symbol, XYZ point, XYZ direction)
    {
        try
        {
            // Only the first exterior side-face reference is used. No face means no instance.
            IList<Reference> sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            if (sideFaces == null || sideFaces.Count == 0)
            {
                return null;
            }
            XYZ origin = point;
            // Projecting the point onto the face keeps the insertion origin on the host surface.
            // If the geometry is not a Face or the projection returns null, the original point is
            // used.
            if (wall.GetGeometryObjectFromReference(sideFaces[0]) is Face face)
            {
                IntersectionResult intersectionResult = face.Project(point);
                if (intersectionResult != null)
                {
                    origin = intersectionResult.XYZPoint;
                }
            }
            // direction is passed as the instance's reference direction on the face. Any API
            // exception here becomes a null result.
            return doc.Create.NewFamilyInstance(sideFaces[0], origin, direction, symbol);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first parameter, in the element's own parameter order, that is writable, stores
    /// a double and has a definition name accepted by NameMatcher for any entry in names. The order
    /// of names therefore does not set priority. A null element gives null.
    /// </summary>
    private static Parameter? FindWritableParameterByName(Element? element, string[] names)
    {
        if (element == null)
        {
            return null;
        }
        foreach (Parameter parameter in element.Parameters)
        {
            // A fresh matcher is built for each parameter and given that parameter's name before
            // the Any call.
            NameMatcher matcher = new NameMatcher();
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double)
            {
                matcher.ExpectedName = parameter.Definition?.Name;
                if (!string.IsNullOrEmpty(matcher.ExpectedName) && names.Any(matcher.MatchesName))
                {
                    return parameter;
                }
            }
        }
        return null;
    }

    /// <summary>크기 파라미터: 기본 이름 목록 → 없으면 보조 이름 목록.</summary>
    private static Parameter? FindSizeParameter(Element element)
    {
        // Fallback names are searched only when no primary name matches, so a primary parameter
        // always wins even if both exist.
        return FindWritableParameterByName(element, PrimaryParameterNames) ?? FindWritableParameterByName(element, FallbackParameterNames);
    }

    /// <summary>
    /// 보조 이름 목록에 드는 파라미터인지 — 이런 파라미터는 값을 크기의 절반으로 다룬다.
    /// </summary>
    private static bool IsFallbackSizeParameter(Parameter parameter)
    {
        // A missing parameter or a missing definition counts as not fallback, so its value is used
        // at full size.
        ParameterCandidate candidate = new ParameterCandidate();
        candidate.Parameter = parameter;
        if (candidate.Parameter?.Definition == null)
        {
            return false;
        }
        return FallbackParameterNames.Any(candidate.MatchesParameterName);
    }

    /// <summary>
    /// Gathers writable double parameter names, first from the instance and then from its type.
    /// Duplicates are removed, the first 10 are kept, and they are joined with ", ". An exception
    /// part way through keeps the names gathered so far, and no matches give an empty string.
    /// </summary>
    private static string CollectParameterNames(FamilyInstance instance)
    {
        List<string> list = new List<string>();
        try
        {
            foreach (Parameter parameter in instance.Parameters)
            {
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double && parameter.Definition != null)
                {
                    list.Add(parameter.Definition.Name);
                }
            }
            if (instance.Symbol != null)
            {
                foreach (Parameter symbolParameter in instance.Symbol.Parameters)
                {
                    if (symbolParameter != null && !symbolParameter.IsReadOnly && symbolParameter.StorageType == StorageType.Double && symbolParameter.Definition != null)
                    {
                        list.Add(symbolParameter.Definition.Name);
                    }
                }
            }
        }
        catch
        {
        }
        return string.Join(", ", list.Distinct().Take(10));
    }

    /// <summary>곡면(원통·회전) 면적 비중이 이 값 이상이면 곡면 위주 솔리드로 본다.</summary>
    private const double CylinderFaceRatioThreshold = 0.30;

    /// <summary>
    /// Measures the share of cylindrical and revolved face area against total face area. For
    /// example, a total area of 10 with a curved area of 3 gives 0.30, which meets the threshold
    /// and returns true. Faces whose Area throws are left out of both sums. A null or faceless
    /// solid, a near-zero total, or any exception returns false.
    /// </summary>
    private static bool IsMostlyCurvedSolid(Solid solid)
    {
        try
        {
            if (solid == null || solid.Faces.Size == 0)
            {
                return false;
            }
            double totalArea = 0.0;
            double curvedArea = 0.0;
            foreach (Face face in solid.Faces)
            {
                double area;
                try
                {
                    area = face.Area;
                }
                catch
                {
                    continue;
                }
                totalArea += area;
                if (face is CylindricalFace || face is RevolvedFace)
                {
                    curvedArea += area;
                }
            }
            if (totalArea > 1E-09)
            {
                return curvedArea / totalArea >= CylinderFaceRatioThreshold;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>범주 Id가 지정한 내장 범주인지.</summary>
    private static bool MatchesCategory(ElementId? categoryId, BuiltInCategory category)
    {
        // A null category id never matches.
        return categoryId != null && categoryId == new ElementId(category);
    }

    /// <summary>
    /// 배관·배관 부속·전선관·전선관 부속·스프링클러는 곡면 비중과 무관하게 true,
    /// 벽·바닥·케이블 트레이는 false, 그 밖의 범주는 곡면 비중으로 판정한다.
    /// </summary>
    private static bool IsCuttableSolid(Solid solid, ElementId? categoryId)
    {
        // The pipe, conduit and sprinkler checks run first, so those categories count as cuttable
        // whatever their shape. Walls, floors and cable trays are rejected next. Every other
        // category is decided by its curved-area share.
        if (MatchesCategory(categoryId, BuiltInCategory.OST_PipeCurves) || MatchesCategory(categoryId, BuiltInCategory.OST_PipeFitting) || MatchesCategory(categoryId, BuiltInCategory.OST_Conduit) || MatchesCategory(categoryId, BuiltInCategory.OST_ConduitFitting) || MatchesCategory(categoryId, BuiltInCategory.OST_Sprinklers))
        {
            return true;
        }
        if (MatchesCategory(categoryId, BuiltInCategory.OST_Floors) || MatchesCategory(categoryId, BuiltInCategory.OST_Walls) || MatchesCategory(categoryId, BuiltInCategory.OST_CableTray))
        {
            return false;
        }
        return IsMostlyCurvedSolid(solid);
    }

    /// <summary>
    /// 활성 범주 요소(옵션에 따라 연결 모델 요소 포함)의 솔리드를 범주 Id와 함께 모은다.
    /// 제외 목록의 요소와 구조 벽이 아닌 벽은 건너뛴다.
    /// </summary>
    private static List<BeamEntry> CollectCutterSolids(Document doc, OpeningOptions options, HashSet<ElementId>? excludedIds)
    {
        // Each collected solid is paired with its source element's category id, which lets later
        // category checks such as IsCuttableSolid run per solid. Empty or missing categories give
        // an empty list.
        List<BeamEntry> list = new List<BeamEntry>();
        if (options == null || options.Categories == null || options.Categories.Count == 0)
        {
            return list;
        }
        ElementMulticategoryFilter elementMulticategoryFilter = new ElementMulticategoryFilter(options.Categories);
        foreach (Element element in new FilteredElementCollector(doc).WherePasses(elementMulticategoryFilter).WhereElementIsNotElementType())
        {
            // The exclusion set is checked only against host-document element ids. Linked elements
            // below are filtered by the wall rule alone.
            if (excludedIds != null && excludedIds.Contains(element.Id))
            {
                continue;
            }
            // Walls count as cutters only when IsStructuralWall accepts them. Every other element
            // in the active categories is kept.
            if (element is Wall wall && !IsStructuralWall(wall))
            {
                continue;
            }
            ElementId categoryId = element.Category?.Id;
            foreach (Solid solid in EnumerateElementSolids(element, null))
            {
                list.Add(new BeamEntry
                {
                    BodySolid = solid,
                    BodyId = categoryId
                });
            }
        }
        if (options.IncludeLinks)
        {
            foreach (RevitLinkInstance linkInstance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                Document? linkDocument = null;
                try
                {
                    // A link whose document cannot be obtained, whether it throws or returns null,
                    // is skipped without an error.
                    linkDocument = linkInstance.GetLinkDocument();
                }
                catch
                {
                }
                if (linkDocument == null)
                {
                    continue;
                }
                // Linked solids are enumerated with the link's total transform so they are in the
                // host document's coordinates.
                Transform totalTransform = linkInstance.GetTotalTransform();
                foreach (Element linkElement in new FilteredElementCollector(linkDocument).WherePasses(elementMulticategoryFilter).WhereElementIsNotElementType())
                {
                    if (!(linkElement is Wall linkWall) || IsStructuralWall(linkWall))
                    {
                        ElementId linkCategoryId = linkElement.Category?.Id;
                        foreach (Solid linkSolid in EnumerateElementSolids(linkElement, totalTransform))
                        {
                            list.Add(new BeamEntry
                            {
                                BodySolid = linkSolid,
                                BodyId = linkCategoryId
                            });
                        }
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Moves the instance so its geometric center lines up with target, except along the horizontal
    /// normal to direction. The depth position across the wall is kept. It returns false when the
    /// center is unknown, when the move is too long, or when an API call throws.
    /// </summary>
    private static bool MoveInstanceToPosition(Document doc, FamilyInstance instance, XYZ target, XYZ direction, double size)
    {
        try
        {
            // Regenerates first so the center is read from the instance's current geometry after
            // any earlier placement or type change.
            doc.Regenerate();
            XYZ center = GetInstanceCenter(instance);
            if (center == null)
            {
                return false;
            }
            XYZ normal = direction.CrossProduct(XYZ.BasisZ).Normalize();
            XYZ offset = target - center;
            // The component of offset along the normal is removed. For direction (1,0,0), the
            // normal is (0,-1,0); an offset of (2,3,1) has a dot product of -3 with it, so the
            // move becomes (2,0,1).
            XYZ move = offset - normal * offset.DotProduct(normal);
            double length = move.GetLength();
            // A remaining move under 1e-6 ft counts as already in place and reports success
            // without moving.
            if (length < 1E-06)
            {
                return true;
            }
            // Moves longer than five sizes plus one foot are refused as implausible. For example,
            // size 0.5 gives a limit of 3.5 ft.
            if (length > size * 5.0 + 1.0)
            {
                return false;
            }
            ElementTransformUtils.MoveElement(doc, instance.Id, move);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>인스턴스(없으면 타입)의 크기 파라미터 값, 없으면 지오메트리 솔리드 중 가장 큰 원통 지름.</summary>
    private static double GetOpeningSize(FamilyInstance instance)
    {
        try
        {
            Parameter parameter = FindSizeParameter(instance);
            if (parameter == null && instance.Symbol != null)
            {
                parameter = FindSizeParameter(instance.Symbol);
            }
            if (parameter != null)
            {
                double size = parameter.AsDouble();
                if (IsFallbackSizeParameter(parameter))
                {
                    // Fallback-named parameters hold half the size, so the value is doubled. For
                    // example, a stored 0.25 ft means a size of 0.5 ft.
                    size *= 2.0;
                }
                if (size > 1E-09)
                {
                    return size;
                }
            }
        }
        catch
        {
        }
        try
        {
            // Non-visible objects and Fine detail are included so that void geometry in the family
            // can be measured as well.
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            double maxDiameter = 0.0;
            foreach (Solid solid in EnumerateGeometrySolids(instance.get_Geometry(options), null))
            {
                double diameter = GetCylinderDiameter(solid);
                if (diameter > maxDiameter)
                {
                    maxDiameter = diameter;
                }
            }
            return maxDiameter;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// The first choice is the center of the box around all instance solids. If that yields
    /// nothing, the element's own bounding box is used, and if both fail the result is null.
    /// </summary>
    private static XYZ? GetInstanceCenter(FamilyInstance instance)
    {
        try
        {
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geometryElement = instance.get_Geometry(options);
            if (geometryElement != null)
            {
                List<Solid> list = EnumerateGeometrySolids(geometryElement, null).ToList();
                if (list.Count > 0)
                {
                    BoundingBoxXYZ boundingBoxXYZ = GetCombinedBoundingBox(list);
                    if (boundingBoxXYZ != null)
                    {
                        return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            BoundingBoxXYZ elementBox = instance.get_BoundingBox(null);
            if (elementBox != null)
            {
                return (elementBox.Min + elementBox.Max) * 0.5;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Writes size to the size parameter found by FindSizeParameter, halving it for fallback names.
    /// For example, size 0.5 ft writes 0.25. The result is false if no parameter is found, Set
    /// returns false, or Set throws.
    /// </summary>
    private static bool SetSizeParameter(Element element, double size)
    {
        Parameter parameter = FindSizeParameter(element);
        if (parameter == null)
        {
            return false;
        }
        try
        {
            return parameter.Set(IsFallbackSizeParameter(parameter) ? (size * 0.5) : size);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 지정 크기의 타입을 캐시와 같은 족의 기존 타입에서 찾고, 없으면 기본 타입을 복제해 크기를 넣는다.
    /// 복제에 실패하면 기본 타입을 돌려준다.
    /// </summary>
    private static FamilySymbol GetOrCreateSymbolForSize(Document doc, FamilySymbol baseSymbol, double size, Dictionary<long, FamilySymbol> cache)
    {
        SymbolCreationContext context = new SymbolCreationContext();
        context.Document = doc;
        // The cache key is the size in hundredths of a millimetre, converting feet with 304.8 mm
        // per foot. For example, 0.5 ft gives 152.4 mm, which gives key 15240. Sizes that round to
        // the same key share one type.
        long key = (long)Math.Round(size * 304.8 * 100.0);
        // Cached types that have since been deleted fail IsValidObject and are looked up again.
        if (cache.TryGetValue(key, out FamilySymbol cached) && cached != null && cached.IsValidObject)
        {
            return cached;
        }
        // The tolerance is 0.01 mm expressed in feet, which matches the resolution of the cache
        // key.
        double tolerance = 3.280839895013123E-05;
        // Any existing type in the same family with a matching size is reused before anything is
        // duplicated. It is activated and the document regenerated if needed, so it can be placed
        // at once.
        foreach (ElementId familySymbolId in baseSymbol.Family.GetFamilySymbolIds())
        {
            if (!(context.Document.GetElement(familySymbolId) is FamilySymbol familySymbol))
            {
                continue;
            }
            Parameter parameter = FindSizeParameter(familySymbol);
            if (parameter != null)
            {
                double symbolSize = (IsFallbackSizeParameter(parameter) ? (parameter.AsDouble() * 2.0) : parameter.AsDouble());
                if (Math.Abs(symbolSize - size) < tolerance)
                {
                    if (!familySymbol.IsActive)
                    {
                        familySymbol.Activate();
                        context.Document.Regenerate();
                    }
                    cache[key] = familySymbol;
                    return familySymbol;
                }
            }
        }
        try
        {
            // The new type name is the rounded size in millimetres, for example OAC_152 for 0.5
            // ft. On a clash, _2, _3 and so on are added until the name is unused in the family.
            string originalName = "OAC_" + Math.Round(size * 304.8).ToString("0.#");
            // Existing type names come from the context's name lookup, filtered by the cached
            // non-null predicate.
            HashSet<string> set = new HashSet<string>(baseSymbol.Family.GetFamilySymbolIds().Select(context.GetSymbolName).Where(DelegateCache.IsNonNull2 ?? (DelegateCache.IsNonNull2 = DelegateCache.Instance.IsNonNull)));
            string text = originalName;
            int suffix = 2;
            while (set.Contains(text))
            {
                text = originalName + "_" + suffix++;
            }
            if (!(baseSymbol.Duplicate(text) is FamilySymbol newSymbol))
            {
                return baseSymbol;
            }
            // The result of setting the size is not checked. A duplicate whose size parameter
            // cannot be written is still cached and returned.
            SetSizeParameter(newSymbol, size);
            if (!newSymbol.IsActive)
            {
                newSymbol.Activate();
            }
            context.Document.Regenerate();
            cache[key] = newSymbol;
            return newSymbol;
        }
        catch
        {
            // Any failure while duplicating or configuring the type falls back to the base type,
            // which is not cached.
            return baseSymbol;
        }
    }

    /// <summary>
    /// Returns true if the instance already cuts the wall, and does so before the eligibility
    /// checks. Otherwise it needs both a wall that accepts void cuts and an instance that is a
    /// cutting void before adding the cut. Exceptions give false.
    /// </summary>
    private static bool TryCutWallWithVoid(Document doc, Wall wall, FamilyInstance instance)
    {
        try
        {
            ICollection<ElementId> cuttingVoidInstances = InstanceVoidCutUtils.GetCuttingVoidInstances(wall);
            if (cuttingVoidInstances != null && cuttingVoidInstances.Contains(instance.Id))
            {
                return true;
            }
            if (!InstanceVoidCutUtils.CanBeCutWithVoid(wall))
            {
                return false;
            }
            if (!InstanceVoidCutUtils.IsVoidInstanceCuttingElement(instance))
            {
                return false;
            }
            InstanceVoidCutUtils.AddInstanceVoidCut(doc, wall, instance);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>선택한 벽마다 바운딩 박스가 겹치는 활성 범주 부재와 솔리드 컷을 만든다.</summary>
    public static Outcome RunCut(Document doc, List<Wall> walls, OpeningOptions? opt)
    {
        Outcome outcome = new Outcome();
        if (walls == null || walls.Count == 0)
        {
            outcome.Error = "선택한 요소에 연결된 벽을 찾을 수 없습니다. 구조 부재나 기능적 요소를 선택한 상태로 명령을 시작해 주세요.";
            return outcome;
        }
        // The selected wall ids are collected so that the walls themselves are left out of the
        // member list below.
        HashSet<ElementId> wallIds = new HashSet<ElementId>(walls.Select(DelegateCache.WallElementId ?? (DelegateCache.WallElementId = DelegateCache.Instance.GetWallElementId)));
        List<Element> members = new List<Element>();
        if (opt != null && opt.Categories != null && opt.Categories.Count > 0)
        {
            ElementMulticategoryFilter elementMulticategoryFilter = new ElementMulticategoryFilter(opt.Categories);
            foreach (Element element in new FilteredElementCollector(doc).WherePasses(elementMulticategoryFilter).WhereElementIsNotElementType())
            {
                // Non-structural walls are dropped as members, so only structural walls and
                // non-wall elements can cut the selected walls.
                if (wallIds.Contains(element.Id) || (element is Wall otherWall && !IsStructuralWall(otherWall)))
                {
                    continue;
                }
                members.Add(element);
            }
        }
        // BeamSolids here counts member elements, not individual solids.
        outcome.BeamSolids = members.Count;
        if (opt != null && opt.IncludeLinks)
        {
            // Only a note is recorded for the link option. Members in this method come from the
            // host document only.
            Increment(outcome.Skips, "연결 모델의 베움 솔리드까지 포함합니다.");
        }
        // With no categories, or no matching members, the method returns before any transaction is
        // opened.
        if (members.Count == 0)
        {
            outcome.Error = "활성 범주에 도형(솔리드) 부재가 없습니다. 옵션의 범주(구조 부재·시스템·조경 등)와 '연결 모델 포함'을 확인해 주세요.";
            return outcome;
        }
        try
        {
            using Transaction transaction = new Transaction(doc, "Opening Auto Cut");
            // The failure preprocessor is attached so that warnings raised by the cuts are handled
            // during commit. Clear-after-rollback discards any pending failures if the transaction
            // rolls back.
            transaction.Start();
            FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
            failureHandlingOptions.SetFailuresPreprocessor(new FailureSuppressor());
            failureHandlingOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureHandlingOptions);
            foreach (Wall hostWall in walls)
            {
                // Each wall is compared against members by the combined bounding box of their
                // solids. A box overlap is only a coarse test, so the cut call below can still
                // fail.
                BoundingBoxXYZ? wallBox = GetCombinedBoundingBox(EnumerateElementSolids(hostWall, null).ToList());
                int cutCount = 0;
                foreach (Element member in members)
                {
                    if (BoxesIntersect(wallBox, GetCombinedBoundingBox(EnumerateElementSolids(member, null).ToList())))
                    {
                        // 솔리드 컷이 허용되지 않는 벽/부재는 건너뛴다.
                        if (!SolidSolidCutUtils.IsAllowedForSolidCut(hostWall) || !SolidSolidCutUtils.IsAllowedForSolidCut(member))
                        {
                            Increment(outcome.Skips, "벽/부재가 솔리드 컷 대상이 아니어서(차단 범주 등) 구멍을 건너뜀.");
                            continue;
                        }
                        try
                        {
                            SolidSolidCutUtils.AddCutBetweenSolids(doc, hostWall, member);
                            cutCount++;
                            outcome.Openings++;
                        }
                        catch (Exception ex)
                        {
                            string text = ex.Message ?? "";
                            // The exception text is cut to its first 60 characters before being
                            // recorded as a skip reason.
                            Increment(outcome.Skips, "솔리드 컷 실패: " + ((text.Length > 60) ? text.Substring(0, 60) : text));
                        }
                    }
                }
                // A wall is counted once however many members cut it, while Openings counts every
                // successful cut.
                if (cutCount > 0)
                {
                    outcome.CutWalls++;
                }
            }
            // Any exception, whether raised during the loop or by the commit, ends the run with a
            // transaction error. Counts gathered before it remain in the outcome.
            TxCheck.CommitOrThrow(transaction);
        }
        catch (Exception ex2)
        {
            outcome.Error = "트랜잭션 오류: " + ex2.Message;
            return outcome;
        }
        // No cuts without an earlier error gives the "no intersection" message.
        if (outcome.Openings == 0 && string.IsNullOrEmpty(outcome.Error))
        {
            outcome.Error = "선택한 벽과 구조 부재 솔리드가 교차하지 않습니다. 서로 겹치는 벽과 부재를 선택했는지 확인해 주세요.";
        }
        return outcome;
    }

    /// <summary>
    /// 활성 범주 요소(옵션에 따라 연결 모델 요소 포함)의 솔리드만 모은다.
    /// 제외 목록의 요소와 구조 벽이 아닌 벽은 건너뛴다.
    /// </summary>
    private static List<Solid> CollectCuttingSolids(Document doc, OpeningOptions options, HashSet<ElementId>? excludedIds)
    {
        // Applies the same filtering as CollectCutterSolids, including host-only exclusion and the
        // link transform, but returns bare solids without category ids.
        List<Solid> list = new List<Solid>();
        if (options == null || options.Categories == null || options.Categories.Count == 0)
        {
            return list;
        }
        ElementMulticategoryFilter elementMulticategoryFilter = new ElementMulticategoryFilter(options.Categories);
        foreach (Element element in new FilteredElementCollector(doc).WherePasses(elementMulticategoryFilter).WhereElementIsNotElementType())
        {
            if (excludedIds != null && excludedIds.Contains(element.Id))
            {
                continue;
            }
            if (!(element is Wall wall) || IsStructuralWall(wall))
            {
                list.AddRange(EnumerateElementSolids(element, null));
            }
        }
        if (options.IncludeLinks)
        {
            foreach (RevitLinkInstance linkInstance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                Document? linkDocument = null;
                try
                {
                    linkDocument = linkInstance.GetLinkDocument();
                }
                catch
                {
                }
                if (linkDocument == null)
                {
                    continue;
                }
                Transform totalTransform = linkInstance.GetTotalTransform();
                foreach (Element linkElement in new FilteredElementCollector(linkDocument).WherePasses(elementMulticategoryFilter).WhereElementIsNotElementType())
                {
                    if (!(linkElement is Wall linkWall) || IsStructuralWall(linkWall))
                    {
                        list.AddRange(EnumerateElementSolids(linkElement, totalTransform));
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// 구조 벽인지: 벽의 구조 여부 파라미터가 있으면 그 값(1이면 구조),
    /// 없으면 구조 용도가 비내력이 아닌지로 판정한다.
    /// </summary>
    private static bool IsStructuralWall(Wall wall)
    {
        // When WALL_STRUCTURAL_SIGNIFICANT exists, it alone decides the result and only the value
        // 1 counts as structural. StructuralUsage is consulted only when that parameter is missing
        // or reading it throws. If both fail, the wall is not structural.
        try
        {
            Parameter parameter = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
            if (parameter != null)
            {
                return parameter.AsInteger() == 1;
            }
        }
        catch
        {
        }
        try
        {
            return wall.StructuralUsage != StructuralWallUsage.NonBearing;
        }
        catch
        {
        }
        return false;
    }

    private static IEnumerable<Solid> EnumerateElementSolids(Element element, Transform? transform)
    {
        // The configured enumerator object is returned as the sequence. Callers pass a link
        // transform for linked elements and null for host elements.
        ElementSolidEnumerator enumerator = new ElementSolidEnumerator(-2);
        enumerator.Element = element;
        enumerator.Transform = transform;
        return enumerator;
    }

    private static IEnumerable<Solid> EnumerateGeometrySolids(GeometryElement geometryElement, Transform? transform)
    {
        // Works like EnumerateElementSolids, but starts from an already extracted GeometryElement
        // instead of an element.
        GeometrySolidEnumerator enumerator = new GeometrySolidEnumerator(-2);
        enumerator.GeometryElement = geometryElement;
        enumerator.Transform = transform;
        return enumerator;
    }

    /// <summary>각 솔리드와 기준 솔리드의 교집합 중 부피가 있는 것.</summary>
    private static List<Solid> BooleanSubtractSolids(List<Solid> solids, Solid reference)
    {
        // Keeps the intersection of each solid with reference when its volume exceeds 1e-5 cubic
        // feet. Solids whose Boolean operation throws are skipped, so an empty list means no
        // usable overlap.
        List<Solid> list = new List<Solid>();
        foreach (Solid solid in solids)
        {
            try
            {
                Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(solid, reference, BooleanOperationsType.Intersect);
                if (intersection != null && intersection.Volume > 1E-05)
                {
                    list.Add(intersection);
                }
            }
            catch
            {
            }
        }
        return list;
    }

    /// <summary>교집합 조각들을 모두 감싸는 바운딩 박스, 조각이 없으면 null.</summary>
    private static BoundingBoxXYZ? GetSolidsBounds(List<Solid> solids, Solid reference)
    {
        // Returns null when no piece survives the intersection, so callers can tell "no overlap"
        // apart from a real box.
        List<Solid> list = BooleanSubtractSolids(solids, reference);
        if (list.Count == 0)
        {
            return null;
        }
        return GetCombinedBoundingBox(list);
    }
}
