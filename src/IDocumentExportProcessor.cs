/*
 * Declares the hooks a document export script implements: a bool check before export, a flag with
 * a method for exporting the whole document at once, hooks before and after each item and each
 * table row, and a final hook on the document.
 */
using System;
using Alnotor.Warehouse;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик выгрузки документа (скрипт &lt;тип документа&gt;.cs в папке шаблонов выгрузки).
	/// </summary>
	public interface IDocumentExportProcessor
	{
		bool IsExportFullDocument { get; }
		bool OnPreExport(IStorageAccessProvider provider, DocumentType docType, Document doc);
		bool ExportDocFull(DocumentType docType, Document doc, string downloadFolder, string templatesFolder);
		bool OnPreDocItem(DocumentType docType, DocumentItem item);
		void OnPostDocItem(DocumentType docType, DocumentItem item);
		bool OnPreDocTableRow(DocumentTableInfo tableInfo, Row row);
		void OnPostDocTableRow(DocumentTableInfo tableInfo, Row row);
		void OnPostExport(DocumentType docType, Document doc);
	}
}
