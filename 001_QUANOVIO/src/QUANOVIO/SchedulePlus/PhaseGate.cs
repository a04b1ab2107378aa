using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.SchedulePlus;

// Resolves a Phase + Phase Filter into one in-memory element test.
// No transaction, no view swap.
public class PhaseGate
{
    /// <summary>
    /// Shared inactive gate. Its visibility set is null, so Pass returns true for every element.
    /// </summary>
    public static readonly PhaseGate Off = new PhaseGate();

    // Set of "visible" ElementOnPhaseStatus values; null when there is no gate.
    private HashSet<ElementOnPhaseStatus> _visible;

    public ElementId PhaseId { get; private set; }
    public ElementId PhaseFilterId { get; private set; }

    public string PhaseName { get; private set; }
    public string PhaseFilterName { get; private set; }

    // True when no phase of the same name exists in the remap target.
    public bool RemapFailed { get; private set; }

    /// <summary>
    /// Gates from a failed Build or a failed remap have no visibility set and no PhaseId, so they
    /// count as inactive and filter nothing.
    /// </summary>
    public bool Active => _visible != null && PhaseId != null && PhaseId != ElementId.InvalidElementId;

    public string Label
    {
        get
        {
            if (!Active) return null;
            // Inactive gates have no label. Without a filter the label is just the phase name.
            return string.IsNullOrEmpty(PhaseFilterName) ? PhaseName : PhaseName + " / " + PhaseFilterName;
        }
    }

    public static PhaseGate Build(Document doc, ElementId phaseId, ElementId phaseFilterId)
    {
        var g = new PhaseGate();
        if (doc == null || phaseId == null || phaseId == ElementId.InvalidElementId) return g;

        Phase phase = null;
        try { phase = doc.GetElement(phaseId) as Phase; } catch { }
        if (phase == null) return g;

        g.PhaseId = phaseId;
        g.PhaseName = SafeName(phase);

        PhaseFilter filter = null;
        if (phaseFilterId != null && phaseFilterId != ElementId.InvalidElementId)
        {
            try { filter = doc.GetElement(phaseFilterId) as PhaseFilter; } catch { }
        }
        // An id that does not resolve to a PhaseFilter is stored as InvalidElementId, and the gate
        // then shows every status.
        g.PhaseFilterId = filter != null ? phaseFilterId : ElementId.InvalidElementId;
        g.PhaseFilterName = filter != null ? SafeName(filter) : null;

        // Which statuses count as "present" for view purposes.
        var visible = new HashSet<ElementOnPhaseStatus> { ElementOnPhaseStatus.None };
        // None is always visible. Each of these four is visible unless the filter sets it to
        // DontShow.
        foreach (var s in new[]
        {
            ElementOnPhaseStatus.New, ElementOnPhaseStatus.Existing,
            ElementOnPhaseStatus.Demolished, ElementOnPhaseStatus.Temporary
        })
        {
            // A filter row set to DontShow hides this status; no filter shows all.
            var show = true;
            if (filter != null)
            {
                // A status the filter cannot report stays visible.
                try { show = filter.GetPhaseStatusPresentation(s) != PhaseStatusPresentation.DontShow; }
                catch { show = true; }
            }
            if (show) visible.Add(s);
        }
        g._visible = visible;
        return g;
    }

    // Gate for the phase the given schedule/view is set to; Off when none.
    public static PhaseGate FromView(Document doc, View view)
    {
        if (doc == null || view == null) return Off;
        return Build(doc, GetPhaseId(view), GetPhaseFilterId(view));
    }

    // The view "Phase" parameter (VIEW_PHASE).
    public static ElementId GetPhaseId(View view)
    {
        try
        {
            var p = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            return p != null ? p.AsElementId() : ElementId.InvalidElementId;
        }
        catch { return ElementId.InvalidElementId; }
    }

    public static ElementId GetPhaseFilterId(View view)
    {
        try
        {
            var p = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            return p != null ? p.AsElementId() : ElementId.InvalidElementId;
        }
        catch { return ElementId.InvalidElementId; }
    }

    // Fail-open: an element whose phase status cannot be evaluated passes.
    public bool Pass(Element e)
    {
        if (!Active || e == null) return true;
        // An element with no status for this phase throws here and still passes.
        try { return _visible.Contains(e.GetPhaseStatus(PhaseId)); }
        catch { return true; }
    }

    // The same phase, matched by name, on another model. PhaseId is a per-model element id,
    // so a gate captured in one model is meaningless on another.
    public PhaseGate RemapTo(Document otherDoc)
    {
        if (!Active || otherDoc == null) return Off;
        try
        {
            foreach (Phase p in otherDoc.Phases)
            {
                // Names match case-insensitively, and the first match in doc.Phases order wins.
                if (p != null && string.Equals(SafeName(p), PhaseName, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The visibility set is shared with this gate, not copied. Nothing changes it
                    // after Build.
                    return new PhaseGate
                    {
                        PhaseId = p.Id,
                        PhaseName = PhaseName,
                        PhaseFilterId = PhaseFilterId,
                        PhaseFilterName = PhaseFilterName,
                        _visible = _visible
                    };
                }
            }
        }
        catch { }
        // Reached when no name matches or enumeration throws. The result is inactive, so Pass lets
        // every element through.
        return new PhaseGate { RemapFailed = true };
    }

    // ---------- inventory ----------

    public static List<Phase> GetPhases(Document doc)
    {
        var list = new List<Phase>();
        // Phases keep the document's order and are not sorted.
        try { foreach (Phase p in doc.Phases) if (p != null) list.Add(p); }
        catch { }
        return list;
    }

    public static List<PhaseFilter> GetPhaseFilters(Document doc)
    {
        var list = new List<PhaseFilter>();
        try
        {
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)))
            {
                var f = e as PhaseFilter;
                if (f != null) list.Add(f);
            }
            // If the sort throws, the list stays in collector order.
            list.Sort((a, b) => string.Compare(SafeName(a), SafeName(b), System.StringComparison.CurrentCulture));
        }
        catch { }
        return list;
    }

    public static string SafeName(Element e)
    {
        // Null elements and names that throw both become an empty string, so name comparisons
        // never see null.
        try { return e == null ? string.Empty : (e.Name ?? string.Empty); }
        catch { return string.Empty; }
    }
}
