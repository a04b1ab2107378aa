/*
 * Defines the serializable data for saved view filters. A FilterLibrary holds FilterSets, and each
 * set holds SavedFilters made of category lists, a filter tree, graphic overrides and a visibility
 * flag. FilterElementData nests through Children and carries FilterRuleData leaves, with
 * parameters and colors stored as plain strings, ints and bytes. ColorData converts to and from
 * Revit and WPF colors and uses its own validity flag.
 */
using System.Collections.Generic;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterCopy.Models
{
    [System.Serializable]
    public class FilterLibrary
    {
        /// <summary>
        /// The default comes from Resources.Strings.BUD() and is evaluated each time a library is
        /// constructed.
        /// </summary>
        public string Version { get; set; } = Resources.Strings.BUD();
        public List<FilterSet> FilterSets { get; set; } = new List<FilterSet>();
    }

    [System.Serializable]
    public class FilterSet
    {
        /// <summary>
        /// Every new FilterSet gets a fresh GUID string, so sets created separately have distinct
        /// ids.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed.
        /// </summary>
        public System.DateTime SavedDate { get; set; } = System.DateTime.Now;
        public string DocKey { get; set; }
        public List<SavedFilter> Filters { get; set; } = new List<SavedFilter>();
        /// <summary>
        /// Shows the name and filter count, with 0 when Filters is null; a set named Walls with
        /// three filters gives "Walls  (3 filters)" in English.
        /// </summary>
        public override string ToString()
            => Lang.T($"{Name}  ({Filters?.Count ?? 0} filters)", $"{Name}  ({Filters?.Count ?? 0} 篩選器)");
    }

    [System.Serializable]
    public class SavedFilter
    {
        public string FilterName { get; set; }
        public List<string> CategoryNames { get; set; } = new List<string>();
        public List<int> CategoryIds { get; set; } = new List<int>();
        public FilterElementData FilterRules { get; set; }
        public OverrideGraphicData GraphicOverrides { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    [System.Serializable]
    public class FilterElementData
    {
        public string LogicType { get; set; }
        /// <summary>
        /// Child filters nest to any depth, and Rules holds this node's own rules. Neither list is
        /// initialised, so either can be null.
        /// </summary>
        public List<FilterElementData> Children { get; set; }
        public List<FilterRuleData> Rules { get; set; }
        public bool IsInverted { get; set; }
    }

    [System.Serializable]
    public class FilterRuleData
    {
        public string RuleType { get; set; }
        public string ParameterName { get; set; }
        /// <summary>
        /// Defaults to -1 until a built-in parameter id is assigned.
        /// </summary>
        public int BuiltInParameterId { get; set; } = -1;
        public string SharedParameterGuid { get; set; }
        public string ValueElementName { get; set; }
        public string ValueElementClass { get; set; }
        public string EvaluatorType { get; set; }
        public string Value { get; set; }
        public double Tolerance { get; set; }
    }

    [System.Serializable]
    public class OverrideGraphicData
    {
        public ColorData ProjectionLineColor { get; set; }
        /// <summary>
        /// Line weights default to -1 here and in CutLineWeight, while Transparency defaults to 0.
        /// </summary>
        public int ProjectionLineWeight { get; set; } = -1;
        public string ProjectionLinePatternName { get; set; }
        public ColorData CutLineColor { get; set; }
        public int CutLineWeight { get; set; } = -1;
        public string CutLinePatternName { get; set; }
        /// <summary>
        /// Fill-pattern visibility defaults to true for both projection and cut.
        /// </summary>
        public bool ProjectionFillPatternVisible { get; set; } = true;
        public string ProjectionFillPatternName { get; set; }
        public string ProjectionFillPatternTarget { get; set; }
        public ColorData ProjectionFillColor { get; set; }
        public bool CutFillPatternVisible { get; set; } = true;
        public string CutFillPatternName { get; set; }
        public string CutFillPatternTarget { get; set; }
        public ColorData CutFillColor { get; set; }
        public bool Halftone { get; set; }
        public int Transparency { get; set; }
    }

    [System.Serializable]
    public class ColorData
    {
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// Needed because the channels default to 0, so without this flag an unset color would be
        /// indistinguishable from black.
        /// </summary>
        public bool IsValid { get; set; }

        public static ColorData FromRevit(Autodesk.Revit.DB.Color c)
        {
            // A null or invalid Revit color becomes IsValid false with all channels left at 0.
            if (c == null || !c.IsValid) { return new ColorData { IsValid = false }; }
            return new ColorData { Red = c.Red, Green = c.Green, Blue = c.Blue, IsValid = true };
        }

        public Autodesk.Revit.DB.Color ToRevit()
        {
            // An invalid color maps back to null, not to black.
            if (!IsValid) { return null; }
            return new Autodesk.Revit.DB.Color(Red, Green, Blue);
        }

        public System.Windows.Media.Color ToMedia()
        {
            // For display, an invalid color becomes fully transparent.
            if (!IsValid) { return System.Windows.Media.Colors.Transparent; }
            return System.Windows.Media.Color.FromRgb(Red, Green, Blue);
        }
    }
}
