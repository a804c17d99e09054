// Part of the stand-in for the site server: its WMI data, kept in one file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.ConfigurationManagement.IntegrationDevelopmentKit;

namespace sccmutilities
{
    /// <summary>
    /// The site's folder is the registry value HKLM\SOFTWARE\Microsoft\SMS\Identification,
    /// "Installation Directory"; its WMI data is site.xml there: a table per class, a row per
    /// instance and a column per property.
    /// </summary>
    internal static class SiteData
    {
        public static string Folder
        {
            get
            {
                var folder = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Installation Directory");
                if (string.IsNullOrEmpty(folder))
                    throw new InvalidOperationException("The site's Installation Directory is not in the registry.");
                return folder;
            }
        }

        static string FilePath => Path.Combine(Folder, "site.xml");

        public static DataSet Load()
        {
            var site = new DataSet("site");
            var filePath = FilePath;
            if (File.Exists(filePath))
                site.ReadXml(filePath);
            return site;
        }

        public static void Save(DataSet site)
        {
            site.WriteXml(FilePath, XmlWriteMode.WriteSchema);
        }

        public static IEnumerable<DataRow> Instances(DataSet site, string className)
        {
            return site.Tables.Contains(className) ? site.Tables[className].Rows.Cast<DataRow>().ToList() : new List<DataRow>();
        }

        public static DataRow Find(DataSet site, string className, string property, string value)
        {
            return Instances(site, className).FirstOrDefault(row => Convert.ToString(row[property]) == value);
        }

        public static void AddInstance(DataSet site, string className, IDictionary<string, string> properties)
        {
            var table = site.Tables.Contains(className) ? site.Tables[className] : site.Tables.Add(className);
            var row = table.NewRow();
            foreach (var property in properties)
                SetProperty(row, property.Key, property.Value);
            table.Rows.Add(row);
        }

        /// <summary>
        /// Sets a property of an instance, adding it to the class when the class lacks it.
        /// </summary>
        public static void SetProperty(DataRow instance, string property, string value)
        {
            if (!instance.Table.Columns.Contains(property))
                instance.Table.Columns.Add(property);
            instance[property] = value;
        }

        public static void DropClass(DataSet site, string className)
        {
            if (site.Tables.Contains(className))
                site.Tables.Remove(className);
        }
    }
}
