// Stand-in for the host service's COM type library (TrafInsp), which can't be had here.
// It holds only the types and members that the plug-in library calls or implements.
using System;
using System.Runtime.InteropServices;

namespace TrafInsp
{
	public enum TPlugIn_Ver
	{
		PlugIn_VerID
	}

	public enum TProxyPlugin_Ver
	{
		ProxyPluginVerID
	}

	public enum TXMLReqTypes
	{
		XMLReq_Main
	}

	public enum ConfigAttrLevelType
	{
		conf_AttrLevelNormal,
		conf_AttrLevelForSave,
		conf_AttrLevelRootOnly
	}

	public enum TProxyFilterHandlerType
	{
		TProxyFilterHandlerType_RequestAll,
		TProxyFilterHandlerType_RequestUser,
		TProxyFilterHandlerType_Response,
		TProxyFilterHandlerType_ResponseData,
		TProxyFilterHandlerType_CacheData,
		TProxyFilterHandlerType_Clear
	}

	public enum APIListType
	{
	}

	public enum APISortType
	{
	}

	public enum ConfigRequestType
	{
	}

	/// <summary>Same values as TIPlugin.ConfigUpdateOptionsSet, which UpdateList2 casts it to.
	/// </summary>
	[Flags]
	public enum ConfigUpdateOptions
	{
		ConfigUpdate_Root = 1,
		ConfigUpdate_ClearExistingItems = 8
	}

	[ComImport, Guid("6C1B0E2A-4F3D-4B8E-9A51-0D2C7E61A001"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ITIService
	{
		string GetConfigPath();
		void WriteToLogW(string message, int kind, int category, int id);
	}

	[ComImport, Guid("6C1B0E2A-4F3D-4B8E-9A51-0D2C7E61A002"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPluginDataBuffer
	{
	}

	[ComImport, Guid("6C1B0E2A-4F3D-4B8E-9A51-0D2C7E61A003"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface HTTPRequest
	{
	}

	[ComImport, Guid("6C1B0E2A-4F3D-4B8E-9A51-0D2C7E61A004"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface HTTPResponse
	{
		int StatusCode { get; }
		IPluginDataBuffer Body { get; }
	}

	[ComImport, Guid("6C1B0E2A-4F3D-4B8E-9A51-0D2C7E61A005"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IProxySess
	{
		HTTPRequest HTTPRequest { get; }
		HTTPResponse HTTPResponse { get; }
	}

	public interface ITIPlugIn
	{
		bool Init(ITIService AService, string PluginPath);
		void GetXMLInfo(TXMLReqTypes Request, object Node);
		void Stop();
		object GetPluginAPI();
	}

	public interface ITIPlugInVer
	{
		TPlugIn_Ver GetPlugInVer();
	}

	public interface IBasicAdmin
	{
		object GetConfig(ConfigRequestType Request, object Param2, object Param3);
		object SetConfig(ConfigRequestType Request, object Value, object Param2, object Param3);
		object GetList2(APIListType List, object Param1, object Param2, object SortAttr, APISortType SortType,
			ConfigAttrLevelType AttrLevel, int Limit, int Offset, ref int TotalRows);
		object FindInList(APIListType List, object Request);
		void UpdateList(APIListType List, object xml);
		void UpdateList2(APIListType List, object xml, ConfigUpdateOptions UpdateOptions);
		void SaveList(APIListType List, string SavePath);
	}

	public interface ITIProxyFilterPlugin
	{
		TProxyPlugin_Ver GetVer();
		void SupportHandler(ref bool RequestAll, ref bool RequestUser, ref bool Response, ref bool ResponseData,
			ref bool ResponseCache, ref bool ClearHandler);
		void CheckContent(object ProxySess, string ContType, TProxyFilterHandlerType HandlerType,
			ref bool DataRequest, ref bool ClearRequest, ref string BlockMessage);
		void ContentIsBlocked(object ProxySess, string FilterName);
	}
}
