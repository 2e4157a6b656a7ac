// Stand-in for the Windows registry that USB enumeration fills, compiled into the plug-in on
// builds off Windows. A key is a folder and a string value is a file holding its text, under the
// folder that the environment variable CARDREADER_REGISTRY names (by default CardReader-registry in
// the temp folder). Names keep their case. It has only what PortSeeker calls.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    /// <summary>
    /// The registry's root keys; PortSeeker reads HKEY_LOCAL_MACHINE only.
    /// </summary>
    internal static class Registry
    {
        public static RegistryKey LocalMachine
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("CARDREADER_REGISTRY") ?? Path.Combine(Path.GetTempPath(), "CardReader-registry");
                return new RegistryKey("HKEY_LOCAL_MACHINE", Path.Combine(root, "HKEY_LOCAL_MACHINE"));
            }
        }
    }

    /// <summary>
    /// A key over its folder. Name is the full path from the root key, as on Windows.
    /// </summary>
    internal sealed class RegistryKey : IDisposable
    {
        private readonly string folder;

        internal RegistryKey(string name, string folder)
        {
            Name = name;
            this.folder = folder;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Opens a subkey by its relative path, with '\' between names; null when there is none.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            string subFolder = Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(subFolder))
                return null;
            return new RegistryKey(Name + "\\" + name, subFolder);
        }

        public string[] GetSubKeyNames()
        {
            return Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray();
        }

        public string[] GetValueNames()
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// Every value of this stand-in is a string.
        /// </summary>
        public RegistryValueKind GetValueKind(string name)
        {
            return RegistryValueKind.String;
        }

        public object GetValue(string name, object defaultValue)
        {
            string file = Path.Combine(folder, name);
            if (!File.Exists(file))
                return defaultValue;
            return File.ReadAllText(file);
        }

        public void Dispose()
        {
        }
    }
}
