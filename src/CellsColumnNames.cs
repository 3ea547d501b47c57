/*
 * Maps column header names for cell data to target field names. Each static string holds
 * pipe-separated alternative headers and also serves as a Mapping key. TranslateObsoleteFieldName
 * asks ExchangeHelper.CheckName whether the given header matches a key and returns the mapped
 * field name, or the header unchanged when no key matches.
 */
using System;
using Alnotor.DataCollection.DataAccess;
using System.Collections.Generic;
using Alnotor.Warehouse;
using Description=System.ComponentModel.DescriptionAttribute;
using Alnotor.DataCollection.Xml;
using Alnotor.Tools;
using Alnotor.DataCollection;
namespace Alnotor.ZalvaVik
{
	public class CellsColumnNames
	{		
		public static string warhouseIdColumn;
		public static string nameColumn;		
		public static string barcodeColumn;		
		public static string descriptionColumn;		
		private static Dictionary<string, string> Mapping;

		static CellsColumnNames()
		{
			warhouseIdColumn = "склад|код склада|кодсклада";
			nameColumn = "название|наименование";
			barcodeColumn = "штрихкод|штрихкоды";
			descriptionColumn = "описание";

			Mapping = new Dictionary<string, string>(4);
			Mapping.Add(warhouseIdColumn, "WarehouseId");
			Mapping.Add(nameColumn, "Name");
			Mapping.Add(barcodeColumn, "Barcode");
			Mapping.Add(descriptionColumn, "Description");
		}
		#region Работа с Мэппингом
		public static string TranslateObsoleteFieldName(string value)
		{
			if (String.IsNullOrEmpty(value)) throw new ArgumentNullException ("Название поля не должно быть пустым.");

			foreach (KeyValuePair<string, string> pair in Mapping)
			{
				if (ExchangeHelper.CheckName(pair.Key, value))
				{
					// A matched key with an empty target ends the search and returns the input
					// unchanged; no pair in this table has an empty target.
					if (String.IsNullOrEmpty(pair.Value)) break;
					else return pair.Value;
				}
			}
			return value;
		} 
		#endregion
	}
}
