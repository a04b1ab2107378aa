// Stand-in for Revit's API: Autodesk.Revit.DB.TessellatedShapeBuilder.
// Building shapes from faces is Revit's own engine: the faces are kept, and the build result holds no geometry.
namespace Autodesk.Revit.DB
{
    public class TessellatedShapeBuilder
    {
        private readonly List<TessellatedFace> _faces = new List<TessellatedFace>();
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilder() { }

        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }

        public void OpenConnectedFaceSet(bool isSolid) { }
        public void AddFace(TessellatedFace face) => _faces.Add(face);
        public void CloseConnectedFaceSet() { }

        public void Build() => _result = new TessellatedShapeBuilderResult();

        public TessellatedShapeBuilderResult GetBuildResult() =>
            _result ?? throw new InvalidOperationException("Build has not been called.");
    }
}
