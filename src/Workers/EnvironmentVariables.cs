/*
 * Logs every process-level environment variable as a single entry, with the count first and then
 * each key and value quoted on its own line.
 */
using System;
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class EnvironmentVariables : BaseService<EnvironmentVariables>
    {
        #region Constructor(s) and Initialize Modules
        public EnvironmentVariables(ILogger<EnvironmentVariables> logger) : base(logger)
        {
        }
        #endregion

        #region BaseService Overriden Methods
        protected override void ExecuteWork()
        {
            GetEnvironmentVariables();
        }
        #endregion

        #region Main Methods
        private void GetEnvironmentVariables()
        {
            var envVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);
            StringBuilder sb = new StringBuilder();
            // The null-conditional lets the count line print even for a null collection; the
            // variable list is added only when it is non-null.
            sb.AppendLine($"Environment Variables: Count: {envVariables?.Count}");
            if (envVariables != null)
            {
                sb.AppendLine("Variable List:");
                foreach (var key in envVariables.Keys)
                {
                    // Quoting makes empty values and leading or trailing spaces visible.
                    sb.AppendLine($"\t Key: \"{key}\" Value: \"{envVariables[key]}\"");
                }
            }
            Logger.LogInformation(sb.ToString());
        }
        #endregion
    }
}
