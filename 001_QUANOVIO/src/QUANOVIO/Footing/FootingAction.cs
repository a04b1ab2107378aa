namespace QUANOVIO.Footing
{
    public enum FootingAction { LoadData, LoadTypes, PickCAD, PlaceFootings, CompareRevision, ApplyRevision }
}
