// Stand-in for the host service, a Windows COM server that can't be had here. It does for real
// what a plug-in asks of the service (its config folder, its log, a proxy session, an MSXML
// element) and, as the service does, hands the plug-in COM objects (ComObject.Wrap).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using MSXML2;
using TrafInsp;

namespace ServiceStandIn
{
	/// <summary>One entry of the service's log.
	/// </summary>
	public class LogEntry
	{
		public string Text;
		public int Kind;
		public int Category;
		public int Id;
	}

	/// <summary>The service: its config folder and its log, kept in order.
	/// </summary>
	public class TIService : ITIService
	{
		private readonly string configPath;
		public readonly List<LogEntry> Log = new List<LogEntry>();

		public TIService(string configPath)
		{
			this.configPath = configPath;
		}

		public string GetConfigPath()
		{
			return configPath;
		}

		public void WriteToLogW(string message, int kind, int category, int id)
		{
			Log.Add(new LogEntry { Text = message, Kind = kind, Category = category, Id = id });
		}
	}

	public class DataBuffer : IPluginDataBuffer
	{
	}

	public class Request : HTTPRequest
	{
	}

	/// <summary>A response with the status code it was given and a body.
	/// </summary>
	public class Response : HTTPResponse
	{
		private readonly int statusCode;

		public Response(int statusCode)
		{
			this.statusCode = statusCode;
		}

		public int StatusCode
		{
			get { return statusCode; }
		}

		public IPluginDataBuffer Body
		{
			get { return (IPluginDataBuffer)ComObject.Wrap(new DataBuffer()); }
		}
	}

	/// <summary>A proxy session: its request and the response with the given status code.
	/// </summary>
	public class ProxySession : IProxySess
	{
		private readonly Request request = new Request();
		private readonly Response response;

		public ProxySession(int statusCode)
		{
			response = new Response(statusCode);
		}

		public HTTPRequest HTTPRequest
		{
			get { return (HTTPRequest)ComObject.Wrap(request); }
		}

		public HTTPResponse HTTPResponse
		{
			get { return (HTTPResponse)ComObject.Wrap(response); }
		}
	}

	/// <summary>An MSXML element over a System.Xml element: setAttribute sets the value's text.
	/// </summary>
	public class XMLElement : IXMLDOMElement
	{
		private readonly XmlElement element;

		public XMLElement(XmlElement element)
		{
			this.element = element;
		}

		public void setAttribute(string name, object value)
		{
			element.SetAttribute(name, Convert.ToString(value));
		}
	}

	/// <summary>Hands a managed object over as a COM object (an RCW), as the service's objects
	/// reach a plug-in. Mono takes one of its own CCW pointers back as the managed object, so the
	/// object is reached through copies: a block {own vtable, CCW IUnknown} for IUnknown, and a
	/// fresh copy of the two words of each interface pointer that the CCW hands out. The blocks
	/// are not freed.
	/// </summary>
	public static class ComObject
	{
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr result);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int RefCountMethod(IntPtr self);

		private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
		private static readonly QueryInterfaceMethod queryInterface = QueryInterface;
		private static readonly RefCountMethod addRef = AddRef;
		private static readonly RefCountMethod release = Release;
		private static readonly IntPtr vtable = NewBlock(Marshal.GetFunctionPointerForDelegate(queryInterface),
			Marshal.GetFunctionPointerForDelegate(addRef), Marshal.GetFunctionPointerForDelegate(release));

		public static object Wrap(object obj)
		{
			IntPtr block = NewBlock(vtable, Marshal.GetIUnknownForObject(obj));
			object comObject = Marshal.GetObjectForIUnknown(block);
			Release(block);
			return comObject;
		}

		private static IntPtr NewBlock(params IntPtr[] words)
		{
			IntPtr block = Marshal.AllocHGlobal(words.Length * IntPtr.Size);
			for (int i = 0; i < words.Length; i++)
				Marshal.WriteIntPtr(block, i * IntPtr.Size, words[i]);
			return block;
		}

		private static IntPtr Target(IntPtr self)
		{
			return Marshal.ReadIntPtr(self, IntPtr.Size);
		}

		private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
		{
			if (iid == IID_IUnknown)
			{
				AddRef(self);
				result = self;
				return 0;
			}

			IntPtr itf;
			int hr = Marshal.QueryInterface(Target(self), ref iid, out itf);
			result = (hr != 0) ? IntPtr.Zero : NewBlock(Marshal.ReadIntPtr(itf), Target(itf));
			return hr;
		}

		private static int AddRef(IntPtr self)
		{
			return Marshal.AddRef(Target(self));
		}

		private static int Release(IntPtr self)
		{
			return Marshal.Release(Target(self));
		}
	}
}
