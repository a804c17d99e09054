// Part of the stand-in for the site server: installs components into its WMI data and reads and
// drops its classes (see SiteData).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.ConfigurationManagement.IntegrationDevelopmentKit;
using sccmutilities;

namespace utils
{
    public class SccmObjectInstaller
    {
        /// <summary>
        /// Merges the file's instances into the site, names the component after the file's root
        /// element and logs one line in logDir; 0, or 1 when the file can't be read or installed.
        /// </summary>
        public int InstallComponentsFromXmlFile(string xmlFile, string logDir, out string componentName)
        {
            componentName = string.Empty;
            try
            {
                var component = new DataSet();
                component.ReadXml(xmlFile);
                componentName = component.DataSetName;
                var site = SiteData.Load();
                site.Merge(component, false, MissingSchemaAction.Add);
                SiteData.Save(site);
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "SccmObjectInstaller.log"),
                    $"{DateTime.Now:s} installed {componentName} from {xmlFile}{Environment.NewLine}");
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public List<string> GetListSMSProvider()
        {
            return SiteData.Instances(SiteData.Load(), "SMS_ProviderLocation").Select(provider => Convert.ToString(provider["Machine"])).ToList();
        }

        /// <summary>
        /// Counts the providers whose namespace is not the site's own, root\sms\site_&lt;Site Code&gt;.
        /// </summary>
        public int CountFaultySMSProvider()
        {
            var siteNamespace = "site_" + IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Code");
            return SiteData.Instances(SiteData.Load(), "SMS_ProviderLocation")
                .Count(provider => !Convert.ToString(provider["NamespacePath"]).EndsWith(siteNamespace, StringComparison.OrdinalIgnoreCase));
        }

        public void DeleteDellWMIClasses(string projectName)
        {
            var site = SiteData.Load();
            DropClasses(site, site.Tables.Cast<DataTable>().Select(table => table.TableName).Where(name => name.Contains(projectName)).ToList());
        }

        public void DeleteDellSMSProviderWMIClass(string[] classes)
        {
            DropClasses(SiteData.Load(), classes);
        }

        static void DropClasses(DataSet site, IEnumerable<string> classes)
        {
            foreach (var className in classes)
                SiteData.DropClass(site, className);
            SiteData.Save(site);
        }
    }
}
