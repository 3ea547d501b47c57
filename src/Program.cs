/*
 * Runs one command-line exchange: it checks the command, loads folder settings from the
 * application config into a Synchronizer, selects the app instance, attaches a CSV converter and
 * runs upload, download or terminal-id. Progress messages go to standard output, or to standard
 * error for errors. The exit code is 0 on success, 2 for an unknown or missing command, and 1 when
 * app selection fails or the completion event reports an exception.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Запуск из рабочей папки: ZalvaVik.exe upload|download|terminal-id [appId]
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			string command = args.Length > 0 ? args[0] : "";
			if (command != "upload" && command != "download" && command != "terminal-id")
			{
				Console.WriteLine("Использование: ZalvaVik.exe upload|download|terminal-id [appId]");
				// Code 2 marks wrong usage and is kept apart from 1, which is used for failures.
				return 2;
			}

			// Папки задаются в App.config; относительные пути считаются от рабочей папки.
			NameValueCollection settings = ConfigurationManager.AppSettings;
			Synchronizer sync = new Synchronizer();
			sync.UploadFolder = settings["UploadFolder"];
			sync.UploadConvertFolder = settings["UploadConvertFolder"];
			sync.UploadConvertArchiveFolder = settings["UploadConvertArchiveFolder"];
			sync.DownloadFolder = settings["DownloadFolder"];
			sync.LicenseFolder = settings["LicenseFolder"];

			Exception error = null;
			sync.ProgressChanged += delegate(object sender, ProgressInfo e)
			{
				(e.IsError ? Console.Error : Console.Out).WriteLine(e.Message);
			};
			sync.WorkCompleted += delegate(object sender, WorkCompleteInfo e)
			{
				// A Result that is an exception is kept for the exit code, and any other non-null
				// Result is printed.
				error = e.Result as Exception;
				if (error == null && e.Result != null) Console.WriteLine(e.Result);
			};

			try
			{
				// A null selection ends with code 1 without printing anything here, while an
				// exception from selection prints its message first.
				if (sync.SelectApp(args.Length > 1 ? args[1] : "") == null) return 1;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			// The converter gets sync.ExchangeProvider as it stands after SelectApp and shares the
			// synchronizer's upload folders, and the download folder also serves as its download
			// convert folder.
			CsvConverter converter = new CsvConverter(sync.ExchangeProvider);
			converter.UploadConvertFolder = sync.UploadConvertFolder;
			converter.UploadConvertArchiveFolder = sync.UploadConvertArchiveFolder;
			converter.DownloadConvertFolder = sync.DownloadFolder;
			converter.UploadTemplatesFolder = settings["UploadTemplatesFolder"];
			converter.DownloadTemplatesFolder = settings["DownloadTemplatesFolder"];
			sync.DataConverter = converter;

			if (command == "upload") sync.Upload();
			else if (command == "download") sync.Download();
			else sync.GetTerminalId();

			// error is set only by the WorkCompleted handler, so a failure is caught here only if
			// that event is raised during the command above.
			if (error != null)
			{
				Console.Error.WriteLine(error.Message);
				return 1;
			}
			return 0;
		}
	}
}
