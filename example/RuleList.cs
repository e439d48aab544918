/*
 * Maps a Rules element with Rule children onto a list of host items keyed by GUID, and back.
 * Reading merges: a Rule whose GUID is already listed is updated in place and any other is added,
 * so items the XML does not mention stay.
 */
using System;
using System.Xml;
using TIPlugin;
using TrafInsp;

namespace ExampleFilter
{
	/// <summary>Один элемент списка: хост, за которым следит фильтр.
	/// </summary>
	public class Rule : XMLConfigItem
	{
		public string Host = "";
		public bool Enabled;
		public int Port;

		public Rule(Guid guid, XMLConfig owner)
			: base(guid, owner)
		{
		}

		public override string DisplayName()
		{
			return Host;
		}

		public override void SetDefault()
		{
			Enabled = true;
			Port = 80;
		}

		/// <summary>
		/// An absent attribute leaves the current value; a Port that is empty or not a number
		/// throws FormatException.
		/// </summary>
		protected override bool SetFromXML(XmlElement XmlNode)
		{
			XMLUtils.SetFromXMLAttr(XmlNode, "Host", ref Host);
			XMLUtils.SetFromXMLAttr(XmlNode, "Enabled", ref Enabled);
			XMLUtils.SetFromXMLAttr(XmlNode, "Port", ref Port);
			return true;
		}

		protected override void GetToXML(XmlElement XmlNode, object Param1, object Param2, ConfigAttrLevelType AttrLevel)
		{
			// The base writes the item's own attributes, among them the GUID that
			// RuleList.SetFromXML reads back.
			base.GetToXML(XmlNode, Param1, Param2, AttrLevel);
			XmlNode.SetAttribute("Host", Host);
			XmlNode.SetAttribute("Enabled", XMLUtils.BoolToAttr(Enabled));
			XmlNode.SetAttribute("Port", Port.ToString());
		}

		// The list lives in this assembly, not the library's, so it reaches the item through these.
		internal void Read(XmlElement XmlNode)
		{
			SetFromXML(XmlNode);
		}

		internal void Write(XmlElement XmlNode, ConfigAttrLevelType AttrLevel)
		{
			GetToXML(XmlNode, null, null, AttrLevel);
		}
	}

	/// <summary>Список хостов, файл Rules.xml.
	/// </summary>
	public class RuleList : XMLConfig
	{
		public RuleList(TIServicePlugin plugin)
			: base(plugin)
		{
		}

		public override string GetXMLElName()
		{
			return "Rules";
		}

		public override XMLConfigItem CreateItem(Guid guid)
		{
			return new Rule(guid, this);
		}

		protected override void SetFromXML(XmlElement XmlNode)
		{
			foreach (XmlElement el in XmlNode.SelectNodes("Rule"))
			{
				Guid guid = Guid.Empty;
				XMLUtils.SetFromXMLAttr(el, "GUID", ref guid);
				// A Rule without GUID never matches, so it is always added; e.g. loading Host c
				// and then Host d gives c, d.
				if (guid == Guid.Empty)
					guid = Guid.NewGuid();

				((Rule)(Contains(guid) ? this[guid] : Add(guid))).Read(el);
			}
		}

		protected override void GetToXML(XmlElement XmlNode, object Param1, object Param2, ConfigAttrLevelType AttrLevel)
		{
			// Items are written in the list's order with the caller's attribute level.
			foreach (Rule rule in this)
				rule.Write((XmlElement)XmlNode.AppendChild(XmlNode.OwnerDocument.CreateElement("Rule")), AttrLevel);
		}
	}
}
