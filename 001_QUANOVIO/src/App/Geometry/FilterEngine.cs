/*
 * Reads the parameter filters of a Revit document and converts each filter's categories and
 * ElementFilter into a ComponentRecord, whose Parent is a tree of TreeNode and ElementRecord
 * rules. It then tests elements against that tree. BuildFilterInfos only produces a sorted listing
 * with a category summary. MatchFilters builds the components, stores them in the caller's
 * dictionary and collects matching indices of model.Bounds per filter; MatchElements applies
 * components it is given to explicit element ids. Evaluation runs Passes → Evaluate → EvaluateRule
 * → the string or numeric evaluator → FindParameter, with an unsupported counter passed by ref and
 * bumped for any node, rule name or evaluator not recognised. Most API calls sit in empty catch
 * blocks, so a failure becomes missing data instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Autodesk.Revit.DB;
using Strings = global::Resources.Strings;

namespace App.Geometry
{
    /// <summary>
    /// 读取文档中的参数筛选器，转换为规则树，并对构件逐条评估
    /// </summary>
    internal static class FilterEngine
    {
        // 列出所有参数筛选器及其类别摘要（按名称排序）
        public static List<ItemRecord> BuildFilterInfos(Document doc)
        {
            List<ItemRecord> items = new List<ItemRecord>();
            // Each ParameterFilterElement yields one ItemRecord; the list is put in name order
            // only at the end.
            foreach (ParameterFilterElement filter in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
            {
                ItemRecord item = new ItemRecord
                {
                    Id = ElementIdHelper.GetValue(filter.Id),
                    Name = filter.Name
                };
                List<string> names = new List<string>();
                // If GetCategories throws, the filter is still listed with whatever names were
                // gathered before the failure.
                try
                {
                    foreach (ElementId categoryId in filter.GetCategories())
                    {
                        string name = null;
                        try
                        {
                            // A category id that cannot be resolved, or whose name is empty, is
                            // dropped without failing the whole filter.
                            name = Category.GetCategory(doc, categoryId)?.Name;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(name))
                            names.Add(name);
                    }
                }
                catch
                {
                }
                // Sorting before truncation decides which three names appear in the summary.
                names.Sort(StringComparer.CurrentCulture);

                // Example: five categories give the first three sorted names joined by the
                // separator, plus a localized suffix carrying the count 2; exactly three
                // categories are all shown with no suffix.
                if (names.Count == 0)
                {
                    item.Description = Strings.p();
                }
                else if (names.Count > 3)
                {
                    string head = string.Join(Strings.Bz(), names.Take(3));
                    int rest = names.Count - 3;
                    // Lang.T receives two localized variants, each with the remaining count placed
                    // between two resource fragments.
                    item.Description = head + Lang.T($"{Strings.aGf()}{rest}{Strings.Tb()}", $"{Strings.aIG()}{rest}{Strings.dy()}");
                }
                else
                {
                    item.Description = string.Join(Strings.Bz(), names);
                }
                items.Add(item);
            }
            return items.OrderBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        }

        // 逐筛选器命中模型中的构件；无法评估的规则计入 unsupported
        public static List<GroupRecord> MatchFilters(Document doc, MeshModel model, IList<Document> documents, IEnumerable<long> filterIds, Dictionary<long, ComponentRecord> components, out int unsupported)
        {
            // unsupported is summed across all filters; each filter's local skipped count is added
            // after all its parts are processed.
            unsupported = 0;
            List<GroupRecord> groups = new List<GroupRecord>();

            // Groups indices into model.Bounds by PartIndex, so each part's source is looked up
            // once per filter. Example: PartIndex values 0, 1, 0 give {0: [0, 2], 1: [1]}.
            Dictionary<int, List<int>> byPart = new Dictionary<int, List<int>>();
            for (int i = 0; i < model.Bounds.Count; i++)
            {
                int part = model.Bounds[i].PartIndex;
                if (!byPart.TryGetValue(part, out List<int> list))
                    byPart[part] = list = new List<int>();
                list.Add(i);
            }

            foreach (long filterId in filterIds)
            {
                // Ids that do not resolve to a ParameterFilterElement are skipped and get no
                // group.
                ParameterFilterElement filter = doc.GetElement(ElementIdHelper.Create(filterId)) as ParameterFilterElement;
                if (filter == null)
                    continue;

                ComponentRecord component = BuildComponent(doc, filter);
                // components is filled as a side effect, keyed by filter id, and a repeated id
                // overwrites the earlier entry.
                components[filterId] = component;
                GroupRecord group = new GroupRecord
                {
                    Id = filterId,
                    Label = component.Key
                };
                groups.Add(group);

                // The native ElementFilter is used only for hidden sources; the other sources are
                // evaluated through the converted rule tree.
                ElementFilter elementFilter = null;
                try
                {
                    elementFilter = filter.GetElementFilter();
                }
                catch
                {
                }

                int skipped = 0;
                foreach (KeyValuePair<int, List<int>> pair in byPart)
                {
                    PartInfo source = model.Sources[pair.Key];
                    // Candidates are bounds whose SecondKey is one of the filter's category ids in
                    // component.Links, so rules are never evaluated on other categories.
                    List<int> candidates = pair.Value.Where(i => component.Links.Contains(model.Bounds[i].SecondKey)).ToList();
                    if (candidates.Count == 0)
                        continue;

                    // For hidden sources, Revit evaluates the filter natively in doc over the
                    // element ids taken from FirstKey. Without a filter, every category match is
                    // accepted.
                    if (source.IsHidden)
                    {
                        if (elementFilter == null)
                        {
                            group.Indices.AddRange(candidates);
                            continue;
                        }

                        List<ElementId> ids = candidates.Select(i => ElementIdHelper.Create(model.Bounds[i].FirstKey)).ToList();
                        HashSet<long> passed = new HashSet<long>();
                        try
                        {
                            // If the collector throws, passed stays empty and no candidate of this
                            // part is added.
                            foreach (ElementId id in new FilteredElementCollector(doc, ids).WherePasses(elementFilter).ToElementIds())
                                passed.Add(ElementIdHelper.GetValue(id));
                        }
                        catch
                        {
                        }
                        foreach (int i in candidates)
                        {
                            if (passed.Contains(model.Bounds[i].FirstKey))
                                group.Indices.Add(i);
                        }
                    }
                    else
                    {
                        // Otherwise the part index selects an entry of documents. Parts beyond the
                        // list, or with a null entry, are skipped.
                        Document sourceDoc = pair.Key < documents.Count ? documents[pair.Key] : null;
                        if (sourceDoc == null)
                            continue;

                        foreach (int i in candidates)
                        {
                            Element element = null;
                            try
                            {
                                element = sourceDoc.GetElement(ElementIdHelper.Create(model.Bounds[i].FirstKey));
                            }
                            catch
                            {
                            }
                            // Elements that cannot be fetched from the source document are left
                            // out silently; the rest go through Passes.
                            if (element != null && Passes(component, element, ref skipped))
                                group.Indices.Add(i);
                        }
                    }
                }
                // skipped only grows in the non-hidden branch, because native evaluation reports
                // no unsupported rules.
                unsupported += skipped;
            }
            return groups;
        }

        // 对给定构件逐筛选器评估
        public static List<ContactRecord> MatchElements(Document doc, IEnumerable<ComponentRecord> components, ICollection<long> elementIds)
        {
            // Ids are resolved once. Only elements with a category are kept, because the category
            // test below needs Category.Id.
            List<ContactRecord> results = new List<ContactRecord>();
            List<Element> elements = new List<Element>();
            foreach (long elementId in elementIds)
            {
                Element element = null;
                try
                {
                    element = doc.GetElement(ElementIdHelper.Create(elementId));
                }
                catch
                {
                }
                if (element?.Category != null)
                    elements.Add(element);
            }

            foreach (ComponentRecord component in components)
            {
                ContactRecord record = new ContactRecord { Id = component.Id };
                // ForwardKeys receives every requested id, including ones that did not resolve,
                // while BackwardKeys receives only the matches.
                foreach (long elementId in elementIds)
                    record.ForwardKeys.Add(elementId);

                int skipped = 0;
                foreach (Element element in elements)
                {
                    // Same two-stage test as MatchFilters: the category must be in Links before
                    // the rule tree is evaluated.
                    if (component.Links.Contains(ElementIdHelper.GetValue(element.Category.Id)) && Passes(component, element, ref skipped))
                        record.BackwardKeys.Add(ElementIdHelper.GetValue(element.Id));
                }
                results.Add(record);
            }
            return results;
        }

        /// <summary>
        /// Id and Key come from the filter, Links from its category ids and Parent from its
        /// converted ElementFilter. If either API call throws, that part keeps its default, and a
        /// null Parent makes Passes accept every element in the categories.
        /// </summary>
        private static ComponentRecord BuildComponent(Document doc, ParameterFilterElement filter)
        {
            ComponentRecord component = new ComponentRecord
            {
                Id = ElementIdHelper.GetValue(filter.Id),
                Key = filter.Name
            };
            try
            {
                foreach (ElementId categoryId in filter.GetCategories())
                    component.Links.Add(ElementIdHelper.GetValue(categoryId));
            }
            catch
            {
            }

            ElementFilter elementFilter = null;
            try
            {
                elementFilter = filter.GetElementFilter();
            }
            catch
            {
            }
            if (elementFilter != null)
                component.Parent = ConvertFilter(doc, elementFilter);
            return component;
        }

        // 规则树节点：0 = 与，1 = 或，2 = 参数规则，3 = 类别，9 = 不支持
        private static TreeNode ConvertFilter(Document doc, ElementFilter filter)
        {
            // Recursion mirrors Revit's nesting of logical filters. Children keep their order,
            // which determines where Evaluate short-circuits.
            if (filter is LogicalAndFilter andFilter)
            {
                return new TreeNode
                {
                    Depth = 0,
                    Children = andFilter.GetFilters().Select(f => ConvertFilter(doc, f)).ToList()
                };
            }
            if (filter is LogicalOrFilter orFilter)
            {
                return new TreeNode
                {
                    Depth = 1,
                    Children = orFilter.GetFilters().Select(f => ConvertFilter(doc, f)).ToList()
                };
            }
            // All rules of one ElementParameterFilter go into Entries, and Evaluate requires every
            // one of them to hold.
            if (filter is ElementParameterFilter parameterFilter)
            {
                return new TreeNode
                {
                    Depth = 2,
                    Entries = parameterFilter.GetRules().Select(r => ConvertRule(doc, r)).ToList()
                };
            }
            if (filter is ElementCategoryFilter categoryFilter)
            {
                return new TreeNode
                {
                    Depth = 3,
                    Code = ElementIdHelper.GetValue(categoryFilter.CategoryId)
                };
            }
            // Any other filter type becomes node 9, which Evaluate counts as unsupported and
            // treats as false.
            return new TreeNode { Depth = 9 };
        }

        private static ElementRecord ConvertRule(Document doc, FilterRule rule)
        {
            // An inverse rule wraps its converted inner rule in Parent; EvaluateRule negates it
            // later.
            if (rule is FilterInverseRule inverseRule)
            {
                return new ElementRecord
                {
                    Name = Strings.CMs(),
                    Parent = ConvertRule(doc, inverseRule.GetInnerRule())
                };
            }
            // Only the parameter name is kept, so applicability is later tested by name alone.
            if (rule is SharedParameterApplicableRule applicableRule)
            {
                return new ElementRecord
                {
                    Name = Strings.CMT(),
                    Title = applicableRule.ParameterName
                };
            }
            if (rule is FilterCategoryRule categoryRule)
            {
                return new ElementRecord
                {
                    Name = Strings.acq(),
                    Related = new HashSet<long>(categoryRule.GetCategories().Select(id => ElementIdHelper.GetValue(id)))
                };
            }

            // Generic path: a positive parameter id is resolved to a shared parameter (GUID plus
            // name) or a project parameter (definition name, falling back to element name). A
            // negative id stays only in Number, where FindParameter treats it as a built-in
            // parameter.
            ElementRecord record = new ElementRecord();
            ElementId parameterId = null;
            try
            {
                parameterId = rule.GetRuleParameter();
            }
            catch
            {
            }
            if (parameterId != null)
            {
                record.Number = ElementIdHelper.GetValue(parameterId);
                if (record.Number > 0L)
                {
                    try
                    {
                        Element parameterElement = doc.GetElement(parameterId);
                        if (parameterElement is SharedParameterElement sharedParameter)
                        {
                            record.Identifier = sharedParameter.GuidValue;
                            record.Title = sharedParameter.Name;
                        }
                        else if (parameterElement is ParameterElement projectParameter)
                        {
                            record.Title = projectParameter.GetDefinition()?.Name ?? projectParameter.Name;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Two rule kinds are recognised by runtime type name against resource strings. They
            // carry no value, and EvaluateRule treats them as a has-value check and its negation.
            string typeName = rule.GetType().Name;
            if (typeName == Strings.CMt())
            {
                record.Name = Strings.BTP();
                return record;
            }
            if (typeName == Strings.CMU())
            {
                record.Name = Strings.BTo();
                return record;
            }

            // Keeps the rule string, with null replaced by a resource default, and the evaluator's
            // type name, which EvaluateStringRule matches to pick the comparison.
            if (rule is FilterStringRule stringRule)
            {
                record.Name = Strings.BTm();
                record.Tag = stringRule.RuleString ?? Strings.p();
                record.Kind = stringRule.GetEvaluator().GetType().Name;
                return record;
            }

            // Kind holds the evaluator's type name for every numeric rule; the concrete subtype
            // decides which value fields are filled.
            if (rule is FilterNumericValueRule numericRule)
            {
                record.Kind = numericRule.GetEvaluator().GetType().Name;
                // ElementId rules store the raw id in Size and the referenced element's name in
                // Comment, so equality can later be checked by name.
                if (rule is FilterElementIdRule idRule)
                {
                    record.Name = Strings.SG();
                    record.Size = ElementIdHelper.GetValue(idRule.RuleValue);
                    try
                    {
                        record.Comment = doc.GetElement(idRule.RuleValue)?.Name;
                    }
                    catch
                    {
                    }
                }
                else if (rule is FilterDoubleRule doubleRule)
                {
                    // Double rules store the target in Minimum and the absolute epsilon in
                    // Maximum, which EvaluateNumericRule uses as a tolerance.
                    record.Name = Strings.BTN();
                    record.Minimum = doubleRule.RuleValue;
                    record.Maximum = Math.Abs(doubleRule.Epsilon);
                }
                else if (rule is FilterIntegerRule integerRule)
                {
                    // Integer rules set only Minimum and leave Maximum unset, so the tolerance is
                    // whatever ElementRecord holds by default.
                    record.Name = Strings.aNp();
                    record.Minimum = integerRule.RuleValue;
                }
                else
                {
                    // Any other numeric subtype gets a name that EvaluateRule does not route, so
                    // it is counted as unsupported and yields false.
                    record.Name = Strings.CMu();
                }
                return record;
            }

            record.Name = Strings.CMu();
            return record;
        }

        private static bool Passes(ComponentRecord component, Element element, ref int unsupported)
        {
            // A component without a tree passes every element in its categories.
            return component.Parent == null || Evaluate(component.Parent, element, ref unsupported);
        }

        private static bool Evaluate(TreeNode node, Element element, ref int unsupported)
        {
            // AND stops at the first false child and OR at the first true one, so unsupported
            // nodes after that point are never counted. An empty AND is true and an empty OR is
            // false.
            switch (node.Depth)
            {
                case 0:
                    foreach (TreeNode child in node.Children)
                    {
                        if (!Evaluate(child, element, ref unsupported))
                            return false;
                    }
                    return true;
                case 1:
                    foreach (TreeNode child in node.Children)
                    {
                        if (Evaluate(child, element, ref unsupported))
                            return true;
                    }
                    return false;
                case 2:
                    foreach (ElementRecord rule in node.Entries)
                    {
                        // A null result (missing parameter) counts as a failed rule here.
                        if (!EvaluateRule(rule, element, ref unsupported).GetValueOrDefault())
                            return false;
                    }
                    return true;
                case 3:
                    return element.Category != null && ElementIdHelper.GetValue(element.Category.Id) == node.Code;
                default:
                    unsupported++;
                    return false;
            }
        }

        // 返回 null 表示参数缺失或无法取值
        private static bool? EvaluateRule(ElementRecord rule, Element element, ref int unsupported)
        {
            string kind = rule.Name;
            // A record without a Name cannot be routed, so it counts as unsupported.
            if (kind == null)
            {
                unsupported++;
                return false;
            }

            if (kind == Strings.CMs())
            {
                // A null inner result propagates, so a missing parameter stays missing instead of
                // turning into a match under inversion.
                bool? inner = EvaluateRule(rule.Parent, element, ref unsupported);
                if (!inner.HasValue)
                    return null;
                return !inner.Value;
            }
            if (kind == Strings.CMT())
                return FindParameter(element, null, rule.Title) != null;
            if (kind == Strings.acq())
                return element.Category != null && rule.Related.Contains(ElementIdHelper.GetValue(element.Category.Id));
            if (kind == Strings.BTP() || kind == Strings.BTo())
            {
                Parameter parameter = FindParameter(element, rule);
                // Here a value means the parameter exists and has a value, and a string-stored
                // parameter must also be non-empty. Example: a string parameter set to "" counts
                // as having no value.
                bool hasValue = parameter != null && parameter.HasValue
                    && (parameter.StorageType != StorageType.String || !string.IsNullOrEmpty(parameter.AsString()));
                return kind == Strings.BTP() ? hasValue : !hasValue;
            }
            if (kind == Strings.BTm())
                return EvaluateStringRule(rule, element, ref unsupported);
            if (kind == Strings.SG() || kind == Strings.aNp() || kind == Strings.BTN())
                return EvaluateNumericRule(rule, element, ref unsupported);

            unsupported++;
            return false;
        }

        private static bool? EvaluateStringRule(ElementRecord rule, Element element, ref int unsupported)
        {
            Parameter parameter = FindParameter(element, rule);
            if (parameter == null)
                return null;

            // Non-string parameters are compared through their formatted display string from
            // AsValueString. A null value becomes the resource default.
            string value = (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? Strings.p();
            string expected = rule.Tag;
            // Every comparison uses the current culture and ignores case. Example: value "Wall-A"
            // with expected "wall" passes the starts-with check, and compare is above 0.
            int compare = string.Compare(value, expected, StringComparison.CurrentCultureIgnoreCase);
            string evaluator = rule.Kind;

            if (evaluator == Strings.BTp())
                return compare == 0;
            if (evaluator == Strings.BTR())
                return value.StartsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            if (evaluator == Strings.BTq())
                return value.EndsWith(expected, StringComparison.CurrentCultureIgnoreCase);
            if (evaluator == Strings.BTQ())
                return value.IndexOf(expected, StringComparison.CurrentCultureIgnoreCase) >= 0;
            if (evaluator == Strings.BTr())
                return compare > 0;
            if (evaluator == Strings.BTS())
                return compare >= 0;
            if (evaluator == Strings.BTs())
                return compare < 0;
            if (evaluator == Strings.BTT())
                return compare <= 0;

            // An evaluator type name that matches none of the resource strings counts as
            // unsupported.
            unsupported++;
            return false;
        }

        private static bool? EvaluateNumericRule(ElementRecord rule, Element element, ref int unsupported)
        {
            Parameter parameter = FindParameter(element, rule);
            // A missing parameter, or one without a value, returns null and does not count as
            // unsupported.
            if (parameter == null || !parameter.HasValue)
                return null;

            double actual;
            double expected = rule.Minimum;
            double tolerance = rule.Maximum;

            if (rule.Name == Strings.SG())
            {
                // ElementId rules need an ElementId-stored parameter; any other storage gives
                // null.
                if (parameter.StorageType != StorageType.ElementId)
                    return null;

                ElementId valueId = parameter.AsElementId();
                long value = ElementIdHelper.GetValue(valueId);
                if (rule.Kind == Strings.BTt())
                {
                    // Negative ids are compared as raw numbers. Positive ids are compared by the
                    // names of the referenced elements, ignoring case, so two different elements
                    // with equal names match.
                    if (value < 0L || rule.Size < 0L)
                        return value == rule.Size;

                    string valueName = null;
                    try
                    {
                        valueName = element.Document.GetElement(valueId)?.Name;
                    }
                    catch
                    {
                    }
                    return valueName != null && rule.Comment != null && string.Equals(valueName, rule.Comment, StringComparison.CurrentCultureIgnoreCase);
                }
                // For the other evaluators the raw id numbers are compared, using the same
                // tolerance logic as numeric values.
                actual = value;
                expected = rule.Size;
            }
            else if (parameter.StorageType == StorageType.Double)
            {
                actual = parameter.AsDouble();
            }
            else if (parameter.StorageType == StorageType.Integer)
            {
                actual = parameter.AsInteger();
            }
            else
            {
                return null;
            }

            // Example: expected 10, tolerance 0.01, actual 10.005 gives diff 0.005. Equality is
            // true, greater is false because it needs diff above 0.01, less is false, and both
            // at-least and at-most are true.
            double diff = actual - expected;
            string evaluator = rule.Kind;
            if (evaluator == Strings.BTt())
                return Math.Abs(diff) <= tolerance;
            if (evaluator == Strings.BTU())
                return diff > tolerance;
            if (evaluator == Strings.BTu())
                return diff >= -tolerance;
            if (evaluator == Strings.BTV())
                return diff < -tolerance;
            if (evaluator == Strings.BTv())
                return diff <= tolerance;

            // Unrecognised numeric evaluator names count as unsupported.
            unsupported++;
            return false;
        }

        private static Parameter FindParameter(Element element, ElementRecord rule)
        {
            // A negative Number is cast to BuiltInParameter and looked up first on the instance,
            // then on its type element. A Number of zero or above goes to the GUID and name
            // lookup.
            if (rule.Number < 0L)
            {
                BuiltInParameter builtIn = (BuiltInParameter)(int)rule.Number;
                Parameter parameter = null;
                try
                {
                    parameter = element.get_Parameter(builtIn);
                }
                catch
                {
                }
                if (parameter == null)
                {
                    try
                    {
                        parameter = element.Document.GetElement(element.GetTypeId())?.get_Parameter(builtIn);
                    }
                    catch
                    {
                    }
                }
                return parameter;
            }
            return FindParameter(element, rule.Identifier, rule.Title);
        }

        // 先查实例参数，再查类型参数
        private static Parameter FindParameter(Element element, Guid? guid, string name)
        {
            // The type element is consulted only when the instance has no matching parameter, so
            // an instance parameter shadows a type parameter of the same identity.
            Parameter parameter = Lookup(element);
            if (parameter == null)
            {
                try
                {
                    parameter = Lookup(element.Document.GetElement(element.GetTypeId()));
                }
                catch
                {
                }
            }
            return parameter;

            // Lookup tries the GUID first and then the name. It returns null when the GUID misses
            // and the name is empty, or when either call throws.
            Parameter Lookup(Element target)
            {
                if (target == null)
                    return null;
                try
                {
                    if (guid.HasValue)
                    {
                        Parameter byGuid = target.get_Parameter(guid.Value);
                        if (byGuid != null)
                            return byGuid;
                    }
                    if (!string.IsNullOrEmpty(name))
                        return target.LookupParameter(name);
                }
                catch
                {
                }
                return null;
            }
        }
    }
}
