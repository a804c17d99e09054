/*
 * Reads installation folders and the IIS version from HKLM on every property access, with no
 * caching, and substitutes a fixed default when a key or value is missing.
 */
using Microsoft.Win32;

namespace RalvaRex.Common
{
    public class DpsInstallationInfo
    {
        public string PwsFolder
        {
            get
            {
                var pwsFolder = string.Empty;
                var dpsKey = Registry.LocalMachine.OpenSubKey(@"Software\Dell\Provisioning Service\Setup");
                if (dpsKey != null)
                    pwsFolder = (string) dpsKey.GetValue("PWSFolder");
                // A missing key and a missing or empty value both lead to c:\temp.
                if (string.IsNullOrEmpty(pwsFolder))
                    pwsFolder = @"c:\temp";
                return pwsFolder;
            }
        }

        public string DpsSetupFilesFolder
        {
            get
            {
                var dpsSetupFilesFolder = string.Empty;
                var dpsKey = Registry.LocalMachine.OpenSubKey(@"Software\Dell\Provisioning Service\Setup");
                if (dpsKey != null)
                    dpsSetupFilesFolder = (string) dpsKey.GetValue("SetupFiles");
                // Also rejects a path lacking the case-sensitive substring tested here, so
                // "D:\Setup" yields c:\temp too.
                if (string.IsNullOrEmpty(dpsSetupFilesFolder) || !dpsSetupFilesFolder.Contains("Dell"))
                    dpsSetupFilesFolder = @"c:\temp";

                return dpsSetupFilesFolder;
            }
        }

        public int MajorVersion
        {
            get
            {
                // InetStp holds the installed IIS version; without that key the result is 6, and
                // MinorVersion likewise falls back to 0.
                var majorVersion = 6;

                var inetKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp");
                if (inetKey != null)
                {
                    majorVersion = (int) inetKey.GetValue("MajorVersion");
                }
                return majorVersion;
            }
        }

        public int MinorVersion
        {
            get
            {
                var minorVersion = 0;

                var inetKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp");
                if (inetKey != null)
                    minorVersion = (int) inetKey.GetValue("MinorVersion");

                return minorVersion;
            }
        }

    }
}
