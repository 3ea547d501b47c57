using System;
using System.Collections.Generic;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Header aliases for the document section, mapped to the Document field names.
	/// </summary>
	public class DocumentHeaderNames
	{
		private static Dictionary<string, string> mapping;

		static DocumentHeaderNames()
		{
			mapping = new Dictionary<string, string>(10);
			mapping.Add("идентификатор|ид.|код", "Id");
			mapping.Add("имя|название|наименование|номер", "Name");
			mapping.Add("дата|дата создания", "CreateDate");
			mapping.Add("тип|тип документа|вид документа", "DocumentTypeName");
			mapping.Add("склад|код склада", "WarehouseId");
			mapping.Add("назначение", "Appointment");
			mapping.Add("описание|комментарий", "Description");
			mapping.Add("штрихкод", "Barcode");
			mapping.Add("пользователь", "UserName");
			mapping.Add("терминал", "DeviceId");
		}

		#region Работа с Мэппингом
		/// <summary>
		/// Returns the document field name for a matched title, otherwise the input unchanged.
		/// </summary>
		public static string TranslateObsoleteHeaderName(string value)
		{
			return ExchangeHelper.TranslateName(mapping, value);
		}
		#endregion
	}
}
