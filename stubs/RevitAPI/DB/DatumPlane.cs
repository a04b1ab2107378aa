// Stand-in for Revit's API: Autodesk.Revit.DB.DatumPlane, the base of levels and grids, keeping per view the extent type,
// the view-specific curve and the bubble visibility of each end.
namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
        private Dictionary<(ElementId, DatumEnds), DatumExtentType> _extents = new Dictionary<(ElementId, DatumEnds), DatumExtentType>();
        private Dictionary<(ElementId, DatumEnds), bool> _bubbles = new Dictionary<(ElementId, DatumEnds), bool>();
        private Dictionary<ElementId, Curve> _viewCurves = new Dictionary<ElementId, Curve>();

        protected internal DatumPlane() { }

        /// <summary>Stand-in only: the model curve of the datum (a grid's line; none for a level).</summary>
        internal virtual Curve ModelCurve => null;

        private static ElementId Key(View view) => view?.Id ?? ElementId.InvalidElementId;

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            _extents.TryGetValue((Key(view), datumEnd), out var t) ? t : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentMode) =>
            _extents[(Key(view), datumEnd)] = extentMode;

        /// <summary>The view-specific curve once set (or the model curve), else the model curve.</summary>
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
        {
            var curve = extentMode == DatumExtentType.ViewSpecific && _viewCurves.TryGetValue(Key(view), out var c) ? c : ModelCurve;
            return curve == null ? new List<Curve>() : new List<Curve> { curve };
        }

        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
        {
            if (extentMode == DatumExtentType.ViewSpecific) _viewCurves[Key(view)] = curve;
            else SetModelCurve(curve);
        }

        internal virtual void SetModelCurve(Curve curve) { }

        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) =>
            !_bubbles.TryGetValue((Key(view), datumEnd), out var v) || v;

        public void ShowBubbleInView(DatumEnds datumEnd, View view) => _bubbles[(Key(view), datumEnd)] = true;
        public void HideBubbleInView(DatumEnds datumEnd, View view) => _bubbles[(Key(view), datumEnd)] = false;

        protected internal override Element CopyElement()
        {
            var copy = (DatumPlane)base.CopyElement();
            copy._extents = new Dictionary<(ElementId, DatumEnds), DatumExtentType>(_extents);
            copy._bubbles = new Dictionary<(ElementId, DatumEnds), bool>(_bubbles);
            copy._viewCurves = new Dictionary<ElementId, Curve>(_viewCurves);
            return copy;
        }
    }
}
