/*
 * Drives the exchange between a storage connector for a terminal application and files in local
 * folders. SelectApp must run first to create the connector and record the app instance, and
 * DataConverter must be set before uploading or exporting. Upload fetches the configuration, then
 * imports products, tables, cells and documents from files through the converter, with each step
 * guarded by version records in ExchangeInfo. Download refreshes a cached configuration, exports
 * each finished document through the converters and removes it from the connector once every
 * export has succeeded. Both report through OnProgress and finish through WorkCompleted, and the
 * Begin methods run them on new threads.
 */
using System;
using Alnotor.Warehouse.Alnotor_Warehouse;
using Alnotor.Warehouse;
using System.IO;
using Alnotor.DataCollection.Xml;
using System.Collections.Generic;
using Alnotor.Conversion;
using System.Xml;
using System.Text;
using Alnotor.Infrastructure;
using System.Windows.Forms;
using Alnotor.Licensing;
using Alnotor.Conversion.Exchange;
using Alnotor.Tools;
using Alnotor.DataCollection.Serialization;
using Alnotor.DataCollection;
using Alnotor.DataCollection.DataAccess;
using System.Threading;
using System.Globalization;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обеспечивает общую низкоуровневую логику обмена документами между WM SMARTS и СУД.
	/// </summary>
	public class Synchronizer
	{
		public Synchronizer()
		{
			// Each new instance replaces the static curSync, so ShowOnProgress always reports
			// through the most recently constructed synchronizer.
			curSync = this;
		}

		#region static
		/// <summary>
		/// Используемая культура
		/// </summary>
		public static CultureInfo CultureInfo = CultureInfo.CurrentCulture;

		/// <summary>
		/// Lets code that holds no Synchronizer reference report progress; messages are dropped
		/// when no instance has been constructed yet.
		/// </summary>
		internal static void ShowOnProgress(int progress, string message, bool iserror)
		{
			if (curSync != null) curSync.OnProgress(progress, message, iserror);
		}

		/// <summary>
		/// Текущий синхронизатор в активном AppDomain
		/// </summary>
		public static Synchronizer curSync = null;

		private static Alnotor.DataCollection.Xml.XmlSerializer serializer;

		internal static Alnotor.DataCollection.Xml.XmlSerializer Serializer
		{
			get
			{
				// Built lazily: on first access every type of the assembly that defines
				// WarehouseModelReference is registered, and two namespaces are added to the
				// process-wide SerializationContext.TryOutNamespaces list, so this setup runs only
				// when the field is still null.
				if (serializer == null)
				{
					serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
					foreach (Type t in typeof(WarehouseModelReference).Assembly.GetTypes()) serializer.TypeProvider.Add(t);
					SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
					SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
				}
				return serializer;
			}
		}

		/// <summary>
		/// Pipe-separated base names, without extension, tried in this order by
		/// GetQuantityPoliciesFileName.
		/// </summary>
		private static string quantityPoliciesFileName = "QuantityPolicies|qty_pol";
		#endregion

		#region Кэширование и сериализация объектов
		public static string productsBookFileName = "Alnotor.Warehouse.ProductsBook.xml";
		public static string unitsBookFileName = "Alnotor.Warehouse.UnitsBook.xml";
		public static string palletsBookFileName = "Alnotor.Warehouse.PalletsBook.xml";
		public static string environmentFileName = "Alnotor.Warehouse.Environment.xml";

		private static string SaveObjectToString(object obj)
		{
			// Null becomes an empty string, which LoadObjectFromString turns back into null, so a
			// null object survives a save and load.
			return obj == null ? "" : Serializer.Serialize(obj);
		}
		private static object LoadObjectFromString(string objectXml)
		{
			return objectXml == null || objectXml == "" ? null : Serializer.Deserialize(objectXml);
		}
		private static void SaveXmlContent(string filename, string content)
		{
			// Overwrites any existing file rather than appending, and writes UTF-8.
			using (StreamWriter writer = new StreamWriter(filename, false, Encoding.UTF8))
				writer.Write(content);
		}
		private static string LoadXmlContent(string filename)
		{
			// A missing file reads as empty content, which later deserialises to null instead of
			// failing.
			if (!File.Exists(filename)) return "";
			string ret = "";
			using (StreamReader sr = new StreamReader(filename)) ret = sr.ReadToEnd();
			return ret;
		}
		internal object LoadObjectFromFile(string fileName)
		{
			// Reading happens outside the try, so I/O errors propagate; only deserialisation
			// errors are turned into an error progress message and a null result.
			string content = LoadXmlContent(fileName);
			try
			{
				return LoadObjectFromString(content);
			}
			catch
			{
				OnProgress(0, string.Format("Не удалось загрузить файл {0}", fileName), true);
				return null;
			}
		}
		private static void SaveObjectToFile(object obj, string fileName)
		{
			string objStr = SaveObjectToString(obj);
			SaveXmlContent(fileName, objStr);
		}
		private static void SaveProducts(ProductsBook products, string folder)
		{
		}
		/// <summary>
		/// Example: with UploadConvertFolder set to C:\in, this checks C:\in\QuantityPolicies.xml
		/// and then C:\in\qty_pol.xml, and returns the first that exists or null if neither does.
		/// Path.Combine throws if UploadConvertFolder is null.
		/// </summary>
		public string GetQuantityPoliciesFileName()
		{
			string[] allQtyNames = quantityPoliciesFileName.Split('|');
			string foundName = null;
			foreach (string qtyFileName in allQtyNames)
			{
				string fn = Path.Combine(this.uploadConvertFolder, qtyFileName + ".xml");
				if (File.Exists(fn))
				{
					foundName = fn;
					break;
				}
			}
			return foundName;
		}
		public QuantityPolicyCollection GetQuantityPolicies()
		{
			string fileName = GetQuantityPoliciesFileName();
			// Null when no policy file exists or when its content is not a
			// QuantityPolicyCollection.
			if (fileName == null || fileName == "") return null;
			return LoadObjectFromFile(fileName) as QuantityPolicyCollection;
		}
		#endregion

		#region Лицензирование
		private void CheckLicense()
		{
			string terminalId = "";
			try
			{
				// The device id is fetched first so that a failed check can be logged with it; the
				// exception is rethrown, and callers turn it into a demo-mode message.
				terminalId = this._connector.GetConnectedDeviceId();
				LicenseManager.CheckLicense(new[] { this.LicenseFolder, this.SecondLicenseFolder }, terminalId, 
					this.appInstance, "", this.environment == null ? "" : this.environment.Id, LicenseManager.DeviceType.Device, false);
			}
			catch (Exception e)
			{
				Log.Write(String.Format("Ошибка проверки лицензии для терминала '{0}'", terminalId), e);
				throw;
			}
		} 
		#endregion

		/// <summary>
		/// Document files uploaded successfully are backed up here through
		/// ExchangeHelper.BackupFile.
		/// </summary>
		private string uploadConvertArchiveFolder;
		/// <summary>
		/// Папка для архивирования преобразованных файлов загрузки документов в XML
		/// </summary>
		public string UploadConvertArchiveFolder
		{
			get { return uploadConvertArchiveFolder; }
			set { uploadConvertArchiveFolder = value; }
		}

		/// <summary>
		/// Required by Upload, and also the folder the configuration and products book caches are
		/// read from.
		/// </summary>
		private string uploadFolder;
		/// <summary>
		/// Задает или получает значение, указывающее папку выгрузки.
		/// </summary>
		public string UploadFolder
		{
			get { return uploadFolder; }
			set { uploadFolder = value; }
		}

		/// <summary>
		/// Searched for the quantity policies file.
		/// </summary>
		private string uploadConvertFolder;
		/// <summary>
		/// Папка для закачки файлов в 1С
		/// </summary>
		public string UploadConvertFolder
		{
			get { return uploadConvertFolder; }
			set { uploadConvertFolder = value; }
		}

		private string downloadFolder;
		/// <summary>
		/// Задает или получает значение, указывающее папку загрузки.
		/// </summary>
		public string DownloadFolder
		{
			get { return downloadFolder; }
			set { downloadFolder = value; }
		}

		private string uploadArchiveFolder;
		/// <summary>
		/// Задает или получает значение, указывающее папку архива файлов загрузки.
		/// </summary>
		public string UploadArchiveFolder
		{
			get { return uploadArchiveFolder; }
			set { uploadArchiveFolder = value; }
		}

		private string downloadArchiveFolder;
		/// <summary>
		/// Задает или получает значение, указывающее папку архива файлов выгрузки.
		/// </summary>
		public string DownloadArchiveFolder
		{
			get { return downloadArchiveFolder; }
			set { downloadArchiveFolder = value; }
		}

		private string licenseFolder;
		/// <summary>
		/// Задает или получает значение, указывающее папку с файлами лицензий.
		/// </summary>
		public string LicenseFolder { get { return licenseFolder; } set { licenseFolder = value; } }

		private string secondlicenseFolder;
		/// <summary>
		/// Задает или получает значение, указывающее дополнительную папку с файлами лицензий.
		/// </summary>
		public string SecondLicenseFolder { get { return secondlicenseFolder; } set { secondlicenseFolder = value; } }
		
		/// <summary>
		/// Информация о текущем ходе выполнения
		/// </summary>
		private ProgressInfo currentProgressInfo;

		/// <summary>
		/// Возвращает информацию о текущем состоянии работы
		/// </summary>
		public ProgressInfo CurrentProgressInfo
		{
			get { return this.currentProgressInfo; }
		}

		/// <summary>
		/// Синхронизация уже выполняется
		/// </summary>
		private bool isBusy;

		/// <summary>
		/// Основной конвертер данных
		/// </summary>
		private IDataConverter dataConverter = null;

		/// <summary>
		/// Основной конвертер данных
		/// </summary>
		public IDataConverter DataConverter
		{
			get { return dataConverter; }
			set { dataConverter = value; }
		}

		/// <summary>
		/// Дополнительные конвертеры для загрузки документов в Excel. 
		/// </summary>
		List<IDataConverter> outputDataConverters = new List<IDataConverter>();

		/// <summary>
		/// When non-empty, these replace the primary converter for exporting documents in Download.
		/// </summary>
		public List<IDataConverter> OutputDataConverters
		{
			get { return outputDataConverters; }
		}

		/// <summary>
		/// Сохраняет выгружаемый файл в соответствующей папке
		/// </summary>
		/// <param name="file">Файл</param>
		private void BackupUpload(string file)
		{
			if (this.uploadArchiveFolder == null || this.uploadArchiveFolder == "")
				return;

			// Skipped entirely when there is no archive folder. The copy is named with a
			// day.month.year hour.minute prefix and overwrites any existing copy, so of two
			// same-named files archived within one minute only the later is kept; the source is
			// deleted only after the copy succeeds.
			File.Copy(file, Path.Combine(this.uploadArchiveFolder,
				DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
			File.Delete(file);
		}

		/// <summary>
		/// Объект доступа нижнего уровня.
		/// </summary>
		private Alnotor.Warehouse.IStorageAccessProvider exchangeProvider;
		/// <summary>
		/// Получает объект доступа нижнего уровня.
		/// </summary>
		internal Alnotor.Warehouse.IStorageAccessProvider ExchangeProvider
		{
			get
			{
				// Created once, from the connector present at first access.
				if (exchangeProvider == null) exchangeProvider = new ComBasedStorageAccessProvider(_connector);
				return exchangeProvider;
			}
		}

		private StorageConnector _connector;
		public StorageConnector Connector { get { return _connector; } }

		private void UploadProductsBook()
		{
			try
			{
				string fileName = dataConverter.GetProductsFileName();
				// Converts only when ExchangeInfo reports the file as needing conversion for the
				// connector's current products version, and records that version only after the
				// import succeeds, so a failed import is retried next time. Any exception ends as
				// an error message, which lets the upload continue.
				if (ExchangeInfo.IsNeedConvertXml(fileName, this._connector.GetProductsVersion()))
				{
					OnProgress(0, "Обработка справочника номенклатуры: " + fileName, false);
					dataConverter.ImportProductsAndUpload(OverwriteExistingProducts);
					ExchangeInfo.SetConvertInfoXml(fileName, this._connector.GetProductsVersion());
				}
			}
			catch (Exception)
			{
				OnProgress(0, "Ошибка при загрузке номенклатуры из файла.", true);
			}
		}

		private void UploadPallets()
		{
			try
			{
				string fileName = dataConverter.GetPalletsFileName();
				// Pallet files are versioned with an empty string, and unlike the other steps,
				// failures are rethrown, wrapped with the original message.
				if (ExchangeInfo.IsNeedConvertXml(fileName, String.Empty))
				{
					dataConverter.ImportPalletsAndUpload();
					ExchangeInfo.SetConvertInfoXml(fileName, String.Empty);
				}
			}
			catch (Exception e)
			{
				throw new Exception("При загрузке паллет из файла возникла ошибка: " + e.Message, e);
			}
		}

		private void UploadTables()
		{
			// Declared outside the try so that the error message can name the table file being
			// processed; the first failing table stops the remaining ones.
			string fileName = string.Empty;
			try
			{
				if (environment == null) UploadEnvironment();
				bool headerFlag = false;
				foreach (DocumentTableInfo info in environment.Tables)
				{
					fileName = dataConverter.GetTableFilename(info.Name);
					if (File.Exists(fileName) && ExchangeInfo.IsNeedConvertXml(fileName, _connector.GetTableVersion(info.Name)))
					{
						// Печатаем сообщение только когда реально будем что-то делать
						if (!headerFlag)
						{
							OnProgress(0, "Обработка таблиц", false);
							headerFlag = true;
						}

						OnProgress(0, "Обработка таблицы: \t" + info.Name, false);
						dataConverter.ImportTableAndUpload(info);
						OnProgress(0, "Таблица успешно выгружена: \t" + info.Name, false);
						ExchangeInfo.SetConvertInfoXml(fileName, _connector.GetTableVersion(info.Name));
					}
				}
			}
			catch (Exception e)
			{
				Log.Write("UploadTable error", e);
				OnProgress(0, string.Format("Ошибка при загрузке таблицы: '{0}'.", fileName), true);
			}
		}

		private Alnotor.Warehouse.Environment environment;

		public Alnotor.Warehouse.Environment Environment { get { return environment; } }

		private void DownloadEnvironment()
		{
			// Without an upload folder there is no cache, and the configuration is taken as it is.
			if (String.IsNullOrEmpty(this.UploadFolder))
			{
				environment = _connector.GetEnvironment();
				return;
			}
			string fileName = Path.Combine(this.UploadFolder, environmentFileName);
			// Cache logic, traced: a cached Environment with Version 5 and a server update Version
			// 5 is kept as is, while a server Version 6 falls through to fetch and overwrite the
			// cache. An unreadable cache file is replaced by a fresh fetch that is not written
			// back, and a missing file leads to a fetch and a save.
			if (File.Exists(fileName))
			{
				environment = LoadObjectFromFile(fileName) as Alnotor.Warehouse.Environment;
				if (environment == null)
				{
					environment = _connector.GetEnvironment();
					return;
				}
				else
				{
					EnvironmentUpdateInfo newUpdates = _connector.GetEnvironmentUpdateInfo();
					if (environment.Version >= newUpdates.Version) return;
				}
			}
			environment = _connector.GetEnvironment();
			SaveObjectToFile(environment, fileName);
		}

		private void UploadEnvironment()
		{
			// Always fetches a fresh configuration and ignores the file cache used by
			// DownloadEnvironment.
			environment = _connector.GetEnvironment();
			OnProgress(0, "Конфигурация получена.", false);
		}

		private void DownloadCells()
		{
			throw new NotImplementedException();
		}

		private string EnvironmentVersionString()
		{
			string strRet = string.Empty;
			long envVer = _connector.GetEnvironmentVersion();
			// A zero version becomes an empty string, so the conversion records for cells then use
			// the same empty version as pallets.
			if(envVer != 0) strRet = envVer.ToString();
			return strRet;
		}

		private void UploadCells()
		{
			try
			{
				// Метод для выгрузки ячеек с использованием соответствующего конвертера
				string fileName = dataConverter.GetCellsFileName();
				// Skipped when the cells file is absent or ExchangeInfo reports it as already
				// converted for this configuration version; errors are logged and reported without
				// stopping the upload.
				if (File.Exists(fileName) && ExchangeInfo.IsNeedConvertXml(fileName, EnvironmentVersionString()))
				{
					OnProgress(0, "Выгрузка ячеек", false);
					dataConverter.ImportCellsAndUpload(OverwriteExistingCells);
					OnProgress(0, "Выгрузка ячеек успешно завершена.", false);
					ExchangeInfo.SetConvertInfoXml(fileName, EnvironmentVersionString());
				}
			}
			catch (Exception e)
			{
				Log.Write("UploadCells error.", e);
				OnProgress(0, "При выгрузке ячеек произошла ошибка: " + e.Message, true);
			}
		}

		private void UploadDocuments()
		{
			// Without a configuration, no documents are uploaded and no message is shown.
			if (environment == null) return;
			string[] docs = dataConverter.GetDocumentFilenames();
			if (docs != null)
			{
				// The count includes file names that do not exist; those are skipped later without
				// being counted or reported.
				OnProgress(0, "Найдено " + docs.Length + " документов для выгрузки.", false);

				bool addProgess = false;
				int convertedDocs = 0;
				// Example: three names, one missing and one whose import fails, give the 'with
				// errors' result with one uploaded document, and the final message is flagged as
				// an error. A failure in one file does not stop the others, and a file is archived
				// only after its import succeeds.
				foreach (string fileName in docs)
				{
					try
					{
						if (!File.Exists(fileName)) continue;
						OnProgress(0, "Выгрузка документа: " + fileName, false);
						dataConverter.ImportDocumentAndUpload(fileName);
						OnProgress(0, "Документ выгружен успешно: " + fileName, false);
						// Делаем копии файлов закачки в папку закачивания в 1С для архивирования
						ExchangeHelper.BackupFile(UploadConvertArchiveFolder, fileName);
						convertedDocs++;
					}
					catch (Exception e)
					{
						Log.Write("UploadDocuments failed", e);
						OnProgress(0, "При загрузке документа " + fileName + " из файла произошла ошибка: " + e.Message, true);
						addProgess = true;
					}
				}
				string result = addProgess ? "Выгрузка документов завершена с ошибками. " : "Выгрузка документов успешно завершена. ";
				result += convertedDocs + " документов выгружено.";
				OnProgress(0, result, addProgess);
			}
		}

		#region Операции импорта из WmModel в Exchange

		private ProductsBook productsBook;

		/// <summary>
		/// Получает справочник номенклатуры, содержащий информацию о товарах
		/// </summary>
		public ProductsBook GetProductsBook()
		{
			// Once loaded, the book is reused for the lifetime of the instance without refresh. A
			// local file in UploadFolder is preferred, and the connector is asked only when that
			// file is missing or does not deserialise to a ProductsBook.
			if (this.productsBook != null) return this.productsBook;

			string fft = Path.Combine(this.UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");

			if (File.Exists(fft)) productsBook = LoadObjectFromFile(fft) as ProductsBook;

			// Загружаем с сервера, если локально не получилось
			if (productsBook == null) productsBook = _connector.GetProducts();
			return productsBook;
		}

		/// <summary>
		/// Срабатывает, когда происходит очередное продвижение в работе в синхронном режиме.
		/// </summary>
		public event ProgressEventHandler ProgressChanged;

		/// <summary>
		/// Вызывает событие <see cref="ProgressChanged"/>.
		/// </summary>
		/// <param name="progress">Текущее значение прогресса.</param>
		/// <param name="message">Сообщение</param>
		/// <param name="iserror">Сообщение содержит описание ошибки</param>
		public void OnProgress(int progress, string message, bool iserror)
		{
			// Progress accumulates: each call adds its value to the previous total, so two calls
			// with 10 report 10 and then 20, and OnWorkCompleted resets it to start again from 0.
			// Handlers run synchronously on the calling thread, which is a worker thread when the
			// run was started through a Begin method.
			if (currentProgressInfo == null) currentProgressInfo = new ProgressInfo(progress, message, iserror);
			else currentProgressInfo = new ProgressInfo(currentProgressInfo.Progress + progress, message, iserror);
			if (this.ProgressChanged != null) this.ProgressChanged(this, currentProgressInfo);
		}

		/// <summary>
		/// Срабатывает, когда происходит окончание работы в асинхронном режиме (с помощью метода <see cref="BeginUpload"/>).
		/// </summary>
		public event WorkCompletedEventHandler WorkCompleted;

		/// <summary>
		/// Вызывает событие <see cref="WorkCompleted"/>.
		/// </summary>
		/// <param name="result">Результат выполнения операции</param>
		/// <param name="description">Описание операции</param>
		private void OnWorkCompleted(object result, string description)
		{
			currentProgressInfo = null;
			if (this.WorkCompleted != null)
				this.WorkCompleted(this, new WorkCompleteInfo(result, description));
		}

		/// <summary>
		/// Синхронизация уже выполняется
		/// </summary>
		public bool IsBusy
		{
			get { return this.isBusy; }
		}

		public void SetLocalProductsTrie()
		{
			string productsIndexFilename = Path.Combine(this.UploadFolder, "Alnotor.Warehouse.ProductsBook.xml");
			string productsIndexLocalFilename = Path.Combine(this.UploadFolder, "products.trie");
		}

		#endregion

		#region Операции не поддерживаемые в 'Y' и выше

		private PalletsBook palletsBook;

		/// <summary>
		/// Загружает справочник паллет из локального файла, если он есть.
		/// </summary>
		public void PreloadPallets()
		{
			string fft = Path.Combine(this.UploadFolder, palletsBookFileName);
			// Leaves any previously loaded book in place when the file is missing, and sets null
			// when the file does not deserialise to a PalletsBook.
			if (File.Exists(fft)) palletsBook = LoadObjectFromFile(fft) as PalletsBook;
		}

		/// <summary>
		/// Проверяет, описан ли тип документа в текущей конфигурации.
		/// </summary>
		/// <param name="doc">Документ</param>
		/// <returns>
		///   <c>true</c> - входит;
		///   <c>false</c> - не входит.
		/// </returns>
		public bool CheckDocumentType(Document doc)
		{
			if (environment == null) return true;	// не можем проверить.
			// With a configuration loaded, doc must not be null and its type name must be found
			// among DocumentTypes.
			if (environment.DocumentTypes.FindByName(doc.DocumentTypeName) == null) return false;
			return true;
		}

		private void UploadInternal(bool checkLicense)
		{
			// Pushes the first-row flag again in case the converter was assigned after
			// NotReadFirstString was set; the later steps use dataConverter without a null check,
			// so it must be set.
			if(dataConverter != null) dataConverter.NotReadFirstString = this.notReadFirstString;

			if (String.IsNullOrEmpty(this.UploadFolder))
				throw new SyncException("Не задана папка с выгружаемыми документами.");

			OnProgress(0, "Получение конфигурации", false);
			UploadEnvironment();

			// Products, tables and cells each handle their own errors, so a failure in one of them
			// still lets documents be processed.
			UploadProductsBook();

			UploadTables();

			UploadCells();

			if (checkLicense)
			{
				// License checking applies only in device mode; a failed check does not stop the
				// upload but is reported as an error with progress 10, and documents are still
				// processed.
				if (appInstance.CacheSettings != null && appInstance.CacheSettings.DeviceMode)
				{
					try
					{
						CheckLicense();
						OnProgress(10, "Лицензия проверена.", false);
					}
					catch (Exception e)
					{
						OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + e.Message, true);
					}
				}
			}

			OnProgress(0, "Обработка документов", false);
			UploadDocuments();
		}

		private string GetLocalXMLFileRootElementName(string fileName)
		{
			using (XmlTextReader reader = new XmlTextReader(fileName))
			{
				// With a null resolver, no external DTDs or entities are fetched while reading.
				// The name of the first element is returned, or an empty string if there is none.
				reader.XmlResolver = null;
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element) return reader.Name;
				}
			}
			return "";
		}

		private bool CheckLocalFileIsXMLTableFile(string fileName)
		{
			// The case-insensitive extension check avoids opening files that are not .xml.
			if (String.Compare(Path.GetExtension(fileName), ".xml", true) != 0) return false;
			return String.Compare(GetLocalXMLFileRootElementName(fileName), "DocumentTable", true) == 0;
		}

		private bool CheckLocalFileIsDocumentFile(string fileName)
		{
			return String.Compare(GetLocalXMLFileRootElementName(fileName), "Document", true) == 0;
		}

		private Document LoadLocalDocumentSafe(string fileName)
		{
			// Returns null for files whose root element is not Document, without trying to
			// deserialise them.
			if (!CheckLocalFileIsDocumentFile(fileName)) return null;
			return LoadObjectFromFile(fileName) as Document;
		}
		#endregion

		/// <summary>
		/// Не удалять выполненные документы из ППО при загрузке их в Exсel.
		/// </summary>
		public bool NotDeleteCompletedDocuments { get; set; }

		/// <summary>
		/// Флаг, указывающий, не обрабатывать ли первую строку в Excel-файлах документов. Передается конвертеру.
		/// </summary>
		private bool notReadFirstString= false;

		public bool NotReadFirstString
		{
			get { return notReadFirstString; }
			set
			{
				notReadFirstString = value;
				// Forwarded at once to the current converter; a converter set later receives the
				// flag when an upload or download starts.
				if (dataConverter != null) dataConverter.NotReadFirstString = value;
			}
		}

		public bool OverwriteExistingProducts { get; set; }
		public bool OverwriteExistingCells { get; set; }

		private bool IsTerminalProductsDifferent()
		{
			// Any of the eight expected product files being missing counts as different.
			if (
				!File.Exists(Path.Combine(this.UploadFolder, "Alnotor.Warehouse.ProductsBook.xml"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "productsIndex.txt"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "products.ver"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "products.trie"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "products.trie.1"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "products.trie.2"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "products.trie.3"))
				|| !File.Exists(Path.Combine(this.UploadFolder, "update.txt"))
				)
				return true;
			string localVer = "";
			using (StreamReader fs = File.OpenText(Path.Combine(this.UploadFolder, "products.ver")))
			{
				localVer = fs.ReadLine();
				if (localVer == null) localVer = "";
			}
			string remoteVer = _connector.GetProductsVersion();
			// Trimmed versions are compared, so local ' 12 ' and remote '12' give false; an empty
			// local version always counts as different, and remoteVer must not be null.
			if (localVer.Trim() == remoteVer.Trim() && localVer.Trim()!="") return false;
			return true;
		}

		/// <summary>
		/// Set by SelectApp and read by the license checks and the server-mode warning, so
		/// SelectApp must run before Upload or Download.
		/// </summary>
		AppInstance appInstance = null;

		private void DownloadInternal(bool checkLicense)
		{
			Exception ex = null;
			try
			{
				// Fails before any connector call when no download folder is set.
				if (String.IsNullOrEmpty(this.DownloadFolder))
					throw new SyncException("Не задана папка для загрузки документов.");

				if (dataConverter != null) dataConverter.NotReadFirstString = this.notReadFirstString;
				DownloadEnvironment();

				
				OnProgress(0, "Обработка справочника номенклатуры", false);
				
				_connector.EnableProductsSearch();

				OnProgress(0, "Обработка документов", false);
				// Search is enabled again if the static ProductsSearchAvaible flag still reports
				// it as unavailable.
				if (!ProductsBook.ProductsSearchAvaible) _connector.EnableProductsSearch();
				DocumentCollection docs = _connector.GetDocuments(null, false);

				if (checkLicense)
				{
					if (appInstance.CacheSettings != null && appInstance.CacheSettings.DeviceMode)
					{
						try
						{
							CheckLicense();
							OnProgress(10, "Лицензия проверена.", false);
						}
						catch (Exception e)
						{
							OnProgress(10, "Режим ДЕМО. Загружаются только три строки документа. " + e.Message, true);
						}
					}
				}

				foreach (Document doc in docs)
				{
					// Unfinished documents are skipped and stay on the connector.
					if (!doc.Finished) continue;
					// This status check only adds an error message; the export goes ahead
					// regardless.
					if (doc.LicenseStatus == 1 && appInstance.GetSettings().ServerMode)
						OnProgress(0, string.Format("Документ был загружен на сервер с обрезкой до трёх строк, так как не прошла проверку лицензия для терминала '{0}'!", doc.DeviceId), true);

					bool hasError = false;

					// The primary converter exports only when no output converters are registered;
					// its failures mark the document but are not rethrown at the end.
					if (outputDataConverters.Count == 0)
					{
						try
						{
							dataConverter.ExportDocument(doc);
							OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}'", doc.Name, dataConverter.GetExtension()), false);
						}
						catch (Exception ex2)
						{
							Log.Write(String.Format("Загрузка документа '{0} - {1}'", doc.Id, doc.Name), ex2);
							OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!", doc.Name, dataConverter.GetExtension(), ex2.Message), true);
							hasError = true;
						}
					}

					foreach (IDataConverter outputDataConverter in outputDataConverters)
					{
						try
						{
							outputDataConverter.ExportDocument(doc);
							OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}'", doc.Name, outputDataConverter.GetExtension()), false);
						}
						catch (Exception ex2)
						{
							Log.Write(String.Format("Загрузка документа '{0} - {1}' в формат '{2}'", doc.Id, doc.Name, outputDataConverter.GetExtension()), ex2);
							OnProgress(0, String.Format("Загрузка документа '{0}' в формат '{1}' не удалась! {2}\r\nПодробнее смотрите файл лога ошибок!", doc.Name, outputDataConverter.GetExtension(), ex2.Message), true);
							hasError = true;
							// Only output-converter failures are kept, and only the last of them
							// is rethrown after all documents have been processed.
							ex = ex2;
						}
					}

					// Any failed export keeps the document on the connector, so a later run can
					// export it again.
					if (!hasError && !NotDeleteCompletedDocuments) _connector.RemoveDocument(doc.Id); //Удаляем в случае успешной загрузки
				}
            }
			catch
			{
				throw;
			}
			if (ex != null) throw ex;
		}

		/// <summary>
		/// Выделения тсд из всех подключенных к компьютеру
		/// </summary>
		/// <param name="strId">Идентификатор приложения тсд</param>
		/// <returns>возвращает AppInstance - Инфа о тсд из списка</returns>
		public AppInstance SelectApp(string strId)
		{
			// The connector is created only once; when it already exists, strId is ignored and
			// only the current app is read again.
			if (_connector == null)
			{
				if (string.IsNullOrEmpty(strId))
				{

					AppInstanceCollection instances = new AppsManager().GetAppInstances(true) as AppInstanceCollection;
					// Exactly one instance is chosen without asking; zero or several instances
					// show the selection dialog, and cancelling returns null with the connector
					// still unset.
					if (instances.Count == 1)
					{
						appInstance = instances[0];
					}
					else
					{
						AppSelectForm appSelectForm = new AppSelectForm();
						appSelectForm.InstancesForShowing = instances;
						if (appSelectForm.ShowDialog() != DialogResult.OK)
							return null;
						appInstance = appSelectForm.SelectedAppInstance;
					}
					strId = appInstance.Id;
				}
				_connector = new StorageConnector();
				LicenseExternalSystem des = new LicenseExternalSystem();
				// Registers this synchronizer as an external system of type excel with remote
				// calls disabled, before the app is selected.
				des.Type = "excel";
				des.RemoteCallsEnabled = false;
				_connector.SetExternalSystemInfo(des);
				_connector.SelectCurrentApp(strId);
			}
			this._connector.EnableProductsSearch();
			appInstance = _connector.GetCurrentApp();
			return appInstance;
		}

		public AppInstance SelectApp(AppInstance appInstance)
		{
			// When a connector already exists, the given instance is only stored and is not
			// selected on the connector.
			if (_connector == null)
			{
				_connector = new StorageConnector();
				LicenseExternalSystem des = new LicenseExternalSystem();
				des.Type = "excel";
				des.RemoteCallsEnabled = false;
				_connector.SetExternalSystemInfo(des);
				_connector.SelectCurrentApp(appInstance.Id);
				this._connector.EnableProductsSearch();
			}
			this.appInstance = appInstance;
			return appInstance;
		}

		/// <summary>
		/// Выполняет синхронизацию данных с WM.
		/// </summary>
		public void Download()
		{
			try
			{
				this.isBusy = true;
				// Sets the configured culture on the executing thread, which for BeginDownload is
				// the new worker thread.
				System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
				DownloadInternal(true);
			}
			catch (Exception e)
			{
				// On failure the exception becomes WorkCompleted's Result and the event fires
				// before finally clears isBusy; on success Result is null and isBusy is already
				// false.
				this.OnWorkCompleted(e, "Download");
				return;
			}
			finally
			{
				this.isBusy = false;
			}
			this.OnWorkCompleted(null, "Download");
		}

		/// <summary>
		/// Выполняет синхронизацию данных с WM.
		/// </summary>
		public void Upload()
		{
			try
			{
				this.isBusy = true;
				System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
				UploadInternal(true);
			}
			catch (Exception e)
			{
				// Same completion pattern as Download, with the exception also logged.
				Log.Write(e);
				this.OnWorkCompleted(e, "Upload");
				return;
			}
			finally
			{
				this.isBusy = false;
			}
			this.OnWorkCompleted(null, "Upload");
		}

		/// <summary>
		/// Получает уникальный идентификатор подключенного к компьютеру терминала
		/// </summary>
		public string GetTerminalId()
		{
			try
			{
				string terminalId = this._connector.GetConnectedDeviceId();
				// Signals completion with the id, or with the exception plus an empty return
				// value; isBusy is not changed here.
				this.OnWorkCompleted(terminalId, "GetTerminalId");
				return terminalId;
			}
			catch (Exception e)
			{
				this.OnWorkCompleted(e, "GetTerminalId");
				return "";
			}
		}

		private void GetTerminalIdInternal()
		{
			GetTerminalId();
		}

		public void BeginSynchronize()
		{
		}

		/// <summary>
		/// Запускает асинхронную загрузку данных в WM.
		/// </summary>
		public void BeginUpload()
		{
			// Each call starts a new foreground thread and returns immediately; results reach the
			// caller only through ProgressChanged and WorkCompleted.
			System.Threading.Thread th = new System.Threading.Thread(Upload);
			th.Start();
		}


		/// <summary>
		/// Запускает асинхронное получение данных из WM.
		/// </summary>
		public void BeginDownload()
		{
			System.Threading.Thread th = new System.Threading.Thread(Download);
			th.Start();
		}

		/// <summary>
		/// Запускает асинхронное получение уникального идентификатора подключенного к компьютеру терминала.
		/// </summary>
		public void BeginGetTerminalId()
		{
			// Runs GetTerminalId on a new thread; the id arrives as WorkCompleted's Result.
			System.Threading.Thread th = new System.Threading.Thread(GetTerminalIdInternal);
			th.Start();
		}
	}
}
