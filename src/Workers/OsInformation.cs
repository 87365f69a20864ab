/*
 * Writes a diagnostic snapshot of the machine to the log. It first logs one OsDetails block built
 * from a WMI query of the operating system, then one line per environment, culture, date format
 * and time zone fact. It runs once as a BaseService worker, so its finish is recorded for Packer.
 */
using IxdeRio.Utils.LogCollector.Helper;
using System;
using System.Management;
using System.Text;
using Microsoft.Extensions.Logging;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class OsInformation : BaseService<OsInformation>
    {
        public OsInformation(ILogger<OsInformation> logger) : base(logger)
        {
        }

        protected override void ExecuteWork()
        {
            // WMI errors are caught inside GetOsInformationFromWmi, so the environment lines are
            // still logged when that query fails.
            GetOsInformationFromWmi();
            GetEnvironmentInformation();
        }

        private void GetEnvironmentInformation()
        {
            Logger.LogInformation($"CurrentDirectory: {Environment.CurrentDirectory}");
            Logger.LogInformation($"VersionString: {Environment.OSVersion.VersionString}");
            Logger.LogInformation($"Platform: {Environment.OSVersion.Platform}");
            Logger.LogInformation($"ServicePack: {Environment.OSVersion.ServicePack}");
            Logger.LogInformation($"Version: {Environment.OSVersion.Version}");
            Logger.LogInformation($"Is64BitOperatingSystem: {Environment.Is64BitOperatingSystem}");
            Logger.LogInformation($"MachineName: {Environment.MachineName}");
            Logger.LogInformation($"ProcessorCount: {Environment.ProcessorCount}");
            Logger.LogInformation($"UserDomainName: {Environment.UserDomainName}");
            Logger.LogInformation($"UserName: {Environment.UserName}");
            Logger.LogInformation($"UserInteractive: {Environment.UserInteractive}");
            // Logs both the culture's display name and its tag, e.g. "English (United States) /
            // en-US".
            Logger.LogInformation($"CurrentCulture : {System.Threading.Thread.CurrentThread.CurrentCulture.DisplayName}" + $" / {System.Threading.Thread.CurrentThread.CurrentCulture.Name}");
            Logger.LogInformation($"ShortDatePattern : {System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern}");
            // Each pattern is followed by the current local time formatted with it, so the pattern
            // and a sample can be compared.
            Logger.LogInformation($"Current Short Date: {DateTime.Now.ToShortDateString()}");
            Logger.LogInformation($"ShortTimePattern : {System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern}");
            Logger.LogInformation($"Current Short Time (local): {DateTime.Now.ToShortTimeString()}");
            Logger.LogInformation($"FullDateTimePattern : {System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.FullDateTimePattern}");
            Logger.LogInformation($"Current Full Date Time (local): {DateTime.Now}");
            Logger.LogInformation($"Timezone: {TimeZoneInfo.Local.DisplayName} / {TimeZoneInfo.Local.StandardName}");
            // UTC is logged after the local values so the offset between them can be read off.
            Logger.LogInformation($"Current Time (UTC): {DateTime.UtcNow}");
        }

        private void GetOsInformationFromWmi()
        {

            try
            {
                var query = "SELECT Caption, Version, OSArchitecture, BuildNumber, Version FROM Win32_OperatingSystem";
                var sb = new StringBuilder();
                sb.AppendLine("OsDetails:");

                // Each returned instance adds one tab-indented line under the "OsDetails:" header.
                var managementBaseObjects = new WmiHelper().GetQueryResult(query);
                foreach (ManagementBaseObject obj in managementBaseObjects)
                {
                    // A property that comes back null makes ToString throw; the catch below logs
                    // that, and the OsDetails block is not written.
                    sb.AppendLine("\tName: " + obj["Caption"].ToString().Trim()
                                             + " Version: " + obj["Version"].ToString().Trim()
                                             + " OSArchitecture: " + obj["OSArchitecture"].ToString().Trim()
                                             + " BuildNumber: " + obj["BuildNumber"].ToString().Trim());
                }

                Logger.LogInformation($"{sb}");

            }

            catch (Exception e)
            {
                // e?.ToString() puts the exception type, message and stack trace into the single
                // error message.
                Logger.LogError("Os Information Wmi Error. Exception: " + e?.ToString());
            }

        }
    }
}
