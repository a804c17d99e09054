/*
 * Shared base for the two IIS proxies: it fixes the site name, holds the command-runner and
 * installation-info collaborators, and declares the operations each IIS version implements. It
 * also installs the certificate trust list itself. Operations report 1 for success and -1 for
 * failure. The default constructor builds its own collaborators, and the other takes them from the
 * caller.
 */
using System;
using System.Text;
using DLC.ConfigUtility.Common;

namespace RalvaRex.Common
{
    public abstract class WebServerProxyBase : IWebServerProxy
    {
        /// <summary>
        /// Passed as the site description by WebServerProxy6.CreateWebsite, and compared against
        /// the ServerComment or site name by both SiteId lookups.
        /// </summary>
        protected const string SiteDescription = "ProvisionWS";

        public abstract int SiteId { get; }

        public abstract int CreateWebsite();

        public abstract int DeleteWebsite();

        public abstract int CreateAppPool();

        public abstract int DeleteAppPool();

        public abstract int ValidateWebsiteSettings();

        public abstract int SetWebSiteCtl();

        protected HiddenCommand HiddenCommand { get; set; }

        protected DpsInstallationInfo DpsInstallationInfo { get; set; }

        protected WebServerProxyBase()
        {
            HiddenCommand = new HiddenCommand();
            DpsInstallationInfo = new DpsInstallationInfo();
        }

        protected WebServerProxyBase(HiddenCommand hiddenCommand, DpsInstallationInfo dpsInstallationInfo)
        {
            HiddenCommand = hiddenCommand;
            DpsInstallationInfo = dpsInstallationInfo;
        }

        public int InstallCtl()
        {
            DLCUtilLogger.Instance.Debug("InstallCtl() - Entered");
            var arguments = new StringBuilder();

            // With the folder at its fallback this builds /add /c "c:\temp\ProvisioningCTL.stl" /s
            // CA /r localMachine /ctl, adding the list to the LocalMachine CA store that
            // SetWebSiteCtl refers to; the quotes keep a folder with spaces as one argument.
            arguments.Append(" /add /c ");
            arguments.Append('"');
            arguments.Append(DpsInstallationInfo.DpsSetupFilesFolder + "\\" + "ProvisioningCTL.stl");
            arguments.Append('"');
            arguments.Append(" /s " + "CA" + " /r " + "localMachine" + " /ctl");

            DLCUtilLogger.Instance.Debug($"InstallCtl() - Command Arguments: {arguments}");
            return RunCommand("InstallCtl", "certmgr", arguments.ToString());
        }

        /// <summary>
        /// Runs a tool with the setup folder as the working directory: 1 when it exits with 0 and
        /// writes nothing to stderr, else -1.
        /// </summary>
        protected int RunCommand(string caller, string fileName, string arguments)
        {
            var standardOutput = string.Empty;
            var standardError = string.Empty;
            // Stays -1 if Run throws, so a tool that cannot start counts as failure.
            var result = -1;
            try
            {
                result = HiddenCommand.Run(fileName, arguments, out standardOutput, out standardError,
                    DpsInstallationInfo.DpsSetupFilesFolder);

                // Any stderr output wins over the exit code: a tool that exits 0 but prints a
                // warning still gives -1.
                if (!string.IsNullOrEmpty(standardError))
                {
                    DLCUtilLogger.Instance.Warn($"{caller}() - Standard Error is not IsNullOrEmpty");
                    result = -1;
                }
                else
                {
                    // Exit code 0 becomes 1; any other code, such as 5, becomes -1.
                    result = result == 0 ? 1 : -1;
                }
            }
            catch (Exception exception)
            {
                DLCUtilLogger.Instance.Warn($"{caller}() - Exception: {exception}");
            }

            // Logged even after an exception, when both streams may still be empty.
            DLCUtilLogger.Instance.Debug($"{caller}() - Command Standard Output:{standardOutput}");
            DLCUtilLogger.Instance.Debug($"{caller}() - Command Standard Error:{standardError}");
            DLCUtilLogger.Instance.Debug($"{caller}() - Exiting, Return code: {result}");
            return result;
        }
    }
}
