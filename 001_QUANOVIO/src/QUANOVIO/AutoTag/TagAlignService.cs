/*
 * Computes new head positions for tags and text notes in one view and writes them back inside
 * Revit transactions. Each public operation calls TryPrepare to get the owner view and its origin,
 * right and up directions. Collect then projects every head onto that plane as U/V coordinates in
 * a TagSample. The operation fills TargetU/TargetV, and ApplyTo or ApplyLanding turns the U/V
 * difference back into a model displacement. Leader ends come from the bounding boxes of tagged
 * elements, including elements in linked models, or from room, space and area centers. The
 * outcome's Total, Moved, Skipped and Error are filled along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoTag;

/// <summary>Calcula y reordena las posiciones de cabeza de etiquetas seleccionadas en la vista activa.</summary>
public static class TagAlignService
{
    /// <summary>
    /// Property name read by reflection in LinkedRoomCenter; if the tag's runtime type has no such
    /// property, the linked center is simply null.
    /// </summary>
    private const string LinkedIdProperty = "LinkedSpatialElementId";

    /// <summary>Alinea/ordena cabezas de etiqueta siguiendo el operador y las opciones.</summary>
    public static TagAlignOutcome Align(Document doc, List<Element> elems, TagAlignOptions o)
    {
        var outcome = new TagAlignOutcome();
        // TryPrepare rejects an empty selection or a single element and sets outcome.Error, so
        // every early return carries a readable reason.
        if (!TryPrepare(doc, elems, outcome, out var view, out var origin, out var right, out var up))
            return outcome;

        // Elements whose head position can't be read are dropped, so the count can fall below the
        // selection size. Independent tags get the bounds of what they tag only when leaders are
        // enabled.
        var items = Collect(doc, view, origin, right, up, elems, o.EnableLeader);
        if (items.Count < 2)
        {
            outcome.Error = Lang.T("Se necesitan al menos 2 etiquetas.", "At least 2 tags are required.");
            return outcome;
        }

        // Spacing scales with the view scale, using 100 when the scale is not positive. At scale
        // 100: wm ≈ 1.148, tagW ≈ 5.741, rowH ≈ 1.608 and colW ≈ 6.316.
        double sc = view.Scale > 0 ? view.Scale : 100;
        double wm = 0.011482939632545932 * sc;
        double tagW = wm * 5d;
        double rowH = wm * 1.4;
        double colW = tagW * 1.1;
        int n = items.Count;

        // Targets start at the current head, so an operation that sets only one axis leaves the
        // other coordinate unchanged.
        foreach (var it in items) { it.TargetU = it.AxisU; it.TargetV = it.AxisV; }

        // These extremes come from head coordinates, not tag boxes. Left snaps to the smallest U
        // and top to the largest V, because V grows along the view's up direction.
        double minU = items.Min(i => i.AxisU), maxU = items.Max(i => i.AxisU),
               minV = items.Min(i => i.AxisV), maxV = items.Max(i => i.AxisV);

        switch (o.Op)
        {
            case TagOp.AlignLeft:
                foreach (var it in items) it.TargetU = minU;
                break;
            case TagOp.AlignRight:
                foreach (var it in items) it.TargetU = maxU;
                break;
            case TagOp.AlignCenterH:
                double cu = (minU + maxU) / 2;
                foreach (var it in items) it.TargetU = cu;
                break;
            case TagOp.AlignTop:
                foreach (var it in items) it.TargetV = maxV;
                break;
            case TagOp.AlignBottom:
                foreach (var it in items) it.TargetV = minV;
                break;
            case TagOp.AlignMiddleV:
                double cv = (minV + maxV) / 2;
                foreach (var it in items) it.TargetV = cv;
                break;
            // Heads keep their order along U and are spaced evenly between the two outermost ones;
            // U = 0, 1, 10 becomes 0, 5, 10. n is at least 2 here, so n − 1 is never zero.
            case TagOp.DistributeH:
            {
                var ord = items.OrderBy(i => i.AxisU).ToList();
                double a0 = ord.First().AxisU, a1 = ord.Last().AxisU;
                for (int k = 0; k < n; k++)
                    ord[k].TargetU = n > 1 ? a0 + (a1 - a0) * k / (n - 1) : ord[k].AxisU;
                // Distribute operations apply and return here, so the Zigzag option never affects
                // them.
                ApplyTo(doc, right, up, items, o.EnableLeader, outcome);
                return outcome;
            }
            case TagOp.DistributeV:
            {
                // Same as the horizontal case on V; V = 0, 3, 9 becomes 0, 4.5, 9.
                var ord = items.OrderBy(i => i.AxisV).ToList();
                double b0 = ord.First().AxisV, b1 = ord.Last().AxisV;
                for (int k = 0; k < n; k++)
                    ord[k].TargetV = n > 1 ? b0 + (b1 - b0) * k / (n - 1) : ord[k].AxisV;
                ApplyTo(doc, right, up, items, o.EnableLeader, outcome);
                return outcome;
            }
        }

        // Zigzag: desplaza una de cada dos etiquetas ya alineadas para que no se solapen.
        if (o.Zigzag)
        {
            // "Vertical" means the operation fixed V. Those tags are ordered along U and shifted
            // in V by rowH, while U-aligned tags are ordered along V and shifted in U by colW.
            bool vertical = o.Op == TagOp.AlignTop || o.Op == TagOp.AlignMiddleV || o.Op == TagOp.AlignBottom;
            var z = vertical
                ? items.OrderBy(i => i.AxisU).ToList()
                : items.OrderBy(i => i.AxisV).ToList();
            for (int k = 0; k < z.Count; k++)
            {
                // Top, bottom, left and right shift only odd positions; with four tags, the 2nd
                // and 4th move one step off the line. Middle and center shift every tag half a
                // step, even indices one way and odd the other, so the pattern stays centered.
                bool off = (k % 2 == 1);
                switch (o.Op)
                {
                    case TagOp.AlignTop:      if (off) z[k].TargetV -= rowH; break;
                    case TagOp.AlignBottom:   if (off) z[k].TargetV += rowH; break;
                    case TagOp.AlignMiddleV:  z[k].TargetV += (off ? .5 : -.5) * rowH; break;
                    case TagOp.AlignLeft:     if (off) z[k].TargetU += colW; break;
                    case TagOp.AlignRight:    if (off) z[k].TargetU -= colW; break;
                    case TagOp.AlignCenterH:  z[k].TargetU += (off ? .5 : -.5) * colW; break;
                }
            }
        }

        // For an operation not handled above, targets still equal the current heads, so this pass
        // only reapplies the leader setting.
        ApplyTo(doc, right, up, items, o.EnableLeader, outcome);
        return outcome;
    }

    /// <summary>Reparte las cabezas en columnas y filas fuera del contorno común, según el lado
    /// (derecha / izquierda / arriba / abajo) en que quedan respecto al centro del conjunto.</summary>
    public static TagAlignOutcome Spread(Document doc, List<IndependentTag> tags, TagAlignOptions o)
    {
        var outcome = new TagAlignOutcome();
        if (!TryPrepare(doc, tags, outcome, out var view, out var origin, out var right, out var up))
            return outcome;

        // Leaders are forced on for collection, so independent tags get tagged-element bounds to
        // sort and place by. o.EnableLeader still decides the leader state when applying.
        var items = Collect(doc, view, origin, right, up, tags, enableLeader: true);
        if (items.Count < 2)
        {
            outcome.Error = Lang.T("Se necesitan al menos 2 etiquetas.", "At least 2 tags are required.");
            return outcome;
        }

        double sc = view.Scale > 0 ? view.Scale : 100;
        double wm = 0.011482939632545932 * sc;
        double tagW = wm * 5d;
        double rowH = wm * 1.4;
        double colW = tagW * 1.1;
        double gap = tagW * 1.5;
        // A tag's position for sorting and side selection is its tagged element's center when
        // known, otherwise its head.
        Func<TagSample, double> uOf = i => i.HasBounds ? i.CenterU : i.AxisU;
        Func<TagSample, double> vOf = i => i.HasBounds ? i.CenterV : i.AxisV;

        // The envelope covers tagged boxes where available and heads elsewhere. Columns and rows
        // are placed gap (1.5 × tagW) outside it.
        double minU = items.Min(i => i.HasBounds ? i.MinU : i.AxisU), maxU = items.Max(i => i.HasBounds ? i.MaxU : i.AxisU),
               minV = items.Min(i => i.HasBounds ? i.MinV : i.AxisV), maxV = items.Max(i => i.HasBounds ? i.MaxV : i.AxisV);
        double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;

        var posR = new List<TagSample>();
        var posL = new List<TagSample>();
        var posU = new List<TagSample>();
        var posD = new List<TagSample>();

        foreach (var it in items)
        {
            // Each tag goes to the side of its larger offset from the envelope center. Ties go
            // left/right, and a zero offset counts as positive. With the center at (0,0), an item
            // at (3,−1) goes to the right column and one at (1,−4) to the bottom row.
            double duU = uOf(it) - cu, duV = vOf(it) - cv;
            if (Math.Abs(duU) >= Math.Abs(duV)) { if (duU >= 0) posR.Add(it); else posL.Add(it); }
            else { if (duV >= 0) posU.Add(it); else posD.Add(it); }
        }

        // Every item lands in exactly one of the four lists, so the Place calls overwrite every
        // target set here.
        foreach (var it in items) { it.TargetU = it.AxisU; it.TargetV = it.AxisV; }
        PlaceColumn(posR, maxU + gap);
        PlaceColumn(posL, minU - gap);
        PlaceRow(posU, maxV + gap);
        PlaceRow(posD, minV - gap);

        ApplyTo(doc, right, up, items, o.EnableLeader, outcome);
        return outcome;

        // Sorting by descending V keeps the top-to-bottom order, and the stack is centered on cv.
        // Three tags with rowH 1.6 get V = cv+1.6, cv and cv−1.6.
        void PlaceColumn(List<TagSample> column, double u)
        {
            var sorted = column.OrderByDescending(vOf).ToList();
            double top = cv + (sorted.Count - 1) * rowH / 2d;
            for (int k = 0; k < sorted.Count; k++)
            {
                sorted[k].TargetU = u;
                sorted[k].TargetV = top - k * rowH;
            }
        }

        // Sorting by ascending U keeps the left-to-right order, and the row is centered on cu in
        // steps of colW. Two tags with colW 6 get U = cu−3 and cu+3.
        void PlaceRow(List<TagSample> row, double v)
        {
            var sorted = row.OrderBy(uOf).ToList();
            double left = cu - (sorted.Count - 1) * colW / 2d;
            for (int k = 0; k < sorted.Count; k++)
            {
                sorted[k].TargetV = v;
                sorted[k].TargetU = left + k * colW;
            }
        }
    }

    /// <summary>Ordena/empareja las etiquetas seleccionadas en la vista activa. Las etiquetas
    /// se ordenan según la posición del elemento etiquetado y se asignan a los huecos actuales
    /// de las cabezas ordenados por la misma clave.</summary>
    public static TagAlignOutcome OrderMatch(Document doc, List<IndependentTag> tags, TagAlignOptions o)
    {
        var outcome = new TagAlignOutcome();
        if (!TryPrepare(doc, tags, outcome, out var view, out var origin, out var right, out var up))
            return outcome;

        var items = Collect(doc, view, origin, right, up, tags, enableLeader: true);
        int n = items.Count;
        if (n < 2)
        {
            outcome.Error = Lang.T("Se necesitan al menos 2 etiquetas.", "At least 2 tags are required.");
            return outcome;
        }

        // Sources are ordered by the position of what they tag, via these functions. Destinations
        // are ordered by current head positions.
        Func<TagSample, double> cU = i => i.HasBounds ? i.CenterU : i.AxisU;
        Func<TagSample, double> cV = i => i.HasBounds ? i.CenterV : i.AxisV;
        double meanU = items.Average(i => i.AxisU);
        double meanV = items.Average(i => i.AxisV);
        // These are sums of squared head offsets from the mean along each axis. The larger one
        // chooses the sorting axis, and a tie selects U.
        double mvU = items.Sum(i => (i.AxisU - meanU) * (i.AxisU - meanU));
        double mvV = items.Sum(i => (i.AxisV - meanV) * (i.AxisV - meanV));
        double gridStep = 0.25;
        // Orden por el eje de mayor dispersión de las cabezas.
        bool vertPca = (mvV > mvU);
        // Band rounds v/step to the nearest integer, so coordinates about 0.25 apart share a band
        // and are then ordered by the other axis. 0.10 → 0, 0.30 → 1, 0.37 → 1.
        static long Band(double v, double step) => (long)Math.Floor(v / step + .5);
        // In vertical mode, sources go by V band ascending, then U ascending. Otherwise they go by
        // U band ascending, then V descending.
        var srcIx = vertPca
            ? Enumerable.Range(0, n).OrderBy(k => Band(cV(items[k]), gridStep)).ThenBy(k => cU(items[k])).ToList()
            : Enumerable.Range(0, n).OrderBy(k => Band(cU(items[k]), gridStep)).ThenByDescending(k => cV(items[k])).ToList();
        // Destination slots are the current heads, sorted the same way without banding.
        var dstIx = vertPca
            ? Enumerable.Range(0, n).OrderBy(k => items[k].AxisV).ThenBy(k => items[k].AxisU).ToList()
            : Enumerable.Range(0, n).OrderBy(k => items[k].AxisU).ThenByDescending(k => items[k].AxisV).ToList();

        // Only the source order flips, so the first tagged element receives the last slot.
        if (o.Reverse) srcIx.Reverse();

        foreach (var it in items) { it.TargetU = it.AxisU; it.TargetV = it.AxisV; } // restablece antes de recolocar
        // The k-th tag in source order takes the k-th slot. Every item is exactly one source and
        // one destination, so heads are permuted among the existing positions.
        for (int k = 0; k < n; k++)
        {
            var src = items[srcIx[k]];
            var dst = items[dstIx[k]];
            src.TargetU = dst.AxisU;
            src.TargetV = dst.AxisV;
        }
        ApplyTo(doc, right, up, items, o.EnableLeader, outcome);
        return outcome;
    }

    /// <summary>Activa el leader de cada etiqueta y lo lleva al elemento etiquetado o a la
    /// habitación, con un codo intermedio calculado según el ángulo de las opciones.</summary>
    public static TagAlignOutcome Landing(Document doc, List<Element> elems, TagAlignOptions o)
    {
        var outcome = new TagAlignOutcome();
        if (!TryPrepare(doc, elems, outcome, out var view, out var origin, out var right, out var up))
            return outcome;

        var items = Collect(doc, view, origin, right, up, elems, enableLeader: true);
        if (items.Count < 1)
        {
            outcome.Error = Lang.T("Se necesitan al menos 2 etiquetas.", "At least 2 tags are required.");
            return outcome;
        }

        // A single transaction turns leaders on, regenerates, then writes ends and elbows and
        // nudges spatial tags. CommitOrThrow finishes it.
        using (Transaction tx = new(doc, "⚏ Armar etiquetas fuera de vista"))
        {
            tx.Start();
            SuppressWarnings(tx);
            foreach (var it in items)
            {
                // Independent tags with an anchor get a leader with a free end so the end can be
                // placed at the anchor. Spatial tags get a leader only when a room point is known.
                // Other tags keep their current leader state.
                if (it.Tag != null && it.LeaderAnchor != null)
                {
                    try { it.Tag.HasLeader = true; } catch { }
                    try { it.Tag.LeaderEndCondition = LeaderEndCondition.Free; } catch { }
                    continue;
                }
                if (it.SpTag != null && it.RoomPoint != null)
                {
                    try { it.SpTag.HasLeader = true; } catch { }
                }
            }

            // Regeneration applies the leader changes above to the model before ApplyLanding
            // writes ends and elbows.
            doc.Regenerate();
            ApplyLanding(doc, origin, right, up, items, o, outcome);
            NudgeSpatialTags(doc, right, items);
            TxCheck.CommitOrThrow(tx);
        }
        return outcome;
    }

    private static void ApplyLanding(Document doc, XYZ origin, XYZ right, XYZ up,
                                     List<TagSample> items, TagAlignOptions o, TagAlignOutcome outcome)
    {
        // dir flips the side to which the elbow's horizontal run points.
        int dir = o.LandingReverse ? -1 : 1;
        foreach (var it in items)
        {
            XYZ target; double u, v;
            if (it.SpTag != null)
            {
                // Etiqueta de espacio: el destino lo fija la Room (ancla interior) o el leaderEnd existente.
                XYZ pt = (!o.PinRoomInside ? (it.LeaderEnd ?? it.RoomPoint) : (it.RoomPoint ?? it.LeaderEnd));
                if (pt == null) { outcome.Skipped++; outcome.Reasons.Add(Lang.T($"{it.Element.Id}: supervisa el habitable ni el leader donde aterrizar.", $"{it.Element.Id}: the spaces or the leader where to land are missing.")); continue; }
                // The landing point keeps the head's Z.
                target = new XYZ(pt.X, pt.Y, it.Position.Z);
                u = (target - origin).DotProduct(right); v = (target - origin).DotProduct(up);
            }
            else
            {
                // The anchor falls back to the tag's existing leader end, which is null when the
                // tag has no leader.
                XYZ anchor = it.LeaderAnchor ?? GetTagLeaderEnd(it.Tag);
                if (it.Tag == null || anchor == null) { outcome.Skipped++; outcome.Reasons.Add(Lang.T($"{it.Element.Id}: supervisa la entidad o la ubicación donde aterrizar.", $"{it.Element.Id}: the tag or the landing point is missing.")); continue; }
                target = anchor;
                // With a tagged box, the U/V of the box center from Collect is used; otherwise the
                // anchor itself is projected.
                if (it.LeaderAnchor != null)
                {
                    u = it.CenterU; v = it.CenterV;
                }
                else
                {
                    u = (anchor - origin).DotProduct(right); v = (anchor - origin).DotProduct(up);
                }
            }

            double headU = it.AxisU, headV = it.AxisV, elbowU, elbowV;
            // An angle of 0 or less puts the elbow halfway between head and target in the view
            // plane.
            if (o.LandingAngleDeg <= 0)
            {
                elbowU = (headU + u) / 2d;
                elbowV = (headV + v) / 2d;
            }
            else
            {
                // run = |dv| / tan((180 − angle)°). With angle 60 and dv 3: tan(120°) ≈ −1.732, so
                // run ≈ −1.732. An angle of 90 or more gives run 0.
                double dv = v - headV;
                double ang = 180d - o.LandingAngleDeg;
                double run = o.LandingAngleDeg >= 90 ? 0d : Math.Abs(dv) / Math.Tan(ang * Math.PI / 180d);
                // Diagonal-from-tag puts the elbow at the target's V, run away from the head in U.
                // Otherwise the elbow stays at the head's V, run back from the target's U.
                if (o.LandingDiagFromTag)
                {
                    elbowU = headU + dir * run;
                    elbowV = v;
                }
                else
                {
                    elbowU = u - dir * run;
                    elbowV = headV;
                }
            }
            // The elbow is rebuilt in model space relative to the head's Position, so it shares
            // the head's Z.
            XYZ elbow = it.Position + right.Multiply(elbowU - headU) + up.Multiply(elbowV - headV);
            SetLeader(it.Element, target, elbow);
            outcome.Moved++;
        }
    }

    /// <summary>Mueve 1 mm ida y vuelta las etiquetas de espacio para que Revit redibuje su leader.</summary>
    private static void NudgeSpatialTags(Document doc, XYZ right, List<TagSample> items)
    {
        // The two moves cancel, so the tag's net position is unchanged. A failing tag is ignored
        // and the loop continues.
        XYZ step = right.Multiply(0.0032808398950131233);
        foreach (var it in items)
        {
            if (it.SpTag == null) continue;
            try
            {
                ElementTransformUtils.MoveElement(doc, it.SpTag.Id, step);
                ElementTransformUtils.MoveElement(doc, it.SpTag.Id, step.Negate());
            }
            catch { }
        }
    }

    /// <summary>
    /// Independent tags set end and elbow per tagged reference. Spatial tags set leader, end and
    /// elbow each in its own try, so one failure does not stop the rest. Other element kinds are
    /// left untouched.
    /// </summary>
    private static void SetLeader(Element el, XYZ end, XYZ elbow)
    {
        if (el is IndependentTag tag)
        {
            SetTagLeader(tag, end, elbow);
            return;
        }
        if (el is SpatialElementTag sp)
        {
            try { sp.HasLeader = true; } catch { }
            try { sp.LeaderEnd = end; } catch { }
            try { sp.LeaderElbow = elbow; } catch { }
        }
    }

    /// <summary>Lleva el leaderEnd de cada etiqueta de espacio al centro de su habitación,
    /// a la cota de la cabeza.</summary>
    public static TagAlignOutcome PinRoomAnchors(Document doc, List<Element> elems)
    {
        var outcome = new TagAlignOutcome();
        // Only spatial tags from the selection are used. Unlike TryPrepare, this needs no owner
        // view and accepts a single tag.
        var sptags = elems?.OfType<SpatialElementTag>().ToList() ?? new List<SpatialElementTag>();
        outcome.Total = sptags.Count;
        if (sptags.Count == 0) { outcome.Error = Lang.T("No hay etiquetas de espacio.", "No spatial tags."); return outcome; }

        using (Transaction tx = new(doc, "Anclar leaders a habitaciones"))
        {
            tx.Start();
            SuppressWarnings(tx);
            foreach (var sp in sptags)
            {
                try
                {
                    // CenterOf returns null when the tag resolves to no space; that tag is counted
                    // as skipped.
                    XYZ center = CenterOf(ResolveSpace(sp));
                    if (center == null) { outcome.Skipped++; continue; }
                    double z;
                    // The leader end takes the head's height; if the head can't be read, it takes
                    // the center's Z.
                    try { z = sp.TagHeadPosition.Z; }
                    catch { z = center.Z; }
                    sp.HasLeader = true;
                    sp.LeaderEnd = new XYZ(center.X, center.Y, z);
                    outcome.Moved++;
                }
                catch
                {
                    // Any failure on one tag counts as skipped and the loop goes on to the
                    // remaining tags.
                    outcome.Skipped++;
                }
            }
            TxCheck.CommitOrThrow(tx);
        }
        return outcome;
    }

    /// <summary>Resuelve el <see cref="SpatialElement"/> de una etiqueta: Room, Space o Area.</summary>
    private static SpatialElement ResolveSpace(SpatialElementTag el)
    {
        // Spatial tag kinds other than these three resolve to null.
        if (el is RoomTag rt) return rt.Room;
        if (el is SpaceTag st) return st.Space;
        if (el is AreaTag at) return at.Area;
        return null;
    }

    /// <summary>Punto de ubicación del espacio; si no está dentro de la habitación, el centro de su caja.</summary>
    private static XYZ CenterOf(SpatialElement s)
    {
        if (s == null) return null;
        try
        {
            // Without a location point, the bounding box center is used. A room whose point lies
            // outside its boundary also falls back to the box center; spaces and areas keep their
            // point. A failing room check keeps the point.
            XYZ pt = (s.Location as LocationPoint)?.Point;
            if (pt == null) return BoundingBoxCenter(s);
            try
            {
                if (s is Room room && !room.IsPointInRoom(pt)) pt = BoundingBoxCenter(s);
            }
            catch { }
            return pt ?? BoundingBoxCenter(s);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Centro de la habitación de un modelo vinculado, transformado al documento anfitrión.</summary>
    private static XYZ LinkedRoomCenter(Document doc, SpatialElementTag sp)
    {
        try
        {
            // The property is read by reflection. Null is returned when it is missing, not a
            // LinkElementId, or points to no link instance.
            var linkId = sp.GetType().GetProperty(LinkedIdProperty)?.GetValue(sp, null) as LinkElementId;
            if (linkId == null || linkId.LinkInstanceId == ElementId.InvalidElementId) return null;
            var link = doc.GetElement(linkId.LinkInstanceId) as RevitLinkInstance;
            XYZ center = CenterOf(link?.GetLinkDocument()?.GetElement(linkId.LinkedElementId) as SpatialElement);
            // The center is found in the link's coordinates and mapped into the host document
            // through the link's total transform.
            return center == null ? null : link.GetTotalTransform().OfPoint(center);
        }
        catch
        {
            return null;
        }
    }

    private static XYZ GetTagLeaderEnd(IndependentTag tag)
    {
        if (tag == null) return null;
        try
        {
            // Returns null without a leader. Otherwise it returns the first tagged reference whose
            // leader end can be read, skipping references that throw.
            if (!tag.HasLeader) return null;
            foreach (var r in tag.GetTaggedReferences())
            {
                try { return tag.GetLeaderEnd(r); }
                catch { }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static XYZ BoundingBoxCenter(Element el)
    {
        try
        {
            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            // Uses the model bounding box (no view) and returns the midpoint of its Min and Max.
            if (bb != null) return (bb.Min + bb.Max).Multiply(0.5);
        }
        catch { }
        return null;
    }

    private static XYZ GetHeadPosition(Element el)
    {
        // Only these three kinds have a head; any other element returns null and is dropped in
        // Collect.
        if (el is IndependentTag tag) return tag.TagHeadPosition;
        if (el is SpatialElementTag sp) return sp.TagHeadPosition;
        if (el is TextNote note) return note.Coord;
        return null;
    }

    private static bool TryMoveHead(Document doc, Element el, XYZ oldPos, XYZ newPos)
    {
        try
        {
            // Independent tag heads and text notes are set directly. A spatial tag is moved as a
            // whole by the difference; a null old position or zero delta still reports success
            // without moving.
            if (el is IndependentTag tag)
            {
                tag.TagHeadPosition = newPos;
                return true;
            }
            if (el is SpatialElementTag sp)
            {
                XYZ delta = oldPos != null ? newPos - oldPos : null;
                if (delta != null && !delta.IsZeroLength()) ElementTransformUtils.MoveElement(doc, sp.Id, delta);
                return true;
            }
            if (el is TextNote note)
            {
                note.Coord = newPos;
                return true;
            }
        }
        catch { }
        return false;
    }

    private static bool TryPrepare(Document doc, IReadOnlyList<Element> elems, TagAlignOutcome outcome,
                                   out View view, out XYZ origin, out XYZ right, out XYZ up)
    {
        view = null;
        origin = right = up = null;
        // Total records the selection size even if Collect later drops elements.
        if (elems == null || elems.Count == 0)
        {
            outcome.Error = Lang.T("No hay elementos seleccionados.", "No elements selected.");
            return false;
        }
        if (elems.Count < 2)
        {
            outcome.Error = Lang.T("Se necesitan al menos 2 elementos.", "At least 2 elements are required.");
            return false;
        }
        outcome.Total = elems.Count;
        // The first element's owner view supplies the projection frame used for all elements.
        view = doc.GetElement(elems[0].OwnerViewId) as View;
        if (view == null)
        {
            outcome.Error = Lang.T("No se pudo determinar la vista.", "Could not determine the view.");
            return false;
        }
        // A point p maps to U = (p − origin)·right and V = (p − origin)·up. With origin at 0,
        // right (1,0,0) and up (0,1,0), head (5,2,0) gives U 5, V 2.
        origin = view.Origin;
        right = view.RightDirection;
        up = view.UpDirection;
        return true;
    }

    private static List<TagSample> Collect(Document doc, View view, XYZ origin, XYZ right, XYZ up,
                                           IEnumerable<Element> elems, bool enableLeader)
    {
        var list = new List<TagSample>();
        foreach (var el in elems)
        {
            XYZ head;
            try { head = GetHeadPosition(el); }
            catch { continue; }
            if (head == null) continue;

            var s = new TagSample
            {
                Element = el,
                Position = head,
                AxisU = (head - origin).DotProduct(right),
                AxisV = (head - origin).DotProduct(up)
            };

            // The tagged corners are projected to a rectangle in the view plane. LeaderAnchor is
            // the mean of the corners: for a box's 8 corners that is the box center, and for a
            // single location point it is the point itself.
            if (enableLeader && el is IndependentTag tag)
            {
                var corners = GetTaggedCorners(tag, doc, view);
                if (corners != null && corners.Length > 0)
                {
                    double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
                    XYZ sum = XYZ.Zero;
                    foreach (var c in corners)
                    {
                        double cu = (c - origin).DotProduct(right);
                        double cv = (c - origin).DotProduct(up);
                        if (cu < u0) u0 = cu;
                        if (cu > u1) u1 = cu;
                        if (cv < v0) v0 = cv;
                        if (cv > v1) v1 = cv;
                        sum += c;
                    }
                    s.CenterU = (u0 + u1) / 2d;
                    s.CenterV = (v0 + v1) / 2d;
                    s.MinU = u0;
                    s.MaxU = u1;
                    s.MinV = v0;
                    s.MaxV = v1;
                    s.LeaderAnchor = sum.Divide(corners.Length);
                    s.HasBounds = true;
                }
            }
            else if (el is SpatialElementTag sp)
            {
                // The center comes from the host space first, then from a linked room. LeaderEnd
                // is recorded only when the tag already has a leader.
                s.RoomPoint = CenterOf(ResolveSpace(sp)) ?? LinkedRoomCenter(doc, sp);
                try { s.LeaderEnd = sp.HasLeader ? sp.LeaderEnd : null; }
                catch { s.LeaderEnd = null; }
                // For spatial tags, "bounds" means just the room point: the center is set and
                // MinU..MaxV stay at their default of 0.
                if (s.RoomPoint != null)
                {
                    s.LeaderAnchor = s.RoomPoint;
                    s.CenterU = (s.RoomPoint - origin).DotProduct(right);
                    s.CenterV = (s.RoomPoint - origin).DotProduct(up);
                    s.HasBounds = true;
                }
            }
            list.Add(s);
        }
        return list;
    }

    private static void SuppressWarnings(Transaction tx)
    {
        try
        {
            // The preprocessor deletes warnings from this transaction; if installing it fails, the
            // transaction keeps its default failure handling.
            FailureHandlingOptions opts = tx.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(new FailureWarningSuppressor());
            tx.SetFailureHandlingOptions(opts);
        }
        catch { }
    }

    /// <summary>Lleva cada etiqueta/nota a su posición de destino (TargetU, TargetV) y
    /// ajusta su leader según la opción.</summary>
    private static void ApplyTo(Document doc, XYZ right, XYZ up,
                                List<TagSample> items, bool enableLeader, TagAlignOutcome outcome)
    {
        using (Transaction tx = new(doc, "Alinear/ordenar etiquetas"))
        {
            tx.Start();
            SuppressWarnings(tx);
            foreach (var it in items)
            {
                // The whole spatial tag is moved by the in-plane displacement, and it counts as
                // moved even when the displacement is zero.
                if (it.Element is SpatialElementTag sp)
                {
                    try { sp.HasLeader = enableLeader; } catch { }
                    XYZ newPos = it.Position + right.Multiply(it.TargetU - it.AxisU) + up.Multiply(it.TargetV - it.AxisV);
                    XYZ disp = newPos - it.Position;
                    try
                    {
                        if (!disp.IsZeroLength()) ElementTransformUtils.MoveElement(doc, sp.Id, disp);
                        it.Position = newPos;
                        outcome.Moved++;
                    }
                    catch
                    {
                        outcome.Skipped++;
                    }
                    continue;
                }

                var tag = it.Tag;
                if (tag != null)
                {
                    if (enableLeader)
                    {
                        try { tag.HasLeader = true; } catch { }
                        // A free end lets the second pass put the end at the anchor; without an
                        // anchor the end stays attached.
                        try { tag.LeaderEndCondition = it.LeaderAnchor != null ? LeaderEndCondition.Free : LeaderEndCondition.Attached; }
                        catch { }
                    }
                    else
                    {
                        try { tag.HasLeader = false; } catch { }
                    }
                }

                // The head moves by the target offset along right and up. With right (1,0,0),
                // AxisU 2 and TargetU 5, the head moves 3 along X.
                XYZ newHead = it.Position + right.Multiply(it.TargetU - it.AxisU) + up.Multiply(it.TargetV - it.AxisV);
                if (TryMoveHead(doc, it.Element, it.Position, newHead))
                {
                    it.Position = newHead;
                    outcome.Moved++;
                }
                else outcome.Skipped++;
            }

            // Regeneration makes the moved heads and leader settings current before the second
            // pass writes leader ends and elbows.
            doc.Regenerate();
            foreach (var it in items)
            {
                if (it.Element is SpatialElementTag sp)
                {
                    if (enableLeader && it.RoomPoint != null)
                    {
                        // The end sits over the room point at the tag's new head height.
                        try { sp.LeaderEnd = new XYZ(it.RoomPoint.X, it.RoomPoint.Y, it.Position.Z); }
                        catch { }
                    }
                }
                else if (enableLeader && it.Tag != null && it.LeaderAnchor != null)
                {
                    SetTagLeaderWithMidElbow(it.Tag, it.LeaderAnchor, it.Position);
                }
            }
            NudgeSpatialTags(doc, right, items);
            TxCheck.CommitOrThrow(tx);
        }
    }

    private static void SetTagLeaderWithMidElbow(IndependentTag tag, XYZ end, XYZ head)
    {
        // The elbow is the midpoint of end and head; end (0,0,0) and head (4,2,0) give an elbow at
        // (2,1,0).
        SetTagLeader(tag, end, (end + head).Multiply(0.5));
    }

    private static void SetTagLeader(IndependentTag tag, XYZ end, XYZ elbow)
    {
        try
        {
            // End and elbow are written for every tagged reference, each call in its own try, so a
            // reference that rejects one value still gets the other.
            IList<Reference> refs = tag.GetTaggedReferences();
            if (refs == null) return;
            foreach (var r in refs)
            {
                try { tag.SetLeaderEnd(r, end); } catch { }
                try { tag.SetLeaderElbow(r, elbow); } catch { }
            }
        }
        catch { }
    }

    /// <summary>Esquinas de la caja del primer elemento etiquetado que la tenga.</summary>
    private static XYZ[] GetTaggedCorners(IndependentTag tag, Document doc, View view)
    {
        try
        {
            // References are tried first, then local element ids. The first element that yields
            // corners wins, and null means none did.
            IList<Reference> refs = tag.GetTaggedReferences();
            if (refs != null)
            {
                foreach (var r in refs)
                {
                    var pts = GetReferenceCorners(doc, view, r);
                    if (pts != null && pts.Length != 0) return pts;
                }
            }
            ISet<ElementId> ids = tag.GetTaggedLocalElementIds();
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    var pts = GetElementCorners(doc.GetElement(id), view);
                    if (pts != null && pts.Length != 0) return pts;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static XYZ[] GetReferenceCorners(Document doc, View view, Reference r)
    {
        try
        {
            // For a linked element, the box is read from the link document with no view, because
            // the host view is not in that document. The corners are then mapped into host
            // coordinates.
            if (r.LinkedElementId != null && r.LinkedElementId != ElementId.InvalidElementId)
            {
                var link = doc.GetElement(r.ElementId) as RevitLinkInstance;
                Document linkDoc = link?.GetLinkDocument();
                Element linked = linkDoc?.GetElement(r.LinkedElementId);
                XYZ[] pts = GetElementCorners(linked, null);
                if (pts == null || link == null) return null;
                Transform t = link.GetTotalTransform();
                var result = new XYZ[pts.Length];
                for (int k = 0; k < pts.Length; k++) result[k] = t.OfPoint(pts[k]);
                return result;
            }
            return GetElementCorners(doc.GetElement(r.ElementId), view);
        }
        catch
        {
            return null;
        }
    }

    private static XYZ[] GetElementCorners(Element el, View view)
    {
        if (el == null) return null;
        BoundingBoxXYZ bb = null;
        try
        {
            // The view-specific box is tried first, then the model box, then the location point as
            // a one-corner result.
            if (view != null) bb = el.get_BoundingBox(view);
        }
        catch { }
        if (bb == null)
        {
            try { bb = el.get_BoundingBox(null); }
            catch { }
        }
        if (bb != null) return BoxCorners(bb).ToArray();
        try
        {
            XYZ pt = (el.Location as LocationPoint)?.Point;
            if (pt != null) return new[] { pt };
        }
        catch { }
        return null;
    }

    private static IEnumerable<XYZ> BoxCorners(BoundingBoxXYZ box)
    {
        // The box transform maps the local Min/Max into model space. The three nested loops yield
        // 2 × 2 × 2 = 8 corners.
        Transform t = box.Transform ?? Transform.Identity;
        XYZ min = box.Min, max = box.Max;
        double[] xs = { min.X, max.X };
        double[] ys = { min.Y, max.Y };
        double[] zs = { min.Z, max.Z };
        foreach (double x in xs)
            foreach (double y in ys)
                foreach (double z in zs)
                    yield return t.OfPoint(new XYZ(x, y, z));
    }

    /// <summary>
    /// Working state for one selected element, shared by Collect, the layout operations and
    /// ApplyTo/ApplyLanding.
    /// </summary>
    private class TagSample
    {
        public Element Element;
        /// <summary>
        /// Head position in model coordinates; ApplyTo updates it after a successful move.
        /// </summary>
        public XYZ Position;
        /// <summary>
        /// AxisU/AxisV are the head projected onto the view's right/up directions at collection
        /// time.
        /// </summary>
        public double AxisU;
        public double AxisV;
        /// <summary>
        /// Target for the leader end: the mean of the tagged corners, or the room point for spatial
        /// tags.
        /// </summary>
        public XYZ LeaderAnchor;
        public double CenterU;
        public double CenterV;
        public double MinU;
        public double MaxU;
        public double MinV;
        public double MaxV;
        /// <summary>
        /// True when Center (and, for independent tags, Min/Max) were filled from a tagged box or a
        /// room point.
        /// </summary>
        public bool HasBounds;
        /// <summary>
        /// Desired head position in the same U/V frame; ApplyTo moves the head by Target − Axis.
        /// </summary>
        public double TargetU;
        public double TargetV;
        /// <summary>
        /// Center of the tag's room, space or area, from the host or a link; null when none
        /// resolves.
        /// </summary>
        public XYZ RoomPoint;
        /// <summary>
        /// The spatial tag's leader end as read at collection, or null if it had no leader.
        /// </summary>
        public XYZ LeaderEnd;

        public IndependentTag Tag => Element as IndependentTag;
        public SpatialElementTag SpTag => Element as SpatialElementTag;
    }

    private class FailureWarningSuppressor : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // Each warning-severity message is deleted and every other message is left in place.
            // Continue lets the transaction proceed.
            foreach (FailureMessageAccessor msg in accessor.GetFailureMessages())
            {
                if (msg.GetSeverity() == FailureSeverity.Warning)
                    accessor.DeleteWarning(msg);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
