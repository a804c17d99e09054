using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// A temporary folder and the registry values a test sets; Dispose removes both, each key from
    /// its first part below SOFTWARE (or SOFTWARE\Microsoft) on.
    /// </summary>
    sealed class Machine : IDisposable
    {
        readonly HashSet<string> _keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Set(string keyPath, string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                key.SetValue(name, value);
            var parts = keyPath.Split('\\');
            _keys.Add(string.Join("\\", parts.Take(parts[1].Equals("Microsoft", StringComparison.OrdinalIgnoreCase) ? 3 : 2)));
        }

        /// <summary>
        /// Points the site server at this folder, with site code ABC on server SRV1.
        /// </summary>
        public Machine WithSite()
        {
            Set(@"SOFTWARE\Microsoft\SMS\Identification", "Installation Directory", Folder);
            Set(@"SOFTWARE\Microsoft\SMS\Identification", "Site Code", "ABC");
            Set(@"SOFTWARE\Microsoft\SMS\Identification", "Site Server", "SRV1");
            return this;
        }

        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public DataSet Site()
        {
            var site = new DataSet();
            site.ReadXml(Path.Combine(Folder, "site.xml"));
            return site;
        }

        public void Dispose()
        {
            foreach (var key in _keys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.Delete(Folder, true);
        }
    }
}
