/*
 * Inspects and cleans up the Revit links of a host document. Scan groups the host's top-level link
 * types by file path into TopLinkInfo entries. For each loaded link it also lists the nested
 * links, CAD links, imports and coordination models, and labels which placement scheme each
 * instance matches, using probe instances in a transaction that is rolled back. Execute applies a
 * LinkCleanupPlan built from those entries: it switches attachment kind and repositions instances
 * in the host. Then, for files with removal work, it unloads their host link types, opens each
 * file with worksets closed, removes content through CleanDocument, saves when anything changed,
 * and reloads every unloaded type at the end. HasNestedWork reads the Kind strings that ScanNested
 * assigns, and ScanNested and CleanDocument both find coordination models through
 * FindCoordinationLinks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Strings = global::Resources.Strings;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// Every member is static and the only fields are constants and a fixed candidate array, so no
    /// state is kept between calls; the TopLinkInfo objects returned by Scan carry state into
    /// Execute through plan.Files.
    /// </summary>
    public static class LinkCleanupService
    {
        // Shared app-wide strings.
        static string Tr(string f, string g) { return global::QUANOVIO.Shared.Lang.T(f, g); }

        /// <summary>Scan a document's top-level links and, for each loaded one, the
        /// links and imports inside its document.</summary>
        public static List<TopLinkInfo> Scan(Document host)
        {
            // Entries are keyed by linked file path, compared without case, so several link types
            // pointing at the same file merge into one TopLinkInfo whose HostTypeIds lists all of
            // them.
            Dictionary<string, TopLinkInfo> byPath = new Dictionary<string, TopLinkInfo>(StringComparer.OrdinalIgnoreCase);
            // Every RevitLinkType in the host is visited, including unloaded and missing ones; the
            // per-type steps below decide whether nested contents can be read.
            foreach (RevitLinkType rlt in new FilteredElementCollector(host)
                .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                // A failure on one type is swallowed so the remaining types are still listed; that
                // entry may be left with only some fields filled.
                try
                {
                    if (rlt.IsNestedLink) continue;     // surfaced as a child of its host link
                    // A null path from LinkPath.Of is turned into an empty string, so the checks
                    // below have only one "no path" case.
                    string p = global::QUANOVIO.Shared.LinkPath.Of(rlt) ?? "";
                    // Nameless models (detached / never-saved files). Dictionary
                    // keys can't be null, so fall back to a per-link unique key.
                    string key = string.IsNullOrEmpty(p) ? ("\0" + rlt.Name) : p;
                    // Path-less links are keyed by a NUL character followed by the type name,
                    // which a real file path cannot contain, so they never merge with a path
                    // entry; two path-less types with the same name do share one entry.
                    if (!byPath.TryGetValue(key, out TopLinkInfo l))
                    {
                        // The display name is the file-name part of the path, e.g. a path ending
                        // in "Arch.rvt" shows as "Arch.rvt", or the type name when there is no
                        // path.
                        l = new TopLinkInfo
                        {
                            Name = string.IsNullOrEmpty(p) ? rlt.Name : Path.GetFileName(p),
                            Path = p
                        };
                        byPath[key] = l;
                    }
                    l.HostTypeIds.Add(rlt.Id);

                    string rt = RefType(rlt);
                    // When merged types differ in attachment kind their labels are joined with " /
                    // "; the Contains check keeps a kind that is already present from being added
                    // again.
                    if (string.IsNullOrEmpty(l.RefType)) l.RefType = rt;
                    else if (!l.RefType.Contains(rt)) l.RefType += " / " + rt;

                    // -1 is a sentinel for "status could not be read"; it equals none of the named
                    // statuses, so StateOf falls back to its numeric text and the nested scan
                    // below is skipped.
                    LinkedFileStatus st = (LinkedFileStatus)(-1);
                    try { st = rlt.GetLinkedFileStatus(); } catch { }
                    // Status is overwritten by each merged type, so the entry shows the status of
                    // the last type visited for that path.
                    l.Status = StateOf(st);

                    // Nested contents are read only once per file. l.Loaded is set only after a
                    // successful scan, so a later loaded type of the same file does not repeat it,
                    // while an earlier failed attempt still lets a later type try.
                    if (st != LinkedFileStatus.Loaded || l.Loaded)   // scan nested links once
                        continue;
                    // The linked document is reached through a placed instance of this type; a
                    // type with no instance in the host leaves the entry marked not loaded even if
                    // its file is loaded.
                    RevitLinkInstance ins = new FilteredElementCollector(host)
                        .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                        .FirstOrDefault(li => li.GetTypeId() == rlt.Id);
                    if (ins == null) continue;
                    Document linkDoc = ins.GetLinkDocument();
                    if (linkDoc == null) continue;

                    // Loaded records that Nested was actually filled from the link's document;
                    // Execute and HasNestedWork use it to decide whether a file has to be opened.
                    l.Loaded = true;
                    l.Nested = ScanNested(linkDoc);
                }
                catch { }
            }
            // Which placement each instance currently matches.
            try { DetectPositioning(host, byPath.Values); } catch { }

            // Positioning detection runs after all types are merged, so each entry sees every one
            // of its types; if it throws, Positioning stays unset. The list is returned sorted by
            // display name without regard to case.
            return byPath.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ------------------------------------------------------------------
        // Positioning — compare each instance with the transform every
        // placement scheme would give it.
        // ------------------------------------------------------------------
        const double kFtMatchTol = 0.0032808398950131233; // 1 mm in feet
        /// <summary>
        /// kFtMatchTol is 1/304.8 of a foot, i.e. one millimetre in Revit's internal feet;
        /// kAngleMatchTol is 0.01 degrees in radians (pi/18000). Only SameTransform uses them.
        /// </summary>
        const double kAngleMatchTol = 0.00017453292519943296; // ~0.01 degrees

        /// <summary>
        /// Order matters. DetectPositioning labels an instance with the first candidate whose
        /// transform matches. When two schemes give the same transform, e.g. shared coordinates
        /// that coincide with the internal origin so that Shared and Origin are both identity, the
        /// instance is reported as Shared.
        /// </summary>
        private static readonly ImportPlacement[] kPositioningCandidates = new[]
        {
            ImportPlacement.Shared, ImportPlacement.Origin,
            ImportPlacement.Site, ImportPlacement.Centered
        };

        /// <summary>
        /// Maps a placement scheme to its translated label; any value other than Centered, Shared
        /// and Site, Origin included, gets the origin-to-origin label.
        /// </summary>
        private static string PlacementLabel(ImportPlacement p)
        {
            switch (p)
            {
                case ImportPlacement.Centered: return Tr(Strings.BxG(), Strings.Bxg());
                case ImportPlacement.Shared:   return Tr("Shared coordinates", "link.loc_shared");
                case ImportPlacement.Site:     return Tr("Project (Site) coordinates", "link.loc_site");
                default: return Tr("Origin to origin", "link.loc_origin");
            }
        }

        /// <summary>
        /// Two transforms match when their origins lie within 1 mm and their X and Y axes each
        /// differ by less than the angle tolerance; the Z axis and scaling are not compared.
        /// </summary>
        private static bool SameTransform(Transform a, Transform b)
        {
            if (a.Origin.DistanceTo(b.Origin) > kFtMatchTol) return false;
            // For unit axes the dot product is the cosine of the angle between them, so dot >
            // cos(0.01°) means the axes are less than 0.01° apart. Example: axes 0.005° apart give
            // about 0.9999999962, which is above cos(0.01°) ≈ 0.9999999848, so they match. The
            // pattern match only binds the cosine to c and always succeeds.
            return Math.Cos(kAngleMatchTol) is double c
                && a.BasisX.DotProduct(b.BasisX) > c && a.BasisY.DotProduct(b.BasisY) > c;
        }

        /// <summary>Centre of the bounding box of a document's model elements
        /// (links, imports and base points excluded).</summary>
        private static XYZ HostModelExtent(Document hostDoc)
        {
            // Returns null when any call throws or when no element qualifies.
            try
            {
                // The extremes start at the opposite ends of the double range so the first box
                // replaces them; any separates a real result from these untouched starting values.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool any = false;
                foreach (Element e in new FilteredElementCollector(hostDoc).WhereElementIsNotElementType())
                {
                    // Links, imports and base points are excluded so the centre reflects the
                    // document's own modelled content rather than referenced files or coordinate
                    // markers.
                    if (e is RevitLinkInstance || e is ImportInstance || e is BasePoint) continue;
                    Category cat = e.Category;
                    // Elements without a category, or in a non-model category, are skipped.
                    if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                    BoundingBoxXYZ bb = null;
                    // A null view asks for the model-space box; elements that yield no box or
                    // throw are skipped.
                    try { bb = e.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    any = true;
                    minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                    maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
                }
                // Example: boxes spanning x 0..10 and x 4..20 give a centre x of 10.
                return any ? new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0) : null;
            }
            catch { return null; }
        }

        /// <summary>The transform an instance of the link type would get under the
        /// given placement scheme. Shared placement needs an open transaction: it
        /// places a temporary instance, reads its transform and deletes it.</summary>
        internal static bool TryComputePlacement(Document hostDoc, ElementId linkTypeId, Document linkDoc,
            ImportPlacement target, out Transform tx, out string infoOrError)
        {
            // Both outputs are reset first, so a false return always leaves tx null.
            tx = null;
            infoOrError = null;
            try
            {
                switch (target)
                {
                    case ImportPlacement.Origin:
                        // Origin to origin places the link with no offset, so the identity
                        // transform.
                        tx = Transform.Identity;
                        return true;
                    case ImportPlacement.Shared:
                    {
                        // The probe is a real instance, so Revit itself works out the shared
                        // placement. The caller must already hold an open transaction on hostDoc,
                        // and the probe is deleted at once; in DetectPositioning the enclosing
                        // transaction is also rolled back.
                        RevitLinkInstance probe = RevitLinkInstance.Create(hostDoc, linkTypeId, ImportPlacement.Shared);
                        tx = probe.GetTotalTransform();
                        hostDoc.Delete(probe.Id);
                        return true;
                    }
                    case ImportPlacement.Site:
                    {
                        // Base point to base point: move the link's Project Base
                        // Point onto the host's.
                        XYZ hp = ProjectPointPosition(hostDoc);
                        XYZ lp = linkDoc != null ? ProjectPointPosition(linkDoc) : null;
                        // If either document lacks a non-shared base point, the attempt ends with
                        // a translated error.
                        if (hp == null || lp == null)
                        {
                            infoOrError = Tr("No Project Base Point found in the host or the link (nothing to align against)", "link.err_no_pbp");
                            return false;
                        }
                        // Example: a host base point at (10, 0, 0) and a link base point at (2, 0,
                        // 0) give a translation of (8, 0, 0), carrying the link's point onto the
                        // host's. Rotation is not taken into account.
                        tx = Transform.CreateTranslation(hp - lp);
                        return true;
                    }
                    case ImportPlacement.Centered:
                    {
                        // Centre to centre of the model content.
                        XYZ hosteApp = HostModelExtent(hostDoc);
                        // Only the link must have content. When the host has no model elements its
                        // centre falls back to the origin, so the link's centre is moved onto (0,
                        // 0, 0).
                        XYZ linkeApp = linkDoc != null ? HostModelExtent(linkDoc) : null;
                        if (linkeApp == null)
                        {
                            infoOrError = Tr("The link has no Site Location point to align against", "link.err_no_site_ref");
                            return false;
                        }
                        // Example: host centre (50, 50, 0) and link centre (10, 0, 0) give a
                        // translation of (40, 50, 0).
                        tx = Transform.CreateTranslation((hosteApp ?? XYZ.Zero) - linkeApp);
                        return true;
                    }
                    default:
                        // No other scheme is handled; the enum name is returned as the info text.
                        infoOrError = target.ToString();
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the API calls above is reported through its message, together
                // with false.
                infoOrError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the position of the first BasePoint that is not shared, i.e. the project base
        /// point rather than the survey point.
        /// </summary>
        private static XYZ ProjectPointPosition(Document d)
        {
            try
            {
                foreach (BasePoint p in new FilteredElementCollector(d).OfClass(typeof(BasePoint)).Cast<BasePoint>())
                {
                    if (p.IsShared) continue;
                    // The Position property is looked up by reflection on the runtime type; when
                    // it is absent or returns null, the centre of the point's bounding box is used
                    // instead.
                    XYZ pnt = p.GetType().GetProperty("Position")?.GetValue(p, null) as XYZ;
                    if (pnt != null) return pnt;
                    BoundingBoxXYZ bb = p.get_BoundingBox(null);
                    if (bb != null) return (bb.Min + bb.Max) / 2.0;
                }
            }
            catch { }
            // null when there is no usable base point or a call throws; TryComputePlacement treats
            // this as an error for Site.
            return null;
        }

        /// <summary>For each loaded link, name the placement scheme(s) its instances
        /// currently match. Runs in a transaction that is always rolled back.</summary>
        private static void DetectPositioning(Document hostDoc, IEnumerable<TopLinkInfo> links)
        {
            // Instances are collected once and filtered per type below, instead of querying the
            // document again for every type.
            List<RevitLinkInstance> hostInstances = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();

            // This transaction exists only so that TryComputePlacement can create shared-placement
            // probes; it is never committed.
            using (Transaction probeTx = new Transaction(hostDoc, Strings.Bwy()))
            {
                FailureHandlingOptions options = probeTx.GetFailureHandlingOptions();
                // Warnings raised by the probes are deleted, and clear-after-rollback drops any
                // failure messages left when the transaction is undone.
                options.SetFailuresPreprocessor(new WarningSuppressor());
                options.SetClearAfterRollback(true);
                probeTx.SetFailureHandlingOptions(options);
                // If the transaction cannot start, no entry gets a Positioning text.
                if (probeTx.Start() != TransactionStatus.Started) return;
                try
                {
                    foreach (TopLinkInfo l in links)
                    {
                        List<string> matches = new List<string>();
                        foreach (ElementId typeId in l.HostTypeIds)
                        {
                            RevitLinkType linkType = hostDoc.GetElement(typeId) as RevitLinkType;
                            // Unloaded types are skipped, as are types whose status cannot be read
                            // (StatusOf returns -1), because Site and Centered need the link
                            // document.
                            if (linkType == null || StatusOf(linkType) != LinkedFileStatus.Loaded) continue;
                            List<RevitLinkInstance> hostInstancesOfType = hostInstances
                                .Where(ins => ins.GetTypeId() == typeId).ToList();
                            if (hostInstancesOfType.Count == 0) continue;

                            List<KeyValuePair<ImportPlacement, Transform>> computed = new List<KeyValuePair<ImportPlacement, Transform>>();
                            // The candidate transforms depend on the type, not on the instance, so
                            // they are computed once from the first instance's link document and
                            // then compared with every instance.
                            Document linkDoc = hostInstancesOfType[0].GetLinkDocument();
                            foreach (ImportPlacement cand in kPositioningCandidates)
                            {
                                Transform calc; string why;
                                // Schemes that cannot be computed, e.g. Site when either document
                                // lacks a project base point, are left out and so can never match.
                                if (TryComputePlacement(hostDoc, typeId, linkDoc, cand, out calc, out why))
                                    computed.Add(new KeyValuePair<ImportPlacement, Transform>(cand, calc));
                            }
                            foreach (RevitLinkInstance ins in hostInstancesOfType)
                            {
                                Transform current = ins.GetTotalTransform();
                                string match = computed
                                    .Where(kv => SameTransform(kv.Value, current))
                                    .Select(kv => PlacementLabel(kv.Key))
                                    .FirstOrDefault();
                                // An instance that matches no computed scheme gets the Strings.BwZ
                                // label, so every instance adds exactly one entry to matches.
                                matches.Add(match ?? Tr(Strings.BwZ(), Strings.Bwz()));
                            }
                        }

                        // No instances give an empty text; differing labels are joined with the
                        // Strings.eP separator; a single instance gives its label alone. Several
                        // instances sharing one label give that label followed by their count,
                        // e.g. three instances all on shared coordinates give the shared label
                        // with 3.
                        List<string> distinct = matches.Distinct().ToList();
                        string text;
                        if (distinct.Count == 0)
                            text = "";
                        else if (distinct.Count != 1)
                            text = string.Join(Strings.eP(), distinct);
                        else if (matches.Count <= 1)
                            text = distinct[0];
                        else
                            text = distinct[0] + Tr($"{Strings.HG()}{matches.Count}{Strings.BXA()}",
                                $"{Strings.HG()}{matches.Count}{Strings.BXa()}");
                        l.Positioning = text;
                    }
                }
                finally
                {
                    // Rolling back removes every probe instance, so detection leaves the host
                    // unchanged.
                    try { TxCheck.RollBackIfOpen(probeTx); } catch { }
                }
            }
        }

        // ------------------------------------------------------------------
        // Nested children of a link's document.
        // ------------------------------------------------------------------
        private static List<NestedLinkInfo> ScanNested(Document linkDoc)
        {
            // Entries come from four sources, in order: Revit link types, CAD link types with a
            // file, coordination-model groups, and CAD imports that are not linked. The Kind
            // values set here are what HasNestedWork matches against.
            List<NestedLinkInfo> result = new List<NestedLinkInfo>();
            // Every Revit link type in the link's document is listed, whatever its load state;
            // Broken is set only for NotFound.
            foreach (RevitLinkType rlt in new FilteredElementCollector(linkDoc)
                .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                LinkedFileStatus st = (LinkedFileStatus)(-1);
                try { st = rlt.GetLinkedFileStatus(); } catch { }
                result.Add(new NestedLinkInfo
                {
                    Kind = Strings.BXd(),
                    Name = rlt.Name,
                    RefType = RefType(rlt),
                    State = StateOf(st),
                    Path = global::QUANOVIO.Shared.LinkPath.Of(rlt) ?? "",
                    Broken = st == LinkedFileStatus.NotFound
                });
            }
            foreach (CADLinkType cad in new FilteredElementCollector(linkDoc)
                .OfClass(typeof(CADLinkType)).Cast<CADLinkType>())
            {
                // CAD types without an external file reference are skipped, so only CAD links
                // backed by a file are listed here.
                bool isExternal = false;
                LinkedFileStatus st = (LinkedFileStatus)(-1);
                try
                {
                    ExternalFileReference efr = cad.GetExternalFileReference();
                    if (efr != null)
                    {
                        isExternal = true;
                        st = efr.GetLinkedFileStatus();
                    }
                }
                catch { }
                if (!isExternal) continue;
                result.Add(new NestedLinkInfo
                {
                    Kind = Strings.BXE(),
                    Name = cad.Name,
                    RefType = Strings.aUc(),
                    State = StateOf(st),
                    Path = global::QUANOVIO.Shared.LinkPath.Of(cad) ?? "",
                    Broken = st == LinkedFileStatus.NotFound
                });
            }
            // Coordination groups carry their own state and missing flag from
            // FindCoordinationLinks; their reference label follows the group's relative-path test.
            foreach (LinkGroup g in FindCoordinationLinks(linkDoc))
            {
                result.Add(new NestedLinkInfo
                {
                    Kind = Strings.BXe(),
                    Name = g.DisplayName,
                    RefType = g.IsRelativePath ? Strings.BXF() : Strings.apt(),
                    State = g.State,
                    Path = g.Path,
                    Broken = g.IsMissing
                });
            }
            // Linked import instances are skipped because their CAD link types are already listed
            // above. The rest are imports with no file, so they have no path or state and are
            // never Broken. They share the CAD Kind, so RemoveCad counts them as work, which
            // matches CleanDocument deleting every ImportInstance under RemoveCad.
            foreach (ImportInstance imp in new FilteredElementCollector(linkDoc)
                .OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                if (imp.IsLinked) continue;
                string name = "";
                // The import's name is taken from its type; a failed lookup leaves it empty.
                try { name = linkDoc.GetElement(imp.GetTypeId())?.Name ?? ""; } catch { }
                result.Add(new NestedLinkInfo
                {
                    Kind = Strings.BXE(),
                    Name = name,
                    RefType = Strings.BlL(),
                    State = "",
                    Path = ""
                });
            }
            return result;
        }

        // Human-readable reference type.
        private static string RefType(RevitLinkType rlt)
        {
            // Any failure while reading AttachmentType yields "?".
            try
            {
                return rlt.AttachmentType == AttachmentType.Attachment
                    ? Tr(Strings.BXg(), Strings.BXH())
                    : Tr(Strings.BXf(), Strings.BXG());
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Translates the three known statuses; any other value, the -1 sentinel included, falls
        /// back to the enum's ToString, which for -1 gives "-1".
        /// </summary>
        private static string StateOf(LinkedFileStatus st)
        {
            if (st == LinkedFileStatus.Loaded)   return Tr(Strings.BXh(), Strings.BXI());
            if (st == LinkedFileStatus.NotFound) return Tr(Strings.BXi(), Strings.aye());
            if (st == LinkedFileStatus.Unloaded) return Tr(Strings.BXJ(), Strings.BXj());
            return st.ToString();
        }

        // ------------------------------------------------------------------
        // Cleanup execution: overlay/attachment switch and repositioning in the
        // host, then each linked file is opened, cleaned and saved back while its
        // link types are unloaded; they are reloaded at the end.
        // ------------------------------------------------------------------
        public static string Execute(UIApplication app, Document host, LinkCleanupPlan plan)
        {
            // done and failed count files; failures collects per-file reasons; unloadedTypes
            // records each host type unloaded, so all of them are reloaded at the end whatever
            // happened to their file.
            StringBuilder log = new StringBuilder();
            int done = 0;
            int failed = 0;
            List<string> failures = new List<string>();
            List<RevitLinkType> unloadedTypes = new List<RevitLinkType>();
            string summary = null;
            string undoNote = null;
            string laterNote = null;

            if (plan.ToOverlay || plan.ToAttachment)
            {
                // When both flags are set, ToOverlay wins: types that are currently Attachment
                // become Overlay. Types already of the target kind are left alone and are not
                // counted.
                AttachmentType from = plan.ToOverlay ? AttachmentType.Attachment : AttachmentType.Overlay;
                AttachmentType to = plan.ToOverlay ? AttachmentType.Overlay : AttachmentType.Attachment;
                int changed = 0;
                string error = null;
                using (global::QUANOVIO.Shared.OpenQuiet.Scope())
                using (Transaction t = new Transaction(host, plan.ToOverlay ? Strings.BXk() : Strings.BXK()))
                {
                    t.Start();
                    foreach (TopLinkInfo info in plan.Files)
                    {
                        foreach (ElementId id in info.HostTypeIds)
                        {
                            try
                            {
                                RevitLinkType rlt = host.GetElement(id) as RevitLinkType;
                                if (rlt != null && rlt.AttachmentType == from)
                                {
                                    rlt.AttachmentType = to;
                                    changed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing type does not stop the others; only the last error
                                // message is kept for the summary.
                                error = ex.Message;
                            }
                        }
                    }
                    // The transaction is committed only if at least one type changed. A failed
                    // commit resets the count, so the summary reports no change together with the
                    // commit error.
                    if (changed > 0 && t.Commit() != TransactionStatus.Committed)
                    {
                        changed = 0;
                        error = Tr(Strings.BXL(), Strings.BXl());
                    }
                    else if (changed == 0)
                    {
                        // With nothing changed, the open transaction is rolled back instead of
                        // committed.
                        TxCheck.RollBackIfOpen(t);
                    }
                }

                string targetName = plan.ToOverlay ? Tr(Strings.BXf(), Strings.BXm()) : Tr(Strings.BXg(), Strings.BXM());
                // A count of zero gives the form that names only the target kind; a positive
                // count, e.g. 2, is placed between the fixed strings together with that kind.
                if (changed <= 0)
                    summary = Tr(Strings.BXN() + targetName, Strings.BXn() + targetName);
                else
                    summary = Tr($"{Strings.BXO()}{changed}{Strings.BXo()}{targetName}{Strings.BXP()}",
                        $"{changed}{Strings.BXp()}{targetName}");
                if (error != null)
                    summary += Tr(Strings.BXQ() + error + Strings.bA(), Strings.BXq() + error + Strings.bA());
            }

            if (plan.Reposition)
            {
                string repositioned = ApplyReposition(host, plan);
                // Reposition results are appended to any attachment summary with the Strings.BXR
                // separator. Both host-side steps are finished before any linked file is opened.
                summary = summary == null ? repositioned : summary + Strings.BXR() + repositioned;
            }

            // Without a removal flag no file is opened; the host-side summary is returned after a
            // leading message.
            if (!(plan.RemoveRvt || plan.RemoveCad || plan.RemoveBroken || plan.RemoveCoord))
                return Tr(Strings.BXr(), Strings.BXS()) + (summary != null ? Strings.BXs() + summary : "");

            HashSet<string> remaining;
            bool deferred;
            // Only files that have a path and are either unloaded (never scanned, so their
            // contents are unknown) or loaded with planned nested work are passed to SplitRun.
            // Loaded files with nothing to remove are handled in the first batch without being
            // opened.
            global::QUANOVIO.Shared.SplitPlan split = global::QUANOVIO.Shared.SplitRun.Begin(
                Strings.BXT(), Tr(Strings.BXt(), Strings.BXU()), Strings.Gc(),
                global::QUANOVIO.Shared.DocKey.For(host), host.Title,
                plan.Files
                    .Where(f => !string.IsNullOrEmpty(f.Path) && (!f.Loaded || HasNestedWork(f, plan)))
                    .Select(f => new KeyValuePair<string, string>(f.Path, f.Name))
                    .ToList(),
                out remaining, out deferred);
            // When SplitRun defers the run, no file is opened and the host-side summary is still
            // returned.
            if (deferred)
                return Tr(Strings.BXu(), Strings.BXV()) + (summary != null ? Strings.BXs() + summary : "");

            using (global::QUANOVIO.Shared.OpenQuiet.Scope())
            using (global::CheckBoxSelection.ProgressWindow progress =
                global::CheckBoxSelection.ProgressWindow.Create(Tr(Strings.BXv(), Strings.BXW()), true, null, false))
            {
                bool firstBatch = true;
                while (true)
                {
                    // total sizes the progress bar: the planned files in the current remaining
                    // set, or every planned file when SplitRun gave no set.
                    int total = remaining != null
                        ? plan.Files.Count(f => !string.IsNullOrEmpty(f.Path) && remaining.Contains(f.Path))
                        : plan.Files.Count;
                    int index = 0;
                    foreach (TopLinkInfo info in plan.Files)
                    {
                        // The current batch stops as soon as WaitWhilePaused returns false.
                        if (!progress.WaitWhilePaused()) break;
                        // A file belongs to this batch when there is no set, when its path is in
                        // the set, or, in the first batch only, when it is loaded with nothing to
                        // remove. The last case covers files never passed to SplitRun, so they are
                        // counted exactly once.
                        bool inBatch = remaining == null
                            || (!string.IsNullOrEmpty(info.Path) && remaining.Contains(info.Path))
                            || (firstBatch && info.Loaded && !HasNestedWork(info, plan));
                        if (!inBatch) continue;

                        index++;
                        // Loaded files with no matching nested content count as done without being
                        // opened.
                        if (info.Loaded && !HasNestedWork(info, plan))
                        {
                            done++;
                            log.AppendLine(Strings.alt() + info.Name + Strings.Cu() + Tr(Strings.BXw(), Strings.BXX()));
                            continue;
                        }

                        progress.ReportProgress(Tr(info.Name + Strings.BXx(), info.Name + Strings.BXY()), index - 1, total, null);
                        // Files with no path, or missing on disk, fail before any host type is
                        // unloaded.
                        if (string.IsNullOrEmpty(info.Path) || !File.Exists(info.Path))
                        {
                            failed++;
                            failures.Add(Tr(Strings.ali() + info.Name + Strings.BXy(), Strings.ali() + info.Name + Strings.BXZ()));
                            continue;
                        }
                        // A file already open in this session is not opened again and is reported
                        // as failed.
                        if (IsOpenInSession(app, info.Path))
                        {
                            failed++;
                            failures.Add(Tr(Strings.ali() + info.Name + Strings.BXz(), Strings.ali() + info.Name + Strings.BxA()));
                            continue;
                        }

                        // Every host type pointing at this file is unloaded before the file is
                        // opened. An unload failure is ignored, but the type is still recorded
                        // once so that it is reloaded at the end.
                        foreach (RevitLinkType rlt in info.HostTypeIds
                            .Select(id => host.GetElement(id) as RevitLinkType)
                            .Where(t => t != null)
                            .ToList())
                        {
                            try { rlt.Unload(null); } catch { }
                            if (!unloadedTypes.Any(u => u.Id == rlt.Id))
                                unloadedTypes.Add(rlt);
                        }

                        global::QUANOVIO.Shared.CentralLocal opened = null;
                        try
                        {
                            OpenOptions openOptions = new OpenOptions();
                            // The file is opened with all worksets closed; the returned
                            // CentralLocal object is later used to save and to close it.
                            openOptions.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                            opened = global::QUANOVIO.Shared.CentralLocal.Open(app.Application, info.Path, openOptions, null, false);
                            Document doc = opened.Doc;
                            // A null document is turned into an exception so the catch below
                            // records the failure and closes whatever was opened.
                            if (doc == null)
                                throw new Exception(Tr(Strings.arC(), Strings.aYE()));

                            progress.ReportProgress(Tr(info.Name + Strings.Bxa(), info.Name + Strings.BxB()), index - 1, total, null);
                            string detail;
                            int changes = CleanDocument(doc, plan, out detail);
                            // -1 means CleanDocument's commit failed; the file is closed without
                            // saving and detail holds the reason.
                            if (changes < 0)
                            {
                                opened.Close();
                                failed++;
                                failures.Add(Strings.ali() + info.Name + Strings.oZ() + detail);
                                continue;
                            }
                            // The file is saved back only when something was removed. With zero
                            // changes it is only closed, and the log uses detail or, when detail
                            // is empty, a default message.
                            if (changes > 0)
                            {
                                progress.ReportProgress(Tr(info.Name + Strings.Bxb(), info.Name + Strings.BxC()), index - 1, total, null);
                                opened.SaveBack(Strings.Bxc());
                            }
                            opened.Close();
                            done++;
                            // Only files handled without error are marked done with SplitRun, so
                            // failed ones remain in its remaining set.
                            split?.MarkDone(info.Path);
                            log.AppendLine(Strings.alt() + info.Name + Strings.Cu()
                                + (changes > 0 ? detail
                                    : string.IsNullOrEmpty(detail) ? Tr(Strings.BxD(), Strings.Bxd()) : detail));
                        }
                        catch (Exception ex)
                        {
                            // After any failure an opened file is closed; its host types stay in
                            // unloadedTypes and are reloaded below.
                            if (opened != null) opened.Close();
                            failed++;
                            failures.Add(Strings.ali() + info.Name + Strings.oZ() + ex.Message);
                        }
                    }

                    // Without a SplitRun plan the loop makes a single pass.
                    if (split == null) break;
                    // AfterBatch, given the cancel flag, decides whether another batch runs; the
                    // Later outcome records how many files remain in laterNote.
                    global::QUANOVIO.Shared.SplitNext next = global::QUANOVIO.Shared.SplitRun.AfterBatch(split, progress.IsCancelled);
                    if (next != global::QUANOVIO.Shared.SplitNext.Continue)
                    {
                        if (next == global::QUANOVIO.Shared.SplitNext.Later)
                            laterNote = Tr($"{Strings.aMl()}{split.Remaining}{Strings.aMM()}",
                                $"{split.Remaining}{Strings.aMm()}");
                        break;
                    }
                    // Later batches use the next remaining set, and firstBatch is cleared so
                    // loaded files without work are not counted again.
                    remaining = global::QUANOVIO.Shared.SplitRun.RemainingSet(split);
                    firstBatch = false;
                }

                // When the progress window reports cancellation, the text returned through
                // progress.Undo is kept and placed first in the result.
                if (progress.IsCancelled)
                    undoNote = progress.Undo.A((Document)null);
                // The split run is ended before reloading, and reloading happens whether the run
                // finished, stopped early or was cancelled.
                global::QUANOVIO.Shared.SplitRun.EndActive();

                int reloaded = 0;
                // Every unloaded host type is reloaded, one progress step each; reload failures
                // are ignored.
                foreach (RevitLinkType rlt in unloadedTypes)
                {
                    reloaded++;
                    progress.ReportProgress(Tr(Strings.aMN(), Strings.aMn()), reloaded - 1, unloadedTypes.Count, null);
                    try { rlt.Load(); } catch { }
                }
            }

            string undoPart = undoNote != null ? Strings.aMp() + undoNote + Strings.aC() : "";
            string laterPart = laterNote != null ? Strings.aMQ() + laterNote + Strings.aC() : "";
            string counts = Tr($"{Strings.BxE()}{done}{Strings.aPi()}{failed}{Strings.Tb()}",
                $"{Strings.Bxe()}{done}{Strings.aPk()}{failed}{Strings.axf()}");
            // The result reads: undo note, later note and counts, then a separator, the host-side
            // summary and the per-file log with trailing line breaks trimmed.
            string result = string.Concat(undoPart + laterPart + counts, Strings.gz(),
                summary != null ? Strings.alt() + summary + Strings.aC() : "",
                log.ToString().TrimEnd());
            if (failures.Count > 0)
                result = result + Tr(Strings.BxF(), Strings.Bxf()) + global::QUANOVIO.Shared.ReasonGroup.Text(failures, Strings.Cx(), 20);
            return result;
        }

        /// <summary>Move every instance of the planned links onto the transform
        /// the chosen placement scheme gives it.</summary>
        private static string ApplyReposition(Document host, LinkCleanupPlan plan)
        {
            // moved counts instances actually transformed, alreadyPlaced those already within
            // tolerance, and problems collects per-link messages.
            int moved = 0;
            int alreadyPlaced = 0;
            List<string> problems = new List<string>();
            using (global::QUANOVIO.Shared.OpenQuiet.Scope())
            using (Transaction t = new Transaction(host, Strings.BxK()))
            {
                // Warnings raised by probes or by the moves are deleted instead of interrupting
                // the transaction.
                FailureHandlingOptions options = t.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new WarningSuppressor());
                t.SetFailureHandlingOptions(options);
                t.Start();
                // Collected once up front; each type's instances are filtered from this list.
                List<RevitLinkInstance> allInstances = new FilteredElementCollector(host)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                foreach (TopLinkInfo info in plan.Files)
                {
                    foreach (ElementId typeId in info.HostTypeIds)
                    {
                        RevitLinkType rlt = host.GetElement(typeId) as RevitLinkType;
                        if (rlt == null) continue;
                        List<RevitLinkInstance> instances = allInstances.Where(x => x.GetTypeId() == typeId).ToList();
                        if (instances.Count == 0) continue;
                        // Unloaded types are reported rather than moved, since placement is
                        // computed from the link document.
                        if (StatusOf(rlt) != LinkedFileStatus.Loaded)
                        {
                            problems.Add(Strings.ali() + info.Name + Strings.Bxk());
                            continue;
                        }

                        Transform target;
                        string why;
                        // The target is computed once per type from the first instance's link
                        // document; a Shared probe is created and deleted inside this same
                        // transaction.
                        if (!TryComputePlacement(host, typeId, instances[0].GetLinkDocument(), plan.RepositionTo, out target, out why))
                        {
                            // A Shared failure gets a fixed translated message; other schemes
                            // report the reason returned by TryComputePlacement.
                            problems.Add(plan.RepositionTo == ImportPlacement.Shared
                                ? Tr(Strings.ali() + info.Name + Strings.BxL(), Strings.ali() + info.Name + Strings.Bxl())
                                : Strings.ali() + info.Name + Strings.oZ() + why);
                            continue;
                        }

                        foreach (RevitLinkInstance ins in instances)
                        {
                            // delta carries the instance's current placement onto the target,
                            // since delta * current = target. Example: an instance translated by
                            // (5, 0, 0) with an identity target gives delta = translation (-5, 0,
                            // 0) and angle 0.
                            Transform delta = target.Multiply(ins.GetTotalTransform().Inverse);
                            // Only rotation in plan is taken from delta, as the angle of its X
                            // axis in the XY plane; any tilt is ignored.
                            double angle = Math.Atan2(delta.BasisX.Y, delta.BasisX.X);
                            // Instances within 1e-6 feet and 1e-9 radians of the target are
                            // counted as already placed and are not touched.
                            if (delta.Origin.GetLength() < 1e-06 && Math.Abs(angle) < 1e-09)
                            {
                                alreadyPlaced++;
                                continue;
                            }
                            try
                            {
                                // The pin is lifted for the move and restored afterwards, so a
                                // pinned instance is moved and stays pinned.
                                bool wasPinned = ins.Pinned;
                                if (wasPinned) ins.Pinned = false;
                                if (Math.Abs(angle) > 1e-09)
                                    ElementTransformUtils.RotateElement(host, ins.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), angle);
                                if (delta.Origin.GetLength() > 1e-09)
                                    ElementTransformUtils.MoveElement(host, ins.Id, delta.Origin);
                                if (wasPinned) ins.Pinned = true;
                                moved++;
                            }
                            catch (Exception ex)
                            {
                                problems.Add(Strings.ali() + info.Name + Strings.oZ() + ex.Message);
                            }
                        }
                    }
                }
                // The transaction is committed only if something moved; otherwise it is rolled
                // back and the host stays unchanged.
                if (moved > 0)
                    TxCheck.CommitOrThrow(t);
                else
                    TxCheck.RollBackIfOpen(t);
            }

            // The result names the chosen scheme and the moved count, adds the already-placed
            // count only when it is positive, and then any grouped problems.
            string movedText = Tr($"{Strings.BxM()}{PlacementLabel(plan.RepositionTo)}{Strings.Bxm()}{moved}{Strings.Tb()}",
                $"{Strings.BxN()}{PlacementLabel(plan.RepositionTo)}{Strings.Bxn()}{moved}");
            string alreadyText = alreadyPlaced <= 0
                ? ""
                : Tr($"{Strings.BxO()}{alreadyPlaced}{Strings.Tb()}", $"{Strings.Bxo()}{alreadyPlaced}");
            string result = movedText + alreadyText;
            if (problems.Count > 0)
                result = result + Strings.aC() + global::QUANOVIO.Shared.ReasonGroup.Text(problems, Strings.Cx(), 20);
            return result;
        }

        /// <summary>
        /// True when the file's scanned Nested list holds anything the plan would remove; it
        /// depends on the Kind strings assigned in ScanNested. Example: RemoveCad with one nested
        /// CAD import is enough, while RemoveBroken needs an entry flagged Broken.
        /// </summary>
        private static bool HasNestedWork(TopLinkInfo info, LinkCleanupPlan plan)
        {
            if (plan.RemoveRvt && info.Nested.Any(n => n.Kind == Strings.BXd())) return true;
            if (plan.RemoveCad && info.Nested.Any(n => n.Kind == Strings.BXE())) return true;
            if (plan.RemoveBroken && info.Nested.Any(n => n.Broken)) return true;
            if (plan.RemoveCoord && info.Nested.Any(n => n.Kind == Strings.BXe())) return true;
            return false;
        }

        /// <summary>Remove the planned kinds of links from an opened linked file.
        /// Returns the number of removals, or -1 when the commit failed.</summary>
        private static int CleanDocument(Document doc, LinkCleanupPlan plan, out string detail)
        {
            // Per-category counters; each Delete call that does not throw adds one.
            int rvtRemoved = 0;
            int cadRemoved = 0;
            int brokenRemoved = 0;
            using (Transaction t = new Transaction(doc, Strings.BxP()))
            {
                // QuietFailures is attached to the transaction, and its Error supplies the reason
                // below when the commit fails.
                global::QUANOVIO.Shared.QuietFailures quiet = global::QUANOVIO.Shared.QuietFailures.Attach(t);
                t.Start();
                // Types are listed before any deletion, so the loops below walk a fixed list.
                List<RevitLinkType> rvtTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList();

                // RemoveRvt deletes every Revit link type, broken ones included, so the
                // broken-only pass runs only when RemoveRvt is off.
                if (plan.RemoveRvt)
                {
                    foreach (RevitLinkType rlt in rvtTypes)
                    {
                        try { doc.Delete(rlt.Id); rvtRemoved++; } catch { }
                    }
                }
                else if (plan.RemoveBroken)
                {
                    // Only link types whose file cannot be found are deleted; types whose status
                    // cannot be read get the sentinel and are kept.
                    foreach (RevitLinkType rlt in rvtTypes.Where(x => StatusOf(x) == LinkedFileStatus.NotFound).ToList())
                    {
                        try { doc.Delete(rlt.Id); brokenRemoved++; } catch { }
                    }
                }

                // RemoveCad deletes all CAD link types and then every ImportInstance, linked or
                // imported. Each successful Delete counts, so a type and two instances still
                // present count 3; ids already removed by an earlier deletion fail the GetElement
                // check and are not counted.
                if (plan.RemoveCad)
                {
                    foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).ToElementIds().ToList())
                    {
                        try
                        {
                            if (doc.GetElement(id) != null) { doc.Delete(id); cadRemoved++; }
                        }
                        catch { }
                    }
                    foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).ToElementIds().ToList())
                    {
                        try
                        {
                            if (doc.GetElement(id) != null) { doc.Delete(id); cadRemoved++; }
                        }
                        catch { }
                    }
                }
                else if (plan.RemoveBroken)
                {
                    // Only CAD link types with a file reference whose status is NotFound are
                    // deleted; imports without a file are kept.
                    foreach (CADLinkType cad in new FilteredElementCollector(doc)
                        .OfClass(typeof(CADLinkType)).Cast<CADLinkType>().ToList())
                    {
                        try
                        {
                            ExternalFileReference efr = cad.GetExternalFileReference();
                            if (efr != null && efr.GetLinkedFileStatus() == LinkedFileStatus.NotFound)
                            {
                                doc.Delete(cad.Id);
                                brokenRemoved++;
                            }
                        }
                        catch { }
                    }
                }

                int coordRemoved = 0;
                // RemoveCoord deletes every coordination group; RemoveBroken alone deletes only
                // groups flagged missing.
                if (plan.RemoveCoord || plan.RemoveBroken)
                {
                    foreach (LinkGroup g in FindCoordinationLinks(doc))
                    {
                        if (!plan.RemoveCoord && !g.IsMissing) continue;
                        bool removed = false;
                        // Members are deleted before the owning type, each checked first because
                        // earlier deletions may already have removed it.
                        foreach (ElementId id in g.Members)
                        {
                            try
                            {
                                if (doc.GetElement(id) != null) { doc.Delete(id); removed = true; }
                            }
                            catch { }
                        }
                        try
                        {
                            if (g.OwnerId != ElementId.InvalidElementId && doc.GetElement(g.OwnerId) != null)
                            {
                                doc.Delete(g.OwnerId);
                                removed = true;
                            }
                        }
                        catch { }
                        // A group counts once if any of its members or its owner was deleted.
                        if (removed) coordRemoved++;
                    }
                }

                int total = rvtRemoved + cadRemoved + brokenRemoved + coordRemoved;
                // The transaction is committed only when something was removed; a failed commit
                // returns -1 with the reason in detail, so Execute closes the file unsaved.
                if (total > 0)
                {
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        detail = quiet.Error != null
                            ? Tr(Strings.Bxp(), Strings.BxQ()) + quiet.Error
                            : Tr(Strings.BXL(), Strings.BXl());
                        return -1;
                    }
                }
                else
                {
                    // Nothing was removed, so the transaction is rolled back and detail ends up
                    // empty, which makes Execute log a default message.
                    TxCheck.RollBackIfOpen(t);
                }

                // detail lists one part per non-zero counter, joined with the Strings.Bz
                // separator.
                List<string> parts = new List<string>();
                if (rvtRemoved > 0)
                    parts.Add(Tr($"{Strings.Bxq()}{rvtRemoved}{Strings.aHf()}", $"{Strings.BxR()}{rvtRemoved}{Strings.Bxr()}"));
                if (cadRemoved > 0)
                    parts.Add(Tr($"{Strings.arm()}{cadRemoved}{Strings.aHf()}", $"{Strings.BxR()}{cadRemoved}{Strings.Bxu()}"));
                if (brokenRemoved > 0)
                    parts.Add(Tr($"{Strings.BxV()}{brokenRemoved}{Strings.aHf()}", $"{Strings.BxR()}{brokenRemoved}{Strings.Bxv()}"));
                if (coordRemoved > 0)
                    parts.Add(Tr($"{Strings.BxW()}{coordRemoved}{Strings.aHf()}", $"{Strings.BxR()}{coordRemoved}{Strings.Bxw()}"));
                detail = string.Join(Strings.Bz(), parts);
                return total;
            }
        }

        /// <summary>Coordination-model links of a document, found through the API's
        /// id queries by reflection and grouped by their type.</summary>
        private static List<LinkGroup> FindCoordinationLinks(Document doc)
        {
            // Any exception ends the search and returns the groups collected so far, possibly
            // none.
            List<LinkGroup> result = new List<LinkGroup>();
            try
            {
                BuiltInCategory category;
                // The category is parsed from a name, so an enum value that is missing at run time
                // yields an empty list instead of a failure.
                if (!Enum.TryParse<BuiltInCategory>(Strings.BxY(), out category))
                    return result;
                ElementId contextId = new ElementId(category);
                // The service type is looked up by name in the assembly that defines Document;
                // when it is absent there are no groups.
                Type serviceType = typeof(Document).Assembly.GetType(Strings.Bxy());
                if (serviceType == null)
                    return result;

                // Calls a static method of that type by name with (Document, ElementId) and the
                // category id; a missing method or a result that is not a sequence of ElementId
                // gives an empty list.
                Func<string, List<ElementId>> invokeIdQuery = methodName =>
                {
                    IEnumerable<ElementId> ids = serviceType
                        .GetMethod(methodName, new[] { typeof(Document), typeof(ElementId) })
                        ?.Invoke(null, new object[] { doc, contextId }) as IEnumerable<ElementId>;
                    return ids == null ? new List<ElementId>() : ids.ToList();
                };
                // One query returns owner ids and the other member ids; they are grouped below.
                List<ElementId> ownerIds = invokeIdQuery(Strings.BxZ());
                List<ElementId> memberIds = invokeIdQuery(Strings.Bxz());

                // Groups are keyed by the value from ElementIdHelper.GetValue; owners from the
                // first query start as empty groups.
                Dictionary<long, LinkGroup> byOwner = new Dictionary<long, LinkGroup>();
                foreach (ElementId id in ownerIds)
                    byOwner[global::QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(id)] = new LinkGroup { OwnerId = id };
                foreach (ElementId id in memberIds)
                {
                    // A member joins the group of its type id. A member whose element or type
                    // cannot be read falls under InvalidElementId, and an owner missing from the
                    // first query gets a new group, so no member is dropped.
                    ElementId ownerId = ElementId.InvalidElementId;
                    try { ownerId = doc.GetElement(id)?.GetTypeId() ?? ElementId.InvalidElementId; } catch { }
                    long key = global::QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(ownerId);
                    LinkGroup group;
                    if (!byOwner.TryGetValue(key, out group))
                    {
                        group = new LinkGroup { OwnerId = ownerId };
                        byOwner[key] = group;
                    }
                    group.Members.Add(id);
                }

                foreach (LinkGroup g in byOwner.Values)
                {
                    // Parameters are read from the owner first, then from the first member.
                    Element primary = null;
                    Element fallback = null;
                    try { primary = g.OwnerId != ElementId.InvalidElementId ? doc.GetElement(g.OwnerId) : null; } catch { }
                    try { fallback = g.Members.Count > 0 ? doc.GetElement(g.Members[0]) : null; } catch { }

                    Func<BuiltInParameter, Parameter> getBuiltInParameter = bip =>
                    {
                        Parameter p = null;
                        try { p = primary?.get_Parameter(bip); } catch { }
                        // The first member is also tried when the owner's parameter exists but has
                        // no value.
                        if (p == null || !p.HasValue)
                        {
                            try { p = fallback?.get_Parameter(bip); } catch { }
                        }
                        return p;
                    };
                    Func<string, Parameter> getParameterByName = name =>
                    {
                        BuiltInParameter bip;
                        // Parameter names are parsed from strings; a name unknown to the running
                        // API gives null and the callers fall back.
                        if (!Enum.TryParse<BuiltInParameter>(name, out bip)) return null;
                        return getBuiltInParameter(bip);
                    };

                    // Display name: the parameter's string, else the owner's or the first member's
                    // name, else empty.
                    string displayName = getParameterByName(Strings.BYA())?.AsString();
                    if (displayName == null)
                        displayName = primary?.Name ?? fallback?.Name ?? "";
                    g.DisplayName = displayName;
                    g.Path = getParameterByName(Strings.BYa())?.AsString() ?? "";

                    Parameter loadedParam = getParameterByName(Strings.BYB());
                    // loaded stays null when the parameter is absent or not an integer; any
                    // non-zero integer counts as loaded.
                    bool? loaded = null;
                    try
                    {
                        if (loadedParam != null && loadedParam.StorageType == StorageType.Integer)
                            loaded = loadedParam.AsInteger() != 0;
                    }
                    catch { }

                    string path = g.Path ?? "";
                    // A path counts as relative when it starts with either of two prefixes or
                    // contains a marker string, compared without case.
                    g.IsRelativePath = path.StartsWith(Strings.la(), StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith(Strings.BYb(), StringComparison.OrdinalIgnoreCase)
                        || path.IndexOf(Strings.BYC(), StringComparison.OrdinalIgnoreCase) >= 0;
                    // A local path has a drive-letter form such as "C:\x", where character 1 is
                    // ':', or starts with the Strings.aa prefix; only such paths are checked on
                    // disk.
                    bool isLocalPath = !g.IsRelativePath && path.Length > 2
                        && (path[1] == ':' || path.StartsWith(Strings.aa()));
                    bool exists = false;
                    try { exists = isLocalPath && File.Exists(path); } catch { }

                    // State precedence: loaded wins; then a local path whose file is missing,
                    // which also marks the group missing so RemoveBroken deletes it; then
                    // explicitly unloaded; otherwise a relative-path label or an empty state.
                    if (loaded.GetValueOrDefault())
                    {
                        g.State = Tr(Strings.BXh(), Strings.BXI());
                    }
                    else if (isLocalPath && !exists)
                    {
                        g.State = Tr(Strings.BXi(), Strings.aye());
                        g.IsMissing = true;
                    }
                    else if (loaded == false)
                    {
                        g.State = Tr(Strings.BXJ(), Strings.BXj());
                    }
                    else
                    {
                        g.State = g.IsRelativePath ? Tr(Strings.BYc(), Strings.BYD()) : "";
                    }
                    // Groups with no members that are not known to be loaded get an extra suffix
                    // appended to whatever state was chosen.
                    if (g.Members.Count == 0 && !loaded.GetValueOrDefault())
                        g.State += Tr(Strings.BYd(), Strings.BYE());
                    result.Add(g);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns -1 when the status call throws; that value matches no named status, so callers
        /// treat the type as neither loaded nor missing.
        /// </summary>
        private static LinkedFileStatus StatusOf(RevitLinkType rlt)
        {
            try { return rlt.GetLinkedFileStatus(); }
            catch { return (LinkedFileStatus)(-1); }
        }

        /// <summary>
        /// Reports whether a non-link document with the same full path, compared without case, is
        /// open; relative and absolute spellings of one file match after GetFullPath.
        /// </summary>
        private static bool IsOpenInSession(UIApplication app, string path)
        {
            try
            {
                foreach (Document d in app.Application.Documents)
                {
                    // Documents loaded only as links are ignored.
                    if (d.IsLinked) continue;
                    string docPath = null;
                    try { docPath = d.PathName; } catch { }
                    // Documents without a saved path are skipped; a path that makes GetFullPath
                    // throw ends the search with false.
                    if (!string.IsNullOrEmpty(docPath)
                        && string.Equals(Path.GetFullPath(docPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// One coordination-model link. OwnerId is its type element or InvalidElementId, Members
        /// are the instance ids grouped under it, and the other fields are filled by
        /// FindCoordinationLinks for display and deletion.
        /// </summary>
        private class LinkGroup
        {
            public ElementId OwnerId;
            public bool IsRelativePath;
            public bool IsMissing;
            public List<ElementId> Members = new List<ElementId>();
            public string DisplayName = "";
            public string Path = "";
            public string State = "";
        }

        /// <summary>
        /// Deletes every warning so the transactions using it go on without prompts; errors are
        /// left to normal failure handling.
        /// </summary>
        private sealed class WarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                try
                {
                    foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                    {
                        if (f.GetSeverity() == FailureSeverity.Warning)
                            fa.DeleteWarning(f);
                    }
                }
                catch { }
                // Continue lets the transaction proceed once the warnings have been removed.
                return FailureProcessingResult.Continue;
            }
        }
    }
}
