/*
 * Drives MaserCore and HiddenCommand against a temporary folder and registry values set through a
 * Machine. xUnit creates a new class instance for each test, so each test gets its own Machine,
 * and Dispose removes it afterwards. The tests fix the results callers rely on: the return codes,
 * the log output and which files are rewritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RalvaRex;
using RalvaRex.Common;
using Xunit;

namespace Tests
{
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// The setup key of the 2012 and later consoles; the install-directory lookup is expected
        /// to prefer it over the other setup keys.
        /// </summary>
        const string Setup = @"SOFTWARE\Microsoft\ConfigMgr10\Setup";
        readonly Machine _machine = new Machine();

        public void Dispose() => _machine.Dispose();

        [Fact]
        public void LoggerIsSetUpFromThePlugInConfiguration()
        {
            // Pointing the console folder at the temp folder makes MaserCore find the plug-in's
            // App.Config below it, so log4net gets the file appender written next.
            _machine.Set(Setup, "UI Installation Directory", _machine.Folder);
            var log = Path.Combine(_machine.Folder, "plugin.log");
            _machine.Write("XmlStorage/Extensions/DLCPlugIn/App.Config", $@"<configuration><log4net>
  <appender name=""file"" type=""log4net.Appender.FileAppender""><file value=""{log}"" />
    <layout type=""log4net.Layout.PatternLayout""><conversionPattern value=""%message%newline"" /></layout></appender>
  <root><level value=""DEBUG"" /><appender-ref ref=""file"" /></root></log4net></configuration>");

            var core = new MaserCore();
            Assert.Equal(-1, core.VerifyWinRmQuickConfig());
            // The entry line in the file shows that the logger was configured from that App.Config
            // before the call logged.
            Assert.Contains("VerifyWinRmQuickConfig() - Entered", File.ReadAllText(log));
        }

        [Fact]
        public void InstallDirectoryComesFromTheFirstSetupKeyThatExists()
        {
            // Both the Wow6432Node key and the older ConfigMgr key are set, and the Wow6432Node
            // value is expected, so the lookup must try that key before the older one.
            _machine.Set(@"SOFTWARE\Wow6432Node\Microsoft\ConfigMgr10\setup", "UI Installation Directory", "/console/wow");
            _machine.Set(@"SOFTWARE\Microsoft\ConfigMgr\Setup", "UI Installation Directory", "/console/2007");
            var core = new MaserCore();
            Assert.Equal("/console/wow", core.getInstallDirectory(null));
            // Once the ConfigMgr10 key outside Wow6432Node exists, it wins over the Wow6432Node
            // one.
            _machine.Set(Setup, "UI Installation Directory", "/console/2012");
            Assert.Equal("/console/2012", core.getInstallDirectory(null));
            // The .invalid domain never resolves, and the call is expected to give an empty path
            // rather than throw.
            Assert.Equal("", core.setRemoteInstallPath("no-such-host.invalid"));
        }

        [Fact]
        public void PlaceholderIsReplacedInTheActionFiles()
        {
            var core = new MaserCore();
            // Without an install directory, and then with one but no Actions folder, the
            // replacement is expected to fail with -1.
            Assert.Equal(-1, core.ReplaceDLCIPathInXML());
            _machine.Set(Setup, "UI Installation Directory", _machine.Folder);
            Assert.Equal(-1, core.ReplaceDLCIPathInXML());

            // Files both at the top of Actions and in its subfolders carry the placeholder, so the
            // search has to descend into subfolders.
            var top = _machine.Write("XmlStorage/Extensions/Actions/top.xml", "<a path=\"[REPLACE_DLCI_PATH]x\" />");
            var nested = _machine.Write("XmlStorage/Extensions/Actions/sub/nested.xml", "[REPLACE_DLCI_PATH]");
            var other = _machine.Write("XmlStorage/Extensions/Actions/other.xml", "<a />");
            // If this old write time survives, the file without the placeholder was not written at
            // all.
            File.SetLastWriteTimeUtc(other, new DateTime(2020, 1, 1));
            Assert.Equal(0, core.ReplaceDLCIPathInXML());

            // The expected replacement is the temp folder joined with this backslash path,
            // trailing separator included.
            var plugIn = Path.Combine(_machine.Folder, @"XmlStorage\Extensions\DLCPlugin\");
            Assert.Equal($"<a path=\"{plugIn}x\" />", File.ReadAllText(top));
            Assert.Equal(plugIn, File.ReadAllText(nested));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(other));
        }

        [Fact]
        public void ConsoleCountsAsRunningWhileAnMmcProcessRuns()
        {
            var core = new MaserCore();
            // 99 means no console process was found and 100 that one was; copying sleep under the
            // name mmc shows the check goes by process name.
            Assert.Equal(99, core.IsSCCMRunning());
            var mmc = Path.Combine(_machine.Folder, "mmc");
            File.Copy("/bin/sleep", mmc);
            using (var process = Process.Start(mmc, "30"))
            {
                Assert.Equal(100, core.IsSCCMRunning());
                // Killing the process and waiting for it to exit lets the last check see it gone.
                process.Kill();
                process.WaitForExit();
            }
            Assert.Equal(99, core.IsSCCMRunning());
        }

        [Fact]
        public void PermissionsReportWhatStopsThem()
        {
            var core = new MaserCore();
            // With no keys set, the DPS step reports a null registry key, and the licence-server
            // step returns some non-empty message.
            Assert.Equal("Registry key is null.", core.SetDpsRegistryPermissions());
            Assert.NotEqual("", core.SetLicenseServerDetailsRegPermissions());
        }

        [Fact]
        public void HiddenCommandReturnsExitCodeAndOutput()
        {
            var command = new HiddenCommand();
            // The exit code is returned, and standard output and standard error come back
            // separately.
            Assert.Equal(3, command.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", out var output, out var error, _machine.Folder));
            Assert.Equal("out\n", output);
            Assert.Equal("err\n", error);
            // A working folder that does not exist and empty arguments are both expected to give
            // -1 instead of throwing.
            Assert.Equal(-1, command.Run("sh", "-c \"exit 0\"", out output, out error, Path.Combine(_machine.Folder, "missing")));
            Assert.Equal(-1, command.Run("sh", "", out output, out error, _machine.Folder));
            // 100000 bytes on standard error would fill the pipe if the streams were read only
            // after the process exits, and the child would block; the ten-second wait catches such
            // a hang.
            var flood = Task.Run(() => command.Run("sh", "-c \"head -c 100000 /dev/zero >&2\"", out _, out _, _machine.Folder));
            Assert.True(flood.Wait(10000) && flood.Result == 0);
        }
    }
}
