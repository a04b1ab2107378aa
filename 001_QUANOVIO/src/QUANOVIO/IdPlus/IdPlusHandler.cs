/*
 * Runs the ID PLUS panel's Revit work on the API thread: the panel sets Action, SearchIdText and
 * SelectedItems, raises the external event, and Execute sends the call to one Do* method, then
 * resets Action. Search and selection build IdMatch rows by looking up an element id in the active
 * document and in every loaded link. Each row stores the element's bounds in host coordinates.
 * Later actions reuse those bounds and the stored dummy ids: they create or delete orange
 * DirectShape dummy boxes, zoom, set a 3D section box, or build a pink selection filter. Results
 * and messages go back only through the On* callbacks, never through return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IdPlus
{
    /// <summary>
    /// External-event handler for ID PLUS: runs the panel's Revit-API actions
    /// on the Revit API thread.
    /// </summary>
    public class IdPlusHandler : IExternalEventHandler
    {
        /// <summary>
        /// The operation for the next Execute call; Execute puts it back to None afterwards, so
        /// each raise of the event needs Action set again.
        /// </summary>
        public IdPlusAction Action { get; set; }
        /// <summary>
        /// Raw text typed by the user; DoSearch trims it and needs a whole number that fits in a
        /// long.
        /// </summary>
        public string SearchIdText { get; set; }
        /// <summary>
        /// Rows the panel has selected. The create, delete, zoom, section box, filter and PPA BOX
        /// actions read it, and they change DummyId on its items in place.
        /// </summary>
        public List<IdMatch> SelectedItems { get; set; } = new List<IdMatch>();

        /// <summary>Search results back to the command.</summary>
        public Action<List<IdMatch>> OnSearchDone { get; set; }
        /// <summary>(created, skipped) after dummy creation.</summary>
        public Action<int, int> OnDummiesCreated { get; set; }
        /// <summary>(removed) after dummy deletion.</summary>
        public Action<int> OnDummiesDeleted { get; set; }
        /// <summary>When true, REMOVE FILTER deletes the ID PLUS selection filters in every view (file-wide), not just from the active view.</summary>
        public bool DeleteFilterAllViews { get; set; }
        /// <summary>
        /// Message callbacks back to the panel; every call is null-conditional, so an action with
        /// no subscriber still runs and simply reports nothing.
        /// </summary>
        public Action<string> OnInfo { get; set; }
        public Action<string> OnError { get; set; }
        public Action<string> OnWarn { get; set; }
        /// <summary>Called when entering synchronous picking mode; window is hidden.</summary>
        public Action OnPickStart { get; set; }
        /// <summary>Called when leaving synchronous picking mode; window can return.</summary>
        public Action OnPickEnd { get; set; }

        /// <summary>
        /// Also written to DirectShape.ApplicationId on every dummy; DoDeleteDummies only deletes
        /// DirectShapes carrying this exact value.
        /// </summary>
        public const string AppId = "QUANOVIO.IdPlus";
        /// <summary>
        /// Filter name that SetPinkFilter creates and that DoDeleteFilter and SetPinkFilter look
        /// up; elements are matched by name only, so any filter the user gives this name is treated
        /// as an ID PLUS filter.
        /// </summary>
        public const string ObjFilterName = "ID PLUS Objects";
        public const string MatName = "IDPlus_Dummy";
        /// <summary>
        /// Smallest edge of a dummy box in Revit internal length units (feet), applied per axis by
        /// ExpandMinBox.
        /// </summary>
        private const double MinBoxDim = 0.5;

        public string GetName() => AppId;

        /// <summary>
        /// Called by Revit on the API thread when the external event is raised; this is the only
        /// place where the model may be changed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                // None, and any value with no case here, does nothing.
                switch (Action)
                {
                    case IdPlusAction.Search: DoSearch(app); break;
                    case IdPlusAction.CreateDummies: DoCreateDummies(app); break;
                    case IdPlusAction.DeleteDummies: DoDeleteDummies(app); break;
                    case IdPlusAction.Zoom: DoZoom(app); break;
                    case IdPlusAction.SectionBox: DoSectionBox(app); break;
                    case IdPlusAction.DeleteFilter: DoDeleteFilter(app); break;
                    case IdPlusAction.CreateObjectFilter: DoCreateObjectFilter(app); break;
                    case IdPlusAction.FromSelection: DoFromSelection(app); break;
                    case IdPlusAction.PpaBox: DoPpaBox(app); break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the chosen action ends up here as a message. A transaction
                // left open by the throw is rolled back when its using block disposes it.
                OnError?.Invoke(ex.Message);
            }
            finally
            {
                // Resetting in finally means a failed action is not repeated when the event is
                // raised again.
                Action = IdPlusAction.None;
            }
        }

        // --- Search -------------------------------------------------------

        private void DoSearch(UIApplication uiApp)
        {
            // Collects every match across all documents; the same id number can exist in the host
            // and in several links, so one search can return several rows.
            var results = new List<IdMatch>();
            var activeDoc = uiApp.ActiveUIDocument?.Document;
            if (activeDoc == null)
            {
                OnError?.Invoke(Lang.T("Aktiivista tiedostoa ei ole avoinna.", "Inga aktiva dokument är öppna."));
                return;
            }

            // A null text becomes "" and fails the parse; so do decimals and values outside the
            // long range.
            if (!long.TryParse((SearchIdText ?? "").Trim(), out long inId))
            {
                OnError?.Invoke(Lang.T("Syötä kokonaisluku (Element ID).", "Ange ett heltal (Element ID)."));
                return;
            }

            // active document: search by element id
            SearchDocument(activeDoc, inId, true, null, results);

            // linked documents: search by element id
            foreach (RevitLinkInstance link in new FilteredElementCollector(activeDoc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linkDoc = null;
                // An unloaded link can throw here or return null; either way that link is skipped
                // and the search goes on.
                try { linkDoc = link.GetLinkDocument(); } catch { /* link not loaded */ }
                if (linkDoc == null)
                    continue;
                // Passing the link instance lets SearchDocument move the found bounds into host
                // coordinates with that instance's transform.
                SearchDocument(linkDoc, inId, false, link, results);
            }

            // Called even with an empty list, so the panel can show "no results".
            OnSearchDone?.Invoke(results);
        }

        /// <summary>
        /// Builds result rows from what the user has selected: linked elements from the current
        /// selection, host elements from the selected ids, or linked elements picked interactively
        /// when neither gives anything.
        /// </summary>
        private void DoFromSelection(UIApplication uiApp)
        {
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document activeDoc = uiDoc?.Document;
            if (activeDoc == null)
            {
                OnError?.Invoke(Lang.T("Aktiivista tiedostoa ei ole avoinna.", "Inga aktiva dokument är öppna."));
                return;
            }

            var results = new List<IdMatch>();
            var refs = new List<Reference>();

            // references already selected when the user clicked IFC SELECTION
            try
            {
                // Only references into a link count here; a reference with an invalid
                // LinkedElementId points at a host element or at the link instance itself. The
                // surrounding catch makes a failing call leave refs empty.
                foreach (Reference r in uiDoc.Selection.GetReferences())
                    if (r != null && r.LinkedElementId != ElementId.InvalidElementId)
                        refs.Add(r);
            }
            catch { }

            // Stays true until a real host element (not a link instance) is found in the
            // selection; with it true and no linked references, interactive picking starts.
            bool hostSelected = true;
            foreach (ElementId id in uiDoc.Selection.GetElementIds())
            {
                Element el = activeDoc.GetElement(id);
                // A selected link instance is only the container, so it is neither searched nor
                // counted as a host selection.
                if (el == null || el is RevitLinkInstance)
                {
                    continue;
                }
                hostSelected = false;
                // The host element's own id is searched again through SearchDocument, so host rows
                // carry the same fields and bounds as typed-in searches.
                SearchDocument(activeDoc, ElementIdHelper.GetValue(id), true, null, results);
            }

            // Nothing useful pre-selected: let the user pick linked elements. Window is hidden while picking.
            if (refs.Count == 0 && hostSelected)
            {
                // The callbacks hide and then restore the panel window; each is guarded so a
                // failing UI callback cannot stop the pick or leave the pick state half done.
                try { OnPickStart?.Invoke(); } catch { }
                try
                {
                    // Blocks until the user finishes or presses Esc; ObjectType.LinkedElement
                    // limits picking to elements inside links.
                    var picked = uiDoc.Selection.PickObjects(ObjectType.LinkedElement, Lang.T("Valitse linkitetyt IFC-elementit.", "Välj länkade IFC-element."));
                    if (picked != null) refs.AddRange(picked);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* cancelled by user or ESC */ }
                finally
                {
                    // Runs after a cancel too, so the window comes back in every case.
                    try { OnPickEnd?.Invoke(); } catch { }
                }
            }

            foreach (Reference r in refs)
            {
                // In a linked reference ElementId is the link instance in the host, and
                // LinkedElementId is the element inside that link's document.
                var link = activeDoc.GetElement(r.ElementId) as RevitLinkInstance;
                Document linkDoc = null;
                try { linkDoc = link?.GetLinkDocument(); } catch { }
                if (linkDoc != null)
                    SearchDocument(linkDoc, ElementIdHelper.GetValue(r.LinkedElementId), false, link, results);
            }

            // No rows from host or link selection: the user gets a hint instead of an empty result
            // list.
            if (results.Count == 0)
            {
                OnInfo?.Invoke(Lang.T("Klikkaa ensin dokumentin osaa Revitin 3D-näkymässä ja paina sitten tätä napistä. (Valitsin on aju pienentynyt kokoon?)", "Klicka först på dokumentets del i Revits 3D-vy och tryck sedan på den här knappen. (Valet är ganska litet?)"));
                return;
            }

            OnSearchDone?.Invoke(results);
        }

        /// <summary>
        /// Adds one IdMatch when the id exists in doc. current marks the active document; otherwise
        /// link must be the instance doc was loaded through, because its transform is read.
        /// </summary>
        private void SearchDocument(Document doc, long inValue, bool current,
            RevitLinkInstance link, List<IdMatch> into)
        {
            Element match;
            // An id value the API rejects counts as "not found in this document" rather than an
            // error.
            try { match = doc.GetElement(ElementIdHelper.Create(inValue)); }
            catch { return; }
            if (match == null)
                return;

            // Host elements are already in host space; linked ones are moved by the instance's
            // total transform.
            Transform tr = current ? Transform.Identity : link.GetTotalTransform();
            // HostMin and HostMax stay null when the element has no model bounding box.
            GetHostMinMax(match, tr, out XYZ hostMin, out XYZ hostMax);

            into.Add(new IdMatch
            {
                SearchId = inValue,
                FileName = string.IsNullOrEmpty(doc.Title) ? Lang.T("(ei nimeä)", "(inget namn)") : doc.Title,
                IsCurrentFile = current,
                LinkInstanceId = current ? ElementId.InvalidElementId : link.Id,
                FoundElementId = match.Id,
                CategoryName = match.Category?.Name ?? "(ei nimeä)",
                ElementName = SafeElementName(match),
                HostMin = hostMin,
                HostMax = hostMax,
            });
        }

        /// <summary>
        /// Some elements throw on reading Name, so both an empty name and an exception give the
        /// placeholder text.
        /// </summary>
        private static string SafeElementName(Element e)
        {
            try { return string.IsNullOrEmpty(e.Name) ? "(ei nimeä)" : e.Name; }
            catch { return "(ei nimeä)"; }
        }

        /// <summary>Axis-aligned bounds of the element, transformed by the link transform (host space).</summary>
        private static void GetHostMinMax(Element e, Transform tr, out XYZ min, out XYZ max)
        {
            // Outputs start as null, so callers get nulls rather than stale points when there is
            // no bounding box.
            min = null; max = null;
            BoundingBoxXYZ bb = null;
            // A null view asks for the model bounding box, not one clipped to a view.
            try { bb = e.get_BoundingBox(null); } catch { }
            if (bb == null)
                return;

            // All eight corners are needed because a rotated transform can turn any corner into
            // the new extreme; two opposite corners would not be enough.
            XYZ[] corners =
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
            };
            // Start at the opposite limits so the first transformed corner sets every min and max.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            // lokaalin BoundingBoxin Transform pitää soveltaa ennen linkin transformia
            var localTr = bb.Transform ?? Transform.Identity;
            foreach (XYZ c in corners)
            {
                // Box-local transform first, then the link transform, then an axis-aligned
                // min/max. Example: box (0,0,0)-(2,1,1) in a link rotated 90 degrees about Z maps
                // (x,y) to (-y,x), so the host box becomes (-1,0,0)-(0,2,1).
                XYZ p = tr.OfPoint(localTr.OfPoint(c));
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            min = new XYZ(minX, minY, minZ);
            max = new XYZ(maxX, maxY, maxZ);
        }

        // --- Create dummies -----------------------------------------------

        private void DoCreateDummies(UIApplication uiApp)
        {
            // Needs an open active document; with none this throws and Execute reports the
            // message.
            Document doc = uiApp.ActiveUIDocument.Document;
            var selected = SelectedItems;

            // Drop stale dummy references from the selection (e.g. after UNDO) so
            // we re-create instead of silently emitting "0 uutta dummya".
            foreach (var m in selected.Where(m => m.HasDummy).ToList())
            {
                // A dummy id that no longer resolves (for example after Undo) is cleared, so the
                // row becomes a candidate again in the next step.
                if (doc.GetElement(m.DummyId) == null)
                {
                    m.DummyId = ElementId.InvalidElementId;
                    m.RaiseDummyChanged();
                }
            }

            // Only rows with host bounds and no live dummy are built. Rows that already have a
            // dummy are counted neither as created nor as skipped.
            var toCreate = selected.Where(m => m.HasBox && !m.HasDummy).ToList();
            // Rows with neither bounds nor dummy cannot get a box, so they go into the skipped
            // count up front.
            int preSkipped = selected.Count(m => !m.HasBox && !m.HasDummy);

            if (toCreate.Count == 0)
            {
                // The early exit opens no transaction, so the document gets no new material
                // either.
                OnDummiesCreated?.Invoke(0, preSkipped);
                return;
            }

            int created = 0;
            int skipped = preSkipped;

            using (Transaction tx = new Transaction(doc, "ID PLUS dummy-box"))
            {
                tx.Start();
                // Material lookup or creation must sit inside the open transaction, because
                // creating it changes the document.
                ElementId matId = EnsureDummyMaterial(doc);

                foreach (IdMatch item in toCreate)
                {
                    // Each row has its own try, so one failing box adds to skipped and does not
                    // stop the remaining rows in the same transaction.
                    try
                    {
                        Solid solid = CreateBoxSolid(item.HostMin, item.HostMax, matId);
                        if (solid == null)
                        {
                            skipped++;
                            continue;
                        }

                        // Dummies go into the Generic Model category; DoZoom and IsDummyCatHidden
                        // check that category's visibility for this reason.
                        DirectShape ds = DirectShape.CreateElement(doc,
                            new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = AppId;
                        // Ties the dummy back to its source file name and searched id, separated
                        // by a pipe.
                        ds.ApplicationDataId = $"{item.FileName}|{item.SearchId}";
                        ds.SetShape(new List<GeometryObject> { solid });
                        // Setting the name is best effort; a failure there does not cancel a dummy
                        // whose shape is already set.
                        try { ds.Name = $"ID PLUS -dummy {item.SearchId}"; } catch { }

                        Parameter cm = ds.get_Parameter(
                            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        // The same file|id tag is also written into the instance Comments
                        // parameter when that parameter exists and can be written.
                        if (cm != null && !cm.IsReadOnly)
                            cm.Set($"ID PLUS: {item.FileName}|{item.SearchId}");

                        // The row now holds the live dummy id; RaiseDummyChanged lets the panel
                        // refresh that row.
                        item.DummyId = ds.Id;
                        item.RaiseDummyChanged();
                        created++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }
                // All dummies of one call are committed together as a single undo step.
                TxCheck.CommitOrThrow(tx);
            }

            OnDummiesCreated?.Invoke(created, skipped);
        }

        /// <summary>
        /// Builds a closed box solid: a rectangle at the bottom height z0 pushed straight up along
        /// Z by the padded height, with the given material on its faces.
        /// </summary>
        private Solid CreateBoxSolid(XYZ min, XYZ max, ElementId materialId)
        {
            double x0 = min.X, y0 = min.Y, z0 = min.Z;
            double x1 = max.X, y1 = max.Y, z1 = max.Z;

            // Pad every axis to the minimum size so thin elements still give a
            // visible box.
            ExpandMinBox(ref x0, ref x1);
            // Example: z from 1.0 to 1.2 is only 0.2 thick, so it becomes 0.85 to 1.35 around
            // centre 1.1, and the extrusion height is 0.5 instead of 0.2.
            ExpandMinBox(ref y0, ref y1);
            ExpandMinBox(ref z0, ref z1);

            XYZ p1 = new XYZ(x0, y0, z0);
            XYZ p2 = new XYZ(x1, y0, z0);
            XYZ p3 = new XYZ(x1, y1, z0);
            XYZ p4 = new XYZ(x0, y1, z0);

            // The four lines run corner to corner in order, so the loop closes end to start as a
            // single outline, as the extrusion needs.
            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p4));
            loop.Append(Line.CreateBound(p4, p1));

            double height = z1 - z0;
            // Faces take the dummy material; the invalid graphics style id leaves the style at its
            // default.
            SolidOptions opts = new SolidOptions(materialId, ElementId.InvalidElementId);
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { loop }, XYZ.BasisZ, height, opts);
        }

        /// <summary>
        /// Widens a range to MinBoxDim around its own centre and leaves wider ranges unchanged, so
        /// a box can only grow and its centre never moves.
        /// </summary>
        private static void ExpandMinBox(ref double min, ref double max)
        {
            if (max - min >= MinBoxDim)
                return;
            double center = (min + max) / 2.0;
            min = center - MinBoxDim / 2.0;
            max = center + MinBoxDim / 2.0;
        }

        /// <summary>
        /// Returns the id of the first material named MatName, or creates one; the caller must have
        /// a transaction open.
        /// </summary>
        private ElementId EnsureDummyMaterial(Document doc)
        {
            Material existing = new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => m.Name == MatName);
            if (existing != null)
                return existing.Id;

            // Colour and transparency are set only when the material is first created; an existing
            // material with this name is reused as it is.
            ElementId newId = Material.Create(doc, MatName);
            var mat = doc.GetElement(newId) as Material;
            if (mat != null)
            {
                mat.Color = new Autodesk.Revit.DB.Color(0xFF, 0x8C, 0x00);
                // Revit transparency runs from 0 to 100, so 70 leaves the dummies mostly
                // see-through.
                mat.Transparency = 70;
            }
            return newId;
        }

        // --- Delete dummies -----------------------------------------------

        /// <summary>
        /// Delete the ID PLUS dummies of the selected rows. Dummies are looked
        /// up among the DirectShapes carrying the ID PLUS application id.
        /// </summary>
        private void DoDeleteDummies(UIApplication uiApp)
        {
            // Needs an open active document; otherwise the access throws and Execute reports it.
            Document doc = uiApp.ActiveUIDocument.Document;
            // Numeric values of the dummy ids held by the selected rows, kept in a set for the
            // filter below.
            var knownIds = new HashSet<long>(
                SelectedItems.Where(m => m.HasDummy).Select(m => ElementIdHelper.GetValue(m.DummyId)));
            // A known id is deleted only if it still resolves to a DirectShape tagged with AppId,
            // so elements without this tag are never removed here.
            List<ElementId> toDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(e => e.ApplicationId == AppId && knownIds.Contains(ElementIdHelper.GetValue(e.Id)))
                .Select(e => e.Id)
                .ToList();

            int numImageParts = 0;
            if (toDelete.Count > 0)
            {
                using (Transaction tx = new Transaction(doc, "ID PLUS poista dummy"))
                {
                    tx.Start();
                    doc.Delete(toDelete);
                    // The reported number is how many ids were given to Delete.
                    numImageParts = toDelete.Count;
                    TxCheck.CommitOrThrow(tx);
                }
            }

            // keep the panel list in step with the model
            foreach (var m in SelectedItems)
            {
                m.DummyId = ElementId.InvalidElementId;
                m.RaiseDummyChanged();
            }

            OnDummiesDeleted?.Invoke(numImageParts);
        }

        // --- Zoom ---------------------------------------------------------

        private void DoZoom(UIApplication uiApp)
        {
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            var ids = new List<ElementId>();
            // Prefers the real host element for host rows; any other row uses its dummy. Each id
            // must still resolve in the document, so deleted elements are left out.
            foreach (IdMatch m in SelectedItems)
            {
                if (m.IsCurrentFile && m.FoundElementId != null && m.FoundElementId != ElementId.InvalidElementId
                    && uiDoc.Document.GetElement(m.FoundElementId) != null)
                    ids.Add(m.FoundElementId);
                else if (m.HasDummy && uiDoc.Document.GetElement(m.DummyId) != null)
                    ids.Add(m.DummyId);
            }
            ids = ids.Distinct().ToList();

            // A linked row with bounds but no dummy cannot be selected, so the view is fitted
            // around the union of all rows that have bounds instead.
            if (SelectedItems.Any(m => !m.IsCurrentFile && !m.HasDummy && m.HasBox))
            {
                // keskitetään IFC-laatikkoon
                var boxed = SelectedItems.Where(m => m.HasBox).ToList();
                XYZ bmin = new XYZ(boxed.Min(m => m.HostMin.X), boxed.Min(m => m.HostMin.Y), boxed.Min(m => m.HostMin.Z));
                XYZ bmax = new XYZ(boxed.Max(m => m.HostMax.X), boxed.Max(m => m.HostMax.Y), boxed.Max(m => m.HostMax.Z));
                // Padding is 30% of the union's diagonal but at least 3. Example: diagonal 20
                // gives 6, diagonal 5 gives 1.5 which is raised to 3.
                double pad = Math.Max(3.0, 0.3 * bmin.DistanceTo(bmax));

                // Elements that can be selected are still highlighted before the rectangle zoom.
                if (ids.Count > 0)
                    uiDoc.Selection.SetElementIds(ids);

                // Success ends the action here; a false result falls through to the element-based
                // zoom below.
                if (Zoom(uiDoc, bmin - new XYZ(pad, pad, pad), bmax + new XYZ(pad, pad, pad)))
                {
                    OnInfo?.Invoke(Lang.T($"{boxed.Count} kpl näkyvissä. Filtteri paikaltaan omassa koordinaatistossaan.", $"Synlig: {boxed.Count} st. Filtret på plats i egna koordinatsystemet."));
                    return;
                }
                // no matching open UIView (non-active view): fall back to the default zoom.
            }

            // Linked rows with no dummy, reported next to the shown count.
            int noDummy = SelectedItems.Count(m => !m.IsCurrentFile && !m.HasDummy);

            if (ids.Count == 0)
            {
                OnInfo?.Invoke(noDummy > 0 ? Lang.T("Valitulla osalla ei ole IFC-dummy-laatikkoa. Luo ensin dummyt (valitse + LUO DUMMYT).", "Den valda delen har ingen IFC-dummy-låda. Skapa först dummyn (välj + SKAPA DUMMY).") : Lang.T("Ei näytettävää kohdetta. Etsi ensin haun osa.", "Inget objekt att visa. Sök först efter sökdelen."));
                return;
            }

            // ShowElements brings the ids into view, and setting the selection first keeps them
            // highlighted.
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
            // Dummies are Generic Models, so a view that hides that category would show nothing;
            // the user gets a warning instead of the count.
            if (SelectedItems.Any(m => !m.IsCurrentFile && m.HasDummy) && IsDummyCatHidden(uiDoc.Document.ActiveView))
                WarnDummyHiddenByFilter();
            else
                OnInfo?.Invoke(noDummy > 0
                    ? Lang.T($"{ids.Count} kpl näkyvissä, ilman dummyt {noDummy} pkl", $"Synlig: {ids.Count} st, utan dummy {noDummy} st")
                    : Lang.T($"{ids.Count} kpl näkyvissä. Filtteri paikaltaan omassa koordinaatistossaan.", $"Synlig: {ids.Count} st. Filtret på plats i egna koordinatsystemet."));
        }

        /// <summary>
        /// True only when the active view hides the Generic Model category; a null view or a
        /// throwing call counts as not hidden.
        /// </summary>
        private static bool IsDummyCatHidden(View v)
        {
            if (v == null) return false;
            try { return v.GetCategoryHidden(new ElementId(BuiltInCategory.OST_GenericModel)); }
            catch { return false; }
        }

        /// <summary>
        /// Sends the three parts of the hidden-dummy hint as one warning message.
        /// </summary>
        private void WarnDummyHiddenByFilter()
        {
            OnWarn?.Invoke(
                Lang.T("Dummy ei näy: näkymän Showing-filtteri ID PLUS Objects piilottaa yleisen mallin. ",
                        "Dummyn synns i inte: vyns Showing-filter ID PLUS Objects dolder den allmänna modellen. ")
                    + Lang.T("Dummy on poistettu ID PLUS Hide pois, mutta Show ja Hide pois jättöperiaatteita ei muuteta. Tällöin näkymästä itsestään on palautettavissa Hide pois ID PLUS Objects filtteristä yleisen mallin rasti tai alkuperäinen Showing-rasti näkymässä.",
                        "Dummyn har avtagits från Hide pois i ID PLUS, men inte Show och Hide som uteslutningsprincipen. Då kan du själv från vyn återställa kryssen Hide pois för den allmänna modellen i filtret ID PLUS, eller ursprungliga Showing i vyn.")
                    + Lang.T(" ID PLUS Objects -filtteri poistetaan myös näkymästä yllä olevalla REMOVE FILTER tai REMOVE ALL FILTERS.",
                        " ID PLUS Objects-filtret tas också bort från vyn med REMOVE FILTER eller REMOVE ALL FILTERS ovan."));
        }

        // --- Box coloring -------------------------------------------------

        /// <summary>
        /// PPA BOX: hands the found elements of the selected rows (link instance
        /// id, element id) to the scene manager, which sets up the PPA BOX view filter.
        /// </summary>
        private void DoPpaBox(UIApplication uiApp)
        {
            // A null selection is treated as empty and leads to the "select at least one row"
            // error.
            var sel = SelectedItems ?? new List<IdMatch>();
            // Only rows with a real found element take part; bounds and dummies play no role here.
            var Flagged = sel.Where(m => m.FoundElementId != null && m.FoundElementId != ElementId.InvalidElementId).ToList();
            if (Flagged.Count == 0)
            {
                OnError?.Invoke(Lang.T("Valitse vähintään yksi PPA BOX -elementtirivi.", "Välj minst en PPA BOX -elementrad."));
                return;
            }
            // Each pair is (link instance id, element id); -1 marks an element in the host
            // document.
            var placed = Flagged.Select(m => new KeyValuePair<long, long>(
                m.IsCurrentFile ? -1L : ElementIdHelper.GetValue(m.LinkInstanceId), ElementIdHelper.GetValue(m.FoundElementId))).ToList();
            // A non-null string is an error message from SceneManager and ends the action without
            // the success message.
            string ppaErr = SceneManager.SetPpaBoxFilterForView(uiApp, placed);
            if (ppaErr != null) { OnError?.Invoke(ppaErr); return; }
            OnInfo?.Invoke(Lang.T($"PPA BOX -valinta luotu, näkyvissä vaaleanpunaisena {Flagged.Count} PPA BOX -elementtiä", $"PPA BOX-valet skapat, synliga rosa {Flagged.Count} PPA BOX-element"));
        }

        // --- Section box (3D view only) -----------------------------------

        private void DoSectionBox(UIApplication uiApp)
        {
            // Needs an open active document; otherwise the access throws and Execute reports it.
            Document doc = uiApp.ActiveUIDocument.Document;
            View3D view = doc.ActiveView as View3D;
            if (view == null)
            {
                OnInfo?.Invoke(Lang.T("Rajauslaatikko onnistuu vain 3D-näkymässä.", "Sektionsboxen fungerar bara i 3D-vyn."));
                return;
            }
            // Template views are refused before any transaction starts.
            if (view.IsTemplate)
            {
                OnInfo?.Invoke(Lang.T("Näkymämalli ei kelpaa.", "En vymall är inte giltig."));
                return;
            }

            // ID PLUS boxes are in host coordinates (HostMin/Max already
            // transformed by the link instance transform at search time);
            // other elements use their bounding box.
            var extents = new List<KeyValuePair<XYZ, XYZ>>();
            // Collected alongside the extents so the view can pan to the elements once the box is
            // set.
            var visible = new List<ElementId>();   // elements to show in the view after setting the box
            foreach (IdMatch m in SelectedItems)
            {
                // Host rows use their stored bounds when they have them, otherwise the element's
                // current bounding box. Either way the element goes into the list of elements to
                // show.
                if (m.IsCurrentFile && m.FoundElementId != null && m.FoundElementId != ElementId.InvalidElementId)
                {
                    if (m.HasBox)
                    {
                        extents.Add(new KeyValuePair<XYZ, XYZ>(m.HostMin, m.HostMax));
                    }
                    else
                    {
                        Element el = doc.GetElement(m.FoundElementId);
                        BoundingBoxXYZ bb = null;
                        try { bb = el?.get_BoundingBox(null); } catch { }
                        if (bb != null) AddTransformedCorners(bb, extents);
                    }
                    visible.Add(m.FoundElementId);
                    continue;
                }
                if (m.HasBox)
                {
                    extents.Add(new KeyValuePair<XYZ, XYZ>(m.HostMin, m.HostMax));
                    // The dummy is shown only if it still exists, but its row's stored bounds
                    // still count toward the box.
                    if (m.HasDummy && doc.GetElement(m.DummyId) != null) visible.Add(m.DummyId);
                }
                else if (m.HasDummy)
                {
                    // box search has nothing, but a dummy was created before: box around it
                    Element el = doc.GetElement(m.DummyId);
                    BoundingBoxXYZ bb = null;
                    try { bb = el?.get_BoundingBox(null); } catch { }
                    if (bb != null) { AddTransformedCorners(bb, extents); visible.Add(m.DummyId); }
                }
            }

            // Linked rows with no dummy and no bounds add nothing to the box and are reported
            // separately.
            int noBox = SelectedItems.Count(m => !m.IsCurrentFile && !m.HasDummy && !m.HasBox);
            if (extents.Count == 0)
            {
                OnInfo?.Invoke(noBox > 0 ? Lang.T("Valitulla osalla ei ole IFC-dummy-laatikkoa. Luo ensin dummyt (valitse + LUO DUMMYT).", "Den valda delen har ingen IFC-dummy-låda. Skapa först dummyn (välj + SKAPA DUMMY).") : Lang.T("Ei kohdetta. Etsi ensin haun osa.", "Inget objekt. Sök först efter sökdelen."));
                return;
            }
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            // Union of all extents, min from the Key corners and max from the Value corners, each
            // checked per axis.
            foreach (var ext in extents)
            {
                minX = Math.Min(minX, ext.Key.X); minY = Math.Min(minY, ext.Key.Y); minZ = Math.Min(minZ, ext.Key.Z);
                maxX = Math.Max(maxX, ext.Value.X); maxY = Math.Max(maxY, ext.Value.Y); maxZ = Math.Max(maxZ, ext.Value.Z);
            }

            int partCount = extents.Count;
            // Fixed margin of 2 internal units on every side. Example: union (0,0,0)-(10,4,3)
            // gives a section box of (-2,-2,-2)-(12,6,5).
            const double pad = 2.0;
            var box = new BoundingBoxXYZ
            {
                Min = new XYZ(minX - pad, minY - pad, minZ - pad),
                Max = new XYZ(maxX + pad, maxY + pad, maxZ + pad)
            };
            // Setting the box and turning it on are view changes, so both need a transaction, and
            // they are committed together.
            using (Transaction tx = new Transaction(doc, "ID PLUS rajauslaatikko"))
            {
                tx.Start();
                view.SetSectionBox(box);
                view.IsSectionBoxActive = true;
                TxCheck.CommitOrThrow(tx);
            }

            if (visible.Count > 0)
                uiApp.ActiveUIDocument.ShowElements(visible);        // show and pan

            // nothing to show: zoom onto the section box instead
            if (visible.Count == 0)
                Zoom(uiApp.ActiveUIDocument, box.Min, box.Max);

            OnInfo?.Invoke(noBox > 0 ? Lang.T($"Rajauslaatikko {partCount} kpl, ei asetettu {noBox} kpl:lle (ei dummy)", $"Sektionsbox på {partCount} st, ej satt på {noBox} st (ej dummy)") : Lang.T($"Rajauslaatikko {partCount} kpl", $"Sektionsbox på {partCount} st"));
        }

        /// <summary>Zoom the open UI view of the active view onto the rectangle; false if there is none.</summary>
        private static bool Zoom(UIDocument uiDoc, XYZ a, XYZ b)
        {
            // Any failure, including no UI view open for the active view, gives false so the
            // caller can fall back.
            try
            {
                UIView active = uiDoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uiDoc.ActiveView.Id);
                if (active == null) return false;
                active.ZoomAndCenterRectangle(a, b);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds one axis-aligned extent for a bounding box after applying its own transform. Unlike
        /// GetHostMinMax there is no link transform, because only host elements and dummies are
        /// passed in.
        /// </summary>
        private static void AddTransformedCorners(BoundingBoxXYZ bb, List<KeyValuePair<XYZ, XYZ>> into)
        {
            Transform tr = bb.Transform ?? Transform.Identity;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            double[] xs = { bb.Min.X, bb.Max.X };
            double[] ys = { bb.Min.Y, bb.Max.Y };
            double[] zs = { bb.Min.Z, bb.Max.Z };

            // The three nested loops visit the eight corner combinations once each.
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                    {
                        XYZ p = tr.OfPoint(new XYZ(x, y, z));
                        minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                        maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
                    }

            into.Add(new KeyValuePair<XYZ, XYZ>(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ)));
        }

        // --- Filtteri - poisto / luonti ------------------------------------

        /// <summary>Remove the ID PLUS filters from the active view, or delete them
        /// file-wide when <see cref="DeleteFilterAllViews"/> is set.</summary>
        private void DoDeleteFilter(UIApplication uiApp)
        {
            // Needs an open active document; otherwise the access throws and Execute reports it.
            Document doc = uiApp.ActiveUIDocument.Document;
            var targets = new List<FilterElement>();
            // Both selection filters and parameter filters count as targets when they carry the ID
            // PLUS name.
            targets.AddRange(new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement))    // the ID PLUS selection filters
                .Cast<FilterElement>().Where(e => e.Name == ObjFilterName));
            targets.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))   // parameter filters with the ID PLUS name
                .Cast<FilterElement>().Where(e => e.Name == ObjFilterName));

            if (targets.Count == 0)
            {
                OnInfo?.Invoke(Lang.T(
                       "ID PLUS -filtteriä ei ole ID PLUS-filtteriluettelossa. Try dummy linkosasssa, SKAPA DUMMY. Nykyinen tila on alkutila.",
                       "Det finns inget ID PLUS-filter i listan med ID PLUS-filter. Testa du med dummy för en länk via  SKAPA DUMMY. Det nuvarande läget är ursprungsläget."));
                return;
            }

            // Deleting the filter elements removes them from every view that used them, in a
            // single transaction.
            if (DeleteFilterAllViews)
            {
                using (Transaction tx = new Transaction(doc, "ID PLUS poista filtterit kaikista näkymistä"))
                {
                    tx.Start();
                    doc.Delete(targets.Select(t => t.Id).ToList());
                    TxCheck.CommitOrThrow(tx);
                }
                OnInfo?.Invoke(Lang.T(
                       "ID PLUS -filtterit poistettu KAIKISTA näkymistä. Valinta palautui alkuperäiseen järjestykseensä piilotuksineen.",
                       "ID PLUS-filter bort från ALLA vyer. Valbarheten återställdes till sin ursprungliga ordning med döljningar."));
                return;
            }

            // Otherwise the filters stay in the document and are only taken off the active view.
            View activeView = doc.ActiveView;
            int removed = 0;
            using (Transaction tx = new Transaction(doc, "ID PLUS poista filtterit näkymästä"))
            {
                tx.Start();
                foreach (FilterElement t in targets)
                {
                    // Only filters actually applied to this view are removed and counted; a null
                    // active view removes nothing.
                    if (activeView != null && activeView.GetFilters().Contains(t.Id))
                    {
                        activeView.RemoveFilter(t.Id);
                        removed++;
                    }
                }
                TxCheck.CommitOrThrow(tx);
            }

            // A zero count means no ID PLUS filter was applied to this view.
            OnInfo?.Invoke(removed > 0
                ? Lang.T(
                       "ID PLUS -suodatin poistettu tältä näkymältä. Valinta palautui alkuperäiseen järjestykseensä.",
                       "ID PLUS-filtret bort från den här vyn. Valbarheten återställdes till sin ursprungliga ordning.")
                : Lang.T(
                       "Tässä näkymässä ei ollut ID PLUS -suodatinta. Aiemmat ID PLUS näkymäsuodatinmallit poistettiin.",
                       "Den här vyn hade inget ID PLUS-filter. Tidigare ID PLUS-vyfiltermallar togs bort."));
        }

        /// <summary>Create a selection filter for these elements and apply it to this view (if the view allows overrides).</summary>
        private void DoCreateObjectFilter(UIApplication uiApp)
        {
            // Needs an open active document; otherwise the access throws and Execute reports it.
            Document doc = uiApp.ActiveUIDocument.Document;
            View view = doc.ActiveView;

            // current file: take the FoundElementId; linked file: take the created dummy id.
            // Linked rows without a dummy are counted as not found.
            var filterIds = new List<ElementId>();
            int notFoundCount = 0;
            foreach (IdMatch m in SelectedItems)
            {
                // Host rows add their element only while it still exists. A host row whose element
                // is gone is simply left out and not counted as not found.
                if (m.IsCurrentFile)
                {
                    if (m.FoundElementId != null && m.FoundElementId != ElementId.InvalidElementId
                        && doc.GetElement(m.FoundElementId) != null)
                        filterIds.Add(m.FoundElementId);
                }
                else if (m.HasDummy && doc.GetElement(m.DummyId) != null)
                {
                    filterIds.Add(m.DummyId);
                }
                else
                {
                    notFoundCount++;
                }
            }
            // Duplicate ids are removed before building the filter, since several rows can point
            // to the same element or dummy.
            filterIds = filterIds.Distinct().ToList();

            if (filterIds.Count == 0)
            {
                OnInfo?.Invoke(notFoundCount > 0
                    ? Lang.T($"Valituista {notFoundCount} osalla ei ole IFC-elementtiä, el. esim. dummyä. Luo ensin dummyt (valitse + LUO DUMMYT) tai liitä dokumentti (närvmälla IFC-osan \"HAE missä\").", $"Av de valda har {notFoundCount} delar inget IFC-element, t.ex. dummy. Skapa först dummyt (välj + SKAPA DUMMY) eller anslut dokumentet (med musen reva IFC-delen ramen \"SÖK var\").")
                    : Lang.T("Ei elementtejä, joilla luoda filtteri. Etsi elementit ensin hakutoiminnolla.", "Inga element att skapa filter för. Leta först upp elementen med sökfunktionen."));
                return;
            }

            // Replaces any earlier filter with this name, so the view shows only the current
            // selection.
            SetPinkFilter(doc, view, ObjFilterName, filterIds);

            string msg = Lang.T($"Nyt näkyvissä {filterIds.Count} ID PLUS valintaelementtiä. Istuvat elementit ja dummet ovat alkuperäisellä paikallansa omissa dokumenteissaan ja koordinaateissaan.", $"Nu {filterIds.Count} ID PLUS-urvalselement synliga. Elementen och dummearna sitter på sina ursprungliga platser i sina egna dokument och koordinater.");
            if (notFoundCount > 0)
                msg += Lang.T($" IFC-osaelementtiä ei näytetä, koska {notFoundCount} kpl ei löytynyt. Luo ensin dummyt + LUO DUMMYT.", $" IFC-delelement visas inte, för att {notFoundCount} st inte hittades. Skapa först dummyt + SKAPA DUMMY.");
            OnInfo?.Invoke(msg);
        }

        /// <summary>Replaces the selection filters named <paramref name="name"/> with one holding these ids, shown pink
        /// in the view (if the view allows overrides). ID+'s object filter and the viewer's PPA BOX use it.</summary>
        internal static void SetPinkFilter(Document doc, View view, string name, List<ElementId> ids)
        {
            // Deleting, recreating and styling the filter happen in one transaction, so they are
            // undone together.
            using (Transaction tx = new Transaction(doc, "ID PLUS valintasuodatin"))
            {
                tx.Start();

                // remove any existing ID PLUS filters, then recreate one selection filter
                // so the current view always reflects exactly the current selection.
                var oldFilters = new List<ElementId>();
                oldFilters.AddRange(new FilteredElementCollector(doc).OfClass(typeof(SelectionFilterElement)).Cast<FilterElement>().Where(e => e.Name == name).Select(e => e.Id));
                oldFilters.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<FilterElement>().Where(e => e.Name == name).Select(e => e.Id));
                // Deleting the old filters also takes them off every view they were applied to,
                // not only this one.
                if (oldFilters.Count > 0)
                    doc.Delete(oldFilters);

                // The new filter is created and filled even when the view below cannot take
                // overrides, so it exists in the document either way.
                SelectionFilterElement filter = SelectionFilterElement.Create(doc, name);
                filter.SetElementIds(ids);

                // A null view, or one that does not allow overrides (for example one controlled by
                // a template), gets no filter or colouring.
                if (view != null && view.AreGraphicsOverridesAllowed())
                {
                    if (!view.GetFilters().Contains(filter.Id))
                        view.AddFilter(filter.Id);

                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    var pink = new Autodesk.Revit.DB.Color(0xFF, 0x00, 0xFF);
                    ogs.SetProjectionLineColor(pink);
                    ogs.SetSurfaceForegroundPatternColor(pink);
                    ogs.SetCutForegroundPatternColor(pink);
                    // The first solid fill pattern found is used. If the document has none, only
                    // the colours are set, and surfaces keep their default pattern.
                    FillPatternElement solid = new FilteredElementCollector(doc)
                        .OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>()
                        .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
                    if (solid != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(solid.Id);
                        ogs.SetCutForegroundPatternId(solid.Id);
                    }

                    view.SetFilterOverrides(filter.Id, ogs);
                    // Makes sure elements matched by the filter are visible and not hidden by the
                    // filter.
                    view.SetFilterVisibility(filter.Id, true);
                }

                TxCheck.CommitOrThrow(tx);
            }
        }
    }
}
