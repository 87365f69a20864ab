/*
 * Process-wide, thread-safe map from worker class name to a finished flag.
 */
using System.Collections.Concurrent;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public static class WorkerChecker
    {
        public static ConcurrentDictionary<string, bool> Statuses { get; } = new ConcurrentDictionary<string, bool>();
    }
}
