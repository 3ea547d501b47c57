/*
 * Declares what a file converter offers. For products, pallets, tables, cells and documents it
 * gives the file name or names to read and a method that imports that data and uploads it, and it
 * can also export a document.
 */
using System;
using Alnotor.Warehouse;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Конвертер файлов обмена, которым пользуется Synchronizer.
	/// </summary>
	public interface IDataConverter
	{
		bool NotReadFirstString { set; }
		string GetExtension();
		string GetProductsFileName();
		void ImportProductsAndUpload(bool overwriteExisting = true);
		string GetPalletsFileName();
		void ImportPalletsAndUpload();
		string GetTableFilename(string tableName);
		void ImportTableAndUpload(DocumentTableInfo tableInfo);
		string GetCellsFileName();
		void ImportCellsAndUpload(bool overwriteExisting = true);
		string[] GetDocumentFilenames();
		void ImportDocumentAndUpload(string sourceName);
		void ExportDocument(Document doc);
	}
}
