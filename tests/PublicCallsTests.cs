/*
 * Exercises the public calls of Synchronizer and CsvConverter against a temporary WorkFolder. Each
 * test lays out its own files with Write and gets fresh Synchronizer objects from Start. Where a
 * test needs products or the loaded configuration, it runs Upload first. The asserts then read
 * back books, quantity policies, written download files and reported progress.
 */
using System;
using System.IO;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	public class PublicCallsTests
	{
		/// <summary>
		/// The first Synchronizer's Upload stores P1 in the application. A second Synchronizer
		/// builds its book from that, and keeps the same instance even after a cache file appears.
		/// Only a fresh Synchronizer reads the cache file's C1.
		/// </summary>
		[Fact]
		public void ProductsBookComesFromTheCacheFileElseFromTheApplicationAndIsKept()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/products.csv", "Код;Наименование\nP1;Молоко\n");
				work.Start().Upload();

				Synchronizer sync = work.Start();
				ProductsBook book = sync.GetProductsBook();
				Assert.Equal("P1", book.Products[0].Id);
				work.Write("Upload/" + Synchronizer.productsBookFileName, "<ProductsBook><Products><Product><Id>C1</Id></Product></Products></ProductsBook>");
				Assert.Same(book, sync.GetProductsBook());
				Assert.Equal("C1", work.Start().GetProductsBook().Products[0].Id);
			}
		}

		/// <summary>
		/// With no file the result is null. GetQuantityPolicies rereads on every call, and
		/// QuantityPolicies.xml wins over qty_pol.xml: once it exists and is unreadable, the result
		/// is null even though qty_pol.xml is still there. The error message names the file.
		/// </summary>
		[Fact]
		public void QuantityPoliciesAreReadFromEitherFileAndAnUnreadableOneIsReported()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Synchronizer sync = work.Start();
				Assert.Null(sync.GetQuantityPolicies());

				work.Write("Upload/qty_pol.xml", "<QuantityPolicyCollection><Expandable /></QuantityPolicyCollection>");
				Assert.Single(sync.GetQuantityPolicies());

				work.Write("Upload/QuantityPolicies.xml", "не xml");
				Assert.Null(sync.GetQuantityPolicies());
				Assert.True(sync.CurrentProgressInfo.IsError);
				Assert.Contains("QuantityPolicies.xml", sync.CurrentProgressInfo.Message);
			}
		}

		/// <summary>
		/// Before Upload, even Заказ passes. Once Upload has loaded the demo configuration, only
		/// its types pass, so Приход is accepted and Заказ is not.
		/// </summary>
		[Fact]
		public void DocumentTypeIsCheckedAgainstTheLoadedConfiguration()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Synchronizer sync = work.Start();
				Assert.True(sync.CheckDocumentType(new Document { DocumentTypeName = "Заказ" }));
				sync.Upload();
				Assert.True(sync.CheckDocumentType(new Document { DocumentTypeName = "Приход" }));
				Assert.False(sync.CheckDocumentType(new Document { DocumentTypeName = "Заказ" }));
			}
		}

		/// <summary>
		/// Traced: the #{Document} block's header row is written as it stands. Each value is quoted
		/// with inner quotes doubled, and an inner empty column becomes "". The product name comes
		/// from the uploaded products. The unset Int32 column Серия gives "0". The check line is
		/// padded to the width of the item rows.
		/// </summary>
		[Fact]
		public void ConvertDocumentDownloadFillsTheTemplateBlocksAndAddsTheCheckLine()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/products.csv", "Код;Наименование\nP1;\"Молоко \"\"Домик\"\"\"\n");
				work.Start().Upload();
				work.Write("Templates/Download/Приход.csv", "#{Document}\nИмя;;Поставщик\n#{Document.CurrentItems}\nНаименование;;Количество;Серия\n");
				Document doc = new Document { Name = "ПН-1", DocumentTypeName = "Приход" };
				doc.SetField("Поставщик", "ООО \"Ромашка\"");
				doc.CurrentItems.Add(new DocumentItem { ProductId = "P1", CurrentQuantity = 4 });
				CsvConverter converter = (CsvConverter)work.Start().DataConverter;
				converter.CheckLine = "CHK";

				converter.ConvertDocumentDownload(doc);
				Assert.Equal(new[] { "Имя;;Поставщик", "\"ПН-1\";\"\";\"ООО \"\"Ромашка\"\"\"", "Наименование;;Количество;Серия", "\"Молоко \"\"Домик\"\"\";\"\";\"4\";\"0\"", "\"CHK\";\"7\";\"\";\"\"" },
					File.ReadAllLines(Path.Combine(work.Root, "Download/ПН-1.csv")));

				// The FileName field replaces the document name as the output file name. A name
				// climbing out of Download is refused.
				doc.SetField("FileName", "Итог");
				converter.ConvertDocumentDownload(doc);
				Assert.True(work.Exists("Download/Итог.csv"));
				doc.SetField("FileName", "../Итог");
				Assert.Contains("Недопустимое имя файла", Assert.ThrowsAny<Exception>(() => converter.ConvertDocumentDownload(doc)).Message);
			}
		}

		/// <summary>
		/// Progress values add up (10 + 5 = 15), while Message and IsError follow the latest call.
		/// The raised event already carries the summed value. After GetTerminalId returns,
		/// CurrentProgressInfo is null again.
		/// </summary>
		[Fact]
		public void ProgressAddsUpUntilTheWorkIsCompleted()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Synchronizer sync = work.Start();
				sync.OnProgress(10, "первый", false);
				sync.OnProgress(5, "второй", true);
				Assert.Equal(15, sync.CurrentProgressInfo.Progress);
				Assert.Equal("второй", sync.CurrentProgressInfo.Message);
				Assert.True(sync.CurrentProgressInfo.IsError);
				Assert.Equal(15, work.Messages[1].Progress);

				sync.GetTerminalId();
				Assert.Null(sync.CurrentProgressInfo);
			}
		}
	}
}
