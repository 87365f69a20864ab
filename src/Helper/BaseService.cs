/*
 * Runs the shared lifecycle of each collection worker. After a half-second delay it logs the start
 * and calls the subclass's synchronous ExecuteWork. Any exception is logged rather than rethrown,
 * and the finally block records the worker as finished in WorkerChecker.Statuses, which Packer
 * polls.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public abstract class BaseService<T> : BackgroundService
    {
        protected ILogger<T> Logger;
        private readonly string _workerName;

        protected BaseService(ILogger<T> logger)
        {
            Logger = logger;
            // The concrete subclass name, e.g. OsInformation, keys the status entry and the start
            // and finish messages.
            _workerName = GetType().Name;
        }

        protected abstract void ExecuteWork();

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(500);
                Logger.LogWarning($"{_workerName} is initialized.");

                ExecuteWork();
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
            finally
            {
                Logger.LogWarning($"{_workerName} is finished.");
                WorkerChecker.Statuses[_workerName] = true;

            }
        }
    }
}
