// Stands in for the site server's proxy: discovery records go to the site's inbox and instances
// to its WMI data (see SiteData); the server, database and password are not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace sccmutilities
{
    public class SCCMProxy
    {
        public SCCMProxy()
        {
        }

        public SCCMProxy(string server, string database, SecureString password)
        {
        }

        static string DiscoveryInbox => Directory.CreateDirectory(Path.Combine(SiteData.Folder, "inboxes", "ddm.box")).FullName;

        /// <summary>
        /// Copies the discovery record at ddrPath into the site's discovery inbox.
        /// </summary>
        public void CreateOobConfigObjectInfo(string userName, string userPIN, bool skipChecks, string ddrPath, out string errorString)
        {
            errorString = string.Empty;
            var record = new FileInfo(ddrPath);
            if (!record.Exists || record.Length == 0)
            {
                errorString = $"The discovery record {ddrPath} is missing or empty.";
                return;
            }
            record.CopyTo(Path.Combine(DiscoveryInbox, record.Name), true);
        }

        public void CreateNewDummyiDRACDDR()
        {
            File.WriteAllLines(Path.Combine(DiscoveryInbox, "DummyiDRAC.DDR"),
                new[] { "Name=Dummy iDRAC", "ResourceType=System", "Created=" + DateTime.UtcNow.ToString("s") });
        }

        /// <summary>
        /// Sets the membership rule of the licensing collection; "" on success, else why not.
        /// </summary>
        public static string UpdateCollectionMembershipRuleForLicensing()
        {
            try
            {
                var site = SiteData.Load();
                var collection = SiteData.Instances(site, "SMS_Collection").FirstOrDefault(row => Convert.ToString(row["Name"]).Contains("Licens"));
                if (collection == null)
                    return "The licensing collection was not found.";
                SiteData.SetProperty(collection, "MembershipRule",
                    "select * from SMS_R_System where SMS_R_System.ResourceId in (select ResourceId from Dell_LicenseCredentials)");
                SiteData.Save(site);
                return string.Empty;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Writes the one Dell_LicenseCredentials instance; false when the site data can't be written.
        /// </summary>
        public static bool CreateWSManLicensingCredentials(bool update, string siteServer, string siteCode, string userName, string userPIN,
            string https, string webServicePort, string webConsolePort, string useCurrentUser, string licenseServerLocation)
        {
            try
            {
                var site = SiteData.Load();
                SiteData.DropClass(site, "Dell_LicenseCredentials");
                SiteData.AddInstance(site, "Dell_LicenseCredentials", new Dictionary<string, string>
                {
                    { "SiteServer", siteServer }, { "SiteCode", siteCode }, { "UserName", userName }, { "UserPIN", userPIN },
                    { "Https", https }, { "WebServicePort", webServicePort }, { "WebConsolePort", webConsolePort },
                    { "UseCurrentUser", useCurrentUser }, { "LicenseServerLocation", licenseServerLocation }
                });
                SiteData.Save(site);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string getCollectionIDFromCollName(string server, string database, SecureString password, string collectionName, out string errorString)
        {
            errorString = string.Empty;
            try
            {
                var collection = SiteData.Find(SiteData.Load(), "SMS_Collection", "Name", collectionName);
                if (collection != null)
                    return Convert.ToString(collection["CollectionID"]);
                errorString = $"The collection {collectionName} was not found.";
            }
            catch (Exception exception)
            {
                errorString = exception.Message;
            }
            return string.Empty;
        }

        public static void deleteCollection(string server, string database, SecureString password, string collectionId, out string errorString)
        {
            errorString = string.Empty;
            try
            {
                var site = SiteData.Load();
                var collection = SiteData.Find(site, "SMS_Collection", "CollectionID", collectionId);
                if (collection == null)
                {
                    errorString = $"The collection with ID {collectionId} was not found.";
                    return;
                }
                collection.Table.Rows.Remove(collection);
                SiteData.Save(site);
            }
            catch (Exception exception)
            {
                errorString = exception.Message;
            }
        }
    }
}
