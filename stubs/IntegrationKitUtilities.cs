// Stands in for the site server's integration kit: the registry reads the code makes through it.
using System;
using Microsoft.Win32;

namespace Microsoft.ConfigurationManagement.IntegrationDevelopmentKit
{
    public static class IntegrationKitUtilities
    {
        /// <summary>
        /// True when the key of the 2012 and later consoles, HKLM\SOFTWARE\Microsoft\ConfigMgr10, exists.
        /// </summary>
        public static bool IsConfigMgr2012AndAbove
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr10"))
                    return key != null;
            }
        }

        /// <summary>
        /// The value as a string, or "" when the key or the value is missing.
        /// </summary>
        public static string GetSafeRegistryStringValue(string hive, string keyPath, string valueName)
        {
            return Convert.ToString(Registry.GetValue(hive + "\\" + keyPath, valueName, string.Empty));
        }

        /// <summary>
        /// Reads a value of the site server's key, HKLM\SOFTWARE\Microsoft\SMS\subKey.
        /// </summary>
        public static string GetConfigMgrRegistryStringValue(string subKey, string valueName)
        {
            return GetSafeRegistryStringValue("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\SMS\" + subKey, valueName);
        }
    }
}
