using System;
using System.Reflection;
using System.Runtime.InteropServices;
using MSXML2;
using TrafInsp;

namespace TIPlugin
{
	public abstract partial class TIServicePlugin : TrafInsp.ITIPlugIn, TrafInsp.IBasicAdmin, TrafInsp.ITIPlugInVer
	{
		#region Внутренние константы плагинов TI-сервиса, для совпадения с их анализом
		// ID плагинов TI-сервисов
		public const int pidConsoleAV = 1;
		public const int pidCVP = 2;
		public const int pidPandaAV = 3;
		public const int pidRBL = 4;
		public const int pidDialer = 5;
		public const int pidKAV = 6;
		public const int pidAntiSpam = 7;
		public const int pidWOT = 8;
		public const int pidAdGuard = 9;
		public const int pidDDNSClient = 10;
		public const int pidDrWebAV = 11;
		public const int pidNetPolice = 12;
		public const int pidPhishingBlocker = 13;
		public const int pidKAS = 14;
		public const int pidFiddler = 15;

		// Внутренние константы, кодирующие причину блока письма SMTPproxy.

		/// <summary>Блок по результату работы антивируса
		/// </summary>
		public const int sMTPBlockReason_AV = 32;
		/// <summary>Блок по результатам сравнения IP-адреса с RBL по шаблонам
		/// </summary>
		public const int sMTPBlockReason_RBL = 33;

		/// <summary>Блок по результатам анализа SPF SenderID из заголовков письма.
		/// </summary>
		public const int sMTPBlockReason_RBLHeader = 34;

		/// <summary>Блок по результатам анализа антиспамом
		/// </summary>
		public const int sMTPBlockReason_AntiSpam = 35;
		#endregion

		/// <summary>Каталог плагина
		/// </summary>
		protected string plugInPath;

		/// <summary>Интерфейс TI-сервиса
		/// </summary>
		public TrafInsp.ITIService tiService;

		/// <summary>Имя плагина
		/// </summary>
		protected string plugInName;

		/// <summary>Описание плагина
		/// </summary>
		protected string plugInDescription;

		/// <summary>Версия плагина
		/// </summary>
		protected string plugInVer;

		/// <summary>Copyright плагина
		/// </summary>
		protected string plugInLegalCopyright;
		
		/// <summary>Уровень логгирования для плагинов
		/// </summary>
		public enum EventType
		{
			/// <summary>
			/// LogMessage maps these to log kinds by name, not by position: Info 1, Warning 2,
			/// Error 3, Failure 4, Success 5.
			/// </summary>
			loInfo,
			loWarning,
			loError,
			loSuccess,
			loFailure
		}

		/// <summary>Текст ошибки плагина, выдается в XML-информации о плагине (атрибут ErrorInfo).
		/// </summary>
		public string errorInfo = null;

		/// <summary>GUID администраторского расширения для данного конкретного плагина. Или пустой, если 
		/// плагин не содержит специального администрторского расширения. Заполняется самим плагином.
		/// </summary>
		protected Guid adminGUID = Guid.Empty;

		/// <summary>Имя DLL администраторского расширения для данного конкретного плагина. 
		/// Или пустое, если плагин не содержит специального 
		/// администрторского расширения. Заполняется самим плагином.
		/// </summary>
		protected string adminFileName = null;
			
		/// <summary>параметр, управленющий последоватлеьностью запуска плагинов.
		/// </summary>
		protected int order = 0;

		/// <summary>Категория сообщений о событии, когда плагин сам пишет в таблицу событий
		/// </summary>
		protected int eventCategory = 0;

		/// <summary>ID сообщений о событии, когда плагин сам пишет в таблицу событий, но ID
		/// не задан.
		/// </summary>
		protected int defaultLogID = 1;

		/// <summary>Polymorphic method and must be overridded in each plugin
		/// for detecting plugin identifier.
		/// </summary>

		public abstract int PluginID();

		/// <summary>Common plugin part constructor.
		/// </summary>
		public TIServicePlugin()
			: base()
		{
			GC.Collect();
			GC.Collect();
		}

		/// <summary>Получает данные о плагине из его описательно го Assembly параметра
		/// </summary>
		protected void GetPluginAssemblyInfo(Assembly assembly)
		{
			object[] attributes;

			// A null assembly leaves all descriptive fields unchanged.
			if (assembly != null)
			{
				// версия
				plugInVer = assembly.GetName().Version.ToString();

				// имя плагина
				attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute ), false);
				// Without a title attribute, plugInName keeps its old value, which is null by
				// default.
				if ((attributes != null) && (attributes.Length > 0))
					plugInName = ((AssemblyTitleAttribute )attributes[0]).Title;

				// Описание
				attributes = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute ), false);
				if ((attributes != null) && (attributes.Length > 0))
					plugInDescription = ((AssemblyDescriptionAttribute)attributes[0]).Description;

				// Copyright
				if (!String.IsNullOrEmpty(plugInDescription))
				{
					attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
					if ((attributes != null) && (attributes.Length > 0))
						plugInLegalCopyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
				}
			}
		}

		/// <summary>Внутренняя методы записи данных в XML-ноду
		/// </summary>
		protected virtual void GetMainXMLInfo(IXMLDOMElement XMLNode)
		{
			// Версия CLR
			XMLNode.setAttribute("Framework", RuntimeEnvironment.GetSystemVersion());

			if (!String.IsNullOrEmpty(plugInDescription))
			{
				XMLNode.setAttribute("Description", plugInDescription);
				XMLNode.setAttribute("PlugInVer", plugInVer);
				XMLNode.setAttribute("PlugInLegalCopyright", plugInLegalCopyright);
			}

			if (!String.IsNullOrEmpty(errorInfo))
				XMLNode.setAttribute("ErrorInfo", errorInfo);

			// Администраторские имена, если есть
			if ((adminGUID != Guid.Empty) && !String.IsNullOrEmpty(adminFileName))
			{
				// Written only when both the GUID and the file name are set. Either one alone
				// emits nothing.
				XMLNode.setAttribute("AdminExtGUID", "{" + adminGUID.ToString() + "}");
				XMLNode.setAttribute("AdminExtFileName", adminFileName);
			}
		}


		/// <summary>Полный метод записи текстового сообщения в протокол событий подсистемы TI
		/// из плагина.
		/// </summary>
		/// <param name="message">строка сообщения</param>
		/// <param name="eventType">тип события</param>
		/// <param name="category">категория события (жесткая константа) </param>
		/// <param name="id">ID события</param>
		public virtual void LogMessage(string message, EventType eventType, int category, int id)
		{
			// Before Init and after Stop there is no service, so messages are dropped without
			// error.
			if (tiService != null)
			{
				int Kind;
				switch (eventType)
				{
					case EventType.loWarning:
						Kind = 2;
						break;
					case EventType.loError:
						Kind = 3;
						break;
					case EventType.loFailure:
						Kind = 4;
						break;
					case EventType.loSuccess:
						Kind = 5;
						break;
					default:
						Kind = 1;
						break;
				}

				// Each message is prefixed with the plugin name, e.g. "[Filter] Config saved". A
				// null name gives "[] Config saved".
				tiService.WriteToLogW(string.Format("[{0}] {1}", plugInName, message), Kind, category, id);
			}
		}

		/// <summary>Вариант метода вывода с категорией плагина по умолчанию.
		/// </summary>
		public void LogMessage(string message, EventType eventType, int id)
		{
			// Uses eventCategory, which is 0 unless a plugin changes it.
			LogMessage(message, eventType, eventCategory, id);
		}

		/// <summary>Вариант метода вывода с категорией и ID по умолчанию
		/// </summary>
		public void LogMessage(string message, EventType eventType)
		{
			// Falls back to eventCategory and defaultLogID, which are 0 and 1 unless a plugin
			// changes them.
			LogMessage(message, eventType, eventCategory, defaultLogID);
		}


		/// <summary>Returns the plugin name.
		/// </summary>
		/// <returns>String</returns>
		public virtual string PluginName()
		{
			return plugInName;
		}


		/// <summary>Свойство для реализации контроля за очередностью срабатывания плагинов
		/// </summary>
		public int Order
		{
			get { return order; }
			set { order = value; }
		}



		/// <summary>This function invokes for starting TI-service and loading this plugin to working area. 
		/// </summary>
		/// <param name="AService">Instance of TIService global class</param>
		/// <param name="PluginPath">Plugin directory.</param>
		/// <returns>Succefull result</returns>
		public virtual bool Init(ITIService AService, string PluginPath)
		{
			// Derived Init overrides should call this first, because logging and config loading
			// both depend on tiService.
			plugInPath = PluginPath;
			tiService = AService;

			return true;
		}

		/// <summary>
		/// Вызывается перед Stop, сообщает плагину, что скоро он закроется.
		/// </summary>
		public virtual void StopPrepare()
		{
		}

		/// <summary>This function for stopping and decontructing plugin at termination
		/// subsystem TI.
		/// </summary>
		public virtual void Stop()
		{
			
			if (tiService != null)
			{		
				// Releases this plugin's reference to the service object, then clears the field.
				// Later LogMessage calls are then dropped instead of using a released wrapper.
				Marshal.ReleaseComObject(tiService);
				tiService = null;
			}
		}

		/// <summary>Такт жизни плагина, по умолчанию пустой, если он не перегружен.
		/// </summary>
		public virtual void Tick()
		{
		}

		/// <summary>Получение XML-информации о плагине.
		/// </summary>
		/// <param name="Request"></param>
		/// <param name="Node">XML-элемент MSXML, в который пишутся данные</param>
		public virtual void GetXMLInfo(TXMLReqTypes Request, object Node)
		{
			// Only XMLReq_Main is handled, and other request types leave Node untouched. Node must
			// be an MSXML IXMLDOMElement, or the cast throws InvalidCastException.
			switch (Request)
			{
				// Передаем основную информацию плагина
				case TXMLReqTypes.XMLReq_Main:
					GetMainXMLInfo((IXMLDOMElement)Node);
					break;
			}
		}

		/// <summary>Состояние плагина false-работает.
		/// </summary>
		public virtual bool IsDisabled()
		{
			return false;
		}

		/// <summary>Состояние плагина, нормальный ли режим работы. True-работает.
		/// </summary>
		public virtual bool IsWorkState()
		{
			return true;
		}
		/// <summary>Сообщение об изменении состояния сетевой системы
		/// </summary>
		public virtual void NetworkNotif()
		{
		}
		/// <summary>Сообщение об изменении чего либо с в конфигурации.
		/// </summary>
		public virtual void Notification(int NotifType, int List, string Obj, object Param)
		{
		}
		/// <summary>Сохранение в файл.
		/// </summary>
		public virtual void Save(bool Force, string SavePath, Object Callback)
		{
		}
		public virtual bool CanDelete(int List, string Obj)
		{
			// The base never refuses a deletion.
			return true;
		}



		/// <summary>Выдает версию плагина.
		/// </summary>
		public TrafInsp.TPlugIn_Ver GetPlugInVer()
		{
			return TrafInsp.TPlugIn_Ver.PlugIn_VerID;
		}

		/// <summary>Обращение к конкретному внутреннему списку конфигурации по ID этого списка. 
		/// </summary>
		/// <param name="listID">ID списка</param>
		/// <returns>Список конфигурации или null, если списка с таким ID нет</returns>
		protected virtual XMLConfig GetConfigList(APIListType listID)
		{
			// The base plugin has no lists, so every list call throws until a derived plugin
			// returns one here.
			return null;
		}

		private XMLConfig GetConfigListInternal(APIListType listID)
		{
			XMLConfig list = GetConfigList(listID);

			// Unknown IDs throw with the numeric ID in the message, e.g. "Unknown config list 7".
			if (list == null)
				throw new Exception(String.Format("Unknown config list {0:D}", listID));

			return list;
		}
		
		/// <summary>Главная манипуляция - получение списка (целого или частичного) в XML-формате
		/// </summary>
		/// <param name="List">Вид требуемого списка</param>
		/// <param name="Param1">Дополнительный параметр, значение универсально и обрабатывается
		/// индивидуально, если оно есть</param>
		/// <param name="Param2">Дополнительный параметр, значение универсально и обрабатывается
		/// индивидуально, если оно есть</param>
		/// <param name="SortAttr">Аттрибут, по которому нужно грузить список</param>
		/// <param name="SortType">Описатель сортировки.</param> 
		/// <param name="AttrLevel">Управление параметрами выдаваемого объекта</param>
		public virtual object GetList2(APIListType List, object Param1, object Param2, object SortAttr, APISortType SortType, TrafInsp.ConfigAttrLevelType AttrLevel, int Limit, int Offset, out int TotalRows)
		{
			// В общем варианте не задается ограничений общего количества row-ов
			TotalRows = 0;

            // The base ignores Limit, Offset and the sort arguments, returns the whole list and
            // sets TotalRows to 0.
            return GetConfigListInternal(List).GetToXML(Param1, Param2, AttrLevel);
        }


		/// <summary>Обновление значений того или иного листа конфигурации плагина, 
		/// если их загружали с помощью GetList. В виде передачи строки или XML.
		/// </summary>
		/// <param name="List">Тип обновляемого списка</param>
		/// <param name="xml">XML, содержащий изменения, в обычном XML-формате 
		/// листа конфигурации</param>
		public virtual void UpdateList(APIListType List, object xml)
		{
            // xml must be a string or null, or the cast throws. Only the root handler runs,
            // without clearing or defaults.
            GetConfigListInternal(List).SetFromXML((String)xml, ConfigUpdateOptionsSet.ConfigUpdate_Root);
		}


		/// <summary>Новый вызов обновления с расширеннми атрибутами обновленения.
		/// </summary>
		/// <param name="List">Тип обновляемого списка</param>
		/// <param name="xml">XML, содержащий изменения, в обычном XML-формате 
		/// листа конфигурации</param>
		/// <param name="UpdateOptions">Опции обновления</param>
		public virtual void UpdateList2(APIListType List, object xml, ConfigUpdateOptions UpdateOptions)
		{
            // Cast by number: ConfigUpdateOptions values are read as ConfigUpdateOptionsSet bits,
            // so both enums must keep the same values.
            GetConfigListInternal(List).SetFromXML((String)xml, (ConfigUpdateOptionsSet)UpdateOptions);
		}


		/// <summary>Запись конфигурационного листа на диск.
		/// </summary>
		/// <param name="List">ID списка конфигурации</param>
		/// <param name="SavePath">Путь для записи конфигурации</param>
		public virtual void SaveList(APIListType List, string SavePath)
		{
			// Forced, so the list is written even without pending changes. A null SavePath uses
			// the service's config path.
			GetConfigListInternal(List).Save(true, SavePath);
		}

		/// <summary>Интерфейс API плагина: сам плагин, через него администратор получает IBasicAdmin.
		/// </summary>
		public virtual object GetPluginAPI()
		{
			return this;
		}

		/// <summary>Получение параметра конфигурации. В базовом плагине параметров нет.
		/// </summary>
		public virtual object GetConfig(ConfigRequestType Request, object Param2, object Param3)
		{
			return null;
		}

		/// <summary>Установка параметра конфигурации. В базовом плагине параметров нет.
		/// </summary>
		public virtual object SetConfig(ConfigRequestType Request, object Value, object Param2, object Param3)
		{
			return null;
		}

		/// <summary>Поиск в списке. В базовом плагине поиска нет.
		/// </summary>
		public virtual object FindInList(APIListType List, object Request)
		{
			return null;
		}

        #region Явные реализации интерфейсов
        /// <summary>Получение интерфейса API. Обертка, перегружаемый
        /// метод расположен в GetPluginAPI
        /// </summary>
        /// <returns>интерфейс API плагина</returns>
        object TrafInsp.ITIPlugIn.GetPluginAPI()
        {
            return this.GetPluginAPI();
        }

        /// <summary>Оболочка доступа GetConfig, вызов GetConfig из обертки.
        /// </summary>
        object TrafInsp.IBasicAdmin.GetConfig(ConfigRequestType Request, object Param2, object Param3)
        {
            return GetConfig(Request, Param2, Param3);
        }
        /// <summary>Оболочка доступа SetConfig, вызов SetConfig
        /// из обертки.
        /// </summary>
        object TrafInsp.IBasicAdmin.SetConfig(ConfigRequestType Request, object Value,
            object Param2, object Param3)
        {
            return SetConfig(Request, Value, Param2, Param3);
        }
        /// <summary>Расширеннаяфункция доступа к обработчику списков данного плагина.
        /// Вызов GetList2 из обертки.
        /// </summary>
        object TrafInsp.IBasicAdmin.GetList2(TrafInsp.APIListType List, object Param1, object Param2,
        object SortAttr, TrafInsp.APISortType SortType, TrafInsp.ConfigAttrLevelType AttrLevel, int Limit, int Offset, ref int TotalRows)
        {
            // The admin's incoming TotalRows is discarded, because GetList2 always assigns it
            // through out.
            return GetList2(List, Param1, Param2, SortAttr, SortType, AttrLevel, Limit, Offset, out TotalRows);
        }


        /// <summary>Вызов FindInList из обертки
        /// </summary>
        object TrafInsp.IBasicAdmin.FindInList(TrafInsp.APIListType List, object Request)
        {
            return FindInList(List, Request);
        }
        #endregion

	}	// class TIServicePlugin

}
