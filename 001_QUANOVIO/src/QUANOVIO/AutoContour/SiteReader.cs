using System.IO;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// 현황자료 파일을 확장명으로 판별해 읽는 입구.
    /// .shp → 광역 SHP 리더, 그 외(.geojson/.json) → GeoJSON 리더. <paramref name="path"/>
    /// 의 형식이 섞이거나 대소문자가 다르더라도 확장명으로만 갈린다.
    /// </summary>
    public static class SiteReader
    {
        public static SiteDataset Read(string path, KoreanTM.Belt belt, SiteBounds bounds = null)
        {
            // The extension is lowercased before comparison. Anything that does not match,
            // including a missing extension, goes to the GeoJSON reader.
            if ((Path.GetExtension(path) ?? Resources.Strings.p()).ToLowerInvariant() == Resources.Strings.tp())
                return ShapefileReader.Read(path, belt, bounds);

            return SiteGeoJson.Read(path, belt, bounds);
        }

        /// 현황자료 파일 선택 대화상자의 필터(GeoJSON/JSON + 광역 SHP 묶음).
        public static string Filter
        {
            get
            {
                // Lang.T picks one of two texts; the result must keep alternating
                // description|pattern pairs for the file dialog.
                return QUANOVIO.Shared.Lang.T("GeoJSON 현황자료 (*.geojson), (*.json), ", "GeoJSON (*.geojson), (*.json), ") + "|*.geojson;*.json|"
                       + QUANOVIO.Shared.Lang.T(";(", ";(*.") + "광역(*.shp))|*.shp";
            }
        }
    }
}
