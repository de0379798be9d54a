using System.Xml;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// The &lt;param name="..." value="..."/&gt; entries of the network files and the text of
	/// the license elements.
	/// </summary>
	public static class XmlIO
	{
		/// <summary>
		/// Appends &lt;param name="name" value="value"/&gt; to parent. Readers find it with
		/// "param[@name='name']/@value".
		/// </summary>
		public static void AddParam(XmlElement parent, string name, string value)
		{
			XmlElement param = parent.OwnerDocument.CreateElement("param");
			param.SetAttribute("name", name);
			param.SetAttribute("value", value);
			parent.AppendChild(param);
		}

		/// <summary>
		/// The value attribute of a param entry, otherwise the text inside the element, such as
		/// "430" for &lt;id&gt;430&lt;/id&gt; (empty for an empty element).
		/// </summary>
		public static string GetXMLNodeValue(XmlNode node)
		{
			XmlAttribute value = node.Attributes["value"];
			return value != null ? value.Value : node.InnerText;
		}
	}
}
