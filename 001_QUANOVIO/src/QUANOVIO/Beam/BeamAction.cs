namespace QUANOVIO.Beam
{
    public enum BeamAction { LoadData, PickCAD, LoadTypes, PlaceBeams, CompareRevision, ApplyRevision, AnalyzeBeams }

    public enum BeamMode { Rectangular, H, Yi = Rectangular }
}
