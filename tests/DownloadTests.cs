/*
 * Runs the download job over documents stored in a work folder and checks the CSV files it writes
 * and what is left in storage. Finished builds a finished document with declared P1 5, current P1
 * 4 and current P2 1, so the item rows show which section a template picked. The tests cover a
 * missing type template, a broken one, a compiled export script, keeping documents, and the cached
 * configuration in the Upload folder.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Warehouse;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	public class DownloadTests
	{
		private static Document Finished(string id, string type)
		{
			Document doc = new Document { Id = id, Name = "Док " + id, DocumentTypeName = type, Finished = true };
			doc.DeclaredItems.Add(new DocumentItem { ProductId = "P1", PackingId = "U", DeclaredQuantity = 5 });
			doc.CurrentItems.Add(new DocumentItem { ProductId = "P1", PackingId = "U", CurrentQuantity = 4 });
			doc.CurrentItems.Add(new DocumentItem { ProductId = "P2", PackingId = "U", CurrentQuantity = 1 });
			return doc;
		}

		private static string[] Lines(WorkFolder work, string file)
		{
			return File.ReadAllLines(Path.Combine(work.Root, "Download", file));
		}

		[Fact]
		public void MissingTemplateFailsThatDocumentOnlyAndItStays()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Store(Finished("1", "Расход"));
				work.Store(Finished("2", "Приход"));
				work.Write("Templates/Download/Приход.csv", "#CurrentItems\nProductId;CurrentQuantity\n");
				work.Start().Download();

				// A document that fails does not set Result, so the job as a whole still reads as
				// successful.
				Assert.Null(work.Completed.Result);
				Assert.Contains(work.Messages, m => m.IsError && m.Message.Contains("Шаблон документа 'Расход' отсутствует!"));
				Assert.Contains("Шаблон документа 'Расход' отсутствует!", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalvaVik.log")));
				// Only the failed Расход document stays in storage; the exported Приход one is
				// removed.
				Assert.Equal(new[] { "1" }, work.Storage().GetDocuments(null, false).Select(d => d.Id));
				// Lines carry item rows only: neither the section line nor a column header is
				// written.
				Assert.Equal(new[] { "P1;4", "P2;1" }, Lines(work, "Док 2.csv"));
			}
		}

		[Fact]
		public void UnreadableTemplateFallsBackToTheDefaultOneWithHeaders()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Store(Finished("1", "Приход"));
				// With no section line, the template cannot be used, so the default template is
				// used instead. That one writes section lines and headers itself.
				work.Write("Templates/Download/Document.csv", "Name\n");
				work.Start().Download();

				string[] lines = Lines(work, "Док 1.csv");
				Assert.Equal("#Document", lines[0]);
				Assert.StartsWith("Id;Name;Appointment;", lines[1]);
				Assert.EndsWith(";Поставщик", lines[1]);
				Assert.StartsWith("1;Док 1;", lines[2]);
				Assert.Equal("#CombinedItems", lines[3]);
				// CombinedItems joins the declared and current items by product: P1 has 5 declared
				// and 4 counted, and P2 has 0 declared because it only appears in the current
				// items.
				Assert.Equal(";P1;;;;U;5;4;;;;;;;;;", lines[5]);
				Assert.Equal(";P2;;;;U;0;1;;;;;;;;;", lines[6]);
			}
		}

		[Fact]
		public void ExportScriptIsCompiledAndFiltersItems()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Store(Finished("1", "Приход"));
				work.Write("Templates/Download/Документ.csv", "#CurrentItems\nProductId;CurrentQuantity\n");
				work.Write("Templates/Download/Приход.cs", @"using Alnotor.Warehouse;
public class Receipt : Alnotor.ZalvaVik.IDocumentExportProcessor
{
	public bool IsExportFullDocument { get { return false; } }
	public bool OnPreExport(IStorageAccessProvider provider, DocumentType docType, Document doc) { return provider.GetDocumentTypes().Count == 2; }
	public bool ExportDocFull(DocumentType docType, Document doc, string downloadFolder, string templatesFolder) { return false; }
	public bool OnPreDocItem(DocumentType docType, DocumentItem item) { return item.ProductId != ""P2""; }
	public void OnPostDocItem(DocumentType docType, DocumentItem item) { System.IO.File.AppendAllText(""Download/post.txt"", item.ProductId); }
	public bool OnPreDocTableRow(DocumentTableInfo info, Row row) { return true; }
	public void OnPostDocTableRow(DocumentTableInfo info, Row row) { }
	public void OnPostExport(DocumentType docType, Document doc) { System.IO.File.AppendAllText(""Download/post.txt"", doc.Name); }
}");
				work.Start().Download();

				Assert.Equal(new[] { "P1;4" }, Lines(work, "Док 1.csv"));
				// OnPostDocItem ran for P2 as well, though OnPreDocItem kept it out of the file,
				// and OnPostExport ran last. The script's relative path points into this work
				// folder's Download.
				Assert.Equal("P1P2Док 1", work.Read("Download/post.txt"));
			}
		}

		[Fact]
		public void NotDeleteCompletedDocumentsKeepsThemAndUnfinishedOnesAreLeftAlone()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Store(Finished("1", "Приход"));
				work.Store(new Document { Id = "2", Name = "Черновик", DocumentTypeName = "Приход" });
				work.Write("Templates/Download/Приход.csv", "#CurrentItems\nProductId\n");
				Synchronizer sync = work.Start();
				sync.NotDeleteCompletedDocuments = true;
				sync.Download();

				Assert.Equal(new[] { "Док 1.csv" }, Directory.GetFiles(Path.Combine(work.Root, "Download")).Select(Path.GetFileName));
				// The finished document is exported but kept, and the draft is left alone: both
				// are still stored.
				Assert.Equal(2, work.Storage().GetDocuments(null, false).Count);
			}
		}

		[Fact]
		public void CachedConfigurationIsReusedUnlessTheApplicationHasANewerOne()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Synchronizer sync = work.Start();
				sync.Download();
				Assert.True(work.Exists("Upload/" + Synchronizer.environmentFileName));

				// The cache keeps version 1, and the storage is also at version 1, so the cached
				// copy is used.
				work.Write("Upload/" + Synchronizer.environmentFileName, "<Environment><Id>cached</Id><Version>1</Version></Environment>");
				sync.Download();
				Assert.Equal("cached", sync.Environment.Id);

				// A newer version in storage replaces the cache and is written back to Upload.
				work.Write("Storage/demo/Environment.xml", WorkFolder.EnvironmentXml.Replace("<Version>1</Version>", "<Version>2</Version>"));
				sync.Download();
				Assert.Equal("demo", sync.Environment.Id);
				Assert.Contains("<Version>2</Version>", work.Read("Upload/" + Synchronizer.environmentFileName));

				// With no Upload folder there is nowhere to cache, yet the download still finishes
				// with no Result.
				sync.UploadFolder = null;
				sync.Download();
				Assert.Null(work.Completed.Result);
			}
		}
	}
}
