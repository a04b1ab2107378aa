using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO;
using QUANOVIO.IssueRecord.Utils;
using DB = Autodesk.Revit.DB;


namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// Session snapshot of schedulable parameters, keyed by display name and mapped to their parameter id.
    /// </summary>
    public static class SchedulableFieldService
    {
        /// <summary>Clear session state. Called at the start of each compile.</summary>
        public static void Reset()
        {
            // The state is static and outlives any one document. Only Reset clears it.
            paramIdsByName.Clear();
            collectedCategories.Clear();
            namesByCategory.Clear();
        }

        /// <summary>Record a schedulable field name with its parameter id.</summary>
        public static void Register(string name, long paramId)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            // Register overwrites an existing id, while Collect keeps the first id it sees.
            paramIdsByName[name] = paramId;
        }

        /// <summary>True when the display name is a known schedulable field.</summary>
        public static bool IsKnown(string name)
        {
            return !string.IsNullOrEmpty(name) && paramIdsByName.ContainsKey(name);
        }

        /// <summary>Schedulable kind of a known name. Unknown for anything IsKnown rejects.</summary>
        public static ParamKind KindOf(string name)
        {
            if (string.IsNullOrEmpty(name) || !paramIdsByName.TryGetValue(name, out long paramId))
                return ParamKind.Unknown;

            return ParamKey.KindOfParamId(paramId);
        }

        /// <summary>
        /// Resolve a known BuiltIn name on one element straight off the built-in ParamId. Null when the
        /// field is not registered, not BuiltIn, or the element does not carry that parameter.
        /// </summary>
        public static DB.Parameter GetParameter(DB.Element elem, string fieldName)
        {
            if (elem == null || string.IsNullOrEmpty(fieldName))
                return null;
            if (!paramIdsByName.TryGetValue(fieldName, out long paramId))
                return null;
            // Built-in parameter ids are negative. Non-negative ids belong to parameter elements
            // and cannot be cast to BuiltInParameter.
            if (paramId >= 0)
                return null;
            try
            {
                return elem.get_Parameter((DB.BuiltInParameter)paramId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Schedulable field names for a category. Harvested from an existing schedule of the category, or
        /// from a temporary schedule created in a transaction that is rolled back; the result is remembered
        /// so the category is only scanned once per session. Failure yields what was harvested so far.
        /// </summary>
        public static List<string> Collect(DB.Document doc, DB.BuiltInCategory bic, bool allowTransaction)
        {
            var result = new List<string>();
            if (doc == null)
                return result;

            // Cached by category alone, not by document. A different document in the same session
            // gets the same names until Reset.
            int key = (int)bic;
            if (collectedCategories.Contains(key))
            {
                // A collected category with no stored names means it was found unavailable, so the
                // result is empty.
                if (!namesByCategory.TryGetValue(key, out var memo))
                    return result; // already known unavailable this session
                return new List<string>(memo);
            }
            DB.Transaction tx = null;
            try
            {
                DB.Category category = null;
                try { category = DB.Category.GetCategory(doc, bic); } catch { }
                if (category == null)
                {
                    // A missing category is recorded so that it is not looked up again.
                    collectedCategories.Add(key);
                    return result;
                }
                var catId = ElementIdHelper.GetValue(category.Id);
                // An existing non-template schedule of the category is reused, so no transaction
                // is needed.
                var sched = new DB.FilteredElementCollector(doc).OfClass(typeof(DB.ViewSchedule))
                    .Cast<DB.ViewSchedule>()
                .FirstOrDefault(d =>
                {
                    try
                    {
                        return !d.IsTemplate && d.Definition != null
                            && ElementIdHelper.GetValue(d.Definition.CategoryId) == catId;
                    }
                    catch
                    {
                        return false;
                    }
                });
                // A temporary schedule is only made when allowed and the document can be modified.
                // Linked documents cannot be.
                if (sched == null && allowTransaction && !doc.IsReadOnly && !doc.IsLinked)
                {
                    tx = new DB.Transaction(doc, Resources.Strings.Bau());
                    tx.Start();
                    sched = DB.ViewSchedule.CreateSchedule(doc, category.Id);
                }
                // The category is not marked collected here, so a later call with allowTransaction
                // can try again.
                if (sched == null)
                    return result;

                foreach (var f in sched.Definition.GetSchedulableFields())
                {
                    // Only instance and type fields are kept.
                    if (f.FieldType != DB.ScheduleFieldType.Instance && f.FieldType != DB.ScheduleFieldType.ElementType)
                        continue;
                    string name = null;
                    try { name = f.GetName(doc); } catch { }
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    long id;
                    // A field whose parameter id cannot be read is skipped entirely.
                    try { id = ElementIdHelper.GetValue(f.ParameterId); } catch { continue; }
                    // The first id seen for a name wins across all categories.
                    if (!paramIdsByName.ContainsKey(name)) paramIdsByName[name] = id;
                    if (!result.Contains(name)) result.Add(name);
                }
                // The category is marked only after a full scan. An exception leaves it unmarked,
                // so it is retried, and the partial result is returned.
                collectedCategories.Add(key);
                namesByCategory[key] = new List<string>(result);
            }
            catch
            {
            }
            finally
            {
                if (tx != null)
                {
                    // Rolling back discards the temporary schedule. This runs on every exit, so
                    // the transaction is never left open.
                    try { if (tx.GetStatus() == DB.TransactionStatus.Started) TxCheck.RollBackIfOpen(tx); } catch { }
                    try { tx.Dispose(); } catch { }
                }
            }
            return result;
        }

        private static readonly Dictionary<string, long> paramIdsByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<int> collectedCategories = new HashSet<int>();
        private static readonly Dictionary<int, List<string>> namesByCategory = new Dictionary<int, List<string>>();
    }
}
