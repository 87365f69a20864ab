using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxdeRio.Utils.LogCollector.Helper;
using IxdeRio.Utils.LogCollector.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LogCollector.Tests
{
    /// <summary>
    /// One test a job, each reading what the job put into the package of the fixture's run.
    /// </summary>
    [Collection("collector")]
    public class CollectorTests
    {
        private readonly CollectorFixture _fixture;

        /// <summary>
        /// xUnit hands every test the one fixture instance of the "collector" collection, so no
        /// test here runs the collector again.
        /// </summary>
        public CollectorTests(CollectorFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void EnvironmentVariables_ListsAVariableWithItsValue()
        {
            // The fixture set this variable before starting the host, so the job must have seen it
            // and written it in this quoted form.
            Assert.Contains($"Key: \"{CollectorFixture.TestVariable}\" Value: \"collected value\"", _fixture.Read("EnvironmentVariables.log"));
        }

        [Fact]
        public void OsInformation_LogsTheEnvironment()
        {
            var log = _fixture.Read("OsInformation.log");

            // The expected values are taken in this same process, which is the one the collector
            // ran in, so they match what the job read.
            Assert.Contains("CurrentDirectory: " + Environment.CurrentDirectory, log);
            Assert.Contains("MachineName: " + Environment.MachineName, log);
            Assert.Contains("Timezone: " + TimeZoneInfo.Local.DisplayName, log);
        }

        [Fact]
        public void OsInformation_LogsTheOsDetailsFromWmi()
        {
            var log = _fixture.Read("OsInformation.log");

            Assert.Contains("Name: " + RuntimeInformation.OSDescription.Trim(), log);
            Assert.Contains("OSArchitecture: " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"), log);
            Assert.DoesNotContain("Wmi Error", log);
        }

        [Fact]
        public void AddInDataCollector_CopiesTheLogFolderWithItsStructure()
        {
            // The fixture wrote one log at the top and one in Archive, so the package must keep
            // that subfolder under AddIn/Logs.
            Assert.Equal("add-in log", _fixture.Read("AddIn/Logs/AddIn.log"));
            Assert.Equal("older add-in log", _fixture.Read("AddIn/Logs/Archive/AddIn.1.log"));
        }

        [Fact]
        public void Packer_ZipsOneFinishedLogPerWorker()
        {
            // These are the log file names in the package, one for each worker. A worker whose log
            // lacks its finishing line, or whose log is missing from the zip, fails here.
            foreach (var worker in new[] { "OsInformation", "EnvironmentVariables", "InstalledProgramsInfo", "OutlookInformation",
                         "OsAccounts", "EventLogCollector", "AddInDataCollector", "DiagnosticDataCollector" })
            {
                Assert.Contains($"{worker} is finished.", _fixture.Read(worker + ".log"));
            }
        }

        [Fact]
        public async Task Packer_KeepsTheLogFolderWhenPackingFails()
        {
            // The fixture's run has made this run's zip already, so packing again throws.
            var log = Path.Combine(AppContext.BaseDirectory, LogManagement.TargetDirectory, "Kept.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "kept");
            // NullLogger drops the packer's own logging, so only the file check below decides the
            // result.
            var packer = new Packer(NullLogger<Packer>.Instance);

            await packer.StartAsync(CancellationToken.None);
            // Awaiting ExecuteTask waits until the failed packing attempt has ended, so the check
            // below cannot run early.
            await packer.ExecuteTask;

            Assert.True(File.Exists(log));
        }

        [Fact]
        public void InstalledProgramsInfo_LogsEntriesWithValuesFromEachView()
        {
            var log = _fixture.Read("InstalledProgramsInfo.log");

            // An entry is logged as hive, key path, " - " and subkey name, and each of its values
            // as a tab, the name, " - " and the data. The three entries come from the three keys
            // the fixture seeded.
            Assert.Contains(@"HKEY_CURRENT_USER SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall - UserApp", log);
            Assert.Contains("\tDisplayName - User App", log);
            Assert.Contains(@"HKEY_LOCAL_MACHINE SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall - MachineApp", log);
            Assert.Contains("\tDisplayVersion - 2.1", log);
            Assert.Contains(@"HKEY_LOCAL_MACHINE SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall - App32", log);
            Assert.Contains("\tPublisher - Contoso", log);
            // EmptyEntry is a key with no values, so it must not be listed.
            Assert.DoesNotContain("EmptyEntry", log);
        }

        [Fact]
        public void OutlookInformation_LogsVersionBitnessAddInsAndResiliency()
        {
            // Windows line endings become "\n", so the expectations below hold on any platform.
            var log = _fixture.Read("OutlookInformation.log").Replace("\r\n", "\n");

            Assert.Contains("Version 16.0.5095.1000", log);
            Assert.Contains("Outlook Architecture: x64", log);
            Assert.Contains("PhishingReporter.AddIn\n\tLoadBehavior: 3", log);
            // The fixture wrote nothing under this machine key, so the log marks it EMPTY.
            Assert.Contains("Registry Path: HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Office\\Outlook\\AddIns\n\tEMPTY", log);
            Assert.Contains("Registry Path: HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Office\\16.0\\Outlook\\Resiliency\\DoNotDisableAddinList\n\tPhishingReporter.AddIn: 1", log);
            Assert.Contains("Registry Path: HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Office\\16.0\\Outlook\\Resiliency\\DisabledItems\n\t4F1A: 01-00-00-00-61-00", log);
        }

        [Fact]
        public void OsAccounts_LogsEachUserHiveAlone()
        {
            var log = _fixture.Read("OsAccounts.log");

            // The name jdoe is the last part of the ProfileImagePath C:\Users\jdoe stored under
            // this SID in ProfileList.
            Assert.Contains($"Name: jdoe, SID: {CollectorFixture.Sid}", log);
            Assert.Contains("Profile: Outlook, Account: 00000002", log);
            Assert.Contains("\tAccount Name: jdoe@example.com", log);
            Assert.Contains("-UserAddIn", log);
            Assert.Contains("\t5B2C: 01-00-00-00-61-00", log);
            // The S-1-5-18 hive and the SID's _Classes hive both sit under HKEY_USERS, yet neither
            // may appear as an account.
            Assert.DoesNotContain("SID: S-1-5-18", log);
            Assert.DoesNotContain("_Classes", log);
        }

        [Fact]
        public void DiagnosticDataCollector_CopiesTheServicesFolder()
        {
            var log = _fixture.Read("DiagnosticDataCollector.log");

            Assert.Contains("Service Status: Stopped", log);
            Assert.Contains("Service Start Type: Automatic", log);
            // The path must be the folder of the quoted executable in ImagePath, without the
            // quotes and the -service argument.
            Assert.Contains("Diagnostic Tool Path: " + _fixture.DiagnosticTool, log);
            Assert.Contains("\t- /Config/settings.json", log);
            Assert.Equal("tool", _fixture.Read("DiagnosticTool/Diag.exe"));
            Assert.Equal("{}", _fixture.Read("DiagnosticTool/Config/settings.json"));
        }

        [Fact]
        public void EventLogCollector_ExportsRecentOutlookEventsAlone()
        {
            var events = XDocument.Parse(_fixture.Read("EventLogs/OutlookEvents.evtx")).Root.Elements("Event");

            // Event 2 is a year old and event 3 comes from another provider, so only event 1
            // passes both the time and the provider filter.
            Assert.Equal(new[] { "1" }, events.Select(e => e.Element("System").Element("EventID").Value));
            Assert.Contains("Query: *[System/Provider/@Name='Outlook']", _fixture.Read("EventLogCollector.log"));
        }
    }
}
