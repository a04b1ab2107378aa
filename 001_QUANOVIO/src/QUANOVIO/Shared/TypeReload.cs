/*
 * Collects the names of family types that were checked, or unchecked, in a previous list of rows,
 * so a rebuilt list for the same family can restore that state. Both methods return an empty set
 * unless both family ids are present and the same. Rows whose type cannot be read or is no longer
 * valid are skipped.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    public static class TypeReload
    {
        public static HashSet<string> CheckedNames<T>(IEnumerable<T> previous, ElementId prevFamilyId,
            ElementId familyId, Func<T, bool> isChecked, Func<T, FamilySymbol> symbol)
        {
            // Ordinal comparison treats names differing only in case as different types, and
            // duplicate names collapse into one entry.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            if (previous == null || prevFamilyId == null || familyId == null || prevFamilyId != familyId)
                return names;
            foreach (T column in previous)
            {
                if (!isChecked(column))
                    continue;
                try
                {
                    FamilySymbol type = symbol(column);
                    // IsValidObject is false for a type deleted or invalidated since the previous
                    // list was built.
                    if (type != null && type.IsValidObject)
                        names.Add(type.Name);
                }
                catch { }
            }
            return names;
        }

        public static HashSet<string> UncheckedNames<T>(IEnumerable<T> previous, ElementId prevFamilyId,
            ElementId familyId, Func<T, bool> isChecked, Func<T, FamilySymbol> symbol)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            if (previous == null || prevFamilyId == null || familyId == null || prevFamilyId != familyId)
                return names;
            foreach (T column in previous)
            {
                if (isChecked(column))
                    continue;
                try
                {
                    FamilySymbol type = symbol(column);
                    if (type != null && type.IsValidObject)
                        names.Add(type.Name);
                }
                catch { }
            }
            return names;
        }
    }
}
