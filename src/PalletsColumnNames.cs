/*
 * Holds the accepted header names for the pallet barcode column, with a translation method shaped
 * like the ones for cells and products. Null or empty input throws ArgumentNullException.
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
	public class PalletsColumnNames
	{		
		public static string barcodeColumn;
		private static Dictionary<string, string> Mapping;
		static PalletsColumnNames()
		{
			barcodeColumn = "штрихкод|штрихкоды|код";

			Mapping = new Dictionary<string, string>(1);
			// The only target is empty, so a matching header ends the search and every non-empty
			// input comes back unchanged.
			Mapping.Add(barcodeColumn, "");
		}
		#region Работа с Мэппингом
		public static string TranslateObsoleteFieldName(string value)
		{
			if (String.IsNullOrEmpty(value)) throw new ArgumentNullException ("Название поля не должно быть пустым.");

			foreach (KeyValuePair<string, string> pair in Mapping)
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
