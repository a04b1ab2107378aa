/*
 * Maps a Revit parameter to one of three bit flags and merges those flags per parameter name, so
 * one name seen in several scopes keeps every bit. Accumulate calls ScopeOf for each parameter and
 * ORs the result into the caller's dictionary. DescribeScope turns a combined mask back into a
 * localized, comma-joined label.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace App.Failures
{
    /// <summary>Classifies a parameter as built-in, shared or project parameter, as bit flags
    /// that can be combined per parameter name.</summary>
    internal static class ParameterScope
    {
        /// <summary>
        /// Distinct powers of two, so OR-combined values stay decodable; 0 means the scope could
        /// not be read.
        /// </summary>
        public const int BuiltIn = 1;
        public const int Shared = 2;
        public const int Project = 4;

        public static int ScopeOf(Parameter parameter)
        {
            // Any API exception gives 0, which adds no bits when accumulated.
            try
            {
                if (parameter == null || parameter.Definition == null) return 0;
                // Shared is tested first, so a shared parameter yields Shared whatever its
                // definition type.
                if (parameter.IsShared) return Shared;
                if (parameter.Definition is InternalDefinition internalDef
                    && internalDef.BuiltInParameter != BuiltInParameter.INVALID)
                    return BuiltIn;
                return Project;
            }
            catch { return 0; }
        }

        public static string DescribeScope(int scope)
        {
            var parts = new List<string>();
            if ((scope & BuiltIn) != 0) parts.Add(Lang.T("Built-in", "內建"));
            if ((scope & Shared) != 0) parts.Add(Lang.T("Shared", "共用"));
            if ((scope & Project) != 0) parts.Add(Lang.T("Project", "專案"));
            // A mask of 0 yields an empty string.
            return string.Join(", ", parts);
        }

        public static void Accumulate(Dictionary<string, int> scopes, Parameter parameter)
        {
            if (scopes == null || parameter?.Definition == null) return;
            string name = parameter.Definition.Name;
            if (string.IsNullOrEmpty(name)) return;
            int scope = ScopeOf(parameter);
            // A missing key leaves existing at 0; for example, Shared (2) then BuiltIn (1) stores
            // 3, described as "Built-in, Shared".
            scopes.TryGetValue(name, out int existing);
            scopes[name] = existing | scope;
        }
    }
}
