// Part of the stand-in for the site server: backs up and restores its WMI data (see SiteData).
using System.Data;

namespace sccmutilities
{
    public class WMIDataManagement
    {
        /// <summary>
        /// Writes every class of the site to filePath; a bad path throws.
        /// </summary>
        public void BackupWMIData(string filePath)
        {
            SiteData.Load().WriteXml(filePath, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Puts each class of the backup back into the site in place of its current instances.
        /// </summary>
        public void RestoreWMIData(string filePath)
        {
            var backup = new DataSet();
            backup.ReadXml(filePath);
            var site = SiteData.Load();
            foreach (DataTable table in backup.Tables)
                SiteData.DropClass(site, table.TableName);
            site.Merge(backup);
            SiteData.Save(site);
        }
    }
}
