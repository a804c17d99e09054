/*
 * Provides setup and upgrade operations for a Configuration Manager console extension. These check
 * credential input, probe WinRM listeners, encrypt values with DPAPI, rewrite registry ACLs, fill
 * a path placeholder in action XML files, and move WMI data and site objects through proxy and
 * installer helpers. Both constructors initialise the logger before anything else, so the
 * DLCUtilLogger.Instance calls in later methods run against a configured logger. The only instance
 * state is the command runner, and only VerifyWinRmQuickConfig uses it. Methods report outcomes in
 * different ways: 100/99 codes, 0/-1/1 codes, booleans, or an empty string for success and a
 * message for failure.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.ConfigurationManagement.IntegrationDevelopmentKit;
using DPAPI;
using System.Management;
using System.Net;
using Microsoft.Web.Administration;
using DLC.ConfigUtility.Common;
using System.Security;
using sccmutilities;
using Utilities;
using System.Management.Instrumentation;
using utils;
using System.Data;
using System.Security.AccessControl;
using RalvaRex.Common;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;


namespace RalvaRex
{
    public class MaserCore
    {
        /// <summary>
        /// Runs external commands and returns their output. It is only read by
        /// VerifyWinRmQuickConfig, and the overloaded constructor lets a caller supply its own
        /// runner.
        /// </summary>
        private readonly HiddenCommand _hiddenCommand;
        /// <summary>
        /// Serves both as the suffix of the file search pattern and as the case-insensitive
        /// extension check in ReplaceStringInFile.
        /// </summary>
        private const string EXTENSION_XML = ".xml";

        /// <summary>
        /// Initialises the logger first, so that a failure while building the runner is written to
        /// a configured log.
        /// </summary>
        public MaserCore()
        {
            IntializeLogger();
            _hiddenCommand = new HiddenCommand();
        }

        /// <summary>
        /// Initializes the Logger
        /// </summary>
        private void IntializeLogger()
        {
            // Stays empty when no install directory is found, so Path.Combine below yields just
            // "App.Config", a path relative to the current directory.
            string logPath = string.Empty;
            string configMgrInstallDir = string.Empty;
            try
            {
                // The registry key depends on the console version: ConfigMgr10 for 2012 and later,
                // the older ConfigMgr key otherwise.
                if (IntegrationKitUtilities.IsConfigMgr2012AndAbove)
                    configMgrInstallDir = IntegrationKitUtilities.GetSafeRegistryStringValue("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\ConfigMgr10\Setup", "UI Installation Directory");
                else
                    configMgrInstallDir = IntegrationKitUtilities.GetSafeRegistryStringValue("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\ConfigMgr\Setup", "UI Installation Directory");

                if (!string.IsNullOrEmpty(configMgrInstallDir))
                    logPath = Path.Combine(configMgrInstallDir, @"XmlStorage\Extensions\DLCPlugIn\");

                // For example, an install directory of C:\CM\AdminConsole gives
                // C:\CM\AdminConsole\XmlStorage\Extensions\DLCPlugIn\App.Config, because the
                // subfolder string ends with a separator.
                DLCUtilLogger.IntializeLogger(Path.Combine(logPath, "App.Config"));
            }
            catch (Exception e)
            {
                // The exception is swallowed, so construction always continues even when the
                // logger configuration could not be located.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, e.Message, e);
            }
        }

        /// <summary>
        /// Constructor Overload
        /// </summary>
        /// <param name="hiddenCommand"></param>
        public MaserCore(HiddenCommand hiddenCommand)
        {
            IntializeLogger();

            // A null runner is not rejected here. VerifyWinRmQuickConfig would then catch the
            // NullReferenceException inside its try block and return -1.
            this._hiddenCommand = hiddenCommand;
        }

        /// <summary>
        /// Method to validate SCCM username
        /// </summary>
        /// <param name="uname"></param>
        /// <returns></returns>
        public bool validateSCCMUserName(string uname)
        {
            // Accepts 1 to 21 letters or digits. Every punctuation character is rejected. A null
            // uname throws.
            string pattern = "^[A-Za-z0-9]{1,21}$";
            bool isMatch = Regex.IsMatch(uname, pattern);
            return isMatch;
        }


        /// <summary>
        /// This method invokes a command that determines if the host is
        /// WinRM QuickConfig'ed.
        /// </summary>
        /// <returns></returns>
        public int VerifyWinRmQuickConfig()
        {
            // Both output strings start empty so the debug lines below still format cleanly when
            // Run throws before assigning them.
            string standardOut = string.Empty;
            string stdError = string.Empty;
            // -1 is the failure value. It stays -1 when Run throws, because the assignment never
            // happens.
            int returnCode = -1;

            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("{0} Entered", "VerifyWinRmQuickConfig() -"), new object[] { });

            try
            {
                // Enumerates the WinRM listener configuration from the system directory. Run's
                // return code is passed back unchanged unless one of the two checks below
                // overrides it.
                returnCode = _hiddenCommand.Run("winrm.cmd", "e winrm/config/listener", out standardOut, out stdError, Environment.SystemDirectory);

                // No listener text counts as failure even when Run reported 0, because a listener
                // must appear in the output.
                if (string.IsNullOrEmpty(standardOut))
                {
                    DLCUtilLogger.Instance.WriteServerWarn(string.Empty, string.Format("{0} - Standard Output IsNullOrEmpty", "VerifyWinRmQuickConfig() -"), new object[] { });
                    returnCode = -1;
                }

                // Any text on standard error also forces -1. This check is independent of the one
                // above, so either or both can set the failure value.
                if (!string.IsNullOrEmpty(stdError))
                {
                    DLCUtilLogger.Instance.WriteServerWarn(string.Empty, string.Format("{0} - Standard Error is not IsNullOrEmpty", "VerifyWinRmQuickConfig() -"), new object[] { });
                    returnCode = -1;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged only as warnings. The return value keeps whatever was
                // assigned before the throw.
                DLCUtilLogger.Instance.WriteServerWarn(string.Empty, string.Format("VerifyWinRmQuickConfig() - Exception:{0}", e), new object[] { });
            }

            // These lines log the full command output at debug level on every path, including
            // after an exception.
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("{0} Command Standard Output:{1}", "VerifyWinRmQuickConfig() -", standardOut), new object[] { });
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("{0} Command Standard Error:{1}", "VerifyWinRmQuickConfig() -", stdError), new object[] { });
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("{0} Command Return Code:{1}", "VerifyWinRmQuickConfig() -", returnCode), new object[] { });
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("{0} Exiting", "VerifyWinRmQuickConfig() -"), new object[] { });

            return returnCode;
        }

        /// <summary>
        /// Method to perform input validations for SCCM username and password based upon HTTPS setting
        /// </summary>
        /// <returns></returns>
        public string ValidateSCCMniDRACInput(string uname, string pwd, string confpwd, bool flag)
        {
            // An empty result means the input passed. Any other value is the message to show the
            // user.
            string errorMsg = string.Empty;
            RegexOptions regexOptions = RegexOptions.None;
            regexOptions |= RegexOptions.IgnoreCase;

            Regex regWhitespace = new Regex(@"\s", regexOptions);
            // Strips NUL characters and then outer whitespace, so the whitespace test below only
            // catches spaces, tabs or newlines inside the value. A null argument throws here.
            uname = uname.Trim(new char[] { '\0' }).Trim();
            pwd = pwd.Trim(new char[] { '\0' }).Trim();
            confpwd = confpwd.Trim(new char[] { '\0' }).Trim();

            // When flag is true the name must be in Domain\Username form. When it is false the
            // name is either a plain local name or an e-mail style name.
            if (flag)
            {
                // Whitespace inside any of the three values returns at once, skipping the password
                // comparison.
                if (regWhitespace.IsMatch(uname) || regWhitespace.IsMatch(pwd) || regWhitespace.IsMatch(confpwd))
                {
                    errorMsg = "Validation of Configuration\u00A0Manager credentials failed. Username must be 30 characters or less. Password must be 20 characters or less. Username and/or Password must not contain non-printable characters.";
                    return errorMsg;
                }
                else
                {
                    // Exactly one backslash is required. "CORP\admin" splits into 2 parts and
                    // passes, "admin" gives 1 and "a\b\c" gives 3. The message is not returned
                    // here, and a password mismatch below replaces it.
                    if ((uname.Split(new char[] { '\\' }).Length) != 2)
                        errorMsg = "Validation of Configuration Manager credentials failed. Enter the user name as 'Domain\\Username'.";
                }
            }
            else
            {
                // Only names containing '@' or '.' are matched against the pattern, and this
                // branch returns before the password comparison. A plain name such as "root" goes
                // straight to the comparison.
                if (uname.Contains("@") || uname.Contains("."))
                {
                    Regex regex = new Regex("^([0-9a-zA-Z]([-.\\w]*[0-9a-zA-Z])*@([0-9a-zA-Z][-\\w]*[0-9a-zA-Z]\\.)+[a-zA-Z]{2,9})$", System.Text.RegularExpressions.RegexOptions.Compiled);

                    if (!regex.IsMatch(uname))
                        errorMsg = "Validation of iDRAC credentials failed. Use this format 'idracadmin' or 'user@domain.com' to enter user name.";

                    return errorMsg;
                }
            }

            // Case-sensitive, culture-aware comparison, so "Pass" and "pass" do not match.
            if (string.Compare(pwd, confpwd, false) != 0)
                errorMsg = "Password and Confirm Password values do not match.\nPlease reenter values.";

            return errorMsg;
        }

        /// <summary>
        /// Method to validate input username and password before calling manager functions.
        /// </summary>
        /// <param name="inputStr"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        public string DLCDLLcontainsNonPrintableChars(string inputStr, bool flag)
        {
            // An empty result means valid. Each check below may overwrite the result, so when
            // several checks fail, the message from the last one is returned.
            string resultStr = string.Empty;
            char[] charsToTrim = new char[] { '\0' };
            // A null input throws here because the trim runs outside any try block.
            inputStr = inputStr.Trim(charsToTrim).Trim();
            // This list is consulted only for names that contain '@'. It also repeats '/', '\' and
            // '"' from the separate check below.
            string[] disAllowedSpecialCharsAD = { "|", "*", ":", ">", "<", "\"", "?", "\\", "/", "[", "]", "=", "+", ";" };

            if (flag && !inputStr.Contains("@") && inputStr.Length > 16)
            {//hostname or username exceeds 16 characters
                resultStr = "Validation of iDRAC credentials failed. Username must be 16 characters or less if you are specifying a local iDRAC user. Password must be 20 characters or less. Username and/or Password must not contain non-printable characters.";
            }

            if (flag)
            {
                // Slashes and double quotes are refused in every user name, local or domain style.
                if (inputStr.Contains("/") || inputStr.Contains("\\") || inputStr.Contains("\""))
                {
                    resultStr = "Validation of iDRAC credentials failed. Username must be 16 characters or less if you are specifying a local iDRAC user.Username entered must not contain /, \", \\ characters.";
                }
            }

            // Domain-style names are checked against every listed character, so "a?b@corp" fails
            // on '?'.
            if (flag && inputStr.Contains("@"))
            {
                foreach (string disAllowedSpcCharAD in disAllowedSpecialCharsAD)
                {
                    if (inputStr.Contains(disAllowedSpcCharAD))
                    {
                        resultStr = "Validation of iDRAC credentials failed. Username must be 16 characters or less if you are specifying a local iDRAC user.Username entered must not contain  /, \\, \", *, |, :, >, <, [, ], =, +, ; characters.";
                    }
                }
            }

            // With flag false the input is treated as a password. It fails above 20 characters or
            // when the shared utility finds a non-printable character.
            if (!flag)
            {
                if (inputStr.Length > 20 || DLC.ConfigUtility.Common.Utils.containsNonPrintableChars(inputStr))
                {
                    resultStr = "Validation of iDRAC credentials failed. Username must be 16 characters or less  if you are specifying a local iDRAC user. Password must be 20 characters or less. Username and/or Password must not contain non-printable characters.";
                }
            }

            return resultStr;
        }

        /// <summary>
        /// Calls MKS to import xml to SCCM
        /// </summary>
        /// <param name="uname"></param>
        /// <param name="userPIN"></param>
        /// <param name="skipCAcheck"></param>
        /// <param name="skipCNcheck"></param>
        /// <param name="ddrpath"></param>
        /// <returns></returns>
        public int runtheInstaller(string uname, string userPIN, string skipCAcheck, string skipCNcheck, string ddrpath)
        {
            string errorString = string.Empty;
            try
            {
                // '#' stands in for the directory separator in the incoming path, so "C:#Temp#ddr"
                // becomes "C:\Temp\ddr".
                ddrpath = ddrpath.Replace('#', Path.DirectorySeparatorChar);
                // The proxy is built with empty values, and only the converted path is passed on
                // to object creation.
                SCCMProxy sccmProxy = new SCCMProxy("", "", null);
                sccmProxy.CreateOobConfigObjectInfo("", "", false, ddrpath.Trim(), out errorString);

                // Any error text means failure. Like IsSCCMRunning, this method uses 100 for
                // success and 99 for failure.
                if (errorString.Length > 0)
                    return 99;
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "runTheInstaller() - Exception:" + exp, new object[] { });
                return 99;
            }

            return 100;

        }

        /// <summary>
        /// Method to check whether SCCM Admin Console is running
        /// </summary>
        /// <returns></returns>
        public int IsSCCMRunning()
        {
            // Returns 100 as soon as any process is named exactly "mmc" (case-sensitive), so any
            // open MMC console counts. Otherwise it returns 99.
            Process[] allRunningProcesses = Process.GetProcesses();

            foreach (Process aRunningProcess in allRunningProcesses)
            {
                string processName = aRunningProcess.ProcessName.Trim();
                if (string.Compare("mmc", processName) == 0)
                {
                    return 100;
                }
            }

            return 99;
        }

        /// <summary>
        /// Method to get registry values
        /// </summary>
        /// <returns></returns>
        public string setRemoteInstallPath(string hostname)
        {
            string installPath = string.Empty;

            try
            {

                char[] trimChars = new char[] { '\0' };
                // A null host name throws here, and the empty catch below turns that into an empty
                // result.
                string trimmedHostname = hostname.Trim(trimChars).Trim();
                // Resolves the given name or address to its DNS host name, which is then used for
                // the remote registry lookup. A name that cannot be resolved throws and yields an
                // empty string.
                IPHostEntry remoteHost = Dns.GetHostEntry(trimmedHostname);
                string canonicalHostname = remoteHost.HostName;
                // Both branches call getInstallDirectory with the same host. This key only decides
                // whether the alternative key gets created first.
                RegistryKey repositoryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\DELL\Provisioning Service\Repository");

                if (repositoryKey != null)
                {
                    installPath = getInstallDirectory(canonicalHostname);
                }
                else
                {
                    // CreateSubKey opens the key or creates it if it is missing. It needs write
                    // access to HKLM, and a denial throws into the catch below.
                    repositoryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DELL\Provisioning Service\Repository");
                    if (repositoryKey != null)
                    {
                        installPath = getInstallDirectory(canonicalHostname);
                    }
                }

            }
            catch (Exception)
            {

            }
            // An empty string is the only failure signal, whether the cause was DNS, registry
            // access or getInstallDirectory throwing.
            return installPath;
        }

        /// <summary>
        /// Method to get registry values
        /// </summary>
        /// <returns></returns>
        public string getInstallDirectory(string hostname)
        {
            RegistryKey hklmBase;
            string installDirectory = string.Empty;
            // A null host name reads the local registry. Any other value opens the remote
            // machine's HKLM over the network, which throws if that registry cannot be reached.
            if (hostname != null)
            {
                hklmBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostname);
            }
            else
            {
                hklmBase = Registry.LocalMachine;
            }

            // Four keys are probed in order: ConfigMgr10, its Wow6432Node copy, ConfigMgr, and its
            // Wow6432Node copy. The first key that exists wins. If that key lacks the value,
            // GetValue returns null and ToString throws.
            RegistryKey setupKey = hklmBase.OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr10\Setup");

            if (setupKey != null)
            {
                installDirectory = setupKey.GetValue("UI Installation Directory").ToString();
            }
            else
            {
                setupKey = hklmBase.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr10\setup");
                if (setupKey != null)
                {
                    installDirectory = setupKey.GetValue("UI Installation Directory").ToString();
                }
                else
                {
                    setupKey = hklmBase.OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr\Setup");
                    if (setupKey != null)
                    {
                        installDirectory = setupKey.GetValue("UI Installation Directory").ToString();
                    }
                    else
                    {
                        setupKey = hklmBase.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr\setup");

                        if (setupKey != null)
                        {
                            installDirectory = setupKey.GetValue("UI Installation Directory").ToString();
                        }
                    }
                }
            }
            // Stays empty when none of the four keys exists.
            return installDirectory;
        }
        /// <summary>
        /// Method to set registry values
        /// </summary>
        /// <returns></returns>
        public string setRegValues(string name)
        {
            string encrypted = string.Empty;
            char[] trimChars = new char[] { '\0' };
            try
            {
                // A null name throws inside the try. Every failure is swallowed, and an empty
                // string comes back.
                encrypted = DPAPI.DPAPI.Encrypt(name.Trim(trimChars).Trim(), DPAPI.DPAPI.KeyType.LocalMachine);                // Encrypt the data using DataProtectionScope.LocalMachine
            }
            catch
            {

            }

            return encrypted;
        }

        /// <summary>
        /// Reverses setRegValues. The input is not trimmed, and any decryption failure returns an
        /// empty string.
        /// </summary>
        public string DecryptRegValues(string name)
        {
            string decrypted = string.Empty;
            try
            {
                decrypted = DPAPI.DPAPI.Decrypt(name);
            }
            catch
            {

            }
            return decrypted;
        }

        /// <summary>
        /// Method to set DPS registry permissions
        /// </summary>
        /// <returns></returns>
        public string SetDpsRegistryPermissions()
        {
            try
            {
                // Opened writable because the ACL is rewritten. A missing key returns a message
                // rather than throwing.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Dell\Provisioning Service", true))
                {
                    if (key == null)
                        return "Registry key is null.";

                    RegistrySecurity rs = key.GetAccessControl();
                    // Stops inheritance from the parent key and copies the inherited rules in as
                    // explicit rules, so the second pass below can change them.
                    rs.SetAccessRuleProtection(true, true);
                    // The protected ACL must be saved before the key is reopened. PurgeAccessRules
                    // only removes explicit rules, so entries still inherited for Users would
                    // survive otherwise.
                    key.SetAccessControl(rs);
                    key.Close();
                }
                // Reopens the key so its ACL is read fresh, with the copied rules now explicit.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Dell\Provisioning Service", true))
                {
                    var os = Environment.OSVersion;
                    if (registryKey == null)
                        return "Registry key is null.";

                    RegistrySecurity rs = registryKey.GetAccessControl();
                    // Removes every explicit rule for the built-in Users group, including the ones
                    // copied from the parent above.
                    var builtInUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    rs.PurgeAccessRules(builtInUsers);
                    foreach (var identity in new[] { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null)})
                    {
                        // ResetAccessRule drops any existing rules for the identity and adds full
                        // control that also applies to subkeys. It runs for Administrators and
                        // Network Service.
                        rs.ResetAccessRule(new RegistryAccessRule(identity,
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                    }
                    //{'Major': 6, 'Minor': 1} = Windows 2008 R2
                    if (os.Version.Major >= 6)
                    {
                        // 6.1 and every later version, such as 10.0, get the app-pool rule.
                        if (os.Version.Major > 6 || os.Version.Minor >= 1)
                        {
                            // The application pool identity is given by name. A failure while
                            // applying the rules is caught below, and its message is returned.
                            foreach (string account in new[] { @"IIS Apppool\Provisioning Web Site" })
                            {
                                rs.ResetAccessRule(new RegistryAccessRule(account,
                                    RegistryRights.FullControl,
                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                    PropagationFlags.None,
                                    AccessControlType.Allow));
                            }
                        }
                    }

                    // Nothing is written to the key until this call, so a failure while building
                    // the rules leaves the second pass unapplied.
                    registryKey.SetAccessControl(rs);
                    registryKey.Close();
                }
            }
            catch (Exception e)
            {
                // Returns the exception text. An empty string from this method means both passes
                // were applied.
                return e.Message;
            }
            return string.Empty;

        }

        /// <summary>
        /// Method to replace [REPLACE_DLCI_PATH] in XML file
        /// </summary>
        public int ReplaceDLCIPathInXML()
        {
            // -1 means failure and 0 means the files were processed.
            int result = -1;
            string configMgrInstallDir = string.Empty;

            try
            {
                // Only 2012 and later versions are handled. On older versions the directory stays
                // empty and the error branch below logs it.
                if (IntegrationKitUtilities.IsConfigMgr2012AndAbove)
                    configMgrInstallDir = IntegrationKitUtilities.GetSafeRegistryStringValue("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\ConfigMgr10\Setup", "UI Installation Directory");

                if (!string.IsNullOrEmpty(configMgrInstallDir))
                {
                    // Files are searched under the Actions folder, while the inserted value is the
                    // extension's own folder, ending with a separator.
                    string path = Path.Combine(configMgrInstallDir, @"XmlStorage\Extensions\Actions\");
                    string dlcIPath = Path.Combine(configMgrInstallDir, @"XmlStorage\Extensions\DLCPlugin\");
                    DirectoryPathAbsolute actionXmlsFolder = new DirectoryPathAbsolute(path);

                    // If the Actions folder does not exist, the result stays -1.
                    if (actionXmlsFolder.Exists)
                    {
                        DirectoryInfo folderInfo = actionXmlsFolder.DirectoryInfo;

                        if (actionXmlsFolder.Exists)
                        {
                            // AllDirectories takes every .xml file under the Actions folder,
                            // including nested subfolders.
                            FileInfo[] xmlTemplateFileList = folderInfo.GetFiles("*" + EXTENSION_XML, SearchOption.AllDirectories);
                            foreach (FileInfo file in xmlTemplateFileList)
                            {
                                // For example, "[REPLACE_DLCI_PATH]" becomes
                                // "C:\CM\AdminConsole\XmlStorage\Extensions\DLCPlugin\" when the
                                // install directory is C:\CM\AdminConsole.
                                ReplaceStringInFile(file.FullName, "[REPLACE_DLCI_PATH]", dlcIPath);
                            }

                            // Success is reported even if no file held the placeholder. An
                            // exception partway through returns -1, but files already rewritten
                            // stay changed.
                            result = 0;
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(string.Empty, "ReplaceDLCIPathInXML() - Actions folder doesn't exist");
                        }
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "ReplaceDLCIPathInXML() - Unable to get the ConfigMgr install path");
                }
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "ReplaceDLCIPathInXML() - Exception:" + e + e.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Method to perform string replacements on Action XMLs
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="searchString"></param>
        /// <param name="replacementString"></param>
        private void ReplaceStringInFile(string fileName, string searchString, string replacementString)
        {
            FilePathAbsolute filePath = new FilePathAbsolute(fileName);
            if (filePath.Exists)
            {
                // Files with any other extension are ignored. The comparison is case-insensitive,
                // so ".XML" also matches.
                if (string.Compare(filePath.FileExtension, EXTENSION_XML, true) == 0)
                {
                    string content = string.Empty;
                    string fileText = System.IO.File.ReadAllText(filePath.FileInfo.FullName);
                    // Files without the placeholder keep an empty content value and are never
                    // written back.
                    if (fileText.Contains(searchString))
                    {
                        content = fileText.Replace(searchString, replacementString);
                    }

                    if (!string.IsNullOrEmpty(content))
                    {
                        System.IO.File.WriteAllText(filePath.FileInfo.FullName, content);
                    }
                }
            }
        }

        public void CreateDummyiDRACDDR()
        {
            // Delegates to a new proxy instance. Exceptions are not caught here and reach the
            // caller.
            new SCCMProxy().CreateNewDummyiDRACDDR();
        }

        public string UpdateLicensingDetailsOnUpgrade()
        {
            // Passes the proxy's string result straight through.
            return SCCMProxy.UpdateCollectionMembershipRuleForLicensing();
        }

        public string BackupWMIData(string filePath)
        {
            try
            {
                // Logs the target path before the backup. An empty return means success, and
                // otherwise the exception message is returned.
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Path to the Backup File: ", filePath);
                WMIDataManagement sccmWMIData = new WMIDataManagement();
                sccmWMIData.BackupWMIData(filePath);
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method: " + exp.Message, exp);
                return exp.Message;
            }

            return string.Empty;
        }

        public string RestoreWMIData(string filePath)
        {
            try
            {
                // Mirrors BackupWMIData: an empty return means the restore completed, and
                // otherwise the exception message is returned.
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Path to the Backup File: ", filePath);
                WMIDataManagement sccmWMIData = new WMIDataManagement();
                sccmWMIData.RestoreWMIData(filePath);
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method: " + exp.Message, exp);
                return exp.Message;
            }

            return string.Empty;
        }

        public string SetLicenseServerDetailsRegPermissions()
        {
            try
            {
                // Throws when the machine is not joined to a domain. The catch below turns that
                // into the returned message.
                var qualifiedDomainName = Domain.GetCurrentDomain().Name;
                // An empty domain name returns an empty string without touching the registry,
                // which is the same value as success.
                if (!string.IsNullOrEmpty(qualifiedDomainName))
                {
                    // The group is qualified with the DNS domain name, for example a domain name
                    // followed by "\SMS Admins".
                    string adminSecurityGroup = string.Format("{0}\\SMS Admins", qualifiedDomainName);
                    // Tries the native path first, then the WOW6432Node copy.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DELL\DLCI\LicenseServerConfiguration", true);
                    if (key == null)
                    {
                        key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DELL\DLCI\LicenseServerConfiguration", true);
                    }

                    if (key == null)
                        return "Registry key is null.";

                    RegistrySecurity securityControl = key.GetAccessControl();
                    // Converts the inherited rules into explicit ones and stops further
                    // inheritance, as in SetDpsRegistryPermissions.
                    securityControl.SetAccessRuleProtection(true, true);
                    //Grant Admin Security rights to the LicenseServerConfiguration registry
                    RegistryAccessRule adminControl = new RegistryAccessRule(adminSecurityGroup,
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                    // SetAccessRule replaces any existing allow rules for this group with full
                    // control. Rules for other identities are kept.
                    securityControl.SetAccessRule(adminControl);

                    key.SetAccessControl(securityControl);
                    key.Close();
                }
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, " Exception in method : " + exp.Message, exp);
                return exp.Message;
            }

            return string.Empty;
        }

        public bool SetLicenseServerDetailsToWmi(string userName, string userPIN, string https, string webServicePort, string webConsolePort, string useCurrentUser, string LicenseServerLocation)
        {
            // All seven inputs are trimmed outside any try block, so a null in any of them throws
            // to the caller.
            char[] charsToTrim = new char[] { '\0' };
            userName = userName.Trim(charsToTrim).Trim();
            userPIN = userPIN.Trim(charsToTrim).Trim();
            https = https.Trim(charsToTrim).Trim();
            webServicePort = webServicePort.Trim(charsToTrim).Trim();
            webConsolePort = webConsolePort.Trim(charsToTrim).Trim();
            useCurrentUser = useCurrentUser.Trim(charsToTrim).Trim();
            LicenseServerLocation = LicenseServerLocation.Trim(charsToTrim).Trim();
            var result = true;

            // An empty user name skips the write entirely and returns true.
            if (!string.IsNullOrEmpty(userName))
            {
                //Write WMI
                var siteServerName = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Server");
                var siteCode = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Code");

                // Both site values must be present. Otherwise the method logs and returns false,
                // and when they are present the proxy's result is returned unchanged.
                if (!string.IsNullOrEmpty(siteServerName) && !string.IsNullOrEmpty(siteCode))
                    result = SCCMProxy.CreateWSManLicensingCredentials(false, siteServerName, siteCode, userName, userPIN, https, webServicePort, webConsolePort, useCurrentUser, LicenseServerLocation);
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "Can not get value of siteservername");
                    result = false;
                }
            }

            return result;
        }

        public int ProcessXMLFiles(string path, string fileSpec, string logDir)
        {
            int returnCode = 0;
            // A missing folder returns 0, the same value as success.
            if (Directory.Exists(path))
            {
                returnCode = ExecuteMethod(path, fileSpec, logDir);
            }

            return returnCode;

        }

        private int ExecuteMethod(string path, string fileSpec, string logDir)
        {
            int returnCode = 0;

            try
            {
                SccmObjectInstaller importer = new SccmObjectInstaller();
                DirectoryInfo xmlFolderInfo = new DirectoryInfo(path);
                // Only files directly in the folder are read, not files in subfolders.
                FileInfo[] xmlFileInfo = xmlFolderInfo.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
                int failedInstallCount = 0;
                foreach (FileInfo xmlFile in xmlFileInfo)
                {
                    // Case-insensitive prefix match. A fileSpec of "report" matches
                    // "Report_Tasks.xml", and an empty fileSpec matches every file.
                    if (xmlFile.Name.ToLower().StartsWith(fileSpec.ToLower()))
                    {
                        var compName = string.Empty;
                        // A nonzero result counts as a failure, but the loop keeps going so one
                        // bad file does not stop the rest.
                        if (importer.InstallComponentsFromXmlFile(xmlFile.FullName, logDir, out compName) != 0)
                        {
                            failedInstallCount++;
                        }
                    }
                }

                // 0 only when no file failed. Any exception, including one from the installer
                // constructor, gives 1.
                if (failedInstallCount == 0)
                    returnCode = 0;
                else
                    returnCode = 1;
            }
            catch (Exception)
            {
                returnCode = 1;
            }

            return returnCode;
        }

        public int CountFaultySMSProvider()
        {
            SccmObjectInstaller importer = new SccmObjectInstaller();
            // Returns the installer's count unchanged.
            return importer.CountFaultySMSProvider();
        }

        public void DeleteDellWMIClasses(string projectName)
        {
            SccmObjectInstaller importer = new SccmObjectInstaller();
            // Delegates to the installer with the given project name, and exceptions reach the
            // caller.
            importer.DeleteDellWMIClasses(projectName);
        }

        public void BackUpRestoreWMIClass()
        {
            SccmObjectInstaller importer = new SccmObjectInstaller();

            // These eight classes are read from every provider and written again through the site
            // server connector.
            string[] arrWMIClasses = { "SMS_Dell_DLCI_LCLogs_Share_Information",
                                      "SMS_Dell_DLCI_ImportExportServerProfile_Share_Information", 
                                      "SMS_Dell_DLCI_Share_Information", 
                                      "SMS_Dell_ImportExportServerProfile_BackupFile_Information",
                                      "SMS_Dell_Tasks_Information",
                                      "Dell_LicenseCredentials",
                                      "SMS_Dell_OOBConfig_Settings",
                                      "SMS_Dell_DLCI_FTPDownload_Share_Information"};

            // Maps each property name, ignoring case, to its value as a string and its CIM type.
            // One dictionary is reused for every instance.
            var properties = new Dictionary<string, KeyValuePair<string, CimType>>(StringComparer.InvariantCultureIgnoreCase);
            var namespaceString = string.Empty;
            ManagementScope mgmtScope = null;
            ManagementClass mgmtClassInstance = null;
            ManagementObjectCollection mgmtObjectInstances = null;
            DLCIWMIConnector dlcwmiConn = null;
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "BackUpRestoreWMIClass() - Started:");

            // The site code selects the provider namespace, and the site server is where the
            // copies are created.
            string siteCode = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Code");
            string siteServer = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Server");
            // This call is outside the try block, so its exceptions propagate to the caller.
            List<string> lstSMSProviders = importer.GetListSMSProvider();

            try
            {
                foreach (string currentProvider in lstSMSProviders)
                {
                    // For example, provider "prov01" and site code "ABC" give
                    // \\prov01\root\sms\site_ABC.
                    namespaceString = "\\\\" + currentProvider + "\\root\\" + "sms\\site_" + siteCode;
                    mgmtScope = new System.Management.ManagementScope(namespaceString);

                    foreach (string wmiClassInstance in arrWMIClasses)
                    {
                        // The class is opened on each provider. A missing class throws, which ends
                        // the method before any deletion.
                        mgmtClassInstance = new ManagementClass(mgmtScope.Path.Path, wmiClassInstance, null);
                        mgmtObjectInstances = mgmtClassInstance.GetInstances();
                        if (mgmtObjectInstances.Count > 0)
                        {
                            foreach (ManagementBaseObject mgmtObjectInstance in mgmtObjectInstances)
                            {
                                foreach (PropertyData pd in mgmtObjectInstance.Properties)
                                {
                                    // Properties are keyed by name and cleared after each
                                    // instance, so one instance must not repeat a property name or
                                    // Add throws. A property whose value is null is left unset.
                                    if (mgmtObjectInstance[pd.Name] != null)
                                        properties.Add(pd.Name, new KeyValuePair<string, CimType>(mgmtObjectInstance[pd.Name].ToString(), pd.Type));
                                }
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "BackUpRestoreWMIClass() - Create Instance():" + wmiClassInstance);
                                // A new connector is made for each instance, and every copy goes
                                // to the site server whichever provider it came from.
                                dlcwmiConn = new DLCIWMIConnector(siteServer);
                                dlcwmiConn.CreateInstance(wmiClassInstance, properties);
                                properties.Clear();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "BackUpRestoreWMIClass() - Exception:" + e);
                // The classes are kept when the copy stopped early, so no data is lost.
                return;
            }

            // These classes are deleted once the copy loop has run through. Each class here except
            // SMS_Dell_Credentials also appears in the copy list above.
            string[] wmiClassesToDelRestore = { "SMS_Dell_Credentials",
                                      "Dell_LicenseCredentials", 
                                      "SMS_Dell_DLCI_Share_Information", 
                                      "SMS_Dell_OOBConfig_Settings",
                                      "SMS_Dell_Tasks_Information"
                                     };

            // Runs only when every provider and class was copied without an exception.
            importer.DeleteDellSMSProviderWMIClass(wmiClassesToDelRestore);
        }

        public void DeleteUnManagedCollectionUpgrade()
        {
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "DeleteUnManagedCollectionUpgrade() - : START");

            // Both collection names come from the string resources.
            string collectionNameUnManagedOSDeployed = Resource1.collectionNameUnManagedOSDeployed;
            string collectionNameUnManagedOSUknown = Resource1.collectionNameUnManagedOSUknown;

            string errorString = string.Empty;
            string siteServer = string.Empty;
            string dbName = string.Empty;
            SecureString pwd = null;
            string collectionId = string.Empty;

            // The delete runs even if the lookup failed. Its error text overwrites the lookup's,
            // so only the delete result is logged.
            collectionId = SCCMProxy.getCollectionIDFromCollName(siteServer, dbName, pwd, collectionNameUnManagedOSDeployed, out errorString);
            SCCMProxy.deleteCollection(siteServer, dbName, pwd, collectionId, out errorString);
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "UnManagedOSDeployed() - :" + errorString);

            // Runs whatever happened to the first collection, so one failure does not stop the
            // second deletion.
            collectionId = SCCMProxy.getCollectionIDFromCollName(siteServer, dbName, pwd, collectionNameUnManagedOSUknown, out errorString);
            SCCMProxy.deleteCollection(siteServer, dbName, pwd, collectionId, out errorString);
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "UnManagedOSUnknown() - :" + errorString);

            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "DeleteUnManagedCollectionUpgrade() - : END");
        }
    }
}
