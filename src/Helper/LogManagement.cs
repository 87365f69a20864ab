/*
 * Finds the directory NLog's file target writes to by rendering that target's file name layout
 * once, outside any real log event.
 */
using NLog.Targets;
using System.IO;
using NLog;
using NLog.Layouts;

namespace IxdeRio.Utils.LogCollector.Helper
{
    public static partial class LogManagement
    {        
        public const string DefaultFileTargetName = "file";
        public const string DefaultConsoleTargetName = "console";

        public static string GetTargetDirectory(string targetName)
        {
            var fileTarget = GetTarget<FileTarget>(targetName);

            if (!(fileTarget?.FileName is SimpleLayout layout)) return null;

            // A missing target or a non-SimpleLayout file name gives null above; here colons
            // become underscores, so "C:\logs\File.log" renders as "C_\logs\File.log" and yields
            // the relative directory "C_\logs".
            var filePathInLogEvent = layout.Render(
                new LogEventInfo { LoggerName = "File" })
                .Replace(":", "_");

            return Path.GetDirectoryName(filePathInLogEvent);
        }
        
        public static string TargetDirectory => GetTargetDirectory(DefaultFileTargetName);

    }
}
