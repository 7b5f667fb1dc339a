// Stand-in for Microsoft.Web.Administration, IIS's configuration API, which is not served here.
// Not part of the product: it keeps only the members that Commands and IIS_Tools call, over the
// applicationHost.config file (%windir%\System32\inetsrv\config), the same XML that
// Commands.fill_remote_iis_domains reads. Certificate hashes are kept on the binding element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Loads applicationHost.config into an XDocument on the first read of Sites. Site and binding
    /// objects read and write that XML in place, but applications and virtual directories come back
    /// as detached copies, so setting PhysicalPath is never saved, unlike in IIS. Nothing reaches
    /// disk before CommitChanges.
    /// </summary>
    public enum SslFlags
    {
        None = 0,
        Sni = 1
    }

    public class ServerManager : IDisposable
    {
        private string path;
        private XDocument doc;
        private SiteCollection sites;

        public ServerManager()
            : this(Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "C:\\Windows", "System32", "inetsrv", "config", "applicationHost.config"))
        {
        }

        private ServerManager(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// This reads the remote file through the C$ administrative share, so it needs file access
        /// to that share and Windows installed under C:\Windows, unlike IIS's own OpenRemote, which
        /// opens the remote server's configuration system itself.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            return new ServerManager(@"\\" + serverName + @"\C$\Windows\System32\inetsrv\config\applicationHost.config");
        }

        public SiteCollection Sites
        {
            get
            {
                if (sites == null)
                {
                    doc = XDocument.Load(path);
                    sites = new SiteCollection(doc.Root.Element("system.applicationHost").Element("sites"));
                }
                return sites;
            }
        }

        public void CommitChanges()
        {
            if (doc != null)
                doc.Save(path);
        }

        //the loaded configuration is let go; a later Sites reads the file again
        public void Dispose()
        {
            doc = null;
            sites = null;
        }
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private XElement element;

        internal SiteCollection(XElement element)
        {
            this.element = element;
        }

        public Site this[string name]
        {
            get { return this.FirstOrDefault(s => s.Name == name); }
        }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            return Add(name, bindingInformation, physicalPath, certificateHash, "MY", SslFlags.None);
        }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash, string certificateStore, SslFlags sslFlags)
        {
            int id = element.Elements("site").Select(s => (int?)s.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            XElement site = new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings"));
            element.Add(site);
            Site res = new Site(site);
            Binding binding = res.Bindings.CreateElement();
            binding.Protocol = "https";
            binding.BindingInformation = bindingInformation;
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStore;
            binding.SslFlags = sslFlags;
            res.Bindings.Add(binding);
            return res;
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return element.Elements("site").Select(s => new Site(s)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site
    {
        private XElement element;

        internal Site(XElement element)
        {
            this.element = element;
            if (element.Element("bindings") == null)
                element.Add(new XElement("bindings"));
            Bindings = new BindingCollection(element.Element("bindings"));
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        public BindingCollection Bindings { get; private set; }

        public Dictionary<string, Application> Applications
        {
            get { return element.Elements("application").ToDictionary(a => (string)a.Attribute("path"), a => new Application(a)); }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Application
    {
        internal Application(XElement element)
        {
            VirtualDirectories = element.Elements("virtualDirectory").ToDictionary(v => (string)v.Attribute("path"),
                v => new VirtualDirectory { PhysicalPath = (string)v.Attribute("physicalPath") });
        }

        public Dictionary<string, VirtualDirectory> VirtualDirectories { get; private set; }
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private XElement element;

        internal BindingCollection(XElement element)
        {
            this.element = element;
        }

        public Binding CreateElement()
        {
            return new Binding(new XElement("binding"));
        }

        public void Add(Binding binding)
        {
            element.Add(binding.element);
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return element.Elements("binding").Select(b => new Binding(b)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Binding
    {
        internal XElement element;

        internal Binding(XElement element)
        {
            this.element = element;
        }

        public string Protocol
        {
            get { return (string)element.Attribute("protocol"); }
            set { element.SetAttributeValue("protocol", value); }
        }

        public string BindingInformation
        {
            get { return (string)element.Attribute("bindingInformation"); }
            set { element.SetAttributeValue("bindingInformation", value); }
        }

        public byte[] CertificateHash
        {
            get
            {
                string hash = (string)element.Attribute("certificateHash");
                if (string.IsNullOrEmpty(hash))
                    return null;
                return Enumerable.Range(0, hash.Length / 2).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray();
            }
            set { element.SetAttributeValue("certificateHash", value == null ? null : BitConverter.ToString(value).Replace("-", "")); }
        }

        public string CertificateStoreName
        {
            get { return (string)element.Attribute("certificateStoreName"); }
            set { element.SetAttributeValue("certificateStoreName", value); }
        }

        public SslFlags SslFlags
        {
            get { return (SslFlags)((int?)element.Attribute("sslFlags") ?? 0); }
            set { element.SetAttributeValue("sslFlags", (int)value); }
        }

        //ip:port of the binding information; a copy, as in IIS
        public IPEndPoint EndPoint
        {
            get
            {
                string[] parts = BindingInformation.Split(':');
                return new IPEndPoint(parts[0] == "*" || parts[0] == "" ? IPAddress.Any : IPAddress.Parse(parts[0]), Convert.ToInt32(parts[1]));
            }
        }
    }
}
