using System;
using System.Collections.Generic;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Header aliases for document item columns, mapped to the DocumentItem field names.
	/// </summary>
	public class DocumentColumnNames
	{
		public static string nameColumn;
		public static string idColumn;
		public static string packingIdColumn;
		public static string firstCellColumn;
		public static string secondCellColumn;
		public static string ssccColumn;
		public static string barcodesColumn;
		public static string markingColumn;
		public static string unitColumn;
		public static string declaredColumn;
		public static string currentColumn;
		private static Dictionary<string, string> mapping;

		static DocumentColumnNames()
		{
			nameColumn = "название|наименование|номенклатура|товар";
			idColumn = "идентификатор|ид.|код|код товара";
			packingIdColumn = "ИдУпаковки|Ид. упаковки|код упаковки";
			firstCellColumn = "ячейка|место хранения|ячейка отправитель";
			secondCellColumn = "ячейка 2|ячейка получатель";
			ssccColumn = "sscc|паллета|контейнер";
			barcodesColumn = "штрихкод|штрихкоды";
			markingColumn = "артикул";
			unitColumn = "ед. изм.|единица|ед.";
			declaredColumn = "заявлено|количество заявлено|план";
			currentColumn = "количество|кол-во|факт";

			// unitColumn has no DocumentItem field, so its titles are returned unchanged.
			mapping = new Dictionary<string, string>(10);
			mapping.Add(nameColumn, "ProductName");
			mapping.Add(idColumn, "ProductId");
			mapping.Add(packingIdColumn, "PackingId");
			mapping.Add(firstCellColumn, "FirstCellId");
			mapping.Add(secondCellColumn, "SecondCellId");
			mapping.Add(ssccColumn, "SSCC");
			mapping.Add(barcodesColumn, "ProductBarcode");
			mapping.Add(markingColumn, "ProductMarking");
			mapping.Add(declaredColumn, "DeclaredQuantity");
			mapping.Add(currentColumn, "CurrentQuantity");
		}

		#region Работа с Мэппингом
		/// <summary>
		/// Returns the item field name for a matched title, otherwise the input unchanged.
		/// </summary>
		public static string TranslateObsoleteFieldName(string value)
		{
			return ExchangeHelper.TranslateName(mapping, value);
		}
		#endregion
	}
}
