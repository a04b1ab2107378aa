/*
 * Classifies a chosen family template by section shape, lets the user pick a linked CAD file,
 * reads labels and geometry from CAD or schedule files, and merges the rows into type candidates.
 * ClassifyTemplate sets IsHSection, IsSrc and IsRound, and ImportCandidates and BuildCandidates
 * later read those flags, so classification should run before import. PickCadFile stores the CAD
 * path, unit scale and level name in fields that the non-schedule branch of ImportCandidates
 * needs. Both import paths end in BuildCandidates, which merges duplicate rows, names each type
 * and flags names already in use. Outcomes are reported through the onClassified,
 * cadPickedHandlers, errorHandlers and analyzedHandlers callbacks rather than return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : IExternalEventHandler
    {
        /// <summary>
        /// Rebuilds LengthParams and ParamGroup from scratch on each call, so entries from a
        /// previous template never survive. geometryCount counts distinct writable length
        /// parameters in the Geometry group and drives the first shape guess.
        /// </summary>
        private void ClassifyTemplate(Document doc)
        {
            LengthParams = new List<string>();
            ParamGroup = new Dictionary<string, string>();
            DimensionGroupLabel = Resources.Strings.p();
            int geometryCount = 0;
            // A null TemplateId, or an element that is not a FamilySymbol, leaves tpl null: the
            // lists stay empty and geometryCount stays 0, so the count-based H-section and SRC
            // tests below come out false.
            var tpl = TemplateId != null ? doc.GetElement(TemplateId) as FamilySymbol : null;
            if (tpl != null)
            {
                foreach (Parameter p in tpl.Parameters)
                {
                    // Only writable Double parameters that IsLengthParameter accepts are kept;
                    // read-only or non-length parameters are skipped.
                    if (p.StorageType != StorageType.Double || p.IsReadOnly || !IsLengthParameter(p)) continue;
                    string pn = p.Definition?.Name;
                    // A repeated name is skipped, so the first parameter seen with that name
                    // decides its group entry.
                    if (string.IsNullOrEmpty(pn) || LengthParams.Contains(pn)) continue;
                    LengthParams.Add(pn);
                    string grpName = GetGroupLabel(p.Definition);
                    ParamGroup[pn] = grpName;
                    // DimensionGroupLabel ends as the label of the last geometry parameter seen,
                    // and keeps its starting value if none qualify.
                    if (IsGeometryGroup(p.Definition)) { geometryCount++; DimensionGroupLabel = grpName; }
                }
                LengthParams.Sort(QUANOVIO.Beam.NaturalStringComparer.Instance); // เรียงแบบ Explorer
            }
            // Count thresholds for columns and beams: 4 or more geometry length parameters mean
            // H-section, and 6 or more also mean SRC. For example, 5 gives IsHSection true and
            // IsSrc false.
            IsHSection = (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam) && geometryCount >= 4;
            bool isColumnOrBeam = Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam;
            IsSrc = isColumnOrBeam && geometryCount >= 6;
            // Fallback when the count is too low: the template counts as H-section only if both
            // name lists find a match among LengthParams.
            if (isColumnOrBeam && !IsHSection)
            {
                bool hsTf = ContainsLengthParam(new[] { Resources.Strings.CSs(), Resources.Strings.CST(), Resources.Strings.CSt(), Resources.Strings.CSU(), Resources.Strings.CSu(), Resources.Strings.CSV(), Resources.Strings.CSv() });
                bool hsB = ContainsLengthParam(new[] { Resources.Strings.CSW(), Resources.Strings.CSw(), Resources.Strings.CSX(), Resources.Strings.CSx(), Resources.Strings.CSY(), Resources.Strings.CSy(), Resources.Strings.CSZ() });
                if (hsTf && hsB)
                {
                    IsHSection = true;
                    bool extraPairA = ContainsLengthParam(new[] { Resources.Strings.BcV() }) && ContainsLengthParam(new[] { Resources.Strings.CKr() })
                             || ContainsLengthParam(new[] { Resources.Strings.BEM() }) && ContainsLengthParam(new[] { Resources.Strings.BEN() });
                    bool extraPairB = ContainsLengthParam(new[] { Resources.Strings.abX() }) && ContainsLengthParam(new[] { Resources.Strings.buN() })
                              || ContainsLengthParam(new[] { Resources.Strings.CSz(), Resources.Strings.CsA(), Resources.Strings.Csa() }) && ContainsLengthParam(new[] { Resources.Strings.CsB(), Resources.Strings.Csb(), Resources.Strings.CsC() });
                    // In this branch IsSrc is recomputed and replaces the count-based value; both
                    // extra pairs must be present.
                    IsSrc = isColumnOrBeam && extraPairA && extraPairB;
                }
            }
            // Round applies only to non-H-section columns with a template, and only when the size
            // can be parsed from the template name or exactly one geometry length parameter
            // exists.
            IsRound = Kind == TypeMemberKind.Column && !IsHSection && tpl != null
                      && (QUANOVIO.Column.ColumnEventHandler.TryGetSizeFromName(tpl, out _) || geometryCount == 1);
            // An H-section column template that has either of these two named parameters is
            // treated as both round and SRC, overriding the earlier results.
            if (Kind == TypeMemberKind.Column && IsHSection && tpl != null
                && (tpl.LookupParameter(Resources.Strings.Cfq()) != null || tpl.LookupParameter(Resources.Strings.Csc()) != null)) { IsRound = true; IsSrc = true; }
            // A non-null ShapeOverride replaces all three flags and ignores the template analysis.
            // One override value turns on H-section, SRC and, for columns, round together.
            if (isColumnOrBeam && ShapeOverride != null)
            {
                IsHSection = ShapeOverride == Resources.Strings.abX() || ShapeOverride == Resources.Strings.CsD() || ShapeOverride == Resources.Strings.CSQ();
                IsSrc = ShapeOverride == Resources.Strings.CsD() || ShapeOverride == Resources.Strings.CSQ();
                IsRound = Kind == TypeMemberKind.Column && (ShapeOverride == Resources.Strings.Csd() || ShapeOverride == Resources.Strings.CSQ());
            }
            // Raised only after every flag has its final value, so listeners see a consistent
            // classification.
            onClassified?.Invoke();
        }

        /// <summary>
        /// Returns a localized fallback label when the definition has no group or the call throws.
        /// If LabelUtils returns an empty label, the raw group TypeId is used instead.
        /// </summary>
        private static string GetGroupLabel(Definition d)
        {
            try
            {
                ForgeTypeId spec = d.GetGroupTypeId();
                if (spec == null || spec.Empty()) return QUANOVIO.Shared.Lang.T(Resources.Strings.aNS(), Resources.Strings.aNs());
                string lbl = LabelUtils.GetLabelForGroup(spec);
                return string.IsNullOrEmpty(lbl) ? spec.TypeId : lbl;
            }
            catch { return QUANOVIO.Shared.Lang.T(Resources.Strings.aNS(), Resources.Strings.aNs()); }
        }

        /// <summary>
        /// An exception yields false, so such a definition never adds to geometryCount.
        /// </summary>
        private static bool IsGeometryGroup(Definition d)
        {
            try { return d.GetGroupTypeId() == GroupTypeId.Geometry; }
            catch { return false; }
        }

        /// <summary>
        /// Accepts Length and SectionDimension specs directly. Any other spec is accepted only if
        /// its TypeId starts with one resource string or contains another, both compared
        /// case-insensitively. Any exception counts as not a length.
        /// </summary>
        private static bool IsLengthParameter(Parameter p)
        {
            try
            {
                ForgeTypeId dt = p.Definition.GetDataType();
                if (dt == null || dt.Empty()) return false;   // พารามิเตอร์ ID/ไม่มี data type → ไม่ใช่ความยาว
                if (dt == SpecTypeId.Length || dt == SpecTypeId.SectionDimension) return true;   // SectionDimension = รูป section
                // A null TypeId is replaced so the string checks below cannot throw.
                string t = dt.TypeId ?? Resources.Strings.p();
                return t.StartsWith(Resources.Strings.CsE(), StringComparison.OrdinalIgnoreCase) || t.IndexOf(Resources.Strings.Cse(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>ระดับชั้นของ CAD: View-specific → ระดับของ plan view นั้น / import แบบ host → ระดับที่ host อยู่</summary>
        private static string GetImportLevelName(Document doc, ImportInstance inst)
        {
            // Lookups are tried in order: the owner view's level, then the instance LevelId, then
            // the import base level parameter. The first match wins, and any exception falls
            // through to the default return.
            try
            {
                if (inst.ViewSpecific && inst.OwnerViewId != ElementId.InvalidElementId
                    && doc.GetElement(inst.OwnerViewId) is View v && v.GenLevel != null) return v.GenLevel.Name;
                if (inst.LevelId != ElementId.InvalidElementId)
                    return (doc.GetElement(inst.LevelId) as Level)?.Name ?? Resources.Strings.p();
                // Last fallback, read only when the parameter holds an ElementId.
                Parameter levelParam = inst.get_Parameter(BuiltInParameter.IMPORT_BASE_LEVEL);
                if (levelParam != null && levelParam.StorageType == StorageType.ElementId)
                    return (doc.GetElement(levelParam.AsElementId()) as Level)?.Name ?? Resources.Strings.p();
            }
            catch { }
            return Resources.Strings.p();
        }

        /// <summary>
        /// Exposes cadLevelLabel read-only; PickCadFile is the place that sets it.
        /// </summary>
        public string CadLevelName
        {
            get => cadLevelLabel;
            private set => cadLevelLabel = value;
        }

        /// <summary>
        /// Lets the user pick an element through CadSelectionFilter, then resolves the
        /// ImportInstance and its CADLinkType from the pick.
        /// </summary>
        private void PickCadFile(UIDocument uidoc)
        {
            try
            {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element,
                    new CadSelectionFilter(), QUANOVIO.Shared.Lang.T(Resources.Strings.Cgr(), Resources.Strings.CgS()));
                var inst = r != null ? uidoc.Document.GetElement(r) as ImportInstance : null;
                var link = inst != null ? uidoc.Document.GetElement(inst.GetTypeId()) as CADLinkType : null;
                // A pick that is not an import, or an import with no external file reference,
                // reports an error and leaves the earlier CAD path, scale and level untouched.
                if (link == null || !link.IsExternalFileReference())
                {
                    errorHandlers?.Invoke(QUANOVIO.Shared.Lang.T(Resources.Strings.CsF(), Resources.Strings.CgT()));
                }
                else
                {
                    // The absolute path is converted to a user-visible string; ImportCandidates
                    // later checks this path with File.Exists.
                    cadFilePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(link.GetExternalFileReference().GetAbsolutePath());
                    CadFileName = Path.GetFileName(cadFilePath);
                    // The unit scale is taken from the link type and reused by every later read of
                    // this file.
                    cadMmPerUnit = CadUnits.MmPerUnit(link);
                    CadLevelName = GetImportLevelName(uidoc.Document, inst);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            // Runs after success, error or cancellation alike; any other exception propagates and
            // skips it.
            cadPickedHandlers?.Invoke();
        }

        /// <summary>
        /// Builds candidate rows from either schedule files or the picked CAD file, then hands them
        /// to BuildCandidates.
        /// </summary>
        private void ImportCandidates(Document doc)
        {
            // Beams always take the schedule path, whatever FromSchedule says.
            if (FromSchedule || Kind == TypeMemberKind.Beam)
            {
                // โหมด Schedule: อ่านจากหลายไฟล์ (ScheduleFiles) — รวมผลทุกไฟล์
                var files = (ScheduleFiles ?? new List<string>()).Where(File.Exists).ToList();
                // Paths that do not exist are silently dropped; an error is raised only when none
                // are left.
                if (files.Count == 0) { errorHandlers?.Invoke(QUANOVIO.Shared.Lang.T(Resources.Strings.Csf(), Resources.Strings.CsG())); return; }
                var all = new List<LabelSource>();
                var diag = new StringBuilder();
                foreach (string fp in files)
                {
                    // SteelColor is passed only for SRC or H-section templates, otherwise -1.
                    List<CadSegment> segments = ReadSourceEntities(fp, TextColor, LineColor, LevelColor, SchedShape, out string dg, out List<double[]> fcNodes, out double mmPerUnit,
                        IsSrc || IsHSection ? SteelColor : (short)-1);
                    // The scale is overwritten for each file, so after the loop activeMmPerUnit
                    // holds the last file's value while the rows of all files are merged.
                    activeMmPerUnit = mmPerUnit;
                    all.AddRange(BuildStructureLayers(segments, fcNodes));
                    // Diagnostics from each file are appended under that file's name.
                    diag.Append(Resources.Strings.r() + Path.GetFileName(fp) + Resources.Strings.Cea() + dg);
                }
                Diag = diag.ToString();
                BuildCandidates(doc, all);
                return;
            }
            // Needs PickCadFile to have set cadFilePath first.
            if (cadFilePath == null) { errorHandlers?.Invoke(QUANOVIO.Shared.Lang.T(Resources.Strings.CIX(), Resources.Strings.CIx())); return; }
            if (!File.Exists(cadFilePath)) { errorHandlers?.Invoke(QUANOVIO.Shared.Lang.T(Resources.Strings.amI(), Resources.Strings.ami())); return; }

            activeMmPerUnit = cadMmPerUnit;
            // Circles are read only for columns.
            var reader = new QUANOVIO.Column.ColumnEventHandler { CadMmPerUnit = cadMmPerUnit, ReadCircles = Kind == TypeMemberKind.Column };
            ExportData rd = reader.ReadCadFile(cadFilePath, TextColor, OutlineColor);
            Diag = rd.DefaultLabel;
            List<LabelSource> rows;
            // Columns and footings go through BuildColumnCandidates; the H-section and SRC flags
            // are passed as true only for columns.
            if (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Footing)
            {
                rows = BuildColumnCandidates(rd, Kind == TypeMemberKind.Column && IsHSection, Kind == TypeMemberKind.Column && IsSrc);
            }
            else
            {
                bool isWall = Kind == TypeMemberKind.Wall;
                // For walls, leader segments are read only when LeaderColor is set (0 or more),
                // and the file is read again with StructColor only in single-line mode. Other
                // kinds pass null for both.
                List<double[][]> leaders = isWall && LeaderColor >= 0
                    ? ReadSegmentsByColor(cadFilePath, LeaderColor, cadMmPerUnit) : null;
                List<BoundsRecord> wallLines = isWall && SingleLine
                    ? CollectSegments(reader.ReadCadFile(cadFilePath, TextColor, StructColor).Polylines) : null;
                rows = PlanTypeRows(rd, isWall, leaders, wallLines);
                if (leaders != null) Diag += QUANOVIO.Shared.Lang.T(Resources.Strings.Csg() + LeaderColor + Resources.Strings.bIi() + leaders.Count + Resources.Strings.Tb(), Resources.Strings.CsH() + LeaderColor + Resources.Strings.aGn() + leaders.Count);
                if (wallLines != null) Diag += QUANOVIO.Shared.Lang.T(Resources.Strings.Csh() + StructColor + Resources.Strings.CsI() + wallLines.Count + Resources.Strings.Tb(), Resources.Strings.Csi() + StructColor + Resources.Strings.CsJ() + wallLines.Count);
            }
            Diag += QUANOVIO.Shared.Lang.T(Resources.Strings.Csj() + cadMmPerUnit.ToString(Resources.Strings.ace()) + Resources.Strings.amS(), Resources.Strings.CsK() + cadMmPerUnit.ToString(Resources.Strings.ace()) + Resources.Strings.amS());
            if (rows.Count == 0 && Math.Abs(cadMmPerUnit - 1.0) > 1e-6)   // หน่วยไม่ตรง — ลองอ่านใหม่ที่ 1 mm/unit
            {
                // If the retry also finds nothing, both scale fields are restored to orig. For
                // example, a file read at 10 mm/unit with zero rows is re-read at 1.0, and 10
                // comes back if that read is empty too.
                double orig = cadMmPerUnit;
                cadMmPerUnit = 1.0; activeMmPerUnit = 1.0;
                var readerU = new QUANOVIO.Column.ColumnEventHandler { CadMmPerUnit = 1.0, ReadCircles = Kind == TypeMemberKind.Column };
                ExportData rdU = readerU.ReadCadFile(cadFilePath, TextColor, OutlineColor);
                List<LabelSource> rowsU;
                if (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Footing)
                {
                    rowsU = BuildColumnCandidates(rdU, Kind == TypeMemberKind.Column && IsHSection, Kind == TypeMemberKind.Column && IsSrc);
                }
                else
                {
                    bool isWall = Kind == TypeMemberKind.Wall;
                    List<double[][]> leadersU = isWall && LeaderColor >= 0 ? ReadSegmentsByColor(cadFilePath, LeaderColor, 1.0) : null;
                    List<BoundsRecord> wallLinesU = isWall && SingleLine ? CollectSegments(readerU.ReadCadFile(cadFilePath, TextColor, StructColor).Polylines) : null;
                    rowsU = PlanTypeRows(rdU, isWall, leadersU, wallLinesU);
                }
                // Only a retry that finds rows replaces the result and keeps the 1 mm/unit scale.
                if (rowsU.Count > 0) { rows = rowsU; Diag += QUANOVIO.Shared.Lang.T(Resources.Strings.Csk(), Resources.Strings.CsL()); }
                else { cadMmPerUnit = orig; activeMmPerUnit = orig; }
            }
            BuildCandidates(doc, rows);
        }

        /// <summary>รวมแถวที่อ่านได้เป็นรายการ type ที่จะสร้าง (นับซ้ำ, ตั้งชื่อ, ตรวจชื่อที่มีอยู่แล้ว)</summary>
        private void BuildCandidates(Document doc, List<LabelSource> rows)
        {
            // For beams, a fallback depth comes from the template's DepthParam, converted from
            // feet to mm and rounded. For example, 2 ft gives 609.6 before RoundToCoarseGrid.
            double depth = 0;
            if (Kind == TypeMemberKind.Beam && !string.IsNullOrEmpty(DepthParam))
            {
                var tplE = TemplateId != null ? doc.GetElement(TemplateId) as FamilySymbol : null;
                if (tplE?.LookupParameter(DepthParam) is Parameter dep && dep.StorageType == StorageType.Double)
                    depth = RoundToCoarseGrid(dep.AsDouble() * 304.8);   // feet → mm
            }
            // Matched case-insensitively; LastExisting exposes this same set.
            var existing = new HashSet<string>(GetExistingTypeNames(doc), StringComparer.OrdinalIgnoreCase);
            LastExisting = existing;
            var byKey = new Dictionary<string, TypeCandidate>(StringComparer.Ordinal);
            foreach (LabelSource r in rows)
            {
                double w = r.Width, h0 = r.Thickness;
                // Beam rows with no thickness take the template depth.
                if (Kind == TypeMemberKind.Beam && h0 <= 0) h0 = depth;
                bool hasBd = r.Depth > 0 && r.Length > 0;
                // Rows with the same key are merged. The key joins the uppercased label, the floor
                // and size fields chosen by shape. Round rows use width plus optional section
                // values. Rows with web and flange use all six values. Columns and footings order
                // the two sides, so 500×300 and 300×500 both give 300 then 500. Other kinds keep
                // width then height.
                string key = r.Key.ToUpperInvariant() + Resources.Strings.gS() + r.Name + Resources.Strings.gS()
                    + (r.IsActive ? Resources.Strings.bZ() + w + (r.MinValue > 0 ? Resources.Strings.gS() + r.MinValue + Resources.Strings.PU() + r.MaxValue + Resources.Strings.PU() + r.Depth + Resources.Strings.PU() + r.Length : Resources.Strings.p())
                        : hasBd ? w + Resources.Strings.PU() + h0 + Resources.Strings.PU() + r.MinValue + Resources.Strings.PU() + r.MaxValue + Resources.Strings.PU() + r.Depth + Resources.Strings.PU() + r.Length
                        : (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Footing) ? Math.Min(w, h0) + Resources.Strings.PU() + Math.Max(w, h0)
                        : w + Resources.Strings.PU() + h0);
                // A matching key only raises Count, so the first row's values stand for the whole
                // group.
                if (byKey.TryGetValue(key, out TypeCandidate c)) c.Count++;
                else
                {
                    // Walls show only the width. The other branches build text by shape, following
                    // the same cases as the key.
                    string size = Kind == TypeMemberKind.Wall ? FormatLength(w) ?? Resources.Strings.p()
                        : r.IsActive && r.MinValue > 0 ? Resources.Strings.CSR() + FormatLength(w) + Resources.Strings.CSq() + FormatLength(r.MinValue) + Resources.Strings.Csl() + FormatLength(r.MaxValue) + Resources.Strings.Csl() + FormatLength(r.Depth) + Resources.Strings.Csl() + FormatLength(r.Length) + Resources.Strings.bA()
                        : r.IsActive ? Resources.Strings.CSR() + FormatLength(w)
                        : hasBd && r.MinValue > 0 ? FormatLength(w) + Resources.Strings.Csl() + FormatLength(h0) + Resources.Strings.CSq() + FormatLength(r.MinValue) + Resources.Strings.Csl() + FormatLength(r.MaxValue) + Resources.Strings.Csl() + FormatLength(r.Depth) + Resources.Strings.Csl() + FormatLength(r.Length) + Resources.Strings.bA()
                        : hasBd ? FormatLength(h0) + Resources.Strings.Csl() + FormatLength(w) + Resources.Strings.Csl() + FormatLength(r.Depth) + Resources.Strings.Csl() + FormatLength(r.Length)
                        : h0 > 0 ? FormatLength(w) + Resources.Strings.Csl() + FormatLength(h0) : (FormatLength(w) ?? Resources.Strings.p());
                    // Walls pass height 0, so only width affects their names.
                    string name = BuildName(r.Key, w, Kind == TypeMemberKind.Wall ? 0 : h0, r.Depth, r.Length, r.MinValue, r.MaxValue, r.Name, r.IsActive);
                    bool exists = existing.Contains(name);
                    // For columns, a row whose round flag differs from the template's IsRound is
                    // blocked with one of two messages. Other kinds are never blocked here.
                    string blocked = Kind != TypeMemberKind.Column || r.IsActive == IsRound ? null
                        : r.IsActive ? QUANOVIO.Shared.Lang.T(Resources.Strings.CsN(), Resources.Strings.Csn())
                        : QUANOVIO.Shared.Lang.T(Resources.Strings.CsM(), Resources.Strings.Csm());
                    // With IsRoundSrc set, a row with no section height is blocked.
                    if (blocked == null && IsRoundSrc && r.MinValue <= 0)
                        blocked = QUANOVIO.Shared.Lang.T(Resources.Strings.CsO(), Resources.Strings.Cso());
                    // Blocked candidates start unselected, and their Status shows the block
                    // message; otherwise Status says whether the name already exists.
                    c = new TypeCandidate
                    {
                        Label = r.Key, Floor = r.Name, Width = w, Height = h0, WebThickness = r.Depth, FlangeThickness = r.Length, SectionHeight = r.MinValue, SectionBreadth = r.MaxValue, Round = r.IsActive,
                        Count = 1, SizeText = size, NewName = name, Exists = exists,
                        Selected = blocked == null,
                        Blocked = blocked,
                        Status = blocked ?? (exists ? QUANOVIO.Shared.Lang.T(Resources.Strings.Csp(), Resources.Strings.aq()) : QUANOVIO.Shared.Lang.T(Resources.Strings.CsP(), Resources.Strings.bYJ())),
                    };
                    byKey[key] = c;
                }
            }
            // Sorted by natural label order, then width, then height.
            Candidates = byKey.Values.OrderBy(c => c.Label, QUANOVIO.Beam.NaturalStringComparer.Instance).ThenBy(c => c.Width).ThenBy(c => c.Height).ToList();
            analyzedHandlers?.Invoke();
        }

        /// <summary>ชื่อ type ที่มีอยู่แล้ว — Wall = WallType ทั้งเอกสาร
        /// (System Family), อื่นๆ = ทุก type ของ Family ที่เลือก</summary>
        private IEnumerable<string> GetExistingTypeNames(Document doc)
        {
            // Walls compare against every WallType in the document; other kinds compare against
            // the symbols of FamilyId's family, or nothing if it does not resolve.
            if (Kind == TypeMemberKind.Wall)
                return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                    .Select(t => t.Name);
            var fam = FamilyId != null ? doc.GetElement(FamilyId) as Family : null;
            // Empty names are filtered out so they never count as existing.
            return fam == null ? [] : fam.GetFamilySymbolIds().Select(id => doc.GetElement(id).Name)
                .Where(n => !string.IsNullOrEmpty(n));
        }

        /// <summary>
        /// Same as the detailed version but discards the direction outputs.
        /// </summary>
        private static bool TryGetSectionSize(IEnumerable<PolylineData> run, out double width, out double depth,
            out double webThickness, out double flangeThickness) => TryGetSectionSizeDetailed(run, out width, out depth, out webThickness, out flangeThickness, out _, out _);

        internal static bool TryGetSectionSizeDetailed(IEnumerable<PolylineData> run, out double width, out double depth,
            out double webThickness, out double flangeThickness, out double dirX, out double dirY)
        {
            // Outputs default to zero, with dirX = 1 and dirY = 0, so a false return still leaves
            // defined values.
            width = depth = webThickness = flangeThickness = 0; dirX = 1; dirY = 0;
            // Circle entries are ignored; the vertices of all remaining polylines are flattened
            // into one point list.
            var points = run.Where(e => e.Circle == null).SelectMany(e => e.Points)
                .Select(v => new[] { v.X, v.Y }).ToList();
            // Fewer than 8 points cannot be measured; for example, a single four-vertex rectangle
            // gives 4 points and is rejected with the default outputs.
            if (points.Count < 8) return false;
            return TryMeasureSectionDetailed(points, out width, out depth, out webThickness, out flangeThickness, out dirX, out dirY);
        }
    }
}
