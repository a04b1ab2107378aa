// Stand-in for Revit's API: Autodesk.Revit.DB.OverrideGraphicSettings, graphic overrides (lines, patterns, halftone, transparency).
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            // A null source leaves every override at its default here, whereas Revit's copy
            // constructor rejects null with an ArgumentNullException.
            if (other != null) CopyFrom(other);
        }

        private void CopyFrom(OverrideGraphicSettings o)
        {
            ProjectionLineColor = o.ProjectionLineColor; ProjectionLineWeight = o.ProjectionLineWeight; ProjectionLinePatternId = o.ProjectionLinePatternId;
            CutLineColor = o.CutLineColor; CutLineWeight = o.CutLineWeight; CutLinePatternId = o.CutLinePatternId;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = o.SurfaceForegroundPatternId;
            IsSurfaceForegroundPatternVisible = o.IsSurfaceForegroundPatternVisible;
            CutForegroundPatternColor = o.CutForegroundPatternColor; CutForegroundPatternId = o.CutForegroundPatternId;
            IsCutForegroundPatternVisible = o.IsCutForegroundPatternVisible;
            Halftone = o.Halftone; Transparency = o.Transparency;
        }

        /// <summary>An invalid colour means "no override", as in Revit.</summary>
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = -1;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public bool Halftone { get; private set; }
        public int Transparency { get; private set; }

        /// <summary>
        /// A null colour is stored as given, while Revit rejects null arguments to these setters.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        /// <summary>
        /// Any integer is kept, while Revit throws ArgumentOutOfRangeException unless the weight is
        /// 1 to 16 or the invalid pen number -1.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) { ProjectionLinePatternId = linePatternId; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        /// <summary>
        /// As with the projection weight, no 1 to 16 range check is made here, unlike Revit.
        /// </summary>
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId linePatternId) { CutLinePatternId = linePatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new ArgumentOutOfRangeException(nameof(transparency));
            Transparency = transparency;
            return this;
        }
    }
}
