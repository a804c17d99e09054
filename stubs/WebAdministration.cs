// Stands in for the web server's configuration library: the XML file
// <InstallPath>\config\applicationHost.config, where InstallPath is the registry value
// HKLM\Software\Microsoft\InetStp, "InstallPath". A section path is an element path and an
// element's attributes are its indexer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.ConfigurationManagement.IntegrationDevelopmentKit;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        readonly string _path;
        readonly XDocument _document;

        public ServerManager()
        {
            var installPath = IntegrationKitUtilities.GetSafeRegistryStringValue("HKEY_LOCAL_MACHINE", @"Software\Microsoft\InetStp", "InstallPath");
            _path = Path.Combine(installPath, "config", "applicationHost.config");
            _document = XDocument.Load(_path);
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document.Root);
        }

        public void CommitChanges()
        {
            _document.Save(_path);
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        /// <summary>
        /// The element at sectionPath, such as "system.applicationHost/sites"; missing elements are added.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            var element = _root;
            foreach (var name in sectionPath.Split('/'))
            {
                var child = element.Element(name);
                if (child == null)
                    element.Add(child = new XElement(name));
                element = child;
            }
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public object this[string attributeName]
        {
            // In this stub, attribute values come back as strings, or null when the attribute is
            // absent; Microsoft.Web.Administration returns them typed by the configuration schema,
            // such as a number for a site's id.
            get => (string) Element.Attribute(attributeName);
            set => Element.SetAttributeValue(attributeName, value);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    /// <summary>
    /// Enumerating throws once the collection has changed since the enumeration began.
    /// </summary>
    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public void Add(ConfigurationElement element)
        {
            if (this.Any(existing => existing["name"] != null && Equals(existing["name"], element["name"])))
                throw new InvalidOperationException($"An element named '{element["name"]}' already exists.");
            Element.Add(element.Element);
        }

        public void Remove(ConfigurationElement element)
        {
            element.Element.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            var children = Element.Elements().ToList();
            for (var index = 0; ; index++)
            {
                if (!children.SequenceEqual(Element.Elements()))
                    throw new InvalidOperationException("The collection was changed while it was enumerated.");
                if (index == children.Count)
                    yield break;
                yield return new ConfigurationElement(children[index]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
