/*
 * Exercises the plug-in library end to end through ExamplePlugin and the TIService from
 * ServiceStandIn: start and stop, logging, the info XML, the admin list API, loading and saving
 * Rules.xml, and dispatch of proxy phases. xUnit builds a new instance for each test, so every
 * test gets its own temporary folder, service and plug-in, and Dispose deletes the folder. Tests
 * that need the service call Start first; a few use Info or the list without it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using ExampleFilter;
using ServiceStandIn;
using TrafInsp;
using Xunit;
using EventType = TIPlugin.TIServicePlugin.EventType;

namespace TIPlugin.Tests
{
	/// <summary>The jobs of the library, run through the example's plug-in in the service stand-in.
	/// </summary>
	public class PluginTests : IDisposable
	{
		/// <summary>
		/// Flags 1 and 8 together: replace the list rather than add to it.
		/// </summary>
		const ConfigUpdateOptions RootAndClear = ConfigUpdateOptions.ConfigUpdate_Root | ConfigUpdateOptions.ConfigUpdate_ClearExistingItems;
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly TIService service;
		readonly ExamplePlugin plugin = new ExamplePlugin();

		public PluginTests()
		{
			Directory.CreateDirectory(folder);
			service = new TIService(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// The plug-in gets the service only as a COM object; Init must return true.
		/// </summary>
		object Start(ExamplePlugin target)
		{
			object com = ComObject.Wrap(service);
			Assert.True(target.Init((ITIService)com, folder));
			return com;
		}

		string RulesFile
		{
			get { return Path.Combine(folder, "Rules.xml"); }
		}

		IBasicAdmin Admin
		{
			get { return (IBasicAdmin)((ITIPlugIn)plugin).GetPluginAPI(); }
		}

		/// <summary>
		/// These Rules carry no GUID, so every update adds new items; hosts go into the attribute
		/// unescaped.
		/// </summary>
		static string Xml(params string[] hosts)
		{
			return "<Rules>" + String.Concat(hosts.Select(h => "<Rule Host=\"" + h + "\"/>")) + "</Rules>";
		}

		string[] Hosts()
		{
			return plugin.Rules.Cast<Rule>().Select(r => r.Host).ToArray();
		}

		XmlElement Info(TXMLReqTypes request)
		{
			XmlElement node = new XmlDocument().CreateElement("PlugIn");
			plugin.GetXMLInfo(request, new XMLElement(node));
			return node;
		}

		Tuple<bool, bool> Check(TProxyFilterHandlerType handlerType, int statusCode)
		{
			bool dataRequest = false, clearRequest = false;
			string blockMessage = null;
			plugin.CheckContent(ComObject.Wrap(new ProxySession(statusCode)), "text/html", handlerType,
				ref dataRequest, ref clearRequest, ref blockMessage);
			return Tuple.Create(dataRequest, clearRequest);
		}

		/// <summary>
		/// GetIUnknownForObject adds a reference and Release drops it and returns the remaining
		/// count, so the result is the number of references held on the object, e.g. 0 once the
		/// plug-in has let the service go.
		/// </summary>
		static int References(object obj)
		{
			return Marshal.Release(Marshal.GetIUnknownForObject(obj));
		}

		[Fact]
		public void StopReleasesTheServiceAndDropsLaterMessages()
		{
			Start(plugin);
			Assert.True(Marshal.IsComObject(plugin.tiService));
			Assert.NotEqual(0, References(service));

			// Stop must release the COM reference, clear tiService and make LogMessage do nothing.
			plugin.Stop();
			Assert.Null(plugin.tiService);
			Assert.Equal(0, References(service));
			int count = service.Log.Count;
			plugin.LogMessage("after stop", EventType.loError);
			Assert.Equal(count, service.Log.Count);
		}

		[Fact]
		public void LogMessageWritesTheNameAndKindAndShorterFormsUseTheDefaults()
		{
			Start(plugin);
			service.Log.Clear();
			foreach (EventType eventType in new[] { EventType.loInfo, EventType.loWarning, EventType.loError, EventType.loFailure, EventType.loSuccess })
				plugin.LogMessage("text", eventType, 7, 9);
			// The five event types map to kinds 1 to 5 in this order, and every text gets the
			// prefix [ExampleFilter].
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, service.Log.Select(e => e.Kind));
			Assert.All(service.Log, e => Assert.Equal("[ExampleFilter] text 7 9", e.Text + " " + e.Category + " " + e.Id));

			service.Log.Clear();
			plugin.LogMessage("id", EventType.loInfo, 9);
			plugin.LogMessage("none", EventType.loInfo);
			// The three-argument form puts its number in Id with Category 0; the two-argument form
			// gives Category 0, Id 1.
			Assert.Equal(new[] { "0 9", "0 1" }, service.Log.Select(e => e.Category + " " + e.Id));
		}

		[Fact]
		public void GetXMLInfoWritesTheAssemblysInfo()
		{
			Start(plugin);
			XmlElement node = Info(TXMLReqTypes.XMLReq_Main);
			Assert.Equal(RuntimeEnvironment.GetSystemVersion(), node.GetAttribute("Framework"));
			Assert.Equal("Example proxy filter: a list of watched hosts", node.GetAttribute("Description"));
			Assert.Equal(typeof(ExamplePlugin).Assembly.GetName().Version.ToString(), node.GetAttribute("PlugInVer"));
			Assert.Equal("Copyright (c) the TIPlugin developers", node.GetAttribute("PlugInLegalCopyright"));
			// Without an error or an admin extension these attributes are left out.
			Assert.False(node.HasAttribute("ErrorInfo"));
			Assert.False(node.HasAttribute("AdminExtGUID"));
		}

		[Fact]
		public void GetXMLInfoWritesTheErrorAndTheAdminExtensionOnlyWhenBothAreSet()
		{
			Guid adminGUID = Guid.NewGuid();
			plugin.errorInfo = "broken";
			// No Start is needed; the private fields are set by reflection.
			typeof(TIServicePlugin).GetField("adminGUID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, adminGUID);
			XmlElement node = Info(TXMLReqTypes.XMLReq_Main);
			Assert.Equal("broken", node.GetAttribute("ErrorInfo"));
			// With only the GUID set, neither admin extension attribute is written.
			Assert.False(node.HasAttribute("AdminExtGUID") || node.HasAttribute("AdminExtFileName"));

			typeof(TIServicePlugin).GetField("adminFileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, "Admin.dll");
			node = Info(TXMLReqTypes.XMLReq_Main);
			Assert.Equal("{" + adminGUID + "}", node.GetAttribute("AdminExtGUID"));
			Assert.Equal("Admin.dll", node.GetAttribute("AdminExtFileName"));

			// Request types other than XMLReq_Main write nothing.
			Assert.False(Info((TXMLReqTypes)1).HasAttributes);
		}

		[Fact]
		public void AdminUpdatesReadsAndSavesTheList()
		{
			Start(plugin);
			Admin.UpdateList2(ExamplePlugin.RulesListID, Xml("a", "b"), RootAndClear);
			Admin.UpdateList2(ExamplePlugin.RulesListID, Xml("c"), RootAndClear);
			// The second replacing update drops a and b.
			Assert.Equal(new[] { "c" }, Hosts());
			Admin.UpdateList(ExamplePlugin.RulesListID, Xml("d"));
			Assert.Equal(new[] { "c", "d" }, Hosts());

			int totalRows = 5;
			XmlDocument list = new XmlDocument();
			list.LoadXml((string)Admin.GetList2(ExamplePlugin.RulesListID, null, null, null, default(APISortType),
				ConfigAttrLevelType.conf_AttrLevelNormal, 1, 1, ref totalRows));
			// Limit 1 and offset 1 still return both items, and TotalRows comes back 0.
			Assert.Equal(0, totalRows);
			Assert.Equal(new[] { "c", "d" }, list.SelectNodes("/Rules/Rule/@Host").Cast<XmlNode>().Select(a => a.Value));
			// An unknown attribute level writes the root without items.
			Assert.Equal("<Rules />", Admin.GetList2(ExamplePlugin.RulesListID, null, null, null, default(APISortType),
				(ConfigAttrLevelType)99, 0, 0, ref totalRows));

			Admin.SaveList(ExamplePlugin.RulesListID, null);
			list.Load(RulesFile);
			Assert.Equal(2, list.SelectNodes("/Rules/Rule").Count);
		}

		[Fact]
		public void AdminRefusesAnUnknownListAndAnotherRoot()
		{
			Start(plugin);
			Admin.UpdateList(ExamplePlugin.RulesListID, Xml("a"));
			// An ID that GetConfigList maps to null is refused with its number in the message.
			Assert.Equal("Unknown config list 7", Assert.Throws<Exception>(() => Admin.UpdateList((APIListType)7, Xml("b"))).Message);

			Exception e = Assert.Throws<Exception>(() => Admin.UpdateList2(ExamplePlugin.RulesListID, "<Other><Rule Host=\"b\"/></Other>", RootAndClear));
			Assert.EndsWith(" Rules", e.Message);
			// Even with ClearExistingItems, the refused update leaves the list as it was.
			Assert.Equal(new[] { "a" }, Hosts());
		}

		[Fact]
		public void LoadWithoutAFileWarnsAndRequestsASave()
		{
			Start(plugin);
			// Kind 2 is a warning; it is the first entry because Load runs inside Init.
			Assert.Equal(2, service.Log[0].Kind);
			Assert.Contains(" Rules.xml ", service.Log[0].Text);

			// A missing file leaves a save pending, so a save that is not forced still writes it.
			plugin.Rules.Save(false, null);
			Assert.True(File.Exists(RulesFile));
		}

		[Fact]
		public void LoadOfAMalformedFileWarnsAndTheNextSaveOverwritesIt()
		{
			File.WriteAllText(RulesFile, "<Rules><Rule");
			Start(plugin);
			Assert.Equal(2, service.Log[0].Kind);
			Assert.Contains(" Rules.xml: ", service.Log[0].Text);
			// A file that fails to parse leaves the list empty instead of making Init throw.
			Assert.Empty(plugin.Rules);

			plugin.Rules.Save(false, null);
			// Load throws if the file is still malformed, so this checks that Save overwrote it.
			new XmlDocument().Load(RulesFile);
		}

		[Fact]
		public void ASavedListLoadsBackAndAnUnrequestedSaveWritesNothing()
		{
			Guid guid = Guid.NewGuid();
			Start(plugin);
			Admin.UpdateList(ExamplePlugin.RulesListID, "<Rules><Rule GUID=\"{" + guid + "}\" Host=\"a\" Enabled=\"0\" Port=\"8080\"/></Rules>");
			// UpdateList leaves a save pending, so this unforced save writes the file the second
			// plug-in loads.
			plugin.Rules.Save(false, null);

			ExamplePlugin loaded = new ExamplePlugin();
			Start(loaded);
			Rule rule = (Rule)loaded.Rules.Single();
			Assert.Equal(guid + " a False 8080", rule.Guid + " " + rule.Host + " " + rule.Enabled + " " + rule.Port);

			File.Delete(RulesFile);
			// Nothing changed since loading, so an unforced save does not recreate the deleted
			// file.
			loaded.Rules.Save(false, null);
			Assert.False(File.Exists(RulesFile));
		}

		[Fact]
		public void ASaveThatCannotWriteLogsAnError()
		{
			Start(plugin);
			// A forced save into a folder that does not exist logs kind 3, an error, instead of
			// throwing.
			plugin.Rules.Save(true, Path.Combine(folder, "missing"));
			Assert.Equal(3, service.Log.Last().Kind);
			Assert.Contains(" Rules.xml: ", service.Log.Last().Text);
		}

		[Fact]
		public void AddSetsDefaultsAndRefusesADuplicateAndCreateItemAddsNothing()
		{
			Guid guid = Guid.NewGuid();
			Rule rule = (Rule)plugin.Rules.Add(guid);
			Assert.Same(rule, plugin.Rules[guid]);
			Assert.Equal(80, rule.Port);
			// A second Add with the same GUID throws ArgumentException and leaves one item.
			Assert.Throws<ArgumentException>(() => plugin.Rules.Add(guid));
			Assert.Single(plugin.Rules);

			// The parameterless CreateItem makes a Rule with a fresh GUID but does not add it.
			XMLConfigItem created = plugin.Rules.CreateItem();
			Assert.IsType<Rule>(created);
			Assert.NotEqual(Guid.Empty, created.Guid);
			Assert.False(plugin.Rules.Contains(created.Guid));
		}

		[Fact]
		public void CheckContentHandsEachPhaseToItsHandler()
		{
			Start(plugin);
			Admin.UpdateList(ExamplePlugin.RulesListID, Xml("a"));
			service.Log.Clear();
			Assert.Equal(TProxyPlugin_Ver.ProxyPluginVerID, plugin.GetVer());
			Assert.Equal(Tuple.Create(true, false), Check(TProxyFilterHandlerType.TProxyFilterHandlerType_RequestAll, 200));
			Check(TProxyFilterHandlerType.TProxyFilterHandlerType_RequestUser, 200);
			Assert.Equal(Tuple.Create(true, false), Check(TProxyFilterHandlerType.TProxyFilterHandlerType_Response, 200));
			// At status 200 ResponseData reaches the handler and sets ClearRequest; CacheData does
			// so even at 404.
			Assert.Equal(Tuple.Create(false, true), Check(TProxyFilterHandlerType.TProxyFilterHandlerType_ResponseData, 200));
			Assert.Equal(Tuple.Create(false, true), Check(TProxyFilterHandlerType.TProxyFilterHandlerType_CacheData, 404));
			Check(TProxyFilterHandlerType.TProxyFilterHandlerType_Clear, 200);
			Assert.Equal(new[] {
				"[ExampleFilter] RequestAll: request given, response none, body none",
				"[ExampleFilter] RequestUser: request given, response none, body none",
				"[ExampleFilter] Response: request given, response 200, body none",
				"[ExampleFilter] ResponseData: request given, response 200, body given",
				"[ExampleFilter] CacheData: request given, response 404, body given",
				"[ExampleFilter] Clear: session given" }, service.Log.Select(e => e.Text));
		}

		[Fact]
		public void ResponseDataWithAnotherStatusSkipsTheHandler()
		{
			Start(plugin);
			service.Log.Clear();
			// With status 404 the ResponseData handler is not called: both flags stay false and
			// nothing is logged.
			Assert.Equal(Tuple.Create(false, false), Check(TProxyFilterHandlerType.TProxyFilterHandlerType_ResponseData, 404));
			Assert.Empty(service.Log);
		}
	}
}
