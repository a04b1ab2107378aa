// Stand-in for Revit's API: Autodesk.Revit.DB.ImageExportOptions, the options of an image export (exporting is Revit's own engine).
namespace Autodesk.Revit.DB
{
    public class ImageExportOptions
    {
        private List<ElementId> _views = new List<ElementId>();

        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets.ToList();
    }
}
