using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;

namespace TIPlugin
{
	/// <summary>
	/// Базовый класс, отражающий одну запись XML-конфигурации
	/// </summary>
	public abstract class XMLConfigItem
	{
		/// <summary>
		/// guid is the collection key, so changing it after the item is added would break lookups
		/// by key.
		/// </summary>
		protected Guid guid;
		protected XMLConfig owner;

		/// <summary>
		/// Дает короткое текстовое описание данного элемента.
		/// Для NIC-адаптера - его friendly-name, для группы - название, и т. д.
		/// </summary>
		public abstract String DisplayName();

		/// <summary>
		/// Обычный конструктор. Требует GUID и владельца - списка элементов конфигурации.
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="owner"></param>
		protected XMLConfigItem(Guid guid, XMLConfig owner)
		{
			this.guid = guid;
			this.owner = owner;
		}

		/// <summary>
		/// Возвращает GUID элемента конфигурации
		/// </summary>
		public Guid Guid
		{
			get { return guid; }
		}

		/// <summary>
		/// Возвращает списка, владеющего данным элеменом конфигурации.
		/// </summary>
		public XMLConfig Owner
		{
			get { return owner; }
		}


		/// <summary>
		/// По умолчанию (или в случае отсутствия поддержки) параметры элемента конфигурации
		/// описываются жестко в коде и настраиваются самим классом
		/// </summary>
		public virtual void SetDefault()
		{
		}


		/// <summary>
		/// Устанавливает элемент конфигурации в соответствии с переданным ему XML-элементом.<br />
		/// В данном случае всегда отдается <c>true</c>, но это можно перегрузить и читать атрибуты самой XML-ноды.
		/// </summary>
		/// <param name="XmlNode">XML-элемен, описывающий параметры данного элемента конфигурации.</param>
		protected internal virtual Boolean SetFromXML(XmlElement XmlNode)
		{
			return true;
		}

		/// <summary>Полезный аналог получения текста XML на основе XML-элемента
		/// </summary>
		/// <param name="XmlNode">XML-элемент</param>
		/// <param name="Param1">первый произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="Param2">второй произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="AttrLevel">Уровень детализации на выдачу</param>
		protected internal virtual void GetToXML(XmlElement XmlNode, object Param1, object Param2, TrafInsp.ConfigAttrLevelType AttrLevel)
		{
			// Положить GUID
			XmlNode.SetAttribute("GUID", "{" + guid.ToString() + "}");

			// Положить наименование
			XmlNode.SetAttribute("DisplayName", DisplayName());
		}
	}



	/// <summary>
	/// Базовый класс, отражающий конфигурационный файл. 
	/// Конфигурационном файле всегда лежиит в специальном подкаталоге подсистемы TI.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public abstract partial class XMLConfig : KeyedCollection<Guid, XMLConfigItem>
	{
		/// <summary>
		/// Дает XML-имя конфигурационного файла
		/// </summary>
		public abstract String GetXMLElName();

		/// <summary>
		/// Внутренняя блокировка
		/// </summary>
		protected object thisLock = new object();

		/// <summary>
		/// Плагин, которому принадлежит конфигурационный файл
		/// </summary>
		protected TIServicePlugin plugin;

		/// <summary>
		/// Описывает в каком состояиии находится конфигурационных файл с точки зрения
		/// совершенной или проводимой работы по изменению параметров в нем.
		/// </summary>
		public enum ConfigUpdateState
		{
			/// <summary>
			/// Состояние покоя, файл никак не обрабатыватся
			/// </summary>
			usNone = 0,

			/// <summary>
			/// Первоначальная инициализация данных из конфигурационного файла.
			/// </summary>
			usLoad = 1,

			/// <summary>
			/// Параметры обрабатываются для выдачи в XML.
			/// </summary>
			usSave = 2,

			/// <summary>
			/// Параметры обновляются из имеющегося XML.
			/// </summary>
			usUpdate = 3,

			/// <summary>
			/// Новая конфигурация вставляется в имеющуюся.
			/// </summary>
			usInsert = 4,

			/// <summary>
			/// Часть конфигурации удаляется из полной конфигурации.
			/// </summary>
			usDelete = 5
		}


		private ConfigUpdateState configUpdateState = ConfigUpdateState.usNone;
		private ConfigUpdateState ConfigState
		{
			get { return configUpdateState; }
		}


		// <summary>Нужно выполнить запись из памяти на диск
		// </summary>
		protected bool saveRequest = false;



		/// <summary>The default constructor for an XMLConfig.
		/// </summary>
		public XMLConfig(TIServicePlugin plugin) : base()
		{
			// Must not be null: Load and Save use it for the config path and for logging.
			this.plugin = plugin;
		}

		public TIServicePlugin Plugin
		{
			get { return plugin; }
		}

		/// <summary>Читаемое для человека имя конфигурации. По умолчанию - XML-имя конфигурационного файла.
		/// </summary>
		public virtual string GetConfigDisplayName()
		{
			return GetXMLElName();
		}

		/// <summary>Создает элемент своего типа с указанным GUID, не добавляя его в список.
		/// </summary>
		public abstract XMLConfigItem CreateItem(Guid guid);

		/// <summary>Альтернативный вариант создания: создает элемент с новым GUID.
		/// </summary>
		public XMLConfigItem CreateItem()
		{
			return CreateItem(System.Guid.NewGuid());
		}

		/// <summary>Создает и добавляет элемент с указанным GUID, устанавливая ему значения по умолчанию.
		/// </summary>
		public XMLConfigItem Add(Guid guid)
		{
			// The item is added before SetDefault runs, so it is already in the list. A duplicate
			// GUID makes Add throw ArgumentException, and SetDefault is never reached.
			XMLConfigItem item = CreateItem(guid);
			Add(item);
			item.SetDefault();
			return item;
		}

		protected override Guid GetKeyForItem(XMLConfigItem item)
		{
			return item.Guid;
		}


		/// <summary>
		/// Устанавливает начальные значения конфигурационного файла. При отсутствии поддержки на стороне
		/// наследника просто ничего не делает.
		/// </summary>
		public virtual void SetDefault()
		{
		}

		/// <summary>
		/// Устанавливает состояние списка в соответствии с переданным корневым XML-элементом.
		/// </summary>
		protected internal virtual void SetFromXML(XmlElement XmlNode)
		{
		}

		/// <summary>Внешняя версия установки данных по XML. Вызывается из IBasicAdmin.
		/// </summary>
		public void SetFromXML(string xml, ConfigUpdateOptionsSet updateOptions)
		{
			// Пустой XML - загружаем пустой корневой элемент
			if (String.IsNullOrEmpty(xml))
				xml = String.Format("<{0}/>", GetXMLElName());

			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external resources referenced by the incoming XML are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(xml);

			// The list is marked for saving before the XML is applied, so the flag stays set even
			// when the root check or a derived handler throws. A malformed string fails in LoadXml
			// first and sets nothing.
			SaveRequest();
			SetFromXML(xmlDoc, updateOptions);
		}

		protected internal void SetFromXML(XmlDocument doc, ConfigUpdateOptionsSet updateOptions)
		{

			// Keeps the usLoad that Load set instead of replacing it. The finally block returns
			// the state to usNone even on failure.
			if (configUpdateState == ConfigUpdateState.usNone)
				configUpdateState = ConfigUpdateState.usUpdate;

			try
			{
				// Checked before taking the lock, so a wrong root leaves the collection unchanged.
				if ((doc.DocumentElement == null) || (doc.DocumentElement.Name != GetXMLElName()))
					throw new Exception(String.Format(PluginRes.strXMLConfigBadXML, GetXMLElName()));

				// Steps run in a fixed order: clear, then defaults, then the root element. So
				// defaults never survive a clear, and the XML overrides defaults. Root and
				// RootOnly trigger the same call, and the other flags are not examined here.
				lock (thisLock)
				{
					// Очистка списка
					if ((updateOptions & ConfigUpdateOptionsSet.ConfigUpdate_ClearExistingItems) != 0)
						this.Clear();

					// Встановлюються параметри по умлочанню, якщо запрошено
					if ((updateOptions & ConfigUpdateOptionsSet.ConfigUpdate_RootSetDefault) != 0)
						SetDefault();

					// Обработка корневого элемента, если она запрошена
					if ((updateOptions & (ConfigUpdateOptionsSet.ConfigUpdate_Root | ConfigUpdateOptionsSet.ConfigUpdate_RootOnly)) != 0)
					{
						// Обработка
						SetFromXML(doc.DocumentElement);
					}
				}
			}
			finally
			{
				configUpdateState = ConfigUpdateState.usNone;
			}
		}

		/// <summary>Полезный аналог получения текста XML на основе XML-элемента
		/// </summary>
		/// <param name="XmlNode">XML-элемент</param>
		/// <param name="Param1">первый произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="Param2">второй произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="AttrLevel">Уровень детализации на выдачу</param>
		protected internal virtual void GetToXML(XmlElement XmlNode, object Param1, object Param2, TrafInsp.ConfigAttrLevelType AttrLevel)
		{
		}


		/// <summary>Получает текст XML-выдачи конфигурации. Внешний вид 
		/// GetToXML 
		/// </summary>
		/// <param name="Param1">первый произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="Param2">второй произвольный параметр (при необходимости, индивидуально
		/// перегружается в каждом наследнике)</param>
		/// <param name="attrLevel">Уровень детализации на выдачу</param>
		public string GetToXML(object Param1, object Param2, TrafInsp.ConfigAttrLevelType attrLevel)
		{
			XmlDocument xmlDoc = new XmlDocument();

			lock (thisLock)
			{
				// Корневой элемент для плагина.
				xmlDoc.AppendChild(xmlDoc.CreateElement(GetXMLElName()));

				// Only these three levels fill in content. Any other level returns the bare root,
				// e.g. "<Name />".
				if ((attrLevel == TrafInsp.ConfigAttrLevelType.conf_AttrLevelNormal) ||
					(attrLevel == TrafInsp.ConfigAttrLevelType.conf_AttrLevelForSave) ||
					(attrLevel == TrafInsp.ConfigAttrLevelType.conf_AttrLevelRootOnly))
					GetToXML(xmlDoc.DocumentElement, Param1, Param2, attrLevel);
			}

			return xmlDoc.OuterXml;
		}

		public virtual string GetFileName()
		{
			// The file name follows the root element name, e.g. "Groups" gives "Groups.xml".
			return GetXMLElName() + ".xml";
		}

		/// <summary>
		/// A null or empty savePath falls back to the service's config path. A separator is added
		/// only when missing, so both "cfg" and "cfg\" become "cfg\Name.xml".
		/// </summary>
		protected string GetConfigFilePath(string savePath)
		{
			// Путь сохранения конфигурации, по умолчанию - тот же, что и у TI
			string conPath = String.IsNullOrEmpty(savePath) ? plugin.tiService.GetConfigPath() : savePath;

			if (conPath.EndsWith("\\"))
				return conPath + GetFileName();
			else
				return conPath + "\\" + GetFileName();
		}

		/// <summary>Загружает параметры конфигурационного файла. Использует SetFromXML.
		/// </summary>
		public void Load()
		{
			// Load always reads from the service's config path, never from a custom save path.
			string cfgFile = GetConfigFilePath(null);

			if (File.Exists(cfgFile))
			{
				try
				{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					
					// Загружаем конфиг из файла.
					xmlDoc.Load(cfgFile);
					configUpdateState = ConfigUpdateState.usLoad;

					// Разбор полученной информации.
					SetFromXML(xmlDoc, ConfigUpdateOptionsSet.ConfigUpdate_Root);
				}
				catch (Exception e)
				{
					// Конфигурация пуста.
					plugin.LogMessage(String.Format(PluginRes.strXMLConfigErrorLoad, GetFileName(), e.Message), TIServicePlugin.EventType.loWarning);
					// Any load failure ends here: an unreadable file, malformed XML, a wrong root
					// or a throw from a derived handler. An empty root is applied and a save is
					// requested, so the next Save overwrites the bad file. Exceptions from this
					// fallback leave Load.
					configUpdateState = ConfigUpdateState.usLoad;
					SetFromXML("", ConfigUpdateOptionsSet.ConfigUpdate_Root);
					SaveRequest();
				}
			}
			else
			{
				// Конфигурация пуста.
				plugin.LogMessage(String.Format(PluginRes.strXMLConfigFileNotExists, GetFileName()), TIServicePlugin.EventType.loWarning);
				// A missing file is treated like an empty one. The save request makes the next
				// Save create it.
				configUpdateState = ConfigUpdateState.usLoad;
				SetFromXML("", ConfigUpdateOptionsSet.ConfigUpdate_Root);
				SaveRequest();
			}
		}

		/// <summary>Сообщает системе, что было проведено такое обновление списков, что неплохо 
		/// бы сейчас проивести протоколирование в файл.
		/// </summary>
		public virtual void SaveRequest()
		{
			saveRequest = true;
		}


		/// <summary>Сохраняет содержимое данного объекта в конфигурационный файл.
		/// </summary>
		/// <param name="force"><c>true</c> - записывать в любом случае, <c>false</c> - только при наличии 
		/// изменений.</param>
		/// <param name="savePath">Директория, в которую сохранять оконфигурационный файл</param>	
        public void Save(bool force, string savePath)
        {
            if (saveRequest || force)
            {
                // Cleared before writing; set again if building or writing fails, so a later Save retries.
                saveRequest = false;
                try
                {
                    var xmlDoc = new XmlDocument();

                    xmlDoc.AppendChild(xmlDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\""));
                    xmlDoc.AppendChild(xmlDoc.CreateElement(GetXMLElName()));

                    // Only building the document is locked. The disk write below runs outside the
                    // lock, so list updates are not held up by file I/O.
                    lock (thisLock)
                    {
                        try
                        {
                            configUpdateState = ConfigUpdateState.usSave;

                            // Формирование XML-файла
                            GetToXML(xmlDoc.DocumentElement, null, null, TrafInsp.ConfigAttrLevelType.conf_AttrLevelForSave);

                        }
                        finally
                        {
                            configUpdateState = ConfigUpdateState.usNone;
                        }
                    }

                    xmlDoc.Save(GetConfigFilePath(savePath));
                }
                catch (Exception e)
                {
                    // Errors are logged as loError, and the caller gets no signal.
                    saveRequest = true;
                    plugin.LogMessage(String.Format(PluginRes.strXMLConfigErrorSave, GetFileName(), e.Message), TIServicePlugin.EventType.loError);
                }
            }
        }
    }
}
