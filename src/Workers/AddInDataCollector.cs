/*
 * Gathers data about an add-in. The folder at LOG_PATH is copied into an AddIn\Logs folder under
 * LogManagement.TargetDirectory, beside the running assembly. Then each folder that holds a file
 * named ADDIN_NAME is copied into its own numbered folder, with a text file recording where it
 * came from, and its file listing is logged. The search for those folders is deferred through a
 * Lazy field and runs on the first read of AddInPaths, walking each Program Files folder
 * depth-first with an explicit stack. Copy failures and unreadable roots are logged and do not
 * stop the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class AddInDataCollector: BaseService<AddInDataCollector>
    {
        /// <summary>
        /// Holds the distinct folders that contain ADDIN_NAME; it is computed at most once per
        /// instance and read through AddInPaths.
        /// </summary>
        private readonly Lazy<string[]> _addInPaths;
        private const string LOG_PATH = @"C:\Users\Public\PhishingReporter\Log";
        private const string ADDIN_NAME = "PhishingReporter.dll";

        #region Constructor(s) and Initialize Modules
        public AddInDataCollector(ILogger<AddInDataCollector> logger): base(logger)
        {
            // Simultaneous read to collect addin path data once.
            _addInPaths = new Lazy<string[]>(() => GetAddInPaths());
        }
        #endregion

        #region BaseService Overriden Methods
        /// <summary>
        /// Entry point called by BaseService; all the work is done in CollectAddInData.
        /// </summary>
        protected override void ExecuteWork()
        {
            CollectAddInData();
        }
        #endregion

        #region Main Methods
        private void CollectAddInData()
        {
            var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string targetPath = Path.Combine(basePath, LogManagement.TargetDirectory, "AddIn");

            string targetLogFolder = Path.Combine(targetPath, "Logs");
            // The folder is created before the LOG_PATH check, so the output folder exists even
            // when no logs are found.
            Directory.CreateDirectory(targetLogFolder);

            // When LOG_PATH is missing the method returns here, so the add-in search and the
            // copies below are skipped as well.
            if (!Directory.Exists(LOG_PATH))
            {
                Logger.LogWarning($"Addin logs not found. Path: { LOG_PATH }");
                return;
            }

            CopyFiles(LOG_PATH, targetLogFolder);

            // The first read of AddInPaths starts the file system search.
            if (AddInPaths != null && AddInPaths.Any())
            {
                for (int i = 0; i < AddInPaths.Count(); i++)
                {
                    string addinPath = AddInPaths[i];
                    // Index-based names keep the copies apart; for example, two matches give
                    // Addin_0 and Addin_1, in the order the search returned them.
                    string destAddInFolder = Path.Combine(targetPath, string.Format("Addin_{0}", i));

                    CopyFiles(addinPath, destAddInFolder);

                    // Written after the copy, so the destination folder already exists.
                    File.WriteAllText(Path.Combine(destAddInFolder, "Addin_Path.txt"), addinPath);
                    GetAddinFileList(addinPath);
                }
            }
            else
            {
                Logger.LogWarning($"Addin not found in the following paths: {Environment.NewLine}\t{string.Join(Environment.NewLine, GetTraverseFolders())}.");
            }
        }
        #endregion

        #region Helper(s)

        private string[] AddInPaths => _addInPaths.Value;

        private string[] GetTraverseFolders()
        {
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var programFilesX64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            
            return new string[] { programFilesX86 , programFilesX64 };
        }
        /// <summary>
        /// Only ever called with the default false, so just the two Program Files folders are
        /// searched rather than every fixed drive.
        /// </summary>
        private string[] GetAddInPaths(bool fullSearch = false)
        {
            List<string> searchedPaths = new List<string>();

            // Recursion is off because TraverseTree walks subfolders itself; skipping reparse
            // points means junctions and symbolic links are not followed, and hidden or system
            // folders are left out.
            EnumerationOptions options = new EnumerationOptions()
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.SparseFile | FileAttributes.ReparsePoint,
                RecurseSubdirectories = false,
                IgnoreInaccessible = true
            };

            
            if (fullSearch)
            {
                TraverseSystemDrives(searchedPaths, options);
            }
            else
            {
                TraversePaths(searchedPaths, options, GetTraverseFolders());
            }

            // Matched file paths are reduced to their folders, so a file under "...\X\bin" yields
            // "...\X\bin"; Distinct drops any folder that appears more than once.
            return searchedPaths.Select(Path.GetDirectoryName).Distinct().ToArray();
        }

        private void TraversePaths(List<string> list, EnumerationOptions options, params string[] paths)
        {
            foreach (string path in paths)
            {
                TraverseFolders(path, options, list);
            }
        }

        private void TraverseSystemDrives(List<string> list, EnumerationOptions options)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
            {
                TraverseFolders(drive.RootDirectory.FullName, options, list);
            }
        }

        /// <summary>
        /// Walks each direct subfolder of path. Any exception, including the
        /// DirectoryNotFoundException thrown by TraverseTree, is logged at information level and
        /// ends the walk of that root.
        /// </summary>
        private void TraverseFolders(string path, EnumerationOptions options, List<string> list)
        {
            try
            {
                foreach (string subdir in Directory.EnumerateDirectories(path, "*", options))
                {
                    TraverseTree(subdir, ADDIN_NAME, options, list);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInformation(ex, ex.Message);
            }
        }

        /// <summary>
        /// Depth-first search driven by a stack instead of recursion, so deep trees do not grow the
        /// call stack; each matching file path is appended to list.
        /// </summary>
        public static void TraverseTree(string root, string searchPattern, EnumerationOptions options, List<string> list)
        {
            var stack = new Stack<string>(20);

            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException(root);

            stack.Push(root);

            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                string[] directories;
                string[] files;

                // A folder that can't be listed or has vanished is skipped together with
                // everything below it, since its children are never pushed.
                try
                {
                    directories = Directory.GetDirectories(dir, "*", options);
                }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }

                // A failure here also drops that folder's already-listed subfolders, because the
                // loop continues before pushing them.
                try
                {
                    files = Directory.GetFiles(dir, searchPattern, options);
                }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }

                foreach (var file in files)
                    list.Add(file);

                foreach (var subDir in directories)
                    stack.Push(subDir);
            }
        }

        private void GetAddinFileList(string sourcePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("File list:");

            foreach (string filePath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Replace strips the source prefix, so "C:\A\B\x.dll" under "C:\A" is logged as
                // "\B\x.dll".
                sb.AppendLine($"\t- {filePath.Replace(sourcePath, "")}");
            }

            Logger.LogInformation(sb.ToString());
        }

        /// <summary>
        /// Errors from DirectoryHelper.CopyDirectoryWithStructure are logged and not rethrown, so
        /// one failed copy doesn't stop the remaining folders.
        /// </summary>
        private void CopyFiles(string sourcePath, string targetPath)
        {
            try
            {
                Logger.LogInformation("Copying files. " + sourcePath);

                DirectoryHelper.CopyDirectoryWithStructure(sourcePath, targetPath);

                Logger.LogInformation("Files copied. " + targetPath);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
            }
        }
        #endregion
    }
}
