// Stand-in for IIS's configuration API: the server, its sites, applications, bindings and
// application pools, read from and written to an applicationHost.config file of its own.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public class ServerManager : IDisposable
	{
		readonly XDocument document = XDocument.Load(ConfigPath);

		/// <summary>
		/// The file that APPHOST_CONFIG names, else applicationHost.config beside the program.
		/// </summary>
		internal static string ConfigPath
		{
			get { return Environment.GetEnvironmentVariable("APPHOST_CONFIG") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config"); }
		}

		XElement Host
		{
			get { return document.Root.Element("system.applicationHost"); }
		}

		public ConfigurationElementCollection<Site> Sites
		{
			get { return new ConfigurationElementCollection<Site>(Host.Element("sites"), "site", "name", e => new Site(e)); }
		}

		public ApplicationPoolCollection ApplicationPools
		{
			get { return new ApplicationPoolCollection(Host.Element("applicationPools")); }
		}

		public void CommitChanges()
		{
			document.Save(ConfigPath);
		}

		public void Dispose()
		{
		}
	}

	public class Site : ConfigurationElement
	{
		internal Site(XElement element) : base(element)
		{
		}

		public ApplicationCollection Applications
		{
			get { return new ApplicationCollection(Element); }
		}

		public ConfigurationElementCollection<Binding> Bindings
		{
			get { return new ConfigurationElementCollection<Binding>(Child(Element, "bindings"), "binding", null, e => new Binding(e)); }
		}

		/// <summary>
		/// Does nothing: there is no web server process here to start.
		/// </summary>
		public void Start()
		{
		}
	}

	public class ApplicationCollection : ConfigurationElementCollection<Application>
	{
		internal ApplicationCollection(XElement site) : base(site, "application", "path", e => new Application(e))
		{
		}

		public Application Add(string path, string physicalPath)
		{
			var application = CreateElement();
			application["path"] = path;
			application.Element.Add(new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
			return Add(application);
		}
	}

	public class Application : ConfigurationElement
	{
		internal Application(XElement element) : base(element)
		{
		}

		/// <summary>
		/// The application's own pool, else the one the sites' applicationDefaults give.
		/// </summary>
		public string ApplicationPoolName
		{
			get { return (string)Element.Attribute("applicationPool") ?? (string)Element.Parent.Parent.Element("applicationDefaults")?.Attribute("applicationPool"); }
			set { this["applicationPool"] = value; }
		}

		public Configuration GetWebConfiguration()
		{
			return new Configuration(Element.Document.Root, Element.Parent.Attribute("name").Value + this["path"]);
		}
	}

	public class ApplicationPoolCollection : ConfigurationElementCollection<ApplicationPool>
	{
		internal ApplicationPoolCollection(XElement applicationPools) : base(applicationPools, "add", "name", e => new ApplicationPool(e))
		{
		}

		public ApplicationPool Add(string name)
		{
			var pool = CreateElement();
			pool["name"] = name;
			return Add(pool);
		}
	}

	public class ApplicationPool : ConfigurationElement
	{
		internal ApplicationPool(XElement element) : base(element)
		{
		}

		public string Name
		{
			get { return (string)this["name"]; }
		}

		public string ManagedRuntimeVersion
		{
			get { return (string)this["managedRuntimeVersion"]; }
			set { this["managedRuntimeVersion"] = value; }
		}

		/// <summary>
		/// Does nothing: there is no worker process here to recycle.
		/// </summary>
		public void Recycle()
		{
		}
	}

	public class Binding : ConfigurationElement
	{
		internal Binding(XElement element) : base(element)
		{
		}

		public string Protocol
		{
			get { return (string)this["protocol"]; }
			set { this["protocol"] = value; }
		}

		public string BindingInformation
		{
			get { return (string)this["bindingInformation"]; }
			set { this["bindingInformation"] = value; }
		}

		/// <summary>
		/// Null until the binding's AddSslCertificate method has run.
		/// </summary>
		public string CertificateHash
		{
			get { return (string)this["certificateHash"]; }
		}

		public ConfigurationMethodCollection Methods
		{
			get { return new ConfigurationMethodCollection(this); }
		}
	}
}
