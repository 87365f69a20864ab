/*
 * Builds one log entry for each user hive under HKEY_USERS whose name passes IsValidSid. Each
 * entry holds the profile folder name, the mail profiles and accounts, the registered add-ins and
 * the add-in resiliency lists, all read from that user's hive. Version-dependent paths come from
 * OutlookHelper. Add-in and profile reads go through GetAddInValuesFromRegistry and
 * GetOutlookProfiles, which print EMPTY or "No profiles found" instead of failing on missing keys.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class OsAccounts : BaseService<OsAccounts>
    {
        #region Constructor(s) and Initialize Modules
        public OsAccounts(ILogger<OsAccounts> logger) : base(logger)
        {
        }
        #endregion

        #region BaseService Overriden Methods
        protected override void ExecuteWork()
        {
            GetOsAccounts();
        }
        #endregion

        #region Main Methods
        private void GetOsAccounts()
        {
            using (RegistryKey key = Registry.Users)
            {
                string[] subKeyArray = key.GetSubKeyNames();

                // Hive names that fail IsValidSid, such as built-in account SIDs or names with a
                // suffix, are skipped.
                foreach (var subKey in subKeyArray)
                {
                    if (!IsValidSid(subKey)) continue;

                    var logonName = GetLogonName(subKey);

                    var emailAccount = GetEmailAccounts(subKey);
                    
                    var addIns = GetAddinList(subKey);
                    
                    var disabledAddIns = GetDisabledAddins(subKey);
                    
                    var dontDisableList = GetDontDisableList(subKey);

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Name: " + logonName + ", SID: " + subKey)
                        .AppendLine("EmailAccounts: ")
                        .AppendLine(emailAccount)
                        .AppendLine("AddInList: ")
                        .AppendLine(addIns)
                        .AppendLine("DontDisableList: ")
                        .AppendLine(dontDisableList)
                        .AppendLine("DisabledAddIns: ")
                        .AppendLine(disabledAddIns);
                    
                    Logger.LogInformation(sb.ToString());
                }
            }
        }

        /// <summary>
        /// The path is the version-specific path from OutlookHelper plus
        /// Resiliency\DoNotDisableAddinList, relative to the user's hive.
        /// </summary>
        private string GetDontDisableList(string sid)
        {
            var outlookRegistryPath = OutlookHelper.GetOutlookRegistryPath(OutlookHelper.GetOutlookVersion());
            var registryPath = outlookRegistryPath + @"\Resiliency\DoNotDisableAddinList";

            return GetAddInValuesFromRegistry(Registry.Users, sid + @"\" + registryPath);
        }

        private string GetDisabledAddins(string sid)
        {
            var outlookRegistryPath = OutlookHelper.GetOutlookRegistryPath(OutlookHelper.GetOutlookVersion());
            var registryPath = outlookRegistryPath + @"\Resiliency\DisabledItems";

            return GetAddInValuesFromRegistry(Registry.Users, sid + @"\" + registryPath);
        }

        private string GetLogonName(string sid)
        {
            try
            {
                var wow6432NodeRegKey =
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Windows NT\CurrentVersion\ProfileList\" + sid;
                var nativeRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid;

                // Which ProfileList key is read depends on Is64BitOperatingSystem.
                var profileImagePath = Environment.Is64BitOperatingSystem
                    ? Registry.GetValue(nativeRegKey, "ProfileImagePath", string.Empty)
                    : Registry.GetValue(wow6432NodeRegKey, "ProfileImagePath", string.Empty);

                var path = profileImagePath.ToString();
                var splits = path.Split('\\');

                return splits.Last();
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, exception.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// "S-1-5-21-10-20-30-1001" passes; "S-1-5-18" fails the length check at 8 characters;
        /// "S-1-5-21-10-20-30-1001_Classes" fails the anchored regex. The length check runs first,
        /// so Substring never gets a string shorter than 9.
        /// </summary>
        private static bool IsValidSid(string input)
        {
            return input.Length >= 9 && Regex.IsMatch(input, @"^S-\d-\d+-(\d+-){1,14}\d+$")
                                     && input.Substring(0, 9).Equals("S-1-5-21-");
        }

        private string GetEmailAccounts(string sid)
        {
            var versionPath = GetOutlookVersionRegistryPath(OutlookHelper.GetOutlookVersion());
            // A version prefix of exactly "14.0" reads the Windows Messaging Subsystem profiles;
            // any other prefix, even an empty one, reads Office\<version>\Outlook\Profiles.
            return versionPath == @"14.0" ? GetOutlook2010EmailAccount(sid) : GetOutlookEmailAccount(sid, versionPath);
        }
        
        /// <summary>
        /// Keeps the first four characters, so "16.0.1234" gives "16.0". Shorter input gives an
        /// empty string, and a null input throws inside the try and also yields an empty string.
        /// </summary>
        public static string GetOutlookVersionRegistryPath(string version)
        {
            try
            {
                return version.Length >= 4 ? version.Substring(0, 4) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private string GetOutlook2010EmailAccount(string sid)
        {
            var path = sid + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\";
            return GetOutlookProfiles(path);
        }

        private string GetOutlookEmailAccount(string sid, string outlookVersion)
        {
            var path = sid + @"\SOFTWARE\Microsoft\Office\" + outlookVersion + @"\Outlook\Profiles\";
            return GetOutlookProfiles(path);
        }

        /// <summary>
        /// Lists every account under the fixed subkey of each profile, with all of that account's
        /// values; a missing profile root returns "No profiles found".
        /// </summary>
        private static string GetOutlookProfiles(string profileRegPath)
        {
            StringBuilder sb = new StringBuilder();
            using (var profileKey = Registry.Users.OpenSubKey(profileRegPath))
            {
                var subkeyNames = profileKey?.GetSubKeyNames();
                if (subkeyNames == null)
                    return sb.AppendLine("No profiles found").ToString();

                sb.AppendLine();

                foreach (var profileName in subkeyNames)
                {
                    using var accounts = profileKey.OpenSubKey(profileName + @"\9375CFF0413111d3B88A00104B2A6676");
                    // Profiles without that subkey add no lines.
                    var accountNames = accounts?.GetSubKeyNames() ?? Array.Empty<string>();

                    foreach (var accountName in accountNames)
                    {
                        sb.AppendLine("Profile: " + profileName + ", Account: " + accountName);

                        using var account = accounts.OpenSubKey(accountName);
                        var keyValueNames = account.GetValueNames();
                        foreach (var keyValueName in keyValueNames)
                        {
                            sb.AppendLine($"\t{keyValueName}: {account.GetValue(keyValueName, string.Empty)}");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads add-in registrations from both the WOW6432Node path and the native path in the
        /// user's hive, each as its own section.
        /// </summary>
        private string GetAddinList(string sid)
        {
            return new StringBuilder().AppendLine()
                .AppendLine(GetAddInValuesFromRegistry(Registry.Users,
                    sid + @"\SOFTWARE\WOW6432Node\Microsoft\Office\Outlook\AddIns"))
                .AppendLine(GetAddInValuesFromRegistry(Registry.Users,
                    sid + @"\SOFTWARE\Microsoft\Office\Outlook\AddIns"))
                .ToString();
        }

        /// <summary>
        /// Writes a header and then, in priority order: the subkeys with their values if any
        /// subkeys exist, otherwise the key's own values, otherwise EMPTY, which also covers a
        /// missing key.
        /// </summary>
        private string GetAddInValuesFromRegistry(RegistryKey baseKey, string registryPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Registry Path: " + baseKey.Name + @"\" + registryPath);
            using (baseKey)
            {
                using var outlookAddinKey = baseKey.OpenSubKey(registryPath);

                if (outlookAddinKey != null &&
                    outlookAddinKey.SubKeyCount > 0) //Search the sub registry keys first if exists
                {
                    foreach (var subKey in outlookAddinKey.GetSubKeyNames())
                    {
                        sb.AppendLine("-" + subKey);
                        using var subRegKey = outlookAddinKey.OpenSubKey(subKey);
                        foreach (var value in subRegKey.GetValueNames())
                        {
                            sb.AppendLine($"\t{value}: {subRegKey.GetValue(value)}");
                        }
                    }
                }
                else if (outlookAddinKey != null &&
                         outlookAddinKey.ValueCount > 0) // Search the values if there is no subkey
                {
                    foreach (var valueKeyName in outlookAddinKey.GetValueNames())
                    {
                        // Binary values, such as the DisabledItems entries, are shown as hex bytes.
                        var data = outlookAddinKey.GetValue(valueKeyName);
                        // For example, the bytes 0x01 and 0xAB print as "01-AB"; other values use
                        // their default string form.
                        sb.AppendLine($"\t{valueKeyName}: {(data is byte[] bytes ? BitConverter.ToString(bytes) : data)}");
                    }
                }
                else
                {
                    sb.AppendLine($"\tEMPTY");
                }
            }

            return sb.ToString();
        }
        #endregion
    }
}
