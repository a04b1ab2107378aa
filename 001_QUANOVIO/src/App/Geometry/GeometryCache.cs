/*
 * Turns a Revit document's model elements into one MeshFile of triangles and builds the path of
 * its cached copy. CollectGeometry keeps the elements IsExportable accepts and passes each one's
 * geometry to AppendGeometry, which walks solids, meshes and nested instances and hands every mesh
 * to AppendMesh. Material colors go through ColorFromElementId into one dictionary shared for the
 * whole run, with LookupHolder's category color as the fallback. BuildCachePath hashes the path, a
 * file stamp and a variant into a name under CacheDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace App.Geometry
{
    static class GeometryCache
    {
        public static string CacheDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "QUANOVIO", "ModelSnapshots");
            }
        }

        private static readonly HashSet<long> ExcludedCategoryIds = new HashSet<long>
        {
            -2000160,
            -2003200,
            -2003600,
            -2008107,
            -2000500,
            -2000301,
            -2001352,
            -2000051,
            -2000240,
            -2000220,
            -2000278,
        };

        /// <summary>
        /// Returns null when the progress window's WaitWhilePaused returns false; a null progress
        /// skips both the check and the reporting. A part record is added only for elements that
        /// contributed triangles.
        /// </summary>
        public static MeshFile CollectGeometry(Document doc, ProgressWindow progress, string label, bool preferCoarse)
        {
            var snap = new MeshFile();
            var holders = new Dictionary<long, uint>();
            var opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false,
                DetailLevel = preferCoarse ? ViewDetailLevel.Coarse : ViewDetailLevel.Medium };
            var optDetailed = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Medium };
            // Passed to Face.Triangulate as the level of detail, so a coarse run also asks for the
            // fewest triangles per face.
            double meshTol = preferCoarse ? 0.0 : 0.25;

            List<Element> elems;
            using (var fec = new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                elems = fec.ToElements().Where(IsExportable).ToList();
            }

            bool clockSet = false;
            for (int ei = 0; ei < elems.Count; ei++)
            {
                // Checks for pause and reports progress once every 64 elements, at indices 0, 64,
                // 128 and so on.
                if ((ei & 0x3F) == 0)
                {
                    if (progress != null && !progress.WaitWhilePaused()) return null;
                    progress?.ReportProgress(label, ei, elems.Count, null);
                }
                var e = elems[ei];

                GeometryElement ge = null;
                try { ge = e.get_Geometry(opt); } catch { }
                if (ge == null) continue;

                uint baseColor = LookupHolder(doc, e, holders);
                // meshStart is the index the part record gets below, since Parts only grows there;
                // every vertex of this element is tagged with it.
                int meshStart = snap.Parts.Count;
                int idxStart = snap.TriangleIndices.Count;

                try { AppendGeometry(doc, ge, snap, meshStart, baseColor, holders, ref clockSet, 0, meshTol); }
                catch { }

                // When the coarse pass adds no triangles, the element is read again at medium
                // detail; AppendMesh adds vertices only together with triangles, so nothing needs
                // removing first.
                if (preferCoarse && snap.TriangleIndices.Count == idxStart)
                {
                    GeometryElement geDetailed = null;
                    try { geDetailed = e.get_Geometry(optDetailed); } catch { }
                    try { AppendGeometry(doc, geDetailed, snap, meshStart, baseColor, holders, ref clockSet, 0, meshTol); }
                    catch { }
                }

                if (snap.TriangleIndices.Count != idxStart)
                {
                    string cat = "", family = "";
                    long catId = 0;
                    try
                    {
                        cat = e.Category.Name;
                        catId = e.Category.Id.GetValue();
                    }
                    catch { }
                    try
                    {
                        var et = doc.GetElement(e.GetTypeId()) as ElementType;
                        if (et != null)
                        {
                            string fam = "";
                            try { fam = et.FamilyName; } catch { }
                            // For family Door and type 900x2100 the description is Door#900x2100;
                            // a blank family name leaves only the type name, and an element
                            // without a type uses its own name.
                            family = string.IsNullOrWhiteSpace(fam) ? et.Name : fam + "#" + et.Name;
                        }
                        else
                        {
                            family = e.Name;
                        }
                    }
                    catch { }
                    snap.Parts.Add(new PartRecord
                    {
                        Key = e.Id.GetValue(), Name = cat, Description = family, Tag = catId
                    });
                }
            }
            return snap;
        }

        /// <summary>
        /// The name is the document file name cut to 40 characters plus an 8-digit hex hash, so
        /// paths differ per document, file state, variant and reference flag.
        /// </summary>
        public static string BuildCachePath(string docPath, string variant, bool fixedStamp, bool isReference)
        {
            string dep = "";
            try
            {
                var info = new FileInfo(docPath);
                // Last write ticks and file length mark the file's state, so a saved change gives
                // a new path; if FileInfo throws, such as on a null path, the stamp stays empty.
                dep = info.LastWriteTimeUtc.Ticks.ToString() + Resources.Strings.BT() + info.Length.ToString();
            }
            catch { }
            // Fields are joined with the U+001F unit separator; with fixedStamp a resource string
            // replaces the file stamp, so the path stays the same after the file changes.
            string s = (docPath ?? "").ToLowerInvariant() + "\u001f" + (fixedStamp ? Resources.Strings.azP() : dep)
                       + "\u001f" + variant
                       + "\u001f" + "1"
                       + (isReference ? Resources.Strings.CMq() : "");
            // 32-bit FNV-1a: each UTF-16 char is XORed in whole, then multiplied by the FNV prime.
            uint hash = 2166136261u;
            foreach (char ch in s) { hash ^= ch; hash *= 16777619u; }
            string safe = DocKey.SafeName(System.IO.Path.GetFileNameWithoutExtension(docPath ?? "doc"));
            if (safe.Length > 40) safe = safe.Substring(0, 40);
            return System.IO.Path.Combine(CacheDir, (fixedStamp ? Resources.Strings.CMr() : "") + safe + Resources.Strings.BT() + hash.ToString("X8") + Resources.Strings.CMS());
        }

        public static bool IsDirectShapeOfApp(Element e)
        {
            try
            {
                var ds = e as DirectShape;
                return ds != null && ds.ApplicationId == Resources.Strings.aUk();
            }
            catch { return false; }
        }

        /// <summary>
        /// Rejects links, imports, uncategorized or non-model elements, DirectShapes matched by
        /// IsDirectShapeOfApp, excluded categories and members of non-primary design options; any
        /// exception also rejects.
        /// </summary>
        public static bool IsExportable(Element e)
        {
            try
            {
                if (e is RevitLinkInstance || e is ImportInstance || e.Category == null) return false;
                if (e.Category.CategoryType != CategoryType.Model) return false;
                if (IsDirectShapeOfApp(e)) return false;
                if (ExcludedCategoryIds.Contains(e.Category.Id.GetValue())) return false;
                var option = e.DesignOption;
                if (option != null && !option.IsPrimary) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Every triangle it adds is tagged with partIndex; nested GeometryInstance content is read
        /// through GetInstanceGeometry, so it arrives in model coordinates.
        /// </summary>
        private static void AppendGeometry(Document doc, GeometryElement ge, MeshFile snap, int partIndex, uint baseColor,
                                           Dictionary<long, uint> holders, ref bool clockSet, int depth, double meshTol)
        {
            // Recursion stops past depth 8, so at most nine levels of nested instances are read.
            if (ge == null || depth > 8) return;
            foreach (GeometryObject obj in ge)
            {
                var solid = obj as Solid;
                if (solid != null)
                {
                    if (solid.Faces.Size == 0) continue;
                    foreach (Face face in solid.Faces)
                    {
                        Mesh faceMesh = null;
                        try { faceMesh = face.Triangulate(meshTol); } catch { }
                        if (faceMesh == null) continue;
                        uint color = ColorFromElementId(doc, face.MaterialElementId, holders, baseColor);
                        AppendMesh(faceMesh, color, snap, partIndex, ref clockSet);
                    }
                    continue;
                }

                var mesh = obj as Mesh;
                if (mesh != null)
                {
                    AppendMesh(mesh, ColorFromElementId(doc, mesh.MaterialElementId, holders, baseColor), snap, partIndex, ref clockSet);
                    continue;
                }

                var inst = obj as GeometryInstance;
                if (inst != null)
                {
                    GeometryElement inner = null;
                    try { inner = inst.GetInstanceGeometry(); } catch { }
                    AppendGeometry(doc, inner, snap, partIndex, baseColor, holders, ref clockSet, depth + 1, meshTol);
                }
            }
        }

        /// <summary>
        /// Appends one mesh after the existing vertices and shifts its triangle indices by that
        /// start so they point into the shared arrays.
        /// </summary>
        private static void AppendMesh(Mesh mesh, uint color, MeshFile snap, int partIndex, ref bool clockSet)
        {
            if (mesh.Vertices.Count == 0 || mesh.NumTriangles == 0) return;
            // The first stored mesh fixes the offset at its first vertex rounded to whole units,
            // keeping float positions small; a vertex at (1234.6, -20.2, 3.0) gives offset (1235,
            // -20, 3).
            if (!clockSet)
            {
                XYZ first = mesh.Vertices[0];
                snap.OffsetX = Math.Round(first.X);
                snap.OffsetY = Math.Round(first.Y);
                snap.OffsetZ = Math.Round(first.Z);
                clockSet = true;
            }
            int vertexBase = snap.GroupIds.Count;
            foreach (XYZ v in mesh.Vertices)
            {
                snap.Positions.Add((float)(v.X - snap.OffsetX));
                snap.Positions.Add((float)(v.Y - snap.OffsetY));
                snap.Positions.Add((float)(v.Z - snap.OffsetZ));
                snap.Materials.Add(color);
                snap.GroupIds.Add(partIndex);
            }
            for (int ti = 0; ti < mesh.NumTriangles; ti++)
            {
                MeshTriangle tri = mesh.get_Triangle(ti);
                snap.TriangleIndices.Add(vertexBase + (int)tri.get_Index(0));
                snap.TriangleIndices.Add(vertexBase + (int)tri.get_Index(1));
                snap.TriangleIndices.Add(vertexBase + (int)tri.get_Index(2));
            }
        }

        /// <summary>
        /// Packs red into the low byte and alpha into the high byte; 190,190,195,255 becomes
        /// 0xFFC3BEBE.
        /// </summary>
        static uint MixColor(byte vr, byte vg, byte vb, byte va)
        {
            return (uint)vr | ((uint)vg << 8) | ((uint)vb << 16) | ((uint)va << 24);
        }

        /// <summary>
        /// Returns fallback for a null or invalid id; otherwise the material color, or fallback if
        /// reading it fails, is stored by id and returned for later calls.
        /// </summary>
        static uint ColorFromElementId(Document doc, ElementId materialId,
                                        Dictionary<long, uint> holders, uint fallback)
        {
            if (materialId == null || materialId == ElementId.InvalidElementId) return fallback;

            long key = materialId.GetValue();
            uint cached;
            if (holders.TryGetValue(key, out cached)) return cached;

            uint color = fallback;
            try
            {
                var material = doc.GetElement(materialId) as Material;
                if (material != null && material.Color != null && material.Color.IsValid)
                {
                    int transp = Math.Max(0, Math.Min(100, material.Transparency));
                    // Transparency is clamped to 0..100 and alpha only falls by 85%: 0 gives 255,
                    // 50 gives 147, 100 gives 38.
                    byte alpha = (byte)Math.Round(255.0 * (1.0 - (transp / 100.0) * 0.85));
                    color = MixColor(material.Color.Red, material.Color.Green,
                                      material.Color.Blue, alpha);
                }
            }
            catch { }

            holders[key] = color;
            return color;
        }

        /// <summary>
        /// Base color for one element: its category material's color when that is nonzero, else a
        /// gray chosen from the category id; a null category makes cat.Id throw and lands in the
        /// catch.
        /// </summary>
        static uint LookupHolder(Document doc, Element e, Dictionary<long, uint> holders)
        {
            try
            {
                var cat = e.Category;
                if (cat?.Material != null)
                {
                    uint color = ColorFromElementId(doc, cat.Material.Id, holders, 0);
                    if (color != 0) return color;
                }

                long rawId = cat.Id.GetValue();
                // h is in 0..59, so gray runs 170..229 with blue 8 higher; category id 1 gives h
                // 1, gray 171, blue 179.
                long h = Math.Abs(rawId * 2_654_435_761L) % 60;
                byte gray = (byte)(170 + h);
                return MixColor(gray, gray, (byte)Math.Min(255, gray + 8), 255);
            }
            catch
            {
                return MixColor(190, 190, 195, 255);
            }
        }

        /// <summary>
        /// Returns the three basis vectors then the origin, each as X, Y, Z, in 12 doubles; null in
        /// gives null out.
        /// </summary>
        public static double[] FlattenTransform(Transform tr)
        {
            if (tr == null) return null;
            return new[]
            {
                tr.BasisX.X, tr.BasisX.Y, tr.BasisX.Z,
                tr.BasisY.X, tr.BasisY.Y, tr.BasisY.Z,
                tr.BasisZ.X, tr.BasisZ.Y, tr.BasisZ.Z,
                tr.Origin.X, tr.Origin.Y, tr.Origin.Z,
            };
        }
    }
}
