/*
 * Totals element counts and lengths, areas and volumes for a Revit external event, and reports the
 * result through callbacks. Execute uses the active document's current selection. If that
 * selection is empty, it calls OnRequestHide, lets the user pick elements, and then calls
 * OnRequestShow. Compute buckets elements by category and type name, adding internal-unit
 * quantities from the TryGet* chain, then sorts the rows and appends one subtotal row per
 * category. BuildUnitInfo converts the sums to document display units and writes each row's text
 * in place before OnComputed receives the rows. A failure, a cancel or an empty result reaches
 * OnComputed as null rows with a message, and any callback left null is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace QUANOVIO.MassSum
{
    /// <summary>
    /// 매스집계 ExternalEventHandler — 모달 다이얼로그 실행 중 활성 문서에 안전하게 접근하기 위한 핸들러.
    ///
    /// 산출 정책:
    ///   1) 활성 문서의 현재 선택(Selection)이 있으면 그것만 집계
    ///   2) 선택이 없으면 창을 잠시 숨기고 PickObjects 로 요소 선택 — Esc/취소 시 창을 다시 보이고 안내
    ///   3) 범위 요소가 없으면 안내
    ///
    /// 그룹핑: "카테고리" + 그 안에서 "타입(이름)" 두 단계.
    /// 각 카테고리 그룹 끝에 소계 행을 추가한다.
    /// </summary>
    public class MassSumHandler : IExternalEventHandler
    {
        /// <summary>(표시할 행 목록, 단위 정보, 비고 메시지) 콜백. 오류/빈 결과이면 행이 null.</summary>
        public Action<List<SumRow>, UnitInfo, string> OnComputed;

        /// <summary>PickObjects 직전에 호출 — 범위 선택이 없을 때만</summary>
        public Action OnRequestHide;
        /// <summary>PickObjects 종료 후 — 호출이 실패해도 반드시 실행 (작업창 복구 안전망)</summary>
        public Action OnRequestShow;

        /// <summary>
        /// Revit calls this when the external event is raised. The outer catch turns any exception,
        /// including one from Compute, into a message that carries ex.Message, so nothing
        /// propagates back to Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                // With no active UI document there is nothing to total, so the method reports a
                // message with null rows and null units.
                if (uiDoc == null)
                {
                    OnComputed?.Invoke(null, null, Shared.Lang.T("Open a project first.", "열려 있는 프로젝트가 없습니다."));
                    return;
                }
                Document doc = uiDoc.Document;

                // An existing selection always wins; the interactive pick runs only when this
                // collection is null or empty.
                ICollection<ElementId> ids = uiDoc.Selection.GetElementIds();
                if (ids == null || ids.Count == 0)
                {
                    // 선택 없음 → 창을 숨기고 pick, 끝나면 창을 다시 보인다
                    OnRequestHide?.Invoke();
                    var pickedIds = new List<ElementId>();
                    try
                    {
                        // PickObjects blocks until the user finishes. Pressing Esc raises
                        // OperationCanceledException instead of returning an empty list, which is
                        // why cancel and "nothing picked" are handled in separate branches.
                        var refs = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            Shared.Lang.T("Select elements to total, then press Finish", "집계할 객체를 선택한 뒤 마침을 누르세요"));
                        if (refs != null)
                            foreach (var r in refs)
                                pickedIds.Add(r.ElementId);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // On cancel the finally block still runs after this return, so the show
                        // callback is invoked twice in a row on this path.
                        OnRequestShow?.Invoke();
                        OnComputed?.Invoke(null, null, Shared.Lang.T("Selection canceled", "선택이 취소되었습니다"));
                        return;
                    }
                    finally
                    {
                        // Runs after a normal finish, a cancel, or any other exception from
                        // PickObjects, so the hidden window is restored before the outer catch
                        // reports an error.
                        OnRequestShow?.Invoke();
                    }

                    // Finishing the pick with nothing chosen gives an empty list, which is
                    // reported here rather than passed to Compute.
                    if (pickedIds.Count == 0)
                    {
                        OnComputed?.Invoke(null, null, Shared.Lang.T("No elements selected", "선택된 객체가 없습니다"));
                        return;
                    }
                    ids = pickedIds;
                }

                Compute(doc, ids);
            }
            catch (Exception ex)
            {
                OnComputed?.Invoke(null, null, Shared.Lang.T("Total failed: ", "집계 실패: ") + ex.Message);
            }
        }

        /// <summary>
        /// Builds one SumRow per category and type pair, then flattens them into display order with
        /// a subtotal after each category.
        /// </summary>
        private void Compute(Document doc, ICollection<ElementId> ids)
        {
            Dictionary<string, SumRow> agg = new Dictionary<string, SumRow>();

            foreach (var eid in ids)
            {
                Element el = doc.GetElement(eid);
                // GetElement can return null for an id, and the null-conditional also covers that
                // case, so such ids are skipped together with category-less elements.
                Category cat = el?.Category;
                // Category가 없는 요소도 건너뛴다 — 의미 있는 그룹 키가 없어 표시 불가능
                if (cat == null) continue;

                string categoryName = cat.Name;
                string typeName = GetElementTypeName(doc, el);
                string key = categoryName + "" + typeName;

                if (!agg.TryGetValue(key, out var row))
                {
                    row = new SumRow { CategoryName = categoryName, TypeName = typeName };
                    agg[key] = row;
                }

                // Count rises for every element that has a category, even when no quantity is
                // found. A quantity is added and its Has flag set only when its TryGet method
                // succeeds. For example, two walls of one type with lengths 10 ft and 12 ft give
                // Count 2 and LengthInternal 22.
                row.Count++;
                if (TryGetLength(el, out double length))
                {
                    row.LengthInternal += length;
                    row.HasLength = true;
                }
                if (TryGetArea(el, out double area))
                {
                    row.AreaInternal += area;
                    row.HasArea = true;
                }
                if (TryGetVolume(el, out double vol))
                {
                    row.VolumeInternal += vol;
                    row.HasVolume = true;
                }
            }

            var displayRows = new List<SumRow>();
            var groups = agg.Values
                            .GroupBy(r => r.CategoryName)
                            .OrderBy(g => g.Key);
            foreach (var g in groups)
            {
                var groupRows = g.OrderBy(r => r.TypeName).ToList();
                displayRows.AddRange(groupRows);

                // 카테고리 그룹 소계를 같은 행 형태로 추가
                var sub = new SumRow
                {
                    CategoryName = g.Key,
                    TypeName = QUANOVIO.Shared.Lang.T("Subtotal", "소계"),
                    IsSubtotal = true,
                };
                // The subtotal adds only quantities whose flags are set. It marks a quantity as
                // present if any type row in the category had it, so a category with no volume
                // anywhere shows N/A in its subtotal too.
                foreach (var gr in groupRows)
                {
                    sub.Count += gr.Count;
                    if (gr.HasLength) { sub.LengthInternal += gr.LengthInternal; sub.HasLength = true; }
                    if (gr.HasArea) { sub.AreaInternal += gr.AreaInternal; sub.HasArea = true; }
                    if (gr.HasVolume) { sub.VolumeInternal += gr.VolumeInternal; sub.HasVolume = true; }
                }
                displayRows.Add(sub);
            }

            // BuildUnitInfo also fills the display values and text fields of every row, subtotals
            // included, before the list is handed to the callback with a null message.
            UnitInfo info = BuildUnitInfo(doc, displayRows);
            OnComputed?.Invoke(displayRows, info, null);
        }

        /// <summary>요소의 타입 이름(예: "MASS - 300")을 반환; 불가능하면 요소 이름으로 대체</summary>
        private static string GetElementTypeName(Document doc, Element el)
        {
            // An exception while reading the type is swallowed. The name then falls back to the
            // element's own name, and finally to a fixed placeholder, so a row key always has a
            // type part.
            try
            {
                ElementId typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element type = doc.GetElement(typeId);
                    if (type != null && !string.IsNullOrEmpty(type.Name))
                        return type.Name;
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(el.Name)) return el.Name;
            return QUANOVIO.Shared.Lang.T("(none)", "(없음)");
        }

        /// <summary>
        /// Name Revit uses to identify this handler.
        /// </summary>
        public string GetName() => "MassSum";

        // ----------- 산출 값 추출 -----------

        private enum QuantityKind { Area, Volume, Length }

        /// <summary>
        /// 요소의 길이(내부 단위 = 피트).
        ///   ① LocationCurve 요소 → Curve.Length
        ///   ② 길이 BuiltInParameter (-1004005L), (-1001375L)
        ///   ③ SpecTypeId.Length 파라미터 스캔
        /// </summary>
        private static bool TryGetLength(Element el, out double value)
        {
            // A curve length at or below 1e-9 is treated as missing, and the parameter lookups run
            // next. Their out assignment replaces the curve value.
            if (el.Location is LocationCurve lc && lc.Curve != null)
            {
                value = lc.Curve.Length;
                if (Math.Abs(value) > 1e-9) return true;
            }
            // The two built-in parameters are tried in order, and the first non-zero double wins.
            if (TryGetAny(el, out value,
                    (BuiltInParameter)(-1004005L),
                    (BuiltInParameter)(-1001375L)))
            {
                return true;
            }
            // Last resort: the first parameter whose data type is Length.
            return TryGetByDataType(el, QuantityKind.Length, out value);
        }

        /// <summary>
        /// 요소의 면적(내부 단위 = ft²).
        ///   ① BIP.HOST_AREA_COMPUTED (-1012805L), BIP.ROOM_AREA (-1006902L)
        ///   ② SpecTypeId.Area 파라미터 스캔
        /// </summary>
        private static bool TryGetArea(Element el, out double value)
        {
            // Area has no geometry fallback; if neither the built-ins nor the parameter scan give
            // a non-zero value, the element counts but shows no area.
            if (TryGetAny(el, out value,
                    (BuiltInParameter)(-1012805L),
                    (BuiltInParameter)(-1006902L)))
            {
                return true;
            }
            return TryGetByDataType(el, QuantityKind.Area, out value);
        }

        /// <summary>
        /// 요소의 체적(내부 단위 = ft³).
        ///   ① BIP.HOST_VOLUME_COMPUTED (-1012806L), BIP.ROOM_VOLUME (-1006921L)
        ///   ② SpecTypeId.Volume 파라미터 스캔
        ///   ③ Geometry Solid 합계
        /// </summary>
        private static bool TryGetVolume(Element el, out double value)
        {
            // The checks run from cheapest to most expensive: built-in parameters, then a scan of
            // all parameters, then summing solid geometry.
            if (TryGetAny(el, out value,
                    (BuiltInParameter)(-1012806L),
                    (BuiltInParameter)(-1006921L)))
            {
                return true;
            }
            if (TryGetByDataType(el, QuantityKind.Volume, out value)) return true;

            // ③ Geometry Solid 합계
            if (TryGetSolidVolume(el, out value)) return true;

            return false;
        }

        /// <summary>지정된 BIP로 모두 시도하고 첫 유효 double 반환</summary>
        private static bool TryGetAny(Element el, out double value, params BuiltInParameter[] bips)
        {
            // Zero values are skipped, so a parameter holding 0 does not stop the search for a
            // later one. If none qualifies, value is reset to 0 and the method returns false.
            foreach (var bip in bips)
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                {
                    double v = p.AsDouble();
                    if (Math.Abs(v) > 1e-9)
                    {
                        value = v;
                        return true;
                    }
                }
            }
            value = 0;
            return false;
        }

        /// <summary>요소의 모든 파라미터를 순회하여 SpecTypeId 데이터 타입으로 매칭되면 그 값 반환 (ForgeTypeId 기반)</summary>
        private static bool TryGetByDataType(Element el, QuantityKind target, out double value)
        {
            value = 0;
            // Returns the first matching non-zero parameter in the element's parameter
            // enumeration. If several parameters share the data type, the one enumerated first
            // decides the value.
            foreach (Parameter p in el.Parameters)
            {
                if (p.StorageType != StorageType.Double || !p.HasValue) continue;

                // ForgeTypeId equality with the SpecTypeId constants picks out the parameter kind
                // without relying on parameter names.
                ForgeTypeId dt = p.Definition.GetDataType();
                bool match = target switch
                {
                    QuantityKind.Area => dt == SpecTypeId.Area,
                    QuantityKind.Volume => dt == SpecTypeId.Volume,
                    QuantityKind.Length => dt == SpecTypeId.Length,
                    _ => false
                };
                if (!match) continue;

                double v = p.AsDouble();
                if (Math.Abs(v) > 1e-9)
                {
                    value = v;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Geometry Element 의 모든 Solid 의 Volume 을 합산한다 (내부 단위 = ft³)</summary>
        private static bool TryGetSolidVolume(Element el, out double value)
        {
            value = 0;
            // Any exception during geometry extraction yields false with value 0, so one bad
            // element does not abort the whole total.
            try
            {
                // Fine detail is requested so the geometry is as complete as Revit provides.
                // References are not needed because only volumes are read.
                var opts = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };
                GeometryElement geom = el.get_Geometry(opts);
                if (geom == null) return false;

                double total = 0;
                SumSolids(geom, ref total);
                // Only a positive total counts as a volume, so elements with only zero-volume
                // geometry report no volume.
                if (total > 1e-9)
                {
                    value = total;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks the geometry recursively. Nested GeometryInstance objects are expanded through
        /// GetInstanceGeometry, and solids at or below 1e-9 are ignored; other geometry objects add
        /// nothing.
        /// </summary>
        private static void SumSolids(GeometryElement geom, ref double total)
        {
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid s && s.Volume > 1e-9)
                {
                    total += s.Volume;
                }
                else if (obj is GeometryInstance gi)
                {
                    GeometryElement inst = gi.GetInstanceGeometry();
                    if (inst != null) SumSolids(inst, ref total);
                }
            }
        }

        // ----------- 단위 처리 -----------

        /// <summary>문서 단위 레이블을 구하고 각 행의 표시값과 표시 텍스트를 채운다. 값이 없는 항목은 "N/A".</summary>
        private static UnitInfo BuildUnitInfo(Document doc, List<SumRow> rows)
        {
            // The unit labels come from the document's format options, so the table follows the
            // project's unit settings rather than a fixed unit.
            Units units = doc.GetUnits();
            var info = new UnitInfo
            {
                Length = GetUnitLabel(units, QuantityKind.Length),
                Area = GetUnitLabel(units, QuantityKind.Area),
                Volume = GetUnitLabel(units, QuantityKind.Volume)
            };

            // Every row is converted once, subtotals included. For example, a LengthInternal of 22
            // ft in a project set to millimeters becomes 6705.6 and the text "6705.600 mm". A
            // quantity that is absent shows as N/A with a display value of 0.
            foreach (var row in rows)
            {
                row.CountText = row.Count.ToString();
                // 표시값(길이/면적/체적)을 여기서 한 번만 계산해 행에 캐시
                row.LengthDisplay = row.HasLength ? ConvertToDisplay(units, QuantityKind.Length, row.LengthInternal) : 0;
                row.AreaDisplay = row.HasArea ? ConvertToDisplay(units, QuantityKind.Area, row.AreaInternal) : 0;
                row.VolumeDisplay = row.HasVolume ? ConvertToDisplay(units, QuantityKind.Volume, row.VolumeInternal) : 0;
                row.LengthText = row.HasLength ? string.Format("{0:f3} {1}", row.LengthDisplay, info.Length).Trim() : "N/A";
                row.AreaText = row.HasArea ? string.Format("{0:f3} {1}", row.AreaDisplay, info.Area).Trim() : "N/A";
                row.VolumeText = row.HasVolume ? string.Format("{0:f3} {1}", row.VolumeDisplay, info.Volume).Trim() : "N/A";
            }

            return info;
        }

        private static double ConvertToDisplay(Units units, QuantityKind qt, double internalValue)
        {
            try
            {
                // Converts to whichever unit the document's format options name for this spec.
                FormatOptions fo = units.GetFormatOptions(GetSpecTypeId(qt));
                return UnitUtils.ConvertFromInternalUnits(internalValue, fo.GetUnitTypeId());
            }
            catch
            {
                // On failure the raw internal value is returned unconverted.
                return internalValue;
            }
        }

        private static string GetUnitLabel(Units units, QuantityKind qt)
        {
            try
            {
                FormatOptions fo = units.GetFormatOptions(GetSpecTypeId(qt));
                // The symbol is looked up from the unit id; a failure in either call gives the
                // "(unit)" label.
                return ToSymbol(fo.GetUnitTypeId());
            }
            catch { return "(unit)"; }
        }

        private static string ToSymbol(ForgeTypeId unitId)
        {
            // Only the listed unit ids have symbols. Any other unit returns "(unit)", even though
            // ConvertToDisplay has already converted values into that unit.
            if (unitId == UnitTypeId.Millimeters) return "mm";
            if (unitId == UnitTypeId.Centimeters) return "cm";
            if (unitId == UnitTypeId.Meters) return "m";
            if (unitId == UnitTypeId.Feet) return "ft";
            if (unitId == UnitTypeId.Inches) return "in";
            if (unitId == UnitTypeId.SquareMillimeters) return "mm²";
            if (unitId == UnitTypeId.SquareCentimeters) return "cm²";
            if (unitId == UnitTypeId.SquareMeters) return "m²";
            if (unitId == UnitTypeId.SquareFeet) return "ft²";
            if (unitId == UnitTypeId.SquareInches) return "in²";
            if (unitId == UnitTypeId.CubicMillimeters) return "mm³";
            if (unitId == UnitTypeId.CubicCentimeters) return "cm³";
            if (unitId == UnitTypeId.CubicMeters) return "m³";
            if (unitId == UnitTypeId.CubicFeet) return "ft³";
            if (unitId == UnitTypeId.CubicInches) return "in³";
            if (unitId == UnitTypeId.Liters) return "L";
            return "(unit)";
        }

        /// <summary>
        /// Length is the default arm, so any kind other than Volume and Area maps to the Length
        /// spec.
        /// </summary>
        private static ForgeTypeId GetSpecTypeId(QuantityKind qt) => qt switch
        {
            QuantityKind.Volume => SpecTypeId.Volume,
            QuantityKind.Area => SpecTypeId.Area,
            _ => SpecTypeId.Length
        };
    }
}
