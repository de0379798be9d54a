// Stand-in for gconf-sharp (GConf.Client and GConf.NoSuchKeyException), which Debian no longer
// ships and no package registry serves. It keeps the keys the program sets in
// $XDG_CONFIG_HOME/welvavia/gconf.xml (~/.config/welvavia/gconf.xml), each with its value type,
// so a value reads back as the string, int, bool or double it was set as.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GConf
{
	/// <summary>
	/// Thrown by Client.Get for a key that was never set.
	/// </summary>
	public class NoSuchKeyException : Exception
	{
		public NoSuchKeyException(string key)
			: base("No such key: " + key)
		{
		}
	}

	/// <summary>
	/// All clients of the process share one store, as GConf clients share the GConf daemon: a
	/// value set through one client is seen by every other and is never lost when another
	/// client writes the file.
	/// </summary>
	public class Client
	{
		private static readonly string storePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welvavia", "gconf.xml");
		private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

		/// <summary>
		/// Loads the store file, if there is one.
		/// </summary>
		public Client()
		{
			lock (values)
			{
				if (!File.Exists(storePath))
				{
					return;
				}
				foreach (XElement entry in XDocument.Load(storePath).Root.Elements("entry"))
				{
					Type type = Type.GetType((string)entry.Attribute("type"));
					values[(string)entry.Attribute("key")] = Convert.ChangeType((string)entry.Attribute("value"), type, CultureInfo.InvariantCulture);
				}
			}
		}

		public object Get(string key)
		{
			lock (values)
			{
				object value;
				if (!values.TryGetValue(key, out value))
				{
					throw new NoSuchKeyException(key);
				}
				return value;
			}
		}

		/// <summary>
		/// Stores the value and writes the store file.
		/// </summary>
		public void Set(string key, object value)
		{
			lock (values)
			{
				values[key] = value;
				Directory.CreateDirectory(Path.GetDirectoryName(storePath));
				new XDocument(new XElement("gconf", values.Select(entry => new XElement("entry",
					new XAttribute("key", entry.Key),
					new XAttribute("type", entry.Value.GetType().FullName),
					new XAttribute("value", Convert.ToString(entry.Value, CultureInfo.InvariantCulture)))))).Save(storePath);
			}
		}
	}
}
