/*
 * Streams a GeoJSON file's first "features" array one object at a time and turns its polygons into
 * buildings and its line strings into contours inside a SiteDataset. Read decides once, from the
 * first feature that holds a numeric pair, whether coordinates are lon/lat or projected, and
 * converts the optional bounds into that source system. AddFeature then filters each building or
 * line by its first raw vertex and converts only the kept points to TM. Attributes come from
 * candidate key lists searched case-insensitively, with numeric values accepted only when
 * positive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUANOVIO.AutoContour
{
    /// <summary>
    /// GeoJSON 현황자료 리더. FeatureCollection의 Polygon/MultiPolygon(건물)과
    /// LineString/MultiLineString(등고선)을 읽어 <see cref="SiteDataset"/>으로 돌린다.
    ///
    /// 설계 포인트:
    ///  - features 배열을 JsonTextReader로 **한 피처씩 스트리밍** 파싱한다. 큰 파일을
    ///    통째로 메모리에 올리지 않는다.
    ///  - 범위가 주어지면 첫 꼭짓점이 그 안에 있는 건물·등고선만 보관한다.
    ///  - 좌표계는 첫 피처의 좌표에서 자동 판정한다(경위도/투영좌표). TM 변환은 보관하기로 결정한
    ///    건물·등고선에만 건다.
    /// </summary>
    public static class SiteGeoJson
    {
        /// <summary>
        /// GeoJSON을 읽어 현황자료로 만든다. <paramref name="bounds"/>가 있으면 첫 꼭짓점이
        /// 그 안에 있는 건물과 등고선만 보관한다.
        /// </summary>
        public static SiteDataset Read(string path, KoreanTM.Belt belt, SiteBounds bounds = null)
        {
            var data = new SiteDataset { Belt = belt, Source = Path.GetFileName(path) };
            bool? isLatLon = null;       // 첫 피처에서 한 번만 판정해 확정한다
            SiteBounds sourceBounds = null; // 그 판정으로 원본 파일 좌표계의 BBOX로 옮긴 것

            // Honours a byte order mark if present and otherwise decodes as UTF-8.
            using (var sr = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            using (var jr = new JsonTextReader(sr))
            {
                while (jr.Read())
                {
                    // Matches a "features" property at any nesting depth, case-insensitively. If
                    // its value is not an array, scanning continues for a later one.
                    if (jr.TokenType != JsonToken.PropertyName
                        || !string.Equals((string)jr.Value, "features", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!jr.Read() || jr.TokenType != JsonToken.StartArray)
                        continue;

                    // Entries that are not objects are skipped. JObject.Load consumes a whole
                    // object, so the next Read moves on to the following entry.
                    while (jr.Read() && jr.TokenType != JsonToken.EndArray)
                    {
                        if (jr.TokenType != JsonToken.StartObject)
                            continue;

                        var feature = JObject.Load(jr);

                        // The coordinate system is decided by the first object feature that holds a
                        // numeric pair and applied to every later one, so a mixed file is read with one rule.
                        if (isLatLon == null && HasNumberPair(feature))
                        {
                            // 기하 타입마다 좌표 배열의 깊이가 다르므로, 피처를 Descendants로
                            // 훑어 처음 나오는 숫자 쌍으로 경위도 여부를 판정한다.
                            isLatLon = IsLatLon(feature);
                            if (bounds != null)
                                sourceBounds = bounds.ToSource(isLatLon.Value, belt);
                        }

                        // Features seen before the coordinate system is decided are read as
                        // projected and are not filtered, because sourceBounds is still null.
                        AddFeature(feature, isLatLon ?? false, belt, sourceBounds, data);
                    }
                    // Only the first features array is read, and the rest of the file is never
                    // parsed.
                    break;
                }
            }

            // With no features array, the result holds only Belt and Source, with no buildings or
            // contours.
            return data;
        }

        private static void AddFeature(JObject feature, bool isLatLon, KoreanTM.Belt belt,
                                       SiteBounds sourceBounds, SiteDataset data)
        {
            // A feature without a geometry object, or with a type other than the four below, adds
            // nothing. The type comparison is case-sensitive.
            var geometry = feature["geometry"] as JObject;
            if (geometry == null) return;

            string type = (string)geometry["type"];
            // A missing properties object becomes an empty one, so every key lookup simply yields
            // null.
            var props = feature["properties"] as JObject ?? new JObject();

            if (type == "Polygon" || type == "MultiPolygon")
            {
                foreach (var polygon in PolygonRings(geometry, type))
                {
                    // The outer ring needs at least three points that have usable coordinates.
                    // Otherwise the whole polygon is skipped, holes included.
                    if (polygon.Count == 0 || polygon[0].Count < 3) continue;

                    // 첫 꼭짓점이 범위 밖인 건물은 건너뛴다
                    if (sourceBounds != null && !sourceBounds.Contains(polygon[0][0][0], polygon[0][0][1]))
                        continue;

                    // Each part of a MultiPolygon becomes its own building, and every part shares
                    // the feature's properties. SourceId falls back to the feature's top-level
                    // "id" only when no id key in the properties has a non-null value.
                    var building = new SiteBuilding
                    {
                        Outline = ReadRing(polygon[0], isLatLon, belt),
                        Name     = PropertyString(props, NameKeys),
                        Usage    = PropertyString(props, UsageKeys),
                        Floors   = PropertyInt(props, FloorKeys),
                        Basements = PropertyInt(props, BasementKeys),
                        Height   = PropertyHeight(props, HeightKeys),
                        SourceId = PropertyString(props, IdKeys) ?? (string)feature["id"],
                    };
                    // Index 0 is the outer ring, so holes start at 1. A hole with fewer than three
                    // points is dropped while the building is still kept.
                    for (int h = 1; h < polygon.Count; h++)
                    {
                        if (polygon[h].Count >= 3)
                            building.Holes.Add(ReadRing(polygon[h], isLatLon, belt));
                    }
                    data.Buildings.Add(building);
                }
            }
            else if (type == "LineString" || type == "MultiLineString")
            {
                // 표고는 속성에서만 얻는다: 좌표 Z는 무시하므로,
                // 표고 속성이 없는 선은 보관할 수 없다(잘못된 고도로 그리는 것보다 낫다).
                double? elevation = PropertyHeight(props, ElevationKeys);
                // PropertyHeight accepts only values above zero, so a line whose elevation is 0 or
                // negative is dropped together with all of its parts.
                if (elevation == null) return;

                // Each part of a MultiLineString becomes a separate contour that carries the same
                // elevation.
                foreach (var line in LineRings(geometry, type))
                {
                    if (line.Count < 2) continue;
                    // As with buildings, only the first raw vertex is tested against the bounds. A
                    // line that starts outside is dropped even if it later crosses into the area.
                    if (sourceBounds != null && !sourceBounds.Contains(line[0][0], line[0][1]))
                        continue;

                    data.Contours.Add(new SiteContour
                    {
                        Elevation = elevation.Value,
                        Points = ReadRing(line, isLatLon, belt),
                    });
                }
            }
        }

        /// <summary>
        /// 피처에서 처음 나오는 숫자 쌍이 경위도 범위(|x| ≤ 180, |y| ≤ 90) 안이면 경위도로 본다.
        /// </summary>
        private static bool IsLatLon(JObject feature)
        {
            // Descendants walks in document order, including arrays inside properties, so the
            // first qualifying array anywhere in the feature decides. For example, [127.0, 37.5]
            // gives lon/lat and [200000, 450000] gives projected.
            foreach (var pair in feature.Descendants().OfType<JArray>())
            {
                if (pair.Count < 2) continue;
                if (!IsNumber(pair[0]) || !IsNumber(pair[1])) continue;

                double x = (double)pair[0];
                double y = (double)pair[1];
                return Math.Abs(x) <= 180d && Math.Abs(y) <= 90d;
            }
            // Read calls this only after HasNumberPair succeeds, so this fallback is not reached
            // from there.
            return false;
        }

        private static bool HasNumberPair(JObject feature)
        {
            return feature.Descendants().OfType<JArray>()
                .Any(pair => pair.Count >= 2 && IsNumber(pair[0]) && IsNumber(pair[1]));
        }

        private static bool IsNumber(JToken token)
        {
            // Numeric strings such as "127.0" do not count as numbers here.
            return token.Type == JTokenType.Float || token.Type == JTokenType.Integer;
        }

        /// <summary>
        /// Polygon은 [링…], MultiPolygon은 [폴리곤…] 형태로 나누어준다.
        /// 링 = 좌표 배열, 첫 링이 외곽선, 나머지가 홀.
        /// </summary>
        private static IEnumerable<List<List<double[]>>> PolygonRings(JObject geometry, string type)
        {
            var coords = geometry["coordinates"] as JArray;
            if (coords == null) yield break;

            if (type == "Polygon")
            {
                yield return ReadRings(coords);
            }
            else
            {
                // Members of a MultiPolygon that are not arrays are skipped.
                foreach (var polygon in coords.OfType<JArray>())
                    yield return ReadRings(polygon);
            }
        }

        private static List<List<double[]>> ReadRings(JArray rings)
        {
            var result = new List<List<double[]>>();
            foreach (var ring in rings.OfType<JArray>())
            {
                var pts = new List<double[]>();
                foreach (var pt in ring.OfType<JArray>())
                {
                    // Positions with fewer than two values are dropped. Any third value, such as
                    // Z, is ignored.
                    if (pt.Count >= 2)
                        pts.Add(new[] { (double)pt[0], (double)pt[1] });
                }
                result.Add(pts);
            }
            return result;
        }

        private static IEnumerable<List<double[]>> LineRings(JObject geometry, string type)
        {
            var coords = geometry["coordinates"] as JArray;
            if (coords == null) yield break;

            if (type == "LineString")
            {
                yield return ReadLine(coords);
            }
            else
            {
                foreach (var line in coords.OfType<JArray>())
                    yield return ReadLine(line);
            }
        }

        private static List<double[]> ReadLine(JArray coords)
        {
            var pts = new List<double[]>();
            foreach (var pt in coords.OfType<JArray>())
            {
                if (pt.Count >= 2)
                    pts.Add(new[] { (double)pt[0], (double)pt[1] });
            }
            return pts;
        }

        /// <summary>
        /// 링을 현황자료 좌표로 옮긴다. 경위도면 TM으로 변환하고,
        /// 투영좌표면 원본 좌표를 그대로 보관한다.
        /// </summary>
        private static List<SitePoint> ReadRing(List<double[]> coords, bool isLatLon, KoreanTM.Belt belt)
        {
            // Every input position yields exactly one point, so the order and count match the
            // source ring.
            var points = new List<SitePoint>(coords.Count);
            foreach (var pt in coords)
            {
                if (isLatLon)
                {
                    KoreanTM.ToTM(pt[0], pt[1], belt, out double x, out double y);
                    points.Add(new SitePoint(x, y));
                }
                else
                {
                    points.Add(new SitePoint(pt[0], pt[1]));
                }
            }
            return points;
        }

        /// <summary>
        /// 후보 키를 차례로(대소문자 무시) 찾아 null이 아닌 첫 값을 돌린다.
        /// </summary>
        private static JToken FindProperty(JObject props, string[] keys)
        {
            foreach (var key in keys)
            {
                // Priority follows the order of the key array, not the order of the properties in
                // the file. A property that is present but null falls through to the next key.
                var prop = props.Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                if (prop != null && prop.Value.Type != JTokenType.Null)
                    return prop.Value;
            }
            return null;
        }

        private static string PropertyString(JObject props, string[] keys)
        {
            var token = FindProperty(props, keys);
            // For a string value this is the raw text.
            return token != null ? token.ToString() : null;
        }

        /// <summary>양수로 읽히는 값만 돌린다.</summary>
        private static double? PropertyHeight(JObject props, string[] keys)
        {
            var token = FindProperty(props, keys);
            if (token == null) return null;

            // NumberStyles.Any also admits signs, thousands separators and surrounding whitespace.
            // For example, "12.5" gives 12.5, while "0" or "-3" give null.
            if (double.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double value)
                && value > 0d)
                return value;
            return null;
        }

        private static int? PropertyInt(JObject props, string[] keys)
        {
            double? value = PropertyHeight(props, keys);
            // Math.Round uses banker's rounding by default, so 3.6 becomes 4 and 2.5 becomes 2.
            // Zero or negative counts come back as null from PropertyHeight.
            if (value.HasValue)
                return (int)Math.Round(value.Value);
            return null;
        }

        /// <summary>
        /// Candidate property names for floor count, tried in this order by FindProperty. An
        /// earlier name wins when several are present.
        /// </summary>
        private static readonly string[] FloorKeys =
        {
            Resources.Strings.TT(), Resources.Strings.Tt(), Resources.Strings.TU(), Resources.Strings.Tu(),
            Resources.Strings.TV(), Resources.Strings.Tv(), Resources.Strings.TW(), Resources.Strings.Tw(),
            Resources.Strings.TX(),
        };

        private static readonly string[] BasementKeys =
        {
            Resources.Strings.Tx(), Resources.Strings.TY(), Resources.Strings.Ty(), Resources.Strings.TZ(),
            Resources.Strings.Tz(), Resources.Strings.tA(),
        };

        private static readonly string[] HeightKeys =
        {
            Resources.Strings.ta(), Resources.Strings.tB(), Resources.Strings.tb(), Resources.Strings.tC(),
            Resources.Strings.tc(),
        };

        private static readonly string[] NameKeys =
        {
            Resources.Strings.tD(), Resources.Strings.td(), Resources.Strings.tE(), Resources.Strings.te(),
            Resources.Strings.tF(), Resources.Strings.tf(),
        };

        private static readonly string[] UsageKeys =
        {
            Resources.Strings.tG(), Resources.Strings.tg(), Resources.Strings.tH(), Resources.Strings.th(),
            Resources.Strings.tI(), Resources.Strings.ti(),
        };

        /// <summary>
        /// The literal "id" is tried last, and it is a property key, checked before the feature's
        /// own top-level "id".
        /// </summary>
        private static readonly string[] IdKeys =
        {
            Resources.Strings.tJ(), Resources.Strings.tj(), Resources.Strings.tK(), Resources.Strings.tk(),
            Resources.Strings.tL(), Resources.Strings.tl(), "id",
        };

        /// <summary>
        /// Candidate keys for contour elevation. A line with none of them present is not kept.
        /// </summary>
        private static readonly string[] ElevationKeys =
        {
            Resources.Strings.tM(), Resources.Strings.tm(), Resources.Strings.tN(), Resources.Strings.tn(),
            Resources.Strings.tO(), Resources.Strings.to(), Resources.Strings.tP(),
        };
    }
}
