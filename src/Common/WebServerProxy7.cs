/*
 * Manages the provisioning site on IIS through Microsoft.Web.Administration, by editing sections
 * of applicationHost.config. Each operation opens its own ServerManager, and edits take effect
 * only once CommitChanges saves them. The site is found by name and removed by id, and the app
 * pool is added as an add element. The trust list is bound with netsh through the base class
 * RunCommand. CreateWebsite, DeleteAppPool and ValidateWebsiteSettings throw
 * NotSupportedException.
 */
using System;
using System.Linq;
using DLC.ConfigUtility.Common;
using Microsoft.Web.Administration;

namespace RalvaRex.Common
{
    public class WebServerProxy7 : WebServerProxyBase
    {
        public WebServerProxy7()
        {
        }

        public WebServerProxy7(HiddenCommand hiddenCommand, DpsInstallationInfo dpsInstallationInfo) : base(
            hiddenCommand, dpsInstallationInfo)
        {
        }

        /// <summary>
        /// Each read opens a fresh ServerManager and sees only saved configuration; -1 means no
        /// site carries SiteDescription as its name.
        /// </summary>
        public override int SiteId
        {
            get
            {
                using (var serverManager = new ServerManager())
                {
                    var configuration = serverManager.GetApplicationHostConfiguration();
                    var sitesSection = configuration.GetSection("system.applicationHost/sites");
                    var sitesCollection = sitesSection.GetCollection();
                    foreach (var siteConfigurationElement in sitesCollection)
                    {
                        // Looks up the site by its name in applicationHost.config and returns its id.
                        if ((string) siteConfigurationElement["name"] == SiteDescription)
                            return Convert.ToInt32(siteConfigurationElement["id"]);
                    }
                    serverManager.CommitChanges();
                }
                return -1;
            }
        }

        public override int CreateWebsite()
        {
            DLCUtilLogger.Instance.Debug("CreateWebsite() - Entered");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns 1 whether or not anything matched: with no site, SiteId is -1, no element has id
        /// -1, nothing is removed and the commit still runs. Exceptions are rethrown to the caller.
        /// </summary>
        public override int DeleteWebsite()
        {
            DLCUtilLogger.Instance.Debug("DeleteWebsite() - Entered");
            try
            {
                using (var serverManager = new ServerManager())
                {
                    var configuration = serverManager.GetApplicationHostConfiguration();
                    var sitesSection = configuration.GetSection("system.applicationHost/sites");
                    var sitesCollection = sitesSection.GetCollection();
                    // A copy is enumerated, since the loop removes from the collection.
                    foreach (var siteConfigurationElement in sitesCollection.ToList())
                    {
                        // SiteId runs for every element and opens its own ServerManager, which
                        // reads the saved file, so removals pending in this one do not change its
                        // answer.
                        if (Convert.ToInt32(siteConfigurationElement["id"]) == SiteId)
                            sitesCollection.Remove(siteConfigurationElement);
                    }
                    serverManager.CommitChanges();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return 1;
        }

        /// <summary>
        /// Unlike DeleteWebsite, failures here are logged and turned into -1 rather than thrown.
        /// </summary>
        public override int CreateAppPool()
        {
            DLCUtilLogger.Instance.Debug("CreateAppPool() - Entered");
            int result;
            try
            {
                using (var serverManager = new ServerManager())
                {
                    var configuration = serverManager.GetApplicationHostConfiguration();
                    var appPoolsSection = configuration.GetSection("system.applicationHost/applicationPools");
                    var appPoolsCollection = appPoolsSection.GetCollection();
                    var addElement = appPoolsCollection.CreateElement("add");

                    // Same pool name as WebServerProxy6 creates; the pool starts automatically,
                    // uses the Integrated pipeline on CLR v2.0, and allows 32-bit worker processes
                    // on 64-bit Windows.
                    addElement["name"] = @"Provisioning Web Site";
                    addElement["autoStart"] = true;
                    addElement["managedPipelineMode"] = @"Integrated";
                    addElement["enable32BitAppOnWin64"] = true;
                    addElement["managedRuntimeVersion"] = @"v2.0";

                    appPoolsCollection.Add(addElement);
                    serverManager.CommitChanges();

                    result = 1;
                }
            }
            catch (Exception exception)
            {
                DLCUtilLogger.Instance.Warn($"CreateAppPool() - Exception: {exception}");
                result = -1;
            }
            DLCUtilLogger.Instance.Debug($"CreateAppPool() - Exiting, Return code: {result}");
            return result;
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
        /// Binds the trust list to the site's binding on port 4431 with netsh; -1 when there is no site.
        /// </summary>
        public override int SetWebSiteCtl()
        {
            DLCUtilLogger.Instance.Debug("SetWebSiteCtl() - Entered");
            // SiteId only gates the call; the netsh binding below is keyed by address and port,
            // not by site id.
            if (SiteId == -1)
                return -1;

            // Updates the existing HTTP.sys SSL binding for port 4431 on all IPv4 addresses,
            // naming the site certificate by its thumbprint and attaching the trust list from the
            // CA store, so that binding has to exist already.
            var arguments = "http update sslcert ipport=0.0.0.0:4431 certhash=" + CertificateProxy.SiteCertificateThumbprint +
                " appid={a4bcd257-8874-4689-a754-a6e6027208c1} sslctlidentifier=ProvisioningCTL sslctlstorename=CA";
            return RunCommand("SetWebSiteCtl", "netsh", arguments);
        }
    }
}
