// Stand-in for Windows WMI (System.Management), used where WMI does not exist. Only the class Win32_Share
// is served: its instances are the shares that Samba defines on this machine, each [section] of smb.conf
// with a "path = ..." line. The file is the one named by the environment variable SMB_CONF, else
// /etc/samba/smb.conf; where it does not exist there are no shares.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>A WMI class, whose instances can be listed.
    /// </summary>
    public class ManagementClass : IDisposable
    {
        private string _ClassName;

        /// <summary>Binds to the WMI class of the given name.
        /// </summary>
        public ManagementClass(string path)
        {
            _ClassName = path;
        }

        /// <summary>Lists the instances of the class.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            // Any class but Win32_Share throws here, whereas WMI would list that class's
            // instances.
            if (_ClassName != "Win32_Share") throw new NotSupportedException("Only Win32_Share is supported: " + _ClassName);

            string confFile = Environment.GetEnvironmentVariable("SMB_CONF") ?? "/etc/samba/smb.conf";
            Dictionary<string, ManagementObject> shares = new Dictionary<string, ManagementObject>();
            if (File.Exists(confFile))
            {
                string section = null;
                foreach (string rawLine in File.ReadLines(confFile))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (section != null && equals > 0 && line.Substring(0, equals).Trim().ToLowerInvariant() == "path")
                        shares[section] = new ManagementObject(section, line.Substring(equals + 1).Trim());
                }
            }
            return new ManagementObjectCollection(shares.Values);
        }

        /// <summary>Releases the class.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The instances of a WMI class.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private IEnumerable<ManagementObject> _Objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _Objects = objects;
        }

        /// <summary>Enumerates the instances.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _Objects.GetEnumerator();
        }

        /// <summary>Releases the collection.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>One instance of a WMI class: here a share, with its Name and Path.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private Dictionary<string, object> _Properties = new Dictionary<string, object>();

        internal ManagementObject(string name, string path)
        {
            _Properties["Name"] = name;
            _Properties["Path"] = path;
        }

        /// <summary>Gets the value of the named property.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            // An unknown property throws KeyNotFoundException here, where WMI throws
            // ManagementException.
            return _Properties[propertyName];
        }

        /// <summary>Releases the instance.
        /// </summary>
        public void Dispose() { }
    }
}
