// Stand-in for Revit's API: Autodesk.Revit.DB.ModelPathUtils, between user-visible paths and ModelPaths (a round trip keeps the text).
namespace Autodesk.Revit.DB
{
    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath)
        {
            if (strPath == null) throw new ArgumentNullException(nameof(strPath));
            return new ModelPath(strPath);
        }

        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            return path.Path;
        }
    }
}
