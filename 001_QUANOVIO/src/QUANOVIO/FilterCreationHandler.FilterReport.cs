/*
 * Turns Revit filter rules into text, groups filter entries with a union-find forest kept in an
 * int array, hashes sets of long ids, collects the element ids a parameter filter selects, and
 * writes a diagnostic report. WriteFilterReport reads the item list alongside the parent array, so
 * index i of the list must match index i of that array. Because it calls FindRoot, writing the
 * report also shortens paths inside that array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Returns null for a null rule, an unrecognised rule type, or any exception while reading
        /// the rule. Each known type gives a prefix, the parameter id, the evaluator's class name
        /// and the rule value, joined by the same delimiter.
        /// </summary>
        private static string DescribeRule(Autodesk.Revit.DB.FilterRule rule)
        {
            if (rule == null) return null;
            try
            {
                // An inverse rule recurses on its inner rule and prefixes the result; if the inner
                // rule gives null, so does the whole rule.
                FilterInverseRule inv = rule as FilterInverseRule;
                if (inv != null)
                {
                    return DescribeRule(inv.GetInnerRule()) is string s ? Resources.Strings.cD() + s : null;
                }

                var paramName = ToLongId(rule.GetRuleParameter()).ToString();

                FilterStringRule sr = rule as FilterStringRule;
                if (sr != null)
                {
                    return Resources.Strings.cd() + paramName +
                           Resources.Strings.cE() + sr.GetEvaluator().GetType().Name +
                           Resources.Strings.cE() + sr.RuleString;
                }
                FilterIntegerRule ir = rule as FilterIntegerRule;
                if (ir != null)
                {
                    return Resources.Strings.ce() + paramName +
                           Resources.Strings.cE() + ir.GetEvaluator().GetType().Name +
                           Resources.Strings.cE() + ir.RuleValue;
                }
                FilterDoubleRule dr = rule as FilterDoubleRule;
                if (dr != null)
                {
                    // Value and epsilon are formatted with the invariant culture, so the text does
                    // not change with the user's locale.
                    double epsilon = dr.Epsilon;
                    return Resources.Strings.cF() + paramName +
                           Resources.Strings.cE() + dr.GetEvaluator().GetType().Name +
                           Resources.Strings.cE() + dr.RuleValue.ToString(Resources.Strings.bZ(), System.Globalization.CultureInfo.InvariantCulture) +
                           Resources.Strings.cE() + epsilon.ToString(Resources.Strings.bZ(), System.Globalization.CultureInfo.InvariantCulture);
                }
                FilterElementIdRule er = rule as FilterElementIdRule;
                if (er != null)
                {
                    return Resources.Strings.cf() + paramName +
                           Resources.Strings.cE() + er.GetEvaluator().GetType().Name +
                           Resources.Strings.cE() + ToLongId(er.RuleValue);
                }
                // This rule type carries no evaluator or value here, so only the parameter id is
                // written.
                if (rule is SharedParameterApplicableRule)
                {
                    return Resources.Strings.cG() + paramName;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks to the root of i, pointing each visited node at its grandparent (path halving), so
        /// the array is changed even on lookup. Example: with parent {0,0,1}, FindRoot(2) sets
        /// parent[2] to 0 and returns 0. Every chain must end at a self-parented index, or the loop
        /// never ends.
        /// </summary>
        private static int FindRoot(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        /// <summary>
        /// Hangs j's root under i's root with no rank kept; joining a set with itself changes
        /// nothing.
        /// </summary>
        private static void UnionSets(int[] parent, int i, int j)
        {
            i = FindRoot(parent, i);
            j = FindRoot(parent, j);
            if (i != j) parent[j] = i;
        }

        /// <summary>
        /// Seeds with the count, then XORs one mixed value per id; XOR ignores order, so equal sets
        /// give equal hashes whatever their enumeration order, though different sets can still
        /// collide.
        /// </summary>
        private static long ComputeSetHash(System.Collections.Generic.HashSet<long> ids)
        {
            long sum = ids.Count;
            foreach (long id in ids)
            {
                // The cast needs unchecked because the constant exceeds long.MaxValue.
                long h = id * unchecked((long)0x9E3779B97F4A7C15);
                // The unsigned shift folds high bits into low bits without sign extension.
                h ^= h >>> 31;
                sum ^= h;
            }
            return sum;
        }

        /// <summary>
        /// Does nothing unless diagnostic logging is on, and swallows every failure, including file
        /// I/O. Each entry line shows its set root, target and source counts (-1 when a set is
        /// null) and the filter name.
        /// </summary>
        private static void WriteFilterReport(System.Collections.Generic.List<FilterEntry> items, int[] parent)
        {
            if (!DiagLog.Enabled) return;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg());
                Directory.CreateDirectory(folder);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine(Resources.Strings.cH() + DateTime.Now.ToString(Resources.Strings.ch()));
                sb.AppendLine(Resources.Strings.cI());
                sb.AppendLine(Resources.Strings.ci());
                sb.AppendLine(Resources.Strings.cJ());
                sb.AppendLine(Resources.Strings.cj());
                sb.AppendLine();
                
                for (int i = 0; i < items.Count; i++)
                {
                    FilterEntry item = items[i];
                    sb.AppendLine(string.Format(Resources.Strings.cK(),
                        FindRoot(parent, i),
                        item.targetIds == null ? -1 : item.targetIds.Count,
                        item.sourceIds == null ? -1 : item.sourceIds.Count,
                        item.filterElement.Name));
                    sb.AppendLine(Resources.Strings.ck() + (item.sourceLabel ?? Resources.Strings.cL()));
                }
                
                sb.AppendLine();
                sb.AppendLine(Resources.Strings.cl());
                // Source ids are sorted ascending, so this listing does not depend on hash set
                // order.
                for (int i = 0; i < items.Count; i++)
                {
                    FilterEntry item = items[i];
                    sb.AppendLine(item.filterElement.Name + Resources.Strings.cM() + (item.sourceIds == null ? Resources.Strings.cm() : string.Join(Resources.Strings.T(), (from id in item.sourceIds orderby id select id))));
                }
                
                // Overwrites the same file on each call, and the encoding writes a UTF-8 byte
                // order mark.
                File.WriteAllText(Path.Combine(folder, Resources.Strings.cN()), sb.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        // 取得失敗時に null を返す
        private static System.Collections.Generic.HashSet<long> CollectElementIds(Document doc, ParameterFilterElement pf)
        {
            try
            {
                var ids = pf.GetCategories();
                // No categories gives an empty set, not null, so an empty result stays distinct
                // from a failure.
                if (ids == null || ids.Count == 0) return new System.Collections.Generic.HashSet<long>();
                var c = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(ids));
                ElementFilter ef = null;
                // If the element filter cannot be read, collection goes on with the category
                // filter alone, which can match more elements.
                try { ef = pf.GetElementFilter(); }
                catch { ef = null; }
                if (ef != null) c = c.WherePasses(ef);
                var set = new System.Collections.Generic.HashSet<long>();
                foreach (ElementId id in c.ToElementIds())
                    set.Add(ToLongId(id));
                return set;
            }
            catch { return null; }
        }
    }
}
