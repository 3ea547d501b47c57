using System;
using Alnotor.Warehouse;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик загрузки таблицы (скрипт &lt;таблица&gt;.cs в папке шаблонов загрузки).
	/// </summary>
	public interface ITableProcessor
	{
		RowCollection OnPreTable(DocumentTableInfo tableInfo);
		void OnPostTable(DocumentTableInfo tableInfo, ref RowCollection rows);
		Row OnPreTableRow(DocumentTableInfo tableInfo);
		bool OnPostTableRow(DocumentTableInfo tableInfo, ref Row row);
	}
}
