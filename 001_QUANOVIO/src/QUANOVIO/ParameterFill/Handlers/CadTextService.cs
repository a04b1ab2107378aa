/*
 * Reads a DWG or DXF file named by a CadPick with ACadSharp and returns either TEXT/MTEXT entities
 * or closed polylines of one ACI color, placed in Revit model coordinates. Both public readers
 * open the file, walk each top-level entity and recurse into INSERT blocks, using MapFn so that
 * collected points come out in drawing coordinates. The points are then multiplied by MmPerUnit,
 * divided by 304.8 to get feet, and passed through pick.Transform. ReadTexts first calls AutoFit,
 * which may overwrite Transform and MmPerUnit on the shared pick, so a later ReadBoundaries call
 * on the same pick uses the adjusted values. File read failures come back in the diag string
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using QUANOVIO.Shared;
using DwgReader = ACadSharp.IO.DwgReader;

namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>Čtení textových entit (TEXT/MTEXT) a uzavřených obrysů z parsovaného DWG/DXF podle barvy entity.</summary>
    public static class CadTextService
    {
        /// <summary>Přečte texty barvy textColor z DWG/DXF pick-u a převede je do souřadnic modelu. Podpora INSERT.</summary>
        public static List<CadText> ReadTexts(CadPick pick, short textColor, out string diag)
        {
            // colorCount, total and inserts describe top-level entities only, while collected
            // counts visible texts of any color, including those inside blocks.
            var res = new List<CadText>();
            var colorCount = new Dictionary<short, int>();
            int total = 0, inserts = 0, collected = 0;
            diag = "";
            // A null pick, a blank path or a missing file gives an empty list and a "No file"
            // diag.
            if (pick == null || string.IsNullOrWhiteSpace(pick.FilePath) || !File.Exists(pick.FilePath))
            { diag = Lang.T("Žádný soubor.", "No file."); return res; }

            var raw = new List<CadText>();
            try
            {
                using (var fs = new FileStream(pick.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The format is chosen by extension alone: ".dxf" in any case goes to
                    // DxfReader, and everything else goes to DwgReader.
                    var isDxf = pick.FilePath.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
                    var doc = isDxf ? DxfReader.Read(fs, null) : DwgReader.Read(fs, null);
                    foreach (var e in doc.Entities)
                    {
                        total++;
                        if (e is Insert) inserts++;
                        short entityColor = ECol(e);
                        // ECol returns -1 when the color cannot be read, so such entities are
                        // tallied under -1 in the histogram.
                        colorCount[entityColor] = colorCount.TryGetValue(entityColor, out var count) ? count + 1 : 1;
                        // Walk appends matching texts to raw, with any block placement already
                        // applied but not yet scaled or transformed.
                        Walk(e, textColor, raw, ref collected, null, null);
                    }
                }
            }
            catch (Exception ex) { diag = Lang.T("Chyba čtení DWG: " + ex.Message, "DWG read error: " + ex.Message); return res; }

            // AutoFit must run before the conversion below because it can replace the
            // pick.Transform and pick.MmPerUnit read there. It returns text only when it changed
            // them.
            string transInfo = AutoFit(pick, raw.Select(t => t.Point).ToList());
            double scale = pick.MmPerUnit > 0 ? pick.MmPerUnit : 1.0;
            foreach (var ct in raw)
            {
                // Drawing units are converted to millimetres by scale and then to feet. For
                // example, X = 5000 with scale 1 gives 5000 / 304.8 ≈ 16.40 ft.
                var draw = new XYZ(ct.Point.X * scale / 304.8, ct.Point.Y * scale / 304.8, ct.Point.Z * scale / 304.8);
                var world = pick.Transform != null ? pick.Transform.OfPoint(draw) : draw;
                res.Add(new CadText { Text = ct.Text, Point = world });
            }

            // Lists the ten most frequent top-level colors, for example "7×120, 1×30", to help
            // pick the right textColor.
            var top = string.Join(", ", colorCount.OrderByDescending(kv => kv.Value).Take(10).Select(kv => Lang.T($"{kv.Key}×{kv.Value}", $"ACI {kv.Key}×{kv.Value}")));
            diag = Lang.T($"Entit {total}, bloků {inserts}, textů {collected}. ", $"{total} entities, {inserts} blocks, {collected} texts. ")
                 + Lang.T($"Barvy textů {textColor}: {res.Count}.", $"Text colors {textColor}: {res.Count}.")
                 + Lang.T($" Barvy v souboru: {top}.", $" Colors in file: {top}.")
                 + Lang.T($" měřítko {scale:0.######}", $" scale {scale:0.######}")
                 + (string.IsNullOrEmpty(transInfo) ? "" : " " + transInfo);
            return res;
        }

        // --- AUTO-DETEKCE ŠKÁLY + ORIENTACE --- (2 varianty transformace × 7 měřítek; při 90 % textů uvnitř beze změny)
        static string AutoFit(CadPick p, List<XYZ> points)
        {
            try
            {
                // Without pick bounds, points or a transform there is nothing to score against, so
                // nothing is changed.
                var bb = p?.Bounds; if (bb == null || points == null || points.Count == 0 || p.Transform == null) return "";
                // The bounds are widened by 5 % of their larger side plus 1. For bounds of 100 ×
                // 60 the pad is 100·0.05 + 1 = 6.
                double pad = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * 0.05 + 1;
                double minX = bb.Min.X - pad, maxX = bb.Max.X + pad, minY = bb.Min.Y - pad, maxY = bb.Max.Y + pad;
                // max 400 textů (výkon u velkých souborů s tisíci textů).
                var sample = points.Count > 400 ? points.Where((_, i) => i % (points.Count / 400 + 1) == 0).ToList() : points;
                // Scores a candidate as the fraction of sampled points that land inside the padded
                // bounds after scaling by k (mm per unit) and applying tr. Z is ignored. With 1000
                // points the sample step is 1000/400 + 1 = 3, which keeps indices 0, 3, 6 and so
                // on, about 334 points.
                Func<Transform, double, double> score = (tr, k) => {
                    int hit = 0;
                    foreach (var r in sample)
                    {
                        var w = tr.OfPoint(new XYZ(r.X * k / 304.8, r.Y * k / 304.8, 0));
                        if (w.X >= minX && w.X <= maxX && w.Y >= minY && w.Y <= maxY) hit++;
                    }
                    return (double)hit / sample.Count;
                };

                var t0 = p.Transform;
                double u = p.MmPerUnit > 0 ? p.MmPerUnit : 1.0;
                double cur = score(t0, u);
                // If at least 90 % of the points already land inside, the current calibration is
                // left untouched.
                if (cur >= 0.9) return ""; // uživatelem kalibrováno – nezasahuj

                // varianta s normalizovanými osami (bez měřítka v transformaci) → vyber nejlepší kombinaci.
                var rt = Transform.Identity;
                // rt keeps the origin and axis directions of t0 but uses unit-length axes, which
                // removes any scale baked into the transform. A near-zero axis falls back to the
                // world axis.
                rt.Origin = t0.Origin;
                rt.BasisX = t0.BasisX.GetLength() > 1e-9 ? t0.BasisX.Normalize() : XYZ.BasisX;
                rt.BasisY = t0.BasisY.GetLength() > 1e-9 ? t0.BasisY.Normalize() : XYZ.BasisY;
                rt.BasisZ = t0.BasisZ.GetLength() > 1e-9 ? t0.BasisZ.Normalize() : XYZ.BasisZ;
                // Fourteen candidates are tried (two transforms × seven scales). Only a strictly
                // higher score replaces the best, so ties keep the current setting or the earlier
                // candidate.
                Transform bestT = t0; double bestK = u, bestScore = cur;
                foreach (var cand in new[] { t0, rt })
                    foreach (var s in new[] { u, 1.0, 10.0, 100.0, 1000.0, 25.4, 304.8 })
                    {
                        double candScore = score(cand, s);
                        if (candScore > bestScore + 1e-9) { bestScore = candScore; bestT = cand; bestK = s; }
                    }

                // A change is applied only if it improves the score by more than 20 points. For
                // example, a current score of 0.5 needs a best score above 0.7.
                if (bestScore <= cur + 0.2) return ""; // rozdíl zanedbatelný – nech jak je
                // This mutates the caller's pick, so every later read through it uses the new
                // transform and scale.
                p.Transform = bestT; p.MmPerUnit = bestK;
                return bestT == rt ? Lang.T($"Referenční orientace DWG ↔ Revit: skóre {cur:0%}→{bestScore:0%}, měřítko {bestK:0.######}, natočení +90/180/270.", $"DWG-to-Revit reference orientation: score {cur:0%}→{bestScore:0%}, scale {bestK:0.######}, rotation +90/180/270.") : Lang.T($"Referenční orientace DWG ↔ Revit: skóre {cur:0%}→{bestScore:0%}, měřítko {bestK:0.######}.", $"DWG-to-Revit reference orientation: score {cur:0%}→{bestScore:0%}, scale {bestK:0.######}.");
            }
            catch { return ""; }
        }

        public static List<CadBoundary> ReadBoundaries(CadPick pick, short color, out string diag)
        {
            var res = new List<CadBoundary>();
            diag = "";
            if (pick == null || string.IsNullOrWhiteSpace(pick.FilePath) || !File.Exists(pick.FilePath))
            { diag = Lang.T("Žádný soubor.", "No file."); return res; }

            // raw holds polygons in drawing coordinates. closedSeen counts every closed shape
            // found, including ones later dropped for having fewer than 3 vertices.
            var raw = new List<XYZ[]>();
            int closedSeen = 0;
            try
            {
                using (var fs = new FileStream(pick.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var isDxf = pick.FilePath.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
                    var doc = isDxf ? DxfReader.Read(fs, null) : DwgReader.Read(fs, null);
                    foreach (var e in doc.Entities) WalkHatch(e, color, raw, ref closedSeen, null, null);
                }
            }
            catch (Exception ex) { diag = Lang.T("Chyba čtení DWG: " + ex.Message, "DWG read error: " + ex.Message); return res; }

            // AutoFit is not run here, so the result depends on whatever Transform and MmPerUnit
            // the pick currently holds.
            double scale = pick.MmPerUnit > 0 ? pick.MmPerUnit : 1.0;
            foreach (var pts in raw)
            {
                var world = pts.Select(r =>
                {
                    var draw = new XYZ(r.X * scale / 304.8, r.Y * scale / 304.8, 0);
                    var w = pick.Transform != null ? pick.Transform.OfPoint(draw) : draw;
                    // Z is flattened to 0 after the transform, so the boundaries are plan
                    // polygons.
                    return new XYZ(w.X, w.Y, 0);
                }).ToArray();
                double area = CadBoundary.AreaOf(world);
                // Zero-area or near-zero-area polygons, as computed by CadBoundary.AreaOf, are
                // dropped.
                if (area > 1e-9) res.Add(new CadBoundary { Corners = world, Area = area });
            }
            diag = Lang.T($"Vrstva barva {color}: {res.Count} prostorů.", $"{res.Count} spaces in layer color {color}.");
            return res;
        }

        /// <summary>Rekurzivně sbírá uzavřené polyčáry (LWPOLYLINE / POLYLINE 2D) barvy = color a převádí je na polygon v CAD souřadnicích (podpora INSERT).</summary>
        static void WalkHatch(Entity e, short color, List<XYZ[]> closed, ref int closedSeen, short? parentColor, Func<XYZ, XYZ> mapIn)
        {
            // Entities rejected by CadLayers.Hidden are skipped. For an INSERT this skips its
            // whole block.
            if (e == null || CadLayers.Hidden(e, parentColor != null)) return;
            if (e is Insert ins)
            {
                // The outermost INSERT's color is passed down, so nested entities are matched by
                // that color and not by their own.
                short nextParent = parentColor ?? ECol(ins);
                Func<XYZ, XYZ> fn = MapFn(ins, mapIn);
                // An exception while reading a block loses only that block's contents, and the
                // walk continues with the next entity.
                try { var block = ins.Block; if (block != null) foreach (var sub in block.Entities) WalkHatch(sub, color, closed, ref closedSeen, nextParent, fn); } catch { }
                return;
            }
            if ((parentColor ?? ECol(e)) != color) return; // jiná barva
            List<XYZ> pts = null;
            bool isClosed = false;
            try
            {
                if (e is LwPolyline lp)
                {
                    // Arc segments are tessellated from the bulge. Bulge b equals tan(θ/4), so θ =
                    // 4·atan(b) is the included angle. For b = 1 and chord d = 2, θ = π, R = 2 /
                    // (2·sin(π/2)) = 1 and h = 0, so the centre lies at the chord midpoint.
                    var verts = lp.Vertices.ToList();
                    isClosed = lp.IsClosed;
                    pts = new List<XYZ>();
                    // For an open polyline with 4 vertices, only vertices 0 to 2 start a segment.
                    // For a closed one, vertex 3 also starts one, and the index wraps to vertex 0.
                    int segLimit = isClosed ? verts.Count : verts.Count - 1; // u otevřené polyčáry nemá poslední vrchol navazující segment
                    for (int vi = 0; vi < verts.Count; vi++)
                    {
                        var pt = verts[vi].Location;
                        pts.Add(new XYZ(pt.X, pt.Y, 0));
                        if (vi < segLimit)
                        {
                            double b = verts[vi].Bulge;
                            if (Math.Abs(b) < 1e-6) continue;
                            var v2 = verts[(vi + 1) % verts.Count].Location;
                            double theta = 4 * Math.Atan(b);
                            double d = Math.Sqrt((v2.X - pt.X) * (v2.X - pt.X) + (v2.Y - pt.Y) * (v2.Y - pt.Y));
                            if (d < 1e-9) continue;
                            double R = d / (2 * Math.Sin(Math.Abs(theta) / 2));
                            double mx = (pt.X + v2.X) / 2, my = (pt.Y + v2.Y) / 2;
                            double ux = (v2.X - pt.X) / d, uy = (v2.Y - pt.Y) / d;
                            // h is the signed distance from the chord midpoint to the arc centre
                            // along the left normal (-uy, ux). The sign of the bulge picks the
                            // side.
                            double h = R * Math.Cos(theta / 2) * Math.Sign(b);
                            double ccx = mx - uy * h, ccy = my + ux * h;
                            double a0 = Math.Atan2(pt.Y - ccy, pt.X - ccx);
                            // Adds 7 intermediate points per arc (s = 1..7). The next vertex
                            // closes the arc, and stepping by θ/8 runs counter-clockwise for
                            // positive bulge and clockwise for negative.
                            for (int s = 1; s < 8; s++)
                            {
                                double a = a0 + theta * s / 8.0;
                                pts.Add(new XYZ(ccx + Math.Abs(R) * Math.Cos(a), ccy + Math.Abs(R) * Math.Sin(a), 0));
                            }
                        }
                    }
                }
                else if (e is Polyline2D pl)
                {
                    // Polyline2D vertices are taken as straight segments; bulges are not expanded
                    // here.
                    pts = pl.Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, 0)).ToList();
                    isClosed = pl.IsClosed;
                }
            }
            catch { return; }
            // Any other entity type, such as a line or circle, leaves pts null and is ignored.
            if (pts == null) return;
            // otevřená polyčára, jejíž konec leží téměř v prvním bodě, se bere jako uzavřená.
            if (!isClosed && pts.Count >= 3)
            {
                // An open shape counts as closed when its end gap is at most 2 % of its
                // bounding-box diagonal. For a 300 × 400 box the diagonal is 500, so a gap of up
                // to 10 qualifies.
                double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
                double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
                if (diag > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) <= diag * 0.02) isClosed = true; // uzávěr < 2 % diagonály
            }
            // A repeated closing vertex is removed so the polygon does not list its first point
            // twice.
            if (pts.Count >= 2 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6) { pts.RemoveAt(pts.Count - 1); isClosed = true; }
            if (!isClosed) return; // otevřené tvary ignorujeme
            closedSeen++;
            if (pts.Count < 3) return; // degenerované tvary (méně než 3 vrcholy)
            // The closure checks above run in block-local coordinates. mapIn then moves the points
            // into drawing coordinates.
            if (mapIn != null) pts = pts.Select(mapIn).ToList();
            closed.Add(pts.ToArray());
        }

        /// <summary>Rekurzivně sbírá texty (TEXT/MTEXT) barvy = color, včetně obsahu vložených bloků (INSERT).</summary>
        static void Walk(Entity e, short color, List<CadText> res, ref int collected, short? parentColor, Func<XYZ, XYZ> mapIn)
        {
            if (e == null || CadLayers.Hidden(e, parentColor != null)) return;

            if (e is Insert ins)
            {
                // vnořené entity přebírají barvu nejvyššího vloženého bloku.
                short nextParent = parentColor ?? ECol(ins);
                // fn wraps the outer mapping around this INSERT's placement, so nested blocks
                // compose their transforms.
                Func<XYZ, XYZ> fn = MapFn(ins, mapIn);
                try
                {
                    var block = ins.Block;
                    if (block != null)
                        foreach (var sub in block.Entities) Walk(sub, color, res, ref collected, nextParent, fn);
                }
                catch { }
                return;
            }

            bool isText = e is TextEntity || e is MText;
            // Every visible text is counted before the color test, which is why the diag can
            // report more texts than were matched.
            if (isText) collected++;
            if (!isText) return;
            if ((parentColor ?? ECol(e)) != color) return;

            Func<XYZ, XYZ> place = q => mapIn != null ? mapIn(q) : q;

            if (e is TextEntity te)
                res.Add(new CadText { Text = te.Value, Point = place(TextCenter(te)) });
            else if (e is MText mt)
                res.Add(new CadText { Text = StripFormatting(mt.Value), Point = place(TextCenter(mt)) });
        }

        /// <summary>
        /// Returns -1 when the color cannot be read, which matches only a requested color of -1.
        /// </summary>
        static short ECol(Entity e) { try { return e.Color.Index; } catch { return -1; } }

        // --- Bod textu: kotva posunutá podle zarovnání do středu textu ---

        static XYZ TextCenter(TextEntity te)
        {
            // AlignmentPoint platí jen pro zarovnané texty (jinak může být v 0); InsertPoint je bod vložení.
            bool aligned = te.HorizontalAlignment != TextHorizontalAlignment.Left || te.VerticalAlignment != TextVerticalAlignmentType.Baseline;
            // Non-default alignment uses AlignmentPoint as the anchor, and left/baseline alignment
            // uses InsertPoint.
            var anchor = aligned ? te.AlignmentPoint : te.InsertPoint;
            // If the chosen anchor is at the origin, the other point is used instead when it is
            // not at the origin.
            if (anchor.X == 0 && anchor.Y == 0) { var alt = aligned ? te.InsertPoint : te.AlignmentPoint; if (alt.X != 0 || alt.Y != 0) anchor = alt; }
            double h = Hgt(te.Height);
            double wf = 1.0; try { wf = te.WidthFactor; } catch { }
            if (wf <= 0) wf = 1.0;
            // For a left, baseline text "AB" of height 2.5, the width is 2 × 1.5 = 3.0, so dx =
            // 1.5 and dy = 1.25.
            double width = Measure(te.Value, h) * wf;          // odhad šíře textu
            // For Aligned/Fit the anchor is the end point, so stepping back half the distance
            // between the two points reaches the midpoint instead of relying on the width
            // estimate.
            double dx = te.HorizontalAlignment switch
            {
                TextHorizontalAlignment.Right => -width / 2,
                TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit => -Math.Sqrt((te.AlignmentPoint.X - te.InsertPoint.X) * (te.AlignmentPoint.X - te.InsertPoint.X) + (te.AlignmentPoint.Y - te.InsertPoint.Y) * (te.AlignmentPoint.Y - te.InsertPoint.Y)) / 2,
                TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => 0.0,
                _ => width / 2                                  // Left
            };
            double dy = te.VerticalAlignment switch
            {
                TextVerticalAlignmentType.Middle => 0.0,
                TextVerticalAlignmentType.Top => -h / 2,
                _ => h / 2                                      // Baseline / Bottom
            };
            // Middle horizontal alignment is already vertically centred, so any baseline or top
            // offset is cancelled.
            if (te.HorizontalAlignment == TextHorizontalAlignment.Middle) dy = 0;
            double rot = 0; try { rot = te.Rotation; } catch { }
            return RotOff(anchor.X, anchor.Y, anchor.Z, dx, dy, rot);
        }

        static XYZ TextCenter(MText mt)
        {
            // posun od bodu vložení do středu textu podle bodu připojení.
            var ins = mt.InsertPoint;
            if (ins.X == 0 && ins.Y == 0) { var alt = mt.AlignmentPoint; if (alt.X != 0 || alt.Y != 0) ins = alt; }
            double h = Hgt(mt.Height);
            double width = 0, height = 0;
            // Width comes from HorizontalWidth, then RectangleWidth, then the character estimate.
            // Height falls back to one line height when VerticalHeight is not positive.
            try { width = mt.HorizontalWidth; } catch { }
            try { height = mt.VerticalHeight; } catch { }
            if (width <= 0) { try { width = mt.RectangleWidth; } catch { } }
            if (width <= 0) width = Measure(StripFormatting(mt.Value), h);
            if (height <= 0) height = h;
            // The offset moves from the attachment point toward the text centre. Left attachments
            // shift right by half the width, and right attachments shift left.
            double dx = mt.AttachmentPoint switch
            {
                AttachmentPointType.BottomRight or AttachmentPointType.MiddleRight or AttachmentPointType.TopRight => -width / 2,
                AttachmentPointType.BottomCenter or AttachmentPointType.MiddleCenter or AttachmentPointType.TopCenter => 0.0,
                _ => width / 2                           // BottomLeft, MiddleLeft, TopLeft
            };
            double dy = mt.AttachmentPoint switch
            {
                AttachmentPointType.TopLeft or AttachmentPointType.TopCenter or AttachmentPointType.TopRight => -height / 2,
                AttachmentPointType.BottomLeft or AttachmentPointType.BottomCenter or AttachmentPointType.BottomRight => height / 2,
                _ => 0.0                                 // Middle*
            };
            double rot = 0; try { rot = mt.Rotation; } catch { }
            return RotOff(ins.X, ins.Y, ins.Z, dx, dy, rot);
        }

        /// <summary>
        /// The local offset (dx, dy) is rotated by rot, treated as radians by Math.Cos/Sin, and
        /// added to the anchor. Z is kept.
        /// </summary>
        static XYZ RotOff(double x0, double y0, double z0, double dx, double dy, double rot)
        {
            if (dx == 0 && dy == 0) return new XYZ(x0, y0, z0);
            double c = Math.Cos(rot), s = Math.Sin(rot);
            return new XYZ(x0 + dx * c - dy * s, y0 + dx * s + dy * c, z0);
        }

        /// <summary>
        /// Non-positive or NaN heights become 0, which makes Measure return 0.
        /// </summary>
        static double Hgt(double h) => h > 0 && !double.IsNaN(h) ? h : 0;

        /// <summary>Hrubý odhad šířky textu v kreslicích jednotkách (CJK/hangul/fullwidth = 1.0, latin = 0.6).</summary>
        static double Measure(string s, double h)
        {
            // Wide characters count one text height and others 0.6 of it, with line breaks
            // skipped. For "AB" at height 2 this gives 2.4.
            if (string.IsNullOrEmpty(s) || h <= 0) return 0;
            double w = 0;
            foreach (var ch in s)
            {
                if (ch == '\n' || ch == '\r') continue;
                w += IsWide(ch) ? h : h * 0.6;
            }
            return w;
        }

        /// <summary>
        /// Checks single UTF-16 code units against the listed ranges.
        /// </summary>
        static bool IsWide(char c)
            => (c >= 0x1100 && c <= 0x11FF)   // Hangul Jamo
            || (c >= 0x2E80 && c <= 0x9FFF)   // CJK
            || (c >= 0xAC00 && c <= 0xD7AF)   // Hangul Syllables
            || (c >= 0xF900 && c <= 0xFAFF)   // CJK Compat
            || (c >= 0xFF00 && c <= 0xFF60);  // Fullwidth forms

        /// <summary>Odstraní formátovací kódy MTEXT.</summary>
        static string StripFormatting(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            try
            {
                // Font switches are removed up to their semicolon. Other codes, such as height
                // changes or braces, stay in the text.
                t = Regex.Replace(t, @"\\[Ff][^;]*;", "");   // \fArial|b0|i0|c0|p34;
                // \~ becomes a space, while \P and \p markers (with any \p arguments) are removed
                // without leaving a separator.
                t = Regex.Replace(t.Replace(@"\~", " ").Replace(@"\P", ""), @"\\p[A-Za-z0-9.,\-*]*;", "").Replace(@"\p", "");
                // Surrounding whitespace, including spaces produced from "\~" at the ends, is
                // trimmed.
                return t.Trim();
            }
            catch { return t; }
        }

        // --- Transform pro INSERT bloky ---
        static Func<XYZ, XYZ> MapFn(Insert ins, Func<XYZ, XYZ> outer)
        {
            // Defaults give an identity placement, so values that cannot be read leave that part
            // unchanged.
            double px = 0, py = 0, pz = 0, sx = 1, sy = 1, sz = 1, rot = 0, bx = 0, by = 0, bz = 0;
            try { px = ins.InsertPoint.X; py = ins.InsertPoint.Y; pz = ins.InsertPoint.Z; } catch { }
            try { sx = ins.XScale; sy = ins.YScale; sz = ins.ZScale; } catch { }
            try { rot = ins.Rotation; } catch { }
            try { var bp = ins.Block.BlockEntity.BasePoint; bx = bp.X; by = bp.Y; bz = bp.Z; } catch { }
            // A zero scale factor is treated as 1 instead of collapsing the block.
            if (sx == 0) sx = 1; if (sy == 0) sy = 1; if (sz == 0) sz = 1;
            double c = Math.Cos(rot), s = Math.Sin(rot);
            Func<XYZ, XYZ> local = q =>
            {
                // Subtracts the block base point, scales per axis, rotates about Z, then adds the
                // insertion point. A point at the base point therefore lands exactly on
                // InsertPoint.
                double x = (q.X - bx) * sx, y = (q.Y - by) * sy, z = (q.Z - bz) * sz;
                return new XYZ(x * c - y * s + px, x * s + y * c + py, z + pz);
            };
            // The inner block's mapping is applied first and then the enclosing INSERT's, which
            // gives drawing coordinates for any nesting depth.
            return outer == null ? local : (Func<XYZ, XYZ>)(q => outer(local(q)));
        }
    }
}
