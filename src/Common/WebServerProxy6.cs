using System;
using System.DirectoryServices;
using DLC.ConfigUtility.Common;

namespace RalvaRex.Common
{
    public class WebServerProxy6 : WebServerProxyBase
    {
        public WebServerProxy6()
        {
        }

        public WebServerProxy6(HiddenCommand hiddenCommand, DpsInstallationInfo dpsInstallationInfo) : base(
            hiddenCommand, dpsInstallationInfo)
        {
        }

        /// <summary>
        /// Scans every child of W3SVC on each read and returns the first match, or -1; an entry
        /// named "3" gives site id 3.
        /// </summary>
        public override int SiteId
        {
            get
            {
                using (var iis = new DirectoryEntry("IIS://localhost/W3SVC"))
                {
                    foreach (DirectoryEntry entry in iis.Children)
                    {
                        // Children without a ServerComment, such as the pools, read as null.
                        var serverComment = (string) entry.Properties["ServerComment"].Value;
                        if (serverComment == SiteDescription)
                            return Convert.ToInt32(entry.Name);
                    }

                    return -1; //ProvisionWS Website has not been set
                }
            }
        }

        public override int CreateWebsite()
        {
            DLCUtilLogger.Instance.Debug("CreateWebsite() - Entered");
            using (var iis = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                // CreateNewSite takes description, bindings and root folder; ":4431:" binds all
                // addresses on port 4431 with no host header, and the root is PwsFolder, which is
                // c:\temp when unset.
                var newSiteArgs = new object[]
                {SiteDescription, new object[] {":4431:"}, DpsInstallationInfo.PwsFolder};
                var newSiteId = (int) iis.Invoke("CreateNewSite", newSiteArgs);

                using (var newSite = new DirectoryEntry("IIS://localhost/W3SVC/" + newSiteId))
                {
                    // These settings are applied to the new entry after creation and are saved
                    // only by CommitChanges.
                    newSite.Properties["AccessRead"][0] = true;
                    newSite.Properties["AccessScript"][0] = true;
                    newSite.Properties["AppFriendlyName"][0] = SiteDescription;
                    newSite.CommitChanges();
                }

                return newSiteId;
            }
        }

        public override int DeleteWebsite()
        {
            DLCUtilLogger.Instance.Debug("DeleteWebsite() - Entered");
            var result = -1;

            if (DirectoryEntry.Exists("IIS://localhost/W3SVC/" + SiteId))
            {
                using (var iis = new DirectoryEntry("IIS://localhost/W3SVC"))
                {
                    var siteEntryId = iis.Children.Find(SiteId.ToString(), "IISWebServer");
                    iis.Children.Remove(siteEntryId);
                    result = 1;
                }
            }

            return result;
        }

        public override int CreateAppPool()
        {
            DLCUtilLogger.Instance.Debug("CreateAppPool() - Entered");
            int result;

            using (var applicationPools = new DirectoryEntry("IIS://localhost/W3SVC/apppools"))
            {
                // Adds a pool under apppools with the same name WebServerProxy7 uses, then returns
                // 1; a failing Add or commit throws rather than returning -1.
                using (var applicationPool = applicationPools.Children.Add("Provisioning Web Site", "IIsApplicationPool"))
                    applicationPool.CommitChanges();
                result = 1;

                DLCUtilLogger.Instance.Debug($"CreateAppPool() - Exiting, Return code: {result}");
                return result;
            }
        }

        public override int DeleteAppPool()
        {
            throw new NotSupportedException();
        }

        public override int ValidateWebsiteSettings()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Names the trust list in the site's metabase entry; -1 when there is no site.
        /// </summary>
        public override int SetWebSiteCtl()
        {
            DLCUtilLogger.Instance.Debug("SetWebSiteCtl() - Entered");
            // Read once, so the metabase is scanned a single time.
            var siteId = SiteId;
            if (siteId == -1)
                return -1;

            using (var site = new DirectoryEntry("IIS://localhost/W3SVC/" + siteId))
            {
                // CA is the store that InstallCtl adds the list file to.
                site.Properties["SslCtlIdentifier"].Value = "ProvisioningCTL";
                site.Properties["SslCtlStoreName"].Value = "CA";
                site.CommitChanges();
            }

            return 1;
        }
    }
}
