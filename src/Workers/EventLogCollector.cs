/*
 * Exports Application log events from the provider named in the query, limited to the last two
 * months, into OutlookEvents.evtx under an EventLogs folder. The query, the date bounds and the
 * target file are logged first, and the export is retried through Polly.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;
using System.Text;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Logging;
using Polly;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class EventLogCollector : BaseService<EventLogCollector>
    {
        #region Constructor(s) and Initialize Modules
        public EventLogCollector(ILogger<EventLogCollector> logger) : base(logger)
        {
        }
        #endregion

        #region BaseService Overriden Methods
        protected override void ExecuteWork()
        {
            GetEventLogs();
        }
        #endregion

        #region Main Methods
        private void GetEventLogs()
        {
            // Local times are converted to UTC in the round-trip "o" format, because the query
            // compares them against the events' SystemTime.
            DateTime periodStart = DateTime.Now.AddMonths(-2);
            DateTime periodEnd = DateTime.Now;

            // Three XPath conditions joined by "and": the provider name, then the lower and upper
            // bounds on creation time.
            string query = $"*[System/Provider/@Name='Outlook']" +
                $" and *[System[TimeCreated[@SystemTime >= '{periodStart.ToUniversalTime():o}']]]" +
                $" and *[System[TimeCreated[@SystemTime <= '{periodEnd.ToUniversalTime():o}']]]";

            var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var targetPath = Path.Combine(basePath, LogManagement.TargetDirectory, "EventLogs");
            string resultFilePath = Path.Combine(targetPath, "OutlookEvents.evtx");
            Directory.CreateDirectory(targetPath);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine()
                .AppendLine("Query: " + query)
                .AppendLine($"Event Log Query Start Date: {periodStart.ToUniversalTime():o}")
                .AppendLine($"Event Log Query Finish Date: {periodEnd.ToUniversalTime():o}")
                .AppendLine("Target Path: " + resultFilePath);

            Logger.LogInformation(sb.ToString());
            
            // Any exception is retried three times, with waits of 100, 200 and 300 ms, so there
            // are at most four attempts; the last exception propagates out of ExecuteWork.
            Policy
                .Handle<Exception>()
                .WaitAndRetry(3, count => TimeSpan.FromMilliseconds(count * 100))
                .Execute(() =>
            {
                using (var session = new EventLogSession())
                {
                    // Writes the matching events together with their message text into the .evtx
                    // file.
                    session.ExportLogAndMessages("Application", PathType.LogName, query, resultFilePath);
                }
            });
        }
        #endregion
    }
}
