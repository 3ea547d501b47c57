// Stand-in for the warehouse application's error log: appends time, text and exception to
// ZalvaVik.log beside the program.
using System;
using System.IO;
using System.Text;

namespace Alnotor.Warehouse
{
	public static class Log
	{
		public static void Write(string message, Exception e)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalvaVik.log");
			string text = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}{3}{2}", DateTime.Now, message, System.Environment.NewLine, e);
			File.AppendAllText(path, text, Encoding.UTF8);
		}

		public static void Write(Exception e)
		{
			Write(e == null ? null : e.Message, e);
		}
	}
}
