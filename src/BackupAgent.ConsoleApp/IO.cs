/*
 * FilePathProvider resolves names under the folder given to Init, which must be called first. It
 * creates the parent directory of each path it returns.
 */
using System.IO;

namespace BackupAgent.Utils.IO
{
    public static class FilePathProvider
    {
        private static string folder;

        public static void Init(string path)
        {
            folder = path;
        }

        public static string GetFilePath(string name)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
