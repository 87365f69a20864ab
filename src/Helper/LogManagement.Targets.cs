using NLog;
using NLog.Targets;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public static partial class LogManagement
    {
        /// <summary>
        /// The target of that name and type from the configuration handed to NLog, or null where
        /// there is none.
        /// </summary>
        public static T GetTarget<T>(string targetName) where T : Target =>
            LogManager.Configuration?.FindTargetByName<T>(targetName);
    }
}
