using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// Evaluates a schedule's own <c>ScheduleDefinition.GetFilters()</c> rules
    /// against individual model elements.
    ///
    /// String, element-id, double and integer filter values are supported, as are
    /// "has value" / "has no value" filters. Any rule this cannot model is reported
    /// via <see cref="Unsupported"/> so the caller can disclose partial fidelity
    /// rather than silently pass every element.
    /// </summary>
    public class ScheduleFilterEvaluator
    {
        // ---------------------------------------------------------------- state

        private const double Eps = 1e-9;

        private readonly List<ScheduleFilterRule>   _rules = new List<ScheduleFilterRule>();
        /// <summary>
        /// Holds one entry per filter that was skipped, so a field with two unusable filters
        /// appears twice. Filters dropped because GetFilters failed never appear here.
        /// </summary>
        public  List<string> Unsupported { get; private set; }

        /// <summary>Number of rules the evaluator is actively applying.</summary>
        public int RuleCount => _rules.Count;

        /// <summary>True when at least one rule is being evaluated.</summary>
        public bool HasRules => _rules.Count > 0;

        /// <summary>
        /// Instances come only from Build, which guarantees Unsupported is never null.
        /// </summary>
        private ScheduleFilterEvaluator() { Unsupported = new List<string>(); }

        // ------------------------------------------------------------- factory

        /// <summary>
        /// Builds an evaluator from a schedule definition.
        /// </summary>
        /// <remarks>
        /// A <c>null</c> <paramref name="def"/> or a schedule with zero (or
        /// unreadable) filters yields an evaluator whose <see cref="HasRules"/> is
        /// <c>false</c> and whose <see cref="Pass"/> returns <c>true</c> for every
        /// element.
        /// </remarks>
        public static ScheduleFilterEvaluator Build(Document hostDoc, ScheduleDefinition def)
        {
            var e = new ScheduleFilterEvaluator();
            if (def == null) return e;

            IList<ScheduleFilter> filters;
            // If the filter list cannot be read, the evaluator has no rules, so Pass accepts
            // everything and Unsupported stays empty.
            try { filters = def.GetFilters(); }
            catch { return e; }
            if (filters == null) return e;

            foreach (var f in filters)
            {
                if (f == null) continue;

                ScheduleField field = null;
                try { field = def.GetField(f.FieldId); } catch { }

                // This fallback label is what Unsupported reports when the field or its name
                // cannot be read.
                string fieldName = Resources.Strings.cm();
                try { if (field != null) fieldName = field.GetName(); } catch { }

                if (field == null) { e.Unsupported.Add(fieldName); continue; }

                var rule = new ScheduleFilterRule { FieldName = fieldName, FilterType = f.FilterType };

                // Built-in parameter ids are negative.
                try
                {
                    var pid = field.ParameterId;
                    if (pid != null && pid != ElementId.InvalidElementId)
                    {
                        long v = ElementIdHelper.GetValue(pid);
                        // Only negative ids are cast to BuiltInParameter. Project and shared
                        // parameters leave ParameterId INVALID, and ResolveParam then falls back
                        // to matching by FieldName.
                        if (v < 0) rule.ParameterId = (BuiltInParameter)v;
                    }
                }
                catch { }

                bool haveValue = false;
                if (WantsValue(f.FilterType))
                {
                    haveValue = TryReadRuleValue(hostDoc, f, rule);
                }

                // Only "has value" and "has no value" rules may go on without a comparison value.
                // Any other filter whose value could not be read is listed in Unsupported and not
                // applied. Applying it with no value would compare elements against nothing.
                if (!haveValue && !(f.FilterType == ScheduleFilterType.HasValue
                                 || f.FilterType == ScheduleFilterType.HasNoValue))
                {
                    e.Unsupported.Add(fieldName);
                    continue;
                }

                // No param id and no name → nothing we can match against.
                if (rule.ParameterId == BuiltInParameter.INVALID && string.IsNullOrWhiteSpace(rule.FieldName))
                {
                    e.Unsupported.Add(fieldName);
                    continue;
                }

                e._rules.Add(rule);
            }

            return e;
        }

        private static bool TryReadRuleValue(Document d, ScheduleFilter f, ScheduleFilterRule r)
        {
            try
            {
                // The value kinds are tried in a fixed order, and the first one the filter reports
                // is the only one stored.
                if (f.IsStringValue)
                {
                    // A null filter string becomes empty, so StringValue is never null once read.
                    // At comparison time it therefore takes precedence over ElementValue.
                    r.StringValue = f.GetStringValue() ?? string.Empty;
                    return true;
                }
                if (f.IsDoubleValue)
                {
                    r.DoubleValue = f.GetDoubleValue();
                    return true;
                }
                if (f.IsIntegerValue)
                {
                    r.IntegerValue = f.GetIntegerValue();
                    return true;
                }
                if (f.IsElementIdValue)
                {
                    // Resolve the referenced element to its NAME so it is
                    // comparable to the element-side display string.
                    var id = f.GetElementIdValue();
                    Element el = (d != null && id != null && id != ElementId.InvalidElementId)
                        ? d.GetElement(id) : null;
                    r.ElementValue = (el != null) ? PhaseGate.SafeName(el) : null;
                    // An element-id value that does not resolve to a named element in the host
                    // document counts as unreadable. Build then reports that rule as unsupported.
                    return !string.IsNullOrEmpty(r.ElementValue);
                }
            }
            catch { }
            return false;
        }

        private static bool WantsValue(ScheduleFilterType t) =>
            t != ScheduleFilterType.HasValue && t != ScheduleFilterType.HasNoValue;

        // ----------------------------------------------------------- evaluation

        /// <summary>
        /// Returns <c>true</c> when <paramref name="el"/> satisfies every filter rule.
        /// With no rules built, always returns <c>true</c>.
        /// </summary>
        public bool Pass(Element el)
        {
            // A null element passes instead of being rejected.
            if (_rules.Count == 0 || el == null) return true;
            foreach (var r in _rules)
            {
                if (!Evaluate(el, r)) return false;
            }
            return true;
        }

        /// <summary>
        /// A rule passes when the element does not carry the parameter, so only values that can be
        /// read can reject an element.
        /// </summary>
        private static bool Evaluate(Element el, ScheduleFilterRule r)
        {
            Parameter p = ResolveParam(el, r);
            if (p == null)
                // A field Revit genuinely doesn't carry on this category (e.g. Level
                // on a site element): don't reject on a parameter we can't see — the
                // element already qualified by category.
                return true;

            if (r.FilterType == ScheduleFilterType.HasValue)   return HasUsableValue(p);
            if (r.FilterType == ScheduleFilterType.HasNoValue) return !HasUsableValue(p);

            // Numeric filter → compare raw doubles/integers. These are
            // datatype-independent, so no unit conversion is needed.
            if (r.DoubleValue.HasValue && p.StorageType == StorageType.Double)
            {
                double av;
                try { av = p.AsDouble(); } catch { return true; }
                return CompareNum(av, r.DoubleValue.Value, r.FilterType);
            }
            if (r.IntegerValue.HasValue && p.StorageType == StorageType.Integer)
            {
                int iv;
                try { iv = p.AsInteger(); } catch { return true; }
                return CompareNum(iv, r.IntegerValue.Value, r.FilterType);
            }

            string av2 = ToDisplayString(p);
            // Compare against a string value when present, else a named element value.
            string bv = r.StringValue ?? r.ElementValue ?? string.Empty;
            return CompareStr(av2, bv, r.FilterType);
        }

        private static Parameter ResolveParam(Element el, ScheduleFilterRule r)
        {
            Parameter p = null;
            Element typeEl = null;
            try
            {
                var tid = el.GetTypeId();
                if (tid != null && tid != ElementId.InvalidElementId)
                    typeEl = el.Document.GetElement(tid);
            }
            catch { }

            // The lookup order is built-in id on the instance, then on its type, then field name
            // on the instance, then on its type. An instance value always wins over a type value
            // of the same parameter.
            if (r.ParameterId != BuiltInParameter.INVALID)
            {
                try { p = el.get_Parameter(r.ParameterId); } catch { }
                if (p == null && typeEl != null)
                {
                    try { p = typeEl.get_Parameter(r.ParameterId); } catch { }
                }
            }

            if (p == null && !string.IsNullOrWhiteSpace(r.FieldName))
            {
                try { p = ParamKey.Find(el, r.FieldName); } catch { }
                if (p == null && typeEl != null)
                {
                    try { p = ParamKey.Find(typeEl, r.FieldName); } catch { }
                }
            }
            return p;
        }

        // -------------------------------------------------- parameter accessors

        /// <summary>"Has a value" — distinct from <c>AsString() != ""</c>, which is
        /// FALSE for an Integer=0, a true Yes/No=false or a referenced element.</summary>
        private static bool HasUsableValue(Parameter p)
        {
            try
            {
                // A read failure counts as "no value", so a HasNoValue rule passes on such a
                // parameter.
                if (!p.HasValue) return false;
                switch (p.StorageType)
                {
                    case StorageType.String:     return !string.IsNullOrEmpty(p.AsString());
                    case StorageType.ElementId:  { var id = p.AsElementId(); return id != null && id != ElementId.InvalidElementId; }
                    // HasValue is checked first, so an unset numeric parameter still reports no
                    // value even though 0 would pass here.
                    default:                     return true;   // Integer/Double may legitimately be 0/false
                }
            }
            catch { return false; }
        }

        /// <summary>Schedule-grid style value: human string, with element refs resolved to 'Element Name'.</summary>
        private static string ToDisplayString(Parameter p)
        {
            try
            {
                // String parameters are compared by their raw text. Other storage types use the
                // unit-formatted display text, which matches what the schedule grid shows.
                if (p.StorageType == StorageType.String) return p.AsString() ?? string.Empty;
                string vs = p.AsValueString();
                if (!string.IsNullOrEmpty(vs)) return vs;
                if (p.StorageType == StorageType.ElementId)
                {
                    var id = p.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId) return string.Empty;
                    var el = p.Element?.Document.GetElement(id);
                    return el != null ? PhaseGate.SafeName(el) : string.Empty;
                }
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        // --------------------------------------------------------- comparisons

        private static bool CompareNum(double a, double b, ScheduleFilterType t)
        {
            switch (t)
            {
                // Eps absorbs floating-point noise in stored internal values. With b = 5, an a of
                // 5.0000000005 counts as Equal, and it does not count as GreaterThan. Integers
                // reach this method widened to double.
                case ScheduleFilterType.Equal:         return Math.Abs(a - b) <= Eps;
                case ScheduleFilterType.NotEqual:      return Math.Abs(a - b) >  Eps;
                case ScheduleFilterType.GreaterThan:   return a >  b + Eps;
                case ScheduleFilterType.GreaterThanOrEqual: return a >= b - Eps;
                case ScheduleFilterType.LessThan:      return a <  b - Eps;
                case ScheduleFilterType.LessThanOrEqual:    return a <= b + Eps;
                // Filter types with no numeric meaning, such as Contains, pass every element
                // rather than reject it.
                default:                               return true;
            }
        }

        private static bool CompareStr(string a, string b, ScheduleFilterType t)
        {
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            switch (t)
            {
                case ScheduleFilterType.Equal:
                    return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEqual:
                    return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.Contains:
                    // An empty comparison string is found at index 0, so Contains and BeginsWith
                    // pass every element and NotContains fails every element. The same happens
                    // when an element-id rule is compared against an element with no display
                    // value.
                    return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
                case ScheduleFilterType.NotContains:
                    return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) < 0;
                case ScheduleFilterType.BeginsWith:
                    return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotBeginsWith:
                    return !a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.EndsWith:
                    return a.EndsWith(b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEndsWith:
                    return !a.EndsWith(b, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.GreaterThan:
                case ScheduleFilterType.GreaterThanOrEqual:
                case ScheduleFilterType.LessThan:
                case ScheduleFilterType.LessThanOrEqual:
                {
                    // Numeric-aware ordering: if both sides parse as numbers, compare
                    // numerically (so "10" > "9"); otherwise ordinal string compare.
                    double na, nb;
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    var ns = System.Globalization.NumberStyles.Any;
                    // NumberStyles.Any with the invariant culture also accepts thousands
                    // separators and signs, so "1,000" parses as 1000. Ordinal ordering would put
                    // "10" before "9"; the numeric path gives 10 > 9.
                    if (double.TryParse(a, ns, ci, out na) && double.TryParse(b, ns, ci, out nb))
                        return CompareNum(na, nb, t);
                    int cmp = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                    if (t == ScheduleFilterType.GreaterThan)        return cmp > 0;
                    if (t == ScheduleFilterType.GreaterThanOrEqual) return cmp >= 0;
                    if (t == ScheduleFilterType.LessThan)           return cmp < 0;
                    return cmp <= 0;
                }
                default: return true;
            }
        }

        // ------------------------------------------------------------ rule type

        private class ScheduleFilterRule
        {
            public BuiltInParameter ParameterId = BuiltInParameter.INVALID;
            public string           FieldName;
            public ScheduleFilterType FilterType;
            public string           StringValue;
            public double?          DoubleValue;
            public int?             IntegerValue;
            public string           ElementValue;
        }
    }

    // =====================================================================
    // SelectInRevitHandler — IExternalEventHandler for selecting and zooming
    // to elements in the Revit viewport.
    // =====================================================================

    /// <summary>
    /// IExternalEventHandler that selects and zooms to one or more model elements
    /// in the Revit viewport.
    /// </summary>
    public class SelectInRevitHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>Host-document ElementIds to select, as raw 64-bit values.</summary>
        public System.Collections.Generic.List<long> HostElementIds { get; set; }
            = new System.Collections.Generic.List<long>();

        /// <summary>
        /// Link selections: (RevitLinkInstance id, element id in its linked
        /// document). Each pair is resolved via
        /// <c>Reference.CreateLinkReference()</c> at Execute time. Both IDs as raw
        /// 64-bit values.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, long>> LinkElementIds { get; set; }
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, long>>();

        /// <summary>
        /// Optional callback invoked on the Revit main thread after selection completes,
        /// reporting (selectedCount, missingCount).
        /// </summary>
        public System.Action<int, int> OnComplete { get; set; }

        /// <summary>
        /// Optional callback for error reporting.
        /// </summary>
        public System.Action<string> OnError { get; set; }

        /// <inheritdoc/>
        public string GetName() => Resources.Strings.BcY();

        /// <inheritdoc/>
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                // Selection needs an open, active document. Without one the handler reports an
                // error and changes nothing.
                if (uidoc == null) { OnError?.Invoke(QUANOVIO.Shared.Lang.T(Resources.Strings.abu(), Resources.Strings.abV())); return; }

                var doc   = uidoc.Document;
                var valid = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
                int missing = 0;

                foreach (var v in HostElementIds)
                {
                    var eid = new Autodesk.Revit.DB.ElementId(v);
                    if (doc.GetElement(eid) == null) { missing++; continue; }
                    valid.Add(eid);
                }

                int linkSelected = 0;
                if (LinkElementIds != null && LinkElementIds.Count > 0)
                {
                    var refs = new System.Collections.Generic.List<Autodesk.Revit.DB.Reference>();
                    foreach (var eid in valid)
                    {
                        // Once any link pairs are given, host elements must also be passed as
                        // References, because SetReferences replaces the whole selection.
                        try { refs.Add(new Autodesk.Revit.DB.Reference(doc.GetElement(eid))); }
                        catch { }
                    }

                    foreach (var pair in LinkElementIds)
                    {
                        try
                        {
                            var linkInst = doc.GetElement(
                                IssueRecord.Utils.ElementIdHelper.Create(pair.Key))
                                as Autodesk.Revit.DB.RevitLinkInstance;
                            // An unloaded link has no linked document, so its pair counts as
                            // missing.
                            var linkedEl = linkInst?.GetLinkDocument()
                                ?.GetElement(IssueRecord.Utils.ElementIdHelper.Create(pair.Value));
                            if (linkedEl != null)
                            {
                                refs.Add(new Autodesk.Revit.DB.Reference(linkedEl).CreateLinkReference(linkInst));
                                linkSelected++;
                            }
                            else missing++;
                        }
                        catch { missing++; }
                    }

                    uidoc.Selection.SetReferences(refs);
                }
                else
                {
                    uidoc.Selection.SetElementIds(valid);
                }

                // Only host elements are zoomed to. A selection made only of linked elements is
                // selected but not shown.
                if (valid.Count > 0)
                {
                    try { uidoc.ShowElements(valid); } catch { }
                }

                // This is reached only when nothing above threw. Any exception goes to OnError
                // instead, and OnComplete is not called.
                OnComplete?.Invoke(valid.Count + linkSelected, missing);
            }
            catch (System.Exception ex)
            {
                OnError?.Invoke(ex.Message);
            }
        }
    }

    // =====================================================================
    // FieldFormat — per-column formatting overrides
    // =====================================================================

    /// <summary>
    /// Per-column formatting options.
    ///
    /// <para>All nullable fields follow a three-state convention: <c>null</c> means
    /// "no override — use the field's own default", <c>true</c>/<c>false</c> means
    /// "explicitly set". Numeric fields use -1 as the sentinel.</para>
    ///
    /// <para>Callers check <see cref="IsEmpty"/> before applying to skip a no-op write.</para>
    /// </summary>
    public class FieldFormat
    {
        // -------------------------------------------------------- sentinel values

        /// <summary>
        /// Decimal places; -1 = not set (use UI default).
        /// </summary>
        public int Decimals { get; set; } = -1;

        /// <summary>
        /// Trailing-zero suppression override; null = not set (use UI default).
        /// </summary>
        public bool? SuppressTrailingZeros { get; set; }

        /// <summary>
        /// Digit-grouping override; null = not set (use UI default).
        /// </summary>
        public bool? UseDigitGrouping { get; set; }

        /// <summary>
        /// UnitSymbolTypeId index from the combo; -1 = not set (use UI default).
        /// Cannot be expressed as a plain bool so it uses an int.
        /// </summary>
        public int UnitSymbol { get; set; } = -1;

        /// <summary>
        /// Custom column heading text; null = use the field's own name.
        /// </summary>
        public string Heading { get; set; }

        /// <summary>
        /// Heading text orientation: -1 = not set, 0 = Horizontal, 1 = Vertical.
        /// Maps to <see cref="ScheduleHeadingOrientation"/> ordinals.
        /// </summary>
        public int HeadingOrientation { get; set; } = -1;

        /// <summary>
        /// Column content alignment: -1 = not set, 0 = Left, 1 = Center, 2 = Right.
        /// Maps to <see cref="ScheduleHorizontalAlignment"/> ordinals.
        /// </summary>
        public int Alignment { get; set; } = -1;

        /// <summary>
        /// Column visibility override; null = not set (use Revit's built-in hidden flag).
        /// Initialised to null so a fresh FieldFormat does not inadvertently unhide a column.
        /// </summary>
        public bool? Hidden { get; set; }

        /// <summary>
        /// Totals override; null = not set (preserve whatever Revit currently has).
        /// </summary>
        public bool? CalculateTotals { get; set; }

        // ----------------------------------------------------------- behaviour

        /// <summary>
        /// <c>true</c> when every property is at its sentinel (unset) value — applying
        /// this instance would have no effect.
        /// </summary>
        public bool IsEmpty =>
            Decimals < 0 &&
            SuppressTrailingZeros == null &&
            UseDigitGrouping == null &&
            UnitSymbol < 0 &&
            string.IsNullOrEmpty(Heading) &&
            HeadingOrientation < 0 &&
            Alignment < 0 &&
            Hidden == null &&
            CalculateTotals == null;

        /// <summary>
        /// <c>true</c> when at least one property affects the displayed number format
        /// (decimals, symbol, grouping, or trailing-zero suppression).
        /// </summary>
        public bool AffectsDisplay =>
            Decimals >= 0 ||
            SuppressTrailingZeros != null ||
            UseDigitGrouping != null ||
            UnitSymbol >= 0;

        /// <summary>
        /// Short human-readable badge string summarising the set overrides.
        /// </summary>
        public string Badge
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();

                if (Decimals >= 0)
                    parts.Add(DecimalPattern(Decimals));
                // Only symbol index 0 adds a label. Other set indices still make IsEmpty and
                // AffectsDisplay react but add nothing to the badge.
                if (UnitSymbol == 0)
                    parts.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.Bcy(), Resources.Strings.BcZ()));
                if (SuppressTrailingZeros == true)
                    parts.Add(Resources.Strings.Bcz());
                if (UseDigitGrouping == true)
                    parts.Add(Resources.Strings.BDA());
                if (Alignment == 0) parts.Add(Resources.Strings.BDa());
                else if (Alignment == 1) parts.Add(Resources.Strings.BDB());
                else if (Alignment == 2) parts.Add(Resources.Strings.BDb());
                // Only vertical orientation (1) is labelled, since horizontal (0) is the usual
                // layout.
                if (HeadingOrientation == 1) parts.Add(Resources.Strings.BDC());
                // Hidden and CalculateTotals appear only when explicitly true. An explicit false
                // is a real override that the badge does not show, so Badge can be empty while
                // IsEmpty is false.
                if (Hidden == true) parts.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.aWr(), Resources.Strings.aWt()));
                if (CalculateTotals == true) parts.Add(Resources.Strings.BDc());
                if (!string.IsNullOrEmpty(Heading))
                    parts.Add(Resources.Strings.BDD() + Heading + Resources.Strings.BDd());

                // With no labelled overrides the badge is an empty string, not a lone separator.
                return parts.Count == 0 ? string.Empty : string.Join(Resources.Strings.gI(), parts);
            }
        }

        /// <summary>
        /// Builds the numeric display pattern for the given decimal count.
        /// </summary>
        public static string DecimalPattern(int decimals)
            => decimals <= 0
                ? Resources.Strings.v()
                : Resources.Strings.BDE() + new string('0', decimals);

        /// <summary>
        /// Returns a copy of this instance. Callers should clone before mutating
        /// to avoid aliasing the stored value.
        /// </summary>
        public FieldFormat Clone() => new FieldFormat
        {
            Decimals               = Decimals,
            SuppressTrailingZeros  = SuppressTrailingZeros,
            UseDigitGrouping       = UseDigitGrouping,
            UnitSymbol             = UnitSymbol,
            Heading                = Heading,
            HeadingOrientation     = HeadingOrientation,
            Alignment              = Alignment,
            Hidden                 = Hidden,
            CalculateTotals        = CalculateTotals,
        };
    }
}
