using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System;

namespace QUANOVIO.Shared
{
    // Handling of composite elements: family instances with subcomponents, groups and
    // assemblies. Expands a selection to its parts and filters by which part of a composite
    // an operation applies to.
    public static class Composites
    {
        // Which part of an assembly an operation applies to.
        public enum Mode { Both, ShellOnly, ChildrenOnly }

        public static string NameOf(Mode m)
        {
            switch (m)
            {
                case Mode.ShellOnly:    return Lang.T("Shell Only",  "仅壳体");
                case Mode.ChildrenOnly: return Lang.T("Children Only", "仅子构件");
                default:                return Lang.T("Both",        "壳体与子构件");
            }
        }

        // Every element involved when `ids` are picked.
        //   Both        - the selected elements + all their subcomponents and members
        //   ShellOnly   - only the selected elements
        //   ChildrenOnly- the expanded set without the elements that have subcomponents or members
        public static List<ElementId> Expand(Document doc, IEnumerable<ElementId> ids)
        {
            return Expand(doc, ids, Mode.Both);
        }

        public static List<ElementId> Expand(Document doc, IEnumerable<ElementId> ids, Mode mode)
        {
            var result = new List<ElementId>();
            if (doc == null || ids == null) return result;

            var assemblyParents = new HashSet<string>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Ids are not looked up, so ids absent from the document are still returned.
            if (mode == Mode.ShellOnly)
            {
                // Only the selected elements, no subcomponents at all.
                foreach (ElementId id in ids)
                    if (id != null && seen.Add(id.ToString())) result.Add(id);
                return result;
            }

            // Depth-first. The last input id is popped first, so the result is not in input order.
            var stack = new Stack<ElementId>(ids);
            while (stack.Count > 0)
            {
                ElementId id = stack.Pop();
                // Shared or repeated members are visited once, which also ends any cycle.
                if (id == null || !seen.Add(id.ToString())) continue;
                // Added even if the element cannot be found.
                result.Add(id);

                Element e = null;
                try { e = doc.GetElement(id); } catch { }
                if (e == null) continue;
                try
                {
                    int before = stack.Count;
                    var fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        foreach (ElementId sub in fi.GetSubComponentIds()) stack.Push(sub);
                    }
                    var grp = e as Group;
                    if (grp != null)
                    {
                        foreach (ElementId sub in grp.GetMemberIds()) stack.Push(sub);
                    }
                    var ai = e as AssemblyInstance;
                    if (ai != null)
                    {
                        foreach (ElementId sub in ai.GetMemberIds()) stack.Push(sub);
                    }
                    // A parent is anything that pushed at least one id, even ids already seen.
                    if (stack.Count > before) assemblyParents.Add(id.ToString());
                }
                catch { }
            }

            // This removes every expanded element with members, nested groups included, so only
            // leaves remain.
            if (mode == Mode.ChildrenOnly && assemblyParents.Count > 0)
            {
                // Children only - never treat the assembly parents as plain elements to isolate.
                result = result.Where(x => !assemblyParents.Contains(x.ToString())).ToList();
            }
            return result;
        }

        // Whether one picked element matches the requested scope.
        //   ShellOnly    - a subcomponent (SuperComponent set) does not pass.
        //   ChildrenOnly - a family instance that has subcomponents does not pass.
        // Elements other than family instances always pass.
        public static bool Passes(Element e, Mode mode)
        {
            if (mode == Mode.Both || e == null) return true;
            var fi = e as FamilyInstance;
            if (fi == null) return true;                 // walls/rooms/elements - not parts of an assembly
            try
            {
                // A nested subcomponent that has its own subcomponents fails both ShellOnly and
                // ChildrenOnly.
                bool isChild = fi.SuperComponent != null;
                bool isParent = fi.GetSubComponentIds().Count > 0;
                if (mode == Mode.ShellOnly)    return !isChild;
                /* ChildrenOnly */             return !isParent;
            }
            catch { return true; }
        }

        // True when any selected element has subcomponents or members.
        public static bool HasChildren(Document doc, IEnumerable<ElementId> ids)
        {
            if (doc == null || ids == null) return false;
            foreach (ElementId id in ids)
            {
                Element e = null;
                try { e = doc.GetElement(id); } catch { }
                if (e == null) continue;
                try
                {
                    var fi = e as FamilyInstance;
                    // One element with members is enough. Ids not found in the document are
                    // skipped.
                    if (fi != null && fi.GetSubComponentIds().Count > 0) return true;
                    var grp = e as Group;
                    if (grp != null && grp.GetMemberIds().Count > 0) return true;
                    var ai = e as AssemblyInstance;
                    if (ai != null && ai.GetMemberIds().Count > 0) return true;
                }
                catch { }
            }
            return false;
        }
    }
}
