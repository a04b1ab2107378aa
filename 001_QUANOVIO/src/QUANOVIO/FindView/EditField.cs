namespace QUANOVIO.FindView
{
    /// <summary>
    /// The value that an EditElementEventHandler run writes.
    /// </summary>
    public enum EditField
    {
        ViewName,
        SheetNumber,
        SheetName,
        TypeName,
        FamilyName
    }
}
