namespace QUANOVIO.SheetEdit.Handlers
{
    /// <summary>
    /// What a SheetEditRequest asks the handler to do.
    /// </summary>
    public enum RequestType
    {
        LoadSheets,
        GetTitleblockTypes,
        CreateSheet,
        DeleteSheets,
        ChangeTitleblock,
        GetAvailableParameters,
        ApplyChanges,
        ActivateSheet
    }
}
