using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Catalog entry of one element: category, type, computed volume / area / length, location (curve ends, point,
    /// or else the bounding box) and, when <paramref name="withParams"/> is set, the values of the parameters bound in <paramref name="bindings"/>.</summary>
    private static ElementEntry CatalogElement(Document doc, Element element, bool withParams, HashSet<string>? bindings)
    {
        ElementEntry entry = new()
        {
            Id = ElementIdHelper.GetValue(element.Id),
            CategoryId = ElementIdHelper.GetValue(element.Category.Id),
            Category = element.Category.Name,
            TypeId = ElementIdHelper.GetValue(element.GetTypeId()),
            TypeName = doc.GetElement(element.GetTypeId())?.Name ?? element.Name,
            Volume = DoubleParam(element, BuiltInParameter.HOST_VOLUME_COMPUTED),
            Surface = DoubleParam(element, BuiltInParameter.HOST_AREA_COMPUTED),
            Length = DoubleParam(element, BuiltInParameter.CURVE_ELEM_LENGTH),
        };

        if (element.Location is LocationCurve { Curve: { } curve })
        {
            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
            entry.Pts = [start.X, start.Y, start.Z, end.X, end.Y, end.Z];
        }
        else if (element.Location is LocationPoint { Point: { } point })
        {
            entry.Pts = [point.X, point.Y, point.Z];
        }
        else if (element.get_BoundingBox(null) is { } box)
        {
            entry.Pt = [box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z];
        }

        if (withParams)
        {
            entry.Parameters = [];

            foreach (Parameter parameter in element.Parameters)
            {
                string? name = parameter.Definition?.Name;

                if (name != null && bindings != null && bindings.Contains(name))
                {
                    entry.Parameters[name] = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
                }
            }
        }

        return entry;
    }
}
