using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Catalog entry of one element: category, type, computed volume / area / length, location (curve ends, point,
    /// or else the bounding box) and, when <paramref name="ac"/> is set, the values of the parameters bound in <paramref name="ad"/>.</summary>
    private static ElementEntry CatalogElement(Document aa, Element ab, bool ac, HashSet<string>? ad)
    {
        ElementEntry ae = new()
        {
            Id = ElementIdHelper.GetValue(ab.Id),
            CategoryId = ElementIdHelper.GetValue(ab.Category.Id),
            Category = ab.Category.Name,
            TypeId = ElementIdHelper.GetValue(ab.GetTypeId()),
            TypeName = aa.GetElement(ab.GetTypeId())?.Name ?? ab.Name,
            Volume = DoubleParam(ab, BuiltInParameter.HOST_VOLUME_COMPUTED),
            Surface = DoubleParam(ab, BuiltInParameter.HOST_AREA_COMPUTED),
            Length = DoubleParam(ab, BuiltInParameter.CURVE_ELEM_LENGTH),
        };

        if (ab.Location is LocationCurve { Curve: { } af })
        {
            XYZ ag = af.GetEndPoint(0), ah = af.GetEndPoint(1);
            ae.Pts = [ag.X, ag.Y, ag.Z, ah.X, ah.Y, ah.Z];
        }
        else if (ab.Location is LocationPoint { Point: { } ai })
        {
            ae.Pts = [ai.X, ai.Y, ai.Z];
        }
        else if (ab.get_BoundingBox(null) is { } aj)
        {
            ae.Pt = [aj.Min.X, aj.Min.Y, aj.Min.Z, aj.Max.X, aj.Max.Y, aj.Max.Z];
        }

        if (ac)
        {
            ae.Parameters = [];

            foreach (Parameter ak in ab.Parameters)
            {
                string? al = ak.Definition?.Name;

                if (al != null && ad != null && ad.Contains(al))
                {
                    ae.Parameters[al] = ak.StorageType == StorageType.String ? ak.AsString() : ak.AsValueString();
                }
            }
        }

        return ae;
    }
}
