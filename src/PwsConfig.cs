/*
 * Installs certificates and sets up a web site through a CertificateProxy and a web-server proxy
 * chosen by the detected major version. The constructor builds both from one DpsInstallationInfo,
 * which also drives later version checks. Install runs the certificate steps before any web-server
 * step.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows;

using DLC.ConfigUtility.Common;
using RalvaRex.Common;

namespace RalvaRex
{
    public class PwsConfig
    {
        readonly IWebServerProxy _webServerProxy;
        readonly CertificateProxy _certificateProxy;
        readonly DpsInstallationInfo _dpsInstallationInfo;
        
        public PwsConfig()
        {
            _dpsInstallationInfo = new DpsInstallationInfo();
            _certificateProxy = new CertificateProxy(_dpsInstallationInfo.DpsSetupFilesFolder);

            // Major version 6 gets WebServerProxy6, and versions 7 and 8 share WebServerProxy7.
            // Any other value throws, so a PwsConfig is never built without a proxy.
            switch (_dpsInstallationInfo.MajorVersion)
            {
                case 6:
                    _webServerProxy = new WebServerProxy6(new HiddenCommand(), _dpsInstallationInfo);
                    break;
                case 7:
                case 8:
                    _webServerProxy = new WebServerProxy7(new HiddenCommand(), _dpsInstallationInfo);
                    break;
                default:
                    throw new NotSupportedException("The version of IIS is not supported.");

            }
        }

        /// <summary>
        /// Returns false at the first step that reports a negative status. Steps already done stay
        /// in place, because nothing here undoes them.
        /// </summary>
        public Boolean Install()
        {
            int ret = _certificateProxy.InstallIdracRootCa();

            if (ret < 0)
            {
                return false;
            }

            ret = _certificateProxy.InstallSiteRootCa();

            if (ret < 0)
            {
                return false;
            }

            ret = _certificateProxy.InstallSiteCertificate();

            if (ret < 0)
            {
                return false;
            }

            ret = _certificateProxy.InstallSiteCertificate();

            if (ret < 0)
            {
                return false;
            }

            ret = _webServerProxy.InstallCtl();

            if (ret < 0)
            {
                return false;
            }
            
            ret = _webServerProxy.CreateAppPool();
            
            if (ret < 0)
            {
                return false;
            }

            // A site is created only when SiteId is zero, and here a result below 1 counts as
            // failure.
            if (_webServerProxy.SiteId == 0)
            {
                ret = _webServerProxy.CreateWebsite();
                
                if (ret < 1)
                {
                    return false;
                }
            }

            // Skipped only for major version 7 with a minor version below 5: 7.0 skips
            // SetWebSiteCtl, while 7.5, 6.x and 8.x call it.
            if (_dpsInstallationInfo.MajorVersion != 7 || _dpsInstallationInfo.MinorVersion >= 5) 
            {
                ret = _webServerProxy.SetWebSiteCtl();
                if (ret < 0)
                {
                    return false;
                }
            }
            return true;
        }

        public void UnInstall()
        {
        }        
    }
}
