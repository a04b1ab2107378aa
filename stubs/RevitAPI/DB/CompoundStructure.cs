// Stand-in for Revit's API: Autodesk.Revit.DB.CompoundStructure, the layers of a host type: exterior shell, core, interior shell.
namespace Autodesk.Revit.DB
{
    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        private HashSet<int> _wrapping = new HashSet<int>();
        private int _exteriorShell;
        private int _interiorShell;

        private CompoundStructure() { }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return cs;
        }

        internal CompoundStructure Copy()
        {
            var copy = (CompoundStructure)MemberwiseClone();
            copy._layers = _layers.Select(l => l.Copy()).ToList();
            copy._wrapping = new HashSet<int>(_wrapping);
            return copy;
        }

        public int LayerCount => _layers.Count;

        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Copy()).ToList();

        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers = layers.Select(l => l.Copy()).ToList();
            _exteriorShell = 0;
            _interiorShell = 0;
            _wrapping.Clear();
        }

        public double GetWidth() => _layers.Sum(l => l.Width);
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public void SetLayerWidth(int layerIdx, double width) => _layers[layerIdx].Width = width;

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            if (numLayers < 0 || numLayers > _layers.Count) throw new ArgumentOutOfRangeException(nameof(numLayers));
            if (shellLayerType == ShellLayerType.Exterior) _exteriorShell = numLayers; else _interiorShell = numLayers;
        }

        public int GetFirstCoreLayerIndex() => _exteriorShell;
        public int GetLastCoreLayerIndex() => _layers.Count - _interiorShell - 1;
        public int GetCoreBoundaryLayerIndex(ShellLayerType shellLayerType) =>
            shellLayerType == ShellLayerType.Exterior ? GetFirstCoreLayerIndex() : GetLastCoreLayerIndex();

        public bool ParticipatesInWrapping(int layerIndex) => _wrapping.Contains(layerIndex);
        public void SetParticipatesInWrapping(int layerIndex, bool participatesInWrapping)
        {
            if (participatesInWrapping) _wrapping.Add(layerIndex); else _wrapping.Remove(layerIndex);
        }

        /// <summary>The first structure layer, else -1.</summary>
        public int StructuralMaterialIndex => _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
    }
}
