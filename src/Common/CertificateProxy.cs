/*
 * Installs and removes three fixed certificates in the LocalMachine stores: two root CAs read from
 * PEM files, and a site certificate with its private key read from a PFX. All three files come
 * from one setup-files folder. That folder is fixed at construction, either read from the registry
 * through DpsInstallationInfo or passed in. Each public method passes one store, file or
 * thumbprint to one of two static helpers. The helpers log any exception instead of throwing and
 * report 1 for success and -1 otherwise.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DLC.ConfigUtility.Common;

namespace RalvaRex.Common
{
    public class CertificateProxy
    {
        /// <summary>
        /// Internal so WebServerProxy7 can pass it to netsh as the certificate hash;
        /// RemoveSiteCertificate finds the site certificate only if it has this thumbprint.
        /// </summary>
        internal const string SiteCertificateThumbprint = "fbcc14993919d2cdd64cfed68579112c91c05027";

        readonly string _dpsSetupFilesFolder;

        /// <summary>
        /// Reads the folder from the registry once, so later registry changes are not seen by this
        /// instance.
        /// </summary>
        public CertificateProxy()
        {
            var dpsInstallationInfo = new DpsInstallationInfo();
            _dpsSetupFilesFolder = dpsInstallationInfo.DpsSetupFilesFolder;
        }

        public CertificateProxy(string dpsSetupFilesFolder)
        {
            _dpsSetupFilesFolder = dpsSetupFilesFolder;
        }

        public int InstallSiteRootCa()
        {
            return InstallCertificate(StoreName.Root, _dpsSetupFilesFolder + "\\ServerRootCA.pem", "");
        }

        public int RemoveSiteRootCa()
        {
            return RemoveCertificate(StoreName.Root, "c12672ea93d7ee8607fc828718b852fbe2f73f72");
        }

        public int InstallSiteCertificate()
        {
            return InstallCertificate(StoreName.My, _dpsSetupFilesFolder + "\\PS2.pfx", "PFX_PASSWORD_PLACEHOLDER");
        }

        public int RemoveSiteCertificate()
        {
            return RemoveCertificate(StoreName.My, SiteCertificateThumbprint);
        }

        public int InstallIdracRootCa()
        {
            return InstallCertificate(StoreName.Root, _dpsSetupFilesFolder + "\\RootCA.pem", "");
        }

        public int RemoveIdracRootCa()
        {
            return RemoveCertificate(StoreName.Root, "b77acc230063490e1663bb40080a638e785fd34e");
        }

        /// <summary>
        /// Returns 1 when at least one certificate matched and was removed, and -1 when none
        /// matched or the store threw; every match is removed, not only the first.
        /// </summary>
        static int RemoveCertificate(StoreName storeName, string thumbprint)
        {
            var result = -1;
            try
            {
                var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                var storeCertCollection = store.Certificates;

                foreach (var cert in storeCertCollection)
                {
                    // Thumbprint is uppercase hex, so the argument is upper-cased first; a
                    // lowercase constant would otherwise never match.
                    if (cert.Thumbprint == thumbprint.ToUpper())
                    {
                        store.Remove(cert);
                        result = 1;
                    }
                }

                store.Close();
            }
            catch (Exception exception)
            {
                DLCUtilLogger.Instance.Warn($"RemoveCertificate() - Exception: {exception}");
            }
            DLCUtilLogger.Instance.Debug($"RemoveCertificate() - Exiting, Return code: {result}");
            return result;
        }

        static int InstallCertificate(StoreName storeName, string certificateFile, string password)
        {
            DLCUtilLogger.Instance.Debug("InstallCertificate() - Entered");
            var result = -1;
            try
            {
                // A missing file or a wrong password throws here, so nothing is added and -1 is
                // returned; PersistKeySet keeps a PFX private key stored with the certificate
                // after this object is gone.
                var certificate = new X509Certificate2(certificateFile, password, X509KeyStorageFlags.PersistKeySet);

                var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
                result = 1;
            }
            catch (Exception exception)
            {
                DLCUtilLogger.Instance.Warn($"InstallCertificate() - Exception: {exception}");
            }
            DLCUtilLogger.Instance.Debug($"InstallCertificate() - Exiting, Return code: {result}");
            return result;
        }
    }
}
