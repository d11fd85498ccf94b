using System.IO;

namespace CydaFen
{
    public static class Utils
    {
        /// <summary>
        /// Counts the files in the folder and all its subfolders, before any skipping; a folder
        /// that does not exist holds none.
        /// </summary>
        public static int GetFileCount(DirectoryInfo dir)
        {
            if (!dir.Exists)
            {
                return 0;
            }
            return dir.GetFiles("*", SearchOption.AllDirectories).Length;
        }
    }
}
