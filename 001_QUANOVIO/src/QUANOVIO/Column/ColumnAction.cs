namespace QUANOVIO.Column
{
    public enum ColumnAction { LoadData, LoadTypes, PickCAD, AnalyzeCAD, PlaceColumns, CompareRevision, ApplyRevision }

    public enum ColumnMode { Concrete, Src, Steel }

    /// <summary>What a ColumnEventHandler places: columns or footings.</summary>
    public enum PointTarget { Column, Footing }
}
