/*
 * Maps spreadsheet column headers for products and their packings to dotted target paths such as
 * Product.Name or Packing.Barcode. Each static string lists pipe-separated header variants and
 * serves as a key in mapping. TranslateObsoleteFieldName returns the target of the first key that
 * ExchangeHelper.CheckName matches against the header, or the header itself. Unlike the cells and
 * pallets versions, null or empty input yields String.Empty instead of an exception.
 */
using System;
using Alnotor.DataCollection.DataAccess;
using System.Collections.Generic;
using Alnotor.Warehouse;
using Description = System.ComponentModel.DescriptionAttribute;
using Alnotor.DataCollection.Xml;
using Alnotor.Tools;
using Alnotor.DataCollection;

namespace Alnotor.ZalvaVik
{
	public class ProductColumnNames
	{		
		public static string nameColumn;
		public static string idColumn;
		public static string barcodeColumn;
		public static string markingColumn;
		public static string remainsColumn;
		public static string priceColumn;
		public static string packingIdColumn;
		public static string packingNameColumn;
		public static string unitsQuantityColumn;
		public static string qtyPolicyColumn;
		private static Dictionary<string, string> mapping;
		static ProductColumnNames()
		{
			nameColumn = "название|наименование|номенклатура";
			idColumn = "идентификатор|ид.|код";
			// Variants may contain spaces and periods; whether a given header matches them is
			// decided by CheckName, not by this class.
			barcodeColumn = "штрихкод|штрихкоды|Инвентарный номер|Инв. номер|Инвентаризационный номер";
			markingColumn = "артикул";
			remainsColumn = "на складе|остаток";
			priceColumn = "Цена|Стоимость";
			packingIdColumn = "ИдУпаковки|Ид. упаковки|код упаковки";
			packingNameColumn = "ИмяУпаковки|Имя упаковки|ед. изм.|единица|ед.";
			unitsQuantityColumn = "КолБазовыхУпаковок|Кол. базовых упаковок|Коэффициент";
			qtyPolicyColumn = "ИдПолитикиУчета|Ид. политики учета";

			// qtyPolicyColumn gets no entry, so a header that matches only its variants passes
			// through unchanged.
			mapping = new Dictionary<string, string>(10);
			mapping.Add(nameColumn, "Product.Name");
			mapping.Add(idColumn, "Product.Id");
			mapping.Add(barcodeColumn, "Packing.Barcode");
			mapping.Add(markingColumn, "Product.Marking");
			mapping.Add(remainsColumn, "Packing.Колво");
			mapping.Add(priceColumn, "Packing.Цена");
			mapping.Add(packingIdColumn, "Packing.Id");
			mapping.Add(packingNameColumn, "Packing.Name");
			mapping.Add(unitsQuantityColumn, "Packing.UnitsQuantity");
		}

		#region Работа с Мэппингом
		public static string TranslateObsoleteFieldName(string value)
		{
			if (String.IsNullOrEmpty(value)) return String.Empty;

			foreach (KeyValuePair<string, string> pair in mapping)
			{
				if (ExchangeHelper.CheckName(pair.Key, value))
				{
					if (String.IsNullOrEmpty(pair.Value)) break;
					else return pair.Value;
				}
			}
			return value;
		}
		#endregion
	}
}
