/*
 * Line-oriented file exchanger: InitExchange opens one FileStream for either reading or writing,
 * RetrieveData and SendData wrap it on first use in a reader or writer with the current Encoding,
 * and CloseExchange disposes them all. Each call moves one line, and failures come back as null or
 * false rather than exceptions.
 */
using System;
using System.Text;
using System.IO;
using Alnotor.Warehouse;

namespace Alnotor.ZalvaVik
{
	public class CsvDataProvider : FileBasedDataProviderBase
	{
		/// <summary>
		/// Кодировка обмениваемого документа
		/// </summary>
		public Encoding Encoding { get; set; }

		private FileStream fileStream;
		private StreamReader reader;
		private StreamWriter writer;

		#region Constructors
		public CsvDataProvider()
		{
			Id = "csv";
			this.Encoding = Encoding.UTF8;
		}
		#endregion

		#region Exchange implementation

		/// <summary>
		/// Acts only once the base has marked the provider initialised. Both directions together
		/// are refused; From opens an existing file and To creates or truncates one. Any open
		/// failure clears IsInited, so the caller gets false.
		/// </summary>
		public override bool InitExchange(string initializationString, ExchangeDirection direction)
		{
			base.InitExchange(initializationString, direction);
			if (IsInited)
			{
				if (direction != ExchangeDirection.Both)
				{
					FileMode mode = FileMode.Create;
					switch (direction)
					{
						case ExchangeDirection.From:
							mode = FileMode.Open;
							break;
						case ExchangeDirection.To:
							mode = FileMode.Create;
							break;
					}

					try
					{
						fileStream = new FileStream(this.Filename, mode);
					}
					catch (Exception)
					{
						this.IsInited = false;
					}
				}
				else
					this.IsInited = false;
			}
			return IsInited;
		}


		public override void CloseExchange()
		{
			base.CloseExchange();
			if (this.reader != null)
			{
				this.reader.Dispose();
				this.reader = null;
			}

			if (writer != null)
			{
				this.writer.Dispose();
				this.writer = null;
			}

			if (this.fileStream != null)
			{
				this.fileStream.Dispose();
				this.fileStream = null;
			}
		}

		/// <summary>
		/// Null means end of file or any read failure, and the converter treats either as the end
		/// of the source.
		/// </summary>
		public override object RetrieveData(params object[] parameters)
		{
			try
			{
				if (reader == null)
					reader = new StreamReader(fileStream, this.Encoding);
				string str = null;
				if ((str = reader.ReadLine()) != null)
				{
					return str;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Null or empty rows are not written and return false.
		/// </summary>
		public override bool SendData(object value, params object[] parameters)
		{
			bool ret = false;
			try
			{
				if (writer == null)
					writer = new StreamWriter(this.fileStream, this.Encoding);
				string row = value as string;
				if (!string.IsNullOrEmpty(row))
				{
					writer.WriteLine(row);
					ret = true;
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}
		#endregion
	}
}
