/*
 * Logs uninstall entries from three registry locations: the current user's, the machine's, and the
 * machine's 32-bit view under WOW6432Node. Each entry subkey that has values becomes a separate
 * log entry listing every value name and its data.
 */
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class InstalledProgramsInfo : BaseService<InstalledProgramsInfo>
    {
        #region Constructor(s) and Initialize Modules
        public InstalledProgramsInfo(ILogger<InstalledProgramsInfo> logger) : base(logger)
        {
        }
        #endregion

        #region BaseService Overriden Methods
        protected override void ExecuteWork()
        {
            GetInstalledPrograms();
        }
        #endregion

        #region Main Methods
        private void GetInstalledPrograms()
        {
            string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            string subKeyWow6432 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            GetRegisteryKeys(Registry.CurrentUser, subkey);
            GetRegisteryKeys(Registry.LocalMachine, subkey);
            GetRegisteryKeys(Registry.LocalMachine, subKeyWow6432);
        }
        private void GetRegisteryKeys(RegistryKey key, string subKey)
        {
            using (key)
            {
                StringBuilder sb = new StringBuilder();
                using var regkey = key.OpenSubKey(subKey);
                // The path is logged before the open is checked, so a missing key still shows
                // which path was tried.
                Logger.LogInformation(key.Name + "\\" + subKey);
                if (regkey == null) return;
                foreach (var subKeyName in regkey.GetSubKeyNames())
                {
                    // The builder is reused for each subkey and cleared, so each log entry holds
                    // one program only.
                    sb.Clear();
                    using var regSubKey = regkey.OpenSubKey(subKeyName);
                    // Entries with no values, or that fail to open, are skipped and produce no log
                    // line.
                    if (regSubKey == null || regSubKey.ValueCount == 0) continue;
                    sb.AppendLine(key.Name + " " + subKey + " - " + subKeyName);
                    foreach (var keyValue in regSubKey.GetValueNames())
                    {
                        sb.AppendLine($"\t{keyValue} - {regSubKey.GetValue(keyValue)}");
                    }
                    Logger.LogInformation(sb.ToString());
                }
            }
        }
        #endregion
    }
}
