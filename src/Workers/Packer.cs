/*
 * Waits until the collection workers report being finished, then zips the NLog file target's
 * directory into a sibling .zip file. It deletes the directory, prints the package path in green
 * and opens the containing folder in the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IxdeRio.Utils.LogCollector.Helper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxdeRio.Utils.LogCollector.Workers
{
    public class Packer : BackgroundService
    {
        private readonly ILogger<Packer> _logger;

        public Packer(ILogger<Packer> logger)
        {
            _logger = logger;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // These lines run before the try, so anything they throw skips the finally block.
            var sourceDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LogManagement.TargetDirectory);
            // E.g. "...\logs" packs into "...\logs.zip", next to the folder being zipped rather
            // than inside it.
            var destination = sourceDirectory + ".zip";
            try
            {
                await Task.Delay(500);
                _logger.LogInformation("Packer is initialized");

                // Polls every 500 ms; cancellation makes Task.Delay throw, which is logged, and
                // the finally block still runs.
                while (!CheckStatus())
                    await Task.Delay(500, stoppingToken);
                
                PackEveryting(sourceDirectory, destination);
                // Deletion runs only after packing succeeded; if CreateFromDirectory throws, the
                // folder stays.
                Directory.Delete(sourceDirectory, recursive: true);
            }

            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }

            finally
            {
                _logger.LogInformation("Packer is finished");
                Console.WriteLine();
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Log Collection Package Path:");
                Console.WriteLine();
                Console.WriteLine(destination);
                Console.WriteLine();
                Console.WriteLine("You may close this window....");
                Console.ResetColor();

                // Opens the folder holding the zip through the shell; this runs even when packing
                // failed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.GetDirectoryName(destination),
                    UseShellExecute = true
                });
            }

        }

        private void PackEveryting(string sourceDirectory, string destination)
        {
            _logger.LogInformation("Started Packing");

            // With includeBaseDirectory the folder name itself becomes the top entry in the
            // archive; an existing destination file makes CreateFromDirectory throw.
            ZipFile.CreateFromDirectory(sourceDirectory, destination, CompressionLevel.Optimal, includeBaseDirectory: true);

            _logger.LogInformation("Finished Packing");
            _logger.LogInformation("Package Location: " + destination);

        }

        private bool CheckStatus()
        {
            // ANDs every recorded flag starting from true, so it is true when no worker has
            // recorded anything yet and false only if some entry is false.
            return WorkerChecker.Statuses.Values.Aggregate(true, (current, next) => current & next);
        }

    }
}
