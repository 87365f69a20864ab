using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using IxdeRio.Utils.LogCollector;
using IxdeRio.Utils.LogCollector.Helper;
using IxdeRio.Utils.LogCollector.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LogCollector.Tests
{
    /// <summary>
    /// The program runs once in a process, so this runs it once for every job's test: on a
    /// stand-in machine in a temp folder, with the add-in's log folder beside it, until the
    /// Packer has made the zip.
    /// </summary>
    public sealed class CollectorFixture : IAsyncLifetime
    {
        // Off Windows the add-in's Windows log path is one folder name relative to the current
        // directory.
        private const string AddInLogPath = @"C:\Users\Public\PhishingReporter\Log";
        public const string Sid = "S-1-5-21-1-2-3-1001";
        public const string TestVariable = "LOGCOLLECTOR_TEST_VARIABLE";
        // Binary, as Windows keeps the resiliency DisabledItems values.
        private const string DisabledItem = "\u0001\0\0\0a\0";

        public string Machine { get; } = Directory.CreateTempSubdirectory().FullName;
        public string DiagnosticTool => Path.Combine(Machine, "Diagnostic Tool");
        private ZipArchive _zip;
        private string _packageFolder;

        public async Task InitializeAsync()
        {
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN", Machine);
            Environment.SetEnvironmentVariable(TestVariable, "collected value");

            Write(AddInLogPath, "AddIn.log", "add-in log");
            Write(AddInLogPath, @"Archive/AddIn.1.log", "older add-in log");

            // Registry: installed programs, Outlook and one user's accounts.
            const string uninstall = "SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall";
            Write(Machine, $"HKEY_CURRENT_USER/{uninstall}/UserApp/DisplayName", "User App");
            Write(Machine, $"HKEY_LOCAL_MACHINE/{uninstall}/MachineApp/DisplayVersion", "2.1");
            Write(Machine, "HKEY_LOCAL_MACHINE/SOFTWARE/WOW6432Node/Microsoft/Windows/CurrentVersion/Uninstall/App32/Publisher", "Contoso");
            Directory.CreateDirectory(Path.Combine(Machine, $"HKEY_LOCAL_MACHINE/{uninstall}/EmptyEntry"));
            Write(Machine, "HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/App Paths/OUTLOOK.EXE/@", GetType().Assembly.Location);
            Write(Machine, "HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Office/16.0/Outlook/Bitness", "x64");
            Write(Machine, "HKEY_CURRENT_USER/SOFTWARE/Microsoft/Office/Outlook/AddIns/PhishingReporter.AddIn/LoadBehavior", "3");
            Write(Machine, "HKEY_CURRENT_USER/SOFTWARE/Microsoft/Office/16.0/Outlook/Resiliency/DoNotDisableAddinList/PhishingReporter.AddIn", "1");
            Write(Machine, "HKEY_CURRENT_USER/SOFTWARE/Microsoft/Office/16.0/Outlook/Resiliency/DisabledItems/4F1A", DisabledItem);
            Write(Machine, $"HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/ProfileList/{Sid}/ProfileImagePath", @"C:\Users\jdoe");
            Write(Machine, $"HKEY_USERS/{Sid}/SOFTWARE/Microsoft/Office/16.0/Outlook/Profiles/Outlook/9375CFF0413111d3B88A00104B2A6676/00000002/Account Name", "jdoe@example.com");
            Directory.CreateDirectory(Path.Combine(Machine, $"HKEY_USERS/{Sid}/SOFTWARE/Microsoft/Office/16.0/Outlook/Profiles/New profile"));
            Write(Machine, $"HKEY_USERS/{Sid}/SOFTWARE/Microsoft/Office/16.0/Outlook/Resiliency/DisabledItems/5B2C", DisabledItem);
            Write(Machine, $"HKEY_USERS/{Sid}/SOFTWARE/Microsoft/Office/Outlook/AddIns/UserAddIn/LoadBehavior", "2");
            Write(Machine, "HKEY_USERS/S-1-5-18/Volatile Environment/USERNAME", "SYSTEM");
            Write(Machine, $"HKEY_USERS/{Sid}_Classes/Local Settings/MrtCache", "cache");

            // Service manager: the diagnostic service, registered with a quoted path and an argument,
            // and its tool's folder.
            Write(Machine, "HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/IxvevanPhishDiag/Start", "2");
            Write(Machine, "HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/IxvevanPhishDiag/ImagePath", $"\"{Path.Combine(DiagnosticTool, "Diag.exe")}\" -service");
            Write(DiagnosticTool, "Diag.exe", "tool");
            Write(DiagnosticTool, "Config/settings.json", "{}");

            // Event log: a recent Outlook event, an old one, and a recent one of another provider.
            string Event(int id, string provider, DateTime time) =>
                $"<Event><System><Provider Name='{provider}'/><EventID>{id}</EventID>" +
                $"<TimeCreated SystemTime='{time.ToUniversalTime():o}'/></System><EventData><Data>{id}</Data></EventData></Event>";
            Write(Machine, "EventLogs/Application.xml", "<Events>" +
                Event(1, "Outlook", DateTime.Now.AddDays(-7)) +
                Event(2, "Outlook", DateTime.Now.AddYears(-1)) +
                Event(3, "Other", DateTime.Now.AddDays(-7)) + "</Events>");

            using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            await host.StartAsync();
            await host.Services.GetServices<IHostedService>().OfType<Packer>().Single().ExecuteTask;
            _packageFolder = LogManagement.TargetDirectory;
            await host.StopAsync();

            _zip = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, _packageFolder + ".zip"));
        }

        /// <summary>
        /// The text of a file in the package, by its path below the package's folder; null where
        /// the zip does not hold it.
        /// </summary>
        public string Read(string path)
        {
            using var stream = _zip.GetEntry(Path.GetFileName(_packageFolder) + "/" + path)?.Open();
            return stream == null ? null : new StreamReader(stream).ReadToEnd();
        }

        private static void Write(string folder, string path, string text)
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public Task DisposeAsync()
        {
            _zip?.Dispose();
            Directory.Delete(Machine, recursive: true);
            Directory.Delete(AddInLogPath, recursive: true);
            return Task.CompletedTask;
        }
    }

    [CollectionDefinition("collector")]
    public class CollectorCollection : ICollectionFixture<CollectorFixture>
    {
    }
}
