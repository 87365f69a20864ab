// Stand-in for the Windows event log (System.Diagnostics.Eventing.Reader), used off Windows. A
// log is the file EventLogs/<log name>.xml in the machine folder that the WINDOWS_STANDIN
// environment variable names: a root element holding one <Event> per entry as Windows renders
// events, without namespace. Only the members that src/ calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogSession : IDisposable
    {
        private static readonly Regex RoundTripTime = new Regex(@"'(\d{4}-\d\d-\d\dT[^']*)'");

        /// <summary>
        /// Writes the events of the log that path names which the structured (XPath) query
        /// selects to targetFilePath as one XML document, each event as it stood. A missing log
        /// is an error, as a missing channel is on Windows.
        /// </summary>
        public void ExportLogAndMessages(string path, PathType pathType, string query, string targetFilePath)
        {
            var machine = Environment.GetEnvironmentVariable("WINDOWS_STANDIN")
                          ?? throw new FileNotFoundException("No event logs on this machine: " + path);
            var log = XDocument.Load(Path.Combine(machine, "EventLogs", path + ".xml"));

            // XPath 1.0 compares with >= and <= as numbers, so the query's times and each event's
            // SystemTime become ticks, which order as the instants do.
            var expression = XPathExpression.Compile("boolean(" + RoundTripTime.Replace(query, m => ToTicks(m.Groups[1].Value)) + ")");

            var selected = log.Root.Elements("Event").Where(e =>
            {
                // Each event is evaluated as a document of its own, as the event log does.
                var copy = new XDocument(new XElement(e));
                foreach (var time in copy.Descendants("TimeCreated").Attributes("SystemTime"))
                    time.Value = ToTicks(time.Value);
                return (bool)copy.CreateNavigator().Evaluate(expression);
            });

            new XDocument(new XElement("Events", selected)).Save(targetFilePath);
        }

        private static string ToTicks(string roundTripTime) =>
            DateTime.Parse(roundTripTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                .ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);

        public void Dispose()
        {
        }
    }
}
