// Stand-in for the Windows registry (Microsoft.Win32), used off Windows. It reads the machine
// folder that the WINDOWS_STANDIN environment variable names: the hives HKEY_LOCAL_MACHINE,
// HKEY_CURRENT_USER and HKEY_USERS are folders in it, a key is a folder, a value is a file named
// after the value holding its data as text, and a key's unnamed (default) value is the file "@".
// A value file that holds a zero byte is binary data, read as bytes, as Windows gives REG_BINARY.
// Without WINDOWS_STANDIN the hives are empty. Only the members that src/ calls are here.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER");
        public static readonly RegistryKey Users = new RegistryKey("HKEY_USERS");

        /// <summary>
        /// keyName starts with a root's name; null where the key is missing, defaultValue where
        /// only the value is.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            var rootName = keyName.Split('\\')[0];
            var root = new[] { LocalMachine, CurrentUser, Users }.FirstOrDefault(r => r.Name == rootName)
                       ?? throw new ArgumentException("Invalid root key: " + rootName, nameof(keyName));

            return root.OpenSubKey(keyName.Substring(rootName.Length))?.GetValue(valueName, defaultValue);
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        internal RegistryKey(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The full path from the root, as Windows gives it.
        /// </summary>
        public string Name { get; }

        private string Folder
        {
            get
            {
                var machine = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
                return machine == null ? null : Path.Combine(machine, Path.Combine(Name.Split('\\')));
            }
        }

        public int SubKeyCount => GetSubKeyNames().Length;

        public int ValueCount => GetValueNames().Length;

        /// <summary>
        /// One or more keys joined by backslashes; null where the key is missing.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var key = new RegistryKey(string.Join("\\", new[] { Name }.Concat(parts)));

            return Directory.Exists(key.Folder) ? key : null;
        }

        public string[] GetSubKeyNames() =>
            Directory.Exists(Folder) ? Directory.GetDirectories(Folder).Select(Path.GetFileName).ToArray() : Array.Empty<string>();

        /// <summary>
        /// The default value's name is "".
        /// </summary>
        public string[] GetValueNames() =>
            Directory.Exists(Folder)
                ? Directory.GetFiles(Folder).Select(Path.GetFileName).Select(n => n == "@" ? "" : n).ToArray()
                : Array.Empty<string>();

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue)
        {
            var file = Folder == null ? null : Path.Combine(Folder, string.IsNullOrEmpty(name) ? "@" : name);

            if (!File.Exists(file)) return defaultValue;

            var data = File.ReadAllBytes(file);
            return Array.IndexOf(data, (byte)0) < 0 ? File.ReadAllText(file) : data;
        }

        /// <summary>
        /// Frees nothing: the callers dispose the shared root keys and use them again, as Windows
        /// allows for root keys.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
