// Stand-in for WMI (System.Management), a service of the Windows host, used off Windows: a
// SELECT query is answered for the one class that the collector asks for,
// Win32_OperatingSystem, with a single instance that describes this machine's own operating
// system. Only the members that src/ calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
    }

    public class SelectQuery
    {
        public string QueryString { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly IEnumerable<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementScope Scope { get; set; }
        public SelectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(Query.QueryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + Query.QueryString);
            if (!match.Groups[2].Value.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid class: " + match.Groups[2].Value);

            var version = Environment.OSVersion.Version;
            var operatingSystem = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Caption"] = RuntimeInformation.OSDescription,
                ["Version"] = version.ToString(),
                ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                ["BuildNumber"] = version.Build.ToString()
            };

            // The instance holds the properties that the SELECT list names; an unknown one is an
            // error, as it is in WMI.
            var selected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in match.Groups[1].Value.Split(',').Select(p => p.Trim()))
                selected[name] = operatingSystem.TryGetValue(name, out var value) ? value : throw new ArgumentException("Invalid query: " + name);

            return new ManagementObjectCollection(new[] { new ManagementBaseObject(selected) });
        }

        public void Dispose()
        {
        }
    }
}
