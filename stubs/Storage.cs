// Stand-in for the application server's storage connection and the list of installed applications:
// a folder per application under the StorageFolder setting, holding XML files.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Alnotor.Data;
using Alnotor.Infrastructure;
using Alnotor.Licensing;
using Alnotor.Warehouse.Alnotor_Warehouse;

namespace Alnotor.Infrastructure
{
	/// <summary>
	/// Paths of the storage and reading and writing of its XML files.
	/// </summary>
	internal static class StorageFiles
	{
		internal static string Root
		{
			get
			{
				string folder = ConfigurationManager.AppSettings["StorageFolder"];
				return Path.GetFullPath(string.IsNullOrEmpty(folder) ? "Storage" : folder);
			}
		}

		internal static string AppFolder(string appId)
		{
			return Path.Combine(Root, appId ?? "");
		}

		/// <summary>
		/// A file name for an id or table name: characters a file name cannot hold become '_'.
		/// </summary>
		internal static string FileName(string name)
		{
			StringBuilder result = new StringBuilder(name ?? "");
			foreach (char c in Path.GetInvalidFileNameChars()) result.Replace(c, '_');
			return result.ToString() + ".xml";
		}

		internal static T Load<T>(string path) where T : class
		{
			if (!File.Exists(path)) return null;
			using (XmlReader reader = XmlReader.Create(path))
			{
				return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}

		internal static void Save(object obj, string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
			{
				new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(writer, obj);
			}
		}
	}

	public class AppSettings
	{
		public bool DeviceMode { get; set; }
		public bool ServerMode { get; set; }
		public string DeviceId { get; set; }
	}

	public class AppInstance
	{
		private AppSettings cacheSettings;

		public string Id { get; set; }

		public AppSettings CacheSettings
		{
			get
			{
				if (cacheSettings == null) cacheSettings = GetSettings();
				return cacheSettings;
			}
		}

		public AppSettings GetSettings()
		{
			return StorageFiles.Load<AppSettings>(Path.Combine(StorageFiles.AppFolder(Id), "Settings.xml")) ?? new AppSettings();
		}
	}

	public class AppInstanceCollection : List<AppInstance>
	{
	}

	public class AppsManager
	{
		public AppInstanceCollection GetAppInstances(bool sorted)
		{
			AppInstanceCollection result = new AppInstanceCollection();
			string root = StorageFiles.Root;
			if (!Directory.Exists(root)) return result;
			foreach (string folder in Directory.GetDirectories(root)) result.Add(new AppInstance { Id = Path.GetFileName(folder) });
			if (sorted) result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
			return result;
		}
	}
}

namespace Alnotor.Warehouse.Alnotor_Warehouse
{
	public class StorageConnector
	{
		private AppInstance currentApp;

		/// <summary>
		/// The external system this tool registered as.
		/// </summary>
		internal LicenseExternalSystem ExternalSystem { get; private set; }

		public void SetExternalSystemInfo(LicenseExternalSystem info)
		{
			ExternalSystem = info;
		}

		public void SelectCurrentApp(string id)
		{
			if (string.IsNullOrEmpty(id) || !Directory.Exists(StorageFiles.AppFolder(id)))
				throw new Exception(string.Format("Приложение '{0}' не найдено.", id));
			currentApp = new AppInstance { Id = id };
		}

		public AppInstance GetCurrentApp()
		{
			return currentApp;
		}

		public string GetConnectedDeviceId()
		{
			string deviceId = currentApp.GetSettings().DeviceId;
			if (string.IsNullOrEmpty(deviceId)) throw new Exception("Терминал не подключен.");
			return deviceId;
		}

		public Environment GetEnvironment()
		{
			Environment environment = StorageFiles.Load<Environment>(AppFile("Environment.xml"));
			if (environment == null)
				throw new Exception(string.Format("Конфигурация приложения '{0}' не найдена (нет файла '{1}').", currentApp.Id, AppFile("Environment.xml")));
			return environment;
		}

		public EnvironmentUpdateInfo GetEnvironmentUpdateInfo()
		{
			return new EnvironmentUpdateInfo { Version = GetEnvironment().Version };
		}

		public long GetEnvironmentVersion()
		{
			return GetEnvironment().Version;
		}

		public ProductsBook GetProducts()
		{
			return StorageFiles.Load<ProductsBook>(AppFile("Products.xml")) ?? new ProductsBook();
		}

		public string GetProductsVersion()
		{
			return FileVersion(AppFile("Products.xml"));
		}

		public string GetTableVersion(string tableName)
		{
			return FileVersion(TableFile(tableName));
		}

		public void EnableProductsSearch()
		{
			ProductsBook.Searchable = GetProducts();
		}

		public DocumentCollection GetDocuments(string documentTypeName, bool onlyFinished)
		{
			DocumentCollection result = new DocumentCollection();
			string folder = AppFile("Documents");
			if (!Directory.Exists(folder)) return result;
			string[] files = Directory.GetFiles(folder, "*.xml");
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				Document doc = StorageFiles.Load<Document>(file);
				if (doc == null) continue;
				if (documentTypeName != null && doc.DocumentTypeName != documentTypeName) continue;
				if (onlyFinished && !doc.Finished) continue;
				result.Add(doc);
			}
			return result;
		}

		public void RemoveDocument(string id)
		{
			string file = DocumentFile(id);
			if (File.Exists(file)) File.Delete(file);
		}

		internal void SaveEnvironment(Environment environment)
		{
			StorageFiles.Save(environment, AppFile("Environment.xml"));
		}

		internal void SaveProducts(ProductsBook book)
		{
			StorageFiles.Save(book, AppFile("Products.xml"));
		}

		internal DocumentTable LoadTable(string tableName)
		{
			return StorageFiles.Load<DocumentTable>(TableFile(tableName));
		}

		internal void SaveTable(DocumentTable table)
		{
			StorageFiles.Save(table, TableFile(table.Name));
		}

		internal void SaveDocument(Document doc)
		{
			if (string.IsNullOrEmpty(doc.Id)) throw new Exception("У документа не задан идентификатор.");
			StorageFiles.Save(doc, DocumentFile(doc.Id));
		}

		private string AppFile(string name)
		{
			return Path.Combine(StorageFiles.AppFolder(currentApp.Id), name);
		}

		private string TableFile(string tableName)
		{
			return Path.Combine(AppFile("Tables"), StorageFiles.FileName(tableName));
		}

		private string DocumentFile(string id)
		{
			return Path.Combine(AppFile("Documents"), StorageFiles.FileName(id));
		}

		/// <summary>
		/// The version of a stored file: its last write time, "" when there is none.
		/// </summary>
		private static string FileVersion(string path)
		{
			return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture) : "";
		}
	}
}

namespace Alnotor.Warehouse
{
	/// <summary>
	/// Storage access through a StorageConnector: reads the configuration and products, uploads
	/// documents, tables, cells and products.
	/// </summary>
	public class ComBasedStorageAccessProvider : IStorageAccessProvider
	{
		private readonly StorageConnector connector;

		// Products upload
		private string[] productFields;
		private bool addNewProducts;
		private bool overwriteProducts;
		private bool addPackings;
		private bool enableSearch;
		private ProductsBook book;
		private Dictionary<string, Product> uploadedProducts;

		// Cells upload
		private string[] cellFields;
		private bool overwriteCells;
		private Environment cellsEnvironment;

		// Table upload
		private string[] tableFields;
		private string tableName;
		private RowCollection tableRows;

		public ComBasedStorageAccessProvider(StorageConnector connector)
		{
			this.connector = connector;
		}

		public event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
		public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
		public event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
		public event EventHandler<TableExchangeEventArgs> UploadingTableEnding;

		public DocumentTypeCollection GetDocumentTypes()
		{
			return connector.GetEnvironment().DocumentTypes;
		}

		public WarehouseCollection GetWarehouses()
		{
			return connector.GetEnvironment().Warehouses;
		}

		public Environment GetEnvironment()
		{
			return connector.GetEnvironment();
		}

		public DocumentTableInfoCollection GetTableInfos()
		{
			return connector.GetEnvironment().Tables;
		}

		public ProductCollection GetProducts()
		{
			return connector.GetProducts().Products;
		}

		public void UploadDocument(Document doc)
		{
			connector.SaveDocument(doc);
		}

		#region Products
		public void BeginUploadProductsArr(string[] fields, bool addNew, bool overwriteExisting, bool addPackings, bool enableSearch)
		{
			productFields = fields;
			addNewProducts = addNew;
			overwriteProducts = overwriteExisting;
			this.addPackings = addPackings;
			this.enableSearch = enableSearch;
			book = connector.GetProducts();
			uploadedProducts = new Dictionary<string, Product>();
		}

		public void AddProductToUploadArr(object[] values)
		{
			Product product = new Product();
			Packing packing = new Packing();
			for (int i = 0; i < Math.Min(productFields.Length, values.Length); i++)
			{
				string name = productFields[i];
				if (IsSkipped(name)) continue;
				if (name.StartsWith("Packing.", StringComparison.Ordinal)) packing.SetField(name.Substring(8), values[i]);
				else if (name.StartsWith("Product.", StringComparison.Ordinal)) product.SetField(name.Substring(8), values[i]);
				else product.SetField(name, values[i]);
			}
			if (string.IsNullOrEmpty(product.Id)) return;
			if (string.IsNullOrEmpty(packing.Id)) packing.Id = string.IsNullOrEmpty(packing.Barcode) ? product.Id : packing.Barcode;

			// Further rows of a product added in this upload give it more packings.
			Product uploaded;
			if (uploadedProducts.TryGetValue(product.Id, out uploaded))
			{
				if (addPackings) uploaded.Packings.Add(packing);
				return;
			}
			int index = book.Products.FindIndex(p => p.Id == product.Id);
			if (index >= 0 ? !overwriteProducts : !addNewProducts) return;
			product.Packings.Add(packing);
			if (index >= 0) book.Products[index] = product;
			else book.Products.Add(product);
			uploadedProducts.Add(product.Id, product);
		}

		public void EndUploadProductsArr()
		{
			connector.SaveProducts(book);
			book = null;
			uploadedProducts = null;
			if (enableSearch) connector.EnableProductsSearch();
		}
		#endregion

		#region Cells
		public void BeginUploadCellsArr(string[] fields, bool overwriteExisting)
		{
			cellFields = fields;
			overwriteCells = overwriteExisting;
			cellsEnvironment = connector.GetEnvironment();
		}

		public void AddCellToUploadArr(object[] values)
		{
			string warehouseId = null;
			Cell cell = new Cell();
			for (int i = 0; i < Math.Min(cellFields.Length, values.Length); i++)
			{
				string name = cellFields[i];
				if (name == "WarehouseId") warehouseId = Convertion.ToString(values[i]);
				else if (!IsSkipped(name)) cell.SetField(name, values[i]);
			}
			Warehouse warehouse = cellsEnvironment.Warehouses.Find(w => w.Id == warehouseId);
			if (warehouse == null) throw new Exception(string.Format("Склад '{0}' не найден в конфигурации.", warehouseId));
			int index = warehouse.Cells.FindIndex(c => c.Name == cell.Name);
			if (index < 0) warehouse.Cells.Add(cell);
			else if (overwriteCells) warehouse.Cells[index] = cell;
		}

		public void EndUploadCellsArr()
		{
			cellsEnvironment.Version++;
			connector.SaveEnvironment(cellsEnvironment);
			cellsEnvironment = null;
		}
		#endregion

		#region Tables
		public void BeginUploadTableArr(string[] fields, string tableName, bool replaceExisting)
		{
			tableFields = fields;
			this.tableName = tableName;
			TableExchangeEventArgs e = new TableExchangeEventArgs { Handled = false };
			Raise(UploadingTableBegining, e);
			tableRows = e.Rows ?? new RowCollection();
			if (!replaceExisting)
			{
				DocumentTable stored = connector.LoadTable(tableName);
				if (stored != null) tableRows.InsertRange(0, stored.Rows);
			}
		}

		public void AddRowToUploadTableArr(object[] values)
		{
			TableExchangeEventArgs adding = new TableExchangeEventArgs();
			Raise(UploadingTableRowAdding, adding);
			Row row = adding.Row ?? new Row();
			for (int i = 0; i < Math.Min(tableFields.Length, values.Length); i++)
			{
				if (!IsSkipped(tableFields[i])) row.SetField(tableFields[i], values[i]);
			}
			TableExchangeEventArgs added = new TableExchangeEventArgs { Row = row, Handled = true };
			Raise(UploadingTableRowAdded, added);
			if (added.Handled) tableRows.Add(added.Row);
		}

		public void EndUploadTableArr()
		{
			TableExchangeEventArgs e = new TableExchangeEventArgs { Rows = tableRows };
			Raise(UploadingTableEnding, e);
			connector.SaveTable(new DocumentTable { Name = tableName, Rows = e.Rows ?? tableRows });
			tableRows = null;
		}
		#endregion

		private void Raise(EventHandler<TableExchangeEventArgs> handler, TableExchangeEventArgs e)
		{
			if (handler != null) handler(this, e);
		}

		/// <summary>
		/// Empty names and placeholders such as "{empty}" and "{null}" carry no field.
		/// </summary>
		private static bool IsSkipped(string name)
		{
			return string.IsNullOrEmpty(name) || name.StartsWith("{", StringComparison.Ordinal);
		}
	}
}
