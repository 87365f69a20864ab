/*
 * Logs Outlook diagnostics: the installed version, whether an OUTLOOK process is running and its
 * bitness. It also logs the add-in, do-not-disable and disabled-item registry entries from both
 * the current user and local machine hives. Each list is rendered as text by
 * GetAddInValuesFromRegistry, and the version-specific paths come from OutlookHelper.
 */
using System;
using System.Diagnostics;
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class OutlookInformation : BaseService<OutlookInformation>
    {
        public OutlookInformation(ILogger<OutlookInformation> logger) : base(logger)
        {
        }

        protected override void ExecuteWork()
        {
            GetOutlookInformation();
        }

        private void GetOutlookInformation()
        {
            // An empty version, returned when Outlook is not found, makes GetOutlookArchitecture
            // return empty. GetDontDisableList then throws in OutlookHelper's Substring,
            // BaseService logs that, and the disabled-items line is never written.
            var version = OutlookHelper.GetOutlookVersion();
            Logger.LogInformation($"Version {version}");
            Logger.LogInformation("Is Outlook Running: " + IsOutlookRunning());
            Logger.LogInformation("Outlook Architecture: " + GetOutlookArchitecture(version));
            Logger.LogInformation("Addin List: " + GetAddinList());
            Logger.LogInformation("Dont Disable List: " + GetDontDisableList(version));
            Logger.LogInformation("Disabled Addins: " + GetDisabledAddins(version));
        }

        private string GetDontDisableList(string version)
        {
            // Paths are relative to the hive, e.g.
            // "SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DoNotDisableAddinList"; the
            // current user hive is listed before local machine.
            var registryPath = OutlookHelper.GetOutlookRegistryPath(version) + "\\Resiliency\\DoNotDisableAddinList";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.CurrentUser, registryPath));
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.LocalMachine, registryPath));
            return sb.ToString();
        }

        private string GetDisabledAddins(string version)
        {
            var registryPath = OutlookHelper.GetOutlookRegistryPath(version) + "\\Resiliency\\DisabledItems";
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.CurrentUser, registryPath));
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.LocalMachine, registryPath));
            return sb.ToString();
        }

        private string GetAddinList()
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            // The add-in key is not version-specific; all four combinations of hive and plain or
            // WOW6432Node path are listed, each under its own header.
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.CurrentUser, "SOFTWARE\\WOW6432Node\\Microsoft\\Office\\Outlook\\AddIns"));
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Office\\Outlook\\AddIns"));
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Office\\Outlook\\AddIns"));
            sb.AppendLine(GetAddInValuesFromRegistry(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Office\\Outlook\\AddIns"));
            return sb.ToString();
        }

        /// <summary>
        /// Renders one registry key as text: a "Registry Path:" header with the hive name, then
        /// each subkey with its tab-indented values, or else the key's own values, or else EMPTY
        /// when the key is missing or has neither.
        /// </summary>
        private string GetAddInValuesFromRegistry(RegistryKey baseKey, string registryPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Registry Path: " + baseKey.Name + "\\" + registryPath);


            using (RegistryKey key = baseKey)
            {

                using var registryKey = key.OpenSubKey(registryPath);
                // Subkeys take precedence: a key with subkeys has its own direct values left out.
                if (registryKey != null && registryKey.SubKeyCount > 0)
                {
                    var subkeyNames = registryKey.GetSubKeyNames();
                    foreach (var subkeyName in subkeyNames)
                    {
                        sb.AppendLine($"{subkeyName}");
                        using var regKey = registryKey.OpenSubKey(subkeyName);
                        var registryKeyValueNames = regKey.GetValueNames();

                        foreach (var value in registryKeyValueNames)
                        {
                            sb.AppendLine($"\t{value}: {regKey.GetValue(value)}");
                        }
                    }
                }
                else if (registryKey != null && registryKey.ValueCount > 0)
                {
                    var registryValueNames = registryKey.GetValueNames();
                    foreach (var registryValueName in registryValueNames)
                    {
                        // Binary values, such as the DisabledItems entries, are shown as hex bytes.
                        var data = registryKey.GetValue(registryValueName);
                        sb.AppendLine($"\t{registryValueName}: {(data is byte[] bytes ? BitConverter.ToString(bytes) : data)}");
                    }
                }
                else
                {
                    sb.AppendLine($"\tEMPTY");
                }

            }
            return sb.ToString();
        }

        /// <summary>
        /// The process name is given without its .exe extension; any matching local process counts.
        /// </summary>
        private bool IsOutlookRunning() => Process.GetProcessesByName("OUTLOOK").Length > 0;

        /// <summary>
        /// Reads Bitness under the Office key for the version's major.minor prefix, e.g.
        /// "16.0.5000.1000" gives "16.0". It uses the plain path on a 64-bit OS and the WOW6432Node
        /// path otherwise.
        /// </summary>
        private string GetOutlookArchitecture(string version)
        {
            try
            {
                // Versions of four characters or fewer, including the empty string, skip the
                // lookup and return empty.
                if (version.Length > 4)
                {
                    version = version.Substring(0, 4);

                    string path32 = $"SOFTWARE\\WOW6432Node\\Microsoft\\Office\\{version}\\Outlook";
                    string path64 = $"SOFTWARE\\Microsoft\\Office\\{version}\\Outlook";

                    // A missing key makes OpenSubKey return null and the GetValue call throw; the
                    // catch logs it and empty is returned.
                    return Environment.Is64BitOperatingSystem ? Registry.LocalMachine.OpenSubKey(path64).GetValue("Bitness", string.Empty).ToString()
                                                              : Registry.LocalMachine.OpenSubKey(path32).GetValue("Bitness", string.Empty).ToString();
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }

            return string.Empty;
        }

    }
}
