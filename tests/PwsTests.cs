/*
 * Tests installing the provisioning web site with PwsConfig, and the website and certificate
 * removal proxies. They work against a setup folder of test certificates, an
 * applicationHost.config in the temp folder and registry values that point at both. The
 * CERTMGR_STORES and NETSH_BINDINGS variables steer the certmgr and netsh steps to folders under
 * the temp folder, where the tests look for their results. The install puts certificates in the
 * real machine store, so Dispose takes them out again before the Machine removes its folder and
 * keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RalvaRex;
using RalvaRex.Common;
using Xunit;

namespace Tests
{
    public class PwsTests : IDisposable
    {
        const string Inet = @"Software\Microsoft\InetStp";
        readonly Machine _machine = new Machine();
        readonly string _setup;
        readonly string _config;

        public PwsTests()
        {
            _setup = Directory.CreateDirectory(Path.Combine(_machine.Folder, "Dell", "Setup")).FullName;
            // The test certificates shipped beside the test assembly become the setup files that
            // the install reads.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs")))
                File.Copy(file, Path.Combine(_setup, Path.GetFileName(file)));
            _machine.Write("Dell/Setup/ProvisioningCTL.stl", "trust list");
            _config = _machine.Write("config/applicationHost.config",
                "<configuration><system.applicationHost><sites><site name=\"ProvisionWS\" id=\"1\" /></sites></system.applicationHost></configuration>");
            // The install finds its setup files through this key, and the web server's
            // configuration through InetStp's InstallPath.
            _machine.Set(@"Software\Dell\Provisioning Service\Setup", "SetupFiles", _setup);
            _machine.Set(Inet, "InstallPath", _machine.Folder);
            Environment.SetEnvironmentVariable("CERTMGR_STORES", Path.Combine(_machine.Folder, "certmgr"));
            Environment.SetEnvironmentVariable("NETSH_BINDINGS", Path.Combine(_machine.Folder, "netsh"));
        }

        /// <summary>
        /// Loads a certificate file only to get the thumbprint that the stores are searched by.
        /// </summary>
        string Thumbprint(string file) => new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", file), "PFX_PASSWORD_PLACEHOLDER").Thumbprint;

        /// <summary>Removes the certificate from the machine store; true when it was there.</summary>
        static bool TakeFromStore(StoreName storeName, string thumbprint)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Passing false for validOnly finds the certificates whether or not their chains
            // verify on this machine.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            foreach (var certificate in found)
                store.Remove(certificate);
            store.Close();
            return found.Count > 0;
        }

        public void Dispose()
        {
            // These removals run even when a test fails before its own TakeFromStore calls, so no
            // test certificate stays in the machine store.
            TakeFromStore(StoreName.Root, Thumbprint("RootCA.pem"));
            TakeFromStore(StoreName.Root, Thumbprint("ServerRootCA.pem"));
            TakeFromStore(StoreName.My, Thumbprint("PS2.pfx"));
            _machine.Dispose();
        }

        /// <summary>
        /// Web server 7.5 is expected to bind the trust list to the SSL binding on port 4431 and
        /// 7.0 not; the theory runs both cases.
        /// </summary>
        [Theory]
        [InlineData(5, true)]
        [InlineData(0, false)]
        public void InstallSetsUpTheSite(int minorVersion, bool bindsTrustList)
        {
            _machine.Set(Inet, "MajorVersion", 7);
            _machine.Set(Inet, "MinorVersion", minorVersion);

            Assert.True(new PwsConfig().Install());
            // Each TakeFromStore both checks that the install added the certificate and removes
            // it.
            Assert.True(TakeFromStore(StoreName.Root, Thumbprint("RootCA.pem")));
            Assert.True(TakeFromStore(StoreName.Root, Thumbprint("ServerRootCA.pem")));
            Assert.True(TakeFromStore(StoreName.My, Thumbprint("PS2.pfx")));
            // The trust list is expected in the local machine's CA store under the certmgr folder.
            Assert.True(File.Exists(Path.Combine(_machine.Folder, "certmgr", "localMachine", "CA", "ProvisioningCTL.stl")));
            // The install adds the site to applicationHost.config through the web administration
            // library.
            Assert.Contains("<add name=\"Provisioning Web Site\"", File.ReadAllText(_config));
            var binding = Path.Combine(_machine.Folder, "netsh", "0.0.0.0_4431");
            Assert.Equal(bindsTrustList, File.Exists(binding));
            if (bindsTrustList)
                Assert.Contains("sslctlidentifier=ProvisioningCTL", File.ReadAllLines(binding));
        }

        [Fact]
        public void InstallStopsAtTheFirstFailingStep()
        {
            // Version 8.0 passes the constructor, and deleting RootCA.pem makes the first step
            // fail.
            _machine.Set(Inet, "MajorVersion", 8);
            _machine.Set(Inet, "MinorVersion", 0);
            File.Delete(Path.Combine(_setup, "RootCA.pem"));
            Assert.False(new PwsConfig().Install());
            // ServerRootCA missing from the store shows that the steps after the failing one did
            // not run.
            Assert.False(TakeFromStore(StoreName.Root, Thumbprint("ServerRootCA.pem")));

            // A tool that fails with no error output fails its step too.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", "RootCA.pem"), Path.Combine(_setup, "RootCA.pem"));
            var certmgr = _machine.Write("bin/certmgr", "#!/bin/sh\nexit 1\n");
            Process.Start("chmod", "+x " + certmgr).WaitForExit();
            // Putting this folder first in PATH makes the install run this certmgr, which exits 1
            // with nothing written.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(certmgr) + ":" + Environment.GetEnvironmentVariable("PATH"));
            Assert.False(new PwsConfig().Install());
            // The site was not added, so the failed certmgr step stopped the steps after it.
            Assert.DoesNotContain("Provisioning Web Site", File.ReadAllText(_config));

            // Major version 5 makes the constructor throw NotSupportedException.
            _machine.Set(Inet, "MajorVersion", 5);
            Assert.Throws<NotSupportedException>(() => new PwsConfig());
        }

        [Fact]
        public void DeletingTheWebsiteRemovesIt()
        {
            // DeleteWebsite is expected to give 1 and take the ProvisionWS site out of the
            // configuration.
            Assert.Equal(1, new WebServerProxy7().DeleteWebsite());
            Assert.DoesNotContain("ProvisionWS", File.ReadAllText(_config));
        }

        [Fact]
        public void RemovingACertificateThatIsNotInTheStoreFails()
        {
            // The site root CA was never installed here, so removal gives -1.
            Assert.Equal(-1, new CertificateProxy().RemoveSiteRootCa());
        }
    }
}
