/*
 * Pins the CSV line rules and the template, comment, check-line and warehouse handling that
 * uploads and downloads apply. It works both through CsvParser directly and through whole Upload
 * and Download runs in a WorkFolder.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	/// <summary>
	/// The parsing and matching rules that uploads and downloads rest on.
	/// </summary>
	public class RulesTests
	{
		/// <summary>
		/// Splits on ';'. fieldsCount, when given, is the number of fields the result is padded to.
		/// </summary>
		private static object[] Parse(string line, int fieldsCount = 0)
		{
			return CsvParser.ParseLine(line, ';', fieldsCount).ToArray();
		}

		/// <summary>
		/// A trailing ';' adds an empty field. A line starting with '#' after spaces, or one with a
		/// stray quote, yields no fields. Padding fills with null but never cuts longer lines:
		/// three fields stay three when two are asked for.
		/// </summary>
		[Fact]
		public void CsvLinesAreSplitWithQuotesCommentsAndPadding()
		{
			Assert.Equal(new object[] { "a", "", "c", "" }, Parse("a;;c;"));
			Assert.Equal(new object[] { "a", "b;c", "d" }, Parse("a;\"b;c\";d"));
			Assert.Equal(new object[] { "a\"b", "c" }, Parse("\"a\"\"b\";c"));
			Assert.Empty(Parse("  #{Document};x"));
			Assert.Empty(Parse("a;\"b\"c;d"));
			Assert.Empty(Parse("a\"b;c"));
			Assert.Equal(new object[] { "a", "b", null, null }, Parse("a;b", 4));
			Assert.Equal(new object[] { "a", "b", "c" }, Parse("a;b;c", 2));
		}

		/// <summary>
		/// Trailing empty template columns are dropped, inner ones kept. Here Код maps to Id in the
		/// header block but to ProductId in the item block. With a bare #Document marker, no header
		/// row or quotes appear in the output.
		/// </summary>
		[Fact]
		public void TemplateRowsKeepInnerEmptyColumnsAndTranslateHeaderAndColumnNamesApart()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Document doc = new Document { Id = "7", Name = "Док 7", DocumentTypeName = "Приход", Finished = true };
				doc.CurrentItems.Add(new DocumentItem { ProductId = "P1", CurrentQuantity = 4 });
				work.Store(doc);
				work.Write("Templates/Download/Приход.csv", "#Document\nНомер;;Код;;\n#{Document.CurrentItems}\nКод;;Количество\n");
				work.Start().Download();
				Assert.Equal(new[] { "Док 7;;7", "P1;;4" }, File.ReadAllLines(Path.Combine(work.Root, "Download/Док 7.csv")));
			}
		}

		/// <summary>
		/// Both the '#'-commented row and the row starting with the check line are left out.
		/// </summary>
		[Fact]
		public void CommentAndControlLinesAreNotUploaded()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Upload/products.csv", "Код;Наименование\n#P0;Образец\nP1;Молоко\nCHK;2\n");
				Synchronizer sync = work.Start();
				((CsvConverter)sync.DataConverter).CheckLine = "CHK";
				sync.Upload();
				Assert.Equal(new[] { "P1" }, work.Storage().GetProducts().Products.Select(p => p.Id));
			}
		}

		/// <summary>
		/// With a second warehouse configured, a document without Склад is refused and reported,
		/// while the other is stored with WarehouseId "2".
		/// </summary>
		[Fact]
		public void WarehouseIsFilledInOnlyWhenTheConfigurationHasOne()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Storage/demo/Environment.xml", WorkFolder.EnvironmentXml.Replace("</Warehouses>", "<Warehouse><Id>2</Id></Warehouse></Warehouses>"));
				work.Write("Upload/Приход_1.csv", "#Document\nName\nП-1\n");
				work.Write("Upload/Приход_2.csv", "#Document\nName;Склад\nП-2;2\n");
				work.Start().Upload();

				Assert.Contains(work.Messages, m => m.IsError && m.Message.Contains("Приход_1.csv") && m.Message.Contains("идентификатор склада"));
				Document doc = work.Storage().GetDocuments(null, false).Single();
				Assert.Equal("П-2", doc.Name);
				Assert.Equal("2", doc.WarehouseId);
			}
		}
	}
}
