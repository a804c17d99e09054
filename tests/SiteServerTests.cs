/*
 * Tests drive MaserCore against a simulated machine that each test rebuilds and disposes. Tests
 * set site state by writing site.xml, and then read it back through Site() as a DataSet whose
 * tables are named after classes. Files land under the machine's Folder, where the tests also read
 * inboxes and logs. Each test pairs a working input with one or more failing ones and checks the
 * status code, error string or boolean that MaserCore returns.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using RalvaRex;
using Xunit;

namespace Tests
{
    public class SiteServerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from a fresh site-enabled
        /// machine, and Dispose releases it afterwards.
        /// </summary>
        readonly Machine _machine = new Machine().WithSite();
        readonly MaserCore _core = new MaserCore();

        public void Dispose() => _machine.Dispose();

        /// <summary>
        /// Gives the path where the installer and the dummy-record writer are expected to drop
        /// discovery record files.
        /// </summary>
        string Inbox(string name) => Path.Combine(_machine.Folder, "inboxes", "ddm.box", name);

        /// <summary>
        /// Reads one property from every row of a class table, or gives an empty array when the
        /// class has no table, so a deleted class can be asserted as empty.
        /// </summary>
        static string[] Column(DataSet site, string className, string property) =>
            site.Tables.Contains(className) ? site.Tables[className].Rows.Cast<DataRow>().Select(row => Convert.ToString(row[property])).ToArray() : new string[0];

        [Fact]
        public void InstallerCopiesTheDiscoveryRecordIntoTheInbox()
        {
            var record = _machine.Write("records/server.DDR", "record");
            // The test expects the installer to find the record when the path has every '/' turned
            // into '#' and ends with a space, and to return 100 on success.
            Assert.Equal(100, _core.runtheInstaller("user", "pin", "", "", record.Replace('/', '#') + " "));
            Assert.Equal("record", File.ReadAllText(Inbox("server.DDR")));
            // A record path that points to no file gives 99 instead of 100.
            Assert.Equal(99, _core.runtheInstaller("user", "pin", "", "", Path.Combine(_machine.Folder, "missing.DDR")));
        }

        [Fact]
        public void DummyRecordIsWrittenToTheInbox()
        {
            _core.CreateDummyiDRACDDR();
            Assert.Contains("Name=Dummy iDRAC", File.ReadAllLines(Inbox("DummyiDRAC.DDR")));
        }

        [Fact]
        public void LicensingCollectionGetsItsMembershipRule()
        {
            _machine.Write("site.xml", "<site><SMS_Collection><CollectionID>C1</CollectionID><Name>Servers</Name></SMS_Collection></site>");
            // With no collection named Licensing, the method returns a non-empty error string.
            Assert.NotEqual("", _core.UpdateLicensingDetailsOnUpgrade());

            _machine.Write("site.xml", "<site><SMS_Collection><CollectionID>C2</CollectionID><Name>Licensing</Name></SMS_Collection></site>");
            // Once a Licensing collection exists, the method returns an empty string and that
            // collection's single row gets a non-empty MembershipRule.
            Assert.Equal("", _core.UpdateLicensingDetailsOnUpgrade());
            Assert.NotEqual("", Column(_machine.Site(), "SMS_Collection", "MembershipRule").Single());
        }

        [Fact]
        public void RestoreBringsBackWhatTheBackupHeld()
        {
            _machine.Write("site.xml", "<site><SMS_Dell_Tasks_Information><Name>task</Name></SMS_Dell_Tasks_Information></site>");
            var backup = Path.Combine(_machine.Folder, "backup.xml");
            Assert.Equal("", _core.BackupWMIData(backup));
            // Deleting the classes after the backup shows that the later restore really recreates
            // the rows, rather than leaving them in place.
            _core.DeleteDellWMIClasses("Dell");
            Assert.Empty(Column(_machine.Site(), "SMS_Dell_Tasks_Information", "Name"));

            Assert.Equal("", _core.RestoreWMIData(backup));
            Assert.Equal(new[] { "task" }, Column(_machine.Site(), "SMS_Dell_Tasks_Information", "Name"));
            // An unwritable backup path and a missing backup file each give a non-empty error
            // string instead of throwing.
            Assert.NotEqual("", _core.BackupWMIData(Path.Combine(_machine.Folder, "no", "such", "backup.xml")));
            Assert.NotEqual("", _core.RestoreWMIData(Path.Combine(_machine.Folder, "missing.xml")));
        }

        [Fact]
        public void LicenseServerDetailsAreWrittenForTheRegisteredSite()
        {
            // The trailing null in the user name is not stored, so the row holds "admin". The
            // first two values come from the machine's registered server and site code.
            Assert.True(_core.SetLicenseServerDetailsToWmi("admin\0", "1234", "true", "8543", "8544", "false", "license.corp"));
            var credentials = _machine.Site().Tables["Dell_LicenseCredentials"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "SRV1", "ABC", "admin", "1234", "true", "8543", "8544", "false", "license.corp" }, credentials.ItemArray);

            // Clearing the registered site code makes a call with a non-empty user return false. A
            // call with an empty user name still returns true.
            _machine.Set(@"SOFTWARE\Microsoft\SMS\Identification", "Site Code", "");
            Assert.False(_core.SetLicenseServerDetailsToWmi("admin", "1234", "true", "8543", "8544", "false", "license.corp"));
            Assert.True(_core.SetLicenseServerDetailsToWmi("", "1234", "true", "8543", "8544", "false", "license.corp"));
        }

        [Fact]
        public void ComponentsFromFilesWithThePrefixAreMerged()
        {
            var components = Path.Combine(_machine.Folder, "components");
            _machine.Write("components/DellTasks.xml", "<Tasks><SMS_Dell_Tasks_Information><Name>task</Name></SMS_Dell_Tasks_Information></Tasks>");
            _machine.Write("components/Other.xml", "<Other><SMS_Other><Name>other</Name></SMS_Other></Other>");
            // Only files whose names begin with the prefix are merged, and the match ignores case:
            // "dell" selects DellTasks.xml but not Other.xml. A status of 0 means success, and the
            // merged root names are logged.
            Assert.Equal(0, _core.ProcessXMLFiles(components, "dell", Path.Combine(_machine.Folder, "logs")));
            var site = _machine.Site();
            Assert.Equal(new[] { "task" }, Column(site, "SMS_Dell_Tasks_Information", "Name"));
            Assert.False(site.Tables.Contains("SMS_Other"));
            Assert.Contains("Tasks", File.ReadAllText(Path.Combine(_machine.Folder, "logs", "SccmObjectInstaller.log")));

            // A matching file with malformed XML makes the same call return 1.
            _machine.Write("components/DellBroken.xml", "<Tasks><unclosed>");
            Assert.Equal(1, _core.ProcessXMLFiles(components, "dell", Path.Combine(_machine.Folder, "logs")));
        }

        [Fact]
        public void ProvidersOutsideTheSiteNamespaceAreFaulty()
        {
            _machine.Write("site.xml", @"<site>
  <SMS_ProviderLocation><Machine>SRV1</Machine><NamespacePath>\\SRV1\root\sms\site_ABC</NamespacePath></SMS_ProviderLocation>
  <SMS_ProviderLocation><Machine>SRV2</Machine><NamespacePath>\\SRV2\root\sms\site_XYZ</NamespacePath></SMS_ProviderLocation>
</site>");
            // The registered site is ABC, so only the SRV2 provider, whose namespace points at
            // site_XYZ, counts as faulty.
            Assert.Equal(1, _core.CountFaultySMSProvider());
        }

        [Fact]
        public void ClassesOfTheProjectAreDropped()
        {
            _machine.Write("site.xml", "<site><SMS_Dell_Tasks_Information><Name>task</Name></SMS_Dell_Tasks_Information><SMS_Other><Name>other</Name></SMS_Other></site>");
            _core.DeleteDellWMIClasses("Dell");
            // Only the classes with the given name prefix are removed, and unrelated classes
            // survive.
            Assert.Equal(new[] { "SMS_Other" }, _machine.Site().Tables.Cast<DataTable>().Select(table => table.TableName));
        }

        [Fact]
        public void BackUpRestoreDropsTheRestoredClassesOnlyAfterACompleteCopy()
        {
            const string classes = @"<Dell_LicenseCredentials><UserName>admin</UserName></Dell_LicenseCredentials>
  <SMS_Dell_Tasks_Information><Name>task</Name></SMS_Dell_Tasks_Information>
  <SMS_Dell_DLCI_FTPDownload_Share_Information><Name>share</Name></SMS_Dell_DLCI_FTPDownload_Share_Information>";
            _machine.Write("site.xml", "<site>" + classes + "</site>");
            _core.BackUpRestoreWMIClass();
            // After a full copy, the credential and task classes are dropped, and the share class
            // is the only table left.
            Assert.Equal(new[] { "SMS_Dell_DLCI_FTPDownload_Share_Information" },
                _machine.Site().Tables.Cast<DataTable>().Select(table => table.TableName));

            // A provider's WMI is read on Windows only, so here its copy stops and nothing is dropped.
            _machine.Write("site.xml", "<site><SMS_ProviderLocation><Machine>SRV1</Machine></SMS_ProviderLocation>" + classes + "</site>");
            _core.BackUpRestoreWMIClass();
            // The provider location table plus all three classes remain.
            Assert.Equal(4, _machine.Site().Tables.Count);
        }

        [Fact]
        public void BothUnmanagedCollectionsAreDeleted()
        {
            _machine.Write("site.xml", @"<site>
  <SMS_Collection><CollectionID>C1</CollectionID><Name>Unmanaged Servers - OS Deployed</Name></SMS_Collection>
  <SMS_Collection><CollectionID>C2</CollectionID><Name>Licensing</Name></SMS_Collection>
  <SMS_Collection><CollectionID>C3</CollectionID><Name>Unmanaged Servers - OS Unknown</Name></SMS_Collection>
</site>");
            _core.DeleteUnManagedCollectionUpgrade();
            // Both collections whose names start with "Unmanaged Servers" are removed, and C2 is
            // kept.
            Assert.Equal(new[] { "C2" }, Column(_machine.Site(), "SMS_Collection", "CollectionID"));
        }
    }
}
