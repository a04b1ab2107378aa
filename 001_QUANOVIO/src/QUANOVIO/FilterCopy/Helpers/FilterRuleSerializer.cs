/*
 * Converts Revit view filter trees into plain data objects and rebuilds them in another document.
 * Serialize walks the filter tree recursively: And and Or filters become nodes with children, and
 * parameter filters become nodes holding a list of rules. Parameters and element values are
 * recorded by name, GUID and class, because raw ids from the source document need not match in the
 * target. Deserialize resolves those names in the target document and rebuilds the same tree. Any
 * rule or filter it cannot resolve is dropped, and the optional missing list collects the names of
 * the parameters or elements it could not find.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.FilterCopy.Models;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.FilterCopy.Helpers
{
    public static class FilterRuleSerializer
    {
        /// <summary>
        /// Serializes an ElementFilter to a FilterElementData object.
        /// </summary>
        public static FilterElementData Serialize(ElementFilter elementFilter, Document doc)
        {
            // A null input yields null, and each caller filters out null children, so a null
            // simply drops out of the parent's list.
            if (elementFilter == null) return null;

            // An And filter is stored under the FilterRoot label, and Deserialize maps that label
            // back to a LogicalAndFilter.
            if (elementFilter is LogicalAndFilter logicalAnd)
            {
                return new FilterElementData
                {
                    LogicType = Labels.Const.FilterRoot,
                    Children = logicalAnd.GetFilters()
                        .Select(f => Serialize(f, doc))
                        .Where(c => c != null).ToList()
                };
            }
            else if (elementFilter is LogicalOrFilter logicalOr)
            {
                return new FilterElementData
                {
                    LogicType = Labels.Const.FilterOr,
                    Children = logicalOr.GetFilters()
                        .Select(f => Serialize(f, doc))
                        .Where(c => c != null).ToList()
                };
            }
            else if (elementFilter is ElementParameterFilter paramFilter)
            {
                // Inversion of the whole parameter filter is kept as a flag, separate from the
                // per-rule inversion that SerializeRule encodes in the evaluator name.
                return new FilterElementData
                {
                    LogicType = Labels.Const.FilterParameter,
                    IsInverted = paramFilter.Inverted,
                    Rules = paramFilter.GetRules()
                        .Select(r => SerializeRule(r, doc))
                        .Where(r => r != null).ToList()
                };
            }

            // Any other ElementFilter subtype is not represented and returns null, so its parent
            // omits it.
            return null;
        }

        private static FilterRuleData SerializeRule(FilterRule rule, Document doc)
        {
            if (rule == null) return null;

            var data = new FilterRuleData();

            // An inverse rule is not stored as its own node; it is flattened into its inner rule,
            // and its evaluator name is prefixed with Labels.Const.Inverse. For example, an
            // inverted contains rule is stored as Inverse plus the contains evaluator's class
            // name. DeserializeRule detects the prefix and wraps the rule in FilterInverseRule
            // again.
            if (rule is FilterInverseRule inverseRule)
            {
                var inner = SerializeRule(inverseRule.GetInnerRule(), doc);
                if (inner != null)
                {
                    inner.EvaluatorType = Labels.Const.Inverse + (inner.EvaluatorType ?? string.Empty);
                }
                return inner;
            }

            // The parameter is resolved before the type switch, so every rule kind, including
            // has-value rules, carries its parameter identity.
            SetParameterId(rule.GetRuleParameter(), doc, data);

            if (rule is FilterStringRule strRule)
            {
                data.RuleType = Labels.Const.RuleType_String;
                // The evaluator's runtime class name is stored, and GetStringEvaluator matches it
                // back against the Labels.Const evaluator names.
                data.EvaluatorType = strRule.GetEvaluator().GetType().Name;
                data.Value = strRule.RuleString;
            }
            else if (rule is FilterIntegerRule intRule)
            {
                data.RuleType = Labels.Const.RuleType_Integer;
                data.EvaluatorType = intRule.GetEvaluator().GetType().Name;
                data.Value = intRule.RuleValue.ToString();
            }
            else if (rule is FilterDoubleRule dblRule)
            {
                data.RuleType = Labels.Const.RuleType_Double;
                data.EvaluatorType = dblRule.GetEvaluator().GetType().Name;
                // Using a fixed format with the invariant culture keeps the decimal separator
                // stable, so the InvariantCulture parse in DeserializeRule reads the value back
                // regardless of machine locale.
                data.Value = dblRule.RuleValue.ToString(Labels.Const.Double_Format, System.Globalization.CultureInfo.InvariantCulture);
                data.Tolerance = dblRule.Epsilon;
            }
            else if (rule is FilterElementIdRule idRule)
            {
                data.RuleType = Labels.Const.RuleType_ElementId;
                data.EvaluatorType = idRule.GetEvaluator().GetType().Name;
                // The referenced element's name and class are captured so the target document can
                // locate its own equivalent element, since the numeric id is only meaningful in
                // the source document.
                try
                {
                    var elem = doc.GetElement(idRule.RuleValue);
                    if (elem != null)
                    {
                        data.ValueElementName = elem.Name;
                        data.ValueElementClass = elem.GetType().Name;
                    }
                }
                catch { }
                // The raw id is written in every case; DeserializeRule uses it directly only when
                // the name or class could not be captured.
                data.Value = idRule.RuleValue.Value.ToString();
            }
            else if (rule is SharedParameterApplicableRule)
            {
                data.RuleType = Labels.Const.RuleType_SharedParameterApplicable;
            }
            else if (rule is HasNoValueFilterRule)
            {
                data.RuleType = Labels.Const.RuleType_HasNoValue;
            }
            else
            {
                // Any rule type not matched above is recorded as a has-value rule.
                data.RuleType = Labels.Const.RuleType_HasValue;
            }

            return data;
        }

        private static void SetParameterId(ElementId pId, Document doc, FilterRuleData data)
        {
            // With no usable parameter id, no parameter fields are set, and DeserializeRule later
            // treats this as a missing parameter.
            if (pId == null || pId == ElementId.InvalidElementId) return;

            if (pId.Value < 0)
            {
                // Built-in parameter
                data.BuiltInParameterId = (int)pId.Value;
                try
                {
                    var bip = (BuiltInParameter)pId.Value;
                    // The localized label is stored for display and for the missing list; if
                    // LabelUtils throws, the numeric id is stored as text instead.
                    data.ParameterName = LabelUtils.GetLabelFor(bip);
                }
                catch
                {
                    data.ParameterName = pId.Value.ToString();
                }
            }
            else
            {
                // A non-negative id is looked up in the source document. If it is neither a shared
                // parameter nor a ParameterElement, only the name is left unset.
                var elem = doc.GetElement(pId);
                if (elem is SharedParameterElement spe)
                {
                    data.ParameterName = spe.Name;
                    // The GUID lets the target document match the shared parameter first, before
                    // falling back to a name search.
                    data.SharedParameterGuid = spe.GuidValue.ToString();
                }
                else if (elem is ParameterElement pe)
                {
                    data.ParameterName = pe.Name;
                }
            }
        }

        /// <summary>
        /// Deserializes a FilterElementData object into an ElementFilter for a target document.
        /// </summary>
        public static ElementFilter Deserialize(FilterElementData data, Document doc, List<string> missing = null)
        {
            // An unknown LogicType falls through the switch, and any exception is swallowed; both
            // cases return null.
            if (data == null) return null;

            try
            {
                switch (data.LogicType)
                {
                    case Labels.Const.FilterRoot:
                        // Children that fail are dropped individually. If none survive, null is
                        // returned instead of an empty And filter, and the parent drops this node
                        // in turn.
                        var andFilters = data.Children?.Select(c => Deserialize(c, doc, missing))
                                .Where(f => f != null).ToList();
                        return andFilters != null && andFilters.Any() ? new LogicalAndFilter(andFilters) : null;

                    case Labels.Const.FilterOr:
                        var orFilters = data.Children?.Select(c => Deserialize(c, doc, missing))
                                .Where(f => f != null).ToList();
                        return orFilters != null && orFilters.Any() ? new LogicalOrFilter(orFilters) : null;

                    case Labels.Const.FilterParameter:
                        var paramRules = data.Rules?.Select(r => DeserializeRule(r, doc, missing))
                                .Where(r => r != null).ToList();
                        // The parameter filter is rebuilt only from the rules that resolved; an
                        // empty rule list yields null rather than a filter with no rules.
                        return paramRules != null && paramRules.Any() ? new ElementParameterFilter(paramRules, data.IsInverted) : null;
                }
            }
            catch { }

            return null;
        }

        private static FilterRule DeserializeRule(FilterRuleData data, Document doc, List<string> missing = null)
        {
            if (data == null) return null;

            try
            {
                ElementId parameterId = GetParameterId(data, doc);
                // A shared-parameter-applicable rule identifies its parameter by name, so it may
                // continue without a resolved id; every other rule type reports the parameter as
                // missing and is skipped.
                if (parameterId == null || parameterId == ElementId.InvalidElementId)
                {
                    if (data.RuleType != Labels.Const.RuleType_SharedParameterApplicable)
                    {
                        missing?.Add(string.IsNullOrEmpty(data.ParameterName) ? Labels.Const.MissingParam : data.ParameterName);
                        return null;
                    }
                }

                // The inverse prefix is stripped with Substring(1), and the remainder selects the
                // evaluator.
                bool isInverse = data.EvaluatorType?.StartsWith(Labels.Const.Inverse) ?? false;
                string evalType = isInverse ? data.EvaluatorType.Substring(1) : (data.EvaluatorType ?? string.Empty);

                var valueProvider = new ParameterValueProvider(parameterId);

                switch (data.RuleType)
                {
                    case Labels.Const.RuleType_String:
                        var stringEval = GetStringEvaluator(evalType);
                        if (stringEval == null) return null;
                        FilterRule strRule = new FilterStringRule(valueProvider, stringEval, data.Value ?? string.Empty);
                        return isInverse ? new FilterInverseRule(strRule) : strRule;

                    case Labels.Const.RuleType_Integer:
                        // A value that does not parse as an integer drops the rule silently
                        // without adding to the missing list.
                        if (!int.TryParse(data.Value, out int intVal)) return null;
                        var numEvalInt = GetNumericEvaluator(evalType);
                        if (numEvalInt == null) return null;
                        FilterRule intRule = new FilterIntegerRule(valueProvider, numEvalInt, intVal);
                        return isInverse ? new FilterInverseRule(intRule) : intRule;

                    case Labels.Const.RuleType_Double:
                        if (!double.TryParse(data.Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double dblVal)) return null;
                        var numEvalDbl = GetNumericEvaluator(evalType);
                        if (numEvalDbl == null) return null;
                        // A stored tolerance that is zero or negative is replaced by 0.000000001
                        // as the comparison epsilon.
                        double tol = data.Tolerance > 0 ? data.Tolerance : 0.000000001;
                        FilterRule dblRule = new FilterDoubleRule(valueProvider, numEvalDbl, dblVal, tol);
                        return isInverse ? new FilterInverseRule(dblRule) : dblRule;

                    case Labels.Const.RuleType_ElementId:
                        if (!long.TryParse(data.Value, out long idVal)) return null;

                        // When both the name and the class were captured, the element is found in
                        // the target by matching both. Both instance and type elements are
                        // searched, and the first match wins if names repeat.
                        if (!string.IsNullOrEmpty(data.ValueElementName) && !string.IsNullOrEmpty(data.ValueElementClass))
                        {
                            Element valElem = null;
                            try
                            {
                                valElem = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                                    .Concat(new FilteredElementCollector(doc).WhereElementIsElementType().ToElements())
                                    .FirstOrDefault(e => e.GetType().Name == data.ValueElementClass && e.Name == data.ValueElementName);
                            }
                            catch { }

                            // A referenced element that cannot be found is reported by its name,
                            // and the rule is skipped instead of pointing at an unrelated id.
                            if (valElem == null)
                            {
                                missing?.Add(data.ValueElementName);
                                return null;
                            }
                            idVal = ElementIdHelper.GetValue(valElem.Id);
                        }

                        var numEvalId = GetNumericEvaluator(evalType);
                        if (numEvalId == null) return null;
                        FilterRule idRule = new FilterElementIdRule(valueProvider, numEvalId, new ElementId((long)(int)idVal));
                        return isInverse ? new FilterInverseRule(idRule) : idRule;

                    case Labels.Const.RuleType_SharedParameterApplicable:
                        string paramName = data.ParameterName;
                        // The stored parameter name is preferred; the GUID lookup in the target
                        // document runs only when the name is empty.
                        if (string.IsNullOrEmpty(paramName) && !string.IsNullOrEmpty(data.SharedParameterGuid))
                        {
                            if (Guid.TryParse(data.SharedParameterGuid, out Guid guid))
                            {
                                var sp = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                                    .Cast<SharedParameterElement>().FirstOrDefault(x => x.GuidValue == guid);
                                paramName = sp?.Name;
                            }
                        }
                        return new SharedParameterApplicableRule(paramName ?? string.Empty);

                    case Labels.Const.RuleType_HasValue:
                        // Has-value and has-no-value rules need only the parameter id resolved
                        // above.
                        return ParameterFilterRuleFactory.CreateHasValueParameterRule(parameterId);

                    case Labels.Const.RuleType_HasNoValue:
                        return ParameterFilterRuleFactory.CreateHasNoValueParameterRule(parameterId);
                }
            }
            catch { }

            return null;
        }

        private static ElementId GetParameterId(FilterRuleData data, Document doc)
        {
            // A value of -1 means no built-in parameter; any other value is used directly as the
            // id, since built-in parameter ids are the same across documents.
            if (data.BuiltInParameterId != -1)
            {
                return new ElementId((long)data.BuiltInParameterId);
            }

            // Resolution order is built-in id, then shared parameter GUID, then a ParameterElement
            // whose name matches exactly, with the first match taken.
            if (!string.IsNullOrEmpty(data.SharedParameterGuid))
            {
                if (Guid.TryParse(data.SharedParameterGuid, out Guid guid))
                {
                    var spe = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                        .Cast<SharedParameterElement>().FirstOrDefault(x => x.GuidValue == guid);
                    if (spe != null) return spe.Id;
                }
            }

            if (!string.IsNullOrEmpty(data.ParameterName))
            {
                // Fallback search (ParameterElement etc.)
                var pe = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                    .Cast<ParameterElement>().FirstOrDefault(x => x.Name == data.ParameterName);
                if (pe != null) return pe.Id;
            }

            // InvalidElementId signals "not found", and DeserializeRule treats it the same as
            // null.
            return ElementId.InvalidElementId;
        }

        private static FilterStringRuleEvaluator GetStringEvaluator(string name)
        {
            switch (name)
            {
                case Labels.Const.Evaluator_FilterStringEquals: return new FilterStringEquals();
                case Labels.Const.Evaluator_FilterStringContains: return new FilterStringContains();
                case Labels.Const.Evaluator_FilterStringBeginsWith: return new FilterStringBeginsWith();
                case Labels.Const.Evaluator_FilterStringEndsWith: return new FilterStringEndsWith();
                case Labels.Const.Evaluator_FilterStringGreater: return new FilterStringGreater();
                case Labels.Const.Evaluator_FilterStringGreaterOrEqual: return new FilterStringGreaterOrEqual();
                case Labels.Const.Evaluator_FilterStringLess: return new FilterStringLess();
                case Labels.Const.Evaluator_FilterStringLessOrEqual: return new FilterStringLessOrEqual();
            }
            // Unrecognized evaluator names, including an empty one, fall back to an equality
            // evaluator rather than failing.
            return new FilterStringEquals();
        }

        private static FilterNumericRuleEvaluator GetNumericEvaluator(string name)
        {
            switch (name)
            {
                case Labels.Const.Evaluator_FilterNumericEquals: return new FilterNumericEquals();
                case Labels.Const.Evaluator_FilterNumericGreater: return new FilterNumericGreater();
                case Labels.Const.Evaluator_FilterNumericGreaterOrEqual: return new FilterNumericGreaterOrEqual();
                case Labels.Const.Evaluator_FilterNumericLess: return new FilterNumericLess();
                case Labels.Const.Evaluator_FilterNumericLessOrEqual: return new FilterNumericLessOrEqual();
            }
            // As with strings, an unknown numeric evaluator name becomes an equals comparison, so
            // a mismatched name changes the rule's meaning instead of dropping it.
            return new FilterNumericEquals();
        }
    }
}
