/*
 * Finds a file path that does not exist yet by adding a number in parentheses before the
 * extension; an unused input path is returned as is.
 */
namespace App.Failures
{
    using System.IO;

    internal static class PathHelper
    {
        public static string GetAvailableFilePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            // For "Model.rvt" this tries "Model (2).rvt", then "Model (3).rvt", and so on up to
            // "Model (999).rvt", returning the first one that is free.
            for (int number = 2; number < 1000; number++)
            {
                string candidate = Path.Combine(directory, $"{name} ({number})" + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // If every numbered name is taken, the original path that already exists is returned.
            return path;
        }
    }
}
