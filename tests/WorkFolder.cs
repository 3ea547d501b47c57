using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Alnotor_Warehouse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.ZalvaVik.Tests
{
	/// <summary>
	/// A temporary work folder laid out like the program's App.config expects, with the application
	/// "demo" in the stand-in storage. The current directory points at it while the test runs.
	/// </summary>
	public sealed class WorkFolder : IDisposable
	{
		public const string EnvironmentXml = @"<Environment><Id>demo</Id><Version>1</Version>
<DocumentTypes>
 <DocumentType><Name>Приход</Name><Alias>Receipt</Alias>
  <Fields><FieldInfo><FieldName>Поставщик</FieldName><FieldType>String</FieldType></FieldInfo></Fields>
  <Columns><FieldInfo><FieldName>Серия</FieldName><FieldType>Int32</FieldType></FieldInfo></Columns>
  <Tables><DocumentTableInfo><Name>Пломбы</Name></DocumentTableInfo></Tables></DocumentType>
 <DocumentType><Name>Расход</Name></DocumentType>
</DocumentTypes>
<Tables><DocumentTableInfo><Name>Поставщики</Name></DocumentTableInfo></Tables>
<Warehouses><Warehouse><Id>1</Id><Name>Основной</Name></Warehouse></Warehouses></Environment>";

		public readonly string Root;
		public readonly List<ProgressInfo> Messages = new List<ProgressInfo>();
		public WorkCompleteInfo Completed;
		private readonly string previous = Directory.GetCurrentDirectory();

		public WorkFolder()
		{
			Root = Path.Combine(Path.GetTempPath(), "zalvavik-" + Guid.NewGuid().ToString("N"));
			foreach (string folder in new[] { "Storage/demo", "Upload", "Archive", "Download", "Templates/Upload", "Templates/Download" })
				Directory.CreateDirectory(Path.Combine(Root, folder));
			Write("Storage/demo/Environment.xml", EnvironmentXml);
			Directory.SetCurrentDirectory(Root);
		}

		public void Write(string file, string text)
		{
			File.WriteAllText(Path.Combine(Root, file), text);
		}

		public string Read(string file)
		{
			return File.ReadAllText(Path.Combine(Root, file));
		}

		public bool Exists(string file)
		{
			return File.Exists(Path.Combine(Root, file));
		}

		public string AllMessages
		{
			get { return string.Join("\n", Messages.ConvertAll(m => m.Message)); }
		}

		/// <summary>
		/// The stored state of the application, read through the stand-in connector.
		/// </summary>
		public StorageConnector Storage()
		{
			StorageConnector connector = new StorageConnector();
			connector.SelectCurrentApp("demo");
			return connector;
		}

		/// <summary>
		/// Puts a document into the application, as the terminal would have left it.
		/// </summary>
		public void Store(Document doc)
		{
			new ComBasedStorageAccessProvider(Storage()).UploadDocument(doc);
		}

		/// <summary>
		/// Joins Synchronizer and CsvConverter the way Program does, with the App.config folders.
		/// </summary>
		public Synchronizer Start(string appId = "demo")
		{
			Synchronizer sync = new Synchronizer();
			sync.UploadFolder = "Upload";
			sync.UploadConvertFolder = "Upload";
			sync.UploadConvertArchiveFolder = "Archive";
			sync.DownloadFolder = "Download";
			sync.ProgressChanged += (sender, e) => Messages.Add(e);
			sync.WorkCompleted += (sender, e) => Completed = e;
			if (sync.SelectApp(appId) == null) return null;
			sync.DataConverter = new CsvConverter(sync.ExchangeProvider)
			{
				UploadConvertFolder = "Upload",
				UploadConvertArchiveFolder = "Archive",
				DownloadConvertFolder = "Download",
				UploadTemplatesFolder = "Templates/Upload",
				DownloadTemplatesFolder = "Templates/Download"
			};
			return sync;
		}

		/// <summary>
		/// Runs the built program in this folder; returns its exit code, output in stdout and stderr.
		/// </summary>
		public int Run(string arguments, out string stdout, out string stderr)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalvaVik.exe");
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
			info.WorkingDirectory = Root;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.StandardOutputEncoding = Encoding.UTF8;
			info.StandardErrorEncoding = Encoding.UTF8;
			info.EnvironmentVariables["LANG"] = "C.UTF-8";
			using (Process process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				stdout = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				stderr = error.Result;
				return process.ExitCode;
			}
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(previous);
			Directory.Delete(Root, true);
		}
	}
}
