// Stand-in for Revit's API: Autodesk.Revit.DB.AttachmentType, how a Revit link is attached.
namespace Autodesk.Revit.DB
{
    public enum AttachmentType
    {
        Attachment,
        Overlay
    }
}
