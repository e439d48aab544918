using System;
using System.Xml;

namespace TIPlugin
{
    /// <summary>
    /// Набор полезных функций, облегчающих разбор XML.
    /// </summary>
    public static class XMLUtils
    {

        /// <summary>
        /// Представляет bool в XML-атрибут
        /// </summary>
        /// <param name="value">bool-значение</param>
        /// <returns>string ("1" или "0")</returns>
        public static string BoolToAttr(bool value)
        {
            // Written as "1" or "0". The bool reader accepts both back, and also "-1" and "true".
            return value ? "1" : "0";
        }

        /// <summary>
        /// Устанавливает параметр config-элемента в значение, соответствующее значению во 
        /// входящем XML-элменте на указанном именнем узле атрибута (если он есть).
        /// </summary>
        /// <param name="el">XML-элемент, для которых нужно найти атрибут и прочитать из него значение</param>
        /// <param name="attrName">имя атрибута</param>
        /// <param name="value">куда помещает значение</param>
        public static void SetFromXMLAttr(XmlElement el, string attrName, ref string value)
        {
            // XML поля
            XmlAttribute xmlAttr = el.GetAttributeNode(attrName);
            // An absent attribute leaves value untouched, so the caller's preset default survives.
            // A present but empty attribute yields an empty string.
            if (xmlAttr != null)
            {
                // Проверка и обработка найденого поля.
                value = xmlAttr.Value;
            }
        }

        /// <summary>
        /// Устанавливает параметр config-элемента в значение, соответствующее значению во 
        /// входящем XML-элменте на указанном именнем узле атрибута (если он есть).
        /// </summary>
        /// <param name="el">XML-элемент, для которых нужно найти атрибут и прочитать из него значение</param>
        /// <param name="attrName">имя атрибута</param>
        /// <param name="value">куда помещает значение</param>
        public static void SetFromXMLAttr(XmlElement el, string attrName, ref bool value)
        {
            // XML поля
            XmlAttribute xmlAttr = el.GetAttributeNode(attrName);
            if (xmlAttr != null)
            {
                string lValue = xmlAttr.Value;
                // Only "1", "-1" or "true" in any letter case give true. Any other text, including
                // "0", "yes" or an empty value, gives false.
                value = ((lValue == "1") || (lValue == "-1") || (lValue.ToLower() == "true"));
            }
        }

        /// <summary>
        /// Устанавливает параметр config-элемента в значение, соответствующее значению во 
        /// входящем XML-элменте на указанном именнем узле атрибута (если он есть).
        /// </summary>
        /// <param name="el">XML-элемент, для которых нужно найти атрибут и прочитать из него значение</param>
        /// <param name="attrName">имя атрибута</param>
        /// <param name="value">куда помещает значение</param>
        public static void SetFromXMLAttr(XmlElement el, string attrName, ref int value)
        {
            // XML поля
            XmlAttribute xmlAttr = el.GetAttributeNode(attrName);
            // A present attribute that is empty, non-numeric or outside Int32 range throws
            // FormatException or OverflowException, and value is left unchanged.
            if (xmlAttr != null)
            {
                // Проверка и обработка найденого поля.
                value = Int32.Parse(xmlAttr.Value);
            }
        }

		
		/// <summary>
        /// Устанавливает параметр config-элемента в значение, соответствующее значению во 
        /// входящем XML-элменте на указанном именнем узле атрибута (если он есть).
        /// </summary>
        /// <param name="el">XML-элемент, для которых нужно найти атрибут и прочитать из него значение</param>
        /// <param name="attrName">имя атрибута</param>
        /// <param name="value">куда помещает значение</param>
        public static void SetFromXMLAttr(XmlElement el, string attrName, ref long value)
        {
            // XML поля
            XmlAttribute xmlAttr = el.GetAttributeNode(attrName);
            // Same rules as the int overload, but with the Int64 range.
            if (xmlAttr != null)
            {
                // Проверка и обработка найденого поля.
                value = Int64.Parse(xmlAttr.Value);
            }
        }

        /// <summary>
        /// Устанавливает параметр config-элемента в значение, соответствующее значению в 
        /// входящем XML-элменте на указанном именнем узле атрибута (если он есть).
        /// </summary>
        /// <param name="el">XML-элемент, для которых нужно найти атрибут и прочитать из него значение</param>
        /// <param name="attrName">имя атрибута</param>
        /// <param name="value">куда помещает значение</param>
        public static void SetFromXMLAttr(XmlElement el, string attrName, ref Guid value)
        {
            // XML поля
            XmlAttribute xmlAttr = el.GetAttributeNode(attrName);
            if (xmlAttr != null)
            {
                // Проверка и обработка найденого поля.
                string strV = xmlAttr.Value;
                // An empty attribute maps to Guid.Empty instead of throwing. Otherwise the text
                // must be a valid GUID, with or without the braces GetToXML writes, or
                // FormatException is thrown.
                if (String.IsNullOrEmpty(strV))
                    value = Guid.Empty;
                else
                    value = new Guid(strV);
            }
        }

		/// <summary>
		/// Преобразует .NET-дату в строку формата XSD (s)
		/// </summary>
		/// <param name="dateTime">.NET-дата</param>
		/// <returns>строка</returns>
        public static string DateTimeToXSD(DateTime dateTime)
        {
            // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with no fraction and no zone offset, so
            // DateTime.Kind is lost.
            return dateTime.ToString("s");
        }


    }
}
