using System.IO;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public class DirectoryHelper
    {
        /// <summary>
        /// Copies the whole tree, overwriting files with the same name. Replace changes every
        /// occurrence of the source text in a path, not only the leading part.
        /// </summary>
        public static void CopyDirectoryWithStructure(string sourcePath, string targetPath)
        {
            //Create all of the directories, the target itself first
            Directory.CreateDirectory(targetPath);
            foreach (string dirPath in Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.EnumerateFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                var newFileName = newPath.Replace(sourcePath, targetPath);
                File.Copy(newPath, newFileName, true);
            }
        }

    }
}
