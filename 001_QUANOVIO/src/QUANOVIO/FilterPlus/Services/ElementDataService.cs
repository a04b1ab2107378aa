/*
 * Groups a Revit document's elements into a category → family → type tree that keeps the element
 * ids under each type. Collect picks the ids: the ids it is given, nothing for a Selection scope
 * without them, or a view-wide or document-wide collector. AddElement sends each element down a
 * plain, linked-model or import path, and every path ends in Accumulate, which fills nested
 * dictionaries keyed by category key, family name and type key. ToTreeNodes then sorts those
 * dictionaries into CategoryNode, FamilyNode and TypeNode objects. NamesOf applies the same naming
 * rules to a single element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Services;

public static class ElementDataService
{
    /// <summary>
    /// Fixed category key under which every link instance is grouped, whatever that instance's own
    /// category is.
    /// </summary>
    private const int LinkCategoryId   = -2001352;
    /// <summary>
    /// Fixed category key shared by every import instance, so all imports form one category node.
    /// </summary>
    private const int ImportCategoryId = int.MinValue + 1;

    public static List<CategoryNode> Collect(Document doc, CollectScope scope,
        ICollection<ElementId>? preselectedIds = null, bool splitByLevel = false)
    {
        // Category key maps to its accumulator. typeCache holds the (family, type) names for each
        // positive type-id key, so each type is resolved once per call. The first element seen for
        // a type decides the names used for all of its elements.
        var catDict   = new Dictionary<int, CatAccum>();
        var typeCache = new Dictionary<int, Tuple<string, string>>();

        List<ElementId> ids;
        // Given ids take priority over scope. A Selection scope with no ids given yields an empty
        // tree rather than a document scan.
        if (preselectedIds != null)
            ids = new List<ElementId>(preselectedIds);
        else if (scope == CollectScope.Selection)
            ids = new List<ElementId>();
        else
        {
            // Only this branch can throw out of Collect, which happens for a CurrentView scope
            // when there is no active view.
            using var collector = CollectFilteredElements(doc, scope);
            ids = collector.ToElementIds().ToList();
        }

        foreach (var id in ids)
        {
            // A failure on one element skips just that element, so the rest of the scan goes on.
            try { AddElement(doc, id, catDict, typeCache, splitByLevel); }
            catch { }
        }

        CategoryNode.LearnKinds(doc);

        return ToTreeNodes(catDict);
    }

    private static void AddElement(Document doc, ElementId eid,
        Dictionary<int, CatAccum> catDict,
        Dictionary<int, Tuple<string, string>> typeCache,
        bool splitByLevel = false)
    {
        var elem = doc.GetElement(eid);
        if (elem == null || !elem.IsValidObject) return;
        // Type elements are left out so only instances are counted. This matters for preselected
        // ids, because the collector path already excludes types.
        if (elem is ElementType) return;

        if (elem is RevitLinkInstance link)
        {
            // Links nested inside another link are skipped. If the nested check itself throws, the
            // link is still added.
            try { if (doc.GetElement(link.GetTypeId()) is RevitLinkType linkType && linkType.IsNestedLink) return; }
            catch { }
            AddLinkedElement(doc, eid, link, catDict, typeCache);
            return;
        }

        if (elem is ImportInstance import)
        {
            AddImportedInstance(eid, import, catDict);
            return;
        }

        // Elements that are neither links nor imports and have no category are left out entirely.
        if (elem.Category == null) return;

        string catName, catKey;
        int    catId;
        try
        {
            // If reading the category throws, the element is dropped rather than grouped under a
            // fallback.
            catName = NonBlank(elem.Category.Name, LocalizationManager.GetString("filter_text_36"));
            catId   = ToKey(elem.Category.Id);
        }
        catch
        {
            return;
        }

        string famName, typeName;
        int    typeKey;
        var  eTypeId     = elem.GetTypeId();
        // An invalid type id gives a key of -1, which falls to the else branch; only positive keys
        // are treated as real type ids.
        int  eTypeIdInt  = eTypeId != null ? ToKey(eTypeId) : -1;
        if (eTypeIdInt > 0)
        {
            Tuple<string, string> cached;
            if (!typeCache.TryGetValue(eTypeIdInt, out cached))
            {
                cached = ResolveTypeNames(doc, eTypeId, elem);
                typeCache[eTypeIdInt] = cached;
            }
            famName   = cached.Item1;
            typeName  = cached.Item2;
            typeKey   = eTypeIdInt;
        }
        else
        {
            // Untyped elements use the category name as their family and their own name as their
            // type, keyed by a hashed "category::name" string. For example, two untyped elements
            // both named "Ref" in one category share one type node.
            famName   = catName;
            typeName  = NonBlank(elem.Name, LocalizationManager.GetString("filter_text_37"));
            typeKey   = ToKey(catName + "::" + typeName);
        }

        string levelName = null;
        double levelElev = 0;
        if (splitByLevel)
        {
            // Name and elevation are read separately, so one of them can fail without losing the
            // other.
            var lvl = LevelLookup.Of(doc, elem);
            if (lvl != null)
            {
                try { levelName = lvl.Name; } catch { }
                try { levelElev = lvl.Elevation; } catch { }
            }
            // Elements with no level, or with a level whose name can't be read, get a fallback
            // label and elevation double.MaxValue. This makes them sort after the real levels
            // among rows that have the same type name.
            if (string.IsNullOrEmpty(levelName))
            {
                levelName = LocalizationManager.GetString("filter_text_38");
                levelElev = double.MaxValue;
            }
            // Same type on two levels gives two nodes, e.g. "412@@Level 1" and "412@@Level 2".
            // From here typeKey is a hashed key (≤ 0), not the type's element id.
            typeKey = ToKey(typeKey.ToString() + "@@" + levelName);
        }

        Accumulate(catDict, catId, catName, famName, typeName, typeKey, eid, levelName, levelElev);
    }

    private static void AddImportedInstance(ElementId id, ImportInstance imp,
        Dictionary<int, CatAccum> catDict)
    {
        // The import's own category name, or a fallback, becomes the family. The type is that name
        // plus a linked-or-imported label, so all linked imports of one category share one type
        // node.
        string catName = LocalizationManager.GetString("filter_text_39");
        try { if (imp.Category != null) catName = NonBlank(imp.Category.Name, LocalizationManager.GetString("filter_text_39")); }
        catch { }

        string famName  = catName;
        string instName = imp.IsLinked ? LocalizationManager.GetString("filter_text_93") : LocalizationManager.GetString("filter_text_94");
        string typeName = catName + " : " + instName + "...";
        // The hashed key is zero or below, so it can't collide with a positive type-id key.
        int    typeKey  = ToKey(famName + "::" + typeName);

        Accumulate(catDict, ImportCategoryId, LocalizationManager.GetString("filter_text_40"), famName, typeName, typeKey, id);
    }

    private static void AddLinkedElement(Document doc, ElementId linkId, RevitLinkInstance link,
        Dictionary<int, CatAccum> catDict,
        Dictionary<int, Tuple<string, string>> typeCache)
    {
        // Link type names go into the same typeCache as element types. Both are keyed by element
        // ids, so their entries don't clash.
        string catName = LocalizationManager.GetString("filter_text_41");
        ElementId typeId = link.GetTypeId();
        int typeIdInt = typeId != null ? ToKey(typeId) : -1;

        string famName, typeName;
        int    typeKey;
        if (typeIdInt > 0)
        {
            Tuple<string, string> cached;
            if (!typeCache.TryGetValue(typeIdInt, out cached))
            {
                cached = ResolveLinkTypeNames(doc, typeId, link);
                typeCache[typeIdInt] = cached;
            }
            famName   = cached.Item1;
            typeName  = cached.Item2;
            typeKey   = typeIdInt;
        }
        else
        {
            famName   = catName;
            typeName  = NonBlank(link.Name, LocalizationManager.GetString("filter_text_42"));
            typeKey   = ToKey(famName + "::" + typeName);
        }

        Accumulate(catDict, LinkCategoryId, catName, famName, typeName, typeKey, linkId);
    }

    /// <summary>
    /// The family is the linked document's title when that document is loaded, and the link type
    /// name otherwise; the type is the link type name. If the type element is not a valid link
    /// type, or anything throws, the instance name becomes the type name and the family keeps the
    /// value it had reached.
    /// </summary>
    private static Tuple<string, string> ResolveLinkTypeNames(Document doc, ElementId typeId, RevitLinkInstance link)
    {
        string famName  = LocalizationManager.GetString("filter_text_43");
        string typeName = LocalizationManager.GetString("filter_text_42");

        try
        {
            if (doc.GetElement(typeId) is RevitLinkType rlt && rlt.IsValidObject)
            {
                typeName = NonBlank(rlt.Name, LocalizationManager.GetString("filter_text_42"));
                var linkDoc = link.GetLinkDocument();
                famName = linkDoc != null && linkDoc.IsValidObject
                    ? NonBlank(linkDoc.Title, typeName)
                    : typeName;
            }
            else
            {
                typeName = NonBlank(link.Name, LocalizationManager.GetString("filter_text_42"));
            }
        }
        catch { typeName = NonBlank(link.Name, LocalizationManager.GetString("filter_text_42")); }

        return Tuple.Create(famName, typeName);
    }

    /// <summary>
    /// Creates the category, family and type entries on first use and appends the id. Later calls
    /// for an existing key keep the first category name, type name and level. Families are keyed by
    /// name, so two families with equal names in one category merge.
    /// </summary>
    private static void Accumulate(
        Dictionary<int, CatAccum> dict,
        int catId, string catName, string famName, string typeName, int typeKey,
        ElementId id, string levelName = null, double levelElev = 0)
    {
        CatAccum catAccum;
        if (!dict.TryGetValue(catId, out catAccum)) { catAccum = new CatAccum(catName); dict[catId] = catAccum; }
        Dictionary<int, TypeAccum> types;
        if (!catAccum.Families.TryGetValue(famName, out types)) { types = new Dictionary<int, TypeAccum>(); catAccum.Families[famName] = types; }
        TypeAccum typeAccum;
        if (!types.TryGetValue(typeKey, out typeAccum)) { typeAccum = new TypeAccum(typeName) { LevelName = levelName, LevelElevation = levelElev }; types[typeKey] = typeAccum; }
        typeAccum.ElementIds.Add(id);
    }

    /// <summary>
    /// Fallback chain: a family symbol gives its family's name and its own name. Other element
    /// types try the family-name parameter, then FamilyName, then a fallback. Any other type
    /// element keeps the default family and sets only its type name. An exception returns whatever
    /// names were set up to that point.
    /// </summary>
    private static Tuple<string, string> ResolveTypeNames(Document doc, ElementId eTypeId, Element elem)
    {
        string famName  = LocalizationManager.GetString("filter_text_44");
        string typeName = LocalizationManager.GetString("filter_text_45");

        try
        {
            var typeElem = doc.GetElement(eTypeId);
            if (typeElem == null || !typeElem.IsValidObject)
                return Tuple.Create(famName, typeName);

            if (typeElem is FamilySymbol fs)
            {
                famName  = fs.Family != null && fs.Family.IsValidObject ? NonBlank(fs.Family.Name, LocalizationManager.GetString("filter_text_44")) : LocalizationManager.GetString("filter_text_44");
                typeName = NonBlank(fs.Name, LocalizationManager.GetString("filter_text_45"));
                return Tuple.Create(famName, typeName);
            }

            if (typeElem is ElementType et)
            {
                try
                {
                    var p = et.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                    if (p != null)
                    {
                        var v = p.AsString();
                        if (!string.IsNullOrWhiteSpace(v)) { famName = v; typeName = NonBlank(et.Name, LocalizationManager.GetString("filter_text_45")); return Tuple.Create(famName, typeName); }
                    }
                }
                catch { }
                try { var fn = et.FamilyName; famName = string.IsNullOrWhiteSpace(fn) ? LocalizationManager.GetString("filter_text_46") : fn; }
                catch { famName = LocalizationManager.GetString("filter_text_46"); }
                typeName = NonBlank(et.Name, LocalizationManager.GetString("filter_text_45"));
                return Tuple.Create(famName, typeName);
            }

            typeName = NonBlank(typeElem.Name, LocalizationManager.GetString("filter_text_45"));
        }
        catch { }

        return Tuple.Create(famName, typeName);
    }

    private static List<CategoryNode> ToTreeNodes(Dictionary<int, CatAccum> catDict)
    {
        var nodes = new List<CategoryNode>();
        // Categories are ordered by IsAnnotation of a throwaway node built from the name with id
        // 0, so non-annotation categories (false) come first, then by name.
        foreach (var cp in catDict.OrderBy(x => new CategoryNode(0, x.Value.CategoryName).IsAnnotation).ThenBy(x => x.Value.CategoryName))
        {
            var catNode = new CategoryNode(cp.Key, cp.Value.CategoryName);
            foreach (var fp in cp.Value.Families.OrderBy(x => x.Key))
            {
                var famNode = new FamilyNode(fp.Key, catNode);
                // Types with equal names are ordered by level elevation, so rows without a level
                // (double.MaxValue) come last.
                foreach (var tp in fp.Value.OrderBy(x => x.Value.TypeName).ThenBy(x => x.Value.LevelElevation))
                {
                    // Count is the number of ids gathered under this type key.
                    var typeNode = new TypeNode(tp.Key, tp.Value.TypeName, famNode) { Count = tp.Value.ElementIds.Count, LevelName = tp.Value.LevelName };
                    typeNode.ElementIds.AddRange(tp.Value.ElementIds);
                    famNode.Types.Add(typeNode);
                }
                catNode.Families.Add(famNode);
            }
            nodes.Add(catNode);
        }
        return nodes;
    }

    private static FilteredElementCollector CollectFilteredElements(Document doc, CollectScope scope)
    {
        FilteredElementCollector collector;
        if (scope == CollectScope.CurrentView)
        {
            var view = doc.ActiveView;
            if (view == null)
                throw new InvalidOperationException(LocalizationManager.GetString("filter_text_95"));
            // A view-scoped collector limits the scan to elements in the active view.
            collector = new FilteredElementCollector(doc, view.Id);
        }
        else
        {
            collector = new FilteredElementCollector(doc);
        }

        return collector.WhereElementIsNotElementType();
    }

    /// <summary>
    /// Ids up to int.MaxValue are kept as they are, including negative built-in ids. Larger ids
    /// keep their low 31 bits; for example, 2147483700 becomes 52. A null id gives -1.
    /// </summary>
    private static int ToKey(ElementId id)
    {
        if (id == null)
            return -1;

        var raw = id.Value;
        return raw <= int.MaxValue
            ? (int)raw
            : (int)(raw & int.MaxValue);
    }

    private static string NonBlank(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Returns (CategoryName, FamilyName, TypeName) for a single element using the
    /// same naming convention as the Collect scan.
    /// </summary>
    public static Tuple<string, string, string> NamesOf(
        Document doc, Element elem, Dictionary<int, Tuple<string, string>> cache = null)
    {
        // Returns null for a null element, for one without a category, or for one whose category
        // can't be read. Unlike AddElement, links and imports get no special path here and there
        // is no level split. Without a cache, each call resolves the type again.
        if (elem == null) return null;

        string catName;
        try
        {
            if (elem.Category == null) return null;
            catName = NonBlank(elem.Category.Name, LocalizationManager.GetString("filter_text_36"));
        }
        catch { return null; }

        var elemTypeId = elem.GetTypeId();
        int typeIdInt = elemTypeId != null ? ToKey(elemTypeId) : -1;

        if (typeIdInt > 0)
        {
            Tuple<string, string> cached;
            if (cache == null || !cache.TryGetValue(typeIdInt, out cached))
            {
                cached = ResolveTypeNames(doc, elemTypeId, elem);
                if (cache != null) cache[typeIdInt] = cached;
            }
            return Tuple.Create(catName, cached.Item1, cached.Item2);
        }

        return Tuple.Create(catName, catName, NonBlank(elem.Name, LocalizationManager.GetString("filter_text_37")));
    }

    /// <summary>
    /// String keys map to zero or below, so they never meet positive type-id keys. int.MinValue
    /// becomes -1, because negating it would overflow. string.GetHashCode can differ between
    /// processes, so these keys are only meaningful within one run.
    /// </summary>
    private static int ToKey(string value)
    {
        var hash = value.GetHashCode();
        if (hash == int.MinValue) return -1;
        return hash <= 0 ? hash : -hash;
    }

    /// <summary>
    /// Holds, for one category, a map from family name to a map from type key to the accumulated
    /// type.
    /// </summary>
    private sealed class CatAccum
    {
        private readonly string _name;
        private readonly Dictionary<string, Dictionary<int, TypeAccum>> _families = new Dictionary<string, Dictionary<int, TypeAccum>>();
        public CatAccum(string name) => _name = name;
        public string CategoryName => _name;
        public Dictionary<string, Dictionary<int, TypeAccum>> Families => _families;
    }

    /// <summary>
    /// Collects the ids of all elements grouped under one type key. Its name is fixed at creation,
    /// and its level is set only when Accumulate first creates it.
    /// </summary>
    private sealed class TypeAccum
    {
        private readonly string _name;
        private readonly List<ElementId> _ids = new List<ElementId>();
        public TypeAccum(string name) => _name = name;
        public string TypeName => _name;
        public string LevelName { get; set; }
        public double LevelElevation { get; set; }
        public List<ElementId> ElementIds => _ids;
    }
}
