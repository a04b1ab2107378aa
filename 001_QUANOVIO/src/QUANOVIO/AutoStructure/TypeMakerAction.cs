namespace QUANOVIO.AutoStructure
{
    public enum TypeMakerAction { LoadFamilies, LoadTypes, LoadParams, PickCAD, Analyze, Create }

    public enum TypeMemberKind { Column, Beam, Footing, Wall }

    /// <summary>What to do with drawing members that stand on another floor.</summary>
    public enum OtherFloorMode { Ask, Skip, Erase, Move, Include }
}
