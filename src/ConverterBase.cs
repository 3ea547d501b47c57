/*
 * Converts warehouse data between files in configured folders and an IStorageAccessProvider;
 * subclasses supply the file format through the abstract and virtual read/write hooks. Export
 * picks a template from the download templates folder, or builds a default from the document type.
 * It gathers the document, its item collections or its tables section by section and writes each
 * object's values as one row. Imports read a file row by row, take the field schema from a one-row
 * template or from the file's first row, and stream rows into the provider's Begin/Add/End upload
 * calls; documents are filled section by section and uploaded whole. Optional processors, looked
 * up by '<name>.cs' in the templates folders and cached per name, can skip, replace or adjust rows
 * and documents before and after each step. Every operation opens the single mainExchanger and
 * closes it in a finally block, so operations on one instance must run one after another.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Linq;
using Alnotor.Warehouse;
using Alnotor.Parsing;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Subclasses implement the file format: the extension, section headers, row writing, source
	/// document reading and exchanger creation.
	/// </summary>
	public abstract class ConverterBase : IDataConverter, IDisposable
	{
		/// <summary>
		/// Supplies configuration (document types, tables, warehouses, products) and receives every
		/// upload; Dispose sets it to null, after which calls that use it fail.
		/// </summary>
		protected IStorageAccessProvider storageAccessProvider;

		#region Folders

		// Folders
		private string uploadConvertFolder;		// Folder with csv or excel files for upload
		private string downloadConvertFolder;	// Folder with csv or excel files for download
		// Special folders
		private string uploadConvertArchiveFolder;	// Folder with archive csv or excel files after upload
		/// <summary>
		/// Table templates are looked up here under the same file name as the data file, and import
		/// processor scripts as '&lt;table or type name&gt;.cs'.
		/// </summary>
		private string uploadTemplatesFolder;		// Folder with templates and scripts for upload
		/// <summary>
		/// Export templates are looked up here as '&lt;type&gt;.&lt;ext&gt;', then
		/// 'Документ.&lt;ext&gt;', then 'Document.&lt;ext&gt;'; export processor scripts as
		/// '&lt;type&gt;.cs'.
		/// </summary>
		private string downloadTemplatesFolder;		// Folder with templates and scripts for download

		#endregion Folders

		// Связка с реализацией парсеров файлов Excel и CSV (ReadNextRow и т.п.)
		protected IDataProvider mainExchanger;		// Основной загрузчик текущего файла
		/// <summary>
		/// Cached per document type name; a null lookup result is stored too, so a type without a
		/// script is looked up only once per instance.
		/// </summary>
		private Dictionary<string, IDocumentExportProcessor> docExporters;	// Обработчики документов выгрузки
		/// <summary>
		/// Same caching as the exporters, keyed by document type name; filled by
		/// GetDocImporter(DocumentType).
		/// </summary>
		private Dictionary<string, IDocumentImportProcessor> docImporters;	// Обработчики документов для загрузки

		// Загрузчики и обработчики табличных данных
		private Dictionary<string, ITableProcessor> tableProcessors;	// Обработчики табличных данных
		/// <summary>
		/// Valid only while ImportTableAndUpload runs: the provider event handlers read it, and the
		/// finally block there resets it to null.
		/// </summary>
		private ITableProcessor uploadTableProcessor;			// Обработчики табличных данных текущей табл. данных загрузки
		/// <summary>
		/// Set and cleared together with uploadTableProcessor; the handlers pass it to each
		/// processor callback.
		/// </summary>
		private DocumentTableInfo uploadTableInfo;				// Информация о табличной таблице для загрузки

		// Not so important properties
		public abstract string GetExtension();
		/// <summary>
		/// ExportDocument calls this before a section's rows only when the template was built by
		/// CreateDefaultDownloadTemplate.
		/// </summary>
		protected abstract void WriteSectionHeader(DocumentTemplateSectionInfo section);
		/// <summary>
		/// Receives one ArrayList per exported object, holding its values in the order of
		/// section.Items.
		/// </summary>
		protected abstract void WriteDocElements(DocumentTemplateSectionInfo section, object value);
		/// <summary>
		/// Called by ImportDocument after InitReader succeeded; the ref lets the implementation
		/// replace the document that gets uploaded.
		/// </summary>
		protected abstract void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc);
		/// <summary>
		/// InitReader and InitWriter call this each time and store the result in mainExchanger,
		/// replacing any earlier reference.
		/// </summary>
		protected abstract IDataProvider CreateExchanger();
		/// <summary>
		/// When true, the first valid row of a table, cells or products file is skipped as a header
		/// even if a template supplied the field names.
		/// </summary>
		public bool NotReadFirstString { get; set; }

		// Именование книг, содержащих информацию о разделах складах и товарах.
		protected List<string> _listExcludeAssemblies = new List<string>();
		/// <summary>
		/// Alternative file names separated by '|' and tried in order; the first one that exists in
		/// the upload folder wins.
		/// </summary>
		protected const string cellsBookName = "Места хранения|cells";
		private static string palletsBookName = "Контейнеры|pallets";
		protected const string productsBookName = "Номенклатура|products";

		/// <summary>
		/// Default is UTF-8; GetEncoding returns it unless a subclass overrides that, and
		/// SetEncoding replaces it.
		/// </summary>
		private System.Text.Encoding encoding = Encoding.UTF8;
		/// <summary>
		/// Used by ReadAndFormatFieldsString to split a template field line into names.
		/// </summary>
		protected char TemplateStringSeparator = ';';

		public ConverterBase(IStorageAccessProvider storageAccessProvider)
		{
			this.storageAccessProvider = storageAccessProvider;
		}

		#region Destructors / Disposing

		/// <summary>
		/// The finalizer runs the same cleanup as Dispose: the provider reference is dropped and
		/// the table processor cache is cleared.
		/// </summary>
		~ConverterBase()
		{
			Dispose(false);
		}

		/// <summary>
		/// Raises ProgressChanged only when there are subscribers; otherwise the call does nothing.
		/// </summary>
		protected void OnProgress(int progress, string message, bool iserror)
		{
			if (ProgressChanged != null)
			{
				var e = new ProgressInfo(progress, message, iserror);
				ProgressChanged(this, e);
			}
		}

		public virtual void ConvertDocumentDownload(Document doc)
		{
		}

		public event ProgressEventHandler ProgressChanged;

		/// <summary>
		/// Passes the script path and the exclude list to the helper; the result may be null, and
		/// the caller caches it either way.
		/// </summary>
		private ITableProcessor GetTableProcessor(string strFileName)
		{
			return ExchangeHelper.GetClassFromAssembly<ITableProcessor>(strFileName, _listExcludeAssemblies);
		}

		protected IDocumentExportProcessor GetDocExporter(string strFileName)
		{
			return ExchangeHelper.GetClassFromAssembly<IDocumentExportProcessor>(strFileName, _listExcludeAssemblies);
		}

		protected IDocumentImportProcessor GetDocImporter(string strFileName)
		{
			return ExchangeHelper.GetClassFromAssembly<IDocumentImportProcessor>(strFileName, _listExcludeAssemblies);
		}

		#endregion Destructors / Disposing

		#region Properties

		/// <summary>
		/// Builds '&lt;folder&gt;/&lt;name&gt;.&lt;ext&gt;'; for example, folder "in", name
		/// "products" and extension "csv" give "in/products.csv" with the platform separator.
		/// </summary>
		protected string GetFilename(string folder, string name)
		{
			string filename = Path.Combine(folder, name + "." + GetExtension());
			return filename;
		}

		protected string UploadFilename(string name)
		{
			return GetFilename(this.UploadConvertFolder, name);
		}

		protected string DownloadFilename(string name)
		{
			return GetFilename(this.DownloadConvertFolder, name);
		}

		// Writable sources
		public string UploadConvertFolder
		{
			get
			{
				return uploadConvertFolder;
			}
			set
			{
				uploadConvertFolder = value;
			}
		}
		public string DownloadConvertFolder
		{
			get
			{
				return downloadConvertFolder;
			}
			set
			{
				downloadConvertFolder = value;
			}
		}

		public string UploadConvertArchiveFolder
		{
			get { return uploadConvertArchiveFolder; }
			set { uploadConvertArchiveFolder = value; }
		}

		public string UploadTemplatesFolder
		{
			get { return uploadTemplatesFolder; }
			set { uploadTemplatesFolder = value; }
		}

		public string DownloadTemplatesFolder
		{
			get { return downloadTemplatesFolder; }
			set { downloadTemplatesFolder = value; }
		}

		/// <summary>
		/// Returns the live list, not a copy, so additions made here affect every later processor
		/// lookup.
		/// </summary>
		public List<string> ExcludeAssemblies
		{
			get
			{
				return _listExcludeAssemblies;
			}
		}

		protected virtual System.Text.Encoding GetEncoding()
		{
			return encoding;
		}

		public virtual void SetEncoding(System.Text.Encoding encoding)
		{
			this.encoding = encoding;
		}

		/// <summary>
		/// Turns the first template row into field names: string entries are trimmed and passed
		/// through TrimBracesAndQuotes, and null or empty entries become "{null}". A null or empty
		/// array gives null, which callers treat as "no template".
		/// </summary>
		protected List<string> ReadAndFormatTemplate(object[] list)
		{
			if (list != null && list.Length > 0)
			{
				List<string> fieldNames = new List<string>();
				Int32 i;
				for (i = 0; i < list.Length; i++)
				{
					// A non-string entry such as a number becomes null through the 'as' cast and
					// is therefore stored as "{null}".
					String strField = list[i] as String;
					if (!string.IsNullOrEmpty(strField))
					{
						strField = ExchangeHelper.TrimBracesAndQuotes(strField.Trim());
					}
					else
					{
						strField = "{null}";
					}
					fieldNames.Add(strField);
				}
				return fieldNames;
			}
			return null;
		}

		/// <summary>
		/// Writes one row per expandable: each section item is resolved against the current object,
		/// and the collected values go to WriteDocElements in item order.
		/// </summary>
		protected void IterateWriting(DocumentTemplateSectionInfo section, IEnumerable<Expandable> exps)
		{
			foreach (Expandable exp in exps)
			{
				ArrayList values = null;
				foreach (DocumentTemplateItemInfo item in section.Items)
				{
					if (values == null)
					{
						// The list is created only when the section has at least one item, so a
						// section without items writes nothing for any object.
						values = new ArrayList(section.Items.Count);
					}
					try
					{
						// Publishing the current object as the session variable "Item" lets both
						// template expressions and "Item.<field>" lookups resolve against it.
						Session.ActiveSession.SetWithoutEvent("Item", exp);
						object valueForSave = null;

						// An original name containing '{' (for example "{ProductId}") is evaluated
						// as a whole template; a plain name such as "ProductId" is looked up as
						// "Item.ProductId".
						if (item.OriginalNameValue.IndexOf('{') >= 0)
						{
							valueForSave = Session.ActiveSession.ProcessTemplate(item.OriginalNameValue);
						}
						else
						{
							var osNM = item.Name;
							if (!osNM.StartsWith("Item."))
								osNM = "Item." + osNM;
							valueForSave = Session.ActiveSession.FindTemplateValue(osNM, true);
						}
						values.Add(valueForSave);
					}
					catch (Exception e)
					{
						throw e;
					}
				}
				if (values != null)
				{
					WriteDocElements(section, values);
				}
			}
		}

		/// <summary>
		/// Assigns values by position: values[i] goes to the field named by the i-th section item.
		/// values must have at least as many entries as section.Items, because indexing happens
		/// outside the try.
		/// </summary>
		private void IterateSetExpandableValues(DocumentTemplateSectionInfo section, ArrayList values, Expandable exp)
		{
			Int32 i = 0;
			foreach (DocumentTemplateItemInfo item in section.Items)
			{
				object value = values[i];
				try
				{
					// A field that cannot be set is skipped, so the remaining fields of the row
					// are still assigned.
					exp.SetField(item.Name, value);
				}
				catch (Exception)
				{
				}
				i++;
			}
		}

		/// <summary>
		/// Routes one row of read values to the document header, a document item collection or a
		/// document table, depending on the section name, and lets the importer supply or reject
		/// the target object.
		/// </summary>
		protected void SetDocumentValues(Document doc, DocumentType docType, IDocumentImportProcessor importer, DocumentTemplateSectionInfo section, ArrayList values)
		{
			// Документ
			if (ExchangeHelper.IsEnds(section.Name, new string[] { "Items" }))
			{
				DocumentItemCollection docItems = null;
				// Only DeclaredItems and CurrentItems, with or without the "Document." prefix,
				// receive rows; any other "...Items" section, such as CombinedItems, leaves
				// docItems null and the row is dropped.
				if (section.Name == "DeclaredItems" || section.Name == "Document.DeclaredItems")
				{
					docItems = doc.DeclaredItems;
				}
				else if (section.Name == "CurrentItems" || section.Name == "Document.CurrentItems")
				{
					docItems = doc.CurrentItems;
				}
				if (docItems != null)
				{
					DocumentItem docItem = null;
					if (importer != null)
					{
						// The importer may return a prefilled item; null falls back to a new
						// DocumentItem.
						docItem = importer.OnPreDocItem(doc);
					}
					if (docItem == null)
					{
						docItem = new DocumentItem();
					}
					IterateSetExpandableValues(section, values, docItem);

					// An item without a packing takes its product's base packing, when the item
					// resolves a product.
					if (string.IsNullOrEmpty(docItem.PackingId))
					{
						var xp = docItem.Product;
						if (xp != null)
						{
							docItem.PackingId = xp.BasePackingId;
						}
					}

					bool addNewRecord = true;
					if (importer != null)
					{
						// If the importer returns false, the item is discarded after its fields
						// were already set.
						addNewRecord = importer.OnPostDocItem(docType, docItem);
					}
					if (addNewRecord)
					{
						docItems.Add(docItem);
					}
				}
			}
			else if (ExchangeHelper.IsDocumentName(section.Name))
			{
				IterateSetExpandableValues(section, values, doc);
			}
			else
			{
				// Any other section name is treated as a document table; a name not configured in
				// docType.Tables drops the row.
				String tableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
				DocumentTableInfo docTableInfo = docType.Tables.FindByName(tableName);
				if (docTableInfo != null)
				{
					Row row = null;
					if (importer != null)
					{
						row = importer.OnPreDocTableRow(doc, docTableInfo);
					}
					if (row == null)
					{
						row = new Row();
					}
					IterateSetExpandableValues(section, values, row);

					bool addNewRecord = true;
					if (importer != null)
					{
						addNewRecord = importer.OnPostDocTableRow(docType, docTableInfo, row);
					}
					if (addNewRecord)
					{
						// The document table is created on its first accepted row, so tables
						// without rows never appear in doc.Tables.
						DocumentTable docTable = doc.Tables.FindByName(tableName);
						if (docTable == null)
						{
							docTable = new DocumentTable();
							docTable.Name = docTableInfo.Name;
							doc.Tables.Add(docTable);
						}
						docTable.Rows.Add(row);
					}
				}
			}
		}

		/// <summary>
		/// Builds the fallback export template: a "Document" section with fixed header fields
		/// followed by the type's configured fields, then item sections. A null docType gives null,
		/// which ExportDocument reports as a missing template.
		/// </summary>
		protected DocumentTemplateInfo CreateDefaultDownloadTemplate(DocumentType docType)
		{
			if (docType != null)
			{
				DocumentTemplateInfo templateDoc = new DocumentTemplateInfo(docType.Name);
				DocumentTemplateSectionInfo itemDoc = new DocumentTemplateSectionInfo("Document");
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "Id"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "Name"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "Appointment"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "UserId"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "UserName"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "CreateDate"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "DocumentTypeName"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "WarehouseId"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "Barcode"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "Description"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "DistributeByBarcode"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "ServerHosted"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "DeviceId"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "DeviceName"));
				itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, "DeviceIP"));
				//добавление соответствующих конфигурации колонок в секции
				if (docType.Fields.Count > 0)
				{
					foreach (FieldInfo field in docType.Fields)
					{
						itemDoc.Items.Add(new DocumentTemplateItemInfo(itemDoc, field.FieldName));
					}
				}
				templateDoc.Sections.Add(itemDoc);
				// Only the combined item collection gets a default section.
				DocumentTemplateSectionInfo[] itemItems = CreateDefaultDocumentItemsSection(docType, "CombinedItems");
				if (itemItems.Length > 0)
				{
					foreach (DocumentTemplateSectionInfo temp in itemItems)
					{
						templateDoc.Sections.Add(temp);
					}
				}
				return templateDoc;
			}
			return null;
		}

		/// <summary>
		/// Creates one section per requested name, each with the fixed item columns followed by the
		/// type's configured columns; a null name list gives an empty array.
		/// </summary>
		private DocumentTemplateSectionInfo[] CreateDefaultDocumentItemsSection(DocumentType docType, params string[] sectionNames)
		{
			List<DocumentTemplateSectionInfo> items = new List<DocumentTemplateSectionInfo>();
			if (sectionNames != null)
			{
				foreach (string sectionName in sectionNames)
				{
					DocumentTemplateSectionInfo itemItems = new DocumentTemplateSectionInfo(sectionName);
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "Index"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "ProductId"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "ProductName"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "ProductMarking"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "ProductBarcode"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "PackingId"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "DeclaredQuantity"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "CurrentQuantity"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "FirstCellId"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "FirstStorageBarcode"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "SecondCellId"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "SecondStorageBarcode"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "SSCC"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "RegisteredDate"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "RegistrationDate"));
					itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, "ExpiredDate"));
					// Добавление соответствующих конфигурации колонок в документе
					if (docType.Columns.Count > 0)
					{
						foreach (FieldInfo col in docType.Columns)
						{
							itemItems.Items.Add(new DocumentTemplateItemInfo(itemItems, col.FieldName));
						}
					}
					items.Add(itemItems);
				}
			}
			return items.ToArray();
		}

		/// <summary>
		/// Builds a section named after the table with one item per configured field; a table
		/// without fields gives an empty section.
		/// </summary>
		private DocumentTemplateSectionInfo CreateDefaultDocumentTableSection(DocumentTableInfo docTable)
		{
			DocumentTemplateSectionInfo txtTemplate = new DocumentTemplateSectionInfo(docTable.Name);
			// Добавление соответствующих конфигурации колонок в документе
			if (docTable.Fields.Count > 0)
			{
				foreach (FieldInfo col in docTable.Fields)
				{
					txtTemplate.Items.Add(new DocumentTemplateItemInfo(txtTemplate, col.FieldName));
				}
			}
			return txtTemplate;
		}

		/// <summary>
		/// Splits a template line on TemplateStringSeparator, drops trailing blank fields and trims
		/// the rest. For example, parsed fields ["Id", "", "Name", "", ""] give lastNonEmpty = 2
		/// and the result ["Id", "{null}", "Name"]. A line whose fields are all blank returns null.
		/// </summary>
		protected List<string> ReadAndFormatFieldsString(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentNullException("Строка со списком полей не может быть пустой.");
			}
			var fields = CsvParser.ParseLine(value, TemplateStringSeparator);
			if (fields == null || fields.Count == 0)
			{
				return null;
			}
			// Scans backwards for the last field with non-whitespace content; if none is found it
			// stays at -1, so the loop below never runs.
			Int32 lastNonEmpty = fields.Count - 1;
			for (; lastNonEmpty >= 0; lastNonEmpty--)
			{
				if (!string.IsNullOrEmpty(((String)fields[lastNonEmpty]).Trim()))
				{
					break;
				}
			}

			List<string> fieldNames = null;
			for (Int32 i = 0; i <= lastNonEmpty; i++)
			{
				if (fieldNames == null)
				{
					fieldNames = new List<string>();
				}
				String strField = fields[i] as String;
				// Only truly empty fields become "{null}"; a whitespace-only field inside the kept
				// range is trimmed to "".
				if (!string.IsNullOrEmpty(strField))
				{
					strField = strField.Trim();
				}
				else
				{
					strField = "{null}";
				}
				fieldNames.Add(strField);
			}
			return fieldNames;
		}

		/// <summary>
		/// Returns the final column names. Without template names, the header row supplies them (an
		/// empty header becomes "{empty}"); with template names, each is checked for emptiness and
		/// brace-trimmed. Neither gives an exception.
		/// </summary>
		private string[] CheckAndReturnTableSchema(List<string> fieldNames, IList headers)
		{
			Boolean isCustomSchema = false;
			if (fieldNames == null || fieldNames.Count == 0)
			{
				if (headers != null && headers.Count > 0)
				{
					fieldNames = new List<string>();
					var fnames = this.ConvertValues(headers);
					foreach (string fColumn in fnames)
					{
						String strField = null;
						if (string.IsNullOrEmpty(fColumn))
						{
							strField = "{empty}";
						}
						else
						{
							strField = ExchangeHelper.TrimBracesAndQuotes(fColumn);
						}
						fieldNames.Add(strField);
					}
					isCustomSchema = true;
				}
			}
			if (fieldNames != null)
			{
				if (!isCustomSchema)
				{
					// ImportTableForUpload passes null headers whenever template names exist, so
					// this count check only applies when another caller passes both.
					if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
					{
						throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
					}
					for (Int32 i = 0; i < fieldNames.Count; i++)
					{
						if (string.IsNullOrEmpty(fieldNames[i]))
						{
							throw new Exception("Имя колонки таблицы не может быть пустым!");
						}
						else
						{
							fieldNames[i] = ExchangeHelper.TrimBracesAndQuotes(fieldNames[i]);
						}
					}
				}
				return fieldNames.ToArray();
			}
			throw new Exception("Схема не может быть пустой.");
		}

		/// <summary>
		/// Replaces mainExchanger with a new exchanger opened for writing; the result tells whether
		/// the target could be opened.
		/// </summary>
		protected virtual bool InitWriter(string filename)
		{
			mainExchanger = CreateExchanger();
			return mainExchanger.InitExchange(filename, ExchangeDirection.To);
		}

		/// <summary>
		/// By default a TextReader can't be opened: ImportTableForUpload then reads nothing and
		/// begins no upload.
		/// </summary>
		protected virtual bool InitReader(TextReader reader)
		{
			return false;
		}

		/// <summary>
		/// Replaces mainExchanger with a new exchanger opened for reading; every read hook below
		/// works on it.
		/// </summary>
		protected virtual bool InitReader(string filename)
		{
			mainExchanger = CreateExchanger();
			return mainExchanger.InitExchange(filename, ExchangeDirection.From);
		}

		/// <summary>
		/// Table imports read through this hook, so subclasses can read tables differently from
		/// cells and products.
		/// </summary>
		protected virtual IList ReadNextRowForTable(bool readNull = true)
		{
			return GeneralReadNextRow(readNull);
		}

		/// <summary>
		/// The default returns null, which IsReadedValid rejects; subclasses return one row's
		/// values.
		/// </summary>
		protected virtual IList GeneralReadNextRow(bool readNull = true)
		{
			return null;
		}

		/// <summary>
		/// LoadDocTemplate casts the result to string, so overrides used for templates must return
		/// whole lines.
		/// </summary>
		protected virtual object ReadNextExchangerRawData(bool readNull = true)
		{
			return null;
		}

		/// <summary>
		/// Requires an open exchanger from InitWriter.
		/// </summary>
		protected virtual void WriteRow(object data)
		{
			this.mainExchanger.SendData(data);
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Finds the export template for the document's type and that type's configuration, then
		/// delegates to the three-argument overload. A null document does nothing; any failure is
		/// logged with the document's Id and Name and rethrown.
		/// </summary>
		public void ExportDocument(Document doc)
		{
			if (doc != null)
			{
				try
				{
					String docTypeName = doc.DocumentTypeName;
					// Lookup order in the download templates folder: "<type>.<ext>", then
					// "Документ.<ext>", then "Document.<ext>"; if none exists, export stops with
					// an exception.
					String filenameTemplateDoc = Path.Combine(this.DownloadTemplatesFolder, docTypeName + "." + this.GetExtension());
					if (!File.Exists(filenameTemplateDoc))
					{
						filenameTemplateDoc = Path.Combine(this.DownloadTemplatesFolder, "Документ." + this.GetExtension());
					}
					if (!File.Exists(filenameTemplateDoc))
					{
						filenameTemplateDoc = Path.Combine(this.DownloadTemplatesFolder, "Document." + this.GetExtension());
					}

					if (!File.Exists(filenameTemplateDoc))
					{
						throw new Exception(string.Format("Шаблон документа '{0}' отсутствует!", docTypeName));
					}

					DocumentType docType = null;
					// The type must exist in the provider's configuration, since processors,
					// default templates and table lookups all depend on it.
					DocumentTypeCollection documentTypes = this.storageAccessProvider.GetDocumentTypes();
					if (documentTypes != null)
						docType = documentTypes.FindByName(doc.DocumentTypeName);
					if (docType == null)
						throw new Exception(string.Format("Не найден тип документа в конфигурации '{0}'", doc.DocumentTypeName));
					this.ExportDocument(doc, docType, filenameTemplateDoc);
				}
				catch (Exception ex)
				{
					Log.Write(string.Format("Ошибка конвертации документа '{0} - {1}'", doc.Id, doc.Name), ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Parses a line-based template: a line starting with '#' opens a section, and each other
		/// line adds field items to the most recent section. A missing file returns null; a file
		/// that can't be opened returns a template without sections.
		/// </summary>
		protected virtual DocumentTemplateInfo LoadDocTemplate(string filename)
		{
			DocumentTemplateInfo docTemplate = null;
			try
			{
				// Шаблон таблицы импорта (заголовка и количества полей), если шаблона нет, то на основе его 
				// количества полей берётся заголовок из первой строки (две первых колонки с обязательным заполнением это Id и Name)
				if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
				{
					// The template is named after the file without its extension.
					docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(filename));
					if (this.InitReader(filename))
					{
						String strLine;
						DocumentTemplateSectionInfo templateSection = null;

						// Reads raw lines until the subclass reports the end of the source.
						while (!this.EndOfSource)
						{
							strLine = (String)this.ReadNextExchangerRawData();
							if (!string.IsNullOrEmpty(strLine))
							{
								// Trailing separators are cut, so "Id;Name;;" becomes "Id;Name"
								// before parsing.
								strLine = strLine.TrimEnd(';');
								// Разделы документа начинаются с символа "#" (если линия не соединена - для обратной совместимости)
								if (strLine.StartsWith("#"))
								{
									// Наименование раздела
									String sectionLine = strLine.Substring(1);
									// For example, "#{Document.DeclaredItems}" gives the section
									// name "DeclaredItems" and keeps "{Document.DeclaredItems}" as
									// its original value.
									DocumentTemplateSectionInfo templateSection2 = new DocumentTemplateSectionInfo(sectionLine.TrimStart('{').TrimEnd('}').Replace("Document.", ""));
									templateSection2.OriginalNameValue = sectionLine;
									docTemplate.Sections.Add(templateSection2);
									templateSection = templateSection2;
								}
								else
								{
									// A line with only blank fields gives null here and adds no
									// items.
									List<string> fields = this.ReadAndFormatFieldsString(strLine);
									if (fields != null && fields.Count > 0)
									{
										// Формируем названия полей в формат полей шаблона с использованием {}
										foreach (String fieldName in fields)
										{
											if (string.IsNullOrEmpty(fieldName))
											{
												throw new ArgumentException("Наименование поля не может быть пустым.");
											}
											// The item name loses its braces, while
											// OriginalNameValue keeps them, so IterateWriting can
											// later tell a template expression from a plain field
											// name.
											String fName = fieldName.TrimStart('{').TrimEnd('}');
											// Имена колонок заголовка и колонок документа различаются
											if (docTemplate.Sections.Count > 1)
											{
												fName = DocumentColumnNames.TranslateObsoleteFieldName(fName);
											}
											else
											{
												fName = DocumentHeaderNames.TranslateObsoleteHeaderName(fName);
											}
											DocumentTemplateItemInfo item = new DocumentTemplateItemInfo(templateSection, fName);
											item.OriginalNameValue = fieldName;
											templateSection.Items.Add(item);
										}
									}
								}
							}
						}
					}
				}
				return docTemplate;
			}
			catch (Exception ex)
			{
				docTemplate = null;
			}
			finally
			{
				// Closing here matters: the template is read through the same mainExchanger that
				// the calling export or import reopens afterwards.
				this.DisposeExchanger();
			}
			return docTemplate;
		}

		/// <summary>
		/// Loads or builds the template, asks the export processor whether to continue or whether
		/// it writes the document itself, then opens the output file and writes each section's
		/// objects. The exchanger is closed at the end whatever happens.
		/// </summary>
		public virtual void ExportDocument(Document doc, DocumentType docType, string templateFilename)
		{
			try
			{
				// Stays true when a template file was loaded; it is set to false for the built-in
				// default, and only then are section headers written.
				Boolean isDefaultTemplate = true;
				DocumentTemplateInfo docTemplate = LoadDocTemplate(templateFilename);
				if (docTemplate == null)
				{
					isDefaultTemplate = false;
					docTemplate = CreateDefaultDownloadTemplate(docType);
					if (docTemplate == null)
					{
						throw new Exception("Валидный файл шаблона документа отсутствует");
					}
				}
				// Наименование документа представляет наименование csv или xls файла
				string docName = doc.Name;
				// An empty name becomes a timestamp, for example "Документ 05.03.2024 14.30"
				// (format dd.MM.yyyy HH.mm).
				if (docName == null || docName == string.Empty)
				{
					docName = string.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
				}
				else
				{
					// Every character not allowed in file names becomes '.', so "A/B" gives "A.B"
					// on any platform where '/' is invalid.
					foreach (Char ch in Path.GetInvalidFileNameChars())
					{
						// Такое наименование при отправке на устройство создавало проблемы
						docName = docName.Replace(ch, '.');
					}
				}

				string docFileName = Path.Combine(this.DownloadConvertFolder, docName + "." + this.GetExtension());
				IDocumentExportProcessor expHandler = this.GetDocExporter(docType);
				Boolean canContinue = true;
				if (expHandler != null)
				{
					// A processor returning false from OnPreExport stops the export before any
					// file is created.
					canContinue = expHandler.OnPreExport(this.storageAccessProvider,docType, doc);
					if (canContinue && expHandler.IsExportFullDocument)
					{
						// ExportDocFull returning true means the processor wrote the document
						// itself, so the normal writing below is skipped.
						canContinue = !expHandler.ExportDocFull(docType, doc, DownloadConvertFolder, DownloadTemplatesFolder);
					}
				}
				if (!canContinue)
				{
					return;
				}
				if (this.InitWriter(docFileName))
				{
					foreach (DocumentTemplateSectionInfo section in docTemplate.Sections)
					{
						DocumentItemCollection docItems = null;
						// Для каждого шаблона определить и подсчитать количество записей в коллекциях, в совпадающих разделах документа
						List<Expandable> expandables = new List<Expandable>();
						DocumentTable docTable = null;
						// The section name picks the source: the document header, one of the item
						// collections, or a document table with a matching name.
						if (ExchangeHelper.IsDocumentName(section.Name))
						{
							expandables.Add(doc);
						}
						else if (ExchangeHelper.IsEnds(section.Name, new string[] { "Items" }))
						{
							// Only exact collection names match here; LoadDocTemplate has already
							// stripped a "Document." prefix from section names.
							switch (section.Name)
							{
								case "CombinedItems":
									docItems = doc.CombinedItems;
									break;
								case "DeclaredItems":
									docItems = doc.DeclaredItems;
									break;
								case "CurrentItems":
									docItems = doc.CurrentItems;
									break;
							}
							if (docItems != null)
							{
								foreach (DocumentItem item in docItems)
								{
									// Получаем значение о необходимости обработки объекта обработчиком
									var addNewRecord = true;
									if (expHandler != null)
									{
										// The processor can exclude individual items from the
										// output.
										addNewRecord = expHandler.OnPreDocItem(docType, item);
									}
									if (addNewRecord)
									{
										expandables.Add(item);
									}
								}
							}
						}
						else
						{
							String tableName = ExchangeHelper.GetDocumentTableNameOnly(section.Name);
							docTable = doc.Tables.FindByName(tableName);
							if (docTable != null)
							{
								foreach (Row row in docTable.Rows)
								{
									// Получаем значение о необходимости обработки объекта обработчиком
									var addNewRecord = true;
									if (expHandler != null)
									{
										// Rows are checked against the configured table info
										// looked up by the document table's name.
										addNewRecord = expHandler.OnPreDocTableRow(docType.Tables.FindByName(docTable.Name), row);
									}
									if (addNewRecord)
									{
										expandables.Add(row);
									}
								}
							}
						}

						// A section with nothing to write emits neither a header nor rows.
						if (expandables.Count > 0)
						{
							// если шаблон с заголовком - первая инициализированная строка шаблона является заголовком
							if (!isDefaultTemplate)
							{
								WriteSectionHeader(section);
							}

							IterateWriting(section, expandables);

							// Обработка выгружаемых строк
							if (expHandler != null)
							{
								// Post callbacks run over every row or item of the source
								// collection, including those that the pre callbacks excluded from
								// the output.
								if (docTable != null)
								{
									foreach (Row row in docTable.Rows)
									{
										expHandler.OnPostDocTableRow(docType.Tables.FindByName(docTable.Name), row);
									}
								}
								else if (docItems != null)
								{
									foreach (DocumentItem item in docItems)
									{
										expHandler.OnPostDocItem(docType, item);
									}
								}
							}
						} // if (expandables.Count > 0)
					}

					if (expHandler != null)
					{
						expHandler.OnPostExport(docType, doc);
					}
				}
			}
			finally
			{
				this.DisposeExchanger();
			}
		}

		#region BaseMethods

		/// <summary>
		/// Closes and forgets the current exchanger; repeated calls are harmless because the field
		/// is null after the first one.
		/// </summary>
		protected virtual void DisposeExchanger()
		{
			if (this.mainExchanger != null)
			{
				this.mainExchanger.CloseExchange();
				this.mainExchanger = null;
			}
		}

		/// <summary>
		/// Returns false when no exchanger is open.
		/// </summary>
		protected virtual bool ResetExchanger()
		{
			if (this.mainExchanger != null)
				return this.mainExchanger.ResetExchange();
			return false;
		}

		/// <summary>
		/// Every read loop runs until this becomes true; the base value is always false, so the
		/// loops end only through an override.
		/// </summary>
		protected virtual bool EndOfSource
		{
			get { return false; }
		}

		/// <summary>
		/// Rejects rows that are null, empty, made only of null values, or whose first field is a
		/// string starting with '#' (a comment). For example, [null, "", null] is still valid
		/// because "" is not null, and ["#note", "x"] is skipped.
		/// </summary>
		protected virtual bool IsReadedValid(IList array)
		{
			bool bIsValid = true;
			if (array == null || array.Count == 0)
			{
				bIsValid = false;
				// Если последний возвращённый объект нулевой, то это конец данных, если строка адекватная, но в ней нет значений, то это строка нулей
			}
			else
			{
				bool isNullField = true;
				foreach (Object item in array)
				{
					if (item != null)
					{
						isNullField = false;
						break;
					}
				}
				if (isNullField)
				{
					bIsValid = false;
				}
				// Игнорируемые строки начинаются со знака # для комментирования
				// Только для прочитанных строк - не шаблонов!
				if (bIsValid)
				{
					String strValue = array[0] as String;
					if (!string.IsNullOrEmpty(strValue) && strValue.StartsWith("#"))
					{
						bIsValid = false;
					}
				}
			}
			return bIsValid;
		}

		/// <summary>
		/// Created lazily on first access.
		/// </summary>
		protected Dictionary<string, IDocumentExportProcessor> DocumentExporters
		{
			get
			{
				if (docExporters == null)
				{
					docExporters = new Dictionary<string, IDocumentExportProcessor>();
				}
				return docExporters;
			}
		}

		private Dictionary<string, IDocumentImportProcessor> DocumentImporters
		{
			get
			{
				if (docImporters == null)
				{
					docImporters = new Dictionary<string, IDocumentImportProcessor>();
				}
				return docImporters;
			}
		}

		/// <summary>
		/// Dispose clears only this cache; the exporter and importer caches last as long as the
		/// instance.
		/// </summary>
		private Dictionary<string, ITableProcessor> TableProcessors
		{
			get
			{
				if (tableProcessors == null)
				{
					tableProcessors = new Dictionary<string, ITableProcessor>();
				}
				return tableProcessors;
			}
		}

		#endregion BaseMethods

		#region UploadTables
		/// <summary>
		/// Извлечение таблицы из файла в папке загрузки и загрузка её в хранилище
		/// </summary>
		/// <param name="tableInfo"></param>
		public void ImportTableAndUpload(DocumentTableInfo tableInfo)
		{
			// Reads the table from its file in the upload folder.
			this.ImportTableAndUpload(tableInfo, null);
		}

		/// <summary>
		/// Binds the table's processor (from cache or '&lt;table&gt;.cs' in the upload templates
		/// folder) for the duration of the upload, then reads the file or the given reader into the
		/// provider. The processor binding is always cleared afterwards.
		/// </summary>
		public void ImportTableAndUpload(DocumentTableInfo tableInfo, TextReader reader)
		{
			try
			{
				string filename = UploadFilename(tableInfo.Name);

				// With a reader supplied the file need not exist; without one, a missing file ends
				// the call silently.
				if (reader == null && !File.Exists(filename))
				{
					return;
				}

				this.uploadTableInfo = tableInfo;
				if (!this.TableProcessors.TryGetValue(tableInfo.Name, out this.uploadTableProcessor))
				{
					string fileScriptName = Path.Combine(this.UploadTemplatesFolder, tableInfo.Name + ".cs");
					this.uploadTableProcessor = this.GetTableProcessor(fileScriptName);
					// A null processor is cached as well, and the event handlers then take their
					// default paths.
					this.TableProcessors.Add(tableInfo.Name, this.uploadTableProcessor);
				}
				ImportTableForUpload(filename, reader);
			}
			finally
			{
				this.uploadTableProcessor = null;
				this.uploadTableInfo = null;
			}
		}

		/// <summary>
		/// Subscribes to the provider's upload events, reads rows, begins the upload on the first
		/// valid row and adds each data row. In the finally block the exchanger is closed, the
		/// upload is ended only if it began, and the handlers are detached.
		/// </summary>
		private void ImportTableForUpload(string tableFilename, TextReader reader)
		{
			Boolean isBegin = false;
			try
			{
				// The handlers forward the provider's upload events to uploadTableProcessor; they
				// stay attached until after EndUploadTableArr, so events raised while ending still
				// reach them.
				storageAccessProvider.UploadingTableBegining += connector_UploadingTableBegining;
				storageAccessProvider.UploadingTableRowAdded += connector_UploadingTableRowAdded;
				storageAccessProvider.UploadingTableRowAdding += connector_UploadingTableRowAdding;
				storageAccessProvider.UploadingTableEnding += connector_UploadingTableEnding;

				// The template has the same file name as the data file, for example "orders.csv"
				// in the templates folder for "orders.csv" in the upload folder.
				string fileTemplateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(tableFilename));

				// 1) Загрузка Шаблонов таблиц
				List<string> fieldNames = LoadTemplateForTable(fileTemplateName);

				Int32 rowNumber = 0;
				Int32 iFieldsCount = 0;
				Boolean isInit = false;
				if (reader == null)
				{
					isInit = this.InitReader(tableFilename);
				}
				else
				{
					isInit = this.InitReader(reader);
				}
				if (isInit)
				{
					while (!this.EndOfSource)
					{
						IList fieldValues = this.ReadNextRowForTable();
						if (IsReadedValid(fieldValues))
						{
							if (rowNumber == 0)
							{
								// The first row is consumed as a header when NotReadFirstString is
								// set or when no template exists; with a template and the flag
								// off, it is also uploaded as data.
								Boolean isArrayParams = this.NotReadFirstString || fieldNames == null;
								// Header values are offered only when there is no template;
								// otherwise the template names alone define the schema.
								String[] tableFields = CheckAndReturnTableSchema(fieldNames, fieldNames != null ? null : fieldValues);
								// Количество полей на основании признака NotReadFirstString или наличия шаблона
								iFieldsCount = tableFields.Length;

								// iFieldsCount fixes the width that every later row is cut to.
								storageAccessProvider.BeginUploadTableArr(tableFields, this.uploadTableInfo.Name, true);
								isBegin = true;

								// если первя строка заголовок
								if (isArrayParams)
								{
									rowNumber++;
									continue;
								}
							}
							// Guards against adding rows when no upload was begun.
							if (!isBegin)
							{
								// Если ошибка при инициализации таблицы выходим за пределы обработки
								return;
							}
							// Extra columns are cut to the schema width: with 3 fields, a row of 5
							// values keeps its first 3; a row of 2 values is passed on unchanged.
							if (fieldValues.Count > iFieldsCount)
							{
								// Если массив полей больше, то колонки со следующими данными игнорируются
								List<Object> oses = new List<object>(iFieldsCount);
								for (Int32 i = 0; i < iFieldsCount; i++)
								{
									oses.Add(fieldValues[i]);
								}
								fieldValues = oses;
							}
							storageAccessProvider.AddRowToUploadTableArr(this.ConvertValues(fieldValues));
							rowNumber++;
						}
					}
				}
			}
			finally
			{
				this.DisposeExchanger();
				if (isBegin)
				{
					storageAccessProvider.EndUploadTableArr();
				}
				storageAccessProvider.UploadingTableBegining -= connector_UploadingTableBegining;
				storageAccessProvider.UploadingTableRowAdded -= connector_UploadingTableRowAdded;
				storageAccessProvider.UploadingTableRowAdding -= connector_UploadingTableRowAdding;
				storageAccessProvider.UploadingTableEnding -= connector_UploadingTableEnding;
			}
		}

		/// <summary>
		/// Gives the processor the collected rows at the end of the upload; it may replace them
		/// through ref, and the event arguments carry the result back to the provider.
		/// </summary>
		private void connector_UploadingTableEnding(object sender, TableExchangeEventArgs e)
		{
			if (this.uploadTableProcessor != null)
			{
				var table = e.Rows;
				if (table != null)
				{
					// The processor may replace the collected rows through ref.
					this.uploadTableProcessor.OnPostTable(this.uploadTableInfo, ref table);
					e.Rows = table;
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Lets the processor create the row object before values are added; Handled is set even if
		/// it returns null.
		/// </summary>
		private void connector_UploadingTableRowAdding(object sender, TableExchangeEventArgs e)
		{
			if (this.uploadTableProcessor != null)
			{
				var row = this.uploadTableProcessor.OnPreTableRow(this.uploadTableInfo);
				e.Row = row;
				e.Handled = true;
			}
		}

		/// <summary>
		/// The processor's return value decides Handled for the added row; without a processor or a
		/// row, Handled is simply set to true.
		/// </summary>
		private void connector_UploadingTableRowAdded(object sender, TableExchangeEventArgs e)
		{
			if (this.uploadTableProcessor != null)
			{
				var row = e.Row;
				if (row != null)
				{
					e.Handled = this.uploadTableProcessor.OnPostTableRow(this.uploadTableInfo, ref row);
					e.Row = row;
					return;
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Lets the processor supply the initial row collection for the table.
		/// </summary>
		private void connector_UploadingTableBegining(object sender, TableExchangeEventArgs e)
		{
			if (this.uploadTableProcessor != null)
			{
				var table = this.uploadTableProcessor.OnPreTable(this.uploadTableInfo);
				e.Rows = table;
				e.Handled = true;
			}
		}
		#endregion UploadTables

		/// <summary>
		/// Получение файла контейнеров (pallets) 
		/// </summary>
		/// <returns></returns>
		public string GetPalletsFileName()
		{
			// Tries "Контейнеры" then "pallets" in the upload folder; null when neither file
			// exists.
			string[] palletsNames = palletsBookName.Split('|');
			string palletsFileName = null;
			foreach (string name in palletsNames)
			{
				String filename = Path.Combine(this.UploadConvertFolder, name + "." + this.GetExtension());
				if (File.Exists(filename))
				{
					palletsFileName = filename;
					break;
				}
			}
			return palletsFileName;
		}


		/// <summary>
		/// Reads the pallets file: the first valid row is passed over as a header, and from each
		/// later row the first field, with spaces removed, is read as a pallet barcode. Rows whose
		/// first field is missing or blank are skipped.
		/// </summary>
		public void ImportPalletsAndUpload()
		{
			string fileName = GetPalletsFileName();
			if (fileName == null)
			{
				return;
			}
			Int32 codeIndex = 0;
			Boolean isArrayParams = false;
			if (this.InitReader(fileName))
			{
				Int32 rowNumber = 0;
				while (!this.EndOfSource)
				{
					IList values = this.GeneralReadNextRow();
					if (IsReadedValid(values))
					{
						// Первая строка не читается как данные - игнорируем - уже проверено ранее
						if (rowNumber == 0)
						{
							// values can't be null here because IsReadedValid rejected null rows.
							if (values != null)
							{
								isArrayParams = true;
							}
						}
						else
						{
							Pallet pallet = new Pallet();
							// Определяем код контейнера как первое поле в файле, убирая пробелы
							if (values.Count <= codeIndex)
							{
								continue;
							}
							String value = values[codeIndex] as String;
							// Spaces are removed anywhere in the code, so "A 12 3" gives "A123"; a
							// non-string value is treated as empty.
							value = (value ?? "").Replace(" ", "");
							if (string.IsNullOrEmpty(value))
							{
								continue;
							}
							pallet.Barcode = value;
						}
						rowNumber++;
					}
				}
				this.DisposeExchanger();
			}
		}
		#endregion Methods

		public virtual void BeginConvertDocumentsDownload() { }
		public virtual void EndConvertDocumentsDownload() { }

		/// <summary>
		/// Document upload goes through ImportDocument, which subclasses may override.
		/// </summary>
		public void ImportDocumentAndUpload(string sourceName)
		{
			this.ImportDocument(sourceName);
		}

		/// <summary>
		/// Hook for formats that build the whole document themselves; returning null selects
		/// template-driven reading.
		/// </summary>
		protected virtual Document ConvertDocumentForUpload(string file, DocumentType docType)
		{
			return null;
		}

		/// <summary>
		/// Finds the document type from the file name, builds the document through the hook, a
		/// full-import processor or ReadSourceDocument, fills in missing warehouse, Id and Name,
		/// and uploads it. A missing file returns silently; any failure propagates, and the
		/// exchanger is always closed.
		/// </summary>
		protected virtual void ImportDocument(string file)
		{
			// Убедиться, что такой файл существует
			if (!File.Exists(file))
			{
				return;
			}
			try
			{
				DocumentType docType = null;
				string docFileName = Path.GetFileNameWithoutExtension(file);

				DocumentTypeCollection documentTypes = this.GetDocumentTypes();
				if (documentTypes != null)
				{
					foreach (DocumentType xdocType in documentTypes)
					{
						// Case-insensitive substring match on the file name without extension
						// against each type's Name or Alias; the first match in collection order
						// wins. For example, "Приход_0312" matches a type named "Приход".
						if (docFileName.ToLower().Contains(xdocType.Name.ToLower()) || docFileName.ToLower().Contains(xdocType.Alias.ToLower()))
						{
							docType = xdocType;
							break;
						}
					}
				}
				if (docType == null)
				{
					throw new Exception("Тип документа не найден");
				}
				Document doc = ConvertDocumentForUpload(file, docType);
				if (doc == null)
				{
					// Same lookup order as export, but in the upload templates folder.
					string docTemplateFileName = Path.Combine(UploadTemplatesFolder, docType.Name + "." + this.GetExtension());
					if (!File.Exists(docTemplateFileName))
					{
						docTemplateFileName = Path.Combine(UploadTemplatesFolder, "Документ." + this.GetExtension());
					}
					if (!File.Exists(docTemplateFileName))
					{
						docTemplateFileName = Path.Combine(UploadTemplatesFolder, "Document." + this.GetExtension());
					}

					DocumentTemplateInfo docTemplate = LoadDocTemplate(docTemplateFileName);
					// A missing or unreadable template is replaced by an empty one, so
					// ReadSourceDocument always receives a template.
					if (docTemplate == null)
					{
						docTemplate = new DocumentTemplateInfo(Path.GetFileNameWithoutExtension(docTemplateFileName));
					}
					IDocumentImportProcessor hndImporter = GetDocImporter(docType);
					// OnPreImport is consulted only when a processor exists; a full import runs
					// only when it returns true and the processor sets IsImportFullDocument. The
					// processor is still passed to ReadSourceDocument otherwise.
					if (hndImporter != null && hndImporter.OnPreImport(this.storageAccessProvider, docType) && hndImporter.IsImportFullDocument)
					{
						doc = hndImporter.ImportDocFull(docType, docFileName, UploadConvertFolder, UploadTemplatesFolder);
					}
					// Null here means no full import happened or it produced no document.
					if (doc == null)
					{
						doc = new Document();
						doc.CreateDate = DateTime.Now;
						doc.DocumentTypeName = docType.Name;
						doc.Appointment = string.Empty;

						if (this.InitReader(file))
						{
							ReadSourceDocument(docType, hndImporter, docTemplate, ref doc);

							// Вызов реализации события после загрузки документа
							if (hndImporter != null)
							{
								hndImporter.OnPostImport(docType, doc);
							}
						}
						else
						{
							throw new Exception(String.Format("Не удалось открыть файл {0}", file));
						}
					}
				}
				if (doc != null)
				{
					// Тип документа представляется типом, определённым в соответствующем конверторе, но идентификаторы документа определяются как в настройках приложения
					// ( и их можно переопределить на основании обработчика)
					doc.DocumentTypeName = docType.Name;
					if (String.IsNullOrEmpty(doc.WarehouseId))
					{
						WarehouseCollection warehouses = this.storageAccessProvider.GetWarehouses();
						if (warehouses != null)
						{
							// A missing warehouse is filled in only when exactly one warehouse
							// exists; with none it stays empty, and with several the import fails.
							if (warehouses.Count == 1)
							{
								doc.WarehouseId = warehouses[0].Id;
							}
							else if (warehouses.Count > 1)
							{
								throw new Exception("В загружаемых данных отсутствует идентификатор склада при наличии нескольких складов в конфигурации. Требуется указать конкретный склад.");
							}
						}
					}
					// Missing Id and Name get a new GUID and the file name without extension.
					if (String.IsNullOrEmpty(doc.Id))
					{
						doc.Id = Guid.NewGuid().ToString();
					}
					if (String.IsNullOrEmpty(doc.Name))
					{
						doc.Name = docFileName;
					}
					this.storageAccessProvider.UploadDocument(doc);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				this.DisposeExchanger();
			}
		}

		/// <summary>
		/// Returns the cached exporter for the type, or looks up '&lt;type&gt;.cs' in the download
		/// templates folder and caches the result, even when it is null.
		/// </summary>
		protected virtual IDocumentExportProcessor GetDocExporter(DocumentType docType)
		{
			IDocumentExportProcessor exporter = null;
			if (!this.DocumentExporters.TryGetValue(docType.Name, out exporter))
			{
				string fileScriptName = Path.Combine(this.DownloadTemplatesFolder, docType.Name + ".cs");
				exporter = this.GetDocExporter(fileScriptName);
				this.DocumentExporters.Add(docType.Name, exporter);
			}
			return exporter;
		}

		/// <summary>
		/// Same caching as GetDocExporter, using the upload templates folder.
		/// </summary>
		protected IDocumentImportProcessor GetDocImporter(DocumentType docType)
		{
			IDocumentImportProcessor handler = null;
			if (!this.DocumentImporters.TryGetValue(docType.Name, out handler))
			{
				string fileScriptName = Path.Combine(this.UploadTemplatesFolder, docType.Name + ".cs");
				handler = this.GetDocImporter(fileScriptName);
				this.DocumentImporters.Add(docType.Name, handler);
			}
			return handler;
		}



		protected Alnotor.Warehouse.Environment GetEnvironment()
		{
			return this.storageAccessProvider.GetEnvironment();
		}

		/// <summary>
		/// Возвращает провайдера интеграции, приведённого к указанному типу, или null, если провайдера нет.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		protected T CastExchangeProvider<T>() where T : class, IStorageAccessProvider
		{
			// A provider of another type makes the cast throw InvalidCastException rather than
			// return null.
			if (this.storageAccessProvider != null)
				return (T)this.storageAccessProvider;
			return null;
		}

		protected DocumentTableInfo FindTableByName(string tableName)
		{
			// Returns null when the provider has no table configuration or no table of that name.
			DocumentTableInfoCollection tableInfoCollection = this.storageAccessProvider.GetTableInfos();
			if (tableInfoCollection != null)
			{
				return tableInfoCollection.FindByName(tableName);
			}
			return null;
		}

		protected ProductCollection GetProducts()
		{
			return this.storageAccessProvider.GetProducts();
		}

		protected DocumentTypeCollection GetDocumentTypes()
		{
			return this.storageAccessProvider.GetDocumentTypes();
		}

		/// <summary>
		/// Lists files in the upload folder that are neither the cells, pallets or products books
		/// nor named after a configured table; these are treated as documents. Returns null rather
		/// than an empty array when there are none.
		/// </summary>
		public string[] GetDocumentFilenames()
		{
			List<string> docFiles = new List<string>();
			string cellsFile = GetCellsFileName(this.UploadConvertFolder);
			string palletsFile = GetPalletsFileName();
			string productsFile = GetProductsFileName();
			if (cellsFile == null)
				cellsFile = "";
			if (palletsFile == null)
				palletsFile = "";
			if (productsFile == null)
				productsFile = "";
			cellsFile = cellsFile.ToLower();
			palletsFile = palletsFile.ToLower();
			// Paths are compared lower-cased. Directory.GetFiles with a three-letter extension
			// pattern also returns longer extensions (for example "*.xls" matches ".xlsx"), which
			// the EndsWith check filters out.
			productsFile = productsFile.ToLower();
			// Файлы должны характеризовать таблицы
			foreach (String file in Directory.GetFiles(this.UploadConvertFolder, "*." + this.GetExtension()))
			{
				// Разбор
				if (file.EndsWith("." + this.GetExtension())
					&& file.ToLower() != cellsFile
					&& file.ToLower() != palletsFile
					&& file.ToLower() != productsFile
					&& FindTableByName(Path.GetFileNameWithoutExtension(file)) == null)
				{
					// A file named after a configured table is a table upload, not a document.
					docFiles.Add(file);
				}
			}
			if (docFiles.Count > 0)
			{
				return docFiles.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Tries "Места хранения" then "cells" in the upload folder; null when neither file exists.
		/// </summary>
		public string GetCellsFileName()
		{
			string[] cellsNames = cellsBookName.Split('|');
			string cellsFileName = null;
			foreach (string name in cellsNames)
			{
				String filename = UploadFilename(name);
				if (File.Exists(filename))
				{
					cellsFileName = filename;
					break;
				}
			}
			return cellsFileName;
		}

		/// <summary>
		/// Same as the parameterless overload, but searches the given folder.
		/// </summary>
		public string GetCellsFileName(string strFolder)
		{
			string[] cellsNames = cellsBookName.Split('|');
			string cellsFileName = null;
			foreach (string name in cellsNames)
			{
				String filename = Path.Combine(strFolder, (name + "." + this.GetExtension()));
				if (File.Exists(filename))
				{
					cellsFileName = filename;
					break;
				}
			}
			return cellsFileName;
		}

		/// <summary>
		/// Tries "Номенклатура" then "products" in the upload folder; null when neither file
		/// exists.
		/// </summary>
		public string GetProductsFileName()
		{
			string[] productsNames = productsBookName.Split('|');
			string productsFileName = null;
			foreach (string name in productsNames)
			{
				String filename = UploadFilename(name);
				if (File.Exists(filename))
				{
					productsFileName = filename;
					break;
				}
			}
			return productsFileName;
		}

		/// <summary>
		/// The path the table import reads from: '&lt;upload folder&gt;/&lt;table&gt;.&lt;ext&gt;'.
		/// </summary>
		public string GetTableFilename(string tableName)
		{
			return UploadFilename(tableName);
		}

		/// <summary>
		/// Builds cell column names the way the table schema does, but skips the empty-name check
		/// and translates every name, including header-derived ones, through the cells'
		/// obsolete-name mapping.
		/// </summary>
		private string[] CheckAndReturnCellsSchema(List<string> fieldNames, IList headers)
		{
			Boolean isCustomSchema = false;
			if (fieldNames == null || fieldNames.Count == 0)
			{
				if (headers != null && headers.Count > 0)
				{
					fieldNames = new List<string>();
					var fnames = this.ConvertValues(headers);
					foreach (string fColumn in fnames)
					{
						String strField = null;
						if (string.IsNullOrEmpty(fColumn))
						{
							strField = "{empty}";
						}
						else
						{
							strField = ExchangeHelper.TrimBracesAndQuotes(fColumn);
						}
						fieldNames.Add(strField);
					}
					isCustomSchema = true;
				}
			}
			if (fieldNames != null)
			{
				if (!isCustomSchema)
				{
					if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
					{
						throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
					}
				}
				for (Int32 i = 0; i < fieldNames.Count; i++)
				{
					fieldNames[i] = CellsColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
				}
				return fieldNames.ToArray();
			}
			throw new Exception("Схема не может быть пустой.");
		}

		/// <summary>
		/// Copies the row into a new object array, so later changes to the source list don't affect
		/// what was handed to the provider; null gives null.
		/// </summary>
		protected virtual object[] ConvertValues(IList array)
		{
			if (array != null)
			{
				object[] ret = new object[array.Count];
				array.CopyTo(ret, 0);
				return ret;
			}
			return null;
		}
		/// <summary>
		/// Извлечение данных о местах хранения из файла и загрузка в хранилище таблиц/БД
		/// </summary>
		/// <param name="overwriteExisting"></param>
		public void ImportCellsAndUpload(bool overwriteExisting = true)
		{
			// Reads the cells file and uploads it row by row; the upload is begun on the first
			// valid row and ended in the finally block only if it began.
			Boolean isBegin = false;
			try
			{
				string fileName = GetCellsFileName();
				if (string.IsNullOrEmpty(fileName))
				{
					return;
				}
				// 1) Загрузка Шаблонов таблиц
				string fileTemplateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(fileName));
				// The cells template has the same file name as the cells file, in the upload
				// templates folder.
				List<string> cellFields = LoadTemplateForCells(fileTemplateName);

				if (this.InitReader(fileName))
				{
					Int32 rowNumber = 0;
					while (!this.EndOfSource)
					{
						IList values = this.GeneralReadNextRow();
						if (IsReadedValid(values))
						{
							if (rowNumber == 0)
							{
								// The first row is a header when NotReadFirstString is set or no
								// template exists; otherwise it is uploaded as data.
								Boolean isArrayParams = this.NotReadFirstString || cellFields == null;
								String[] cellFieldsArr = CheckAndReturnCellsSchema(cellFields, cellFields != null ? null : values);
								// overwriteExisting is passed through to the provider for the
								// whole batch.
								storageAccessProvider.BeginUploadCellsArr(cellFieldsArr, overwriteExisting);
								isBegin = true;
								// если первя строка заголовок
								if (isArrayParams || cellFields == null)
								{
									rowNumber++;
									continue;
								}
							}
							if (!isBegin)
							{
								// Если ошибка при инициализации таблицы выходим за пределы обработки
								return;
							}

							// Cell rows go to the provider at their full width; unlike table rows,
							// extra columns are not cut.
							storageAccessProvider.AddCellToUploadArr(this.ConvertValues(values));
							rowNumber++;
						}
					}
				}
			}
			finally
			{
				this.DisposeExchanger();
				if (isBegin)
				{
					storageAccessProvider.EndUploadCellsArr();
				}
			}
		}

		/// <summary>
		/// Same as the cells schema, but names are translated through the products' obsolete-name
		/// mapping.
		/// </summary>
		private string[] CheckAndReturnProductsSchema(List<string> fieldNames, IList headers)
		{
			Boolean isCustomSchema = false;
			if (fieldNames == null || fieldNames.Count == 0)
			{
				if (headers != null && headers.Count > 0)
				{
					fieldNames = new List<string>();
					var fnames = this.ConvertValues(headers);
					foreach (string fColumn in fnames)
					{
						String strField = null;
						if (string.IsNullOrEmpty(fColumn))
						{
							strField = "{empty}";
						}
						else
						{
							strField = ExchangeHelper.TrimBracesAndQuotes(fColumn);
						}
						fieldNames.Add(strField);
					}
					isCustomSchema = true;
				}
			}
			if (fieldNames != null)
			{
				if (!isCustomSchema)
				{
					if (headers != null && headers.Count > 0 && fieldNames.Count > headers.Count)
					{
						throw new Exception("Кол-во полей в файле меньше количества полей в шаблоне");
					}
				}
				for (Int32 i = 0; i < fieldNames.Count; i++)
				{
					fieldNames[i] = ProductColumnNames.TranslateObsoleteFieldName(fieldNames[i]);
				}
				return fieldNames.ToArray();
			}
			throw new Exception("Схема не может быть пустой.");
		}

		/// <summary>
		/// Hook to read table templates differently; defaults to the first-row template reader.
		/// </summary>
		protected virtual List<String> LoadTemplateForTable(String filename)
		{
			return this.GeneralLoadTemplate(filename);
		}

		protected virtual List<String> LoadTemplateForCells(String filename)
		{
			return this.GeneralLoadTemplate(filename);
		}

		protected virtual List<String> LoadTemplateForProducts(String filename)
		{
			return this.GeneralLoadTemplate(filename);
		}

		/// <summary>
		/// Reads only the first row of a template file and formats it into field names. A missing
		/// file, a file that can't be opened or any exception gives null, and the exchanger is
		/// always closed.
		/// </summary>
		private List<String> GeneralLoadTemplate(String filename)
		{
			try
			{
				if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
				{
					if (this.InitReader(filename))
					{
						while (!this.EndOfSource)
						{
							IList fieldValues = this.GeneralReadNextRow();
							// Returns after the first row; the finally block still closes the
							// exchanger.
							return this.ReadAndFormatTemplate(this.ConvertValues(fieldValues));
						}
					}
				}
			}
			catch (Exception ex)
			{
				return null;
			}
			finally
			{
				this.DisposeExchanger();
			}
			return null;
		}

		/// <summary>
		/// Получение данных о товарах из файла номенклатуры и загрузка через storageAccessProvider 
		/// </summary>
		/// <param name="overwriteExisting"></param>
		public void ImportProductsAndUpload(bool overwriteExisting = true)
		{
			// Загрузчик товаров из csv- файла
			Boolean isBegin = false;
			// Reads the products file and uploads it row by row, with the same header and
			// begin/end rules as the cells import.
			try
			{
				string fileName = GetProductsFileName();
				if (string.IsNullOrEmpty(fileName))
				{
					return;
				}
				// 1) Загрузка Шаблонов таблиц
				string fileTemplateName = Path.Combine(this.UploadTemplatesFolder, Path.GetFileName(fileName));
				List<string> productFields = LoadTemplateForProducts(fileTemplateName);

				if (this.InitReader(fileName))
				{
					Int32 rowNumber = 0;
					while (!this.EndOfSource)
					{
						IList values = this.GeneralReadNextRow();
						if (IsReadedValid(values))
						{
							if (rowNumber == 0)
							{
								// With a template and NotReadFirstString off, the first row is
								// uploaded as a product.
								bool isArrayParams = this.NotReadFirstString || productFields == null;
								String[] productFieldsArr = CheckAndReturnProductsSchema(productFields, productFields != null ? null : values);
								// overwriteExisting is passed through; the other flags are fixed
								// by this call.
								storageAccessProvider.BeginUploadProductsArr(productFieldsArr, true, overwriteExisting, true, true);
								isBegin = true;
								// если первя строка заголовок
								if (isArrayParams)
								{
									rowNumber++;
									continue;
								}
							}
							if (!isBegin)
							{
								// Если ошибка при инициализации таблицы выходим за пределы обработки
								return;
							}
							// Product rows are passed at full width, like cell rows.
							storageAccessProvider.AddProductToUploadArr(this.ConvertValues(values));

							rowNumber++;
						}
					}
				}
			}
			finally
			{
				// The exchanger is closed before the upload is ended; EndUploadProductsArr runs
				// only if the upload began.
				this.DisposeExchanger();
				if (isBegin)
				{
					storageAccessProvider.EndUploadProductsArr();
				}
			}
		}

		#region IDisposable
		/// <summary>
		/// Suppresses finalization, since the finalizer would only repeat the same cleanup.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Does the same work whether called from Dispose or the finalizer; isDisposing is not
		/// consulted. The exchanger is not closed here, since each operation closes its own.
		/// </summary>
		private void Dispose(bool isDisposing)
		{
			this.storageAccessProvider = null;
			if (this.tableProcessors != null)
			{
				this.tableProcessors.Clear();
				this.tableProcessors = null;
			}
		}
		#endregion IDisposable
	}
}
