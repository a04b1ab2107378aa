using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoAttach
{
    /// <summary>
    /// The Auto Attach window's settings, kept in memory until Revit closes (SaveState writes them
    /// and LoadState reads them). ShowHostLevels marks that they were saved once.
    /// </summary>
    public static class LevelState
    {
        public static bool ShowHostLevels, EnableAutoAttach, EnableSnapping, SkipHiddenLevels, ForceRefresh, IncludeGrids,
            ShowDimensions, KeepSelection, DebugTrace, CacheResults, SkipLinkedModels, ShowLinkedLevels, ShowRooms;
        public static double ZeroElevation, ElevationScale;
        public static HashSet<long> SelectedIds = new HashSet<long>(), ExcludedIds = new HashSet<long>();
        public static HashSet<ElementId> SelectedElementIds = new HashSet<ElementId>();
        public static Dictionary<ElementId, List<double>> ElementHeightSamples = new Dictionary<ElementId, List<double>>(),
            ElementOffsetSamples = new Dictionary<ElementId, List<double>>();
    }
}
