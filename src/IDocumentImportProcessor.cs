/*
 * Declares the hooks a document import script implements: a bool check before import, and a flag
 * with a method that reads a whole file into a Document. OnPreDocItem and OnPreDocTableRow return
 * an item or row object, while the matching Post hooks take it back and return a bool, and a final
 * hook gets the built document.
 */
using System;
using Alnotor.Warehouse;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик загрузки документа (скрипт &lt;тип документа&gt;.cs в папке шаблонов загрузки).
	/// </summary>
	public interface IDocumentImportProcessor
	{
		bool IsImportFullDocument { get; }
		bool OnPreImport(IStorageAccessProvider provider, DocumentType docType);
		Document ImportDocFull(DocumentType docType, string docFileName, string uploadFolder, string templatesFolder);
		DocumentItem OnPreDocItem(Document doc);
		bool OnPostDocItem(DocumentType docType, DocumentItem item);
		Row OnPreDocTableRow(Document doc, DocumentTableInfo tableInfo);
		bool OnPostDocTableRow(DocumentType docType, DocumentTableInfo tableInfo, Row row);
		void OnPostImport(DocumentType docType, Document doc);
	}
}
