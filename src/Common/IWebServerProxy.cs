/*
 * Defines the web-server operations that PwsConfig calls; each returns an int status, which
 * PwsConfig checks after every call to decide whether to go on.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using Microsoft.Web.Administration;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using Utilities;
using System.DirectoryServices.ActiveDirectory;
using DLC.ConfigUtility.Common;
using System.EnterpriseServices;
using System.Security.Cryptography;

namespace RalvaRex.Common   
{
    public interface IWebServerProxy
    {
        /// <summary>
        /// PwsConfig reads zero here as meaning no site exists yet, and only then calls
        /// CreateWebsite.
        /// </summary>
        int SiteId { get; }
                        
        int InstallCtl();

        int CreateWebsite();
        
        int DeleteWebsite();

        int CreateAppPool();
       
        int DeleteAppPool();
                        
        int ValidateWebsiteSettings();

        int SetWebSiteCtl();
    }

}
