/*
 * A proxy filter plug-in that keeps one list of hosts and, in each proxy phase, logs what it was
 * handed and sets the flags that ask the service for more data or for a clear. Init must run
 * before anything that loads or logs, because base.Init hands over the service that Rules.Load and
 * LogMessage go through. The admin API reaches the same list through GetConfigList.
 */
using System;
using TIPlugin;
using TrafInsp;

namespace ExampleFilter
{
	/// <summary>Пример фильтра прокси-сервера со списком хостов.
	/// </summary>
	public class ExamplePlugin : ProxyFilterPlugin
	{
		public const int pidExampleFilter = 100;

		/// <summary>ID списка хостов в API администратора
		/// </summary>
		public const APIListType RulesListID = (APIListType)1;

		/// <summary>
		/// Created empty with this plug-in as owner; Init fills it from the config folder, and the
		/// admin API edits this same instance.
		/// </summary>
		public readonly RuleList Rules;

		public ExamplePlugin()
		{
			Rules = new RuleList(this);
		}

		public override int PluginID()
		{
			return pidExampleFilter;
		}

		public override bool Init(ITIService AService, string PluginPath)
		{
			base.Init(AService, PluginPath);
			GetPluginAssemblyInfo(typeof(ExamplePlugin).Assembly);
			Rules.Load();
			return true;
		}

		protected override XMLConfig GetConfigList(APIListType listID)
		{
			// Any other ID gives null, which the admin API turns into an "Unknown config list"
			// error.
			return (listID == RulesListID) ? Rules : null;
		}

		private void LogPhase(string phase, HTTPRequest request, HTTPResponse response, IPluginDataBuffer messageBody)
		{
			LogMessage(String.Format("{0}: request {1}, response {2}, body {3}", phase,
				(request != null) ? "given" : "none",
				(response != null) ? response.StatusCode.ToString() : "none",
				(messageBody != null) ? "given" : "none"), EventType.loInfo);
		}

		/// <summary>
		/// With one host listed, DataRequest becomes true; with an empty list it is false.
		/// </summary>
		protected override void RequestAllHandler(IProxySess proxySess, HTTPRequest request,
			ref bool DataRequest, ref bool ClearRequest)
		{
			LogPhase("RequestAll", request, null, null);
			// Хосты есть - нужны данные запроса
			DataRequest = Rules.Count > 0;
		}

		protected override void RequestUserHandler(IProxySess proxySess, HTTPRequest request,
			ref bool DataRequest, ref bool ClearRequest)
		{
			LogPhase("RequestUser", request, null, null);
		}

		protected override void ResponseHeaderHandler(IProxySess proxySess, HTTPRequest request, HTTPResponse response,
			ref bool DataRequest, ref bool ClearRequest)
		{
			LogPhase("Response", request, response, null);
			// Asks for the body whatever the status code.
			DataRequest = true;
		}

		protected override void ResponseDataHandler(IProxySess proxySess, HTTPRequest request, HTTPResponse response,
			IPluginDataBuffer messageBody, ref bool ClearRequest)
		{
			LogPhase("ResponseData", request, response, messageBody);
			ClearRequest = true;
		}

		protected override void ResponseCacheHandler(IProxySess proxySess, HTTPRequest request, HTTPResponse response,
			IPluginDataBuffer messageBody, ref bool ClearRequest)
		{
			LogPhase("CacheData", request, response, messageBody);
			ClearRequest = true;
		}

		protected override void ClearHandler(IProxySess proxySess)
		{
			LogMessage("Clear: session " + ((proxySess != null) ? "given" : "none"), EventType.loInfo);
		}
	}
}
