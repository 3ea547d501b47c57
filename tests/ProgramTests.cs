/*
 * Starts the built program from a work folder once for each command and checks its exit code, its
 * output and what ends up in storage. Upload reads product, cell, table and document CSV files
 * with Russian headers. Download writes finished documents by template and removes them.
 * terminal-id prints the DeviceId from the app's Settings.xml.
 */
using System.IO;
using System.Linq;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	/// <summary>
	/// Each job run through the built program, as a user starts it from a work folder.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void UnknownCommandPrintsUsageAndExits2()
		{
			using (WorkFolder work = new WorkFolder())
			{
				string stdout, stderr;
				// An empty command line prints usage and exits with 2.
				Assert.Equal(2, work.Run("", out stdout, out stderr));
				Assert.Contains("upload|download|terminal-id", stdout);
			}
		}

		[Fact]
		public void UploadStoresProductsCellsTablesAndDocuments()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/products.csv", "Код;Наименование;Штрихкод;Артикул\nP1;Молоко;4600000000011;M-1\nP1;Молоко;4600000000012;M-1\nP2;Хлеб;4600000000028;H-2\n");
				work.Write("Upload/cells.csv", "Склад;Название;Штрихкод;Описание\n1;A-01;C0001;Стеллаж A\n");
				work.Write("Upload/Поставщики.csv", "Код;Название\nS1;ООО Ромашка\n");
				work.Write("Upload/Приход_1.csv", "#Document\nНомер;Поставщик\nПН-1;ООО Ромашка\n#DeclaredItems\nКод;Заявлено\nP1;5\n");

				string stdout, stderr;
				Assert.Equal(0, work.Run("upload demo", out stdout, out stderr));
				Assert.Contains("Документ выгружен успешно", stdout);
				Assert.Equal("", stderr);

				ProductsBook book = work.Storage().GetProducts();
				Assert.Equal(new[] { "P1", "P2" }, book.Products.Select(p => p.Id));
				Assert.Equal("Молоко", book.Products[0].Name);
				// Two rows for P1 give one product with two packings, one for each barcode.
				Assert.Equal(new[] { "4600000000011", "4600000000012" }, book.Products[0].Packings.Select(p => p.Barcode));

				Alnotor.Warehouse.Environment env = work.Storage().GetEnvironment();
				// The cells upload raises the configuration version by one, from 1 to 2.
				Assert.Equal(2, env.Version);
				Assert.Equal("C0001", env.Warehouses[0].Cells.Single().Barcode);
				Assert.Contains("ООО Ромашка", work.Read("Storage/demo/Tables/Поставщики.xml"));

				Document doc = work.Storage().GetDocuments(null, false).Single();
				Assert.Equal("ПН-1", doc.Name);
				Assert.Equal("ООО Ромашка", doc.GetField("Поставщик"));
				// The document file has no warehouse column, yet the document gets warehouse "1".
				Assert.Equal("1", doc.WarehouseId);
				DocumentItem item = doc.DeclaredItems.Single();
				Assert.Equal(5m, item.DeclaredQuantity);
				// Without a packing column, the item takes P1's first packing, whose id is its
				// barcode.
				Assert.Equal("4600000000011", item.PackingId);
				// The uploaded document file leaves Upload and goes into Archive.
				Assert.False(work.Exists("Upload/Приход_1.csv"));
				Assert.Single(Directory.GetFiles(Path.Combine(work.Root, "Archive")));
			}
		}

		[Fact]
		public void DownloadWritesFinishedDocumentsByTemplateAndRemovesThem()
		{
			using (WorkFolder work = new WorkFolder())
			{
				ComBasedStorageAccessProvider provider = new ComBasedStorageAccessProvider(work.Storage());
				provider.BeginUploadProductsArr(new[] { "Product.Id", "Product.Name" }, true, true, true, true);
				provider.AddProductToUploadArr(new object[] { "P1", "Молоко" });
				provider.EndUploadProductsArr();
				Document finished = new Document { Id = "d1", Name = "ПН/1", DocumentTypeName = "Приход", Finished = true };
				finished.SetField("Поставщик", "ООО Ромашка");
				finished.CurrentItems.Add(new DocumentItem { ProductId = "P1", CurrentQuantity = 4 });
				work.Store(finished);
				work.Store(new Document { Id = "d2", Name = "ПН-2", DocumentTypeName = "Приход" });
				// {Item.Product.Name} is resolved through the item's product, so the uploaded name
				// Молоко appears in the row.
				work.Write("Templates/Download/Приход.csv", "#Document\nName;Поставщик\n#CurrentItems\nProductId;{Item.Product.Name};CurrentQuantity\n");

				string stdout, stderr;
				Assert.Equal(0, work.Run("download", out stdout, out stderr));
				Assert.Contains("Загрузка документа 'ПН/1' в формат 'csv'", stdout);

				// The "/" in the name ПН/1 becomes "." in the file name.
				Assert.Equal(new[] { "ПН/1;ООО Ромашка", "P1;Молоко;4" }, File.ReadAllLines(Path.Combine(work.Root, "Download/ПН.1.csv")));
				// The unfinished d2 is not exported and stays in storage.
				Assert.Equal(new[] { "d2" }, work.Storage().GetDocuments(null, false).Select(d => d.Id));
				Assert.Single(Directory.GetFiles(Path.Combine(work.Root, "Download")));
			}
		}

		[Fact]
		public void TerminalIdPrintsConnectedTerminalAndFailsWithoutOne()
		{
			using (WorkFolder work = new WorkFolder())
			{
				string stdout, stderr;
				// Without a DeviceId the command exits with 1 and writes the error to stderr.
				Assert.Equal(1, work.Run("terminal-id demo", out stdout, out stderr));
				Assert.Contains("Терминал не подключен.", stderr);

				work.Write("Storage/demo/Settings.xml", "<AppSettings><DeviceId>TSD-7</DeviceId></AppSettings>");
				Assert.Equal(0, work.Run("terminal-id demo", out stdout, out stderr));
				Assert.Equal("TSD-7", stdout.Trim());
			}
		}
	}
}
