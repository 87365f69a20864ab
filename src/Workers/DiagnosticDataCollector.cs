/*
 * Finds the Windows service named SERVICE_NAME and reads its ImagePath from the registry. It then
 * copies the folder of that executable into DiagnosticTool under LogManagement.TargetDirectory and
 * logs the folder's file listing. If the service or its path can't be found, only a warning is
 * logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class DiagnosticDataCollector : BaseService<DiagnosticDataCollector>
    {
        private const string SERVICE_NAME = "IxvevanPhishDiag";

        #region Constructor(s) and Initialize Modules
        public DiagnosticDataCollector(ILogger<DiagnosticDataCollector> logger) : base(logger)
        {
        }
        #endregion

        #region BaseService Overriden Methods
        protected override void ExecuteWork()
        {
            CollectDiagnosticToolData();
        }
        #endregion

        #region Main Methods
        private void CollectDiagnosticToolData()
        {
            // An empty result means either that the service isn't installed or that its ImagePath
            // is missing.
            string diagnosticPath = GetDiagnosticToolPath();
            if (!string.IsNullOrWhiteSpace(diagnosticPath))
            {
                // ImagePath names the executable, quoted where its path has spaces and followed by
                // any arguments, so the folder of the part up to ".exe" is what gets copied.
                var exeEnd = diagnosticPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // For example, "\"C:\Program Files\Tool\run.exe\" -x" is cut just after ".exe",
                // trimmed of quotes and reduced to "C:\Program Files\Tool"; a value without ".exe"
                // is trimmed and reduced whole.
                diagnosticPath = Path.GetDirectoryName((exeEnd < 0 ? diagnosticPath : diagnosticPath.Substring(0, exeEnd + 4)).Trim('"'));
                Logger.LogInformation("Diagnostic Tool Path: " + diagnosticPath);

                var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var targetPath = Path.Combine(basePath, LogManagement.TargetDirectory, "DiagnosticTool");
                Directory.CreateDirectory(targetPath);

                CopyFiles(diagnosticPath, targetPath);
                GetDiagnosticFileList(diagnosticPath);
            }
            else
            {
                Logger.LogWarning("Couldn't determine diagnostic tool path.");
            }
        }

        private string GetDiagnosticToolPath()
        {
            // The service name must match exactly, including case.
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SERVICE_NAME);
            if (service == null)
            {
                Logger.LogWarning("Diagnostic service is not installed.");
                return string.Empty;
            }

            // Status and start type are logged before the registry read, so they appear even when
            // that lookup yields nothing.
            Logger.LogInformation($"Service Status: {service.Status}");
            Logger.LogInformation($"Service Start Type: {service.StartType}");
            using var serviceKey = Registry.LocalMachine
                .OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + SERVICE_NAME);
            // A missing key or value falls back to an empty string instead of null.
            return serviceKey?.GetValue("ImagePath", string.Empty)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Copy errors are logged rather than thrown, so the file listing that follows still runs.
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

        private void GetDiagnosticFileList(string sourcePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("File list:");

            foreach (string filePath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Replace removes the source prefix, leaving paths relative to the tool folder.
                sb.AppendLine($"\t- {filePath.Replace(sourcePath, "")}");
            }

            Logger.LogInformation(sb.ToString());
        }
        #endregion
    }
}
