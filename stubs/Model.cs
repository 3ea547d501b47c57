// Stand-in for the warehouse application's model library: documents, configuration, products and
// the storage access interface, serializable with System.Xml.Serialization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Serialization;

namespace Alnotor.Warehouse
{
	/// <summary>
	/// Marker type: its assembly holds the serializable model.
	/// </summary>
	public class WarehouseModelReference
	{
	}

	/// <summary>
	/// A field description of the configuration (name and type) or an extra field value of an object.
	/// </summary>
	public class FieldInfo
	{
		public string FieldName { get; set; }
		public string FieldType { get; set; }
		public object Value { get; set; }
	}

	public class FieldInfoCollection : List<FieldInfo>
	{
		public FieldInfo FindByFieldName(string name)
		{
			return Find(f => f.FieldName == name);
		}
	}

	/// <summary>
	/// An object whose named values are its properties plus any extra fields.
	/// </summary>
	public class Expandable
	{
		private FieldInfoCollection fields = new FieldInfoCollection();

		public FieldInfoCollection Fields
		{
			get { return fields; }
			set { fields = value ?? new FieldInfoCollection(); }
		}

		public void SetField(string name, object value)
		{
			PropertyInfo property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (property != null)
			{
				property.SetValue(this, ConvertTo(value, property.PropertyType), null);
				return;
			}
			FieldInfo field = fields.FindByFieldName(name);
			if (field == null)
			{
				field = new FieldInfo { FieldName = name };
				fields.Add(field);
			}
			field.Value = value;
		}

		public object GetField(string name)
		{
			PropertyInfo property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (property != null) return property.GetValue(this, null);
			FieldInfo field = fields.FindByFieldName(name);
			return field == null ? null : field.Value;
		}

		private static object ConvertTo(object value, Type type)
		{
			if (value == null) return null;
			if (type.IsInstanceOfType(value)) return value;
			// An empty text means "no value" for anything but a string.
			string text = value as string;
			if (text != null && text.Trim().Length == 0 && type != typeof(string)) return null;
			return Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
		}
	}

	public class Document : Expandable
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string DocumentTypeName { get; set; }
		public string Appointment { get; set; }
		public string WarehouseId { get; set; }
		public string DeviceId { get; set; }
		public DateTime CreateDate { get; set; }
		public bool Finished { get; set; }
		public int LicenseStatus { get; set; }
		public DocumentItemCollection DeclaredItems { get; set; } = new DocumentItemCollection();
		public DocumentItemCollection CurrentItems { get; set; } = new DocumentItemCollection();
		public DocumentTableCollection Tables { get; set; } = new DocumentTableCollection();

		/// <summary>
		/// Declared and current items merged by product and packing.
		/// </summary>
		[XmlIgnore]
		public DocumentItemCollection CombinedItems
		{
			get
			{
				DocumentItemCollection result = new DocumentItemCollection();
				Dictionary<string, DocumentItem> byKey = new Dictionary<string, DocumentItem>();
				Merge(DeclaredItems, true, result, byKey);
				Merge(CurrentItems, false, result, byKey);
				return result;
			}
		}

		private static void Merge(DocumentItemCollection items, bool declared, DocumentItemCollection result, Dictionary<string, DocumentItem> byKey)
		{
			if (items == null) return;
			foreach (DocumentItem item in items)
			{
				string key = item.ProductId + "\u0001" + item.PackingId;
				DocumentItem combined;
				if (!byKey.TryGetValue(key, out combined))
				{
					combined = new DocumentItem { ProductId = item.ProductId, PackingId = item.PackingId };
					byKey.Add(key, combined);
					result.Add(combined);
				}
				if (declared) combined.DeclaredQuantity += item.DeclaredQuantity;
				else combined.CurrentQuantity += item.CurrentQuantity;
			}
		}
	}

	public class DocumentItem : Expandable
	{
		public string ProductId { get; set; }
		public string PackingId { get; set; }
		public decimal DeclaredQuantity { get; set; }
		public decimal CurrentQuantity { get; set; }

		public Product Product
		{
			get { return ProductsBook.FindProduct(ProductId); }
		}

		public Packing Packing
		{
			get
			{
				Product product = Product;
				return product == null ? null : product.Packings.Find(p => p.Id == PackingId);
			}
		}

		public string ProductName
		{
			get { return Product?.Name; }
		}

		public string ProductMarking
		{
			get { return Product?.Marking; }
		}

		public string ProductBarcode
		{
			get { return Packing?.Barcode; }
		}
	}

	public class DocumentItemCollection : List<DocumentItem>
	{
	}

	public class Row : Expandable
	{
	}

	public class RowCollection : List<Row>
	{
	}

	public class DocumentTable
	{
		public string Name { get; set; }
		public RowCollection Rows { get; set; } = new RowCollection();
	}

	public class DocumentTableCollection : List<DocumentTable>
	{
		public DocumentTable FindByName(string name)
		{
			return Find(t => t.Name == name);
		}
	}

	public class DocumentCollection : List<Document>
	{
	}

	public class DocumentType
	{
		private string alias;

		public string Name { get; set; }

		public string Alias
		{
			get { return string.IsNullOrEmpty(alias) ? Name : alias; }
			set { alias = value; }
		}

		public FieldInfoCollection Fields { get; set; } = new FieldInfoCollection();
		public FieldInfoCollection Columns { get; set; } = new FieldInfoCollection();
		public DocumentTableInfoCollection Tables { get; set; } = new DocumentTableInfoCollection();
	}

	public class DocumentTypeCollection : List<DocumentType>
	{
		public DocumentType FindByName(string name)
		{
			return Find(t => t.Name == name);
		}
	}

	public class DocumentTableInfo
	{
		public string Name { get; set; }
		public FieldInfoCollection Fields { get; set; } = new FieldInfoCollection();
	}

	public class DocumentTableInfoCollection : List<DocumentTableInfo>
	{
		public DocumentTableInfo FindByName(string name)
		{
			return Find(t => t.Name == name);
		}
	}

	/// <summary>
	/// The application's configuration.
	/// </summary>
	public class Environment
	{
		public string Id { get; set; }
		public long Version { get; set; }
		public DocumentTypeCollection DocumentTypes { get; set; } = new DocumentTypeCollection();
		public DocumentTableInfoCollection Tables { get; set; } = new DocumentTableInfoCollection();
		public WarehouseCollection Warehouses { get; set; } = new WarehouseCollection();
	}

	public class EnvironmentUpdateInfo
	{
		public long Version { get; set; }
	}

	public class Warehouse
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public List<Cell> Cells { get; set; } = new List<Cell>();
	}

	public class Cell : Expandable
	{
		public string Name { get; set; }
		public string Barcode { get; set; }
		public string Description { get; set; }
	}

	public class WarehouseCollection : List<Warehouse>
	{
	}

	public class Product : Expandable
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Marking { get; set; }
		public List<Packing> Packings { get; set; } = new List<Packing>();

		public string BasePackingId
		{
			get { return Packings.Count == 0 ? null : Packings[0].Id; }
		}
	}

	public class Packing : Expandable
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Barcode { get; set; }
		public string Marking { get; set; }
		public decimal UnitsQuantity { get; set; }
	}

	public class ProductCollection : List<Product>
	{
	}

	public class ProductsBook
	{
		/// <summary>
		/// The book FindProduct searches.
		/// </summary>
		internal static ProductsBook Searchable;

		public ProductCollection Products { get; set; } = new ProductCollection();

		public static bool ProductsSearchAvaible
		{
			get { return Searchable != null; }
		}

		public static Product FindProduct(string id)
		{
			if (string.IsNullOrEmpty(id) || Searchable == null) return null;
			return Searchable.Products.Find(p => p.Id == id);
		}
	}

	public class Pallet
	{
		public string Barcode { get; set; }
	}

	[XmlRoot("PalletsBook")]
	public class PalletsBook : List<Pallet>
	{
	}

	[XmlRoot("QuantityPolicyCollection")]
	public class QuantityPolicyCollection : List<Expandable>
	{
	}

	public class TableExchangeEventArgs : EventArgs
	{
		public RowCollection Rows { get; set; }
		public Row Row { get; set; }
		public bool Handled { get; set; }
	}

	/// <summary>
	/// Access to the application's storage: configuration, products, cells, tables and documents.
	/// </summary>
	public interface IStorageAccessProvider
	{
		DocumentTypeCollection GetDocumentTypes();
		WarehouseCollection GetWarehouses();
		Environment GetEnvironment();
		DocumentTableInfoCollection GetTableInfos();
		ProductCollection GetProducts();
		void UploadDocument(Document doc);
		void BeginUploadTableArr(string[] fields, string tableName, bool replaceExisting);
		void AddRowToUploadTableArr(object[] values);
		void EndUploadTableArr();
		void BeginUploadCellsArr(string[] fields, bool overwriteExisting);
		void AddCellToUploadArr(object[] values);
		void EndUploadCellsArr();
		void BeginUploadProductsArr(string[] fields, bool addNew, bool overwriteExisting, bool addPackings, bool enableSearch);
		void AddProductToUploadArr(object[] values);
		void EndUploadProductsArr();
		event EventHandler<TableExchangeEventArgs> UploadingTableBegining;
		event EventHandler<TableExchangeEventArgs> UploadingTableRowAdding;
		event EventHandler<TableExchangeEventArgs> UploadingTableRowAdded;
		event EventHandler<TableExchangeEventArgs> UploadingTableEnding;
	}
}
