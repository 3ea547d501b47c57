/*
 * Drives Synchronizer.Upload over files placed in a WorkFolder. It checks which files are
 * processed on repeat runs, and how upload templates supply column names and block order. It also
 * covers how compiled .cs scripts next to a template filter and extend tables and documents. The
 * tests check what is reported for unknown types, locked files, a missing upload folder and device
 * mode. Results are read back from the application's storage and from the progress messages
 * collected by WorkFolder.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	public class UploadTests
	{
		/// <summary>
		/// The same Synchronizer is run three times. The second run sees no change and reports none
		/// of the three processing messages. The third run sees only the changed products file.
		/// </summary>
		[Fact]
		public void SecondRunSkipsUnchangedFilesAndTakesChangedOnes()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/products.csv", "Код;Наименование\nP1;Молоко\n");
				work.Write("Upload/cells.csv", "Склад;Название\n1;A-01\n");
				work.Write("Upload/Поставщики.csv", "Код\nS1\n");
				Synchronizer sync = work.Start();
				sync.Upload();
				Assert.Contains("Обработка справочника номенклатуры", work.AllMessages);
				Assert.Contains("Обработка таблицы", work.AllMessages);
				Assert.Contains("Выгрузка ячеек", work.AllMessages);

				work.Messages.Clear();
				sync.Upload();
				Assert.DoesNotContain("Обработка справочника номенклатуры", work.AllMessages);
				Assert.DoesNotContain("Обработка таблицы", work.AllMessages);
				Assert.DoesNotContain("Выгрузка ячеек", work.AllMessages);

				work.Write("Upload/products.csv", "Код;Наименование\nP1;Молоко\nP2;Хлеб\n");
				// The write time is moved a minute ahead so that the rewrite counts as a change
				// even within the same clock tick as the first write.
				File.SetLastWriteTimeUtc(Path.Combine(work.Root, "Upload/products.csv"), DateTime.UtcNow.AddMinutes(1));
				sync.Upload();
				Assert.Contains("Обработка справочника номенклатуры", work.AllMessages);
				Assert.Equal(2, work.Storage().GetProducts().Products.Count);
			}
		}

		/// <summary>
		/// With a template present, the upload file has no header line and its first row is data.
		/// Packing.Колво, not a known packing member, ends up as a named field.
		/// </summary>
		[Fact]
		public void ProductsTemplateGivesTheSchemaAndTheFirstRowIsData()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Templates/Upload/products.csv", "Product.Id;Product.Name;Packing.Barcode;Packing.Колво\n");
				work.Write("Upload/products.csv", "P1;Молоко;460;12\n");
				work.Start().Upload();
				Product product = work.Storage().GetProducts().Products.Single();
				Assert.Equal("Молоко", product.Name);
				Assert.Equal("460", product.Packings.Single().Barcode);
				Assert.Equal("12", product.Packings.Single().GetField("Колво"));
			}
		}

		[Fact]
		public void TableScriptDecidesTheRowsThroughTheStorageEvents()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/Поставщики.csv", "Код;Название\nS1;ООО Ромашка\nS2;ИП Иванов\nS3;ООО Лютик\n");
				work.Write("Templates/Upload/Поставщики.cs", @"using Alnotor.Warehouse;
public class Suppliers : Alnotor.ZalvaVik.ITableProcessor
{
	public RowCollection OnPreTable(DocumentTableInfo info) { RowCollection rows = new RowCollection(); rows.Add(new Row()); return rows; }
	public void OnPostTable(DocumentTableInfo info, ref RowCollection rows) { rows.RemoveAt(rows.Count - 1); }
	public Row OnPreTableRow(DocumentTableInfo info) { Row row = new Row(); row.SetField(""Источник"", ""скрипт""); return row; }
	public bool OnPostTableRow(DocumentTableInfo info, ref Row row) { return (string)row.GetField(""Код"") != ""S2""; }
}");
				// Trace: OnPreTable starts the rows with one empty row. S1 and S3 are added, each
				// seeded with Источник = скрипт, and S2 is rejected by OnPostTableRow. OnPostTable
				// then removes S3. The two stored rows split into 3 pieces.
				work.Start().Upload();

				string stored = work.Read("Storage/demo/Tables/Поставщики.xml");
				Assert.Equal(3, stored.Split(new[] { "<Row>" }, StringSplitOptions.None).Length);
				Assert.Contains("S1", stored);
				Assert.Contains("скрипт", stored);
				Assert.DoesNotContain("S2", stored);
				Assert.DoesNotContain("S3", stored);
			}
		}

		[Fact]
		public void DocumentTemplateAndImportScriptAreUsed()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Templates/Upload/Приход.csv", "#Document\nName;Поставщик\n#CurrentItems\nProductId;Количество;Серия;Партия\n#Примечание\n");
				work.Write("Templates/Upload/Приход.cs", @"using Alnotor.Warehouse;
public class Receipt : Alnotor.ZalvaVik.IDocumentImportProcessor
{
	public bool IsImportFullDocument { get { return false; } }
	public bool OnPreImport(IStorageAccessProvider provider, DocumentType docType) { return true; }
	public Document ImportDocFull(DocumentType docType, string file, string uploadFolder, string templatesFolder) { return null; }
	public DocumentItem OnPreDocItem(Document doc) { return null; }
	public bool OnPostDocItem(DocumentType docType, DocumentItem item) { return item.ProductId != ""P2""; }
	public Row OnPreDocTableRow(Document doc, DocumentTableInfo info) { return null; }
	public bool OnPostDocTableRow(DocumentType docType, DocumentTableInfo info, Row row) { return true; }
	public void OnPostImport(DocumentType docType, Document doc) { doc.Appointment = ""скрипт""; }
}");
				work.Write("Upload/Приход_7.csv", "#Document\nПН-7;ООО Ромашка\n#CurrentItems\nP1;2;11\nP2;3;12\nP3;1\n");
				work.Write("Upload/Приход_8.csv", "#\nПН-8\n#\nP1;1\n#\nпроверено\n");
				// In Приход_8 the bare '#' markers take their meaning from the template's block
				// order, so the last block is Примечание. For ПН-7 the script drops P2 and sets
				// Appointment. The short row P3;1 is still imported.
				work.Start().Upload();

				Assert.Equal(new[] { "P1" }, work.Storage().GetDocuments(null, false).Single(d => d.Name == "ПН-8").CurrentItems.Select(i => i.ProductId));
				Document doc = work.Storage().GetDocuments(null, false).Single(d => d.Name == "ПН-7");
				Assert.Equal("ПН-7", doc.Name);
				Assert.Equal("скрипт", doc.Appointment);
				Assert.Equal(new[] { "P1", "P3" }, doc.CurrentItems.Select(i => i.ProductId));
				Assert.Equal(2m, doc.CurrentItems[0].CurrentQuantity);
				Assert.Equal("11", doc.CurrentItems[0].GetField("Серия"));
			}
		}

		/// <summary>
		/// Заказ is not configured, so its file is reported and left in Upload. receipt_2 is found
		/// through the Receipt alias and stored as Приход.
		/// </summary>
		[Fact]
		public void UnknownDocumentTypeIsReportedAndTheOthersAreStillUploaded()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/Заказ_1.csv", "#Document\nName\nЗ-1\n");
				work.Write("Upload/receipt_2.csv", "#Document\nName\nП-2\n");
				// The file is held open without sharing for the whole Upload, so opening it fails
				// and that failure is reported.
				using (File.Open(Path.Combine(work.Root, "Upload/Приход_3.csv"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
					work.Start().Upload();

				Assert.Contains(work.Messages, m => m.IsError && m.Message.Contains("Заказ_1.csv") && m.Message.Contains("Тип документа не найден"));
				Assert.Contains(work.Messages, m => m.IsError && m.Message.Contains("Не удалось открыть файл Upload/Приход_3.csv"));
				Assert.Equal("Выгрузка документов завершена с ошибками. 1 документов выгружено.", work.Messages.Last().Message);
				Document doc = work.Storage().GetDocuments(null, false).Single();
				Assert.Equal("Приход", doc.DocumentTypeName);
				Assert.True(work.Exists("Upload/Заказ_1.csv"));
			}
		}

		/// <summary>
		/// No upload folder ends the work with a SyncException as the WorkCompleted result.
		/// </summary>
		[Fact]
		public void EmptyUploadFolderEndsTheWorkWithAnError()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Synchronizer sync = work.Start();
				sync.UploadFolder = "";
				sync.Upload();
				Assert.IsType<SyncException>(work.Completed.Result);
				Assert.Equal("Не задана папка с выгружаемыми документами.", ((Exception)work.Completed.Result).Message);
			}
		}

		/// <summary>
		/// Device mode makes the licence check report a demo-mode error naming the device id, yet
		/// the document is still uploaded.
		/// </summary>
		[Fact]
		public void DeviceModeRefusesTheLicenceAndTheUploadGoesOn()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Storage/demo/Settings.xml", "<AppSettings><DeviceMode>true</DeviceMode><DeviceId>TSD-7</DeviceId></AppSettings>");
				work.Write("Upload/Приход_1.csv", "#Document\nName\nП-1\n");
				work.Start().Upload();
				Assert.Contains(work.Messages, m => m.IsError && m.Message.StartsWith("Режим ДЕМО.") && m.Message.Contains("TSD-7"));
				Assert.Single(work.Storage().GetDocuments(null, false));
			}
		}
	}
}
