using System.IO;

namespace DimensionsTableExport.Common
{
    /// <summary>
    /// File and path helpers.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// The full path of a file; a relative path is taken from the base directory.
        /// </summary>
        /// <returns>The full path, or the path unchanged if it is null or empty.</returns>
        public static string GetAbsolutePath(string path, string baseDir)
        {
            // Null or empty is handed back so that an unset path stays unset instead of becoming
            // baseDir.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Path.Combine ignores baseDir when path is absolute. GetFullPath resolves any ".."
            // parts.
            return Path.GetFullPath(Path.Combine(baseDir, path));
        }
    }
}
