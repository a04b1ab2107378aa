// Stand-in for Revit's API: Autodesk.Revit.DB.ModelPath, the path of a model (a file or a server path).
namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        internal ModelPath(string path) { Path = path ?? string.Empty; }

        internal string Path { get; }

        public bool Empty => Path.Length == 0;
        public bool ServerPath => Path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase) || Path.StartsWith("BIM 360://", StringComparison.OrdinalIgnoreCase);
    }
}
