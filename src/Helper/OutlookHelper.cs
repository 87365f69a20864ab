/*
 * Locates the installed Outlook executable and its file version through the registry, and picks
 * the Office registry branch that holds Outlook settings.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public class OutlookHelper
    {
        public static string GetOutlookVersion()
        {
            // The App Paths key's default value holds the executable path; the plain path is tried
            // first, then WOW6432Node.
            var location = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE")
                           ?.GetValue("", "").ToString();

            if (string.IsNullOrEmpty(location))
                location = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\OUTLOOK.EXE")
                               ?.GetValue("", "").ToString();

            if (string.IsNullOrEmpty(location) || !File.Exists(location)) return string.Empty;

            var version = FileVersionInfo.GetVersionInfo(location);
            return version.FileVersion;
        }

        public static string GetOutlookRegistryPath(string version)
        {
            // Only the major.minor prefix is kept, e.g. "16.0.1234.1000" becomes "16.0"; input
            // shorter than four characters makes Substring throw.
            version = version.Substring(0, 4);
            string path32 = $"SOFTWARE\\WOW6432Node\\Microsoft\\Office\\{version}\\Outlook";
            string path64 = $"SOFTWARE\\Microsoft\\Office\\{version}\\Outlook";
            var bitness = Registry.LocalMachine.OpenSubKey(path64)?.GetValue("Bitness", string.Empty).ToString();

            // Any non-blank Bitness under the plain path selects it; otherwise the WOW6432Node
            // path is returned without checking that it exists.
            if(string.IsNullOrWhiteSpace(bitness))
                return path32;
            return path64;
        }
    }
}
