/*
 * Finds project parameters whose names collide, ignoring case, and turns each into a DupParamRow
 * for display. It can then copy values from a chosen source parameter into its target and delete
 * the source. BuildDuplicateRows gathers ParameterElement definitions, groups them by name, and
 * fills each row's group label, kind, binding summary and value count through GroupName and
 * CountValues. ApplyCopy takes RowPair choices built from those rows: Matches plans per-element
 * copies for each pair, the affected elements are checked out through a BusyTracker, and one
 * transaction applies the copies with Apply and then deletes the sources. CountConflicts reuses
 * Matches to count how many copies would overwrite an existing target value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace App.Failures
{
    internal static class DuplicateScanner
    {
        /// <summary>
        /// Returns rows ordered by name group; when includeSingles is false, only names shared by
        /// two or more definitions appear. Failures inside are caught, so a parameter whose
        /// definition or binding cannot be read still yields a row with fallback labels and a zero
        /// count.
        /// </summary>
        public static List<DupParamRow> BuildDuplicateRows(Document doc, bool includeSingles = false)
        {
            var rows = new List<DupParamRow>();
            // Keyed by the element id value, so an element returned by both collector passes is
            // stored only once.
            var defs = new Dictionary<long, ParameterElement>();
            foreach (var type in new[] { typeof(ParameterElement), typeof(SharedParameterElement) })
            {
                // A failing collector pass is swallowed and the other pass still contributes.
                try
                {
                    foreach (var e in new FilteredElementCollector(doc).OfClass(type))
                    {
                        var pe = e as ParameterElement;
                        if (pe == null) continue;
                        // Global parameters are excluded here and never reach grouping.
                        if (e is GlobalParameter) continue;
                        defs[ElementIdHelper.GetValue(e.Id)] = pe;
                    }
                }
                catch { }
            }

            // Grouping ignores case, so 'Width' and 'WIDTH' fall into one group; null or empty
            // names are dropped. Groups are sorted by key in the current culture, also ignoring
            // case.
            var groups = defs.Values
                .GroupBy(pe => Name(pe), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key) && (includeSingles || g.Count() > 1))
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Band increases once per group, so all rows of a group share a value: with groups
            // Height (3 definitions) and Width (2), the three Height rows get 0 and the two Width
            // rows get 1.
            int band = 0;
            foreach (var g in groups)
            {
                foreach (var pe in g)
                {
                    var row = new DupParamRow
                    {
                        Id = ElementIdHelper.GetValue(pe.Id),
                        Name = Name(pe),
                        Band = band
                    };

                    // If GetDefinition throws, def stays null: the group falls back, the binding
                    // lookup is skipped and Values becomes 0.
                    Definition def = null;
                    try { def = pe.GetDefinition(); } catch { }
                    row.Group = GroupName(def);

                    var shared = pe as SharedParameterElement;
                    // Shared parameters show a label plus the first eight characters of the GUID's
                    // default string form; other parameters show the non-shared label.
                    row.Kind = shared != null
                        ? Lang.T(Resources.Strings.bKg(), Resources.Strings.bKH()) + shared.GuidValue.ToString().Substring(0, 8)
                        : Lang.T(Resources.Strings.aNu(), Resources.Strings.aNV());

                    ElementBinding binding = null;
                    // A binding that is not an ElementBinding, or a failed lookup, leaves binding
                    // null, which later yields the unbound label and zero values.
                    try { if (def != null) binding = doc.ParameterBindings[def] as ElementBinding; } catch { }

                    var cats = 0;
                    try { cats = binding != null && binding.Categories != null ? binding.Categories.Size : 0; } catch { }
                    // The bind text joins a type or instance label with the bound-category count;
                    // for example, a type binding over 3 categories places 3 between the count
                    // resource strings.
                    row.Bind = binding == null
                        ? Lang.T(Resources.Strings.bKi(), Resources.Strings.bKJ())
                        : ((binding is TypeBinding ? Lang.T(Resources.Strings.bKI(), Resources.Strings.acR()) : Lang.T(Resources.Strings.bKh(), Resources.Strings.tw())) + Lang.T((Resources.Strings.Bpn() + cats + Resources.Strings.Tb()), (Resources.Strings.om() + cats + Resources.Strings.Bev())));

                    row.Values = CountValues(doc, def, binding);

                    rows.Add(row);
                }

                band++;
            }

            return rows;
        }

        /// <summary>
        /// Prefers the definition's name and falls back to the element name when there is no
        /// definition or GetDefinition throws. Returns null when both fail, and BuildDuplicateRows
        /// then drops that definition from grouping.
        /// </summary>
        private static string Name(ParameterElement pe)
        {
            try
            {
                return pe.GetDefinition()?.Name ?? pe.Name;
            }
            catch
            {
                try { return pe.Name; } catch { return null; }
            }
        }

        /// <summary>
        /// Returns the label for the definition's group type, or the raw TypeId when that label is
        /// empty. Returns the Resources.Strings.p() text when there is no definition, no group id,
        /// or any exception.
        /// </summary>
        private static string GroupName(Definition def)
        {
            try
            {
                if (def == null) return Resources.Strings.p();
                var id = def.GetGroupTypeId();
                if (id == null || id.Empty()) return Resources.Strings.p();
                var l = LabelUtils.GetLabelForGroup(id);
                return string.IsNullOrEmpty(l) ? id.TypeId : l;
            }
            catch { return Resources.Strings.p(); }
        }

        /// <summary>
        /// Counts elements in the binding's categories that carry a value for def: element types
        /// for a type binding, instances otherwise. Strings must be non-empty; other storage types
        /// count once HasValue is true. Any failure returns 0.
        /// </summary>
        private static int CountValues(Document doc, Definition def, ElementBinding binding)
        {
            if (def == null || binding == null) return 0;
            try
            {
                var cats = new List<ElementId>();
                foreach (Category c in binding.Categories)
                {
                    // A category whose Id cannot be read is skipped; with none left, the count is
                    // 0 instead of running an empty multicategory filter.
                    try { cats.Add(c.Id); } catch { }
                }
                if (cats.Count == 0) return 0;

                var col = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(cats));
                col = binding is TypeBinding ? col.WhereElementIsElementType() : col.WhereElementIsNotElementType();

                var n = 0;
                foreach (Element e in col)
                {
                    Parameter p = null;
                    try { p = e.get_Parameter(def); } catch { }
                    if (p == null || !p.HasValue) continue;
                    if (p.StorageType == StorageType.String && string.IsNullOrEmpty(p.AsString())) continue;
                    n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Resolves a row id back to the parameter's Definition. Returns null when the element is
        /// gone, is not a ParameterElement, or the lookup throws.
        /// </summary>
        private static Definition FindDef(Document doc, long id)
        {
            try { return (doc.GetElement(ElementIdHelper.Create(id)) as ParameterElement)?.GetDefinition(); }
            catch { return null; }
        }

        /// <summary>
        /// Treats a value as present only when HasValue is set, strings are non-empty, and
        /// ElementId values are not InvalidElementId; exceptions count as no value.
        /// </summary>
        private static bool HasValue(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue) return false;
                if (p.StorageType == StorageType.String) return !string.IsNullOrEmpty(p.AsString());
                if (p.StorageType == StorageType.ElementId) { var v = p.AsElementId(); return v != null && v != ElementId.InvalidElementId; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Text used for comparison and for cross-type copying: the raw string for string storage,
        /// otherwise the formatted value string, with the p() resource substituted when either is
        /// null or on error.
        /// </summary>
        private static string Display(Parameter p)
        {
            try { return p.StorageType == StorageType.String ? (p.AsString() ?? Resources.Strings.p()) : (p.AsValueString() ?? Resources.Strings.p()); } catch { return Resources.Strings.p(); }
        }

        /// <summary>
        /// When storage types match, values are compared natively, with doubles equal within 1e-9
        /// (so 1.0 and 1.0000000001 match). Differing types compare their Display text ordinally.
        /// Any exception means not the same.
        /// </summary>
        private static bool Same(Parameter a, Parameter b)
        {
            try
            {
                if (a.StorageType == b.StorageType)
                {
                    switch (a.StorageType)
                    {
                        case StorageType.String: return string.Equals(a.AsString() ?? Resources.Strings.p(), b.AsString() ?? Resources.Strings.p(), StringComparison.Ordinal);
                        case StorageType.Integer: return a.AsInteger() == b.AsInteger();
                        case StorageType.Double: return Math.Abs(a.AsDouble() - b.AsDouble()) < 1e-9;
                        case StorageType.ElementId: return a.AsElementId() == b.AsElementId();
                    }
                }
                return string.Equals(Display(a), Display(b), StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// One user choice: Source is the parameter whose values are copied and which ApplyCopy
        /// deletes; Target receives those values.
        /// </summary>
        public sealed class RowPair
        {
            public DupParamRow Source;
            public DupParamRow Target;
        }

        /// <summary>
        /// One element where the source has a value and the target is writable but differs;
        /// TargetHasValue marks a copy that would overwrite an existing value.
        /// </summary>
        private sealed class ParamCandidate
        {
            public Element Owner;
            public Parameter SourceParam;
            public Parameter TargetParam;
            public bool TargetHasValue;
        }

        /// <summary>
        /// Builds the copy plan for one pair, taking elements from the source definition's binding
        /// categories (types for a type binding, instances otherwise). An element without a source
        /// value is ignored. One lacking the target parameter, or with it read-only, adds to
        /// missing. One whose target already holds the same value is left out. Returns an empty
        /// plan when either definition or the binding cannot be found.
        /// </summary>
        private static List<ParamCandidate> Matches(Document doc, RowPair pair, out int missing)
        {
            missing = 0;
            var plan = new List<ParamCandidate>();
            var pd = FindDef(doc, pair.Source.Id);
            var dd = FindDef(doc, pair.Target.Id);
            if (pd == null || dd == null) return plan;

            ElementBinding binding = null;
            try { binding = doc.ParameterBindings[pd] as ElementBinding; } catch { }
            if (binding == null) return plan;

            var cats = new List<ElementId>();
            foreach (Category c in binding.Categories)
            {
                try { cats.Add(c.Id); } catch { }
            }
            if (cats.Count == 0) return plan;

            var col = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(cats));
            col = binding is TypeBinding ? col.WhereElementIsElementType() : col.WhereElementIsNotElementType();

            foreach (Element e in col)
            {
                Parameter sp = null, dp = null;
                try { sp = e.get_Parameter(pd); } catch { }
                if (!HasValue(sp)) continue;
                try { dp = e.get_Parameter(dd); } catch { }
                if (dp == null || dp.IsReadOnly) { missing++; continue; }

                var ok = HasValue(dp);
                // Equality is checked only when the target has a value, so an empty target is
                // always planned.
                if (ok && Same(sp, dp)) continue;

                plan.Add(new ParamCandidate { Owner = e, SourceParam = sp, TargetParam = dp, TargetHasValue = ok });
            }

            return plan;
        }

        /// <summary>
        /// Sums, across all pairs, the planned copies whose target already has a value; the missing
        /// counts from Matches are discarded.
        /// </summary>
        public static int CountConflicts(Document doc, List<RowPair> pairs)
        {
            var n = 0;
            foreach (var p in pairs)
            {
                int miss;
                n += Matches(doc, p, out miss).Count(x => x.TargetHasValue);
            }
            return n;
        }

        /// <summary>
        /// Copies natively when storage types match; otherwise writes the source's Display text,
        /// either as a string or through SetValueString. Returns Set's result, or false on
        /// exception.
        /// </summary>
        private static bool Apply(Parameter sp, Parameter dp)
        {
            try
            {
                if (sp.StorageType == dp.StorageType)
                {
                    switch (sp.StorageType)
                    {
                        case StorageType.String: return dp.Set(sp.AsString() ?? Resources.Strings.p());
                        case StorageType.Integer: return dp.Set(sp.AsInteger());
                        case StorageType.Double: return dp.Set(sp.AsDouble());
                        case StorageType.ElementId: return dp.Set(sp.AsElementId());
                    }
                }

                var str = Display(sp);
                if (dp.StorageType == StorageType.String) return dp.Set(str);
                return dp.SetValueString(str);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs copy and delete for the chosen pairs and returns grouped reason text, or null when
        /// there are no reasons. Copying happens only when overwrite is true and a target exists.
        /// When deleteDup is false, planned copies that would overwrite an existing target value
        /// are dropped and counted in skipped. Every pair's source is then deleted in the same
        /// transaction.
        /// </summary>
        public static string ApplyCopy(Document doc, List<RowPair> pairs, bool overwrite, bool deleteDup,
            out int deleted, out int copied, out int skipped)
        {
            deleted = copied = skipped = 0;
            var reasons = new List<string>();
            var guard = new WorksharingInfo.BusyTracker();
            var work = new List<KeyValuePair<RowPair, List<ParamCandidate>>>();

            // Ids to check out: every source, which will be deleted, plus every element whose
            // target will be written.
            var ids = new List<ElementId>();
            foreach (var pair in pairs)
            {
                ids.Add(ElementIdHelper.Create(pair.Source.Id));
                if (!overwrite || pair.Target == null) continue;

                int miss;
                var plan = Matches(doc, pair, out miss);
                if (miss > 0) reasons.Add(Resources.Strings.ali() + pair.Source.Name + Resources.Strings.oZ() + Lang.T((Resources.Strings.bKj() + miss + Resources.Strings.bKK()), (miss + Resources.Strings.bKk())));
                if (!deleteDup)
                {
                    skipped += plan.Count(x => x.TargetHasValue);
                    plan = plan.Where(x => !x.TargetHasValue).ToList();
                }
                work.Add(new KeyValuePair<RowPair, List<ParamCandidate>>(pair, plan));
                ids.AddRange(plan.Select(x => x.Owner.Id));
            }

            // Checkout failures are ignored here; blocked elements are detected per element inside
            // the transaction.
            try { guard.CheckOutElements(doc, ids); } catch { }

            using (var tx = new Transaction(doc, Resources.Strings.bKL()))
            {
                tx.Start();

                foreach (var w in work)
                {
                    var blocked = 0;
                    foreach (var x in w.Value)
                    {
                        // When TryTrackElement returns true, the element is counted as blocked and
                        // not written; a failed Apply is also counted as blocked.
                        if (guard.TryTrackElement(x.Owner)) { blocked++; continue; }
                        if (Apply(x.SourceParam, x.TargetParam)) copied++; else blocked++;
                    }
                    if (blocked > 0) reasons.Add(Resources.Strings.ali() + w.Key.Source.Name + Resources.Strings.oZ() + Lang.T((Resources.Strings.bKl() + blocked + Resources.Strings.Tb()), (blocked + Resources.Strings.bKM())));
                }

                // Deletion runs after all copies, so copied values are read from sources that
                // still exist.
                foreach (var pair in pairs)
                {
                    var id = ElementIdHelper.Create(pair.Source.Id);
                    var pe = doc.GetElement(id);
                    if (pe == null) { reasons.Add(Resources.Strings.ali() + pair.Source.Name + Resources.Strings.oZ() + Lang.T(Resources.Strings.bKm(), Resources.Strings.bKN())); continue; }
                    if (guard.TryTrackElement(pe)) { reasons.Add(Resources.Strings.ali() + pair.Source.Name + Resources.Strings.oZ() + guard.LastWhy); continue; }
                    try { doc.Delete(id); deleted++; }
                    catch (Exception ex) { reasons.Add(Resources.Strings.ali() + pair.Source.Name + Resources.Strings.oZ() + ex.Message); }
                }

                // With nothing deleted or copied, the transaction is rolled back instead of
                // committed, but the collected reasons are still returned.
                if (deleted == 0 && copied == 0)
                {
                    QUANOVIO.TxCheck.RollBackIfOpen(tx);
                    return reasons.Count == 0 ? null : ReasonGroup.Text(reasons, Resources.Strings.Cx(), 20);
                }
                QUANOVIO.TxCheck.CommitOrThrow(tx);
            }
            return reasons.Count == 0 ? null : ReasonGroup.Text(reasons, Resources.Strings.Cx(), 20);
        }
    }
}
