using System;
using System.IO;
using System.Linq;
using System.Reflection;
using IxdeRio.Utils.LogCollector.Helper;
using IxdeRio.Utils.LogCollector.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using LogLevel = NLog.LogLevel;

namespace IxdeRio.Utils.LogCollector
{
    /// <summary>
    /// Entry type for the collector; each worker below runs as a hosted service and writes its
    /// findings through its own logger, so each lands in its own log file.
    /// </summary>
    public class Program
    {
        #region Entrypoint
        public static void Main(string[] args)
        {
            // Run blocks until the host stops; stopping is left to the workers, since nothing here
            // ends the host.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureServices((hostContext, services) =>
                {
                    // Must run before the hosted services are registered and started, so every
                    // worker has a status entry that starts out false.
                    ConfigureServiceWatcher();

                    services.AddHostedService<OsInformation>();
                    services.AddHostedService<EnvironmentVariables>();
                    services.AddHostedService<InstalledProgramsInfo>();
                    services.AddHostedService<OutlookInformation>();
                    services.AddHostedService<OsAccounts>();
                    services.AddHostedService<EventLogCollector>();
                    services.AddHostedService<AddInDataCollector>();
                    services.AddHostedService<DiagnosticDataCollector>();
                    // Packer is registered last; hosted services start in registration order, so
                    // it starts after the collectors whose output it packs.
                    services.AddHostedService<Packer>();
                })
                .ConfigureLogging(logBuilder =>
                {
                    // Default providers are removed so that only the NLog targets below receive
                    // output.
                    logBuilder.ClearProviders();
                    logBuilder.AddNLog(ConfigureLoggingOptions());
                });
        #endregion

        /// <summary>
        /// Finds every concrete class that derives from BaseService of itself and seeds its status
        /// by type name; a class deriving from BaseService with a different type argument is not
        /// matched.
        /// </summary>
        private static void ConfigureServiceWatcher()
        {
            var baseServiceType = typeof(BaseService<>);

            var services = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t =>
                    t.IsClass &&
                    !t.IsAbstract &&
                    baseServiceType.MakeGenericType(t).IsAssignableFrom(t));

            foreach (var service in services)
            {
                // TryAdd keeps any existing entry, so a second call does not reset a status that
                // has already been set.
                WorkerChecker.Statuses.TryAdd(service.Name, false);
            }
        }

        /// <summary>
        /// Builds the NLog setup in code: warnings and above go to the console, every level goes to
        /// a per-logger file, and errors and above also go to per-level files.
        /// </summary>
        private static LoggingConfiguration ConfigureLoggingOptions()
        {
            var config = new LoggingConfiguration();

            // Set basic info layouts for logger
            const string layoutBasic = "${longdate:universalTime=true:format=o} | " +
                                       "${uppercase:${level}} | " +
                                       "${hostname} | " +
                                       "${logger:shortName=True} | " +
                                       "${message} " +
                                       "${exception:format=ToString,Data:exceptionDataSeparator=newline}";

            // Set basic level logger, uses for console
            const string layoutBasicLevel = "${longdate:universalTime=true:format=o} | " +
                                            "${logger:shortName=True} | " +
                                            "${uppercase:${level}} | " +
                                            "${message} " +
                                            "${exception:format=ToString,Data:exceptionDataSeparator=newline}";

            // Declare Target for console, uses for warning and above levels
            var consoleTarget = new ColoredConsoleTarget("console")
            {
                Layout = layoutBasicLevel
            };

            // Declare date, uses for log file path
            string dateTime = DateTime.UtcNow.ToString("yyyy.MM.dd HH.mm.ss");

            // Declare Target for whole levels of logging for file
            var fileTarget = new FileTarget("file")
            {
                Layout = layoutBasic,
                FileNameKind = NLog.Targets.FilePathKind.Relative,
                FileName = Path.Combine("LogCollector", "${hostname}-" + dateTime, "${logger:shortName=True}.log")
            };

            // Declare Target only error logging for file
            var errorFileTarget = new FileTarget("errorFileTarget")
            {
                Layout = layoutBasic,
                FileNameKind = NLog.Targets.FilePathKind.Relative,
                FileName = Path.Combine("LogCollector", "${hostname}-" + dateTime, "CollectorRuntime", "${uppercase:${level}}.log")
            };

            // Clear all old rules
            config.LoggingRules.Clear();

            // Create rule and add it to config, basically it establish a relationship between target and log level
            // console target which write only warning and above levels of logs to the console
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget);

            // file target which writes all levels of logs to the file
            config.AddRuleForAllLevels(fileTarget);

            // error file target which writes only error or above levels of logs into the "CollectorRuntime" directory
            config.AddRule(LogLevel.Error, LogLevel.Fatal, errorFileTarget);

            // The date string is captured once, so every file of this run shares one folder, for
            // example "LogCollector/PC1-2024.01.05 10.30.00".
            return config;
        }
    }
}
