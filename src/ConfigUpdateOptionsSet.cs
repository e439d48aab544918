/*
 * Flag bits, each a distinct power of two, are combined to steer how a config list is updated from
 * XML; XMLConfig.SetFromXML clears the items first, then sets defaults, then reads the root
 * element.
 */
using System;

namespace TIPlugin
{
	/// <summary>
	/// Опции обновления конфигурационного списка из XML
	/// </summary>
	[Flags]
	public enum ConfigUpdateOptionsSet
	{
		ConfigUpdate_None = 0,
		/// <summary>
		/// Either this bit or RootOnly is enough to make SetFromXML read the root element.
		/// </summary>
		ConfigUpdate_Root = 1,
		ConfigUpdate_RootSetDefault = 2,
		ConfigUpdate_RootOnly = 4,
		ConfigUpdate_ClearExistingItems = 8,
		ConfigUpdate_IgnoreNotExistsItems = 16,
		ConfigUpdate_InsertNotExistsItems = 32,
		ConfigUpdate_VerifySchema = 64,
		ConfigUpdate_LoadDefault = 128
	}
}
