// Stand-in for IIS's configuration API: configuration elements, collections and methods over the
// XML of applicationHost.config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public class ConfigurationElement
	{
		internal readonly XElement Element;

		internal ConfigurationElement(XElement element)
		{
			Element = element;
		}

		public object this[string name]
		{
			get { return GetAttributeValue(name); }
			set { SetAttributeValue(name, value); }
		}

		/// <summary>
		/// Returns the attribute's text, or null when it is absent; the real IIS API returns values
		/// typed by its schema (bool, integer and so on) and throws for an attribute name the
		/// schema does not define.
		/// </summary>
		public object GetAttributeValue(string name)
		{
			return (string)Element.Attribute(name);
		}

		public void SetAttributeValue(string name, object value)
		{
			Element.SetAttributeValue(name, value);
		}

		public ConfigurationElementCollection<ConfigurationElement> GetCollection(string name)
		{
			return new ConfigurationElementCollection<ConfigurationElement>(Child(Element, name), "add", null, e => new ConfigurationElement(e));
		}

		internal static XElement Child(XElement parent, string name)
		{
			var child = parent.Element(name);
			if (child == null)
			{
				child = new XElement(name);
				parent.Add(child);
			}

			return child;
		}
	}

	/// <summary>
	/// The child elements of one tag under a parent element; a look-up by key that finds nothing gives null.
	/// </summary>
	public class ConfigurationElementCollection<T> : IEnumerable<T> where T : ConfigurationElement
	{
		readonly XElement parent;
		readonly string tag;
		readonly string key;
		readonly Func<XElement, T> wrap;

		internal ConfigurationElementCollection(XElement parent, string tag, string key, Func<XElement, T> wrap)
		{
			this.parent = parent;
			this.tag = tag;
			this.key = key;
			this.wrap = wrap;
		}

		public int Count
		{
			get { return parent.Elements(tag).Count(); }
		}

		public T this[int index]
		{
			get { return wrap(parent.Elements(tag).ElementAt(index)); }
		}

		public T this[string keyValue]
		{
			get { return this.FirstOrDefault(e => (string)e.Element.Attribute(key) == keyValue); }
		}

		public T CreateElement()
		{
			return wrap(new XElement(tag));
		}

		public T Add(T element)
		{
			parent.Add(element.Element);
			return element;
		}

		public void AddAt(int index, T element)
		{
			if (index < Count)
			{
				parent.Elements(tag).ElementAt(index).AddBeforeSelf(element.Element);
			}
			else
			{
				Add(element);
			}
		}

		public void Remove(T element)
		{
			element.Element.Remove();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return parent.Elements(tag).Select(wrap).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// The configuration of one path, kept in applicationHost.config under its location element.
	/// </summary>
	public class Configuration
	{
		readonly XElement location;

		internal Configuration(XElement root, string path)
		{
			location = root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == path);
			if (location == null)
			{
				location = new XElement("location", new XAttribute("path", path));
				root.Add(location);
			}
		}

		public ConfigurationElement GetSection(string sectionPath)
		{
			// Each missing element along the section path is created here, so any path yields a
			// section; the real API throws for a section its schema does not define.
			return new ConfigurationElement(sectionPath.Split('/').Aggregate(location, ConfigurationElement.Child));
		}
	}

	/// <summary>
	/// A method of a configuration element that acts at once, without CommitChanges; only a binding's
	/// AddSslCertificate is known.
	/// </summary>
	public class ConfigurationMethodCollection
	{
		readonly Binding binding;

		internal ConfigurationMethodCollection(Binding binding)
		{
			this.binding = binding;
		}

		public ConfigurationMethod this[string name]
		{
			get { return name == "AddSslCertificate" ? new ConfigurationMethod(binding) : null; }
		}
	}

	public class ConfigurationMethod
	{
		readonly Binding binding;

		internal ConfigurationMethod(Binding binding)
		{
			this.binding = binding;
		}

		public ConfigurationMethodInstance CreateInstance()
		{
			return new ConfigurationMethodInstance(binding);
		}
	}

	public class ConfigurationMethodInstance
	{
		readonly Binding binding;

		internal ConfigurationMethodInstance(Binding binding)
		{
			this.binding = binding;
		}

		public ConfigurationElement Input { get; } = new ConfigurationElement(new XElement("input"));

		/// <summary>
		/// Writes the input's attributes (certificateHash, certificateStoreName) onto the binding and
		/// saves the file.
		/// </summary>
		public void Execute()
		{
			foreach (var attribute in Input.Element.Attributes())
			{
				binding.SetAttributeValue(attribute.Name.LocalName, attribute.Value);
			}

			binding.Element.Document.Save(ServerManager.ConfigPath);
		}
	}
}
