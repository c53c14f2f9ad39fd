/*
 * Maps Windows share names to the local folders they expose, and back, by listing WMI Win32_Share
 * instances. It also builds a file path on a given machine: GetDirectory uses GetLocalDirectory
 * for this machine and a UNC path for any other.
 */
using System.Management;
using System.Net;
using System.IO;

namespace Torrimex.LoggingUtils
{
    public class NetworkShareMapper
    {
        public static string GetLocalDirectory(string shareName)
        {
            using (ManagementClass wmi = new ManagementClass("Win32_Share"))
            using (ManagementObjectCollection moc = wmi.GetInstances())
            {
                // Returns the Path of the first share whose Name matches exactly (case-sensitive
                // string equality), or null when none match.
                foreach (ManagementObject share in moc)
                {
                    string tempShareName = share.GetPropertyValue("Name") as string;
                    string path = share.GetPropertyValue("Path") as string;
                    share.Dispose();
                    if (tempShareName == shareName) return path;
                }
                return null;
            }
        }

        public static string GetShareName(string localDirectoryName)
        {
            using (ManagementClass wmi = new ManagementClass("Win32_Share"))
            using (ManagementObjectCollection moc = wmi.GetInstances())
            {
                foreach (ManagementObject share in moc)
                {
                    string shareName = share.GetPropertyValue("Name") as string;
                    string path = share.GetPropertyValue("Path") as string;
                    // Both properties are read into strings before Dispose, so the returned value
                    // does not depend on the disposed object.
                    share.Dispose();
                    if (localDirectoryName == path) return shareName;
                }
                return null;
            }
        }

        public static string GetDirectory(string machineName, string shareName, string fileName)
        {
			if(machineName == IPAddress.Loopback.ToString() || machineName == Dns.GetHostName())
			{
                return Path.Combine(GetLocalDirectory(shareName), fileName);

			}
            else
            {
                // For example, machine SRV, share Logs and file a.txt give \\SRV\Logs\a.txt.
                return string.Format(@"\\{0}\{1}\{2}", machineName, shareName, fileName);
            }
        }
    }
}
