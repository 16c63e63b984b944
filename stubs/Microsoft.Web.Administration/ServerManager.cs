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
    public class ServerManager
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

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement _sites;

        internal SiteCollection(XElement sites)
        {
            _sites = sites;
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
            int id = _sites.Elements("site").Select(site => (int)site.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
            XElement element = new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings", new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:" + port + ":"))));
            _sites.Add(element);
            return new Site(element);
        }

        public void Remove(Site site)
        {
            site.Element.Remove();
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _sites.Elements("site").Select(site => new Site(site)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site
    {
        internal Site(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public string Name
        {
            get { return (string)Element.Attribute("name"); }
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
            get { return new ApplicationDefaults(ServerManager.Child(Element, "applicationDefaults")); }
        }
    }

    public class ApplicationDefaults
    {
        private readonly XElement _element;

        internal ApplicationDefaults(XElement element)
        {
            _element = element;
        }

        public string ApplicationPoolName
        {
            get { return (string)_element.Attribute("applicationPool"); }
            set { _element.SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationCollection : IEnumerable<Application>
    {
        private readonly XElement _site;

        internal ApplicationCollection(XElement site)
        {
            _site = site;
        }

        /// <summary>
        /// An application at that path of the site, with its root virtual directory.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            XElement element = new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            _site.Add(element);
            return new Application(element);
        }

        public IEnumerator<Application> GetEnumerator()
        {
            return _site.Elements("application").Select(application => new Application(application)).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Application
    {
        private readonly XElement _element;

        internal Application(XElement element)
        {
            _element = element;
        }

        public string Path
        {
            get { return (string)_element.Attribute("path"); }
        }

        public string ApplicationPoolName
        {
            get { return (string)_element.Attribute("applicationPool"); }
            set { _element.SetAttributeValue("applicationPool", value); }
        }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement _bindings;

        internal BindingCollection(XElement bindings)
        {
            _bindings = bindings;
        }

        /// <summary>
        /// An https binding ("address:port:host") to the certificate with that hash in that store.
        /// </summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            XElement element = new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation),
                new XAttribute("certificateHash", BitConverter.ToString(certificateHash).Replace("-", "")), new XAttribute("certificateStoreName", certificateStoreName));
            _bindings.Add(element);
            return new Binding(element);
        }

        public void Remove(Binding binding)
        {
            binding.Element.Remove();
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return _bindings.Elements("binding").Select(binding => new Binding(binding)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Binding
    {
        internal Binding(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public string Protocol
        {
            get { return (string)Element.Attribute("protocol"); }
        }

        /// <summary>
        /// From the binding information "address:port:host"; "*" is every address.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                string[] parts = ((string)Element.Attribute("bindingInformation")).Split(':');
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
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationSection
    {
        private readonly XElement _element;

        internal ConfigurationSection(XElement element)
        {
            _element = element;
        }

        public object this[string attributeName]
        {
            get { return (string)_element.Attribute(attributeName); }
            set { _element.SetAttributeValue(attributeName, value); }
        }
    }
}
