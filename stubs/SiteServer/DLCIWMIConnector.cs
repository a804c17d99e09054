// Part of the stand-in for the site server: creates instances in its WMI data (see SiteData);
// the site server's name is not used.
using System.Collections.Generic;
using System.Linq;
using System.Management;
using sccmutilities;

namespace utils
{
    public class DLCIWMIConnector
    {
        public DLCIWMIConnector(string siteServer)
        {
        }

        public void CreateInstance(string className, Dictionary<string, KeyValuePair<string, CimType>> properties)
        {
            var site = SiteData.Load();
            SiteData.AddInstance(site, className, properties.ToDictionary(property => property.Key, property => property.Value.Key));
            SiteData.Save(site);
        }
    }
}
