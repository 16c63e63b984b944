// Stand-in for Microsoft.Web.Administration, IIS's configuration API (IIS is a host these machines
// lack). It keeps sites, bindings, applications and configuration sections in an
// applicationHost.config-style XML file named by the IIS_APPLICATIONHOST_CONFIG environment
// variable, so what one ServerManager commits the next one reads. Only the members the web service
// (002) and the installer actions (005) call are here, and Applications.Add, with which the
// installer's example does Windows Installer's own part: the web application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public const string ConfigFileVariable = "IIS_APPLICATIONHOST_CONFIG";

        private readonly string _file = Environment.GetEnvironmentVariable(ConfigFileVariable);
        private readonly XDocument _document;

        public ServerManager()
        {
            _document = !string.IsNullOrEmpty(_file) && File.Exists(_file)
                ? XDocument.Load(_file)
                : new XDocument(new XElement("configuration"));
            Sites = new SiteCollection(Child(Child(_document.Root, "system.applicationHost"), "sites"));
        }

        public SiteCollection Sites { get; private set; }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document.Root);
        }

        public void CommitChanges()
        {
            if (string.IsNullOrEmpty(_file))
                throw new InvalidOperationException("No IIS configuration file: set " + ConfigFileVariable);
            _document.Save(_file);
        }

        /// <summary>
        /// Nothing to release: the file is read whole when the manager is made.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// The child element of that name, made when it is missing.
        /// </summary>
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    /// <summary>
    /// One element of the configuration file.
    /// </summary>
    public abstract class ConfigurationElement
    {
        internal XElement Element { get; set; }

        protected string Attribute(string name)
        {
            return (string)Element.Attribute(name);
        }
    }

    /// <summary>
    /// The child elements of one name below a parent element.
    /// </summary>
    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement, new()
    {
        private readonly XElement _parent;
        private readonly string _name;

        internal ConfigurationElementCollectionBase(XElement parent, string name)
        {
            _parent = parent;
            _name = name;
        }

        protected T Add(XElement element)
        {
            _parent.Add(element);
            return new T { Element = element };
        }

        public void Remove(T item)
        {
            item.Element.Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _parent.Elements(_name).Select(element => new T { Element = element }).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site")
        {
        }

        public Site this[string name]
        {
            get { return this.FirstOrDefault(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// A site with its root application and an http binding on the port for all addresses.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            int id = this.Select(site => int.Parse(site.Id)).DefaultIfEmpty(0).Max() + 1;
            Site created = Add(new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("bindings", new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:" + port + ":")))));
            created.Applications.Add("/", physicalPath);
            return created;
        }
    }

    public class Site : ConfigurationElement
    {
        public string Name
        {
            get { return Attribute("name"); }
        }

        internal string Id
        {
            get { return Attribute("id"); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(ServerManager.Child(Element, "bindings")); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public ApplicationDefaults ApplicationDefaults
        {
            get { return new ApplicationDefaults { Element = ServerManager.Child(Element, "applicationDefaults") }; }
        }
    }

    public class ApplicationDefaults : ConfigurationElement
    {
        public string ApplicationPoolName
        {
            get { return Attribute("applicationPool"); }
            set { Element.SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement site) : base(site, "application")
        {
        }

        /// <summary>
        /// An application at that path of the site, with its root virtual directory.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            return Add(new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))));
        }
    }

    public class Application : ApplicationDefaults
    {
        public string Path
        {
            get { return Attribute("path"); }
        }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement bindings) : base(bindings, "binding")
        {
        }

        /// <summary>
        /// An https binding ("address:port:host") to the certificate with that hash in that store.
        /// </summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            return Add(new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation),
                new XAttribute("certificateHash", BitConverter.ToString(certificateHash).Replace("-", "")), new XAttribute("certificateStoreName", certificateStoreName)));
        }
    }

    public class Binding : ConfigurationElement
    {
        public string Protocol
        {
            get { return Attribute("protocol"); }
        }

        /// <summary>
        /// From the binding information "address:port:host"; "*" is every address.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                string[] parts = Attribute("bindingInformation").Split(':');
                return new IPEndPoint(parts[0] == "*" ? IPAddress.Any : IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            }
        }
    }

    public class Configuration
    {
        private readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        /// <summary>
        /// The section at that path ("system.webServer/security/access") inside the location
        /// element for that location path, each made when missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement element = _root.Elements("location").FirstOrDefault(location => (string)location.Attribute("path") == locationPath);
            if (element == null)
            {
                element = new XElement("location", new XAttribute("path", locationPath));
                _root.Add(element);
            }
            foreach (string name in sectionPath.Split('/'))
                element = ServerManager.Child(element, name);
            return new ConfigurationSection { Element = element };
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        public object this[string attributeName]
        {
            get { return Attribute(attributeName); }
            set { Element.SetAttributeValue(attributeName, value); }
        }
    }
}
