/*
 * Exercises three helpers directly, without the fixture's run. It covers the add-in file search
 * over a temp folder tree, the folder copy into a target that does not yet exist, and the cut of
 * an Outlook version to its first two parts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeRio.Utils.LogCollector.Helper;
using IxdeRio.Utils.LogCollector.Workers;
using Xunit;

namespace LogCollector.Tests
{
    public class HelperTests
    {
        [Fact]
        public void TraverseTree_FindsTheAddInAtEveryDepthAlone()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // The add-in file sits at the root and two levels down, each time beside other
                // files, so matching must be by exact name at every depth.
                foreach (var file in new[] { "PhishingReporter.dll", "Other.dll", "a/b/PhishingReporter.dll", "a/b/Other.dll", "a/readme.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                    File.WriteAllText(Path.Combine(root, file), "");
                }
                var found = new List<string>();

                // TraverseTree adds the full path of each match to the list it is given.
                AddInDataCollector.TraverseTree(root, "PhishingReporter.dll", new EnumerationOptions(), found);

                // Both sides are sorted because the order in which directories are enumerated is
                // not fixed.
                Assert.Equal(new[] { Path.Combine(root, "PhishingReporter.dll"), Path.Combine(root, "a/b/PhishingReporter.dll") }.OrderBy(p => p),
                    found.OrderBy(p => p));
            }
            finally
            {
                Directory.Delete(root, recursive: true);
            }
        }

        [Fact]
        public void CopyDirectoryWithStructure_MakesTheTargetForAFolderWithoutSubfolders()
        {
            var source = Directory.CreateTempSubdirectory().FullName;
            // The target sits beside the source and does not exist yet, so the copy must create it
            // even for a folder without subfolders.
            var target = source + "-copy";
            try
            {
                File.WriteAllText(Path.Combine(source, "PhishingReporter.dll"), "add-in");

                DirectoryHelper.CopyDirectoryWithStructure(source, target);

                Assert.Equal("add-in", File.ReadAllText(Path.Combine(target, "PhishingReporter.dll")));
            }
            finally
            {
                Directory.Delete(source, recursive: true);
                // The target is deleted only if it exists, because a failed copy may not have made
                // it.
                if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            }
        }

        [Theory]
        [InlineData("16.0.5095.1000", "16.0")]
        [InlineData("", "")]
        public void GetOutlookVersionRegistryPath_KeepsTheMajorVersion(string version, string expected)
        {
            // For example, "16.0.5095.1000" keeps "16.0", and an empty version gives an empty
            // path.
            Assert.Equal(expected, OsAccounts.GetOutlookVersionRegistryPath(version));
        }
    }
}
