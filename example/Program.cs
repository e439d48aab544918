/*
 * Drives the plug-in from the command line as the service would. It initializes the plug-in over a
 * COM-wrapped TIService and prints its info. It then replaces the host list with the given XML
 * file, prints and saves that list, runs every proxy phase once, and prints the flags and the
 * collected log.
 */
using System;
using System.IO;
using System.Xml;
using ServiceStandIn;
using TrafInsp;

namespace ExampleFilter
{
	/// <summary>Does the service's part: loads the example plug-in, reads its info, updates, reads
	/// and saves its list through the admin API, runs each proxy phase, stops it and prints the log.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// Returns 2 when the folder or the list file is not given; a third argument that is
			// not a number makes Int32.Parse throw.
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: ExampleFilter <config folder> <list xml file> [status code]");
				return 2;
			}
			int statusCode = (args.Length > 2) ? Int32.Parse(args[2]) : 200;
			// The folder must exist before Init, since Rules.xml is loaded from and saved to it.
			Directory.CreateDirectory(args[0]);

			TIService service = new TIService(args[0]);
			ExamplePlugin plugin = new ExamplePlugin();
			plugin.Init((ITIService)ComObject.Wrap(service), AppDomain.CurrentDomain.BaseDirectory);

			XmlElement info = new XmlDocument().CreateElement("PlugIn");
			plugin.GetXMLInfo(TXMLReqTypes.XMLReq_Main, new XMLElement(info));
			Console.WriteLine("Info: " + info.OuterXml);

			IBasicAdmin admin = (IBasicAdmin)((ITIPlugIn)plugin).GetPluginAPI();
			// Root plus ClearExistingItems replaces the whole list, and a file whose root is not
			// Rules makes UpdateList2 throw.
			admin.UpdateList2(ExamplePlugin.RulesListID, File.ReadAllText(args[1]),
				ConfigUpdateOptions.ConfigUpdate_Root | ConfigUpdateOptions.ConfigUpdate_ClearExistingItems);
			int totalRows = 0;
			Console.WriteLine("List: " + admin.GetList2(ExamplePlugin.RulesListID, null, null, null, default(APISortType),
				ConfigAttrLevelType.conf_AttrLevelNormal, 0, 0, ref totalRows));
			// A null path saves into the config folder as Rules.xml.
			admin.SaveList(ExamplePlugin.RulesListID, null);

			foreach (TProxyFilterHandlerType handlerType in Enum.GetValues(typeof(TProxyFilterHandlerType)))
			{
				bool dataRequest = false, clearRequest = false;
				string blockMessage = null;
				plugin.CheckContent(ComObject.Wrap(new ProxySession(statusCode)), "text/html", handlerType,
					ref dataRequest, ref clearRequest, ref blockMessage);
				Console.WriteLine("{0}: DataRequest={1} ClearRequest={2}", handlerType, dataRequest, clearRequest);
			}

			// Stop comes first: anything logged after it is dropped, but service.Log is still read
			// directly.
			plugin.Stop();
			foreach (LogEntry entry in service.Log)
				Console.WriteLine("Log kind {0}, category {1}, id {2}: {3}", entry.Kind, entry.Category, entry.Id, entry.Text);
			return 0;
		}
	}
}
